/*
 * Serves the back-office menu: reading one item, creating, updating, deleting an item only when it
 * has no live children, and returning a nested tree of all live items. The class-level attribute
 * makes every action require the menu-management permission. Items point to their parent through
 * ParentFolder, where 0 marks a top-level entry. GetMenuTrees loads all rows with no
 * DeleteDatetime into a flat list once, and BuildMenuTree then recursively places each item under
 * its parent.
 */
using ZendeVio.Admin.Filters;
using static ZendeVio.Admin.Models.SysMenu.Input;
using static ZendeVio.Admin.Models.Universal.Output;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;


namespace ZendeVio.Admin.WebApi
{
    [AdminAuthorizeFilter(Auth.Code.後台選單管理)]
    public class SysMenuController : BaseApiController
    {
        private readonly IRepository<SysMenu> _sysMenuRepo;

        public SysMenuController(IRepository<SysMenu> sysMenuRepo)
        {
            _sysMenuRepo = sysMenuRepo;
        }


        [HttpGet]
        public async Task<object> Get([FromQuery] long id)
        {
            // Returns NotFound both for an id that does not exist and for a row that has a
            // DeleteDatetime set.
            var data = await _sysMenuRepo.ReadOnly()
                .FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null)
                ?? throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

            return data;
        }

        [HttpPost]
        public async Task<IActionResult> Create([FromBody] Create postBody)
        {
            var TEntity = new SysMenu();
            ConvertHelper.Reflection(TEntity, postBody);

            await _sysMenuRepo.AddAsync(TEntity, _admin.Id);

            return Ok();
        }

        [HttpPatch]
        public async Task<IActionResult> Update([FromBody] Update patchBody)
        {
            await _sysMenuRepo.UpdateByModelAsync(patchBody, _admin.Id);

            return Ok();
        }

        [HttpDelete]
        public async Task<IActionResult> Delete([FromQuery] long id)
        {
            // An item cannot be removed while any non-deleted item still names it as ParentFolder.
            // Such a request raises DeleteMenuError before anything is marked.
            var queryChild = _sysMenuRepo.ReadOnly().Where(r => r.DeleteDatetime == null && r.ParentFolder == id);
            if (queryChild.Count() > 0)
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.DeleteMenuError);

            await _sysMenuRepo.MarkDeleteByIdAsync(id, _admin.Id);

            return Ok();
        }

        [HttpGet]
        public async Task<object> GetMenuTrees()
        {

            // A single query loads every live item into memory, and the tree is built from this
            // list with no further database calls.
            var lt = await _sysMenuRepo.ReadOnly().Where(r => r.DeleteDatetime == null)
                .Select(r => new GetMenus()
                {
                    Id = r.Id,
                    Type = r.Type,
                    Name = r.Name,
                    ParentFolder = r.ParentFolder,
                    Link = r.Link,
                    Target = r.Target,
                    Sort = r.Sort,
                    AuthId = r.AuthId,
                    Children = new List<GetMenus>()
                })
                .ToListAsync();


            var treeNodePageList = new List<GetMenus>();
            // Roots are the items with ParentFolder 0, sorted by Sort and then Name. An item whose
            // ParentFolder matches no loaded item is never reached from a root, so it is left out
            // of the result.
            var levelOne = lt.Where(o => o.ParentFolder == 0).OrderBy(o => o.Sort).ThenBy(o => o.Name).ToList();
            if (levelOne != null && levelOne.Count > 0)
            {
                foreach (var itemOne in levelOne)
                {
                    var oRoot = BuildMenuTree(lt, itemOne, 1);
                    if (oRoot.Type == "folder")
                    {
                        treeNodePageList.Add(oRoot);
                    }
                    else
                    {
                        treeNodePageList.Add(oRoot);
                    }
                }
            }
            return treeNodePageList;
        }

        /// <summary>
        /// Sets TreeLevel and a fresh Children list on the same object it receives, then recurses
        /// into the items whose ParentFolder equals its Id, in Sort-then-Name order. For example,
        /// root A (Id 5, ParentFolder 0) with child B (ParentFolder 5) ends with A at TreeLevel 1
        /// and B at TreeLevel 2 inside A.Children.
        /// </summary>
        private GetMenus BuildMenuTree(List<GetMenus> lt, GetMenus oRoot, int treelevel)
        {
            GetMenus oNode = oRoot;
            oNode.TreeLevel = treelevel;
            oNode.Children = new List<GetMenus>();

            var levelNext = lt.Where(o => o.ParentFolder == oRoot.Id).OrderBy(o => o.Sort).ThenBy(o => o.Name).ToList();
            if (levelNext.Count > 0)
            {
                foreach (var itemNext in levelNext)
                {
                    var y = BuildMenuTree(lt, itemNext, treelevel + 1);
                    if (y.Type == "folder")
                    {
                        oNode.Children.Add(y);
                    }
                    else
                    {
                        oNode.Children.Add(y);
                    }
                }
            }
            return oNode;
        }

    }
}

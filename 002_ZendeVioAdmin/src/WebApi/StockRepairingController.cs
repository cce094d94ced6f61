/*
 * Serves the admin web API for repair records attached to one stock item: a paged list, a single
 * record with creator and modifier names, create, update, delete, and the summed repair cost.
 * Every read and lookup here skips rows whose DeleteDatetime is set, so deleted records act as
 * missing. Create, update and delete pass the acting admin's Id to the repository. Each action is
 * gated by AdminAuthorizeFilter with the stock-management permission code.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZendeVio.Admin.Filters;
using ZendeVio.Admin.Interfaces;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using AuthCode = ZendeVio.Core.Enums.Auth.Code;
using Input = ZendeVio.Admin.Models.StockRepairing.Input;
using Output = ZendeVio.Admin.Models.StockRepairing.Output;

namespace ZendeVio.Admin.WebApi
{
    /// <summary>
    /// 庫存-維修模組
    /// </summary>
    public class StockRepairingController : BaseApiController
    {
        #region Construct
        private readonly IAdminService _adminService;
        private readonly IRepository<StockRepairing> _stockRepairingRepo;
        public StockRepairingController(
            IAdminService adminService,
            IRepository<StockRepairing> stockRepairingRepo)
        {
            _adminService = adminService;
            _stockRepairingRepo = stockRepairingRepo;
        }
        #endregion

        #region Method

        /// <summary>
        /// 取得列表
        /// </summary>
        /// <param name="currentPage">起始頁數(1,2,3...)</param>
        /// <param name="pageSize">每頁數量</param>
        /// <param name="stockId">庫存ID</param>
        /// <returns></returns>
        [AdminAuthorizeFilter(AuthCode.輔具_庫存管理, AuthCode.輔具_庫存管理)]
        [HttpGet]
        public async Task<object> GetList([FromQuery] int currentPage, [FromQuery] int pageSize, [FromQuery] long stockId)
        {
            // Only undeleted repairs of the given stock are kept, newest RepaireDate first. Id
            // breaks ties so rows with the same date keep a fixed order across pages.
            IOrderedQueryable<StockRepairing> q = _stockRepairingRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null && r.StockId == stockId)
                .OrderByDescending(r => r.RepaireDate)
                .ThenByDescending(r => r.Id);

            // Counted on the unpaged query, so total covers every matching row and not just the
            // current page.
            int total = q.Count();

            // The offset uses a 1-based page. For example, currentPage 3 with pageSize 10 skips 20
            // rows and takes rows 21 to 30. Mapping to ListItem runs in memory after the page is
            // fetched.
            List<Output.ListItem> list = (await q.Skip(pageSize * (currentPage - 1)).Take(pageSize).ToListAsync()).Select(x =>
            {
                Output.ListItem item = new Output.ListItem();
                item.Reflection(x);
                return item;
            }).ToList();

            // Returns the page's items together with total, currentPage and pageSize so the caller
            // can build paging.
            return list.GetPageList(total, currentPage, pageSize);
        }

        /// <summary>
        /// 取得單一資料
        /// </summary>
        /// <param name="id">維修ID</param>
        /// <returns></returns>
        [AdminAuthorizeFilter(AuthCode.輔具_庫存管理)]
        [HttpGet]
        public async Task<object> Get([FromQuery] long id)
        {
            // A record that has DeleteDatetime set gives the same NotFound as an unknown id.
            StockRepairing entity = await _stockRepairingRepo.ReadOnly().FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);

            if (entity is null)
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

            Output.Item model = entity.Reflection<StockRepairing, Output.Item>();
            // Each name is looked up with its own service call, one for the creator and one for
            // the modifier.
            model.CreatorName = await _adminService.GetMemberName(entity.CreatorId);
            model.ModifierName = await _adminService.GetMemberName(entity.ModifierId);

            return model;
        }

        /// <summary>
        /// 新增
        /// </summary>
        /// <param name="postBody"></param>
        /// <returns></returns>
        [AdminAuthorizeFilter(AuthCode.輔具_庫存管理)]
        [HttpPost]
        public async Task<IActionResult> Create([FromBody] Input.Create postBody)
        {
            StockRepairing entity = new StockRepairing();
            // Fills the new entity from the posted fields before it is saved.
            entity.Reflection(postBody);

            // The admin's Id goes with the insert as the acting user.
            await _stockRepairingRepo.AddAsync(entity, _admin.Id);

            return Ok();
        }

        /// <summary>
        /// 編輯
        /// </summary>
        /// <param name="patchBody"></param>
        /// <returns></returns>
        [AdminAuthorizeFilter(AuthCode.輔具_庫存管理)]
        [HttpPatch]
        public async Task<IActionResult> Update([FromBody] Input.Update patchBody)
        {
            // Loaded through the repository directly rather than ReadOnly(), unlike the read
            // actions, because this entity is changed and saved below.
            StockRepairing entity = await _stockRepairingRepo.FirstOrDefaultAsync(r => r.Id == patchBody.Id && r.DeleteDatetime == null);

            if (entity is null)
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

            // Values from patchBody are written over the loaded entity before saving.
            entity.Reflection(patchBody);

            await _stockRepairingRepo.UpdateAsync(entity, _admin.Id);

            return Ok();
        }

        /// <summary>
        /// 刪除
        /// </summary>
        /// <param name="id">維修ID</param>
        /// <returns></returns>
        [AdminAuthorizeFilter(AuthCode.輔具_庫存管理)]
        [HttpDelete]
        public async Task<IActionResult> Delete([FromQuery] long id)
        {
            StockRepairing entity = await _stockRepairingRepo.FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);

            if (entity is null)
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

            // Marked as deleted rather than removed. Afterwards the DeleteDatetime filters in the
            // other actions stop returning it.
            await _stockRepairingRepo.MarkDeleteAsync(entity, _admin.Id);

            return Ok();
        }

        /// <summary>
        /// 取得總維修費
        /// </summary>
        /// <param name="stockId">庫存ID</param>
        /// <returns></returns>
        [AdminAuthorizeFilter(AuthCode.輔具_庫存管理)]
        [HttpGet]
        public async Task<object> GetTotalCost([FromQuery] long stockId)
        {
            // Adds up Cost over the stock's undeleted repairs. For example, repairs costing 500
            // and 1200 give 1700.
            int total = await _stockRepairingRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null && r.StockId == stockId)
                .SumAsync(r => r.Cost);

            return total;
        }
        #endregion
    }
}

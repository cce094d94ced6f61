/*
 * Exposes admin-only HTTP endpoints to list, read, create and edit system configuration entries
 * held in an injected SysConfig repository. Reads skip rows that have a DeleteDatetime set. A
 * missing row raises a NotFound CustomException. Writes depend on the Modiable flag: entries
 * created here are marked modifiable, while Update and UpdateValue leave an entry unchanged when
 * the flag is not true and still answer 200.
 */
using ZendeVio.Admin.Filters;
using static ZendeVio.Admin.Models.SysConfig.Input;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;


namespace ZendeVio.Admin.WebApi
{
    public class SysConfigController : BaseApiController
    {
        private readonly IRepository<SysConfig> _sysConfigRepo;

        public SysConfigController(IRepository<SysConfig> sysConfigRepo)
        {
            _sysConfigRepo = sysConfigRepo;
        }

        [AdminAuthorizeFilter(Auth.Code.系統管理員)]
        [HttpGet]
        public async Task<object> GetList()
        {
            // Returns every entry without a DeleteDatetime, ordered by Key so the list comes back
            // in a stable order.
            var data = await _sysConfigRepo.ReadOnly()
                .Where(o => o.DeleteDatetime == null)
                .OrderBy(o => o.Key)
                .ToListAsync();

            return data;
        }

        [AdminAuthorizeFilter(Auth.Code.系統管理員)]
        [HttpGet]
        public async Task<object> Get([FromQuery] long id)
        {
            var data = await _sysConfigRepo.ReadOnly()
                .FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null)
            ?? throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

            return data;
        }

        [AdminAuthorizeFilter(Auth.Code.系統管理員)]
        [HttpPost]
        public async Task<IActionResult> Create([FromBody] Create postBody)
        {
            var TEntity = new SysConfig();
            ConvertHelper.Reflection(TEntity, postBody);

            // Entries added through this endpoint are always editable later, because this line
            // overwrites whatever Modiable value the copy step left.
            TEntity.Modiable = true;
            await _sysConfigRepo.AddAsync(TEntity, _admin.Id);

            return Ok();
        }

        [AdminAuthorizeFilter(Auth.Code.系統管理員)]
        [HttpPatch]
        public async Task<IActionResult> Update([FromBody] Update patchBody)
        {
            // Looks the entry up by primary key with no DeleteDatetime condition in this call.
            // When Modiable is not true, the request still returns Ok and nothing is saved.
            var data = (await _sysConfigRepo.GetByKeyAsync(patchBody.Id))
            ?? throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

            if (data.Modiable == true)
            {
                ConvertHelper.Reflection(data, patchBody);

                await _sysConfigRepo.UpdateAsync(data, _admin.Id);
            }
            return Ok();
        }

        [AdminAuthorizeFilter(Auth.Code.系統管理員)]
        [HttpPatch]
        public async Task<IActionResult> UpdateValue([FromBody] Update patchBody)
        {
            // Matches by Key among non-deleted entries and assigns only Value, so any other fields
            // in the body are ignored.
            var data = (await _sysConfigRepo.FirstOrDefaultAsync(r => r.Key == patchBody.Key && r.DeleteDatetime == null))
            ?? throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

            if (data.Modiable == true)
            {
                data.Value = patchBody.Value;
                await _sysConfigRepo.UpdateAsync(data, _admin.Id);
            }

            return Ok();
        }
    }
}

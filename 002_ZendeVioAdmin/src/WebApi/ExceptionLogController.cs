/*
 * Serves exception log records to system administrators as a paged, date-filtered list, as one
 * record by id, and as a bulk delete. GetList turns the optional date strings into bounds, builds
 * a newest-first query, counts it, then fetches one page and copies each row into a ListItem.
 * DeleteAll first loads the calling member. It goes on only if that member's username is among the
 * accounts returned by the config service, and otherwise rejects the call.
 */
using ZendeVio.Admin.Filters;
using static ZendeVio.Admin.Models.ExceptionLog.Output;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using static ZendeVio.Core.Enums.Auth;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NPOI.Util;
using Member = ZendeVio.Core.Entities.Member;

namespace ZendeVio.Admin.WebApi
{
    /// <summary>
    /// [Admin][WebApi] 管理例外訊息
    /// </summary>
    [AdminAuthorizeFilter([Code.系統管理員])]
    public class ExceptionLogController : BaseApiController
    {
        private readonly IRepository<ExceptionLog> _exceptionLogRepo;
        private readonly IRepository<Member> _memberRepo;
        private readonly ISysConfigService _sysConfigService;

        public ExceptionLogController(IRepository<ExceptionLog> webPageVCRepo,
                                      IRepository<Member> memberRepo,
                                      ISysConfigService sysConfigService)
        {
            _exceptionLogRepo = webPageVCRepo;
            _memberRepo = memberRepo;
            _sysConfigService = sysConfigService;
        }

        [HttpGet]
        public async Task<object> GetList([FromQuery] int currentPage,
                                          [FromQuery] int pageSize,
                                          [FromQuery] string? startDate,
                                          [FromQuery] string? endDate)
        {
            // A missing or unparseable date stays at DateTime.MinValue, which the query below
            // treats as no bound on that side.
            DateTime sd = DateTime.MinValue;
            if (startDate != null && startDate.IsDate())
            {
                sd = DateTime.Parse(startDate);
            }

            DateTime ed = DateTime.MinValue;
            if (endDate != null && endDate.IsDate())
            {
                ed = DateTime.Parse(endDate);
            }

            // The end date is inclusive: the bound is midnight at the start of the following day,
            // so an end date of day D keeps every row logged on D. Ordering by Id after
            // CreateDatetime breaks ties between equal timestamps, which keeps pages stable.
            IOrderedQueryable<ExceptionLog> queryable = _exceptionLogRepo
                   .ReadOnly()
                   .Where(r => (sd == DateTime.MinValue || (sd > DateTime.MinValue && r.CreateDatetime >= sd)) &&
                               (ed == DateTime.MinValue || (ed > DateTime.MinValue && r.CreateDatetime < ed.AddDays(1))))
                   .OrderByDescending(r => r.CreateDatetime)
                   .ThenByDescending(r => r.Id);

            // The count runs on the full filtered query before paging, so total is every matching
            // row, not just this page.
            int total = queryable.Count();

            // Pages are 1-based: currentPage 3 with pageSize 20 skips 40 rows and takes the next
            // 20.
            List<ExceptionLog> entities = await queryable
                .Skip(pageSize * (currentPage - 1))
                .Take(pageSize)
                .ToListAsync();

            List<ListItem> items = new List<ListItem>();
            foreach (ExceptionLog item in entities)
            {
                ListItem m = new ListItem();
                m.Reflection(item);
                items.Add(m);
            }

            return items.GetPageList(total, currentPage, pageSize);
        }

        [HttpGet]
        public async Task<object> Get([FromQuery] int id)
        {
            // This lookup skips rows that have a DeleteDatetime and returns the entity itself
            // rather than a ListItem.
            ExceptionLog? entity = await _exceptionLogRepo
                .ReadOnly()
                .FirstOrDefaultAsync(r => r.Id == id && r.DeleteDatetime == null);

            if (entity == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }
            return entity;
        }

        /// <summary>
        /// 刪除全部日誌
        /// </summary>
        [HttpDelete]
        public async Task<object> DeleteAll()
        {
            // The member id comes from the signed-in admin's claims. If no member matches that id,
            // the call ends with NotFound.
            Member? entity = await _memberRepo.ReadOnly().FirstOrDefaultAsync(o => o.Id == this._admin.Id);

            if (entity == null)
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            List<string> admins = await _sysConfigService.GetAdminAccounts();

            // Only usernames in the configured admin list may clear the log; any other caller gets
            // NotAuth.
            if (admins.Contains(entity.Username))
            {
                try
                {
                    // GetAll is called with no filter, so every stored log row is loaded and
                    // handed to DeleteRangeAsync.
                    var logs = await _exceptionLogRepo.GetAll().ToListAsync();
                    await _exceptionLogRepo.DeleteRangeAsync(logs);
                }
                catch (Exception ex)
                {
                    // A failure while loading or deleting is written to the debug log and not
                    // rethrown, so the action still returns Ok.
                    Velvevio.Debug.AppendLog(ex.ToString(), true);
                }
            }
            else
            {
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotAuth);
            }

            return Ok();
        }
    }
}

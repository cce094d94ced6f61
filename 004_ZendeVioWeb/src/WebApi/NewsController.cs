/*
 * Serves news through two GET actions that require no DeleteDatetime and Status 1. The list also
 * needs the current time inside the optional start/end window and pages in the database. Its rows
 * pass through ConvertHelper.Reflection into ListItems, which are handed to
 * ConvertHelper.GetPageList with the total.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using static ZendeVio.Web.Models.News.Output;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using News = ZendeVio.Core.Entities.News;

namespace ZendeVio.Web.WebApi
{
    /// <summary>
    /// 最新消息
    /// </summary>
    public class NewsController : BaseApiController
    {
        private readonly IRepository<News> _newsRepo;

        public NewsController( IRepository<News> newsRepo)
        {
            _newsRepo = newsRepo;
        }

        [HttpGet]
        public async Task<object> GetList([FromQuery] int currentPage = 1, [FromQuery] int pageSize = 12)
        {
            // Read once so both bounds use the same instant; a null bound is open, and EndDatetime
            // is exclusive, so an entry ending exactly now is hidden.
            var now = DateTime.Now;
            var query = _newsRepo.ReadOnly()
                .Where(r => r.DeleteDatetime == null
                    && (r.StartDatetime == null || r.StartDatetime <= now)
                    && (r.EndDatetime == null || r.EndDatetime > now)
                    && r.Status == 1)
                .OrderBy(r => r.Sort)
                .ThenByDescending(r => r.Id);

            // Counted before Skip/Take, so total is unpaged; page 3 of size 12 skips 24 rows.
            int total = query.Count();
            var datalist = await query.Skip(pageSize * (currentPage - 1)).Take(pageSize).ToListAsync();

            var result = new List<ListItem>();
            foreach (var item in datalist)
            {
                var model = new ListItem();
                ConvertHelper.Reflection(model, item);
                result.Add(model);
            }

            return ConvertHelper.GetPageList(result, total, currentPage, pageSize);
        }

        [HttpGet]
        public async Task<Item> GetOne(long id)
        {
            // No date window here, so an entry outside its window is still returned by ID.
            News data = await _newsRepo.ReadOnly()
                .Where(x => x.Id == id && x.DeleteDatetime == null && x.Status == 1)
                .FirstOrDefaultAsync();

            if (data is null)
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

            var model = new Item();
            ConvertHelper.Reflection(model, data);

            return model;
        }
    }
}

/*
 * Returns the advertisements for one position that are currently shown, as a list of output items.
 * It queries the repository's read-only set for rows that are live at this moment, ordered by
 * Sort. Each row is then passed with a new ListItem to ConvertHelper.Reflection, and the items are
 * collected in that order.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using static ZendeVio.Web.Models.Advertisement.Output;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeVio.Web.WebApi
{
    public class AdvertisementController : BaseApiController
    {
        private readonly IRepository<Advertisement> _advertisementRepo;

        public AdvertisementController(
            IRepository<Advertisement> advertisementRepo
            )
        {
            _advertisementRepo = advertisementRepo;
        }

        /// <summary>
        /// 廣告訊息
        /// </summary>
        [HttpGet()]
        public async Task<object> GetList([FromQuery] int position)
        {
            // A single local-time value is taken and used for both window checks.
            DateTime now = DateTime.Now;
            // A row is kept only if it is not deleted, has Status 1, and matches the position. A
            // null start or end leaves that side of the window open. The start is inclusive and
            // the end exclusive, so a row with EndDatetime 10:00 is hidden from 10:00 on.
            List<Advertisement> advertisements = await _advertisementRepo.ReadOnly()
                .Where(r =>
                    r.DeleteDatetime == null &&
                    (r.StartDatetime == null || r.StartDatetime <= now) &&
                    (r.EndDatetime == null || r.EndDatetime > now) &&
                    r.PositionId == position &&
                    r.Status == 1)
                .OrderBy(r => r.Sort)
                .ToListAsync();

            var ResultList = new List<ListItem>();
            foreach (var item in advertisements)
            {
                var ad = new ListItem();
                ConvertHelper.Reflection(ad, item);
                ResultList.Add(ad);
            }

            // When no rows match, an empty list is returned, not null.
            return ResultList;
        }
    }
}

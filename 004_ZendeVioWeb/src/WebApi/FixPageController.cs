/*
 * Returns one FixPage by ID over GET: only a row with no DeleteDatetime and Status 1 matches, a
 * miss throws a NotFound CustomException, and a hit goes with a new GetOne model to
 * ConvertHelper.Reflection, and that model is returned.
 */
using ZendeVio.Core.Entities;
using ZendeVio.Core.Enums;
using ZendeVio.Core.Helpers;
using ZendeVio.Core.Interfaces;
using ZendeVio.Core.Middlewares;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeVio.Web.WebApi
{
    public class FixPageController : BaseApiController
    {
        private readonly IRepository<FixPage> _fixPageRepo;

        public FixPageController( IRepository<FixPage> fixPageRepo)
        {
            _fixPageRepo = fixPageRepo;
        }

        [HttpGet]
        public async Task<Models.FixPage.Output.GetOne> GetOne(long id)
        {
            // Deleted rows and rows with any other Status give the same NotFound as an unknown ID.
            FixPage data = await _fixPageRepo.ReadOnly().Where(x => x.Id == id
                && x.DeleteDatetime == null && x.Status == 1).FirstOrDefaultAsync();

            if (data is null)
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);

            Models.FixPage.Output.GetOne model = new Models.FixPage.Output.GetOne();

            ConvertHelper.Reflection(model, data);

            return model;
        }

    }
}

/*
 * Returns an order's printable documents over HTTP GET, logging the order id first. The order is
 * looked up through the user-scoped order query, and the list from the packing service is then
 * extended with the transfer service's documents.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Velvevio;
using ZendeVio.Core.Middlewares;
using ApiStatus = ZendeVio.Core.Enums.ApiStatus;

namespace ZendeVio.Web.WebApi {
    public partial class OrderController : BaseApiController {
        #region 打印单据
        /// <summary>
        /// 获取订单的出库/出货/入库/异常入库 单据
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public async Task<object> GetPrint([FromQuery] long orderId) {
            "===== GetPrint =====".AppendLog();
            $"orderId: {orderId}".AppendLog();

            // Only an order that the signed-in user may see is printed.
            if (await (await QueryOrderMainQueryWithUser()).FirstOrDefaultAsync(r => r.Id == orderId) == null)
            {
                // A missing order and one outside the user's scope both get this same NotFound
                // status.
                throw new CustomException<ApiStatus>(ApiStatus.ApiStatusEnum.NotFound);
            }

            // The packing service's list becomes the result itself, so packing documents come
            // before transfer documents.
            var ltRes = await _packingService.GetOneByOrderId(orderId);
            ltRes.AddRange(await _transferService.GetOneByOrder(orderId));
            return ltRes;
        }
        #endregion
    }
}

using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Velvevio;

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

            // This list is extended in place and returned as the response.
            var ltRes = await _packingService.GetOneByOrderId(orderId);
            // Appended after the packing slips, so transfer slips always come last in the
            // response.
            ltRes.AddRange(await _transferService.GetOneByOrder(orderId));
            return ltRes;
        }
        #endregion
    }
}

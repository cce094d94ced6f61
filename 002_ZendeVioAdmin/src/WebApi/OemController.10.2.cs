/*
 * Serves the stock event report: it loads the stock event records, fetches the attribute bindings
 * for all their products in one batch, then maps each record with its own product's bindings into
 * a result item, keeping the records' order.
 */
using ZendeVio.Admin.Models.Common;
using ZendeVio.Admin.Models.Oem.Mapping;
using ZendeVio.Admin.Models.Oem.Order.Input;
using ZendeVio.Admin.Models.Oem.OrderDetail.Input;
using ZendeVio.Admin.Models.Oem.OrderDetail.Output;
using ZendeVio.Admin.Models.Oem.OrderDetailStock.Input;
using ZendeVio.Admin.Models.Oem.OrderDetailStock.Output;
using ZendeVio.Admin.Models.Oem.OrderMain.Input;
using ZendeVio.Admin.Models.Oem.OrderMain.Output;
using ZendeVio.Admin.Models.Oem.Product.Input;
using ZendeVio.Admin.Models.Oem.ProductSpecMapping.Input;
using ZendeVio.Admin.Models.Oem.Report.StockEvent;
using ZendeVio.Admin.Models.Oem.Report.StockEvent.Input;
using ZendeVio.Core.Constant;
using ZendeVio.Core.Entities;
using ZendeVio.Core.Models.Oem;
using ZendeVio.Core.Models.ProductAttributes;
using ZendeVio.Core.Models.ProductColor;
using ZendeVio.Core.Models.ProductModel;
using DeliveryStatusEnum = ZendeVio.Core.Constant.DeliveryStatusEnum;

namespace ZendeVio.Admin.WebApi
{
    public partial class OemController(
        OemBizLogic oemBizLogic,
        ICommonBizLogic<UploadLog> commonUploadBizLogic) : BaseApiController
    {
        #region [11]. OemReport / OemStockLog

        /// <summary>
        /// 庫存流水帳
        /// </summary>
        /// <param name="postBody"></param>
        /// <returns></returns>
        [HttpPost, Route("oemWeb/OemReport/StockEvent")]
        public async Task<object> GetStockEvent(Query postBody)
        {
            var logResult =
                await oemBizLogic.GetStockEventResult(postBody);

            // The ids are taken from each record's Relation2 without removing duplicates, so a
            // single query covers every record instead of one query per record.
            var productIds = logResult.Select(x => x.Relation2.Id).ToList();

            var productAttribBdResult =
                await oemBizLogic.GetProductAttributesBindingResult(productIds);

            var mapper = new Mapper();

            var result = new List<ResultItem>();

            foreach (var x in logResult)
            {
                // Matching is done in memory for each record, so a product with no bindings yields
                // an empty list rather than being skipped.
                var productAttribBind =
                    productAttribBdResult.Where(o => o.ProductId == x.Relation2.Id).ToList();

                var data = mapper.OemStockEventLogFrom(
                    x.Relation1,
                    x.Relation2,
                    x.Relation3,
                    productAttribBind);

                result.Add(data);
            }

            // The list is wrapped under a Result property, and an empty query result still returns
            // an empty list.
            return new
            {
                Result = result
            };
        }
        #endregion
    }
}

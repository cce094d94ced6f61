/*
 * Declares the OEM operations the admin site uses: product and attribute lookups, freight by
 * market and zip code, order reads, bill verification and bill queries, invoice building and
 * recycle deletion. Data access is asynchronous, while the three invoice builders are synchronous
 * and take the row types the bill queries return, together with a market.
 */
using static ZendeVio.Admin.Models.Oem;
using static ZendeVio.Admin.Models.Oem.Report.OemBill;
using ZendeVio.Core.Entities;

namespace ZendeVio.Admin.Interfaces
{
    public interface IOemService
    {
        Task<List<OemProductMain>> GetProductList(List<long> productMainIds, Core.Enums.Product.Status? status = null);
        Task<List<Core.Entities.ProductAttributes>> GetProductAttributes(Core.Enums.ProductAttributes.Type? enType = null);
        /// <summary>
        /// Both attribute queries take an optional stock list that defaults to null.
        /// </summary>
        Task<List<Core.Models.ProductAttributes.ListItem>> GetltAttributes(Core.Enums.ProductAttributes.Type? enType, List<OemStock> ltStockAll = null);
        Task<List<Core.Models.ProductAttributes.ListItem>> GetltSeatWidthAttrs(long productMainId, List<OemStock> ltStockAll = null);
        /// <summary>
        /// HandleFreightage returns the order detail list type it takes, while
        /// HandleRecycleFreightage returns one decimal for a set of product ids.
        /// </summary>
        Task<List<OemOrderDetail>> HandleFreightage(long marketId, string zipCode, List<OemOrderDetail> ltDetails);
        Task<List<FreightObj>> GetFreights(long marketId);
        Task<long> GetFreightAreaId(long marketId, string zip);
        Task<decimal> HandleRecycleFreightage(long marketId, string zipCode, List<long> productIds);
        /// <summary>
        /// Both methods fetch an order main by id; their names mark CheckAndGetOemOrderMain for a
        /// checked get and CheckAndReadOemOrderMain for a checked read.
        /// </summary>
        Task<OemOrderMain> CheckAndGetOemOrderMain(long id);
        Task<OemOrderMain> CheckAndReadOemOrderMain(long id);
        /// <summary>
        /// One Verified value applies to every posted entry, and the modifier id is passed in, as
        /// it is for DeleteRecycle.
        /// </summary>
        Task ChangeVerified(List<ZendeVio.Admin.Models.Oem.Report.OemBill.UpdateVerified> postData, Core.Enums.Report.Verified enVerified, long modifierId);
        Task<List<ResultItem>> GetShipmentBillList(Models.Oem.Report.OemBill.Query postBody);
        Task<List<ResultItem>> GetCleanBillList(Models.Oem.Report.OemBill.Query postBody);
        Task<List<RepairItem>> GetRepairBillList(Models.Oem.Report.OemBill.Query postBody);

        Models.Oem.Report.InvoiceObj GetShipmentBillInvoiceObj(List<ResultItem> entities, Market market);
        Models.Oem.Report.InvoiceObj GetCleanBillInvoiceObj(List<ResultItem> entities, Market market);
        Models.Oem.Report.InvoiceObj GetRepairBillInvoiceObj(List<RepairItem> entities, Market market);
        /// <summary>
        /// Soft-deletes a recycle that is still waiting to be collected; the result's Value is a
        /// JSON object carrying HttpStatusCode, Code and Message.
        /// </summary>
        Task<Microsoft.AspNetCore.Mvc.JsonResult> DeleteRecycle(long id, long modifierId);
    }
}

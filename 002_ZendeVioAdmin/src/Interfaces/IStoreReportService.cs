/*
 * Declares store-level report lookups, each filtered by the same store Query, plus a combined
 * Excel export.
 */
using static ZendeVio.Admin.Models.Report.Store;
using ZendeVio.Core.Entities;
using NPOI.XSSF.UserModel;
using Query = ZendeVio.Admin.Models.Report.Store.Query;
using Result = ZendeVio.Admin.Models.Report.Store.Result;

namespace ZendeVio.Admin.Interfaces;

public interface IStoreReportService
{
    /// <summary>
    /// Most lists here return object, which leaves the shape to the implementation; the freightage
    /// list is the only strongly typed one.
    /// </summary>
    Task<object> GetRentalList(Query postBody);

    Task<List<Models.Report.Store.Result.FreightageItem>> GetFreightageList(Query postBody);

    Task<object> GetStoreRepairingList(Query postBody);

    Task<object> GetStoreConsumableFeeList(Query postBody);

    /// <summary>
    /// 调拨单列表
    /// </summary>
    public Task<object> GetTransferList(Query postBody);

    /// <summary>
    /// 租金帐单列表
    /// </summary>
    Task<object> GetRentalInvoiceList(Query postBody);

    Task<object> GetAdditionInvoiceList(Query postBody);

    Task<object> GetFreightageInvoiceList(Query postBody);

    /// <summary>
    /// 维修账单列表
    /// </summary>
    Task<object> GetRepairingInvoiceList(Query postBody);

    Task<object> GetConsumableFeeInvoiceList(Query postBody);

    /// <summary>
    /// The workbook is nullable, so callers must handle a null result before writing it out.
    /// </summary>
    Task<XSSFWorkbook?> GetExport(Admin.Models.Report.Store.Query postBody);
}

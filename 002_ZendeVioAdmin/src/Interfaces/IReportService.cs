/*
 * Declares the admin report operations for rental, repair history, maintenance, rent-to-sale, sale
 * order and operating reports, along with their Excel exports built as NPOI workbooks. Several
 * reports work in two steps. A query method builds an ordered IQueryable from the posted filter,
 * and a list method then takes the loaded rows of that same element type and turns them into
 * display items asynchronously. The sheet methods fill a workbook that the caller supplies.
 */
using static ZendeVio.Admin.Models.Export;
using static ZendeVio.Admin.Models.Report.Maintenance;
using static ZendeVio.Admin.Models.Report.Operating;
using static ZendeVio.Admin.Models.Report.Rental;
using static ZendeVio.Admin.Models.Report.SaleOrder;
using static ZendeVio.Admin.Models.Report.Store;
using static ZendeVio.Admin.Models.ReportService.RentToSale;
using static ZendeVio.Admin.Models.ReportService.RepairHistory;
using ZendeVio.Core.Entities;
using NPOI.XSSF.UserModel;
using ResultItem = ZendeVio.Admin.Models.ReportService.RentToSale.ResultItem;

namespace ZendeVio.Admin.Interfaces
{
    public interface IReportService
    {
        /// <summary>
        /// Returns an ordered query that has not run yet, so the caller decides the paging and when
        /// the database is hit.
        /// </summary>
        IOrderedQueryable<VOrderRentalReport> GetRentalQuery(Admin.Models.Report.Rental.Query postBody);

        /// <summary>
        /// Expects rows loaded from GetRentalQuery, since the element type matches.
        /// </summary>
        Task<List<ZendeVio.Admin.Models.Report.Rental.Result.ListItem>> GetRentalList(
            List<ZendeVio.Core.Entities.VOrderRentalReport> entities);

        /// <summary>
        /// Synchronous, so it works on rows already in memory.
        /// </summary>
        List<ZendeVio.Admin.Models.Report.Rental.Result.MarketItem> GetRentalStoreList(
            List<ZendeVio.Core.Entities.VOrderRentalReport> list);

        Task<XSSFWorkbook> GetExportRental(Admin.Models.Report.Rental.Query postBody);

        /// <summary>
        /// Projects straight to ResultItem, so GetRepairHistoryList receives and returns the same
        /// type.
        /// </summary>
        IOrderedQueryable<Admin.Models.ReportService.RepairHistory.ResultItem> RepairHistoryQuery(
            Admin.Models.ReportService.RepairHistory.Query postBody);

        Task<List<Admin.Models.ReportService.RepairHistory.ResultItem>> GetRepairHistoryList(
            List<Admin.Models.ReportService.RepairHistory.ResultItem> entities);

        IOrderedQueryable<Admin.Models.ReportService.RepairHistory.ResultItem> OemRepairHistoryQuery(
            Admin.Models.ReportService.RepairHistory.Query postBody);

        Task<List<Admin.Models.ReportService.RepairHistory.ResultItem>> GetOemRepairHistoryList(List<Admin.Models.ReportService.RepairHistory.ResultItem> entities);

        /// <summary>
        /// Returns nothing and writes its output into the workbook passed in, so the caller creates
        /// the workbook before the call and saves it afterwards.
        /// </summary>
        void SetStockSummarySheet(XSSFWorkbook xssfworkbook,
            List<Admin.Models.ReportService.RepairHistory.ResultItem> ltRes, Admin.Models.ReportService.RepairHistory.Query postBody,
            List<ItemsTitle> cols, List<object> ltStockStatus);

        void SetStockListSheet(XSSFWorkbook xssfworkbook, List<Admin.Models.ReportService.RepairHistory.ResultItem> ltRes,
            List<ItemsTitle> cols);

        Task<List<Admin.Models.ReportService.MaintenanceLogItem>> GetMaintenancesLogItems(Admin.Models.Report.Maintenance.Query postBody);
        Task<List<Admin.Models.ReportService.MaintenanceLogItem>> GetOemMaintenancesLogItems(Admin.Models.Report.Maintenance.Query postBody);
        /// <summary>
        /// The log item parameter has the element type that both log methods above return, so
        /// either list can be passed in.
        /// </summary>
        Admin.Models.Report.Maintenance.ResultItem GetMaintenance(Admin.Models.Report.Maintenance.Query postBody, List<Admin.Models.ReportService.MaintenanceLogItem> ltLogItemAll);

        MemoryStream ExportMaintenance(Admin.Models.Report.Maintenance.ResultItem resObj, DateTime startDate,
            DateTime endDate);

        /// <summary>
        /// ResultItem here resolves to the RentToSale alias declared among the usings.
        /// </summary>
        IOrderedQueryable<ResultItem> RentToSaleQuery(Admin.Models.ReportService.RentToSale.Query postBody);

        Task<List<ResultItem>> GetRentToSaleList(List<ResultItem> entities);

        void SetRentToSaleListSheet(XSSFWorkbook xssfworkbook,
            List<ResultItem> ltRes, List<ItemsTitle> cols);

        /// <summary>
        /// The result is typed only as object, so callers get no compile-time shape.
        /// </summary>
        Task<object> GetSaleOrderList(Admin.Models.Report.SaleOrder.Query postBody);

        Task<XSSFWorkbook> GetExportSaleOrders(Admin.Models.Report.SaleOrder.Query postBody);

        Task<ZendeVio.Admin.Models.Report.Operating.Result> GetOperatingRental(ZendeVio.Admin.Models.Report.Operating.Query postBody);

        Task<XSSFWorkbook> GetExportOperatingRental(
            ZendeVio.Admin.Models.Report.Operating.Query postBody);
    }
}

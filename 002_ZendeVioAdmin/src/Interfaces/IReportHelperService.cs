/*
 * Declares NPOI helpers that write headers and invoice sheets into report workbooks and build an
 * invoice buyer from a market and an optional store.
 */
using static ZendeVio.Admin.Models.Export;
using ZendeVio.Core.Entities;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace ZendeVio.Admin.Interfaces
{
    public interface IReportHelperService
    {
        Task<int> SetFixHeader(ISheet sheet, int rowIndex);
        /// <summary>
        /// rowIndex is passed by ref, so the helper can move the caller's row position.
        /// </summary>
        void SetMarketHeader(ISheet sheet, ref int rowIndex, XSSFCellStyle cellStyle, Market market, Store store, int firstCol = 0, int lastCol = 0);
        Task SetInvoiceSheet(XSSFWorkbook xssfworkbook, InvoiceSheet invoiceObj, string sheetName);
        InvoiceBuyer SetInvoiceBuyer(Market market, Store store = null);
    }
}

/*
 * Builds NPOI cell styles for .xlsx sheets and writes values into cells, sizing rows so multi-line
 * or long text stays visible. HeaderCellStyle and BodyCellStyle each create a new style and font
 * on the sheet's workbook, and BodyNumericCellStyle adds a number format to a right-aligned body
 * style. SetCell takes one of these styles with a value, can merge a range first, and picks the
 * cell's value type from the value's runtime type. AdjustRowHeight can run after the cells of a
 * row are filled, to raise the row's height to fit its longest text.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Web;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using NPOI.SS.Util;

namespace Velvevio
{
    /// <summary>
    /// Static helpers only; every style and height is measured in NPOI units, with points
    /// multiplied by 20 to get twips.
    /// </summary>
    public class ExcelUtil
    {
        /// <summary>
        /// Each call adds a new style and a new font to the workbook, so callers should build a
        /// style once and reuse it across cells rather than calling this per cell.
        /// </summary>
        public static XSSFCellStyle HeaderCellStyle(
            ISheet sheet,
            HorizontalAlignment align = HorizontalAlignment.Center,
            short bgColor = 0,
            int fontSize = 12,
            short fontColor = -1,
            bool isBold = true,
            BorderStyle borderTop = 0,
            BorderStyle borderBottom = 0,
            BorderStyle borderLeft = 0,
            BorderStyle borderRight = 0,
            VerticalAlignment vAlign = VerticalAlignment.Center
        )
        {
            var headerCellStyle = (XSSFCellStyle)sheet.Workbook.CreateCellStyle();
            // A bgColor of 0 means no fill; any other index gets a solid fill in that color.
            if (bgColor != 0)
            {
                headerCellStyle.FillForegroundColor = bgColor;
                headerCellStyle.FillPattern = FillPattern.SolidForeground;
            }
            headerCellStyle.Alignment = align;
            headerCellStyle.VerticalAlignment = vAlign;
            var cellFont = (XSSFFont)sheet.Workbook.CreateFont();
            // FontHeight is in twentieths of a point, so the default size of 12 becomes 240.
            cellFont.FontHeight = fontSize * 20;
            cellFont.IsBold = isBold;
            // The default fontColor of -1 leaves the font's own color, since only positive indexes
            // are applied.
            if (fontColor > 0)
            {
                cellFont.Color = fontColor;
            }
            headerCellStyle.SetFont(cellFont);
            headerCellStyle.BorderTop = borderTop;
            headerCellStyle.BorderBottom = borderBottom;
            headerCellStyle.BorderLeft = borderLeft;
            headerCellStyle.BorderRight = borderRight;
            return headerCellStyle;
        }

        public static XSSFCellStyle BodyCellStyle(
            ISheet sheet,
            HorizontalAlignment align = HorizontalAlignment.Center,
            short bgColor = 0,
            int fontSize = 12,
            short fontColor = -1,
            bool isBold = false,
            BorderStyle borderTop = 0,
            BorderStyle borderBottom = 0,
            BorderStyle borderLeft = 0,
            BorderStyle borderRight = 0
        )
        {
            var bodyCellStyle = (XSSFCellStyle)sheet.Workbook.CreateCellStyle();
            if (bgColor != 0)
            {
                bodyCellStyle.FillForegroundColor = bgColor;
                bodyCellStyle.FillPattern = FillPattern.SolidForeground;
            }
            bodyCellStyle.Alignment = align;
            bodyCellStyle.VerticalAlignment = VerticalAlignment.Center;
            var cellFont = (XSSFFont)sheet.Workbook.CreateFont();
            cellFont.FontHeight = fontSize * 20;
            cellFont.IsBold = isBold;
            if (fontColor > 0)
            {
                cellFont.Color = fontColor;
            }
            bodyCellStyle.SetFont(cellFont);
            bodyCellStyle.BorderTop = borderTop;
            bodyCellStyle.BorderBottom = borderBottom;
            bodyCellStyle.BorderLeft = borderLeft;
            bodyCellStyle.BorderRight = borderRight;
            return bodyCellStyle;
        }

        /// <summary>
        /// Fixes the body style at right alignment, 12 points, no fill and the default font color,
        /// then adds the format string; GetFormat returns that format's index in the workbook,
        /// registering it if it is new.
        /// </summary>
        public static XSSFCellStyle BodyNumericCellStyle(
            IDataFormat format,
            string fmt,
            ISheet sheet,
            bool isBold = false,
            BorderStyle borderTop = 0,
            BorderStyle borderBottom = 0,
            BorderStyle borderLeft = 0,
            BorderStyle borderRight = 0
        )
        {
            var bodyCellStyle = BodyCellStyle(
                sheet,
                HorizontalAlignment.Right,
                0,
                12,
                -1,
                isBold,
                borderTop,
                borderBottom,
                borderLeft,
                borderRight
            );
            bodyCellStyle.SetDataFormat(format.GetFormat(fmt));
            return bodyCellStyle;
        }

        public static void SetCell(
            ISheet sheet,
            IRow row,
            XSSFCellStyle cellStyle,
            dynamic cellText,
            int cellIndex,
            bool withMerged = false,
            int firstRow = 0,
            int lastRow = 0,
            int firstCol = 0,
            int lastCol = 0,
            CellType? cellType = null,
            int rowHeight = 16
        )
        {
            // Height is reset on every call, so the last cell written in a row decides its height
            // unless a later multi-line value raises it.
            row.Height = (short)(rowHeight * 20);
            if (row.GetCell(cellIndex) == null)
            {
                row.CreateCell(cellIndex);
            }
            if (withMerged)
            {
                try
                {
                    // The merged range comes only from firstRow to lastCol and is independent of
                    // row and cellIndex; on failure the value and bounds are logged through
                    // Debug.AppendLog and the exception is rethrown.
                    sheet.AddMergedRegion(
                        new CellRangeAddress(firstRow, lastRow, firstCol, lastCol)
                    );
                }
                catch (Exception ex)
                {
                    Debug.AppendLog(cellText);
                    Debug.AppendLog("firstRow: " + firstRow.ToString(), true);
                    Debug.AppendLog("lastRow: " + lastRow.ToString(), true);
                    Debug.AppendLog("firstCol: " + firstCol.ToString(), true);
                    Debug.AppendLog("lastCol: " + lastCol.ToString(), true);
                    Debug.AppendLog(ex.ToString(), true);
                    throw;
                }
            }
            if (cellText != null)
            {
                if (cellText.GetType().ToString() == "System.String")
                {
                    var enter = cellText.Contains("\r\n") || cellText.Contains("\r") || cellText.Contains("\n");
                    if (enter)
                    {
                        // WrapText is set on the passed style object, so every cell sharing that
                        // style also wraps.
                        cellStyle.WrapText = true;
                        var data = cellText
                            .ToString()
                            .Replace("\r\n", "§")
                            .Replace("\r", "§")
                            .Replace("\n", "§");
                        // Each line break form is counted once: "a\r\nb\nc" becomes "a§b§c",
                        // giving 3 lines and, with rowHeight 16, a height of 3 × 16 × 20 = 960
                        // twips.
                        var lineCount = data.Split('§').Length;
                        row.Height = (short)(lineCount * rowHeight * 20);
                    }
                }
                if (cellType.HasValue)
                {
                    // The cell type is set before the value, so the value written next follows the
                    // type just chosen.
                    row.GetCell(cellIndex).SetCellType(cellType.Value);
                }
                var isNumber = cellText.GetType().ToString() == "System.Int32"
                    || cellText.GetType().ToString() == "System.Decimal"
                    || cellText.GetType().ToString() == "System.Double";
                // Int, decimal and double values are written as a double parsed from their string;
                // other values go to the SetCellValue overload that dynamic dispatch chooses from
                // their runtime type.
                if (isNumber && TextFns.IsNumeric(cellText.ToString()))
                {
                    row.GetCell(cellIndex).SetCellValue(double.Parse(cellText.ToString()));
                }
                else
                {
                    row.GetCell(cellIndex).SetCellValue(cellText);
                }
            }

            row.GetCell(cellIndex).CellStyle = cellStyle;
        }

        /// <summary>
        /// Estimates wrapped lines from character count alone: a 45-character value with lineLength
        /// 20 gives Math.Ceiling(2.25) = 3 lines, so 3 × 16 × 20 = 960 twips.
        /// </summary>
        public static void AdjustRowHeight(ISheet sheet, IRow row, decimal lineLength = 20)
        {
            for (int i = 0; i < row.Cells.Count; i++)
            {
                var cell = row.Cells[i];
                string cellValue = cell.ToString();
                if (!string.IsNullOrEmpty(cellValue))
                {
                    int count = cellValue.Length;
                    int rowHeight = 16;
                    int lineCount = (int)Math.Ceiling(count / lineLength);
                    short height = (short)(lineCount * rowHeight * 20);
                    // Math.Max keeps the tallest estimate across the row's cells and never lowers
                    // a height already set, for example by SetCell.
                    row.Height = (short)Math.Max(row.Height, height);
                }
            }
        }
    }
}

/*
 * Builds an export file from any queryable and a grid's request. It picks the columns, orders the
 * query by the grid's Order or else by the caller's default, and projects each row onto just those
 * fields through dynamic LINQ. Then it dispatches on FileType to the CSV, tab-separated text or
 * xlsx writer. Only the xlsx writer receives the column descriptions, so titles, styles and
 * footers apply there alone; csv and txt headers are the field names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using Evrerel.Core.Models;

namespace Evrerel.Core.FileService
{
    public partial class FileService
    {
        public ExportFileInfo Export(IQueryable queryModel, GridExportFile export, string defaultOrder = "", Func<IEnumerable<ExcelExportColumn>, IEnumerable<ExcelExportColumn>> fieldsConvert = null)
        {
            // Materialised because the columns are read twice: once for the projection and again
            // by ToExcel.
            var columns = (fieldsConvert == null ? export.Columns : fieldsConvert(export.Columns)).ToArray();
            // An empty or whitespace Order falls back to defaultOrder; if both are blank, the rows
            // stay unordered.
            var order = string.IsNullOrWhiteSpace(export.Order) ? defaultOrder : export.Order;
            if (!string.IsNullOrWhiteSpace(order))
            {
                queryModel = queryModel.OrderBy(order);
            }
            // The projection's type derives from DynamicClass, whose own properties the exporters skip.
            var projection = queryModel.Select("new (" + string.Join(", ", columns.Select(s => s.Field)) + ")");

            // FileType is appended as given, so "csv" yields "orders.csv".
            var info = new ExportFileInfo { FileName = export.FileName + "." + export.FileType };
            switch (export.FileType)
            {
                case "csv":
                    info.File = ToCSV(projection, true);
                    info.Mime = "text/csv";
                    break;
                case "txt":
                    info.File = ToText(projection, true, "\t");
                    info.Mime = "text/plain";
                    break;
                case "xlsx":
                    info.File = ToExcel(projection, columns);
                    info.Mime = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                    break;
                default:
                    // Ordering and projecting only build the query, so an unsupported type fails
                    // before any row is read.
                    throw new Exception(_lang.Translate("NotSupportFileType"));
            }
            return info;
        }
    }
}

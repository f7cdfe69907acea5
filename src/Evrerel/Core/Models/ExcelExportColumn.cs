/*
 * Describes one exported column: Field names the row member, Title the header text, and Type,
 * Width, CustomConvert, CustomStyle and Footers shape its xlsx cells.
 */
using System;
using System.Collections.Generic;

namespace Evrerel.Core.Models
{
    public class ExcelExportColumn
    {
        public ExcelExportColumn(string field, string title)
        {
            Field = field;
            Title = title;
        }

        public string Field { get; set; }
        public string Title { get; set; }
        public Type Type { get; set; }
        public double Width { get; set; }
        public Func<object, (object, ExcelCellStyle)> CustomConvert { get; set; }
        public ExcelCellStyle CustomStyle { get; set; }
        public IEnumerable<ExcelFooter> Footers { get; set; }
    }
}

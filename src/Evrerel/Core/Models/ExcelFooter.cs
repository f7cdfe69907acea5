/*
 * A footer cell below a column: its style plus a function.
 */
namespace Evrerel.Core.Models
{
    public class ExcelFooter : ExcelCellStyle
    {
        public ExcelFunctionType Function { get; set; }
    }
}

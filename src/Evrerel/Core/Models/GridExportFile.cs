using System.Collections.Generic;

namespace Evrerel.Core.Models
{
    /// <summary>
    /// What a grid sends to export the rows it shows.
    /// </summary>
    public class GridExportFile
    {
        /// <summary>
        /// Without extension.
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// "xlsx", "csv" or "txt".
        /// </summary>
        public string FileType { get; set; }
        public IEnumerable<ExcelExportColumn> Columns { get; set; }
        /// <summary>
        /// A dynamic LINQ ordering such as "Qty desc"; empty means the caller's default order.
        /// </summary>
        public string Order { get; set; }
    }
}

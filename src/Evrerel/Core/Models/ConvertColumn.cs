namespace Evrerel.Core.Models
{
    /// <summary>
    /// Maps a file column to the property FieldName of T.
    /// </summary>
    public class ConvertColumn<T>
    {
        public string FieldName { get; set; }
        public string ColumnName { get; set; }
        /// <summary>
        /// 1-based; 0 means find the column by ColumnName.
        /// </summary>
        public int ColumnNumber { get; set; }
        public bool Key { get; set; }
        public bool ReferenceColumn { get; set; }
        public bool CustomConvert { get; set; }
    }
}

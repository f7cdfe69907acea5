namespace Evrerel.Core.FileService
{
    /// <summary>
    /// One parsed cell: its 1-based column number, the header name of that column and the value.
    /// </summary>
    public class ImportColumn
    {
        public ImportColumn(int column, string name, object value)
        {
            Column = column;
            Name = name;
            Value = value;
        }

        public int Column { get; }
        public string Name { get; }
        public object Value { get; }
    }
}

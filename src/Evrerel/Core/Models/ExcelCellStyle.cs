namespace Evrerel.Core.Models
{
    /// <summary>
    /// Colours are HTML colours such as "#FF0000".
    /// </summary>
    public class ExcelCellStyle
    {
        public string Format { get; set; }
        public string FontColor { get; set; }
        public string BackgroundColor { get; set; }
    }
}

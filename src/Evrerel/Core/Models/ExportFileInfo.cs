/*
 * What Export returns: the file name with extension, its MIME type and its bytes.
 */
namespace Evrerel.Core.Models
{
    public class ExportFileInfo
    {
        /// <summary>
        /// With extension.
        /// </summary>
        public string FileName { get; set; }
        public string Mime { get; set; }
        public byte[] File { get; set; }
    }
}

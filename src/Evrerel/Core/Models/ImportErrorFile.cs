using System;

namespace Evrerel.Core.Models
{
    /// <summary>
    /// The stored report of a failed import, offered to the user for download by its Id.
    /// </summary>
    public class ImportErrorFile
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public byte[] File { get; set; }
        public string FileName { get; set; }
        public string FileType { get; set; }
        public string CreateUser { get; set; }
        public string ImporttMode { get; set; }
        public string Mime { get; set; }
    }
}

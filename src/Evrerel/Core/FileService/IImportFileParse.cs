/*
 * Parses an uploaded file stream into rows of ImportColumn arrays, and builds an error file from
 * rejected rows and their messages.
 */
using System.Collections.Generic;
using System.IO;
using Evrerel.Core.Models;

namespace Evrerel.Core.FileService
{
    /// <summary>
    /// 1.傳入檔案後,解析檔案
    /// 2.拿解析檔案後的GenericModel送去轉換
    /// </summary>
    public interface IImportFileParse
    {
        IList<ImportColumn[]> Parse(MemoryStream fileStream);
        byte[] GenerateErrorFile(Dictionary<int, string> errorRows, MemoryStream fileStream = null);
    }
}

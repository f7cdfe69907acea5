using System.IO;
using System.Linq;
using System.Text;
using OfficeOpenXml;

namespace Evrerel.Core.FileService.Tests
{
    /// <summary>
    /// Builds an upload of the given rows, header first: xlsx (numbers as numbers), csv in GB2312 or txt in UTF-8.
    /// </summary>
    public static class TestFiles
    {
        public static byte[] Make(string type, params string[][] rows)
        {
            if (type == "csv")
            {
                return Encoding.GetEncoding("GB2312").GetBytes(string.Join("\n", rows.Select(r => string.Join(",", r))));
            }
            if (type == "txt")
            {
                return Encoding.UTF8.GetBytes(string.Join("\n", rows.Select(r => string.Join("\t", r))));
            }
            using var package = new ExcelPackage();
            var sheet = package.Workbook.Worksheets.Add("Sheet1");
            for (var r = 0; r < rows.Length; r++)
            {
                for (var c = 0; c < rows[r].Length; c++)
                {
                    sheet.Cells[r + 1, c + 1].Value = double.TryParse(rows[r][c], out var number) ? number : rows[r][c];
                }
            }
            return package.GetAsByteArray();
        }
    }
}

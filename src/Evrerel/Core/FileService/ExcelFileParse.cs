/*
 * Reads the first worksheet of an Excel package into rows of ImportColumn, taking column names
 * from row 1, and builds an error copy of an uploaded workbook. GenerateErrorFile needs the
 * original upload stream because it marks up that same workbook instead of building a new one.
 */
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.IO;
using Evrerel.Core.FileService;

namespace Evrerel.Core.FileService
{
    public class ExcelFileParse : IImportFileParse
    {
        public byte[] GenerateErrorFile(Dictionary<int, string> errorRows, MemoryStream fileStream = null)
        {
            if (fileStream==null)
            {
                throw new Exception("导入文件为空！");
            }
            using (ExcelPackage pck = new ExcelPackage(fileStream))
            {
                //获取第一个sheet
                ExcelWorksheet worksheet = pck.Workbook.Worksheets[0];
                // Error text goes one column past the used range, so it never overwrites imported
                // data. Example: with 5 columns, an error for row 3 lands in F3 and A3:F3 is
                // filled red.
                int columnCount = worksheet.Dimension.Columns;
                foreach (var rowData in errorRows)
                {
                    // Keys are used as worksheet row numbers as they stand, so the header is row 1
                    // and the first data row is 2.
                    var row = rowData.Key;
                    worksheet.Cells[row, columnCount + 1].Value = rowData.Value;
                    worksheet.Cells[row, 1, row, columnCount + 1].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                    worksheet.Cells[row, 1, row, columnCount + 1].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.Red);
                }
                using (var resultStream = new MemoryStream())
                {

                    pck.SaveAs(resultStream);
                    return resultStream.ToArray();
                }
            }
        }

        public IList<ImportColumn[]> Parse(MemoryStream stream)
        {
            IList<ImportColumn[]> rtnDatas = new List<ImportColumn[]>();
            using (ExcelPackage pck = new ExcelPackage(stream))
            {
                //获取第一个sheet
                ExcelWorksheet worksheet = pck.Workbook.Worksheets[0];
                // A sheet with no cells has no Dimension, so it parses to an empty list.
                if (worksheet.Dimension == null) return rtnDatas;
                int columnCount = worksheet.Dimension.Columns;
                int rowCounts = worksheet.Dimension.Rows;
                if (rowCounts < 1) return rtnDatas;
                var columnNames = new Dictionary<int, string>();
                for (int col = 1; col <= columnCount; col++)
                {
                    columnNames.Add(col,worksheet.Cells[1, col].Value?.ToString());
                }
            
                for (int row = 2; row <= rowCounts; row++)
                {
                    var rowData = new ImportColumn[columnCount];
                    for (int i = 1; i <= columnCount; i++)
                    {
                        // The raw cell object is kept, so a value may be a number or date rather
                        // than a string. Every data row gets columnCount entries, blank cells
                        // included.
                        rowData[i - 1] = new ImportColumn(i, columnNames[i], worksheet.Cells[row, i].Value);
                    }
                    rtnDatas.Add(rowData);
                }
            }

            return rtnDatas;
        }
    }
}

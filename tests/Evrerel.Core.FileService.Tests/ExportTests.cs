/*
 * Tests the list and JSON exporters directly. CSV and text output is compared as decoded strings,
 * and xlsx output is reopened with EPPlus so the tests can read cells, styles, formulas, drawings
 * and sheet XML. Rows are anonymous types or JObjects whose Table array holds the rows, with an
 * optional Columns array that names each field and its type.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using Evrerel.Core.Models;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using Xunit;

namespace Evrerel.Core.FileService.Tests
{
    public class ExportTests
    {
        private static ExcelWorksheet Sheet(byte[] xlsx)
        {
            return new ExcelPackage(new MemoryStream(xlsx)).Workbook.Worksheets[0];
        }

        private static JObject Json(bool withColumns)
        {
            // "A,1" contains the CSV separator, so it must come out quoted.
            var json = JObject.Parse("{ Table: [ { Code: 'A,1', Qty: 1 }, { Code: 'B', Qty: 2 } ] }");
            if (withColumns)
            {
                // These columns give ToExcel each field's name and type; without them, ToExcel
                // needs a columns argument.
                json["Columns"] = new JArray(
                    new JObject { ["Name"] = "Code", ["TypeFullName"] = "System.String", ["AssemblyQualifiedName"] = typeof(string).AssemblyQualifiedName },
                    new JObject { ["Name"] = "Qty", ["TypeFullName"] = "System.Int32", ["AssemblyQualifiedName"] = typeof(int).AssemblyQualifiedName });
            }
            return json;
        }

        [Fact]
        public void CsvAndText_OfAList_WithHeaderSeparatorAndSpaceRows()
        {
            using var host = new TestHost();
            // The quoted value tests escaping; the non-ASCII text shows that CSV uses GB2312 while
            // text uses UTF-8.
            var rows = new[] { new { Name = "中", Qty = 1 }, new { Name = "文\"x\"", Qty = 2 } };

            // Arguments are header on, ";" as separator and 1, which the expected strings show as
            // one empty line after each data row but none after the header.
            var csv = host.Files.ToCSV(rows, true, ";", 1);
            var text = host.Files.ToText(rows, true, ";", 1);

            // CSV wraps 文"x" in quotes and doubles its inner quotes; text writes the value
            // unchanged.
            Assert.Equal("Name;Qty\n中;1\n\n\"文\"\"x\"\"\";2\n\n", Encoding.GetEncoding("GB2312").GetString(csv));
            Assert.Equal("Name;Qty\n中;1\n\n文\"x\";2\n\n", Encoding.UTF8.GetString(text));
        }

        [Fact]
        public void Excel_OfAList_WritesTitlesFormatsStylesFootersAndHeader()
        {
            using var host = new TestHost();
            var day = new DateTime(2024, 1, 2, 3, 4, 5);
            var rows = new[] { new { Name = "a", Day = day, Qty = 2, Amount = 1.5 }, new { Name = "b", Day = day, Qty = 3, Amount = 2.5 } };
            // Columns match by Field, not by position: the sheet keeps the row type's order, Name,
            // Day, Qty, Amount, and Day, which has no column, takes its field name as header.
            var columns = new[]
            {
                new ExcelExportColumn("Name", "名称"),
                new ExcelExportColumn("Qty", "数量") { CustomConvert = v => ((int)v * 10, new ExcelCellStyle { FontColor = "#FF0000" }) },
                new ExcelExportColumn("Amount", "金额") { Footers = new[] { new ExcelFooter { Function = ExcelFunctionType.sum } } },
            };

            var sheet = Sheet(host.Files.ToExcel(rows, columns));

            Assert.Equal(new object[] { "名称", "Day", "数量", "金额" }, Enumerable.Range(1, 4).Select(c => sheet.Cells[1, c].Value));
            Assert.Equal((day, "yyyy-mm-dd HH:mm:ss"), (DateTime.FromOADate((double)sheet.Cells[2, 2].Value), sheet.Cells[2, 2].Style.Numberformat.Format));
            // CustomConvert turns Qty 2 into 2 * 10 = 20, and the style's #FF0000 reads back as
            // ARGB FFFF0000.
            Assert.Equal((20d, "FFFF0000"), (Convert.ToDouble(sheet.Cells[2, 3].Value), sheet.Cells[2, 3].Style.Font.Color.Rgb));
            // The header is row 1 and the data rows 2 and 3, so Amount's sum footer lands in D4 as
            // SUM(D2:D3).
            Assert.Equal("SUM(D2:D3)", sheet.Cells[4, 4].Formula);
            Assert.Equal("A1:D1", sheet.AutoFilterAddress.Address);
            Assert.Contains("state=\"frozen\"", sheet.WorksheetXml.OuterXml);
        }

        [Fact]
        public void Excel_PicturesInColumns1And11Over21Rows_GetDistinctNames()
        {
            using var host = new TestHost();
            var png = new MemoryStream();
            using (var bitmap = new Bitmap(4, 4))
            {
                bitmap.Save(png, ImageFormat.Png);
            }
            var image = Image.FromStream(png);
            // The same image sits in columns 1 and 11 of each of 21 rows.
            var rows = Enumerable.Range(1, 21).Select(r => new { P1 = image, C2 = "", C3 = "", C4 = "", C5 = "", C6 = "", C7 = "", C8 = "", C9 = "", C10 = "", P11 = image });

            var sheet = Sheet(host.Files.ToExcel(rows));

            // 21 rows times 2 picture columns gives 42 drawings, one per picture.
            Assert.Equal(42, sheet.Drawings.Count);
        }

        [Fact]
        public void Json_CsvAndExcelByItsColumns()
        {
            using var host = new TestHost();

            var csv = host.Files.ToCSV(Json(true), true);
            var sheet = Sheet(host.Files.ToExcel(Json(true)));

            Assert.Equal("Code,Qty\n\"A,1\",1\nB,2\n", Encoding.UTF8.GetString(csv));
            // Row 3 is the second table row; Excel keeps numbers as double, hence 2d.
            Assert.Equal(new object[] { "Code", "Qty", "B", 2d }, new[] { sheet.Cells[1, 1].Value, sheet.Cells[1, 2].Value, sheet.Cells[3, 1].Value, Convert.ToDouble(sheet.Cells[3, 2].Value) });
        }

        [Fact]
        public void Json_ExcelByTheColumnsArgument_AndWithNoColumnsAtAll()
        {
            using var host = new TestHost();
            // Given columns reorder and retitle the sheet (Qty first), and their Type supplies
            // what the JSON's Columns array would.
            var columns = new[] { new ExcelExportColumn("Qty", "数量") { Type = typeof(int) }, new ExcelExportColumn("Code", "编号") { Type = typeof(string) } };

            var sheet = Sheet(host.Files.ToExcel(Json(false), columns));
            // With neither JSON columns nor an argument, ToExcel throws the translated
            // NoColumnsDefined message.
            var ex = Assert.Throws<Exception>(() => host.Files.ToExcel(Json(false)));

            Assert.Equal(new object[] { "数量", "编号", 2d, "B" }, new[] { sheet.Cells[1, 1].Value, sheet.Cells[1, 2].Value, Convert.ToDouble(sheet.Cells[3, 1].Value), sheet.Cells[3, 2].Value });
            Assert.Equal("T:NoColumnsDefined", ex.Message);
        }
    }
}

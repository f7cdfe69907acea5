/*
 * Runs Export against orders saved in the test SQLite database. The tests check the file name and
 * MIME type, which fields are kept, titles and ordering for xlsx, csv and txt, and the translated
 * refusal of any other file type.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Evrerel.Core.Models;
using OfficeOpenXml;
using Xunit;

namespace Evrerel.Core.FileService.Tests
{
    public class GridExportTests
    {
        /// <summary>
        /// Saved out of Code order (B, A, C) with distinct Qty, so each result shows which ordering
        /// was applied.
        /// </summary>
        private static TestHost HostWithOrders()
        {
            var host = new TestHost();
            host.Db.Orders.AddRange(
                new TestOrder { Code = "B", Name = "bolt", Qty = 5 },
                new TestOrder { Code = "A", Name = "axle", Qty = 1 },
                new TestOrder { Code = "C", Name = "cog", Qty = 9 });
            host.Db.SaveChanges();
            return host;
        }

        /// <summary>
        /// The grid lists Qty, Name and Code in that order, each with a title that only xlsx output
        /// shows.
        /// </summary>
        private static GridExportFile Grid(string fileType, string order)
        {
            return new GridExportFile
            {
                FileName = "orders",
                FileType = fileType,
                Order = order,
                Columns = new[] { new ExcelExportColumn("Qty", "数量"), new ExcelExportColumn("Name", "名称"), new ExcelExportColumn("Code", "编号") }
            };
        }

        [Fact]
        public void Xlsx_HasTheGridsColumnsTitlesAndOrder()
        {
            using var host = HostWithOrders();

            // "Qty desc" overrides the default "Code": Qty 9, 5, 1 gives codes C, B, A.
            var info = host.Files.Export(host.Db.Orders, Grid("xlsx", "Qty desc"), "Code");

            Assert.Equal("orders.xlsx", info.FileName);
            Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", info.Mime);
            using var package = new ExcelPackage(new MemoryStream(info.File));
            var sheet = package.Workbook.Worksheets[0];
            // Only the three projected fields appear, not Id, the audit fields or Status.
            Assert.Equal(3, sheet.Dimension.Columns);
            Assert.Equal(new object[] { "数量", "名称", "编号" }, new[] { sheet.Cells[1, 1].Value, sheet.Cells[1, 2].Value, sheet.Cells[1, 3].Value });
            Assert.Equal(new object[] { "C", "B", "A" }, new[] { sheet.Cells[2, 3].Value, sheet.Cells[3, 3].Value, sheet.Cells[4, 3].Value });
        }

        [Fact]
        public void CsvAndTxt_UseDefaultOrderAndFieldsConvert()
        {
            // The CSV body is GB2312, which AddVtFileService registers.
            using var host = HostWithOrders();

            // An empty Order here and a null one below both fall back to "Code" (A, B, C);
            // fieldsConvert drops Name before the projection is built.
            var csv = host.Files.Export(host.Db.Orders, Grid("csv", ""), "Code", cols => cols.Where(c => c.Field != "Name"));
            var txt = host.Files.Export(host.Db.Orders, Grid("txt", null), "Code", cols => cols.Where(c => c.Field != "Name"));

            Assert.Equal(("orders.csv", "text/csv"), (csv.FileName, csv.Mime));
            // Headers are field names, not titles; csv separates with commas, txt with tabs.
            Assert.Equal("Qty,Code\n1,A\n5,B\n9,C\n", Encoding.GetEncoding("GB2312").GetString(csv.File));
            Assert.Equal(("orders.txt", "text/plain"), (txt.FileName, txt.Mime));
            Assert.Equal("Qty\tCode\n1\tA\n5\tB\n9\tC\n", Encoding.UTF8.GetString(txt.File));
        }

        [Fact]
        public void UnknownFileType_IsRefusedWithTheTranslatedMessage()
        {
            using var host = HostWithOrders();

            // "pdf" reaches the switch's default case after the query is built.
            var ex = Assert.Throws<Exception>(() => host.Files.Export(host.Db.Orders, Grid("pdf", ""), "Code"));

            Assert.Equal("T:NotSupportFileType", ex.Message);
        }
    }
}

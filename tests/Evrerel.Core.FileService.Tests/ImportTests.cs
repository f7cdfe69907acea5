/*
 * Drives ParseAndSaveAsync and Parse over xlsx, csv and txt uploads built by TestFiles, then
 * checks the saved orders, the returned (count, error file id) and the stored ImportErrorFile. The
 * count is the number of rows saved, -1 when any row failed, and 0 for an empty file. Reports
 * number rows as they appear in the file, with the header as row 1. The user u1 from TestHost is
 * expected as creator and updater.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Evrerel.Core.Models;
using Microsoft.EntityFrameworkCore;
using OfficeOpenXml;
using Xunit;

namespace Evrerel.Core.FileService.Tests
{
    public class ImportTests
    {
        /// <summary>
        /// Price is the fourth column, so xlsx error messages land in column 5.
        /// </summary>
        private static readonly string[] Header = { "Code", "Name", "Qty", "Price" };

        // Columns found by header name, as the parsers number them.
        private static ConvertColumn<TestOrder>[] ByName()
        {
            // ColumnNumber stays 0, so each column is found by its header; Key on Code is what
            // update mode matches stored orders by.
            return new[]
            {
                new ConvertColumn<TestOrder> { FieldName = "Code", ColumnName = "Code", Key = true },
                new ConvertColumn<TestOrder> { FieldName = "Name", ColumnName = "Name" },
                new ConvertColumn<TestOrder> { FieldName = "Qty", ColumnName = "Qty" },
                new ConvertColumn<TestOrder> { FieldName = "Price", ColumnName = "Price" },
            };
        }

        private static string ErrorCsv(TestHost host, string id)
        {
            // Read without tracking and decoded as GB2312 for every upload type.
            var file = host.Db.ImportErrorFiles.AsNoTracking().Single(f => f.Id == id);
            return Encoding.GetEncoding("GB2312").GetString(file.File);
        }

        [Theory]
        [InlineData("xlsx")]
        [InlineData("csv")]
        [InlineData("txt")]
        public void Insert_SavesEveryRowWithTheUserAsCreator(string type)
        {
            using var host = new TestHost();
            // B1's row has a fifth, empty cell beyond the header; B2 leaves Price empty, which
            // saves as null.
            var file = TestHost.Upload("orders." + type, TestFiles.Make(type, Header, new[] { "B1", "bolt", "7", "2.5", "" }, new[] { "B2", "nut", "3", "" }));

            // beforeSave receives each order and the mode, "insert" by default, and returns the
            // order that is saved.
            var result = host.Files.ParseAndSaveAsync(file, ByName(), beforeSave: (o, mode) => { o.Name += "-" + mode; return o; });

            Assert.Equal((2, (string)null), result);
            var saved = host.Db.Orders.AsNoTracking().OrderBy(o => o.Code).ToList();
            Assert.Equal(new[] { "B1:bolt-insert:7:2.5:u1", "B2:nut-insert:3::u1" }, saved.Select(o => $"{o.Code}:{o.Name}:{o.Qty}:{o.Price}:{o.CreateUser}"));
        }

        [Fact]
        public void Update_MatchesOnKeyAndReportsFailedMissingAndSubmittedRows()
        {
            using var host = new TestHost();
            var created = new DateTimeOffset(2020, 1, 2, 3, 4, 5, TimeSpan.Zero);
            var stored = new TestOrder { Code = "A1", Name = "old", Qty = 1, CreateUser = "creator", CreateTime = created };
            host.Db.Orders.AddRange(stored, new TestOrder { Code = "S1", Name = "sent", Qty = 1, Status = DocumentStatus.Submitted });
            host.Db.SaveChanges();
            host.Db.ChangeTracker.Clear();

            // Updating A1 keeps the stored Id, CreateTime and CreateUser and sets UpdateUser and
            // UpdateTime.
            var updated = host.Files.ParseAndSaveAsync(TestHost.Upload("u.csv", TestFiles.Make("csv", Header, new[] { "A1", "new", "8", "" })), ByName(), "update");
            // Row 2 renames A1 to "sent", clashing with S1's unique Name; row 3's X9 does not
            // exist; row 4's S1 is Submitted.
            var refused = host.Files.ParseAndSaveAsync(TestHost.Upload("u.csv", TestFiles.Make("csv", Header, new[] { "A1", "sent", "9", "" }, new[] { "X9", "x", "1", "" }, new[] { "S1", "s", "2", "" })), ByName(), "update");

            Assert.Equal((1, (string)null), updated);
            var a1 = host.Db.Orders.AsNoTracking().Single(o => o.Code == "A1");
            Assert.Equal((stored.Id, "new", 8, created, "creator", "u1"), (a1.Id, a1.Name, a1.Qty, a1.CreateTime, a1.CreateUser, a1.UpdateUser));
            Assert.NotNull(a1.UpdateTime);
            Assert.Equal(-1, refused.Item1);
            // The report is keyed by file row: 2 has the database error, 3 the missing-record
            // message, 4 the not-new-status message.
            Assert.Matches("^Key,Value\n2,[^\n]*UNIQUE constraint failed[^\n]*\n3,数据不存在，不能更新！\n4,单据不是新增状态，不能更新！\n$", ErrorCsv(host, refused.Item2));
            var s1 = host.Db.Orders.AsNoTracking().Single(o => o.Code == "S1");
            // S1 keeps Qty 1: a refused row is not written.
            Assert.Equal((DocumentStatus.Submitted, 1), (s1.Status, s1.Qty));
        }

        [Fact]
        public void XlsxWithABadRow_SavesNothingAndStoresTheMarkedFile()
        {
            using var host = new TestHost();
            // "many" cannot become B2's int Qty, so file row 3 fails.
            var rows = TestFiles.Make("xlsx", Header, new[] { "B1", "bolt", "7", "1" }, new[] { "B2", "nut", "many", "1" }, new[] { "B3", "cog", "2", "1" });

            var (count, id) = host.Files.ParseAndSaveAsync(TestHost.Upload("orders.xlsx", rows), ByName());

            Assert.Equal(-1, count);
            // One bad row stops the whole import, so B1 and B3 are not saved either.
            Assert.Empty(host.Db.Orders.AsNoTracking());
            var error = host.Db.ImportErrorFiles.AsNoTracking().Single(f => f.Id == id);
            // The report is named after the upload plus "_error", keeps the upload's type, and
            // records the mode and user.
            Assert.Equal(("orders_error", "xlsx", "insert", "u1"), (error.FileName, error.FileType, error.ImporttMode, error.CreateUser));
            using var package = new ExcelPackage(new MemoryStream(error.File));
            var sheet = package.Workbook.Worksheets[0];
            Assert.Equal("B2", sheet.Cells[3, 1].Value);
            // The report is the uploaded sheet with a message column E, filled only on failed
            // rows.
            Assert.Contains("many", (string)sheet.Cells[3, 5].Value);
            Assert.Null(sheet.Cells[2, 5].Value);
            Assert.Null(sheet.Cells[4, 5].Value);
        }

        [Fact]
        public void CsvWithARowThatFailsToSave_ReportsOnlyThatRow()
        {
            using var host = new TestHost();
            // A1 already exists, so the second csv row fails the unique Code index at save time,
            // not at parse.
            host.Db.Orders.Add(new TestOrder { Code = "A1" });
            host.Db.SaveChanges();
            var rows = TestFiles.Make("csv", Header, new[] { "C1", "a", "1", "" }, new[] { "A1", "b", "2", "" }, new[] { "C3", "c", "3", "" });

            var (count, id) = host.Files.ParseAndSaveAsync(TestHost.Upload("orders.csv", rows), ByName());

            Assert.Equal(-1, count);
            // Only file row 3 is reported, yet C1 and C3 are not kept either.
            Assert.Matches("^Key,Value\n3,[^\n]*UNIQUE constraint failed[^\n]*\n$", ErrorCsv(host, id));
            Assert.Equal(new[] { "A1" }, host.Db.Orders.AsNoTracking().Select(o => o.Code));
        }

        [Fact]
        public void CustomSave_ReplacesTheSaveAndItsFailuresAreReported()
        {
            using var host = new TestHost();
            var rows = TestFiles.Make("txt", Header, new[] { "B1", "bolt", "7", "" });

            // customConvert may change each mapped order; customSaveAsync replaces the database
            // save and returns a message for each failed row number.
            var (count, id) = host.Files.ParseAndSaveAsync(TestHost.Upload("orders.txt", rows), ByName(),
                customConvert: (o, cols, cells) => { o.Status = DocumentStatus.Submitted; return o; },
                customSaveAsync: (list, mode) => Task.FromResult(list.ToDictionary(o => 2, o => $"{o.Code}:{o.Status}:{mode}")));

            Assert.Equal(-1, count);
            // Any returned entry counts as a failure: the count is -1, and a txt upload gets a
            // tab-separated report.
            Assert.Equal("Key\tValue\n2\tB1:Submitted:insert\n", ErrorCsv(host, id));
            Assert.Empty(host.Db.Orders.AsNoTracking());
        }

        [Fact]
        public void Parse_ConvertsQuotedAndEmptyCellsAndReportsBadRowsByFileRow()
        {
            using var host = new TestHost();
            // B2 has a quoted Name holding a comma and doubled quotes, and an empty Qty; B3's Qty
            // is not a number.
            var rows = TestFiles.Make("csv", Header, new[] { "B1", "bolt", "7", "2.5" }, new[] { "B2", "\"nut, \"\"M8\"\"\"", "", "1" }, new[] { "B3", "cog", "many", "" });

            var (list, fails) = host.Files.Parse(TestHost.Upload("orders.csv", rows), ByName());

            // Parse returns every row, bad ones included: an empty or unparsable Qty leaves 0, and
            // an empty Price leaves null.
            Assert.Equal(new[] { "bolt:7:2.5", "nut, \"M8\":0:1", "cog:0:" }, list.Select(o => $"{o.Name}:{o.Qty}:{o.Price}"));
            // Only B3, file row 4, fails; an empty cell is not a failure.
            Assert.Equal(new[] { 4 }, fails.Keys);
        }

        [Fact]
        public void UnsupportedOrEmptyUploads()
        {
            using var host = new TestHost();

            // Every upload has the same content type, so the .pdf name is what gets the upload
            // refused.
            var ex = Assert.Throws<Exception>(() => host.Files.ParseAndSaveAsync(TestHost.Upload("orders.pdf", new byte[] { 1 }), ByName()));

            Assert.Equal("T:NotSupportFileType", ex.Message);
            // An empty csv saves nothing and stores no report.
            Assert.Equal((0, (string)null), host.Files.ParseAndSaveAsync(TestHost.Upload("orders.csv", new byte[0]), ByName()));
        }
    }
}

/*
 * Imports uploaded spreadsheet and text files into entity objects, and exports query results or
 * JSON tables as CSV, text or Excel bytes. On import, ParseAndSaveAsync picks a parser by file
 * extension and lets Parse turn each parsed row into a T by reflection, collecting per-row errors
 * keyed by row number. It then saves the rows in one database transaction that commits only when
 * no row failed. When any row fails, the uploaded bytes and the error map go to the parser's
 * GenerateErrorFile, and the result is stored as an ImportErrorFile whose Id is returned with -1.
 * On export, the generic overloads forward to the non-generic IQueryable versions, which take
 * their columns from the element type's properties, while the JObject versions take them from a
 * "Columns" array; both Excel exports put the header in row 1, data from row 2 and optional
 * footers after the data.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using OfficeOpenXml.Drawing;
using OfficeOpenXml.Style;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using Evrerel.Core.Language;
using Evrerel.Core.Models;

namespace Evrerel.Core.FileService
{
    public partial class FileService : IFileService
    {
        /// <summary>
        /// _lang supplies the translated text for thrown exceptions; _db receives both the imported
        /// entities and the error files.
        /// </summary>
        private readonly IMultiLanguageService _lang;
        private readonly IHttpContextAccessor _context;
        private readonly IFileImportStore _db;
        /// <summary>
        /// The current request's principal; its GetUserId result stamps CreateUser on parsed rows,
        /// UpdateUser on updated rows and the creator of error files.
        /// </summary>
        protected IPrincipal User { get { return _context?.HttpContext.User; } }
        public FileService(IMultiLanguageService lang
            , IHttpContextAccessor httpContext
            , IFileImportStore db)
        {
            _lang = lang;
            _context = httpContext;
            _db = db;
        }
        /// <summary>
        /// 解析、导入文件
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="file">文件</param>
        /// <param name="columns">要解析的字段（列名，字段名不区分大小写）</param>
        /// <param name="mode">导入模式：insert || update</param>
        /// <param name="customConvertFunction">自定义转换入委托，如果返回null，则转换器继续转换对象</param>
        /// <param name="beforeSave">保存数据库前调用，可以用于填充数据库表要求的外键字段</param>
        /// <param name="customSaveAsync">自定义保存异步方法</param>
        /// <returns>（失败行数，错误文件id）。
        ///  如果出现解析错误，返回 失败行数为-1，错误文件id。
        ///  如果成功，(成功行数，null)  </returns>
        public (int, string) ParseAndSaveAsync<T>(IFormFile file, ConvertColumn<T>[] columns
            , string mode = "insert" //mode:insert || update
            , Func<T, ConvertColumn<T>[], ImportColumn[], T> customConvertFunction = null
            , Func<T, string, T> beforeSave = null //保存前调用的方法，主要用来填充外键字段
            , Func<IList<T>, string, System.Threading.Tasks.Task<Dictionary<int, string>>> customSaveAsync = null   //自定义保存异步方法，比如循环保存的操作，一般用不上
        ) where T : class
            {
                // An empty or missing upload is not treated as an error: it falls to the final
                // else and returns (0, null) without touching the database.
                if (file != null && file.Length > 0)
                {
                    // The extension is the text after the last dot, lower-cased, so
                    // "Orders.v2.XLSX" gives "xlsx".
                    var splits = file.FileName.Split('.');
                    string extName = "";
                    if (splits != null && splits.Count() > 1)
                    {
                        extName = splits[splits.Count() - 1];
                    }
                    extName = extName?.ToLower();

                    // Cuts the extension and its dot off the original name by length, so
                    // "Orders.v2.XLSX" leaves "Orders.v2", which becomes the base of the error
                    // file name.
                    string fileName = file.FileName.Remove(file.FileName.Length - extName.Length - 1);

                    //依据文件类型，使用不同的解析方式
                    IImportFileParse parse = null;
                    // This parser is used here only to build error files, because Parse below
                    // picks its own parser for reading. Any extension not listed, including an
                    // empty one from a name with no dot, throws the translated NotSupportFileType
                    // message.
                    switch (extName)
                    {
                        case "xlsx":
                        case "xls":
                            parse = new ExcelFileParse();
                            break;
                        case "txt":
                            parse = new TextFileParse(this);
                            break;
                        case "csv":
                            parse = new CsvFileParse(this);
                            break;
                        default:
                            throw new Exception(_lang.Translate("NotSupportFileType"));
                    }

                    // Parse reads the whole upload into T objects, and fails maps a row number to
                    // its messages. Any entry in fails stops the import before anything is saved.
                    var (list, fails) = Parse<T>(file, columns, mode, customConvertFunction);

                    // outStream keeps a copy of the upload so that an error file can be built from
                    // the original content after parsing.
                    using (MemoryStream outStream = new MemoryStream())
                    {
                        file.CopyTo(outStream);
                        if (fails != null && fails.Count > 0)
                        {
                            // The error file combines the original content with the per-row
                            // messages and is saved by its own SaveChanges, outside any import
                            // transaction. The caller gets -1 and the stored record's Id, which it
                            // can use to fetch the file.
                            var bytes = parse.GenerateErrorFile(fails, outStream);
                            var errorFile = new ImportErrorFile
                            {
                                File = bytes,
                                FileName = fileName + "_error",
                                FileType = extName,
                            };
                            errorFile.CreateUser = User.GetUserId();
                            errorFile.ImporttMode = mode;
                            errorFile.Mime = file.ContentType;

                            _db.Add(errorFile);

                            _db.SaveChanges();
                            return (-1, errorFile.Id);
                        }

                        if (fails == null)
                            fails = new Dictionary<int, string>();

                        // A readable file with no data rows returns (0, null) and saves nothing.
                        if (list.Count == 0)
                            return (0, null);


                        var userId = User.GetUserId();

                        // fails is empty at this point, because parse failures returned above and
                        // a null map was replaced.
                        if (fails.Count() == 0)
                        {
                            if (customSaveAsync != null)
                            {
                                // A custom save receives the whole list and the mode and returns
                                // its own row-number map. Reading Result waits for it to finish. A
                                // null map returned here counts as success below.
                                fails = customSaveAsync(list, mode).Result;
                            }
                            else
                            {
                                if (mode == "insert")
                                {
                                    // seq counts rows from 1 and failures are keyed seq + 1, so
                                    // the first row is reported as 2 and the third as 4, the same
                                    // numbering Parse uses. seq rises in finally, so each row gets
                                    // its own key and Add never meets a duplicate.
                                    var seq = 1;
                                    // Each row is saved by its own SaveChanges inside one
                                    // transaction. A failing row is recorded and the loop goes on,
                                    // so one import reports every bad row, and the commit below
                                    // happens only if none failed.
                                    using (var transaction = _db.Database.BeginTransaction())
                                    {
                                        foreach (var item in list)
                                        {
                                            try
                                            {
                                                T _item = item;
                                                if (beforeSave != null)
                                                {
                                                    // beforeSave may return a different object from the
                                                    // one passed in; whatever it returns is what gets
                                                    // added.
                                                    _item = beforeSave(item, mode);
                                                }
                                                _db.Add(_item);
                                                _db.SaveChanges();
                                            }
                                            catch (Exception ex)
                                            {
                                                fails.Add(seq + 1, ex.GetBaseException().Message);
                                                // Drops the failed row, so later saves do not send it again.
                                                _db.Reset();
                                            }
                                            finally { seq++; }
                                        }

                                        if (fails.Count == 0)
                                        {
                                            transaction.Commit();
                                        }
                                        else
                                        {
                                            // Rolling back undoes the rows already saved in this
                                            // loop, so an import with any failed row leaves no new
                                            // data behind.
                                            transaction.Rollback();
                                            _db.Reset();
                                        }
                                    }
                                }
                                else
                                {
                                    using (var transaction = _db.Database.BeginTransaction())
                                    {
                                        var seq = 1;
                                        foreach (var item in list)
                                        {
                                            try
                                            {
                                                T _item = item;
                                                // Columns with Key set identify the stored row. With
                                                // FieldName values Code and OrgId, the dynamic LINQ
                                                // filter becomes "Code == @0 and OrgId == @1", and
                                                // the arguments are read from the parsed item by
                                                // property name in the same order.
                                                var keyColumns = columns.Where(f => f.Key).ToArray();
                                                string where = string.Join(" and ", keyColumns.Select((s, index) => $"{s.FieldName} == @{index}"));
                                                var existItem = _db.Set<T>().Where(where, keyColumns.Select(s => GetValue(item, s.FieldName)).ToArray()).FirstOrDefault();
                                                // A row with no stored match throws, so it becomes
                                                // that row's failure entry rather than an insert.
                                                if (existItem == null)
                                                {
                                                    throw new Exception("数据不存在，不能更新！");
                                                }
                                                if (beforeSave != null)
                                                {
                                                    _item = beforeSave(item, mode);
                                                }
                                                // Stored documents past the New status are rejected,
                                                // and the rejection is reported as that row's failure.
                                                if (existItem is IStatusForm)
                                                {
                                                    if (((IStatusForm)existItem).Status != DocumentStatus.New) throw new Exception("单据不是新增状态，不能更新！");
                                                }

                                                // The parsed object's values replace the stored ones
                                                // wholesale. The stored Id and creation stamp are
                                                // therefore copied onto it first and the update
                                                // stamp is set; without this, SetValues would
                                                // overwrite them with whatever the parsed object
                                                // holds.
                                                if (existItem is BaseTable && _item is BaseTable)
                                                {
                                                    ((BaseTable)_item).Id = ((BaseTable)existItem).Id;
                                                    ((BaseTable)_item).CreateTime = ((BaseTable)existItem).CreateTime;
                                                    ((BaseTable)_item).CreateUser = ((BaseTable)existItem).CreateUser;
                                                    ((BaseTable)_item).UpdateTime = DateTimeOffset.Now;
                                                    ((BaseTable)_item).UpdateUser = userId;
                                                }

                                                // SetValues copies the parsed object's property
                                                // values onto the tracked stored entity, so
                                                // SaveChanges updates the existing row instead of
                                                // adding a new one.
                                                _db.Entry(existItem).CurrentValues.SetValues(_item);
                                                _db.SaveChanges();
                                            }
                                            catch (Exception ex)
                                            {
                                                fails.Add(seq + 1, ex.GetBaseException().Message);
                                                _db.Reset();
                                            }
                                            finally { seq++; }
                                        }
                                        if (fails.Count == 0)
                                        {
                                            transaction.Commit();
                                        }
                                        else
                                        {
                                            // Failed rows were already reset in the catch above.
                                            transaction.Rollback();
                                        }
                                    }
                                }
                            }
                        }
                        // Save failures produce an error file in the same way as parse failures.
                        if (fails != null && fails.Count > 0)
                        {
                            var bytes = parse.GenerateErrorFile(fails, outStream);
                            var errorFile = new ImportErrorFile
                            {
                                File = bytes,
                                FileName = fileName + "_error",
                                FileType = extName,
                            };
                            errorFile.CreateUser = User.GetUserId();
                            errorFile.ImporttMode = mode;
                            errorFile.Mime = file.ContentType;

                            _db.Add(errorFile);
                            _db.SaveChanges();
                            return (-1, errorFile.Id);
                        }
                        else
                        {
                            // With no failures, the count returned is the number of parsed rows.
                            return (list.Count, null);
                        }
                    }
                }
                else
                {
                    return (0, null);
                }
            }
        /// <summary>
        /// 解析、导入文件
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="file">文件</param>
        /// <param name="columns">要解析的字段（列名，字段名不区分大小写）</param>
        /// <param name="mode">导入模式：insert || update</param>
        /// <param name="customConvertFunction">自定义转换入委托，如果返回null，则转换器继续转换对象</param>
        /// <returns></returns>
        public (IList<T>, Dictionary<int, string>) Parse<T>(IFormFile file, ConvertColumn<T>[] columns
            , string mode = "insert" //mode:insert || update
            , Func<T, ConvertColumn<T>[], ImportColumn[], T> customConvertFunction = null
            ) where T : class
        {
            // The extension check repeats the one in ParseAndSaveAsync so that Parse can be called
            // on its own; an unsupported extension throws before any reading.
            var splits = file.FileName.Split('.');
            string extName = "";
            if (splits != null && splits.Count() > 1)
            {
                extName = splits[splits.Count() - 1];
            }
            extName = extName?.ToLower();

            string[] extNames = new string[] { "xlsx", "xls", "txt", "csv" };
            if (!extNames.Contains(extName))
            {
                throw new Exception(_lang.Translate("NotSupportFileType"));
            }

            IList<T> list = null;
            Dictionary<int, string> fails = new Dictionary<int, string>();

            //依据文件类型，使用不同的解析方式
            IImportFileParse parse = null;
            switch (extName)
            {
                case "xlsx":
                case "xls":
                    parse = new ExcelFileParse();
                    break;
                case "txt":
                    parse = new TextFileParse(this);
                    break;
                case "csv":
                    parse = new CsvFileParse(this);
                    break;
                default:
                    throw new Exception(_lang.Translate("NotSupportFileType"));
            }

            if (file != null && file.Length > 0)
            {
                using (MemoryStream outStream = new MemoryStream())
                {
                    file.CopyTo(outStream);
                    if (parse != null)
                    {
                        //解析文件
                        list = new List<T>();
                        Type type = typeof(T);
                        var assembly = System.Reflection.Assembly.GetAssembly(type);
                        PropertyInfo[] pis = type.GetProperties();
                        // parseRs holds one cell collection per data row. Each cell carries its
                        // header Name and a Column value, which is used below as a 1-based index
                        // into that row.
                        var parseRs = parse.Parse(outStream);
                        // seq is the row's position in parseRs, and errors are keyed seq + 1, so
                        // the first data row is reported as row 2.
                        int seq = 1;
                        foreach (var rs in parseRs)
                        {
                            // Each row starts from a fresh T, created through its public
                            // parameterless constructor.
                            var obj = assembly.CreateInstance(type.FullName);
                            // The custom converter runs first and may fill the object or return
                            // another one. A null result means a fresh instance. The columns it
                            // does not mark CustomConvert are then filled on top of its result.
                            if (customConvertFunction != null)
                            {
                                obj = customConvertFunction((T)obj, columns, rs);
                                if (obj == null)
                                {
                                    obj = assembly.CreateInstance(type.FullName);

                                }
                            }

                            // Reference columns and custom-converted columns are skipped here;
                            // every other column maps one cell to the property named by its
                            // FieldName.
                            foreach (var c in columns.Where(f => !f.ReferenceColumn && !f.CustomConvert))
                            {
                                try
                                {
                                    // ColumnNumber 0 means the column is not yet resolved. The
                                    // cell whose Name equals ColumnName is found, and its number
                                    // is written back into the column definition, so later rows,
                                    // and later calls that reuse the same array, skip the lookup.
                                    var colNum = c.ColumnNumber;
                                    if (colNum == 0)
                                    {
                                        // Header names are compared exactly, case included. A
                                        // column that is never found is looked up again on each
                                        // row.
                                        var column = rs.FirstOrDefault(f => f.Name == c.ColumnName);
                                        if (column != null)
                                        {
                                            c.ColumnNumber = column.Column;
                                            colNum = column.Column;
                                        }
                                        else
                                        {
                                            // A missing key column is a row error, since update
                                            // mode needs it to find the stored row; a missing
                                            // ordinary column leaves its property unset.
                                            if (c.Key)
                                            {
                                                throw new Exception(c.ColumnName + "不存在");
                                            }
                                            else
                                            {
                                                continue;
                                            }
                                        }
                                    }
                                    // Column numbers are 1-based, so column 3 reads rs[2].
                                    var cell = rs[colNum - 1];
                                    // FieldName must match the property name exactly, case
                                    // included.
                                    var pi = pis.FirstOrDefault(f => f.Name == c.FieldName);
                                    if (pi != null)
                                    {
                                        var propertyType = pi.PropertyType;
                                        object val = null;
                                        // Numbers in a date column are read as OLE Automation date
                                        // serials, where the whole part counts days and the
                                        // fraction gives the time of day, so any value ending in
                                        // .5 is noon. Other values go through DateTime.Parse with
                                        // the current culture.
                                        if (propertyType == typeof(DateTime) || propertyType == typeof(DateTime?))
                                        {
                                            if (cell.Value != null)
                                            {
                                                //cell.Value为excel读取的数据转换成的类型
                                                if (cell.Value is decimal || cell.Value is double || cell.Value is int)
                                                {
                                                    val = DateTime.FromOADate(Convert.ToDouble(cell.Value));
                                                }
                                                else
                                                {
                                                    val = DateTime.Parse(cell.Value.ToString());
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // A nullable property takes its underlying type. An
                                            // empty cell leaves a value type null, which SetValue
                                            // turns into its default, as with dates above.
                                            var underlying = Nullable.GetUnderlyingType(propertyType) ?? propertyType;
                                            // Reference types such as string always go through the
                                            // conversion, so an empty cell gives null or an empty
                                            // string. Text that cannot convert to a value type,
                                            // such as "abc" for an int, throws into the row's
                                            // error entry.
                                            if (!underlying.IsValueType || !string.IsNullOrEmpty(cell.Value?.ToString()))
                                                val = Convert.ChangeType(cell.Value, underlying);
                                        }
                                        pi.SetValue(obj, val);
                                    }
                                    else
                                    {
                                        // A FieldName that names no property of T is reported
                                        // against every row, because the check runs per row.
                                        throw new Exception(c.FieldName + " is not exist in class!");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Several bad cells in one row share one entry: each further
                                    // message is appended after "; ", giving for example "error A;
                                    // error B".
                                    if (!fails.TryAdd(seq + 1, ex.GetBaseException().Message))
                                    {
                                        fails[seq + 1] += "; " + ex.GetBaseException().Message;
                                    }
                                }
                            }

                            // If T has a CreateUser property, it is set to the current user on
                            // every parsed row.
                            var userPi = pis.FirstOrDefault(f => f.Name == "CreateUser");
                            if (userPi != null)
                            {
                                userPi.SetValue(obj, User.GetUserId());
                            }

                            // Rows with errors are still added to the list, so list and fails
                            // together describe the whole file, and callers must check fails
                            // before saving.
                            list.Add((T)obj);
                            seq++;
                        }
                    }
                }
            }

            // fails is never null; list stays null only when the upload is empty.
            return (list, fails);
        }
        /// <summary>
        /// Reads a property by exact name through reflection for the update filter. An unknown name
        /// gives null, which then becomes that filter argument.
        /// </summary>
        private object GetValue<T>(T t, string fieldName) where T : class
        {
            var pi = typeof(T).GetProperties().FirstOrDefault(f => f.Name == fieldName);
            if (pi != null)
            {
                return pi.GetValue(t);
            }
            else
            {
                return null;
            }
        }


        #region static
        /// <summary>
        /// Runs the query once while writing and encodes the text as GB2312, unlike the JSON
        /// exports, which use UTF-8.
        /// </summary>
        public byte[] ToCSV(IQueryable source, bool displayHeader = false, string splitString = ",", int spaceRow = 0)
        {
            Encoding encoding = Encoding.GetEncoding("GB2312");
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            StringBuilder builder = new StringBuilder();
            // Columns are the element type's public properties, minus those declared by a type
            // named DynamicClass, so a System.Linq.Dynamic.Core projection exports only its own
            // fields, in reflection order.
            var cols = source.ElementType.GetProperties().Where(f => f.DeclaringType.Name != "DynamicClass").ToArray();
            if (displayHeader)
            {
                // Header cells are the property names, written without quoting.
                builder.AppendLine(string.Join(splitString, cols.Select(s => s.Name)));
            }
            foreach (var item in source)
            {
                // A value holding the separator, a quote or a line break is quoted. Nulls become
                // empty fields.
                builder.AppendLine(string.Join(splitString, cols.Select(s => CsvValue(s.GetValue(item, null), splitString))));
                // spaceRow adds that many blank lines after each data row; 0 writes the rows back
                // to back.
                for (int i = 0; i < spaceRow; i++)
                {
                    builder.AppendLine();
                }
            }
            return encoding.GetBytes(builder.ToString());
        }
        /// <summary>
        /// Wraps a value that holds the separator, a quote or a line break in quotes, doubling its
        /// quotes, so it stays one CSV field.
        /// </summary>
        private static object CsvValue(object value, string splitString)
        {
            // The separator is matched as a whole string, so a multi-character splitString such as
            // "||" counts only when it appears in full. With ",", a,b becomes "a,b" and say "hi"
            // becomes "say ""hi""". A value that needs no quoting is returned as its original
            // object, so Join formats it unchanged.
            var text = value?.ToString();
            if (text == null || !(text.Contains(splitString) || text.IndexOfAny(new[] { '"', '\r', '\n' }) >= 0))
            {
                return value;
            }
            return "\"" + text.Replace("\"", "\"\"") + "\"";
        }
        /// <summary>
        /// Same layout as the query CSV export, but encoded as UTF-8, with each value written
        /// exactly as its ToString gives it.
        /// </summary>
        public byte[] ToText(IQueryable source, bool displayHeader = false, string splitString = ",", int spaceRow = 0)
        {
            Encoding encoding = Encoding.UTF8;
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            StringBuilder builder = new StringBuilder();
            var cols = source.ElementType.GetProperties().Where(f => f.DeclaringType.Name != "DynamicClass").ToArray();
            if (displayHeader)
            {
                builder.AppendLine(string.Join(splitString, cols.Select(s => s.Name)));
            }
            foreach (var item in source)
            {
                builder.AppendLine(string.Join(splitString, cols.Select(s => s.GetValue(item, null))));
                for (int i = 0; i < spaceRow; i++)
                {
                    builder.AppendLine();
                }
            }
            return encoding.GetBytes(builder.ToString());
        }


        /// <summary>
        /// 导出Excel
        /// </summary>
        /// <param name="source"></param>
        /// <param name="columns">自定义导出列</param>
        /// <param name="sheetName"></param>
        public byte[] ToExcel(IQueryable source, IEnumerable<ExcelExportColumn> columns = null, string sheetName = "Sheet1")
        {
            // The package writes into fileStream on Save, and the bytes are copied out with
            // ToArray before the package is disposed.
            MemoryStream fileStream = new MemoryStream();

            using (var package = new ExcelPackage(fileStream))
            {
                // A blank sheet name falls back to Sheet1.
                var _sheetName = string.IsNullOrWhiteSpace(sheetName) ? "Sheet1" : sheetName;
                var worksheet = package.Workbook.Worksheets.Add(_sheetName);

                var cols = source.ElementType.GetProperties().Where(f => f.DeclaringType.Name != "DynamicClass").ToArray();
                var colCount = cols.Count();

                // i is the next worksheet row: 1 for the header, then one per data row, so after
                // the data it points at the first free row.
                int i = 1;
                ExcelExportColumn[] exportCols = new ExcelExportColumn[colCount];

                /*设置表头*/
                for (var a = 1; a <= colCount; a++)
                {
                    var name = cols[a - 1].Name;
                    // A caller column matches when its Field equals the property name. Properties
                    // with no match get a default column whose Field and Title are the property
                    // name, and caller columns that match no property are ignored.
                    var symbol = columns?.FirstOrDefault(f => f.Field == name);
                    if(symbol == null) {
                        symbol = new ExcelExportColumn(name, name);
                    }
                    
                    worksheet.Cells[i, a].Value = string.IsNullOrWhiteSpace(symbol.Title)?name:symbol.Title;

                    //自动识别类型
                    if (symbol.Type == null)
                    {
                        // The detected type is written onto the caller's ExcelExportColumn, so the
                        // caller's object keeps it after this call.
                        symbol.Type = cols[a - 1].PropertyType.UnderlyingSystemType;
                    }

                    exportCols[a - 1] = symbol;
                }
                i++;

                foreach (var item in source)
                {
                    for (var a = 1; a <= colCount; a++)
                    {
                        var colSymbol = exportCols[a - 1];

                        // A null value leaves its cell empty and unstyled.
                        var value = cols[a - 1].GetValue(item, null);

                        if (value != null)
                        {
                            // CustomConvert returns a value and a style. The style is stored on
                            // the column and applied just below, and each row's call replaces the
                            // one before.
                            if (colSymbol.CustomConvert != null)
                            {
                                (worksheet.Cells[i, a].Value, colSymbol.CustomStyle) = colSymbol.CustomConvert(value);
                            }
                            else if (colSymbol.Type == typeof(Image) || colSymbol.Type == typeof(Bitmap))//单独处理图片
                            {
                                // An image value is drawn as a picture over the cell instead of
                                // being stored in it, and continue skips the style block below.
                                Image image = (Image)value;
                                ExcelPicture excelPicture = null;
                                if (image != null)
                                {                                                      
                                    // The picture is named by its row and column, e.g. "pic11_2".
                                    excelPicture = worksheet.Drawings.AddPicture("pic" + i.ToString() + "_" + a.ToString(), image);
                                    //图片看做单元格，设置图片起始行，起始列，因为从0开始计算，所以要-1
                                    excelPicture.From.Column = a - 1;
                                    excelPicture.From.Row = i - 1;
                                    //原始图片大小设置（原始像素，分辨率）
                                    int width = excelPicture.Image.Width;
                                    // Halving uses integer division, so a picture of 401 by 301
                                    // pixels becomes 200 by 150.
                                    int height = excelPicture.Image.Height;
                                    //设置图片大小，原始大小的一半（row索引下标并不是从1开始, 索引下标从0开始），
                                    excelPicture.SetSize(width / 2, height / 2);
                                    //单元格所在行高大小等于图片的大小250（自适应）
                                    worksheet.Row(i).Height = 250;
                                    //设置对应的列宽大小 35 
                                    worksheet.Column(a).Width = 35;
                                }
                                continue;
                            }
                            else if (colSymbol.Type == typeof(DateTime) || colSymbol.Type == typeof(DateTime?))
                            {
                                worksheet.Cells[i, a].Value = Convert.ToDateTime(value);
                                // In Excel format codes, mm after yyyy means months and mm after
                                // HH means minutes, so the cell shows both date and time.
                                worksheet.Cells[i, a].Style.Numberformat.Format = "yyyy-mm-dd HH:mm:ss";
                            }
                            else if (colSymbol.Type == typeof(DateTimeOffset) || colSymbol.Type == typeof(DateTimeOffset?))
                            {
                                // The value is parsed again from its text and converted to the
                                // server's local time. A local time of exactly midnight shows as a
                                // date only; any other time also shows hours, minutes and seconds.
                                var date = DateTimeOffset.Parse(value.ToString()).LocalDateTime;
                                worksheet.Cells[i, a].Value = date;
                                worksheet.Cells[i, a].Style.Numberformat.Format = date.TimeOfDay == TimeSpan.Zero ? "yyyy-mm-dd" : "yyyy-mm-dd HH:mm:ss";
                            }
                            else
                            {
                                worksheet.Cells[i, a].Value = value;
                            }

                            //设置单元格样式
                            if (colSymbol.CustomStyle != null)
                            {
                                // Style fields left empty keep the cell's defaults. Colors are
                                // HTML color strings read by ColorTranslator, such as "#FF0000".
                                var style = colSymbol.CustomStyle;
                                if (!string.IsNullOrEmpty(style.Format))
                                {
                                    worksheet.Cells[i, a].Style.Numberformat.Format = style.Format;
                                }
                                if (!string.IsNullOrEmpty(style.FontColor))
                                {
                                    worksheet.Cells[i, a].Style.Font.Color.SetColor(ColorTranslator.FromHtml(style.FontColor));
                                }
                                if (!string.IsNullOrEmpty(style.BackgroundColor))
                                {
                                    worksheet.Cells[i, a].Style.Fill.PatternType = ExcelFillStyle.Solid;
                                    worksheet.Cells[i, a].Style.Fill.BackgroundColor.SetColor(ColorTranslator.FromHtml(style.BackgroundColor));
                                }
                            }
                        }
                    }

                    i++;
                }

                // Footer rows start at the first row after the data. A column's n-th footer goes
                // n-1 rows further down, so a column with two footers uses two rows.
                if (exportCols.Any(f => f.Footers != null))
                {
                    var rowIndex = i;

                    for (var r = 0; r < colCount; r++)
                    {
                        var colSeq = r + 1;
                        var colSymbol = exportCols[r];
                        if (colSymbol.Footers != null)
                        {
                            var seq = 0;
                            foreach (var f in colSymbol.Footers)
                            {
                                var cell = worksheet.Cells[rowIndex + seq, r + 1];
                                switch (f.Function)
                                {
                                    case ExcelFunctionType.static_value:
                                        // A static footer writes its Format text as the cell
                                        // value, which is why Format is not applied as a number
                                        // format below.
                                        cell.Value = f.Format;
                                        break;
                                    case ExcelFunctionType.sum:
                                        // Aggregates span row 2 to the last data row of this
                                        // column: with 10 data rows rowIndex is 12, and column 2
                                        // gets SUM(B2:B11).
                                        cell.Formula = string.Format("SUM({0})", new ExcelAddress(2, colSeq, rowIndex - 1, colSeq).Address);
                                        break;
                                    case ExcelFunctionType.avg:
                                        cell.Formula = string.Format("AVERAGE({0})", new ExcelAddress(2, colSeq, rowIndex - 1, colSeq).Address);
                                        break;
                                    case ExcelFunctionType.count:
                                        cell.Formula = string.Format("COUNTA({0})", new ExcelAddress(2, colSeq, rowIndex - 1, colSeq).Address);
                                        break;
                                }
                                if (!string.IsNullOrEmpty(f.Format) && f.Function != ExcelFunctionType.static_value)
                                {
                                    cell.Style.Numberformat.Format = f.Format;
                                }
                                if (!string.IsNullOrEmpty(f.FontColor))
                                {
                                    cell.Style.Font.Color.SetColor(ColorTranslator.FromHtml(f.FontColor));
                                }
                                if (!string.IsNullOrEmpty(f.BackgroundColor))
                                {
                                    cell.Style.Fill.PatternType = ExcelFillStyle.Solid;
                                    cell.Style.Fill.BackgroundColor.SetColor(ColorTranslator.FromHtml(f.BackgroundColor));
                                }

                                seq++;
                            }
                        }
                    }
                }
                //处理图片，图片所折算出来的行高和列宽和图片大小一样是不合理的，此处设置列宽和行高，使其合理
                //处理列宽，设置可以自动调整宽度自适应necel
                for (var a = 1; a <= colCount; a++)
                {
                    var colSymbol = exportCols[a - 1];
                    if (colSymbol.Width == 0)
                    {
                        if (colSymbol.Type != typeof(Image) && colSymbol.Type != typeof(Bitmap))
                        {
                            // Auto-fit, limited to widths from 5 to 200, measures rows 1 to i,
                            // which takes in the header and the first footer row. Image columns
                            // keep the width set while drawing.
                            worksheet.Cells[1, a, i, a].AutoFitColumns(5, 200);
                        }
                    }
                    else
                    {
                        //设值列宽度
                        worksheet.Column(a).Width = colSymbol.Width;
                    }
                }
                // Freezing at row 2, column 1 keeps the header row visible while scrolling; the
                // filter and the fill apply to the header cells only.
                worksheet.View.FreezePanes(2, 1); //设置冻结
                worksheet.Cells[1, 1, 1, colCount].AutoFilter = true;
                Color colFromHex = ColorTranslator.FromHtml("#B7DEE8");
                worksheet.Cells[1, 1, 1, colCount].Style.Fill.PatternType = ExcelFillStyle.Solid;
                worksheet.Cells[1, 1, 1, colCount].Style.Fill.BackgroundColor.SetColor(colFromHex);

                package.Save();

                return fileStream.ToArray();
            }
        }
        public byte[] ToCSV<T>(IEnumerable<T> source, bool displayHeader = false, string splitString = ",", int spaceRow = 0)
        {
            // AsQueryable wraps the in-memory sequence, so the query overload enumerates it in
            // memory.
            return this.ToCSV(source.AsQueryable(), displayHeader, splitString, spaceRow);
        }
        public byte[] ToText<T>(IEnumerable<T> source, bool displayHeader = false, string splitString = ",", int spaceRow = 0)
        {
            return this.ToText(source.AsQueryable(), displayHeader, splitString, spaceRow);
        }

        public byte[] ToExcel<T>(IEnumerable<T> source, IEnumerable<ExcelExportColumn> columns = null, string sheetName = "Sheet1")
        {
            return this.ToExcel(source.AsQueryable(), columns, sheetName);
        }
        public ExportFileInfo Export<T>(IEnumerable<T> source, GridExportFile export, string defaultOrder = "", Func<IEnumerable<ExcelExportColumn>, IEnumerable<ExcelExportColumn>> fieldsConvert = null)
        {
            // Forwards to the IQueryable<T> overload below, which passes the query on as a
            // non-generic IQueryable.
            return this.Export<T>(source.AsQueryable(), export, defaultOrder, fieldsConvert);
        }

        #endregion

        #region IQueryable
        public byte[] ToCSV<T>(IQueryable<T> source, bool displayHeader = false, string splitString = ",", int spaceRow = 0)
        {
            // AsQueryable returns an IQueryable<T> unchanged, so a database query still runs only
            // when the non-generic exporter enumerates it.
            IQueryable qry = source.AsQueryable();
            return ToCSV(qry, displayHeader, splitString, spaceRow);
        }
        public byte[] ToText<T>(IQueryable<T> source, bool displayHeader = false, string splitString = ",", int spaceRow = 0)
        {
            IQueryable qry = source.AsQueryable();
            return ToText(qry, displayHeader, splitString, spaceRow);
        }
        public byte[] ToExcel<T>(IQueryable<T> source, IEnumerable<ExcelExportColumn> columns = null, string sheetName = "Sheet1")
        {
            IQueryable qry = source.AsQueryable();
            return ToExcel(qry, columns, sheetName);
        }
        public ExportFileInfo Export<T>(IQueryable<T> source, GridExportFile export, string defaultOrder = "", Func<IEnumerable<ExcelExportColumn>, IEnumerable<ExcelExportColumn>> fieldsConvert = null)
        {
            IQueryable qry = source.AsQueryable();
            return Export(qry, export, defaultOrder, fieldsConvert);
        }
        #endregion

        #region  JSON生成文件,不直接使用EF查询生成JSON格式转换文件，确保数据库查询的安全性
        /// <summary>
        /// Expects a JObject with a "Columns" array, whose entries carry Name and TypeFullName, and
        /// a "Table" array of row objects keyed by those names. The output is UTF-8.
        /// </summary>
        public byte[] ToCSV(JObject source, bool displayHeader = false, string splitString = ",", int spaceRow = 0)
        {
            Encoding encoding = Encoding.UTF8;
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            StringBuilder builder = new StringBuilder();
            JArray columns = (JArray)source["Columns"];
            if (displayHeader)
            {
                var names = new List<string>();
                foreach (var c in columns)
                {
                    names.Add(c["Name"].Value<string>());
                }
                builder.AppendLine(string.Join(splitString, names));
            }
            JArray table = (JArray)source["Table"];
            // A missing or empty Table yields only the header, when one is requested.
            if (table != null && table.Count > 0)
            {
                foreach (var row in table)
                {
                    var cells = new List<object>();
                    foreach (var c in columns)
                    {
                        var name = c["Name"].Value<string>();
                        var type = c["TypeFullName"].Value<string>();
                        // Each value is converted to the type named by TypeFullName through
                        // Type.GetType. A name missing from a row gives null, which is written as
                        // an empty field.
                        var value = row[name] == null ? null : row[name].ToObject(Type.GetType(type));
                        cells.Add(value);
                    }
                    // As with query exports, a value holding the separator, a quote or a line break is
                    // quoted.
                    builder.AppendLine(string.Join(splitString, cells.Select(v => CsvValue(v, splitString))));
                    for (int i = 0; i < spaceRow; i++)
                    {
                        builder.AppendLine();
                    }
                }
            }
            return encoding.GetBytes(builder.ToString());
        }
        public byte[] ToText(JObject source, bool displayHeader = false, string splitString = ",", int spaceRow = 0)
        {
            // The text export of a JObject is identical to its CSV export, quoting and UTF-8
            // included.
            return this.ToCSV(source, displayHeader, splitString, spaceRow);
        }
        /// <summary>
        /// 导出Excel
        /// </summary>
        /// <param name="source"></param>
        /// <param name="columns">自定义导出列</param>
        /// <param name="sheetName"></param>
        public byte[] ToExcel(JObject source, IEnumerable<ExcelExportColumn> columns = null, string sheetName = "Sheet1")
        {
            MemoryStream fileStream = new MemoryStream();

            using (var package = new ExcelPackage(fileStream))
            {
                // The sheet name is used as given, with no fallback for a blank name.
                var worksheet = package.Workbook.Worksheets.Add(sheetName);

                JArray cols = null;
                int colCount = 0;
                // Columns come from the JSON "Columns" array when present and otherwise from the
                // caller's columns; with neither, the translated NoColumnsDefined error is thrown.
                // For example, 4 JSON columns and 6 caller columns give 4 sheet columns.
                if (source.ContainsKey("Columns"))
                {
                    cols = (JArray)source["Columns"];
                    colCount = cols.Count();
                }

                int cellCount = colCount == 0 ? columns == null ? 0 : columns.Count() : colCount;
                if (cellCount == 0)
                {
                    throw new Exception(_lang.Translate("NoColumnsDefined"));
                }
                int i = 1;

                ExcelExportColumn[] exportCols = new ExcelExportColumn[cellCount];

                /*设置表头*/
                var sysCols = columns == null ? null : columns.ToArray();
                for (var a = 1; a <= cellCount; a++)
                {
                    ExcelExportColumn symbol = null;
                    if (cols != null)
                    {
                        // With JSON columns, a caller column whose Field equals the JSON Name
                        // supplies title, type and styling. Its type otherwise defaults to the one
                        // named by AssemblyQualifiedName, and a name that cannot be resolved
                        // throws UndefinedColumnType.
                        var name = cols[a - 1]["Name"].Value<string>();
                        symbol = columns?.FirstOrDefault(f => f.Field == name);
                        if (symbol == null)
                        {
                            symbol = new ExcelExportColumn(name, name);
                        }
                        worksheet.Cells[i, a].Value = string.IsNullOrWhiteSpace(symbol.Title) ? name : symbol.Title;

                        if (symbol.Type == null)
                        {
                            var typeName = cols[a - 1]["AssemblyQualifiedName"].Value<string>();
                            symbol.Type = Type.GetType(typeName);
                            if (symbol.Type == null)
                            {
                                throw new Exception(_lang.Translate("UndefinedColumnType"));
                            }
                        }
                    }
                    else
                    {
                        // Without JSON columns, the caller's columns are used in order, and each
                        // must already carry a Type, since there is nothing to infer it from.
                        symbol = sysCols[a - 1];
                        var name = symbol.Field;
                        if (symbol == null)
                        {
                            symbol = new ExcelExportColumn(name, name);
                        }

                        worksheet.Cells[i, a].Value = string.IsNullOrWhiteSpace(symbol.Title) ? name : symbol.Title;

                        if (symbol.Type == null)
                        {
                            throw new Exception(_lang.Translate("UndefinedColumnType"));
                        }
                    }

                    exportCols[a - 1] = symbol;
                }
                i++;

                var table = (JArray)source["Table"];
                foreach (var item in table)
                {
                    // Cells are read by each column's Field, which is the JSON column name when
                    // "Columns" is given.
                    for (var a = 1; a <= cellCount; a++)
                    {
                        var colSymbol = exportCols[a - 1];
                        var colName = colSymbol.Field;

                        // A row that lacks the field leaves its cell empty. Otherwise the JSON
                        // token is converted to the column's Type and then handled as in the query
                        // export.
                        var v = item[colName];
                        object objVal = null;
                        if (v == null)
                        {
                            objVal = null;
                        }
                        else
                            objVal = v.ToObject(colSymbol.Type);

                        if (objVal != null)
                        {
                            if (colSymbol.CustomConvert != null)
                            {
                                (worksheet.Cells[i, a].Value, colSymbol.CustomStyle) = colSymbol.CustomConvert(objVal);
                            }
                            else if (colSymbol.Type == typeof(Image) || colSymbol.Type == typeof(Bitmap))//单独处理图片
                            {
                                Image image = (Image)objVal;
                                ExcelPicture excelPicture = null;
                                if (image != null)
                                {
                                    excelPicture = worksheet.Drawings.AddPicture("pic" + i.ToString() + "_" + a.ToString(), image);
                                    //图片看做单元格，设置图片起始行，起始列，因为从0开始计算，所以要-1
                                    excelPicture.From.Column = a - 1;
                                    excelPicture.From.Row = i - 1;
                                    //原始图片大小设置（原始像素，分辨率）
                                    int width = excelPicture.Image.Width;
                                    int height = excelPicture.Image.Height;
                                    //设置图片大小，原始大小的一半（row索引下标并不是从1开始, 索引下标从0开始），
                                    excelPicture.SetSize(width / 2, height / 2);
                                    //单元格所在行高大小等于图片的大小250（自适应）
                                    worksheet.Row(i).Height = 250;
                                    //设置对应的列宽大小 35 
                                    worksheet.Column(a).Width = 35;
                                }
                                continue;
                            }
                            else if (colSymbol.Type == typeof(DateTime) || colSymbol.Type == typeof(DateTime?))
                            {
                                worksheet.Cells[i, a].Value = Convert.ToDateTime(objVal);
                                worksheet.Cells[i, a].Style.Numberformat.Format = "yyyy-mm-dd HH:mm:ss";
                            }
                            else if (colSymbol.Type == typeof(DateTimeOffset) || colSymbol.Type == typeof(DateTimeOffset?))
                            {
                                var date = DateTimeOffset.Parse(objVal.ToString()).LocalDateTime;
                                worksheet.Cells[i, a].Value = date;
                                worksheet.Cells[i, a].Style.Numberformat.Format = date.TimeOfDay == TimeSpan.Zero ? "yyyy-mm-dd" : "yyyy-mm-dd HH:mm:ss";
                            }
                            else
                            {
                                worksheet.Cells[i, a].Value = objVal;
                            }

                            //设置单元格样式
                            if (colSymbol.CustomStyle != null)
                            {
                                var style = colSymbol.CustomStyle;
                                if (!string.IsNullOrEmpty(style.Format))
                                {
                                    worksheet.Cells[i, a].Style.Numberformat.Format = style.Format;
                                }
                                if (!string.IsNullOrEmpty(style.FontColor))
                                {
                                    worksheet.Cells[i, a].Style.Font.Color.SetColor(ColorTranslator.FromHtml(style.FontColor));
                                }
                                if (!string.IsNullOrEmpty(style.BackgroundColor))
                                {
                                    worksheet.Cells[i, a].Style.Fill.PatternType = ExcelFillStyle.Solid;
                                    worksheet.Cells[i, a].Style.Fill.BackgroundColor.SetColor(ColorTranslator.FromHtml(style.BackgroundColor));
                                }
                            }
                        }
                    }

                    i++;
                }

                // Footers, column widths, the frozen header and the header fill follow the same
                // rules as the query export, over cellCount columns.
                if (exportCols.Any(f => f.Footers != null))
                {
                    var rowIndex = i;

                    for (var r = 0; r < cellCount; r++)
                    {
                        var colSeq = r + 1;
                        var colSymbol = exportCols[r];
                        if (colSymbol.Footers != null)
                        {
                            var seq = 0;
                            foreach (var f in colSymbol.Footers)
                            {
                                var cell = worksheet.Cells[rowIndex + seq, r + 1];
                                switch (f.Function)
                                {
                                    case ExcelFunctionType.static_value:
                                        cell.Value = f.Format;
                                        break;
                                    case ExcelFunctionType.sum:
                                        cell.Formula = string.Format("SUM({0})", new ExcelAddress(2, colSeq, rowIndex - 1, colSeq).Address);
                                        break;
                                    case ExcelFunctionType.avg:
                                        cell.Formula = string.Format("AVERAGE({0})", new ExcelAddress(2, colSeq, rowIndex - 1, colSeq).Address);
                                        break;
                                    case ExcelFunctionType.count:
                                        cell.Formula = string.Format("COUNTA({0})", new ExcelAddress(2, colSeq, rowIndex - 1, colSeq).Address);
                                        break;
                                }
                                if (!string.IsNullOrEmpty(f.Format) && f.Function != ExcelFunctionType.static_value)
                                {
                                    cell.Style.Numberformat.Format = f.Format;
                                }
                                if (!string.IsNullOrEmpty(f.FontColor))
                                {
                                    cell.Style.Font.Color.SetColor(ColorTranslator.FromHtml(f.FontColor));
                                }
                                if (!string.IsNullOrEmpty(f.BackgroundColor))
                                {
                                    cell.Style.Fill.PatternType = ExcelFillStyle.Solid;
                                    cell.Style.Fill.BackgroundColor.SetColor(ColorTranslator.FromHtml(f.BackgroundColor));
                                }

                                seq++;
                            }
                        }
                    }
                }
                //处理图片，图片所折算出来的行高和列宽和图片大小一样是不合理的，此处设置列宽和行高，使其合理
                //处理列宽，设置可以自动调整宽度自适应necel
                for (var a = 1; a <= cellCount; a++)
                {
                    var colSymbol = exportCols[a - 1];
                    if (colSymbol.Width == 0)
                    {
                        if (colSymbol.Type != typeof(Image) && colSymbol.Type != typeof(Bitmap))
                        {
                            worksheet.Cells[1, a, i, a].AutoFitColumns(5, 200);
                        }
                    }
                    else
                    {
                        //设值列宽度
                        worksheet.Column(a).Width = colSymbol.Width;
                    }
                }
                worksheet.View.FreezePanes(2, 1); //设置冻结
                worksheet.Cells[1, 1, 1, cellCount].AutoFilter = true;
                Color colFromHex = ColorTranslator.FromHtml("#B7DEE8");
                worksheet.Cells[1, 1, 1, cellCount].Style.Fill.PatternType = ExcelFillStyle.Solid;
                worksheet.Cells[1, 1, 1, cellCount].Style.Fill.BackgroundColor.SetColor(colFromHex);

                package.Save();

                return fileStream.ToArray();
            }
        }
        #endregion
    }
}

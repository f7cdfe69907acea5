using Microsoft.AspNetCore.Http;
using Evrerel.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace Evrerel.Core.FileService
{
    /// <summary>
    /// Import parses an uploaded file into entities with per-row errors; the export overloads take
    /// IQueryable, typed IQueryable, IEnumerable or JObject sources and write CSV, text or Excel
    /// bytes.
    /// </summary>
    public interface IFileService
    {
        /// <summary>
        /// T:檔案轉出的格式等於資料裡的欄位型態
        /// file:轉換的檔案格式
        /// fieldOptions:
        ///              key:實體欄位名稱
        ///              value:實體欄位中文敘述、檔案欄位位置、是否為必填欄位、驗證欄位長度、自動轉換function
        /// </summary>
        (int, string) ParseAndSaveAsync<T>(IFormFile file, ConvertColumn<T>[] columns, string mode = "insert", Func<T, ConvertColumn<T>[], ImportColumn[], T> customConvert = null, Func<T, string, T> beforeSave = null, Func<IList<T>, string, Task<Dictionary<int, string>>> customSaveAsync = null) where T : class;
        /// <summary>
        /// 1.回傳轉換為物件正確資料與毀損資料
        /// 2.對下方參數欄位說明
        ///   key:實體欄位名稱
        ///    value:實體欄位中文敘述、檔案欄位位置、是否為必填欄位、驗證欄位長度、自動轉換function
        /// </summary>
        (IList<T>, Dictionary<int, string>) Parse<T>(IFormFile file, ConvertColumn<T>[] columns, string mode = "insert", Func<T, ConvertColumn<T>[], ImportColumn[], T> customConvertFunction = null) where T : class;

        /// <summary>
        /// CSV格式
        /// </summary>
        /// <param name="source">Linq資料庫集合</param>
        /// <param name="displayHeader">是否顯示Header</param>
        /// <param name="splitString">隔離符號</param>
        /// <param name="spaceRow">每List換行數</param>
        byte[] ToCSV(IQueryable source, bool displayHeader = false, string splitString = ",", int spaceRow = 0);
        /// <summary>
        /// Txt格式
        /// </summary>
        /// <param name="source">Linq資料庫集合</param>
        /// <param name="displayHeader">是否顯示Header</param>
        /// <param name="splitString">隔離符號</param>
        /// <param name="spaceRow">每List換行數</param>
        byte[] ToText(IQueryable source, bool displayHeader = false, string splitString = ",", int spaceRow = 0);
        /// <summary>
        /// Excel格式
        /// </summary>
        /// <param name="source">Linq資料庫集合</param>
        /// <param name="sheetName">Excel Sheet頁籤名稱</param>
        byte[] ToExcel(IQueryable source, IEnumerable<ExcelExportColumn> columns = null, string sheetName = "Sheet1");
        /// <summary>
        /// 單階匯出
        /// </summary>
        /// <param name="queryModel">Linq資料集合</param>
        /// <param name="export">Grid匯出物件</param>
        /// <param name="defaultOrder">預設排序律定</param>
        /// <param name="fieldsConvert">驗證欄位</param>
        ExportFileInfo Export(IQueryable queryModel, GridExportFile export, string defaultOrder = "", Func<IEnumerable<ExcelExportColumn>, IEnumerable<ExcelExportColumn>> fieldsConvert = null);

        /// <summary>
        /// CSV格式
        /// </summary>
        /// <param name="source">Linq資料庫集合</param>
        /// <param name="displayHeader">是否顯示Header</param>
        /// <param name="splitString">隔離符號</param>
        /// <param name="spaceRow">每List換行數</param>
        byte[] ToCSV<T>(IQueryable<T> source, bool displayHeader = false, string splitString = ",", int spaceRow = 0);
        /// <summary>
        /// Txt格式
        /// </summary>
        /// <param name="source">Linq資料庫集合</param>
        /// <param name="displayHeader">是否顯示Header</param>
        /// <param name="splitString">隔離符號</param>
        /// <param name="spaceRow">每List換行數</param>
        byte[] ToText<T>(IQueryable<T> source, bool displayHeader = false, string splitString = ",", int spaceRow = 0);
        /// <summary>
        /// Excel格式
        /// </summary>
        /// <param name="source">Linq資料庫集合</param>
        /// <param name="sheetName">Excel Sheet頁籤名稱</param>
        byte[] ToExcel<T>(IQueryable<T> source, IEnumerable<ExcelExportColumn> columns = null, string sheetName = "Sheet1");
        /// <summary>
        /// 單階匯出
        /// </summary>
        /// <param name="source">Linq資料集合</param>
        /// <param name="export">Grid匯出物件</param>
        /// <param name="defaultOrder">預設排序律定</param>
        /// <param name="fieldsConvert">驗證欄位</param>
        ExportFileInfo Export<T>(IQueryable<T> source, GridExportFile export, string defaultOrder = "", Func<IEnumerable<ExcelExportColumn>, IEnumerable<ExcelExportColumn>> fieldsConvert = null);


        /// <summary>
        /// CSV格式
        /// </summary>
        /// <param name="source">Linq資料庫集合</param>
        /// <param name="displayHeader">是否顯示Header</param>
        /// <param name="splitString">隔離符號</param>
        /// <param name="spaceRow">每List換行數</param>
        byte[] ToCSV<T>(IEnumerable<T> source, bool displayHeader = false, string splitString = ",", int spaceRow = 0);
        /// <summary>
        /// Txt格式
        /// </summary>
        /// <param name="source">Linq資料庫集合</param>
        /// <param name="displayHeader">是否顯示Header</param>
        /// <param name="splitString">隔離符號</param>
        /// <param name="spaceRow">每List換行數</param>
        byte[] ToText<T>(IEnumerable<T> source, bool displayHeader = false, string splitString = ",", int spaceRow = 0);
        /// <summary>
        /// Excel格式
        /// </summary>
        /// <param name="source">Linq資料庫集合</param>
        /// <param name="sheetName">Excel Sheet頁籤名稱</param>
        byte[] ToExcel<T>(IEnumerable<T> source, IEnumerable<ExcelExportColumn> columns = null, string sheetName = "Sheet1");
        /// <summary>
        /// 單階匯出
        /// </summary>
        /// <param name="source">Linq資料集合</param>
        /// <param name="export">Grid匯出物件</param>
        /// <param name="defaultOrder">預設排序律定</param>
        /// <param name="fieldsConvert">驗證欄位</param>
        ExportFileInfo Export<T>(IEnumerable<T> source, GridExportFile export, string defaultOrder = "", Func<IEnumerable<ExcelExportColumn>, IEnumerable<ExcelExportColumn>> fieldsConvert = null);

        // ======================== JObject ========================
        /// <summary>
        /// CSV格式
        /// </summary>
        /// <param name="source">Linq資料庫集合</param>
        /// <param name="displayHeader">是否顯示Header</param>
        /// <param name="splitString">隔離符號</param>
        /// <param name="spaceRow">每List換行數</param>
        byte[] ToCSV(JObject source, bool displayHeader = false, string splitString = ",", int spaceRow = 0);
        /// <summary>
        /// Txt格式
        /// </summary>
        /// <param name="source">Linq資料庫集合</param>
        /// <param name="displayHeader">是否顯示Header</param>
        /// <param name="splitString">隔離符號</param>
        /// <param name="spaceRow">每List換行數</param>
        byte[] ToText(JObject source, bool displayHeader = false, string splitString = ",", int spaceRow = 0);
        /// <summary>
        /// Excel格式
        /// </summary>
        /// <param name="source">Linq資料庫集合</param>
        /// <param name="sheetName">Excel Sheet頁籤名稱</param>
        byte[] ToExcel(JObject source, IEnumerable<ExcelExportColumn> columns = null, string sheetName = "Sheet1");
}
}

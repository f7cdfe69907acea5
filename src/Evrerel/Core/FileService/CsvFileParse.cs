using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Evrerel.Core.FileService
{
    public class CsvFileParse:IImportFileParse
    {
        private readonly IFileService _file;
        public CsvFileParse(IFileService fileService)
        {
            _file = fileService;
        }
        /// <summary>
        /// 生成错误行数据字节流
        /// </summary>
        public byte[] GenerateErrorFile(Dictionary<int, string> errorRows,MemoryStream fileStream=null)
        {
            // The uploaded stream is ignored; the report is rebuilt from the error rows alone as
            // comma-separated text.
            return _file.ToCSV(errorRows, true, ",");
        }

        /// <summary>
        /// 根据文件流格式化
        /// </summary>
        public IList<ImportColumn[]> Parse(MemoryStream stream)
        {
            IList<ImportColumn[]> rtnDatas = new List<ImportColumn[]>();
            // GB2312 comes from the code-pages provider that AddVtFileService registers.
            var encoding = Encoding.GetEncoding("GB2312");
            // Rewinds so a stream already written or read is parsed from the start.
            stream.Position = 0;
            using (var reader = new StreamReader(stream,encoding))
            {
                var columnLine = reader.ReadLine();
                string[] columnNames;
                if (columnLine != null)
                     columnNames = columnLine.Split(',');
                else
                     throw new Exception("第一行为列名，不能为空");
          
                while (!reader.EndOfStream)
                {
                    columnLine = reader.ReadLine();
                    // Splits on every comma with no quote handling, so a quoted value containing a
                    // comma shifts the later columns.
                    var values = columnLine.Split(',');
                    var datas = new ImportColumn[values.Length];
                    for (int i = 0; i < values.Length; i++)
                    {
                        // A data row with more fields than the header throws
                        // IndexOutOfRangeException here; a shorter row just yields fewer columns.
                        datas[i] = new ImportColumn(i + 1, columnNames[i], values[i]);
                    }
                    rtnDatas.Add(datas);
                }
            }
            return rtnDatas;
        }

    }
}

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
                     columnNames = SplitLine(columnLine);
                else
                     throw new Exception("第一行为列名，不能为空");
          
                while (!reader.EndOfStream)
                {
                    columnLine = reader.ReadLine();
                    var values = SplitLine(columnLine);
                    var datas = new ImportColumn[values.Length];
                    for (int i = 0; i < values.Length; i++)
                    {
                        // A field past the header has a null name; a shorter row just yields fewer
                        // columns.
                        datas[i] = new ImportColumn(i + 1, i < columnNames.Length ? columnNames[i] : null, values[i]);
                    }
                    rtnDatas.Add(datas);
                }
            }
            return rtnDatas;
        }

        /// <summary>
        /// Splits a line on the commas outside double quotes. A field that starts with a quote
        /// loses its quotes, and "" inside it stands for one quote.
        /// </summary>
        private static string[] SplitLine(string line)
        {
            var values = new List<string>();
            var value = new StringBuilder();
            var quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                var c = line[i];
                if (quoted && c == '"' && i + 1 < line.Length && line[i + 1] == '"')
                {
                    value.Append(line[++i]);
                }
                else if (c == '"' && (quoted || value.Length == 0))
                {
                    quoted = !quoted;
                }
                else if (c == ',' && !quoted)
                {
                    values.Add(value.ToString());
                    value.Clear();
                }
                else
                {
                    value.Append(c);
                }
            }
            values.Add(value.ToString());
            return values.ToArray();
        }
    }
}

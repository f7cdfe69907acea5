/*
 * Parses tab-separated text whose first line holds the column names, turning each later line into
 * an array of ImportColumn; error files come from IFileService.ToCSV with a tab delimiter. Text is
 * read with StreamReader's default UTF-8, unlike the GB2312 used for CSV.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Evrerel.Core.FileService
{
    public class TextFileParse : IImportFileParse
    {
        private readonly IFileService _file;
        public TextFileParse(IFileService fileService)
        {
            _file = fileService;
        }

        public byte[] GenerateErrorFile(Dictionary<int, string> errorRows, MemoryStream fileStream = null)
        {
            return _file.ToCSV(errorRows,true,"\t");
        }

        public IList<ImportColumn[]> Parse(MemoryStream stream)
        {
            IList<ImportColumn[]> rtnDatas = new List<ImportColumn[]>();
            // Rewinds first, since the caller may have just written the upload into the stream.
            stream.Position = 0;
            using (var reader = new StreamReader(stream))
            {
                var columnLine = reader.ReadLine();
                string[] columnNames;
                if (columnLine != null)
                    columnNames = columnLine.Split('\t');
                else
                    throw new Exception("第一行为列名，不能为空");

                while (!reader.EndOfStream)
                {
                    columnLine = reader.ReadLine();
                    // A plain split with no quoting, unlike the CSV parser: a tab inside a value
                    // can't be escaped, and a blank line yields one column holding an empty
                    // string.
                    var values = columnLine.Split('\t');
                    var datas = new ImportColumn[values.Length];
                    for (int i = 0; i < values.Length; i++)
                    {
                        // Columns are numbered from 1, as in ExcelFileParse; a field past the
                        // header has a null name, as a blank Excel header does.
                        datas[i] = new ImportColumn(i + 1, i < columnNames.Length ? columnNames[i] : null, values[i]);
                    }
                    rtnDatas.Add(datas);
                }
            }
            return rtnDatas;
        }
    }
}

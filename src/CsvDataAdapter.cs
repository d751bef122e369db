using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;

namespace Brarira.Framework
{
    /// <summary>
    /// Reads a CSV file, as Data.Export writes it, into one table of strings: a column per field of
    /// the header (Column1, Column2, ... without one) and a row per line. An empty field is DBNull.
    /// </summary>
    public class CsvDataAdapter
    {
        private readonly string _fileName;
        private readonly bool _firstRowIsHeader;

        public CsvDataAdapter(string fileName, bool firstRowIsHeader)
        {
            _fileName = fileName;
            _firstRowIsHeader = firstRowIsHeader;
        }

        public void Fill(DataSet dataSet, string tableName)
        {
            DataTable table = dataSet.Tables.Add(tableName);
            bool header = _firstRowIsHeader;
            foreach (string line in File.ReadAllLines(_fileName))
            {
                List<string> fields = SplitFields(line);
                if (header)
                {
                    foreach (string field in fields)
                        table.Columns.Add(field, typeof(string));
                    header = false;
                    continue;
                }
                while (table.Columns.Count < fields.Count)
                    table.Columns.Add();
                DataRow row = table.NewRow();
                for (int i = 0; i < fields.Count; i++)
                    row[i] = fields[i] == String.Empty ? (object)DBNull.Value : fields[i];
                table.Rows.Add(row);
            }
        }

        /// <summary>
        /// Fields are split on commas. A double-quoted field loses its quotes and keeps the commas
        /// inside them, and a doubled quote in it stands for one: "Smith, ""Ann""" gives Smith, "Ann".
        /// </summary>
        private static List<string> SplitFields(string line)
        {
            List<string> fields = new List<string>();
            StringBuilder field = new StringBuilder();
            bool quoted = false;
            char previous = '\0';
            foreach (char c in line)
            {
                if (c == '"')
                {
                    if (!quoted && previous == '"')
                        field.Append(c);
                    quoted = !quoted;
                }
                else if (c == ',' && !quoted)
                {
                    fields.Add(field.ToString());
                    field.Length = 0;
                }
                else
                    field.Append(c);
                previous = c;
            }
            fields.Add(field.ToString());
            return fields;
        }
    }
}

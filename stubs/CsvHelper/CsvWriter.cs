// Stand-in of the CSV library's 2.x API (namespace CsvHelper), which the served versions no longer
// have: writes fields as RFC 4180 records, quoting a field that holds a comma, a quote, a line
// break, or spaces at either end.
using System;
using System.Collections.Generic;
using System.IO;

namespace CsvHelper
{
    public class CsvWriter : IDisposable
    {
        readonly TextWriter _writer;
        readonly List<string> _record = new List<string>();

        public CsvWriter(TextWriter writer)
        {
            _writer = writer;
        }

        public void WriteField(string field)
        {
            field = field ?? string.Empty;
            var quote = field.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0
                || (field.Length > 0 && (char.IsWhiteSpace(field[0]) || char.IsWhiteSpace(field[field.Length - 1])));
            _record.Add(quote ? "\"" + field.Replace("\"", "\"\"") + "\"" : field);
        }

        public void NextRecord()
        {
            _writer.Write(string.Join(",", _record));
            _writer.Write("\r\n");
            _record.Clear();
        }

        public void Dispose()
        {
            _writer.Flush();
        }
    }
}

// Stand-in of the CSV library's 2.x API (namespace CsvHelper), which the served versions no longer
// have: reads RFC 4180 records (quoted fields with doubled quotes and line breaks; records end at
// CRLF, LF or CR); the first record is the header when the configuration says so.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CsvHelper.Configuration;

namespace CsvHelper
{
    public class CsvReader : IDisposable
    {
        readonly TextReader _reader;
        readonly CsvConfiguration _configuration;
        bool _headerRead;

        public CsvReader(TextReader reader)
            : this(reader, new CsvConfiguration())
        {
        }

        public CsvReader(TextReader reader, CsvConfiguration configuration)
        {
            _reader = reader;
            _configuration = configuration;
        }

        public string[] FieldHeaders { get; private set; }

        public string[] CurrentRecord { get; private set; }

        /// <summary>
        /// Moves to the next record; false at the end of the text.
        /// </summary>
        public bool Read()
        {
            if (_configuration.HasHeaderRecord && !_headerRead)
            {
                _headerRead = true;
                FieldHeaders = NextRecord();
                if (FieldHeaders == null)
                {
                    CurrentRecord = null;
                    return false;
                }
            }

            CurrentRecord = NextRecord();
            return CurrentRecord != null;
        }

        string[] NextRecord()
        {
            while (true)
            {
                var record = ParseRecord();
                if (record == null)
                {
                    return null;
                }
                if (_configuration.SkipEmptyRecords && record.All(string.IsNullOrEmpty))
                {
                    continue;
                }
                return record;
            }
        }

        /// <summary>
        /// Fields split only at commas and quote only with double quotes. Unlike the library, this
        /// stub never reads a delimiter or quote character from the configuration.
        /// </summary>
        string[] ParseRecord()
        {
            if (_reader.Peek() < 0)
            {
                return null;
            }

            var fields = new List<string>();
            var field = new StringBuilder();
            var inQuotes = false;

            while (true)
            {
                var c = _reader.Read();
                if (c < 0)
                {
                    break;
                }

                var ch = (char)c;
                if (inQuotes)
                {
                    if (ch == '"')
                    {
                        if (_reader.Peek() == '"')
                        {
                            _reader.Read();
                            field.Append('"');
                        }
                        else
                        {
                            inQuotes = false;
                        }
                    }
                    else
                    {
                        field.Append(ch);
                    }
                }
                else if (ch == '"')
                {
                    inQuotes = true;
                }
                else if (ch == ',')
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else if (ch == '\r' || ch == '\n')
                {
                    if (ch == '\r' && _reader.Peek() == '\n')
                    {
                        _reader.Read();
                    }
                    break;
                }
                else
                {
                    field.Append(ch);
                }
            }

            fields.Add(field.ToString());
            return fields.ToArray();
        }

        /// <summary>
        /// Does nothing here, so the TextReader stays open. The library's reader disposes its
        /// parser and, with it, the TextReader.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

/*
 * Converts between CSV text and a list of string-array rows using CsvHelper. Export writes one
 * header record followed by one record per row. Import reads text back into rows plus a separate
 * header array, so the first record written by Export comes back as the headers rather than as a
 * data row.
 */
using System.Collections.Generic;
using System.IO;
using CsvHelper;
using CsvHelper.Configuration;

namespace ModestTree
{
    public class CsvLocalizationFileFormat : ILocalizationFileFormat
    {
        /// <summary>
        /// Fields are written exactly as given and rows may differ in length from the headers;
        /// ParseCsv checks lengths on import.
        /// </summary>
        public string Export(List<string[]> translations, string[] headers)
        {
            using (var stringWriter = new StringWriter())
            {
                using (var csvWriter = new CsvWriter(stringWriter))
                {
                    foreach (var header in headers)
                    {
                        csvWriter.WriteField(header);
                    }

                    // NextRecord ends the header line; without it the first data field would be
                    // appended to the header record.
                    csvWriter.NextRecord();

                    foreach (var row in translations)
                    {
                        foreach (var field in row)
                        {
                            csvWriter.WriteField(field);
                        }

                        csvWriter.NextRecord();
                    }
                }

                // Taken after the CsvWriter has been disposed, so everything it wrote has reached
                // the StringWriter.
                return stringWriter.ToString();
            }
        }

        public List<string[]> Import(string fileContents, out string[] headers)
        {
            using (var stringReader = new StringReader(fileContents))
            {
                var configuration = new CsvConfiguration();
                // Blank lines are dropped instead of coming back as empty rows.
                configuration.SkipEmptyRecords = true;

                using (var csvReader = new CsvReader(stringReader, configuration))
                {
                    var rows = new List<string[]>();

                    while (csvReader.Read())
                    {
                        rows.Add(csvReader.CurrentRecord);
                    }

                    // Read after the loop, once the reader has consumed the header record.
                    headers = csvReader.FieldHeaders;
                    return rows;
                }
            }
        }
    }
}

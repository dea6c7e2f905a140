/*
 * Builds a LocalizationTable from pipe-separated text supplied by the loader. Every source the
 * loader returns is split into non-blank lines and cells, and these are joined into one row list.
 * The first row must begin with KEY, and its remaining cells name the cultures. Each later row
 * holds an id followed by one value per culture, and the factory appends an entry to each
 * culture's list in column order.
 */
using System.Collections.Generic;
using System.Linq;
using Zenject;

namespace ModestTree.Util
{
    public class LocalizationTableCsvFactory : IFactory<LocalizationTable>
    {
        readonly ILocalizationLoader _loader;

        [Inject]
        public LocalizationTableCsvFactory(
            ILocalizationLoader loader)
        {
            _loader = loader;
        }

        IEnumerable<List<string>> ParseFile(string rawText)
        {
            // Normalises Windows line endings, drops blank or whitespace-only lines and splits
            // each line on '|', so "Hello|Hello|Bonjour" gives three cells.
            return rawText.Replace("\r\n", "\n").Split('\n')
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Split('|').ToList());
        }

        public LocalizationTable Create()
        {
            var rows = _loader.Load().SelectMany(x => ParseFile(x)).ToList();

            var table = new LocalizationTable();
            // GlobalEntries is left empty here, because nothing in this factory fills it.
            table.GlobalEntries = new List<LocalizationTable.Entry>();

            // rows[0] is the first row across all sources combined, and it throws if the loader
            // produced no non-blank lines.
            Assert.IsEqual(rows[0][0], "KEY");

            table.Cultures = rows[0].Skip(1)
                .Select(x => new LocalizationTable.CultureInfo() { Name = x }).ToList();

            foreach (var row in rows.Skip(1))
            {
                // Each data row must hold exactly one cell per culture, plus the id cell.
                Assert.IsEqual(row.Count, table.Cultures.Count + 1);

                for (int i = 0; i < table.Cultures.Count; i++)
                {
                    var localizationEntry = new LocalizationTable.Entry()
                    {
                        Id = row[0],
                        Value = row[i + 1],
                    };

                    table.Cultures[i].Entries.Add(localizationEntry);
                }
            }

            return table;
        }
    }
}

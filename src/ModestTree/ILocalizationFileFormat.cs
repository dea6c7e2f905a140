/*
 * Declares a two-way conversion between file text and translation rows that come with a separate
 * header row.
 */
using System.Collections.Generic;

namespace ModestTree
{
    public interface ILocalizationFileFormat
    {
        string Export(
            List<string[]> translations, string[] headers);

        List<string[]> Import(
            string fileContents, out string[] headers);
    }
}

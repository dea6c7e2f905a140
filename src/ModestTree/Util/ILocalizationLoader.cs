/*
 * Supplies the raw text of one or more localization sources for parsing.
 */
using System.Collections.Generic;

namespace ModestTree.Util
{
    public interface ILocalizationLoader
    {
        IEnumerable<string> Load();
    }
}

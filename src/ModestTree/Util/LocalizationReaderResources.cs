/*
 * Loads every text asset under a Unity Resources path and returns the text of each one, asserting
 * that at least one asset was found.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ModestTree.Util
{
    public class LocalizationReaderResources : ILocalizationLoader
    {
        readonly string _resourcePath;

        public LocalizationReaderResources(
            string resourcePath)
        {
            _resourcePath = resourcePath;
        }

        public IEnumerable<string> Load()
        {
            var files = Resources.LoadAll<TextAsset>(_resourcePath);

            Assert.That(files.Length > 0,
                "Expected to find localization file at resource path '{0}'", _resourcePath);

            // Select is lazy, so each asset's text is read only as the caller enumerates the
            // sequence.
            return files.Select(x => x.text);
        }
    }
}

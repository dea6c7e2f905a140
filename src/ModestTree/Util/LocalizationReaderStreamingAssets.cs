/*
 * Reads a single localization file from the StreamingAssets folder under the application's data
 * folder and yields its whole text as the only item.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ModestTree.Util
{
    public class LocalizationReaderStreamingAssets : ILocalizationLoader
    {
        readonly string _streamingAssetsPath;

        public LocalizationReaderStreamingAssets(
            string streamingAssetsPath)
        {
            _streamingAssetsPath = streamingAssetsPath;
        }

        /// <summary>
        /// Because this is an iterator, nothing runs until the caller first enumerates the result,
        /// and that includes the existence assert.
        /// </summary>
        public IEnumerable<string> Load()
        {
            var path = Path.Combine(Application.dataPath, Path.Combine("StreamingAssets", _streamingAssetsPath));

            Assert.That(File.Exists(path),
                "Expected to find localization file at path '{0}'", path);

            yield return File.ReadAllText(path);
        }
    }
}

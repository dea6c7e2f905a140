/*
 * Supplies the raw text of two localization tables, artist table first and programmer table
 * second. The artist table is read from a CSV one folder above the Unity data path when that file
 * exists, otherwise from Resources. The programmer table always comes from Resources. Load is a
 * lazy iterator, so each table is read only when the caller enumerates to it.
 */
using System.Collections.Generic;
using ModestTree.Util;
using Zenject;
using UnityEngine;
using System.IO;
using System.Text;

namespace ModestTree.Mellevo
{
    public class TalsalioLocalizationLoader : ILocalizationLoader
    {
        [Inject]
        public TalsalioLocalizationLoader()
        {
        }

        public const string ProgrammerResourcesPath = "Localization/LocalizationTableProgrammers";
        public const string ArtistResourcesPath = "Localization/LocalizationTableArtists";

        public IEnumerable<string> Load()
        {
            // Load artist table first so that they can override programmer strings if necessary
            yield return LoadArtistsTable();
            yield return LoadFromResources(ProgrammerResourcesPath);
        }

        string ReadAllTextReadOnly(string path)
        {
            // FileShare.ReadWrite lets the read succeed while another process holds the file open
            // for writing.
            using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (var streamReader = new StreamReader(fileStream, Encoding.UTF8))
                {
                    return streamReader.ReadToEnd();
                }
            }
        }

        string LoadArtistsTable()
        {
            // Try to load from root project directory first
            // This for artists who want to make changes
            // If that's missing, then load from resources
            var projectDataFilePath = Path.Combine(UnityEngine.Application.dataPath, "../LocalizationTable.csv");

            if (File.Exists(projectDataFilePath))
            {
                return ReadAllTextReadOnly(projectDataFilePath);
            }

            return LoadFromResources(ArtistResourcesPath);
        }

        string LoadFromResources(string resourcePath)
        {
            var programmerFile = Resources.Load<TextAsset>(resourcePath);

            // A missing resource fails here with its path in the message, rather than as a null
            // dereference on text.
            Assert.IsNotNull(programmerFile,
                "Expected to find localization file at resource path '{0}'", resourcePath);

            return programmerFile.text;
        }
    }
}

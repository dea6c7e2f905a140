using System;
using System.IO;
using Newtonsoft.Json;

namespace ModestTree.Util
{
    /// <summary>
    /// Loads the saved settings from the settings file in the user's storage folder on first use
    /// and writes them back on SaveSettings. Callers change the object from GetSettings in place
    /// and then save. A missing or unreadable file gives the defaults.
    /// </summary>
    public class SavedSettingsHelper
    {
        public const string SettingsFileName = "SavedSettings.json";

        // Names are kept as written: the standard camel-case settings would also rename the
        // device permission keys.
        static readonly JsonSerializerSettings FileSettings = new JsonSerializerSettings();

        readonly string _filePath;
        SavedSettings _settings;

        public SavedSettingsHelper()
            : this(Path.Combine(PathUtil.UserStoragePath, SettingsFileName))
        {
        }

        public SavedSettingsHelper(string filePath)
        {
            _filePath = filePath;
        }

        public string FilePath
        {
            get { return _filePath; }
        }

        public bool DoesSettingsFileExist
        {
            get { return File.Exists(_filePath); }
        }

        /// <summary>
        /// Writes the defaults to a new settings file.
        /// </summary>
        public void CreateBaseSettingsFile()
        {
            _settings = new SavedSettings();
            SaveSettings();
        }

        public SavedSettings GetSettings()
        {
            if (_settings == null)
            {
                _settings = Load();
            }

            return _settings;
        }

        public void SaveSettings()
        {
            var settings = GetSettings();
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_filePath)));

            // Written beside the file first, so a crash mid-write leaves the old settings whole.
            var tempPath = _filePath + ".tmp";
            File.WriteAllText(tempPath, JsonSerializerHelper.Serialize(settings, FileSettings));
            File.Move(tempPath, _filePath, true);
        }

        SavedSettings Load()
        {
            if (!File.Exists(_filePath))
            {
                return new SavedSettings();
            }

            try
            {
                return JsonSerializerHelper.Deserialize<SavedSettings>(File.ReadAllText(_filePath), FileSettings) ?? new SavedSettings();
            }
            catch (Exception e)
            {
                Log.WarnException("Could not read the saved settings at '{0}'; the defaults are used".Fmt(_filePath), e);
                return new SavedSettings();
            }
        }
    }
}

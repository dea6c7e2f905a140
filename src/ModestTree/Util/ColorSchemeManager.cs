/*
 * Holds the configured colour schemes and the name of the active one. The constructor copies the
 * scheme list and the default name from Settings. Zenject then calls the [Inject] method
 * Initialize after construction, and that sets the active scheme to the default. Until then
 * CurrentScheme is null.
 */
using System;
using System.Collections.Generic;
using Zenject;

namespace ModestTree.Util
{
    [Serializable]
    public class ColorSchemeData
    {
        public string SchemeKey;
        public string DisplayName;
    }

    public class ColorSchemeManager
    {
        private const string CustomSchemeKey = "CustomScheme";
        private readonly List<ColorSchemeData> _schemeData;
        private string _currentScheme;

        public List<ColorSchemeData> SchemeData
        {
            get
            {
                return _schemeData;
            }
        }

        public string CurrentScheme
        {
            get
            {
                return _currentScheme;
            }
            set
            {
                // The comparison ignores case, so assigning "dark" when "Dark" is active keeps the
                // old value and skips Save.
                if (!_currentScheme.CaseInsensitiveEquals(value))
                {
                    _currentScheme = value;
                    Save();
                }
            }
        }

        private readonly string _defaultScheme = string.Empty;

        public ColorSchemeManager(Settings settings)
        {
            _schemeData = settings.SchemeData;
            _defaultScheme = settings.DefaultScheme;
        }

        [Inject]
        public void Initialize()
        {
            Load();
        }

        void Save()
        {
        }

        /// <summary>
        /// Nothing stored is read back; loading only restores the configured default.
        /// </summary>
        void Load()
        {
            _currentScheme = _defaultScheme;
        }

        [Serializable]
        public class Settings
        {
            public List<ColorSchemeData> SchemeData;
            public string DefaultScheme;
        }
    }
}

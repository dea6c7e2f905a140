using System;
using System.Collections.Generic;

namespace ModestTree.Util
{
    /// <summary>
    /// The user's settings that live from one start of the program to the next: log-in, server,
    /// proxy, language, VR choice, screenshots, recent and offline projects, device permissions.
    /// SavedSettingsHelper keeps one instance and writes it to the settings file.
    /// </summary>
    [Serializable]
    public class SavedSettings
    {
        public LoginSettings Login = new LoginSettings();
        public FrontendSettings Frontend = new FrontendSettings();
        public VrSettings Vr = new VrSettings();
        public LanguageSettings LanguageInfo = new LanguageSettings();
        public LoadingScreenSettings LoadingScreen = new LoadingScreenSettings();
        public ScreenCaptureSettings ScreenCapture = new ScreenCaptureSettings();
        public ProxySettings Proxy = new ProxySettings();
        public Dictionary<string, bool> DevicePermissions = new Dictionary<string, bool>();

        [Serializable]
        public class LoginSettings
        {
            public string Username;
            public string RefreshToken;
            public string RevokableSessionId;
            public string ApiUrl;
            public bool OfflineMode;
        }

        [Serializable]
        public class FrontendSettings
        {
            // Each entry is one recent project as JSON.
            public string[] SavedProjectList;
            // Null when there is no offline list at all.
            public string[] OfflineProjectList;
        }

        [Serializable]
        public class VrSettings
        {
            public bool AutoDetectVr;
            public bool VrPreference;
        }

        [Serializable]
        public class LanguageSettings
        {
            public string UserPreferredLanguage;
        }

        [Serializable]
        public class LoadingScreenSettings
        {
            public bool IsDisplayed;
        }

        [Serializable]
        public class ScreenCaptureSettings
        {
            public bool CaptureUi = true;
            public ScreenshotFormats ScreenshotFormat = ScreenshotFormats.PNG;

            public enum ScreenshotFormats
            {
                PNG,
                JPG,
                TGA,
            }
        }

        [Serializable]
        public class ProxySettings
        {
            public string Url;
            public string Username;
            // Encrypted by the caller.
            public string Password;
            public bool DisableCertPinning;
        }
    }
}

using UnityEngine;

namespace ModestTree.Util
{
    public static class UnityPlatformHelper
    {
        public enum Build
        {
            Unknown,
            Debug,
            Internal,
            Release,
            Windows,
            Android,
        }

        public enum Platform
        {
            Windows, // PC Standalone or Web
            Android,
            Ios,
            Webgl,
            Wsa,
            Mac,
            iOS,
            WindowsStore,
            WebGL,
        }

        public static Platform CurrentPlatform
        {
            get
            {
#if UNITY_STANDALONE || UNITY_WEBGL
                return Platform.Windows;
#elif UNITY_ANDROID
                return Platform.Android;
#elif UNITY_IOS
                return Platform.Ios;
#elif UNITY_WSA
                return Platform.Wsa;
#else
                throw Assert.CreateException("Unrecognized platform");
#endif
            }
        }

        public static Build CurrentBuild
        {
            get
            {
#if UNITY_EDITOR
                return Build.Unknown;
#else
                return Build.Release;
#endif
            }
        }

        public static bool IsMacOSX
        {
            get
            {
#if UNITY_STANDALONE_OSX
                return true;
#else
                return false;
#endif
            }
        }

        public static bool IsMobile
        {
            get { return IsIos || IsAndroid; }
        }

        public static bool IsStandalone
        {
            get
            {
#if UNITY_STANDALONE
                return true;
#else
                return false;
#endif
            }
        }

        public static bool IsAndroid
        {
            get
            {
#if UNITY_ANDROID
                return true;
#else
                return false;
#endif
            }
        }

        public static bool IsIos
        {
            get
            {
#if UNITY_IOS
                return true;
#else
                return false;
#endif
            }
        }

        public static bool IsEditor
        {
            get
            {
#if UNITY_EDITOR
                return true;
#else
                return false;
#endif
            }
        }

        public static bool IsWebPlayer
        {
            get { return false; }
        }

        public static bool IsWebGL
        {
            get
            {
#if UNITY_WEBGL
                return true;
#else
                return false;
#endif
            }
        }

        public static bool IsWSA
        {
            get
            {
#if UNITY_WSA
                return true;
#else
                return false;
#endif
            }
        }

        public static bool IsHololens
        {
            get { return false; }
        }

        public static bool IsVr
        {
            get { return UnityEngine.XR.XRSettings.isDeviceActive; }
        }

        // The Quest is an Android device that runs its own VR runtime.
        public static bool IsOculusQuest
        {
            get { return IsAndroid && UnityEngine.XR.XRSettings.loadedDeviceName.Contains("Oculus"); }
        }

        public static bool IsTouchSupported
        {
            get { return Input.touchSupported; }
        }
    }
}

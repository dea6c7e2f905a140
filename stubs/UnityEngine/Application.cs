// Stand-in of the game engine's Application: paths under one data folder (the MELLEVO_DATA_DIR
// environment variable moves it; by default it is under the system temp folder), the product name the
// host sets, a standalone desktop platform, Quit (read by the player loop) and the events the code uses.
using System;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        LinuxEditor = 16,
        WebGLPlayer = 17,
        WSAPlayerX86 = 18,
        WSAPlayerX64 = 19,
        WSAPlayerARM = 20
    }

    public enum NetworkReachability
    {
        NotReachable,
        ReachableViaCarrierDataNetwork,
        ReachableViaLocalAreaNetwork
    }

    public enum UserAuthorization
    {
        WebCam = 1,
        Microphone = 2
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public delegate void LowMemoryCallback();

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event LowMemoryCallback lowMemory;
        /// <summary>
        /// focusChanged and deepLinkActivated are never raised here, unlike Unity, which raises
        /// them on focus changes and deep links.
        /// </summary>
        public static event Action<bool> focusChanged;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public static event Action<string> deepLinkActivated;

        static string _dataFolder;

        // The one folder under which every engine path lies.
        public static string DataFolder
        {
            get
            {
                if (_dataFolder == null)
                {
                    var fromEnvironment = Environment.GetEnvironmentVariable("MELLEVO_DATA_DIR");
                    _dataFolder = string.IsNullOrEmpty(fromEnvironment) ? Path.Combine(Path.GetTempPath(), "Mellevo") : fromEnvironment;
                }
                return _dataFolder;
            }
            set => _dataFolder = value;
        }

        static string Folder(string name)
        {
            var path = Path.Combine(DataFolder, name);
            Directory.CreateDirectory(path);
            return path.Replace('\\', '/');
        }

        public static string dataPath => Folder("Data");
        public static string persistentDataPath => Folder("Persistent");
        public static string streamingAssetsPath => Folder(Path.Combine("Data", "StreamingAssets"));
        public static string temporaryCachePath => Folder("Cache");

        public static string productName { get; set; } = "Mellevo";
        public static string companyName { get; set; } = "ModestTree";
        public static string version { get; set; } = "1.0.0";
        public static string unityVersion => "2022.3.0f1";
        public static string identifier { get; set; } = "com.modesttree.mellevo";
        public static string absoluteURL { get; set; } = "";
        public static RuntimePlatform platform
            => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isMobilePlatform => false;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;

        public static void Quit() => Quit(0);

        public static void Quit(int exitCode)
        {
            // exitCode is never used here, whereas Unity on desktop gives it to the process as it
            // exits.
            if (wantsToQuit != null && wantsToQuit.GetInvocationList().Cast<Func<bool>>().Any(f => !f())) return;
            PlayerLoop.QuitRequested = true;
            PlayerLoop.SendToAll("OnApplicationQuit");
            quitting?.Invoke();
        }

        /// <summary>
        /// This only logs the link, whereas Unity opens it in the browser.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);

        public static void ExternalEval(string script) => Debug.Log("ExternalEval: " + script);

        /// <summary>
        /// This only logs the name and writes no file, whereas Unity saves a PNG screenshot.
        /// </summary>
        public static void CaptureScreenshot(string filename) => Debug.Log("CaptureScreenshot: " + filename);

        public static bool HasUserAuthorization(UserAuthorization mode) => true;

        public static AsyncOperation RequestUserAuthorization(UserAuthorization mode)
        {
            var operation = new AsyncOperation();
            operation.Complete();
            return operation;
        }

        internal static void RaiseLogMessage(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
        }

        // Host call: the device tells that memory runs low.
        public static void RaiseLowMemory()
        {
            lowMemory?.Invoke();
        }



    }
}

/*
 * Gathers shared constants, enums and interfaces that contain no behaviour of their own, so other
 * code binds concrete services behind them. A command-line parser produces options that a product
 * settings handler receives, together with the scene settings it fills in. A scene loader loads
 * one or more scenes and can add container bindings for each scene. Other services show popup
 * messages and choices, list microphones and create stream sources for them, report webcam
 * details, publish screen capture settings as a stream, and encrypt strings.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using UniRx;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Zenject;
using Debug = System.Diagnostics.Debug;

namespace ModestTree.Common
{
    public static class CommonConstants
    {
        public static class SceneNames
        {
            /// <summary>
            /// Being const, the value is compiled into each caller's code.
            /// </summary>
            public const string CriticalErrorScene = "CriticalErrorScene";
        }
    }

    public enum FileSystemSource
    {
        /// <summary>
        /// Http is the first member, so an unassigned FileSystemSource reads as Http.
        /// </summary>
        Http,
        Pipeline,
    }

    public enum DeepLinkTypes
    {
        /// <summary>
        /// None is the first member and so the value of an unset DeepLinkTypes.
        /// </summary>
        None,
        SharedLink,
        ProjectLink,
        RoomLink
    }

    public enum DeepLinkErrors
    {
        /// <summary>
        /// NoError is zero, so an unassigned DeepLinkErrors value reads as no error.
        /// </summary>
        NoError,
        NoApiUrl,
        NoSharedLink,
        InvalidSharedLink,
        UnknownSharedLink
    }

    public enum MelleVoProduct
    {
        /// <summary>
        /// Undefined is zero, so an unset product value never reads as a real product.
        /// </summary>
        Undefined,
        Designer,
        TalsalioEditor,
        TalsalioPlayer,
        XplorerEditor,
        XplorerPlayer,
        Xplorer360,
        XplorerPlayer360,
        XplorerServer,
        TechCompanion,
        Barc,
        WebRtcTestbed,
        SignalrTestbed,
        ModelToImage,
        ExplorerKiosk
    }

    public interface ICommandLineParser
    {
        /// <summary>
        /// Typed as the base options class; callers cast to the concrete options type they need, as
        /// ApplySettings does.
        /// </summary>
        CommandLine.CommandLineOptionsBase Options { get; }

        bool IsParsingCompleted { get; }

        void ParseArguments();

        // Deep link handling in WebGL cannot comply with a simplistic parameter for comparison as it has lots of generic options
        void ParseArguments(string[] arguments);

        /// <summary>
        /// Parses a deep link that arrives while the program runs; with replaceOptions the parsed
        /// options become Options.
        /// </summary>
        ModestTree.Mellevo.CommandLineOptions ParseDeepLink(string deepLink, bool replaceOptions);
    }

    public interface ILoadingSceneLoader
    {
        /// <summary>
        /// Callbacks default to null and flags to false, so a call with only the scene turns every
        /// option off.
        /// </summary>
        void LoadScene(string scene, Action<DiContainer> extraBindings = null, bool customCompleteTrigger = false,
            bool makeActiveAfterLoad = false, Action loadCompletedCallback = null);

        void LoadScene(int sceneIndex, Action<DiContainer> extraBindings = null, bool customCompleteTrigger = false,
            bool makeActiveAfterLoad = false, Action loadCompletedCallback = null);

        /// <summary>
        /// The per-scene binding callback also receives the scene name, so one delegate can add
        /// different bindings for each scene in the array.
        /// </summary>
        void LoadScenes(string[] scenes, Action<string, DiContainer> extraBindings = null,
            bool customCompleteTrigger = false, string activeSceneName = null, Action loadCompletedCallback = null);

        /// <summary>
        /// Index variant: the binding callback receives each scene's index, and the active scene is
        /// a nullable index whose null means none was given.
        /// </summary>
        void LoadScenes(int[] sceneIndices, Action<int, DiContainer> extraBindings = null,
            bool customCompleteTrigger = false, int? activeSceneIndex = null, Action loadCompletedCallback = null);

        void SetForceLoadingScreenVisibility(bool isVisible);

        void SetLoadingScreenText(string loadingText);

        void SetLoadingScreenSplashScreen(bool showSplashScreen);
    }

    public enum ChoiceYesNoCancel
    {
        Yes,
        No,
        Cancel
    }

    public enum ChoiceYesNo
    {
        Yes,
        No,
    }

    public enum ChoiceOkCancel
    {
        Ok,
        Cancel
    }

    public interface ICommonPopupHandler
    {
        void DisplayMessage(string title, string message, CancellationToken cancel);

        void DisplayMessage(string title, string message, string okText, CancellationToken cancel);

        Task DisplayMessageAsync(
            string title, string message, CancellationToken cancel);

        Task DisplayMessageAsync(
            string title, string message, string okText, CancellationToken cancel);

        Task<int> GetChoiceAsync(string title, string message, CancellationToken cancel, params string[] choices);

        Task<int> GetChoiceAsync(
            string title, string placeholderText, int confirmChoice, int cancelChoice,
            string choice0, string choice1, CancellationToken cancel);

        Task<int> GetChoiceAsync(
            string title, string placeholderText, int confirmChoice, int cancelChoice,
            string choice0, string choice1, string choice2, CancellationToken cancel);

        Task<string> PromptForInputAsync(
            string title, string placeholderText, string okButtonText, string cancelButtonText, CancellationToken cancel);
    }

    public interface IMicrophoneStreamSource
    {
        Action<Unity.Collections.NativeArray<float>, int, int> StreamCallback { get; set; }
        bool IsMuted { get; set; }
        bool IsLooping { get; set; }

        string DeviceId { get; }

        bool IsRecording();
        void Play();
        void Stop();
    }

    public interface IMicrophoneProvider
    {
        string[] GetDevices();

        void GetDeviceCaps(string deviceId, out int minFreq, out int maxFreq);

        /// <summary>
        /// Loop, length and frequency are fixed at creation, though the returned source's IsLooping
        /// setter can still change looping later.
        /// </summary>
        IMicrophoneStreamSource Create(string deviceId, bool loop, int lengthSec, int frequency);
    }

    // NOTE: One example use is unit testing (in this case we use our zenject test helper).
    //  Another use is that if we wanted to have a different way for targets to do this, such as
    //  defining several different full screen frames inside the scene and then displaying one of them
    //  rather than using the dialog
    public interface ICriticalSceneBinder
    {
        void ApplyBindings(
            DiContainer container,
            string errorMessage,
            bool canReturnToFrontend,
            bool canReconnectToRoom,
            bool checkIfRoomAvailable);
    }

    public interface IProductSettingsHandler
    {
        Task ApplySettings(ProductSceneSettings settings, ICommandLineParser commandLineParser);
    }

    public interface IWebcamDeviceProvider
    {
        Task<WebcamDeviceInfo[]> GetDevices();
    }

    /// <summary>
    /// Field names match the properties of UnityEngine's WebCamDevice, so a provider can copy each
    /// one across; as a struct it is copied on assignment, while the resolutions array is still
    /// shared by reference.
    /// </summary>
    public struct WebcamDeviceInfo
    {
        public Resolution[] availableResolutions;
        public string depthCameraName;
        public bool isAutoFocusPointSupported;
        public bool isFrontFacing;
        public WebCamKind kind;
        public string name;
    }

    public interface IScreenCaptureHandler
    {
        IObservableRx<ScreenCaptureSettings> ScreenshotInProgressStream { get; }
    }

    public interface IStringEncryptor
    {
        string Encrypt(string plainText);

        /// <summary>
        /// Returns a string rather than a bool, so callers get no separate success flag.
        /// </summary>
        string TryDecrypt(string encryptedText);
    }
}

/*
 * Holds the fixed startup configuration of a build as one ScriptableObject made of serializable
 * sections, plus an installer that creates it. At install time ProductSceneSettingsInstaller
 * clones a debug or release asset from Resources. It then overlays values from an XML file beside
 * the data folder, stores the result in the static Current and binds it into the container. Code
 * outside injection reads the same object through GetSceneSettings, which works only after the
 * installer has run. The product predicates and GetDeepLinkProtocol branch on ProductInfo.Product,
 * and ToString gives a readable dump of selected sections for logs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ModestTree.Util;
using static ModestTree.Util.XmlSettingsSerializer;
using UnityEngine;
using Zenject;

namespace ModestTree.Common
{
    [Type]
    [CreateAssetMenu(menuName = "More/ProductSceneSettings")]
    public class ProductSceneSettings : ScriptableObject
    {
        // The purpose of this class is for settings that are set when you press
        // play in the editor and do not depend on anything that could be modified
        // inside the game ie. it cannot be modified by the app.
        // For example, the Address of the App is NOT store here but inside AppSettings

        // The settings that ProductSceneSettingsInstaller made last.
        internal static ProductSceneSettings Current;

        /// <summary>
        /// Never creates an instance; asserts that the installer has made one.
        /// </summary>
        public static ProductSceneSettings GetSceneSettings()
        {
            Assert.That(Current != null, "Product Scene Settings not installed");
            return Current;
        }

        /// <summary>
        /// Field comes from the statically imported XmlSettingsSerializer, the same serializer
        /// CreateSceneSettings uses for the file overlay. Matrix, Licenses and
        /// LicenseHelperPrivateKey below carry no Field attribute, unlike these sections.
        /// </summary>
        [Field(MergeContents = true)]
        public ServerSettings Server;
        [Field(MergeContents = true)]
        public LrsSettings Lrs;
        [Field(MergeContents = true)]
        public ProjectSettings Project;
        [Field(MergeContents = true)]
        public FrontendSettings Frontend;
        [Field(MergeContents = true)]
        public PipelineSettings Pipeline;
        [Field(MergeContents = true)]
        public LanguageSettings LanguageInfo;
        [Field(MergeContents = true)]
        public ProductInfoSettings ProductInfo;
        [Field(MergeContents = true)]
        public DeviceSettings Devices;
        [Field(MergeContents = true)]
        public ProxySettings Proxy;
        [Field(MergeContents = true)]
        public DeepLinkSettings DeepLink;
        [Field(MergeContents = true)]
        public FeatureSettings Features;

        [Field(MergeContents = true)]
        public BenchmarkSettings Benchmark;

        public MatrixSettings Matrix;
        public LicenseSettings Licenses;

        public string LicenseHelperPrivateKey = default;

        /// <summary>
        /// Each predicate compares ProductInfo.Product with fixed enum values, so they overlap: an
        /// XplorerEditor build reports both IsXplorer and IsEditor as true.
        /// </summary>
        public bool IsXplorer => ProductInfo.Product == MelleVoProduct.XplorerEditor ||
                                 ProductInfo.Product == MelleVoProduct.XplorerPlayer;

        public bool IsTalsalio => ProductInfo.Product == MelleVoProduct.TalsalioEditor ||
                             ProductInfo.Product == MelleVoProduct.TalsalioPlayer;

        public bool IsDesigner => ProductInfo.Product == MelleVoProduct.Designer;
        /// <summary>
        /// IsEditor and IsPlayer each cover both the Talsalio and the Xplorer builds; Designer,
        /// TechCompanion and Barc fall in neither.
        /// </summary>
        public bool IsEditor => ProductInfo.Product == MelleVoProduct.TalsalioEditor ||
                                ProductInfo.Product == MelleVoProduct.XplorerEditor;

        public bool IsPlayer => ProductInfo.Product == MelleVoProduct.TalsalioPlayer ||
                                ProductInfo.Product == MelleVoProduct.XplorerPlayer;

        public bool IsTechCompanion => ProductInfo.Product == MelleVoProduct.TechCompanion;

        public bool IsBarc => ProductInfo.Product == MelleVoProduct.Barc;

        public string GetTempFolder()
        {
            // Concatenates with a forward slash instead of using Path.Combine, so a
            // persistentDataPath of /data/app gives /data/app/temp. The folder is only named here,
            // not created.
            return Application.persistentDataPath + "/temp";
        }

        /// <summary>
        /// Editions without their own case, including both editors and TalsalioPlayer, share the
        /// "modesttree" protocol.
        /// </summary>
        public string GetDeepLinkProtocol()
        {
            // Example: a Designer build matches no case, falls to default and gets modesttree.
            switch (ProductInfo.Product)
            {
                case MelleVoProduct.XplorerPlayer:
                    return "xplorerplayer";
                case MelleVoProduct.TechCompanion:
                    return "techcompanion";
                default:
                    return "modesttree";
            }
        }

        public override string ToString()
        {
            // The Lrs, DeepLink, Features, Benchmark, Matrix and Licenses sections are not part of
            // this dump.
            var sb = new StringBuilder();
            sb.AppendFormatLine("Server Settings");
            sb.AppendFormatLine(" - VoipUrl: '{0}'", Server.VoipUrl);
            sb.AppendFormatLine(" - InitialApiUrl: '{0}'", Server.InitialApiUrl);
            sb.AppendFormatLine(" - ApiUrl: '{0}'", Server.ApiUrl);
            sb.AppendFormatLine(" - UserId: '{0}'", Server.UserId);
            sb.AppendFormatLine(" - Username: '{0}'", Server.Username);
            // Tokens are reduced to DEFINED or NOT DEFINED so their values never appear in the
            // text. A null or empty string counts as NOT DEFINED.
            sb.AppendFormatLine(" - AccessToken: '{0}'", !string.IsNullOrEmpty(Server.AccessToken) ? "DEFINED" : "NOT DEFINED");
            sb.AppendFormatLine(" - RefreshToken: '{0}'", !string.IsNullOrEmpty(Server.RefreshToken) ? "DEFINED" : "NOT DEFINED");
            sb.AppendFormatLine(" - MultiplayerRoomId: '{0}'", Server.MultiplayerRoomId);

            sb.AppendFormatLine("Project Settings");
            // The label reads PipelineProjectPath but the value is Project.FileSystemProjectPath.
            // Likewise, UseVr below prints IsVrSelected and DetectedVr prints IsVrDetected.
            sb.AppendFormatLine(" - PipelineProjectPath: '{0}'", Project.FileSystemProjectPath);
            sb.AppendFormatLine(" - StartupProjectId: '{0}'", Project.StartupProjectId);
            sb.AppendFormatLine(" - StartupProjectFile: '{0}'", Project.StartupProjectFile);
            sb.AppendFormatLine(" - PublishPlatform: '{0}'", Project.PublishPlatform);
            sb.AppendFormatLine(" - DisableFileSystemInstaller: '{0}'", Project.DisableFileSystemInstaller);
            sb.AppendFormatLine(" - UseVr: '{0}'", Project.IsVrSelected);
            sb.AppendFormatLine(" - Language: '{0}'", Project.Language);
            sb.AppendFormatLine(" - ProjectId: '{0}'", Project.ProjectId);

            sb.AppendFormatLine("Frontend Settings");
            sb.AppendFormatLine(" - PromptForLogin: '{0}'", Frontend.PromptForLogin);
            sb.AppendFormatLine(" - PromptForLesson: '{0}'", Frontend.PromptForLesson);
            sb.AppendFormatLine(" - CheckForVersionUpdate: '{0}'", Frontend.CheckForVersionUpdate);

            sb.AppendFormatLine("Pipeline Settings");
            sb.AppendFormatLine(" - StaticContentPath: '{0}'", Pipeline.StaticContentPath);
            sb.AppendFormatLine(" - ProjectTempPath: '{0}'", Pipeline.ProjectTempPath);
            sb.AppendFormatLine(" - ProjectKey: '{0}'", Pipeline.ProjectKey);
            sb.AppendFormatLine(" - ProjectCommit: '{0}'", Pipeline.ProjectCommit);
            sb.AppendFormatLine(" - HardCleanOnStart: '{0}'", Pipeline.HardCleanOnStart);
            sb.AppendFormatLine(" - PreserveOldProductions: '{0}'", Pipeline.PreserveOldProductions);
            sb.AppendFormatLine(" - IgnorePlugins: '{0}'", Pipeline.IgnorePlugins);
            sb.AppendFormatLine(" - EnableDebugDelays: '{0}'", Pipeline.EnableDebugDelays);
            sb.AppendFormatLine(" - DebugInitializationDelay: '{0}'", Pipeline.DebugInitializationDelay);
            sb.AppendFormatLine(" - DebugNetworkDelay: '{0}'", Pipeline.DebugNetworkDelay);
            sb.AppendFormatLine(" - DebugToolchainDelay: '{0}'", Pipeline.DebugToolchainDelay);
            // When BuildServers is null, no BuildServer lines are written. Otherwise there is one
            // line per entry, in array order.
            if (Pipeline.BuildServers != null)
                foreach (var server in Pipeline.BuildServers)
                    sb.AppendFormatLine(" - BuildServer: '{0}'", server);

            sb.AppendFormatLine("Language Info");
            sb.AppendFormatLine(" - UserPreferredLanguage: '{0}'", LanguageInfo.UserPreferredLanguage);

            sb.AppendFormatLine("Product Info");
            sb.AppendFormatLine(" - Product: '{0}'", ProductInfo.Product);
            sb.AppendFormatLine(" - EntryScene: '{0}'", ProductInfo.EntryPointScene);
            sb.AppendFormatLine(" - FrontendScene: '{0}'", ProductInfo.FrontendScene);

            sb.AppendFormatLine("Device Info");
            sb.AppendFormatLine(" - XrDevice: '{0}'", Devices.XrDevice);
            sb.AppendFormatLine(" - DetectedVr: '{0}'", Devices.IsVrDetected);

            sb.AppendFormatLine("Proxy Settings");
            sb.AppendFormatLine(" - Url: '{0}'", Proxy.Url);
            sb.AppendFormatLine(" - Username: '{0}'", Proxy.Username);
            // The proxy password is masked the same way as the server tokens above.
            sb.AppendFormatLine(" - Password: '{0}'", !string.IsNullOrEmpty(Proxy.Password) ? "DEFINED" : "NOT DEFINED");
            sb.AppendFormatLine(" - Domain: '{0}'", Proxy.Domain);
            return sb.ToString();
        }

        [Type]
        [Serializable]
        public class ServerSettings
        {
            [Field]
            public string VoipUrl;
            [Field]
            public string InitialApiUrl;

            public List<string> PinnedPublicKeys = new List<string>();

            [Field]
            public string ApiUrl;
            [Field]
            public string UserId;
            [Field]
            public string Username;
            [Field]
            public string AccessToken;
            [Field]
            public string RefreshToken;
            [Field]
            public string MatrixToken;
            [Field]
            public string MultiplayerRoomId;
            [Field]
            public string OnlineProjectId;
            [Field]
            public bool OfflineMode;
            [Field]
            public List<string> PinnedDomains;
            [Field]
            public string RevokableSessionId;

            /// <summary>
            /// HasLoggedIn and Password have no Field attribute, unlike the members above.
            /// </summary>
            public bool HasLoggedIn;
            public string Password;

            public List<string> WhitelistedDomains = new List<string>();

        }

        [Serializable]
        [Type]
        public class ProxySettings
        {
            [Field] public string Url;
            [Field] public string Username;
            [Field] public string Password;
            [Field] public string Domain;
            [Field] public bool DisableCertPinning;
        }

        [Serializable]
        [Type]
        public class LrsSettings
        {
            [Field]
            public string LrsUrl;
            [Field]
            public string LrsKey;
            [Field]
            public string LrsSecret;

        }

        [Serializable]
        [Type]
        public class ProjectSettings
        {
            [Field]
            public FileSystemSource FileSource;
            [Field]
            public string FileSystemProjectPath;
            [Field]
            public string StartupProjectFile;
            [Field]
            public string StartupProjectId;
            [Field]
            public string PublishPlatform;
            [Field]
            public string LocalProject;
            [Field]
            public bool DisableFileSystemInstaller;
            [Field]
            public bool IsVrSelected;
            [Field]
            public string Language;
            [Field]
            public string ProjectId;
            [Field]
            public string StartupState;
            [Field]
            public bool ShowLanguageToggleButton;
        }

        [Serializable]
        [Type]
        public class BenchmarkSettings
        {
            [Field]
            public bool Active;
            [Field]
            public bool UnityProfiler;
            [Field]
            public string ProjectPath;
            [Field]
            public string LessonFile;
            [Field]
            public string Language;
            [Field]
            public float StateDelaySeconds;
            [Field]
            public int StateCount;
            [Field]
            public string OutputName;
        }

        [Serializable]
        [Type]
        public class FrontendSettings
        {
            [Field]
            public bool PromptForLogin;
            [Field]
            public bool PromptForLesson;
            [Field]
            public bool CheckForVersionUpdate;
            [Field]
            public bool ShowSplashScreen;
            [Field]
            public bool ClearDeepLink;
        }

        [Serializable]
        [Type]
        public class PipelineSettings
        {
            [Field]
            public string ProjectKey;
            [Field]
            public string ProjectCommit;
            [Field]
            public string ProjectTempPath;
            [Field]
            public bool ForceRemoteProject;
            [Field]
            public bool UseSparseFileSystem;
            [Field]
            public string StaticContentPath;
            /// <summary>
            /// BuildServers is an array rather than a list and may be null; ToString checks for
            /// that before iterating.
            /// </summary>
            [Field]
            public string[] BuildServers;
            [Field]
            public bool HardCleanOnStart;
            [Field]
            public bool PreserveOldProductions;
            [Field]
            public bool IgnorePlugins;
            [Field]
            public bool EnableDebugDelays;
            [Field]
            public float DebugInitializationDelay;
            [Field]
            public float DebugNetworkDelay;
            /// <summary>
            /// DebugScanDelay is the one delay that ToString does not print.
            /// </summary>
            [Field]
            public float DebugScanDelay;
            [Field]
            public float DebugToolchainDelay;
        }

        [Serializable]
        [Type]
        public class LanguageSettings
        {
            [Field]
            public string UserPreferredLanguage;
        }

        [Serializable]
        [Type]
        public class ProductInfoSettings
        {
            [Field]
            public MelleVoProduct Product;
            [Field]
            public string FrontendScene;
            [Field]
            public string EntryPointScene;
        }

        [Serializable]
        [Type]
        public class DeviceSettings
        {
            [Field]
            public string XrDevice;
            [Field]
            public bool IsVrDetected;
            [Field]
            public bool IsVrSupported;
            [Field]
            public bool IsVrRequired;
            [Field]
            public bool IsCameraSupported;
        }

        /// <summary>
        /// LicenseSettings has no Type attribute, and its members carry no Field attribute.
        /// </summary>
        [Serializable]
        public class LicenseSettings
        {
            public string PublicKey;
            public string License;
            public bool IsLicenseRequired;
            public bool IsLicenseValid;
            public bool IsLicenseLocal;
        }

        [Serializable]
        [Type]
        public class DeepLinkSettings
        {
            [Field]
            public bool IsDeepLink;
            [Field]
            public bool IsProjectLink;
            [Field]
            public string Host;
            [Field]
            public bool Launch;
            [Field]
            public bool Valid;
            [Field]
            public bool HasValidToken;
            /// <summary>
            /// Options has no initializer, so it is null until something fills it.
            /// </summary>
            [Field]
            public Dictionary<string, string> Options;
            [Field]
            public DeepLinkErrors ErrorCode;
            [Field]
            public DeepLinkTypes LinkType;
            [Field]
            public bool IsReviewLink;
            [Field]
            public bool ReviewLinkPresenterTools;

            /// <summary>
            /// A deep link that brought a token the portal accepted logs in by itself.
            /// </summary>
            public bool HasValidLogin()
            {
                return IsDeepLink && HasValidToken;
            }
        }

        [Serializable]
        [Type]
        public class FeatureSettings
        {
            [Field]
            public bool Leaf;
            [Field]
            public bool Multiplayer;

        }

        [Serializable]        
        public class MatrixSettings
        {
            public string MatrixCredentialsJson;
            public string RoomId;
            public string ChatServer;
            public string ConferenceServer;
        }
    }

    public class ProductSceneSettingsInstaller : Installer<ProductSceneSettingsInstaller>
    {
        public override void InstallBindings()
        {
            // The settings are built once per InstallBindings call and bound as an instance.
            // Everything injected from this container therefore shares the object that Current
            // also points at.
            Container.BindInstance(CreateSceneSettings());
        }

        static string GetConfigurationPath()
        {
            // Steps one directory above Application.dataPath and normalizes the result. For
            // example, a dataPath of /games/App/App_Data gives
            // /games/App/product_configuration.xml.
            var path = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "product_configuration.xml"));
            return path;
        }

        static ProductSceneSettings CreateSceneSettings()
        {
            ProductSceneSettings settings;
            // The editor loads from DebugSceneSettings and a player build from
            // ReleaseSceneSettings. Only the first asset LoadAll returns is used.
            if (Application.isEditor)
            {
                Log.Info("creating debug ProductSceneSettings from resources");
                var settingsObjects = Resources.LoadAll("DebugSceneSettings", typeof(ProductSceneSettings));
                // Instantiate clones the loaded asset, so values the file overlay writes into the
                // clone leave the asset itself unchanged.
                settings = (ProductSceneSettings)UnityEngine.Object.Instantiate(settingsObjects[0]);
            }
            else
            {
                Log.Info("creating release ProductSceneSettings from resources");
                var settingsObjects = Resources.LoadAll("ReleaseSceneSettings", typeof(ProductSceneSettings));
                settings = (ProductSceneSettings)UnityEngine.Object.Instantiate(settingsObjects[0]);
            }

            var path = GetConfigurationPath();
            // Without the file, the asset values are used as they stand.
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                // Any failure in reading or parsing is swallowed without logging. Startup then
                // continues with whatever the object holds at that point.
                try
                {
                    Log.Info("Applying saved ProductSceneSettings configuration from file at '" + path + "'");
                    var contents = File.ReadAllText(path);
                    // Writes into the existing clone rather than producing a new object, so
                    // settings stays the instance that gets bound.
                    XmlSettingsSerializer.DeserializeInto(settings, contents);
                }
                catch
                {
                    // ignored
                }
            }

            // Current is set only after the overlay, so GetSceneSettings callers see the file
            // values as well. Running the installer again replaces it with a new clone.
            ProductSceneSettings.Current = settings;
            return settings;
        }
    }
}

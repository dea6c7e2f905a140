/*
 * Holds the product's per-scene configuration as a Unity component whose nested serializable
 * sections are edited in the inspector: server, LRS, project, frontend, pipeline, product, device,
 * proxy and license values. Static helpers locate the loaded instance with FindObjectOfType.
 * CreateSceneSettings falls back to instantiating a prefab from Resources and keeps it across
 * scene loads. The product flags derive from ProductInfo.Product, and ToString produces a
 * multi-line dump for logging. The sections must be assigned before the flags or ToString are
 * used, since both dereference them without null checks.
 */
using System;
using System.Text;
using ModestTree;
using UnityEngine;
using UnityEngine.Serialization;
using Zenject;

namespace ModestTree.Mellevo
{
    public class ProductSceneSettings : MonoBehaviour
    {
        [Serializable]
        public class ServerSettings
        {
            public bool Offline;
            public string VoipUrl;
            public string InitialApiUrl;
            public string ApiUrl;
            public string UserId;
            public string Username;
            public string Password;
            public string LoginToken;
            public string MultiplayerRoomId;
            public string OnlineProjectId;
            /// <summary>
            /// Both lists are created with the instance, so they start empty rather than null.
            /// </summary>
            public System.Collections.Generic.List<string> PinnedPublicKeys = new System.Collections.Generic.List<string>();
            public System.Collections.Generic.List<string> WhitelistedDomains = new System.Collections.Generic.List<string>();
        }

        [Serializable]
        public class ProxySettings
        {
            public string Url;
            public string Username;
            public string Password;
            public string Domain;
        }

        [Serializable]
        public class LrsSettings
        {
            public string LrsUrl;
            public string LrsKey;
            public string LrsSecret;
        }

        [Serializable]
        public class ProjectSettings
        {
            public FileSystemSource FileSource;

            [Tooltip("The path to be used for pipeline or http file systems")]
            [FormerlySerializedAs("PipelineProjectPath")]
            public string FileSystemProjectPath;
            public string StartupProjectFile;
            public bool DisableFileSystemInstaller;
            public bool IsVrSelected;
        }

        [Serializable]
        public class FrontendSettings
        {
            public bool PromptForLogin;
            public bool PromptForLesson;
            public bool CheckForVersionUpdate;
        }

        [Serializable]
        public class PipelineSettings
        {
            public string ProjectKey;
            public string ProjectCommit;
            public string ProjectTempPath;
            public bool ForceRemoteProject;
            public string StaticContentPath;
            /// <summary>
            /// May be null. ToString then skips it, and otherwise prints one line per server.
            /// </summary>
            public string[] BuildServers;
            public bool HardCleanOnStart;
            public bool PreserveOldProductions;
            public bool IgnorePlugins;
        }

        [Serializable]
        public class ProductInfoSettings
        {
            /// <summary>
            /// Every product flag below reads this value. ScreenCaptureInstaller also uses its name
            /// as the screenshot folder.
            /// </summary>
            public MelleVoProduct Product;
            public string EntryScene;
        }

        [Serializable]
        public class DeviceSettings
        {
            public string XrDevice;
            public bool IsVrDetected;
            public bool IsVrSupported;
            public bool IsVrRequired;
        }

        [Serializable]
        public class LicenseSettings
        {
            public string PublicKey;
            public string License;
            public bool IsLiscenseRequired;
            public bool IsLicenseValid;
        }

        /// <summary>
        /// Each section is a Unity-serialized field. ToString prints no Lrs or Licenses values.
        /// </summary>
        public ServerSettings Server;
        public LrsSettings Lrs;
        public ProjectSettings Project;
        public FrontendSettings Frontend;
        public PipelineSettings Pipeline;
        public ProductInfoSettings ProductInfo;
        public DeviceSettings Devices;
        public ProxySettings Proxy;
        public LicenseSettings Licenses;

        /// <summary>
        /// The product checks overlap: an Xplorer or Talsalio editor is also counted by IsEditor,
        /// and Designer is neither an editor nor a player.
        /// </summary>
        public bool IsXplorer
        {
            get
            {
                // Example: XplorerPlayer makes this true and also makes IsPlayer true.
                var product = ProductInfo.Product;
                return product == MelleVoProduct.XplorerEditor || product == MelleVoProduct.XplorerPlayer;
            }
        }

        /// <summary>
        /// Example: TalsalioPlayer makes IsTalsalio and IsPlayer true and IsEditor false.
        /// </summary>
        public bool IsTalsalio
        {
            get
            {
                var product = ProductInfo.Product;
                return product == MelleVoProduct.TalsalioEditor || product == MelleVoProduct.TalsalioPlayer;
            }
        }

        public bool IsDesigner
        {
            get
            {
                var product = ProductInfo.Product;
                // Designer is the only value tested here.
                return product == MelleVoProduct.Designer;
            }
        }

        /// <summary>
        /// Example: XplorerEditor sets IsEditor together with IsXplorer. Designer gives false here
        /// and in IsPlayer.
        /// </summary>
        public bool IsEditor
        {
            get
            {
                var product = ProductInfo.Product;
                return product == MelleVoProduct.TalsalioEditor || product == MelleVoProduct.XplorerEditor;
            }
        }

        public bool IsPlayer
        {
            get
            {
                var product = ProductInfo.Product;
                return product == MelleVoProduct.TalsalioPlayer || product == MelleVoProduct.XplorerPlayer;
            }
        }

        /// <summary>
        /// True when an active ProductSceneSettings is loaded. FindObjectOfType does not search
        /// inactive objects.
        /// </summary>
        public static bool IsSceneSettingsDefined => FindObjectOfType<ProductSceneSettings>() != null;

        /// <summary>
        /// Returns the loaded instance if there is one. Otherwise it creates one from the first
        /// GameObject under the Resources path TalsalioDefaultSceneSettings, which must hold at
        /// least one GameObject or indexing the empty result throws.
        /// </summary>
        public static ProductSceneSettings CreateSceneSettings()
        {
            var settings = FindObjectOfType<ProductSceneSettings>();
            if (settings == null)
            {
                Log.Info("creating default ProductSceneSettings from resources");
                var go = Instantiate(Resources.LoadAll("TalsalioDefaultSceneSettings", typeof(GameObject))[0]) as GameObject;
                go.name = "Talsalio Scene Settings";
                // Keeps the object alive across scene loads so later GetSceneSettings calls still
                // find it.
                DontDestroyOnLoad(go);
                // The prefab must carry a ProductSceneSettings on its root. Otherwise settings
                // stays null and the assertion below fails.
                settings = go.GetComponent<ProductSceneSettings>();
            }

            Assert.That(settings != null, "Talsalio Scene Settings not found");
            return settings;
        }

        /// <summary>
        /// Unlike CreateSceneSettings, this never creates an instance, and the assertion fails when
        /// none is loaded.
        /// </summary>
        public static ProductSceneSettings GetSceneSettings()
        {
            var settings = FindObjectOfType<ProductSceneSettings>();
            Assert.That(settings != null, "Talsalio Scene Settings not found");
            return settings;
        }

        /// <summary>
        /// Builds one labelled line per value with AppendFormatLine. Server, Project, Frontend,
        /// Pipeline, ProductInfo, Devices and Proxy must all be non-null.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendFormatLine("Server Settings");
            sb.AppendFormatLine(" - VoipUrl: '{0}'", Server.VoipUrl);
            sb.AppendFormatLine(" - InitialApiUrl: '{0}'", Server.InitialApiUrl);
            sb.AppendFormatLine(" - ApiUrl: '{0}'", Server.ApiUrl);
            sb.AppendFormatLine(" - UserId: '{0}'", Server.UserId);
            sb.AppendFormatLine(" - Username: '{0}'", Server.Username);
            // Only whether a password or token is set is written, never its value.
            sb.AppendFormatLine(" - Password: '{0}'", string.IsNullOrEmpty(Server.Password) ? "NOT DEFINED" : "DEFINED");
            sb.AppendFormatLine(" - LoginToken: '{0}'", string.IsNullOrEmpty(Server.LoginToken) ? "NOT DEFINED" : "DEFINED");
            sb.AppendFormatLine(" - MultiplayerRoomId: '{0}'", Server.MultiplayerRoomId);
            sb.AppendFormatLine("Project Settings");

            sb.AppendFormatLine(" - PipelineProjectPath: '{0}'", Project.FileSystemProjectPath);
            sb.AppendFormatLine(" - StartupProjectFile: '{0}'", Project.StartupProjectFile);
            sb.AppendFormatLine(" - DisableFileSystemInstaller: '{0}'", Project.DisableFileSystemInstaller);
            sb.AppendFormatLine(" - UseVr: '{0}'", Project.IsVrSelected);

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
            if (Pipeline.BuildServers != null)
            {
                foreach(var server in Pipeline.BuildServers)
                {
                    sb.AppendFormatLine(" - BuildServer: '{0}'", server);
                }
            }

            sb.AppendFormatLine("Product Info");
            sb.AppendFormatLine(" - Product: '{0}'", ProductInfo.Product);
            sb.AppendFormatLine(" - EntryScene: '{0}'", ProductInfo.EntryScene);

            sb.AppendFormatLine("Device Info");
            sb.AppendFormatLine(" - XrDevice: '{0}'", Devices.XrDevice);
            // Device info prints only XrDevice and IsVrDetected.
            sb.AppendFormatLine(" - DetectedVr: '{0}'", Devices.IsVrDetected);

            sb.AppendFormatLine("Proxy Settings");
            sb.AppendFormatLine(" - Url: '{0}'", Proxy.Url);
            sb.AppendFormatLine(" - Username: '{0}'", Proxy.Username);
            sb.AppendFormatLine(" - Password: '{0}'", string.IsNullOrEmpty(Proxy.Password) ? "NOT DEFINED" : "DEFINED");
            sb.AppendFormatLine(" - Domain: '{0}'", Proxy.Domain);

            return sb.ToString();
        }
    }
}

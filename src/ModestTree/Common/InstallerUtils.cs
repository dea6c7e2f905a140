/*
 * Works out which product is running from the application's product name, and loads Zenject
 * ScriptableObjectInstaller assets from Resources folders laid out by platform and product. The
 * finders build paths of the form GlobalInstallers/platform/product/GlobalInstaller or
 * Installers/platform/product/name, then concatenate what Resources.LoadAll returns. Lookups go
 * from general to specific: all-product folders before product folders, and within each the
 * AllPlatforms folder before the current platform's. The returned array keeps that order, while
 * the product-only variant skips the AllProducts folders.
 */
using ModestTree.Util;
using System.Collections.Generic;
using UnityEngine;
using Zenject;

namespace ModestTree.Common
{
    public static class InstallerUtils
    {
        /// <summary>
        /// Matches the exact, case-sensitive product name of the running application. Any unlisted
        /// name throws, so each renamed or new product needs its own case here.
        /// </summary>
        public static MelleVoProduct GetCurrentProduct()
        {
            switch (Application.productName)
            {
                case "Tech Companion":
                    return MelleVoProduct.TechCompanion;
                case "Xplorer XR":
                case "Xplorer XR Classroom":
                case "Xplorer XR Enterprise":
                case "Xplorer XR LTS":
                case "Xplorer XR LTS Enterprise":
                case "Client Tester":
                    // The six names above share one enum value, and so one set of installers.
                    return MelleVoProduct.XplorerPlayer;
                case "Xplorer Creator":
                    return MelleVoProduct.XplorerEditor;
                case "ExplorerServer":
                    return MelleVoProduct.XplorerServer;
                case "Modest 3D Editor":
                    return MelleVoProduct.TalsalioEditor;
                case "Modest 3D Player":
                    return MelleVoProduct.TalsalioPlayer;
                case "BARC":
                    return MelleVoProduct.Barc;
                case "WebRtcTestbed":
                    return MelleVoProduct.WebRtcTestbed;
                case "SignalrTestbed":
                    return MelleVoProduct.SignalrTestbed;
                case "Model To Image":
                    return MelleVoProduct.ModelToImage;
                default:
                    throw Assert.CreateException("Unknown Product: " + Application.productName);
            }
        }

        public static ScriptableObjectInstaller[] FindAllInstallableGlobalInstallersForCurrentProduct()
        {
            // Uses the running product and platform, so it throws wherever GetCurrentProduct does.
            return FindAllInstallableGlobalInstallersForProduct(GetCurrentProduct(), UnityPlatformHelper.CurrentPlatform);
        }

        public static ScriptableObjectInstaller[] FindAllInstallableGlobalInstallersForProduct(
            MelleVoProduct product, UnityPlatformHelper.Platform platform)
        {
            string productName = GetProductName(product);
            List<ScriptableObjectInstaller> _installers = new List<ScriptableObjectInstaller>();

            // Shared AllProducts installers come before product-specific ones, and in each pair
            // AllPlatforms precedes the platform folder, so any caller installing in array order
            // gets general bindings first.
            _installers.AddRange(FindGlobalInstaller("AllPlatforms", "AllProducts"));
            _installers.AddRange(FindGlobalInstaller(GetPlatformName(platform), "AllProducts"));

            _installers.AddRange(FindGlobalInstaller("AllPlatforms", productName));
            _installers.AddRange(FindGlobalInstaller(GetPlatformName(platform), productName));

            return _installers.ToArray();
        }

        /// <summary>
        /// Same as FindAllInstallableGlobalInstallersForProduct without the AllProducts folders.
        /// </summary>
        public static ScriptableObjectInstaller[] FindAllInstallableGlobalInstallersForProductOnly(MelleVoProduct product, UnityPlatformHelper.Platform platform)
        {
            string productName = GetProductName(product);
            List<ScriptableObjectInstaller> _installers = new List<ScriptableObjectInstaller>();

            _installers.AddRange(FindGlobalInstaller("AllPlatforms", productName));
            _installers.AddRange(FindGlobalInstaller(GetPlatformName(platform), productName));

            return _installers.ToArray();
        }

        public static ScriptableObjectInstaller[] FindInstallerByNameForCurrentProduct(string name)
        {
            return FindInstallerByNameForProduct(name, GetCurrentProduct(), UnityPlatformHelper.CurrentPlatform);
        }

        /// <summary>
        /// Same four-folder order as the global lookup, but the last path segment is the installer
        /// name. Every installer that LoadAll finds at each path is returned, so several matches
        /// are possible.
        /// </summary>
        public static ScriptableObjectInstaller[] FindInstallerByNameForProduct(
            string name, MelleVoProduct product, UnityPlatformHelper.Platform platform)
        {
            string productName = GetProductName(product);
            List<ScriptableObjectInstaller> _installers = new List<ScriptableObjectInstaller>();

            _installers.AddRange(FindInstallerByName(name, "AllPlatforms", "AllProducts"));
            _installers.AddRange(FindInstallerByName(name, GetPlatformName(platform), "AllProducts"));

            _installers.AddRange(FindInstallerByName(name, "AllPlatforms", productName));
            _installers.AddRange(FindInstallerByName(name, GetPlatformName(platform), productName));

            return _installers.ToArray();
        }

        private static ScriptableObjectInstaller[] FindGlobalInstaller(string platform, string product)
        {
            // A path with no matching assets yields an empty array, so missing folder combinations
            // just add nothing.
            return UnityEngine.Resources.LoadAll<ScriptableObjectInstaller>(GetGlobalInstallerPath(platform, product));
        }

        private static ScriptableObjectInstaller[] FindInstallerByName(string name, string platform, string product)
        {
            return UnityEngine.Resources.LoadAll<ScriptableObjectInstaller>(GetInstallerPath(name, platform, product));
        }

        /// <summary>
        /// Windows maps to "Standalone", while the other listed platforms use their enum name as
        /// the folder name. Any other value throws.
        /// </summary>
        private static string GetPlatformName(UnityPlatformHelper.Platform platform)
        {
            switch (platform)
            {
                case UnityPlatformHelper.Platform.Windows:
                    return "Standalone";
                case UnityPlatformHelper.Platform.Mac:
                case UnityPlatformHelper.Platform.Android:
                case UnityPlatformHelper.Platform.iOS:
                case UnityPlatformHelper.Platform.WindowsStore:
                case UnityPlatformHelper.Platform.WebGL:
                    return platform.ToString();
                default:
                    throw Assert.CreateException("Unknown platform");
            }
        }

        /// <summary>
        /// Three enum values share one folder name and so load the same product installers.
        /// </summary>
        private static string GetProductName(MelleVoProduct product)
        {
            switch (product)
            {
                case MelleVoProduct.Designer:
                    return "Designer";
                case MelleVoProduct.TalsalioEditor:
                    return "Editor";
                case MelleVoProduct.TalsalioPlayer:
                    return "Player";
                case MelleVoProduct.XplorerEditor:
                case MelleVoProduct.XplorerPlayer:
                case MelleVoProduct.XplorerServer:
                    return "ExplorerPlayer";
                case MelleVoProduct.TechCompanion:
                    return "RemoteSupport";
                case MelleVoProduct.Barc:
                    return "BARC";
                case MelleVoProduct.WebRtcTestbed:
                    return "WebRtcTestbed";
                case MelleVoProduct.SignalrTestbed:
                    return "SignalrTestbed";
                case MelleVoProduct.ModelToImage:
                    return "Model To Image";
                // Undefined does not throw; it warns and still builds paths with the Undefined
                // folder name.
                case MelleVoProduct.Undefined:
                    Log.Warn("Product name is currently unknown, global installers will NOT work");
                    return "Undefined";
                default:
                    throw Assert.CreateException("Unknown Product");
            }
        }

        /// <summary>
        /// For example, platform "Android" and product "Player" give
        /// GlobalInstallers/Android/Player/GlobalInstaller.
        /// </summary>
        private static string GetGlobalInstallerPath(string platform, string product)
        {
            return "GlobalInstallers" + "/" + platform + "/" + product + "/" + "GlobalInstaller";
        }

        private static string GetInstallerPath(string installer, string platform, string product)
        {

            // For example, installer "Audio" on Standalone for "Editor" gives
            // Installers/Standalone/Editor/Audio.
            return "Installers" + "/" + platform + "/" + product + "/" + installer;
        }
    }
}

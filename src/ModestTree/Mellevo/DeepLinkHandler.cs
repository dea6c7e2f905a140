/*
 * Handles deep links the OS hands to the app while it runs. Each link is pushed to subscribers,
 * reparsed into the shared parser and then followed by a reload of the entry scene, so the new
 * scene reads the new options. Initialize and Dispose pair the hook on Unity's static event, and
 * ActivateManually sends a link down the same path.
 */
using System;
using ModestTree.Common;
using UniRx;
using UnityEngine;
using Zenject;
using SceneManager = UnityEngine.SceneManagement.SceneManager;

namespace ModestTree.Mellevo
{
    public class DeepLinkHandler: IInitializable, IDisposable
    {
        readonly ProductSceneSettings _productSceneSettings;
        readonly ILoadingSceneLoader _loadingSceneLoader;
        private readonly ICommandLineParser _commandLineParser;
        /// <summary>
        /// Emits each raw link string before it is parsed.
        /// </summary>
        Subject<string> _deepLinkSubject = new Subject<string>();

        public DeepLinkHandler(ProductSceneSettings productSceneSettings, ILoadingSceneLoader loadingSceneLoader, ICommandLineParser commandLineParser)
        {
            _productSceneSettings = productSceneSettings;
            _loadingSceneLoader = loadingSceneLoader;
            _commandLineParser = commandLineParser;
        }

        public IObservableRx<string> DeepLinkChangedStream => _deepLinkSubject;

        public void Initialize()
        {
            Application.deepLinkActivated += OnDeepLinkActivated;
        }

        public void ActivateManually(string deepLink)
        {
            // Same steps as an OS activation, including the scene reload.
            OnDeepLinkActivated(deepLink);
        }

        /// <summary>
        /// Applies a reparsed link's options to the scene settings as the start does.
        /// </summary>
        public void ApplyDeepLinkSettings(ProductSceneSettings settings, CommandLineOptions options)
        {
            ProductSettingsHandler.ApplyDeepLinkSettings(settings, options);
        }

        public void Dispose()
        {
            Application.deepLinkActivated -= OnDeepLinkActivated;
        }

        void OnDeepLinkActivated(string value)
        {
            Log.Info("Received deep link address '{0}'", value);
            // Subscribers get the link before the parser's options change.
            _deepLinkSubject.OnNext( value );
            // A value in the product's scheme replaces the stored options; any other value is
            // dropped if options already exist, since both parsers parse plain switches only once.
            _commandLineParser.ParseArguments(new[] {string.Empty, value});

            _loadingSceneLoader.LoadScene(_productSceneSettings.ProductInfo.EntryPointScene, null);
        }

        /// <summary>
        /// Maps each error to text a user can read; a value with no case of its own gets "Unknown
        /// Error".
        /// </summary>
        public static string GetErrorMessageFromEnum(DeepLinkErrors error)
        {
            switch (error)
            {
                case DeepLinkErrors.NoError:
                {
                    return "No Error";
                }
                case DeepLinkErrors.NoApiUrl:
                {
                    return "Shared link is missing server information";
                }
                case DeepLinkErrors.NoSharedLink:
                {
                    return "Shared link is missing room information";
                }
                case DeepLinkErrors.InvalidSharedLink:
                {
                    return "Shared link invalid or expired";
                }
                default:
                {
                    return "Unknown Error";
                }
            }
        }
    }
}

/*
 * Follows deep link changes while a lesson is open, choosing between a state change, a lesson
 * change or a full reload of the entry scene. Reinitialize stores the current lesson key, its
 * publish data and the project manifest, then subscribes to the deep link stream and to
 * loading-screen signals. OnDeepLinkChanged compares the old and new shared links, resolves the
 * target lesson through LocalFileToFileManifestEntry and checks permissions before acting.
 * Reinitialize must run before any link is handled, and nothing is acted on until a loading-screen
 * signal reports the screen hidden. Dispose removes the signal handler and then the collected
 * stream subscriptions.
 */
using System;
using System.Collections.Generic;
using ModestTree.Mellevo;
using UniRx;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerPlayerDeepLinkHandler : DisposableCollectorBase
    {
        readonly ModestTree.Common.ILoadingSceneLoader _loadingSceneLoader;
        readonly PermissionsManager _permissionsManager;
        readonly ModestTree.Common.ICommandLineParser _commandLineParser;
        readonly ModestTree.Common.ProductSceneSettings _sceneSettings;
        readonly DeepLinkHandler _deepLinkHandler;
        readonly ExplorerClient _explorerClient;
        readonly StateManager _stateManager;
        readonly SignalBus _signalBus;

        /// <summary>
        /// Set by Reinitialize; OnDeepLinkChanged searches it for the target lesson and resolves
        /// the current lesson's source from it.
        /// </summary>
        FileManifest _projectManifest;
        PublishData _publishData;
        /// <summary>
        /// Key of the lesson currently open, compared with the deep link's target to tell a state
        /// change from a lesson change.
        /// </summary>
        Guid _lessonAssetKey;
        /// <summary>
        /// Written only by OnShowLoadingSignal and read only by OnDeepLinkChanged.
        /// </summary>
        bool _enabled;

        public ExplorerPlayerDeepLinkHandler(
            ModestTree.Common.ILoadingSceneLoader loadingSceneHandler,
            PermissionsManager permissionsManager,
            ModestTree.Common.ICommandLineParser commandLineParser,
            ModestTree.Common.ProductSceneSettings sceneSettings,
            DeepLinkHandler deepLinkHandler,
            ExplorerClient explorerClient,
            StateManager stateManager,
            SignalBus signalBus)
        {
            _loadingSceneLoader = loadingSceneHandler;
            _permissionsManager = permissionsManager;
            _commandLineParser = commandLineParser;
            _sceneSettings = sceneSettings;
            _deepLinkHandler = deepLinkHandler;
            _explorerClient = explorerClient;
            _stateManager = stateManager;
            _signalBus = signalBus;
        }

        public void Reinitialize(Guid lessonAssetKey, PublishData publishData, FileManifest projectManifest)
        {
            _lessonAssetKey = lessonAssetKey;
            _publishData = publishData;
            _projectManifest = projectManifest;

            // Each call adds new subscriptions to the collector, so calling it more than once adds
            // handlers.
            _deepLinkHandler.DeepLinkChangedStream
                .Subscribe(OnDeepLinkChanged).AddTo(this);

            // Dispose removes this handler by the same method group, so the two must stay matched.
            _signalBus.Subscribe<ModestTree.Common.ShowLoadingScreenSignal>(OnShowLoadingSignal);
        }

        public override void Dispose()
        {
            _signalBus.Unsubscribe<ModestTree.Common.ShowLoadingScreenSignal>(OnShowLoadingSignal);
            // base.Dispose releases the deep link subscriptions that Reinitialize added to this
            // collector.
            base.Dispose();
        }

        void OnShowLoadingSignal(ModestTree.Common.ShowLoadingScreenSignal signal)
        {
            // Deep links are ignored while a loading screen is showing, and also before the first
            // signal arrives.
            _enabled = !signal.Show;
        }

        void OnDeepLinkChanged(string newDeepLink)
        {
            if (!_enabled)
                return;

            // The old options must be read before ApplyDeepLinkSettings, which updates the scene
            // settings.
            Dictionary<string, string> oldOptions = _sceneSettings.DeepLink.Options;
            CommandLineOptions newOptions = _commandLineParser.ParseDeepLink(newDeepLink, true);
            _deepLinkHandler.ApplyDeepLinkSettings(_sceneSettings, newOptions);
            // From here on, lookups read the new link's own options, not the merged scene
            // settings.
            Dictionary<string, string> options = newOptions.OptionsDictionary;

            // Both links need a sharedlink; if either lacks one the change is ignored without
            // restarting.
            if (oldOptions != null && oldOptions.TryGetValue("sharedlink", out var oldSharedLink) &&
                options.TryGetValue("sharedlink", out var newSharedLink))
            {
                // If we need to change states or lesson
                if (oldSharedLink != newSharedLink)
                {
                    // Any difference in the shared link, compared by exact ordinal string
                    // equality, skips all lesson and state logic and reloads.
                    RestartApp();
                    return;
                }
                // A state that cannot be parsed is logged and treated as absent, so the lesson's
                // initial state is used instead.
                StateId? newState = null;
                string lessonID = null;
                // An explicit lesson option wins over the project's startup file; with neither,
                // lessonID stays null and the code falls through to the restart at the end.
                if (options.TryGetValue("lesson", out string lessonOption))
                {
                    lessonID = lessonOption;
                }
                else if (!string.IsNullOrEmpty(_sceneSettings.Project.StartupProjectFile))
                {
                    lessonID = _sceneSettings.Project.StartupProjectFile;
                }

                if (options.TryGetValue("state", out string stateOption))
                {
                    try
                    {
                        newState = StateId.Parse(stateOption);
                    }
                    catch
                    {
                        Log.Error("State '{0}' is not a proper ID, failed to parse", stateOption);
                    }
                }


                if (!String.IsNullOrEmpty(lessonID))
                {
                    // The lookup has already logged why the key or path was not found, so this
                    // branch only restarts.
                    var fileToLoad = LocalFileToFileManifestEntry(_projectManifest, lessonID);
                    if (fileToLoad == null){
                        RestartApp();
                        return;
                    }
                    // The stored key is cast to EntryKey so the current lesson is resolved in the
                    // same manifest and the two asset keys can be compared directly.
                    var oldSource = _projectManifest.ResolveSource((EntryKey)_lessonAssetKey);
                    // Same lesson: only the state changes, and an unknown state shows a warning
                    // and leaves things unchanged.
                    if (fileToLoad.AssetKey == oldSource.AssetKey)
                    {
                        // Without state-change permission the code leaves this block and reaches
                        // the restart below, even though the lesson is unchanged.
                        if (_permissionsManager.CurrentPermissions.ChangeStatesEnabled)
                        {
                            // A null state skips this check, and SetState then uses the initial
                            // state from the publish data.
                            if (newState.HasValue && !_stateManager.StateIds.ContainsItem(newState.Value))
                            {
                                var toast = new PlayerNotificationSignal(
                                    DorriZa.ToastHandler.Types.Warning,
                                    "Cannot Load State",
                                    "Specified Xplorer State cannot be found.");
                                _signalBus.Fire(toast);
                                return;
                            }
                            _stateManager.SetState(
                                newState ?? _publishData.InitialStateId);
                            return;
                        }
                    }
                    else
                    {
                        if (_permissionsManager.CurrentPermissions.ChangeLessonEnabled)
                        {
                            // When connected, the lesson change goes through the client so the
                            // session follows it; otherwise it loads locally.
                            if (_explorerClient.IsConnected.Value)
                            {
                                // newState may be null here and is passed on unchanged, as it is
                                // for the local load.
                                _explorerClient.IssueChangeLessonCommand(
                                    (Guid)fileToLoad.AssetKey,
                                    newState);
                                return;
                            }
                            else
                            {
                                _signalBus.Fire(new LoadLessonSignal(
                                    fileToLoad.AssetKey,
                                    newState));
                                return;
                            }
                        }
                    }
                }
                // Reached when permissions block the change or no lesson is known, so a full
                // restart is the fallback.
                RestartApp();
            }
        }

        /// <summary>
        /// Only reloads the product's entry scene; the stored lesson key, publish data and manifest
        /// stay as they were.
        /// </summary>
        void RestartApp()
        {
            _loadingSceneLoader.LoadScene(_sceneSettings.ProductInfo.EntryPointScene);
        }

        FileManifestSource LocalFileToFileManifestEntry(FileManifest fileManifest, string localFile)
        {
            // The value can be a Guid asset key or a project path; paths are compared with
            // PathComparer.
            if(!Guid.TryParse(localFile, out var key))
            {
                var projectPath = localFile;
                // Returns the first matching entry in manifest order, so a later entry with an
                // equal path is never reached.
                foreach (var entry in fileManifest.Files)
                {
                    var source = fileManifest.FindSource(entry);
                    if (PathComparer.Instance.Equals(source.ProjectPath, projectPath))
                    {
                        return source;
                    }
                }
                Log.Error($"Failed to launch : Given file '{projectPath}' is not an input or output path");
                return null;
            }
            // A string that parses as a Guid is matched only by asset key, never as a path, and
            // null is returned when no key matches.
            foreach (var entry in fileManifest.Files)
            {
                var source = fileManifest.FindSource(entry);
                if ((Guid)source.AssetKey == key)
                {
                    return source;
                }
            }
            Log.Error($"Failed to launch : Given key '{key}' was not found");
            return null;
        }
    }
}

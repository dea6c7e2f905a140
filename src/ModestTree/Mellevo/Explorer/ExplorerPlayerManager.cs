/*
 * Runs exactly one lesson player or frontend at a time and moves between them in response to
 * signals, client lesson commands and quit requests. A lesson load first tears down the current
 * player and frontend. It then runs asynchronously: it refreshes the file system, loads the
 * publish data and then its model, builds a player facade with a script runtime from the project
 * manifest, and registers the facade for ticks. Any failure during that load opens the critical
 * error scene. PreloadManifestAndLesson registers a project's manifest with the HTTP asset
 * provider and holds its publish data early. Shutdown unloads the player, returns a held licence,
 * and only then quits.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using Zenject;
using ModestTree.Util;
using ModestTree.Mellevo;
using ModestTree.Common;
using ModestTree.Teak.Engine;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Owns the lifetime of one lesson player or frontend at a time: any load, error screen or
    /// frontend switch tears down the current player before anything else is started.
    /// </summary>
    public class ExplorerPlayerManager : IInitializable, IDisposable, IExplorerPlayerManager
    {
        private readonly ApplicationQuitOverrideHandler _quitHandler;
        private readonly ExplorerPlayerFacade.Factory _explorerPlayerFacade;
        private readonly ExplorerPlayerFrontendFacade.Factory _frontendFacadeFactory;
        private readonly LoadingSceneLoader _sceneLoader;
        private readonly TickableManager _tickableManager;
        private readonly AsyncProcessor _asyncProcessor;
        private readonly ExplorerClient _explorerClient;
        private readonly MaterialCache _materialCache;
        private readonly LicenseHelper _licenseHelper;
        private readonly IAssetManager _assetManager;
        private readonly SignalBus _signalBus;
        private readonly FileManifestCache _fileManifestCache;
        private readonly HttpAssetProvider _httpAssetProvider;
        private readonly TeakAssemblyLoader _teakAssemblyLoader;

        /// <summary>
        /// Optional injection, so this stays Guid.Empty when nothing is bound.
        /// </summary>
        private readonly Guid _initialLesson;

        private AssetHandle<ModelLoadResult> _modelHandle;
        private AssetHandle<PublishData> _publishHandle;
        /// <summary>
        /// Set by PreloadManifestAndLesson, and released once a lesson load has its own publish
        /// handle or when a new preload replaces it.
        /// </summary>
        private AssetHandle<PublishData> _preloadedPublishHandle;
        private ExplorerPlayerFacade _playerFacade;
        private ExplorerPlayerFrontendFacade _frontendFacade;
        /// <summary>
        /// Null until PreloadManifestAndLesson runs; it supplies script assemblies and is passed to
        /// InitPlayer.
        /// </summary>
        private FileManifest _projectManifest;

        /// <summary>
        /// Both keys are written only after InitPlayer succeeds; the model key decides whether all
        /// assets are unloaded, and the lesson key is used to skip repeated lesson commands.
        /// </summary>
        private Guid _lessonAssetKey = Guid.Empty;
        private Guid _modelAssetKey = Guid.Empty;

        public ExplorerPlayerManager(
            ApplicationQuitOverrideHandler quitHandler,
            ExplorerPlayerFacade.Factory explorerPlayerFacade,
            ExplorerPlayerFrontendFacade.Factory frontendFacadeFactory,
            LoadingSceneLoader sceneLoader,
            TickableManager tickableManager,
            AsyncProcessor asyncProcessor,
            ExplorerClient explorerClient,
            MaterialCache materialCache,
            LicenseHelper licenseHelper,
            IAssetManager assetManager,
            SignalBus signalBus,
            FileManifestCache fileManifestCache,
            HttpAssetProvider httpAssetProvider,
            TeakAssemblyLoader teakAssemblyLoader,
            [InjectOptional] Guid initialLesson)
        {
            _quitHandler = quitHandler;
            _explorerPlayerFacade = explorerPlayerFacade;
            _frontendFacadeFactory = frontendFacadeFactory;
            _sceneLoader = sceneLoader;
            _tickableManager = tickableManager;
            _asyncProcessor = asyncProcessor;
            _explorerClient = explorerClient;
            _assetManager = assetManager;
            _materialCache = materialCache;
            _licenseHelper = licenseHelper;
            _signalBus = signalBus;
            _fileManifestCache = fileManifestCache;
            _httpAssetProvider = httpAssetProvider;
            _teakAssemblyLoader = teakAssemblyLoader;
            _initialLesson = initialLesson;
        }

        public void Initialize()
        {
            // An empty key means no lesson was asked for, so the frontend opens instead.
            if (_initialLesson == Guid.Empty)
            {
                LoadFrontend();
            }
            else
            {
                LoadLesson(_initialLesson);
            }

            // Subscriptions are made after the first load is started, and that load itself waits a
            // frame before doing any work.
            _signalBus.Subscribe<LoadCriticalErrorSignal>(OnLoadCriticalError);
            _signalBus.Subscribe<LoadFrontendSignal>(OnLoadFrontend);
            _signalBus.Subscribe<LoadLessonSignal>(OnLoadLesson);
            _signalBus.Subscribe<QuitSignal>(OnQuit);
            _signalBus.Subscribe<ApplicationWantsToQuitSignal>(OnApplicationQuit);

            _explorerClient.SubscribeToCommand(CommandTypes.Lesson, OnLessonChanged);
        }

        public void Dispose()
        {
            _signalBus.Unsubscribe<LoadCriticalErrorSignal>(OnLoadCriticalError);
            _signalBus.Unsubscribe<LoadFrontendSignal>(OnLoadFrontend);
            _signalBus.Unsubscribe<LoadLessonSignal>(OnLoadLesson);
            _signalBus.Unsubscribe<QuitSignal>(OnQuit);
            _signalBus.Unsubscribe<ApplicationWantsToQuitSignal>(OnApplicationQuit);

            _explorerClient.UnsubscribeFromCommand(CommandTypes.Lesson, OnLessonChanged);

            // Releases the player, the frontend and asset handles even when the manager is disposed
            // without a quit signal.
            UnloadPlayer();
            UnloadFrontend();
        }

        /// <summary>
        /// Returns as soon as the asynchronous load is started; load errors open the error scene
        /// instead of reaching the caller.
        /// </summary>
        public void LoadLesson(Guid assetKey, StateId? stateId = null)
        {
            if (_playerFacade != null)
            {
                UnloadPlayer();
            }
            UnloadFrontend();

            _asyncProcessor.Process(LoadLessonInternal(assetKey, stateId));
        }

        /// <summary>
        /// Reads the file manifest again and loads the lesson's publish data before the loading
        /// screen shows; the handle is held until the lesson load has taken its own.
        /// </summary>
        public async Task PreloadManifestAndLesson(string projectPath, SourceKey lessonSourceKey)
        {
            // The downloaded project's files are read from its folder; a project launched again
            // keeps the manifest it was added with.
            var manifest = await _fileManifestCache.Lookup(projectPath);
            // Compares references, so only a different manifest object swaps the project
            // registered with the asset provider.
            if (manifest != _projectManifest)
            {
                if (_projectManifest != null)
                {
                    _httpAssetProvider.RemoveProject(_projectManifest);
                }
                _httpAssetProvider.AddProject(null, "file://" + projectPath, null, manifest);
                _projectManifest = manifest;
            }

            // The file system is refreshed after the project change, so the publish load below can
            // see the project's files.
            await _assetManager.RefreshFileSystem();

            // A handle left over from an earlier preload is released before it is replaced.
            _preloadedPublishHandle?.Dispose();
            _preloadedPublishHandle = _assetManager.Load<PublishData>(lessonSourceKey);
            // Polls until loading stops, and LoadException is not checked here.
            await _asyncProcessor.ProcessAsync(
                () => !_preloadedPublishHandle.IsLoading, default(AsyncBlockModes), null, null);
        }

        private void OnLoadCriticalError(LoadCriticalErrorSignal signal)
        {
            if (_playerFacade != null)
            {
                UnloadPlayer();
            }

            LoadErrorScene(signal.Error, signal.CanReconnect, signal.CheckForRoom);
        }

        private void OnLoadFrontend(LoadFrontendSignal signal)
        {
            if (_playerFacade != null)
            {
                UnloadPlayer();
            }

            // The settings object is changed in place so the frontend reads these prompts when it
            // opens.
            var settings = ProductSceneSettings.GetSceneSettings();
            // These prompts are only ever switched on here, while ClearDeepLink is overwritten on
            // every call.
            if (signal.ResetUser)
            {
                settings.Frontend.PromptForLogin = true;
            }

            if (signal.ResetProject)
            {
                settings.Frontend.PromptForLesson = true;
            }
            settings.Frontend.ClearDeepLink = signal.ClearDeepLink;
            LoadFrontend();
        }

        /// <summary>
        /// The frontend is a subcontainer made by its factory; its licence steps and first screen
        /// run as a task, and it is ticked and late-ticked (the invites list is drawn then) until it is
        /// disposed.
        /// </summary>
        private void LoadFrontend()
        {
            // Unloading first ensures only one frontend exists at a time.
            UnloadFrontend();
            _frontendFacade = _frontendFacadeFactory.Create();
            _frontendFacade.Initialize();
            _tickableManager.Add(_frontendFacade);
            _tickableManager.AddLate(_frontendFacade);
            _asyncProcessor.Process(_frontendFacade.InitializeFrontend());
        }

        private void UnloadFrontend()
        {
            if (_frontendFacade != null)
            {
                // The frontend is taken off the tick lists before it is disposed, so it is not
                // ticked after disposal.
                _tickableManager.Remove(_frontendFacade);
                _tickableManager.RemoveLate(_frontendFacade);
                _frontendFacade.Dispose();
                _frontendFacade.LateDispose();
                _frontendFacade = null;
            }
        }

        private void OnLoadLesson(LoadLessonSignal signal)
        {
            if (_playerFacade != null)
            {
                UnloadPlayer();
            }

            LoadLesson(signal.LessonKey, signal.StateId);
        }

        private void OnQuit(QuitSignal signal)
        {
            Application.Quit();
        }

        private void OnApplicationQuit()
        {
            // The quit runs as a task so the licence return below can be awaited before the
            // application exits.
            _asyncProcessor.Process(ShutdownApplication());
        }

        private async Task ShutdownApplication()
        {
            Log.Info("Quiting Explorer");
            UnloadPlayer();

            // A licence is returned only when one is both required and valid.
            if (_licenseHelper.IsLicenseRequired && _licenseHelper.IsLicenseValid)
            {
                // Make sure to return this license!
                await _licenseHelper.ReturnLicense(PortalHelper.ApiUrl, _licenseHelper.License);
            }

            _quitHandler.ActualQuit();
        }

        /// <summary>
        /// Can be called with no player: the handles are still disposed, unused materials are
        /// released, and the fields are reset to null.
        /// </summary>
        private void UnloadPlayer()
        {
            if (_playerFacade != null)
            {
                // The player is cleaned up and removed from all three tick lists before it is
                // disposed.
                _playerFacade.CleanupPlayer();
                _tickableManager.Remove(_playerFacade);
                _tickableManager.RemoveLate(_playerFacade);
                _tickableManager.RemoveFixed(_playerFacade);

                _playerFacade.Dispose();
                _playerFacade.LateDispose();
            }

            _publishHandle?.Dispose();
            _modelHandle?.Dispose();

            // Runs after the handles are disposed, so materials used only by the released model
            // can be unloaded.
            _materialCache.UnloadUnusedMaterials();

            _playerFacade = null;
            _publishHandle = null;
            _modelHandle = null;
        }

        private async Task LoadLessonInternal(Guid lessonAssetKey, StateId? stateId)
        {
            try
            {
                // Waits one frame, so the load starts after the frame that called LoadLesson.
                await Awaiters.NextFrame;
                var startTime = Time.realtimeSinceStartup;
                Log.Info("Start Loading Player at {0}", startTime);

                await _assetManager.RefreshFileSystem();

                _publishHandle = _assetManager.Load<PublishData>(lessonAssetKey);

                await _asyncProcessor.ProcessAsync(
                    () => !_publishHandle.IsLoading, default(AsyncBlockModes), null, null);

                // The exception thrown here is caught below and leads to the error scene.
                if (_publishHandle.LoadException != null)
                {
                    throw Assert.CreateException(
                        _publishHandle.LoadException, "Unable to load ExplorerPublish with ID '{0}': '{1}'",
                        lessonAssetKey, _publishHandle.LoadException.Message);
                }

                // This runs only after the lesson's own publish data has loaded, so a failed load
                // leaves the preloaded handle in place.
                _preloadedPublishHandle?.Dispose();
                _preloadedPublishHandle = null;

                // Only the model stored under 0 is loaded for the lesson.
                var modelAssetKey = _publishHandle.LoadContent.ModelAssetDictionary[0];

                // For example, a second lesson that uses the same model keeps the cache, while a
                // different model, or the first load against Guid.Empty, unloads every asset.
                if (_modelAssetKey != modelAssetKey)
                {
                    _assetManager.UnloadAll();
                }

                _modelHandle = _assetManager.Load<ModelLoadResult>(modelAssetKey);

                await _asyncProcessor.ProcessAsync(
                    () => !_modelHandle.IsLoading, default(AsyncBlockModes), null, null);

                if (_modelHandle.LoadException != null)
                {
                    throw Assert.CreateException(
                        _modelHandle.LoadException, "Unable to load model with ID '{0}': '{1}'",
                        modelAssetKey, _modelHandle.LoadException.Message);
                }

                // Runs after the new model has loaded, so only assets nothing uses any more are
                // dropped.
                _assetManager.UnloadUnused();

                _playerFacade = _explorerPlayerFacade.Create();
                _playerFacade.Initialize();

                // The lesson's scripts run in a runtime of the project's script assemblies.
                _teakAssemblyLoader.ClearAssemblies();
                if (_projectManifest != null)
                {
                    _teakAssemblyLoader.AddAssembliesFromManifest(_projectManifest);
                }
                var runtime = await _teakAssemblyLoader.CreateRuntime();

                // The loaded model is passed to the player mapped to 0, together with the runtime,
                // publish data and manifest.
                await _playerFacade.InitPlayer(lessonAssetKey, stateId, new System.Collections.Generic.Dictionary<ModelLoadResult, int> { { _modelHandle.LoadContent, 0 } }, runtime, _publishHandle.LoadContent, _projectManifest, default);

                _lessonAssetKey = lessonAssetKey;
                _modelAssetKey = modelAssetKey;

                // The player is registered for ticks only after InitPlayer completes, so it is
                // never ticked half-initialised.
                _tickableManager.Add(_playerFacade);
                _tickableManager.AddLate(_playerFacade);
                _tickableManager.AddFixed(_playerFacade);

                await Awaiters.NextFrame;

                Log.Info("Finished CreatePlayer. Took {0:0.00} seconds.", Time.realtimeSinceStartup - startTime);
                // The benchmark is awaited inside the try, so its failure also leads to the error
                // scene.
                await _playerFacade.RunBenchmark();
            }
            catch (Exception e)
            {
                // Only the exception message is logged, and the user sees the fixed text below.
                Log.Error("Unable to load player: {0}", e.Message);
                const string error = "Unable to load player. The lesson ran into an error during initialization.";
                LoadErrorScene(error);
            }
        }

        private void OnLessonChanged(CommandMessage msg)
        {
            // The command's Name carries the lesson key as a Guid string.
            Guid lessonKey = Guid.Parse(msg.Name);

            // While command catch-up has not finished, a command for the lesson already loaded is
            // acknowledged and skipped; once catch-up is done, the same key reloads the lesson.
            if (!_explorerClient.CommandCatchUpCompleted.Value && _lessonAssetKey == lessonKey)
            {
                Log.Info("Lesson change command with the same lesson name while catching up after the client was suspended, skipping.");
                _explorerClient.CommandComplete();
                return;
            }

            LoadLesson(lessonKey);
        }

        private void LoadErrorScene(string error, bool canReconnect = false, bool checkForRoom = false)
        {
            // The error scene is loaded through the scene loader, and its container receives the
            // error bindings before it starts.
            _sceneLoader.LoadScene("CriticalErrorScene", (container) => AddErrorBindings(error, canReconnect, checkForRoom, container), true);
        }

        private void AddErrorBindings(string error, bool canReconnect, bool checkForRoom, DiContainer container)
        {
            new CriticalErrorSceneBinder().ApplyBindings(container, error, true, canReconnect, checkForRoom);
        }
    }
}

/*
 * Brings an XR lesson player up and tears it down again. InitPlayer preloads assets, reinitializes
 * each collaborating manager with the publish data, applies the master state and the initial
 * state, registers the UI facade for ticking, waits for command catch-up when connected, and only
 * then reveals the scene and sets IsLoaded. CleanupPlayer runs roughly in reverse: it shows
 * loading, stops Teak execution, deafens voice, unregisters and disposes the UI facade, then flips
 * both flags. IsLoaded and IsCleanedUp let observers follow each cycle.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Teak.Engine;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	public class ExplorerPlayerXrInitHandler : IExplorerPlayerInitHander, IDisposable, IInitializable
	{
		/// <summary>
		/// True only after InitPlayer has run every step; CleanupPlayer and Dispose set it back to
		/// false.
		/// </summary>
		readonly ReactiveProperty<bool> _isLoaded = new ReactiveProperty<bool>();
		/// <summary>
		/// Cleared at the start of InitPlayer and set as the last step of CleanupPlayer, so
		/// observers can tell when a full teardown has finished.
		/// </summary>
		readonly ReactiveProperty<bool> _isCleanedUp = new ReactiveProperty<bool>();
		readonly ExplorerLoadingScreenNotifier _explorerLoadingScreenNotifier;
		readonly ExplorerPlayerDeepLinkHandler _explorerPlayerDeepLinkHandler;
		readonly PlayerUiVisibilityController _playerUiVisibilityController;
		readonly ExplorerXrInteractionHandler _explorerXrInteractionHandler;
		readonly ExplorerXrTeleportHandler _explorerXrTeleportHandler;
		readonly ExplorerSceneController _explorerSceneController;
		readonly SceneInteractionHandler _sceneInteractionHandler;
		readonly ModelExpanderController _modelExpanderController;
		readonly ExplorerAssetPreloader _explorerAssetPreloader;
		readonly LoadingPopupController _loadingPopupController;
		readonly TeakExecutionManager _teakExecutionManager;
		readonly LessonXapiManager _lessonXapiManager;
		readonly ExplorerXrManager _explorerXrManager;
		readonly IHighlightManager _highlightManager;
		readonly AvatarHandlerXr _avatarHandlerXr;
		readonly TickableManager _tickableManager;
		readonly AsyncProcessor _asyncProcessor;
		readonly ExplorerClient _explorerClient;
		readonly PlayerUiFacade _playerUiFacade;
		readonly XrPlayerCamera _xrPlayerCamera;
		readonly SceneManager _sceneManager;
		readonly StateManager _stateManager;
		readonly ModelManager _modelManager;
		readonly IVoipClient _voipClient;
		readonly SignalBus _signalBus;

		/// <summary>
		/// Only stores the injected services; no work happens until InitPlayer is called.
		/// </summary>
		public ExplorerPlayerXrInitHandler(
			ExplorerLoadingScreenNotifier explorerLoadingScreenNotifier,
			ExplorerPlayerDeepLinkHandler explorerPlayerDeepLinkHandler,
			PlayerUiVisibilityController playerUiVisibilityController,
			ExplorerXrInteractionHandler explorerXrInteractionHandler,
			ExplorerXrTeleportHandler explorerXrTeleportHandler,
			ExplorerSceneController explorerSceneController,
			SceneInteractionHandler sceneInteractionHandler,
			ModelExpanderController modelExpanderController,
			ExplorerAssetPreloader explorerAssetPreloader,
			LoadingPopupController loadingPopupController,
			TeakExecutionManager teakExecutionManager,
			LessonXapiManager lessonXapiManager,
			ExplorerXrManager explorerXrManager,
			IHighlightManager highlightManager,
			AvatarHandlerXr avatarHandlerXr,
			TickableManager tickableManager,
			AsyncProcessor asyncProcessor,
			ExplorerClient explorerClient,
			PlayerUiFacade playerUiFacade,
			XrPlayerCamera xrPlayerCamera,
			SceneManager sceneManager,
			StateManager stateManager,
			ModelManager modelManager,
			IVoipClient voipClient,
			SignalBus signalBus)
		{
			_explorerLoadingScreenNotifier = explorerLoadingScreenNotifier;
			_explorerPlayerDeepLinkHandler = explorerPlayerDeepLinkHandler;
			_playerUiVisibilityController = playerUiVisibilityController;
			_explorerXrInteractionHandler = explorerXrInteractionHandler;
			_explorerXrTeleportHandler = explorerXrTeleportHandler;
			_explorerSceneController = explorerSceneController;
			_sceneInteractionHandler = sceneInteractionHandler;
			_modelExpanderController = modelExpanderController;
			_explorerAssetPreloader = explorerAssetPreloader;
			_loadingPopupController = loadingPopupController;
			_teakExecutionManager = teakExecutionManager;
			_lessonXapiManager = lessonXapiManager;
			_explorerXrManager = explorerXrManager;
			_highlightManager = highlightManager;
			_avatarHandlerXr = avatarHandlerXr;
			_tickableManager = tickableManager;
			_asyncProcessor = asyncProcessor;
			_explorerClient = explorerClient;
			_playerUiFacade = playerUiFacade;
			_xrPlayerCamera = xrPlayerCamera;
			_sceneManager = sceneManager;
			_stateManager = stateManager;
			_modelManager = modelManager;
			_voipClient = voipClient;
			_signalBus = signalBus;
		}

		public void Initialize()
		{
		}

		/// <summary>
		/// Resets only the loaded flag; none of the CleanupPlayer steps run here.
		/// </summary>
		public void Dispose()
		{
			_isLoaded.Value = false;
		}

		public IReadOnlyReactiveProperty<bool> IsLoaded => _isLoaded;

		public IReadOnlyReactiveProperty<bool> IsCleanedUp => _isCleanedUp;

		/// <summary>
		/// The token reaches the asset preloader and is checked once more after the catch-up wait;
		/// the synchronous steps in between run to completion even if cancellation is requested
		/// meanwhile.
		/// </summary>
		public async Task InitPlayer(
			Guid lessonAssetKey,
			StateId? initialStateIdOverride,
			Dictionary<ModelLoadResult, int> modelResults,
			TeakRuntime runtime,
			PublishData publishData,
			FileManifest projectManifest,
			CancellationToken token)
		{
			// Cleared first, so a new cycle is visible to observers before any awaited work
			// starts.
			_isCleanedUp.Value = false;

			await _explorerAssetPreloader.PreloadAllAssets(publishData, token);

			// Physics auto-simulation is switched off before any manager is reinitialized, and
			// nothing in this class switches it back on.
			PhysicsUtil.SetPhysicsAutoSimulateState(false);

			_modelManager.Reinitialize(modelResults);
			_sceneManager.Reinitialize();
			_explorerPlayerDeepLinkHandler.Reinitialize(lessonAssetKey, publishData, projectManifest);

			// The Teak player is started with the runtime before the highlight, state and
			// interaction managers are reinitialized.
			_teakExecutionManager.StartPlayer(runtime);
			_highlightManager.Reinitialize();
			_highlightManager.IsSelectionHighlightEnabled = false;
			_modelExpanderController.Reinitialize();
			_stateManager.Reinitialize(publishData);

			_lessonXapiManager.Reinitialize(
				lessonAssetKey, publishData, projectManifest);
			_sceneInteractionHandler.Reinitialize();
			_explorerXrTeleportHandler.Reinitialize(publishData);
			_xrPlayerCamera.Reinitialize(publishData);
			_avatarHandlerXr.Reinitialize(publishData);
			_explorerSceneController.Reinitialize(publishData);

			// Master state changes are applied before the first immediate sync, so that sync
			// pushes them onto the scene objects.
			_sceneManager.ApplyStateSceneObjectChanges(publishData.MasterStateData);

			// In order to map entities to scene objects, the scene manager
			// needs to manage those objects. We need to apply the state changes
			// immediately to the scene objects, or we won't be able to 
			// bind them to their entities.
			_sceneManager.SyncImmediate();
			// The override wins when it has a value; with a null override,
			// publishData.InitialStateId is used.
			_stateManager.SetState(
				initialStateIdOverride ?? publishData.InitialStateId, true, false);
			_sceneManager.SyncImmediate();

			// Update, late and fixed tick registrations are made together; CleanupPlayer removes
			// all three, so the calls must stay paired.
			_tickableManager.Add(_playerUiFacade);
			_tickableManager.AddLate(_playerUiFacade);
			_tickableManager.AddFixed(_playerUiFacade);
			_playerUiVisibilityController.Reinitialize(publishData);

			// Initialize runs before InitializeUi builds the UI for this lesson.
			_playerUiFacade.Initialize();
			_playerUiFacade.InitializeUi(
				lessonAssetKey, publishData, projectManifest);

			// The initial state is set and synced a second time, now after actions are enabled and
			// the UI exists; the first pass ran before either of these.
			_teakExecutionManager.IsActionsEnabled = true;
			_stateManager.SetState(
				initialStateIdOverride ?? publishData.InitialStateId, true, false);
			_sceneManager.SyncImmediate();

			// Only when connected: command processing is allowed, and the async processor is
			// awaited with the CommandCatchUpCompleted condition. A cancellation during that wait
			// is seen only once the await returns.
			if (_explorerClient.IsConnected.Value)
			{
				_explorerClient.CanProcessCommands = true;
				await _asyncProcessor.ProcessAsync(
					() => _explorerClient.CommandCatchUpCompleted.Value);

				token.ThrowIfCancellationRequested();
			}

			// The scene is revealed in a fixed order: close the load screen, undeafen voice, start
			// XR, then fire the hide signal. IsLoaded is set last, so it turns true only after all
			// of these.
			_explorerLoadingScreenNotifier.CloseLoadScreen();
			_voipClient.Undeafen();
			_explorerXrManager.StartXr();
			_signalBus.Fire(ShowLoadingScreenSignal.HideLoading);

			_isLoaded.Value = true;
		}

		/// <summary>
		/// Takes no cancellation token, so once started it runs every step.
		/// </summary>
		public async Task CleanupPlayer()
		{
			// The loading signal fires first, then a 0.5 second wait, before Teak execution is
			// touched.
			_signalBus.Fire(ShowLoadingScreenSignal.ShowLoading);
			await Awaiters.Seconds(0.5f);

			// Execution state is cleared, then the processor is awaited until IsExecuting is
			// false, and only then is the player shut down.
			_teakExecutionManager.ClearState();
			await _asyncProcessor.ProcessAsync(
				() => !_teakExecutionManager.IsExecuting);
			_teakExecutionManager.ShutdownPlayer();

			_explorerLoadingScreenNotifier.OpenLoadScreen();

			// Mirrors the connected branch and Undeafen in InitPlayer.
			_explorerClient.CanProcessCommands = false;
			_voipClient.Deafen();

			// Tick unregistration and both dispose calls happen only when IsViewInitialized is
			// true.
			if (_playerUiFacade.IsViewInitialized.Value)
			{
				_tickableManager.Remove(_playerUiFacade);
				_tickableManager.RemoveLate(_playerUiFacade);
				_tickableManager.RemoveFixed(_playerUiFacade);
				_playerUiFacade.Dispose();
				_playerUiFacade.LateDispose();
			}
			// Both flags change together at the end, so IsCleanedUp is true only once IsLoaded is
			// false.
			_isLoaded.Value = false;
			_isCleanedUp.Value = true;
		}
	}
}

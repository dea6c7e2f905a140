/*
 * Builds and drives the Unity view of a loaded model. It wraps the model's object hierarchy in
 * SceneObjectView instances keyed by Pid, keeps pooled HitPointView instances keyed by Guid, and
 * applies state data from StateManager's streams to those views and to global lighting, fog and
 * label colors. Reinitialize must run after a model load before Tick and LateTick do anything,
 * because both are gated on the flag it sets. A flattened state resets everything to defaults and
 * applies the merged state in one pass. An incremental change is layered from its parent chain
 * down and starts a mode transition only when one is needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree;
using ModestTree.Mellevo;
using UniRx;
using UnityEngine;
using Zenject;
using LayerMask = UnityEngine.LayerMask;

namespace ModestTree.Mellevo.Explorer
{
	/// <summary>
	/// Initialize, per-frame Tick and LateTick come through the Zenject interfaces; subscriptions
	/// made in Initialize are tied to this object's lifetime through AddTo(this).
	/// </summary>
	public class SceneManager : DisposableCollectorBase, IInitializable, ITickable, ILateTickable
	{
		/// <summary>
		/// Every view created by InitializeSceneObject, keyed by its Pid; it is filled only during
		/// Reinitialize and emptied by Cleanup.
		/// </summary>
		readonly Dictionary<Pid, SceneObjectView> _sceneObjectViews = new Dictionary<Pid, SceneObjectView>();
		/// <summary>
		/// Reactive so other code can observe hit point additions and removals through
		/// HitPointViewDictionary; each value comes from _hitPointViewPool and goes back to it
		/// through Despawn when removed.
		/// </summary>
		readonly ReactiveDictionary<Guid, HitPointView> _hitPointViews = new ReactiveDictionary<Guid, HitPointView>();

		readonly SceneObjectView.Factory _sceneObjectViewFactory;
		readonly HitPointView.Pool _hitPointViewPool;
		readonly ExplorerClient _explorerClient;
		readonly IInstantiator _instantiator;
		readonly StateManager _stateManager;
		readonly ModelManager _modelManager;
		readonly Settings _settings;

		/// <summary>
		/// Root of the view hierarchy; it stays null until the first Reinitialize, so Tick,
		/// LateTick and StartTransition calls rely on a model having been loaded.
		/// </summary>
		readonly ReactiveProperty<SceneObjectView> _rootView = new ReactiveProperty<SceneObjectView>();
		/// <summary>
		/// Expand root and free play root default to the root view, and fall back to it when a
		/// state names a Pid with no view.
		/// </summary>
		readonly ReactiveProperty<SceneObjectView> _expandRootView = new ReactiveProperty<SceneObjectView>();
		readonly ReactiveProperty<SceneObjectView> _freePlayRootView = new ReactiveProperty<SceneObjectView>();
		/// <summary>
		/// First view with animation in creation order; children finish before their parent, so the
		/// deepest match in the first animated branch wins.
		/// </summary>
		readonly ReactiveProperty<SceneObjectView> _animationRootView = new ReactiveProperty<SceneObjectView>();
		readonly ReactiveProperty<StateData.ModelStates> _modelState = new ReactiveProperty<StateData.ModelStates>();
		readonly ReactiveProperty<Guid> _skyboxAssetKey = new ReactiveProperty<Guid>();
		/// <summary>
		/// Fires after every SyncImmediate so observers can snap to the current state instead of
		/// animating.
		/// </summary>
		readonly Subject<Unit> _syncImmediateStream = new Subject<Unit>();

		GameObject _lightingRoot;
		GameObject _sceneRoot;
		GameObject _root;
		PrefabLightmapData _lightmapData;
		Light[] _lights;
		/// <summary>
		/// Staged values written by ApplyStateDataInternal and only later published to
		/// _skyboxAssetKey, _modelState and _currentModeTransitionTime, so a chain of partial
		/// states can override one another before anything is shown.
		/// </summary>
		StateData.ModelStates _desiredModelState;
		Guid _desiredSkybox;
		float _desiredModeTransitionTime;
		float _currentModeTransitionTime;
		/// <summary>
		/// True once the client reports command catch-up complete, or from Initialize when offline;
		/// while false, every state change is synced immediately instead of animated.
		/// </summary>
		bool _clientInitialComplete;
		bool _hasLightMaps;

		Color _labelLineColor = StateData.Defaults.LabelLineColor;
		Color _labelTextColor = StateData.Defaults.LabelTextColor;
		Color _labelBackgroundColor = StateData.Defaults.LabelBackgroundColor;
		Color _overlayColor = StateData.Defaults.OverlayColor;

		bool _initialized;
		/// <summary>
		/// Layer indices are resolved by name in Initialize and stay 0 until then.
		/// </summary>
		int _hiddenLayer;
		int _visibleLitLayer;
		int _visibleUnlitLayer;
		int _visibleLayerMask;

		public IEnumerable<SceneObjectView> SceneObjectViews
		{
			get
			{
				return _sceneObjectViews.Values;
			}
		}

		public IEnumerable<HitPointView> HitPointViews
		{
			get
			{
				return _hitPointViews.Values;
			}
		}

		public IReadOnlyReactiveProperty<StateData.ModelStates> ModelState
		{
			get { return _modelState; }
		}

		public IReadOnlyReactiveDictionary<Guid, HitPointView> HitPointViewDictionary
		{
			get { return _hitPointViews; }
		}

		public IReadOnlyReactiveProperty<SceneObjectView> RootView
		{
			get { return _rootView; }
		}

		public IReadOnlyReactiveProperty<SceneObjectView> ExpandRootView
		{
			get { return _expandRootView; }
		}

		public IReadOnlyReactiveProperty<SceneObjectView> AnimationRootView
		{
			get { return _animationRootView; }
		}

		public IReadOnlyReactiveProperty<SceneObjectView> FreePlayRootView
		{
			get { return _freePlayRootView; }
		}

		public IReadOnlyReactiveProperty<Guid> SkyboxAssetKey
		{
			get { return _skyboxAssetKey; }
		}

		public IObservableRx<Unit> SyncImmediateStream
		{
			get { return _syncImmediateStream; }
		}

		public Color LabelLineColor
		{
			get { return _labelLineColor; }
		}

		public Color LabelTextColor
		{
			get { return _labelTextColor; }
		}

		public Color LabelBackgroundColor
		{
			get { return _labelBackgroundColor; }
		}

		public Color OverlayColor
		{
			get { return _overlayColor; }
		}

		public float ModeTransitionTime
		{
			get { return _currentModeTransitionTime; }
		}

		public GameObject SceneRoot
		{
			get { return _sceneRoot; }
		}

		public bool HasLightMaps
		{
			get { return _hasLightMaps; }
		}

		public int HiddenLayer
		{
			get { return _hiddenLayer; }
		}

		public int VisibleLitLayer
		{
			get { return _visibleLitLayer; }
		}

		public int VisibleUnlitLayer
		{
			get { return _visibleUnlitLayer; }
		}

		public int VisibleLayerMask
		{
			get { return _visibleLayerMask; }
		}

		public SceneManager(
			SceneObjectView.Factory sceneObjectViewFactory,
			HitPointView.Pool hitPointViewPool,
			ExplorerClient explorerClient,
			IInstantiator instantiator,
			StateManager stateManager,
			ModelManager modelManager,
			Settings settings)

		{
			_sceneObjectViewFactory = sceneObjectViewFactory;
			_hitPointViewPool = hitPointViewPool;
			_explorerClient = explorerClient;
			_instantiator = instantiator;
			_stateManager = stateManager;
			_modelManager = modelManager;
			_settings = settings;
			// The scene root and lighting prefab are created once per manager and survive Cleanup;
			// only Dispose destroys them. The lights found here are the ones that SceneLight and
			// ResetToDefault set intensities on.
			_sceneRoot = _instantiator.CreateEmptyGameObject("Scene Root");
			_lightingRoot = _instantiator.InstantiatePrefab(_settings.LightingPrefab, _sceneRoot.transform);
			_lights = _lightingRoot.GetComponentsInChildren<Light>();
		}

		public void Initialize()
		{
			_hiddenLayer = LayerMask.NameToLayer("Hidden");
			_visibleLitLayer = LayerMask.NameToLayer("VisibleLit");
			_visibleUnlitLayer = LayerMask.NameToLayer("VisibleUnlit");
			// One bit per visible layer index; for example, indices 8 and 9 give (1 << 8) | (1 <<
			// 9) = 256 + 512 = 768.
			_visibleLayerMask = (1 << _visibleLitLayer) | (1 << _visibleUnlitLayer);

			_stateManager.FlattenedStateChangedStream.Subscribe(OnFlattenedStateChanged).AddTo(this);
			_stateManager.SceneObjectChangedStream.Subscribe(OnSceneObjectChanged).AddTo(this);
			_stateManager.HitPointChangedStream.Subscribe(HitPointChanged).AddTo(this);
			_stateManager.StateDataChangedStream.Subscribe(StateDataChanged).AddTo(this);
			_explorerClient.CommandCatchUpCompletedStream.Subscribe(OnCommandCatchUpCompleted).AddTo(this);

			// Offline there is no catch-up phase to wait for, so state changes may animate
			// straight away.
			if (!_explorerClient.IsOnline)
			{
				_clientInitialComplete = true;
			}
		}

		public override void Dispose()
		{
			// Lightmaps applied by SetupLightmaps are removed before the views are disposed and
			// the scene root is destroyed.
			_lightmapData?.RemoveLightmaps();

			Cleanup();
			GameObject.Destroy(_sceneRoot);

			base.Dispose();
		}

		public void Tick()
		{
			// Skips the frame until Reinitialize has built a full view tree, since _rootView is
			// null before then.
			if (!_initialized)
			{
				return;
			}

			_rootView.Value.Tick();
		}

		public void LateTick()
		{
			if (!_initialized)
			{
				return;
			}

			_rootView.Value.LateTick();

			// Hit point views are not children of the root view, so they need their own LateTick
			// pass.
			foreach (var value in _hitPointViews.Values)
			{
				value.LateTick();
			}
		}

		/// <summary>
		/// Disposes every scene object view, returns every hit point view to the pool and then
		/// empties both maps. The animation root is cleared so the next InitializeSceneObject pass
		/// can choose a new one. Root, expand root and free play root keep their old values until
		/// Reinitialize replaces them.
		/// </summary>
		public void Cleanup()
		{
			_initialized = false;

			foreach (var sceneObjectView in _sceneObjectViews.Values)
			{
				sceneObjectView.Dispose();
			}

			foreach (var hitPointView in _hitPointViews.Values)
			{
				_hitPointViewPool.Despawn(hitPointView);
			}

			_sceneObjectViews.Clear();
			_hitPointViews.Clear();
			_animationRootView.Value = null;
		}

		public void Reinitialize(ModelLoadResult loadResult)
		{
			Log.Info("Initializing scene...");

			// Old views go first so that no Pid from the previous model remains in
			// _sceneObjectViews when the new hierarchy is added.
			Cleanup();

			_root = loadResult.RootObject;
			// Parenting under the scene root means Dispose destroys the model together with the
			// lighting.
			_root.transform.SetParent(_sceneRoot.transform);

			SetupLightmaps();

			// Instantiate our view object hierarchy (since that's the way the GameObjects are setup for now)
			InitializeSceneObject(loadResult, _modelManager.GetRootObject(), null);

			// Set only after the whole hierarchy exists, so Tick never reaches a half-built tree.
			_initialized = true;
		}

		public void RefreshView()
		{
			// MakeDirty forces each view to re-sync even if its data has not changed since the
			// last sync.
			foreach (var hitPoint in _hitPointViews.Values)
			{
				hitPoint.MakeDirty();
				hitPoint.SyncImmediate();
			}

			foreach (var sceneObjectView in _sceneObjectViews.Values)
			{
				sceneObjectView.MakeDirty();
				sceneObjectView.SyncImmediate();
			}
		}

		/// <summary>
		/// Returns null instead of throwing when the Pid has no view.
		/// </summary>
		public SceneObjectView GetSceneObjectView(Pid id)
		{
			SceneObjectView view;

			if (_sceneObjectViews.TryGetValue(id, out view))
			{
				return view;
			}

			return null;
		}

		/// <summary>
		/// Returns null instead of throwing when the Guid has no hit point view.
		/// </summary>
		public HitPointView GetHitPointView(Guid id)
		{
			HitPointView view;

			if (_hitPointViews.TryGetValue(id, out view))
			{
				return view;
			}

			return null;
		}

		public bool IsInteractable(SceneObjectView view)
		{
			// A view is interactable inside the current free play subtree, or anywhere if it
			// carries action data.
			return view.ViewIsParentOrSelf(_freePlayRootView.Value) || view.ActionData != null;
		}

		// Used by finish state replay when online
		public void ApplyFullStateChange(StateData stateData, bool syncImmediate)
		{
			// Resets to defaults and applies the whole flattened state, which also publishes
			// skybox and model state and starts a transition. While the client is still catching
			// up, the result is synced at once rather than animated through replayed states.
			OnFlattenedStateChanged(stateData);

			if (!_clientInitialComplete || syncImmediate)
			{
				SyncImmediate();
			}
		}

		public void ApplyStateChange(StateData stateData, bool syncImmediate)
		{
			// Hit points named in this change are reset first, so the new data replaces their old
			// values instead of merging with them.
			if (stateData.HitPointChanges != null)
			{
				foreach (var hitPointChange in stateData.HitPointChanges)
				{
					var view = GetHitPointView(hitPointChange.Id);

					if (view != null)
					{
						view.ResetToDefault();
					}
				}
			}

			// Applies the change and then its ParentStateData chain; the root ancestor goes first,
			// so the change itself has the final word.
			ApplyStateDataRecursivly(stateData);
			// The transition time is adopted before any StartTransition call below, which uses it.
			_currentModeTransitionTime = _desiredModeTransitionTime;

			if (_skyboxAssetKey.Value != _desiredSkybox)
			{
				_skyboxAssetKey.Value = _desiredSkybox;
			}

			// A new model state always starts a transition; if the mode is unchanged, one still
			// starts when any view reports TransitionRequired.
			if (_modelState.Value != _desiredModelState)
			{
				_rootView.Value.StartTransition(_desiredModelState, _currentModeTransitionTime);
				_modelState.Value = _desiredModelState;
			}
			else if (IsTransitionNeeded())
			{
				_rootView.Value.StartTransition(_desiredModelState, _currentModeTransitionTime);
			}

			if (!_clientInitialComplete || syncImmediate)
			{
				SyncImmediate();
			}
		}

		public void ApplyHitPointChange(HitPointChangeData hitPointChangeData)
		{
			HitPointView view;

			// A hit point seen for the first time is spawned before its data is applied, so this
			// never fails on an unknown Guid.
			if (!_hitPointViews.TryGetValue(hitPointChangeData.Id, out view))
			{
				AddHitPoint(hitPointChangeData.Id);
				view = _hitPointViews[hitPointChangeData.Id];
			}

			view.ApplyData(hitPointChangeData);
		}

		public void SyncImmediate()
		{
			// Hit point views are not synced here; they get the signal through
			// _syncImmediateStream after all scene object views are synced.
			foreach (var sceneObjectView in _sceneObjectViews.Values)
			{
				sceneObjectView.SyncImmediate();
			}

			_syncImmediateStream.OnNext(Unit.Default);
		}

		void OnSceneObjectChanged(SceneObjectChangeData data)
		{
			// Single scene object edits sync at once, while state data applies them with
			// syncImmediate false.
			ApplySceneObjectChange(data, true);
		}

		void HitPointChanged(HitPointChangeData data)
		{
			ApplyHitPointChange(data);
		}

		void StateDataChanged(StateData data)
		{
			ApplyStateChange(data, false);
		}

		void OnFlattenedStateChanged(StateData stateData)
		{
			// The flattened state already holds the merged parent chain, so a full reset followed
			// by one apply is enough and no recursion is needed.
			ResetToDefault();
			ApplyStateDataInternal(stateData);

			// If we only call these in the case where the desired state has changed,
			// then the icons will always flash when flicking through states
			// ... these changes are not animated, so there is no benefit to setting them take effect the frame after
			// and the GUI looks better if these changes take effect immediately
			_skyboxAssetKey.Value = _desiredSkybox;
			_modelState.Value = _desiredModelState;
			_currentModeTransitionTime = _desiredModeTransitionTime;

			// StateTransitionTime must have a value, because Nullable.Value throws otherwise; this
			// duration is used instead of ModeTransitionTime.
			var duration = stateData.StateTransitionTime.Value;
			_rootView.Value.StartTransition(_modelState.Value, duration);
		}

		/// <summary>
		/// True as soon as any single view reports TransitionRequired; false for an empty map.
		/// </summary>
		bool IsTransitionNeeded()
		{
			foreach (var sceneObjectView in _sceneObjectViews.Values)
			{
				if (sceneObjectView.TransitionRequired)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// For state C with parent B and grandparent A, this applies A, then B, then C, so nearer
		/// states override their ancestors.
		/// </summary>
		void ApplyStateDataRecursivly(StateData stateData)
		{
			if (stateData.ParentStateData != null)
			{
				ApplyStateDataRecursivly(stateData.ParentStateData);
			}

			ApplyStateDataInternal(stateData);
		}

		/// <summary>
		/// Each field is applied only when present, so a null field leaves the current value as it
		/// is. Skybox, model state and transition time are only staged here and are published by
		/// the callers.
		/// </summary>
		void ApplyStateDataInternal(StateData stateData)
		{
			if (stateData.SceneObjectChanges != null)
			{
				for (var i = 0; i < stateData.SceneObjectChanges.Count; i++)
				{
					ApplySceneObjectChange(stateData.SceneObjectChanges[i], false);
				}
			}

			if (stateData.HitPointChanges != null)
			{
				for (var i = 0; i < stateData.HitPointChanges.Count; i++)
				{
					ApplyHitPointChange(stateData.HitPointChanges[i]);
				}
			}

			if (stateData.ExpandRoot.HasValue)
			{
				SceneObjectView view;

				// An unknown Pid falls back to the root view rather than leaving the previous
				// expand root.
				if (!_sceneObjectViews.TryGetValue(stateData.ExpandRoot.Value, out view))
				{
					view = _rootView.Value;
				}

				_expandRootView.Value = view;
			}

			if (stateData.FreeModeRoot.HasValue)
			{
				SceneObjectView view;

				if (!_sceneObjectViews.TryGetValue(stateData.FreeModeRoot.Value, out view))
				{
					view = _rootView.Value;
				}

				_freePlayRootView.Value = view;
			}

			if (stateData.AmbientLight.HasValue)
			{
				RenderSettings.ambientIntensity = stateData.AmbientLight.Value;
			}

			if (stateData.SceneLight.HasValue)
			{
				// Every light in the lighting prefab gets the same intensity.
				foreach (var light in _lights)
				{
					light.intensity = stateData.SceneLight.Value;
				}
			}

			if (stateData.FogDensity.HasValue)
			{
				RenderSettings.fogDensity = stateData.FogDensity.Value;
			}

			if (stateData.FogColor.HasValue)
			{
				RenderSettings.fogColor = stateData.FogColor.Value;
			}

			if (stateData.ShowFog.HasValue)
			{
				RenderSettings.fog = stateData.ShowFog.Value;
			}

			if (stateData.LabelLineColor.HasValue)
			{
				_labelLineColor = stateData.LabelLineColor.Value;
			}

			if (stateData.LabelTextColor.HasValue)
			{
				_labelTextColor = stateData.LabelTextColor.Value;
			}

			if (stateData.LabelBackgroundColor.HasValue)
			{
				_labelBackgroundColor = stateData.LabelBackgroundColor.Value;
			}

			if (stateData.OverlayColor.HasValue)
			{
				_overlayColor = stateData.OverlayColor.Value;
			}

			if (stateData.SkyboxAssetKey.HasValue)
			{
				_desiredSkybox = stateData.SkyboxAssetKey.Value;
			}

			if (stateData.ModelState.HasValue)
			{
				_desiredModelState = stateData.ModelState.Value;
			}

			if (stateData.ModeTransitionTime.HasValue)
			{
				_desiredModeTransitionTime = stateData.ModeTransitionTime.Value;
			}
		}

		/// <summary>
		/// Applies the same change to the view and then to every descendant, parent before
		/// children.
		/// </summary>
		void ApplySceneObjectChangeRecursivly(SceneObjectView view, SceneObjectChangeData change, bool syncImmediate)
		{
			view.ApplyData(change, syncImmediate);

			for (int i = 0; i < view.Children.Count; i++)
			{
				ApplySceneObjectChangeRecursivly(
					view.Children[i], change, syncImmediate);
			}
		}

		void ApplySceneObjectChange(SceneObjectChangeData sceneObjectChangedata, bool syncImmediate)
		{
			// Pid.Empty addresses the whole tree, starting from the root view.
			if (sceneObjectChangedata.Id == Pid.Empty)
			{
				ApplySceneObjectChangeRecursivly(_rootView.Value, sceneObjectChangedata, syncImmediate);
				return;
			}

			SceneObjectView view;

			// A Pid with no view is ignored.
			if (_sceneObjectViews.TryGetValue(sceneObjectChangedata.Id, out view))
			{
				view.ApplyData(sceneObjectChangedata, syncImmediate);
			}
		}

		/// <summary>
		/// Scene object views are reset in place, but hit point views are despawned entirely,
		/// because later state data recreates them through ApplyHitPointChange. Lighting, fog,
		/// roots and label colors go back to defaults. Staged values are reset, with a transition
		/// time of 1 second, but they are not published here.
		/// </summary>
		public void ResetToDefault()
		{
			foreach (var sceneObjectView in _sceneObjectViews.Values)
			{
				sceneObjectView.ResetToDefault();
			}

			foreach (var hitPointView in _hitPointViews.Values)
			{
				_hitPointViewPool.Despawn(hitPointView);
			}

			_hitPointViews.Clear();

			foreach (var light in _lights)
			{
				light.intensity = 0.5f;
			}

			RenderSettings.ambientIntensity = 0.5f;
			RenderSettings.fogDensity = 0.01f;
			RenderSettings.fogColor = StateData.Defaults.FogColor;
			RenderSettings.fog = false;

			_expandRootView.Value = _rootView.Value;
			_freePlayRootView.Value = _rootView.Value;

			_labelLineColor = StateData.Defaults.LabelLineColor;
			_labelTextColor = StateData.Defaults.LabelTextColor;
			_labelBackgroundColor = StateData.Defaults.LabelBackgroundColor;
			_overlayColor = StateData.Defaults.OverlayColor;

			_desiredSkybox = Guid.Empty;
			_desiredModelState = StateData.Defaults.ModelState;
			_desiredModeTransitionTime = 1.0f;
		}

		public void AddHitPoint(Guid id)
		{
			// Spawned under the scene root, so hit point markers sit outside the model hierarchy
			// that Reinitialize replaces.
			_hitPointViews.Add(id, _hitPointViewPool.Spawn(id, _sceneRoot.transform));
		}

		public void RemoveHitPoint(Guid id)
		{
			HitPointView view;

			// Does nothing for a Guid that has no view.
			if (_hitPointViews.TryGetValue(id, out view))
			{
				_hitPointViews.Remove(id);
				_hitPointViewPool.Despawn(view);
			}
		}

		void SetupLightmaps()
		{
			// Previous lightmaps are removed before the new model's data is looked up, so two
			// models' lightmaps are never applied together.
			_lightmapData?.RemoveLightmaps();

			_lightmapData = _root.GetComponentInChildren<PrefabLightmapData>();

			_lightmapData?.ApplyLightmaps();

			// Reads the global LightmapSettings, so it reflects whatever lightmaps are active
			// after the apply, or none if the model has no PrefabLightmapData.
			_hasLightMaps = LightmapSettings.lightmaps.Length != 0;
		}

		void InitializeSceneObject(ModelLoadResult loaderResult, ModelManager.PidHierarchyObject pidHierarchyObject, SceneObjectView parentView)
		{
			// Don't allow editing interactive scene objects for now because we will create a new scene object in order to assign the hit point transform
			// in their place
			var allowedTransforms =
				pidHierarchyObject.Transform.GetChildren().Except(loaderResult.InteractiveTransforms)
				.ToList();

			// Children are created with this view as their parent before this view's Initialize
			// runs, so each view initializes after all its descendants exist.
			var sceneObjectView = _sceneObjectViewFactory.Create(
				pidHierarchyObject.Id, pidHierarchyObject.Transform, allowedTransforms, parentView);

			if (pidHierarchyObject.Children != null)
			{
				foreach (var pidHierarchyChild in pidHierarchyObject.Children)
				{
					InitializeSceneObject(loaderResult, pidHierarchyChild, sceneObjectView);
				}
			}

			sceneObjectView.Initialize();

			// Pids must be unique in the hierarchy, because Dictionary.Add throws on a duplicate
			// key.
			_sceneObjectViews.Add(pidHierarchyObject.Id, sceneObjectView);

			// Only the top-level call passes a null parent, so this view becomes the root, expand
			// root and free play root.
			if (parentView == null)
			{
				_rootView.Value = sceneObjectView;
				_expandRootView.Value = sceneObjectView;
				_freePlayRootView.Value = sceneObjectView;
			}

			if (sceneObjectView.HasAnimation && _animationRootView.Value == null)
			{
				_animationRootView.Value = sceneObjectView;
			}
		}

		void OnCommandCatchUpCompleted(bool value)
		{
			// The value may also be false, which returns state changes to immediate syncing.
			_clientInitialComplete = value;
		}

		/// <summary>
		/// Serializable so the lighting prefab can be assigned in Unity's inspector and bound
		/// through Zenject.
		/// </summary>
		[Serializable]
		public class Settings
		{
			public GameObject LightingPrefab;
		}
	}
}

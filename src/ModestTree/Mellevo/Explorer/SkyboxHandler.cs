/*
 * Chooses the scene skybox from a key held by the scene manager and applies it. Key changes only
 * mark the handler dirty, and the load happens on the next Tick or on an immediate sync request,
 * so several changes within one frame cause a single load. A missing key or the default key uses
 * the built-in skybox from settings; any other key loads an asset through a handle, and while that
 * handle reports loading, a blocking overlay is shown until loading stops. Each applied skybox
 * emits on SkyboxUpdatedStream.
 */
using System;
using System.Threading;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	public class SkyboxHandler : DisposableCollectorBase, IInitializable, ITickable
	{
		private readonly AsyncProcessor _asyncProcessor;
		private readonly IAssetManager _assetManager;
		private readonly SceneManager _sceneManager;
		private readonly Settings _settings;
		
		private readonly Subject<Unit> _skyboxUpdated = new Subject<Unit>();

		private Guid? _skyboxAssetKey;
		private bool _isSkyboxUpdating;
		private bool _isDirty;
		private SkyboxData _defaultUnitySkybox;
		private SkyboxData _activeSkybox;
		private AssetHandle<SkyboxData> _activeSkyboxHandle;
		private CancellationTokenSource _cancelToken;
		
		public IObservableRx<Unit> SkyboxUpdatedStream { get { return _skyboxUpdated; } }
		public bool IsSkyboxUpdating { get { return _isSkyboxUpdating; } }
		
		[Inject]
		public SkyboxHandler(
			AsyncProcessor asyncProcessor,
			IAssetManager assetManager,
			SceneManager sceneManager,
			Settings settings)
		{
			_asyncProcessor = asyncProcessor;
			_assetManager = assetManager;
			_sceneManager = sceneManager;
			_settings = settings;
		}

		public void Initialize()
		{
			_defaultUnitySkybox = new SkyboxData
			{
				Name = "Unity",
				SkyboxMaterial = _settings.DefaultSkybox,
				SkyboxReflection = _settings.DefaultReflectionMap,
			};
			_sceneManager.SkyboxAssetKey.Subscribe(OnSkyboxAssetKeyChanged).AddTo(this);
			_sceneManager.SyncImmediateStream.Subscribe(OnSyncImmediate).AddTo(this);
		}

		public override void Dispose()
		{
			_activeSkyboxHandle?.Dispose();
			_activeSkyboxHandle = null;
			_cancelToken?.Cancel();
			_cancelToken = null;
			base.Dispose();
		}
		
		public void Tick()
		{
			if (_isDirty)
			{
				// The flag is cleared after the update, so a key change raised during UpdateSkybox
				// is lost.
				UpdateSkybox();
				_isDirty = false;
			}
		}

		public void Refresh()
		{
			_activeSkybox?.Apply();
		}

		private void OnSyncImmediate()
		{
			Tick();
		}

		private void OnSkyboxAssetKeyChanged(Guid id)
		{
			_skyboxAssetKey = id;
			_isDirty = true;
		}

		private void UpdateSkybox()
		{
			_isSkyboxUpdating = true;
			// Disposing the previous handle also ends its two stream subscriptions, because they
			// were added to that handle. Cancelling the token ends any overlay still shown for the
			// previous load.
			_activeSkyboxHandle?.Dispose();
			_cancelToken?.Cancel();
			_cancelToken = null;
			if (_skyboxAssetKey.HasValue && _skyboxAssetKey.Value != StateData.Defaults.SkyboxAssetKey)
			{
				_activeSkyboxHandle = _assetManager.Load<SkyboxData>(_skyboxAssetKey.Value);
				// The subscriptions are tied to the handle rather than this instance, so replacing
				// or disposing the handle stops callbacks from a superseded load.
				_activeSkyboxHandle.IsLoadingStream.Subscribe(OnIsLoadingChanged).AddTo(_activeSkyboxHandle);
				_activeSkyboxHandle.LoadContentStream.Subscribe(OnContentChanged).AddTo(_activeSkyboxHandle);
			}
			else
			{
				// The default is applied synchronously, so IsSkyboxUpdating is back to false
				// before UpdateSkybox returns.
				OnContentChanged(_defaultUnitySkybox);
			}
		}

		private void OnIsLoadingChanged(bool isLoading)
		{
			_cancelToken?.Cancel();
			_cancelToken = null;
			if (isLoading)
			{
				// The cancellation task finishes only when the token is cancelled, either by the
				// next loading change or by a new update, so the overlay lasts exactly that long.
				_cancelToken = new CancellationTokenSource();
				_asyncProcessor.Process(
					_cancelToken.Token.AsTask(),
					AsyncBlockModes.BlockInputAndDisplayOverlay,
					"Generating Skybox");
			}
		}

		private void OnContentChanged(SkyboxData content)
		{
			_activeSkybox?.Pause();
			// Null content falls back to the default skybox. The previous skybox is paused before
			// the new one is applied.
			if (content == null)
			{
				_activeSkybox = _defaultUnitySkybox;
			}
			else
			{
				_activeSkybox = content;
			}
			_isSkyboxUpdating = false;
			_activeSkybox.Apply();
			_skyboxUpdated.OnNext(Unit.Default);
		}
		
		[Serializable]
		public class Settings
		{
			public Material DefaultSkybox;
			public Cubemap DefaultReflectionMap;
		}
	}
}

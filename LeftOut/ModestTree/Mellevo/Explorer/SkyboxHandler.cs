/*
 * Keeps the active skybox in step with the scene manager's skybox asset key. A key change only
 * marks the handler dirty. The next Tick, or an immediate-sync notification, calls UpdateSkybox.
 * That releases the previous handle and either loads the keyed skybox asset or falls back to a
 * default built from Settings. While the asset reports loading, a blocking task is held in the
 * async processor and is cancelled on the next loading change. When content arrives, the old
 * skybox is paused, the new one is applied and SkyboxUpdatedStream fires.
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
        private readonly Subject _skyboxUpdated = new Subject();
        private readonly AsyncProcessor _asyncProcessor;
        private readonly IAssetManager _assetManager;
        private readonly SceneManager _sceneManager;
        private readonly Settings _settings;
        /// <summary>
        /// Null until the first key notification. Null and the default key both resolve to the
        /// built-in skybox.
        /// </summary>
        private Guid? _skyboxAssetKey;
        private bool _isSkyboxUpdating;
        /// <summary>
        /// Set by key changes and consumed by Tick. Several changes before one Tick cause a single
        /// update that uses the latest key.
        /// </summary>
        private bool _isDirty;
        private SkyboxData _defaultUnitySkybox;
        private SkyboxData _activeSkybox;
        private AssetHandle<SkyboxData> _activeSkyboxHandle;
        /// <summary>
        /// Non-null only while a load reports in progress. Cancelling it completes the blocking
        /// task handed to the async processor.
        /// </summary>
        private CancellationTokenSource _cancelToken;

        public IObservableRx<Unit> SkyboxUpdatedStream => _skyboxUpdated;

        public bool IsSkyboxUpdating => _isSkyboxUpdating;

        [Inject]
        public SkyboxHandler(AsyncProcessor asyncProcessor, IAssetManager assetManager, SceneManager sceneManager, Settings settings)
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
                SkyboxReflection = _settings.DefaultReflectionMap
            };
            _sceneManager.SkyboxAssetKey.Subscribe(OnSkyboxAssetKeyChanged).AddTo(this);
            _sceneManager.SyncImmediateStream.Subscribe(OnSyncImmediate).AddTo(this);
        }

        /// <summary>
        /// Releases the skybox handle and ends any pending blocking task before the subscriptions
        /// collected in the base are disposed.
        /// </summary>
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
                UpdateSkybox();
                // Cleared after the update, so a change raised during UpdateSkybox itself is
                // dropped.
                _isDirty = false;
            }
        }

        public void Refresh()
        {
            _activeSkybox?.Apply();
        }

        private void OnSyncImmediate()
        {
            // Runs the same dirty check as a frame tick, so a pending change applies without
            // waiting for the next frame.
            Tick();
        }

        private void OnSkyboxAssetKeyChanged(Guid id)
        {
            _skyboxAssetKey = id;
            _isDirty = true;
        }

        private void UpdateSkybox()
        {
            // The flag stays true from here until OnContentChanged applies a skybox.
            _isSkyboxUpdating = true;
            _activeSkyboxHandle?.Dispose();
            // Any blocking task from a previous load is cancelled so the processor does not keep
            // waiting on a handle that was just released.
            _cancelToken?.Cancel();
            _cancelToken = null;

            // For example, a key equal to StateData.Defaults.SkyboxAssetKey, or no key yet, skips
            // loading and applies the Unity default at once.
            if (_skyboxAssetKey != null && _skyboxAssetKey != StateData.Defaults.SkyboxAssetKey)
            {
                _activeSkyboxHandle = _assetManager.Load<SkyboxData>(_skyboxAssetKey.Value);
                _activeSkyboxHandle.IsLoading.Subscribe(OnIsLoadingChanged).AddTo(_activeSkyboxHandle);
                _activeSkyboxHandle.Content.Subscribe(OnContentChanged).AddTo(_activeSkyboxHandle);
            }
            else
            {
                OnContentChanged(_defaultUnitySkybox);
            }
        }

        private void OnIsLoadingChanged(bool isLoading)
        {
            _cancelToken?.Cancel();
            _cancelToken = null;

            // Each change cancels the previous task. A true value starts a fresh task in Blocking
            // mode that remains pending until the next change, an update or Dispose cancels it.
            if (isLoading)
            {
                _cancelToken = new CancellationTokenSource();
                var task = _cancelToken.Token.AsTask();
                _asyncProcessor.Process(task, AsyncBlockModes.Blocking, "Generating Skybox");
            }
        }

        private void OnContentChanged(SkyboxData content)
        {
            _activeSkybox?.Pause();

            // Null content falls back to the default, so there is always a skybox to apply and to
            // pause on the next change.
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
            _skyboxUpdated.OnNext();
        }

        [Serializable]
        public class Settings
        {
            public Material DefaultSkybox;
            public Cubemap DefaultReflectionMap;
        }
    }
}

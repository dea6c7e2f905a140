/*
 * Runs the XR side of an error screen. Initialize subscribes to the controller's menu button and
 * to headset tracking, sets the skybox, spawns the lights prefab and starts XR. When the headset
 * becomes tracked the menu is shown and then repositioned a frame later, and each menu-button
 * press repositions it. Dispose destroys the spawned lights before the base disposal releases the
 * subscriptions that were tied in with AddTo.
 */
using System;
using System.Threading.Tasks;
using UniRx;
using UnityEngine;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class XrErrorHandler : DisposableCollectorBase, IInitializable
    {
        private readonly ExplorerXrControllerHandler _controllerHandler;
        private readonly GameObject _explorerLightsPrefab;
        private readonly AsyncProcessor _asyncProcessor;
        private readonly XrMenuHandler _xrMenuHandler;
        private readonly ExplorerXrManager _xrManager;
        private readonly IInstantiator _instantiator;
        private readonly Material _skybox;

        private GameObject _errorLights;

        public XrErrorHandler(
            ExplorerXrControllerHandler controllerHandler,
            GameObject explorerLightsPrefab,
            AsyncProcessor asyncProcessor,
            XrMenuHandler vrMenuHandler,
            ExplorerXrManager xrManager,
            IInstantiator instantiator,
            Material skybox)
        {
            _controllerHandler = controllerHandler;
            _explorerLightsPrefab = explorerLightsPrefab;
            _asyncProcessor = asyncProcessor;
            _xrMenuHandler = vrMenuHandler;
            _xrManager = xrManager;
            _instantiator = instantiator;
            _skybox = skybox;
        }

        public void Initialize()
        {
            _controllerHandler.OnDisplayMenuStream
                .Subscribe(OnMenuButtonPressed)
                .AddTo(this);

            _xrManager.IsHeadsetTracked
                .Subscribe(OnIsHeadsetTrackedChanged)
                .AddTo(this);

            RenderSettings.skybox = _skybox;
            _errorLights = _instantiator.InstantiatePrefab(_explorerLightsPrefab);
            _xrManager.StartXr();
        }

        public override void Dispose()
        {
            // Clearing the field after destroying means a second Dispose call skips the destroy.
            if (_errorLights != null)
            {
                UnityEngine.Object.Destroy(_errorLights);
                _errorLights = null;
            }

            base.Dispose();
        }

        private void OnMenuButtonPressed()
        {
            _xrMenuHandler.RepositionMenu();
        }

        /// <summary>
        /// Only a change to tracked does anything; losing tracking leaves the menu as it is.
        /// </summary>
        private void OnIsHeadsetTrackedChanged(bool isTracked)
        {
            if (isTracked)
            {
                _xrMenuHandler.Show(true);
                // The reposition does not run in this callback but is queued on the async
                // processor, one frame after Show.
                _asyncProcessor.Process(RepositionMenuAfterDelay());
            }
        }

        private async Task RepositionMenuAfterDelay()
        {
            await Awaiters.NextFrame;
            _xrMenuHandler.RepositionMenu();
        }
    }
}

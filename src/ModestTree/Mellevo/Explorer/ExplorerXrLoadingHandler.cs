/*
 * Shows an XR loading screen as two composition layers: an equirect backdrop and a curved text
 * panel, both parented under the loading root. ShowLoadingScreenSignal drives it, and only changes
 * of the requested state take effect. Creation happens at once if the headset is tracked;
 * otherwise it waits until Tick sees tracking. Hiding always happens on the next Tick, so a show
 * that arrives first cancels it and reuses the existing layers. While the backdrop exists, Tick
 * keeps it turned with the camera, and Dispose removes both layers directly.
 */
using System;
using UniRx;
using UnityEngine;
using Unity.XR.CompositionLayers.Extensions;
using Unity.XR.CompositionLayers.Layers;
using ModestTree.Common;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerXrLoadingHandler : DisposableCollectorBase, ITickable
    {
        private readonly Texture _loadingSurroundingTexture;
        private readonly Transform _loadingLayerRoot;
        private readonly Texture _loadingTexture;
        private readonly ExplorerXrManager _xrManager;
        private readonly SignalBus _signalBus;
        private readonly Camera _camera;

        private GameObject _textLayerObject;
        private GameObject _surroundingLayerObject;

        private Unity.XR.CompositionLayers.CompositionLayer _surroundingLayer;
        private Unity.XR.CompositionLayers.CompositionLayer _loadingTextLayer;

        /// <summary>
        /// Last state requested by the signal, so a repeated show or hide signal is ignored.
        /// </summary>
        private bool _isShowing;
        /// <summary>
        /// Pending teardown for the next Tick; the signal handler never leaves this and _lazyCreate
        /// both true.
        /// </summary>
        private bool _lazyDestroy;
        /// <summary>
        /// Pending creation that Tick performs once the headset is tracked.
        /// </summary>
        private bool _lazyCreate;

        public ExplorerXrLoadingHandler(
            [Inject(Id = "LoadingSurroundingTexture")] Texture loadingSurroundingTexture,
            [Inject(Id = "LoadingCompositionLayerRoot")] Transform loadingLayerRoot,
            [Inject(Id = "LoadingTextTexture")] Texture loadingTexture,
            ExplorerXrManager xrManager,
            SignalBus signalBus,
            Camera camera)
        {
            _loadingSurroundingTexture = loadingSurroundingTexture;
            _loadingLayerRoot = loadingLayerRoot;
            _loadingTexture = loadingTexture;
            _xrManager = xrManager;
            _signalBus = signalBus;
            _camera = camera;

            // Paired with the Unsubscribe in Dispose.
            _signalBus.Subscribe<ShowLoadingScreenSignal>(OnShowLoadingSignal);
        }

        public override void Dispose()
        {
            base.Dispose();

            _signalBus.Unsubscribe<ShowLoadingScreenSignal>(OnShowLoadingSignal);
            // Destroys directly rather than through _lazyDestroy.
            DestroySurroundingCompositionLayer();
            DestroyTextCompositionLayer();
        }

        public void Tick()
        {
            // At most one of destroy and create runs per Tick.
            if (_lazyDestroy)
            {
                DestroySurroundingCompositionLayer();
                DestroyTextCompositionLayer();
                _lazyDestroy = false;
            }
            else if (_lazyCreate && _xrManager.IsHeadsetTracked.Value)
            {
                CreateSurroundingCompositionLayer();
                CreateTextCompositionLayer();
                _lazyCreate = false;
            }

            // Runs every frame, so the backdrop keeps the camera's full orientation while it
            // exists.
            if (_surroundingLayerObject != null)
            {
                RotateSurroundingLayer();
            }
        }

        private void CreateSurroundingCompositionLayer()
        {
            _surroundingLayerObject = new GameObject("Surrounding Layer");
            _surroundingLayerObject.transform.SetParent(_loadingLayerRoot, false);
            // Sets the starting orientation before the layer component is added.
            RotateSurroundingLayer();

            _surroundingLayer = _surroundingLayerObject.AddComponent<Unity.XR.CompositionLayers.CompositionLayer>();
            // Switches the new layer to equirect mesh data.
            _surroundingLayer.ChangeLayerDataType(typeof(EquirectMeshLayerData));

            var texturesExtension = _surroundingLayerObject.GetOrAddComp<TexturesExtension>();
            texturesExtension.TargetEye = TexturesExtension.TargetEyeEnum.Both;
            texturesExtension.LeftTexture = _loadingSurroundingTexture;
        }

        private void DestroySurroundingCompositionLayer()
        {
            if (_surroundingLayerObject != null)
            {
                GameObject.Destroy(_surroundingLayerObject);
                // Clearing the reference makes a second destroy a no-op and stops the per-frame
                // rotation in Tick.
                _surroundingLayerObject = null;
            }
        }

        private void CreateTextCompositionLayer()
        {
            _textLayerObject = new GameObject("Text Layer");
            _textLayerObject.transform.SetParent(_loadingLayerRoot, false);
            // Places the panel 1.3 units above the root and shrinks it to 0.2 in x and y.
            _textLayerObject.transform.localPosition = new Vector3(0, 1.3f, 0);
            _textLayerObject.transform.localScale = new Vector3(.2f, .2f, 1);
            // Only applied here at creation, so the text stays where it was placed when the user
            // turns.
            RotateLoadingTextInFrontOfUser();

            _loadingTextLayer = _textLayerObject.AddComponent<Unity.XR.CompositionLayers.CompositionLayer>();
            _loadingTextLayer.ChangeLayerDataType(typeof(CylinderLayerData));
            var data = _loadingTextLayer.LayerData as CylinderLayerData;
            // The float cast avoids integer division: a 1000x300 texture gives 3.33 rather than 3.
            data.AspectRatio = (float)_loadingTexture.width / _loadingTexture.height;
            // The text covers a 70-degree arc of a cylinder with radius 4.
            data.CentralAngleInDegrees = 70;
            data.Radius = 4;

            var texturesExtension = _textLayerObject.GetOrAddComp<TexturesExtension>();
            texturesExtension.TargetEye = TexturesExtension.TargetEyeEnum.Both;
            texturesExtension.LeftTexture = _loadingTexture;
        }

        private void DestroyTextCompositionLayer()
        {
            if (_textLayerObject != null)
            {
                GameObject.Destroy(_textLayerObject);
                _textLayerObject = null;
            }
        }

        private void OnShowLoadingSignal(ShowLoadingScreenSignal signal)
        {
            if (signal.Show && !_isShowing)
            {
                // Set before creating, so a second show signal is ignored even while creation is
                // deferred.
                _isShowing = true;

                if (_lazyDestroy)
                {
                    // A hide is still waiting for Tick, so cancelling it keeps the existing layers
                    // without recreating them.
                    _lazyDestroy = false;
                }
                else if (_xrManager.IsHeadsetTracked.Value)
                {
                    CreateSurroundingCompositionLayer();
                    CreateTextCompositionLayer();
                }
                else
                {
                    // Tick creates the layers once the headset is tracked.
                    _lazyCreate = true;
                }
            }
            else if (!signal.Show && _isShowing)
            {
                _isShowing = false;

                if (_lazyCreate)
                {
                    // Nothing was created yet, so cancelling the pending creation is enough.
                    _lazyCreate = false;
                }
                else
                {
                    // Destruction is left to the next Tick.
                    _lazyDestroy = true;
                }
            }
        }

        private void RotateLoadingTextInFrontOfUser()
        {
            var currentRot = _textLayerObject.transform.eulerAngles;
            // Takes only the camera's yaw and keeps the panel's own pitch and roll, so the text
            // faces the user's heading without tilting.
            _textLayerObject.transform.rotation = Quaternion.Euler(currentRot.x, _camera.transform.eulerAngles.y, currentRot.z);
        }

        private void RotateSurroundingLayer()
        {
            // Copies the full rotation, including pitch and roll, unlike the text panel.
            _surroundingLayerObject.transform.rotation = _camera.transform.rotation;
        }
    }
}

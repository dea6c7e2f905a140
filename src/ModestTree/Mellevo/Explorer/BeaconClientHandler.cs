/*
 * Keeps at most one beacon view in the scene and drives it from commands received through the
 * explorer client: place, toggle lights and remove. PlaceBeacon only serializes the data and
 * issues a command; the view is spawned or moved only when a PlaceBeacon command is received. Each
 * command handler ends with CommandComplete. State changes and disposal despawn the beacon. The
 * pool root is shown only when the caller allows it and AR is not searching. Initialize registers
 * the handlers and reparents the pool root; Dispose unregisters them, despawns the beacon, clears
 * the pool and destroys the root.
 */
using System;
using Zenject;
using ModestTree.Util;
using UniRx;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class BeaconClientHandler : DisposableCollectorBase, IInitializable, IDisposable
    {
        SerializationManager _serializationManager;
        ExplorerSceneController _sceneController;
        BeaconView.Pool _beaconPool;
        GameObject _beaconPoolRoot;
        StateManager _stateManager;
        ExplorerClient _explorerClient;
        SignalBus _signalBus;
        ModelManager _modelManager;

        /// <summary>
        /// Caller-controlled visibility flag, combined with the AR search state in
        /// UpdateBeaconVisibility.
        /// </summary>
        bool _showAnchor = true;
        /// <summary>
        /// The single spawned beacon, or null. It is reused, so a second placement moves it rather
        /// than adding another.
        /// </summary>
        BeaconView _placedBeacon;

        public BeaconClientHandler(
            SerializationManager serializationManager,
            ExplorerSceneController sceneController,
            BeaconView.Pool beaconPool,
            [Inject(Id = "BeaconPoolRoot")] GameObject beaconPoolRoot,
            ExplorerClient explorerClient,
            StateManager stateManager,
            SignalBus signalBus,
            ModelManager modelManager)
        {
            _serializationManager = serializationManager;
            _sceneController = sceneController;
            _beaconPool = beaconPool;
            _beaconPoolRoot = beaconPoolRoot;
            _explorerClient = explorerClient;
            _stateManager = stateManager;
            _signalBus = signalBus;
            _modelManager = modelManager;
        }

        public void Initialize()
        {
            // These three handlers must be unsubscribed in Dispose with the same delegates.
            _explorerClient.SubscribeToCommand(CommandTypes.PlaceBeacon, ClientBeaconPlacedReceived);
            _explorerClient.SubscribeToCommand(CommandTypes.BeaconLightsEnabled, ClientBeaconLightsEnabled);
            _explorerClient.SubscribeToCommand(CommandTypes.RemoveBeacon, ClientBeaconRemovedReceived);

            _stateManager.ActiveStateChangedStream
                .Subscribe(e => OnStateChanged())
                .AddTo(this);

            // Any change in AR anchor status re-evaluates whether the beacon root is shown.
            _sceneController.ArAnchorStatusChanged
                .Subscribe(e => UpdateBeaconVisibility())
                .AddTo(this);

            // The pool root is parented under the model manager's scalar root, so it follows that
            // transform.
            _beaconPoolRoot.transform.SetParent(_modelManager.ScalarRoot.transform);
        }

        public override void Dispose()
        {
            _explorerClient.UnsubscribeFromCommand(CommandTypes.PlaceBeacon, ClientBeaconPlacedReceived);
            _explorerClient.UnsubscribeFromCommand(CommandTypes.BeaconLightsEnabled, ClientBeaconLightsEnabled);
            _explorerClient.UnsubscribeFromCommand(CommandTypes.RemoveBeacon, ClientBeaconRemovedReceived);

            // The placed beacon goes back to the pool before the pool is cleared.
            CleanupBeacons();

            _beaconPool.Clear();
            // Unity's null check also treats an already destroyed root as null.
            if (_beaconPoolRoot != null)
            {
                UnityEngine.Object.Destroy(_beaconPoolRoot);
            }

            base.Dispose();
        }

        public void SetBeaconVisibility(bool showAnchor)
        {
            _showAnchor = showAnchor;
            UpdateBeaconVisibility();
        }

        public void PlaceBeacon(BeaconViewData beaconViewData)
        {
            // Nothing changes locally here; the view updates only in ClientBeaconPlacedReceived.
            _explorerClient.IssueToolPlaceBeaconCommand(_serializationManager.SerializeToBinaryArray(beaconViewData));
        }
        
        void ClientBeaconPlacedReceived(CommandMessage msg)
        {
            var beacon = _serializationManager.DeserializeFromBinary<BeaconViewData>(msg.Bytes);

            // Spawns only on the first placement; later placements update the same view.
            if (_placedBeacon == null)
            {
                _placedBeacon = _beaconPool.Spawn();
            }

            Log.Info("Placed beacon at local : " + beacon.LocalPosition);
            _placedBeacon.transform.localPosition = beacon.LocalPosition;
            _placedBeacon.transform.localRotation = beacon.LocalRotation;
            // Area radius is scaled by the model scale. For example, AreaRadius 2 with scale 0.5
            // gives a radius of 1. This rebuilds the columns each time.
            _placedBeacon.CreateLightCircleMesh(beacon.AreaRadius* _modelManager.Scale);
            // If the lights or the beacon were hidden, fading restarts from zero, so the
            // ShowLights assignment below fades in from dark.
            if (_placedBeacon.ShowLights == false || _placedBeacon.ShowBeacon == false)
            {
                _placedBeacon.ResetLightAnimations();
            }

            _placedBeacon.ShowLights = beacon.ShowLights;

            // Tells the client this command has been handled.
            _explorerClient.CommandComplete();
        }

        void ClientBeaconLightsEnabled(CommandMessage msg)
        {
            Log.Info("Show beacon lights set to '{0}'", msg.BooleanValue);

            if (_placedBeacon != null)
            {
                // With no placed beacon the message is still acknowledged but has no effect.
                _placedBeacon.ShowLights = msg.BooleanValue;
            }
            _explorerClient.CommandComplete();
        }

        void ClientBeaconRemovedReceived(CommandMessage msg)
        {
            Log.Info("Removed beacon");

            CleanupBeacons();
            _explorerClient.CommandComplete();
        }

        void OnStateChanged()
        {
            // Tear down beacons when changing states since they can't persist
            CleanupBeacons();
        }

        /// <summary>
        /// Does nothing when no beacon is placed, so repeated calls are harmless.
        /// </summary>
        void CleanupBeacons()
        {
            if (_placedBeacon != null)
            {
                _beaconPool.Despawn(_placedBeacon);
                _placedBeacon = null;
            }
        }

        void UpdateBeaconVisibility()
        {
            // Example: showAnchor true while AR is searching still hides the root.
            var shouldBeVisible = !_sceneController.IsArSearching && _showAnchor;
            _beaconPoolRoot.SetActive(shouldBeVisible);
        }
    }
}

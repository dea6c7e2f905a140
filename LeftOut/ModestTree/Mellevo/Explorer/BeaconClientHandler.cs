/*
 * Mirrors beacon commands from an explorer client onto a single pooled BeaconView. Initialize
 * hooks the client's place, lights and remove events, plus the state-manager and AR-anchor
 * streams, and each client handler ends by calling CommandComplete. The placed beacon is despawned
 * when it is removed, when the active state changes, or on Dispose, which also unhooks the events,
 * clears the pool and destroys its root. While AR is searching, the pool root is deactivated, so
 * the beacon is hidden but kept.
 */
using ModestTree.Util;
using System;
using Zenject;
using ModestTree;
using UnityEngine;
using UniRx;

namespace ModestTree.Mellevo.Explorer
{
    public class BeaconClientHandler : DisposableCollectorBase, IInitializable
    {
        readonly SerializationManager _serializationManager;
        readonly ExplorerClient _client;
        readonly BeaconView.Pool _beaconPool;
        readonly GameObject _beaconPoolRoot;
        readonly ExplorerSceneController _sceneController;
        readonly StateManager _stateManager;

        /// <summary>
        /// At most one beacon is shown at a time; null means none is spawned.
        /// </summary>
        BeaconView _placedBeacon;

        public BeaconClientHandler(
            SerializationManager serializationManager,
            ExplorerClient explorerClient,
            BeaconView.Pool beaconPool,
            GameObject beaconPoolRoot,
            ExplorerSceneController sceneController,
            StateManager stateManager)
        {
            _serializationManager = serializationManager;
            _beaconPool = beaconPool;
            _client = explorerClient;
            _beaconPoolRoot = beaconPoolRoot;
            _sceneController = sceneController;
            _stateManager = stateManager;
        }

        public void Initialize()
        {
            _client.BeaconPlaced += ClientBeaconPlacedRecieved;
            _client.BeaconLightsEnabled += ClientBeaconLightsEnabled;
            _client.BeaconRemoved += ClientBeaconRemovedRecieved;

            // AddTo ties these subscriptions to this collector, so base.Dispose ends them.
            _stateManager.ActiveStateChangedStream.Subscribe(_ => OnStateChanged())
                .AddTo(this);

            _sceneController.ArAnchorStatusChanged.Subscribe(_ => UpdateBeaconOnArStateChange())
                .AddTo(this);
        }

        public override void Dispose()
        {
            _client.BeaconPlaced -= ClientBeaconPlacedRecieved;
            _client.BeaconLightsEnabled -= ClientBeaconLightsEnabled;
            _client.BeaconRemoved -= ClientBeaconRemovedRecieved;

            // Despawning first returns the active beacon to the pool before Clear empties it.
            CleanupBeacons();
            _beaconPool.Clear();
            if (_beaconPoolRoot != null)
            {
                MonoBehaviour.Destroy(_beaconPoolRoot);
            }
            base.Dispose();
        }

        public void PlaceBeacon(BeaconViewData beaconViewData)
        {
            // Offline calls are dropped silently. Nothing is drawn here; the view only appears
            // through the BeaconPlaced handler.
            if (_client.IsOnline)
            {
                _client.ToolPlaceBeacon(_serializationManager.SerializeToBinaryArray(beaconViewData));
            }
        }

        #region client events

        void ClientBeaconPlacedRecieved(ExCommandMessage msg)
        {
            var beaconViewData = _serializationManager.DeserializeFromBinary<BeaconViewData>(msg.Bytes);

            // A repeated place message moves the existing beacon rather than spawning a second
            // one.
            if (_placedBeacon == null)
            {
                _placedBeacon = _beaconPool.Spawn();
            }

            Log.Info("Placed beacon at : " + beaconViewData.Position);
            _placedBeacon.transform.position = beaconViewData.Position;
            _placedBeacon.transform.rotation = beaconViewData.Rotation;
            // A height of 6 gives pillar particles a vertical start size between 1.5 and 3.
            _placedBeacon.SetLightPillarHeight(6f);
            _placedBeacon.CreateLightCircleMesh(beaconViewData.AreaRadius);

            // If the lights were off or the beacon hidden, the fade and particles restart from
            // zero, so turning the lights on below fades the rings in. An already-lit beacon that
            // is moved keeps its running animation.
            if (!_placedBeacon.ShowLights || !_placedBeacon.ShowBeacon)
            {
                _placedBeacon.ResetLightAnimations();
            }
            _placedBeacon.ShowLights = beaconViewData.ShowLights;
            _client.CommandComplete();
        }

        void ClientBeaconLightsEnabled(ExCommandMessage msg)
        {
            Log.Info("Show beacon lights set to '{0}'", msg.BooleanValue);

            // A lights message with no placed beacon is only logged and acknowledged.
            if (_placedBeacon != null)
            {
                _placedBeacon.ShowLights = msg.BooleanValue;
            }
            _client.CommandComplete();
        }

        void ClientBeaconRemovedRecieved(ExCommandMessage msg)
        {
            Log.Info("Removed beacon");
            CleanupBeacons();
            _client.CommandComplete();
        }

        private void OnStateChanged()
        {
            CleanupBeacons();
        }

        private void CleanupBeacons()
        {
            if (_placedBeacon != null)
            {
                _beaconPool.Despawn(_placedBeacon);
                _placedBeacon = null;
            }
        }

        private void UpdateBeaconOnArStateChange()
        {
            // Deactivating the root hides every pooled beacon under it while keeping
            // _placedBeacon, so the beacon reappears unchanged when searching ends.
            _beaconPoolRoot.SetActive(!_sceneController.IsArSearching);
        }

        #endregion
    }
}

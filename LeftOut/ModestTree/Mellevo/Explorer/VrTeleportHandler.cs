/*
 * Builds VR teleport points for published states with VrTeleport set, keeping one entry per
 * StateData. Reinitialize destroys earlier points before building new ones, and forces a teleport
 * to the initial state if that state has a point. Picking a marker sets the state and teleports
 * the player, keeping only yaw when the state also sets orientation. New points start disabled
 * until ToggleTeleportPoints enables them.
 */
using System.Collections.Generic;
using ModestTree.Mellevo.VR;
using UnityEngine;
using VRTK;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class VrTeleportHandler : DisposableCollectorBase
    {
        readonly IInstantiator _instantiator;
        readonly StateManager _stateManager;
        readonly Settings _settings;
        /// <summary>
        /// Keyed by StateData. Dictionary.Add throws when the same key is added twice in one build.
        /// </summary>
        readonly Dictionary<StateData, TeleportPointData> _teleportData = new Dictionary<StateData, TeleportPointData>();

        [Inject]
        public VrTeleportHandler(
            IInstantiator instantiator,
            StateManager stateManager,
            Settings settings)
        {
            _instantiator = instantiator;
            _stateManager = stateManager;
            _settings = settings;
        }

        public override void Dispose()
        {
            DestroyTeleporters();
            base.Dispose();
        }

        public void Reinitialize(PublishData publishData)
        {
            DestroyTeleporters();
            foreach (var state in publishData.States)
            {
                // A null VrTeleport counts as false.
                if (state.VrTeleport.HasValue && state.VrTeleport.Value)
                {
                    SetupTeleporter(state);

                    // The initial state is teleported to only when it has a teleport point.
                    if (state.Id == publishData.InitialStateId)
                    {
                        ForceTeleport(state);
                    }
                }
            }
        }

        void ForceTeleport(StateData state)
        {
            var teleport = Object.FindObjectOfType<VRTK_BasicTeleport>();
            // If no VRTK_BasicTeleport is in the scene, the forced teleport is skipped.
            if (teleport != null)
            {
                // Only yaw is kept: a state pitched 30 and yawed 90 faces yaw 90, level.
                teleport.ForceTeleportCompensateForHeadset(state.GetPosition(), Quaternion.Euler(0, state.GetRotation().eulerAngles.y, 0));
            }
        }

        void DestroyTeleporters()
        {
            foreach (var data in _teleportData.Values)
            {
                if (data.TeleportMarker != null)
                {
                    // Each handler is removed before its marker is destroyed. The dictionary is
                    // then cleared so a rebuild starts empty.
                    data.TeleportMarker.DestinationMarkerSet -= TeleportMarkerDestinationMarkerSet;
                    Object.Destroy(data.TeleportMarker.gameObject);
                }
            }
            _teleportData.Clear();
        }

        void SetupTeleporter(StateData state)
        {
            var gameObject = _instantiator.InstantiatePrefab(_settings.TeleportPrefab);
            var up = Vector3.up;
            // Projecting the state's forward onto the horizontal plane keeps the marker level,
            // e.g. forward (0, 0.5, 0.87) becomes (0, 0, 0.87), which faces yaw 0.
            var zForward = state.GetRotation() * Vector3.forward;
            var projectedForward = Vector3.ProjectOnPlane(zForward, up);
            var rotation = Quaternion.LookRotation(projectedForward);
            gameObject.transform.SetPositionAndRotation(state.GetPosition(), rotation);

            var teleportPointConfig = gameObject.transform.GetComponent<TeleportPointConfiguration>();
            var directionIdicator = teleportPointConfig?.DirectionIndicator;
            if (directionIdicator != null)
            {
                // The indicator shows only when the orientation flag is true; null counts as
                // false.
                directionIdicator.gameObject.SetActive(state.VrTeleportSetsOrientation == true);
            }

            var data = new TeleportPointData()
            {
                SlideName = string.IsNullOrEmpty(state.Name) ?  "Untitled State" : state.Name,
                TeleportMarker = gameObject.GetComponent<VrTeleportPoint>(),
                Color = state.TeleportColor ?? StateData.Defaults.TeleportColor,
                HasImage = state.ImageChanges != null ? state.ImageChanges.Count > 0 :  false,
                HasVideo = state.VideoChanges != null ? state.VideoChanges.Count > 0 : false,
                HasFacts = state.InfoChanges != null ? state.InfoChanges.Count > 0 : false,
                HasColor = false,
                HasAnime = false,
                SetDirection = state.VrTeleportSetsOrientation.HasValue ? state.VrTeleportSetsOrientation.Value : false,
                StateData = state,
            };

            _teleportData.Add(state, data);
            // The back-reference lets the event handler reach the StateData from the marker that
            // was hit.
            data.TeleportMarker.TeleportData = data;
            data.TeleportMarker.DestinationMarkerSet += TeleportMarkerDestinationMarkerSet;

            //This line keeps the teleport points from activating with every Vr.Enabled State change
            data.TeleportMarker.enableTeleport = false;
        }

        void TeleportMarkerDestinationMarkerSet(object sender, DestinationMarkerEventArgs e)
        {
            var teleport = Object.FindObjectOfType<VRTK_BasicTeleport>();
            // The state comes from the target's VrTeleportPoint, and the sender is not read. The
            // state is set before the player moves.
            var stateData = e.target.GetComponent<VrTeleportPoint>().TeleportData.StateData;
            _stateManager.SetState(stateData);

            // With the orientation flag, the player also turns to the state's yaw; without it,
            // only the position changes.
            if (stateData.VrTeleportSetsOrientation.HasValue && stateData.VrTeleportSetsOrientation.Value)
            {
                teleport.ForceTeleportCompensateForHeadset(stateData.GetPosition(), Quaternion.Euler(0, stateData.GetRotation().eulerAngles.y, 0));
            }
            else
            {
                teleport.ForceTeleportCompensateForHeadset(stateData.GetPosition());
            }
        }

        public void ToggleTeleportPoints(bool active)
        {
            // Applies to every point in the current build.
            foreach(var data in _teleportData.Values)
            {
                data.TeleportMarker.enableTeleport = active;
            }
        }

        public class TeleportPointData
        {
            public string SlideName;
            public VrTeleportPoint TeleportMarker;
            public bool HasImage;
            public bool HasVideo;
            public bool HasFacts;
            public bool HasColor;
            public bool HasAnime;
            public bool SetDirection;
            public Color Color;
            public StateData StateData;
        }

        [System.Serializable]
        public class Settings
        {
            public GameObject TeleportPrefab;
        }
    }
}

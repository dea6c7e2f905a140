/*
 * Keeps the NavMesh build settings for one runtime agent type and marks which scene objects count
 * as teleport areas. Reinitialize reads agent height, radius, step height and slope from published
 * camera data, and falls back to CameraSettingsData.Defaults when that data is absent. It then
 * applies the camera data's NavMeshObjects list. UpdateNavMeshes swaps the marked set through
 * StateManager.ApplyChangeLocal, unmarking the previous objects before marking the new ones, and
 * NavMeshEnabled reports whether any object is marked. Initialize must run before Reinitialize,
 * and every active-state change re-applies the current list.
 */
using System;
using System.Collections.Generic;
using ModestTree.Util.Debugging;
using UnityEngine;
using UnityEngine.AI;
using Vector3 = UnityEngine.Vector3;
using Zenject;
using ModestTree;
using ModestTree.Util;
using UniRx;

namespace ModestTree.Mellevo.Explorer
{
    public class NavMeshManager : IInitializable, IDisposable
    {
        readonly Dictionary<Pid, ManagedNavMeshData> _managedNavMeshData = new Dictionary<Pid, ManagedNavMeshData>();

        readonly StateManager _stateManager;
        readonly SceneManager _sceneManager;
        /// <summary>
        /// Ids currently flagged as teleport areas, kept so the next update can unflag exactly
        /// these before flagging a new set.
        /// </summary>
        readonly List<Pid> _navMeshObjects = new List<Pid>();
        CameraSettingsData _cameraSettingsData;
        NavMeshBuildSettings _navMeshBuildSettings;
        NavMeshQueryFilter _navMeshFilter;
        bool _navMeshEnabled;

        public int NavMeshAgentId => _navMeshBuildSettings.agentTypeID;
        public float NavMeshAgentHeight => _navMeshBuildSettings.agentHeight;
        public float NavMeshAgentCrouchHeight => _cameraSettingsData?.NavMeshUserCrouchHeight ?? CameraSettingsData.Defaults.NavMeshUserCrouchHeight;
        public bool NavMeshEnabled => _navMeshEnabled;

        public NavMeshManager(StateManager stateManager, SceneManager sceneManager)
        {
            _stateManager = stateManager;
            _sceneManager = sceneManager;
        }

        public void Initialize()
        {
            // CreateSettings registers a new agent type, and Dispose later releases its id through
            // RemoveSettings.
            _navMeshBuildSettings = NavMesh.CreateSettings();

            // Until Reinitialize stores camera data, _cameraSettingsData is null and each
            // notification does nothing.
            _stateManager.ActiveStateChangedStream
                .Subscribe(_ => UpdateNavMeshesFromCurrentCameraData());
        }

        public void Dispose()
        {
            ClearNavMeshes();

            NavMesh.RemoveSettings(_navMeshBuildSettings.agentTypeID);
        }

        public void ClearNavMeshes()
        {
            _navMeshEnabled = false;
        }

        public void Reinitialize(PublishData publishData)
        {
            ClearNavMeshes();

            _cameraSettingsData = publishData.CameraData;

            _navMeshBuildSettings.agentHeight = _cameraSettingsData?.NavMeshUserHeight
                ?? CameraSettingsData.Defaults.NavMeshUserHeight;

            _navMeshBuildSettings.agentRadius = _cameraSettingsData?.NavMeshUserRadius
                ?? CameraSettingsData.Defaults.NavMeshUserRadius;

            _navMeshBuildSettings.agentClimb = _cameraSettingsData?.NavMeshUserStepHeight
                ?? CameraSettingsData.Defaults.NavMeshUserStepHeight;

            _navMeshBuildSettings.agentSlope = _cameraSettingsData?.NavMeshUserMaxSlope
                ?? CameraSettingsData.Defaults.NavMeshUserMaxSlope;

            _navMeshBuildSettings.overrideVoxelSize = true;
            // One voxel per third of the agent radius, so a radius of 0.3 gives voxels of 0.1.
            _navMeshBuildSettings.voxelSize = _navMeshBuildSettings.agentRadius / 3;

            UpdateNavMeshesFromCurrentCameraData();

            _navMeshFilter = new NavMeshQueryFilter();
            _navMeshFilter.agentTypeID = NavMeshAgentId;
            // -1 sets every bit, so queries with this filter accept all areas.
            _navMeshFilter.areaMask = -1;
        }

        public void UpdateNavMeshesFromCurrentCameraData()
        {
            if (_cameraSettingsData?.NavMeshObjects != null)
            {
                UpdateNavMeshes(_cameraSettingsData.NavMeshObjects.ToArray());
            }
        }

        public void UpdateNavMeshes(Pid[] pids)
        {
            ClearNavMeshes();

            // Skipped when nothing was flagged, so no empty change is sent.
            if (_navMeshObjects.Count > 0)
            {
                _stateManager.ApplyChangeLocal(_navMeshObjects, new SceneObjectChangeData()
                {
                    IsTeleportArea = false,
                });
            }

            _navMeshObjects.Clear();
            _navMeshObjects.AddRange(pids);

            if (_navMeshObjects.Count > 0)
            {
                _stateManager.ApplyChangeLocal(_navMeshObjects, new SceneObjectChangeData()
                {
                    IsTeleportArea = true,
                });
            }

            // An empty pids array leaves the old objects unflagged and this flag false.
            _navMeshEnabled = _navMeshObjects.Count != 0;
        }

        class ManagedNavMeshData
        {
            public Pid Id;
            public NavMeshDataInstance Instance;
            public NavMeshData Data;
        }
    }
}

/*
 * Frames the camera on the current selection. It takes the bounds of the selected objects'
 * hierarchies, or the free-play root's bounds when nothing is selected, and passes them to
 * CameraUtil with the camera's forward direction, field of view and FocusScaleFactor. The focus
 * point and distance it returns are then written back to the camera.
 */
using System;
using System.Linq;
using ModestTree.Util;
using ModestTree;
using Zenject;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class FocusSelectedHandler
    {
        readonly FocusOnSignal _focusOnSignal;
        readonly SceneManager _sceneManager;
        readonly IMtCamera _mtCamera;
        readonly Settings _settings;

        [Inject]
        public FocusSelectedHandler(
            FocusOnSignal focusOnSignal,
            SceneManager sceneManager,
            IMtCamera mtCamera,
            Settings settings)
        {
            _focusOnSignal = focusOnSignal;
            _sceneManager = sceneManager;
            _mtCamera = mtCamera;
            _settings = settings;
        }

        public void FocusSelected()
        {
            // The query is lazy, so Count() and GetTotalHierarchyBounds each walk SceneObjectViews
            // again and read the selection state as it is at that moment.
            var selectedObjects = _sceneManager.SceneObjectViews.Where(x => x.IsSelected).Select(x => x.GameObject);

            Bounds totalBounds;

            // With an empty selection the free-play root's hierarchy bounds are framed instead, so
            // this method always has a box to focus on.
            if (selectedObjects.Count() == 0)
            {
                totalBounds = _sceneManager.FreePlayRootView.Value.GameObject.GetHierarchyBounds();
            }
            else
            {
                totalBounds = GameObjectUtil.GetTotalHierarchyBounds(selectedObjects);
            }

            Vector3 focusPoint;
            float focusDistance;

            // The camera's forward direction is its rotation applied to Vector3.forward, which is
            // local +Z.
            CameraUtil.CalculateFocusPoint(
                _mtCamera.Rotation * Vector3.forward,
                _mtCamera.FieldOfView, totalBounds, _settings.FocusScaleFactor,
                out focusDistance, out focusPoint);

            // Position and FocusDistance are both set from the same calculation, so they should be
            // updated together.
            _mtCamera.Position = focusPoint;
            _mtCamera.FocusDistance = focusDistance;
        }

        [Serializable]
        public class Settings
        {
            public float FocusScaleFactor;
        }
    }
}

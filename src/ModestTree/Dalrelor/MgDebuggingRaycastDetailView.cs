/*
 * A prefab component with five text fields that describe a raycast hit. Each write-only property
 * formats its value behind a fixed caption such as "Camera: ". MgDebuggingHandler fills all five
 * fields at once and toggles the whole GameObject.
 */
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Dalrelor
{
    public class MgDebuggingRaycastDetailView : MonoBehaviour
    {
        [SerializeField]
        MgText _textCamera = null;

        [SerializeField]
        MgText _textCameraViewportPosition = null;

        [SerializeField]
        MgText _textWorldPosition = null;

        [SerializeField]
        MgText _textCanvas = null;

        [SerializeField]
        MgText _textCanvasPosition = null;

        /// <summary>
        /// The container that MgDebuggingHandler re-parents under its canvas.
        /// </summary>
        [SerializeField]
        RectTransform _rootPanel = null;

        public RectTransform RootPanel
        {
            get { return _rootPanel; }
        }

        /// <summary>
        /// Write-only: the label text is the only place the value is stored, so it cannot be read
        /// back.
        /// </summary>
        public string Camera
        {
            set
            {
                _textCamera.text = "Camera: {0}".Fmt(value);
            }
        }

        public string CameraViewportPosition
        {
            set
            {
                _textCameraViewportPosition.text = "Camera Viewport Position: {0}".Fmt(value);
            }
        }

        public string WorldPosition
        {
            set
            {
                _textWorldPosition.text = "World Position: {0}".Fmt(value);
            }
        }

        public string Canvas
        {
            set
            {
                _textCanvas.text = "Canvas: {0}".Fmt(value);
            }
        }

        public string CanvasPosition
        {
            set
            {
                _textCanvasPosition.text = "Canvas Position: {0}".Fmt(value);
            }
        }

        public class Factory : PlaceholderFactory<MgDebuggingRaycastDetailView>
        {
        }
    }
}

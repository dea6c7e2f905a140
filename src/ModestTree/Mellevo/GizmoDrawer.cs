/*
 * Passes camera-level hooks on to subscribers: Unity's pre-cull and post-render messages are
 * raised again with the assigned Camera, and the raycaster's mouse raycast is forwarded through
 * OverrideRaycast.
 */
using System;
using UnityEngine;
using ModestTree;
using Zenject;
using ModestTree.Dalrelor;

namespace ModestTree.Mellevo
{
    public class GizmoDrawer : MonoBehaviour
    {
        public Camera Camera;

        /// <summary>
        /// Each event starts with an empty delegate, so it can be raised without a null check when
        /// nothing has subscribed.
        /// </summary>
        public event Action<MgMouseRaycastArgs> OverrideRaycast = delegate { };
        public event Action<Camera> PreCull = delegate { };
        public event Action<Camera> PostRender = delegate { };

        public void Start()
        {
            // Requires an MgCameraRaycaster on the same GameObject.
            GetComponent<MgCameraRaycaster>().OverrideControl.MouseRaycast += OnMouseRaycast;
        }

        void OnMouseRaycast(MgMouseRaycastArgs args)
        {
            OverrideRaycast(args);
        }

        void OnPreCull()
        {
            PreCull(Camera);
        }

        void OnPostRender()
        {
            PostRender(Camera);
        }
    }
}

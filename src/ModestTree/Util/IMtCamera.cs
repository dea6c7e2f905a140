/*
 * Declares a camera abstraction that wraps a Unity Camera and its GameObject. Implementers expose
 * projection, transform, focus and frustum values. They raise events for focus, position and
 * rotation changes and around culling and rendering. They register ICameraImageEffect instances
 * with an integer priority and convert points between world, screen and viewport space. Depth, the
 * clip planes, pixel size and the direction vectors are read-only here.
 */
using System;
using UnityEngine;
using Zenject;
using ModestTree;

namespace ModestTree.Util
{
    // Unified interface that allows us to customize our projection matrices much more easily to create
    // tricky perspectives for the sake of our findings
    public interface IMtCamera
    {
        event Action FocusDistanceChanged;
        event Action PositionChanged;
        event Action RotationChanged;
        event Action AfterRender;
        event Action BeforeRender;
        event Action BeforeCull;

        Camera UnityCamera { get; }
        GameObject GameObject { get; }

        bool IsEnabled { get; set; }
        float AspectRatio { get; set; }
        float OrthoSize { get; set; }
        /// <summary>
        /// Uses the ProjectionType enum, which has only Perspective and Orthographic.
        /// </summary>
        ProjectionType ProjectionType { get; set; }
        RenderTexture TargetTexture { get; set; }
        Quaternion Rotation { get; set; }
        Vector3 Position { get; set; }
        float FocusDistance { get; set; }
        Vector3 LookDirection { get; }
        Rect ViewportRect { get; }
        CameraClearFlags ClearFlags { get; set; }
        Color BackgroundColor { get; set; }
        int CullingMask { get; set; }
        float Depth { get; }
        float FieldOfView { get; set; }
        float NearClipPlane { get; }
        float PixelWidth { get; }
        float PixelHeight { get; }
        float FarClipPlane { get; }
        Vector3 FocusPoint { get; }
        Vector3 UpDirection { get; }
        Vector3 RightDirection { get; }
        Vector3 ForwardDirection { get; }

        Plane[] GetFrustumPlanes();
        void Render();
        /// <summary>
        /// Priority is 0 when omitted; RemoveImageEffect takes only the effect, not its priority.
        /// </summary>
        void AddImageEffect(ICameraImageEffect effect, int priority = 0);
        void RemoveImageEffect(ICameraImageEffect effect);
        /// <summary>
        /// The ViewportToWorldPoint and ScreenToWorldPoint conversions take a Vector2, so no depth
        /// is passed, while the ray and world-to-point methods take Vector3.
        /// </summary>
        Vector3 ViewportToWorldPoint(Vector2 viewportPos);
        Ray ScreenPointToRay(Vector3 screenPos);
        Vector3 ScreenToWorldPoint(Vector2 screenPos);
        Vector3 WorldToViewportPoint(Vector3 worldPos);
        Vector3 WorldToScreenPoint(Vector3 worldPos);
        Ray ViewportPointToRay(Vector3 viewportPos);
        bool IsBehindCamera(Vector3 worldPos);
        void LookAt(Vector3 position);
        void LookAt(Vector3 position, Vector3 up);
        RenderTexture AllocateTempTexture();
        void Enable();
        void Disable();
    }
}

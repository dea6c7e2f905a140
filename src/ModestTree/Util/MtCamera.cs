/*
 * Most properties pass straight through to the camera or its transform. Position, rotation and
 * focus distance instead go through setters that raise change events when the value changes. The
 * render events forward their handlers to a component on the camera's GameObject, found once in
 * the constructor, so subscribing here subscribes there. Focus distance exists only in this
 * wrapper, not on the camera.
 */
using System;
using UnityEngine;
using Zenject;

namespace ModestTree.Util
{
    /// <summary>
    /// IMtCamera over one engine Camera (the one bound WhenInjectedInto MtCamera): position and
    /// rotation are the camera transform's, and the render events come from the
    /// CameraMonoBehaviourEvents on the camera's GameObject.
    /// </summary>
    public class MtCamera : IMtCamera
    {
        readonly Camera _camera;
        readonly Transform _transform;
        readonly CameraMonoBehaviourEvents _events;

        /// <summary>
        /// Starts 50 world units ahead; LookAt resets it to the distance to the point looked at.
        /// </summary>
        float _focusDistance = 50;

        public MtCamera(Camera camera)
        {
            _camera = camera;
            _transform = camera.transform;
            // Looked up once here; all render events and image effect calls then use this one
            // instance.
            _events = camera.gameObject.GetOrAddComp<CameraMonoBehaviourEvents>();
        }

        /// <summary>
        /// Initialised with empty delegates, so raising an event needs no null check even when
        /// nothing has subscribed.
        /// </summary>
        public event Action FocusDistanceChanged = delegate { };
        public event Action PositionChanged = delegate { };
        public event Action RotationChanged = delegate { };

        public event Action AfterRender
        {
            // The handler is stored on the component, not in this wrapper, so it must be removed
            // through the same event to stop it.
            add { _events.AfterRender += value; }
            remove { _events.AfterRender -= value; }
        }

        public event Action BeforeRender
        {
            add { _events.BeforeRender += value; }
            remove { _events.BeforeRender -= value; }
        }

        public event Action BeforeCull
        {
            add { _events.BeforeCull += value; }
            remove { _events.BeforeCull -= value; }
        }

        public Camera UnityCamera => _camera;
        public GameObject GameObject => _camera.gameObject;

        public bool IsEnabled
        {
            get => _camera.enabled;
            set => _camera.enabled = value;
        }

        public float AspectRatio
        {
            get => _camera.aspect;
            set => _camera.aspect = value;
        }

        public float OrthoSize
        {
            get => _camera.orthographicSize;
            set => _camera.orthographicSize = value;
        }

        /// <summary>
        /// The camera has only an orthographic flag, so every value other than Orthographic selects
        /// perspective.
        /// </summary>
        public ProjectionType ProjectionType
        {
            get => _camera.orthographic ? ProjectionType.Orthographic : ProjectionType.Perspective;
            set => _camera.orthographic = value == ProjectionType.Orthographic;
        }

        public RenderTexture TargetTexture
        {
            get => _camera.targetTexture;
            set => _camera.targetTexture = value;
        }

        // Setting the value the camera already has raises no event.
        public Quaternion Rotation
        {
            get => _transform.rotation;
            set
            {
                // Unity's == on Quaternion and Vector3 is approximate, so a change within its
                // tolerance is dropped together with its event.
                if (_transform.rotation == value)
                {
                    return;
                }
                _transform.rotation = value;
                RotationChanged();
            }
        }

        public Vector3 Position
        {
            get => _transform.position;
            set
            {
                if (_transform.position == value)
                {
                    return;
                }
                _transform.position = value;
                PositionChanged();
            }
        }

        public float FocusDistance
        {
            get => _focusDistance;
            set
            {
                // This is an exact float comparison, unlike the Unity comparisons above.
                if (_focusDistance == value)
                {
                    return;
                }
                _focusDistance = value;
                FocusDistanceChanged();
            }
        }

        public Vector3 LookDirection => _transform.forward;
        public Rect ViewportRect => _camera.rect;

        public CameraClearFlags ClearFlags
        {
            get => _camera.clearFlags;
            set => _camera.clearFlags = value;
        }

        public Color BackgroundColor
        {
            get => _camera.backgroundColor;
            set => _camera.backgroundColor = value;
        }

        public int CullingMask
        {
            get => _camera.cullingMask;
            set => _camera.cullingMask = value;
        }

        /// <summary>
        /// Depth, the clip planes and the pixel size are read-only here; change them through
        /// UnityCamera.
        /// </summary>
        public float Depth => _camera.depth;

        public float FieldOfView
        {
            get => _camera.fieldOfView;
            set => _camera.fieldOfView = value;
        }

        public float NearClipPlane => _camera.nearClipPlane;
        public float FarClipPlane => _camera.farClipPlane;
        public float PixelWidth => _camera.pixelWidth;
        public float PixelHeight => _camera.pixelHeight;

        // The point the camera orbits and zooms toward: FocusDistance ahead of it.
        public Vector3 FocusPoint => Position + LookDirection * _focusDistance;

        public Vector3 UpDirection => _transform.up;
        public Vector3 RightDirection => _transform.right;
        public Vector3 ForwardDirection => _transform.forward;

        /// <summary>
        /// Returns a new array of six planes on each call, so the caller may keep or modify it.
        /// </summary>
        public Plane[] GetFrustumPlanes() => GeometryUtility.CalculateFrustumPlanes(_camera);

        /// <summary>
        /// Renders the camera once, right away, into TargetTexture when one is set.
        /// </summary>
        public void Render() => _camera.Render();

        public void AddImageEffect(ICameraImageEffect effect, int priority = 0) => _events.AddImageEffect(effect, priority);

        public void RemoveImageEffect(ICameraImageEffect effect) => _events.RemoveImageEffect(effect);

        // Viewport and screen points are taken just past the near plane, inside the frustum.
        public Vector3 ViewportToWorldPoint(Vector2 viewportPos) =>
            _camera.ViewportToWorldPoint(new Vector3(viewportPos.x, viewportPos.y, _camera.nearClipPlane + 0.01f));

        /// <summary>
        /// With a near plane of 0.3, the point lies 0.31 units from the camera along the ray
        /// through that pixel.
        /// </summary>
        public Vector3 ScreenToWorldPoint(Vector2 screenPos) =>
            _camera.ScreenToWorldPoint(new Vector3(screenPos.x, screenPos.y, _camera.nearClipPlane + 0.01f));

        /// <summary>
        /// These keep the z that the caller gives; for the two ray methods, z has no effect.
        /// </summary>
        public Ray ScreenPointToRay(Vector3 screenPos) => _camera.ScreenPointToRay(screenPos);
        public Ray ViewportPointToRay(Vector3 viewportPos) => _camera.ViewportPointToRay(viewportPos);
        public Vector3 WorldToViewportPoint(Vector3 worldPos) => _camera.WorldToViewportPoint(worldPos);
        public Vector3 WorldToScreenPoint(Vector3 worldPos) => _camera.WorldToScreenPoint(worldPos);

        // A point on the camera plane (or at the camera) counts as behind it.
        public bool IsBehindCamera(Vector3 worldPos) =>
            Vector3.Dot(_transform.forward, (worldPos - _transform.position).normalized) <= float.Epsilon;

        /// <summary>
        /// Uses world up as the up hint.
        /// </summary>
        public void LookAt(Vector3 position) => LookAt(position, Vector3.up);

        // Looking at a point also focuses on it.
        public void LookAt(Vector3 position, Vector3 up)
        {
            // Focus distance is set first, so FocusDistanceChanged fires while the camera still
            // faces its old direction.
            FocusDistance = (position - Position).magnitude;
            _transform.LookAt(position, up);
            // Raised on every call, even when the rotation did not change; the position is
            // untouched, so PositionChanged is not raised.
            RotationChanged();
        }

        // A pooled texture of the camera's pixel size; the caller hands it back with
        // RenderTexture.ReleaseTemporary.
        public RenderTexture AllocateTempTexture() => RenderTexture.GetTemporary((int)PixelWidth, (int)PixelHeight, 16);

        /// <summary>
        /// Same as setting IsEnabled; neither raises an event.
        /// </summary>
        public void Enable() => _camera.enabled = true;
        public void Disable() => _camera.enabled = false;

        /// <summary>
        /// Lets code make a wrapper for a given Camera through Zenject; the camera is passed as the
        /// constructor argument.
        /// </summary>
        public class Factory : PlaceholderFactory<Camera, MtCamera>
        {
        }
    }
}

#if UNITY_EDITOR || UNITY_ANDROID || UNITY_IOS

using ModestTree.Util;
using System;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class ArCamera : IMtCamera
    {
        readonly Camera _camera;
        CameraMonoBehaviourEvents _cameraEvents;

        [Inject]
        public ArCamera(Camera camera)
        {
            _camera = camera;
            _cameraEvents = _camera.gameObject.GetOrAddComp<CameraMonoBehaviourEvents>();
        }

        public Camera UnityCamera
        {
            get { return _camera; }
        }

        public GameObject GameObject
        {
            get { return _camera.gameObject; }
        }

        public bool IsEnabled
        {
            get { return _camera.enabled; }
            set { _camera.enabled = value; }
        }

        public event Action AfterRender
        {
            add { _cameraEvents.AfterRender += value; }
            remove { _cameraEvents.AfterRender -= value; }
        }

        public event Action BeforeRender
        {
            add { _cameraEvents.BeforeRender += value; }
            remove { _cameraEvents.BeforeRender -= value; }
        }

        public event Action BeforeCull
        {
            add { _cameraEvents.BeforeCull += value; }
            remove { _cameraEvents.BeforeCull -= value; }
        }

        public event Action FocusDistanceChanged = delegate { };
        public event Action PositionChanged = delegate { };
        public event Action RotationChanged = delegate { };

        public float AspectRatio
        {
            get { return _camera.aspect; }
            set { _camera.aspect = value; }
        }

        public float OrthoSize
        {
            get { return _camera.orthographicSize; }
            set { _camera.orthographicSize = value; }
        }

        public ProjectionType ProjectionType
        {
            get { return _camera.orthographic ? ProjectionType.Orthographic : ProjectionType.Perspective; }
            set { _camera.orthographic = (value == ProjectionType.Orthographic); }
        }

        public RenderTexture TargetTexture
        {
            get { return _camera.targetTexture; }
            set { _camera.targetTexture = value; }
        }

        public Quaternion Rotation
        {
            set
            {
                if (_camera.transform.rotation != value)
                {
                    _camera.transform.rotation = value;
                    RotationChanged();
                }
            }
            get { return _camera.transform.rotation; }
        }

        public Vector3 Position
        {
            set
            {
                if (_camera.transform.position != value)
                {
                    _camera.transform.position = value;
                    PositionChanged();
                }
            }
            get { return _camera.transform.position; }
        }

        float _focusDistance = 50;
        public float FocusDistance
        {
            set
            {
                if (_focusDistance != value)
                {
                    _focusDistance = value;
                    FocusDistanceChanged();
                }
            }
            get { return _focusDistance; }
        }

        public Vector3 LookDirection
        {
            get { return _camera.transform.forward; }
        }

        public Rect ViewportRect
        {
            get { return _camera.rect; }
        }

        public CameraClearFlags ClearFlags
        {
            get { return _camera.clearFlags; }
            set { _camera.clearFlags = value; }
        }

        public UnityEngine.Color BackgroundColor
        {
            get { return _camera.backgroundColor; }
            set { _camera.backgroundColor = value; }
        }

        public int CullingMask
        {
            get { return _camera.cullingMask; }
            set { _camera.cullingMask = value; }
        }

        public float Depth
        {
            get { return _camera.depth; }
        }

        public float FieldOfView
        {
            get { return _camera.fieldOfView; }
            set { _camera.fieldOfView = value; }
        }

        public float NearClipPlane
        {
            get { return _camera.nearClipPlane; }
            set { _camera.nearClipPlane = value; }
        }

        public float PixelWidth
        {
            get { return _camera.pixelWidth; }
        }

        public float PixelHeight
        {
            get { return _camera.pixelHeight; }
        }

        public float FarClipPlane
        {
            get { return _camera.farClipPlane; }
            set { _camera.farClipPlane = value; }
        }

        public Vector3 FocusPoint
        {
            get { return Position + LookDirection * FocusDistance; }
        }

        public Vector3 UpDirection
        {
            get { return _camera.transform.up; }
        }

        public Vector3 RightDirection
        {
            get { return _camera.transform.right; }
        }

        public Vector3 ForwardDirection
        {
            get { return _camera.transform.forward; }
        }

        public Plane[] GetFrustumPlanes()
        {
            return GeometryUtility.CalculateFrustumPlanes(_camera);
        }

        public void Render()
        {
            _camera.Render();
        }

        public void AddImageEffect(ICameraImageEffect effect, int priority = 0)
        {
            _cameraEvents.AddImageEffect(effect, priority);
        }

        public void RemoveImageEffect(ICameraImageEffect effect)
        {
            _cameraEvents.RemoveImageEffect(effect);
        }

        public Vector3 ViewportToWorldPoint(Vector2 viewportPos)
        {
            return _camera.ViewportToWorldPoint(
                new Vector3(viewportPos.x, viewportPos.y, _camera.nearClipPlane + 0.01f));
        }

        public Ray ScreenPointToRay(Vector3 screenPos)
        {
            return _camera.ScreenPointToRay(screenPos);
        }

        public Vector3 ScreenToWorldPoint(Vector2 screenPos)
        {
            return _camera.ScreenToWorldPoint(
                new Vector3(screenPos.x, screenPos.y, _camera.nearClipPlane + 0.01f));
        }

        public Vector3 WorldToViewportPoint(Vector3 worldPos)
        {
            return _camera.WorldToViewportPoint(worldPos);
        }

        public Vector3 WorldToScreenPoint(Vector3 worldPos)
        {
            return _camera.WorldToScreenPoint(worldPos);
        }

        public Ray ViewportPointToRay(Vector3 viewportPos)
        {
            return _camera.ViewportPointToRay(viewportPos);
        }

        public bool IsBehindCamera(Vector3 worldPos)
        {
            var toTarget = (worldPos - _camera.transform.position).normalized;
            return (Vector3.Dot(_camera.transform.forward, toTarget) <= float.Epsilon);
        }

        public void LookAt(Vector3 position)
        {
            LookAt(position, Vector3.up);
        }

        public void LookAt(Vector3 position, Vector3 up)
        {
            FocusDistance = (position - Position).magnitude;
            _camera.transform.LookAt(position, up);
            RotationChanged();
        }

        public RenderTexture AllocateTempTexture()
        {
            return RenderTexture.GetTemporary((int)PixelWidth, (int)PixelHeight, 16, RenderTextureFormat.ARGB32);
        }

        public void Enable()
        {
            _camera.enabled = true;
        }

        public void Disable()
        {
            _camera.enabled = false;
        }
    }
}

#endif

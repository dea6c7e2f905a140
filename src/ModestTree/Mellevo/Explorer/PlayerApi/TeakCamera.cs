using System.Collections.Generic;
using ModestTree.Dalrelor;
using ModestTree.Teak.Engine;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
    /// <summary>
    /// Exposes the main camera to scripts as a fixed scene object named "MainCamera", with no
    /// children and a parent of the scene.
    /// </summary>
    public class TeakCamera : ITeakPlayerObject, ITeakRestorable, ITeakTransform
    {
        readonly TeakScene _teakScene;
        readonly IMgInputManager _inputManager;
        readonly IMtCamera _mtCamera;
        readonly string _name;
        readonly Pid _sceneId;
        readonly PlayerCamera _playerCamera;

        public TeakCamera(
            TeakScene teakScene,
            IMgInputManager inputManager,
            IMtCamera mtCamera)
        {
            _teakScene = teakScene;
            _inputManager = inputManager;
            _mtCamera = mtCamera;
            _name = "MainCamera";
            // The id and name are the same for every instance, so scripts can find the main camera
            // without a real scene entry.
            _sceneId = new Pid(-1, "MainCamera");

            // This is a hack to deal with the part of the architecture where we don't know what type of camera
            // we have. We need to set and get the position possibly 'in between frames', in which case we want
            // to use the 'fixed' position, otherwise the position will be reset to the correct one.
            _playerCamera = _mtCamera as PlayerCamera;
        }

        public void Dispose()
        {
        }

        [TeakIgnore]
        public Transform UnityTransform
        {
            get { return _mtCamera.GameObject.transform; }
        }

        [TeakIgnore]
        public bool IsSelected
        {
            get { return false; }
            set { }
        }

        [TeakIgnore]
        public IMtCamera MtCamera
        {
            get { return _mtCamera; }
        }

        public ITeakTransform Parent
        {
            get { return _teakScene; }
        }

        /// <summary>
        /// Setting the world position also sets the fixed position on a PlayerCamera, so the value
        /// is not reset before the next frame.
        /// </summary>
        public Vector3 Position
        {
            get { return _mtCamera.Position; }
            set
            {
                _mtCamera.Position = value;

                // NOTE -- This is a super hackolicious way to make the positioning work when the
                // main camera is driven by player scripts instead of moved into position directly.
                // This would be resolved best by teaching player scripts about what different camera type
                // are being used (such as free look, etc), but this is sufficient for now.
                if (_playerCamera != null)
                {
                    _playerCamera.FixedPosition = value;
                }
            }
        }

        public Vector3 ForwardDirection
        {
            get { return _mtCamera.ForwardDirection; }
        }

        public Quaternion Rotation
        {
            get { return _mtCamera.Rotation; }
            set
            {
                _mtCamera.Rotation = value;

                // NOTE -- This is a super hackolicious way to make the positioning work when the
                // main camera is driven by player scripts instead of moved into position directly.
                // This would be resolved best by teaching player scripts about what different camera type
                // are being used (such as free look, etc), but this is sufficient for now.
                if (_playerCamera != null)
                {
                    _playerCamera.FixedRotation = value;
                }
            }
        }

        /// <summary>
        /// Local and world values are the same here: both read and write the camera's position and
        /// rotation, but the local setters do not set the fixed position.
        /// </summary>
        public Vector3 LocalPosition
        {
            get { return _mtCamera.Position; }
            set
            {
                _mtCamera.Position = value;
            }
        }

        public Quaternion LocalRotation
        {
            get { return _mtCamera.Rotation; }
            set
            {
                _mtCamera.Rotation = value;
            }
        }

        public Matrix4x4 GlobalToLocal
        {
            get { return _mtCamera.GameObject.transform.worldToLocalMatrix; }    
        }

        public Matrix4x4 LocalToGlobal
        {
            get { return _mtCamera.GameObject.transform.localToWorldMatrix; }
        }

        public Pid SceneId
        {
            get { return _sceneId; }
        }

        public string Name
        {
            get { return _name; }
        }

        public GameObject UnityView
        {
            get { return _mtCamera.UnityCamera.gameObject; }
        }

        /// <summary>
        /// False when there is no Unity camera or the pointer is outside its viewport.
        /// </summary>
        public bool ContainsMouse
        {
            get
            {
                var unityCamera = _mtCamera?.UnityCamera;

                if (unityCamera == null)
                {
                    return false;
                }

                return _inputManager.TryGetPointerViewportPosition(unityCamera) != null;
            }
        }

        public Vector2 ScreenSize
        {
            get
            {
                return _mtCamera.ViewportRect.size;
            }
        }

        public Ray GetScreenRay(Vector2 screenPos)
        {
            return _mtCamera.ScreenPointToRay(screenPos);
        }

        public Ray GetViewportRay(Vector2 viewportPos)
        {
            return _mtCamera.ViewportPointToRay(viewportPos);
        }

        /// <summary>
        /// The pointer position can be null when the pointer is outside the camera viewport, and
        /// reading its Value then throws; check ContainsMouse first.
        /// </summary>
        public Ray GetMouseRay()
        {
            var unityCamera = _mtCamera?.UnityCamera;
            var uiCoords = _inputManager.TryGetPointerViewportPosition(unityCamera);

            return _mtCamera.ViewportPointToRay(uiCoords.Value);
        }

        /// <summary>
        /// Position is set before rotation, and both go through the setters that also set the fixed
        /// values.
        /// </summary>
        public void SetWorld(Vector3 position, Quaternion rotation)
        {
            Position = position;
            Rotation = rotation;
        }

        public IEnumerable<ITeakPlayerObject> GetChildren()
        {
            yield break;
        }

        /// <summary>
        /// Writes position then rotation; RestoreState must read them in the same order.
        /// </summary>
        public void SaveState(TeakStateBuffer buffer)
        {
            buffer.Write(_mtCamera.Position);
            buffer.Write(_mtCamera.Rotation);
        }

        /// <summary>
        /// Sets the camera directly, so the fixed position and rotation of a PlayerCamera are not
        /// updated.
        /// </summary>
        public void RestoreState(TeakStateBuffer buffer)
        {
            _mtCamera.Position = buffer.ReadVector3();
            _mtCamera.Rotation = buffer.ReadQuaternion();
        }

        public override string ToString()
        {
            return string.Format("TeakCamera '{0}' {1}", Name, SceneId);
        }

        [TeakIgnore]
        public void SubmitChange() { }

        public void StartAnimation() { }

        public void StopAnimation() { }

        public class Factory : PlaceholderFactory<IMtCamera, TeakCamera> { }
    }
}

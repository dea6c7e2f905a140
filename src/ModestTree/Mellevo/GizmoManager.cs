/*
 * Keeps a set of handle drawers for each registered camera and shows at most one kind of them at a
 * time, all driven by the GizmoModel held in _gizmoContext. Register hooks the camera's
 * GizmoDrawer raycast, pre-cull and post-render events and builds one drawer of every kind through
 * the injected factories; UnRegister unhooks the events and drops those drawers. ShowGizmo first
 * stores the model, then ChangeGizmoType hides the previous drawers and refills _currentGizmos
 * from the one dictionary picked by the type and the model's flags. The camera callbacks reach
 * only the drawers in _currentGizmos. Context changes made outside ShowGizmo and HideGizmo are
 * republished on GizmoChangeStream, and the Trigger methods push begin and end events to their own
 * streams.
 */
using System.Collections.Generic;
using System.Linq;
using ModestTree.Dalrelor;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public partial class GizmoManager : DisposableCollectorBase, IInitializable
    {
        // Use subject so that it doesn't hold a reference to input stream which can prevent disposal of
        // input stream subscriptions
        private readonly Subject _gizmoChangeBeginStream = new Subject();
        /// <summary>
        /// Both begin and end streams carry no payload, only the moment, so subscribers must pair
        /// them themselves.
        /// </summary>
        private readonly Subject _gizmoChangeEndStream = new Subject();
        /// <summary>
        /// Source of GizmoChangeStream, fed only by GizmoContextValueChanged.
        /// </summary>
        private readonly Subject<GizmoModel> _gizmoChangeSubject = new Subject<GizmoModel>();

        /// <summary>
        /// Each of these per-camera dictionaries gets an entry for a camera in CreateGizmo and
        /// loses it in RemoveGizmo, so all of them hold the same set of cameras. Register depends
        /// on this by checking only _drawPositionLocals.
        /// </summary>
        private readonly Dictionary<Camera, DrawPositionLocal> _drawPositionLocals =
            new Dictionary<Camera, DrawPositionLocal>();

        private readonly Dictionary<Camera, DrawPositionWorld> _drawPositionWorlds =
            new Dictionary<Camera, DrawPositionWorld>();

        private readonly Dictionary<Camera, DrawRotationLocal> _drawRotationLocals =
            new Dictionary<Camera, DrawRotationLocal>();

        private readonly Dictionary<Camera, DrawRotationWorld> _drawRotationWorlds =
            new Dictionary<Camera, DrawRotationWorld>();

        private readonly Dictionary<Camera, DrawScale> _drawScales =
            new Dictionary<Camera, DrawScale>();

        private readonly Dictionary<Camera, DrawPivotPoint> _drawPivotPoints =
            new Dictionary<Camera, DrawPivotPoint>();

        private readonly Dictionary<Camera, DrawBoxCollider> _drawBoxColliders =
            new Dictionary<Camera, DrawBoxCollider>();

        private readonly Dictionary<Camera, DrawSphereCollider> _drawSphereColliders =
            new Dictionary<Camera, DrawSphereCollider>();

        private readonly Dictionary<Camera, DrawCapsuleCollider> _drawCapsuleColliders =
            new Dictionary<Camera, DrawCapsuleCollider>();

        private readonly Dictionary<Camera, DrawMeshCollider> _drawMeshColliders =
            new Dictionary<Camera, DrawMeshCollider>();

        private readonly Dictionary<Camera, DrawDirectionalLight> _drawDirectionalLights =
            new Dictionary<Camera, DrawDirectionalLight>();

        private readonly Dictionary<Camera, DrawSpotLight> _drawSpotLights =
            new Dictionary<Camera, DrawSpotLight>();

        private readonly Dictionary<Camera, DrawPointLight> _drawPointLights =
            new Dictionary<Camera, DrawPointLight>();

        private readonly Dictionary<Camera, DrawPerspectiveCamera> _drawPerspectiveCameras =
            new Dictionary<Camera, DrawPerspectiveCamera>();

        private readonly Dictionary<Camera, DrawOrthographicCamera> _drawOrthographicCameras =
            new Dictionary<Camera, DrawOrthographicCamera>();

        private readonly Material _gizmoTrailMaterial;
        private readonly DrawPositionLocal.Factory _drawPositionLocalFactory;
        private readonly DrawPositionWorld.Factory _drawPositionWorldFactory;
        private readonly DrawRotationLocal.Factory _drawRotationLocalFactory;
        private readonly DrawRotationWorld.Factory _drawRotationWorldFactory;
        private readonly DrawScale.Factory _drawScaleFactory;
        private readonly DrawPivotPoint.Factory _drawPivotPointFactory;
        private readonly DrawBoxCollider.Factory _drawBoxColliderFactory;
        private readonly DrawSphereCollider.Factory _drawSphereColliderFactory;
        private readonly DrawCapsuleCollider.Factory _drawCapsuleColliderFactory;
        private readonly DrawMeshCollider.Factory _drawMeshColliderFactory;
        private readonly DrawDirectionalLight.Factory _drawDirectionalLightFactory;
        private readonly DrawSpotLight.Factory _drawSpotLightFactory;
        private readonly DrawPointLight.Factory _drawPointLightFactory;
        private readonly DrawPerspectiveCamera.Factory _drawPerspectiveCameraFactory;
        private readonly DrawOrthographicCamera.Factory _drawOrthographicCameraFactory;

        private TypedContext<GizmoModel> _gizmoContext;

        /// <summary>
        /// Type whose drawers are currently shown, set by ChangeGizmoType.
        /// </summary>
        private GizmoType _currentGizmoType = GizmoType.None;
        /// <summary>
        /// Only recorded by the SetTo methods and read through DesiredGizmoType; changing it does
        /// not alter what is drawn until ShowGizmo is called.
        /// </summary>
        private GizmoType _desiredGizmoType = GizmoType.None;

        /// <summary>
        /// Drawers of the shown type, one per camera, looked up by OnPreCull and OnPostRender.
        /// ChangeGizmoType rebuilds the whole dictionary on every call.
        /// </summary>
        private Dictionary<Camera, IDisplayGizmo> _currentGizmos = new Dictionary<Camera, IDisplayGizmo>();

        /// <summary>
        /// True only while ShowGizmo or HideGizmo is writing the context, so those writes are not
        /// echoed on GizmoChangeStream.
        /// </summary>
        private bool _gizmoChanging;
        private GameObject _gizmoRoot;

        public enum GizmoType
        {
            None,
            Position,
            Rotation,
            Scale,
            PivotPoint,
            Collider,
            Light,
            Camera
        }

        /// <summary>
        /// Zenject supplies every argument; the root object is resolved by the id "GizmoRoot"
        /// rather than by type alone.
        /// </summary>
        public GizmoManager(
            Material gizmoTrailMaterial,
            DrawPositionLocal.Factory drawPositionLocalFactory,
            DrawPositionWorld.Factory drawPositionWorldFactory,
            DrawRotationLocal.Factory drawRotationLocalFactory,
            DrawRotationWorld.Factory drawRotationWorldFactory,
            DrawScale.Factory drawScaleFactory,
            DrawPivotPoint.Factory drawPivotPointFactory,
            DrawBoxCollider.Factory drawBoxColliderFactory,
            DrawSphereCollider.Factory drawSphereColliderFactory,
            DrawCapsuleCollider.Factory drawCapsuleColliderFactory,
            DrawMeshCollider.Factory drawMeshColliderFactory,
            DrawDirectionalLight.Factory drawDirectionalLightFactory,
            DrawSpotLight.Factory drawSpotLightFactory,
            DrawPointLight.Factory drawPointLightFactory,
            DrawPerspectiveCamera.Factory drawPerspectiveCameraFactory,
            DrawOrthographicCamera.Factory drawOrthographicCameraFactory,
            [Inject(Id = "GizmoRoot")]
            GameObject gizmoRoot)
        {
            _gizmoTrailMaterial = gizmoTrailMaterial;
            _drawPositionLocalFactory = drawPositionLocalFactory;
            _drawPositionWorldFactory = drawPositionWorldFactory;
            _drawRotationLocalFactory = drawRotationLocalFactory;
            _drawRotationWorldFactory = drawRotationWorldFactory;
            _drawScaleFactory = drawScaleFactory;
            _drawPivotPointFactory = drawPivotPointFactory;
            _drawBoxColliderFactory = drawBoxColliderFactory;
            _drawSphereColliderFactory = drawSphereColliderFactory;
            _drawCapsuleColliderFactory = drawCapsuleColliderFactory;
            _drawMeshColliderFactory = drawMeshColliderFactory;
            _drawDirectionalLightFactory  = drawDirectionalLightFactory;
            _drawSpotLightFactory  = drawSpotLightFactory;
            _drawPointLightFactory  = drawPointLightFactory;
            _drawPerspectiveCameraFactory = drawPerspectiveCameraFactory;
            _drawOrthographicCameraFactory = drawOrthographicCameraFactory;
            _gizmoRoot = gizmoRoot;
        }

        /// <summary>
        /// The streams are exposed only as observables, so outside code can subscribe but cannot
        /// push events into the subjects.
        /// </summary>
        public IObservableRx<Unit> GizmoHandleChangeBeginStream
        {
            get { return _gizmoChangeBeginStream; }
        }

        public IObservableRx<Unit> GizmoHandleChangeEndStream
        {
            get { return _gizmoChangeEndStream; }
        }

        public IObservableRx<GizmoModel> GizmoChangeStream
        {
            get { return _gizmoChangeSubject; }
        }

        public Material GizmoTrailMaterial
        {
            get { return _gizmoTrailMaterial; }
        }

        public GameObject GizmoRoot
        {
            get { return _gizmoRoot; }
        }

        /// <summary>
        /// These four read _gizmoContext.Value directly, so they hold only while a model is set;
        /// after HideGizmo stores null, reading them throws a NullReferenceException.
        /// </summary>
        public Vector3 CenterPosition
        {
            get { return _gizmoContext.Value.Position; }
        }

        public Quaternion CenterRotation
        {
            get { return _gizmoContext.Value.Rotation; }
        }

        public Matrix4x4 LocalToWorldMatrix
        {
            get { return _gizmoContext.Value.LocalToWorldMatrix; }
        }

        public Matrix4x4 WorldToLocalMatrix
        {
            get { return _gizmoContext.Value.WorldToLocalMatrix; }
        }

        public GizmoType CurrentGizmoType
        {
            get { return _currentGizmoType; }
        }

        public GizmoType DesiredGizmoType
        {
            get { return _desiredGizmoType; }
        }

        public TypedContext<GizmoModel> CurrentContext
        {
            get { return _gizmoContext; }
        }

        // Returns the target position in viewport coordinates (0, 0 = bot-left, 1, 1 = top-right)
        public Vector3 GetTargetViewportPosition(Camera camera)
        {
            return camera.WorldToViewportPoint(CenterPosition);
        }

        public float GetTargetDistanceFromCamera(Camera camera)
        {
            // Distance is measured from the camera's transform to the model position in world
            // units.
            return Vector3.Distance(CenterPosition, camera.transform.position);
        }

        public float GetDesiredLength(Camera camera)
        {
            // Both sizes grow linearly with distance, so the handles keep about the same size on
            // screen for a perspective camera. Example: at a distance of 20 the length is 3 and
            // the scale is 1.
            return 0.15f * GetTargetDistanceFromCamera(camera);
        }

        public float GetDesiredScale(Camera camera)
        {
            return 0.05f * GetTargetDistanceFromCamera(camera);
        }

        private void GizmoContextValueChanged(IEditContext obj)
        {
            // ShowGizmo and HideGizmo set _gizmoChanging around their own writes to the context.
            // Any change made outside them is republished with the model as it stands after that
            // change.
            if (!_gizmoChanging)
            {
                var gizmoModel = _gizmoContext.Value;
                _gizmoChangeSubject.OnNext(gizmoModel);
            }
        }

        public void TriggerGizmoHandleChangeBegin()
        {
            // Sends a bare Unit event to GizmoHandleChangeBeginStream subscribers;
            // TriggerGizmoHandleChangeEnd is its counterpart on the end stream.
            _gizmoChangeBeginStream.OnNext();
        }

        public void TriggerGizmoHandleChangeEnd()
        {
            _gizmoChangeEndStream.OnNext();
        }

        public void ShowGizmo(GizmoType gizmoType, GizmoModel gizmoModel)
        {
            _gizmoChanging = true;
            // The model must be stored before ChangeGizmoType, which reads IsWorld, UseSnap,
            // IsUniformScale, ColliderType, LightType and Orthographic from it to pick the
            // drawers.
            _gizmoContext.Value = gizmoModel;
            ChangeGizmoType(gizmoType);
            _gizmoChanging = false;
        }

        public void HideGizmo()
        {
            _gizmoChanging = true;
            // Clearing the value first is safe only because the None case in ChangeGizmoType never
            // reads _gizmoContext.Value.
            _gizmoContext.Value = null;
            ChangeGizmoType(GizmoType.None);
            _gizmoChanging = false;
        }

        private void ChangeGizmoType(GizmoType gizmoType)
        {
            // Every drawer of the old type is hidden before the dictionary is cleared; after Clear
            // those drawers can no longer be reached to hide them.
            foreach (var gizmo in _currentGizmos)
            {
                gizmo.Value.HideGizmo();
            }

            _currentGizmos.Clear();

            _currentGizmoType = gizmoType;

            switch (gizmoType)
            {
                // This branch must not touch _gizmoContext.Value, because HideGizmo has already
                // set it to null.
                case GizmoType.None:
                    _currentGizmos.Clear();
                    break;
                case GizmoType.Position:
                    // The world or local variant is chosen from the model, so switching between
                    // world and local space needs another ShowGizmo call.
                    if (_gizmoContext.Value.IsWorld)
                    {
                        AddToCurrentGizmo(_drawPositionWorlds);
                    }
                    else
                    {
                        AddToCurrentGizmo(_drawPositionLocals);
                    }
                    break;
                case GizmoType.Rotation:
                    if (_gizmoContext.Value.IsWorld)
                    {
                        // The snap flag is copied into every camera's drawer before they are
                        // shown, so all views snap alike.
                        foreach (var pair in _drawRotationWorlds)
                        {
                            pair.Value.UseSnap = _gizmoContext.Value.UseSnap;
                        }
                        AddToCurrentGizmo(_drawRotationWorlds);
                    }
                    else
                    {
                        foreach (var pair in _drawRotationLocals)
                        {
                            pair.Value.UseSnap = _gizmoContext.Value.UseSnap;
                        }
                        AddToCurrentGizmo(_drawRotationLocals);
                    }
                    break;
                case GizmoType.Scale:
                        // Uniform scaling is passed to every scale drawer as IsLocked.
                        foreach (var pair in _drawScales)
                        {
                            pair.Value.IsLocked = _gizmoContext.Value.IsUniformScale;
                        }
 AddToCurrentGizmo(_drawScales);
                    break;
                case GizmoType.PivotPoint:
                    AddToCurrentGizmo(_drawPivotPoints);
                    break;
                case GizmoType.Collider:
                    // A collider type of None leaves no drawers. Any collider type without a case
                    // here does the same, because nothing is added.
                    switch (_gizmoContext.Value.ColliderType)
                    {
                        case MtColliderInfo.UnityColliderType.None:
                            _currentGizmos.Clear();
                            break;
                        case MtColliderInfo.UnityColliderType.Box:
                        AddToCurrentGizmo(_drawBoxColliders);
                            break;
                        case MtColliderInfo.UnityColliderType.Capsule:
                            AddToCurrentGizmo(_drawCapsuleColliders);
                            break;
                        case MtColliderInfo.UnityColliderType.Sphere:
                          AddToCurrentGizmo(_drawSphereColliders);
                            break;
                        case MtColliderInfo.UnityColliderType.Mesh:
                            AddToCurrentGizmo(_drawMeshColliders);
                            break;
                    }
                    break;
                case GizmoType.Light:
                    // Only directional, spot and point lights have drawers; any other light type
                    // leaves _currentGizmos empty and nothing is drawn.
                    switch (_gizmoContext.Value.LightType)
                    {
                        case LightType.Directional:
                            AddToCurrentGizmo(_drawDirectionalLights);
                            break;
                        case LightType.Spot: 
                            AddToCurrentGizmo(_drawSpotLights);
                            break;
                        case LightType.Point:
                            AddToCurrentGizmo(_drawPointLights);
                            break;
                    } break;
                case GizmoType.Camera:
                    if (_gizmoContext.Value.Orthographic)
                    {
                        AddToCurrentGizmo(_drawOrthographicCameras);
                    }
                    else
                    {
                        AddToCurrentGizmo(_drawPerspectiveCameras);
                    }
                    break;
            }

            // Each selected drawer is shown only after the selection is complete; when it is
            // empty, for example for None, this loop does nothing.
            foreach (var gizmo in _currentGizmos)
            {
                gizmo.Value.ShowGizmo();
            }
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate key. That cannot happen here, because
        /// _currentGizmos is cleared first and each case adds from at most one dictionary, whose
        /// keys are unique.
        /// </summary>
        private void AddToCurrentGizmo<T>(Dictionary<Camera, T> gizmos) where T : IDisplayGizmo
        {
            foreach (var pair in gizmos)
            {
                _currentGizmos.Add(pair.Key, pair.Value);
            }
        }

        /// <summary>
        /// These three setters only record a preference; they never call ChangeGizmoType.
        /// </summary>
        public void SetToPositionGizmo()
        {
            _desiredGizmoType = GizmoType.Position;
        }

        public void SetToRotationGizmo()
        {
            _desiredGizmoType = GizmoType.Rotation;
        }

        public void SetToScaleGizmo()
        {
            _desiredGizmoType = GizmoType.Scale;
        }

        public void Register(Camera gizmoCamera)
        {
            // A second Register for the same camera returns here. Otherwise it would subscribe the
            // handlers again, and Add in CreateGizmo would throw on the existing key.
            if (_drawPositionLocals.ContainsKey(gizmoCamera))
            {
                return;
            }

            // GetOrAddComp reuses a GizmoDrawer already on the camera's object, so the events
            // below stay on the one component that UnRegister later unhooks.
            var gizmoDrawer = gizmoCamera.gameObject.GetOrAddComp<GizmoDrawer>();
            gizmoDrawer.Camera = gizmoCamera;
            gizmoDrawer.OverrideRaycast += OnCameraOverrideRaycast;
            gizmoDrawer.PreCull += OnPreCull;
            gizmoDrawer.PostRender += OnPostRender;

            CreateGizmo(gizmoCamera);
        }

        public void UnRegister(Camera gizmoCamera)
        {
            // Uses Unity's overloaded null check, so a destroyed camera also returns here and is
            // left in the dictionaries.
            if (gizmoCamera == null)
            {
                return;
            }

            var gizmoDrawer = gizmoCamera.gameObject.GetComponent<GizmoDrawer>();

            // Unsubscribing when the handlers were never added is harmless for C# events, so
            // unregistering twice does not fail.
            if (gizmoDrawer != null)
            {
                gizmoDrawer.OverrideRaycast -= OnCameraOverrideRaycast;
                gizmoDrawer.PreCull -= OnPreCull;
                gizmoDrawer.PostRender -= OnPostRender;
            }

            RemoveGizmo(gizmoCamera);
        }

        private void OnCameraOverrideRaycast(MgMouseRaycastArgs args)
        {
            // Takes the first hit whose control is a GizmoHandle, in the order AllRaycastHits
            // yields them, and passes it to args.Use. When no such hit exists, the args are left
            // unchanged.
            var gizmoHit = args.AllRaycastHits.Where(x => x.Control is GizmoHandle).FirstOrDefault();

            if (gizmoHit != null)
            {
                args.Use(gizmoHit);
            }
        }

        private void OnPreCull(Camera camera)
        {
            // A registered camera has an entry here only while a gizmo of some type is shown, so
            // its pre-cull and post-render hooks do nothing the rest of the time.
            if (_currentGizmos.ContainsKey(camera))
            {
                _currentGizmos[camera].PreCull();
            }
        }

        private void OnPostRender(Camera camera)
        {
            if (_currentGizmos.ContainsKey(camera))
            {
                _currentGizmos[camera].PostRender();
            }
        }

        private void CreateGizmo(Camera gizmoCamera)
        {
            // Every drawer kind is created for the camera at registration, so a later
            // ChangeGizmoType only selects drawers and never builds any.
            _drawPositionLocals.Add(gizmoCamera, _drawPositionLocalFactory.Create(gizmoCamera));
            _drawPositionWorlds.Add(gizmoCamera, _drawPositionWorldFactory.Create(gizmoCamera));

            _drawRotationLocals.Add(gizmoCamera, _drawRotationLocalFactory.Create(gizmoCamera));
            _drawRotationWorlds.Add(gizmoCamera, _drawRotationWorldFactory.Create(gizmoCamera));

            _drawScales.Add(gizmoCamera, _drawScaleFactory.Create(gizmoCamera));

            _drawPivotPoints.Add(gizmoCamera, _drawPivotPointFactory.Create(gizmoCamera));

            _drawBoxColliders.Add(gizmoCamera, _drawBoxColliderFactory.Create(gizmoCamera));
            _drawSphereColliders.Add(gizmoCamera, _drawSphereColliderFactory.Create(gizmoCamera));
            _drawCapsuleColliders.Add(gizmoCamera, _drawCapsuleColliderFactory.Create(gizmoCamera));
            _drawMeshColliders.Add(gizmoCamera,  _drawMeshColliderFactory.Create(gizmoCamera));
            
            _drawDirectionalLights.Add(gizmoCamera, _drawDirectionalLightFactory.Create(gizmoCamera));
            _drawSpotLights.Add(gizmoCamera, _drawSpotLightFactory.Create(gizmoCamera));
            _drawPointLights.Add(gizmoCamera, _drawPointLightFactory.Create(gizmoCamera));

            _drawPerspectiveCameras.Add(gizmoCamera, _drawPerspectiveCameraFactory.Create(gizmoCamera));
            _drawOrthographicCameras.Add(gizmoCamera, _drawOrthographicCameraFactory.Create(gizmoCamera));
        }

        private void RemoveGizmo(Camera gizmoCamera)
        {
            // Dictionary.Remove returns false instead of throwing when the key is missing, so
            // removing a camera that was never registered does nothing.
            _drawPositionLocals.Remove(gizmoCamera);
            _drawPositionWorlds.Remove(gizmoCamera);

            _drawRotationLocals.Remove(gizmoCamera);
            _drawRotationWorlds.Remove(gizmoCamera);

            _drawScales.Remove(gizmoCamera);

            _drawPivotPoints.Remove(gizmoCamera);

            _drawBoxColliders.Remove(gizmoCamera);
            _drawSphereColliders.Remove(gizmoCamera);
            _drawCapsuleColliders.Remove(gizmoCamera);
            _drawMeshColliders.Remove(gizmoCamera);
            
            _drawDirectionalLights.Remove(gizmoCamera);
            _drawSpotLights.Remove(gizmoCamera);
            _drawPointLights.Remove(gizmoCamera);

            _drawPerspectiveCameras.Remove(gizmoCamera);
            _drawOrthographicCameras.Remove(gizmoCamera);
        }
    }
}

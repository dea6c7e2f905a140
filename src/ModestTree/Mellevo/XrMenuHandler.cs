/*
 * Shows a world-space canvas in XR by rendering it through a dedicated camera into a RenderTexture
 * and mapping that texture onto a curved mesh placed in front of the user. Zenject first injects
 * dependencies through ConstructBase, then Initialize builds the mesh, texture and material, and
 * finally LateTick runs every frame to fade the material's alpha in or out. Controls can get their
 * own curved collider objects, each covering only that control's part of the arc. The
 * UsingBaseMesh stream switches between the single whole-menu collider and these per-control
 * colliders. Dispose releases the texture and removes the added components and colliders.
 */
using System;
using System.Collections.Generic;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class XrMenuHandler : DisposableCollectorBase, IInitializable, ILateTickable
    {
        /// <summary>
        /// Each registered control maps to its collider object, and the set holds the same objects
        /// for lookup by GameObject. Dictionary.Add throws if the same control is registered twice.
        /// </summary>
        readonly Dictionary<IMgControlBase, GameObject> _uiCollidersMapped = new();
        readonly HashSet<GameObject> _uiColliders = new();
        readonly CompositeDisposable _uiCollidersSubs = new();
        /// <summary>
        /// When true, the whole-menu mesh takes hits and the per-control colliders stay inactive.
        /// </summary>
        readonly ReactiveProperty<bool> _usingBaseMeshStream = new(false);
        MgCanvas _vrMenuCanvas;
        Camera _uiRenderCamera;
        GameObject _uiObject;
        Settings _settings;
        IMtCamera _camera;
        RenderTexture _uiRenderTexture;
        Material _uiMaterial;
        MeshCollider _meshCollider;
        MeshRenderer _meshRenderer;
        protected MeshFilter _meshFilter;
        protected Transform _canvasTransform;
        bool _fadingOut;
        /// <summary>
        /// The inverse times are reciprocals computed in Initialize, so the fade rate is a
        /// multiply. An entry or exit time of 0 gives infinity, and the fade then finishes in one
        /// frame.
        /// </summary>
        float _lerpValue, _inverseEntryTime, _inverseExitTime;

        public float LerpValue
        {
            get => _lerpValue;
            set => _lerpValue = value;
        }

        public bool UsingBaseMesh
        {
            get => _usingBaseMeshStream.Value;
            set => SetBaseMeshEnabled(value);
        }

        public bool IsShowing
        {
            // _canvasTransform is only assigned in Initialize, so reading or setting this before
            // Initialize fails.
            get => _canvasTransform.gameObject.activeSelf;
            set => _canvasTransform.gameObject.SetActive(value);
        }

        [Inject]
        public void ConstructBase([Inject(Id = "VrMenuCanvas")] MgCanvas vrMenuCanvas,
            [Inject(Id = "UiRenderCamera")] Camera uiRenderCamera,
            [Inject(Id = "UiGameObject")] Transform uiObject,
            Settings settings,
            IMtCamera camera)
        {
            _vrMenuCanvas = vrMenuCanvas;
            _uiRenderCamera = uiRenderCamera;
            _uiObject = uiObject.gameObject;
            _settings = settings;
            _camera = camera;
        }

        [Serializable]
        public class Settings
        {
            [Tooltip("Duration of the entry animation for the UI.")]
            public float entryTime = 0.4f;
            [Tooltip("Duration of the exit animation for the UI.")]
            public float exitTime = 0.4f;
            [Tooltip("X resolution of the UI texture rectangle.")]
            public int xResolution = 1920;
            [Tooltip("Y resolution of the UI texture rectangle.")]
            public int yResolution = 1080;
            [Tooltip("Number of subdivisions in the generated curved menu mesh")]
            public int subdivisions = 16;
            [Tooltip("VR Menu Scale.")]
            public float menuScaleFactor = 1.75f;
            [Tooltip("Relaxation factor allows for a wider menu arc without making it farther away.")]
            public float relaxationFactor = 0.5f;
            [Tooltip("Angle of the arc covered by the UI Mesh in radians.")]
            public float angleofView = 1.04719758f;
            [Tooltip("Rotation about the x axis. Tilts the menu up and down.")]
            public float pitch = 0.0523598809f;
            [Tooltip("Vertical offset expressed in radians.")]
            public float menuOffsetAngle = 0.392699093f;
        }

        public void Initialize()
        {
            _inverseEntryTime = 1f / _settings.entryTime;
            _inverseExitTime = 1f / _settings.exitTime;

            _vrMenuCanvas.Canvas.worldCamera = _uiRenderCamera;
            // MeshFilter and MeshRenderer allow one per GameObject, so AddComponent yields null if
            // one is already present. The asserts catch that case.
            _meshFilter = _uiObject.AddComponent<MeshFilter>();
            _meshRenderer = _uiObject.AddComponent<MeshRenderer>();

            Assert.IsNotNull(_meshFilter,
                $"Unable to add MeshFilter to {_uiObject.name}, it might already have one");
            Assert.IsNotNull(_meshRenderer,
                $"Unable to add MeshRenderer to {_uiObject.name}, it might already have one");

            _meshCollider = _uiObject.GetComponent<MeshCollider>();
            Assert.IsNotNull(_meshCollider, $"{_uiObject.name} requires a MeshCollider");

            // This step needs _meshFilter and _meshCollider already set. UsingBaseMesh also needs
            // _meshRenderer, which is why this ordering matters.
            CreateColliderForBaseUi();
            UsingBaseMesh = true;

            _canvasTransform = _vrMenuCanvas.transform;
            IsShowing = false;
            int vrPlayerUi = LayerMask.NameToLayer("VrPlayerUi");
            UnityExtensionMethods.SetLayerRecursively(_canvasTransform.gameObject, vrPlayerUi);

            // The whole curved mesh is scaled uniformly, so every arc dimension below is
            // multiplied by menuScaleFactor.
            _uiObject.transform.localScale = _settings.menuScaleFactor * Vector3.one;

            _uiRenderTexture = new RenderTexture(_settings.xResolution, _settings.yResolution, 10);
            _uiRenderTexture.filterMode = FilterMode.Point;

            _uiRenderCamera.targetTexture = _uiRenderTexture;
            _uiRenderCamera.enabled = true;

            RectTransform canvasRectTransform = _canvasTransform.GetComponent<RectTransform>();
            // Orthographic size is half the canvas height in world units. For example, a scale of
            // 0.001 with a height of 1080 gives 0.54, so the camera frames exactly the canvas
            // height.
            _uiRenderCamera.orthographicSize = canvasRectTransform.localScale.y * canvasRectTransform.sizeDelta.y / 2f;

            _uiRenderCamera.transform.position = Vector3.zero;
            _uiRenderCamera.transform.rotation = Quaternion.identity;

            // Colliders made by CreateColliderGameObject share this material, so controls should
            // only be registered after Initialize.
            _uiMaterial = new Material(Shader.Find("ModestTree/Xr/Ui/Default"));
            _uiMaterial.SetTexture("_MainTex", _uiRenderTexture);
            _meshRenderer.sharedMaterial = _uiMaterial;
        }

        public override void Dispose()
        {
            if (_uiRenderTexture != null)
            {
                if (_uiRenderCamera != null)
                {
                    _uiRenderCamera.enabled = false;
                    _uiRenderCamera.targetTexture = null;
                }

                // The camera's target is cleared before the texture is released, so the camera
                // never renders into a released texture.
                _uiRenderTexture.Release();
                _uiRenderTexture = null;
            }

            _uiMaterial.mainTexture = null;
            _uiObject.gameObject.SetActive(false);

            if (_meshFilter != null)
            {
                UnityEngine.Object.Destroy(_meshFilter);
                _meshFilter = null;
            }

            if (_meshRenderer != null)
            {
                UnityEngine.Object.Destroy(_meshRenderer);
                _meshRenderer = null;
            }

            ClearUiMappedColliders();

            base.Dispose();
        }

        protected void AddColliderToUi(IMgControl ui)
        {
            var collider = CreateColliderGameObject(ui.name + " Collider");
            UpdateColliderFromRect(collider, ui.RectTransform);
            // UpdateColliderState reruns whenever the base-mesh stream emits through
            // ParameterlessMerge. The collider's active state is only recomputed at those moments.
            _usingBaseMeshStream
                .ParameterlessMerge()
                .Subscribe(() => { UpdateColliderState(collider, ui); })
                .AddTo(_uiCollidersSubs);
            _uiColliders.Add(collider);
            _uiCollidersMapped.Add(ui, collider);
        }

        protected void UpdateColliderForUi(IMgControl ui)
        {
            // Update only rebuilds the geometry for a new rect. The control must already have been
            // registered through AddColliderToUi.
            Assert.That(_uiCollidersMapped.ContainsKey(ui),
                "Trying to update the VR menu collider for a UI component that doesn't have a collider mapped to it");
            var collider = _uiCollidersMapped[ui];
            UpdateColliderFromRect(collider, ui.RectTransform);
        }

        protected void AddColliderToDropdown(IMgDropdown dropdown)
        {
            var collider = CreateColliderGameObject(dropdown.name + " Collider");

            // The geometry is rebuilt from the list control's rect each time the list opens.
            // Activation follows visibility alone and ignores the base-mesh flag.
            dropdown
                .VisibleStream
                .Where(visible => visible)
                .Subscribe(() => { UpdateColliderFromRect(collider, dropdown.ListControl.RectTransform); })
                .AddTo(_uiCollidersSubs);
            dropdown.VisibleStream
                .Subscribe(show => { UpdateColliderStateForDropdown(collider, show); })
                .AddTo(_uiCollidersSubs);

            _uiColliders.Add(collider);
            _uiCollidersMapped.Add(dropdown, collider);
        }

        /// <summary>
        /// Builds a strip of vertical quads along a circular arc covering the normalized canvas
        /// range [xStart,xEnd]×[yStart,yEnd]. The radius is 1/angleofView, so the full arc has
        /// length 1, matching the unit width of the texture. Heights are scaled by
        /// yResolution/xResolution: 1080/1920 gives 0.5625. The strip is then lowered by
        /// tan(menuOffsetAngle) times that height. For example, with 16 subdivisions and x from
        /// 0.25 to 0.75, numQuads is round(8) = 8, giving 18 vertices and 48 indices.
        /// </summary>
        void CreateCurvedMesh(MeshFilter meshFilter, MeshCollider meshCollider, float xStart = 0, float xEnd = 1,
            float yStart = 0, float yEnd = 1)
        {
            int numQuads = Mathf.Max(Mathf.RoundToInt(_settings.subdivisions * (xEnd - xStart)), 1);
            float aspectRatio = (float) _settings.xResolution / _settings.yResolution;
            float quadWidth = 1f / numQuads;

            var vertices = new Vector3[(numQuads + 1) * 2];
            var uvs = new Vector2[(numQuads + 1) * 2];
            var triangles = new int[6 * numQuads];

            float relativeY = 1f / aspectRatio;
            float yOffset = Mathf.Tan(_settings.menuOffsetAngle) * relativeY;
            float lowerY = yStart * relativeY - yOffset;
            float upperY = yEnd * relativeY - yOffset;

            float viewRadius = 1f / _settings.angleofView;
            // Starting at π/2 + θ/2 places u=0 on the left and u=1 at π/2 − θ/2, so the arc is
            // centered on +z.
            float viewOffsetAngle = Mathf.PI * .5f + _settings.angleofView * .5f;
            for (int i = 0; i < numQuads + 1; i++)
            {
                int iTop = i * 2;
                int iBottom = i * 2 + 1;
                int iTemp = i * 6;
                float u = xStart + quadWidth * i * (xEnd - xStart);
                float currentAngle = viewOffsetAngle - _settings.angleofView * (xStart + quadWidth * i * (xEnd - xStart));

                float x = Mathf.Cos(currentAngle) * viewRadius;
                // At the center, sin is 1, so z = r − relaxationFactor + 1 − r = 1 −
                // relaxationFactor, which is 0.5 by default, whatever the arc angle.
                float z = Mathf.Sin(currentAngle) * viewRadius - _settings.relaxationFactor + (1f - viewRadius);

                // Even indices take the lower edge with v=yStart, and odd indices take the upper
                // edge with v=yEnd.
                vertices[iTop] = new Vector3(x, lowerY, z);
                uvs[iTop] = new Vector2(u, yStart);

                vertices[iBottom] = new Vector3(x, upperY, z);
                uvs[iBottom] = new Vector2(u, yEnd);

                // Every column but the first closes the quad to its left with three indices. Every
                // column but the last opens the quad to its right with three more. Between them
                // the 6·numQuads slots are filled exactly.
                if (iTemp >= 3)
                {
                    triangles[iTemp - 3] = iBottom;
                    triangles[iTemp - 2] = iTop;
                    triangles[iTemp - 1] = iTop - 1;
                }

                if (iTemp < 6 * numQuads - 2)
                {
                    triangles[iTemp] = iTop;
                    triangles[iTemp + 1] = iBottom;
                    triangles[iTemp + 2] = iBottom + 1;
                }
            }

            // Vertices are assigned before triangles because Unity checks the triangle indices
            // against the current vertex count. Assigning sharedMesh again makes the collider use
            // the new geometry.
            meshFilter.mesh.Clear();
            meshFilter.mesh.vertices = vertices;
            meshFilter.mesh.uv = uvs;
            meshFilter.mesh.triangles = triangles;
            meshCollider.sharedMesh = meshFilter.mesh;
        }

        public void LateTick()
        {
            // Alpha is written from the previous frame's value before this frame's step.
            var tempColor = _uiMaterial.color;
            tempColor.a = _lerpValue;
            _uiMaterial.color = tempColor;

            if (_fadingOut)
            {
                if (_lerpValue > 0)
                {
                    // With exitTime 0.4 at 60 fps, each frame subtracts about 0.042, so the fade
                    // takes roughly 24 frames. The value can end slightly below 0.
                    _lerpValue -= Time.deltaTime * _inverseExitTime;
                    return;
                }

                // The actual hide happens only here, once the fade-out has finished.
                _fadingOut = false;
                IsShowing = false;
                _uiObject.gameObject.SetActive(false);
                return;
            }

            // The check is ≤ 1 before adding, so the value may settle slightly above 1.
            if (IsShowing && _lerpValue <= 1f)
            {
                _lerpValue += Time.deltaTime * _inverseEntryTime;
            }
        }

        public void Toggle()
        {
            // During a fade-out IsShowing is still true, so Toggle requests another hide rather
            // than reversing the fade.
            Show(!IsShowing);
        }
        
        public void Show(bool show = true)
        {
            if (show)
            {
                // Showing cancels any pending fade-out. RepositionMenu then resets the alpha to 0,
                // so the menu always fades in from transparent.
                _fadingOut = false;
                IsShowing = show;
                _uiObject.SetActive(show);
            }
            else
            {
                _fadingOut = true;
                return;
            }
            RepositionMenu();
        }

        public void RepositionMenu()
        {
            // The menu is anchored at the head, with the camera's yaw and the configured fixed
            // pitch. The curve itself sits in front of this point.
            var cameraTransform = _camera.GameObject.transform;
            var rotation = Quaternion.Euler(_settings.pitch * Mathf.Rad2Deg, cameraTransform.rotation.eulerAngles.y,
                0f);
            _lerpValue = 0f;
            _uiObject.transform.position = cameraTransform.position;
            _uiObject.transform.rotation = rotation;
        }

        public void RepositionMenu(bool fadeIn, Vector3 position, Quaternion rotation)
        {
            // Without fadeIn, the current alpha is kept, which allows moving the menu with no
            // visible fade.
            if (fadeIn)
            {
                _lerpValue = 0;
            }

            _uiObject.transform.position = position;
            _uiObject.transform.rotation = Quaternion.Euler(_settings.pitch * Mathf.Rad2Deg, rotation.eulerAngles.y, 0f);
        }

        public void ClearUiMappedColliders()
        {
            foreach (var collider in _uiColliders)
            {
                UnityEngine.Object.Destroy(collider);
            }

            // CompositeDisposable.Clear disposes the subscriptions but leaves the collection
            // reusable for later registrations.
            _uiCollidersSubs.Clear();
            _uiColliders.Clear();
            _uiCollidersMapped.Clear();
        }

        public bool IsTrackingColliderFromGameObject(GameObject gameObject)
        {
            return _uiColliders.Contains(gameObject);
        }

        GameObject CreateColliderGameObject(string name)
        {
            // The collider starts at the menu origin as a child, so its mesh coordinates share the
            // base mesh's space and scale. It starts inactive until its state update runs.
            var collider = new GameObject(
                name,
                typeof(MeshFilter),
                typeof(MeshCollider),
                typeof(MeshRenderer))
            {
                transform =
                {
                    parent = _uiObject.transform,
                    localPosition = Vector3.zero,
                    localRotation = Quaternion.identity,
                }
            };
            UnityExtensionMethods.SetLayerRecursively(collider, LayerMask.NameToLayer("UI"));
            collider.SetActive(false);
            collider.GetComponent<MeshRenderer>().sharedMaterial = _uiMaterial;
            return collider;
        }

        void UpdateColliderFromRect(GameObject colliderObject, RectTransform rectTransform)
        {
            var meshFilter = colliderObject.GetComponent<MeshFilter>();
            var meshCollider = colliderObject.GetComponent<MeshCollider>();
            // The control's rect is converted through the canvas CoordHelper into normalized 0–1
            // canvas coordinates. The arc is then rebuilt over that sub-range only, so it overlaps
            // the part of the texture that shows the control.
            FlatRectTransform flatRectTransform = _vrMenuCanvas.CoordHelper.FlattenRectTransform(rectTransform);
            Vector2 bLeft = _vrMenuCanvas.CoordHelper.CanvasPositionToNormalizedCanvasPosition(flatRectTransform.BottomLeft);
            Vector2 tRight = _vrMenuCanvas.CoordHelper.CanvasPositionToNormalizedCanvasPosition(flatRectTransform.TopRight);
            CreateCurvedMesh(meshFilter, meshCollider, bLeft.x, tRight.x, bLeft.y, tRight.y);
        }

        void UpdateColliderState(GameObject colliderGameObject, IMgControl ui)
        {
            // The collider is active only when the base mesh is off and the control is active in
            // the hierarchy.
            colliderGameObject.gameObject.SetActive(!_usingBaseMeshStream.Value && ui.gameObject.activeInHierarchy);
        }

        void UpdateColliderStateForDropdown(GameObject colliderGameObject, bool visible)
        {
            colliderGameObject.gameObject.SetActive(visible);
        }

        void CreateColliderForBaseUi()
        {
            CreateCurvedMesh(_meshFilter, _meshCollider);
        }

        void SetBaseMeshEnabled(bool isEnabled)
        {
            _meshCollider.enabled = isEnabled;
            _meshRenderer.enabled = isEnabled;
            // The base collider and renderer switch first, so stream subscribers react after the
            // base mesh already reflects the new state.
            _usingBaseMeshStream.Value = isEnabled;
        }
    }
}

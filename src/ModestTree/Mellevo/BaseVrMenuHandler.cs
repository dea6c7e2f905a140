/*
 * Shows a UI canvas in VR by rendering it with its own orthographic camera into a render texture
 * and drawing that texture on a generated curved mesh that follows the player's view yaw.
 * ConstructBase must run before Initialize, which builds the mesh, texture and material and leaves
 * the canvas hidden. Show, Toggle and RepositionMenu change the fade state in _fadingOut and
 * _lerpValue. LateTick turns that state into material alpha each frame and deactivates the objects
 * once a fade-out ends. Dispose unhooks the camera from the texture before releasing it.
 */
using System;
using UnityEngine;
using Zenject;
using ModestTree;
using ModestTree.Dalrelor;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public class BaseVrMenuHandler : DisposableCollectorBase, IInitializable, ILateTickable {
        MgCanvas _vrMenuCanvas;
        Camera _uiRenderCamera;
        GameObject _uiObject;

        Settings _settings;
        MtCamera _camera;

        RenderTexture _uiRenderTexture;
        Material _uiMaterial;

        MeshFilter _meshFilter;
        MeshCollider _meshCollider;
        MeshRenderer _meshRenderer;

        Transform _canvasTransform;
        /// <summary>
        /// _lerpValue is the alpha: it rises toward 1 while the canvas is active and falls to 0
        /// while _fadingOut is set.
        /// </summary>
        bool _fadingOut = false;
        float _lerpValue = 0.0f;

        /// <summary>
        /// Reciprocals of the entry and exit durations, set in Initialize so LateTick can multiply
        /// Time.deltaTime instead of dividing it.
        /// </summary>
        float _inverseEntryTime = 0f;
        float _inverseExitTime = 0f;

        [Inject]
        public void ConstructBase(
            [Inject(Id = "VrMenuCanvas")]MgCanvas vrMenuCanvas,
            [Inject(Id = "UiRenderCamera")]Camera uiRenderCamera,
            [Inject(Id = "UiGameObject")]Transform uiObject,
            Settings settings,
            MtCamera camera)
        {
            _vrMenuCanvas = vrMenuCanvas;
            _uiRenderCamera = uiRenderCamera;
            _uiObject = uiObject.gameObject;

            _settings = settings;
            _camera = camera;
        }

        public virtual void Initialize() {
            _inverseEntryTime = 1.0f / _settings.entryTime;
            _inverseExitTime = 1.0f / _settings.exitTime;

            _vrMenuCanvas.Canvas.worldCamera = _uiRenderCamera;

            // The mesh components must exist before UpdateMenuMesh, which writes into the filter
            // and the collider.
            _meshFilter = _uiObject.AddComponent<MeshFilter>();
            _meshCollider = _uiObject.AddComponent<MeshCollider>();
            _meshRenderer = _uiObject.AddComponent<MeshRenderer>();

            UpdateMenuMesh();

            _canvasTransform = _vrMenuCanvas.Transform;      
            // The canvas starts hidden, and LateTick fades in only while it is active, so nothing
            // shows until Show is called.
            _canvasTransform.gameObject.SetActive(false);

            int vrPlayerUiLayer = LayerMask.NameToLayer("VrPlayerUi");
            _canvasTransform.gameObject.SetLayerRecursively(vrPlayerUiLayer);

            #region Setup
            // VR Menu
            _uiObject.transform.localScale = _settings.menuScaleFactor * Vector3.one;

            // set up the render texture
            _uiRenderTexture = new RenderTexture(_settings.xResolution, 
                                                 _settings.yResolution, 
                                                10,
                                                RenderTextureFormat.ARGB32);


            _uiRenderTexture.filterMode = FilterMode.Bilinear;

            // hook up the camera
            _uiRenderCamera.targetTexture = _uiRenderTexture;
            _uiRenderCamera.enabled = true;

            //hook up the mesh renderer
            var rectTransform = _canvasTransform.GetComponent<RectTransform>();
            // An orthographic size is half the visible height, so the camera frames exactly the
            // canvas height in world units; for example, sizeDelta.y 1080 at scale 0.001 gives a
            // size of 0.54.
            _uiRenderCamera.orthographicSize = rectTransform.localScale.y * rectTransform.sizeDelta.y / 2;

            _uiRenderCamera.transform.position = Vector3.zero;
            _uiRenderCamera.transform.rotation = Quaternion.identity;

            _uiMaterial = new Material(Shader.Find("UI/Default"));
            _uiMaterial.SetTexture("_MainTex", _uiRenderTexture);

            _meshRenderer.sharedMaterial = _uiMaterial;

            #endregion
            var canvas = _canvasTransform.gameObject.GetComponent<Canvas>();
            Assert.That(canvas != null);
            canvas.worldCamera = _uiRenderCamera;
        }

        public override void Dispose() {
            // The camera is disabled and unhooked before Release so it no longer targets the
            // released texture, and nulling the field makes a repeated Dispose skip this block.
            if(_uiRenderTexture != null) {
                if(_uiRenderCamera != null) {
                    _uiRenderCamera.enabled = false;
                    _uiRenderCamera.targetTexture = null;
                }
                _uiRenderTexture.Release();
                _uiRenderTexture = null;
            }

            _uiMaterial.mainTexture = null;
            base.Dispose();
        }

        /// <summary>
        /// Builds a strip of subdivisions + 1 columns, each a bottom vertex at an even index with
        /// its top vertex at the next odd index. The columns lie on an arc of angleofView radians
        /// with radius 1/angleofView, so the strip is always one unit wide along the arc. The angle
        /// runs from PI/2 + angleofView/2 down to PI/2 - angleofView/2, so u goes from 0 to 1 from
        /// -x to +x.
        /// </summary>
        void UpdateMenuMesh() {
            float aspectRatio = ((float)_settings.xResolution / _settings.yResolution);
            float step = 1.0f / _settings.subdivisions;

            var vertices = new Vector3[(_settings.subdivisions + 1) * 2];
            var uvs = new Vector2[(_settings.subdivisions + 1) * 2];
            var triangles = new int[6 * _settings.subdivisions];

            // A height of 1/aspect keeps the texture's proportions, and yTotalOffset lowers the
            // strip by tan(menuOffsetAngle) of that height; at 1920x1080 and PI/8 the height is
            // 0.5625, with the bottom at about -0.233 and the top at about 0.330.
            float xTotalOffset = 1.0f / aspectRatio;
            float yTotalOffset = Mathf.Tan(_settings.menuOffsetAngle) * xTotalOffset;

            float xScaleFactor = 1f / _settings.angleofView;

            float arcAngle = Mathf.PI * 0.5f + _settings.angleofView * 0.5f;

            for(int triangleIndx = 0; triangleIndx < _settings.subdivisions + 1; triangleIndx++) {
                int bottomIndx = triangleIndx * 2;
                int topIndx = triangleIndx * 2 + 1;
                int triangleStartIndx = triangleIndx * 6;

                float u = triangleIndx * step;
                float angle = (arcAngle - _settings.angleofView * step * triangleIndx);

                float xPos = Mathf.Cos(angle) * xScaleFactor;
                // Adding 1 - 1/angleofView cancels the radius at the middle column (angle PI/2),
                // so the centre sits at z = 1 - relaxationFactor (0.5 by default) and the edges
                // curve back toward the viewer.
                float zPos = Mathf.Sin(angle) * xScaleFactor - _settings.relaxationFactor + (1f - xScaleFactor);

                vertices[bottomIndx] = new Vector3(xPos,
                                                   -yTotalOffset,
                                                   zPos);
                uvs[bottomIndx] = new Vector2(u, 0);

                vertices[topIndx] = new Vector3(xPos,
                                                xTotalOffset - yTotalOffset,
                                                zPos);

                uvs[topIndx] = new Vector2(u, 1);

                // For column i >= 1 this closes the quad to column i - 1 with (top i, bottom i,
                // top i - 1), since bottomIndx - 1 is the previous column's top.
                if(triangleStartIndx >= 3) {
                    triangles[triangleStartIndx - 3] = topIndx;
                    triangles[triangleStartIndx - 2] = bottomIndx;
                    triangles[triangleStartIndx - 1] = bottomIndx - 1;
                }

                // Every column except the last writes (bottom i, top i, bottom i + 1), so the two
                // blocks fill exactly 6 * subdivisions indices; 16 subdivisions give 96 indices
                // over 34 vertices.
                if(triangleStartIndx < ((6 * _settings.subdivisions) - 2)) {
                    triangles[triangleStartIndx + 0] = bottomIndx;
                    triangles[triangleStartIndx + 1] = topIndx;
                    triangles[triangleStartIndx + 2] = topIndx + 1;
                }
            }

            // Clearing first keeps the old triangle indices from being checked against a new,
            // possibly shorter, vertex array.
            _meshFilter.mesh.Clear();

            _meshFilter.mesh.vertices = vertices;
            _meshFilter.mesh.uv = uvs;
            _meshFilter.mesh.triangles = triangles;

            _meshCollider.sharedMesh = _meshFilter.mesh;
        }

        public void LateTick() {
            // Alpha comes from the value the previous frame left and is then advanced. Fade-in
            // stops once _lerpValue passes 1 and may overshoot slightly; with entryTime 0.4 at 90
            // fps it grows by about 0.028 per frame, taking about 36 frames.
            var color = _uiMaterial.color;
            color.a = _lerpValue;

            _uiMaterial.color = color;

            if(_fadingOut) {
                if(_lerpValue > 0f) {
                    _lerpValue -= Time.deltaTime * _inverseExitTime;
                } else {
                    _fadingOut = false;
                    _canvasTransform.gameObject.SetActive(false);
                    _uiObject.gameObject.SetActive(false);
                }
            } else if(_canvasTransform.gameObject.activeSelf && _lerpValue <= 1f) {
                _lerpValue += Time.deltaTime * _inverseEntryTime;
            }
        }

        public void Toggle() {
            // A menu still fading out counts as hidden, so Toggle reopens it.
            Show(_fadingOut || !_canvasTransform.gameObject.activeSelf);
        }

        /// <summary>
        /// Showing calls RepositionMenu, which zeroes _lerpValue, so Show(true) on a visible menu
        /// restarts its fade-in at the current head pose; hiding returns before any repositioning.
        /// </summary>
        public virtual void Show(bool show = true) {
            if(show) {
                _fadingOut = false;
                _canvasTransform.gameObject.SetActive(show);
                _uiObject.SetActive(show);
                
            } else {
                // Setting the flag starts the fade; showing again clears the flag and fades back in.
                _fadingOut = true;
                return;
            }

            RepositionMenu();
        }

        public void RepositionMenu() {

            var trans_cam = _camera.GameObject.transform;
            // Only the camera's yaw is used, so head pitch and roll never tilt the menu;
            // settings.pitch is in radians and is converted here, so yaw 90 with the default gives
            // Euler(3, 90, 0).
            var x_rot_cam = trans_cam.rotation.eulerAngles.y;

            var rot_fix = Quaternion.Euler(_settings.pitch * Mathf.Rad2Deg, x_rot_cam, 0);

            _lerpValue = 0.0f;
            _uiObject.transform.position = trans_cam.position;
            _uiObject.transform.rotation = rot_fix;
        }

        /// <summary>
        /// Angles here are in radians, and the two resolutions set both the render texture size and
        /// the mesh aspect ratio.
        /// </summary>
        [Serializable]
        public class Settings {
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
            public float angleofView = Mathf.PI / 3f;
            [Tooltip("Rotation about the x axis. Tilts the menu up and down.")]
            public float pitch = Mathf.Deg2Rad * 3;
            [Tooltip("Vertical offset expressed in radians.")]
            public float menuOffsetAngle = Mathf.PI / 8f;
        }

    }
}

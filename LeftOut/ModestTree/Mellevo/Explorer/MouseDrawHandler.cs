/*
 * Converts mouse drags in the player viewport into 3D drawn shapes by turning the cursor's
 * viewport position into a world point at an estimated depth. A dedicated depth camera copies the
 * active camera and renders, with a replacement shader into a float render texture, only those
 * visible scene objects temporarily moved onto the "DrawDepth" layer. After each render the layers
 * are restored, the red channel is copied into a 2D array, and an average depth is taken over a
 * fixed set of Gaussian-distributed sample points. A viewport drag start begins shapes through the
 * draw manager, Tick extends or aligns them each frame, and drag end or a change of mode, color,
 * thickness or free-draw flag completes them. Stream subscriptions are tied to the handler with
 * AddTo(this) and released by the base Dispose.
 */
using System;
using System.Collections.Generic;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class MouseDrawHandler : DisposableCollectorBase, IInitializable, ITickable
    {
        readonly ExplorerSceneController _sceneController;
        readonly ExplorerPlayerViewport _playerViewport;
        readonly PermissionsManager _permissionsManager;
        readonly AsyncProcessor _asyncProcessor;
        readonly MgInputManager _inputManager;
        readonly SceneManager _sceneManager;
        readonly StateManager _stateManager;
        readonly DrawManager _drawManager;
        readonly Settings _settings;
        /// <summary>
        /// Configured in OnCameraChanged and rendered only on demand; Dispose destroys its whole
        /// game object.
        /// </summary>
        readonly Camera _depthRenderCamera;
        readonly Shader _depthRenderShader;

        readonly PlayerToolState _playerToolState;

        readonly FreeDrawSignal _freeDrawSignal;
        readonly FreeDrawDrawModeSignal _freeDrawDrawModeSignal;
        readonly FreeDrawLineThicknessSignal _freeDrawLineThicknessSignal;
        readonly FreeDrawClearDrawingsSignal _freeDrawClearDrawingsSignal;

        /// <summary>
        /// Shapes of the current stroke; non-empty means they are still being edited. Emptied by
        /// EndEditShape and OnShapesCleared.
        /// </summary>
        readonly List<DrawShape> _activeShapes;
        /// <summary>
        /// Keyed by finalized shape; Dictionary.Add throws if the same shape is finalized twice
        /// before a clear.
        /// </summary>
        readonly Dictionary<DrawShape, ShapeInfo> _shapeInfos;

        DrawMode _mode;
        IMtCamera _camera;
        bool _enabled;
        bool _freeDrawActive;
        float _originalDistance;
        /// <summary>
        /// World point found at drag start; Shape mode stretches the shape from here to the current
        /// cursor point.
        /// </summary>
        Vector3 _startPointOnPlane;
        Vector3 _positionOffset;
        Vector3 _startScale;
        Vector2 _startMousePos;
        Quaternion _startRotation;

        RenderTexture _depthRenderTexture;
        Texture2D _depthValuesTexture;
        /// <summary>
        /// Indexed [column, row] and sized to the depth render texture, so it is reallocated
        /// whenever that size changes.
        /// </summary>
        float[,] _depthValues;
        int _depthRenderWidth;
        int _depthRenderHeight;
        /// <summary>
        /// Mean of the non-zero depths under the sample points; stays 0 when no sample hits
        /// geometry.
        /// </summary>
        float _sampledDepth;
        /// <summary>
        /// Viewport-relative offsets inside [-0.5, 0.5) around the screen center.
        /// </summary>
        List<Vector2> _samples;

        /// <summary>
        /// Original layer of each node moved onto "DrawDepth", so the post-render step can put it
        /// back.
        /// </summary>
        Dictionary<Pid, int> _oldLayerInfo;
        /// <summary>
        /// True when no layer swap is pending; false between the swap in pre-cull and the restore
        /// in post-render.
        /// </summary>
        bool _oldLayersUsed;
        /// <summary>
        /// Pulled toward the camera from each new point's depth; grows per stroke and resets when
        /// the camera moves or changes.
        /// </summary>
        float _drawOffset;

        /// <summary>
        /// Template name handed to BeginClonedShape in Shape mode.
        /// </summary>
        string _currentBaseShape = "Arrow";

        public MouseDrawHandler(
            ExplorerSceneController sceneController,
            ExplorerPlayerViewport playerViewport,
            PermissionsManager permissionsManager,
            AsyncProcessor asyncProcessor,
            MgInputManager inputManager,
            SceneManager sceneManager,
            StateManager stateManager,
            DrawManager drawManager,
            Settings settings,
            Camera depthRenderCamera,
            Shader depthRenderShader,
            PlayerToolState playerToolState,
            FreeDrawSignal freeDrawSignal,
            FreeDrawDrawModeSignal freeDrawDrawModeSignal,
            FreeDrawLineThicknessSignal freeDrawLineThicknessSignal,
            FreeDrawClearDrawingsSignal freeDrawClearDrawingsSignal)
        {
            _sceneController = sceneController;
            _playerViewport = playerViewport;
            _permissionsManager = permissionsManager;
            _asyncProcessor = asyncProcessor;
            _inputManager = inputManager;
            _sceneManager = sceneManager;
            _stateManager = stateManager;
            _drawManager = drawManager;
            _settings = settings;
            _depthRenderCamera = depthRenderCamera;
            _depthRenderShader = depthRenderShader;

            _playerToolState = playerToolState;

            _freeDrawSignal = freeDrawSignal;
            _freeDrawDrawModeSignal = freeDrawDrawModeSignal;
            _freeDrawLineThicknessSignal = freeDrawLineThicknessSignal;
            _freeDrawClearDrawingsSignal = freeDrawClearDrawingsSignal;

            _activeShapes = new List<DrawShape>();
            _shapeInfos = new Dictionary<DrawShape, ShapeInfo>();
        }

        /// <summary>
        /// _oldLayerInfo is created before the static camera callbacks that read it are hooked, and
        /// GenerateSamplePoints runs last because it fills _samples created above.
        /// </summary>
        public void Initialize()
        {
            _sceneController.Camera.Subscribe(OnCameraChanged)
                .AddTo(this);

            _oldLayerInfo = new Dictionary<Pid, int>();
            _oldLayersUsed = true;

            Camera.onPreCull += OnPreCullDepth;
            Camera.onPostRender += OnPostRenderDepth;

            _samples = new List<Vector2>();

            _permissionsManager.DrawingEnabledStream.Subscribe(OnDrawingEnabledChanged)
                .AddTo(this);

            _inputManager.AllControlEvents.DragEndStream.Subscribe(OnDragEnd)
                .AddTo(this);

            _freeDrawSignal.AsObservable.Subscribe(OnFreeDrawChanged)
                .AddTo(this);

            _freeDrawDrawModeSignal.AsObservable.Subscribe(OnDrawModeChanged)
                .AddTo(this);

            _playerToolState.ToolColorObservable.Subscribe(OnColorChanged)
                .AddTo(this);

            _freeDrawLineThicknessSignal.AsObservable.Subscribe(OnLineThicknessChanged)
                .AddTo(this);

            _freeDrawClearDrawingsSignal.AsObservable.Subscribe(_ => OnFreeDrawClearDrawings())
                .AddTo(this);

            _playerViewport.ViewportProperty.Subscribe(OnViewportChanged)
                .AddTo(this);

            _drawManager.ShapeFinalizedStream.Subscribe(OnShapeFinalized)
                .AddTo(this);

            _drawManager.ShapesCleardStream.Subscribe(_ => OnShapesCleared())
                .AddTo(this);

            _stateManager.ActiveStateChangedStream.Subscribe(_ => OnStateChanged())
                .AddTo(this);

            GenerateSamplePoints();
        }

        /// <summary>
        /// The camera callbacks are static events, so they must be unhooked here or they would keep
        /// calling into this handler after disposal.
        /// </summary>
        public override void Dispose()
        {
            foreach (var shapeInfo in _shapeInfos)
            {
                shapeInfo.Value.Subscriptions.Flush();
            }

            Camera.onPreCull -= OnPreCullDepth;
            Camera.onPostRender -= OnPostRenderDepth;

            if (_depthRenderCamera != null)
            {
                UnityEngine.Object.Destroy(_depthRenderCamera.gameObject);
            }

            base.Dispose();
        }

        /// <summary>
        /// Camera.onPreCull fires for every camera, so anything other than the depth camera is
        /// ignored.
        /// </summary>
        void OnPreCullDepth(Camera camera)
        {
            if (camera != _depthRenderCamera)
            {
                return;
            }

            // Skips the swap when a previous one has not been restored yet, so the recorded layers
            // are never overwritten with "DrawDepth".
            if (_oldLayersUsed)
            {
                SetDrawDepthLayerRecursively(_sceneManager.RootView.Value);
            }
        }

        /// <summary>
        /// Walks the scene view tree moving visible nodes onto the "DrawDepth" layer, the only
        /// layer the depth camera culls in.
        /// </summary>
        void SetDrawDepthLayerRecursively(SceneObjectView node)
        {
            int layer = node.GameObject.layer;

            // Returns without visiting children, so a whole subtree under a node on any other
            // layer stays out of the depth render.
            if (layer != _sceneManager.VisibleLitLayer && layer != _sceneManager.VisibleUnlitLayer)
            {
                return;
            }

            if (!_oldLayerInfo.ContainsKey(node.Id))
            {
                _oldLayerInfo.Add(node.Id, layer);
            }
            else
            {
                _oldLayerInfo[node.Id] = layer;
            }

            node.GameObject.layer = LayerMask.NameToLayer("DrawDepth");
            // Set once any node is swapped; if the root itself is not visible nothing is recorded
            // and the flag stays true.
            _oldLayersUsed = false;

            for (int i = 0; i < node.Children.Count; ++i)
            {
                SetDrawDepthLayerRecursively(node.Children[i]);
            }
        }

        /// <summary>
        /// Restores swapped layers, reads the rendered depth back to the CPU and refreshes the
        /// sampled depth.
        /// </summary>
        void OnPostRenderDepth(Camera camera)
        {
            if (camera != _depthRenderCamera)
            {
                return;
            }

            if (!_oldLayersUsed)
            {
                foreach (var entry in _oldLayerInfo)
                {
                    // Entries are cleared after each restore, so every id here was swapped during
                    // this render and still resolves to a scene object view.
                    _sceneManager.GetSceneObjectView(entry.Key).GameObject.layer = entry.Value;
                }

                _oldLayerInfo.Clear();
                _oldLayersUsed = true;
            }

            // ReadPixels copies from RenderTexture.active, so the depth texture is made active
            // briefly and the previous one put back.
            RenderTexture prevTexture = RenderTexture.active;
            RenderTexture.active = _depthRenderTexture;
            _depthValuesTexture.ReadPixels(new Rect(0, 0, _depthRenderWidth, _depthRenderHeight), 0, 0, false);
            Color[] vals = _depthValuesTexture.GetPixels();
            RenderTexture.active = prevTexture;

            //unwrap depth values for easier lookup
            for (int row = 0; row < _depthRenderHeight; ++row)
            {
                for (int col = 0; col < _depthRenderWidth; ++col)
                {
                    // GetPixels returns rows bottom to top; e.g. width 240, column 3 of row 2 is
                    // at index 3 + 2 * 240 = 483.
                    _depthValues[col, row] = vals[col + row * _depthRenderWidth].r;
                }
            }

            ComputeDepthFromSamples();
        }

        /// <summary>
        /// Runs only while free draw is on, drawing is permitted and a stroke is in progress; each
        /// call also re-renders the depth camera through TryFindMousePointOnPlane.
        /// </summary>
        public void Tick()
        {
            if (!_freeDrawActive || !_enabled || _activeShapes.Count <= 0)
            {
                return;
            }

            Vector3? worldTarget = TryFindMousePointOnPlane(_inputManager, _camera.UnityCamera);

            if (!worldTarget.HasValue)
            {
                return;
            }

            switch (_mode)
            {
                // Appends the cursor point to every active shape each frame the drag continues.
                case DrawMode.AddPointsWhilePressed:
                {
                    for (int i = 0; i < _activeShapes.Count; ++i)
                    {
                        _activeShapes[i].AddPoint(worldTarget.Value);
                    }
                    break;
                }

                // Re-aligns the cloned shape between the drag start and the current point, using
                // the camera's up direction.
                case DrawMode.Shape:
                {
                    for (int i = 0; i < _activeShapes.Count; ++i)
                    {
                        _activeShapes[i].UpdateShapeAlignment(_startPointOnPlane, worldTarget.Value, _camera.UpDirection);
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Copies the new camera's settings into the depth camera and then overrides those that
        /// would spoil the depth render.
        /// </summary>
        void OnCameraChanged(Util.IMtCamera camera)
        {
            _camera = camera;
            _drawOffset = 0f;

            if (_camera != null)
            {
                // When the camera becomes null the depth camera keeps its previous settings.
                _depthRenderCamera.CopyFrom(_camera.UnityCamera);

                // Disabled so it renders only through the explicit Render call in
                // UpdateDisplayDepthRenderValues.
                _depthRenderCamera.enabled = false;

                // A zero event mask stops the depth camera from receiving mouse events.
                _depthRenderCamera.eventMask = 0;

                _depthRenderCamera.allowHDR = false;
                _depthRenderCamera.allowDynamicResolution = false;
                _depthRenderCamera.rect = new Rect(0, 0, 1, 1);
                _depthRenderCamera.backgroundColor = Color.black;
                _depthRenderCamera.clearFlags = CameraClearFlags.SolidColor;
                _depthRenderCamera.depthTextureMode = DepthTextureMode.Depth;
                _depthRenderCamera.renderingPath = RenderingPath.Forward;
                _depthRenderCamera.cullingMask = LayerMask.GetMask(new string[] { "DrawDepth" });
                _depthRenderCamera.targetTexture = _depthRenderTexture;
                _depthRenderCamera.forceIntoRenderTexture = true;
                // An empty replacement tag substitutes the depth shader for every rendered
                // material.
                _depthRenderCamera.SetReplacementShader(_depthRenderShader, "");
            }
        }

        void OnDrawingEnabledChanged(bool enabled)
        {
            _enabled = enabled;
        }

        /// <summary>
        /// A state change aborts shapes in progress and then clears all drawings, the latter only
        /// while drawing is enabled.
        /// </summary>
        void OnStateChanged()
        {
            AbortAllDrawingShapes();
            OnFreeDrawClearDrawings();
        }

        /// <summary>
        /// Does not empty _activeShapes; callers clear the list themselves.
        /// </summary>
        void AbortAllDrawingShapes()
        {
            if (_activeShapes.Count > 0)
            {
                foreach (var shape in _activeShapes)
                {
                    _drawManager.AbortShape(shape);
                }
            }
        }

        /// <summary>
        /// Records each finalized shape so its subscriptions can be flushed on clear and dispose,
        /// and hides its sphere.
        /// </summary>
        void OnShapeFinalized(DrawShape finalizedShape)
        {
            var shapeInfo = new ShapeInfo(this, finalizedShape);

            _shapeInfos.Add(finalizedShape, shapeInfo);

            finalizedShape.SphereVisible = false;
        }

        /// <summary>
        /// These subscriptions are tied to the viewport, not the handler, so they end with that
        /// viewport.
        /// </summary>
        void OnViewportChanged(Mgui.MgViewport viewport)
        {
            if (viewport != null)
            {
                viewport.MouseDownStream.Subscribe(OnViewportMouseDown)
                    .AddTo(viewport);

                viewport.DragSourceStartStream.Subscribe(OnViewportDragStart)
                    .AddTo(viewport);

                // Both this stream and the global DragEndStream reach OnDragEnd; the second call
                // finds _activeShapes empty and does nothing.
                viewport.DragSourceEndStream.Subscribe(OnDragEnd)
                    .AddTo(viewport);
            }
        }

        void OnDragEnd(MgDragEndArgs args)
        {
            if (!_freeDrawActive)
            {
                return;
            }

            if (_activeShapes.Count > 0)
            {
                EndEditShape();
            }
        }

        /// <summary>
        /// Renders depth on mouse press so the buffer and sampled depth reflect the current view.
        /// </summary>
        void OnViewportMouseDown(MgMouseDownArgs args)
        {
            if (!_freeDrawActive || !_enabled)
            {
                return;
            }

            UpdateDisplayDepthRenderValues();
        }

        void OnViewportDragStart(MgDragStartArgs args)
        {
            if (!_freeDrawActive || !_enabled)
            {
                return;
            }

            // Ignores drags already claimed, non-left buttons and drags with Control held.
            if (args.IsUsed || args.Button != Zenject.MouseButtons.Left || args.IsControlDown)
            {
                return;
            }

            if (args.DragSource != null && args.DragSource is MgViewport)
            {
                // Claims the drag with no accept method so other listeners treat it as used.
                args.Use(null, Mgui.MgDragAcceptMethods.None);
                DragStart();
            }
        }

        /// <summary>
        /// Starts a stroke at the cursor's world point, creating shapes according to the current
        /// mode.
        /// </summary>
        void DragStart()
        {
            Vector3? worldTarget = TryFindMousePointOnPlane(_inputManager, _camera.UnityCamera);

            if (!worldTarget.HasValue)
            {
                return;
            }

            _startPointOnPlane = worldTarget.Value;

            //add offset to prevent overlapping surfaces
            _drawOffset += 0.00025f;

            switch (_mode)
            {
                case DrawMode.AddPointOnPress:
                {
                    // Starts a shape only when none is active; the same shape stays active until
                    // the stroke ends.
                    if (_activeShapes.Count == 0)
                    {
                        var shape = _drawManager.BeginFreeShape(_startPointOnPlane);
                        _activeShapes.Add(shape);
                    }
                    break;
                }

                case DrawMode.AddPointsWhilePressed:
                {
                    var shape = _drawManager.BeginFreeShape(_startPointOnPlane);
                    _activeShapes.Add(shape);
                    break;
                }

                case DrawMode.Shape:
                {
                    var shape = _drawManager.BeginClonedShape(_currentBaseShape);

                    shape.PositionValue = _startPointOnPlane;
                    _activeShapes.Add(shape);
                    break;
                }

                case DrawMode.Position:
                case DrawMode.Rotation:
                case DrawMode.Scale:
                    // These modes are reachable only through EndEditShape here; starting a drag in
                    // them throws.
                    throw Assert.CreateException("Position/Rotation/Scale Drawmodes not currently supported.");
            }
        }

        void OnDrawModeChanged(DrawMode mode)
        {
            // _mode is assigned first, so EndEditShape finishes in-progress shapes with the branch
            // for the new mode.
            _mode = mode;

            if (_activeShapes.Count > 0)
            {
                EndEditShape();
            }
        }

        /// <summary>
        /// Toggling free draw either way completes any shapes in progress.
        /// </summary>
        void OnFreeDrawChanged(bool newValue)
        {
            _freeDrawActive = newValue;

            if (_activeShapes.Count > 0)
            {
                EndEditShape();
            }
        }

        /// <summary>
        /// The new color value is not used here; the change only completes shapes in progress.
        /// </summary>
        void OnColorChanged(Color newValue)
        {
            if (_activeShapes.Count > 0)
            {
                EndEditShape();
            }
        }

        /// <summary>
        /// Like a color change, the thickness value is ignored and only active shapes are
        /// completed.
        /// </summary>
        void OnLineThicknessChanged(float newValue)
        {
            if (_activeShapes.Count > 0)
            {
                EndEditShape();
            }
        }

        /// <summary>
        /// Does nothing while drawing is disabled; otherwise clears local bookkeeping before asking
        /// the draw manager to clear its shapes.
        /// </summary>
        void OnFreeDrawClearDrawings()
        {
            if (!_enabled)
            {
                return;
            }
            OnShapesCleared();
            _drawManager.ClearShapes();
        }

        /// <summary>
        /// Releases per-shape subscriptions, forgets finalized shapes and aborts and drops the
        /// current stroke.
        /// </summary>
        void OnShapesCleared()
        {
            //Flush subscriptions to be safe. This isn't likely needed—but avoids double calls.
            foreach (var shapeInfo in _shapeInfos)
            {
                shapeInfo.Value.Subscriptions.Flush();
            }

            _shapeInfos.Clear();
            AbortAllDrawingShapes();
            _activeShapes.Clear();
        }

        /// <summary>
        /// Completes every active shape according to the current mode and then empties the stroke
        /// list.
        /// </summary>
        void EndEditShape()
        {
            for (int i = 0; i < _activeShapes.Count; ++i)
            {
                switch (_mode)
                {
                    case DrawMode.AddPointsWhilePressed:
                    {
                        // Freehand strokes are simplified and converted with ChangeToUnitPositions
                        // before completion.
                        _activeShapes[i].Simplify();
                        _activeShapes[i].ChangeToUnitPositions();
                        _drawManager.CompleteShape(_activeShapes[i]);
                        break;
                    }

                    case DrawMode.Shape:
                    {
                        _drawManager.CompleteShape(_activeShapes[i]);
                        // Completion is followed by copying the transform's placement into the
                        // shape's position and rotation values.
                        _activeShapes[i].PositionValue = _activeShapes[i].transform.position;
                        _activeShapes[i].RotationValue = _activeShapes[i].transform.rotation;
                        break;
                    }

                    case DrawMode.Position:
                    case DrawMode.Rotation:
                    case DrawMode.Scale:
                    {
                        _activeShapes[i].PositionValue = _activeShapes[i].transform.position;
                        _activeShapes[i].RotationValue = _activeShapes[i].transform.rotation;
                        break;
                    }

                    // AddPointOnPress lands here, so its shape is dropped from the list without a
                    // completion call.
                    default:
                        break;
                }
            }

            _activeShapes.Clear();
        }

        /// <summary>
        /// Resizes the depth targets to the viewport, syncs the depth camera's pose and renders it.
        /// </summary>
        void UpdateDisplayDepthRenderValues()
        {
            // E.g. a 1920 by 1080 viewport with the default factor 1/8 gives a 240 by 135 depth
            // texture.
            int newWidth = (int)(_playerViewport.Viewport.ViewportSize.x * _settings.downsampleFactor);
            int newHeight = (int)(_playerViewport.Viewport.ViewportSize.y * _settings.downsampleFactor);

            if (_depthValuesTexture == null || _depthRenderWidth != newWidth || _depthRenderHeight != newHeight)
            {
                if (_depthRenderTexture != null)
                {
                    _depthRenderTexture.Release();
                    UnityEngine.Object.Destroy(_depthRenderTexture);
                }
                _depthRenderWidth = newWidth;
                _depthRenderHeight = newHeight;
                // A 16-bit depth buffer with float color channels, so depth values are stored
                // unquantized.
                _depthRenderTexture = new RenderTexture(_depthRenderWidth, _depthRenderHeight, 16, RenderTextureFormat.ARGBFloat);
                _depthValuesTexture = new Texture2D(_depthRenderWidth, _depthRenderHeight, TextureFormat.RGBAFloat, false);
                _depthValues = new float[_depthRenderWidth, _depthRenderHeight];

                // The new texture is reassigned because the camera still points at the released
                // one.
                _depthRenderCamera.targetTexture = _depthRenderTexture;
            }

            //only clear the offset if camera has moved
            if (_depthRenderCamera.transform.position != _camera.UnityCamera.transform.position)
            {
                // Any change of position or rotation also resets the per-stroke offset.
                _depthRenderCamera.transform.position = _camera.UnityCamera.transform.position;
                _drawOffset = 0f;
            }
            if (_depthRenderCamera.transform.rotation != _camera.UnityCamera.transform.rotation)
            {
                _depthRenderCamera.transform.rotation = _camera.UnityCamera.transform.rotation;
                _drawOffset = 0f;
            }

            // Render fires the pre-cull and post-render callbacks above, which swap layers, read
            // back pixels and update _sampledDepth before this returns.
            _depthRenderCamera.Render();
        }

        /// <summary>
        /// Averages depth under the sample points, skipping zeros, which match the black clear
        /// color where nothing was drawn.
        /// </summary>
        void ComputeDepthFromSamples()
        {
            _sampledDepth = 0.0f;
            int nValidSamples = 0;

            foreach (var point in _samples)
            {
                // Maps a sample in [-0.5, 0.5) to a pixel; e.g. (0.25, -0.1) on 240 by 135 gives
                // column 180, row 54. Rect.Contains excludes 0.5, so indexes stay in range.
                int depthRenderPtX = (int)(_depthRenderWidth * (point.x + 0.5f));
                int depthRenderPtY = (int)(_depthRenderHeight * (point.y + 0.5f));
                float renderSample = _depthValues[depthRenderPtX, depthRenderPtY];
                if (renderSample > 0.0f)
                {
                    _sampledDepth += renderSample;
                    nValidSamples++;
                }
            }

            if (nValidSamples > 0)
            {
                _sampledDepth = _sampledDepth / nValidSamples;
            }
        }

        /// <summary>
        /// Turns the cursor position into a world point at the depth found under it; returns null
        /// when the mouse has no viewport position.
        /// </summary>
        Vector3? TryFindMousePointOnPlane(MgInputManager inputManager, Camera camera)
        {
            UpdateDisplayDepthRenderValues();

            var mouseViewportPtNullable = inputManager.TryGetMouseViewportPosition(camera);

            if (!mouseViewportPtNullable.HasValue)
            {
                return null;
            }

            var mouseViewportPt = mouseViewportPtNullable.Value;

            Vector3 mouseViewportPt3D;

            mouseViewportPt3D.x = mouseViewportPt.x;
            mouseViewportPt3D.y = mouseViewportPt.y;

            //pixel coordinate of render texture point associated with mouse cursor
            float pixelCoordX = mouseViewportPt.x * _depthRenderWidth - 0.5f;
            float pixelCoordY = mouseViewportPt.y * _depthRenderHeight - 0.5f;

            //nearest neighbor indices
            int x1 = Mathf.Clamp(Mathf.FloorToInt(pixelCoordX), 0, _depthRenderWidth - 1);
            int y1 = Mathf.Clamp(Mathf.FloorToInt(pixelCoordY), 0, _depthRenderHeight - 1);
            int x2 = Math.Min(x1 + 1, _depthRenderWidth - 1);
            int y2 = Math.Min(y1 + 1, _depthRenderHeight - 1);

            // Bilinear filtering is used only when all four neighbours hold geometry, so
            // background zeros are never blended in.
            bool useInterpolation = _depthValues[x1, y1] > 0.01 && _depthValues[x1, y2] > 0.01 && _depthValues[x2, y1] > 0.01 && _depthValues[x2, y2] > 0.01;

            if (useInterpolation)
            {
                float deltaX = pixelCoordX - x1;
                float deltaY = pixelCoordY - y1;

                float pointDepth = Mathf.Lerp(
                    Mathf.Lerp(_depthValues[x1, y1], _depthValues[x2, y1], deltaX),
                    Mathf.Lerp(_depthValues[x1, y2], _depthValues[x2, y2], deltaX),
                    deltaY);

                // Taking the minimum keeps the point no farther than the sampled average; with
                // _sampledDepth 0 the result is 0 and minDepth then applies.
                mouseViewportPt3D.z = Mathf.Min(pointDepth, _sampledDepth);
            }
            else
            {
                mouseViewportPt3D.z = _sampledDepth;
            }

            // Floors depth at minDepth so points never land too close to the camera.
            mouseViewportPt3D.z = Mathf.Max(mouseViewportPt3D.z, _settings.minDepth);

            //this offset prevents overlapping surfaces
            //it's cleared (more or less) when the camera moves
            mouseViewportPt3D.z -= _drawOffset;

            // ViewportToWorldPoint treats z as distance from the camera in world units.
            return camera.ViewportToWorldPoint(mouseViewportPt3D);
        }

        /// <summary>
        /// Builds the fixed sample pattern once; the seeded generator gives the same points every
        /// run.
        /// </summary>
        void GenerateSamplePoints()
        {
            _samples.Clear();

            System.Random rng = new System.Random(_settings.rngSeed);

            //box-muller transform
            float u1, u2, r, theta, z1, z2;

            Rect rect = new Rect(-0.5f, -0.5f, 1f, 1f);

            // Stops at nSamples or after 2 * nSamples + 1 draws, so rejections can leave fewer
            // than nSamples points.
            for (int i = 0; _samples.Count < _settings.nSamples && i <= 2 * _settings.nSamples; ++i)
            {
                u1 = (float)rng.NextDouble();
                u2 = (float)rng.NextDouble();
                // Box-Muller turns two uniform values into two independent standard normal values,
                // z1 and z2.
                r = Mathf.Sqrt(-2 * Mathf.Log(u1));
                theta = 2 * Mathf.PI * u2;
                z1 = r * Mathf.Cos(theta);
                z2 = r * Mathf.Sin(theta);

                //keep 3 standard deviations per unit in positive and negative directions
                var newSample = new Vector2(_settings.stdDevX * z1 / 6f, _settings.stdDevY * z2 / 6f);

                // Samples outside the unit rectangle centered on zero are rejected rather than
                // clamped.
                if (rect.Contains(newSample))
                {
                    _samples.Add(newSample);
                }
            }
        }

        /// <summary>
        /// Tuning values for the depth render size and the sample pattern.
        /// </summary>
        [Serializable]
        public class Settings
        {
            [Tooltip("Depth texture down sampling relative to display resolution. Should be in the form 1/(4^n).")]
            public float downsampleFactor = 1 / 8f;
            [Tooltip("Minimum draw depth.")]
            public float minDepth = 1f;
            [Tooltip("Number of samples used in determining draw depth.")]
            public int nSamples = 100;
            [Tooltip("Standard deviation of the normal distribution that random samples are pulled from in the X direction." +
                " Smaller values give the screen center more signifigance in the depth calculation.")]
            public float stdDevX = 1f;
            [Tooltip("Standard deviation of the normal distribution that random samples are pulled from in the Y direction." +
                " Smaller values give the screen center more signifigance in the depth calculation.")]
            public float stdDevY = 1f;
            [Tooltip("RNG seed used in generating random points.")]
            public int rngSeed = 5;
        }

        /// <summary>
        /// Pairs a finalized shape with a DisposeGroup that is flushed when drawings are cleared or
        /// the handler is disposed.
        /// </summary>
        class ShapeInfo
        {
            public MouseDrawHandler Owner;
            public DrawShape Shape;

            public DisposeGroup Subscriptions = new DisposeGroup();

            public ShapeInfo(MouseDrawHandler owner, DrawShape shape)
            {
                Shape = shape;
                Owner = owner;
            }
        }
    }
}

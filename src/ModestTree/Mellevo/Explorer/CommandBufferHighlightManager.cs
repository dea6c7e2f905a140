/*
 * Tracks which scene object views are highlighted, selected, hovered or lasered, and keeps a
 * matching renderer list in a HighlightRenderPass with one stencil layer per state. Initialize
 * must run first. It builds the pass with its four layers and subscribes to pipeline, camera and
 * enable changes. Reinitialize then subscribes to every view's state streams, and each state
 * change adds or removes the view in a per-state dictionary and in the pass layer. UpdateEffect
 * attaches the pass to the current camera, either as a built-in image effect plus a render
 * callback or as a pass enqueued when universal cameras begin rendering. Both the local enabled
 * flag and Settings.IsEnabled must be true for anything to be tracked or drawn.
 */
using System.Collections.Generic;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Zenject;

using static ModestTree.Util.UnityPlatformHelper;

namespace ModestTree.Mellevo.Explorer
{
  /// <summary>
  /// Manager that keeps one stencil layer per state and feeds them to the render pass, hooked
  /// either to the camera's image effect chain or to the universal pipeline's begin-of-camera event.
  /// </summary>
  public class CommandBufferHighlightManager : DisposableCollectorBase, IInitializable, ILateTickable, IHighlightManager, ICameraImageEffect
  {
    /// <summary>
    /// These are the layer names passed to AddLayer. HighlightStencilLayer derives its Id from the
    /// name with Shader.PropertyToID, so these names also identify the temporary stencil targets in
    /// the universal path.
    /// </summary>
    public const string HighlightStencilName = "_HighlightStencilTex";
    public const string SelectedStencilName = "_SelectedStencilTex";
    public const string HoveredStencilName = "_HoveredStencilTex";
    public const string LaseredStencilName = "_LaseredStencilTex";

    /// <summary>
    /// These ids match each layer's Id (PropertyToID of the same name), so they index the pass's
    /// layer dictionary in AddRenderer, RemoveRenderer and MarkLayerAsDirty.
    /// </summary>
    public static int HighlightStencilId = Shader.PropertyToID(HighlightStencilName);
    public static int SelectedStencilId = Shader.PropertyToID(SelectedStencilName);
    public static int HoveredStencilId = Shader.PropertyToID(HoveredStencilName);
    public static int LaseredStencilId = Shader.PropertyToID(LaseredStencilName);

    /// <summary>
    /// Records which hook is installed on _camera, so UpdateEffect can remove exactly that hook
    /// even after ActivePipeline has changed.
    /// </summary>
    private enum Statuses
    {
      Disabled,
      BuiltInEnabled,
      UniversalEnabled
    }

    private readonly RenderingPipelineManager _renderingPipelineManager;
    private readonly SceneManager _sceneManager;
    private readonly Settings _settings;

    /// <summary>
    /// Keyed by view Id. Membership stops a view from being added to a layer twice, and lets a
    /// removal reach the pass only when the view was actually added.
    /// </summary>
    private readonly Dictionary<Pid, SceneObjectView> _highlightedSceneObjects = new();
    private readonly Dictionary<Pid, SceneObjectView> _selectedSceneObjects = new();
    private readonly Dictionary<Pid, SceneObjectView> _hoveredSceneObjects = new();
    private readonly Dictionary<Pid, SceneObjectView> _laseredSceneObjects = new();

    /// <summary>
    /// Holds the per-view subscriptions made in Reinitialize, which Cleanup clears. The
    /// subscriptions made in Initialize are attached to this object with AddTo(this) instead.
    /// </summary>
    private readonly CompositeDisposable _subscriptions = new();

    private HighlightRenderPass _renderPass;
    private IMtCamera _camera;
    private Statuses _status;
    /// <summary>
    /// Runtime toggle driven by HighlightsEnabled; Initialize overwrites it from
    /// Settings.IsEnabled.
    /// </summary>
    private bool _isEnabled = true;

    public bool IsSelectionHighlightEnabled { get; set; }

    public CommandBufferHighlightManager(RenderingPipelineManager renderingPipelineManager, SceneManager sceneManager, Settings settings)
    {
      _renderingPipelineManager = renderingPipelineManager;
      _sceneManager = sceneManager;
      _settings = settings;
    }

    public void Initialize()
    {
      _isEnabled = _settings.IsEnabled;

      _renderPass = new HighlightRenderPass(_settings.HighlightRenderPass);
      // Order values 0 to 3 set the composite order. The pass sorts layers by order, so the
      // lasered layer is applied last, over the result of the others.
      _renderPass.AddLayer(HighlightStencilName, 0, _settings.HighlightedOutlineColor, _settings.HighlightedFillColor);
      _renderPass.AddLayer(SelectedStencilName, 1, _settings.SelectedOutlineColor, _settings.SelectedFillColor);
      _renderPass.AddLayer(HoveredStencilName, 2, _settings.HoveredOutlineColor, _settings.HoveredFillColor);
      _renderPass.AddLayer(LaseredStencilName, 3, _settings.LaserOutlineColor, _settings.LaserFillColor);

      _renderingPipelineManager.RenderPipelineChangedStream.Subscribe(OnRenderPipelineChanged).AddTo(this);
      _sceneManager.HighlightsEnabled.Subscribe(OnHighlightsEnabledChanged).AddTo(this);
      _sceneManager.SceneCamera.Subscribe(OnSceneCameraChanged).AddTo(this);
    }

    public override void Dispose()
    {
      // This releases the pass's layers and empties its layer dictionary, so the CleanupRenderers
      // call inside Cleanup below finds no layers.
      _renderPass.Dispose();

      // Passing null only detaches from the current camera and leaves _status at Disabled.
      UpdateEffect(null);
      Cleanup();

      base.Dispose();
    }

    public void Reinitialize()
    {
      // Drops all previous view subscriptions and layer contents first, so calling this again does
      // not subscribe twice.
      Cleanup();

      if (!_isEnabled || !_settings.IsEnabled)
      {
        return;
      }

      for (var i = 0; i < _sceneManager.SceneObjectViews.Count; i++)
      {
        var view = _sceneManager.SceneObjectViews[i];
        // view is declared inside the loop, so each lambda captures its own view.
        view.IsHighlightedChangedStream.Subscribe(value => OnIsHighlightedChanged(view, value)).AddTo(_subscriptions);
        view.IsSelectedChangedStream.Subscribe(value => OnIsSelectedChanged(view, value)).AddTo(_subscriptions);
        view.IsHoveredChangedStream.Subscribe(value => OnIsHoveredChanged(view, value)).AddTo(_subscriptions);
        view.IsLaseredChangedStream.Subscribe(value => OnIsLaseredChanged(view, value)).AddTo(_subscriptions);
        view.IsVisibleChangedStream.Subscribe(value => OnIsVisibleChanged(view, value)).AddTo(_subscriptions);
      }
    }

    public void LateTick()
    {
      _renderPass.LateTick();
    }

    public void Cleanup()
    {
      _subscriptions.Clear();

      _highlightedSceneObjects.Clear();
      _selectedSceneObjects.Clear();
      _hoveredSceneObjects.Clear();
      _laseredSceneObjects.Clear();
      _renderPass.CleanupRenderers();
    }

    public void ApplyImageEffect(RenderTexture source, RenderTexture destination)
    {
      // When disabled the effect must still fill destination, so the frame is copied unchanged.
      if (!_isEnabled || !_settings.IsEnabled)
      {
        Graphics.Blit(source, destination);
        return;
      }

      _renderPass.ApplyImageEffect(_camera, source, destination);
    }

    private void OnRenderPipelineChanged(RenderPipelineType renderPipelineType)
    {
      // Both known pipelines rerun UpdateEffect with the current camera so the hook follows the
      // switch; UpdateEffect chooses the hook from ActivePipeline, not from this argument. Other
      // values leave the hooks unchanged.
      switch (renderPipelineType) 
      {
        case RenderPipelineType.BuiltIn:
          UpdateEffect(_camera);
          return;
        case RenderPipelineType.Universal:
          UpdateEffect(_camera);
          return;
        default:
          return;
      }
    }

    private void OnSceneCameraChanged(IMtCamera camera)
    {
      UpdateEffect(camera);
      // Marks the pass dirty, so its universal command buffers are rebuilt for the new camera's
      // target size.
      _renderPass.OnCameraChanged();
    }

    private void UpdateEffect(IMtCamera camera)
    {
      if (_camera != null)
      {
        switch (_status)
        {
          case Statuses.BuiltInEnabled:
            _camera.AfterRender -= OnPreRender;
            _camera.RemoveImageEffect(this);
            break;
          case Statuses.UniversalEnabled:
            RenderPipelineManager.beginCameraRendering -= OnBeginCameraRendering;
            break;
        }

        _status = Statuses.Disabled;
      }

      _camera = camera;
      if (_camera != null)
      {
        // Any pipeline other than BuiltIn takes the universal route.
        if (_renderingPipelineManager.ActivePipeline == RenderPipelineType.BuiltIn)
        {
          _status = Statuses.BuiltInEnabled;
          
          // OnPreRender is attached to the camera's AfterRender event. It draws the stencil
          // textures that ApplyImageEffect reads.
          _camera.AfterRender += OnPreRender;
          _camera.AddImageEffect(this, 0);
        } else 
        {
          // This event is static and fires for every camera that begins rendering, not only
          // _camera, so the pass is enqueued for each of them.
          RenderPipelineManager.beginCameraRendering += OnBeginCameraRendering;
          _status = Statuses.UniversalEnabled;
        }
      }
    }

    private void OnHighlightsEnabledChanged(bool enabled)
    {
      // Repeated values are ignored, and enabling is refused while Settings.IsEnabled is false, so
      // this handler never turns _isEnabled on against the settings.
      if (enabled == _isEnabled)
      {
        return; 
      }

      if (enabled && !_settings.IsEnabled)
      {
        return;
      }

      _isEnabled = enabled;
      
      if (_isEnabled)
      {
        Reinitialize();
      }
      else
      {
        Cleanup();
      }
    }

    private void OnBeginCameraRendering(ScriptableRenderContext context, Camera camera)
    {
      // Universal path: the pass is enqueued again each time a camera begins rendering, and the
      // pass's Execute does the drawing.
      camera.GetUniversalAdditionalCameraData().scriptableRenderer.EnqueuePass(_renderPass);
    }

    private void OnPreRender()
    {
      if (_isEnabled && _settings.IsEnabled)
      {
        _renderPass.OnPreRender(_camera);
      }
    }

    private void OnIsHighlightedChanged(SceneObjectView view, bool value)
    {
      // A true event for a view already tracked does nothing. For example, two true events in a
      // row add the view to the layer once.
      if (value && !_highlightedSceneObjects.ContainsKey(view.Id))
      {
        _highlightedSceneObjects.Add(view.Id, view);
        _renderPass.AddRenderer(HighlightStencilId, view);
        return;
      }

      // Remove returns false for an untracked view, so a false event for a view that was never
      // added leaves the pass untouched.
      if (!value && _highlightedSceneObjects.Remove(view.Id))
      {
        _renderPass.RemoveRenderer(HighlightStencilId, view);
      }
    }

    private void OnIsSelectedChanged(SceneObjectView view, bool value)
    {
      // Same add and remove rule as OnIsHighlightedChanged, applied to the selected layer.
      if (value && !_selectedSceneObjects.ContainsKey(view.Id))
      {
        _selectedSceneObjects.Add(view.Id, view);
        _renderPass.AddRenderer(SelectedStencilId, view);
        return;
      }

      if (!value && _selectedSceneObjects.Remove(view.Id))
      {
        _renderPass.RemoveRenderer(SelectedStencilId, view);
      }
    }

    private void OnIsHoveredChanged(SceneObjectView view, bool value)
    {
      // Same rule again, applied to the hovered layer.
      if (value && !_hoveredSceneObjects.ContainsKey(view.Id))
      {
        _hoveredSceneObjects.Add(view.Id, view);
        _renderPass.AddRenderer(HoveredStencilId, view);
        return;
      }

      if (!value && _hoveredSceneObjects.Remove(view.Id))
      {
        _renderPass.RemoveRenderer(HoveredStencilId, view);
      }
    }

    private void OnIsLaseredChanged(SceneObjectView view, bool value)
    {
      // Same rule again, applied to the lasered layer.
      if (value && !_laseredSceneObjects.ContainsKey(view.Id))
      {
        _laseredSceneObjects.Add(view.Id, view);
        _renderPass.AddRenderer(LaseredStencilId, view);
        return;
      }

      if (!value && _laseredSceneObjects.Remove(view.Id))
      {
        _renderPass.RemoveRenderer(LaseredStencilId, view);
      }
    }

    private void OnIsVisibleChanged(SceneObjectView view, bool value)
    {
      // The built-in path checks IsVisible each time it draws stencils. Only the universal path
      // needs layers marked dirty, because its layer command buffers fix visibility at the moment
      // they are recorded.
      if (_status == Statuses.BuiltInEnabled)
      {
        return; 
      }

      // A view can be in several states at once, so every layer holding it is marked.
      if (_highlightedSceneObjects.ContainsKey(view.Id))
      {
        _renderPass.MarkLayerAsDirty(HighlightStencilId);
      }

      if (_selectedSceneObjects.ContainsKey(view.Id))
      {
        _renderPass.MarkLayerAsDirty(SelectedStencilId);
      }

      if (_hoveredSceneObjects.ContainsKey(view.Id))
      {
        _renderPass.MarkLayerAsDirty(HoveredStencilId);
      }

      if (_laseredSceneObjects.ContainsKey(view.Id))
      {
        _renderPass.MarkLayerAsDirty(LaseredStencilId);
      }
    }

    [System.Serializable]
    public class Settings
    {
      /// <summary>
      /// Master switch: when false the manager tracks nothing and the image effect only copies the
      /// frame.
      /// </summary>
      public bool IsEnabled = true;
      public Color HighlightedFillColor;
      public Color HighlightedOutlineColor;
      public Color HoveredFillColor;
      public Color HoveredOutlineColor;
      public Color SelectedFillColor;
      public Color SelectedOutlineColor;
      public Color LaserFillColor;
      public Color LaserOutlineColor;
      public HighlightRenderPass.Settings HighlightRenderPass;
    }
  }
}

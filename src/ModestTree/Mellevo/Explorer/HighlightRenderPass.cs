/*
 * Draws outline-and-fill highlights. Each HighlightStencilLayer renders its views' meshes into a
 * single-channel stencil texture scaled by a per-platform quality factor, and the layers are
 * composited over the camera image in Order with the highlight material. In the universal route,
 * Execute runs a buffer that allocates the layer targets, then each layer's own buffer (rebuilt by
 * LateTick when dirty), then a final buffer that blits once per layer, writes back to the camera
 * target and releases the temporaries. In the built-in route, OnPreRender creates and draws the
 * layer textures directly, and ApplyImageEffect composites and then releases them.
 */
using System;
using System.Collections.Generic;
using ModestTree.Util;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace ModestTree.Mellevo.Explorer
{
  public class HighlightRenderPass : ScriptableRenderPass, IDisposable
  {
    /// <summary>
    /// Allocates one temporary target per layer under the layer's Id. It must run before the layer
    /// buffers, which draw into those targets.
    /// </summary>
    private readonly CommandBuffer _createRenderTexturesCommandBuffer;
    /// <summary>
    /// Composites each layer with the highlight material, copies the result back to the camera
    /// color target, and releases every temporary target, the layer targets included.
    /// </summary>
    private readonly CommandBuffer _finalBlitAndCleanupCommandBuffer;

    /// <summary>
    /// Lookup by shader property id. It is filled and emptied together with _orderedStencilLayers,
    /// which holds the same layers sorted by Order for drawing and compositing.
    /// </summary>
    private readonly Dictionary<int, HighlightStencilLayer> _stencilLayers = new();
    private readonly List<HighlightStencilLayer> _orderedStencilLayers = new();
    private readonly Settings _settings;
    /// <summary>
    /// Stencil size last computed by OnPreRender or UpdateCommandBuffer; ApplyImageEffect reads it
    /// to get the texel step.
    /// </summary>
    private RenderTextureDescriptor _stencilRenderTextureDescriptor;

    /// <summary>
    /// Camera target size the cached buffers were built for; a different size forces
    /// UpdateCommandBuffer to rebuild.
    /// </summary>
    private int _pixelWidth;
    private int _pixelHeight;
    /// <summary>
    /// Fraction of the camera's pixel size used for stencil textures. For example, 1920x1080 at 0.5
    /// gives 960x540, and FloorToInt rounds fractional results down.
    /// </summary>
    private float _qualityLevel;
    /// <summary>
    /// Set when a layer is added or removed and when the camera changes; cleared only after
    /// UpdateCommandBuffer rebuilds. Changes to a layer's views are tracked by the layer's own
    /// flag.
    /// </summary>
    private bool _isDirty;

    public HighlightRenderPass(Settings settings)
    {
      _settings = settings;

      _createRenderTexturesCommandBuffer = new CommandBuffer();
      _finalBlitAndCleanupCommandBuffer = new CommandBuffer();

      _createRenderTexturesCommandBuffer.name = "HighlightRenderPass - Create Textures";
      _finalBlitAndCleanupCommandBuffer.name = "HighlightRenderPass - Blit and Cleanup";

      switch (UnityPlatformHelper.CurrentPlatform) 
      {
        case UnityPlatformHelper.Platform.Windows:
          _qualityLevel = _settings.QualityLevelPc;
          break;
        case UnityPlatformHelper.Platform.Android:
        // Mac shares the Android quality value.
        case UnityPlatformHelper.Platform.Mac:
          _qualityLevel = _settings.QualityLevelAndroid;
          break;
        case UnityPlatformHelper.Platform.Ios:
          _qualityLevel = _settings.QualityLevelIos;
          break;
        case UnityPlatformHelper.Platform.Webgl:
          _qualityLevel = _settings.QualityLevelWebgl;
          break;
        case UnityPlatformHelper.Platform.Wsa:
          _qualityLevel = _settings.QualityLevelWsa;
          break;
        default:
          // Unlisted platforms fall back to the PC value and log a warning.
          _qualityLevel = _settings.QualityLevelPc;
          Log.Warn($"Quality Settings for Platform {UnityPlatformHelper.CurrentPlatform} missing.");
          break;
      }
    }

    public void Dispose()
    {
      foreach (var stencilLayer in _stencilLayers.Values)
      {
        stencilLayer.Dispose();
      }

      _stencilLayers.Clear();

      _createRenderTexturesCommandBuffer.Release();
      _finalBlitAndCleanupCommandBuffer.Release();
    }

    public void LateTick()
    {
      // Rebuilds only layers marked dirty since their last build; the universal Execute runs
      // whatever each layer buffer holds at that moment.
      foreach (var stencilLayer in _stencilLayers.Values)
      {
        stencilLayer.RebuildCommandBufferIfNeeded();
      }
    }

    public void AddLayer(string name, int order, Color outline, Color fill)
    {
      var newStencilLayer = new HighlightStencilLayer(name, order, outline, fill, _settings.RenderMaterial);

      // Dictionary.Add throws for a second layer with the same name, since equal names give equal
      // ids.
      _stencilLayers.Add(newStencilLayer.Id, newStencilLayer);
      _orderedStencilLayers.Add(newStencilLayer);
      // Keeps the list in ascending Order. List.Sort is not stable, so layers with equal Order may
      // end up in either order.
      _orderedStencilLayers.Sort((HighlightStencilLayer layer1, HighlightStencilLayer layer2) => layer1.Order.CompareTo(layer2.Order));

      // Forces the allocate and composite buffers to be rebuilt with the new layer included.
      _isDirty = true;
    }

    public void RemoveLayer(string name)
    {
      // Layers are keyed by PropertyToID of their name, so the same name finds the layer. An
      // unknown name removes nothing but still marks the pass dirty.
      var id = Shader.PropertyToID(name);
      if (_stencilLayers.Remove(id, out var layer))
      {
        _orderedStencilLayers.Remove(layer);
        layer.Dispose();
      }

      _isDirty = true;
    }

    public void AddRenderer(int id, SceneObjectView view)
    {
      // The indexer throws KeyNotFoundException for an id with no layer, so ids must come from a
      // layer name already added.
      _stencilLayers[id].AddRenderer(view);
    }

    public void RemoveRenderer(int id, SceneObjectView view)
    {
      _stencilLayers[id].RemoveRenderer(view);
    }

    public void MarkLayerAsDirty(int id)
    {
      _stencilLayers[id].MarkAsDirty();
    }

    public void CleanupRenderers()
    {
      // Empties every layer's view list but keeps the layers and their buffers. Each layer is
      // marked dirty, so its next rebuild records only the target clear.
      foreach (var stencilLayer in _stencilLayers)
      {
        stencilLayer.Value.CleanupRenderers();
      }
    }

    public void OnCameraChanged()
    {
      _isDirty = true;
    }

    /// <summary>
    /// Universal Render Pipeline
    /// </summary>
    public override void Execute(ScriptableRenderContext context, ref RenderingData renderingData)
    {
      // With no layers nothing is drawn and the buffers are not built.
      if (_orderedStencilLayers.Count <= 0)
      {
        return;
      }

      // The camera color target is both the first blit source and the final destination, so the
      // pass changes the camera image in place.
      UpdateCommandBuffer(
        renderingData.cameraData.renderer.cameraColorTargetHandle,
        renderingData.cameraData.cameraTargetDescriptor);

      // The order matters: targets are allocated, the layers draw into them, then the final buffer
      // reads and releases them.
      context.ExecuteCommandBuffer(_createRenderTexturesCommandBuffer);
      foreach (var stencilLayer in _orderedStencilLayers)
      {
        context.ExecuteCommandBuffer(stencilLayer.CommandBuffer);
      }
      context.ExecuteCommandBuffer(_finalBlitAndCleanupCommandBuffer);
    }

    /// <summary>
    /// Built-In Render Pipeline
    /// </summary>
    public void Execute(IMtCamera camera)
    {
      // A target texture is needed both for its size and to receive the result.
      if (_orderedStencilLayers.Count <= 0 || camera.TargetTexture == null)
      {
        return;
      }

      UpdateCommandBuffer(
        camera.TargetTexture,
        camera.TargetTexture.descriptor);

      Graphics.ExecuteCommandBuffer(_createRenderTexturesCommandBuffer);
      foreach (var stencilLayer in _orderedStencilLayers)
      {
        Graphics.ExecuteCommandBuffer(stencilLayer.CommandBuffer);
      }
      Graphics.ExecuteCommandBuffer(_finalBlitAndCleanupCommandBuffer);
    }

    public void OnPreRender(IMtCamera camera)
    {
      if (camera == null || camera.TargetTexture == null)
      {
        return;
      }

      // Recomputed on every call from the camera's current pixel size, using a single 8-bit
      // channel and no depth buffer.
      _stencilRenderTextureDescriptor = new RenderTextureDescriptor(
        Mathf.FloorToInt(camera.PixelWidth * _qualityLevel),
        Mathf.FloorToInt(camera.PixelHeight * _qualityLevel),
        RenderTextureFormat.R8,
        0,
        0);

      // RenderStencil switches the active target for each layer, so the previous target is saved
      // here and restored afterwards.
      var prevRenderTexture = RenderTexture.active;
      foreach (var stencilLayer in _orderedStencilLayers)
      {
        // Each call takes a new temporary texture that ApplyImageEffect releases, so each
        // OnPreRender needs a matching ApplyImageEffect.
        stencilLayer.CreateRenderTexture(_stencilRenderTextureDescriptor);
        RenderStencil(stencilLayer);
      }
      
      Graphics.SetRenderTarget(prevRenderTexture);
    }

    public void ApplyImageEffect(IMtCamera camera, RenderTexture source, RenderTexture destination)
    {
      // temp1 and temp2 are ping-pong targets. Layer 0 reads source and writes temp1, layer 1
      // reads temp1 and writes temp2, layer 2 writes temp1 again, and so on.
      var temp1 = camera.AllocateTempTexture();
      var temp2 = camera.AllocateTempTexture();
      temp1.name = "HighlightTemp1";
      temp2.name = "HighlightTemp2";

      var swap = true;
      // Size of one stencil texel in UV units, passed as _HIGHLIGHT_STENCIL_STEP; for example
      // (1/960, 1/540) for a 960x540 stencil.
      var test = new Vector2(
        1f / _stencilRenderTextureDescriptor.width,
        1f / _stencilRenderTextureDescriptor.height);

      for (var i = 0; i < _orderedStencilLayers.Count; i++)
      {        
        var blit1 = i == 0 ? source : swap ? temp2 : temp1; 
        var blit2 = swap ? temp1 : temp2;

        // Colors and stencil are set as global shader properties just before each blit, so the
        // highlight material sees the current layer's values.
        Shader.SetGlobalVector(Shader.PropertyToID("_HIGHLIGHT_STENCIL_OUTLINE_COLOR"), _orderedStencilLayers[i].Outline);
        Shader.SetGlobalVector(Shader.PropertyToID("_HIGHLIGHT_STENCIL_FILL_COLOR"), _orderedStencilLayers[i].Fill);
        Shader.SetGlobalTexture(Shader.PropertyToID("_HIGHLIGHT_STENCIL_TEXTURE"), _orderedStencilLayers[i].RenderTexture, RenderTextureSubElement.Color);
        Shader.SetGlobalVector(Shader.PropertyToID("_HIGHLIGHT_STENCIL_STEP"), test);
        Graphics.Blit(blit1, blit2, _settings.HighlightMaterial);

        swap = !swap;
      }

      // After the loop swap points away from the last written texture, so this picks the final
      // result. With no layers the camera image is copied as is.
      Graphics.Blit(_orderedStencilLayers.Count == 0 ? source : swap ? temp2 : temp1, destination);

      RenderTexture.ReleaseTemporary(temp1);
      RenderTexture.ReleaseTemporary(temp2);

      // These textures came from CreateRenderTexture in OnPreRender. Releasing them here leaves
      // each layer's RenderTexture null until the next OnPreRender.
      foreach (var stencilLayer in _orderedStencilLayers)
      {
        stencilLayer.ReleaseRenderTexture();
      }
    }

    private void RenderStencil(HighlightStencilLayer layer)
    {
      // Clearing to transparent black wipes the previous stencil. Only visible views are drawn,
      // one draw per submesh, with pass 0 of the render material set before the loop.
      Graphics.SetRenderTarget(layer.RenderTexture);
      GL.Clear(true, true, Color.clear);
      
      _settings.RenderMaterial.SetPass(0);
      
      foreach (var view in layer.Views)
      {
        if (!view.IsVisible)
        {
          continue;
        }
        
        foreach (var rendererView in view.RendererViews)
        {
          if (rendererView.Mesh == null)
          {
            continue;
          }
          
          for (var i = 0; i < rendererView.Mesh.subMeshCount; ++i)
          {
            rendererView.DrawMeshNow(i);
          }
        }
      }
    }
    
    /// <summary>
    /// Skips the rebuild when nothing is marked dirty and the target size is unchanged. Layer
    /// buffers are separate, so adding a view to a layer needs no rebuild here.
    /// </summary>
    private void UpdateCommandBuffer(RenderTargetIdentifier source, RenderTextureDescriptor renderTextureDescriptor)
    {
      if (!_isDirty && _pixelWidth == renderTextureDescriptor.width && _pixelHeight == renderTextureDescriptor.height)
      {
        return;
      }

      _pixelWidth = renderTextureDescriptor.width;
      _pixelHeight = renderTextureDescriptor.height;
      
      _stencilRenderTextureDescriptor = new RenderTextureDescriptor(
        Mathf.FloorToInt(_pixelWidth * _qualityLevel),
        Mathf.FloorToInt(_pixelHeight * _qualityLevel),
        RenderTextureFormat.R8,
        0,
        0);

      _createRenderTexturesCommandBuffer.Clear();
      foreach (var stencilLayer in _orderedStencilLayers)
      {
        // Allocating under the layer Id ties this target both to the layer buffer's
        // SetRenderTarget(Id) and to the SetGlobalTexture call below.
        _createRenderTexturesCommandBuffer.GetTemporaryRT(stencilLayer.Id, _stencilRenderTextureDescriptor, FilterMode.Bilinear);
      }

      var blit1 = Shader.PropertyToID("_HighlightBlit1");
      var blit2 = Shader.PropertyToID("_HighlightBlit2");

      _finalBlitAndCleanupCommandBuffer.Clear();
      // These composite targets are full camera size, unlike the scaled stencil targets.
      _finalBlitAndCleanupCommandBuffer.GetTemporaryRT(blit1, renderTextureDescriptor, FilterMode.Bilinear);
      _finalBlitAndCleanupCommandBuffer.GetTemporaryRT(blit2, renderTextureDescriptor, FilterMode.Bilinear);
      
      var swap = true;
      var test = new Vector2(
        1f / _stencilRenderTextureDescriptor.width, 
        1f / _stencilRenderTextureDescriptor.height);

      for (var i = 0; i < _orderedStencilLayers.Count; i++)
      {        
        // Same ping-pong as ApplyImageEffect: source goes to blit1 first, then the two temporaries
        // alternate.
        var blitFrom = i == 0 ? source : swap ? blit2 : blit1; 
        var blitTo = swap ? blit1 : blit2;

        _finalBlitAndCleanupCommandBuffer.SetGlobalVector(Shader.PropertyToID("_HIGHLIGHT_STENCIL_OUTLINE_COLOR"), _orderedStencilLayers[i].Outline);
        _finalBlitAndCleanupCommandBuffer.SetGlobalVector(Shader.PropertyToID("_HIGHLIGHT_STENCIL_FILL_COLOR"), _orderedStencilLayers[i].Fill);
        _finalBlitAndCleanupCommandBuffer.SetGlobalTexture(Shader.PropertyToID("_HIGHLIGHT_STENCIL_TEXTURE"), _orderedStencilLayers[i].Id);
        _finalBlitAndCleanupCommandBuffer.SetGlobalVector(Shader.PropertyToID("_HIGHLIGHT_STENCIL_STEP"), test);
        _finalBlitAndCleanupCommandBuffer.Blit(blitFrom, blitTo, _settings.HighlightMaterial);

        swap = !swap;
      }

      // After the loop, swap points away from the last written target. With three layers the
      // writes go blit1, blit2, blit1, and swap ends false, so blit1 is copied back.
      var resultBlit = swap ? blit2 : blit1;
      _finalBlitAndCleanupCommandBuffer.Blit(resultBlit, source);
      
      // The releases are recorded at the end of the same buffer that used the targets, so no
      // target stays allocated between executions.
      _finalBlitAndCleanupCommandBuffer.ReleaseTemporaryRT(blit1);
      _finalBlitAndCleanupCommandBuffer.ReleaseTemporaryRT(blit2);
      foreach (var stencilLayer in _orderedStencilLayers)
      {
        _finalBlitAndCleanupCommandBuffer.ReleaseTemporaryRT(stencilLayer.Id);
      }

      _isDirty = false;
    }

    [Serializable]
    public class Settings
    {
      /// <summary>
      /// HighlightMaterial composites one layer per blit, and RenderMaterial draws the stencil
      /// meshes.
      /// </summary>
      public Material HighlightMaterial;
      public Material RenderMaterial;
      /// <summary>
      /// Per-platform scale factors for stencil resolution; the constructor picks one of them.
      /// </summary>
      public float QualityLevelPc;
      public float QualityLevelAndroid;
      public float QualityLevelIos;
      public float QualityLevelWebgl;
      public float QualityLevelWsa;
    }

    /// <summary>
    /// Owns one state's view list and the command buffer that draws those views into the target
    /// named by Id.
    /// </summary>
    public class HighlightStencilLayer : IDisposable
    {
      public string Name { get; private set; }
      public int Id { get; private set; }
      public int Order { get; private set; }
      public Color Fill { get; private set; }
      public Color Outline { get; private set; }

      public CommandBuffer CommandBuffer => _commandBuffer;
      public RenderTexture RenderTexture => _renderTexture;
      public List<SceneObjectView> Views => _views; 

      private readonly CommandBuffer _commandBuffer;
      private readonly Material _renderMaterial;
      private readonly List<SceneObjectView> _views = new();

      private RenderTexture _renderTexture;
      /// <summary>
      /// Starts true, so the first LateTick records the buffer.
      /// </summary>
      private bool _isDirty = true;

      public HighlightStencilLayer(string name, int order, Color outline, Color fill, Material renderMaterial)
      {
        Name = name;
        Order = order;
        Outline = outline;
        Fill = fill;
        Id = Shader.PropertyToID(Name);
        _commandBuffer = new CommandBuffer();
        _commandBuffer.name = $"HighlightRenderPass - Stencil: '{Id}' - '{Name}'";
        _renderMaterial = renderMaterial;
      }

      public void Dispose()
      {
        _commandBuffer.Release();
      }

      public void RebuildCommandBufferIfNeeded()
      {
        if (!_isDirty)
        {
          return;
        }

        // Visibility is checked while recording, so a view whose visibility changes later is drawn
        // as recorded until the layer is marked dirty again.
        _commandBuffer.Clear();
        _commandBuffer.SetRenderTarget(Id);
        _commandBuffer.ClearRenderTarget(true, true, Color.clear);
        foreach (var view in _views)
        {
          if (!view.IsVisible)
          {
            continue;
          }

          foreach (var rendererView in view.RendererViews)
          {
            if (rendererView.Mesh == null)
            {
              continue;
            }

            for (var i = 0; i < rendererView.Mesh.subMeshCount; ++i)
            {
              _commandBuffer.DrawRenderer(rendererView.Renderer, _renderMaterial, i);
            }
          }
        }

        _isDirty = false;
      }
      
      public void AddRenderer(SceneObjectView view)
      {
        // There is no duplicate check here, so a view added twice would be drawn twice; the
        // manager's per-state dictionaries prevent that.
        _views.Add(view);
        _isDirty = true;
      }

      public void RemoveRenderer(SceneObjectView view)
      {
        // Removes only the first occurrence of the view.
        _views.Remove(view);
        _isDirty = true;
      }

      public void MarkAsDirty()
      {
        _isDirty = true;
      }

      public void CleanupRenderers()
      {
        _views.Clear();
        _isDirty = true;
      }

      public void CreateRenderTexture(RenderTextureDescriptor descriptor)
      {
        // Temporary texture sized by the given descriptor; each call must be paired with
        // ReleaseRenderTexture.
        _renderTexture = RenderTexture.GetTemporary(descriptor);
        _renderTexture.filterMode = FilterMode.Bilinear;
        _renderTexture.name = Name;
      }

      public void ReleaseRenderTexture()
      {
        RenderTexture.ReleaseTemporary(_renderTexture);
        _renderTexture = null;
      }
    }
  }
}

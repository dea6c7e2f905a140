/*
 * Draws outlines and fills over the camera image for scene objects that are hovered, highlighted,
 * selected or lasered. Change streams from each scene object view keep one renderer list per
 * category up to date, and only visible views are counted. Before each camera render, every list
 * is drawn into its own stencil texture, and the image effect then blends the four masks over the
 * frame one after another. The stencil textures are sized from the camera output and rebuilt when
 * its format flags change or the camera is replaced. Enabling or disabling highlights rebuilds the
 * lists or drops them.
 */
using System;
using System.Collections.Generic;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;
using Debug = UnityEngine.Debug;

namespace ModestTree.Mellevo.Explorer
{
	public class SinglePassHighlightManager : DisposableCollectorBase, IInitializable, ICameraImageEffect, IHighlightManager
	{
		private readonly SceneManager _sceneManager;
		private readonly Settings _settings;
		
		/// <summary>
		/// Keyed by view id so a view's renderers enter each category at most once; the matching
		/// renderer list below is what actually gets drawn.
		/// </summary>
		private readonly Dictionary<Pid, SceneObjectView> _highlightedSceneObjects = new Dictionary<Pid, SceneObjectView>();
		private readonly Dictionary<Pid, SceneObjectView> _selectedSceneObjects = new Dictionary<Pid, SceneObjectView>();
		private readonly Dictionary<Pid, SceneObjectView> _hoveredSceneObjects = new Dictionary<Pid, SceneObjectView>();
		private readonly Dictionary<Pid, SceneObjectView> _laseredSceneObjects = new Dictionary<Pid, SceneObjectView>();
		private readonly List<RendererView> _highlightedObjects = new List<RendererView>();
		private readonly List<RendererView> _selectedObjects = new List<RendererView>();
		private readonly List<RendererView> _hoveredObjects = new List<RendererView>();
		private readonly List<RendererView> _laseredObjects = new List<RendererView>();

		private readonly CompositeDisposable _subscriptions = new CompositeDisposable();
		private RenderTextureDescriptor? _descriptor;
		private Material _blitMaterial;
		private Material _renderMaterial;
		private IMtCamera _camera;
		private RenderTexture _isHighlightedStencilTex;
		private RenderTexture _isSelectedStencilTex;
		private RenderTexture _isHoveredStencilTex;
		private RenderTexture _isLaseredStencilTex;
		private bool _isEnabled = true;
		public bool IsSelectionHighlightEnabled { get; set; }

		public SinglePassHighlightManager(
			SceneManager sceneManager,
			Settings settings)
		{
			_sceneManager = sceneManager;
			_settings = settings;
		}

		public void Initialize()
		{
			_blitMaterial = new Material(_settings.HighlightBlitShader);
			_blitMaterial.hideFlags = HideFlags.DontSave;
			_renderMaterial = new Material(_settings.HighlightRenderShader);
			_renderMaterial.hideFlags = HideFlags.DontSave;
			
			// These subscriptions are added to the instance itself rather than _subscriptions, so
			// Cleanup leaves them alone and they end only with Dispose.
			_sceneManager.SceneCamera.Subscribe(OnSceneCameraChanged).AddTo(this);
			_sceneManager.HighlightsEnabled.Subscribe(OnHighlightsEnabledChanged).AddTo(this);
		}

		public override void Dispose()
		{
			// Cleanup runs first so stream subscriptions and stencil textures are released before
			// the camera is detached and the materials are destroyed.
			Cleanup();

			if (_camera != null)
			{
				_camera.BeforeRender -= OnBeforeRender;
				_camera.RemoveImageEffect(this);
				_camera = null;
			}
			if (_blitMaterial != null)
			{
				UnityEngine.Object.Destroy(_blitMaterial);
				_blitMaterial = null;
			}
			if (_renderMaterial != null)
			{
				UnityEngine.Object.Destroy(_renderMaterial);
				_renderMaterial = null;
			}

			base.Dispose();
		}

		public void Reinitialize()
		{
			// Clearing first keeps a second call from stacking duplicate subscriptions on the same
			// views.
			Cleanup();
			if (!_isEnabled || !_settings.IsEnabled)
			{
				return;
			}
			for (var i = 0; i < _sceneManager.SceneObjectViews.Count; i++)
			{
				var view = _sceneManager.SceneObjectViews[i];
				// Each lambda captures its own view, because the variable is declared inside the
				// loop body.
				view.IsHighlightedChangedStream.Subscribe(value => OnIsHighlightedChanged(view, value)).AddTo(_subscriptions);
				view.IsSelectedChangedStream.Subscribe(value => OnIsSelectedChanged(view, value)).AddTo(_subscriptions);
				view.IsHoveredChangedStream.Subscribe(value => OnIsHoveredChanged(view, value)).AddTo(_subscriptions);
				view.IsLaseredChangedStream.Subscribe(value => OnIsLaseredChanged(view, value)).AddTo(_subscriptions);
				view.IsVisibleChangedStream.Subscribe(value => OnIsVisibleChanged(view, value)).AddTo(_subscriptions);
			}
		}

		public void Cleanup()
		{
			_subscriptions.Clear();
			_highlightedSceneObjects.Clear();
			_selectedSceneObjects.Clear();
			_hoveredSceneObjects.Clear();
			_laseredSceneObjects.Clear();
			_highlightedObjects.Clear();
			_selectedObjects.Clear();
			_hoveredObjects.Clear();
			_laseredObjects.Clear();
			CleanupTextures();
		}

		/// <summary>
		/// Passes the frame straight through while disabled or before stencil textures exist;
		/// otherwise it blends the masks in four passes.
		/// </summary>
		public void ApplyImageEffect(RenderTexture source, RenderTexture destination)
		{
			if (!_settings.IsEnabled || !_isEnabled || !_descriptor.HasValue)
			{
				Graphics.Blit(source, destination);
			}
			else
			{
				// The two temporaries ping-pong: source to temp1, temp1 to temp2, temp2 to temp1,
				// temp1 to destination. Each pass draws over the previous result, so lasered is
				// applied last and sits on top where masks overlap.
				var tempTex = RenderTexture.GetTemporary(source.descriptor);
				var tempTex2 = RenderTexture.GetTemporary(source.descriptor);
				tempTex.name = "HighlightTemp1";
				tempTex2.name = "HighlightTemp2";

				RenderFinal(source, tempTex, _isHoveredStencilTex, _settings.HoveredOutlineColor, _settings.HoveredFillColor);
				RenderFinal(tempTex, tempTex2, _isHighlightedStencilTex, _settings.HighlightedOutlineColor, _settings.HighlightedFillColor);
				RenderFinal(tempTex2, tempTex, _isSelectedStencilTex, _settings.SelectedOutlineColor, _settings.SelectedFillColor);
				RenderFinal(tempTex, destination, _isLaseredStencilTex, _settings.LaserOutlineColor, _settings.LaserFillColor);

				RenderTexture.ReleaseTemporary(tempTex2);
				RenderTexture.ReleaseTemporary(tempTex);
			}

			// Textures are allocated after the frame is drawn. On the first frame, or after
			// CleanupTextures, the image passes through unhighlighted and the masks appear from
			// the next frame. Only the format flags are compared, so only a flags change or a
			// cleanup triggers a rebuild.
			if (!_descriptor.HasValue || _descriptor.Value.flags != source.descriptor.flags)
			{
				CleanupTextures();

				// The stencil textures copy the source descriptor, so they share its size, format
				// and slice count. That is what lets RenderStencil write a second slice for the
				// right eye.
				var desc = source.descriptor;
				desc.width = source.descriptor.width;
				desc.height = source.descriptor.height;
				_descriptor = desc;
				_isHoveredStencilTex = new RenderTexture(_descriptor.Value);
				_isHoveredStencilTex.name = "HoveredStencilTex";
				_isHoveredStencilTex.Create();
				_isHighlightedStencilTex = new RenderTexture(_descriptor.Value);
				_isHighlightedStencilTex.name = "HighlightedStencilTex";
				_isHighlightedStencilTex.Create();
				_isSelectedStencilTex = new RenderTexture(_descriptor.Value);
				_isSelectedStencilTex.name = "SelectedStencilTex";
				_isSelectedStencilTex.Create();
				_isLaseredStencilTex = new RenderTexture(_descriptor.Value);
				_isLaseredStencilTex.name = "LaseredStencilTex";
				_isLaseredStencilTex.Create();
			}
		}

		private void CleanupTextures()
		{
			// Clearing the descriptor turns off both the blend passes and the stencil drawing
			// until ApplyImageEffect allocates new textures.
			_descriptor = null;
			if (_isHighlightedStencilTex != null)
			{
				UnityEngine.Object.Destroy(_isHighlightedStencilTex);
				_isHighlightedStencilTex = null;
			}
			if (_isSelectedStencilTex != null)
			{
				UnityEngine.Object.Destroy(_isSelectedStencilTex);
				_isSelectedStencilTex = null;
			}
			if (_isHoveredStencilTex != null)
			{
				UnityEngine.Object.Destroy(_isHoveredStencilTex);
				_isHoveredStencilTex = null;
			}
			if (_isLaseredStencilTex != null)
			{
				UnityEngine.Object.Destroy(_isLaseredStencilTex);
				_isLaseredStencilTex = null;
			}
		}
		
		private void OnBeforeRender()
		{
			if (!_settings.IsEnabled || !_isEnabled || !_descriptor.HasValue)
			{
				return;
			}
			
			// Both locals hold the same active target, and the active target is restored at the
			// end so the camera's own rendering is not redirected into a stencil texture.
			var previous = RenderTexture.active;
			var prevActive = RenderTexture.active;
			// The selected mask is cleared here on every frame because the RenderStencil call
			// below, which also clears, is skipped when selection highlighting is off. Without
			// this clear, the last selection mask would keep being blended.
			RenderTexture.active = _isSelectedStencilTex;
			GL.Clear(true, true, Color.clear);
			RenderTexture.active = prevActive;
			GL.PushMatrix();
			// Each call replaces the projection and view matrices; PushMatrix and PopMatrix
			// restore the GL matrices around all four calls.
			RenderStencil(_hoveredObjects, _isHoveredStencilTex);
			RenderStencil(_highlightedObjects, _isHighlightedStencilTex);
			if (IsSelectionHighlightEnabled)
			{
				RenderStencil(_selectedObjects, _isSelectedStencilTex);
			}
			RenderStencil(_laseredObjects, _isLaseredStencilTex);
			GL.PopMatrix();
			RenderTexture.active = previous;
		}

		/// <summary>
		/// One blend pass. The texel step is one pixel in UV units for the shader's neighbour
		/// sampling; for a 1920 by 1080 stencil it is 1/1920 ≈ 0.00052 by 1/1080 ≈ 0.00093.
		/// </summary>
		private void RenderFinal(RenderTexture sourceTex, RenderTexture destinationTex, RenderTexture stencilTex, Color outlineColor, Color fillColor)
		{
			Assert.IsNotNull(stencilTex);
			var texelSize = new Vector2();
			texelSize.x = 1.0f / stencilTex.width;
			texelSize.y = 1.0f / stencilTex.height;
			_blitMaterial.SetVector("_StencilStep", texelSize);
			_blitMaterial.SetTexture("_StencilTex", stencilTex);
			_blitMaterial.SetColor("_OutlineColor", outlineColor);
			_blitMaterial.SetColor("_HighlightColor", fillColor);
			Graphics.Blit(sourceTex, destinationTex, _blitMaterial);
		}

		private void RenderStencil(List<RendererView> views, RenderTexture targetTexture)
		{
			// Binds the render material once; every DrawMeshNow below draws with this pass into
			// the bound target.
			_renderMaterial.SetPass(0);
			Graphics.SetRenderTarget(targetTexture, 0, CubemapFace.Unknown, 0);
			// Slice 0 is drawn with the left eye's non-jittered projection and view.
			GL.LoadProjectionMatrix(_camera.UnityCamera.GetStereoNonJitteredProjectionMatrix(Camera.StereoscopicEye.Left));
			GL.modelview = _camera.UnityCamera.GetStereoViewMatrix(Camera.StereoscopicEye.Left);
			GL.Clear(true, true, Color.clear);
			foreach (var view in views)
			{
				view.DrawMeshNow();
			}
			// Outside the editor, the same renderers are drawn a second time into slice 1 with the
			// right eye's matrices. In the editor, only slice 0 is written.
			if (!UnityPlatformHelper.IsEditor)
			{
				var mtrx = _camera.UnityCamera.GetStereoNonJitteredProjectionMatrix(Camera.StereoscopicEye.Right);
				// Unity's Matrix4x4 index 12 is row 0, column 3, so the right-eye projection's x
				// translation is shifted by the camera's stereo separation.
				mtrx[12] -= _camera.UnityCamera.stereoSeparation;
				Graphics.SetRenderTarget(targetTexture, 0, CubemapFace.Unknown, 1);
				GL.LoadProjectionMatrix(mtrx);
				GL.modelview = _camera.UnityCamera.GetStereoViewMatrix(Camera.StereoscopicEye.Right);
				GL.Clear(true, true, Color.clear);
				foreach (var view in views)
				{
					view.DrawMeshNow();
				}
			}
			
		}

		private void OnSceneCameraChanged(IMtCamera camera)
		{
			// The old camera's stencil textures are dropped because they were sized from its
			// output; the new camera's first ApplyImageEffect allocates fresh ones.
			if (_camera != null)
			{
				_camera.BeforeRender -= OnBeforeRender;
				_camera.RemoveImageEffect(this);
				CleanupTextures();
			}
			_camera = camera;
			if (_camera != null)
			{
				_camera.BeforeRender += OnBeforeRender;
				_camera.AddImageEffect(this);
			}
		}

		private void OnHighlightsEnabledChanged(bool enabled)
		{
			// Repeated values are ignored. Enabling is refused while Settings.IsEnabled is false,
			// so _isEnabled stays false and no subscriptions are made.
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

		private void OnIsHighlightedChanged(SceneObjectView view, bool value)
		{
			// Renderers are added only when the view is visible and not already tracked. A hidden
			// view that becomes highlighted is picked up later by OnIsVisibleChanged.
			if (value && view.IsVisible && !_highlightedSceneObjects.ContainsKey(view.Id))
			{
				_highlightedSceneObjects.Add(view.Id, view);
				for (var i = 0; i < view.RendererViews.Count; i++)
				{
					_highlightedObjects.Add(view.RendererViews[i]);
				}
			}
			else if (!value && _highlightedSceneObjects.Remove(view.Id))
			{
				for (var i = 0; i < view.RendererViews.Count; i++)
				{
					_highlightedObjects.Remove(view.RendererViews[i]);
				}
			}
		}
		
		private void OnIsSelectedChanged(SceneObjectView view, bool value)
		{
			if (value && view.IsVisible && !_selectedSceneObjects.ContainsKey(view.Id))
			{
				_selectedSceneObjects.Add(view.Id, view);
				for (var i = 0; i < view.RendererViews.Count; i++)
				{
					_selectedObjects.Add(view.RendererViews[i]);
				}
			}
			else if (!value && _selectedSceneObjects.Remove(view.Id))
			{
				for (var i = 0; i < view.RendererViews.Count; i++)
				{
					_selectedObjects.Remove(view.RendererViews[i]);
				}
			}
		}
		
		private void OnIsHoveredChanged(SceneObjectView view, bool value)
		{
			if (value && view.IsVisible && !_hoveredSceneObjects.ContainsKey(view.Id))
			{
				_hoveredSceneObjects.Add(view.Id, view);
				for (var i = 0; i < view.RendererViews.Count; i++)
				{
					_hoveredObjects.Add(view.RendererViews[i]);
				}
			}
			else if (!value && _hoveredSceneObjects.Remove(view.Id))
			{
				for (var i = 0; i < view.RendererViews.Count; i++)
				{
					_hoveredObjects.Remove(view.RendererViews[i]);
				}
			}
		}
		
		private void OnIsLaseredChanged(SceneObjectView view, bool value)
		{
			if (value && view.IsVisible && !_laseredSceneObjects.ContainsKey(view.Id))
			{
				_laseredSceneObjects.Add(view.Id, view);
				for (var i = 0; i < view.RendererViews.Count; i++)
				{
					_laseredObjects.Add(view.RendererViews[i]);
				}
			}
			else if (!value && _laseredSceneObjects.Remove(view.Id))
			{
				for (var i = 0; i < view.RendererViews.Count; i++)
				{
					_laseredObjects.Remove(view.RendererViews[i]);
				}
			}
		}

		private void OnIsVisibleChanged(SceneObjectView view, bool value)
		{
			// On becoming visible, the view's current flags are re-read and any category it
			// already belongs to is filled in. On becoming hidden, the view is dropped from every
			// category whatever its flags, so hidden objects never draw a mask.
			if (value)
			{
				if (view.IsHighlighted && !_highlightedSceneObjects.ContainsKey(view.Id))
				{
					_highlightedSceneObjects.Add(view.Id, view);
					for (var i = 0; i < view.RendererViews.Count; i++)
					{
						_highlightedObjects.Add(view.RendererViews[i]);
					}
				}
				if (view.IsSelected && !_selectedSceneObjects.ContainsKey(view.Id))
				{
					_selectedSceneObjects.Add(view.Id, view);
					for (var i = 0; i < view.RendererViews.Count; i++)
					{
						_selectedObjects.Add(view.RendererViews[i]);
					}
				}
				if (view.IsHovered && !_hoveredSceneObjects.ContainsKey(view.Id))
				{
					_hoveredSceneObjects.Add(view.Id, view);
					for (var i = 0; i < view.RendererViews.Count; i++)
					{
						_hoveredObjects.Add(view.RendererViews[i]);
					}
				}
				if (view.IsLasered && !_laseredSceneObjects.ContainsKey(view.Id))
				{
					_laseredSceneObjects.Add(view.Id, view);
					for (var i = 0; i < view.RendererViews.Count; i++)
					{
						_laseredObjects.Add(view.RendererViews[i]);
					}
				}
			}
			else
			{
				if (_highlightedSceneObjects.Remove(view.Id))
				{
					for (var i = 0; i < view.RendererViews.Count; i++)
					{
						_highlightedObjects.Remove(view.RendererViews[i]);
					}
				}
				if (_hoveredSceneObjects.Remove(view.Id))
				{
					for (var i = 0; i < view.RendererViews.Count; i++)
					{
						_hoveredObjects.Remove(view.RendererViews[i]);
					}
				}
				if (_selectedSceneObjects.Remove(view.Id))
				{
					for (var i = 0; i < view.RendererViews.Count; i++)
					{
						_selectedObjects.Remove(view.RendererViews[i]);
					}
				}
				if (_laseredSceneObjects.Remove(view.Id))
				{
					for (var i = 0; i < view.RendererViews.Count; i++)
					{
						_laseredObjects.Remove(view.RendererViews[i]);
					}
				}
			}
		}

		[Serializable]
		public class Settings
		{
			public Shader HighlightRenderShader;
			public Shader HighlightBlitShader;
			public Color HighlightedFillColor;
			public Color HighlightedOutlineColor;
			public Color HoveredFillColor;
			public Color HoveredOutlineColor;
			public Color SelectedFillColor;
			public Color SelectedOutlineColor;
			public Color LaserFillColor;
			public Color LaserOutlineColor;
			/// <summary>
			/// If false, highlighting stays off: Reinitialize subscribes to nothing, and the render
			/// paths return or pass the image through.
			/// </summary>
			public bool IsEnabled = true;
		}
	}
}

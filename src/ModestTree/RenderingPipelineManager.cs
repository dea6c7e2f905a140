/*
 * Tracks which render pipeline is active, exposes it as a reactive value and switches the graphics
 * settings' default pipeline asset. Initialize subscribes to Unity's pipeline created and disposed
 * events and records the starting default asset, and Dispose unsubscribes them, so the two must
 * bracket use. UpdatePipeline sets the asset and the type directly, and the event handlers
 * overwrite the type when Unity actually creates or disposes a pipeline instance.
 */
using System;
using UniRx;
using UnityEngine;
using UnityEngine.Rendering;
using Zenject;

namespace ModestTree
{
    public enum RenderPipelineType
    {
        BuiltIn,
        Universal,
        HighDefinition,
        Custom,
    }

    public class RenderingPipelineManager : IInitializable, IDisposable
    {
        /// <summary>
        /// Starts as BuiltIn until UpdatePipeline or a pipeline event sets it.
        /// </summary>
        private readonly ReactiveProperty<RenderPipelineType> _activePipelineType = new ReactiveProperty<RenderPipelineType>(RenderPipelineType.BuiltIn);

        public RenderPipelineType ActivePipeline
        {
            get { return _activePipelineType.Value; }
        }

        public IObservableRx<RenderPipelineType> RenderPipelineChangedStream
        {
            get { return _activePipelineType; }
        }

        private RenderPipeline _activePipeline;

        private RenderPipelineAsset _defaultAsset;
        private RenderPipelineAsset _currentAsset;

        public void Initialize()
        {
            RenderPipelineManager.activeRenderPipelineCreated += RenderPipelineCreated;
            RenderPipelineManager.activeRenderPipelineDisposed += RenderPipelineDisposed;

            // Captured once here, so ResetPipelineToDefault restores the asset set before any
            // UpdatePipeline call; without Initialize it restores null.
            _defaultAsset = GraphicsSettings.defaultRenderPipeline;

            Assert.IsNull(QualitySettings.renderPipeline, "Using quality settings to set render pipeline is not supported");

            Log.Info("[RenderPipeline] Render Pipeline configs, "
                     + $"Default: '{GraphicsSettings.defaultRenderPipeline}', "
                     + $"Active: '{RenderPipelineManager.currentPipeline}'");
        }

        public void Dispose()
        {
            RenderPipelineManager.activeRenderPipelineCreated -= RenderPipelineCreated;
            RenderPipelineManager.activeRenderPipelineDisposed -= RenderPipelineDisposed;
        }

        /// <summary>
        /// Changes only the asset; the reported type follows when the created or disposed events
        /// fire.
        /// </summary>
        public void ResetPipelineToDefault()
        {
            GraphicsSettings.defaultRenderPipeline = _defaultAsset;
        }

        public void UpdatePipeline(string pipelineAssetType, RenderPipelineAsset pipelineAsset)
        {
            Assert.IsNull(QualitySettings.renderPipeline, "Modifying quality settings render pipeline is unsupported");

            Log.Info($"[RenderPipeline] Changing render pipeline to '{pipelineAssetType}' for '{pipelineAsset}'");

            // Only null, the empty string and the exact text "UniversalRenderPipelineAsset" are
            // accepted; any other string throws before settings change, and for the empty case
            // pipelineAsset is ignored.
            switch (pipelineAssetType)
            {
                case "":
                case null:
                    GraphicsSettings.defaultRenderPipeline = null;
                    _activePipelineType.Value = RenderPipelineType.BuiltIn;
                    break;
                case "UniversalRenderPipelineAsset":
                    GraphicsSettings.defaultRenderPipeline = pipelineAsset;
                    _activePipelineType.Value = RenderPipelineType.Universal;
                    break;
                default:
                    throw Assert.CreateException("Unknown scriptable render pipeline type '" + pipelineAssetType + "'");
            }
        }

        private void RenderPipelineCreated()
        {
            _activePipeline = RenderPipelineManager.currentPipeline;

            Log.Info($"[RenderPipeline] Instance of render pipeline created: '{_activePipeline}'");

            // Any non-null instance is reported as Universal, whatever its actual class.
            if (_activePipeline == null)
            {
                _activePipelineType.Value = RenderPipelineType.BuiltIn;
            }
            else
            {
                _activePipelineType.Value = RenderPipelineType.Universal;
            }
        }

        private void RenderPipelineDisposed()
        {
            Log.Info($"[RenderPipeline] Instance of render pipeline disposed: '{_activePipeline}'");

            // Cleared so later log lines do not name the disposed instance.
            _activePipeline = null;
            _activePipelineType.Value = RenderPipelineType.BuiltIn;
        }
    }
}

/*
 * Loads and holds handles for the image and audio assets that published states reference, so they
 * are in memory before the player starts. PreloadAllAssets walks the master state and then each
 * state in list order. PreloadAssetsForState collects file keys from audio, image, hit point and
 * scene object changes. The non-generic PreloadAsset chooses a content type from the asset
 * manager, and the generic one loads, waits and records the handle. Loads are awaited one at a
 * time. Handles stay alive in the dictionary until Dispose releases them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerAssetPreloader : IDisposable
    {
        /// <summary>
        /// Keyed by asset Guid, and each entry owns its handle. It also serves as the duplicate
        /// check, so a key referenced by several states or actions is loaded only once.
        /// </summary>
        private readonly Dictionary<Guid, IAssetHandle> _preloadedAssets = new Dictionary<Guid, IAssetHandle>();
        private readonly AsyncProcessor _asyncProcessor;
        private readonly IAssetManager _assetManager;

        public ExplorerAssetPreloader(AsyncProcessor asyncProcessor, IAssetManager assetManager)
        {
            _asyncProcessor = asyncProcessor;
            _assetManager = assetManager;
        }

        /// <summary>
        /// Disposes every held handle and then clears the map, so a later preload run starts empty
        /// and loads everything again.
        /// </summary>
        public void Dispose()
        {
            foreach (var asset in _preloadedAssets.Values)
            {
                asset.Dispose();
            }
            _preloadedAssets.Clear();
        }

        /// <summary>
        /// Each await finishes before the next state starts. A load exception therefore propagates
        /// out of here, later states are not preloaded, and handles already added stay in the
        /// dictionary until Dispose.
        /// </summary>
        public async Task PreloadAllAssets(PublishData publishData)
        {
            Log.Info("Preloading Assets");
            await PreloadAssetsForState(publishData.MasterStateData);

            foreach (var state in publishData.States)
            {
                await PreloadAssetsForState(state);
            }
            Log.Info("Preload Complete. Loaded '{0}' assets.", _preloadedAssets.Count);
        }

        private async Task PreloadAssetsForState(StateData stateData)
        {
            // A null state is logged and skipped rather than thrown, so one missing entry does not
            // stop the remaining states.
            if (stateData == null)
            {
                Log.Error("Trying to preload assets on a null state.");
                return;
            }
            // AUDIO
            if (stateData.AudioAssetKey != null)
            {
                await PreloadAsset(stateData.AudioAssetKey.Value);
            }

            if (stateData.AudioChanges != null)
            {
                foreach (var action in stateData.AudioChanges)
                {
                    if (action.FileId != null)
                    {
                        await PreloadAsset(action.FileId.Value);
                    }
                }
            }

            // IMAGE
            if (stateData.ImageChanges != null)
            {
                foreach (var action in stateData.ImageChanges)
                {
                    if (action.FileId != null)
                    {
                        await PreloadAsset(action.FileId.Value);
                    }
                }
            }

            // HIT POINT
            if (stateData.HitPointChanges != null)
            {
                foreach (var action in stateData.HitPointChanges)
                {
                    if (action.BackgroundFileId != null)
                    {
                        await PreloadAsset(action.BackgroundFileId.Value);
                    }

                    // ActionData is checked before its FileId because either one may be absent.
                    if (action.ActionData != null && action.ActionData.FileId != null)
                    {
                        await PreloadAsset(action.ActionData.FileId.Value);
                    }
                }
            }

            // SCENE OBJECT CHANGES
            if (stateData.SceneObjectChanges != null)
            {
                foreach (var action in stateData.SceneObjectChanges)
                {
                    if (action.FileId != null)
                    {
                        await PreloadAsset(action.FileId.Value);
                    }

                    if (action.ActionData != null && action.ActionData.FileId != null)
                    {
                        await PreloadAsset(action.ActionData.FileId.Value);
                    }
                }
            }
        }

        private async Task PreloadAsset(Guid assetKey)
        {
            // Content types other than the listed image and audio ones match no case, so those
            // keys are not preloaded at all.
            switch (_assetManager.GetContentType(assetKey))
            {
                case MtFileTypes.Image2d:
                case MtFileTypes.Illustration:
                case MtFileTypes.Thumbnail:
                    await PreloadAsset<Texture2D>(assetKey);
                    break;
                case MtFileTypes.Audio:
                    await PreloadAsset<AudioClip>(assetKey);
                    break;
            }
        }

        private async Task PreloadAsset<T>(Guid assetKey)
        {
            // An empty Guid or a key that is already held returns without loading. For example,
            // the same audio key in two states produces one Load call.
            if (assetKey == Guid.Empty || _preloadedAssets.ContainsKey(assetKey))
            {
                return;
            }
            var assetHandle = _assetManager.Load<T>(assetKey);
            // Waits through the async processor on the handle's IsLoading value before the load
            // result is inspected.
            await _asyncProcessor.ProcessAsync(() => !assetHandle.IsLoading.Value);
            if (assetHandle.LoadException.Value != null)
            {
                // A failed load throws with the underlying exception attached. The handle is not
                // recorded and so is never disposed here.
                throw Assert.CreateException(assetHandle.LoadException.Value, "Unable to load asset: '{0}'", assetHandle.LoadException.Value.Message);
            }
            _preloadedAssets.Add(assetKey, assetHandle);
        }
    }
}

/*
 * Loads asset handles ahead of use and keeps them referenced. PreloadAllAssets walks the master
 * state and each published state, collecting skybox, hit point image and text layer media, scene
 * object media and sound media keys. The public PreloadAsset picks the load type from the file
 * entry, and the generic overload loads the asset, waits for it and caches the handle by key.
 * Handles stay referenced until Dispose releases them all, so each key is cached once per
 * preloader lifetime.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerAssetPreloader : IDisposable
    {
        private readonly AsyncProcessor _asyncProcessor;
        private readonly IAssetManager _assetManager;

        /// <summary>
        /// Keyed by asset id alone, so the first load type requested for a key wins: a key
        /// preloaded as a Texture2D is not loaded again as a Sprite. Failed loads are stored too
        /// and are not retried.
        /// </summary>
        private readonly Dictionary<Guid, IAssetHandle> _preloadedAssets = new Dictionary<Guid, IAssetHandle>();

        public ExplorerAssetPreloader(AsyncProcessor asyncProcessor, IAssetManager assetManager)
        {
            _asyncProcessor = asyncProcessor;
            _assetManager = assetManager;
        }

        public void Dispose()
        {
            // Disposes every cached handle, including ones whose load failed, then empties the
            // cache so later preloads load again.
            foreach (var assetHandle in _preloadedAssets.Values)
            {
                assetHandle.Dispose();
            }
            _preloadedAssets.Clear();
        }

        public async Task PreloadAllAssets(PublishData publishData, CancellationToken token)
        {
            Log.Info("Preloading Assets");

            await PreloadAssetsForState(publishData.MasterStateData, token);

            // States are processed one at a time in list order after the master state; a null
            // entry is logged and skipped rather than stopping the walk.
            foreach (var stateData in publishData.States)
            {
                await PreloadAssetsForState(stateData, token);
            }

            Log.Info("Preload Complete. Loaded '{0}' assets.", _preloadedAssets.Count);
        }

        private async Task PreloadAssetsForState(StateData stateData, CancellationToken token)
        {
            if (stateData == null)
            {
                Log.Error("Trying to preload assets on a null state.");
                return;
            }

            if (stateData.SkyboxAssetKey.HasValue)
            {
                await PreloadAsset(stateData.SkyboxAssetKey.Value, false, token);
            }

            if (stateData.HitPointChanges != null)
            {
                foreach (var hitPoint in stateData.HitPointChanges.Values)
                {
                    foreach (var layerChange in hitPoint.LayerChanges)
                    {
                        // The image layer's own image is requested as a sprite, while its image
                        // action media is requested as a texture; text layers contribute only
                        // their action media.
                        if (layerChange is HitPointImageLayerChangeData imageLayerChange)
                        {
                            if (imageLayerChange.MediaSettings?.FileId != null)
                            {
                                await PreloadAsset(imageLayerChange.MediaSettings.FileId.Value, true,  token);
                            }

                            if (imageLayerChange.ImageActionData?.MediaSettings?.FileId != null)
                            {
                                await PreloadAsset(
                                    imageLayerChange.ImageActionData.MediaSettings.FileId.Value,
                                    false,
                                    token);
                            }
                        }
                        else if (layerChange is HitPointTextLayerChangeData textLayerChange)
                        {
                            if (textLayerChange.TextActionData?.MediaSettings?.FileId != null)
                            {
                                await PreloadAsset(
                                    textLayerChange.TextActionData.MediaSettings.FileId.Value,
                                    false,
                                    token);
                            }
                        }
                    }
                }
            }

            if (stateData.SceneObjectChanges != null)
            {
                foreach (var sceneObjectData in stateData.SceneObjectChanges.Values)
                {
                    if (sceneObjectData.MediaSettings?.FileId != null)
                    {
                        await PreloadAsset(
                            sceneObjectData.MediaSettings.FileId.Value,
                            false,
                            token);
                    }

                    if (sceneObjectData.ActionData?.MediaSettings?.FileId != null)
                    {
                        await PreloadAsset(
                            sceneObjectData.ActionData.MediaSettings.FileId.Value,
                            false,
                            token);
                    }
                }
            }

            if (stateData.SoundObjectChanges != null)
            {
                foreach (var soundObjectData in stateData.SoundObjectChanges.Values)
                {
                    if (soundObjectData.MediaSettings?.FileId != null)
                    {
                        await PreloadAsset(
                            soundObjectData.MediaSettings.FileId.Value,
                            false,
                            token);
                    }
                }
            }
        }

        public async Task PreloadAsset(Guid assetKey, bool imageAsSprite, CancellationToken token)
        {
            // An empty id is ignored silently, unlike an id with no file entry, which is logged.
            if (assetKey == Guid.Empty)
            {
                return;
            }

            var fileEntry = _assetManager.FindEntry(assetKey);

            if (fileEntry == null)
            {
                Log.Error("File entry with key '{0}' not found.", assetKey);
                return;
            }

            // Image, Jpeg, Png and Gif share one path; other file types are only warned about and
            // nothing is cached for them.
            switch (fileEntry.FileType)
            {
                case MtFileTypes.Image:
                case MtFileTypes.Jpeg:
                case MtFileTypes.Png:
                case MtFileTypes.Gif:
                {
                    if (imageAsSprite)
                    {
                        await PreloadAsset<UnityEngine.Sprite>(assetKey, token);
                    }
                    else
                    {
                        await PreloadAsset<UnityEngine.Texture2D>(assetKey, token);
                    }
                    break;
                }
                case MtFileTypes.Mp3:
                {
                    await PreloadAsset<UnityEngine.AudioClip>(assetKey, token);
                    break;
                }
                case MtFileTypes.Skybox:
                {
                    await PreloadAsset<SkyboxData>(assetKey, token);
                    break;
                }
                default:
                {
                    Log.Warn($"Unable to preload asset '{assetKey}' of type '{fileEntry.FileType}', missing type handling");
                    break;
                }
            }
        }

        private async Task PreloadAsset<T>(Guid assetKey, CancellationToken token)
        {
            if (assetKey == Guid.Empty)
            {
                return;
            }

            if (_preloadedAssets.ContainsKey(assetKey))
            {
                return;
            }

            var assetHandle = _assetManager.Load<T>(assetKey);

            // Polls until the handle stops loading; cancellation is checked only after that, so a
            // cancelled preload still waits for the load and then throws without caching the
            // handle.
            await _asyncProcessor.ProcessAsync(
                () => !assetHandle.IsLoading,
                blockMode: AsyncBlockModes.None);

            token.ThrowIfCancellationRequested();

            // A load error is logged but does not throw; the failed handle is still cached below.
            if (assetHandle.LoadException != null)
            {
                Log.Error("Preloading of asset '{0}' failed: {1}", assetKey, assetHandle.LoadException.Message);
            }

            _preloadedAssets.Add(assetKey, assetHandle);
        }
    }
}

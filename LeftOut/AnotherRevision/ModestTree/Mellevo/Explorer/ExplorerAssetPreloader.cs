/*
 * Loads and keeps asset handles for the media files a publish references, so they are loaded
 * before playback starts. PreloadAllAssets walks the master state and then each state in turn. For
 * each state, PreloadAssetsForState pulls file ids from hit point image and text layer changes,
 * scene object changes and sound object changes. The public PreloadAsset looks up each id's file
 * type through the asset manager and picks the Unity type to load. The generic overload starts the
 * load, waits until it finishes, and records the handle by key. Handles stay in the dictionary
 * until Dispose disposes and clears them.
 */
namespace ModestTree.Mellevo.Explorer
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using System.Threading;
    using ModestTree.Util;
    using UnityEngine;


    public class ExplorerAssetPreloader : IDisposable
    {
        readonly AsyncProcessor _asyncProcessor;
        readonly IAssetManager _assetManager;

        /// <summary>
        /// Handles keyed by asset id. A key already present is skipped on later requests, so an
        /// asset referenced by several states is loaded once. Handles whose load failed are stored
        /// too.
        /// </summary>
        readonly Dictionary<Guid, IAssetHandle> _preloadedAssets = new Dictionary<Guid, IAssetHandle>();

        public ExplorerAssetPreloader(AsyncProcessor asyncProcessor, IAssetManager assetManager)
        {
            _asyncProcessor = asyncProcessor;
            _assetManager = assetManager;
        }

        public void Dispose()
        {
            foreach (var asset in _preloadedAssets.Values)
            {
                asset.Dispose();
            }
            _preloadedAssets.Clear();
        }

        public async Task PreloadAllAssets(
            PublishData publishData, CancellationToken token)
        {
            Log.Info("Preloading Assets");
            // The master state is preloaded before the listed states. Every load is awaited in
            // sequence, so assets load one at a time.
            await PreloadAssetsForState(publishData.MasterStateData, token);

            foreach (var stateData in publishData.States)
            {
                await PreloadAssetsForState(stateData, token);
            }

            Log.Info("Preload Complete. Loaded '{0}' assets.", _preloadedAssets.Count);
        }


        async Task PreloadAssetsForState(StateData stateData, CancellationToken token)
        {
            // A null state is logged and skipped instead of throwing, so the remaining states
            // still preload.
            if (stateData == null)
            {
                Log.Error("Trying to preload assets on a null state.");
                return;
            }

            if(stateData.HitPointChanges != null)
            {
                foreach(var hitPointData in stateData.HitPointChanges.Values)
                {
                    foreach(var hitPointLayerData in hitPointData.LayerChanges)
                    {
                        // The image layer's own media is requested as a sprite (true), while media
                        // behind its action is requested as a non-sprite texture.
                        if(hitPointLayerData is HitPointImageLayerChangeData imageLayerChange)
                        {
                            if(imageLayerChange.MediaSettings?.FileId != null)
                            {
                                await PreloadAsset(
                                    imageLayerChange.MediaSettings.FileId.Value, true, token);
                            }
                            if(imageLayerChange.ImageActionData?.MediaSettings?.FileId != null)
                            {
                                await PreloadAsset(
                                    imageLayerChange.ImageActionData.MediaSettings.FileId.Value, false, token);
                            }
                        }
                        else if(hitPointLayerData is HitPointTextLayerChangeData textLayerChange)
                        {
                            if(textLayerChange.TextActionData?.MediaSettings?.FileId != null)
                            {
                                await PreloadAsset(
                                    textLayerChange.TextActionData.MediaSettings.FileId.Value, false, token);
                            }
                        }
                    }
                }
            }

            if(stateData.SceneObjectChanges != null)
            {
                foreach(var changeData in stateData.SceneObjectChanges.Values)
                {
                    if(changeData.MediaSettings?.FileId != null)
                    {
                        await PreloadAsset(
                            changeData.MediaSettings.FileId.Value, false, token);
                    }
                    if(changeData.ActionData?.MediaSettings?.FileId != null)
                    {
                        await PreloadAsset(
                            changeData.ActionData.MediaSettings.FileId.Value, false, token);
                    }
                }
            }

            if(stateData.SoundObjectChanges != null)
            {
                foreach(var changeData in stateData.SoundObjectChanges.Values)
                {
                    if(changeData.MediaSettings?.FileId != null)
                    {
                        await PreloadAsset(
                            changeData.MediaSettings.FileId.Value, false, token);
                    }
                }
            }
        }


        public async Task PreloadAsset(Guid assetKey, bool imageAsSprite, CancellationToken token)
        {
            // An empty id means no file is set, so it returns without logging.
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

            // Only Png, Jpg, Nii and Mp3 entries load anything. Any other file type falls through
            // the switch with no load and no log.
            switch (fileEntry.FileType)
            {
                case MtFileTypes.Png:
                case MtFileTypes.Jpg:
                case MtFileTypes.Nii:
                {
                    // The type is fixed by the first request for a key. For example, a png first
                    // requested with imageAsSprite true loads as a Sprite. A later request for the
                    // same id with false is skipped by the key check in the generic overload, so
                    // the stored handle remains the Sprite one.
                    if (imageAsSprite)
                    {
                        await PreloadAsset<Sprite>(assetKey, token);
                    }
                    else
                    {
                        await PreloadAsset<Texture2D>(assetKey, token);
                    }
                    break;
                }
                case MtFileTypes.Mp3:
                    await PreloadAsset<AudioClip>(assetKey, token);
                    break;
            }
        }

        async Task PreloadAsset<T>(Guid assetKey, CancellationToken token)
        {
            if (assetKey != Guid.Empty && !_preloadedAssets.ContainsKey(assetKey))
            {
                var assetHandle = _assetManager.Load<T>(assetKey);

                // Waits on the async processor until the handle stops loading. The token is
                // checked only after the wait, so cancellation does not interrupt an in-flight
                // load and throws before the handle is recorded.
                await _asyncProcessor.ProcessAsync(
                () => !assetHandle.IsLoading);
                token.ThrowIfCancellationRequested();

                // A failed load is only logged. Its handle is still added below, so that key is
                // not attempted again by this preloader.
                if (assetHandle.LoadException != null)
                {
                    Log.Error("Preloading of asset '{0}' failed: {1}", assetKey, assetHandle.LoadException.Message);
                }

                _preloadedAssets.Add(assetKey, assetHandle);
            }
        }
    }
}

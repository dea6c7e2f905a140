/*
 * Resolves a video asset to a URL only. LoadImpl stores a VideoLoadResult that holds the unescaped
 * URL and no texture, CreateInstanceImpl hands out that one cached object, and returning an
 * instance does nothing.
 */
using ModestTree.Util;
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public class VideoAssetLoader : FileLoaderBase<VideoLoadResult>
    {
        VideoLoadResult _cachedValue;

        protected override void UnloadImpl()
        {
            _cachedValue = null;
        }

        protected override Task<VideoLoadResult> CreateInstanceImpl(CancellationToken cancel)
        {
            return Task.FromResult(_cachedValue);
        }

        protected override void ReturnInstanceImpl(VideoLoadResult instance)
        {
        }

        protected override async Task LoadImpl(Guid referenceKey, CancellationToken cancelToken)
        {
            var videoURL = await Request.GetUrl(referenceKey, cancelToken);
            if (!UnityPlatformHelper.IsIos && videoURL.StartsWith("file://"))
            {
                videoURL = videoURL.Substring("file://".Length);
            }
            _cachedValue = new VideoLoadResult(null, UrlUtil.UnescapeUrl(videoURL));
        }
    }
}

using ModestTree.Util;
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Resolves a video file to a playable URL; the result holds no texture, only the URL.
    /// </summary>
    public class VideoAssetLoader : FileLoaderBase
    {
        VideoLoadResult _cachedValue;

        protected override void Cleanup()
        {
            _cachedValue = null;
            base.Cleanup();
        }

        public override bool IsCompatableWith(Type type)
        {
            return type.IsAssignableFrom(typeof(VideoLoadResult));
        }

        protected override async Task Load(CancellationToken cancelToken)
        {
            // Clears content first so no previous result is seen while the URL is resolved.
            SetLoadContent(null);
            var videoURL = await _assetManager.GetUrl(_fileKey, cancelToken);
            if (!UnityPlatformHelper.IsIos && videoURL.StartsWith("file://"))
            {
                videoURL = videoURL.Substring("file://".Length);
            }
            // Same file-scheme and unescape handling as the skybox video path.
            _cachedValue = new VideoLoadResult(null, UrlUtil.UnescapeUrl(videoURL));
            SetLoadContent(_cachedValue);
        }
    }
}

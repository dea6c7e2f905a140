/*
 * Provides two static helpers: one returns a path's extension in lower case, and one is a
 * coroutine that downloads a URL through Unity's WWW, either through the versioned cache or
 * directly. The caller steps the coroutine until it ends. Each null yield means the download is
 * still in progress. The last item is the finished WWW, unless an error was logged, in which case
 * iteration stops without yielding it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using ModestTree.Util.Debugging;
using UnityEngine;
using System.Security.Cryptography;
using System.Net.Http;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public static class FileSystemHelper
    {
        public static string GetExtension(string projectPath)
        {
            return Path.GetExtension(projectPath).ToLower();
        }

        public static IEnumerator<WWW> DownloadAssetBundle(
            string url, int cacheVersion, bool useCache = false)
        {
            url = UrlUtil.EscapeUrl(url);

            WWW transfer;
            if (useCache)
            {
                // The cache cannot be used until Unity reports it ready, so the coroutine waits
                // here one frame at a time.
                while (!Caching.ready)
                {
                    yield return null;
                }

                Caching.IsVersionCached(url, cacheVersion);

                transfer = WWW.LoadFromCacheOrDownload(url, cacheVersion);
            }
            else
            {
                transfer = new WWW(url);
            }

            while (!transfer.isDone)
            {
                // An error is checked on every frame so that a failed download stops early instead
                // of waiting for isDone.
                if (!string.IsNullOrEmpty(transfer.error))
                {
                    Log.Error("error loading from \"{0}\": {1}", url, transfer.error);
                    yield break;
                }

                yield return null;
            }

            if (!string.IsNullOrEmpty(transfer.error))
            {
                Log.Error("error loading from \"{0}\": {1}", url, transfer.error);
                yield break;
            }

            // Callers should take this final Current as the result; any null before it was only a
            // wait step.
            yield return transfer;
        }
    }
}

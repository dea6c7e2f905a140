/*
 * Downloads an Ogg Vorbis clip from the URL looked up for a key, caches it, hands that one clip to
 * every instance request, and destroys it on unload.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
	public class AudioAssetLoader : FileLoaderBase<AudioClip>
	{
		AudioClip _cachedValue;

		protected override void UnloadImpl()
		{
			if (_cachedValue != null)
			{
				UnityEngine.Object.Destroy(_cachedValue);
				_cachedValue = null;
			}
		}

		protected override Task<AudioClip> CreateInstanceImpl(CancellationToken cancel)
		{
			// Shares the single cached clip, which is null before a load finishes or after unload,
			// so returning an instance needs no cleanup.
			return Task.FromResult(_cachedValue);
		}

		protected override void ReturnInstanceImpl(AudioClip instance)
		{
		}

		protected override async Task LoadImpl(Guid referenceKey, CancellationToken cancelToken)
		{
			var source = await Request.GetUrl(referenceKey, cancelToken);

			using (var request = UnityWebRequestMultimedia.GetAudioClip(source.UnescapeUrl(), AudioType.OGGVORBIS))
			{
				await request.SendWebRequest();
				if (!string.IsNullOrEmpty(request.error))
				{
					// Throwing keeps a failed download from being cached.
					throw new Exception("Failed to load audio clip '" + referenceKey + "': " + request.error);
				}
				_cachedValue = DownloadHandlerAudioClip.GetContent(request);
			}
		}
	}
}

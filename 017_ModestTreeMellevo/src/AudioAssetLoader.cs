using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
	/// <summary>
	/// Loads the file as an Ogg Vorbis clip and destroys the clip it created when the loader
	/// unloads or is disposed.
	/// </summary>
	public class AudioAssetLoader : FileLoaderBase
	{
		AudioClip _cachedValue;

		protected override void Cleanup()
		{
			if (_cachedValue != null)
			{
				UnityEngine.Object.Destroy(_cachedValue);
				_cachedValue = null;
			}

			base.Cleanup();
		}

		public override bool IsCompatableWith(Type type)
		{
			return type.IsAssignableFrom(typeof(AudioClip));
		}

		protected override async Task Load(CancellationToken cancelToken)
		{
			var source = await _assetManager.GetUrl(_fileKey, cancelToken);

			// The request is disposed after the clip is taken from it, so the clip is read inside
			// the using block.
			using (var request = UnityWebRequestMultimedia.GetAudioClip(source.UnescapeUrl(), AudioType.OGGVORBIS))
			{
				await request.SendWebRequest();
				_cachedValue = DownloadHandlerAudioClip.GetContent(request);
			}

			SetLoadContent(_cachedValue);
		}
	}
}

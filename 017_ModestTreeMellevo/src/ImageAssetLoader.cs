using System;
using System.Threading.Tasks;
using System.Threading;
using UnityEngine;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Mellevo
{
	/// <summary>
	/// Loads an image from raw bytes, showing LoadingTexture while reading and ErrorTexture when
	/// the load fails.
	/// </summary>
	public class ImageAssetLoader : FileLoaderBase
	{
		Settings _settings;

		Texture2D _cachedValue;

		[Inject]
		public void ConstructImageAssetLoader(Settings settings)
		{
			_settings = settings;
		}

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
			return type.IsAssignableFrom(typeof(Texture2D));
		}

		protected override async Task Load(CancellationToken cancelToken)
		{
			try
			{
				// Handles get the placeholder before the read starts, so they show it while
				// waiting.
				SetLoadContent(_settings.LoadingTexture);

				var data = await _assetManager.ReadBytes(_fileKey, cancelToken);

				// The size is set by LoadImage, which resizes the texture to the decoded image.
				_cachedValue = new Texture2D(0, 0);

				_cachedValue.LoadImage(data);

				SetLoadContent(_cachedValue);
			}
			catch
			{
				SetLoadContent(_settings.ErrorTexture);
				// Rethrown so the base class still records the exception and clears the loading
				// state.
				throw;
			}
		}

		[Serializable]
		public class Settings
		{
			public Texture2D LoadingTexture;
			public Texture2D ErrorTexture;
		}
	}
}

using System;
using System.Threading.Tasks;
using System.Threading;
using UnityEngine;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Mellevo
{
	/// <summary>
	/// Loads an image from raw bytes, showing LoadingTexture while reading; a failed load leaves
	/// its handles with the error.
	/// </summary>
	public class ImageAssetLoader : FileLoaderBase<Texture2D>
	{
		Settings _settings;

		Texture2D _cachedValue;

		[Inject]
		public void ConstructImageAssetLoader(Settings settings)
		{
			_settings = settings;
		}

		protected override Texture2D LoadingValue
		{
			get { return _settings.LoadingTexture; }
		}

		protected override void UnloadImpl()
		{
			if (_cachedValue != null)
			{
				UnityEngine.Object.Destroy(_cachedValue);
				_cachedValue = null;
			}
		}

		protected override Task<Texture2D> CreateInstanceImpl(CancellationToken cancel)
		{
			return Task.FromResult(_cachedValue);
		}

		protected override void ReturnInstanceImpl(Texture2D instance)
		{
		}

		protected override async Task LoadImpl(Guid referenceKey, CancellationToken cancelToken)
		{
			// Handles get the placeholder (LoadingValue) before the read starts, so they show it
			// while waiting.
			var data = await Request.ReadBytes(referenceKey, cancelToken);

			// The size is set by LoadImage, which resizes the texture to the decoded image.
			_cachedValue = new Texture2D(0, 0);

			_cachedValue.LoadImage(data);
		}

		[Serializable]
		public class Settings
		{
			public Texture2D LoadingTexture;
			public Texture2D ErrorTexture;
		}
	}
}

using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Threading;
using UniRx;
using Zenject;
using UnityEngine;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
	// This class is responsible for keeping track of what IAssetHandle's are using it, and determining whether reload on change needs to occur
	// In addition it stores the current loaded value and metadata and uses this to initialize IAssetHandle's that are added
	public abstract class FileLoaderBase : DisposableCollectorBase, IAssetLoader
	{
		/// <summary>
		/// One availability flag per key watched through ObserveAsset; only keys in this map are
		/// updated when availability changes.
		/// </summary>
		readonly Dictionary<Guid, ReactiveProperty<bool>> _dispatch = new Dictionary<Guid, ReactiveProperty<bool>>();
		readonly List<IAssetHandle> _handles = new List<IAssetHandle>();
		CancellationTokenSource _cancelSource;

		int _referenceCount;

		protected IAssetManager _assetManager;
		protected AsyncProcessor _asyncProcessor;
		protected Guid _fileKey;

		bool _cachedIsLoading;
		object _cachedValue;
		Exception _cachedException;

		public abstract bool IsCompatableWith(Type type);

		protected abstract Task Load(CancellationToken cancelToken);

		[Inject]
		public void InjectAssetLoaderBase(AsyncProcessor asyncProcessor, IAssetManager assetManager, Guid fileKey)
		{
			_asyncProcessor = asyncProcessor;
			_assetManager = assetManager;
			_fileKey = fileKey;
		}

		ReactiveProperty<bool> GetObserveProperty(Guid key, bool createMissing)
		{
			ReactiveProperty<bool> observeProperty;

			// With createMissing false a missing key yields null, so callers must check for it.
			if (!_dispatch.TryGetValue(key, out observeProperty) && createMissing)
			{
				bool containedKey;
				_assetManager.AvailableKeys.TryGetValue(key, out containedKey);

				observeProperty = new ReactiveProperty<bool>();
				observeProperty.Value = containedKey;
				_dispatch.Add(key, observeProperty);
			}

			return observeProperty;
		}

		public IReadOnlyReactiveProperty<bool> ObserveAsset(Guid key)
		{
			return GetObserveProperty(key, true);
		}

		public virtual void Initialize()
		{
			// Some handles can use different keys - cleanup/reload if those keys become available/unavailable
			_assetManager.AvailableKeys.ObserveReplace()
				.Where(cur => cur.OldValue != cur.NewValue)
				.Subscribe(args => OnAnyKeyAvailabilityChanged(args.Key, args.NewValue))
				.AddTo(this);

			_assetManager.AvailableKeys.ObserveAdd()
				.Subscribe(args => OnAnyKeyAvailabilityChanged(args.Key, args.Value))
				.AddTo(this);

			// Cleanup/reload if the main key becomes available/unavailable
			ObserveAsset(_fileKey).Subscribe(args => OnFileKeyAvailabilityChanged(args))
				.AddTo(this);
		}

		public override void Dispose()
		{
			Cleanup();
			base.Dispose();
		}

		public int ReferenceCount
		{
			get { return _referenceCount; }
			set { _referenceCount = value; }
		}

		protected virtual void OnAnyKeyAvailabilityChanged(Guid key, bool isAvailable)
		{
			var property = GetObserveProperty(key, false);

			if (property != null)
			{
				property.Value = isAvailable;
			}
		}

		protected virtual void OnFileKeyAvailabilityChanged(bool isAvailable)
		{
			if (isAvailable)
			{
				BeginLoad();
			}
			else
			{
				Cleanup();
			}
		}

		protected virtual void BeginLoad()
		{
			Log.Info("'{0}' begin reloading {1}", this.GetType(), _fileKey);

			// Can wind up here after being unloaded or on a URL change
			if (_cancelSource != null)
			{
				_cancelSource.Cancel();
			}

			SetIsLoading(true);
			SetLoadException(null);
			_cancelSource = new CancellationTokenSource();
			// Loading starts only after the cached state is reset, so handles see loading true and
			// no error first.
			_asyncProcessor.Process(LoadWrapper(_cancelSource.Token));
		}

		protected virtual void Cleanup()
		{
			Log.Info("'{0}' unloading {1}", this.GetType(), _fileKey);

			if (_cancelSource != null)
			{
				_cancelSource.Cancel();
			}

			// While this loader is unloaded, make handles think it's isLoading
			SetIsLoading(true);
		}

		protected void SetIsLoading(bool isLoading)
		{
			_cachedIsLoading = isLoading;

			// Iterating backwards lets a handle detach itself during the callback without skipping
			// another handle.
			for (int i = _handles.Count - 1; i >= 0; --i)
			{
				_handles[i].SetIsLoading(isLoading);
			}
		}

		protected void SetLoadException(Exception ex)
		{
			_cachedException = ex;

			for (int i = _handles.Count - 1; i >= 0; --i)
			{
				_handles[i].SetLoadException(ex);
			}
		}

		protected void SetLoadContent(object value)
		{
			_cachedValue = value;

			for (int i = _handles.Count - 1; i >= 0; --i)
			{
				_handles[i].SetContent(value);
			}
		}

		async Task LoadWrapper(CancellationToken cancelToken)
		{
			try
			{
				await Load(cancelToken);
				Log.Info("'{0}' finished reloading {1}", this.GetType(), _fileKey);
			}
			catch (Exception ex)
			{
				if (!cancelToken.IsCancellationRequested)
				{
					SetLoadException(ex);
				}
				Log.ErrorException("'{0}' failed reloading {1}".Fmt(this.GetType(), _fileKey), ex);
			}
			finally
			{
				// During this loader's lifetime, make handles think isLoading is false
				if (!cancelToken.IsCancellationRequested)
				{
					SetIsLoading(false);
				}
			}
		}

		public Guid AssetKey
		{
			get { return _fileKey; }
		}

		// Called whenever an IAssetHandle begins to use this FileLoaderBase
		// Useful to implement reference counting with this method and Detatch
		public virtual void Attach(IAssetHandle handle)
		{
			// A new handle gets the cached content, error and loading state at once, so it matches
			// handles attached earlier.
			_handles.Add(handle);
			handle.SetContent(_cachedValue);
			handle.SetLoadException(_cachedException);
			handle.SetIsLoading(_cachedIsLoading);
		}

		// Called whenever an IAssetHandle is no longer using this FileLoaderBase
		// Useful to implement reference counting with this method and Attach
		public virtual void Detatch(IAssetHandle handle)
		{
			_handles.Remove(handle);
		}
	}
}

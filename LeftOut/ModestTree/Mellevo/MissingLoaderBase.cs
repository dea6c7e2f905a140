/*
 * Base for loaders that stand in for an asset key. Zenject injection supplies the async processor,
 * the asset manager and the key. Each attached handle receives whatever load exception and content
 * the subclass has stored, and is marked as no longer loading. Attached handles are kept in a list
 * whose size is ReferenceCount, and Dispose runs the subclass Cleanup hook before the base
 * disposal.
 */
using System;
using System.Collections.Generic;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Mellevo
{
    public abstract class MissingLoaderBase : DisposableCollectorBase, IAssetLoader
    {
        private readonly List<IAssetHandle> _references = new List<IAssetHandle>();

        protected AsyncProcessor _asyncProcessor
        {
            get;
            private set;
        }

        protected IAssetManager _assetManager
        {
            get;
            private set;
        }

        protected Guid _targetKey
        {
            get;
            private set;
        }

        protected Exception _loadException;
        protected object _content;

        [Inject]
        public void InjectAssetLoaderBase(AsyncProcessor asyncProcessor, IAssetManager assetManager, Guid targetKey)
        {
            _asyncProcessor = asyncProcessor;
            _assetManager = assetManager;
            _targetKey = targetKey;
        }

        public Guid AssetKey
        {
            get { return _targetKey; }
        }

        public override void Dispose()
        {
            Cleanup();
            base.Dispose();
        }

        public int ReferenceCount
        {
            get { return _references.Count; }
        }

        /// <summary>
        /// Copies the current _loadException and _content onto the handle at attach time. Attaching
        /// the same handle twice lists it twice and ReferenceCount counts both; each Detatch call
        /// removes only one entry.
        /// </summary>
        public virtual void Attach(IAssetHandle handle)
        {
            _references.Add(handle);
            handle.SetLoadException(_loadException);
            handle.SetContent(_content);
            handle.SetIsLoading(false);
        }

        public virtual void Detatch(IAssetHandle handle)
        {
            _references.Remove(handle);
        }

        public abstract void Initialize();
        public abstract bool IsCompatableWith(Type type);

        protected virtual void Cleanup()
        {
        }
    }
}

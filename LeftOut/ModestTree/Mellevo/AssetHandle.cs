/*
 * A typed handle for one asset key that exposes its loading state, load error and content as
 * reactive properties. A loader is assigned through the Loader setter, which detaches the previous
 * loader and attaches the new one. The attached loader then pushes state back through the
 * IAssetHandle setter methods. Disposing detaches from the loader, disposes the three properties
 * and finally invokes the callback given at construction so the owner can drop the handle.
 */
using System;
using UniRx;
using ModestTree;

namespace ModestTree.Mellevo
{
    public sealed class AssetHandle<T>
        : DisposableCollectorBase
        , IAssetHandle
    {
        readonly Guid _assetKey;
        readonly Action<IAssetHandle> _disposeAction;

        /// <summary>
        /// Starts as true so a new handle reports loading until a loader says otherwise;
        /// DetatchReference resets it to true as well.
        /// </summary>
        readonly ReactiveProperty<bool> _isLoading
            = new ReactiveProperty<bool>(true);

        readonly ReactiveProperty<Exception> _loadException
            = new ReactiveProperty<Exception>();

        readonly ReactiveProperty<T> _content
            = new ReactiveProperty<T>();

        IAssetLoader _loader;
        object _loaderTag;
        bool _isDisposed;

        public AssetHandle(Guid targetFile, Action<IAssetHandle> disposeAction)
        {
            _assetKey = targetFile;
            _disposeAction = disposeAction;
        }

        public bool IsDisposed { get { return _isDisposed; } }

        public Type HandleType { get { return typeof(T); } }
        public Guid AssetKey { get { return _assetKey; } }

        public IReadOnlyReactiveProperty<bool> IsLoading { get { return _isLoading; } }
        public IReadOnlyReactiveProperty<Exception> LoadException { get { return _loadException; } }
        public IReadOnlyReactiveProperty<T> Content { get { return _content; } }
        public IAssetLoader Loader
        {
            get { return _loader; }
            set
            {
                // Assigning a loader after Dispose would attach it to a handle whose reactive
                // properties are already disposed.
                Assert.That(!_isDisposed, "handle already disposed");
                // Re-assigning the same loader does nothing, so repeated assignment neither resets
                // state nor re-attaches; assigning null only detaches.
                if (_loader != value)
                {
                    DetatchReference();
                    _loader = value;
                    AttachReference();
                }
            }
        }

        public object LoaderTag
        {
            get { return _loaderTag; }
            set { _loaderTag = value; }
        }

        /// <summary>
        /// Any exception raised while setting the value, for example by a subscriber, is logged
        /// rather than reaching the loader that called.
        /// </summary>
        void IAssetHandle.SetIsLoading(bool value)
        {
            try
            {
                _isLoading.Value = value;
            }
            catch (Exception error)
            {
                Log.ErrorException("Error invoking SetIsLoading callback on AssetHandle", error);
            }
        }

        void IAssetHandle.SetLoadException(Exception exception)
        {
            try
            {
                _loadException.Value = exception;
            }
            catch (Exception error)
            {
                Log.ErrorException("Error invoking SetLoadException callback on AssetHandle", error);
            }
        }

        void IAssetHandle.SetContent(object content)
        {
            try
            {
                // If content is not a T, the cast throws; the catch logs it and Content keeps its
                // previous value.
                _content.Value = (T)content;
            }
            catch (Exception error)
            {
                Log.ErrorException("Error invoking SetContent callback on AssetHandle", error);
            }
        }

        void DetatchReference()
        {
            if (_loader == null)
            {
                return;
            }

            // Notifies the loader first, then clears loader and tag and resets all three
            // properties to their starting values (loading, no error, default content), so the
            // next loader starts from a clean state.
            _loader.Detatch(this);
            _loader = null;
            _loaderTag = null;

            _isLoading.Value = true;
            _loadException.Value = null;
            _content.Value = default(T);
        }

        void AttachReference()
        {
            if (_loader == null)
            {
                return;
            }

            // Called after _loader is set, so during Attach the handle's Loader already returns
            // this loader.
            _loader.Attach(this);
        }

        public override void Dispose()
        {
            // Must run before the properties are disposed, because DetatchReference writes to
            // them.
            DetatchReference();

            _isLoading.Dispose();
            _loadException.Dispose();
            _content.Dispose();

            _isDisposed = true;

            base.Dispose();

            // Runs last, so the owner sees IsDisposed as true when the callback fires.
            _disposeAction(this);
        }
    }
}

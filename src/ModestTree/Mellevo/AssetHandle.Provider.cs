using System;
using UniRx;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Typed view of one asset key: loading flag, error and content, each readable now and as a
    /// stream that gives its current value first.
    /// </summary>
    public sealed class AssetHandle<T>
        : DisposableCollectorBase
        , IAssetHandle
    {
        readonly Guid _assetKey;
        readonly Action<IAssetHandle> _disposeAction;

        /// <summary>
        /// Starts true so observers see "loading" until the provider reports otherwise.
        /// </summary>
        readonly ReactiveProperty<bool> _isLoading = new ReactiveProperty<bool>(true);
        readonly ReactiveProperty<Exception> _loadException = new ReactiveProperty<Exception>();
        readonly ReactiveProperty<T> _loadContent = new ReactiveProperty<T>();

        bool _isDisposed;

        public AssetHandle(Guid assetKey, Action<IAssetHandle> disposeAction)
        {
            _assetKey = assetKey;
            _disposeAction = disposeAction;
        }

        public Guid AssetKey { get { return _assetKey; } }
        public Type HandleType { get { return typeof(T); } }
        public bool IsDisposed { get { return _isDisposed; } }

        public bool IsLoading { get { return _isLoading.Value; } }
        public Exception LoadException { get { return _loadException.Value; } }
        public T LoadContent { get { return _loadContent.Value; } }
        object IAssetHandle.LoadContent { get { return _loadContent.Value; } }

        public IObservableRx<bool> IsLoadingStream { get { return _isLoading; } }
        public IObservableRx<Exception> LoadExceptionStream { get { return _loadException; } }
        public IObservableRx<T> LoadContentStream { get { return _loadContent; } }

        public AssetRequest Request { get; set; }

        void IAssetHandle.SetLoadState(bool isLoading, object content, Exception exception)
        {
            // A content object that is not a T (e.g. a loading placeholder of another type) shows
            // as default(T).
            _loadContent.Value = content is T ? (T)content : default(T);
            _loadException.Value = exception;
            _isLoading.Value = isLoading;
        }

        public override void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;

            // The provider gives the instance back; the values stay readable until then.
            _disposeAction(this);

            base.Dispose();

            _isLoading.Dispose();
            _loadException.Dispose();
            _loadContent.Dispose();
        }
    }
}

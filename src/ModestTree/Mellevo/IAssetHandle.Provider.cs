using System;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// A handle of any content type; the provider attaches it to a request and sets its state as
    /// the request's loader loads and gives out an instance.
    /// </summary>
    public interface IAssetHandle
        : IDisposable
    {
        Guid AssetKey { get; }
        Type HandleType { get; }
        bool IsDisposed { get; }

        bool IsLoading { get; }
        Exception LoadException { get; }
        object LoadContent { get; }

        /// <summary>
        /// The request it is attached to; set by the provider.
        /// </summary>
        AssetRequest Request { get; set; }

        /// <summary>
        /// Content and error are set before the loading flag, so an observer of the flag sees
        /// them already.
        /// </summary>
        void SetLoadState(bool isLoading, object content, Exception exception);
    }
}

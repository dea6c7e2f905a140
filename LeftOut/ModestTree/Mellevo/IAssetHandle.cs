/*
 * Contract between a handle and its loader: the manager assigns Loader, and the loader reports
 * loading state, errors and content back through the three setters.
 */
using System;
using UniRx;

namespace ModestTree.Mellevo
{
    public interface IAssetHandle
        : IDisposable
    {
        bool IsDisposed { get; }

        Type HandleType { get; }
        Guid AssetKey { get; }

        IAssetLoader Loader { get; set; }
        object LoaderTag { get; set; }

        IReadOnlyReactiveProperty<bool> IsLoading { get; }
        IReadOnlyReactiveProperty<Exception> LoadException { get; }

        void SetIsLoading(bool value);

        void SetLoadException(Exception exception);

        void SetContent(object content);
    }
}

/*
 * Loader shared by the handles of one asset key; the manager disposes loaders whose ReferenceCount
 * is zero.
 */
using System;

namespace ModestTree.Mellevo
{
    public interface IAssetLoader
        : IDisposable
    {
        Guid AssetKey { get; }
        int ReferenceCount { get; }

        void Initialize();

        bool IsCompatableWith(Type type);

        void Attach(IAssetHandle handle);

        void Detatch(IAssetHandle handle);
    }
}

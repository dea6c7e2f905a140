/*
 * Each call binds one more AssetLoaderRegistry.Definition instance into the container, pairing
 * that container with an optional file type, the handle type a caller asks for and the loader type
 * that produces it.
 */
using System;
using Zenject;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public static class AssetManagementDiContainerExtensions
    {
        public static void InstallAssetLoader(this DiContainer container, MtFileTypes? filetype, Type handleType, Type loaderType)
        {
            var definition = new AssetLoaderRegistry.Definition(container, filetype, handleType, loaderType);
            container.Bind<AssetLoaderRegistry.Definition>().FromInstance(definition);
        }

        public static void InstallAssetLoader<THandle, TAssetLoader>(this DiContainer container, MtFileTypes? filetype = null) where TAssetLoader : IAssetLoader
        {
            container.InstallAssetLoader(filetype, typeof(THandle), typeof(TAssetLoader));
        }
    }
}

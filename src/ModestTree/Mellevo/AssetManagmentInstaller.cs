/*
 * This scriptable-object installer binds the loader registry as a single instance, registers a
 * loader Definition for each pairing of file type and handle type, adds one fallback Definition
 * per asset kind, and binds the per-loader settings from its serialized Settings. Each fallback is
 * built by its own method in a sub-container, where a fallback loader is given a message and
 * placeholder content under the ids Message and Content. The ErrorTexture binding made while
 * building the image fallback goes into the installer's own container, not the sub-container.
 */
using System;
using UnityEngine;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Mellevo
{
    [CreateAssetMenu(fileName = "AssetManagmentInstaller", menuName = "Installers/Common/AssetManagmentInstaller")]
    public class AssetManagmentInstaller : ScriptableObjectInstaller<AssetManagmentInstaller>
    {
        [SerializeField] Settings _settings;

        public override void InstallBindings()
        {
            // BindInterfacesAndSelfTo exposes the one registry under its concrete type and under
            // every interface it implements.
            Container.BindInterfacesAndSelfTo<AssetLoaderRegistry>().AsSingle();

            InstallFactories();
            InstallSettings();
        }

        void InstallFactories()
        {
            // Each line adds a separate Definition, so several file types can share a loader; for
            // example, three asset bundle file types all yield ModelLoadResult through
            // AssetBundleLoader.
            Container.InstallAssetLoader<SkyboxData, SkyboxDataAssetLoader>(MtFileTypes.Skybox);
            Container.InstallAssetLoader<ModelLoadResult, AssetBundleLoader>(MtFileTypes.AssetBundle);
            Container.InstallAssetLoader<ModelLoadResult, AssetBundleLoader>(MtFileTypes.ModelAssetBundle);
            Container.InstallAssetLoader<ModelLoadResult, AssetBundleLoader>(MtFileTypes.HeadlessModelAssetBundle);
            Container.InstallAssetLoader<ModelLoadResult, MtModelAssetLoader>(MtFileTypes.MtModel);
            Container.InstallAssetLoader<ModelLoadResult, MtModelAssetLoader>(MtFileTypes.Mellevo);
            Container.InstallAssetLoader<AudioClip, AudioAssetLoader>(MtFileTypes.Audio);
            Container.InstallAssetLoader<Texture2D, ImageAssetLoader>(MtFileTypes.Image);
            // Image is registered twice, once for Texture2D and once for Sprite, so that file type
            // has a Definition for each handle type.
            Container.InstallAssetLoader<Sprite, SpriteAssetLoader>(MtFileTypes.Image);
            Container.InstallAssetLoader<Texture2D, ImageAssetLoader>(MtFileTypes.ThreeSixtyImage);
            Container.InstallAssetLoader<VideoLoadResult, VideoAssetLoader>(MtFileTypes.ThreeSixtyVideo);
            Container.InstallAssetLoader<VideoLoadResult, VideoAssetLoader>(MtFileTypes.Video);

            // Each fallback Definition is resolved from a sub-container built by the named method,
            // and AsCached means that sub-container is built once and then reused.
            Container.Bind<AssetLoaderRegistry.Definition>().FromSubContainerResolve().ByMethod(InstallMissingVideoLoader).AsCached();
            Container.Bind<AssetLoaderRegistry.Definition>().FromSubContainerResolve().ByMethod(InstallMissingImageLoader).AsCached();
            Container.Bind<AssetLoaderRegistry.Definition>().FromSubContainerResolve().ByMethod(InstallMissingAudioLoader).AsCached();
            Container.Bind<AssetLoaderRegistry.Definition>().FromSubContainerResolve().ByMethod(InstallMissingModelLoader).AsCached();
            Container.Bind<AssetLoaderRegistry.Definition>().FromSubContainerResolve().ByMethod(InstallMissingSkyboxDataLoader).AsCached();
        }

        void InstallMissingVideoLoader(DiContainer subcontainer)
        {
            // The missing-video result puts the missing image in the first argument and leaves the
            // URL slot null, the reverse of what VideoAssetLoader builds.
            var missingVideoLoadResult = new VideoLoadResult(_settings.MissingImage, null);

            // A null file type ties this fallback to no file type.
            subcontainer.InstallAssetLoader<VideoLoadResult, MissingValueLoader>(null);
            subcontainer.BindInstance("Video not found").WithId("Message").AsCached();
            // The content is bound as object, so it resolves under that type and not as
            // VideoLoadResult.
            subcontainer.BindInstance((object)missingVideoLoadResult).WithId("Content").AsCached();
        }

        void InstallMissingImageLoader(DiContainer subcontainer)
        {
            subcontainer.InstallAssetLoader<Texture2D, MissingValueLoader>(null);
            subcontainer.BindInstance("Image not found").WithId("Message").AsCached();
            subcontainer.BindInstance((object)_settings.MissingImage).WithId("Content").AsCached();

            // This binding goes to the installer's container rather than the sub-container, so the
            // ErrorTexture id that SkyboxDataAssetLoader injects can be found outside this
            // fallback.
            Container.Bind<Texture2D>().WithId("ErrorTexture")
                .FromInstance(_settings.MissingImage);
        }

        void InstallMissingAudioLoader(DiContainer subcontainer)
        {
            subcontainer.InstallAssetLoader<AudioClip, MissingValueLoader>(null);
            subcontainer.BindInstance("Audio not found").WithId("Message").AsCached();
            subcontainer.BindInstance((object)_settings.MissingAudioClip).WithId("Content").AsCached();
        }

        void InstallMissingModelLoader(DiContainer subcontainer)
        {
            subcontainer.InstallAssetLoader<ModelLoadResult, MissingPrefabLoader>(null);
            subcontainer.BindInstance("Model not found").WithId("Message").AsCached();
            // The prefab is bound under its GameObject type, unlike the others bound as object.
            subcontainer.BindInstance(_settings.MissingModelPrefab).WithId("Content").AsCached();
        }

        void InstallMissingSkyboxDataLoader(DiContainer subcontainer)
        {
            subcontainer.InstallAssetLoader<SkyboxData, MissingValueLoader>(null);
            subcontainer.BindInstance("Skybox not found").WithId("Message").AsCached();
            // The skybox fallback has no placeholder, so its content is bound as a null object.
            subcontainer.BindInstance((object)null).WithId("Content").AsCached();
        }

        void InstallSettings()
        {
            // Each loader's settings object is bound by its own type, so a loader injects only its
            // own settings, as SkyboxDataAssetLoader does with its Settings.
            Container.BindInstance(_settings.SkyboxDataAssetLoader).AsSingle();
            Container.BindInstance(_settings.AssetBundleLoader).AsSingle();
            Container.BindInstance(_settings.MtModelAssetLoader).AsSingle();
            Container.BindInstance(_settings.ImageAssetLoader).AsSingle();
            Container.BindInstance(_settings.SpriteAssetLoader).AsSingle();
        }

        /// <summary>
        /// The Missing fields supply the fallback placeholders; MissingImage also backs the
        /// ErrorTexture binding and the missing-video result.
        /// </summary>
        [Serializable]
        public class Settings
        {
            public SkyboxDataAssetLoader.Settings SkyboxDataAssetLoader;
            public AssetBundleLoader.Settings AssetBundleLoader;
            public MtModelAssetLoader.Settings MtModelAssetLoader;
            public ImageAssetLoader.Settings ImageAssetLoader;
            public SpriteAssetLoader.Settings SpriteAssetLoader;
            public Texture2D MissingImage;
            public AudioClip MissingAudioClip;
            public GameObject MissingModelPrefab;
        }
    }
}

/*
 * Assembles the core explorer services in a single container. It first runs several
 * resource-loaded installer assets and the asset-loader installer. It then binds the scene, state,
 * model and environment managers as singletons and registers factories for audio data, scene
 * object views, renderer views and animators. Finally, InstallSignals declares every signal type
 * the explorer fires.
 */
using System.Collections.Generic;
using UnityEngine;
using Zenject;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerCoreInstaller : Installer<ExplorerCoreInstaller>
    {
        public override void InstallBindings()
        {
            // Zenject loads this installer asset from Resources by its type's default path, so the
            // asset must exist there or the install fails.
            ScriptableObjectInstaller<CommonInstaller>
                .InstallFromResource(Container);

            ScriptableObjectInstaller<HitPointInstaller>
                .InstallFromResource(Container);

            ExplorerAssetLoadersInstaller.Install(Container);
            ScriptableObjectInstaller<ExplorerPlayerSettingsInstaller>.InstallFromResource(Container);
            ScriptableObjectInstaller<ExplorerArInstaller>.InstallFromResource(Container);

            // BindInterfacesAndSelfTo lets each manager be resolved by its concrete type and by
            // its interfaces. For example, OceanHandler's IInitializable makes the container call
            // its Initialize.
            Container.BindInterfacesAndSelfTo<ExplorerSceneController>().AsSingle();
            Container.BindInterfacesAndSelfTo<PlayerSettingsModel>().AsSingle();
            Container.BindInterfacesAndSelfTo<VideoPlayerManager>().AsSingle();
            Container.BindInterfacesAndSelfTo<HighlightManager>().AsSingle();
            Container.BindInterfacesAndSelfTo<ModelExpander>().AsSingle();
            Container.BindInterfacesAndSelfTo<SkyboxHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<OceanHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<SceneManager>().AsSingle();
            Container.BindInterfacesAndSelfTo<StateManager>().AsSingle();
            Container.BindInterfacesAndSelfTo<ModelManager>().AsSingle();

            // The generic arguments must match those declared by AudioHandler.AudioData.Factory,
            // or the binding does not compile.
            Container.BindFactory<AssetHandle<AudioClip>, AudioSource, bool, AudioHandler.AudioData,
                AudioHandler.AudioData.Factory>().AsSingle();

            // There are four parameters here: a Pid, a Transform, a list of transforms and a
            // SceneObjectView. Their order must follow SceneObjectView.Factory's declaration.
            Container.BindFactory<Pid, Transform, List<Transform>, SceneObjectView, SceneObjectView, SceneObjectView.Factory>().AsSingle();
            Container.BindFactory<Renderer, RendererView, RendererView.Factory>().AsSingle();
            Container.BindFactory<SceneObjectView, SceneObjectAnimator, SceneObjectAnimator.Factory>().AsSingle();

            InstallSignals();
        }

        /// <summary>
        /// Each signal must be declared with the container before it can be fired or subscribed to
        /// through it.
        /// </summary>
        private void InstallSignals()
        {
            Container.DeclareSignalOld<FocusOnSignal>();
            Container.DeclareSignalOld<FreeModeSignal>();
            Container.DeclareSignalOld<FreeModeTypeSignal>();
            Container.DeclareSignalOld<FreeDrawSignal>();
            Container.DeclareSignalOld<FreeDrawDrawModeSignal>();
            Container.DeclareSignalOld<FreeDrawLineThicknessSignal>();
            Container.DeclareSignalOld<FreeDrawClearDrawingsSignal>();
            Container.DeclareSignalOld<ShowMenuCommand>();
            Container.DeclareSignalOld<PlaceBeaconEnabledSignal>();
            Container.DeclareSignalOld<BeaconLightsEnabledSignal>();
            Container.DeclareSignalOld<RemoveBeaconSignal>();
            Container.DeclareSignalOld<GroupTeleportEnabledSignal>();
            Container.DeclareSignalOld<GroupTeleportTypeSignal>();
            Container.DeclareSignalOld<PlayerNotificationSignal>();
            Container.DeclareSignalOld<PlayerUiErrorSignal>();
        }
    }
}

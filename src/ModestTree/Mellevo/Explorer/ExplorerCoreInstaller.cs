/*
 * Wires the explorer's core services into the container. Settings and hit point bindings come
 * first from resource installers, followed by singleton managers for models, navigation, skybox,
 * scenes, states and audio. A sound object pool and factories for audio data, scene object views,
 * renderer views and animators complete the set. BindInterfacesAndSelfTo makes each manager
 * resolvable by its own type and by its interfaces, which is how IInitializable and IDisposable
 * services such as AudioHandler get their Initialize and Dispose calls.
 */
using Assets.Scripts.BezierCurvedParticlesFlow;
using Assets.Scripts.BezierCurvedParticlesFlow.Utilities;
using ModestTree.Common;
using ModestTree.Mellevo.Explorer;
using ModestTree.Util;
using UnityEngine;
using UnityEngine.AI;
using Zenject;
using ModestTree.Mellevo;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerCoreInstaller : Installer<ExplorerCoreInstaller>
    {
        public override void InstallBindings()
        {
            HitPointInstaller.InstallFromResource(Container);


            // Supplies the settings objects, including AudioHandler.Settings, that several of the
            // singletons below need in their constructors.
            ExplorerCoreSettingsInstaller.InstallFromResource(Container);

            StatsScreenInstaller.Install(Container);

            Container.BindInterfacesAndSelfTo<ModelExpanderController>().AsSingle();
            Container.BindInterfacesAndSelfTo<NavMeshManager>().AsSingle();
            Container.BindInterfacesAndSelfTo<SkyboxHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<SceneManager>().AsSingle();
            Container.BindInterfacesAndSelfTo<StateManager>().AsSingle();
            Container.BindInterfacesAndSelfTo<ModelManager>().AsSingle();
            Container.BindInterfacesAndSelfTo<AudioHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<SoundObjectController>().AsSingle();
            Container.BindMemoryPool<SoundObject, SoundObject.Pool>();

            // The type arguments follow AudioData.Factory's parameter order: clip handle, source,
            // then loop flag.
            Container.BindFactory<AssetHandle<AudioClip>, AudioSource, bool, AudioHandler.AudioData, AudioHandler.AudioData.Factory>().AsSingle();
            Container.BindFactory<ModelManager.PidHierarchyObject, SceneObjectView, SceneObjectView, SceneObjectView.Factory>()
                .AsSingle();
            Container.BindFactory<SceneObjectView, Renderer, RendererView, RendererView.Factory>()
                .AsSingle();
            Container.BindFactory<SceneObjectView, SceneObjectAnimator, SceneObjectAnimator.Factory>()
     .AsSingle();
        }

        /// <summary>
        /// The body only names engine and component types in code so that Unity's code stripping
        /// keeps them, and [Preserve] keeps the method itself.
        /// </summary>
        [Preserve]
        public void PreserveHack()
        {
            ((GameObject)null).GetComponent<Avatar>();
            ((GameObject)null).GetComponent<ReflectionProbe>();
            ((GameObject)null).GetComponent<LightProbeGroup>();
            new LightProbeGroup();

            new ParticleSystem();
            new ParticleSystemRenderer();
            new LineRenderer();

            //nav mesh
            new UnityEngine.AI.NavMeshData();
            new UnityEngine.AI.NavMeshAgent();
            new UnityEngine.AI.NavMeshObstacle();
            new UnityEngine.OcclusionArea();

            new BezierLogic();
            ((GameObject)null).GetComponent<ParticlesStaticBezierFlowController>();
        }
    }
}

/*
 * Registers the Teak engine services and factories with the Zenject container for the explorer.
 * Each service class is bound as one shared instance under its own type and under every interface
 * it implements. Through those interfaces the container can call Initialize, Tick and Dispose on
 * TeakExecutionManager. Cameras, models, sounds, hit points and hit point layers are created
 * through typed factories, whose leading generic arguments are the parameters their Create method
 * takes. The handler factories at the end can be injected only into TeakStaticHelper.
 */
using Zenject;
using ModestTree.Util;
using ModestTree.Teak.Engine;
using ModestTree.Mellevo.Explorer.PlayerApi;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerTeakInstaller : Installer<ExplorerTeakInstaller>
    {
        public override void InstallBindings()
        {
            // AsSingle makes every request for TeakAssetManager, or for any interface it
            // implements, receive the same instance.
            Container
                .BindInterfacesAndSelfTo<TeakAssetManager>()
                .AsSingle();

            Container
                .BindInterfacesAndSelfTo<TeakScene>()
                .AsSingle();

            Container
                .BindInterfacesAndSelfTo<TeakUtil>()
                .AsSingle();

            Container
                .BindInterfacesAndSelfTo<TeakGui>()
                .AsSingle();

            // TeakExecutionManager implements IInitializable, ITickable and IDisposable, so
            // binding its interfaces as well as itself is what lets the container drive its
            // lifecycle.
            Container
                .BindInterfacesAndSelfTo<TeakExecutionManager>()
                .AsSingle();

            Container
                .BindInterfacesAndSelfTo<TeakThreadManager>()
                .AsSingle();

            // A factory binding lists the Create parameters first and the product last, so this
            // one builds a TeakCamera from an IMtCamera.
            Container
                .BindFactory<IMtCamera, TeakCamera, TeakCamera.Factory>()
                .AsSingle();

            // Each TeakModel is created from two inputs: its ITeakTransform and its
            // SceneObjectView.
            Container
                .BindFactory<ITeakTransform, SceneObjectView, TeakModel, TeakModel.Factory>()
                .AsSingle();

            Container
                .BindFactory<SoundObject, TeakSoundObject, TeakSoundObject.Factory>()
                .AsSingle();

            Container
                .BindFactory<HitPointView, TeakHitPoint, TeakHitPoint.Factory>()
                .AsSingle();

            // Each hit point layer factory takes the layer's view together with the TeakHitPoint
            // that owns it.
            Container
                .BindFactory<HitPointView.TextLayerView, TeakHitPoint, TeakHitPoint.TeakHitPointTextLayer,
                TeakHitPoint.TeakHitPointTextLayer.Factory>()
                .AsSingle();

            Container
                .BindFactory<HitPointView.ImageLayerView, TeakHitPoint, TeakHitPoint.TeakHitPointImageLayer,
                    TeakHitPoint.TeakHitPointImageLayer.Factory>()
                .AsSingle();

            Container
                .BindFactory<HitPointView.TargetLineLayerView, TeakHitPoint, TeakHitPoint.TeakHitPointTargetLineLayer,
                    TeakHitPoint.TeakHitPointTargetLineLayer.Factory>()
                .AsSingle();

            Container
                .BindInterfacesAndSelfTo<TeakStaticHelper>()
                .AsSingle();

            // WhenInjectedInto limits this binding and the ones after it to TeakStaticHelper, so
            // no other class can receive these handler factories.
            Container
                .BindFactory<PlayAnimationHandler.Args, PlayAnimationHandler, PlayAnimationHandler.Factory>()
                .WhenInjectedInto<TeakStaticHelper>();

            Container
                .BindFactory<DragOnAxisHandler.Args, DragOnAxisHandler, DragOnAxisHandler.Factory>()
                .WhenInjectedInto<TeakStaticHelper>();

            Container
                .BindFactory<RotateOnAxisHandler.Args, RotateOnAxisHandler, RotateOnAxisHandler.Factory>()
                .WhenInjectedInto<TeakStaticHelper>();

            Container
                .BindFactory<PointerInteractionHandler.Args, PointerInteractionHandler, PointerInteractionHandler.Factory>()
                .WhenInjectedInto<TeakStaticHelper>();

            Container
                .BindFactory<WaitForKeyHandler.Args, WaitForKeyHandler, WaitForKeyHandler.Factory>()
                .WhenInjectedInto<TeakStaticHelper>();

            Container
                .BindFactory<WaitForSecondsHandler.Args, WaitForSecondsHandler, WaitForSecondsHandler.Factory>()
                .WhenInjectedInto<TeakStaticHelper>();

            Container
                .BindFactory<ScriptedAudioHandler.Args, ScriptedAudioHandler, ScriptedAudioHandler.Factory>()
                .WhenInjectedInto<TeakStaticHelper>();

            Container
                .BindFactory<TeakGuiButtonInteractionHandler.Args, TeakGuiButtonInteractionHandler,
                    TeakGuiButtonInteractionHandler.Factory>()
                .WhenInjectedInto<TeakStaticHelper>();

            Container
                .BindFactory<TeakGuiRepeatButtonInteractionHandler.Args, TeakGuiRepeatButtonInteractionHandler,
                    TeakGuiRepeatButtonInteractionHandler.Factory>()
                .WhenInjectedInto<TeakStaticHelper>();

            Container
                .BindFactory<TeakGuiToolbarInteractionHandler.Args, TeakGuiToolbarInteractionHandler,
                    TeakGuiToolbarInteractionHandler.Factory>()
                .WhenInjectedInto<TeakStaticHelper>();

            Container
                .BindFactory<TeakGuiToggleInteractionHandler.Args, TeakGuiToggleInteractionHandler,
                    TeakGuiToggleInteractionHandler.Factory>()
                .WhenInjectedInto<TeakStaticHelper>();

            Container
                .BindFactory<TeakAssetLoadHandler.Args, TeakAssetLoadHandler, TeakAssetLoadHandler.Factory>()
                .WhenInjectedInto<TeakStaticHelper>();
        }
    }
}

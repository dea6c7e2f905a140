/*
 * Installs the file menu's controller, view and operation handler, with the view's UI built from
 * the key passed to the constructor. It also routes application quit requests through a signal to
 * FileQuitHandler.
 */
using ModestTree;
using ModestTree.Util;
using ModestTree.Dalrelor;
using ModestTree.Common;
using UnityEngine;
using UniRx;
using Zenject;
using UnityEngine.Rendering;

namespace ModestTree.Mellevo
{
    public class CommonFileMenuInstaller : Installer<string, CommonFileMenuInstaller>
    {
        readonly string _uiKey;

        public CommonFileMenuInstaller(string uiKey)
        {
            _uiKey = uiKey;
        }

        public override void InstallBindings()
        {
            // Controller
            Container.Bind<CommonFileMenuController>().AsSingle();

            // View
            Container.Bind<CommonFileMenuView>().AsSingle();
            // The UI factory for _uiKey is visible only to CommonFileMenuView, so other types in
            // the container don't receive it.
            Container.BindUiFactory(_uiKey).WhenInjectedInto<CommonFileMenuView>();
            Container.Bind<FileMenuOperationHandler>().AsSingle();

            Container.DeclareSignal<ApplicationWantsToQuitSignal>();
            // NonLazy creates the handler's GameObject when the container starts, even if nothing
            // injects it.
            Container.Bind<ApplicationQuitOverrideHandler>().FromNewComponentOnNewGameObject()
                .WithGameObjectName("ApplicationQuitOverrideHandler").AsSingle().NonLazy();

            // Each ApplicationWantsToQuitSignal fired on the bus calls Quit on a single
            // FileQuitHandler that the container creates. This depends on the signal declaration
            // above.
            Container.BindSignal<ApplicationWantsToQuitSignal>().ToMethod<FileQuitHandler>(x => x.Quit).From(x => x.AsSingle());
        }
    }
}

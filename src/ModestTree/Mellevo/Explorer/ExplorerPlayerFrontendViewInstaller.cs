/*
 * Extends the base front-end installer with a stats screen, two canvases, and a handler that
 * destroys both canvases when the container is disposed. The base bindings are installed first,
 * then these additions go into the same container.
 */
using Zenject;
using ModestTree.Common;
using ModestTree.Dalrelor;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerPlayerFrontendViewInstaller : ExplorerPlayerFrontendViewBaseInstaller
    {
        public override void InstallBindings()
        {
            base.InstallBindings();
            Installer<StatsScreenInstaller>.Install(Container);

            Container.BindInterfacesAndSelfTo<FrontendDisposeHandler>().AsSingle();

            // Both canvases are single MgCanvas instances from the StandardBlankCanvas prefab
            // resource. They are told apart only by the ids MenuCanvas and PopupCanvas, so
            // anything that injects them needs the matching Inject Id.
            Container.Bind<MgCanvas>().WithId("MenuCanvas")
                .FromComponentInNewPrefabResource("StandardBlankCanvas", "ExplorerPlayerWindowCanvas").AsSingle();
            Container.Bind<MgCanvas>().WithId("PopupCanvas")
                .FromComponentInNewPrefabResource("StandardBlankCanvas", "ExplorerPlayerPopupCanvas").AsSingle();
        }

        class FrontendDisposeHandler : ILateDisposable
        {
            MgCanvas _popupCanvas;
            MgCanvas _menuCanvas;

            public FrontendDisposeHandler(
                [Inject(Id = "PopupCanvas")] MgCanvas popupCanvas,
                [Inject(Id = "MenuCanvas")] MgCanvas menuCanvas)
            {
                _popupCanvas = popupCanvas;
                _menuCanvas = menuCanvas;
            }

            /// <summary>
            /// Zenject calls LateDispose after the ordinary Dispose calls. Object is
            /// UnityEngine.Object here, so Destroy removes each canvas GameObject at the end of the
            /// frame.
            /// </summary>
            public void LateDispose()
            {
                Object.Destroy(_popupCanvas.gameObject);
                _popupCanvas = null;

                Object.Destroy(_menuCanvas.gameObject);
                _menuCanvas = null;
            }
        }
    }
}

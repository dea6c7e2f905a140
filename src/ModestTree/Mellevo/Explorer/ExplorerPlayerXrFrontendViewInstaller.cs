/*
 * Extends the base frontend view bindings for XR. It adds the XR keyboard and the XR menu and
 * frontend handlers, points both the menu and popup canvas ids at the one canvas resolved as
 * "VrMenuCanvas" from a parent container, and hands the XR manager's camera to MtCamera.
 */
using ModestTree.Dalrelor;
using ModestTree.Mellevo.Explorer.PlayerApi;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	public class ExplorerPlayerXrFrontendViewInstaller : ExplorerPlayerFrontendViewBaseInstaller
	{
		[Inject]
		public ExplorerXrManager ExplorerXrManager;

		public override void InstallBindings()
		{
			// The base bindings go in first, so the XR bindings below add to that set.
			base.InstallBindings();

			XrKeyboardInstaller.InstallFromResource(Container);

			Container.BindInterfacesAndSelfTo<XrMenuHandler>().AsSingle();
			Container.BindInterfacesAndSelfTo<XrFrontendHandler>().AsSingle();

			// Both ids resolve the same "VrMenuCanvas" instance, so menus and popups are drawn on
			// one canvas.
			Container.Bind<MgCanvas>().WithId("MenuCanvas")
			         .FromResolve("VrMenuCanvas").AsSingle();

			Container.Bind<MgCanvas>().WithId("PopupCanvas")
			         .FromResolve("VrMenuCanvas").AsSingle();

			Container.Bind<Camera>().FromInstance(ExplorerXrManager.Camera).AsCached()
			         .WhenInjectedInto<MtCamera>();

			Container.BindInterfacesAndSelfTo<MtCamera>().AsSingle();
		}
	}
}

/*
 * Wires PlayerUi as a singleton together with the factory it uses to build PlayerUiView.
 * PlayerUiView in turn receives factories for notification, image, video and facts views, a menu
 * bar and a menu controller, plus named UI prefabs. Most bindings are limited with
 * WhenInjectedInto, so each prefab reaches only the class that instantiates it.
 */
using UnityEngine;
using ModestTree.Dalrelor;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    // PlayerUiInstaller installs the bindings for the player UI and its views.
    public class PlayerUiInstaller : Installer<PlayerUiInstaller>
    {
        public override void InstallBindings()
        {
            Container.BindInterfacesAndSelfTo<PlayerUi>().AsSingle();
            Container.BindFactory<PlayerUiView, PlayerUiView.Factory>().WhenInjectedInto<PlayerUi>();

            Container.BindUiFactory("XplorerPlayerMenu@PlayerUI").WhenInjectedInto<PlayerUiView>();

            // PlayerUi gets a new canvas built from the resource prefab, which it requests by the
            // "PopupCanvas" id.
            Container.Bind<MgCanvas>().WithId("PopupCanvas").FromComponentInNewPrefabResource("Talsalio/StandardBlankCanvas").WhenInjectedInto<PlayerUi>();
            Container.BindFactory<MgCanvas, Transform, NotificationWindowView, NotificationWindowView.Factory>().WhenInjectedInto<PlayerUiView>();
            Container.BindFactory<MgCanvas, Transform, ImageUiView, ImageUiView.Factory>().WhenInjectedInto<PlayerUiView>();
            Container.BindFactory<MgCanvas, Transform, VideoUiView, VideoUiView.Factory>().WhenInjectedInto<PlayerUiView>();
            Container.BindFactory<MgCanvas, Transform, FactsUiView, FactsUiView.Factory>().WhenInjectedInto<PlayerUiView>();

            Container.BindUiFactory("XplorerPlayerMenu@RightPlayerRowSeparator").WhenInjectedInto<PlayerUiMenuController>();
            Container.BindUiFactory("XplorerPlayerMenu@NotificationWindow").WhenInjectedInto<NotificationWindowView>();
            Container.BindUiFactory("XplorerPlayerMenu@MenuWindow").WhenInjectedInto<ContentWindowView>();

            // Unlike the factories around it, this one has no WhenInjectedInto, so any class may
            // request it.
            Container.BindFactory<PlayerUiView, PlayerUiMenuController, PlayerUiMenuController.Factory>();

            Container.BindFactory<Transform, MenuBar, MenuBar.Factory>().WhenInjectedInto<PlayerUiView>();
            // MenuBar takes two UI factories, which are told apart by the "MenuBarFactory" and
            // "RowSeparatorFactory" ids.
            Container.BindUiFactory("MenuBarFactory", "MenuBar@MenuBar").WhenInjectedInto<MenuBar>();
            Container.BindUiFactory("RowSeparatorFactory", "MenuBar@MenuBarSeparator").WhenInjectedInto<MenuBar>();
        }
    }
}

/*
 * Registers the window manager, the window stack, split-window and menu factories, and the menu's
 * named UI factories. Two static helpers bind popups: one uses the "Popups" prefabs and the other
 * uses the "EntryPointPopups" prefabs. Both bind the same three popup types and the same two
 * factory ids. In each set, the WhenInjectedInto conditions, not the ids, keep each popup type's
 * prefabs apart.
 */
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.DorriZa
{
    public class DorriZaInstaller : Installer<DorriZaInstaller>
    {
        public override void InstallBindings()
        {
            Container.BindInterfacesAndSelfTo<WindowManager>().AsSingle();
            // The window manager ticks with order 1000 and is disposed with order -1000. This
            // places it at opposite ends of those two orderings relative to bindings that keep the
            // default order.
            Container.BindTickableExecutionOrder<WindowManager>(1000);
            Container.BindDisposableExecutionOrder<WindowManager>(-1000);
            // AsCached makes one WindowStack for this binding and hands that same instance to
            // everyone who injects it.
            Container.Bind<WindowStack>().AsCached();
            Container.BindFactory<FixedVerticalSplitWindow, FixedVerticalSplitWindow.Factory>();
            Container.BindFactory<FixedHorizontalSplitWindow, FixedHorizontalSplitWindow.Factory>();
            Container.BindFactory<RectTransform, string, WindowControl, WindowControl.Factory>();
            Container.BindFactory<WindowMenu, WindowMenu.Factory>();
            // These are named factories: consumers pick them by the ids "MenuBackground" and
            // "MenuItem", not by type.
            Container.BindUiFactory("MenuBackground", "WindowDockDecorations@MenuBackground");
            Container.BindUiFactory("MenuItem", "WindowDockDecorations@MenuItem");
        }

        public static void InstallStandardUis(DiContainer container)
        {
            InstallStandardPopups(container);
        }

        /// <summary>
        /// Each popup type gets a shared window frame ("PopupWindow") and its own dialog layout
        /// ("PopupAppearance"). For example, PopupTwoButtons receives the DeleteDialog appearance.
        /// </summary>
        static void InstallStandardPopups(DiContainer container)
        {
            container.BindUiFactory("PopupWindow", "Popups@PopupWindow").WhenInjectedInto<PopupOneButton>();
            container.BindUiFactory("PopupAppearance", "Popups@OkayDialog").WhenInjectedInto<PopupOneButton>();
            container.BindFactory<PopupOneButton, PopupOneButton.Factory>();

            container.BindUiFactory("PopupWindow", "Popups@PopupWindow").WhenInjectedInto<PopupTwoButtons>();
            container.BindUiFactory("PopupAppearance", "Popups@DeleteDialog").WhenInjectedInto<PopupTwoButtons>();
            container.BindFactory<PopupTwoButtons, PopupTwoButtons.Factory>();

            container.BindUiFactory("PopupWindow", "Popups@PopupWindow").WhenInjectedInto<PopupThreeButtons>();
            container.BindUiFactory("PopupAppearance", "Popups@YesNoCancelDialog").WhenInjectedInto<PopupThreeButtons>();
            container.BindFactory<PopupThreeButtons, PopupThreeButtons.Factory>();
        }

        public static void InstallFrontendUis(DiContainer container)
        {
            InstallFrontendPopups(container);
        }

        /// <summary>
        /// These are frontend counterparts of the standard popups: the same ids and popup types,
        /// built from the EntryPointPopups prefabs.
        /// </summary>
        static void InstallFrontendPopups(DiContainer container)
        {
            container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindow").WhenInjectedInto<PopupOneButton>();
            container.BindUiFactory("PopupAppearance", "EntryPointPopups@OneButtonDialog").WhenInjectedInto<PopupOneButton>();
            container.BindFactory<PopupOneButton, PopupOneButton.Factory>();

            container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindow").WhenInjectedInto<PopupTwoButtons>();
            container.BindUiFactory("PopupAppearance", "EntryPointPopups@TwoButtonDialog").WhenInjectedInto<PopupTwoButtons>();
            container.BindFactory<PopupTwoButtons, PopupTwoButtons.Factory>();

            container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindow").WhenInjectedInto<PopupThreeButtons>();
            container.BindUiFactory("PopupAppearance", "EntryPointPopups@ThreeButtonDialog").WhenInjectedInto<PopupThreeButtons>();
            container.BindFactory<PopupThreeButtons, PopupThreeButtons.Factory>();
        }
    }
}

/*
 * Registers the dialog popup types with Zenject from prefabs set in a ScriptableObject asset. The
 * base installer binds the two handler factories, a window factory and a view prefab factory for
 * each handler, then installs the about and do-not-show-again popups and the color button factory.
 * The two empty subclasses exist only so each can be created as its own asset with its own
 * prefabs.
 */
using System;
using ModestTree.DorriZa;
using Zenject;
using ModestTree;
using ModestTree.Dalrelor;
using ModestTree.Mellevo;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo
{
    public class BaseCommonPopupsInstaller<T> : ScriptableObjectInstaller<T>
        where T : ScriptableObjectInstaller<T>
    {
        /// <summary>
        /// Must have all three views assigned in the asset, as the bindings read them when the
        /// popups are built.
        /// </summary>
        public Settings CommonPopupSettings;

        public override void InstallBindings()
        {
            BindUiFactories();

            Container.Install<AboutPopupInstaller>();
            Container.Install<OkayDoNotShowAgainPopupInstaller>();

            Container.BindFactory<IMgButton, MgColorButton.ColorPickerType, MgColorButton, MgColorButton.Factory>();
        }

        private void BindUiFactories()
        {
            // AsSingle gives one factory per handler type, and that factory creates a new handler
            // on every Create call.
            Container.BindFactory<InputDialogPopupHandler.Factory.Args, InputDialogPopupHandler,
                InputDialogPopupHandler.Factory>().AsSingle();

            Container.BindFactory<TextDialogPopupHandler.Factory.Args, TextDialogPopupHandler,
                TextDialogPopupHandler.Factory>().AsSingle();

            // The window factory is built on first use with the click-blocker view's game object,
            // cached, and offered only to dialog handlers under the "PopupWindow" id.
            Container.Bind<IUiFactory>().WithId("PopupWindow")
                .FromMethod(c => new UiFactoryPrefab(c.Container.Resolve<IUiBuilder>(), CommonPopupSettings.ClickBlockerWindowView.gameObject))
                .AsCached().WhenInjectedInto<DialogPopupHandlerBase>();

            // Both view factories share the "PopupView" id, and WhenInjectedInto decides which
            // prefab each handler gets.
            Container.BindUiPrefabFactory<InputDialogPopupView>(CommonPopupSettings.InputDialogPopupView, "PopupView")
                .WhenInjectedInto<InputDialogPopupHandler>();

            Container.BindUiPrefabFactory<TextDialogPopupView>(CommonPopupSettings.TextDialogPopupView, "PopupView")
                .WhenInjectedInto<TextDialogPopupHandler>();
        }

        [Serializable]
        public class Settings
        {
            public PopupBaseView ClickBlockerWindowView;
            public InputDialogPopupView InputDialogPopupView;
            public TextDialogPopupView TextDialogPopupView;
        }
    }

    [CreateAssetMenu(fileName = "LargeFormatCommonPopupsInstaller", menuName = "Installers/Common/Popups/LargeFormatCommonPopupsInstaller")]
    public class LargeFormatCommonPopupsInstaller : BaseCommonPopupsInstaller<LargeFormatCommonPopupsInstaller>
    {
    }

    [CreateAssetMenu(fileName = "LegacyCommonPopupsInstaller", menuName = "Installers/Common/Popups/LegacyCommonPopupsInstaller")]
    public class LegacyCommonPopupsInstaller : BaseCommonPopupsInstaller<LegacyCommonPopupsInstaller>
    {
    }
}

/*
 * Registers the privacy policy helper as a single shared instance and sets up how privacy policy
 * popups are built. Three named UI factories, for the window, the appearance and the inline button
 * row, are bound only for injection into PrivacyPolicyPopup, so the same ids can mean other
 * prefabs elsewhere. The popup factory then lets the helper create popups that receive these.
 */
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Frontend
{
    public class PrivacyPolicyInstaller : Installer<PrivacyPolicyInstaller>
    {
        public override void InstallBindings()
        {
            Container.Bind<PrivacyPolicyHelper>().AsSingle();
            
            InstallPopup();
        }

        void InstallPopup()
        {
            Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindow")
                .WhenInjectedInto<PrivacyPolicyPopup>();
            
            Container.BindUiFactory("PopupAppearance", "TextAssetPopup@TextAssetPopup")
                .WhenInjectedInto<PrivacyPolicyPopup>();

            Container.BindUiFactory("InLineButtonFactory", "TextAssetPopup@ButtonLinePanel")
                .WhenInjectedInto<PrivacyPolicyPopup>();

            // With this binding, PrivacyPolicyPopup.Factory.Create returns a new popup with its
            // constructor and injected method filled from the bindings above.
            Container.BindFactory<PrivacyPolicyPopup, PrivacyPolicyPopup.Factory>();

        }

    }
}

/*
 * Registers, through a Unity asset-based Zenject installer, a single shared PrivacyPolicyHelper
 * and the parts PrivacyPolicyPopup needs. Those parts are two named UI factories and a prefab
 * factory for the inline button row, each bound only for injection into that popup, plus the
 * popup's own placeholder factory.
 */
using ModestTree.Util;
using UnityEngine;
using Zenject;
using Mgui = ModestTree.Dalrelor;
namespace ModestTree.Frontend
{
    [CreateAssetMenu(fileName = "PrivacyPolicyInstaller", menuName = "Installers/Explorer/PrivacyPolicyInstaller")]
    public class PrivacyPolicyInstaller : ScriptableObjectInstaller<PrivacyPolicyInstaller>
    {
        [SerializeField]
        private Settings _settings;
        public override void InstallBindings()
        {
            Container.Bind<PrivacyPolicyHelper>().AsSingle();

            InstallPopup();
        }
        private void InstallPopup()
        {
            Container.BindUiFactory("PopupWindow", "EntryPointPopups@FrontendPopupWindow")
                .WhenInjectedInto<PrivacyPolicyPopup>();

            Container.BindUiFactory("PopupAppearance", "TextAssetPopup@TextAssetPopup")
                .WhenInjectedInto<PrivacyPolicyPopup>();

            // _settings.InLineButtonRow is read when the bindings are installed, so the row prefab
            // is whatever value is serialized on this asset.
            Container.BindUiPrefabFactory(_settings.InLineButtonRow, "InLineButtonFactory")
                .WhenInjectedInto<PrivacyPolicyPopup>();

            Container.BindFactory<PrivacyPolicyPopup, PrivacyPolicyPopup.Factory>();
        }

        [System.Serializable]
        class Settings
        {
            public Mgui.MgListRowView InLineButtonRow;
        }
    }
}

/*
 * Binds the standalone Explorer player's services: error handling, loading-screen notification,
 * hot keys, quality settings and asset preloading as singletons, plus the shared player, UI,
 * localization, popup and DorriZa installers. The input mode handed to MguiInstaller is decided
 * once, at install time, from the scene settings and the platform.
 */
using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class ExplorerPlayerStandaloneInstaller : Installer<ExplorerPlayerStandaloneInstaller>
    {
        public override void InstallBindings()
        {
            Container.BindInterfacesAndSelfTo<ExplorerPlayerCriticalErrorHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<ExplorerLoadingScreenNotifier>().AsSingle();
            Container.BindInterfacesAndSelfTo<ExplorerPlayerHotKeyHandler>().AsSingle();
            Container.BindInterfacesAndSelfTo<QualitySettingsManager>().AsSingle();
            Container.BindInterfacesAndSelfTo<ExplorerAssetPreloader>().AsSingle();

            // Loads the AvatarInstaller asset from Resources and runs its bindings into this
            // container.
            ScriptableObjectInstaller<AvatarInstaller>.InstallFromResource(Container);

            Container.Bind<ICommonPopupHandler>().To<CommonPopupHandler>().AsSingle();

            ExplorerPlayerInstaller.Install(Container);
            UiGenericControlFactoryInstaller.Install(Container);
            TalsalioLocalizationInstaller.Install(Container);
            UiImporterMguiInstaller.Install(Container);
            PortalHelperInstaller.Install(Container);
            UiImporterInstaller.Install(Container);
            // Registers two named UI factories, List and Tree, using the same Name@Name template
            // form as the other UI bindings.
            Container.BindUiFactory("List", "List@List");
            Container.BindUiFactory("Tree", "Tree@Tree");
            DorriZaInstaller.Install(Container);
            DorriZaInstaller.InstallStandardUis(Container);

            var settings = ProductSceneSettings.GetSceneSettings();
            // Keyboard is the fallback. Because the VR check comes first, a VR project on a mobile
            // device still gets Vr, and only non-VR mobile builds get Mobile.
            var inputType = MguiInstaller.InputType.Keyboard;

            if (settings.Project.IsVrSelected)
            {
                inputType = MguiInstaller.InputType.Vr;
            }
            else if (UnityPlatformHelper.IsMobile)
            {
                inputType = MguiInstaller.InputType.Mobile;
            }

            MguiInstaller.InstallFromResource(Container, inputType);
            ErrorPopupInstaller.InstallFromResource(Container);
        }
    }
}

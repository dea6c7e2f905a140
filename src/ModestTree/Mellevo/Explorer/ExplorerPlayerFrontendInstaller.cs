/*
 * Installs the non-VR Explorer frontend. It asserts that the scene settings request no VR, then
 * installs the core and UI installers. It also binds a facade factory where each Create builds a
 * subcontainer from ExplorerPlayerFrontendViewInstaller and resolves the facade from it.
 */
using System;
using Zenject;
using ModestTree.Common;
using ModestTree.Dalrelor;

namespace ModestTree.Mellevo.Explorer;

public class ExplorerPlayerFrontendInstaller : Installer<ExplorerPlayerFrontendInstaller>
{
    /// <summary>
    /// Injected before InstallBindings runs, which reads it for the VR asserts.
    /// </summary>
    [Inject]
    [NonSerialized]
    public ProductSceneSettings SceneSettings;

    public override void InstallBindings()
    {
        Assert.That(!SceneSettings.Devices.IsVrRequired,
            "Using ExplorerPlayerFrontendInstaller should not have VR required, use an XR frontend installer instead");
        Assert.That(!SceneSettings.Devices.IsVrSupported,
            "Using ExplorerPlayerFrontendInstaller should not have VR supported, use a mixed frontend installer instead");

        ExplorerPlayerFrontendCoreInstaller.InstallFromResource(Container);

        MguiInstaller.InstallFromResource(Container);

        Container.BindFactory<ExplorerPlayerFrontendViewFacade, ExplorerPlayerFrontendViewFacade.Factory>()
            .FromSubContainerResolve().ByInstaller<ExplorerPlayerFrontendViewInstaller>();
    }
}

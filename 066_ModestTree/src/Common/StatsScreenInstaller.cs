using Zenject;

namespace ModestTree.Common
{
    /// <summary>
    /// Binds the stats screen that the scene's parts add their lines to.
    /// </summary>
    public class StatsScreenInstaller : Installer<StatsScreenInstaller>
    {
        public override void InstallBindings()
        {
            Container.Bind<StatsScreenHandler>().AsSingle();
        }
    }
}

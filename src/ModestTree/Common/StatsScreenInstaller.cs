using Zenject;

namespace ModestTree.Common
{
    /// <summary>
    /// Binds the one stats screen handler of a context, to which other parts add their lines.
    /// </summary>
    public class StatsScreenInstaller : Installer<StatsScreenInstaller>
    {
        public override void InstallBindings()
        {
            Container.BindInterfacesAndSelfTo<StatsScreenHandler>().AsSingle();
        }
    }
}

/*
 * Registers AsyncProcessor as a single shared instance under its own type and its interfaces, with
 * execution order 100.
 */
using Zenject;

namespace ModestTree.Util
{
    public class AsyncProcessorInstaller : Installer<AsyncProcessorInstaller>
    {
        [Inject]
        public AsyncProcessorInstaller()
        {
        }

        public override void InstallBindings()
        {
            Container.BindInterfacesAndSelfTo<AsyncProcessor>().AsSingle();
            Container.BindExecutionOrder<AsyncProcessor>(100);
        }
    }
}

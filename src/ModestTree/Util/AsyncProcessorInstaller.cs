/*
 * Registers AsyncProcessor as one shared instance, bound to its interfaces and itself, with
 * execution order 100.
 */
using Zenject;

namespace ModestTree.Util
{
    public class AsyncProcessorInstaller : Installer<AsyncProcessorInstaller>
    {
        public override void InstallBindings()
        {
            Container.BindInterfacesAndSelfTo<AsyncProcessor>().AsSingle();
            Container.BindExecutionOrder<AsyncProcessor>(100);
        }
    }
}

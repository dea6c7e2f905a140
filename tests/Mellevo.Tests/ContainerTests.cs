/*
 * Checks that the VoIP installer, without its voice assets, binds the mock client as one shared
 * instance.
 */
using ModestTree.Mellevo;
using Xunit;
using Zenject;

namespace Mellevo.Tests
{
    // The program's installers joined by the DI container replacement.
    public class ContainerTests
    {
        [Fact]
        public void VoipGlobalInstallerFallsBackToTheMockClientWithoutVoiceInstallerAssets()
        {
            var container = new DiContainer();

            ScriptableObjectInstaller<VoipGlobalInstaller>.InstallFromResource(container);

            Assert.IsType<MockVoipClient>(container.Resolve<IVoipClient>());
            // Two resolves returning the same object show that the binding is a single instance.
            Assert.Same(container.Resolve<IVoipClient>(), container.Resolve<IVoipClient>());
        }
    }
}

using System.Threading.Tasks;
using ModestTree.NativeUtils;
using Xunit;
using Zenject;

namespace Mellevo.Tests
{
    public class NativeUtilsTests
    {
        [Fact]
        public async Task OnThisMachineEveryPermissionIsGrantedAndThePickersAnswerAsDismissed()
        {
            var container = new DiContainer();
            NativeUtilInstaller.Install(container);

            var permissions = container.Resolve<NativePermissionsHandler>();
            Assert.True(permissions.IsMicrophoneAuthorized());
            Assert.True(await permissions.RequestCamera());
            Assert.True(await permissions.RequestLocationPermissions());

            var browser = container.Resolve<INativeFileBrowser>();
            Assert.IsType<MockFileBrowser>(browser);
            Assert.Null(await browser.OpenFolder("Choose a folder"));
            Assert.Empty(await browser.OpenFilesWithExtension("Choose files", INativeFileBrowser.ImageExtensions));
            Assert.Null((await browser.SaveFile("Save", "screenshot", "png")).Path);
        }
    }
}

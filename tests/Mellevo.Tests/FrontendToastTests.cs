using System;
using System.IO;
using System.Linq;
using System.Threading;
using ModestTree.Common;
using ModestTree.DorriZa;
using ModestTree.Mellevo.Explorer;
using ModestTree.Util;
using Xunit;

namespace Mellevo.Tests
{
    public class FrontendToastTests
    {
        [Fact]
        public void ARefusedLaunchShowsTheLicenceToastWhichClosesOnItsTimeout()
        {
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            var frontend = FrontendTests.StartFrontend(servers.ApiUrl);
            var before = UnityEngine.Object.FindObjectsOfType<ToastView>(true);
            ExplorerPlayerFrontendViewFacade view = null;

            try
            {
                // As the runner's installer (035 ExplorerPlayerManagerInstaller) installs the toasts, and
                // the frontend controller starts its view.
                ToastInstaller.InstallFromResource(frontend.ParentContainer);
                view = frontend.Resolve<ExplorerPlayerFrontendViewFacade.Factory>().Create();
                view.Initialize();
                ApiHelper.UserId = "alice";
                ApiHelper.AccessToken = FrontendTests.Frames(frontend.Resolve<PortalHelper>().Login("alice", "alice-pass")).AccessToken;
                var project = frontend.Resolve<ProjectsHelper>().CreateTempLocalProject(Directory.CreateTempSubdirectory().FullName);
                project.OnlineId = "1";

                // The licence server refuses: the launch ends in the frontend's toast.
                Assert.False(FrontendTests.Frames(frontend.Resolve<LaunchController>().TryLaunchSinglePlayer(
                    project, new LessonsHelper.LessonModel(), null, CancellationToken.None)));
                var toast = UnityEngine.Object.FindObjectsOfType<ToastView>(true).Except(before).Single();
                Assert.Equal("ToastPanel", toast.transform.parent.name);
                Assert.Equal("Invalid License", toast.TitleText.Text);
                Assert.Equal("Cannot enter lesson without a valid license. Please contact your license admin.", toast.MessageText.Text);

                // A warning closes by itself after its five seconds and the fade: the toast's root goes.
                var shown = System.Diagnostics.Stopwatch.StartNew();
                FrontendSettingsTests.Until(() => toast.Root == null, System.Threading.Tasks.Task.CompletedTask);
                Assert.True(toast.Root == null);
                Assert.InRange(shown.Elapsed.TotalSeconds, 5, 8);
            }
            finally
            {
                ApiHelper.AccessToken = string.Empty;
                ApiHelper.UserId = string.Empty;
                view?.Dispose();
                view?.LateDispose();
                FrontendTests.Stop();
            }
        }
    }
}

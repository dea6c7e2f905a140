using System;
using System.IO;
using System.Linq;
using System.Threading;
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.Mellevo.Explorer;
using ModestTree.Util;
using UnityEngine;
using Xunit;
using Zenject;

namespace Mellevo.Tests
{
    public class FrontendProjectsTests
    {
        [Fact]
        public void TheProjectsScreenListsTheSignedInUsersPublishedProjects()
        {
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            var frontend = FrontendTests.StartFrontend(servers.ApiUrl);
            var views = frontend.CreateSubContainer();
            ExplorerPlayerFrontendViewInstaller.Install(views);
            var screen = new GameObject("ProjectsScreen", typeof(RectTransform)).GetComponent<RectTransform>();
            var view = views.Resolve<ProjectsView.Factory>().Create(screen);
            using var stop = new CancellationTokenSource();

            try
            {
                // Signed in as the log-in screen leaves it: it refreshes the online projects.
                var login = FrontendTests.Frames(frontend.Resolve<PortalHelper>().Login("alice", "alice-pass"));
                ApiHelper.UserId = "alice";
                ApiHelper.AccessToken = login.AccessToken;
                var projects = frontend.Resolve<ProjectsHelper>();
                Assert.True(FrontendTests.Frames(projects.RefreshOnlineProjects(stop.Token)));

                var browse = frontend.Resolve<ProjectsController>().StartProjects(stop.Token);
                for (var frame = 0; frame < 5; frame++)
                {
                    PlayerLoop.RunFrame();
                }

                var project = Assert.Single(projects.GetAllProjects(), p => p.IsOnline);
                Assert.Equal("Sample Project", project.Name);
                Assert.Equal(ProjectsHelper.ProjectModel.Status.Download, project.DownloadStatus.Value);
                // The screen's project list shows it in one of its rows (local projects may stand beside it).
                Assert.Contains(view.Panel.ProjectList.Rows, row => ((ProjectsController.ProjectRowModel)row.Tags.MainTag).Projects.Contains(project));
                Assert.False(view.Panel.NoProjectsText.gameObject.activeSelf);
                Assert.False(browse.IsCompleted);
            }
            finally
            {
                ApiHelper.AccessToken = string.Empty;
                ApiHelper.UserId = string.Empty;
                stop.Cancel();
                view.Dispose();
                FrontendTests.Stop();
            }
        }
    }
}

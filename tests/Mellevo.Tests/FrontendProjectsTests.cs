/*
 * UI-level tests of the frontend's project flows: launching a lesson in multiplayer with an
 * invited user, and downloading and then deleting an online project. The launch test drives the
 * real screens through FrontendRun, finding controls by name and pumping frames with Until,
 * because lists and popups fill in over several frames. The download test uses the SignedIn
 * fixture, which starts the host and the frontend, signs in, finds the one online project and
 * clears the shared static ApiHelper state on dispose. Both tests remove downloaded folders
 * themselves, since a project's LocalPath is not removed by the run or the fixture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ModestTree.Common;
using ModestTree.Mellevo;
using ModestTree.Frontend;
using ModestTree.DorriZa;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Unity;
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
        public void AHostPicksWhomToInviteAndTheRoomIsMadeOnThePortalBeforeTheLicenceRefusesTheLaunch()
        {
            // Downloaded supplies the lessons list and a project already on disk; both are handed
            // to FrontendTests.Forget in the finally.
            using var run = FrontendTests.Downloaded(out var lessons, out var project);
            try
            {
                var intro = run.Find<MgText>("LessonName", "ProjectsScreen");
                // The row's text is filled in over frames, so the test waits for the lesson name
                // before clicking.
                Assert.True(FrontendRun.Until(() => intro.Text == "Intro"));
                // The clickable button is on the text's parent row.
                FrontendRun.Click(intro.transform.parent.GetComponent<MgButton>());
                // Multiplayer chosen in the launch popup, then launch.
                var prompt = run.Find<MgButton>("MultiPlayerButton").transform.parent;
                FrontendRun.Click(prompt.Find("MultiPlayerButton"));
                // Single fails the test if the popup holds no launch button, or more than one.
                FrontendRun.Click(prompt.GetComponentsInChildren<MgButton>().Single(b => b.name == "LaunchButton"));

                // The host types the start of Bob's id in the filter: of the project's members, his row alone stays.
                var bobId = run.Servers.Data.Users.Single(user => user.Username == "bob").Id;
                var filter = run.Find<MgInputField>("InviteUsersInputField");
                var users = filter.transform.parent.GetComponentInChildren<MgList>();
                // Two rows are the project's members before any filter is typed.
                Assert.True(FrontendRun.Until(() => users.Rows.Count == 2));
                FrontendRun.Click(filter);
                // The first eight characters of bobId narrow the list, and the next assertion
                // requires the visible labels to be exactly bobId.
                KeyboardInput.Type(bobId.Substring(0, 8));
                Assert.True(FrontendRun.Until(() => users.VisibleRows.Select(row => row.View?.Label.Text).SequenceEqual(new[] { bobId })));

                // He ticks Bob's box and presses launch.
                MgText bob = null;
                // Scans every text object for an active label showing bobId. LastOrDefault takes
                // the latest match, and the assignment inside the lambda keeps it for the next
                // line.
                Assert.True(FrontendRun.Until(() => (bob = UnityEngine.Object.FindObjectsOfType<MgText>().LastOrDefault(text =>
                    text.gameObject.activeInHierarchy && text.name == "txt_label" && text.Text == bobId)) != null));
                FrontendRun.Click(bob.transform.parent.Find("UserToggleBox").GetComponent<MgToggle>());
                // The launch button is the one beside SelectAllToggle, in the invite panel, not
                // the earlier popup's.
                FrontendRun.Click(run.Find<MgToggle>("SelectAllToggle").transform.parent.GetComponentsInChildren<MgButton>().Single(b => b.name == "LaunchButton"));

                // The launch is refused with a licence toast, yet the room must already exist on
                // the server.
                Assert.True(FrontendRun.Until(() => FrontendTests.Toasted("Invalid License")));
                // Exactly one room was made.
                var room = Assert.Single(run.Servers.Data.Rooms.Values);
                Assert.Equal("1", room.ProjectId);
                // The room starts at the key of the first lesson row, the one clicked above.
                Assert.Equal(((ProjectsController.LessonRowModel)lessons.Rows[0].Tags.MainTag).LessonModel.Key.ToString(), room.StartingLesson);
                Assert.Contains(bobId, room.Users);
            }
            finally
            {
                FrontendTests.Forget(run, project);
            }
        }

        [Fact]
        public void AnOnlineProjectIsPublishedDownloadedToDiskAndDeletedAgain()
        {
            // Disposed by using when the method ends; the finally here only deals with the project
            // folder.
            using var run = new SignedIn();
            var downloads = run.Frontend.Resolve<ProjectDownloadController>();
            var project = run.Project;

            try
            {
                var result = FrontendTests.Frames(downloads.StartProjectDownloadNoConfirmation(project, false, run.Stop.Token));

                // The status and reason go into the assert message, so a failed download shows why
                // it failed.
                Assert.True(result.Status == ProjectDownloadController.DownloadStatuses.Succeeded, $"{result.Status}: {result.Reason}");
                // The shipped publish's lesson, at the place its file manifest gives it.
                Assert.Equal(File.ReadAllBytes(Path.Combine(run.Servers.Data.Folder, "projects", "1", "files", "Lessons", "Intro.xpub")),
                    File.ReadAllBytes(Path.Combine(project.LocalPath, "Productions", "Lessons", "Intro.xpub")));
                // The file manifest is kept locally with the platform and language in its name.
                Assert.True(File.Exists(Path.Combine(project.LocalPath, "filemanifest_StandaloneWindows64_en.xml")));
                // The download asked the portal for a publish and keeps it as the synced one.
                Assert.Equal(ProjectsHelper.ProjectModel.Status.None, project.DownloadStatus.Value);
                Assert.True(project.IsSynced);

                // Deleting must report success and remove the whole LocalPath folder.
                Assert.True(downloads.DeleteProjectNoConfirmation(project));
                Assert.False(Directory.Exists(project.LocalPath));
            }
            finally
            {
                // Reached only when the download or the delete left the folder behind.
                if (project.LocalPath != null && Directory.Exists(project.LocalPath))
                {
                    Directory.Delete(project.LocalPath, true);
                }
            }
        }

        // The frontend started against the server stand-in (its shipped data) and Alice signed in
        // as the log-in screen leaves her: the online projects refreshed. Disposing resets what the run set.
        sealed class SignedIn : IDisposable
        {
            /// <summary>
            /// Set once in the constructor. Dispose cancels Stop and disposes Servers.
            /// </summary>
            public readonly Servers.Host Servers;
            public readonly DiContainer Frontend;
            public readonly ProjectsHelper.ProjectModel Project;
            public readonly CancellationTokenSource Stop = new CancellationTokenSource();

            public SignedIn()
            {
                // Unlike the download-update test, this serves the shipped data folder directly,
                // so tests using the fixture must not change served files.
                Servers = global::Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
                Frontend = FrontendTests.StartFrontend(Servers.ApiUrl);
                // The manifests' serializers, as 035 ExplorerPlayerManagerInstaller installs them for the runner.
                FileSystemSerializersInstaller.Install(Frontend.ParentContainer);
                var portal = Frontend.Resolve<PortalHelper>();

                // The object never reaches a using block if sign-in throws, so Dispose is called
                // here before rethrowing to stop the frontend and the host.
                try
                {
                    var login = FrontendTests.Frames(portal.Login("alice", "alice-pass"));
                    ApiHelper.AccessToken = login.AccessToken;
                    ApiHelper.UserId = FrontendTests.Frames(portal.GetCurrentUser(login.AccessToken)).id;
                    var projects = Frontend.Resolve<ProjectsHelper>();
                    Assert.True(FrontendTests.Frames(projects.RefreshOnlineProjects(Stop.Token)));
                    Project = Assert.Single(projects.GetAllProjects(), p => p.IsOnline);
                }
                catch
                {
                    Dispose();
                    throw;
                }
            }

            public void Dispose()
            {
                // Dispose does not delete downloaded project folders; each test does that.
                ApiHelper.AccessToken = string.Empty;
                ApiHelper.UserId = string.Empty;
                Stop.Cancel();
                FrontendTests.Stop();
                Servers.Dispose();
            }
        }
    }
}

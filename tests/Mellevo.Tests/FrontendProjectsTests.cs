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
            using var run = FrontendTests.Downloaded(out var lessons, out var project);
            try
            {
                var intro = run.Find<MgText>("LessonName", "ProjectsScreen");
                Assert.True(FrontendRun.Until(() => intro.Text == "Intro"));
                FrontendRun.Click(intro.transform.parent.GetComponent<MgButton>());
                // Multiplayer chosen in the launch popup, then launch.
                var prompt = run.Find<MgButton>("MultiPlayerButton").transform.parent;
                FrontendRun.Click(prompt.Find("MultiPlayerButton"));
                FrontendRun.Click(prompt.GetComponentsInChildren<MgButton>().Single(b => b.name == "LaunchButton"));

                // The host ticks "select all" (the project's members) and presses launch.
                var selectAll = run.Find<MgToggle>("SelectAllToggle");
                FrontendRun.Click(selectAll);
                FrontendRun.Click(selectAll.transform.parent.GetComponentsInChildren<MgButton>().Single(b => b.name == "LaunchButton"));

                Assert.True(FrontendRun.Until(() => FrontendTests.Toasted("Invalid License")));
                var room = Assert.Single(run.Servers.Data.Rooms.Values);
                Assert.Equal("1", room.ProjectId);
                Assert.Equal(((ProjectsController.LessonRowModel)lessons.Rows[0].Tags.MainTag).LessonModel.Key.ToString(), room.StartingLesson);
                Assert.Equal(2, room.Users.Count);
            }
            finally
            {
                FrontendTests.Forget(run, project);
            }
        }

        [Fact]
        public void AnOnlineProjectIsPublishedDownloadedToDiskAndDeletedAgain()
        {
            using var run = new SignedIn(DataWithAPublishedFile("Notes/Welcome.txt", "Productions/Notes/Welcome.txt", "hello"));
            var downloads = run.Frontend.Resolve<ProjectDownloadController>();
            var project = run.Project;

            try
            {
                var result = FrontendTests.Frames(downloads.StartProjectDownloadNoConfirmation(project, false, run.Stop.Token));

                Assert.True(result.Status == ProjectDownloadController.DownloadStatuses.Succeeded, $"{result.Status}: {result.Reason}");
                Assert.Equal("hello", File.ReadAllText(Path.Combine(project.LocalPath, "Productions", "Notes", "Welcome.txt")));
                Assert.True(File.Exists(Path.Combine(project.LocalPath, "filemanifest_StandaloneWindows64_en.xml")));
                // The download asked the portal for a publish and keeps it as the synced one.
                Assert.Equal(ProjectsHelper.ProjectModel.Status.None, project.DownloadStatus.Value);
                Assert.True(project.IsSynced);

                Assert.True(downloads.DeleteProjectNoConfirmation(project));
                Assert.False(Directory.Exists(project.LocalPath));
            }
            finally
            {
                if (project.LocalPath != null && Directory.Exists(project.LocalPath))
                {
                    Directory.Delete(project.LocalPath, true);
                }
                Directory.Delete(run.Data, true);
            }
        }

        // The frontend started against the server stand-in (its data folder given or the shipped one)
        // and Alice signed in as the log-in screen leaves her: the online projects refreshed.
        // Disposing resets what the run set.
        sealed class SignedIn : IDisposable
        {
            public readonly string Data;
            public readonly Servers.Host Servers;
            public readonly DiContainer Frontend;
            public readonly ProjectsHelper.ProjectModel Project;
            public readonly CancellationTokenSource Stop = new CancellationTokenSource();

            public SignedIn(string data = null)
            {
                Data = data ?? Path.Combine(AppContext.BaseDirectory, "data");
                Servers = global::Servers.Host.Start("http://127.0.0.1:0", Data);
                Frontend = FrontendTests.StartFrontend(Servers.ApiUrl);
                // The manifests' serializers, as 035 ExplorerPlayerManagerInstaller installs them for the runner.
                FileSystemSerializersInstaller.Install(Frontend.ParentContainer);
                var portal = Frontend.Resolve<PortalHelper>();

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
                ApiHelper.AccessToken = string.Empty;
                ApiHelper.UserId = string.Empty;
                Stop.Cancel();
                FrontendTests.Stop();
                Servers.Dispose();
            }
        }

        // The server stand-in's data with one file in the sample project and its publish's file
        // manifest (placing it under the publish's Productions folder), written by the program's own serializer.
        static string DataWithAPublishedFile(string path, string localPath, string text)
        {
            var data = FrontendDownloadTests.CopyOfTheData();
            var project = Path.Combine(data, "projects", "1");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(project, "files", path)));
            File.WriteAllText(Path.Combine(project, "files", path), text);

            var container = new DiContainer();
            SerializationInstaller.Install(container);
            FileSystemSerializersInstaller.Install(container);
            var source = new FileManifestSource((SourceKey)Guid.NewGuid(), (SourceKey)Guid.NewGuid(), path);
            var entry = FileManifestEntry.CreateAssetEntry(EntryKey.NewAssetKey(), source.AssetKey, localPath, path,
                new Guid[0], DateTime.UtcNow, text.Length, Path.GetFileNameWithoutExtension(path), "en");
            var manifest = new FileManifest(new List<FileManifestSource> { source }, new List<FileManifestEntry> { entry }, entry.Key, false);
            Directory.CreateDirectory(Path.Combine(project, "publish"));
            File.WriteAllText(Path.Combine(project, "publish", "manifest.xml"),
                container.Resolve<SerializationManager>().SerializeToXml("FileManifest", manifest).ToString());
            return data;
        }
    }
}

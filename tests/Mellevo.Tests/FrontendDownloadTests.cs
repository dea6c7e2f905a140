/*
 * Checks that a project already downloaded from the portal is brought up to date when its
 * published lesson and production hashes change in the served data. A temporary copy of the test
 * data is served by a started host, and the frontend is started against that host's API URL. The
 * user signs in and the single online project is updated twice, with the lesson rewritten between
 * the two updates. ApiHelper's fields are static and shared between tests, so End clears them and
 * the API URL is saved first and put back last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ModestTree.Mellevo;
using ModestTree.Mellevo.Explorer;
using ModestTree.Common;
using ModestTree.Util;
using Xunit;
using Zenject;

namespace Mellevo.Tests
{
    public class FrontendDownloadTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ADownloadedProjectIsUpdatedAfterThePortalsFileChanges(bool savedHashesLeftEmpty)
        {
            // A private copy is needed because ChangeTheLesson rewrites files, and the shipped
            // data folder must stay as it is for other tests.
            var data = CopyOfTheData();
            // Port 0 has the OS pick a free port, and servers.ApiUrl carries the port that was
            // actually bound.
            var servers = Servers.Host.Start("http://127.0.0.1:0", data);
            var apiUrl = ApiHelper.ApiUrl;
            var frontend = FrontendTests.StartFrontend(servers.ApiUrl);
            var stop = new CancellationTokenSource();
            // Declared outside the try so the finally can delete its folder. It stays null if
            // sign-in throws, which End allows for with project?.
            ProjectsHelper.ProjectModel project = null;
            try
            {
                // Registers the file-system serializers on the parent container so the download
                // can read and write manifest and hash files.
                FileSystemSerializersInstaller.Install(frontend.ParentContainer);
                var serializer = frontend.Resolve<SerializationManager>();
                project = SignInAndFindTheProject(frontend, stop.Token);
                var downloads = frontend.Resolve<ProjectDownloadController>();
                var file = "Productions/Lessons/Intro.xpub";

                // The shipped publish, then the portal's lesson changed.
                Assert.True(FrontendTests.Frames(downloads.StartUpdateProjectNoConfirmation(project, stop.Token)));
                // With true, the second update starts from an empty saved-hash file, and the
                // assertions below must still hold in that case.
                if (savedHashesLeftEmpty)
                {
                    // The saved hashes were cut off (the program stopped while writing them).
                    File.WriteAllText(Path.Combine(project.LocalPath, "productionhashes_StandaloneWindows64_en.xml"), "");
                }
                // The new hash is the value the last assertion expects to find in the local hash
                // file.
                var changed = ChangeTheLesson(data, serializer, "hash-2");
                Assert.True(FrontendTests.Frames(downloads.StartUpdateProjectNoConfirmation(project, stop.Token)));

                // The local lesson must be byte-for-byte the rewritten one, not the first
                // download.
                Assert.Equal(changed, File.ReadAllBytes(Path.Combine(project.LocalPath, file)));
                // The portal's hashes are kept beside the manifest: the next update compares against them.
                var hashes = FrontendTests.Frames(frontend.Resolve<FileManifestCache>().LoadProductionHashes(
                    Path.Combine(project.LocalPath, "productionhashes_StandaloneWindows64_en.xml")));
                // The lookup key is the file path with its separators normalized.
                Assert.Equal("hash-2", hashes.PathHashLookup[ModestTree.PathUtil.NormalizeDirectorySeparators(file)]);
            }
            finally
            {
                End(project, data, servers, stop);
                ApiHelper.ApiUrl = apiUrl;
            }
        }

        /// <summary>
        /// Stores the token and user id in ApiHelper's static fields for later portal calls, then
        /// refreshes the online projects. Assert.Single fails the test if there are zero or several
        /// online projects.
        /// </summary>
        internal static ProjectsHelper.ProjectModel SignInAndFindTheProject(DiContainer frontend, CancellationToken token)
        {
            var portal = frontend.Resolve<PortalHelper>();
            var login = FrontendTests.Frames(portal.Login("alice", "alice-pass"));
            ApiHelper.AccessToken = login.AccessToken;
            ApiHelper.UserId = FrontendTests.Frames(portal.GetCurrentUser(login.AccessToken)).id;
            var projects = frontend.Resolve<ProjectsHelper>();
            Assert.True(FrontendTests.Frames(projects.RefreshOnlineProjects(token)));
            return Assert.Single(projects.GetAllProjects(), p => p.IsOnline);
        }

        /// <summary>
        /// Clears the credentials first, then cancels, stops the frontend and the host, and deletes
        /// folders last.
        /// </summary>
        static void End(ProjectsHelper.ProjectModel project, string data, Servers.Host servers, CancellationTokenSource stop)
        {
            ApiHelper.AccessToken = string.Empty;
            ApiHelper.UserId = string.Empty;
            stop.Cancel();
            FrontendTests.Stop();
            servers.Dispose();
            // Skipped when sign-in failed or nothing reached the disk.
            if (project?.LocalPath != null && Directory.Exists(project.LocalPath))
            {
                Directory.Delete(project.LocalPath, true);
            }
            Directory.Delete(data, true);
        }

        /// <summary>
        /// Copies every file under the build output's data folder into a fresh temporary folder,
        /// keeping relative paths: data/projects/1/files/Lessons/Intro.xpub becomes
        /// &lt;temp&gt;/projects/1/files/Lessons/Intro.xpub.
        /// </summary>
        internal static string CopyOfTheData()
        {
            var data = Directory.CreateTempSubdirectory().FullName;
            var from = Path.Combine(AppContext.BaseDirectory, "data");
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                var to = Path.Combine(data, Path.GetRelativePath(from, file));
                // A file's subfolder may not exist yet in the copy. CreateDirectory does nothing
                // when it already does.
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(file, to);
            }
            return data;
        }

        // The sample project's lesson published again with a state more: the lesson and its production
        // hash written by the program's serializers, and its new size put in the publish's file manifest.
        static byte[] ChangeTheLesson(string data, SerializationManager serializer, string hash)
        {
            var project = Path.Combine(data, "projects", "1");
            var file = Path.Combine(project, "files", "Lessons", "Intro.xpub");
            // The lesson is read and written with the serializers of separately started lesson
            // services, while the hash file uses the frontend's serializer.
            var lessons = PlayerTests.StartLessonServices().Resolve<SerializationManager>();
            var lesson = lessons.DeserializeFromBinary<PublishData>(File.ReadAllBytes(file));
            lesson.States.Add(PlayerLessonTests.State("Details"));
            var bytes = lessons.SerializeToBinaryArray(lesson);

            var publish = Path.Combine(project, "publish", "StandaloneWindows64", "en");
            var manifest = Path.Combine(publish, "manifest.xml");
            // The old size is read from the file on disk, so this must run before the write below.
            // A 1000-byte lesson turns ">1000<" into the new length, and Replace changes every
            // such match in the manifest.
            File.WriteAllText(manifest, File.ReadAllText(manifest).Replace($">{new FileInfo(file).Length}<", $">{bytes.Length}<"));
            File.WriteAllBytes(file, bytes);
            // The key is the path under Productions/ with forward slashes, which is the same key
            // the test reads back from the local copy.
            var hashes = new ProductionHashes { PathHashLookup = new Dictionary<string, string> { ["Productions/Lessons/Intro.xpub"] = hash } };
            // The host's productionhashes.xml is the file that the update saves locally as
            // productionhashes_StandaloneWindows64_en.xml.
            File.WriteAllText(Path.Combine(publish, "productionhashes.xml"), serializer.SerializeToXml("ProductionHashes", hashes).ToString());
            return bytes;
        }
    }
}

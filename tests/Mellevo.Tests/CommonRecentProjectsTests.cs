/*
 * Checks that the recent-projects list survives a restart. A project marked as last opened moves
 * to the front, a project whose folder was deleted is dropped on reload, and each project's
 * language list comes back with it.
 */
using System;
using System.IO;
using System.Linq;
using ModestTree.Common;
using ModestTree.Util;
using Xunit;
using Zenject;

namespace Mellevo.Tests
{
    public class CommonRecentProjectsTests
    {
        /// <summary>
        /// Each call builds a new container and so a new singleton helper, so a reload reads only
        /// what was saved.
        /// </summary>
        static RecentProjectsHelper StartFrontend()
        {
            var container = new DiContainer();
            CommonGlobalInstaller.InstallFromResource(container);
            container.BindInterfacesAndSelfTo<RecentProjectsHelper>().AsSingle();
            return container.Resolve<RecentProjectsHelper>();
        }

        static RecentProjectItem Project(string name)
        {
            // The GUID suffix gives each run its own folder, so folders left by earlier runs
            // cannot collide with this one.
            var path = Path.Combine(ModestTree.PathUtil.UserStoragePath, "CommonRecentProjectsTests", name + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return new RecentProjectItem { FullPath = path, DisplayName = name, CommonLanguages = new System.Collections.Generic.List<string>() };
        }

        [Fact]
        public void TheLastOpenedProjectComesFirstInTheNextRunAndMissingFoldersAreDropped()
        {
            var first = Project("first");
            first.AllLanguages = new System.Collections.Generic.List<string> { "en", "fr" };
            var second = Project("second");
            var gone = Project("gone");
            var recent = StartFrontend();
            try
            {
                recent.Save(new[] { first, second, gone }.ToList());

                // Saved as first, second, gone; this call puts second at the front, so the reload
                // expects second and then first.
                recent.AddToPublishedProjectsList(second);
                // Deleted after saving, so the saved list still names it and the reload has to
                // drop it.
                Directory.Delete(gone.FullPath);

                var reloaded = StartFrontend().GetRecentFiles();
                Assert.Equal(new[] { "second", "first" }, reloaded.Select(p => p.DisplayName));
                // The project's languages come back with it, for the download screen.
                Assert.Equal(new[] { "en", "fr" }, reloaded[1].AllLanguages);
            }
            finally
            {
                // Gone, they are dropped from the saved list when it is read next: the frontend
                // tests' projects screen lists no project of this test.
                Directory.Delete(first.FullPath);
                Directory.Delete(second.FullPath);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Pipeline;
using Xunit;

namespace Mellevo.Tests
{
    public class PipelineCacheTests : IDisposable
    {
        readonly string _root = Path.Combine(Path.GetTempPath(), "pipeline-cache-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        PipelineFacade CreateFacade()
        {
            return PipelineFacade.Create(new PipelineFacadeSettings
            {
                ProjectKey = new Guid("5d0c7b1e-2a43-4f8e-b6a1-93e2c4d5f607"),
                ProjectPath = Path.Combine(_root, "Project"),
                ProjectTempPath = Path.Combine(_root, "Temp"),
                ProjectCommitHash = "",
                ProjectSources = new[] { ProjectProviderSource.Local },
            });
        }

        static async Task<ProductionInfo> Export(PipelineFacade facade)
        {
            await facade.UpdateFileSystems(new PipelineLog(), CancellationToken.None, false);
            var node = facade.MetaRoot.FindPath("targets.platforms");
            var toolchain = facade.MetaRegistry.SolveToolchain(node.BindingKey, BindingKey.FromType<PipelinePlatforms>(), PipelinePlatforms.Pc);
            return await facade.ProcessExport(new PipelineLog(), CancellationToken.None, node, toolchain);
        }

        [Fact]
        public async Task AnExportIsKeptInTheProductionCacheReadByALaterPipelineAndMadeAgainOnceItsFileChanges()
        {
            Directory.CreateDirectory(Path.Combine(_root, "Project"));
            ProductionInfo first;
            using (var facade = CreateFacade())
            {
                facade.MetaUtil.SerializeToXml("Value", PipelinePlatforms.Android)
                    .Save(Path.Combine(_root, "Project", "targets.platforms"));
                first = await Export(facade);
                Assert.Same(first, await Export(facade));
            }

            using (var facade = CreateFacade())
            {
                var again = await Export(facade);

                Assert.Equal(first.ProductionKey, again.ProductionKey);
                Assert.Equal(PipelinePlatforms.Android, again.Value);
                facade.MetaUtil.SerializeToXml("Value", PipelinePlatforms.Pc)
                    .Save(Path.Combine(_root, "Project", "targets.platforms"));
                var changed = await Export(facade);
                Assert.Equal(PipelinePlatforms.Pc, changed.Value);
            }
        }

        [Fact]
        public async Task TrimmingTheSyncCacheToASizeRemovesTheLeastRecentlyUsedFileFirst()
        {
            Directory.CreateDirectory(Path.Combine(_root, "Project"));
            using (var facade = CreateFacade())
            {
                var cache = facade.LocalSyncCache;
                await cache.FindOrWrite("old", "old.txt", path => File.WriteAllTextAsync(path, "old lesson"));
                await cache.FindOrWrite("new", "new.txt", path => File.WriteAllTextAsync(path, "new lesson"));
                var items = new List<AssetSyncCache.Item>();
                cache.EvaluateList(items, item => true);
                foreach (var item in items)
                {
                    item.LastUse = item.CacheKey == "old" ? DateTime.UtcNow.AddDays(-1) : DateTime.UtcNow;
                }

                var removed = new List<AssetSyncCache.Item>();
                cache.EvaluateCutoffs(removed, item => true, 10);

                Assert.Equal("old", Assert.Single(removed).CacheKey);
                Assert.True(cache.TryFind("new", out _));
            }
        }

        [Fact]
        public async Task AFailedWriteToTheSyncCacheLeavesNoFileOfItOpen()
        {
            Directory.CreateDirectory(Path.Combine(_root, "Project"));
            using (var facade = CreateFacade())
            {
                await Assert.ThrowsAsync<IOException>(() =>
                    facade.LocalSyncCache.FindOrWrite("lost", "lost.txt", path => throw new IOException("disk full")));

                // The files this process holds open, as the system lists them.
                var open = Directory.GetFiles("/proc/self/fd").Select(fd => new FileInfo(fd).LinkTarget);
                Assert.DoesNotContain(open, target => target != null && target.StartsWith(_root));
            }
        }

        [Fact]
        public async Task FilesAddedAfterAScanAreFoundByTheNextScanOfTheSamePipeline()
        {
            // Local content is hashed, a folder over what it holds, so the next scan sees the
            // project and its subfolder changed and reads them again.
            Directory.CreateDirectory(Path.Combine(_root, "Project", "Scripts"));
            using (var facade = CreateFacade())
            {
                await facade.UpdateFileSystems(new PipelineLog(), CancellationToken.None, false);
                File.WriteAllText(Path.Combine(_root, "Project", "notes.txt"), "first lesson");
                File.WriteAllText(Path.Combine(_root, "Project", "Scripts", "door.txt"), "open");
                await facade.UpdateFileSystems(new PipelineLog(), CancellationToken.None, false);

                Assert.NotNull(facade.MetaRoot.FindPath("notes.txt"));
                Assert.NotNull(facade.MetaRoot.FindPath("Scripts/door.txt"));
            }
        }
    }
}

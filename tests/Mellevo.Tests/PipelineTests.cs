using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.DorriZa;
using ModestTree.Mellevo;
using ModestTree.NativeUtils;
using ModestTree.Pipeline;
using ModestTree.Util;
using Zenject;
using Xunit;

namespace Mellevo.Tests
{
    public class PipelineTests : IDisposable
    {
        readonly string _root = Path.Combine(Path.GetTempPath(), "pipeline-" + Guid.NewGuid().ToString("N"));
        readonly string _project;

        public PipelineTests()
        {
            _project = Path.Combine(_root, "Project");
            Directory.CreateDirectory(Path.Combine(_project, "Scripts"));
            File.WriteAllText(Path.Combine(_project, "notes.txt"), "first lesson");
            File.WriteAllText(Path.Combine(_project, "Scripts", "door.txt"), "open");
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        PipelineFacade CreateFacade()
        {
            return PipelineFacade.Create(new PipelineFacadeSettings
            {
                ProjectKey = new Guid("0b6f2a3c-51d4-4e1a-9a52-7d2f3c1e8a10"),
                ProjectPath = _project,
                ProjectTempPath = Path.Combine(_root, "Temp"),
                ProjectCommitHash = "",
                ProjectSources = new[] { ProjectProviderSource.Local },
            });
        }

        [Fact]
        public async Task AScanOfAProjectFolderWritesAMetaFileForEachFileAndFolder()
        {
            using (var facade = CreateFacade())
            {
                await facade.UpdateFileSystems(new PipelineLog(), CancellationToken.None, false);

                Assert.NotNull(facade.MetaRoot.FindPath("Scripts/door.txt"));
                Assert.True(File.Exists(Path.Combine(_project, "notes.txt.mtmeta")));
                Assert.True(File.Exists(Path.Combine(_project, "Scripts", ".mtmeta")));
                Assert.True(File.Exists(Path.Combine(_project, "Scripts", "door.txt.mtmeta")));
            }
        }
    
        [Fact]
        public async Task AMissingMetaFileIsRebuiltOnTheNextScanAndTheOthersKeepTheirKeys()
        {
            var notesMeta = Path.Combine(_project, "notes.txt.mtmeta");
            var doorMeta = Path.Combine(_project, "Scripts", "door.txt.mtmeta");
            using (var facade = CreateFacade())
            {
                await facade.UpdateFileSystems(new PipelineLog(), CancellationToken.None, false);
            }
            var doorBefore = File.ReadAllText(doorMeta);
            File.Delete(notesMeta);

            using (var facade = CreateFacade())
            {
                await facade.UpdateFileSystems(new PipelineLog(), CancellationToken.None, false);
            }

            Assert.True(File.Exists(notesMeta));
            Assert.Equal(doorBefore, File.ReadAllText(doorMeta));
        }

        [Fact]
        public async Task TheEditorsPipelineInstallerWiresAPipelineOverTheSceneSettingsProject()
        {
            var container = new DiContainer();
            SignalBusInstaller.Install(container);
            ProductSceneSettingsInstaller.Install(container);
            container.Bind<AsyncProcessor>().AsSingle();
            container.Bind<INativeFileBrowser>().To<MockFileBrowser>().AsSingle();
            DorriZaInstaller.InstallStandardUis(container);
            TalsalioPipelineInstaller.Install(container, null, true);

            var sceneSettings = container.Resolve<ProductSceneSettings>();
            sceneSettings.Project.FileSystemProjectPath = _project;
            sceneSettings.Pipeline.ProjectKey = "0b6f2a3c-51d4-4e1a-9a52-7d2f3c1e8a10";
            sceneSettings.Pipeline.ProjectTempPath = Path.Combine(_root, "Temp");

            using (var wrapper = container.Resolve<PipelineWrapper>())
            {
                // Created on first resolve, since the installer was told to create it on inject.
                Assert.NotNull(wrapper.Facade);
                Assert.IsType<TalsalioPipelinePromptsUtil>(container.Resolve<PipelinePromptUtil>());

                // The scene settings give the project's sources, so the wrapper's pipeline scans it.
                await wrapper.Facade.UpdateFileSystems(new PipelineLog(), CancellationToken.None, false);
                Assert.NotNull(wrapper.MetaRoot.FindPath("Scripts/door.txt"));
            }
        }

        [Fact]
        public async Task AFileIsConvertedToItsValueThroughItsToolchain()
        {
            using (var facade = CreateFacade())
            {
                facade.MetaUtil.SerializeToXml("Value", PipelinePlatforms.Pc | PipelinePlatforms.Android)
                    .Save(Path.Combine(_project, "targets.platforms"));
                await facade.UpdateFileSystems(new PipelineLog(), CancellationToken.None, false);
                var node = facade.MetaRoot.FindPath("targets.platforms");

                Assert.Equal(PipelinePlatforms.Pc | PipelinePlatforms.Android,
                    await facade.ProcessToValue<PipelinePlatforms>(new PipelineLog(), CancellationToken.None, node, PipelinePlatforms.Pc));
            }
        }
    }
}

using System;
using System.IO;
using System.Linq;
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
        public void AScanOfAProjectFolderWritesAMetaFileForEachFileAndFolder()
        {
            using (var facade = CreateFacade())
            {
                // The scan starts on the player loop's thread, as the editor's frames start it, and
                // ends in the later frames (its awaits continue on that loop).
                Task scan = null;
                var loop = new Thread(() =>
                {
                    UnityEngine.PlayerLoop.RunFrame();
                    scan = facade.UpdateFileSystems(new PipelineLog(), CancellationToken.None, false);
                    for (var frame = 0; frame < 1000 && !scan.IsCompleted; frame++)
                    {
                        UnityEngine.PlayerLoop.RunFrame();
                    }
                }) { IsBackground = true };
                loop.Start();
                Assert.True(loop.Join(TimeSpan.FromSeconds(10)));
                Assert.True(scan.IsCompletedSuccessfully);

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
        public async Task MovingAFileOntoAnotherWithOverwriteReplacesItAndItsMeta()
        {
            File.WriteAllText(Path.Combine(_project, "old.txt"), "old lesson");
            using (var facade = CreateFacade())
            {
                await facade.UpdateFileSystems(new PipelineLog(), CancellationToken.None, false);
                var notesMeta = File.ReadAllText(Path.Combine(_project, "notes.txt.mtmeta"));

                await new ContentUtil(facade.MetaUtil).Move(new PipelineLog(), CancellationToken.None,
                    facade.MetaRoot.FindPath("notes.txt").Content, facade.MetaRoot.FindPath("old.txt").Content, true);

                Assert.False(File.Exists(Path.Combine(_project, "notes.txt")));
                Assert.Equal("first lesson", File.ReadAllText(Path.Combine(_project, "old.txt")));
                Assert.Equal(notesMeta, File.ReadAllText(Path.Combine(_project, "old.txt.mtmeta")));
            }
        }

        // The editor's container with 049's pipeline installer over the scene settings of this
        // project, which the caller then sets further; the pipeline is made when the wrapper is
        // first resolved, since the installer was told to create it on inject.
        DiContainer EditorContainer(Action<ProductSceneSettings> settings)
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
            settings(sceneSettings);
            return container;
        }

        // The server stand-in over a copy of its data in which project 1 is this project (its
        // short code is the project key) and holds the given files.
        Servers.Host StartPortal(params string[] pathsAndTexts)
        {
            var data = Path.Combine(_root, "data");
            var from = Path.Combine(AppContext.BaseDirectory, "data");
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                var to = Path.Combine(data, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(file, to);
            }
            var projects = Path.Combine(data, "projects.json");
            File.WriteAllText(projects, File.ReadAllText(projects).Replace("\"SMPL\"", "\"0b6f2a3c-51d4-4e1a-9a52-7d2f3c1e8a10\""));
            for (int i = 0; i < pathsAndTexts.Length; i += 2)
            {
                var to = Path.Combine(data, "projects", "1", "files", pathsAndTexts[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.WriteAllText(to, pathsAndTexts[i + 1]);
            }
            return Servers.Host.Start("http://127.0.0.1:0", data);
        }

        // The scene settings as the log-in leaves them: the portal's API address and Alice's token.
        static void SignIn(ProductSceneSettings settings, Servers.Host portal)
        {
            settings.Server.ApiUrl = portal.ApiUrl;
            settings.Server.AccessToken = portal.Data.OpenSession(portal.Data.FindUser("alice")).AccessToken;
        }

        static async Task RunCommand(PipelineFacade facade, string name)
        {
            var command = facade.GetCommand(name, new MetaNode[0], PipelinePlatforms.Pc);
            Assert.True(await command.ValidateCommand(new PipelineLog(), CancellationToken.None));
            await command.RunCommand(new PipelineLog(), CancellationToken.None);
        }

        [Fact]
        public async Task TheEditorsPipelineInstallerWiresAPipelineOverTheSceneSettingsProject()
        {
            var container = EditorContainer(settings => { });

            using (var wrapper = container.Resolve<PipelineWrapper>())
            {
                Assert.NotNull(wrapper.Facade);
                Assert.IsType<TalsalioPipelinePromptsUtil>(container.Resolve<PipelinePromptUtil>());

                // The scene settings give the project's sources, so the wrapper's pipeline scans it.
                await wrapper.Facade.UpdateFileSystems(new PipelineLog(), CancellationToken.None, false);
                Assert.NotNull(wrapper.MetaRoot.FindPath("Scripts/door.txt"));
            }
        }

        [Fact]
        public async Task APipelineOverARemoteProjectScansThePortalCommitsFilesWithTheirContents()
        {
            using var portal = StartPortal("Scripts/gate.txt", "shut on the portal");
            var container = EditorContainer(settings =>
            {
                SignIn(settings, portal);
                settings.Pipeline.ForceRemoteProject = true;
                settings.Pipeline.ProjectCommit = "0000000000000000000000000000000000000001";
            });

            using (var wrapper = container.Resolve<PipelineWrapper>())
            {
                await wrapper.Facade.UpdateFileSystems(new PipelineLog(), CancellationToken.None, false);

                Assert.Null(wrapper.MetaRoot.FindPath("Scripts/door.txt"));
                var gate = wrapper.MetaRoot.FindPath("Scripts/gate.txt");
                using (var reader = new StreamReader(await gate.Content.GetFileReadStream(new PipelineLog(), CancellationToken.None)))
                {
                    Assert.Equal("shut on the portal", reader.ReadToEnd());
                }
            }
        }

        [Fact]
        public async Task PullBringsTheFilesChangedOnThePortalIntoTheLocalCheckout()
        {
            using var portal = StartPortal("notes.txt", "first lesson", "Scripts/door.txt", "closed", "Scripts/gate.txt", "shut");
            var notes = Path.Combine(_project, "notes.txt");
            File.SetLastWriteTimeUtc(notes, new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            var container = EditorContainer(settings =>
            {
                SignIn(settings, portal);
                settings.Pipeline.ForceRemoteProject = true;
                settings.Pipeline.UseSparseFileSystem = true;
            });

            using (var wrapper = container.Resolve<PipelineWrapper>())
            {
                await wrapper.Facade.UpdateFileSystems(new PipelineLog(), CancellationToken.None, false);
                await RunCommand(wrapper.Facade, "FileSystem.Pull");

                Assert.Equal("closed", File.ReadAllText(Path.Combine(_project, "Scripts", "door.txt")));
                Assert.Equal("shut", File.ReadAllText(Path.Combine(_project, "Scripts", "gate.txt")));
                // A file the portal holds as it is here is left alone; the pipeline scans what came.
                Assert.Equal(2020, File.GetLastWriteTimeUtc(notes).Year);
                Assert.NotNull(wrapper.MetaRoot.FindPath("Scripts/gate.txt"));
            }
        }

        [Fact]
        public async Task PushSendsTheFilesChangedLocallyToThePortalAsOneCommit()
        {
            using var portal = StartPortal("notes.txt", "first lesson", "Scripts/door.txt", "open");
            var container = EditorContainer(settings =>
            {
                SignIn(settings, portal);
                settings.Pipeline.ForceRemoteProject = true;
                settings.Pipeline.UseSparseFileSystem = true;
            });

            using (var wrapper = container.Resolve<PipelineWrapper>())
            {
                await wrapper.Facade.UpdateFileSystems(new PipelineLog(), CancellationToken.None, false);
                File.WriteAllText(Path.Combine(_project, "Scripts", "door.txt"), "locked");
                await RunCommand(wrapper.Facade, "FileSystem.Push");
            }

            using var client = new System.Net.Http.HttpClient();
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + portal.Data.OpenSession(portal.Data.FindUser("alice")).AccessToken);
            var listing = await client.GetStringAsync(portal.ApiUrl + "/projects/1/contents");
            Assert.Contains("\"Scripts/door.txt\"", listing);
            Assert.Contains("\"Scripts/door.txt.mtmeta\"", listing);
            Assert.Equal("locked", await client.GetStringAsync(portal.ApiUrl + "/projects/1/contents/Scripts/door.txt"));
            Assert.False(portal.Data.UploadedFiles.ContainsKey("1/notes.txt"));
        }

        // A ".list" file names other lists of the project, one a line: its production depends on
        // each (processed as a list) and gives its text as its output.
        public class ListProcessor : PipelineCallProcessor
        {
            protected override bool TrackDependency => false;

            protected override async Task<ContentProvider> ProcessSelf(PipelineLog log, CancellationToken cancel)
            {
                var text = File.ReadAllText(await Input.GetFileFullPath(log, cancel));
                foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    Builder.CreateDependency(MetaNode.Tree.RootNode.FindPath(line), BindingKey.FromExtension(".list"));
                }
                return await Builder.WriteAllText(log, cancel, InputFileName, text);
            }
        }

        public class ListPlugin : PipelinePluginInstaller
        {
            public override int Version => 1;

            public override void InstallBindings()
            {
                InstallPipelineProcessor<ListProcessor>(new Guid("6a1f0c52-9d3e-4b7a-8e21-c4f5a6b7d8e9"),
                    BindingKey.FromExtension(".list"), BindingKey.FromExtension(".list"), PipelinePlatforms.All, "Test.List", "List");
            }
        }

        [Fact]
        public async Task ARecursiveBuildToAManifestListsTheDependenciesOfTheNodesItWasGiven()
        {
            File.WriteAllText(Path.Combine(_project, "first.list"), "second.list\n");
            File.WriteAllText(Path.Combine(_project, "second.list"), "");
            var settings = new PipelineFacadeSettings
            {
                ProjectKey = new Guid("0b6f2a3c-51d4-4e1a-9a52-7d2f3c1e8a10"),
                ProjectPath = _project,
                ProjectTempPath = Path.Combine(_root, "Temp"),
                ProjectCommitHash = "",
                ProjectSources = new[] { ProjectProviderSource.Local },
            };
            settings.AddPlugin(typeof(ListPlugin));

            using (var facade = PipelineFacade.Create(settings))
            {
                await facade.UpdateFileSystems(new PipelineLog(), CancellationToken.None, false);
                var first = facade.MetaRoot.FindPath("first.list");
                var pairs = new[] { new PipelineBuildPair(first, facade.MetaRegistry.SolveToolchain(first.BindingKey, first.BindingKey, PipelinePlatforms.Pc)) };
                var published = new System.Collections.Generic.List<string>();

                var alone = await facade.BuildToManifest(new PipelineLog(), CancellationToken.None, pairs, false, PipelinePlatforms.Pc);
                var recursive = await facade.BuildToManifest(new PipelineLog(), CancellationToken.None, pairs, true, PipelinePlatforms.Pc,
                    (node, production) => published.Add(node.Path), localPath => "remote/" + localPath);

                Assert.Equal(new[] { "first.list" }, alone.Sources.Select(source => source.ProjectPath));
                Assert.Equal(new[] { "first.list", "second.list" }, recursive.Sources.Select(source => source.ProjectPath));
                Assert.Equal(new[] { "first.list", "second.list" }, published);
                Assert.Equal(2, recursive.Files.Count);
                Assert.All(recursive.Files, entry => Assert.Equal("remote/" + entry.LocalPath, entry.RemotePath));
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

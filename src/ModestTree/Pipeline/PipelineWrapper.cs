using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Mellevo;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Pipeline
{
    /// <summary>
    /// The one pipeline of an application: made from the scene's pipeline settings with the
    /// plugins that the application added, and disposed with the application's container. The
    /// log root takes the log of what is done here.
    /// </summary>
    public class PipelineWrapper : IDisposable
    {
        readonly PipelineLogRoot _logRoot;
        readonly PipelinePromptUtil _promptUtil;
        readonly List<PipelinePluginConfiguration> _pluginConfigs;
        readonly ProductSceneSettings _sceneSettings;

        PipelineFacade _facade;

        public PipelineWrapper(
            PipelineLogRoot logRoot,
            AsyncProcessor asyncProcessor,
            PipelinePromptUtil promptUtil,
            List<PipelinePluginConfiguration> pluginConfigs,
            SignalBus signalBus,
            ProductSceneSettings sceneSettings)
        {
            _logRoot = logRoot;
            _promptUtil = promptUtil;
            _pluginConfigs = pluginConfigs;
            _sceneSettings = sceneSettings;
        }

        public PipelineFacade Facade => _facade;

        public IPipelineClient Client => _facade.Client;

        public MetaNode MetaRoot => _facade.MetaTree.RootNode;

        /// <summary>
        /// Project key, commit and temp path come from the scene's pipeline settings, the project
        /// folder from its project settings, the portal's address and sign-in token from its server
        /// settings. Plugins are left out when the settings say to ignore them; the debug delays
        /// that the pipeline reads (network, toolchain) are given in seconds and only taken when
        /// enabled.
        /// </summary>
        public void CreateFromSceneSettings()
        {
            Assert.That(_facade == null, "the pipeline is already created");

            var pipeline = _sceneSettings.Pipeline;
            var settings = new PipelineFacadeSettings
            {
                ProjectKey = string.IsNullOrEmpty(pipeline.ProjectKey) ? null : new Guid(pipeline.ProjectKey),
                ProjectCommitHash = pipeline.ProjectCommit,
                ProjectPath = _sceneSettings.Project.FileSystemProjectPath,
                ProjectTempPath = pipeline.ProjectTempPath,
                PortalServer = _sceneSettings.Server.ApiUrl,
                ConnectionToken = _sceneSettings.Server.AccessToken,
                PipelineServers = pipeline.BuildServers,
                AutoCleanProductions = !pipeline.PreserveOldProductions,
                PromptsUtil = _promptUtil,
                // Tried in order: the project folder, its git history (for a commit), then the
                // portal; a remote project skips the first two.
                ProjectSources = (pipeline.ForceRemoteProject ? new ProjectProviderSource[0]
                        : new[] { ProjectProviderSource.Local, ProjectProviderSource.GitReadOnly })
                    .Append(pipeline.UseSparseFileSystem ? ProjectProviderSource.PortalSparse : ProjectProviderSource.PortalReadOnly).ToArray(),
            };

            if (!pipeline.IgnorePlugins)
            {
                foreach (var config in _pluginConfigs)
                {
                    settings.AddPluginConfig(config);
                }
            }

            if (pipeline.EnableDebugDelays)
            {
                settings.DebugNetworkDelay = TimeSpan.FromSeconds(pipeline.DebugNetworkDelay);
                settings.DebugToolchainDelay = TimeSpan.FromSeconds(pipeline.DebugToolchainDelay);
            }

            _facade = PipelineFacade.Create(settings);
        }

        /// <summary>
        /// Creates the folder in the project, under a parent folder that exists, and rescans so the
        /// tree holds it.
        /// </summary>
        public async Task CreateDirectory(string path)
        {
            var parentPath = Path.GetDirectoryName(path) ?? "";
            var parent = MetaRoot.FindPath(parentPath);
            Assert.That(parent != null, "no folder '{0}' in the project", parentPath);

            parent.Content.OpenChildPathForCreate(Path.GetFileName(path), true);
            await Client.UpdateFileSystems(_logRoot, CancellationToken.None, false);
        }

        /// <summary>
        /// The file type of what the node's default toolchain makes of it: its output file's
        /// extension, else the node's own file name.
        /// </summary>
        public MtFileTypes GetOutputFileType(MetaNode node)
        {
            if (node.DefaultToolchain.Length == 0)
            {
                node.SolveDefaultToolchain();
            }

            var toolchain = node.DefaultToolchain.FirstOrDefault();

            if (toolchain != null && toolchain.OutputBindingKey.IsFile)
            {
                return MtFileTypesUtil.GetFileTypeFromExtension(toolchain.OutputBindingKey.FileExtension);
            }

            return MtFileTypesUtil.GetFileTypeFromFileName(node.Name);
        }

        public void Dispose()
        {
            _facade?.Dispose();
        }
    }
}

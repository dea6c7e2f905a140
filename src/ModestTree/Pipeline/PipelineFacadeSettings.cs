/*
 * Holds the options a pipeline facade is built from, chiefly the list of plugin configurations
 * that PipelineFacadeInstallUtil.InstallPluginsFromSettings walks. The Add, Load and Ignore
 * methods all append to that list, recreating it if it has been set to null. Entries are only
 * recorded here; they are installed or skipped later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zenject;

namespace ModestTree.Pipeline
{
    public class PipelineFacadeSettings
    {
        public List<PipelinePluginConfiguration> PluginConfigs = new List<PipelinePluginConfiguration>();

        public string ConnectionToken; // used by project provider source connection
        public string PortalServer; // used by PortalApiProject
        public string[] PipelineServers; // used by pipeline worker for dedicated work requests
        
        public Guid? ProjectKey;
        public string ProjectPath;
        public string ProjectTempPath;
        public string ProjectCommitHash;
        public string IncludeExternalDlls;
        public bool ForceUpdateMetas;
        public ProjectProviderSource[] ProjectSources;
        public bool ForceBareFileSystem;
        public bool AutoCleanProductions;
        public string PipelineDataPath;
        
        // network proxy settings
        public string ProxyUrl; // http://<username>:<password>@<host>:<port>
        public string ProxyUsername; // optional for script generator, overwritten by url parse
        public string ProxyPassword; // optional for script generator, overwritten by url parse
        public string ProxyDomain; // optional for script generator, overwritten by url parse
        
        // for simulating slow connection
        public TimeSpan? DebugInitializationDelay;
        public TimeSpan? DebugNetworkDelay;
        public TimeSpan? DebugScanDelay;
        public TimeSpan? DebugToolchainDelay;
        
        public PipelinePromptUtil PromptsUtil;

        /// <summary>
        /// Saves the configurations in list order, and only those that have a SavePath. A null list
        /// does nothing.
        /// </summary>
        public void SavePluginConfigs()
        {
            if (PluginConfigs == null)
                return;

            foreach (var pluginConfig in PluginConfigs)
                if (pluginConfig.SavePath != null)
                    pluginConfig.Save();
        }

        public void AddPluginConfig(PipelinePluginConfiguration config)
        {
            // PluginConfigs is a public field that can be assigned null, so it is recreated before
            // the new entry is appended.
            if (PluginConfigs == null) PluginConfigs = new List<PipelinePluginConfiguration>();
            PluginConfigs.Add(config);
        }

        public void LoadPluginConfig(string fullPath)
        {
            AddPluginConfig(PipelinePluginConfiguration.Load(fullPath));
        }

        /// <summary>
        /// Searches all subdirectories for *.plugin files and loads each one as a configuration. A
        /// missing directory is logged and nothing is added.
        /// </summary>
        public void LoadPluginDirectory(string fullPath)
        {
            if (!Directory.Exists(fullPath))
            {
                Log.Error("plugin directory \"{0}\" not found", fullPath);
                return;
            }

            var pluginFiles = Directory.GetFiles(fullPath, "*.plugin", SearchOption.AllDirectories);
            foreach (var pluginFile in pluginFiles)
                LoadPluginConfig(pluginFile);
        }

        /// <summary>
        /// Adds a plugin known only by its names. Its installer type is resolved from those names
        /// when the plugins are installed.
        /// </summary>
        public void AddPlugin(string pluginDirectory, string assemblyName, string installerName, Action<DiContainer> bindingCallback = null)
        {
            var config = new PipelinePluginConfiguration(pluginDirectory, null)
            {
                AssemblyName = assemblyName,
                InstallerName = installerName,
                BindingCallback = bindingCallback
            };
            
            AddPluginConfig(config);
        }

        /// <summary>
        /// Type-based variant: InstallerType is already set, so the install step does no assembly
        /// lookup for this entry.
        /// </summary>
        public void AddPlugin(Type installerType, string pluginDirectory = null, Action<DiContainer> bindingCallback = null)
        {
            var config = new PipelinePluginConfiguration(pluginDirectory, null)
            {
                InstallerType = installerType,
                BindingCallback = bindingCallback
            };

            AddPluginConfig(config);
        }
        
        /// <summary>
        /// Adds a marker that is never installed itself. It makes the install step skip every
        /// configuration whose installer resolves to the same type, wherever that configuration
        /// sits in the list.
        /// </summary>
        public void IgnorePlugin(string pluginDirectory, string assemblyName, string installerName)
        {
            var config = new PipelinePluginConfiguration(pluginDirectory, null)
            {
                AssemblyName = assemblyName,
                InstallerName = installerName,
                IsIgnored = true
            };
            
            AddPluginConfig(config);
        }
        
        /// <summary>
        /// Same as above, with the type given directly. It cannot affect the core plugin, which is
        /// installed before the settings are read.
        /// </summary>
        public void IgnorePlugin(Type installerType)
        {
            var config = new PipelinePluginConfiguration(null, null)
            {
                InstallerType = installerType,
                IsIgnored = true
            };
            
            AddPluginConfig(config);
        }
    }
}

/*
 * Static helpers that set up log output and fill a Zenject container with the pipeline's services
 * and plugins. InstallPluginsFromSettings installs the core plugin first. It then resolves each
 * configured installer type, either from assemblies already loaded or by loading the plugin
 * assembly, drops ignored and repeated types, and hands each remaining plugin to
 * InstallPluginExplicit. That method builds a child container per plugin, runs the installer and
 * any project callbacks, and exposes to the parent only the child's declarations, targets and
 * keys, under one shared id. The other Install methods bind the caches, serialization, the
 * registry, the facade with its factories, and the project provider.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Pipeline
{
    public class PipelineFacadeInstallUtil
    {
        /// <summary>
        /// These are the types that PipelinePluginInstaller's helpers bind inside each plugin's
        /// child container, and they are the only ones the parent re-exposes from that child.
        /// </summary>
        private static readonly System.Type[] _pluginContainerBindingTypes = new Type[3]
        {
            typeof(BindingDeclaration),
            typeof(BindingTarget),
            typeof(BindingKey)
        };
        
        //
        // do not initialize debug logging subsystem before calling this
        //
        public static void ConfigureDebugLogging(string logDir, string logFile, bool writeLastLog)
        {
            // There are up to three destinations: a new timestamped file in logDir, an explicit
            // logFile, and last_log.txt beside the entry assembly. A null argument or a false flag
            // skips that destination.
            var logPaths = new List<string>();
            
            if (logDir != null)
            {
                // The time part uses hyphens where colons would normally go, giving names of the
                // form "willow yyyy-MM-dd HH-mm-ss.txt". Each run started in a different second
                // therefore gets its own file.
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss");
                string filepath = PathUtil.GetFullPath(logDir, $"willow {timestamp}.txt", null, true);
                logPaths.Add(filepath);
            }
            
            if (logFile != null)
            {
                string filepath = logFile;
                logPaths.Add(filepath);
            }
            
            if (writeLastLog)
            {
                // The path depends only on where the entry executable lives, so every run from the
                // same install writes to the same last_log.txt.
                string binDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                string filepath = PathUtil.GetFullPath(binDir, "last_log.txt", null, false);
                logPaths.Add(filepath);
            }

            // Existing streams are dropped before the new ones are added, so calling this again
            // replaces the log destinations instead of adding to them.
            Log.ClearStreams();
            
            foreach (string path in logPaths)
            {
                // A path that cannot be opened is reported and skipped, and the remaining paths
                // are still tried. The error reaches only the streams that were added before the
                // failing one.
                try
                {
                    Log.AddStream(new Util.LogStreamFile(path, false));
                }
                catch (Exception)
                {
                    Log.Error("failed to create log file at '{0}'", path);
                }
            }
        }

        /// <summary>
        /// Installs one plugin into its own child container. Any exception is logged instead of
        /// thrown, so one broken plugin does not stop the plugins installed after it.
        /// </summary>
        public static void InstallPluginExplicit(DiContainer container, PipelinePluginConfiguration pluginConfig,
            List<Action<DiContainer>> bindingCallbacks)
        {
            try
            {
                // Each call creates a fresh child container, but every parent binding uses the
                // same concrete id. Bindings from successive plugins therefore accumulate under
                // that one id in the parent.
                var childContainer = container.CreateSubContainer();
                // The configuration is bound into the child before the installer is instantiated,
                // so the installer's [Inject] method can receive it.
                childContainer.BindInstance(pluginConfig).AsSingle();
                ((InstallerBase)childContainer.Instantiate(pluginConfig.InstallerType)).InstallBindings();

                // allow project config to implement callbacks
                if (bindingCallbacks != null)
                {
                    // Callbacks run after the installer's own bindings and before the child is
                    // finished, so they can add to those bindings. Null entries in the list are
                    // skipped.
                    foreach (var callback in bindingCallbacks)
                        callback?.Invoke(childContainer);
                }

                childContainer.ResolveRoots(); // finishes loading child container

                // do not expose child container to parent container as it could break
                // encapsulation and worse, the parent container might try to use the
                // same instance/id/binding again later
                container.Bind(_pluginContainerBindingTypes)
                    .FromSubContainerResolveAll()
                    .ByInstance(childContainer)
                    .AsCached()
                    .WithConcreteId("MetaRegistryPluginBindings");
            }
            catch (Exception ex)
            {
                // The null-conditional chain keeps building the message from throwing when the
                // config or its installer type is null.
                Log.ErrorException($"failed to install \"{pluginConfig?.InstallerType?.FullName}\"", ex);
            }
        }

        /// <summary>
        /// Looks first in plugin assemblies that are already loaded, matching the type name without
        /// regard to case and without throwing. Only then does it load assemblyName from
        /// pluginsDirectoryPath. It logs and returns null when neither place holds the type.
        /// </summary>
        public static Type ResolvePluginInstallerType(string pluginsDirectoryPath, string assemblyName, string installerTypeName)
        {
            Type installerType = null;

            foreach (var assembly in PluginLibraryUtil.LoadedAssemblies)
            {
                if (assembly != null)
                {
                    // Null entries in the loaded list are skipped. The first assembly holding the
                    // name wins, so a type loaded earlier shadows a type with the same name in
                    // assemblyName.
                    installerType = assembly.GetType(installerTypeName, false, true);
                    if (installerType != null)
                    {
                        return installerType;
                    }
                }
            }
 
            var pluginAssembly = PluginLibraryUtil.LoadAssembly(pluginsDirectoryPath, assemblyName);
            if (pluginAssembly != null)
            {
                // Unlike the loop above, this lookup passes throwOnError. If the loaded assembly
                // lacks the type, the exception therefore propagates to the caller.
                installerType = pluginAssembly.GetType(installerTypeName, true, true);
                if (installerType != null)
                {
                    return installerType;
                }
            }

            Log.Error("failed to find type \"{0}\" for plugin", installerTypeName);

            return null;
        }

        /// <summary>
        /// Each of the three caches gets its own WorkingDirectoryPath string, and the first two
        /// also get a ManifestFilePath; WhenInjectedInto keeps identical ids apart. With tempPath
        /// "tmp", AssetHashCache gets tmp/filehashes.xml and tmp, AssetSyncCache gets
        /// tmp/filesystems.xml and tmp/sync, and ProductionCache gets tmp/Productions.
        /// </summary>
        public static void InstallLocalCaches(DiContainer container, string tempPath)
        {
            // for storing temporary file info
            container.Bind<AssetHashCache>().AsSingle();
            string hashManifestFilePath = Path.Combine(tempPath, "filehashes.xml");
            container.Bind<string>().WithId("ManifestFilePath").FromInstance(hashManifestFilePath).WhenInjectedInto<AssetHashCache>();
            container.Bind<string>().WithId("WorkingDirectoryPath").FromInstance(tempPath).WhenInjectedInto<AssetHashCache>();

            // for storing temporary script compiling and caching
            container.Bind<AssetSyncCache>().AsSingle();
            string syncManifestFilePath = Path.Combine(tempPath, "filesystems.xml");
            container.Bind<string>().WithId("ManifestFilePath").FromInstance(syncManifestFilePath).WhenInjectedInto<AssetSyncCache>();
            container.Bind<string>().WithId("WorkingDirectoryPath").FromInstance(Path.Combine(tempPath, "sync")).WhenInjectedInto<AssetSyncCache>();

            // for storing production results
            container.Bind<ProductionCache>().AsSingle();
            container.Bind<string>().WithId("WorkingDirectoryPath").FromInstance(Path.Combine(tempPath, "Productions")).WhenInjectedInto<ProductionCache>();
        }

        /// <summary>
        /// SerializationManager is bound under an id and built in its own sub-container by
        /// MetaSerializationInstaller. AsCached makes every injection of that id share the one
        /// resulting instance.
        /// </summary>
        public static void InstallMetaSerialization(DiContainer container)
        {
            container.BindInterfacesAndSelfTo<MetaUtil>().AsSingle();
            container.BindInterfacesAndSelfTo<ContentUtil>().AsSingle();
            container.BindInterfacesAndSelfTo<StandardContentHashProvider>().AsSingle();
            container.Bind<SerializationManager>()
                .WithId("MetaSerializationManager")
                .FromSubContainerResolve()
                .ByInstaller<MetaSerializationInstaller>()
                .AsCached();
        }

        public static void InstallMetaRegistry(DiContainer container)
        {
            container.BindInterfacesAndSelfTo<MetaRegistry>().AsSingle();
        }
        
        /// <summary>
        /// Binds the facade and the factories its builders come from. The builder factories take
        /// FactoryParameters, while ConvertCommand's factory takes a BindingKey.
        /// </summary>
        public static void InstallFacade(DiContainer container)
        {
            container.Bind<PipelineFacade>().AsSingle();
            container.BindInterfacesAndSelfTo<MetaTree>().AsSingle();
            container.BindFactory<ProductionResolver, ProductionResolver.Factory>().AsSingle();
            container.BindFactory<PipelineBuilder.FactoryParameters, PipelineImportBuilder, PipelineImportBuilder.Factory>().AsSingle();
            container.BindFactory<PipelineBuilder.FactoryParameters, PipelineProcessBuilder, PipelineProcessBuilder.Factory>().AsSingle();
            container.BindFactory<PipelineBuilder.FactoryParameters, PipelineCommandBuilder, PipelineCommandBuilder.Factory>().AsSingle();
            
            // command path
            container.BindFactory<BindingKey, ConvertCommand, ConvertCommand.Factory>().AsSingle();
        }

        public static void InstallProjectProvider(DiContainer container, PortalProjectProvider.Settings settings)
        {
            container.BindInterfacesAndSelfTo<PortalProjectProvider>().AsSingle();
            container.BindInstance(settings).AsSingle();
        }

        /// <summary>
        /// By-name variant that resolves the installer type first. Unlike the configuration
        /// overload, it throws when the type cannot be found; failures during the install itself
        /// are still only logged.
        /// </summary>
        public static void InstallPluginExplicit(DiContainer container, string pluginsPath, string assemblyName, string installerName, List<Action<DiContainer>> bindingCallbacks)
        {
            Type installerType = ResolvePluginInstallerType(pluginsPath, assemblyName, installerName);
            if (installerType != null)
            {
                var pluginConfig = new PipelinePluginConfiguration(pluginsPath, null);
                pluginConfig.InstallerType = installerType;
                InstallPluginExplicit(container, pluginConfig, bindingCallbacks);
            }
            else
            {
                throw Assert.CreateException("could not resolve plugin {0} in assembly {1}", installerName, assemblyName);
            }
        }

        /// <summary>
        /// The core plugin is installed first and unconditionally, before settings are read, so no
        /// ignore entry in the settings can remove it.
        /// </summary>
        public static void InstallPluginsFromSettings(DiContainer container, PipelineFacadeSettings settings)
        {
            // install core plugin
            {
                var pluginConfig = new PipelinePluginConfiguration(null, null);
                pluginConfig.InstallerType = typeof(PipelineCorePluginsInstaller);
                InstallPluginExplicit(container, pluginConfig, null);
            }

            if (settings.PluginConfigs != null)
            {
                // Uses two passes. The first resolves every config's installer type and gathers
                // ignores and callbacks over the whole list, so an ignore or a callback listed
                // after a plugin's config still applies to that plugin.
                var ignores = new HashSet<Type>();
                var callbacks = new Dictionary<Type, List<Action<DiContainer>>>();

                foreach (var config in settings.PluginConfigs)
                {
                    // ensure this config knows it's installer type
                    if (config.InstallerType == null)
                    {
                        // The result is written back into the config, so the second pass and
                        // InstallPluginExplicit see it. A config whose type comes back null is
                        // skipped in the second pass.
                        config.InstallerType = ResolvePluginInstallerType(config.PluginDirectory, config.AssemblyName, config.InstallerName);
                    }

                    // override plugin install behavior to ignore some plugins
                    if (config.InstallerType != null && config.IsIgnored)
                    {
                        ignores.Add(config.InstallerType);
                    }
                        
                    // additional config from project to have precise control over bindings
                    if (config.InstallerType != null && config.BindingCallback != null)
                    {
                        // Callbacks are grouped by installer type, so several configs naming the
                        // same installer all contribute callbacks to that installer's single
                        // install.
                        if (!callbacks.TryGetValue(config.InstallerType, out var callback))
                        {
                            callback = new List<Action<DiContainer>>();
                            callbacks.Add(config.InstallerType, callback);
                        }
                        callback.Add(config.BindingCallback);
                    }
                }
                
                foreach (var config in settings.PluginConfigs)
                {
                    if (config.InstallerType != null)
                    {
                        // The ignores set doubles as the installed set: Add fails both for an
                        // ignored type and for one already installed. Each type is therefore
                        // installed at most once, from its first non-ignored config. For example,
                        // configs A, A and B, with B ignored, install A once and never install B.
                        if (ignores.Add(config.InstallerType) == false)
                            continue;
                        
                        var pluginCallbacks = callbacks.TryGetValue(config.InstallerType);
                        
                        InstallPluginExplicit(container, config, pluginCallbacks);
                    }
                }
            }
        }
    }
}

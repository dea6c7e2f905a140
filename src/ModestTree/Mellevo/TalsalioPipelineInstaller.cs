/*
 * Binds the pipeline services in a Zenject container and offers static helpers that register
 * plugin configurations. InstallBindings binds the prompt utility and its settings, the file popup
 * helper and the log root. It also builds one PipelineWrapper through CreateWrapper, using the
 * plugin configurations the container holds when the wrapper is first resolved. The two injected
 * fields carry the installer's arguments.
 */
using System;
using ModestTree.Pipeline;
using ModestTree.Util;
using ModestTree.Common;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class TalsalioPipelineInstaller : Installer<
        TalsalioPipelinePromptsUtil.Settings, bool, TalsalioPipelineInstaller>
    {
        [Inject]
        public TalsalioPipelinePromptsUtil.Settings Settings;
        [Inject]
        public bool CreatePipelineOnInject;

        public override void InstallBindings()
        {
            // A null Settings argument falls back to fixed popup sizes: 600 by 300 for message
            // popups and 500 by 300 for input popups.
            var settings = Settings ?? new TalsalioPipelinePromptsUtil.Settings
            {
                PopupDisplayMessage = new IntVector2(600, 300),
                PopupInput = new IntVector2(500, 300),
            };

            Container.Bind<PipelinePromptUtil>().To<TalsalioPipelinePromptsUtil>().AsSingle();

            // The settings instance is visible only to TalsalioPipelinePromptsUtil, so other bound
            // settings of the same type are untouched.
            Container.BindInstance(settings).WhenInjectedInto<TalsalioPipelinePromptsUtil>();
            // The file browser dialogs its prompts open over the pipeline's project.
            Container.Bind<FilePopupUtil>().AsSingle();

            Container.Bind<PipelineLogRoot>().AsSingle();

            // FromMethod with AsSingle runs CreateWrapper once, on first resolve, and shares that
            // one wrapper across its own type and all its interfaces.
            Container.BindInterfacesAndSelfTo<PipelineWrapper>()
                .FromMethod(CreateWrapper).AsSingle();
        }

        PipelineWrapper CreateWrapper(InjectContext context)
        {
            // Each dependency is resolved from the injecting context's container, so each must be
            // bound there. ResolveAll takes the plugin configurations present at this moment, and
            // the wrapper never sees configurations added later.
            var wrapper = new PipelineWrapper(
                context.Container.Resolve<PipelineLogRoot>(),
                context.Container.Resolve<AsyncProcessor>(),
                context.Container.Resolve<PipelinePromptUtil>(),
                context.Container.ResolveAll<PipelinePluginConfiguration>(),
                context.Container.Resolve<SignalBus>(),
                context.Container.Resolve<ProductSceneSettings>());

             // With CreatePipelineOnInject set, the pipeline is built from scene settings before
             // the wrapper is handed out.
             if (CreatePipelineOnInject)
             {
                 wrapper.CreateFromSceneSettings();
             }

            return wrapper;
        }

        /// <summary>
        /// AsCached gives each call its own binding, so repeated calls add further configurations
        /// instead of replacing earlier ones.
        /// </summary>
        public static void AddPluginConfig(
            DiContainer container, PipelinePluginConfiguration config)
        {
            container.Bind<PipelinePluginConfiguration>()
                .FromInstance(config).AsCached();
        }

        public static void AddPlugin(DiContainer container, string pluginDirectory,
            string assemblyName, string installerName, Action<DiContainer> bindingCallback = null)
        {
            AddPluginConfig(container, new PipelinePluginConfiguration(pluginDirectory, null)
                {
                    AssemblyName = assemblyName,
                    InstallerName = installerName,
                    BindingCallback = bindingCallback
                });
        }

        public static void AddPlugin(DiContainer container, string pluginDirectory,
            Type installerType, Action<DiContainer> bindingCallback = null)
        {
            AddPluginConfig(container, new PipelinePluginConfiguration(pluginDirectory, null)
                {
                    InstallerType = installerType,
                    BindingCallback = bindingCallback
                });
        }

        public static void IgnorePlugin(DiContainer container, string pluginDirectory,
            string assemblyName, string installerName)
        {
            AddPluginConfig(container, new PipelinePluginConfiguration(pluginDirectory, null)
                {
                    AssemblyName = assemblyName,
                    InstallerName = installerName,
                    IsIgnored = true
                });
        }

        /// <summary>
        /// Ignores a plugin by installer type alone, with a null directory.
        /// </summary>
        public static void IgnorePlugin(DiContainer container, Type installerType)
        {
            AddPluginConfig(container, new PipelinePluginConfiguration(null, null)
                {
                    InstallerType = installerType,
                    IsIgnored = true
                });
        }
    }
}

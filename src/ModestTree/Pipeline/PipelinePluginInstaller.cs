/*
 * Base class for a plugin's Zenject installer. It runs inside the child container that
 * PipelineFacadeInstallUtil creates for the plugin, which injects the facade settings and the
 * plugin's own configuration. Its helpers describe pipeline handlers. Each one builds a
 * BindingDeclaration, recording what the handler consumes and produces, its usage, selection
 * defaults and attribute hints, plus a BindingTarget that ties the same key Guid to this container
 * and handler type, and binds both into the container. The parent container later collects every
 * declaration, target and BindingKey bound here, and subclasses supply the Version stamped on each
 * declaration.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Zenject;


namespace ModestTree.Pipeline
{
    public abstract class PipelinePluginInstaller : Installer
    {
        private PipelineFacadeSettings _facadeSettings;
        private PipelinePluginConfiguration _userSettings;
        
        public abstract int Version { get; }

        /// <summary>
        /// The configuration received here is the instance bound into the child container just
        /// before this installer is instantiated.
        /// </summary>
        [Inject]
        public void InjectPipelinePluginInstaller(PipelineFacadeSettings facadeSettings, PipelinePluginConfiguration userSettings)
        {
            _facadeSettings = facadeSettings;
            _userSettings = userSettings;
        }

        /// <summary>
        /// The concrete subclass's full type name, stored as InstalledPlugin on each declaration.
        /// </summary>
        public string Plugin => GetType().ToString();
        public PipelineFacadeSettings FacadeSettings => _facadeSettings;
        public PipelinePluginConfiguration UserSettings => _userSettings;

        public static BindingHint[] GetBindingHints<T>() => GetBindingHints(typeof(T));
        /// <summary>
        /// Reads PipelineHintAttribute from the public properties of bindingType and then from its
        /// public fields; each attribute instance yields one hint. For example, one property
        /// carrying two hints plus one field carrying one gives three entries, with the property's
        /// two first.
        /// </summary>
        public static BindingHint[] GetBindingHints(Type bindingType)
        {
            var hints = new List<BindingHint>();
            
            foreach (var property in bindingType.GetProperties())
            {
                foreach (var attrib in property.GetCustomAttributes<PipelineHintAttribute>())
                {
                    // BindingHint is filled field by field without new. This compiles only because
                    // it is a struct and all of its fields are assigned here, so any field added
                    // to it must also be set in both loops.
                    BindingHint h;
                    h.MemberName = property.Name;
                    h.HintName = attrib.Name;
                    h.Target = attrib.Target;
                    h.Value = attrib.Value;
                    hints.Add(h);
                }
            }

            foreach (var field in bindingType.GetFields())
            {
                foreach (var attrib in field.GetCustomAttributes<PipelineHintAttribute>())
                {
                    BindingHint h;
                    h.MemberName = field.Name;
                    h.HintName = attrib.Name;
                    h.Target = attrib.Target;
                    h.Value = attrib.Value;
                    hints.Add(h);
                }
            }

            return hints.ToArray();
        }

        /// <summary>
        /// Registers a path key that this plugin handles at runtime. A key that is not a path fails
        /// the assertion.
        /// </summary>
        public void InstallPipelineRuntimeType(BindingKey runtimeBinding)
        {
            Assert.That(runtimeBinding.IsPath, "only path/extension binding keys can be used at runtime");
            Container.Bind<BindingKey>().FromInstance(runtimeBinding);
        }

        /// <summary>
        /// Builds the key from a file extension. This overload does not repeat the IsPath check.
        /// </summary>
        public void InstallPipelineRuntimeType(string fileExtension)
        {
            var runtimeExtension = BindingKey.FromExtension(fileExtension);
            Container.Bind<BindingKey>().FromInstance(runtimeExtension);
        }
        
        /// <summary>
        /// Command handlers must implement IPipelineCommand. This is the only helper that sets
        /// FilterName, and it always marks production as required.
        /// </summary>
        public void InstallPipelineCommand(
            Type handlerType,
            Guid key,
            BindingKey inputBinding,
            BindingKey outputBinding,
            string lookupName,
            string filterName,
            string displayName,
            string bindingTag = null,
            bool isDefault = true,
            int priority = 0,
            PipelinePlatforms platforms = PipelinePlatforms.All
        )
        {
            Assert.That(typeof(IPipelineCommand).IsAssignableFrom(handlerType), "invalid pipeline command handler type");
            
            var declaration = new BindingDeclaration
            {
                InstalledPlugin = Plugin,
                InstallKey = key,
                InstalledVersion = Version,
                LookupName = lookupName,
                FilterName = filterName,
                DisplayName = displayName,
                BindingTag = bindingTag,
                Platforms = platforms,
                IsProductionRequired = true,
                IsDefaultSelection = isDefault,
                SelectionPriority = priority,
                InBinding = inputBinding,
                OutBinding = outputBinding,
                Hints = GetBindingHints(handlerType),
                Usage = BindingDeclaration.Usages.Command
            };
            // The target carries the declaration's key, so each declaration can be paired with the
            // container and type that implement it.
            var target = new BindingTarget
            {
                InstallKey = key,
                Container = Container,
                InstanceType = handlerType
            };
            Container.Bind<BindingDeclaration>().FromInstance(declaration);
            Container.Bind<BindingTarget>().FromInstance(target);
        }

        /// <summary>
        /// Importers take a path input and produce nothing (OutBinding is None), and they apply on
        /// all platforms. Setting isScanOnly marks production as not required.
        /// </summary>
        public void InstallPipelineImporter(
            Type handlerType,
            Guid key,
            BindingKey inputBinding,
            string lookupName,
            string displayName,
            string bindingTag = null,
            bool isScanOnly = false,
            bool isDefault = true,
            int priority = 0
        )
        {
            Assert.That(inputBinding.IsPath, "invalid pipeline serializer bindings");
            Assert.That(typeof(IPipelineImporter).IsAssignableFrom(handlerType), "invalid pipeline import handler type");
            
            var declaration = new BindingDeclaration
            {
                InstalledPlugin = Plugin,
                InstallKey = key,
                InstalledVersion = Version,
                LookupName = lookupName,
                DisplayName = displayName,
                BindingTag = bindingTag,
                Platforms = PipelinePlatforms.All,
                IsProductionRequired = !isScanOnly,
                IsDefaultSelection = isDefault,
                SelectionPriority = priority,
                InBinding = inputBinding,
                OutBinding = BindingKey.None,
                Hints = GetBindingHints(handlerType),
                Usage = BindingDeclaration.Usages.Import
            };
            var target = new BindingTarget
            {
                InstallKey = key,
                Container = Container,
                InstanceType =  handlerType
            };
            Container.Bind<BindingDeclaration>().FromInstance(declaration);
            Container.Bind<BindingTarget>().FromInstance(target);
        }

        /// <summary>
        /// The generic constraint replaces the runtime type check that the other helpers make, and
        /// the hints are read from TPipelineProcessor.
        /// </summary>
        public void InstallPipelineProcessor<TPipelineProcessor>(
            Guid key,
            BindingKey inputBinding,
            BindingKey outputBinding,
            PipelinePlatforms platforms,
            string lookupName,
            string displayName,
            string bindingTag = null,
            bool isDefault = true,
            int priority = 0)
            where TPipelineProcessor : IPipelineProcessor
        {
            
            var declaration = new BindingDeclaration
            {
                InstalledPlugin = Plugin,
                InstallKey = key,
                InstalledVersion = Version,
                DisplayName = displayName,
                LookupName = lookupName,
                BindingTag = bindingTag,
                Platforms = platforms,
                IsProductionRequired = true,
                IsDefaultSelection = isDefault,
                SelectionPriority = priority,
                InBinding = inputBinding,
                OutBinding = outputBinding,
                Hints = GetBindingHints<TPipelineProcessor>(),
                Usage = BindingDeclaration.Usages.Process
            };
            var target = new BindingTarget
            {
                InstallKey = key,
                Container = Container,
                InstanceType = typeof(TPipelineProcessor)
            };
            Container.Bind<BindingDeclaration>().FromInstance(declaration);
            Container.Bind<BindingTarget>().FromInstance(target);
        }

        /// <summary>
        /// The caller chooses the usage, but the handler must still implement IPipelineProcessor
        /// whatever usage is given.
        /// </summary>
        public void InstallPipelineBindingDeclaration(
            Type handlerType,
            Guid key,
            BindingDeclaration.Usages usage,
            BindingKey inputBinding,
            BindingKey outputBinding,
            PipelinePlatforms platforms,
            string lookupName,
            string displayName,
            string bindingTag = null,
            bool isDefault = true,
            int priority = 0)
        {
            Assert.That(typeof(IPipelineProcessor).IsAssignableFrom(handlerType), "invalid pipeline processor handler type");

            var declaration = new BindingDeclaration
            {
                InstalledPlugin = Plugin,
                InstallKey = key,
                InstalledVersion = Version,
                DisplayName = displayName,
                LookupName = lookupName,
                BindingTag = bindingTag,
                Platforms = platforms,
                IsProductionRequired = true,
                IsDefaultSelection = isDefault,
                SelectionPriority = priority,
                InBinding = inputBinding,
                OutBinding = outputBinding,
                Hints = GetBindingHints(handlerType),
                Usage = usage
            };
            var target = new BindingTarget
            {
                InstallKey = key,
                Container = Container,
                InstanceType = handlerType
            };
            Container.Bind<BindingDeclaration>().FromInstance(declaration);
            Container.Bind<BindingTarget>().FromInstance(target);
        }

        /// <summary>
        /// Describes one handler that converts in both directions: reading goes from path to value
        /// and writing from value to path. Both declarations carry the same key.
        /// </summary>
        public void InstallPipelineSerializer(
            Type handlerType,
            Guid key,
            BindingKey pathBinding,
            BindingKey valueBinding,
            PipelinePlatforms platforms,
            string lookupName,
            string displayName,
            string bindingTag = null,
            bool allowRead = true,
            bool allowWrite = true,
            bool isDefault = true,
            int priority = 0)
        {
            Assert.That(pathBinding.IsPath, "invalid pipeline serializer bindings");
            Assert.That(valueBinding.IsValue, "invalid pipeline serializer bindings");
            Assert.That(typeof(IPipelineProcessor).IsAssignableFrom(handlerType), "invalid pipeline serializer handler type");

            if (allowRead)
            {
                var fromToExtensionToMemory = new BindingDeclaration
                { 
                    InstalledPlugin = Plugin,
                    InstallKey = key,
                    InstalledVersion = Version,
                    DisplayName = displayName,
                    LookupName = lookupName,
                    BindingTag = bindingTag,
                    Platforms = platforms,
                    IsProductionRequired = true, 
                    IsDefaultSelection = isDefault,
                    SelectionPriority = priority,
                    InBinding = pathBinding, 
                    OutBinding = valueBinding,
                    Hints = GetBindingHints(handlerType),
                    Usage = BindingDeclaration.Usages.Process
                };
                Container.Bind<BindingDeclaration>().FromInstance(fromToExtensionToMemory);
            }
            
            if (allowWrite)
            {
                var fromToMemoryToExtension = new BindingDeclaration
                {
                    InstalledPlugin = Plugin,
                    InstallKey = key,
                    InstalledVersion = Version,
                    DisplayName = displayName,
                    LookupName = lookupName,
                    BindingTag = bindingTag,
                    Platforms = platforms,
                    IsProductionRequired = true,
                    IsDefaultSelection = isDefault,
                    SelectionPriority = priority,
                    InBinding = valueBinding,
                    OutBinding = pathBinding,
                    Hints = GetBindingHints(handlerType),
                    Usage = BindingDeclaration.Usages.Process
                };
                Container.Bind<BindingDeclaration>().FromInstance(fromToMemoryToExtension);
            }

            // Only one target is bound even when both directions are declared, since both
            // declarations share the key. For example, allowRead alone gives one declaration and
            // one target, and both flags false bind nothing.
            if (allowRead || allowWrite)
            {
                var target = new BindingTarget
                {
                    InstallKey = key,
                    Container = Container,
                    InstanceType = handlerType
                };
                Container.Bind<BindingTarget>().FromInstance(target);
            }
        }

        /// <summary>
        /// Serializer preset with a fixed handler, fixed lookup and display names, no tag, and all
        /// platforms.
        /// </summary>
        public void InstallPipelineBinarySerializer(Guid key, BindingKey pathBinding, BindingKey valueBinding, bool allowRead = true, bool allowWrite = true, bool isDefault = true, int priority = 0)
        {
            InstallPipelineSerializer(
                typeof(TalsalioBinarySerializer),
                key,
                pathBinding,
                valueBinding,
                PipelinePlatforms.All,
                "Pipeline.BinarySerializer",
                "Binary Serializer",
                null,
                allowRead,
                allowWrite,
                isDefault,
                priority
            );
        }

        /// <summary>
        /// Same as the binary preset, but with the XML handler and names.
        /// </summary>
        public void InstallPipelineXmlSerializer(Guid key, BindingKey pathBinding, BindingKey valueBinding, bool allowRead = true, bool allowWrite = true, bool isDefault = true, int priority = 0)
        {
            InstallPipelineSerializer(
                typeof(TalsalioXmlSerializer),
                key, 
                pathBinding,
                valueBinding,
                PipelinePlatforms.All,
                "Pipeline.XmlSerializer",
                "Xml Serializer",
                null,
                allowRead,
                allowWrite,
                isDefault,
                priority
            );
        }

        public void InstallPipelineCopyProcessor(
            Guid key,
            BindingKey inputBinding,
            bool isDefault = true, int priority = 0
        )
        {
            // identity mapping
            InstallPipelineProcessor<CopyProcessor>(key, inputBinding, inputBinding,
                PipelinePlatforms.All, "Pipeline.CopyProcessor", "Copy Processor", null, isDefault, priority);
        }
        
        /// <summary>
        /// Generic shorthand. TCommandHandler has no constraint, so the IPipelineCommand check
        /// happens only in the Type overload's assertion.
        /// </summary>
        public void InstallPipelineCommand<TCommandHandler>(
            Guid key,
            BindingKey inputBinding,
            BindingKey outputBinding,
            string lookupName,
            string filterName,
            string displayName,
            string bindingTag = null,
            bool isDefault = true,
            int priority = 0,
            PipelinePlatforms platforms = PipelinePlatforms.All)
        {
            InstallPipelineCommand(typeof(TCommandHandler), key, inputBinding, outputBinding, lookupName, filterName,
                displayName,
                bindingTag, isDefault, priority, platforms);
        }
        
        public void InstallPipelineImporter<TImportHandler>(
            Guid key,
            BindingKey inputBinding,
            string lookupName,
            string displayName,
            string bindingTag = null,
            bool isScanOnly = false,
            bool isDefault = true,
            int priority = 0
        )
        {
            InstallPipelineImporter(typeof(TImportHandler), key, inputBinding, lookupName, displayName, bindingTag,
                isScanOnly, isDefault, priority);
        }
        
        /// <summary>
        /// Declares one declaration and target pair per input key, all sharing the same key Guid
        /// and output. An empty list binds nothing.
        /// </summary>
        public void InstallPipelineProcessor<TProcessHandler>(
            Guid key,
            List<BindingKey> inputBindings,
            BindingKey outputBinding,
            PipelinePlatforms platforms,
            string lookupName,
            string displayName,
            string bindingTag = null,
            bool isDefault = true, int priority = 0)
            where TProcessHandler : IPipelineProcessor
        {
            foreach (var inputBinding in inputBindings)
            {
                InstallPipelineProcessor<TProcessHandler>(key, inputBinding, outputBinding, platforms, lookupName,
                    displayName,
                    bindingTag, isDefault, priority);
            }
        }
        
        /// <summary>
        /// Generic shorthand. The handler type check still runs inside the Type overload.
        /// </summary>
        public void InstallPipelineSerializer<TSerializeHandler>(
            Guid key,
            BindingKey pathBinding,
            BindingKey valueBinding,
            PipelinePlatforms platforms,
            string lookupName,
            string displayName,
            string bindingTag = null,
            bool allowRead = true,
            bool allowWrite = true,
            bool isDefault = true,
            int priority = 0)
        {
            InstallPipelineSerializer(typeof(TSerializeHandler), key, pathBinding, valueBinding, platforms, lookupName,
                displayName, bindingTag, allowRead, allowWrite, isDefault, priority);
        }
    }
}

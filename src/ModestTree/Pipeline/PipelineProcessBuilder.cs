/*
 * Drives one production: it runs a chain of binding declarations, passing each step's output
 * binding, content and value on as the next step's input, and records what the run exports. Each
 * binding is handled by a processor created from the registry, which reads InputValue or
 * InputContent and sets OutputValue or OutputContent on this builder. Export methods give each
 * produced file a fresh Guid and add it to OutputKeys, GeneratedKeys and PathsTable. Nested
 * builders from the factory share these collections with their parent, so a sub-export shows up in
 * the parent production. Reference helpers resolve project nodes and return the referenced
 * production's key.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Zenject;

namespace ModestTree.Pipeline
{
    public class PipelineProcessBuilder : PipelineBuilder
    {
        /// <summary>
        /// Only forwards every dependency to PipelineBuilder; all state lives in the base class.
        /// </summary>
        public PipelineProcessBuilder(
            PipelineFacadeSettings facadeSettings,
            MetaTree metaTree,
            MetaRegistry metaRegistry,
            MetaUtil metaUtil,
            ContentUtil contentUtil,
            PipelinePromptUtil promptUtil,
            IPipelineClient pipelineClient,
            IProjectProvider projectProvider,
            ProductionCache productionCache,
            ProductionResolver.Factory resolverFactory,
            PipelineImportBuilder.Factory importFactory,
            PipelineProcessBuilder.Factory processFactory,
            PipelineCommandBuilder.Factory commandFactory,
            PipelineBuilder.FactoryParameters factoryParameters)
            : base(
                facadeSettings,
                metaTree,
                metaRegistry,
                metaUtil,
                contentUtil,
                promptUtil,
                pipelineClient,
                projectProvider,
                productionCache,
                resolverFactory,
                importFactory,
                processFactory,
                commandFactory,
                factoryParameters)
        {
        }

        /// <summary>
        /// Three ways to fill FactoryParameters. The first starts a new production, and the other
        /// two create a nested builder inside a parent's production.
        /// </summary>
        public new class Factory : PlaceholderFactory<PipelineBuilder.FactoryParameters, PipelineProcessBuilder>
        {
            public PipelineProcessBuilder Create(
                PipelineLog rootLog,
                MetaNode metaNode,
                PipelinePlatforms platforms,
                Guid productionKey,
                string workingDirectory)
            {
                // A top-level production gets fresh, empty dependency, reference, key and path
                // collections, and the node is both the production node and the single target.
                var parameters = new PipelineBuilder.FactoryParameters()
                {
                    RootLog = rootLog,
                    Platforms = platforms,
                    ProductionNode = metaNode,
                    TargetNodes = new[] { metaNode },
                    TargetFileName = metaNode.Name,
                    WorkingDirectory = workingDirectory,
                    ProductionKey = productionKey,
                    Dependencies = new List<DependencyInfo>(),
                    References = new List<DependencyInfo>(),
                    GeneratedKeys = new HashSet<Guid>(),
                    OutputKeys = new HashSet<Guid>(),
                    PathsTable = new SortedList<Guid, string>(),
                };

                return Create(parameters);
            }

            public PipelineProcessBuilder Create(
                PipelineLog rootLog,
                string targetFilename,
                PipelinePlatforms platforms,
                PipelineBuilder parentBuilder)
            {
                // The parent's collections are passed by reference, so keys and paths this builder
                // exports land in the parent's tables. No TargetNodes are set, only a file name;
                // ExportFullPath uses this overload for a write path.
                var parameters = new PipelineBuilder.FactoryParameters()
                {
                    RootLog = rootLog,
                    Platforms = platforms,
                    ProductionNode = parentBuilder.ProductionNode,
                    TargetFileName = targetFilename,
                    WorkingDirectory = parentBuilder.WorkingDirectory,
                    ProductionKey = parentBuilder.ProductionKey,
                    Dependencies = parentBuilder.Dependencies,
                    References = parentBuilder.References,
                    GeneratedKeys = parentBuilder.GeneratedKeys,
                    OutputKeys = parentBuilder.OutputKeys,
                    PathsTable = parentBuilder.PathsTable,
                    Language = parentBuilder.Language,
                    DisplayName = parentBuilder.DisplayName,
                };

                return Create(parameters);
            }

            public PipelineProcessBuilder Create(
                PipelineLog rootLog,
                MetaNode metaNode,
                PipelinePlatforms platforms,
                PipelineBuilder parentBuilder)
            {
                // Same sharing as the overload above, but the given node becomes the single target
                // and its name the file name.
                var parameters = new PipelineBuilder.FactoryParameters()
                {
                    RootLog = rootLog,
                    Platforms = platforms,
                    ProductionNode = parentBuilder.ProductionNode,
                    TargetNodes = new[] { metaNode },
                    TargetFileName = metaNode.Name,
                    WorkingDirectory = parentBuilder.WorkingDirectory,
                    ProductionKey = parentBuilder.ProductionKey,
                    Dependencies = parentBuilder.Dependencies,
                    References = parentBuilder.References,
                    GeneratedKeys = parentBuilder.GeneratedKeys,
                    OutputKeys = parentBuilder.OutputKeys,
                    PathsTable = parentBuilder.PathsTable,
                    Language = parentBuilder.Language,
                    DisplayName = parentBuilder.DisplayName,
                };

                return Create(parameters);
            }
        }

        /// <summary>
        /// Runs the toolchain's bindings in order and returns false at the first binding that
        /// fails, leaving the rest unrun. _isValid and _ranToCompletion start true and both drop to
        /// false on that failure. Cancellation is not turned into false; it propagates out of
        /// RunBindingDeclaration.
        /// </summary>
        public async Task<bool> RunProcessToolchain(
            PipelineLog log, CancellationToken cancel, ToolchainInfo toolchain)
        {
            Assert.That(toolchain.IsExportToolchain, "invalid toolchain selection");
            Assert.That(toolchain.Bindings.Length != 0, "invalid number of toolchain bindings");

            _isValid = true;
            _ranToCompletion = true;

            foreach (var nextBinding in toolchain.Bindings)
            {
                // RunBindingDeclaration validates internally
                if (!await RunBindingDeclaration(log, cancel, nextBinding))
                {
                    _isValid = false;
                    _ranToCompletion = false;
                    break;
                }
            }

            return _ranToCompletion;
        }

        /// <summary>
        /// Runs one binding step. The previous step's outputs become this step's inputs, and the
        /// new output slots are cleared so the processor must fill them. The registry then creates
        /// an IPipelineProcessor for the declaration and runs it against this builder. Returns
        /// false for pipeline, declaration and unexpected errors after logging them, and rethrows
        /// cancellation.
        /// </summary>
        async Task<bool> RunBindingDeclaration(
            PipelineLog log, CancellationToken cancel, BindingDeclaration declaration)
        {
            // Steps must not overlap; the finally block clears _activeDeclaration so the next step
            // passes this check.
            Assert.That(_activeDeclaration == null,
                "an active declaration is already running");
            // The incoming binding must accept what the previous step produced, before that output
            // is moved into the input slots below.
            Assert.That(declaration.InBinding.IsConvertableTo(_outputBinding),
                "the declaration is not compatible with the current bindings");

            // This shift has to happen before the processor runs, because the processor reads
            // InputBinding, InputContent and InputValue from this builder.
            _inputBinding = _outputBinding;
            _inputContent = _outputContent;
            _inputValue = _outputValue;
            _outputBinding = declaration.OutBinding;
            _outputContent = null;
            _outputValue = null;

            ValidateInputBindingState();

            bool success = true;

            PipelineLog activeLog;

            // The log heading depends on the binding kinds. With the same binding on both sides it
            // reads "processing"; path to value reads "reading"; value to path reads "writing".
            // Any other pair gets the general "processing … to …" form.
            if (declaration.InBinding == declaration.OutBinding)
            {
                activeLog = log.OpenInfo(
                    "processing '{0}' with '{1}'",
                    declaration.InBinding.Text,
                    declaration.DisplayName);
            }
            else if (declaration.InBinding.IsPath && declaration.OutBinding.IsValue)
            {
                activeLog = log.OpenInfo(
                    "reading '{0}' from '{1}' with '{2}'",
                    declaration.OutBinding.Text,
                    declaration.InBinding.Text,
                    declaration.DisplayName);
            }
            else if (declaration.InBinding.IsValue && declaration.OutBinding.IsPath)
            {
                activeLog = log.OpenInfo(
                    "writing '{0}' to '{1}' with '{2}'",
                    declaration.OutBinding.Text,
                    declaration.InBinding.Text,
                    declaration.DisplayName);
            }
            else
            {
                activeLog = log.OpenInfo(
                    "processing '{0}' to '{1}' with '{2}'",
                    declaration.InBinding.Text,
                    declaration.OutBinding.Text,
                    declaration.DisplayName);
            }

            try
            {
                // An optional configured pause before each step; it honours the cancel token.
                if (_facadeSettings.DebugToolchainDelay != null)
                {
                    activeLog.Info("waiting for the debug toolchain delay");
                    await Task.Delay(_facadeSettings.DebugToolchainDelay.Value, cancel);
                }

                // ActiveDeclaration, which processors such as PipelineSerializer read, points at
                // this upgraded copy only while the handler runs.
                _activeDeclaration = UpgradeToLatest(
                    ProductionNode?.AssetKey,
                    _metaUtil.Clone(declaration));

                await Registry.CreateHandler<IPipelineProcessor>(_activeDeclaration)
                    .ProcessSelf(activeLog, cancel, this);
            }
            catch (OperationCanceledException e)
            {
                // Cancellation is logged and rethrown, so callers stop instead of treating it as
                // an ordinary failed step.
                Log.ErrorException(e);
                activeLog.Error("task cancelled by user");
                throw;
            }
            catch (PipelineException e)
            {
                // Known pipeline errors are logged against the asset they name, and the step fails
                // without a stack trace.
                activeLog.ErrorRef(e.AssetKey, e.Message);
                success = false;
            }
            catch (BindingDeclarationException e)
            {
                activeLog.ErrorRef(e.InstallationKey, e.Message);
                success = false;
            }
            catch (Exception e)
            {
                // Any other exception is logged with its type name and stack trace, then reported
                // as a failed step.
                Log.ErrorException(e);
                var message = String.Format(e.GetType().Name +
                    " while running toolchain.\n" +
                    e.StackTrace);
                activeLog.Error(message);
                success = false;
            }
            finally
            {
                _activeDeclaration = null;
                activeLog.Dispose();
            }

            // Output state is validated only after a successful step; a failed step leaves it
            // unchecked.
            if (success)
            {
                ValidateOutputBindingState();
            }

            return success;
        }

        /// <summary>
        /// Adds a runtime reference to the node's production and returns that production's key. A
        /// null node throws instead of returning an empty key.
        /// </summary>
        public Guid BuildRef(PipelineLog log, MetaNode referenceNode)
        {
            if (referenceNode == null)
            {
                throw CreateException("Asset not found in project");
            }

            log.Info("adding runtime reference to '{0}'", referenceNode.Path);

            var production = CreateReference(referenceNode);
            return production.ProductionKey.Value;
        }

        /// <summary>
        /// Like BuildRef, but goes through CreateAppendedReference with the given configurations
        /// and a null second argument.
        /// </summary>
        public Guid AppendBuildRef(
            PipelineLog log, MetaNode referenceNode, params PipelineConfiguration[] configuration)
        {
            if (referenceNode == null)
            {
                throw CreateException("Asset not found in project");
            }

            log.Info("adding runtime reference to '{0}'", referenceNode.Path);

            var production = CreateAppendedReference(referenceNode, null, configuration);
            return production.ProductionKey.Value;
        }

        /// <summary>
        /// The prepended counterpart of AppendBuildRef, with the same null check and logging.
        /// </summary>
        public Guid PrependBuildRef(
            PipelineLog log, MetaNode referenceNode, params PipelineConfiguration[] configuration)
        {
            if (referenceNode == null)
            {
                throw CreateException("Asset not found in project");
            }

            log.Info("adding runtime reference to '{0}'", referenceNode.Path);

            var production = CreatePrependedReference(referenceNode, null, configuration);
            return production.ProductionKey.Value;
        }

        /// <summary>
        /// The key-based overload is lenient. Guid.Empty returns Guid.Empty at once, and a key
        /// missing from the tree logs an error and also returns Guid.Empty. Only a found node
        /// reaches the throwing BuildRef above.
        /// </summary>
        public Guid BuildRef(PipelineLog log, Guid referenceKey)
        {
            if (referenceKey == Guid.Empty)
            {
                return Guid.Empty;
            }

            var referenceNode = Tree.RootNode.FindAll(referenceKey);
            if (referenceNode == null)
            {
                log.Error("Asset {0} not found in project".Fmt(referenceKey));
                return Guid.Empty;
            }

            return BuildRef(log, referenceNode);
        }

        /// <summary>
        /// Resolves the path against the production's working directory. If localPath is already
        /// rooted, Path.Combine returns it unchanged.
        /// </summary>
        public Task<Guid> ExportLocalPath(PipelineLog log, string localPath)
        {
            var fullPath = Path.Combine(WorkingDirectory, localPath);
            return ExportFullPath(log, fullPath);
        }

        /// <summary>
        /// Registers an existing file as an output without processing it. It completes
        /// synchronously and returns an already finished task.
        /// </summary>
        public Task<Guid> ExportFullPath(PipelineLog log, string fullPath)
        {
            // A linear scan by value. Exporting the same path twice, such as the same texture from
            // two places, returns the first key, and PathComparer decides what counts as the same
            // path.
            foreach (var nextPath in PathsTable)
            {
                if (PathComparer.Instance.Equals(nextPath.Value, fullPath))
                {
                    // require at most one export per input path
                    return Task.FromResult<Guid>(nextPath.Key);
                }
            }

            // The existence check runs only for new paths; a path that is already registered
            // returns before it.
            AssertThat(File.Exists(fullPath), "file \"{0}\" not found", fullPath);
            var outputKey = Guid.NewGuid();
            OutputKeys.Add(outputKey);
            GeneratedKeys.Add(outputKey);
            PathsTable.Add(outputKey, fullPath);

            return Task.FromResult<Guid>(outputKey);
        }

        /// <summary>
        /// Converts a file into requiredType by running a solved toolchain in a nested builder,
        /// then registers that builder's output file. Unlike the plain overload, it does not check
        /// PathsTable for an earlier export of the same path.
        /// </summary>
        public async Task<Guid> ExportFullPath(
            PipelineLog log, CancellationToken cancel,
            string fullPath, BindingKey requiredType,
            string preferredWritePath,
            PipelineConfiguration[] configs)
        {
            var bindingKey = BindingKey.FromFileName(fullPath);
            var toolchain = _metaRegistry.SolveToolchain(bindingKey, requiredType, Platforms, configs);
            var libContent = _tempFileSystem.OpenPath(fullPath);

            // Without a preferred path the source path is reused, with ".tga" replaced by ".png";
            // for example "art/a.tga" becomes "art/a.png".
            if (string.IsNullOrEmpty(preferredWritePath))
            {
                preferredWritePath = fullPath.Replace(".tga", ".png");
            }

            // Passing this builder as the parent means the nested run's dependencies, references
            // and exports go into this production's collections.
            var productionBuilder = _processFactory.Create(
                log, preferredWritePath, toolchain.Platforms, this);

            // Content must be initialized before RunProcessToolchain, since the first step moves
            // the output slots into the input slots.
            productionBuilder.InitializeContent(toolchain.InputBindingKey, libContent);
            var processed = await productionBuilder.RunProcessToolchain(log, cancel, toolchain);
            AssertThat(processed, "error processing toolchain");

            var curOutputPath = await productionBuilder.OutputContent.GetFileFullPath(log, cancel);
            var outputKey = Guid.NewGuid();
            OutputKeys.Add(outputKey);
            GeneratedKeys.Add(outputKey);
            PathsTable.Add(outputKey, curOutputPath);

            return outputKey;
        }

        /// <summary>
        /// The input binding comes from T and the output binding from the write path's file name,
        /// so the path's extension decides the target format.
        /// </summary>
        public Task<Guid> ExportObject<T>(
            PipelineLog log, CancellationToken cancel,
            string preferredWritePath, T value,
            PipelineConfiguration[] configs)
        {
            var inputBinding = BindingKey.FromType<T>();
            var outputBinding = BindingKey.FromFileName(preferredWritePath);
            var toolchain = _metaRegistry.SolveToolchain(inputBinding, outputBinding, Platforms, configs);

            return ExportObject(log, cancel, preferredWritePath, value, toolchain);
        }

        /// <summary>
        /// Serializes the value through the given toolchain, then registers the written file under
        /// a new key in all three export collections.
        /// </summary>
        public async Task<Guid> ExportObject(
            PipelineLog log, CancellationToken cancel,
            string preferredWritePath, object value,
            ToolchainInfo toolchain)
        {
            var outputContent = await WriteToolchain(log, cancel, preferredWritePath, value, toolchain);
            var outputPath = await outputContent.GetFileFullPath(log, cancel);
            var outputKey = Guid.NewGuid();
            OutputKeys.Add(outputKey);
            GeneratedKeys.Add(outputKey);
            PathsTable.Add(outputKey, outputPath);

            return outputKey;
        }

        /// <summary>
        /// Text export follows the same pattern as ExportObject but writes the string directly,
        /// with no toolchain.
        /// </summary>
        public async Task<Guid> ExportAllText(
            PipelineLog log, CancellationToken cancel,
            string preferredWritePath, string text)
        {
            var outputContent = await WriteAllText(log, cancel, preferredWritePath, text);
            var outputPath = await outputContent.GetFileFullPath(log, cancel);
            var outputKey = Guid.NewGuid();
            OutputKeys.Add(outputKey);
            GeneratedKeys.Add(outputKey);
            PathsTable.Add(outputKey, outputPath);

            return outputKey;
        }

        /// <summary>
        /// The byte-array counterpart of ExportAllText.
        /// </summary>
        public async Task<Guid> ExportAllBytes(
            PipelineLog log, CancellationToken cancel,
            string preferredWritePath, byte[] bytes)
        {
            var outputContent = await WriteAllBytes(log, cancel, preferredWritePath, bytes);
            var outputPath = await outputContent.GetFileFullPath(log, cancel);
            var outputKey = Guid.NewGuid();
            OutputKeys.Add(outputKey);
            GeneratedKeys.Add(outputKey);
            PathsTable.Add(outputKey, outputPath);

            return outputKey;
        }
    }
}

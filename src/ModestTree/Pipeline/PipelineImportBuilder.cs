/*
 * Runs the import and scan toolchains for one meta node and gives importers a way to attach
 * generated child nodes to it. RunScanToolchain and RunImportToolchain bind this builder to a
 * single toolchain. They run only its first binding, through an IPipelineImporter handler that
 * receives this builder, and report the result through the shared _isValid flag. The
 * RunUpdateNodeBindings overloads call down a chain: content or binding change, then optional meta
 * file load, then the MetaFile overload, which syncs node fields, imports when the cache is stale,
 * rebuilds children and scans. During a run, importers call the Link* methods, which create child
 * nodes, write content and record keys and paths in the per-operation tables.
 */
using System;
using System.IO;
using Zenject;
using System.Threading;
using ModestTree.Util.Debugging;
using System.Collections.Generic;
using System.Threading.Tasks;
using ModestTree.Util;
using System.Linq;
using System.Xml.Linq;

namespace ModestTree.Pipeline
{
    public class PipelineImportBuilder : PipelineBuilder
    {
        /// <summary>
        /// Set by the first RunScanToolchain or RunImportToolchain call. Both assert it is still
        /// null, so a second run of either kind on the same instance fails. LinkChildToFullPath
        /// passes it to every imported child's content provider.
        /// </summary>
        ToolchainInfo _importToolchain;

        public PipelineImportBuilder(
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
            Factory importFactory,
            PipelineProcessBuilder.Factory processFactory,
            PipelineCommandBuilder.Factory commandFactory,
            FactoryParameters factoryParameters)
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
        /// Validates the toolchain, claims this builder for it and runs only Bindings[0] through
        /// the importer's ScanSelf. Returns false if that declaration failed or if _isValid was
        /// cleared during the run.
        /// </summary>
        public async Task<bool> RunScanToolchain(
            PipelineLog log,
            CancellationToken cancel,
            ToolchainInfo toolchain)
        {
            // Rejects any second toolchain run on this instance, including an import run after a
            // scan run.
            Assert.That(
                _importToolchain == null,
                "PipelineImportBuilder may not be used with multiple toolchains");
            Assert.That(toolchain.IsImportToolchain, "invalid toolchain selection");
            Assert.That(
                toolchain.Bindings.Length != 0,
                "invalid number of toolchain bindings");
            Assert.That(
                toolchain.Bindings[0].IsImport,
                "the first binding in the toolchain must be an importer");

            _importToolchain = toolchain;
            // Reset to true before the run so that failures recorded while the importer runs, such
            // as meta deserialization errors, decide the return value.
            _isValid = true;
            var requiresContent = !await RunScanBindingDeclaration(
                log,
                cancel,
                toolchain.Bindings[0]);
            // The declaration returns false on a handled failure. The negated value is therefore
            // true exactly when the run failed.
            if (requiresContent)
            {
                _isValid = false;
            }

            return _isValid;
        }

        /// <summary>
        /// Same steps as RunScanToolchain, but it calls ImportSelf, and the declaration logs into
        /// its own nested scope.
        /// </summary>
        public async Task<bool> RunImportToolchain(
            PipelineLog log,
            CancellationToken cancel,
            ToolchainInfo toolchain)
        {
            Assert.That(
                _importToolchain == null,
                "PipelineImportBuilder may not be used with multiple toolchains");
            Assert.That(toolchain.IsImportToolchain, "invalid toolchain selection");
            Assert.That(
                toolchain.Bindings.Length != 0,
                "invalid number of toolchain bindings");
            Assert.That(
                toolchain.Bindings[0].IsImport,
                "the first binding in the toolchain must be an importer");

            _importToolchain = toolchain;
            _isValid = true;
            var requiresContent = !await RunImportBindingDeclaration(
                log,
                cancel,
                toolchain.Bindings[0]);
            if (requiresContent)
            {
                _isValid = false;
            }

            return _isValid;
        }

        /// <summary>
        /// Moves the previous output state into the input fields, clears the output for the
        /// importer to fill, and runs the handler's ScanSelf with this builder. Cancellation is
        /// rethrown. Pipeline, binding and any other exceptions are logged and turned into false.
        /// </summary>
        async Task<bool> RunScanBindingDeclaration(
            PipelineLog log,
            CancellationToken cancel,
            BindingDeclaration declaration)
        {
            // Guards against re-entry while a handler is running. The finally block clears the
            // field so the next declaration passes this check.
            Assert.That(_activeDeclaration == null,
                "an active declaration is already running");
            // The new declaration must accept whatever binding the previous step produced, because
            // that output becomes its input below.
            Assert.That(declaration.InBinding.IsConvertableTo(_outputBinding),
                "the declaration is not compatable with the current bindings");

            // each importer will have a reference to the input content
            // save off the current content details at this current state
            _inputBinding = _outputBinding;
            _inputContent = _outputContent;
            _inputValue = _outputValue;

            // wire up he next declaration, and clear the evaluated content
            _outputBinding = declaration.OutBinding;
            // Cleared so that only what this declaration's importer produces is seen as its
            // output.
            _outputContent = null;
            _outputValue = null;

            // Runs after the shift, so it checks the newly assigned input state.
            ValidateInputBindingState();

            try
            {
                // let's give the user a chance to browse the process graph using the toolchain
                if (_facadeSettings.DebugToolchainDelay != null)
                {
                    log.Info("waiting for the debug toolchain delay");
                    // With a cancelled token this throws an OperationCanceledException, which
                    // reaches the first catch and is rethrown rather than reported as false.
                    await Task.Delay(_facadeSettings.DebugToolchainDelay.Value, cancel);
                }

                // The result becomes the active declaration, which importers read through their
                // Binding property. The asset key is null when there is no production node.
                _activeDeclaration = UpgradeToLatest(
                    ProductionNode?.AssetKey, _metaUtil.Clone(declaration));
                await Registry.CreateHandler<IPipelineImporter>(_activeDeclaration)
                    .ScanSelf(log, cancel, this);
                return true;
            }
            catch (OperationCanceledException e)
            {
                Log.ErrorException(e);
                log.Error("task cancelled by user");
                // Rethrown so that callers stop the whole pipeline instead of getting false.
                throw;
            }
            catch (PipelineException e)
            {
                // Logged against the asset key carried by the exception, so the message points at
                // the failing asset.
                log.ErrorRef(e.AssetKey, e.Message);
                return false;
            }
            catch (BindingDeclarationException e)
            {
                log.ErrorRef(e.InstallationKey, e.Message);
                return false;
            }
            catch (Exception e)
            {
                // The full exception goes to the global log, and only the exception type name goes
                // to the pipeline log, for example "IOException while running scan toolchain".
                Log.ErrorException(e);
                var message = string.Format(
                    "{0} while running scan toolchain",
                    e.GetType().Name);
                log.Error(message);
                return false;
            }
            finally
            {
                _activeDeclaration = null;
            }
        }

        /// <summary>
        /// Import counterpart of RunScanBindingDeclaration. It opens a nested log scope, which is
        /// disposed in finally, and calls ImportSelf, so everything the importer logs is grouped
        /// under this declaration.
        /// </summary>
        async Task<bool> RunImportBindingDeclaration(
            PipelineLog log,
            CancellationToken cancel,
            BindingDeclaration declaration)
        {
            Assert.That(_activeDeclaration == null,
                "an active declaration is already running");
            Assert.That(declaration.InBinding.IsConvertableTo(_outputBinding),
                "the declaration is not compatable with the current bindings");

            // each importer will have a reference to the input content
            // save off the current content details at this current state
            _inputBinding = _outputBinding;
            _inputContent = _outputContent;
            _inputValue = _outputValue;

            // Opened before the try block and disposed in finally, so the scope closes on success,
            // on a handled failure and on cancellation.
            var activeLog = log.OpenInfo(
                "importing '{0}' with '{1}'",
                declaration.InBinding.Text,
                declaration.DisplayName);

            // wire up he next declaration, and clear the evaluated content
            _outputBinding = declaration.OutBinding;
            _outputContent = null;
            _outputValue = null;

            ValidateInputBindingState();

            try
            {
                // let's give the user a chance to browse the process graph using the toolchain
                if (_facadeSettings.DebugToolchainDelay != null)
                {
                    activeLog.Info("waiting for the debug toolchain delay");
                    await Task.Delay(_facadeSettings.DebugToolchainDelay.Value, cancel);
                }

                _activeDeclaration = UpgradeToLatest(
                    ProductionNode?.AssetKey, _metaUtil.Clone(declaration));
                await Registry.CreateHandler<IPipelineImporter>(_activeDeclaration)
                    .ImportSelf(activeLog, cancel, this);
                return true;
            }
            catch (OperationCanceledException e)
            {
                Log.ErrorException(e);
                activeLog.Error("task cancelled by user");
                throw;
            }
            catch (PipelineException e)
            {
                activeLog.ErrorRef(e.AssetKey, e.Message);
                return false;
            }
            catch (BindingDeclarationException e)
            {
                activeLog.ErrorRef(e.InstallationKey, e.Message);
                return false;
            }
            catch (Exception e)
            {
                Log.ErrorException(e);
                var message = string.Format(
                    "{0} while running import toolchain",
                    e.GetType().Name);
                activeLog.Error(message);
                return false;
            }
            finally
            {
                _activeDeclaration = null;
                activeLog.Dispose();
            }
        }

        /// <summary>
        /// Installs the new source content, then reloads the meta file and rebinds the node. A null
        /// previous content always goes on to the reload.
        /// </summary>
        public Task RunUpdateNodeBindings(
            PipelineLog log,
            CancellationToken cancel,
            MetaNode node,
            ContentProvider content)
        {
            var lastContent = node.SourceContent;
            // Assigned before the comparison, so the node takes the new provider even when the
            // work below is skipped.
            node.SourceContent = content;

            // we have already uploaded the meta if they are the same
            if (lastContent != null
                && lastContent.FileSystem.Commit == content.FileSystem.Commit
                && lastContent.FileSystem.ProjectKey == content.FileSystem.ProjectKey
                && lastContent.Hash == content.Hash)
            {
                // The same commit, project key and hash mean the meta has already been processed
                // for this content.
                return Task.CompletedTask;
            }

            return RunUpdateNodeBindings(log, cancel, node, true);
        }

        /// <summary>
        /// Rebinds the node to a new binding and configs. Nothing happens when both already match
        /// under the configuration comparer.
        /// </summary>
        public Task RunUpdateNodeBindings(
            PipelineLog log,
            CancellationToken cancel,
            MetaNode node,
            BindingKey binding,
            PipelineConfiguration[] configs)
        {
            if (node.BindingKey == binding
                && PipelineConfiguration.Comparer.Instance.Equals(node.Configs, configs))
            {
                return Task.CompletedTask;
            }
            node.BindingKey = binding;
            node.Configs = configs;
            node.SolveDefaultToolchain();
            // loadMeta is false, so no meta file is read and the MetaFile overload gets null. Only
            // the default toolchain and the import and scan steps run.
            return RunUpdateNodeBindings(log, cancel, node, false);
        }

        /// <summary>
        /// Applies a loaded meta file to the node, if there is one, and checks its stored default
        /// toolchain. For an import toolchain it rebuilds children and reimports when the cache is
        /// stale, then scans. Last, it makes sure the node has an asset key and drops a primary
        /// reference that no longer resolves.
        /// </summary>
        public async Task RunUpdateNodeBindings(
            PipelineLog log,
            CancellationToken cancel,
            MetaNode node,
            MetaFile metaFile)
        {
            // make sure it is configured to be a primary context
            if (metaFile != null)
            {
                // A meta file marks the node as primary content, and its Self entry overwrites the
                // node's keys, configs, binding, references and import cache.
                node.IsPrimaryContent = true;
                node.AssetKey = metaFile.Self.Key;
                node.ReferenceKey = metaFile.Self.ReferenceKey;
                node.Configs = metaFile.Self.Configs;
                node.BindingKey = metaFile.Self.Binding;
                node.ContentReferences = metaFile.Self.ContentReferences;
                node.LastImportToolchain = metaFile.Self.LastImportToolchain;
                node.LastImportHash = metaFile.Self.LastImportHash;

                // see if we need to update any of the toolchains
                // if one throws an error we will want to log a detailed message directing the
                // user to install the package they need
                var failedUpdateDeclarations = node.UpdateDefaultToolchainVersions();
                // When any declaration fails to update, the node's default toolchain is dropped so
                // a fresh one is solved below.
                if (failedUpdateDeclarations.Count > 0)
                {
                    // log a warning detailing the toolchain failure
                    using (var logFailures = log.OpenInfo("failed to update toolchain for node \"{0}\"", node))
                    {
                        foreach (var failure in failedUpdateDeclarations)
                        {
                            // Arguments fill in order: installed plugin, installed version, then
                            // the lookup name of the plugin to install.
                            logFailures.Warn("{0}v{1} had failed to update. Make sure the plugin"
                                + " {2} is installed."
                                , failure.InstalledPlugin, failure.InstalledVersion
                                , failure.LookupName);
                        }
                    }
                    // clear the default toolchain since we don't know how valid it is
                    node.DefaultToolchain = null;
                }
                else if (node.DefaultToolchain != null)
                {
                    // A single invalid entry discards the whole stored default toolchain, not just
                    // that entry.
                    if (node.DefaultToolchain.Any(t => !t.IsValid))
                    {
                        // if any of the default toolchains are invalid then clear them out so
                        // we can resolve new ones
                        node.DefaultToolchain = null;
                    }
                }
            }
            var platforms = PipelinePlatforms.All;
            // Solved across all platforms, so the import result does not depend on the platform
            // this builder targets.
            var toolchain = node.GetDefaultToolchain(platforms);
            if (toolchain.IsImportToolchain)
            {
                if (toolchain.IsProductionRequired)
                {
                    if (metaFile != null)
                    {
                        // Children to prune. The set starts with every direct descendant, and each
                        // child still named by the meta file's assets is removed from it. For
                        // example, with descendants {a, b, c} and assets a and c, only b is left
                        // and removed from the tree.
                        var descendantChildren = new HashSet<MetaNode>();
                        descendantChildren.AddRange(node.DirectDescendants);

                        // create a meta node for each generated asset
                        foreach (var kv in metaFile.Assets)
                        {
                            // see if we need to make any references to newly generated assets
                            var child = node.RequirePath(kv.Key);
                            child.IsPrimaryContent = false;
                            child.AssetKey = kv.Value.Key;
                            child.ReferenceKey = kv.Value.ReferenceKey;
                            child.Configs = kv.Value.Configs;
                            child.BindingKey = kv.Value.Binding;
                            child.ContentReferences = kv.Value.ContentReferences;
                            child.OverrideContent = null;
                            child.LastImportToolchain = kv.Value.LastImportToolchain;
                            child.LastImportHash = kv.Value.LastImportHash;
                            // Children read their content through the parent node and the
                            // toolchain that produced them, not from files of their own.
                            child.SourceContent = ImportedFileSystemProvider.Create(
                                _client, node, toolchain, child);

                            descendantChildren.Remove(child);
                        }
                        // all remaining extra should be removed
                        foreach (var extra in descendantChildren)
                        {
                            extra.Remove();
                        }
                    }
                    // Reimports when there is no cached toolchain, when the cached bindings do not
                    // match the current ones, or when the source hash has changed. For example,
                    // with the same toolchain and an edited source whose hash differs from
                    // LastImportHash, the import runs again.
                    if (node.LastImportToolchain == null
                        || !ProductionCache.IsToolchainMatch(
                            node.LastImportToolchain.Bindings,
                            toolchain.Bindings,
                            false)
                        || node.LastImportHash != node.SourceContent.Hash)
                    {
                        // run the import toolchain
                        node.OverrideContent = null;
                        node.LastImportToolchain = toolchain;
                        // Recorded before the import, so a later call with the same toolchain and
                        // hash skips the import.
                        node.LastImportHash = node.SourceContent.Hash;
                        var result = await _client.ProcessImport(log, cancel, node, toolchain);
                        // For an invalid result the children built from the meta file above are
                        // kept as they are.
                        if (result.IsValid)
                        {
                            // make sure any newly assigned primary reference is created
                            node.ReferenceKey = result.MetaFile.Self.ReferenceKey;

                            // now we must build the recursive meta node stack for each asset
                            var descendantChildren = new HashSet<MetaNode>();
                            // Same pruning as above, but based on the fresh import result. Only
                            // the key, reference key and binding are copied from each asset here.
                            descendantChildren.AddRange(node.DirectDescendants);

                            // create a meta node for each generated asset
                            foreach (var kv in result.MetaFile.Assets)
                            {
                                // make sure any newly assigned references are created
                                var child = node.RequirePath(kv.Key);
                                child.IsPrimaryContent = false;
                                child.AssetKey = kv.Value.Key;
                                child.ReferenceKey = kv.Value.ReferenceKey;
                                child.BindingKey = kv.Value.Binding;
                                child.OverrideContent = null;
                                child.SourceContent = ImportedFileSystemProvider.Create(
                                    _client, node, toolchain, child);

                                descendantChildren.Remove(child);
                            }
                            // all remaining extra children should be removed
                            foreach (var extra in descendantChildren)
                            {
                                extra.Remove();
                            }
                        }
                    }
                }
                else
                {
                    // start fresh without any cached import build
                    node.LastImportToolchain = null;
                    // Clearing the cache means a later switch to a toolchain that requires
                    // production always triggers an import.
                    node.LastImportHash = null;
                }
                // run the import scan toolchain
                node.OverrideContent = null;
                // The flag is read before the scan is awaited and then AND-ed with the scan
                // result. An earlier failure, such as a meta deserialization error, stays false
                // even when the scan succeeds.
                var isValid = _isValid;
                var isScanValid = await _client
                    .ProcessScan(log, cancel, node, toolchain);
                _isValid = isValid & isScanValid;
            }
            // make sure the key is now set
            if (node.AssetKey == null)
            {
                // Any node that reaches this point without a key gets a new random one.
                node.AssetKey = Guid.NewGuid();
            }
            // A reference key that no node in the tree resolves to is cleared with a warning
            // instead of being kept dangling.
            if (node.ReferenceKey != null
                && node.FindAll(node.ReferenceKey.Value) == null)
            {
                log.Warn("Primary reference not found. This could be caused by external editing"
                    + " of the MtMeta files.");
                node.ReferenceKey = null;
            }
        }

        /// <summary>
        /// Optionally reads the node's meta file from its source content, then runs the MetaFile
        /// overload. Only primary content with loadMeta true is read. In every other case null is
        /// passed on.
        /// </summary>
        public async Task RunUpdateNodeBindings(
            PipelineLog log,
            CancellationToken cancel,
            MetaNode node,
            bool loadMeta)
        {
            // read in *.MtMeta and set to null if not needed
            MetaFile loadedMeta = null;
            if (loadMeta && node.IsPrimaryContent)
            {
                try
                {
                    // load the meta file
                    loadedMeta = await _metaUtil
                        .ReadMetaFile(log, cancel, node.SourceContent);
                }
                catch (DeserializationException e)
                {
                    // Recorded under the node path. The finally block checks this table, and
                    // entries are not removed here, so an error recorded earlier for the same path
                    // also takes the error branch below.
                    _client.DeserializeErrors[node.Path] = e;
                    _isValid = false;

                    if (e.Result != null)
                    {
                        // Whatever result the exception carries is still used as the meta file.
                        loadedMeta = (MetaFile) e.Result;
                    }
                }
                finally
                {
                    // if there is no deserialization error, or if we can fix it
                    var isMetaCreated = false;
                    // A meta is normalized only when this path has no recorded error, or when meta
                    // updates are forced.
                    if (!_client.DeserializeErrors.ContainsKey(node.Path) || _client.ForceUpdateMetas)
                    {
                        // make sure the binding is the same, we won't want to use meta files
                        // discovered on lookup paths
                        if (loadedMeta != null && loadedMeta.Self.Binding != node.BindingKey)
                        {
                            Log.Warn("Ignoring metafile due to incompatible bindings");
                            loadedMeta = null;
                        }
                        //if there is still no meta file just set to an empty state
                        if (loadedMeta == null)
                        {
                            // An empty meta with the node's binding stands in, so the MetaFile
                            // overload still treats the node as primary.
                            loadedMeta = PipelineUtil.CreateMeta();
                            loadedMeta.Self.Binding = node.BindingKey;
                            isMetaCreated = true;
                        }
                    }
                    //  don't write over we don't want to overwrite if we need to switch platforms
                    if (!_client.ForceUpdateMetas && !isMetaCreated)
                    {
                        node.SourceMetaFile = _metaUtil.Clone(loadedMeta);
                    }
                }
            }
            await RunUpdateNodeBindings(log, cancel, node, loadedMeta);
        }

        /// <summary>
        /// Gives a child a key if it has none, binds it and marks it as non-primary. With
        /// setAsPrimary, the builder's node references the child, and that reference must later
        /// resolve or it is cleared.
        /// </summary>
        public MetaNode SetBinding(
            PipelineLog log,
            MetaNode childNode,
            BindingKey bindingKey,
            bool setAsPrimary)
        {
            if (childNode.AssetKey == null)
            {
                childNode.AssetKey = Guid.NewGuid();
            }
            childNode.BindingKey = bindingKey;
            childNode.IsPrimaryContent = false;
            if (setAsPrimary)
            {
                Node.ReferenceKey = childNode.AssetKey;
            }

            log.Info("setting subasset '{0}' binding to '{1}'", childNode, childNode.BindingKey);
            return childNode;
        }

        /// <summary>
        /// Derives a binding from what exists on disk. A file binds by its file name and a
        /// directory by the directory binding. A missing path throws a PipelineException, which a
        /// running declaration logs and reports as false.
        /// </summary>
        public BindingKey GetBindingKeyForFullPath(string fullPath)
        {
            if (File.Exists(fullPath))
            {
                return BindingKey.FromFileName(fullPath);
            }
            if (Directory.Exists(fullPath))
            {
                return BindingKey.FromDirectory();
            }
            throw new PipelineException("path \"" + fullPath + "\" not found");
        }

        /// <summary>
        /// Finds or creates a child under the builder's node without touching the disk. An existing
        /// asset key or binding is kept, and the binding is only derived from the name when it is
        /// None.
        /// </summary>
        public MetaNode RequireChildNode(
            string childPath,
            bool isDirectory)
        {
            var childNode = Node.RequirePath(childPath);
            if (childNode.AssetKey == null)
            {
                childNode.AssetKey = Guid.NewGuid();
            }
            if (childNode.BindingKey == BindingKey.None)
            {
                childNode.BindingKey = BindingKey.FromFileName(childPath, isDirectory);
            }

            return childNode;
        }

        /// <summary>
        /// Like the overload above, but a missing binding comes from the file system, so it throws
        /// when fullPath does not exist.
        /// </summary>
        public MetaNode RequireChildNode(
            string childPath,
            string fullPath)
        {
            var childNode = Node.RequirePath(childPath);
            if (childNode.AssetKey == null)
            {
                childNode.AssetKey = Guid.NewGuid();
            }
            if (childNode.BindingKey == BindingKey.None)
            {
                childNode.BindingKey = GetBindingKeyForFullPath(fullPath);
            }

            return childNode;
        }

        /// <summary>
        /// The working path is both the child node path and the location relative to
        /// WorkingDirectory.
        /// </summary>
        public Task<MetaNode> LinkChildToWorkingPath(
            PipelineLog log,
            CancellationToken cancel,
            string workingPath)
        {
            var fullPath = Path.Combine(WorkingDirectory, workingPath);
            return LinkChildToFullPath(
                log, cancel, RequireChildNode(workingPath, fullPath), fullPath);
        }

        /// <summary>
        /// Uses separate paths for the child node and for the file under WorkingDirectory.
        /// </summary>
        public Task<MetaNode> LinkChildToWorkingPath(
            PipelineLog log,
            CancellationToken cancel,
            string childNodePath,
            string workingPath)
        {
            var fullPath = Path.Combine(WorkingDirectory, workingPath);
            return LinkChildToFullPath(
                log, cancel, RequireChildNode(childNodePath, fullPath), fullPath);
        }

        /// <summary>
        /// Links an existing node to a file under WorkingDirectory.
        /// </summary>
        public Task<MetaNode> LinkChildToWorkingPath(
            PipelineLog log,
            CancellationToken cancel,
            MetaNode childNode,
            string workingPath)
        {
            var fullPath = Path.Combine(WorkingDirectory, workingPath);
            return LinkChildToFullPath(
                log, cancel, childNode, fullPath);
        }

        public Task<MetaNode> LinkChildToFullPath(
            PipelineLog log,
            CancellationToken cancel,
            string childNodePath,
            string fullPath)
        {
            return LinkChildToFullPath(
                log, cancel, RequireChildNode(childNodePath, fullPath), fullPath);
        }

        /// <summary>
        /// Registers a child as generated output. It makes sure the child has a key and a binding,
        /// adds the key to OutputKeys and the key-to-path entry to PathsTable, and points the
        /// child's content at the imported file system of this toolchain. It runs synchronously and
        /// returns a completed task.
        /// </summary>
        public Task<MetaNode> LinkChildToFullPath(
            PipelineLog log,
            CancellationToken cancel,
            MetaNode childNode,
            string fullPath)
        {
            if (childNode.AssetKey == null)
            {
                childNode.AssetKey = Guid.NewGuid();
            }
            if (childNode.BindingKey == BindingKey.None)
            {
                childNode.BindingKey = GetBindingKeyForFullPath(fullPath);
            }

            log.Info("linking subasset '{0}' to generated content", childNode);

            // OutputKeys is a HashSet, so adding the same key again is ignored.
            OutputKeys.Add(childNode.AssetKey.Value);
            // PathsTable is a SortedList, whose Add throws on a duplicate key. Linking the same
            // child twice in one operation, including through builders that share the table,
            // therefore fails here.
            PathsTable.Add(childNode.AssetKey.Value, fullPath);
            childNode.SourceContent = ImportedFileSystemProvider.Create(
                _client, Node, _importToolchain, childNode);

            return Task.FromResult(childNode);
        }

        public Task<MetaNode> LinkChildToObject<T>(
            PipelineLog log,
            CancellationToken cancel,
            string childNodePath,
            T value,
            params PipelineConfiguration[] configs)
        {
            return LinkChildToObject<T>(
                log, cancel, RequireChildNode(childNodePath, false), value, configs);
        }

        /// <summary>
        /// Solves a toolchain from the binding of T to the child's binding, using this builder's
        /// platforms and the given configs, then writes and links the value.
        /// </summary>
        public Task<MetaNode> LinkChildToObject<T>(
            PipelineLog log,
            CancellationToken cancel,
            MetaNode node,
            T value,
            params PipelineConfiguration[] configs)
        {
            // create the binding and solve for the toolchain
            var outBinding = BindingKey.FromType<T>();
            var toolchain = _metaRegistry
                .SolveToolchain(outBinding, node.BindingKey, Platforms, configs);

            return LinkChildToObject(
                log, cancel, node, value, toolchain);
        }

        public Task<MetaNode> LinkChildToObject(
            PipelineLog log,
            CancellationToken cancel,
            string childNodePath,
            object value,
            ToolchainInfo toolchain)
        {
            return LinkChildToObject(
                log, cancel, RequireChildNode(childNodePath, false), value, toolchain);
        }

        /// <summary>
        /// Writes the value through the toolchain at the child's path relative to the builder node,
        /// then links the child to the full path of the written file.
        /// </summary>
        public async Task<MetaNode> LinkChildToObject(
            PipelineLog log,
            CancellationToken cancel,
            MetaNode childNode,
            object value,
            ToolchainInfo toolchain)
        {
            // write using the binding
            var relativePath = childNode.GetPathFromParent(Node);
            var toolchainContent = await WriteToolchain(
                log, cancel, relativePath, value, toolchain);

            // link to a real full path
            return await LinkChildToFullPath(
                log, cancel,
                childNode,
                await toolchainContent.GetFileFullPath(log, cancel));
        }

        public Task<MetaNode> LinkChildToText(
            PipelineLog log,
            CancellationToken cancel,
            string childNodePath,
            string text)
        {
            return LinkChildToText(
                log, cancel, RequireChildNode(childNodePath, false), text);
        }

        /// <summary>
        /// Writes the text at the child's path relative to the builder node and links the child to
        /// the resulting file.
        /// </summary>
        public async Task<MetaNode> LinkChildToText(
            PipelineLog log,
            CancellationToken cancel,
            MetaNode childNode,
            string text)
        {
            // write using the binding
            var relativePath = childNode.GetPathFromParent(Node);
            var content = await WriteAllText(
                log, cancel, relativePath, text);

            // link to a real full path
            return await LinkChildToFullPath(
                log, cancel,
                childNode,
                await content.GetFileFullPath(log, cancel));
        }

        public Task<MetaNode> LinkChildToBytes(
            PipelineLog log,
            CancellationToken cancel,
            string childNodePath,
            byte[] bytes)
        {
            return LinkChildToBytes(
                log, cancel, RequireChildNode(childNodePath, false), bytes);
        }

        /// <summary>
        /// Writes the bytes at the child's path relative to the builder node and links the child to
        /// the resulting file.
        /// </summary>
        public async Task<MetaNode> LinkChildToBytes(
            PipelineLog log,
            CancellationToken cancel,
            MetaNode childNode,
            byte[] bytes)
        {
            // write using the binding
            var relativePath = childNode.GetPathFromParent(Node);
            var content = await WriteAllBytes(
                log, cancel, relativePath, bytes);

            // link to a real full path
            return await LinkChildToFullPath(
                log, cancel,
                childNode,
                await content.GetFileFullPath(log, cancel));
        }

        /// <summary>
        /// Builds import builders either for a new production or as children of an existing
        /// builder.
        /// </summary>
        public new class Factory : PlaceholderFactory<FactoryParameters, PipelineImportBuilder>
        {
            /// <summary>
            /// Starts a new operation. The node is both the production node and the only target,
            /// and every per-operation collection is new and empty.
            /// </summary>
            public PipelineImportBuilder Create(
                PipelineLog rootLog,
                MetaNode metaNode,
                Guid productionKey,
                string workingDirectory)
            {
                var parameters = new PipelineBuilder.FactoryParameters
                {
                    RootLog = rootLog,
                    ProductionNode = metaNode,
                    TargetNodes = new[] { metaNode },
                    Platforms = PipelinePlatforms.All,
                    TargetFileName = metaNode.Name,
                    WorkingDirectory = workingDirectory,
                    ProductionKey = productionKey,
                    // per operation caches
                    Dependencies = new List<DependencyInfo>(),
                    References = new List<DependencyInfo>(),
                    GeneratedKeys = new HashSet<Guid>(),
                    OutputKeys = new HashSet<Guid>(),
                    PathsTable = new SortedList<Guid, string>(),
                };
                return Create(parameters);
            }

            /// <summary>
            /// Creates a builder for another node in the parent's operation. Its collections are
            /// the parent's own instances, so keys, paths and dependencies recorded here also
            /// appear in the parent. Language and display name are inherited, while TargetFileName
            /// is not set.
            /// </summary>
            public PipelineImportBuilder Create(
                PipelineLog rootLog,
                MetaNode metaNode,
                PipelineBuilder parentBuilder)
            {
                var parameters = new PipelineBuilder.FactoryParameters
                {
                    RootLog = rootLog,
                    ProductionNode = parentBuilder.ProductionNode,
                    TargetNodes = new[] { metaNode },
                    Platforms = PipelinePlatforms.All,
                    WorkingDirectory = parentBuilder.WorkingDirectory,
                    ProductionKey = parentBuilder.ProductionKey,
                    // per operation caches
                    Dependencies = parentBuilder.Dependencies,
                    References = parentBuilder.References,
                    GeneratedKeys = parentBuilder.GeneratedKeys,
                    OutputKeys = parentBuilder.OutputKeys,
                    PathsTable = parentBuilder.PathsTable,
                    // inherit settings
                    Language = parentBuilder.Language,
                    DisplayName = parentBuilder.DisplayName,
                };

                return Create(parameters);
            }
        }
    }
}

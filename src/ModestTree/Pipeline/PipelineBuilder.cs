/*
 * Holds the shared services and per-production parameters for one pipeline step, plus one input
 * and one output binding with their content or value. It finds or creates dependency and reference
 * records, makes uniquely named files and folders under the working directory, and runs toolchains
 * or productions to get typed values. Records are searched for and added in the lists held by
 * FactoryParameters, so builders given the same parameters object share them, and a record is
 * resolved only when it is first created. The output side is set once with InitializeContent or
 * InitializeValue, and the Validate methods check that content and value agree with the binding
 * kinds. Nested process builders made through the factory receive this builder and are run to
 * produce values (OpenToolchain) or files (WriteToolchain).
 */
using System.Net.Http;
using System.Threading.Tasks;
using ModestTree.Util;
using Zenject;
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using ModestTree;
using ModestTree.IO;

namespace ModestTree.Pipeline
{
    /// <summary>
    /// Derived builders read the protected fields directly; the public properties expose the same
    /// objects unchanged, except Language and DisplayName, which also write back to the parameters.
    /// </summary>
    public abstract class PipelineBuilder
    {
        //-------------------------------- Injected Config --------------------------------	
        protected readonly PipelineFacadeSettings _facadeSettings;

        //-------------------------------- Context --------------------------------	

        protected readonly MetaTree _metaTree;
        protected readonly MetaRegistry _metaRegistry;
        protected readonly MetaUtil _metaUtil;
        protected readonly ContentUtil _contentUtil;
        protected readonly PipelinePromptUtil _promptUtil;
        protected readonly IPipelineClient _client;
        protected readonly IProjectProvider _projectProvider;
        /// <summary>
        /// Used only by OpenProduction with a Guid key, when that key names no node in the tree, to
        /// look up an output that was produced earlier.
        /// </summary>
        protected readonly ProductionCache _productionCache;

        /// <summary>
        /// Per-production state. Several properties read straight from this object, so anything
        /// else holding the same instance sees the additions to its lists and sets and the writes
        /// to Language and DisplayName.
        /// </summary>
        protected readonly FactoryParameters _factoryParameters;
        protected readonly ProductionResolver.Factory _resolverFactory;
        protected readonly PipelineImportBuilder.Factory _importFactory;
        protected readonly PipelineProcessBuilder.Factory _processFactory;
        protected readonly PipelineCommandBuilder.Factory _commandFactory;
        /// <summary>
        /// Built in the constructor from the working directory rather than injected. It backs
        /// CreateTempWriteStream, GetLocalPathContent and GetFullPathContent.
        /// </summary>
        protected readonly TempFileSystemProvider _tempFileSystem;

        /// <summary>
        /// Only read in this class, through ActiveDeclaration; nothing here assigns it.
        /// </summary>
        protected BindingDeclaration _activeDeclaration;

        /// <summary>
        /// For each side, the binding kind decides which of the content and value fields may be
        /// set. A path binding goes with content, a value binding goes with a value, and the other
        /// field stays null; the Validate methods check this.
        /// </summary>
        protected BindingKey _inputBinding;
        protected BindingKey _outputBinding;
        protected ContentProvider _inputContent;
        protected ContentProvider _outputContent;
        protected object _inputValue;
        protected object _outputValue;

        protected bool _ranToCompletion = false;

        //-------------------------------- Context --------------------------------	

        protected bool _isValid = true;

        //-------------------------------- Constructor --------------------------------	

        public PipelineBuilder(
            PipelineFacadeSettings facadeSettings,
            MetaTree metaTree,
            MetaRegistry metaRegistry,
            MetaUtil metaUtil,
            ContentUtil contentUtil,
            PipelinePromptUtil promptUtil,
            IPipelineClient pipelineClient,
            IProjectProvider projectProvider,
            ProductionCache productionCache,

            ProductionResolver.Factory productionResolverFactory,
            PipelineImportBuilder.Factory importFactory,
            PipelineProcessBuilder.Factory processFactory,
            PipelineCommandBuilder.Factory commandFactory,
            PipelineBuilder.FactoryParameters factoryParameters
            )
        {
            _facadeSettings = facadeSettings;
            _metaTree = metaTree;
            _metaRegistry = metaRegistry;
            _metaUtil = metaUtil;
            _contentUtil = contentUtil;
            _promptUtil = promptUtil;
            _client = pipelineClient;
            _projectProvider = projectProvider;
            _productionCache = productionCache;

            _factoryParameters = factoryParameters;
            _resolverFactory = productionResolverFactory;
            _importFactory = importFactory;
            _processFactory = processFactory;
            _commandFactory = commandFactory;
            // The provider receives the working directory string now, while GetFullPathContent
            // relativizes against the WorkingDirectory property each time it is called, so the two
            // agree only while the parameter is not reassigned.
            _tempFileSystem = new TempFileSystemProvider(_factoryParameters.WorkingDirectory);
        }

        public PipelineFacadeSettings PipelineSettings { get { return _facadeSettings; } }

        public FactoryParameters Parameters { get { return _factoryParameters; } }

        public MetaNode ProductionNode { get { return _factoryParameters.ProductionNode; } }
        
        /// <summary>
        /// Returns the first target node, or null when TargetNodes is null or empty; any further
        /// target nodes can be reached only through Parameters.
        /// </summary>
        public MetaNode Node { get { return _factoryParameters.TargetNodes != null && _factoryParameters.TargetNodes.Length > 0 ? _factoryParameters.TargetNodes[0] : null; } }

        public PipelinePlatforms Platforms { get { return _factoryParameters.Platforms; } }

        public string TargetFileName { get { return _factoryParameters.TargetFileName; } }
        
        public string WorkingDirectory { get { return _factoryParameters.WorkingDirectory; } }

        public Guid ProductionKey { get { return _factoryParameters.ProductionKey; } }

        public bool IsValid { get { return _isValid; } }

        /// <summary>
        /// Returns the live list from the parameters; the Create*Dependency methods add records to
        /// it.
        /// </summary>
        public List<DependencyInfo> Dependencies { get { return _factoryParameters.Dependencies; } }

        /// <summary>
        /// Returns the live list that the Create*Reference methods and CreateExplicitReference add
        /// records to.
        /// </summary>
        public List<DependencyInfo> References { get { return _factoryParameters.References; } }

        public HashSet<Guid> GeneratedKeys { get { return _factoryParameters.GeneratedKeys; } }

        public HashSet<Guid> OutputKeys { get { return _factoryParameters.OutputKeys; } }

        public SortedList<Guid, String> PathsTable { get { return _factoryParameters.PathsTable; } }

        /// <summary>
        /// Both accessors go through the parameters object, so a value set here is visible to every
        /// holder of that object.
        /// </summary>
        public String Language
        {
            get { return _factoryParameters.Language; }
            set { _factoryParameters.Language = value; }
        }

        public String DisplayName
        {
            get { return _factoryParameters.DisplayName; }
            set { _factoryParameters.DisplayName = value; }
        }

        public BindingDeclaration ActiveDeclaration
        {
            get { return _activeDeclaration; }
        }

        /// <summary>
        /// Sets only the output side, seeding it with content. It can succeed once per builder: it
        /// requires both bindings to still be none, and it then sets the output binding, so a later
        /// call to either Initialize method fails the first assert. The binding must be a path
        /// binding.
        /// </summary>
        public void InitializeContent(BindingKey binding, ContentProvider content)
        {
            Assert.That(_inputBinding.IsNone && _outputBinding.IsNone, "builder already initialized");

            Assert.That(binding.IsPath, "the given binding is not compatable with content processing");
            _outputBinding = binding;
            _outputContent = content;
        }

        /// <summary>
        /// Same one-time rule as InitializeContent, but for a value binding with an object value.
        /// OpenToolchain and WriteToolchain call these on freshly created process builders.
        /// </summary>
        public void InitializeValue(BindingKey binding, object value)
        {
            Assert.That(_inputBinding.IsNone && _outputBinding.IsNone, "builder already initialized");

            Assert.That(binding.IsValue, "the given binding is not compatable with content processing");
            _outputBinding = binding;
            _outputValue = value;
        }

        /// <summary>
        /// Content is checked against IsPath and the value against IsValue, each on its own. A
        /// binding that is neither requires both fields to be null, and a path binding with a stray
        /// value fails the second check.
        /// </summary>
        public void ValidateInputBindingState()
        {
            if (_inputBinding.IsPath)
            {
                Assert.That(_inputContent != null, "invalid binding state");
            }
            else
            {
                Assert.That(_inputContent == null, "invalid binding state");
            }

            if (_inputBinding.IsValue)
            {
                Assert.That(_inputValue != null, "invalid binding state");
            }
            else
            {
                Assert.That(_inputValue == null, "invalid binding state");
            }
        }

        /// <summary>
        /// The same pairing rule as the input check, applied to the output binding, content and
        /// value.
        /// </summary>
        public void ValidateOutputBindingState()
        {
            if (_outputBinding.IsPath)
            {
                Assert.That(_outputContent != null, "invalid binding state");
            }
            else
            {
                Assert.That(_outputContent == null, "invalid binding state");
            }

            if (_outputBinding.IsValue)
            {
                Assert.That(_outputValue != null, "invalid binding state");
            }
            else
            {
                Assert.That(_outputValue == null, "invalid binding state");
            }
        }

        public BindingKey InputBinding
        {
            get { return _inputBinding; }
        }

        public BindingKey OutputBinding
        {
            get { return _outputBinding; }
        }

        /// <summary>
        /// The guard is "not a value binding" rather than "is a path binding", so input content can
        /// also be read or set while the input binding is none. The output accessors below require
        /// exactly the matching kind.
        /// </summary>
        public ContentProvider InputContent
        {
            get { Assert.That(!_inputBinding.IsValue, "the active binding does not support content input"); return _inputContent; }
            set { Assert.That(!_inputBinding.IsValue, "the active binding does not support content input"); _inputContent = value; }
        }

        public ContentProvider OutputContent
        {
            get { Assert.That(_outputBinding.IsPath, "the active binding does not support content output"); return _outputContent; }
            set { Assert.That(_outputBinding.IsPath, "the active binding does not support content output"); _outputContent = value; }
        }

        /// <summary>
        /// Likewise allowed unless the input binding is a path binding, so it also works while the
        /// input binding is none.
        /// </summary>
        public object InputValue
        {
            get { Assert.That(!_inputBinding.IsPath, "the active binding does not support value input"); return _inputValue; }
            set { Assert.That(!_inputBinding.IsPath, "the active binding does not support value input"); _inputValue = value; }
        }

        public object OutputValue
        {
            get { Assert.That(_outputBinding.IsValue, "the active binding does not support value output"); return _outputValue; }
            set { Assert.That(_outputBinding.IsValue, "the active binding does not support value output"); _outputValue = value; }
        }

        public MetaTree Tree { get { return _metaTree; } }

        public IPipelineClient Client { get { return _client; } }

        public IProjectProvider ProjectProvider { get { return _projectProvider; } }

        public MetaRegistry Registry { get { return _metaRegistry; } }

		public PipelinePromptUtil PromptUtil { get { return _promptUtil; } }

		public ContentUtil ContentUtil { get { return _contentUtil; } }

		public MetaUtil MetaUtil { get { return _metaUtil; } }

        /// <summary>
        /// Each call creates a new resolver from the factory; by default toolchains are processed
        /// and references and dependencies are expanded.
        /// </summary>
        public ProductionResolver CreateProductionResolver(bool processToolchains = true, bool expandReferences = true, bool expandDependencies = true)
        {
            return _resolverFactory.Create(processToolchains, expandReferences, expandDependencies);
        }

        /// <summary>
        /// Does a linear search and returns the first record that has the same required result
        /// binding and also passes the record's own reference and configuration checks. The
        /// nullable binding comparison treats null as equal only to null. On a miss it sets
        /// isMissing and either appends a new record or returns null. Resolving the new record is
        /// left to the caller.
        /// </summary>
        protected DependencyInfo FindDependency(List<DependencyInfo> list,
            bool createMissing,
            out bool isMissing,
            DependencyInfo.LookupTypes lookupType,
            MetaNode node,
            BindingKey? requiredResultBinding,
            DependencyInfo.ConfigurationTypes configurationType,
            PipelineConfiguration[] configuration)
        {
            // Records made from a node are keyed by its asset key and not by its content path.
            var assetKey = node.AssetKey.Value;
            
            foreach (var curRef in list)
            {
                if (curRef.RequiredResultBinding == requiredResultBinding
                 && curRef.IsReferenceMatch(lookupType, assetKey)
                 && curRef.IsConfigurationMatch(configurationType, configuration))
                {
                    isMissing = false;
                    return curRef;
                }
            }

            // isMissing is set to true even when createMissing is false and null is returned, so
            // callers must test the result as well as the flag.
            isMissing = true;
            if (createMissing)
            {
                var dependency = new DependencyInfo
                {
                    LookupType = lookupType,
                    LookupKey = assetKey,
                    ConfigurationType = configurationType,
                    Configuration = configuration,
                    RequiredResultBinding = requiredResultBinding,
                };
                list.Add(dependency);
                return dependency;
            }

            return null;
        }

        /// <summary>
        /// Content dependencies must exist, must come from the same project key and commit as the
        /// production node's content, and must not be generated. Each broken rule fails an assert
        /// before any lookup is done.
        /// </summary>
        protected DependencyInfo FindDependency(List<DependencyInfo> list,
            bool createMissing,
            out bool isMissing,
            DependencyInfo.LookupTypes lookupType,
            ContentProvider contentProvider,
            BindingKey? requiredResultBinding,
            DependencyInfo.ConfigurationTypes configurationType,
            PipelineConfiguration[] configuration)
        {
            Assert.That(contentProvider.Exists, "content '{0}' not found", contentProvider.LocalPath);
            Assert.That(contentProvider.FileSystem.ProjectKey == ProductionNode.Content.FileSystem.ProjectKey,
                "content dependencies must be from the same filesystem");
            Assert.That(contentProvider.FileSystem.Commit == ProductionNode.Content.FileSystem.Commit,
                "content dependencies must be from the same filesystem");
            Assert.That(contentProvider.FileSystem.Source != ProjectProviderSource.Generated,
                "content dependencies may not be generated files");

            string localizedContentPath;
            // FullContentPath keeps the provider's local path unchanged. RelativeContentPath
            // expresses it against the folder of the production node's content: for a production
            // at "Levels/Main.scene" that folder is "Levels".
            if (lookupType == DependencyInfo.LookupTypes.FullContentPath)
            {
                localizedContentPath = contentProvider.LocalPath;
            }
            else if (lookupType == DependencyInfo.LookupTypes.RelativeContentPath)
            {
                string contentContainingPath = Path.GetDirectoryName(ProductionNode.Content.LocalPath);
                localizedContentPath = PathUtil.GetRelativePath(contentProvider.LocalPath, contentContainingPath);
            }
            else
            {
                // Only the two path lookup types make sense for content; AssetKey or any other
                // type stops here.
                throw new AssertException("invalid lookup type");
            }

            // Matching uses the localized path, so two providers that localize to the same path
            // with the same binding and configuration return one shared record.
            foreach (var curRef in list)
            {
                if (curRef.RequiredResultBinding == requiredResultBinding
                 && curRef.IsReferenceMatch(lookupType, localizedContentPath)
                 && curRef.IsConfigurationMatch(configurationType, configuration))
                {
                    isMissing = false;
                    return curRef;
                }
            }

            isMissing = true;
            if (createMissing)
            {
                // Content records store LookupPath, where node records store LookupKey.
                var dependency = new DependencyInfo
                {
                    LookupType = lookupType,
                    LookupPath = localizedContentPath,
                    ConfigurationType = configurationType,
                    Configuration = configuration,
                    RequiredResultBinding = requiredResultBinding,
                };
                list.Add(dependency);
                return dependency;
            }

            return null;
        }

        /// <summary>
        /// Records the other node with the Unprocessed configuration type and no configuration.
        /// UpdateFromResolve runs only for a new record, so a repeated call returns the existing
        /// record without resolving it again.
        /// </summary>
        public DependencyInfo CreateUnprocessedDependency(MetaNode otherNode, BindingKey? requiredResult = null)
        {
            DependencyInfo result;
            bool isMissing;
            result = FindDependency(Dependencies, true, out isMissing,
                lookupType: DependencyInfo.LookupTypes.AssetKey, node: otherNode,
                requiredResultBinding: requiredResult,
                configurationType: DependencyInfo.ConfigurationTypes.Unprocessed,
                configuration: null);
            if (isMissing)
            {
                result.UpdateFromResolve(Registry, Tree, ProductionNode, Platforms);
            }
            return result;
        }

        /// <summary>
        /// The content form records the path relative to the production node's folder, after the
        /// same-filesystem asserts in FindDependency.
        /// </summary>
        public DependencyInfo CreateUnprocessedDependency(ContentProvider content, BindingKey? requiredResult = null)
        {
            DependencyInfo result;
            bool isMissing;
            result = FindDependency(Dependencies, true, out isMissing,
                lookupType: DependencyInfo.LookupTypes.RelativeContentPath, contentProvider: content,
                requiredResultBinding: requiredResult,
                configurationType: DependencyInfo.ConfigurationTypes.Unprocessed,
                configuration: null);
            if (isMissing)
            {
                result.UpdateFromResolve(Registry, Tree, ProductionNode, Platforms);
            }
            return result;
        }

        /// <summary>
        /// Finds the production's asset anywhere under the root and asserts that it exists. The
        /// configuration list holds one entry per production binding, in binding order. It is
        /// recorded as Explicit and requires the production's output binding, so opening the same
        /// production twice reuses one record.
        /// </summary>
        public DependencyInfo CreateProductionDependency(ProductionInfo production)
        {
            var node = _metaTree.RootNode.FindAll(production.AssetKey);
            Assert.That(node != null, "invalid production");

            var configuration = production.Bindings
                .Select((cur) => cur.Configuration)
                .ToArray();

            DependencyInfo result;
            bool isMissing;
            result = FindDependency(Dependencies, true, out isMissing,
                lookupType: DependencyInfo.LookupTypes.AssetKey, node: node, requiredResultBinding: production.OutputBindingKey,
                configurationType: DependencyInfo.ConfigurationTypes.Explicit, configuration: configuration);
            if (isMissing)
            {
                result.UpdateFromResolve(Registry, Tree, ProductionNode, Platforms);
            }
            return result;
        }
        /// <summary>
        /// Uses Append with a null configuration. CreateAppendedDependency called with no
        /// configurations passes an empty params array instead, so whether the two calls share a
        /// record depends on how IsConfigurationMatch compares null with an empty array.
        /// </summary>
        public DependencyInfo CreateDependency(MetaNode otherNode, BindingKey? requiredResult = null)
        {
            DependencyInfo result;
            bool isMissing;
            result = FindDependency(Dependencies, true, out isMissing,
                lookupType: DependencyInfo.LookupTypes.AssetKey, node: otherNode,
                requiredResultBinding: requiredResult,
                configurationType: DependencyInfo.ConfigurationTypes.Append,
                configuration: null);
            if (isMissing)
            {
                result.UpdateFromResolve(Registry, Tree, ProductionNode, Platforms);
            }
            return result;
        }

        /// <summary>
        /// Prepend records are matched separately from Append records for the same node, because
        /// the configuration type is part of the match.
        /// </summary>
        public DependencyInfo CreatePrependedDependency(MetaNode otherNode, BindingKey? requiredResult = null, params PipelineConfiguration[] configuration)
        {
            DependencyInfo result;
            bool isMissing;
            result = FindDependency(Dependencies, true, out isMissing,
                lookupType: DependencyInfo.LookupTypes.AssetKey, node: otherNode,
                requiredResultBinding: requiredResult,
                configurationType: DependencyInfo.ConfigurationTypes.Prepend,
                configuration: configuration);
            if (isMissing)
            {
                result.UpdateFromResolve(Registry, Tree, ProductionNode, Platforms);
            }
            return result;
        }

        /// <summary>
        /// Same as CreateDependency except that the given configurations are recorded with the
        /// Append type.
        /// </summary>
        public DependencyInfo CreateAppendedDependency(MetaNode otherNode, BindingKey? requiredResult = null, params PipelineConfiguration[] configuration)
        {
            DependencyInfo result;
            bool isMissing;
            result = FindDependency(Dependencies, true, out isMissing,
                lookupType: DependencyInfo.LookupTypes.AssetKey, node: otherNode,
                requiredResultBinding: requiredResult,
                configurationType: DependencyInfo.ConfigurationTypes.Append,
                configuration: configuration);
            if (isMissing)
            {
                result.UpdateFromResolve(Registry, Tree, ProductionNode, Platforms);
            }
            return result;
        }

        /// <summary>
        /// Content form of CreateDependency; the path is stored relative to the production node's
        /// folder.
        /// </summary>
        public DependencyInfo CreateDependency(ContentProvider content, BindingKey? requiredResult = null)
        {
            DependencyInfo result;
            bool isMissing;
            result = FindDependency(Dependencies, true, out isMissing,
                lookupType: DependencyInfo.LookupTypes.RelativeContentPath, contentProvider: content,
                requiredResultBinding: requiredResult,
                configurationType: DependencyInfo.ConfigurationTypes.Append,
                configuration: null);
            if (isMissing)
            {
                result.UpdateFromResolve(Registry, Tree, ProductionNode, Platforms);
            }
            return result;
        }

        /// <summary>
        /// Content form of CreatePrependedDependency.
        /// </summary>
        public DependencyInfo CreatePrependedDependency(ContentProvider content, BindingKey? requiredResult = null, params PipelineConfiguration[] configuration)
        {
            DependencyInfo result;
            bool isMissing;
            result = FindDependency(Dependencies, true, out isMissing,
                lookupType: DependencyInfo.LookupTypes.RelativeContentPath, contentProvider: content,
                requiredResultBinding: requiredResult,
                configurationType: DependencyInfo.ConfigurationTypes.Prepend,
                configuration: configuration);
            if (isMissing)
            {
                result.UpdateFromResolve(Registry, Tree, ProductionNode, Platforms);
            }
            return result;
        }

        /// <summary>
        /// Content form of CreateAppendedDependency.
        /// </summary>
        public DependencyInfo CreateAppendedDependency(ContentProvider content, BindingKey? requiredResult = null, params PipelineConfiguration[] configuration)
        {
            DependencyInfo result;
            bool isMissing;
            result = FindDependency(Dependencies, true, out isMissing,
                lookupType: DependencyInfo.LookupTypes.RelativeContentPath, contentProvider: content,
                requiredResultBinding: requiredResult,
                configurationType: DependencyInfo.ConfigurationTypes.Append,
                configuration: configuration);
            if (isMissing)
            {
                result.UpdateFromResolve(Registry, Tree, ProductionNode, Platforms);
            }
            return result;
        }

        /// <summary>
        /// Adds to References instead of Dependencies. A new reference gets a fresh random
        /// ProductionKey before it is resolved, so repeated calls with the same arguments return
        /// the same record and key, while dependency records get no key here.
        /// </summary>
        public DependencyInfo CreateReference(MetaNode otherNode, BindingKey? requiredResult = null)
        {
            DependencyInfo result;
            bool isMissing;
            result = FindDependency(References, true, out isMissing,
                lookupType: DependencyInfo.LookupTypes.AssetKey, node: otherNode,
                requiredResultBinding: requiredResult,
                configurationType: DependencyInfo.ConfigurationTypes.Append,
                configuration: null);
            if (isMissing)
            {
                result.ProductionKey = Guid.NewGuid();
                result.UpdateFromResolve(Registry, Tree, ProductionNode, Platforms);
            }
            return result;
        }

        /// <summary>
        /// Prepend variant of CreateReference; a new record also gets its own ProductionKey.
        /// </summary>
        public DependencyInfo CreatePrependedReference(MetaNode otherNode, BindingKey? requiredResult = null, params PipelineConfiguration[] configuration)
        {
            DependencyInfo result;
            bool isMissing;
            result = FindDependency(References, true, out isMissing,
                lookupType: DependencyInfo.LookupTypes.AssetKey, node: otherNode,
                requiredResultBinding: requiredResult,
                configurationType: DependencyInfo.ConfigurationTypes.Prepend,
                configuration: configuration);
            if (isMissing)
            {
                result.ProductionKey = Guid.NewGuid();
                result.UpdateFromResolve(Registry, Tree, ProductionNode, Platforms);
            }
            return result;
        }

        /// <summary>
        /// Append variant with explicit configurations; the key is assigned only when the record is
        /// new.
        /// </summary>
        public DependencyInfo CreateAppendedReference(MetaNode otherNode, BindingKey? requiredResult = null, params PipelineConfiguration[] configuration)
        {
            DependencyInfo result;
            bool isMissing;
            result = FindDependency(References, true, out isMissing,
                lookupType: DependencyInfo.LookupTypes.AssetKey, node: otherNode,
                requiredResultBinding: requiredResult,
                configurationType: DependencyInfo.ConfigurationTypes.Append,
                configuration: configuration);
            if (isMissing)
            {
                result.ProductionKey = Guid.NewGuid();
                result.UpdateFromResolve(Registry, Tree, ProductionNode, Platforms);
            }
            return result;
        }

        /// <summary>
        /// Content form of CreateReference, matched by relative path.
        /// </summary>
        public DependencyInfo CreateReference(ContentProvider content, BindingKey? requiredResult = null)
        {
            DependencyInfo result;
            bool isMissing;
            result = FindDependency(References, true, out isMissing,
                lookupType: DependencyInfo.LookupTypes.RelativeContentPath, contentProvider: content,
                requiredResultBinding: requiredResult,
                configurationType: DependencyInfo.ConfigurationTypes.Append,
                configuration: null);
            if (isMissing)
            {
                result.ProductionKey = Guid.NewGuid();
                result.UpdateFromResolve(Registry, Tree, ProductionNode, Platforms);
            }
            return result;
        }

        /// <summary>
        /// Content form of CreatePrependedReference.
        /// </summary>
        public DependencyInfo CreatePrependedReference(ContentProvider content, BindingKey? requiredResult = null, params PipelineConfiguration[] configuration)
        {
            DependencyInfo result;
            bool isMissing;
            result = FindDependency(References, true, out isMissing,
                lookupType: DependencyInfo.LookupTypes.RelativeContentPath, contentProvider: content,
                requiredResultBinding: requiredResult,
                configurationType: DependencyInfo.ConfigurationTypes.Prepend,
                configuration: configuration);
            if (isMissing)
            {
                result.ProductionKey = Guid.NewGuid();
                result.UpdateFromResolve(Registry, Tree, ProductionNode, Platforms);
            }
            return result;
        }

        /// <summary>
        /// Content form of CreateAppendedReference.
        /// </summary>
        public DependencyInfo CreateAppendedReference(ContentProvider content, BindingKey? requiredResult = null, params PipelineConfiguration[] configuration)
        {
            DependencyInfo result;
            bool isMissing;
            result = FindDependency(References, true, out isMissing,
                lookupType: DependencyInfo.LookupTypes.RelativeContentPath, contentProvider: content,
                requiredResultBinding: requiredResult,
                configurationType: DependencyInfo.ConfigurationTypes.Append,
                configuration: configuration);
            if (isMissing)
            {
                result.ProductionKey = Guid.NewGuid();
                result.UpdateFromResolve(Registry, Tree, ProductionNode, Platforms);
            }
            return result;
        }

        /// <summary>
        /// The message is formatted with string.Format, so literal braces in it must be doubled.
        /// The exception is returned, not thrown; ExplicitBuildRef shows the caller throwing it.
        /// </summary>
        public PipelineException CreateException(string message, params object[] param)
        {
            return new PipelineException(
                string.Format(message, param));
        }

        /// <summary>
        /// Same as above, but the exception also carries the key of the asset it concerns.
        /// </summary>
        public PipelineException CreateException(Guid referenceKey, string message, params object[] param)
        {
            return new PipelineException(
                string.Format(message, param), referenceKey);
        }

        /// <summary>
        /// Throws PipelineException, not the AssertException that Assert.That raises for internal
        /// state. The message is formatted only when the condition fails.
        /// </summary>
        public void AssertThat(bool condition, string message, params object[] param)
        {
            if (!condition)
            {
                throw new PipelineException(string.Format(message, param));
            }
        }

        /// <summary>
        /// The keyed form, used by OpenToolchain to attach the node's asset key to a failed run.
        /// </summary>
        public void AssertThat(bool condition, Guid referenceKey, string message, params object[] param)
        {
            if (!condition)
            {
                throw new PipelineException(string.Format(message, param), referenceKey);
            }
        }

        public void InvalidateResults()
        {
            _isValid = false;
        }

        /// <summary>
        /// A null base name falls back to TargetFileName. With platforms applied, the directory is
        /// dropped and the platform flags go before the extension: "Art/Hero.png" becomes "Hero_" +
        /// flags + ".png". Without platforms, the base name is returned unchanged, directory
        /// included.
        /// </summary>
        public string FormatFileName(string baseName, bool applyCompatablePlatforms)
        {
            if (baseName == null)
                baseName = TargetFileName;

            if (applyCompatablePlatforms)
            {
                var builder = new StringBuilder();
                string pathExt = Path.GetExtension(baseName);
                builder.Append(Path.GetFileNameWithoutExtension(baseName));
                builder.Append("_");
                Platforms.ToFlagsString(builder);
                builder.Append(pathExt);
                return builder.ToString();
            }
            else
                return baseName;
        }

        /// <summary>
        /// The directory part is always dropped, even without platforms. A null extension keeps the
        /// base name's own extension. The extension is appended as given, so it needs its leading
        /// dot: ("Hero.png", ".json", false) gives "Hero.json".
        /// </summary>
        public string FormatFileName(string baseName, string extension, bool applyCompatablePlatforms)
        {
            if (baseName == null)
                baseName = TargetFileName;

            var pathWithoutExtension = Path.GetFileNameWithoutExtension(baseName);

            if (extension == null)
                extension = Path.GetExtension(baseName);

            if (applyCompatablePlatforms)
            {
                var builder = new StringBuilder();
                builder.Append(pathWithoutExtension);
                builder.Append("_");
                Platforms.ToFlagsString(builder);
                builder.Append(extension);
                return builder.ToString();
            }
            else
                return pathWithoutExtension + extension;
        }

        /// <summary>
        /// Creates the parent folder of the given path, not the path itself;
        /// Directory.CreateDirectory does nothing when the folder already exists.
        /// </summary>
        public void EnsureDirectoryExists(string fullPath)
        {
			Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
        }

        /// <summary>
        /// The caller owns the returned stream and must dispose of it.
        /// </summary>
        public FileStream CreateTempWriteStream(string preferredLocalPath, out ContentProvider content)
        {
            return _tempFileSystem.CreateGeneratedWriteStream(preferredLocalPath, out content);
        }

        public ContentProvider GetLocalPathContent(string localPath, bool isDirectory)
        {
            return _tempFileSystem.OpenPath(localPath, isDirectory);
        }

        /// <summary>
        /// Turns an absolute path into one relative to WorkingDirectory and then opens it, the same
        /// way GetLocalPathContent does.
        /// </summary>
        public ContentProvider GetFullPathContent(string fullPath, bool isDirectory)
        {
            string localPath = PathUtil.GetRelativePath(fullPath, WorkingDirectory);

            return _tempFileSystem.OpenPath(localPath, isDirectory);
        }

        /// <summary>
        /// Tries preferredPath and then preferredPath_1, preferredPath_2 and so on, skipping any
        /// name already taken by a file or folder. The suffix goes after the whole name, so "tmp"
        /// and "tmp_1" exist means "tmp_2" is created. An IOException moves on to the next
        /// candidate until the count reaches 1000, and then it is rethrown.
        /// </summary>
        public void CreateWorkingDirectory(string preferredPath, out string fullPath)
        {
            int numFailures = 0;
            fullPath = PathUtil.Combine(WorkingDirectory, preferredPath);

            while (true)
            {
                try
                {
                    if (!Directory.Exists(fullPath) && !File.Exists(fullPath))
                    {
                        Directory.CreateDirectory(fullPath);
                        break;
                    }
                }
                catch (IOException)
                {
                    if (numFailures >= 1000)
                        throw;
                }

                numFailures++;
                fullPath = PathUtil.Combine(WorkingDirectory, preferredPath + "_" + numFailures);
            }
        }

        /// <summary>
        /// Only picks a name and creates nothing; it returns the path relative to the working
        /// directory and the matching full path. Alternative names insert the counter before the
        /// extension and keep only the file name: "sub/a.txt" continues as "a_1.txt" directly under
        /// the working directory.
        /// </summary>
        public string CreateWorkingPath(string preferredWritePath, out string fullPath)
        {
            string textExt = null;
            string textName = null;

            int numFailures = 0;
            string contentPath = preferredWritePath;
            while (true)
            {
                fullPath = Path.Combine(WorkingDirectory, contentPath);
                if (!File.Exists(fullPath) && !Directory.Exists(fullPath))
                {
                    return contentPath;
                }

                if (textExt == null)
                {
                    textName = Path.GetFileNameWithoutExtension(preferredWritePath);
                    textExt = Path.GetExtension(preferredWritePath);
                }

                numFailures++;
                contentPath = textName + "_" + numFailures + textExt;
            }
        }

        /// <summary>
        /// FileMode.CreateNew fails with an IOException when the file exists, so checking and
        /// creating happen in one step. Each failure tries name_N.ext under the working directory
        /// root ("out.bin", then "out_1.bin"), and the exception is rethrown once the count reaches
        /// 1000. The returned stream is read-write, not shared, and must be disposed of by the
        /// caller; fullPath names the file that was actually opened.
        /// </summary>
        public FileStream CreateWorkingFile(string preferredWritePath, out string fullPath)
        {
            fullPath = PathUtil.Combine(WorkingDirectory, preferredWritePath);

            int numFailures = 0;

            string textExt = null;
            string textName = null;

            while (true)
            {
                try
                {
                    return File.Open(fullPath, FileMode.CreateNew, access: FileAccess.ReadWrite, share: FileShare.None);
                }
                catch (IOException)
                {
                    if (numFailures >= 1000)
                        throw;
                }

                if (textExt == null)
                {
                    textName = Path.GetFileNameWithoutExtension(preferredWritePath);
                    textExt = Path.GetExtension(preferredWritePath);
                }

                numFailures++;
                fullPath = PathUtil.Combine(WorkingDirectory, textName + "_" + numFailures + textExt);
            }
        }

        public async Task<ContentProvider> CopyFromPath(
            PipelineLog log,
            System.Threading.CancellationToken cancel,
            string preferredWritePath, string fullInputPath)
        {
            ContentProvider content;
            string resultPath;
            // The preferred name takes on the input file's extension: preferred "mesh.asset" with
            // input "a.fbx" writes "mesh.fbx", or a numbered variant of it.
            string outPath = Path.ChangeExtension(preferredWritePath, Path.GetExtension(fullInputPath));
            using (var inStream = File.OpenRead(fullInputPath))
            {
                using (var outStream = CreateWorkingFile(outPath, out resultPath))
                {
                    await inStream.CopyToAsync(outStream, 81920, cancel);
                }
            }

            // The content is opened only after both streams are closed, so the file is complete
            // when it is opened.
            content = GetFullPathContent(resultPath, false);
            return content;
        }

        /// <summary>
        /// Copies from the stream's current position to its end. The input stream is not disposed
        /// of here and stays owned by the caller.
        /// </summary>
        public async Task<ContentProvider> CopyFromStream(
            PipelineLog log,
            System.Threading.CancellationToken cancel,
            string preferredWritePath, Stream inStream)
        {
            ContentProvider content;
            string resultPath;
            using (var outStream = CreateWorkingFile(preferredWritePath, out resultPath))
            {
                await inStream.CopyToAsync(outStream, 81920, cancel);
            }

            content = GetFullPathContent(resultPath, false);
            return content;
        }

        /// <summary>
        /// Writes the text to a newly created, uniquely named working file and returns content for
        /// the path actually used.
        /// </summary>
        public async Task<ContentProvider> WriteAllText(
            PipelineLog log,
            System.Threading.CancellationToken cancel,
            string preferredWritePath, string contents)
        {
            ContentProvider content;
            string resultPath;
            using (var outStream = CreateWorkingFile(preferredWritePath, out resultPath))
            {
                await outStream.WriteAllTextAsync(contents, cancel);
            }

            content = GetFullPathContent(resultPath, false);
            return content;
        }

        /// <summary>
        /// Byte version of WriteAllText, with the same unique-name and content-opening steps.
        /// </summary>
        public async Task<ContentProvider> WriteAllBytes(
            PipelineLog log,
            System.Threading.CancellationToken cancel,
            string preferredWritePath, byte[] contents)
        {
            ContentProvider content;
            string resultPath;
            using (var outStream = CreateWorkingFile(preferredWritePath, out resultPath))
            {
                await outStream.WriteAllBytesAsync(contents, cancel);
            }

            content = GetFullPathContent(resultPath, false);
            return content;
        }

        /// <summary>
        /// Records a dependency on the node that requires a result of type T, then runs the
        /// toolchain stored on that record. The dependency is therefore recorded even when
        /// processing fails.
        /// </summary>
        public Task<T> OpenDependency<T>(PipelineLog log, System.Threading.CancellationToken cancel, MetaNode node)
        {
            var requiredKey = BindingKey.FromType<T>();
            var reference = CreateDependency(node, requiredKey);
            return OpenToolchain<T>(log, cancel, node, reference.Toolchain);
        }

        /// <summary>
        /// Same as above, but the given configurations are appended to the dependency record.
        /// </summary>
        public Task<T> OpenDependency<T>(PipelineLog log, System.Threading.CancellationToken cancel, MetaNode node, PipelineConfiguration[] configs)
        {
            var requiredKey = BindingKey.FromType<T>();
            var reference = CreateAppendedDependency(node, requiredKey, configs);
            return OpenToolchain<T>(log, cancel, node, reference.Toolchain);
        }

        /// <summary>
        /// Looks up the asset anywhere under the root, then records and opens it as a dependency.
        /// </summary>
        public Task<T> OpenDependency<T>(PipelineLog log, System.Threading.CancellationToken cancel, Guid assetKey)
        {
            var node = _metaTree.RootNode.FindAll(assetKey);
            return OpenDependency<T>(log, cancel, node);
        }

        public Task<T> OpenDependency<T>(PipelineLog log, System.Threading.CancellationToken cancel, Guid assetKey, PipelineConfiguration[] configs)
        {
            var node = _metaTree.RootNode.FindAll(assetKey);
            return OpenDependency<T>(log, cancel, node, configs);
        }

        /// <summary>
        /// Seeds a new process builder through InitializeContent with the node's binding and
        /// content, then runs the toolchain. A false result throws PipelineException carrying the
        /// node's asset key. Reading OutputValue asserts a value output binding, so the run must
        /// leave one, and the cast throws if the value is not a T.
        /// </summary>
        public async Task<T> OpenToolchain<T>(PipelineLog log, System.Threading.CancellationToken cancel, MetaNode node, ToolchainInfo toolchain)
        {
            var importContext = _processFactory.Create(log, node, toolchain.Platforms, this);
            importContext.InitializeContent(node.BindingKey, node.Content);
            
            var result = await importContext.RunProcessToolchain(log, cancel, toolchain);
            AssertThat(result, node.AssetKey.Value, "error processing toolchain");
            return (T)importContext.OutputValue;
        }

        /// <summary>
        /// The reverse of OpenToolchain: it seeds the process builder with an object under the
        /// toolchain's input binding and returns file content, which asserts that the run left a
        /// path output binding.
        /// </summary>
        public async Task<ContentProvider> WriteToolchain(PipelineLog log, System.Threading.CancellationToken cancel, string preferredWritePath, object contents, ToolchainInfo toolchain)
        {
            var importContext = _processFactory.Create(log, preferredWritePath, toolchain.Platforms, this);
            importContext.InitializeValue(toolchain.InputBindingKey, contents);

            AssertThat(await importContext.RunProcessToolchain(log, cancel, toolchain), "error processing toolchain");
            return importContext.OutputContent;
        }

        /// <summary>
        /// Resolution order: a node in the tree first, then an output in the production cache, and
        /// otherwise PipelineException "Missing Asset Reference" with the key. The platform
        /// argument is used only for the node path; a cached production is opened with its own
        /// platforms.
        /// </summary>
        public Task<T> OpenProduction<T>(PipelineLog log, System.Threading.CancellationToken cancel, PipelinePlatforms platform, Guid key)
        {
            var node = _metaTree.RootNode.FindAll(key);
            if (node != null)
            {
                return OpenProduction<T>(log, cancel, platform, node);
            }
            var existingProduction = _productionCache.FindOutput(key);
            if (existingProduction != null)
            {
                return OpenProduction<T>(log, cancel, existingProduction, key);
            }
            throw new PipelineException("Missing Asset Reference", key);
        }

        /// <summary>
        /// Solves a toolchain from the node's binding for the given platform with no configuration,
        /// exports the node through the client, and then opens the resulting production as T.
        /// </summary>
        public async Task<T> OpenProduction<T>(PipelineLog log, System.Threading.CancellationToken cancel, PipelinePlatforms platform, MetaNode node)
        {
            var sourceKey = node.BindingKey;
            var requiredResult = BindingKey.FromType<T>();

            var contentBinding = _metaRegistry.FindDefaultBinding(
                        fromKey: null, toKey: requiredResult, platform: platform)
                        .Where((cur) => cur.InBinding.IsFile)
                        .FirstOrDefault();

            var toolchain = _metaRegistry.SolveToolchain(
                node.BindingKey, platform, configuration: new PipelineConfiguration[0]);
            Assert.That(toolchain.IsValid, "toolchain is not valid");

            var production = await _client.ProcessExport(log, cancel, node, toolchain);

            return await OpenProduction<T>(log, cancel, production);
        }

        /// <summary>
        /// Exports with the toolchain the caller supplies, which must be valid, and then opens the
        /// result as T.
        /// </summary>
        public async Task<T> OpenProduction<T>(PipelineLog log, System.Threading.CancellationToken cancel, MetaNode node, ToolchainInfo toolchain)
        {
            Assert.That(toolchain.IsValid, "toolchain is not valid");
            var production = await _client.ProcessExport(log, cancel, node, toolchain);
            return await OpenProduction<T>(log, cancel, production);
        }

        /// <summary>
        /// Opens the production's main output, the one stored under its own ProductionKey.
        /// </summary>
        public Task<T> OpenProduction<T>(PipelineLog log, System.Threading.CancellationToken cancel, ProductionInfo production)
        {
            return OpenProduction<T>(log, cancel, production, key: production.ProductionKey);
        }

        /// <summary>
        /// Looks up the stored path for the key, derives a file binding from that path, and solves
        /// a toolchain from it to T over the production's platforms. It then evaluates a temporary
        /// node whose content is read from the production's files. The production dependency is
        /// recorded only after the result is checked, so a failed open leaves no record.
        /// </summary>
        public async Task<T> OpenProduction<T>(PipelineLog log, System.Threading.CancellationToken cancel, ProductionInfo production, Guid key)
        {
            var sourcePath = production.PathTable[key];
            var sourceKey = BindingKey.FromFileName(sourcePath, isDirectory: false);

            var requiredResult = BindingKey.FromType<T>();
            var toolchain = _metaRegistry.SolveToolchain(
                sourceKey, requiredResult, production.Platforms, configuration: new PipelineConfiguration[0]);
            Assert.That(toolchain.IsValid, "toolchain is not valid");

            var evaluateNode = _client.CreateTempNode(
                "temp value",
                sourceKey);

            evaluateNode.SourceContent = new ProductionFileSystemProvider(production).OpenKey(key);

            var productionTask = _client.ProcessEvaluate(log, cancel, evaluateNode, toolchain);
            var result = await productionTask;
            Assert.That(result.IsValid, "production is not valid");
            Assert.That(result.Value is T, "production did not return the expected result");

            CreateProductionDependency(production);

            return (T)result.Value;
        }

        /// <summary>
        /// Records a reference of the Explicit configuration type; like other references, a new one
        /// gets a fresh ProductionKey before it is resolved.
        /// </summary>
        public DependencyInfo CreateExplicitReference(MetaNode otherNode, BindingKey? requiredResult = null, params PipelineConfiguration[] configuration)
        {
            DependencyInfo result;
            bool isMissing;
            result = FindDependency(References, true, out isMissing,
                lookupType: DependencyInfo.LookupTypes.AssetKey, node: otherNode,
                requiredResultBinding: requiredResult,
                configurationType: DependencyInfo.ConfigurationTypes.Explicit,
                configuration: configuration);
            if (isMissing)
            {
                result.ProductionKey = Guid.NewGuid();
                result.UpdateFromResolve(Registry, Tree, ProductionNode, Platforms);
            }
            return result;
        }

        /// <summary>
        /// A null node becomes a thrown PipelineException. Otherwise the method logs the path and
        /// returns the ProductionKey of the new or existing explicit reference, so repeated calls
        /// with the same configuration return the same Guid.
        /// </summary>
        public Guid ExplicitBuildRef(PipelineLog log, MetaNode referenceNode, params PipelineConfiguration[] configuration)
        {
            if (referenceNode == null)
            {
                throw CreateException("Asset not found in project");
            }

            log.Info("adding runtime reference to '{0}'", referenceNode.Path);
            var refInfo = CreateExplicitReference(referenceNode, configuration: configuration);
            return refInfo.ProductionKey.Value;
        }

        public async Task SaveMetaFile(PipelineLog log, System.Threading.CancellationToken cancel, MetaNode node)
        {
            await _client.SaveMetaFile(log, cancel, node);
        }

        /// <summary>
        /// Asks the registry for the latest declaration. Uninstalled and FutureVersion throw
        /// BindingDeclarationException carrying the install key; OutOfDate returns an upgraded
        /// copy; any other state returns the given declaration unchanged.
        /// </summary>
        public BindingDeclaration UpgradeToLatest(Guid? assetKey, BindingDeclaration bindingDeclaration)
        {
            BindingDeclaration result;
            var registryState = Registry.GetLatestBindingDeclaration(bindingDeclaration, out result);

            if (registryState == MetaRegistry.ValidationState.Uninstalled)
            {
                // Names the asset as "asset " followed by the Guid when a key is given, and as
                // "unknown asset" otherwise.
                var assetKeyStr = assetKey.HasValue ? string.Format("asset {0}", assetKey) : "unknown asset";
                throw new BindingDeclarationException(
                    string.Format("{0} requires '{1}' which could not be found in the MetaRegistry. Please install {2} v{3} or greater",
                        assetKeyStr, bindingDeclaration.DisplayName,
                        bindingDeclaration.InstalledPlugin, bindingDeclaration.InstalledVersion),
                    bindingDeclaration.InstallKey);
            }

            if (registryState == MetaRegistry.ValidationState.OutOfDate)
            {
                // The registry's declaration is cloned, so assigning Configuration changes the
                // copy and not the object the registry returned. An explicit configuration keeps
                // the caller's existing settings across the upgrade.
                result = _metaUtil.Clone(result);
                if (result.IsExplicitConfiguration)
                {
                    result.Configuration = bindingDeclaration.Configuration;
                }

                return result;
            }

            if (registryState == MetaRegistry.ValidationState.FutureVersion)
            {
                var assetKeyStr = assetKey.HasValue ? string.Format("asset {0}", assetKey) : "unknown asset";
                throw new BindingDeclarationException(
                    string.Format("{0} requires '{1}' which has been found but the required version v{2} is greater than the installed version v{3}",
                        assetKeyStr, bindingDeclaration.DisplayName,
                        bindingDeclaration.InstalledVersion, result.InstalledVersion),
                    bindingDeclaration.InstallKey);
            }

            return bindingDeclaration;
        }

        /// <summary>
        /// A plain mutable holder shared by reference. The builder reads its lists and sets
        /// directly, so Dependencies and References must be non-null before any Create* call, and
        /// WorkingDirectory must be set before the builder is constructed.
        /// </summary>
        public class FactoryParameters
        {
            public PipelineLog RootLog;
            public MetaNode ProductionNode;
            public MetaNode[] TargetNodes;
            public PipelinePlatforms Platforms;
            public string WorkingDirectory;
            public String TargetFileName;
            public String Language;
            public String DisplayName;
            public Guid ProductionKey;
            public HashSet<Guid> GeneratedKeys;
            public HashSet<Guid> OutputKeys;
            public SortedList<Guid, String> PathsTable;
            public List<DependencyInfo> Dependencies;
            public List<DependencyInfo> References;
        }
    }
}

/*
 * Models one node of a tree owned by a MetaTree: each node has a name, a parent, ordered children,
 * and a BindingState value holding its asset key, toolchain binding, configurations, content
 * references and content. Nodes are found by Guid, by a separator-delimited path matched without
 * regard to case, or by content project key and local path, and RequirePath adds missing nodes on
 * the way. Toolchain queries go to the tree's _metaRegistry, with the default toolchains cached in
 * the state and dropped whenever BindingKey or Configs is set. The static Check methods compare
 * two BindingState values to tell whether content or bindings have changed.
 */
namespace ModestTree.Pipeline
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using ModestTree.Util;
    using System.Linq;

    public class MetaNode
    {
        /// <summary>
        /// Set once in the constructor and passed on to every child made by NewChild; toolchain
        /// solving goes through its _metaRegistry.
        /// </summary>
        private readonly MetaTree _tree;
        private readonly string _name;
        private readonly List<MetaNode> _children = new List<MetaNode>();

        /// <summary>
        /// Null for a tree root and for a node after Remove; only NewChild sets it.
        /// </summary>
        private MetaNode _parent;
        /// <summary>
        /// Like _isScanned, this lives outside _state, so it is neither part of what
        /// GetBindingState returns nor compared by the Check methods.
        /// </summary>
        private MetaFile _sourceMeta;

        //These only exists for reporting purposes, and are here to track what each node was updated to during the last import
        private ToolchainInfo _sourceImportToolchain;
        private string _sourceImportHash;

        private BindingState _state;
        private bool _isScanned;

        public MetaNode(MetaTree tree, string name)
        {
            Assert.That(tree != null, "MetaTree must be provided when creating a MetaNode");
            _tree = tree;
            _name = name;
        }

        public ToolchainInfo[] DefaultToolchain
        {
            // Never returns null: an unset cache reads as an empty array, which
            // GetDefaultToolchain takes as the signal to solve again.
            get { return _state.DefaultToolchain ?? new ToolchainInfo[] { }; }
            set { _state.DefaultToolchain = value; }
        }

        public ToolchainInfo LastImportToolchain
        {
            get { return _sourceImportToolchain; }
            set { _sourceImportToolchain = value; }
        }

        public string LastImportHash
        {
            get { return _sourceImportHash; }
            set { _sourceImportHash = value; }
        }

        public MetaTree Tree
        {
            get { return _tree; }
        }

        public string Name
        {
            get { return _name; }
        }

        public MetaNode Parent
        {
            get { return _parent; }
        }

        public bool IsRoot
        {
            get
            {
                return _parent == null;
            }
        }

        public string Path
        {
            get { return GetPath("\\"); }
        }

        /// <summary>
        /// Walks up from this node, itself included, and is true only if the chain reaches the
        /// tree's RootNode; a node detached by Remove, or anything under it, gives false.
        /// </summary>
        public bool IsAttachedToMetaTree
        {
            get
            {
                for (MetaNode cur = this; cur != null; cur = cur._parent)
                {
                    if (cur == _tree.RootNode)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public Guid? AssetKey
        {
            get { return _state.AssetKey; }
            set { _state.AssetKey = value; }
        }

        public BindingKey BindingKey
        {
            //if this returns null, the node doesn't participate in the pipeline
            get { return _state.ToolchainBinding; }
            set
            {
                // Clearing the cached default toolchains makes the next GetDefaultToolchain solve
                // them again against the new binding.
                DefaultToolchain = null;
                _state.ToolchainBinding = value;
            }
        }

        public PipelineConfiguration[] Configs
        {
            get { return _state.ToolchainConfiguration; }
            set
            {
                // Same invalidation as BindingKey, since the default toolchains are solved from
                // both the binding and the configurations.
                DefaultToolchain = null;
                _state.ToolchainConfiguration = value;
            }
        }

        public MetaFile SourceMetaFile
        {
            get { return _sourceMeta; }
            set { _sourceMeta = value; }
        }

        public DependencyInfo[] ContentReferences
        {
            get { return _state.ContentReferences; }
            set { _state.ContentReferences = value; }
        }

        public bool IsPrimaryContent
        {
            get { return _state.IsMetaFileRoot; }
            set { _state.IsMetaFileRoot = value; }
        }

        public ContentProvider SourceContent
        {
            get { return _state.SourceContent; }
            set { _state.SourceContent = value; }
        }

        public ContentProvider OverrideContent
        {
            get { return _state.OverrideContent; }
            set { _state.OverrideContent = value; }
        }

        public ContentProvider Content
        {
            // The override wins whenever it is set; source content is used only when
            // OverrideContent is null.
            get { return _state.OverrideContent ?? _state.SourceContent; }
        }

        public Guid? ReferenceKey
        {
            get { return _state.ReferenceKey; }
            set { _state.ReferenceKey = value; }
        }

        public bool IsScanned
        {
            get
            {
                return _isScanned;
            }
            set
            {
                _isScanned = value;
            }
        }

        /// <summary>
        /// Depth-first pre-order: each child comes before its own subtree, so for children B (with
        /// child D) and C the order is B, D, C. Each level adds a nested iterator, so deep trees
        /// cost more per item.
        /// </summary>
        public IEnumerable<MetaNode> AllDescendants
        {
            get
            {
                foreach (var cur in _children)
                {
                    yield return cur;

                    foreach (var grandChild in cur.AllDescendants)
                    {
                        yield return grandChild;
                    }
                }
            }
        }

        /// <summary>
        /// Same pre-order walk, but a child marked IsPrimaryContent is skipped together with its
        /// whole subtree, so only nodes of this node's own primary content are visited.
        /// </summary>
        public IEnumerable<MetaNode> DirectDescendants
        {
            get
            {
                foreach (var cur in _children)
                {
                    if (!cur.IsPrimaryContent)
                    {
                        yield return cur;

                        foreach (var grandChild in cur.DirectDescendants)
                        {
                            yield return grandChild;
                        }
                    }
                }
            }
        }

        public IReadOnlyList<MetaNode> Children
        {
            get { return _children; }
        }

        /// <summary>
        /// BindingState is a struct, so this returns a copy: changing it does not change the node,
        /// though the arrays inside it are the same instances.
        /// </summary>
        public BindingState GetBindingState()
        {
            return _state;
        }

        //This uses the binding built into the MetaFile of this node, or the binding provided via the custom import rule system
        public ToolchainInfo SolveToolchain(PipelinePlatforms platform)
        {
            return SolveToolchain(platform, null, null);
        }

        public ToolchainInfo SolveToolchain(PipelinePlatforms platform, BindingKey outputBinding)
        {
            return SolveToolchain(platform, outputBinding, null, null);
        }

        public ToolchainInfo SolveToolchain(PipelinePlatforms platform, BindingKey[] outputBindings)
        {
            return SolveToolchain(platform, outputBindings, null, null);
        }

        /// <summary>
        /// The given configurations go after the node's own Configs, with nothing prepended and no
        /// output binding requested.
        /// </summary>
        public ToolchainInfo SolveAppendedToolchain(PipelinePlatforms platform, params PipelineConfiguration[] configs)
        {
            return SolveToolchain(platform, null, configs);
        }

        public ToolchainInfo SolveAppendedToolchain(BindingKey outputBinding, PipelinePlatforms platform, params PipelineConfiguration[] configs)
        {
            return SolveToolchain(platform, outputBinding, null, configs);
        }

        /// <summary>
        /// The platform-based overloads end here or in the two below, which use the node's own
        /// BindingKey as input and its Configs as defaults, allow import and clone configurations.
        /// </summary>
        public ToolchainInfo SolveToolchain(PipelinePlatforms platform, PipelineConfiguration[] prepend, PipelineConfiguration[] append)
        {
            return SolveToolchain(this.BindingKey, allowImport: true, outputBindingOptions: null, platform: platform, prependConfigs: prepend, defaultConfigs: this.Configs, appendConfigs: append, cloneConfigs: true);
        }

        public ToolchainInfo SolveToolchain(PipelinePlatforms platform, BindingKey outputBinding, PipelineConfiguration[] prepend, PipelineConfiguration[] append)
        {
            return SolveToolchain(this.BindingKey, allowImport: true, outputBindingOptions: new[] { outputBinding }, platform: platform, prependConfigs: prepend, defaultConfigs: this.Configs, appendConfigs: append, cloneConfigs: true);
        }

        public ToolchainInfo SolveToolchain(PipelinePlatforms platform, BindingKey[] outputBindings, PipelineConfiguration[] prepend, PipelineConfiguration[] append)
        {
            return SolveToolchain(this.BindingKey, allowImport: true, outputBindingOptions: outputBindings, platform: platform, prependConfigs: prepend, defaultConfigs: this.Configs, appendConfigs: append, cloneConfigs: true);
        }

        //This overload should be used if you are querying about a different input/output
        public ToolchainInfo SolveToolchain(BindingKey inputBinding, bool allowImport, BindingKey[] outputBindingOptions, PipelinePlatforms platform, PipelineConfiguration[] prependConfigs, PipelineConfiguration[] defaultConfigs, PipelineConfiguration[] appendConfigs, bool cloneConfigs)
        {
            return _tree._metaRegistry.SolveToolchain(inputBinding, allowImport, outputBindingOptions, platform, prependConfigs, defaultConfigs, appendConfigs, cloneConfigs);
        }

        public void SolveDefaultToolchain()
        {
            // Stores the result, so this fills the cache that GetDefaultToolchain and
            // UpdateDefaultToolchainVersions read.
            DefaultToolchain = _tree._metaRegistry.SolveDefaultToolchains(BindingKey, Configs);
        }

        /// <summary>
        /// Upgrades each binding of the cached default toolchains in place to the registry's latest
        /// declaration and returns the bindings that were not upgraded. With no cached toolchains
        /// the getter yields an empty array and an empty list comes back.
        /// </summary>
        public List<BindingDeclaration> UpdateDefaultToolchainVersions()
        {
            var inputDependencies = new List<BindingDeclaration>();

            for (int i = 0; i < DefaultToolchain.Length; ++i)
            {
                var toolchainInfo = DefaultToolchain[i];
                for (int j = 0; j < toolchainInfo.Bindings.Length; ++j)
                {
                    BindingDeclaration currentTool;
                    // A binding is replaced only if the registry has a latest declaration and it
                    // covers at least one of the toolchain's platforms; otherwise the old binding
                    // stays in the array and goes into the returned list.
                    if (_tree._metaRegistry.TryGetLatestBindingDeclaration(toolchainInfo.Bindings[j], out currentTool) &&
                        currentTool.Platforms.HasAnyFlags(toolchainInfo.Platforms)) //Ensure the binding is assigned to the same platform as the old version of the binding
                    {
                        // The configuration write below goes to the clone, not to the declaration
                        // the registry returned.
                        currentTool = _tree._metaUtil.Clone(currentTool);

                        // An explicitly configured binding keeps the configuration the node had
                        // before; others keep whatever the cloned declaration carries.
                        if (currentTool.IsExplicitConfiguration)
                        {
                            currentTool.Configuration = toolchainInfo.Bindings[j].Configuration;
                        }

                        // Writes into the Bindings array of the cached ToolchainInfo, so
                        // DefaultToolchain itself changes.
                        toolchainInfo.Bindings[j] = currentTool;
                    }
                    else
                    {
                        inputDependencies.Add(toolchainInfo.Bindings[j]);
                    }
                }
            }

            return inputDependencies;
        }

        public ToolchainInfo GetDefaultToolchain(PipelinePlatforms platform)
        {
            // Solves lazily: an empty cache, which is how a cleared cache reads, triggers
            // SolveDefaultToolchain first.
            if (DefaultToolchain == null || DefaultToolchain.Length == 0)
            {
                SolveDefaultToolchain();
            }

            // All returns the first entry regardless of its platforms; First throws if solving
            // produced no toolchains.
            if (platform == PipelinePlatforms.All)
            {
                return DefaultToolchain.First();
            }

            ToolchainInfo result;
            // Otherwise the first entry whose Platforms share any flag with the requested platform
            // wins, and null comes back if none does.
            if (DefaultToolchain.TryGetFirst(x => x.Platforms.HasAnyFlags(platform), out result))
            {
                return result;
            }

            return null;
        }

        /// <summary>
        /// Nothing checks for an existing child of the same name, so duplicates can exist, and
        /// GetChild(string) and path lookups then return the earliest one added.
        /// </summary>
        public MetaNode NewChild(string name)
        {
            var result = new MetaNode(_tree, name);
            result._parent = this;
            _children.Add(result);
            return result;
        }

        public MetaNode GetChild(Guid key)
        {
            // AssetKey is nullable, so children without a key never match; the first match in
            // insertion order is returned.
            return _children.Where(cur => cur.AssetKey == key).FirstOrDefault();
        }

        public MetaNode GetChild(string name)
        {
            // Ordinal, case-insensitive match, so "Foo" finds a child named "foo".
            return _children.Where(cur => NameEquals(cur.Name, name)).FirstOrDefault();
        }

        //Find a node anywhere inside this one.  It will check Id's
        public MetaNode FindAll(Guid key)
        {
            // This node is checked first, then every descendant in pre-order, crossing
            // primary-content boundaries.
            if (AssetKey == key)
            {
                return this;
            }

            return AllDescendants.Where(cur => cur.AssetKey == key).FirstOrDefault();
        }

        //Searches children for the specific ID
        public MetaNode FindDirect(Guid key)
        {
            // Unlike FindAll, this node itself is not checked, and subtrees under primary-content
            // children are not searched.
            return DirectDescendants.Where(cur => cur.AssetKey == key).FirstOrDefault();
        }

        public MetaNode FindPath(string path)
        {
            return EvaluatePath(this, path, null);
        }

        /// <summary>
        /// Same walk as FindPath, but each missing segment is created as a new child through
        /// CreateFolder, so the result is not null; asking for segments a then b on a node with
        /// only child a adds b under a.
        /// </summary>
        public MetaNode RequirePath(string path)
        {
            return EvaluatePath(this, path, CreateFolder);
        }

        /// <summary>
        /// Starts at this node itself, so a primary content node returns itself; it throws rather
        /// than returning null when no node up the chain is marked.
        /// </summary>
        public MetaNode FindPrimaryContentNode()
        {
            for (var current = this; current != null; current = current.Parent)
            {
                if (current.IsPrimaryContent)
                {
                    return current;
                }
            }

            throw Assert.CreateException("no import found in hiearchy");
        }

        /// <summary>
        /// Returns the first node, this one and then descendants in pre-order, whose effective
        /// Content (override before source) belongs to a file system with the given project key, or
        /// null when none does.
        /// </summary>
        public MetaNode FindContentRoot(Guid projectKey)
        {
            // If we are the content root then its us
            if (Content != null && Content.FileSystem != null && Content.FileSystem.ProjectKey == projectKey)
            {
                return this;
            }

            foreach (var node in AllDescendants)
            {
                if (node.Content != null && node.Content.FileSystem != null && node.Content.FileSystem.ProjectKey == projectKey)
                {
                    return node;
                }
            }

            return null;
        }

        public MetaNode FindContentNode(ContentProvider content)
        {
            if (content == null)
            {
                return null;
            }

            return FindContentNode(content.FileSystem.ProjectKey, content.LocalPath);
        }

        /// <summary>
        /// Walks down from the content root one path part at a time and stops at the first part
        /// with no matching child, returning the deepest node reached rather than null; for parts
        /// a, b, c where only a and b exist, the node for b comes back. Null comes back only when
        /// no content root is found.
        /// </summary>
        public MetaNode FindContentNode(Guid projectKey, string localPath)
        {
            var current = FindContentRoot(projectKey);

            if (current == null)
            {
                return null;
            }

            foreach (var part in PathUtil.SplitPath(localPath))
            {
                var child = current.GetChild(part);

                if (child == null)
                {
                    break;
                }

                current = child;
            }

            return current;
        }

        /// <summary>
        /// True for any ancestor, not just the direct parent; starting from other.Parent means a
        /// node is not its own parent.
        /// </summary>
        public bool IsParentOf(MetaNode other)
        {
            for (var current = other.Parent; current != null; current = current.Parent)
            {
                if (current == this)
                {
                    return true;
                }
            }

            return false;
        }

        public void Remove()
        {
            // Throws on the root because it has no parent. The node's own _parent is cleared.
            _parent._children.Remove(this);
            // The removed node keeps its children, so the whole subtree leaves the tree together
            // and IsAttachedToMetaTree turns false for all of it.
            _parent = null;
        }

        /// <summary>
        /// Path relative to parentNode, built by BuildPath; passing the node itself as parentNode
        /// gives ".".
        /// </summary>
        public string GetPathFromParent(string seperator, MetaNode parentNode)
        {
            var sb = new StringBuilder();
            BuildPath(sb, seperator, this, parentNode);
            return sb.ToString();
        }

        public string GetPathFromParent(MetaNode parentNode)
        {
            var sb = new StringBuilder();
            BuildPath(sb, "\\", this, parentNode);
            return sb.ToString();
        }

        /// <summary>
        /// With no stop node the walk goes to the top, and the tree root's name is left out, so a
        /// node B under A under the root reads A, the separator, then B.
        /// </summary>
        public string GetPath(string seperator)
        {
            var sb = new StringBuilder();
            BuildPath(sb, seperator, this, null);
            return sb.ToString();
        }

        public void SetSavedMetaFile(MetaFile newMeta)
        {
            _sourceMeta = newMeta;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            BuildPath(sb, "\\", this, null);
            return sb.ToString();
        }

        /// <summary>
        /// Splits path by hand at PathUtil.DirectorySeparatorCharacters and moves one node per
        /// segment: the loop takes each segment that is followed by a separator and the block after
        /// it takes the final one. A missing segment either ends the walk with null or, given
        /// missingHandler, is replaced by what the handler returns. A leading or doubled separator
        /// yields a zero-length segment, which matches only a child with an empty name.
        /// </summary>
        static MetaNode EvaluatePath(MetaNode root, string path, Func<MetaNode, string, MetaNode> missingHandler)
        {
            var current = root;

            // Manually iterate so we can handle the last token different
            int start = 0;
            int end = path.IndexOfAny(PathUtil.DirectorySeparatorCharacters);

            while (end >= 0 && current != null)
            {
                var next = GetPathTransition(current, path, start, end);

                if (next != null)
                {
                    current = next;
                }
                else if (missingHandler != null)
                {
                    current = missingHandler(current, path.Substring(start, end - start));
                }
                else
                {
                    current = null;
                    break;
                }

                start = end + 1;
                end = path.IndexOfAny(PathUtil.DirectorySeparatorCharacters, start);
            }

            // start equals path.Length when the path is empty or ends with a separator, so ""
            // returns root and a trailing separator returns the node of the last named segment.
            if (start < path.Length && current != null)
            {
                end = path.Length;

                var next = GetPathTransition(current, path, start, end);

                if (next != null)
                {
                    current = next;
                }
                else if (missingHandler != null)
                {
                    current = missingHandler(current, path.Substring(start, end - start));
                }
                else
                {
                    current = null;
                }
            }

            return current;
        }

        /// <summary>
        /// Resolves one segment inside path without taking a substring: "." stays on current, ".."
        /// moves to the parent, which is null at a tree root, and anything else is the first child
        /// whose name matches case-insensitively.
        /// </summary>
        static MetaNode GetPathTransition(MetaNode current, string path, int startIndex, int endIndex)
        {
            var length = endIndex - startIndex;

            if (length == 1 && path[startIndex] == '.')
            {
                return current;
            }

            if (length == 2 && string.Compare(path, startIndex, "..", 0, length, true) == 0)
            {
                return current.Parent;
            }

            for (int i = 0; i < current.Children.Count; ++i)
            {
                var child = current.Children[i];

                // Comparing lengths first keeps a segment from matching a longer child name it is
                // only a prefix of, since Compare looks at just length characters.
                if (length == child.Name.Length && string.Compare(path, startIndex, child.Name, 0, length, true) == 0)
                {
                    return child;
                }
            }

            return null;
        }

        static bool NameEquals(string lhs, string rhs)
        {
            return string.Equals(lhs, rhs, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Recurses into ancestors first so names come out top-down, with the separator only
        /// between them. Recursion stops below the stop node and below the tree root, so neither
        /// name is included; a tree root on its own yields just its own name. With root R, child A
        /// and grandchild B: B with no stop gives A\B, B with stop A gives B, and A with stop A
        /// gives ".".
        /// </summary>
        static void BuildPath(StringBuilder sb, string seperator, MetaNode current, MetaNode stop)
        {
            if (current == stop)
            {
                sb.Append(".");
                return;
            }

            if (current.Parent != stop && current.Parent.Parent != null)
            {
                BuildPath(sb, seperator, current.Parent, stop);
                sb.Append(seperator);
            }

            sb.Append(current.Name);
        }

        /// <summary>
        /// RequirePath's missing-segment handler, attaching the segment name as a new child.
        /// </summary>
        static MetaNode CreateFolder(MetaNode parent, string name)
        {
            return parent.NewChild(name);
        }

        /// <summary>
        /// Compares the effective content of each state, override before source, as Content does.
        /// The ?. chains make a side with no content or no file system read as null, so two empty
        /// sides count as unchanged, while one empty side against a set project key, commit or hash
        /// counts as changed.
        /// </summary>
        static public bool CheckContentChanged(BindingState lhs, BindingState rhs)
        {
            var lhsContent = lhs.OverrideContent ?? lhs.SourceContent;
            var rhsContent = rhs.OverrideContent ?? rhs.SourceContent;

            if (lhsContent?.FileSystem?.ProjectKey != rhsContent?.FileSystem?.ProjectKey ||
                lhsContent?.FileSystem?.Commit != rhsContent?.FileSystem?.Commit ||
                lhsContent?.Hash != rhsContent?.Hash ||
                IsNameChanged(lhsContent, rhsContent))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// True only for a case-only rename: "Foo.png" against "foo.png" gives true, while "a.png"
        /// against "b.png" or two nulls give false, since different paths fail the first test.
        /// </summary>
        static public bool IsNameChanged(ContentProvider lhsContent, ContentProvider rhsContent)
        {
            return StringComparer.OrdinalIgnoreCase.Equals(lhsContent?.LocalPath, rhsContent?.LocalPath) && lhsContent?.LocalPath != rhsContent?.LocalPath;
        }

        /// <summary>
        /// Compares keys, the toolchain binding, content references and configurations;
        /// IsMetaFileRoot, DefaultToolchain and content are not looked at here, and content is what
        /// CheckContentChanged compares.
        /// </summary>
        static public bool CheckBindingsChanged(BindingState lhs, BindingState rhs)
        {
            if (lhs.AssetKey != rhs.AssetKey ||
                lhs.ReferenceKey != rhs.ReferenceKey ||
                lhs.ToolchainBinding != rhs.ToolchainBinding ||
                !ProductionCache.IsDependencyMatch(lhs.ContentReferences, rhs.ContentReferences) ||
                !PipelineConfiguration.Comparer.Instance.Equals(lhs.ToolchainConfiguration, rhs.ToolchainConfiguration))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Plain value type holding a node's binding data; MetaNode keeps one in _state and exposes
        /// each field through a property, and the Check methods compare two of them.
        /// </summary>
        public struct BindingState
        {
            public Guid? AssetKey;
            //One Node may reference another Node (see ReferenceKey below)
            //Usually this will be the file GUID of some other MetaNode anywhere in the project
            public Guid? ReferenceKey;
            /// <summary>
            /// Read through IsPrimaryContent; DirectDescendants, FindDirect and
            /// FindPrimaryContentNode treat such a node as the edge of one piece of primary
            /// content.
            /// </summary>
            public bool IsMetaFileRoot;
            public BindingKey ToolchainBinding;
            public PipelineConfiguration[] ToolchainConfiguration;
            /// <summary>
            /// Read by GetDefaultToolchain and rewritten in place by
            /// UpdateDefaultToolchainVersions.
            /// </summary>
            public ToolchainInfo[] DefaultToolchain;
            public DependencyInfo[] ContentReferences;
            //This is the file that is read from OverrideFileSystem or FileSystem
            public ContentProvider SourceContent;
            //When you create a MetaNode with a custom filesystem this the custom filesystem
            public ContentProvider OverrideContent;
        }
    }
}

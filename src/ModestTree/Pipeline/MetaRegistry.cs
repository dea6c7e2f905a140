using System;
using System.Collections.Generic;
using System.Linq;
using Zenject;

namespace ModestTree.Pipeline
{
    /// <summary>
    /// Every binding that the installed plugins declared (importers, processors, commands) and the
    /// handler types behind them. Solves toolchains: the chain of declarations that takes content
    /// of one binding key to another. A configuration picks the declaration whose LookupName is its
    /// name and is applied to it; a declaration that is no default selection is only taken when a
    /// configuration names it.
    /// </summary>
    public class MetaRegistry
    {
        public enum ValidationState
        {
            Installed,
            Uninstalled,
            OutOfDate,
            FutureVersion,
        }

        readonly MetaUtil _metaUtil;
        readonly List<BindingDeclaration> _declarations;
        readonly List<BindingTarget> _targets;

        public MetaRegistry(
            MetaUtil metaUtil,
            [InjectOptional] List<BindingDeclaration> declarations,
            [InjectOptional] List<BindingTarget> targets)
        {
            _metaUtil = metaUtil;
            _declarations = declarations ?? new List<BindingDeclaration>();
            _targets = targets ?? new List<BindingTarget>();
        }

        public IEnumerable<BindingKey> AllOutputTypes
        {
            get
            {
                return _declarations
                    .Where(x => !x.IsCommand && !x.OutBinding.IsNone)
                    .Select(x => x.OutBinding)
                    .Distinct();
            }
        }

        public IEnumerable<BindingDeclaration> FindCommandBinding()
        {
            return _declarations.Where(x => x.IsCommand);
        }

        /// <summary>
        /// Default selections from and to the given keys (null for any), highest priority first.
        /// </summary>
        public IEnumerable<BindingDeclaration> FindDefaultBinding(
            BindingKey? fromKey, BindingKey? toKey, PipelinePlatforms platform)
        {
            return _declarations
                .Where(x => x.IsDefaultSelection && !x.IsCommand && x.Platforms.HasAnyFlags(platform)
                    && (fromKey == null || x.InBinding.IsConvertableTo(fromKey.Value))
                    && (toKey == null || toKey.Value.IsConvertableTo(x.OutBinding)))
                .OrderByDescending(x => x.SelectionPriority);
        }

        /// <summary>
        /// The declarations that the configuration names and that take the input key, each a copy
        /// carrying the configuration.
        /// </summary>
        public IEnumerable<BindingDeclaration> FindExplicitBinding(
            PipelineConfiguration configuration, BindingKey inputBinding, PipelinePlatforms platforms)
        {
            return _declarations
                .Where(x => !x.IsCommand && x.Platforms.HasAnyFlags(platforms)
                    && x.LookupName == configuration.Name && x.InBinding.IsConvertableTo(inputBinding))
                .OrderByDescending(x => x.SelectionPriority)
                .Select(x => _metaUtil.Clone(x, configuration))
                .ToList();
        }

        /// <summary>
        /// The registered declaration of the same plugin key and bindings, whatever its version.
        /// </summary>
        public bool TryGetLatestBindingDeclaration(BindingDeclaration declaration, out BindingDeclaration latest)
        {
            latest = _declarations.FirstOrDefault(x => x.InstallKey == declaration.InstallKey
                && x.InBinding == declaration.InBinding && x.OutBinding == declaration.OutBinding
                && x.Usage == declaration.Usage);
            return latest != null;
        }

        public ValidationState GetLatestBindingDeclaration(BindingDeclaration declaration, out BindingDeclaration latest)
        {
            if (!TryGetLatestBindingDeclaration(declaration, out latest))
            {
                return ValidationState.Uninstalled;
            }

            if (latest.InstalledVersion > declaration.InstalledVersion)
            {
                return ValidationState.OutOfDate;
            }

            if (latest.InstalledVersion < declaration.InstalledVersion)
            {
                return ValidationState.FutureVersion;
            }

            return ValidationState.Installed;
        }

        /// <summary>
        /// Makes the handler of a declaration in the container of the plugin that installed it, with
        /// the declaration's configuration applied to it.
        /// </summary>
        public T CreateHandler<T>(BindingDeclaration declaration)
        {
            var target = _targets.FirstOrDefault(x => x.InstallKey == declaration.InstallKey);

            if (target == null)
            {
                throw new BindingDeclarationException(
                    "no handler is installed for '{0}'".Fmt(declaration.DisplayName ?? declaration.LookupName),
                    declaration.InstallKey);
            }

            var handler = target.Container.Instantiate(target.InstanceType);

            if (declaration.Configuration != null)
            {
                declaration.Configuration.ApplyTo(handler);
            }

            return (T)handler;
        }

        /// <summary>
        /// The default toolchain of content of a key: one per set of platforms that solves to the
        /// same chain. Platforms with no importer get an invalid toolchain, so plain content is
        /// scanned as a node without an import (and solved again on the next scan).
        /// </summary>
        public ToolchainInfo[] SolveDefaultToolchains(BindingKey inputBinding, PipelineConfiguration[] configs)
        {
            var result = new List<ToolchainInfo>();

            foreach (var platform in PipelinePlatformsExtensions.UniquePlatforms)
            {
                var toolchain = SolveToolchain(inputBinding, true, null, platform, null, configs, null, true);
                var same = result.FindIndex(x => BindingDeclaration.Comparer.Instance.Equals(x.Bindings, toolchain.Bindings));

                if (same < 0)
                {
                    result.Add(new ToolchainInfo(platform, toolchain.Bindings, inputBinding, toolchain.OutputBindingKey, toolchain.IsValid));
                }
                else
                {
                    var merged = result[same];
                    result[same] = new ToolchainInfo(
                        merged.Platforms | platform, merged.Bindings, inputBinding, merged.OutputBindingKey, merged.IsValid);
                }
            }

            return result.ToArray();
        }

        public ToolchainInfo SolveToolchain(
            BindingKey inputBinding, BindingKey outputBinding, PipelinePlatforms platform,
            PipelineConfiguration[] configuration = null)
        {
            return SolveToolchain(inputBinding, false, new[] { outputBinding }, platform, null, configuration, null, true);
        }

        public ToolchainInfo SolveToolchain(
            BindingKey inputBinding, PipelinePlatforms platform, PipelineConfiguration[] configuration)
        {
            return SolveToolchain(inputBinding, true, null, platform, null, configuration, null, true);
        }

        public ToolchainInfo SolveToolchain(
            BindingKey inputBinding, PipelinePlatforms platform,
            PipelineConfiguration[] prependConfigs, PipelineConfiguration[] defaultConfigs, PipelineConfiguration[] appendConfigs)
        {
            return SolveToolchain(inputBinding, true, null, platform, prependConfigs, defaultConfigs, appendConfigs, true);
        }

        /// <summary>
        /// Without output keys the toolchain is the import of the input: the importer that a
        /// configuration names, else the default one of highest priority. With output keys it is
        /// the shortest chain of processors from the input to one of them (at least one step).
        /// The configurations are taken in the order prepend, default, append; the first one that
        /// names a step is applied to it. The toolchain's platforms are those all its steps share.
        /// </summary>
        public ToolchainInfo SolveToolchain(
            BindingKey inputBinding, bool allowImport, BindingKey[] outputBindingOptions, PipelinePlatforms platform,
            PipelineConfiguration[] prependConfigs, PipelineConfiguration[] defaultConfigs,
            PipelineConfiguration[] appendConfigs, bool cloneConfigs)
        {
            var configs = new[] { prependConfigs, defaultConfigs, appendConfigs }
                .Where(x => x != null)
                .SelectMany(x => x)
                .Where(x => x != null)
                .ToList();

            List<BindingDeclaration> steps;
            BindingKey outputBinding;

            if (outputBindingOptions == null || outputBindingOptions.Length == 0)
            {
                outputBinding = BindingKey.None;
                steps = null;

                if (allowImport)
                {
                    var importer = Candidates(inputBinding, platform, configs)
                        .FirstOrDefault(x => x.IsImport);

                    if (importer != null)
                    {
                        steps = new List<BindingDeclaration> { importer };
                    }
                }
            }
            else
            {
                steps = FindProcessChain(inputBinding, outputBindingOptions, platform, configs, out outputBinding);
            }

            if (steps == null)
            {
                return new ToolchainInfo(
                    platform, new BindingDeclaration[0], inputBinding, outputBinding, false);
            }

            var platforms = PipelinePlatforms.All;
            var bindings = new BindingDeclaration[steps.Count];

            for (int i = 0; i < steps.Count; ++i)
            {
                platforms &= steps[i].Platforms;

                var config = configs.FirstOrDefault(x => x.Name == steps[i].LookupName);
                bindings[i] = config == null ? steps[i] : _metaUtil.Clone(steps[i], config, cloneConfigs);
            }

            return new ToolchainInfo(platforms, bindings, inputBinding, outputBinding, true);
        }

        /// <summary>
        /// Breadth first over the keys, so the chain with the fewest steps wins; at each key the
        /// candidates are tried in preference order.
        /// </summary>
        List<BindingDeclaration> FindProcessChain(
            BindingKey inputBinding, BindingKey[] outputBindingOptions, PipelinePlatforms platform,
            List<PipelineConfiguration> configs, out BindingKey outputBinding)
        {
            var visited = new HashSet<BindingKey>();
            var queue = new Queue<KeyValuePair<BindingKey, List<BindingDeclaration>>>();
            queue.Enqueue(new KeyValuePair<BindingKey, List<BindingDeclaration>>(inputBinding, new List<BindingDeclaration>()));

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();

                foreach (var declaration in Candidates(current.Key, platform, configs).Where(x => x.IsProcess))
                {
                    var chain = new List<BindingDeclaration>(current.Value) { declaration };
                    var outputIndex = Array.FindIndex(outputBindingOptions, x => x.IsConvertableTo(declaration.OutBinding));

                    if (outputIndex >= 0)
                    {
                        outputBinding = outputBindingOptions[outputIndex];
                        return chain;
                    }

                    if (visited.Add(declaration.OutBinding))
                    {
                        queue.Enqueue(new KeyValuePair<BindingKey, List<BindingDeclaration>>(declaration.OutBinding, chain));
                    }
                }
            }

            outputBinding = outputBindingOptions[0];
            return null;
        }

        /// <summary>
        /// The declarations that take content of the key on the platform: those a configuration
        /// names first (in the configurations' order), then the default selections by priority.
        /// </summary>
        IEnumerable<BindingDeclaration> Candidates(
            BindingKey key, PipelinePlatforms platform, List<PipelineConfiguration> configs)
        {
            var usable = _declarations
                .Where(x => !x.IsCommand && x.Platforms.HasAnyFlags(platform) && x.InBinding.IsConvertableTo(key))
                .OrderByDescending(x => x.SelectionPriority)
                .ToList();

            foreach (var config in configs)
            {
                foreach (var declaration in usable.Where(x => x.LookupName == config.Name))
                {
                    yield return declaration;
                }
            }

            foreach (var declaration in usable.Where(x => x.IsDefaultSelection))
            {
                yield return declaration;
            }
        }
    }
}

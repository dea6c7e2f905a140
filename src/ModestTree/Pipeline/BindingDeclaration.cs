/*
 * Describes one plugin binding: who installed it, the names it is looked up and shown by, its in
 * and out BindingKeys, its platforms and the Usages it serves. Comparer defines binding identity
 * from the install key, lookup name, both keys, platforms and configuration, and compares single
 * declarations as well as whole sequences. Serializer writes and reads every field under a string
 * key, with one version-dependent default when reading older data.
 */
using System;
using Zenject;
using System.Linq;
using System.Collections.Generic;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Pipeline
{
    public class BindingTarget
    {
        public Guid InstallKey;     // Id of plugin that registered the instance
        public DiContainer Container;
        public Type InstanceType;   // Target type to resolve this binding in the container
    }

    public class BindingDeclaration
    {
        /// <summary>
        /// Bit flags, so values combine: Command | Import is 3 and All is 7, while None is 0; the
        /// Is* properties below each test one bit.
        /// </summary>
        [Flags]
        public enum Usages
        {
            All = Command | Import | Process,
            None = 0,
            Command = 1 << 0,
            Import = 1 << 1,
            Process = 1 << 2,
        };

        // Binding Info
        public string InstalledPlugin;
        public Guid InstallKey;
        public int InstalledVersion;
        public string LookupName;
        public string FilterName;
        public string DisplayName;
        public string BindingTag;
        public int SelectionPriority;
        public bool IsProductionRequired;
        public bool IsDefaultSelection;
        public bool IsExplicitConfiguration;
        public PipelineConfiguration Configuration;
        public BindingHint[] Hints;
        // Binding keys
        public PipelinePlatforms Platforms;
        public BindingKey InBinding;
        public BindingKey OutBinding;
        public Usages Usage;

        public bool IsCommand => Usage.HasAnyFlags(Usages.Command);
        public bool IsImport => Usage.HasAnyFlags(Usages.Import);
        public bool IsProcess => Usage.HasAnyFlags(Usages.Process);

        /// <summary>
        /// One-line summary for logs holding only usage, lookup name, the key pair and platforms.
        /// </summary>
        public override string ToString()
        {
            var platformString = Platforms.ToFlagsString();
            return $"{Usage} '{LookupName}' {InBinding} -> {OutBinding} platform {platformString}";
        }

        public class Comparer : IEqualityComparer<BindingDeclaration>
        {
            /// <summary>
            /// The comparer holds no state, so this one shared instance serves every caller.
            /// </summary>
            public static readonly Comparer Instance = new Comparer();

            public bool Equals(BindingDeclaration lhs, BindingDeclaration rhs)
            {
                return IsBindingMatch(lhs, rhs);
            }

            /// <summary>
            /// Mixes the same fields IsBindingMatch compares, starting at 17 and multiplying by 23
            /// before each add, so field order changes the result; e.g. if every field hashed to 0
            /// the result would be 17 * 23^5 = 109417831. Configuration adds a term only when
            /// non-null, through the configuration comparer's own hash. Arithmetic is unchecked, so
            /// large hashes wrap silently.
            /// </summary>
            public int GetHashCode(BindingDeclaration value)
            {
                var result = 17;
                result = result * 23 + value.InstallKey.GetHashCode();
                result = result * 23 + value.LookupName.GetHashCode();
                result = result * 23 + value.InBinding.GetHashCode();
                result = result * 23 + value.OutBinding.GetHashCode();
                result = result * 23 + value.Platforms.GetHashCode();
                if (value.Configuration != null)
                    result = result * 23 + PipelineConfiguration.Comparer.Instance.GetHashCode(value.Configuration);
                return result;
            }

            /// <summary>
            /// Bindings match when install key, lookup name, both keys and platforms are equal and
            /// the configuration comparer agrees. InstalledPlugin, version, display and filter
            /// names, tag, priority, hints, usage and the bool flags are ignored, so declarations
            /// differing only there count as the same binding.
            /// </summary>
            static public bool IsBindingMatch(BindingDeclaration lhsCur, BindingDeclaration rhsCur)
            {
                if (lhsCur.InstallKey != rhsCur.InstallKey ||
                    lhsCur.LookupName != rhsCur.LookupName ||
                    lhsCur.InBinding != rhsCur.InBinding ||
                    lhsCur.OutBinding != rhsCur.OutBinding ||
                    lhsCur.Platforms != rhsCur.Platforms)
                    return false;
                if (!PipelineConfiguration.Comparer.Instance.Equals(lhsCur.Configuration, rhsCur.Configuration))
                    return false;
                return true;
            }

            /// <summary>
            /// Null and empty count as the same: null against an empty list is equal, null against
            /// one item is not. Otherwise items are compared pairwise in order with IsBindingMatch,
            /// so the same bindings in a different order are unequal.
            /// </summary>
            public bool Equals(IEnumerable<BindingDeclaration> x, IEnumerable<BindingDeclaration> y)
            {
                bool xIsEmpty = x == null || x.Any() == false;
                bool yIsEmpty = y == null || y.Any() == false;
                return (xIsEmpty && yIsEmpty) || (!xIsEmpty && !yIsEmpty && x.SequenceEqual(y, this));
            }
        }

        public class Serializer : SerializerSimple<BindingDeclaration>
        {
            /// <summary>
            /// InstalledPlugin is stored under the key "InstallerPlugin", and DeserializeContents
            /// reads that same key; changing a key on only one side would stop the field from being
            /// read back.
            /// </summary>
            public override void SerializeContents(BindingDeclaration value, ISerializationWriter writer)
            {
                writer.Write("InstallerPlugin", ref value.InstalledPlugin);
                writer.Write("InstallKey", ref value.InstallKey);
                writer.Write("InstalledVersion", ref value.InstalledVersion);
                writer.Write("LookupName", ref value.LookupName);
                writer.Write("FilterName", ref value.FilterName);
                writer.Write("DisplayName", ref value.DisplayName);
                writer.Write("BindingTag", ref value.BindingTag);
                writer.Write("SelectionPriority", ref value.SelectionPriority);
                writer.Write("IsProductionRequired", ref value.IsProductionRequired);
                writer.Write("IsDefaultSelection", ref value.IsDefaultSelection);
                writer.Write("IsExplicitConfiguration", ref value.IsExplicitConfiguration);
                writer.Write("Configuration", ref value.Configuration);
                writer.Write("Hints", ref value.Hints);
                writer.Write("Platforms", ref value.Platforms);
                writer.Write("InBinding", ref value.InBinding);
                writer.Write("OutBinding", ref value.OutBinding);
                writer.Write("Usage", ref value.Usage);
            }

            public override void DeserializeContents(BindingDeclaration value, int version, ISerializationReader reader)
            {
                reader.Read("InstallerPlugin", ref value.InstalledPlugin);
                reader.Read("InstallKey", ref value.InstallKey);
                reader.Read("InstalledVersion", ref value.InstalledVersion);
                reader.Read("LookupName", ref value.LookupName);
                reader.Read("FilterName", ref value.FilterName);
                reader.Read("DisplayName", ref value.DisplayName);
                reader.Read("BindingTag", ref value.BindingTag);
                reader.Read("SelectionPriority", ref value.SelectionPriority);
                // Data with a version below 194 has no IsProductionRequired entry, so nothing is
                // read for it and the field is set to true; newer data reads the stored value.
                if (version < 194)
                {
                    value.IsProductionRequired = true;
                }
                else
                {
                    reader.Read("IsProductionRequired", ref value.IsProductionRequired);
                }
                reader.Read("IsDefaultSelection", ref value.IsDefaultSelection);
                reader.Read("IsExplicitConfiguration", ref value.IsExplicitConfiguration);
                reader.Read("Configuration", ref value.Configuration);
                reader.Read("Hints", ref value.Hints);
                reader.Read("Platforms", ref value.Platforms);
                reader.Read("InBinding", ref value.InBinding);
                reader.Read("OutBinding", ref value.OutBinding);
                reader.Read("Usage", ref value.Usage);
            }
        }
    }
}

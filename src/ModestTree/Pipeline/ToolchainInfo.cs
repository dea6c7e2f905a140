/*
 * Holds an immutable description of a solved toolchain: its platforms, binding chain, input and
 * output binding keys and a validity flag. The flag properties scan the bindings and report true
 * if any declaration has the flag. The Compare overloads give null-aware value equality for single
 * toolchains and for arrays, and DependencyInfo uses the single form to detect toolchain changes.
 * Because every field is readonly, the nested Serializer rebuilds instances through the
 * constructor.
 */
using ModestTree.Util;

namespace ModestTree.Pipeline
{
    public class ToolchainInfo
    {
        public readonly PipelinePlatforms Platforms;
        public readonly BindingDeclaration[] Bindings;
        public readonly BindingKey InputBindingKey;
        public readonly BindingKey OutputBindingKey;
        public readonly bool IsValid;

        /// <summary>
        /// True if any binding is an import; an empty Bindings array gives false.
        /// </summary>
        public bool IsImportToolchain
        {
            get
            {
                foreach (var declaration in Bindings)
                {
                    if (declaration.IsImport)
                        return true;
                }
                return false;
            }
        }

        public bool IsExportToolchain
        {
            get
            {
                foreach (var declaration in Bindings)
                {
                    if (declaration.IsProcess)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// True as soon as any declaration in the chain requires production.
        /// </summary>
        public bool IsProductionRequired
        {
            get
            {
                foreach (var declaration in Bindings)
                {
                    if (declaration.IsProductionRequired)
                        return true;
                }
                return false;
            }
        }

        public ToolchainInfo(
            PipelinePlatforms platforms, BindingDeclaration[] bindings,
            BindingKey inputBindingKey, BindingKey outputBindingKey, bool isValid)
        {
            Platforms = platforms;
            Bindings = bindings;
            InputBindingKey = inputBindingKey;
            OutputBindingKey = outputBindingKey;
            IsValid = isValid;
        }

        public static bool Compare(ToolchainInfo lhs, ToolchainInfo rhs)
        {
            // Two nulls count as equal, and one null against a value does not.
            if (lhs == null && rhs == null)
                return true;

            if (lhs == null || rhs == null)
                return false;

            // Binding arrays are compared with BindingDeclaration.Comparer; the other four fields
            // are compared directly.
            return lhs.Platforms == rhs.Platforms
                && BindingDeclaration.Comparer.Instance.Equals(lhs.Bindings, rhs.Bindings)
                && lhs.InputBindingKey.Equals(rhs.InputBindingKey)
                && lhs.OutputBindingKey.Equals(rhs.OutputBindingKey)
                && lhs.IsValid == rhs.IsValid;
        }

        /// <summary>
        /// Null and empty arrays count as equal, so null against a zero-length array gives true.
        /// Otherwise the arrays are compared element by element in order, so [a] against [a, b], or
        /// [a, b] against [b, a], gives false.
        /// </summary>
        public static bool Compare(ToolchainInfo[] lhs, ToolchainInfo[] rhs)
        {
            var lhsEmpty = lhs == null || lhs.Length == 0;
            var rhsEmpty = rhs == null || rhs.Length == 0;

            if (lhsEmpty && rhsEmpty)
                return true;

            if (lhsEmpty || rhsEmpty)
                return false;

            if (lhs.Length != rhs.Length)
                return false;

            for (int i = 0; i < lhs.Length; i++)
            {
                if (!Compare(lhs[i], rhs[i]))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// The readonly fields can only be set by the constructor, so DeserializeConstructor reads
        /// the values in constructor-parameter order.
        /// </summary>
        public class Serializer : Serializer<ToolchainInfo>
        {
            public override ToolchainInfo DeserializeConstructor(int version, ISerializationReader reader)
            {
                return new ToolchainInfo(
                    reader.Read<PipelinePlatforms>("Platforms"),
                    reader.Read<BindingDeclaration[]>("Bindings"),
                    reader.Read<BindingKey>("InputBindingKey"),
                    reader.Read<BindingKey>("OutputBindingKey"),
                    reader.Read<bool>("IsValid"));
            }

            public override void SerializeConstructor(ToolchainInfo value, ISerializationWriter writer)
            {
                writer.Write("Platforms", value.Platforms);
                writer.Write("Bindings", value.Bindings);
                writer.Write("InputBindingKey", value.InputBindingKey);
                writer.Write("OutputBindingKey", value.OutputBindingKey);
                writer.Write("IsValid", value.IsValid);
            }
        }
    }
}

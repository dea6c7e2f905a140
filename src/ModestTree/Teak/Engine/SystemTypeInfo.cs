/*
 * Records a runtime Type as plain strings and flags so it can be serialized, and matches it back
 * to a live Type by assembly-qualified name. PopulateFromType copies the fields from a Type, and
 * the nested Serializer writes and reads the same seven fields by name.
 */
namespace ModestTree.Teak.Engine
{
    using System;
    using ModestTree.Util;

    public class SystemTypeInfo
    {
        public string Name;
        public string AssemblyQualifiedName;
        public string FullName;
        public bool ContainsGenericParameters;
        public bool IsAbstract;
        public bool IsGenericType;
        public bool IsValueType;

        //
        // Methods
        //

        public void PopulateFromType(Type type)
        {
            Name = type.Name;
            AssemblyQualifiedName = type.AssemblyQualifiedName;
            FullName = type.FullName;
            ContainsGenericParameters = type.ContainsGenericParameters;
            IsAbstract = type.IsAbstract;
            IsGenericType = type.IsGenericType;
            IsValueType = type.IsValueType;
        }

        /// <summary>
        /// Only the assembly-qualified name is compared, so the other fields play no part in
        /// matching; a null stored name matches only a type whose own AssemblyQualifiedName is
        /// null, such as a generic parameter.
        /// </summary>
        public bool RefersToType(Type type)
        {
            return type.AssemblyQualifiedName == AssemblyQualifiedName;
        }

        public override string ToString()
        {
            // Falls back to an empty string when the name was never set.
            return AssemblyQualifiedName ?? "";
        }


        //
        // Classes
        //

        public class Serializer : Serializer<SystemTypeInfo>
        {
            //
            // Methods
            //

            public override SystemTypeInfo DeserializeConstructor(int version, ISerializationReader serializer)
            {
                // Returns an empty instance whose fields DeserializeContents fills; the version is
                // not used here.
                return new SystemTypeInfo();
            }

            public override void DeserializeContents(SystemTypeInfo value, int version, ISerializationReader reader)
            {
                // Fields are read by name and the version is not consulted, so every version is
                // read with the same seven names.
                reader.Read("Name", ref value.Name, false);
                reader.Read("AssemblyQualifiedName", ref value.AssemblyQualifiedName, false);
                reader.Read("FullName", ref value.FullName, false);
                reader.Read("ContainsGenericParameters", ref value.ContainsGenericParameters, false);
                reader.Read("IsAbstract", ref value.IsAbstract, false);
                reader.Read("IsGenericType", ref value.IsGenericType, false);
                reader.Read("IsValueType", ref value.IsValueType, false);
            }

            public override void SerializeContents(SystemTypeInfo value, ISerializationWriter writer)
            {
                writer.Write("Name", ref value.Name);
                writer.Write("AssemblyQualifiedName", ref value.AssemblyQualifiedName);
                writer.Write("FullName", ref value.FullName);
                writer.Write("ContainsGenericParameters", ref value.ContainsGenericParameters);
                writer.Write("IsAbstract", ref value.IsAbstract);
                writer.Write("IsGenericType", ref value.IsGenericType);
                writer.Write("IsValueType", ref value.IsValueType);
            }
        }
    }
}

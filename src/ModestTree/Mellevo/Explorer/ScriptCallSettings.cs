/*
 * Describes a call to a script, named by a SymbolReference, with ordered parameters that each hold
 * a reference and a value. Apply merges another call's settings in place,
 * PopulateFromScriptCallSettings replaces them outright, and ParametersArray hands out the
 * parameter values as an object array. Both classes serialize their fields by name, with no
 * version branches.
 */
using System;
using ModestTree.Util;
using System.Linq;
using System.Collections.Generic;

namespace ModestTree.Mellevo.Explorer
{
    public class ScriptCallSettings
    {
        public Guid Id;
        public SymbolReference Script;
        /// <summary>
        /// Readonly, so the list instance is never replaced; deserialization and copying refill it
        /// instead.
        /// </summary>
        public readonly List<ScriptParameter> Parameters = new List<ScriptParameter>();

        /// <summary>
        /// Merges other into this object. Id is always copied, Script only when set, and parameters
        /// are matched by index. If the counts differ, the list is first rebuilt with blank
        /// parameters to match other. For example, with 2 parameters here and 3 in other, the old
        /// two are lost, and the three new slots take only other's non-null references and values.
        /// A null other is ignored.
        /// </summary>
        public void Apply(ScriptCallSettings other)
        {
            if (other == null)
            {
                return;
            }

            Id = other.Id; // Matching ids should never be changed
            Script = other.Script ?? Script;

            if (other.Parameters.Count != Parameters.Count)
            {
                Parameters.Clear(); // If the number of parameters have changed, reset them

                for (var i = 0; i < other.Parameters.Count; i++)
                {
                    Parameters.Add(new ScriptParameter());
                }
            }

            for (var i = 0; i < Parameters.Count; i++)
            {
                if (other.Parameters[i].Reference != null)
                {
                    Parameters[i].Reference = other.Parameters[i].Reference;
                }

                if (other.Parameters[i].Value != null)
                {
                    Parameters[i].Value = other.Parameters[i].Value;
                }
            }
        }

        public void Clear()
        {
            Id = Guid.Empty;
            Script = SymbolReference.Empty;
            Parameters.Clear();
        }

        /// <summary>
        /// Builds a new array of the parameter values in list order on each access; references are
        /// left out.
        /// </summary>
        public object[] ParametersArray
        {
            get
            {
                var returnArray = new object[Parameters.Count];
                for (var i = 0; i < Parameters.Count; i++)
                {
                    returnArray[i] = Parameters[i].Value;
                }

                return returnArray;
            }
        }

        /// <summary>
        /// Replaces data's script and parameters from sourceData, making new ScriptParameter
        /// objects that share the source's reference and value objects. With a null sourceData,
        /// Script becomes Defaults.Script and the parameters end up empty, because the loop
        /// compares against a null count, which is false. Id is not touched.
        /// </summary>
        public static void PopulateFromScriptCallSettings(ScriptCallSettings data, ScriptCallSettings sourceData)
        {
            data.Script = sourceData?.Script != null ? sourceData.Script : Defaults.Script;

            data.Parameters.Clear();
            for (var i = 0; i < sourceData?.Parameters.Count; i++)
            {
                var p = new ScriptParameter(sourceData.Parameters[i].Reference, sourceData.Parameters[i].Value);
                data.Parameters.Add(p);
            }
        }

        public class Serializer : Serializer<ScriptCallSettings>
        {
            public override void SerializeConstructor(ScriptCallSettings value, ISerializationWriter writer)
            {
                writer.Write("Id", value.Id);
                writer.Write("Script", value.Script);
                writer.Write("Parameters", value.Parameters);
            }

            public override ScriptCallSettings DeserializeConstructor(int version, ISerializationReader reader)
            {
                var result = new ScriptCallSettings();
                result.Id = reader.Read<Guid>("Id");
                result.Script = reader.Read<SymbolReference>("Script");

                // Because the list field is readonly, the parameters read from the stream are
                // copied into the existing list.
                var _params = reader.Read<List<ScriptParameter>>("Parameters");
                result.Parameters.Clear();
                result.Parameters.AddRange(_params);

                return result;
            }
        }

        public static class Defaults
        {
            public static readonly SymbolReference Script = null;
            public static readonly List<ScriptParameter> Parameters = new List<ScriptParameter>();
        }
    }

    public class ScriptParameter
    {
        public SymbolReference Reference;
        public object Value;

        public ScriptParameter()
        {
        }

        public ScriptParameter(SymbolReference reference, object value)
        {
            Reference = reference;
            Value = value;
        }

        /// <summary>
        /// Takes other's reference and value only where they are non-null; a null other is ignored.
        /// </summary>
        public void Apply(ScriptParameter other)
        {
            if (other == null)
            {
                return;
            }

            Reference = other.Reference ?? Reference;
            Value = other.Value ?? Value;
        }

        public void Clear()
        {
            Reference = Defaults.Reference;
            Value = Defaults.Value;
        }

        public override string ToString()
        {
            return Value.ToString();
        }

        public class Serializer : Serializer<ScriptParameter>
        {
            public override void SerializeConstructor(ScriptParameter value, ISerializationWriter writer)
            {
                writer.Write("Reference", value.Reference);
                writer.Write("Value", value.Value);
            }

            public override ScriptParameter DeserializeConstructor(int version, ISerializationReader reader)
            {
                var result = new ScriptParameter();
                result.Reference = reader.Read<SymbolReference>("Reference");
                result.Value = reader.Read<object>("Value");

                return result;
            }
        }

        public static class Defaults
        {
            public static readonly SymbolReference Reference = SymbolReference.Empty;
            public static readonly System.Object Value = null;
        }
    }
}

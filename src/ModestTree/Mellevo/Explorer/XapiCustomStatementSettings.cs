/*
 * A custom xAPI statement, kept as a property bag keyed by PropertyKeys plus a single trigger. The
 * serializer writes the bag and the trigger. On read it upgrades two older layouts: before version
 * 235, the legacy verb entries are replaced with the resolved verb's id and display name; before
 * version 227, a stored trigger list is reduced to its first entry.
 */
using System.Collections.Generic;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class XapiCustomStatementSettings
    {
		/// <summary>
		/// Key names for the Properties bag. Its values are stored as object, so readers must cast
		/// them.
		/// </summary>
		public static class PropertyKeys
		{
			public const string VerbId = "VerbId";
			public const string VerbName = "VerbName";
			public const string ActivityName = "ActivityName";
			public const string ActivityDescription = "ActivityDescription";
			public const string ResultsEnabled = "ResultsEnabled";
			public const string ScaledScore = "ScaledScore";
			public const string RawScore = "RawScore";
			public const string MinScore = "MinScore";
			public const string MaxScore = "MaxScore";
			public const string Success = "Success";
			public const string Completion = "Completion";
		}

		public XapiStatementTriggerData Trigger = null;
		public Dictionary<string, object> Properties = new Dictionary<string, object>();

        public class Serializer : SerializerSimple<XapiCustomStatementSettings>
        {
            public override void SerializeConstructor(XapiCustomStatementSettings statementSettings, ISerializationWriter writer)
            {
                writer.Write("Properties", statementSettings.Properties);
                writer.Write("Trigger", statementSettings.Trigger);
            }

            public override XapiCustomStatementSettings DeserializeConstructor(int version, ISerializationReader reader)
            {
                var stmt = new XapiCustomStatementSettings();
                stmt.Properties = reader.Read<Dictionary<string, object>>("Properties");


                // Pre-235 data is required to hold both verb keys before it is upgraded.
                if (version < 235)
                {
                    Assert.That(stmt.Properties.ContainsKey(PropertyKeys.VerbId));
                    Assert.That(stmt.Properties.ContainsKey(PropertyKeys.VerbName));
                    
                    string oldVerbId;
                    // The legacy value is taken from the VerbName entry and resolved. Both verb
                    // entries are then overwritten, so old and new data end up with the same shape
                    // after loading.
                    stmt.Properties.TryGetValue<string, string>(PropertyKeys.VerbName, out oldVerbId);
                    var verbToUse = XapiStatementDataHelper.Legacy.GetVerbFromEnum(oldVerbId);
                    stmt.Properties[PropertyKeys.VerbId] = verbToUse.Id;
                    stmt.Properties[PropertyKeys.VerbName] = verbToUse.DisplayName;
                }


                if (version < 227)
                {
                    // Only the first stored trigger is kept, and an empty list leaves Trigger
                    // null. For example, [t1, t2] gives t1.
                    var triggers = reader.Read<List<XapiStatementTriggerData>>("Triggers");
                    stmt.Trigger = triggers.Count > 0
                        ? triggers[0]
                        : null;
                }
                else
                {
                    stmt.Trigger = reader.Read<XapiStatementTriggerData>("Trigger");
                }

                return stmt;
            }
        } 
    }

}

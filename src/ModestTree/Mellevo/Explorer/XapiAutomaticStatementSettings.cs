/*
 * Settings for an xAPI statement that is sent automatically: its trigger type, verb, how the
 * activity name and description are chosen, an optional custom description, and the target states
 * (all of them, or a list of ids). The serializer stores the verb as its id string and rebuilds an
 * XapiVerb on read. Data older than version 235 holds the verb in a legacy form, which is resolved
 * through the Legacy helper instead.
 */
using System;
using System.Collections.Generic;
using ModestTree.Util;


namespace ModestTree.Mellevo.Explorer
{
    
    public class XapiAutomaticStatementSettings
    {
        // Trigger Details
        public XapiAutomaticStatementTriggerTypes TriggerType;

        // Statement Details
        public XapiVerb Verb;
        public XapiAutomaticActivityNameType ActivityNameType;
        public XapiAutomaticDescriptionType DescriptionType;
        public string Description; //Custom Activity Description
        public bool SelectAllStates;
        public List<Guid> StateIds;

        public class Serializer : SerializerSimple<XapiAutomaticStatementSettings>
        {
            public override void SerializeConstructor(XapiAutomaticStatementSettings statementSettings, ISerializationWriter writer)
            {
                writer.Write("TriggerType", statementSettings.TriggerType);

                // Only the verb id is written, and the display name is recovered on read. Verb
                // must be non-null here, or dereferencing it throws NullReferenceException.
                writer.Write("Verb", statementSettings.Verb.Id);
                writer.Write("ActivityNameType", statementSettings.ActivityNameType);
                writer.Write("DescriptionType", statementSettings.DescriptionType);
                writer.Write("Description", statementSettings.Description);
                writer.Write("SelectAllStates", statementSettings.SelectAllStates);
                writer.Write("StateIds", statementSettings.StateIds);
            }

            public override XapiAutomaticStatementSettings DeserializeConstructor(int version, ISerializationReader reader)
            {
                var stmt = new XapiAutomaticStatementSettings();
                stmt.TriggerType = reader.Read<XapiAutomaticStatementTriggerTypes>("TriggerType");

                // Both formats use the same "Verb" key, so only the version tells them apart.
                // Older data holds a legacy value resolved by GetVerbFromEnum, and newer data
                // holds an id resolved by GetVerbFromId.
                if (version < 235)
                {
                    var oldVerb = reader.Read<string>("Verb");

                    //Backward compatibility for Old version
                    var verbToUse= XapiStatementDataHelper.Legacy.GetVerbFromEnum(oldVerb);
                    stmt.Verb = verbToUse;
                }
                else
                {
                    var id = reader.Read<string>("Verb");
                    stmt.Verb = XapiStatementDataHelper.GetVerbFromId(id);

                }
                
                // The remaining fields use the same keys in every version.
                stmt.ActivityNameType = reader.Read<XapiAutomaticActivityNameType>("ActivityNameType");
                stmt.DescriptionType = reader.Read<XapiAutomaticDescriptionType>("DescriptionType");
                stmt.Description = reader.Read<string>("Description");
                stmt.SelectAllStates = reader.Read<bool>("SelectAllStates");
                stmt.StateIds = reader.Read<List<Guid>>("StateIds");
                return stmt;
            }
        }
    }
}

/*
 * Models an xAPI statement and serializes it, keeping its two time values marked as UTC. The
 * Timestamp and Stored setters assert DateTimeKind.Utc on any non-null value, so callers must
 * convert a time before assigning it. Create builds a statement from an actor, a verb and an
 * object, optionally tagged as a sub-statement. CreateVoidingStatement builds one that voids a
 * referenced statement. When reading, the serializer relabels both times as UTC before assigning
 * them through the properties, which lets them pass the setter checks.
 */
using System;
using System.Collections.Generic;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Xapi
{
    // Statement data.
    // Will be the 'initial cause' for when something gets added to the LRS.
    // https://github.com/adlnet/xAPI-Spec/blob/master/xAPI-Data.md#Statement
    // Deliberately ignoring Item 14 of the standard regarding IRIs, keeping it UTF-8 for now

    // NOTE: even though timestamps must be in DateTimeKind.Utc, the Serialization process doesn't store it.
    // When deserializing you'll have to reapply the Utc.
    public class StatementData : ObjectData
    {
        /// <summary>
        /// Each part is a plain reference that Create or the serializer fills; any part not given
        /// stays null.
        /// </summary>
        public string Id;
        public ActorData ActorData;
        public VerbData VerbData;
        public ObjectData ObjectData;
        public ResultData ResultData;
        public ContextData ContextData;
        public ActorData AuthorityData;
        public string Version;
        public List<AttachmentData> AttachmentsData;

        // NOTE: this is supposed to be UTC, which .net calls DateTimeKind.Utc
        // http://stackoverflow.com/questions/5587182/why-doesnt-datetime-now-return-utc-time
        private DateTime? _timestamp;
        /// <summary>
        /// Null is accepted; a value whose Kind is Local or Unspecified fails the assertion before
        /// the field is set.
        /// </summary>
        public DateTime? Timestamp
        {
            get
            {
                return _timestamp;
            }
            set
            {
                if (value.HasValue)
                {
                    Assert.That(value.Value.Kind == DateTimeKind.Utc, "'timestamp' requires format DateTimeKind.Utc");
                }
                _timestamp = value;
            }
        }
        
        // See notes for 'Timestamp'
        private DateTime? _stored;
        public DateTime? Stored
        {
            get
            {
                return _stored;
            }
            set
            {
                if (value.HasValue)
                {
                    Assert.That(value.Value.Kind == DateTimeKind.Utc, "'stored' requires format DateTimeKind.Utc");
                }
                _stored = value;
            }
        }

        // Static helper methods

        public static StatementData Create(
            ActorData actorData, 
            VerbData verbData, 
            ObjectData objectData, 
            bool isSubstatement = false)
        {
            var instance = new StatementData();
            instance.ActorData = actorData;
            instance.VerbData = verbData;
            instance.ObjectData = objectData;

            // A normal statement leaves ObjectType null; only the sub-statement case sets it.
            if (isSubstatement)
                instance.ObjectType = "SubStatement";

            return instance;
        }

        public static StatementData CreateVoidingStatement(ActorData actorData, StatementRefData targetStatement)
        {
            // Uses the voided verb id with the en-US display name "voided" and takes the given
            // reference as its object; Id, the time values and the other parts stay null.
            return new StatementData
            {
                ActorData = actorData,
                VerbData = VerbData.Create("http://adlnet.gov/expapi/verbs/voided", "voided"),
                ObjectData = targetStatement
            };
        }

        #region Serialization

        /// <summary>
        /// The keys written here must match the ones DeserializeConstructor reads back.
        /// </summary>
        public class Serializer : SerializerSimple<StatementData>
        {
            public override void SerializeConstructor(StatementData value, ISerializationWriter writer)
            {
                writer.Write("objectType", value.ObjectType);
                writer.Write("id", value.Id);

                writer.Write("actor", value.ActorData);
                writer.Write("verb", value.VerbData);
                writer.Write("object", value.ObjectData);
                writer.Write("result", value.ResultData);
                writer.Write("context", value.ContextData);

                // Note that DateTimeKind.Utc is not serialized
                writer.WriteStructNullable("timestamp", value.Timestamp);
                writer.WriteStructNullable("stored", value.Stored);

                writer.Write("authority", value.AuthorityData);
                writer.Write("version", value.Version);
                writer.Write("attachments", value.AttachmentsData);
            }

            public override StatementData DeserializeConstructor(int version, ISerializationReader reader)
            {
                var statementData = new StatementData();

                statementData.ObjectType = reader.Read<string>("objectType");
                statementData.Id = reader.Read<string>("id");
                statementData.ActorData = reader.Read<ActorData>("actor");
                statementData.VerbData = reader.Read<VerbData>("verb");
                statementData.ObjectData = reader.Read<ObjectData>("object");
                statementData.ResultData = reader.Read<ResultData>("result");
                statementData.ContextData = reader.Read<ContextData>("context");

                // SpecifyKind changes only the Kind flag, not the clock value, so the time that
                // was read is treated as already UTC. Without this, a value read with another Kind
                // would fail the setter's assertion.
                var timestamp = reader.ReadStructNullable<DateTime>("timestamp");
                if(timestamp.HasValue)
                    statementData.Timestamp = DateTime.SpecifyKind(timestamp.Value, DateTimeKind.Utc);

                var stored = reader.ReadStructNullable<DateTime>("stored");
                if(stored.HasValue)
                    statementData.Stored = DateTime.SpecifyKind(stored.Value, DateTimeKind.Utc);

                statementData.AuthorityData = reader.Read<ActorData>("authority");
                statementData.Version = reader.Read<string>("version");
                statementData.AttachmentsData = reader.Read<List<AttachmentData>>("attachments");

                return statementData;
            }
        }

        #endregion
    }
}

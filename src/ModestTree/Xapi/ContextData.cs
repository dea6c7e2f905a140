/*
 * Holds the context block of an xAPI statement and can combine two such blocks. Create sets only
 * Registration. MergeFrom fills this instance's gaps from another context: single values are taken
 * only where this one is null, activity lists are appended, and extensions are added only for
 * missing keys. This instance therefore wins every conflict. The nested serializer round-trips
 * every field by key.
 */
using System.Collections.Generic;
using ModestTree.Util;
using System;

namespace ModestTree.Xapi
{
    public class ContextData
    {
        public string Registration;
        public ActorData Instructor;
        public ActorData Team;
        public List<ActivityData> ParentActivities;
        public List<ActivityData> GroupingActivities;
        public List<ActivityData> CategoryActivities;
        public List<ActivityData> OtherActivities;
        public string Revision;
        public string Platform;
        public string Language;
        public StatementRefData Statement;
        public Dictionary<string, object> Extensions;

        public static ContextData Create(string registration)
        {
            return new ContextData
            {
                Registration = registration
            };
        }

        /// <summary>
        /// Example: this has Platform "A" and Revision null, other has "B" and "r2"; the result
        /// keeps "A" and takes "r2". ParentActivities [x] merged with [y] gives [x, y]. Merging the
        /// same other twice duplicates list entries but not the single values.
        /// </summary>
        public void MergeFrom(ContextData other)
        {
            if(other == null)
            {
                // A null source throws instead of being treated as an empty context.
                throw new ArgumentNullException("other");
            }

            // ?? only replaces null, so an empty string here counts as already set and is kept.
            Registration = Registration ?? other.Registration;
            Instructor = Instructor ?? other.Instructor;
            // Instructor and Team are shared references with other, not copies.
            Team = Team ?? other.Team;

            if(other.ParentActivities != null)
            {
                if(ParentActivities == null)
                {
                    // The list is created whenever other's list is non-null, so merging an empty
                    // list turns a null list into an empty one.
                    ParentActivities = new List<ActivityData>();
                }

                // AddRange copies references, so the ActivityData objects are shared between both
                // contexts.
                ParentActivities.AddRange(other.ParentActivities);
            }

            if(other.GroupingActivities != null)
            {
                if(GroupingActivities == null)
                {
                    GroupingActivities = new List<ActivityData>();
                }

                GroupingActivities.AddRange(other.GroupingActivities);
            }

            if(other.CategoryActivities != null)
            {
                if(CategoryActivities == null)
                {
                    CategoryActivities = new List<ActivityData>();
                }

                CategoryActivities.AddRange(other.CategoryActivities);
            }

            if(other.OtherActivities != null)
            {
                if(OtherActivities == null)
                {
                    OtherActivities = new List<ActivityData>();
                }

                OtherActivities.AddRange(other.OtherActivities);
            }

            Revision = Revision ?? other.Revision;
            Platform = Platform ?? other.Platform;
            Language = Language ?? other.Language;
            // The statement reference is shared, not copied.
            Statement = Statement ?? other.Statement;

            if(other.Extensions != null)
            {
                if(Extensions == null)
                {
                    Extensions = new Dictionary<string, object>();
                }

                foreach(var otherExtension in other.Extensions)
                {
                    // Existing keys keep their value. Example: this {"k":1} with other
                    // {"k":2,"j":3} gives {"k":1,"j":3}.
                    if(!Extensions.ContainsKey(otherExtension.Key))
                    {
                        Extensions.Add(otherExtension.Key, otherExtension.Value);
                    }
                }
            }
        }

        public class Serializer : SerializerSimple<ContextData>
        {
            public override void SerializeConstructor(
                ContextData value,
                ISerializationWriter writer)
            {
                // Each key here must match the key read in DeserializeConstructor; a new field
                // needs both sides.
                writer.Write("registration", value.Registration);
                writer.Write("instructor", value.Instructor);
                writer.Write("team", value.Team);
                writer.Write("parentActivities", value.ParentActivities);
                writer.Write("groupingActivities", value.GroupingActivities);
                writer.Write("categoryActivities", value.CategoryActivities);
                writer.Write("otherActivities", value.OtherActivities);
                writer.Write("revision", value.Revision);
                writer.Write("platform", value.Platform);
                writer.Write("language", value.Language);
                writer.Write("statement", value.Statement);
                writer.Write("extensions", value.Extensions);
            }

            public override ContextData DeserializeConstructor(
                int version,
                ISerializationReader reader)
            {
                // Lists and extensions come back as read, with no merging or defaults applied.
                return new ContextData
                {
                    Registration = reader.Read<string>("registration"),
                    Instructor = reader.Read<ActorData>("instructor"),
                    Team = reader.Read<ActorData>("team"), 
                    ParentActivities = reader.Read<List<ActivityData>>("parentActivities"), 
                    GroupingActivities = reader.Read<List<ActivityData>>("groupingActivities"),
                    CategoryActivities = reader.Read<List<ActivityData>>("categoryActivities"),
                    OtherActivities = reader.Read<List<ActivityData>>("otherActivities"),
                    Revision = reader.Read<string>("revision"),
                    Platform = reader.Read<string>("platform"),
                    Language = reader.Read<string>("language"),
                    Statement = reader.Read<StatementRefData>("statement"),
                    Extensions = reader.Read<Dictionary<string, object>>("extensions")
                };
            }
        }
    }
}

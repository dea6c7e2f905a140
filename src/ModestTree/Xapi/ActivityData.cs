/*
 * Builds and round-trips an xAPI activity object. Create fills the identifier, the type, and
 * English name and description maps. The nested serializer writes each field under a string key
 * and reads the same keys back into a new instance. The constructor stamps ObjectType as
 * "Activity" for instances made in code. On deserialization the stored value replaces that
 * default.
 */
using System.Collections.Generic;
using ModestTree.Util;

namespace ModestTree.Xapi
{
    /// <summary>
    /// Defines the Activity Requirements found within the Activity snippet in the definition section of xAPI Data Objects. 
    /// </summary>
    public class ActivityData : ObjectData
    {
        public string Id;
        public Dictionary<string, string> LanguageDisplayNamePairs;
        public Dictionary<string, string> LanguageDescriptionPairs;
        public string ActivityType;
        public string MoreInfo;
        public Dictionary<string, object> Extensions;

        public ActivityData()
        {
            ObjectType = "Activity";
        }

        public static ActivityData Create(
            string id,
            string name,
            string description,
            string activityType)
        {
            // Only the id is asserted; a null or empty name or description is still stored under
            // "en-US".
            Assert.That(!string.IsNullOrEmpty(id), "An Id is required for an activity");

            var activity = new ActivityData();
            activity.Id = id;
            activity.ActivityType = activityType;

            activity.LanguageDisplayNamePairs = new Dictionary<string, string>();
            // Each map starts with a single "en-US" entry; other languages must be added to the
            // dictionary afterwards.
            activity.LanguageDisplayNamePairs.Add("en-US", name);

            activity.LanguageDescriptionPairs = new Dictionary<string, string>();
            activity.LanguageDescriptionPairs.Add("en-US", description);

            return activity;
        }

        public class Serializer : SerializerSimple<ActivityData>
        {
            public override void SerializeConstructor(
                ActivityData value,
                ISerializationWriter writer)
            {
                // These keys must match the ones read in DeserializeConstructor, or that field is
                // lost on a round trip.
                writer.Write("objectType", value.ObjectType);
                writer.Write("activityType", value.ActivityType);
                writer.Write("id", value.Id);
                writer.Write("display", value.LanguageDisplayNamePairs);
                writer.Write("description", value.LanguageDescriptionPairs);
                writer.Write("moreInfo", value.MoreInfo);
                writer.Write("extensions", value.Extensions);
            }

            public override ActivityData DeserializeConstructor(
                int version,
                ISerializationReader reader)
            {
                // The object initializer runs the constructor first, so ObjectType is set to
                // "Activity" and then overwritten by the stored "objectType" value.
                return new ActivityData
                {
                    ObjectType = reader.Read<string>("objectType"),
                    ActivityType = reader.Read<string>("activityType"),
                    Id = reader.Read<string>("id"),
                    LanguageDisplayNamePairs = reader.Read<Dictionary<string, string>>("display"),
                    LanguageDescriptionPairs = reader.Read<Dictionary<string, string>>("description"),
                    MoreInfo = reader.Read<string>("moreInfo"),
                    Extensions = reader.Read<Dictionary<string, object>>("extensions"),
                };
            }
        }
    }
}

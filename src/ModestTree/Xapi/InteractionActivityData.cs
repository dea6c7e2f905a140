/*
 * Builds xAPI interaction activity objects and reads and writes them through a nested serializer.
 * Each static factory makes a new instance, fills the id and the en-US name and description
 * through PopulateBaseActivityInfo, and sets a fixed interaction type string. It also attaches
 * whatever component lists that type uses. Most factories turn the caller's typed correct answers
 * into pattern strings joined with the "[,]", "[.]" and "[:]" markers. InteractionComponentData
 * supplies the id and description pairs that the choice, scale, source, target and step lists
 * hold.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ModestTree.Util;

namespace ModestTree.Xapi
{
    // InteractionActitivy will be contained as members of the objects in the 'object' section of a Statement
    // Used for the following interaction types:
    // https://github.com/adlnet/xAPI-Spec/blob/master/xAPI-Data.md#vocab-activity-type
    public class InteractionActivityData : ActivityData
    {
        /// <summary>
        /// Each factory below sets this to one fixed value, such as "choice", "matching" or
        /// "numeric".
        /// </summary>
        public string InteractionType;
        /// <summary>
        /// One string per acceptable answer; null when a factory got no patterns, and empty when it
        /// got an empty list.
        /// </summary>
        public List<string> CorrectResponsePatterns;
        /// <summary>
        /// Choices is set by the choice and sequencing factories, Scale by likert, Source and
        /// Target by matching, and Steps by performance; a factory leaves the lists it doesn't use
        /// null.
        /// </summary>
        public List<InteractionComponentData> Choices;
        public List<InteractionComponentData> Scale;
        public List<InteractionComponentData> Source;
        public List<InteractionComponentData> Target;
        public List<InteractionComponentData> Steps;

        /// <summary>
        /// Keys of one numeric answer: MatchExact for a single value, or Minimum and/or Maximum for
        /// a range; the numeric factory asserts that the two kinds are not mixed.
        /// </summary>
        public enum NumericOptions
        {
            MatchExact,
            Minimum,
            Maximum
        }

        /// <summary>
        /// Presets the interaction activity type URI; the deserializer's initializer later
        /// overwrites it with the value that was read.
        /// </summary>
        public InteractionActivityData()
        {
            ActivityType = "http://adlnet.gov/expapi/activities/cmi.interaction";
        }

        // Static helper methods.
        public static InteractionActivityData CreateTrueFalseInteractionActivityData(
            string id, string name, string description, List<bool> correctResponsePatterns = null)
        {
            // Each bool becomes its own pattern string, so [true] gives the single pattern "true";
            // a null list leaves CorrectResponsePatterns null.
            InteractionActivityData instance = new InteractionActivityData();
            PopulateBaseActivityInfo(id, name, description, ref instance);

            instance.InteractionType = "true-false";

            if (correctResponsePatterns != null)
            {
                instance.CorrectResponsePatterns = new List<string>();

                foreach (bool response in correctResponsePatterns)
                {
                    if(response)
                        instance.CorrectResponsePatterns.Add("true");
                    else
                        instance.CorrectResponsePatterns.Add("false");
                }
            }
            return instance;
        }

        public static InteractionActivityData CreateChoiceInteractionActivityData(
            string id, 
            string name, 
            string description, 
            List<InteractionComponentData> choices = null,
            List<List<InteractionComponentData>> correctResponsePatterns = null)
        {
            // Each inner list is one acceptable answer, and its component ids are joined with
            // "[,]", so [[a, b], [c]] gives the two patterns "a[,]b" and "c".
            InteractionActivityData instance = new InteractionActivityData();
            PopulateBaseActivityInfo(id, name, description, ref instance);

            instance.InteractionType = "choice";
            // Stores the caller's list reference, so later changes the caller makes to that list
            // show up in this instance.
            instance.Choices = choices;

            if (correctResponsePatterns != null)
            {
                instance.CorrectResponsePatterns = new List<string>();

                // One builder is reused for every pattern; without the Clear after each Add, each
                // pattern would also carry the text of all earlier ones.
                var responseBuilder = new StringBuilder();
                foreach (var responsePattern in correctResponsePatterns)
                {
                    // The flag keeps a separator from being written before the first item, so
                    // separators fall only between items; an empty inner list yields an empty
                    // pattern string.
                    var first = true;

                    foreach (var response in responsePattern)
                    {
                        if (!first)
                            responseBuilder.Append("[,]");

                        // Only the component's Id goes into the pattern; its descriptions are
                        // carried separately in Choices.
                        responseBuilder.Append(response.Id);

                        first = false;
                    }
                    instance.CorrectResponsePatterns.Add(responseBuilder.ToString());
                    responseBuilder.Clear();
                }
            }

            return instance;
        }

        public static InteractionActivityData CreateFillInInteractionActivityData(
            string id, 
            string name, 
            string description, 
            List<List<string>> correctResponsePatterns = null)
        {
            // Uses the same joining as the choice factory, but appends the strings themselves, so
            // [["red", "rouge"]] gives the pattern "red[,]rouge".
            InteractionActivityData instance = new InteractionActivityData();
            PopulateBaseActivityInfo(id, name, description, ref instance);

            instance.InteractionType = "fill-in";

            if (correctResponsePatterns != null)
            {
                instance.CorrectResponsePatterns = new List<string>();

                var responseBuilder = new StringBuilder();
                foreach (var responsePattern in correctResponsePatterns)
                {
                    var first = true;

                    foreach (var response in responsePattern)
                    {
                        if (!first)
                            responseBuilder.Append("[,]");

                        responseBuilder.Append(response);

                        first = false;
                    }
                    instance.CorrectResponsePatterns.Add(responseBuilder.ToString());
                    responseBuilder.Clear();
                }
            }

            return instance;
        }

        public static InteractionActivityData CreateLongFillInInteractionActivityData(
            string id, 
            string name, 
            string description, 
            List<List<string>> correctResponsePatterns = null)
        {
            // Identical to the fill-in factory except for the "long-fill-in" type string.
            InteractionActivityData instance = new InteractionActivityData();
            PopulateBaseActivityInfo(id, name, description, ref instance);

            instance.InteractionType = "long-fill-in";

            if (correctResponsePatterns != null)
            {
                instance.CorrectResponsePatterns = new List<string>();

                var responseBuilder = new StringBuilder();
                foreach (var responsePattern in correctResponsePatterns)
                {
                    var first = true;

                    foreach (var response in responsePattern)
                    {
                        if (!first)
                            responseBuilder.Append("[,]");

                        responseBuilder.Append(response);

                        first = false;
                    }
                    instance.CorrectResponsePatterns.Add(responseBuilder.ToString());
                    responseBuilder.Clear();
                }
            }

            return instance;
        }

        public static InteractionActivityData CreateMatchingInteractionActivityData(
            string id, 
            string name, 
            string description, 
            List<InteractionComponentData> source, 
            List<InteractionComponentData> target, 
            List<Dictionary<InteractionComponentData, InteractionComponentData>> correctResponsePatterns = null)
        {
            // Each dictionary is one answer, and each source-to-target entry becomes
            // sourceId[.]targetId. Entries are joined with "[,]" in the dictionary's enumeration
            // order, so {s1→t1, s2→t2} gives "s1[.]t1[,]s2[.]t2".
            InteractionActivityData instance = new InteractionActivityData();
            PopulateBaseActivityInfo(id, name, description, ref instance);

            instance.InteractionType = "matching";

            instance.Source = source;
            instance.Target = target;

            if (correctResponsePatterns != null)
            {
                instance.CorrectResponsePatterns = new List<string>();

                var responseBuilder = new StringBuilder();
                foreach (var responsePattern in correctResponsePatterns)
                {
                    var first = true;

                    foreach (var response in responsePattern)
                    {
                        if (!first)
                            responseBuilder.Append("[,]");

                        // Both the key and the value are components whose Id is read here, so a
                        // null value in a pair throws NullReferenceException.
                        responseBuilder.Append(response.Key.Id + "[.]" + response.Value.Id);

                        first = false;
                    }

                    instance.CorrectResponsePatterns.Add(responseBuilder.ToString());
                    responseBuilder.Clear();
                }
            }
            return instance;
        }

        public static InteractionActivityData CreatePerformanceInteractionActivityData(
            string id, 
            string name, 
            string description, 
            List<InteractionComponentData> steps, 
            // The dictionary is keyed with the step, and the value is the expected result
            List<List<KeyValuePair<InteractionComponentData, string>>> correctResponsePatterns = null)
        {
            // Each inner list is one answer made of step/result pairs, and each pair becomes
            // stepId[.]result. A null result leaves nothing after the marker, so [(p1, "a"), (p2,
            // null)] gives "p1[.]a[,]p2[.]".
            InteractionActivityData instance = new InteractionActivityData();
            PopulateBaseActivityInfo(id, name, description, ref instance);

            instance.InteractionType = "performance";
            instance.Steps = steps;

            if (correctResponsePatterns != null)
            {
                instance.CorrectResponsePatterns = new List<string>();

                var responseBuilder = new StringBuilder();
                foreach (var responsePattern in correctResponsePatterns)
                {
                    var first = true;

                    foreach (var response in responsePattern)
                    {
                        if (!first)
                            responseBuilder.Append("[,]");

                        if (response.Value != null)
                            responseBuilder.Append(response.Key.Id + "[.]" + response.Value);
                        else
                            responseBuilder.Append(response.Key.Id + "[.]");

                        first = false;
                    }

                    instance.CorrectResponsePatterns.Add(responseBuilder.ToString());
                    responseBuilder.Clear();
                }
            }
            return instance;
        }

        public static InteractionActivityData CreateSequencingInteractionActivityData(
            string id, 
            string name, 
            string description, 
            List<InteractionComponentData> choices, 
            // each index in the correct response pattern is defined by the order of the lists and maps to the index of the choices
            List<List<InteractionComponentData>> correctResponsePatterns = null)
        {
            // Formats exactly like the choice factory: one pattern per inner list, with the
            // component ids in list order joined by "[,]". Here the order of the ids is itself the
            // answer.
            InteractionActivityData instance = new InteractionActivityData();
            PopulateBaseActivityInfo(id, name, description, ref instance);

            instance.InteractionType = "sequencing";

            instance.Choices = choices;

            if (correctResponsePatterns != null)
            {
                instance.CorrectResponsePatterns = new List<string>();

                var responseBuilder = new StringBuilder();
                foreach (var responsePattern in correctResponsePatterns)
                {
                    var first = true;

                    foreach (var response in responsePattern)
                    {
                        if (!first)
                            responseBuilder.Append("[,]");

                        responseBuilder.Append(response.Id);

                        first = false;
                    }
                    instance.CorrectResponsePatterns.Add(responseBuilder.ToString());
                    responseBuilder.Clear();
                }
            }
            return instance;
        }

        public static InteractionActivityData CreateLikertInteractionActivityData(
            string id, 
            string name, 
            string description, 
            List<InteractionComponentData> scale, 
            List<InteractionComponentData> correctResponsePatterns = null)
        {
            // Unlike the list-of-lists factories, each component here becomes a separate pattern
            // that holds only its id, so [agree, neutral] gives the two patterns "agree" and
            // "neutral".
            InteractionActivityData instance = new InteractionActivityData();
            PopulateBaseActivityInfo(id, name, description, ref instance);

            instance.InteractionType = "likert";
            instance.Scale = scale;

            if (correctResponsePatterns != null)
            {
                instance.CorrectResponsePatterns = new List<string>();

                foreach (var response in correctResponsePatterns)
                {
                    instance.CorrectResponsePatterns.Add(response.Id);
                }
            }
            return instance;
        }

        public static InteractionActivityData CreateNumericInteractionActivityData(
            string id, 
            string name, 
            string description,
            // The Dictionary contains a correct response pattern. Inside the dictionary is either the exact text expected, or range parameters.
            List<Dictionary<NumericOptions, float>> correctResponsePatterns = null)
        {
            // Each dictionary becomes one pattern: an exact value written as the number alone, or
            // a range written as min[:]max, with a missing bound left empty.
            InteractionActivityData instance = new InteractionActivityData();
            PopulateBaseActivityInfo(id, name, description, ref instance);

            instance.InteractionType = "numeric";

            if (correctResponsePatterns != null)
            {
                instance.CorrectResponsePatterns = new List<string>();

                var responseBuilder = new StringBuilder();
                foreach (Dictionary<NumericOptions, float> options in correctResponsePatterns)
                {
                    // The two assertions below require exactly one kind per dictionary: an exact
                    // value, or at least one range bound.
                    var containsMatch = options.ContainsKey(NumericOptions.MatchExact);
                    var containsMinimum = options.ContainsKey(NumericOptions.Minimum);
                    var containsMaximum = options.ContainsKey(NumericOptions.Maximum);
                    var containsMinOrMax = containsMinimum || containsMaximum;

                    Assert.That(!(containsMatch && containsMinOrMax), "Cannot be both an exact numeric and specified range response pattern, has to be one or the other");
                    Assert.That(containsMatch || containsMinOrMax, "Has to be at least an exact numeric or a specified range response pattern, not neither");

                    // The float is appended with the invariant culture's number format.
                    if (containsMatch)
                        responseBuilder.Append(options[NumericOptions.MatchExact].ToString(CultureInfo.InvariantCulture));
                    else
                    {
                        // For example, {Minimum 1.5, Maximum 4} gives "1.5[:]4", {Minimum 2} gives
                        // "2[:]", {Maximum 10} gives "[:]10", and {MatchExact 3.25} gives "3.25".
                        if (containsMinimum)
                            responseBuilder.Append(options[NumericOptions.Minimum].ToString(CultureInfo.InvariantCulture));

                        // The range marker is written even when one bound is missing; it is what
                        // tells a one-sided range apart from an exact value.
                        responseBuilder.Append("[:]");

                        if (containsMaximum)
                            responseBuilder.Append(options[NumericOptions.Maximum].ToString(CultureInfo.InvariantCulture));
                    }

                    instance.CorrectResponsePatterns.Add(responseBuilder.ToString());
                    responseBuilder.Clear();
                }
            }
            return instance;
        }

        public static InteractionActivityData CreateOtherInteractionActivityData(
            string id, 
            string name, 
            string description, 
            List<string> correctResponsePatterns = null)
        {
            // No formatting is done: the caller's strings become the patterns as given, and the
            // list reference itself is stored.
            InteractionActivityData instance = new InteractionActivityData();
            PopulateBaseActivityInfo(id, name, description, ref instance);

            instance.InteractionType = "other";
            instance.CorrectResponsePatterns = correctResponsePatterns;
            return instance;
        }

        /// <summary>
        /// Sets the id and replaces both language maps with new dictionaries holding one "en-US"
        /// entry each, so a null name or description is stored as a null value under that key.
        /// </summary>
        static void PopulateBaseActivityInfo(
            string id, 
            string name, 
            string description,
            ref InteractionActivityData interactionActivityData)
        {
            interactionActivityData.Id = id;

            interactionActivityData.LanguageDisplayNamePairs = new Dictionary<string, string>();
            interactionActivityData.LanguageDisplayNamePairs.Add("en-US", name);

            interactionActivityData.LanguageDescriptionPairs = new Dictionary<string, string>();
            interactionActivityData.LanguageDescriptionPairs.Add("en-US", description);
        }

        #region Serialization

        /// <summary>
        /// Writes the base activity fields first, then the interaction fields, each under a fixed
        /// key. DeserializeConstructor reads the same keys back into a new instance, so a key
        /// renamed on only one side breaks the round trip.
        /// </summary>
        public class Serializer : SerializerSimple<InteractionActivityData>
        {
            public override void SerializeConstructor(InteractionActivityData value, ISerializationWriter writer)
            {
                writer.Write("objectType", value.ObjectType);
                writer.Write("activityType", value.ActivityType);
                writer.Write("id", value.Id);
                writer.Write("display", value.LanguageDisplayNamePairs);
                writer.Write("description", value.LanguageDescriptionPairs);
                writer.Write("moreInfo", value.MoreInfo);
                writer.Write("extensions", value.Extensions);
                writer.Write("interactionType", value.InteractionType);

                writer.Write("correctResponsePatterns", value.CorrectResponsePatterns);
                writer.Write("choices", value.Choices);
                writer.Write("scale", value.Scale);
                writer.Write("source", value.Source);
                writer.Write("target", value.Target);
                writer.Write("steps", value.Steps);
            }

            public override InteractionActivityData DeserializeConstructor(int version, ISerializationReader reader)
            {
                // The object initializer runs after the constructor, so the activityType that was
                // read replaces the preset interaction URI.
                return new InteractionActivityData()
                {
                    ObjectType = reader.Read<string>("objectType"),
                    ActivityType = reader.Read<string>("activityType"),
                    Id = reader.Read<string>("id"),
                    LanguageDisplayNamePairs = reader.Read<Dictionary<string, string>>("display"),
                    LanguageDescriptionPairs = reader.Read<Dictionary<string, string>>("description"),
                    MoreInfo = reader.Read<string>("moreInfo"),
                    Extensions = reader.Read<Dictionary<string, object>>("extensions"),
                    InteractionType = reader.Read<string>("interactionType"),
                    CorrectResponsePatterns = reader.Read <List<string>> ("correctResponsePatterns"),
                    Choices = reader.Read<List<InteractionComponentData>>("choices"),
                    Scale = reader.Read<List<InteractionComponentData>>("scale"),
                    Source = reader.Read<List<InteractionComponentData>>("source"),
                    Target = reader.Read<List<InteractionComponentData>>("target"),
                    Steps = reader.Read<List<InteractionComponentData>>("steps")
                };
            }
        }

        #endregion
    }

    /// <summary>
    /// One selectable item of an interaction: an id that the correct response patterns refer to,
    /// plus optional descriptions keyed by language.
    /// </summary>
    public class InteractionComponentData
    {
        public string Id;
        public Dictionary<string, string> LanguageDescriptionPairs;

        // Static helper methods
        public static InteractionComponentData Create(string id, string description)
        {
            // A null description leaves LanguageDescriptionPairs null rather than creating an
            // empty map; otherwise the text is stored under "en-US".
            InteractionComponentData instance = new InteractionComponentData();
            instance.Id = id;

            if (description != null)
            {
                instance.LanguageDescriptionPairs = new Dictionary<string, string>();
                instance.LanguageDescriptionPairs.Add("en-US", description);
            }
            return instance;
        }


        #region Serialization

        /// <summary>
        /// Writes the language map under "descriptions", not the "description" key the activity
        /// serializer uses; the read side must keep the same key.
        /// </summary>
        public class Serializer : SerializerSimple<InteractionComponentData>
        {
            public override void SerializeConstructor(InteractionComponentData value, ISerializationWriter writer)
            {
                writer.Write("id", value.Id);
                writer.Write("descriptions", value.LanguageDescriptionPairs);
            }

            public override InteractionComponentData DeserializeConstructor(int version, ISerializationReader reader)
            {
                return new InteractionComponentData()
                {
                    Id = reader.Read<string>("id"),
                    LanguageDescriptionPairs = reader.Read<Dictionary<string, string>>("descriptions"),
                };
            }
        }

        #endregion
    }
}

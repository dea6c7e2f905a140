/*
 * Models an xAPI statement result whose parts are all optional, with a nested score type and a
 * serializer for each. ScoreData.Create checks raw against whichever bounds are given and derives
 * the scaled score when raw, min and max are all present. The ResultData factories fill only
 * completion and duration. Each type's IsEmpty reports whether nothing was set, and the
 * serializers pass nullable value fields through WriteStructNullable and reference fields through
 * Write.
 */
using System;
using System.Collections.Generic;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Xapi
{
    // xAPI results can be partial, and don't necessarily require all fields
    public class ResultData
    {
        /// <summary>
        /// Every field is nullable or a reference, so null means the result carries no value for
        /// that part.
        /// </summary>
        public ScoreData Score;
        public bool? Success;
        public bool? Completion;
        public string Response;
        public TimeSpan? Duration;
        public Dictionary<string, object> Extensions;

        public class ScoreData
        {
            // Score ranges: https://github.com/adlnet/xAPI-Spec/blob/master/xAPI-Data.md#liscore
            public float? Scaled;
            public float? Raw;
            public float? Min;
            public float? Max;

            /// <summary>
            /// Asserts min &lt;= raw &lt;= max for whichever bounds are given; if raw or a bound is
            /// missing, that check is skipped.
            /// </summary>
            public static ScoreData Create(float? raw = null, float? min = null, float? max = null)
            {
                if (raw.HasValue && min.HasValue)
                    Assert.That(raw.Value >= min.Value, "Raw value cannot be less than min value");

                if(raw.HasValue && max.HasValue)
                    Assert.That(raw.Value <= max.Value, "Raw value cannot be more than max value");

                var score = new ScoreData()
                {
                    Raw = raw,
                    Min = min,
                    Max = max
                };

                // Scaled is set only when all three values exist. For example, raw 7, min 0 and
                // max 10 gives (7 - 0) / (10 - 0) = 0.7, which is then clamped to the range -1..1.
                if (raw.HasValue && min.HasValue && max.HasValue)
                {
                    var scaled = (raw.Value - min.Value) / (max.Value - min.Value);
                    scaled = Mathf.Clamp(scaled, -1f, 1f);
                    score.Scaled = scaled;
                }

                return score;
            }

            /// <summary>
            /// True only when none of the four values is set; ResultData.IsEmpty relies on this to
            /// treat an all-null score like a missing one.
            /// </summary>
            public bool IsEmpty()
            {
                return !Scaled.HasValue && !Raw.HasValue && !Min.HasValue && !Max.HasValue;
            }

            #region Serialization

            public class Serializer : SerializerSimple<ScoreData>
            {
                public override void SerializeConstructor(ScoreData value, ISerializationWriter writer)
                {
                    writer.WriteStructNullable("scaled", value.Scaled);
                    writer.WriteStructNullable("raw", value.Raw);
                    writer.WriteStructNullable("min", value.Min);
                    writer.WriteStructNullable("max", value.Max);
                }

                public override ScoreData DeserializeConstructor(int version, ISerializationReader reader)
                {
                    return new ScoreData()
                    {
                        Scaled = reader.ReadStructNullable<float>("scaled"),
                        Raw = reader.ReadStructNullable<float>("raw"),
                        Min = reader.ReadStructNullable<float>("min"),
                        Max = reader.ReadStructNullable<float>("max")
                    };
                }
            }

            #endregion
        }

        public static ResultData Create(bool completion, TimeSpan duration)
        {
            return new ResultData()
            {
                Completion = completion,
                Duration = duration
            };
        }

        public static ResultData Create(TimeSpan duration)
        {
            return new ResultData()
            {
                Duration = duration
            };
        }

        /// <summary>
        /// A result counts as empty when its score is null or empty, its extensions map is null or
        /// has no entries, and every other field is unset.
        /// </summary>
        public bool IsEmpty()
        {
            return ((Score == null || Score.IsEmpty()) && !Success.HasValue
                && !Completion.HasValue && Response == null && !Duration.HasValue
                && (Extensions == null || Extensions.Count == 0));
        }

        #region Serialization

        /// <summary>
        /// Each key written here is read back by the matching Read or ReadStructNullable call in
        /// DeserializeConstructor, so keys and value kinds must change on both sides together.
        /// </summary>
        public class Serializer : SerializerSimple<ResultData>
        {
            public override void SerializeConstructor(ResultData value, ISerializationWriter writer)
            {
                writer.Write("score", value.Score);
                writer.WriteStructNullable("success", value.Success);
                writer.WriteStructNullable("completion", value.Completion);
                writer.Write("response", value.Response);
                writer.WriteStructNullable("duration", value.Duration);
                writer.Write("extensions", value.Extensions);
            }

            public override ResultData DeserializeConstructor(int version, ISerializationReader reader)
            {
                return new ResultData()
                {
                    Score = reader.Read<ScoreData>("score"),
                    Success = reader.ReadStructNullable<bool>("success"),
                    Completion = reader.ReadStructNullable<bool>("completion"),
                    Response = reader.Read<string>("response"),
                    Duration = reader.ReadStructNullable<TimeSpan>("duration"),
                    Extensions = reader.Read<Dictionary<string, object>>("extensions")
                };
            }
        }

        #endregion
    }
}

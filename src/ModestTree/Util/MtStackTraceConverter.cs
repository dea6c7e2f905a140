/*
 * Converts a stack trace to and from a JSON object whose only property, frames, holds the list of
 * frames. Each frame is passed back through the serializer, so the frame converter applies when it
 * is registered in the same settings.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ModestTree.Util
{
    public class MtStackTraceConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            MtStackTrace st = (MtStackTrace)value;

            writer.WriteStartObject();
            writer.WritePropertyName("frames");
            serializer.Serialize(writer, st.Frames);
            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            List<MtStackFrame> frames;

            //the properties
            reader.Read();
            //the value
            reader.Read();
            // The second Read leaves the reader on the array's start token. The property name is
            // never checked.
            frames = serializer.Deserialize<List<MtStackFrame> >(reader);
            //the ending tag
            reader.Read();

            return new MtStackTrace(frames);

        }

        public override bool CanConvert(Type objectType)
        {
            return objectType.Equals(typeof(MtStackTrace));
        }
    }

}

/*
 * Writes a stack frame as a JSON object with five named fields and reads it back by position,
 * rebuilding the frame through its five-argument constructor.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ModestTree.Util
{
    public class MtStackFrameConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            MtStackFrame frame = (MtStackFrame)value;

            writer.WriteStartObject();
            writer.WritePropertyName("FileName");
            serializer.Serialize(writer, frame.FileName);
            writer.WritePropertyName("LineNumber");
            serializer.Serialize(writer, frame.LineNumber);
            writer.WritePropertyName("ColumnNumber");
            serializer.Serialize(writer, frame.ColumnNumber);
            writer.WritePropertyName("ClassName");
            serializer.Serialize(writer, frame.ClassName);
            writer.WritePropertyName("MethodName");
            serializer.Serialize(writer, frame.MethodName);
            writer.WriteEndObject();
        }

        /// <summary>
        /// The reader arrives on the object's StartObject token. Property names are never checked:
        /// each pair of Read calls moves onto a name and then onto its value, and values are taken
        /// in the order WriteJson emits them. Reordering either method, or input that lacks a
        /// property, puts values into the wrong fields or fails on conversion, for example a string
        /// where an int is expected.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            string fileName;
            int lineNumber;
            int columnNumber;
            string className;
            string methodName;


            //the properties
            reader.Read();
            //the value
            reader.Read();
            fileName = serializer.Deserialize<string>(reader);
            //the properties
            reader.Read();
            //the value
            reader.Read();
            lineNumber = serializer.Deserialize<int>(reader);
            //the properties
            reader.Read();
            //the value
            reader.Read();
            columnNumber = serializer.Deserialize<int>(reader);
            //the properties
            reader.Read();
            //the value
            reader.Read();
            className = serializer.Deserialize<string>(reader);
            //the properties
            reader.Read();
            //the value
            reader.Read();
            methodName = serializer.Deserialize<string>(reader);
            //the ending tag
            reader.Read();


            return new MtStackFrame(fileName, lineNumber, columnNumber, className, methodName);

        }

        public override bool CanConvert(Type objectType)
        {
            // This is an exact type match, so types derived from MtStackFrame are not handled by
            // this converter.
            return objectType.Equals(typeof(MtStackFrame));
        }
    }

}

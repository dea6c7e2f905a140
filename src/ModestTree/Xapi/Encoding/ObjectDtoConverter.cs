/*
 * Turns the JSON for a statement's object into the matching ObjectDto subclass: the object is
 * loaded whole, its "objectType" chooses the subclass, and the serializer then fills that
 * instance.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ModestTree.Xapi.Encoding
{
    // We need a way to deserialize the 'object' key in the statement, which
    // can be either an activity or an actor
    public class ObjectDtoConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            // Exact type equality means properties already typed as a subclass, such as ActorDto,
            // are read normally rather than through this converter.
            return typeof(ObjectDto) == objectType;
        }

        public override object ReadJson(
            JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var jo = JObject.Load(reader);

            // A missing key gives null, which falls through to the default branch, so an untyped
            // object becomes an ActivityDto.
            var type = jo["objectType"]?.ToString();

            ObjectDto obj;
            switch (type)
            {
                case "Agent":
                case "Group":
                {
                    obj = new ActorDto();
                    break;
                }
                case "SubStatement":
                {
                    obj = new StatementDto();
                    break;
                }
                case "StatementRef":
                {
                    obj = new StatementRefDto();
                    break;
                }
                case "Activity":
                default:
                {
                    obj = new ActivityDto();
                    break;
                }
            }

            // A fresh reader over the loaded JObject is needed because JObject.Load has already
            // consumed the original reader.
            serializer.Populate(jo.CreateReader(), obj);

            return obj;
        }

        public override void WriteJson(
            JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }
    }
}

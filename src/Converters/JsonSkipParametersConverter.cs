using System;
using Newtonsoft.Json;

namespace Evvotor.AspNetCore.Converters {
    /// <summary>
    /// Matches only types whose direct base is T; deeper descendants and T itself are not matched.
    /// Writes nothing (null where a property name needs a value) and reads back null, skipping the value.
    /// </summary>
    public class JsonSkipParametersConverter<T> : JsonConverter
    {
        public override bool CanConvert(Type objectType) {
            return objectType.BaseType == typeof(T);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
            reader.Skip();
            return null;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) {
            if (writer.WriteState == WriteState.Property) {
                writer.WriteNull();
            }
        }
    }
}

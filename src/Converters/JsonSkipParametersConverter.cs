using System;
using Newtonsoft.Json;

namespace Evvotor.AspNetCore.Converters {
    /// <summary>
    /// Matches only types whose direct base is T; deeper descendants and T itself are not matched.
    /// Writes nothing and reads back null.
    /// </summary>
    public class JsonSkipParametersConverter<T> : JsonConverter
    {
        public override bool CanConvert(Type objectType) {
            return objectType.BaseType == typeof(T);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) {
            return null;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) { }
    }
}

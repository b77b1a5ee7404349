/*
 * Lets Json.NET write a SecureString as its plain text and read one back from a JSON string.
 */
using Newtonsoft.Json;

using System;
using System.Security;

namespace Client.Utilities
{
    /// <summary>
    /// Reads and writes a SecureString as a plain JSON string.
    /// </summary>
    public class SecureStringJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(SecureString);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null leaves reader.Value null, so the null-conditional call returns null
            // instead of building a SecureString.
            return ((string) reader.Value)?.ToSecureString();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(((SecureString) value).Decrypt());
        }
    }
}

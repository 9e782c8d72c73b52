/*
 * Serializes and deserializes package documents with one shared Newtonsoft.Json settings object,
 * so writing and reading follow the same naming and rules. Every read failure, whether a JSON
 * error or a null result, surfaces as InvalidDataException.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace VeldaLin.Packages
{
    // Deterministic logical serialization: camelCase names, null members omitted and
    // UTF-8 without BOM.
    public static class PackageJson
    {
        static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
            NullValueHandling = NullValueHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            Formatting = Formatting.Indented,
            MaxDepth = 32
        };

        public static string Write(object value)
        {
            return JsonConvert.SerializeObject(value, Settings);
        }

        public static byte[] WriteBytes(object value)
        {
            return new System.Text.UTF8Encoding(false).GetBytes(Write(value));
        }

        public static T Read<T>(byte[] utf8) where T : class
        {
            // GetString keeps a leading byte-order mark as U+FEFF, which must be removed before
            // parsing.
            string text = System.Text.Encoding.UTF8.GetString(utf8).TrimStart('\uFEFF');
            return Read<T>(text);
        }

        public static T Read<T>(string json) where T : class
        {
            try
            {
                var value = JsonConvert.DeserializeObject<T>(json, Settings);
                // A document consisting of the literal null deserializes to null and is rejected
                // here.
                if (value == null) throw new InvalidDataException("Empty document.");
                return value;
            }
            catch (JsonException ex)
            {
                throw new InvalidDataException("Invalid JSON: " + ex.Message, ex);
            }
        }
    }
}

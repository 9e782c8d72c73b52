/*
 * A tool's definition is its contract: Define gives it the tool's name, and Validate checks call
 * arguments against the definition's "inputSchema" before the tool runs. Validate checks the JSON
 * Schema keys "type", "properties", "required" and "items", into nested objects and arrays; a type
 * name it does not know, and arguments the schema does not name, are not refused. A definition
 * without an input schema accepts any arguments.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace VeldaLin.Mcp.Tools
{
    public static class McpToolContract
    {
        /// <summary>Adds the tool's name when the definition has none, and returns the definition.</summary>
        public static Dictionary<string, object> Define(string name, Dictionary<string, object> definition)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("A tool needs a name.", nameof(name));
            if (definition == null)
                throw new ArgumentNullException(nameof(definition));
            if (!definition.ContainsKey("name"))
                definition["name"] = name;
            return definition;
        }

        /// <summary>
        /// Null when the arguments fit the schema, else the first fault, e.g.
        /// "Missing required argument 'accounts'." or "Argument 'accounts[0].play' must be a boolean.".
        /// A null value counts as absent.
        /// </summary>
        public static string Validate(Dictionary<string, object> definition, Dictionary<string, object> args)
        {
            object schema = null;
            definition?.TryGetValue("inputSchema", out schema);
            return Check(McpToolHelpers.Plain(schema) as IDictionary<string, object>, args ?? new Dictionary<string, object>(), null);
        }

        private static string Check(IDictionary<string, object> schema, object value, string path)
        {
            if (schema == null)
                return null;
            string type = McpToolHelpers.Plain(Member(schema, "type")) as string;
            if (type != null && path != null && !Fits(type, value))
                return "Argument '" + path + "' must be " + (type == "integer" || type == "object" || type == "array" ? "an " : "a ") + type + ".";

            if (value is IDictionary<string, object> members)
            {
                foreach (object key in AsList(Member(schema, "required")))
                {
                    if (McpToolHelpers.Plain(Member(members, key as string)) == null)
                        return "Missing required argument '" + Join(path, key as string) + "'.";
                }
                if (McpToolHelpers.Plain(Member(schema, "properties")) is IDictionary<string, object> properties)
                {
                    foreach (KeyValuePair<string, object> property in properties)
                    {
                        object argument = McpToolHelpers.Plain(Member(members, property.Key));
                        string fault = argument == null ? null : Check(McpToolHelpers.Plain(property.Value) as IDictionary<string, object>, argument, Join(path, property.Key));
                        if (fault != null)
                            return fault;
                    }
                }
            }
            else if (value is IList items && McpToolHelpers.Plain(Member(schema, "items")) is IDictionary<string, object> itemSchema)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    object item = McpToolHelpers.Plain(items[i]);
                    string fault = item == null ? null : Check(itemSchema, item, path + "[" + i + "]");
                    if (fault != null)
                        return fault;
                }
            }
            return null;
        }

        /// <summary>The value is already plain (see McpToolHelpers.Plain); unknown type names fit anything.</summary>
        private static bool Fits(string type, object value)
        {
            switch (type)
            {
                case "string": return value is string;
                case "boolean": return value is bool;
                case "object": return value is IDictionary<string, object>;
                case "array": return value is IList;
                case "number": return value is sbyte || value is byte || value is short || value is ushort || value is int || value is uint
                        || value is long || value is ulong || value is float || value is double || value is decimal || value is System.Numerics.BigInteger;
                case "integer": return Fits("number", value) && !(value is float || value is double || value is decimal)
                        || value is double d && Math.Floor(d) == d && !double.IsInfinity(d)
                        || value is float f && Math.Floor(f) == f && !float.IsInfinity(f)
                        || value is decimal m && decimal.Truncate(m) == m;
                default: return true;
            }
        }

        private static object Member(IDictionary<string, object> members, string key)
        {
            object value = null;
            if (key != null)
                members.TryGetValue(key, out value);
            return value;
        }

        private static IEnumerable<object> AsList(object value)
        {
            return McpToolHelpers.Plain(value) is IList list ? list.Cast<object>().Select(McpToolHelpers.Plain) : Enumerable.Empty<object>();
        }

        private static string Join(string path, string key)
        {
            return path == null ? key : path + "." + key;
        }
    }
}

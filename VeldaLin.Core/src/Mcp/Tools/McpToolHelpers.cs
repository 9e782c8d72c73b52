/*
 * What every tool needs: results in the MCP shape (one text item in "content", and "isError"),
 * JSON text, typed reads of the arguments and the account's login phase. Arguments arrive as JSON
 * decoded by Newtonsoft.Json, either as its tokens (JObject, JArray, JValue) or as plain values
 * (dictionaries, lists, strings, numbers, booleans); the reads accept both and fall back to the
 * given default when a key is absent, null or of a type that does not convert.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VeldaLin;

namespace VeldaLin.Mcp.Tools
{
    public static class McpToolHelpers
    {
        public static Dictionary<string, object> ErrorContent(string text)
        {
            return Content(text, true);
        }

        public static Dictionary<string, object> OkContent(string text)
        {
            return Content(text, false);
        }

        public static string ToJson(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static string GetString(Dictionary<string, object> args, string key, string defaultValue)
        {
            object value = Get(args, key);
            return value == null || value is IDictionary<string, object> || value is IList ? defaultValue : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>Numbers and numeric text; a fraction is rounded.</summary>
        public static int GetInt(Dictionary<string, object> args, string key, int defaultValue)
        {
            return Read(Get(args, key), defaultValue, v => System.Convert.ToInt32(v, CultureInfo.InvariantCulture));
        }

        /// <summary>Booleans and "true"/"false" in any case.</summary>
        public static bool GetBool(Dictionary<string, object> args, string key, bool defaultValue)
        {
            object value = Get(args, key);
            return value is string || value is bool ? Read(value, defaultValue, v => System.Convert.ToBoolean(v, CultureInfo.InvariantCulture)) : defaultValue;
        }

        /// <summary>Null when the value is not an object.</summary>
        public static Dictionary<string, object> GetDictionary(Dictionary<string, object> args, string key)
        {
            return Get(args, key) as Dictionary<string, object>;
        }

        /// <summary>The objects of an array value; empty when the value is not an array.</summary>
        public static List<Dictionary<string, object>> GetDictionaryList(Dictionary<string, object> args, string key)
        {
            return Items(args, key).Select(Plain).OfType<Dictionary<string, object>>().ToList();
        }

        /// <summary>The non-null entries of an array value as text; empty when the value is not an array.</summary>
        public static List<string> GetStringList(Dictionary<string, object> args, string key)
        {
            return Items(args, key).Select(Plain).Where(v => v != null).Select(v => System.Convert.ToString(v, CultureInfo.InvariantCulture)).ToList();
        }

        /// <summary>
        /// "in_game" once in the world; at the game server, the character-creation phase (named by
        /// the same hidden call that CreateCharacterTool compares with) or "character_selection";
        /// "login" while the login timer runs (the connection starts it at the login and game
        /// server connects and it stops on entering or leaving); else "disconnected".
        /// </summary>
        public static string GetLoginPhase(IAccountContext account)
        {
            if (account == null || account.IsDisposed)
                return "disconnected";
            if (account.isInGame)
                return "in_game";
            if (account.isGSConnected)
                return account.isInCharacterCreation ? Tw.D(6968, 23678) : "character_selection";
            if (account.timerLogin != null && account.timerLogin.Enabled)
                return "login";
            return "disconnected";
        }

        /// <summary>
        /// Newtonsoft tokens as plain values: an object as Dictionary&lt;string, object&gt;, an array
        /// as List&lt;object&gt;, a value as its CLR value, each throughout; anything else unchanged.
        /// </summary>
        internal static object Plain(object value)
        {
            switch (value)
            {
                case JObject obj:
                    var members = new Dictionary<string, object>();
                    foreach (JProperty property in obj.Properties())
                        members[property.Name] = Plain(property.Value);
                    return members;
                case JArray array:
                    return array.Select(Plain).ToList();
                case JValue single:
                    return single.Value;
                default:
                    return value;
            }
        }

        private static object Get(Dictionary<string, object> args, string key)
        {
            object value = null;
            if (args != null && key != null)
                args.TryGetValue(key, out value);
            return Plain(value);
        }

        private static IEnumerable<object> Items(Dictionary<string, object> args, string key)
        {
            return Get(args, key) is IList list ? list.Cast<object>() : Enumerable.Empty<object>();
        }

        private static T Read<T>(object value, T defaultValue, Func<object, T> convert)
        {
            if (value == null)
                return defaultValue;
            try
            {
                return convert(value);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return defaultValue;
            }
        }

        private static Dictionary<string, object> Content(string text, bool isError)
        {
            return new Dictionary<string, object>
            {
                ["content"] = new List<Dictionary<string, object>>
                {
                    new Dictionary<string, object> { ["type"] = "text", ["text"] = text ?? string.Empty },
                },
                ["isError"] = isError,
            };
        }
    }
}

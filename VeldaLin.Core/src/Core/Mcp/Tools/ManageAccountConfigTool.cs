/*
 * Loads, changes and saves an account's options. load reads a config file into the options, and
 * that file becomes the account's config path (the program's hold on the file moves with it, and
 * its password is masked in the log); modify sets options by the names of their public
 * properties or fields (ignoring case), each value converted from its JSON form to the member's
 * type, and sets none when any name or value does not fit; save writes the options to config_path,
 * else to the account's config path. Loading, setting and saving run on the account's UI thread
 * when it has one. config_path names the file, so the account is selected by account_id or
 * account_name only, else it is the only account.
 */
namespace VeldaLin.Core.Mcp.Tools
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading.Tasks;
    using Newtonsoft.Json.Linq;
    using VeldaLin.Mcp.Tools;

    /// <summary>
    /// MCP tool behind manage_account_config. Each call checks its arguments against its own
    /// definition, resolves the account, and then hands off to one of three branches: Load, Modify,
    /// or the inline save.
    /// </summary>
    public class ManageAccountConfigTool : IMcpTool
    {
        public string Name
        {
            get
            {
                return "manage_account_config";
            }
        }

        /// <summary>
        /// Execute validates every call against this same schema, so editing a property here
        /// changes which calls are accepted. Only action is required; account_id and account_name
        /// are optional.
        /// </summary>
        public Dictionary<string, object> GetDefinition()
        {
            return McpToolContract.Define(this.Name, new Dictionary<string, object>
            {
                ["description"] = "Loads a config into an account, modifies its options by name, or saves its config.",
                ["inputSchema"] = new Dictionary<string, object>
                {
                    ["type"] = "object",
                    ["properties"] = new Dictionary<string, object>
                    {
                        ["account_id"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Stable account ID." },
                        ["account_name"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Login name, alias or config path." },
                        ["action"] = new Dictionary<string, object> { ["type"] = "string", ["enum"] = new List<object> { "load", "modify", "save" } },
                        ["config_path"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "The file to load, or to save to (default: the account's config path)." },
                        ["properties"] = new Dictionary<string, object> { ["type"] = "object", ["description"] = "Option properties/fields and their new values, for modify." },
                    },
                    ["required"] = new List<object> { "action" },
                },
            });
        }

        /// <summary>
        /// Execute runs to its end before the task is created, so the caller waits through any
        /// UI-thread work before it gets the task.
        /// </summary>
        public Task<Dictionary<string, object>> ExecuteAsync(Dictionary<string, object> args)
        {
            return Task.FromResult(this.Execute(args));
        }

        public Dictionary<string, object> Execute(Dictionary<string, object> args)
        {
            string validationError = McpToolContract.Validate(this.GetDefinition(), args);
            if (validationError != null)
            {
                return McpToolHelpers.ErrorContent(validationError);
            }
            // The resolver gets a copy that lacks config_path. A file path given for load or save
            // is then never matched as the account's name or config path. The caller's args keep
            // config_path, and it is read from there below.
            var identity = new Dictionary<string, object>(args);
            identity.Remove("config_path");
            IAccountContext account;
            Dictionary<string, object> resolveError = McpAccountResolver.ResolveOrError(identity, out account);
            if (resolveError != null)
            {
                return resolveError;
            }

            string action = McpToolHelpers.GetString(args, "action", null);
            string path = McpToolHelpers.GetString(args, "config_path", null);
            // A blank or whitespace value counts as absent. Any other value is trimmed and made
            // absolute against the process's current directory: " cfg\a.xml " becomes the full
            // path of cfg\a.xml under that directory.
            path = string.IsNullOrWhiteSpace(path) ? null : Path.GetFullPath(path.Trim());
            switch (action)
            {
                case "load":
                    return this.Load(account, path);
                case "modify":
                    return this.Modify(account, McpToolHelpers.GetDictionary(args, "properties"));
                case "save":
                    // When save has no config_path, it falls back to the account's own path. It
                    // fails only when both are null.
                    path = path ?? account.ConfigPath;
                    if (path == null)
                    {
                        return McpToolHelpers.ErrorContent("The account has no config path; give config_path.");
                    }
                    bool saved = false;
                    // saved starts false and only the callback sets it. If the callback does not
                    // run, or Save returns false, the reply is the error.
                    account.InvokeOnUiThread(() => saved = account.options.Save(path));
                    return saved
                        ? McpToolHelpers.OkContent("Saved the options to " + path + ".")
                        : McpToolHelpers.ErrorContent("Could not save the options to " + path + "; see the log.");
                default:
                    return McpToolHelpers.ErrorContent("Unknown action '" + action + "'; use load, modify or save.");
            }
        }

        /// <summary>
        /// Load checks the path, refuses a file another account has, and moves the account's hold
        /// to the file. It then loads on the UI thread and rolls the hold back on failure.
        /// </summary>
        private Dictionary<string, object> Load(IAccountContext account, string path)
        {
            if (path == null)
            {
                return McpToolHelpers.ErrorContent("load needs config_path.");
            }
            IEnumerable<IAccountContext> accounts = McpServiceLocator.GetAccounts?.Invoke() ?? Enumerable.Empty<IAccountContext>();
            // Each other account's path is made absolute and compared ignoring case. The account
            // itself is skipped, so reloading its own file passes this check.
            if (accounts.Any(a => a != account && a.ConfigPath != null && string.Equals(Path.GetFullPath(a.ConfigPath), path, StringComparison.OrdinalIgnoreCase)))
            {
                return McpToolHelpers.ErrorContent("Another account has " + path + " loaded.");
            }
            // The file becomes the account's config file: its hold moves there before the load,
            // and back when the load fails.
            AccountRuntime runtime = account as AccountRuntime;
            // The account's current path is kept so the hold can go back to it if the load fails.
            string previous = account.ConfigPath;
            // The hold moves only for an AccountRuntime. When the Accounts service is null, the
            // nullable result is null rather than false, so the load goes ahead without moving any
            // hold.
            if (runtime != null && McpServiceLocator.Accounts?.TryMoveConfig(runtime, path) == false)
            {
                return McpToolHelpers.ErrorContent("Another account has " + path + " loaded.");
            }
            bool loaded = false;
            account.InvokeOnUiThread(() => loaded = account.options.Load(path));
            if (!loaded)
            {
                if (runtime != null)
                {
                    // The result of moving back is not checked, and previous may be null.
                    McpServiceLocator.Accounts?.TryMoveConfig(runtime, previous);
                }
                return McpToolHelpers.ErrorContent("Could not load " + path + ": " + account.options.LastLoadError);
            }
            // The password is registered with the redactor under the account's id only after a
            // successful load, because that is when the file's password is in the options.
            LogRedactor.AddSecret(account.UniqueId, account.options.Password);
            return McpToolHelpers.OkContent("Loaded " + path + ".");
        }

        /// <summary>
        /// Modify works in two passes. The first finds and converts every entry and only queues the
        /// setters. The second runs them all on the UI thread. Because of this, an unknown member
        /// or a bad value returns before any option is touched.
        /// </summary>
        private Dictionary<string, object> Modify(IAccountContext account, Dictionary<string, object> properties)
        {
            if (properties == null || properties.Count == 0)
            {
                return McpToolHelpers.ErrorContent("modify needs properties.");
            }
            // Only public instance members count, and names match ignoring case, so "scriptslist"
            // finds ScriptsList.
            const BindingFlags Public = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
            Type type = account.options.GetType();
            var changes = new List<Action>();
            foreach (KeyValuePair<string, object> property in properties)
            {
                PropertyInfo info = type.GetProperty(property.Key, Public);
                // A field is looked up only when no property has that name.
                FieldInfo field = info == null ? type.GetField(property.Key, Public) : null;
                // A property qualifies only with a public setter, and a field only when it is not
                // readonly. Otherwise memberType is null and the call fails. A property without a
                // public setter also blocks a same-named field, because the field is never looked
                // up.
                Type memberType = info != null && info.SetMethod != null && info.SetMethod.IsPublic ? info.PropertyType : field != null && !field.IsInitOnly ? field.FieldType : null;
                if (memberType == null)
                {
                    return McpToolHelpers.ErrorContent("The options have no settable member '" + property.Key + "'; nothing was changed.");
                }
                object value;
                try
                {
                    // A null value becomes a JSON null, which converts to null. Any other value
                    // goes through a JToken into the member's type, for example the number 30 into
                    // an int member.
                    value = (property.Value == null ? JValue.CreateNull() : JToken.FromObject(property.Value)).ToObject(memberType);
                }
                catch (Exception ex) when (ex is Newtonsoft.Json.JsonException || ex is ArgumentException || ex is FormatException || ex is InvalidCastException || ex is OverflowException)
                {
                    return McpToolHelpers.ErrorContent("'" + property.Key + "' cannot take the value " + McpToolHelpers.ToJson(property.Value) + "; nothing was changed.");
                }
                if (info != null)
                {
                    // info, field and value are declared inside the loop, so each queued setter
                    // keeps its own member and value.
                    changes.Add(() => info.SetValue(account.options, value));
                }
                else
                {
                    changes.Add(() => field.SetValue(account.options, value));
                }
            }
            // The setters run in the order of the properties dictionary.
            account.InvokeOnUiThread(() => changes.ForEach(change => change()));
            // The reply echoes the keys as the caller spelled them, not the members' own names.
            return McpToolHelpers.OkContent("Set " + string.Join(", ", properties.Keys) + ".");
        }
    }
}

/*
 * Runs a list of per-account automation steps one after another and returns one JSON summary of
 * what each step did. After the arguments pass the tool's own schema, each step picks an account:
 * by id or name first, then by loaded config path, then by the resolver's default. If only a
 * config path was given and no loaded account uses it, the step opens one through another tool; if
 * the chosen account uses a different file, it loads that file. Option edits, script stops and
 * starts, saving, combat and bot switches, and commands then run in a fixed order. A failure ends
 * only its own step and is reported as that step's error, and calls into account state go through
 * the WPF dispatcher when an application exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using VeldaLin;
using VeldaLin.Core.Mcp;
using VeldaLin.Core.Mcp.Tools;
using VeldaLin.Services;

namespace VeldaLin.Mcp.Tools
{
    /// <summary>
    /// Holds no state; every call builds fresh instances of the helper tools it delegates to.
    /// </summary>
    public class RunBotAutomationTool : IMcpTool
    {
        public string Name => "run_bot_automation";

        /// <summary>
        /// The same definition serves as the validation contract, since ExecuteAsync rebuilds it on
        /// each call. Only "accounts" is required, so rules such as which selector wins or when an
        /// account is opened live in RunAccountStepAsync, not in the schema.
        /// </summary>
        public Dictionary<string, object> GetDefinition()
        {
            return McpToolContract.Define(Name, new Dictionary<string, object>
            {
                { "name", Name },
                { "description", "Runs a batch bot automation plan. Each account step can open/load a config, modify options, save configuration, start/stop scripts, enable the bot, start combat, and run in-game commands." },
                { "inputSchema", new Dictionary<string, object>
                    {
                        { "type", "object" },
                        { "properties", new Dictionary<string, object>
                            {
                                { "accounts", new Dictionary<string, object>
                                    {
                                        { "type", "array" },
                                        { "description", "Array of account automation steps." },
                                        { "items", new Dictionary<string, object>
                                            {
                                                { "type", "object" },
                                                { "properties", new Dictionary<string, object>
                                                    {
                                                        { "account_name", new Dictionary<string, object> { { "type", "string" }, { "description", "Existing login name, character name, or config path. Optional when config_path points to a loadable config." } } },
                                                        { "account_id", new Dictionary<string, object> { { "type", "string" }, { "description", "Stable account ID (from get_accounts_status). Most reliable selector." } } },
                                                        { "config_path", new Dictionary<string, object> { { "type", "string" }, { "description", "XML config path to open or load." } } },
                                                        { "create_if_missing", new Dictionary<string, object> { { "type", "boolean" }, { "description", "Open config_path when it is not loaded and no account_id/account_name was supplied. Defaults to true. Explicit identities must already exist." } } },
                                                        { "properties", new Dictionary<string, object> { { "type", "object" }, { "description", "Option properties/fields to modify before saving or starting." } } },
                                                        { "save_config", new Dictionary<string, object> { { "type", "boolean" }, { "description", "Save the account config after changes." } } },
                                                        { "save_config_path", new Dictionary<string, object> { { "type", "string" }, { "description", "Optional path for save_config. Defaults to the loaded config path." } } },
                                                        { "start_bot", new Dictionary<string, object> { { "type", "boolean" }, { "description", "Enable bot helper behavior." } } },
                                                        { "start_combat", new Dictionary<string, object> { { "type", "boolean" }, { "description", "Start combat mode." } } },
                                                        { "stop_combat", new Dictionary<string, object> { { "type", "boolean" }, { "description", "Stop combat mode before other actions." } } },
                                                        { "play", new Dictionary<string, object> { { "type", "boolean" }, { "description", "Convenience flag: enable the bot and start combat." } } },
                                                        { "start_scripts", new Dictionary<string, object> { { "type", "array" }, { "items", new Dictionary<string, object> { { "type", "string" } } }, { "description", "Script names to start." } } },
                                                        { "stop_scripts", new Dictionary<string, object> { { "type", "array" }, { "items", new Dictionary<string, object> { { "type", "string" } } }, { "description", "Script names to stop." } } },
                                                        { "commands", new Dictionary<string, object> { { "type", "array" }, { "items", new Dictionary<string, object> { { "type", "string" } } }, { "description", "Internal commands to run, e.g. /target mob, /startcombat." } } }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        },
                        { "required", new List<object> { "accounts" } }
                    }
                }
            });
        }

        public async Task<Dictionary<string, object>> ExecuteAsync(Dictionary<string, object> args)
        {
            // A schema error ends the call before any step touches an account.
            var validationError = McpToolContract.Validate(GetDefinition(), args);
            if (validationError != null)
                return McpToolHelpers.ErrorContent(validationError);
            var accounts = McpToolHelpers.GetDictionaryList(args, "accounts");
            if (accounts.Count == 0)
                return McpToolHelpers.ErrorContent("Missing or empty 'accounts' array.");

            var results = new List<Dictionary<string, object>>();
            // Steps run in array order, and each finishes before the next begins, so a step that
            // opens an account completes before the next step resolves its own.
            foreach (var step in accounts)
                results.Add(await RunAccountStepAsync(step));

            // One failed step turns the whole reply into an error, but every step's result is
            // still included. For example, with three steps where the second fails, the reply has
            // ok false and three entries, two of them with action lists and no error.
            var hasError = results.Any(r => r.ContainsKey("error"));
            var payload = new Dictionary<string, object>
            {
                { "ok", !hasError },
                { "accounts", results }
            };
            // Both branches carry the same JSON; only the error flag of the reply differs.
            return hasError ? McpToolHelpers.ErrorContent(McpToolHelpers.ToJson(payload)) : McpToolHelpers.OkContent(McpToolHelpers.ToJson(payload));
        }

        /// <summary>
        /// Always returns a dictionary, because every exception inside the step becomes an "error"
        /// entry. "actions" is present in both outcomes, while the status fields are only filled in
        /// when the whole step succeeds.
        /// </summary>
        private static async Task<Dictionary<string, object>> RunAccountStepAsync(Dictionary<string, object> step)
        {
            var result = new Dictionary<string, object>();
            var actions = new List<string>();
            try
            {
                // The path is trimmed and made absolute, and a blank value becomes null, which the
                // branches below treat as not given.
                var configPath = NormalizePath(McpToolHelpers.GetString(step, "config_path", null));
                var name = McpToolHelpers.GetString(step, "account_name", null);
                var accountId = McpToolHelpers.GetString(step, "account_id", null);
                var createIfMissing = McpToolHelpers.GetBool(step, "create_if_missing", true);
                AccountContext ctx = null;

                // An explicit id or name takes precedence over config_path, and a failed lookup
                // throws instead of opening an account. This means create_if_missing only matters
                // when a config path was given without an identity.
                if (!string.IsNullOrWhiteSpace(accountId) || !string.IsNullOrWhiteSpace(name))
                {
                    var identity = new Dictionary<string, object>();
                    // Only keys that were supplied are copied, so the resolver sees exactly which
                    // selectors the caller used.
                    if (accountId != null)
                        identity["account_id"] = accountId;
                    if (name != null)
                        identity["account_name"] = name;

                    string error;
                    ctx = McpAccountResolver.Resolve(identity, out error) as AccountContext;
                    if (ctx == null)
                        throw new Exception(error);
                }
                else if (configPath != null)
                {
                    // Paths are compared ignoring case. If two loaded accounts share the file, the
                    // step fails rather than guessing, and zero matches leaves ctx null for the
                    // open logic below.
                    var matches = McpServiceLocator.GetAccounts().Where(c => string.Equals(c.ConfigPath, configPath, StringComparison.OrdinalIgnoreCase)).ToArray();
                    if (matches.Length > 1)
                        throw new Exception("Ambiguous config path. Use account_id.");
                    ctx = matches.SingleOrDefault() as AccountContext;
                }
                else
                {
                    string error;
                    // With no selector at all, the resolver gets an empty identity; whatever it
                    // returns is used, and a null result becomes the step's error.
                    ctx = McpAccountResolver.Resolve(new Dictionary<string, object>(), out error) as AccountContext;
                    if (ctx == null)
                        throw new Exception(error);
                }

                // ctx can only be null here when config_path was given and no loaded account uses
                // it.
                if (ctx == null && createIfMissing)
                {
                    var openArgs = new Dictionary<string, object>();
                    if (!string.IsNullOrEmpty(configPath))
                        openArgs["config_path"] = configPath;
                    // The open tool's reply must carry structuredContent with an account_id, and
                    // the new account is then looked up again by that id to get its context.
                    var openResult = await new OpenAccountTool().ExecuteAsync(openArgs);
                    ThrowIfToolError(openResult);
                    actions.Add("opened");
                    var createdId = McpToolHelpers.GetString(openResult["structuredContent"] as Dictionary<string, object>, "account_id", null);
                    string resolveErr;
                    ctx = McpAccountResolver.Resolve(new Dictionary<string, object> { { "account_id", createdId } }, out resolveErr) as AccountContext;
                    if (ctx == null)
                        throw new Exception(resolveErr);
                }
                else if (ctx != null && !string.IsNullOrEmpty(configPath) && !string.Equals(ctx.ConfigPath, configPath, StringComparison.OrdinalIgnoreCase))
                {
                    var loadResult = await new ManageAccountConfigTool().ExecuteAsync(new Dictionary<string, object>
                    {
                        { "account_id", ctx.UniqueId },
                        { "action", "load" },
                        { "config_path", configPath }
                    });
                    ThrowIfToolError(loadResult);
                    actions.Add("loaded_config");
                }

                // Reached only when config_path named an unloaded file and create_if_missing was
                // false.
                if (ctx == null)
                    throw new Exception("No matching account found and create_if_missing is false.");

                // Identity fields are written before any further action, so a step that fails
                // later still reports which account it was working on.
                result["account_id"] = ctx.UniqueId;
                result["account_name"] = ContextLabel(ctx);
                result["config_path"] = ctx.ConfigPath ?? "";

                // Options are changed before scripts, saving and combat, so a save in the same
                // step includes these edits.
                var properties = McpToolHelpers.GetDictionary(step, "properties");
                if (properties != null && properties.Count > 0)
                {
                    var modifyResult = await new ManageAccountConfigTool().ExecuteAsync(new Dictionary<string, object>
                    {
                        { "account_id", ctx.UniqueId },
                        { "action", "modify" },
                        { "properties", properties }
                    });
                    ThrowIfToolError(modifyResult);
                    actions.Add("modified_options");
                }

                // Stops run before starts, so naming the same script in both lists restarts it.
                // For example, stop_scripts ["farm"] with start_scripts ["farm"] records the stop
                // and then the start.
                foreach (var script in McpToolHelpers.GetStringList(step, "stop_scripts"))
                {
                    await RunScriptActionAsync(ctx, script, "stop");
                    actions.Add("stopped_script:" + script);
                }

                foreach (var script in McpToolHelpers.GetStringList(step, "start_scripts"))
                {
                    await RunScriptActionAsync(ctx, script, "start");
                    actions.Add("started_script:" + script);
                }

                // Saving comes after option and script changes. When save_config_path is omitted,
                // no path is passed and the config tool chooses its default.
                if (McpToolHelpers.GetBool(step, "save_config", false))
                {
                    var savePath = NormalizePath(McpToolHelpers.GetString(step, "save_config_path", null));
                    var saveArgs = new Dictionary<string, object>
                    {
                        { "account_id", ctx.UniqueId },
                        { "action", "save" }
                    };
                    if (!string.IsNullOrEmpty(savePath))
                        saveArgs["config_path"] = savePath;
                    var saveResult = await new ManageAccountConfigTool().ExecuteAsync(saveArgs);
                    ThrowIfToolError(saveResult);
                    actions.Add("saved_config");
                }

                // Combat is stopped before the start flags are checked, so stop_combat together
                // with start_combat leaves combat freshly restarted.
                if (McpToolHelpers.GetBool(step, "stop_combat", false))
                {
                    await InvokeOnUiAsync(() => ctx.StopCombat());
                    actions.Add("stopped_combat");
                }

                // play implies both start_bot and start_combat, and the bot is always enabled
                // before combat starts.
                var play = McpToolHelpers.GetBool(step, "play", false);
                if (play || McpToolHelpers.GetBool(step, "start_bot", false))
                {
                    await InvokeOnUiAsync(() => ctx.SwitchBotState(true));
                    actions.Add("started_bot");
                }

                if (play || McpToolHelpers.GetBool(step, "start_combat", false))
                {
                    await InvokeOnUiAsync(() => ctx.StartCombat());
                    actions.Add("started_combat");
                }

                // Commands run last, after bot and combat state are settled; blank entries are
                // skipped and not recorded.
                foreach (var command in McpToolHelpers.GetStringList(step, "commands"))
                {
                    if (string.IsNullOrWhiteSpace(command))
                        continue;
                    await InvokeOnUiAsync(() => ctx.ProcessInternalClientCommands(command));
                    actions.Add("command:" + command);
                }

                // These status values are read directly, without the dispatcher, after all actions
                // have completed.
                result["actions"] = actions;
                result["is_connected"] = ctx.isGSConnected;
                result["is_enabled"] = ctx.isEnabled;
                result["is_in_combat"] = ctx.isInCombat;
                result["character_name"] = ctx.User?.Name ?? "";
            }
            catch (Exception ex)
            {
                // Only the message is kept, and the actions list shows how far the step got before
                // it failed.
                result["error"] = ex.Message;
                result["actions"] = actions;
            }

            return result;
        }

        /// <summary>
        /// Blank script names return without calling the tool, and a tool error becomes an
        /// exception that ends the step.
        /// </summary>
        private static async Task RunScriptActionAsync(AccountContext ctx, string scriptName, string action)
        {
            if (string.IsNullOrWhiteSpace(scriptName))
                return;
            var toolResult = await new ManageAccountScriptsTool().ExecuteAsync(new Dictionary<string, object>
            {
                { "account_id", ctx.UniqueId },
                { "action", action },
                { "script_name", scriptName }
            });
            ThrowIfToolError(toolResult);
        }

        /// <summary>
        /// Convert.ToBoolean accepts both a bool and a string such as "true". A null result or a
        /// missing isError key counts as success.
        /// </summary>
        private static void ThrowIfToolError(Dictionary<string, object> toolResult)
        {
            if (toolResult != null && toolResult.ContainsKey("isError") && Convert.ToBoolean(toolResult["isError"]))
                throw new Exception(ExtractText(toolResult));
        }

        /// <summary>
        /// The fallbacks apply in this order: no content gives "Tool failed", then the first
        /// content item's text, then the whole result as JSON. The cast only matches when content
        /// is stored as a sequence of dictionaries; any other shape falls through to the JSON.
        /// </summary>
        private static string ExtractText(Dictionary<string, object> toolResult)
        {
            if (toolResult == null || !toolResult.ContainsKey("content"))
                return "Tool failed";
            var content = toolResult["content"] as IEnumerable<Dictionary<string, object>>;
            var first = content?.FirstOrDefault();
            if (first != null && first.ContainsKey("text"))
                return first["text"]?.ToString() ?? "Tool failed";
            return McpToolHelpers.ToJson(toolResult);
        }

        /// <summary>
        /// GetFullPath resolves a relative path against the process's current directory. It throws
        /// on malformed paths, and the step's catch reports that as the error.
        /// </summary>
        private static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return null;
            return System.IO.Path.GetFullPath(path.Trim());
        }

        /// <summary>
        /// Takes the first non-null value among login name, character name, options name and config
        /// path. ?? skips only nulls, so an empty login name still wins.
        /// </summary>
        private static string ContextLabel(AccountContext ctx)
        {
            return ctx?.LoginName
                ?? ctx?.User?.Name
                ?? ctx?.options?.Name
                ?? ctx?.ConfigPath
                ?? "";
        }

        /// <summary>
        /// Without a WPF application the action runs inline on the caller's thread. Otherwise it is
        /// queued on the dispatcher, and the await finishes after it has run, carrying any
        /// exception back to the step's catch.
        /// </summary>
        private static async Task InvokeOnUiAsync(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                action();
                return;
            }
            await dispatcher.InvokeAsync(action);
        }
    }
}

/*
 * Starts or stops one of an account's scripts (its options' ScriptsList), found by name ignoring
 * case. Start runs the script's source (Script.StartAsync) and answers when that run is over; stop
 * ends the script. The account is selected as the resolver selects it.
 */
namespace VeldaLin.Core.Mcp.Tools
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using VeldaLin.JavaScript;
    using VeldaLin.Mcp.Tools;

    /// <summary>
    /// MCP tool behind manage_account_scripts. Unlike the config tool, it passes all of its
    /// arguments to the resolver unchanged.
    /// </summary>
    public class ManageAccountScriptsTool : IMcpTool
    {
        public string Name
        {
            get
            {
                return "manage_account_scripts";
            }
        }

        public Dictionary<string, object> GetDefinition()
        {
            return McpToolContract.Define(this.Name, new Dictionary<string, object>
            {
                ["description"] = "Starts or stops one of an account's scripts by name.",
                ["inputSchema"] = new Dictionary<string, object>
                {
                    ["type"] = "object",
                    ["properties"] = new Dictionary<string, object>
                    {
                        ["account_id"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Stable account ID." },
                        ["account_name"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Login name, alias or config path." },
                        ["action"] = new Dictionary<string, object> { ["type"] = "string", ["enum"] = new List<object> { "start", "stop" } },
                        ["script_name"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "Name of the script." },
                    },
                    ["required"] = new List<object> { "action", "script_name" },
                },
            });
        }

        /// <summary>
        /// The steps run in a fixed order: validate, resolve the account, find the script, and only
        /// then branch on action. A missing script is therefore reported before an unknown action.
        /// </summary>
        public async Task<Dictionary<string, object>> ExecuteAsync(Dictionary<string, object> args)
        {
            string validationError = McpToolContract.Validate(this.GetDefinition(), args);
            if (validationError != null)
            {
                return McpToolHelpers.ErrorContent(validationError);
            }
            IAccountContext account;
            Dictionary<string, object> resolveError = McpAccountResolver.ResolveOrError(args, out account);
            if (resolveError != null)
            {
                return resolveError;
            }

            string action = McpToolHelpers.GetString(args, "action", null);
            string name = McpToolHelpers.GetString(args, "script_name", null);
            // The list is used only if it is an IEnumerable<Script>. If the options are null or
            // the list is of another type, the result is null and the reply says the account has
            // no such script. The first case-insensitive name match wins when names repeat.
            Script script = (account.options?.ScriptsList as IEnumerable<Script>)?.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            if (script == null)
            {
                return McpToolHelpers.ErrorContent("The account has no script named '" + name + "'.");
            }
            switch (action)
            {
                case "start":
                    // ConfigureAwait(false) lets the reply be built on whatever thread finishes
                    // the run, not the caller's context. An exception from StartAsync passes out
                    // of ExecuteAsync.
                    await script.StartAsync().ConfigureAwait(false);
                    return McpToolHelpers.OkContent("Started script " + script.Name + ".");
                case "stop":
                    // Stop is called directly and returns before the reply. The reply uses the
                    // script's own spelling of its name.
                    script.Stop();
                    return McpToolHelpers.OkContent("Stopped script " + script.Name + ".");
                default:
                    return McpToolHelpers.ErrorContent("Unknown action '" + action + "'; use start or stop.");
            }
        }
    }
}

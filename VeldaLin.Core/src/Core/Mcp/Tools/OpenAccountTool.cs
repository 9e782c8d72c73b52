/*
 * Opens an account config as a new account through the program's account service (the host reads
 * the file into the account's options) and answers with the account: its id in
 * structuredContent.account_id, which later calls select it by. A path that is missing, already
 * loaded or does not read as a config is the service's error, returned as error content.
 */
namespace VeldaLin.Core.Mcp.Tools
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using VeldaLin.Mcp.Tools;

    public class OpenAccountTool : IMcpTool
    {
        public string Name
        {
            get
            {
                return "open_account";
            }
        }

        public Dictionary<string, object> GetDefinition()
        {
            return McpToolContract.Define(this.Name, new Dictionary<string, object>
            {
                ["description"] = "Opens an account config (XML) as a new account and returns its account_id.",
                ["inputSchema"] = new Dictionary<string, object>
                {
                    ["type"] = "object",
                    ["properties"] = new Dictionary<string, object>
                    {
                        ["config_path"] = new Dictionary<string, object> { ["type"] = "string", ["description"] = "XML config path to open." },
                    },
                    ["required"] = new List<object> { "config_path" },
                },
            });
        }

        public async Task<Dictionary<string, object>> ExecuteAsync(Dictionary<string, object> args)
        {
            string validationError = McpToolContract.Validate(this.GetDefinition(), args);
            if (validationError != null)
            {
                return McpToolHelpers.ErrorContent(validationError);
            }
            AccountService accounts = McpServiceLocator.Accounts;
            if (accounts == null)
            {
                return McpToolHelpers.ErrorContent("The account service is not running.");
            }

            AccountRuntime account = await accounts.LoadAsync(new AccountConfigSource(McpToolHelpers.GetString(args, "config_path", null))).ConfigureAwait(false);
            Dictionary<string, object> result = McpToolHelpers.OkContent("Opened " + account.ConfigPath + " as account " + account.UniqueId + ".");
            result["structuredContent"] = new Dictionary<string, object>
            {
                ["account_id"] = account.UniqueId,
                ["account_name"] = account.LoginName ?? string.Empty,
                ["config_path"] = account.ConfigPath ?? string.Empty,
            };
            return result;
        }
    }
}

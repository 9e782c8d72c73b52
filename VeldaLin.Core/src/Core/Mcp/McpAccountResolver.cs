/*
 * Finds the account a tool call means among the accounts McpServiceLocator.GetAccounts lists.
 * The first selector given decides: "account_id" (the account's UniqueId), then a name
 * ("account_name", or the hidden account key that McpServiceLocator.FindAccount and
 * CreateCharacterTool use) matched against the login name, the alias from GetAccountAlias and the
 * config path, then "config_path" against the loaded config paths. With no selector the only
 * account is meant. Names and paths are compared ignoring case; no match or more than one is a
 * fault, told in the detail text.
 */
namespace VeldaLin.Core.Mcp
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using VeldaLin.Mcp.Tools;

    public static class McpAccountResolver
    {
        public static IAccountContext Resolve(Dictionary<string, object> args, out string detail)
        {
            IAccountContext[] accounts = (McpServiceLocator.GetAccounts?.Invoke() ?? Enumerable.Empty<IAccountContext>()).ToArray();
            string id = McpToolHelpers.GetString(args, "account_id", null);
            string name = McpToolHelpers.GetString(args, "account_name", null) ?? McpToolHelpers.GetString(args, Tw.D(7022, 29790), null);
            string path = McpToolHelpers.GetString(args, "config_path", null);

            string selector = null;
            IEnumerable<IAccountContext> matches = accounts;
            if (!string.IsNullOrWhiteSpace(id))
            {
                selector = "account_id '" + id + "'";
                matches = accounts.Where(a => a.UniqueId == id);
            }
            else if (!string.IsNullOrWhiteSpace(name))
            {
                selector = "account_name '" + name + "'";
                Func<IAccountContext, string> alias = McpServiceLocator.GetAccountAlias;
                matches = accounts.Where(a => SameText(a.LoginName, name) || SameText(alias?.Invoke(a), name) || SamePath(a.ConfigPath, name));
            }
            else if (!string.IsNullOrWhiteSpace(path))
            {
                selector = "config_path '" + path + "'";
                matches = accounts.Where(a => SamePath(a.ConfigPath, path));
            }

            IAccountContext[] found = matches.Take(2).ToArray();
            if (found.Length == 1)
            {
                detail = null;
                return found[0];
            }
            if (found.Length == 0)
                detail = selector == null ? "No account is loaded." : "No account matches " + selector + ".";
            else
                detail = selector == null ? "Several accounts are loaded; name one with account_id or account_name." : "Several accounts match " + selector + "; use account_id.";
            return null;
        }

        /// <summary>Null when the account is found, else error content with the resolver's detail.</summary>
        public static Dictionary<string, object> ResolveOrError(Dictionary<string, object> args, out IAccountContext account)
        {
            string detail;
            account = Resolve(args, out detail);
            return account == null ? McpToolHelpers.ErrorContent(detail) : null;
        }

        private static bool SameText(string a, string b)
        {
            return a != null && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Both as full paths; text that is no path matches nothing.</summary>
        private static bool SamePath(string configPath, string path)
        {
            if (string.IsNullOrEmpty(configPath))
                return false;
            try
            {
                return string.Equals(Path.GetFullPath(configPath), Path.GetFullPath(path.Trim()), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            {
                return false;
            }
        }
    }
}

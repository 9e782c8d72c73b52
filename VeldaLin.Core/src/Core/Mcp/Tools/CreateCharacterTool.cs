/*
 * Exposes a tool that checks its arguments against its own definition, resolves the target
 * account, and confirms that the account is in the one accepted login phase and has a sender. It
 * then sends a new-character request followed by a create request that uses the chosen race, sex
 * and class. Every failure returns error content before anything is sent. After sending, the tool
 * restarts the account's login timer and returns success content that names the character and
 * login.
 */
namespace VeldaLin.Core.Mcp.Tools
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using VeldaLin.Mcp.Tools;
    using VeldaLin.Network;

    /// <summary>
    /// Create a new character. Must be on the Character Creation Screen
    /// (logged in, no character selected).
    /// </summary>
    public class CreateCharacterTool : IMcpTool
    {
        public string Name
        {
            get
            {
                return Tw.D(7065, 17827);
            }
        }

        /// <summary>
        /// The definition is built again on every call as nested dictionaries. The list at the end
        /// holds the same key that Execute reads the name from, so the name is the only argument
        /// listed there.
        /// </summary>
        public Dictionary<string, object> GetDefinition()
        {
            return McpToolContract.Define(this.Name,
                new Dictionary<string, object>
            {
                [Tw.D(7013, 17651)] = Tw.D(7065, 17827),
                [Tw.D(7029, 17861)] = Tw.D(7095, 17893),
                [Tw.D(7487, 12599)] = new Dictionary<string, object>
                {
                    [Tw.D(7005, 16186)] = Tw.D(7003, 16816),
                    [Tw.D(7069, 29024)] = new Dictionary<string, object>
                    {
                        [Tw.D(7037, 29598)] = new Dictionary<string, object>
                        {
                            [Tw.D(7005, 16236)] = Tw.D(6985, 16817),
                            [Tw.D(7029, 17919)] = Tw.D(7127, 17994),
                        },
                        [Tw.D(7022, 29790)] = new Dictionary<string, object>
                        {
                            [Tw.D(7005, 16179)] = Tw.D(6985, 16817),
                            [Tw.D(7029, 17936)] = Tw.D(7129, 18526),
                        },
                        [Tw.D(7038, 29636)] = new Dictionary<string, object>
                        {
                            [Tw.D(7005, 16157)] = Tw.D(6985, 16817),
                            [Tw.D(7029, 17993)] = Tw.D(7131, 18242),
                        },
                        [Tw.D(7094, 29063)] = new Dictionary<string, object>
                        {
                            [Tw.D(7005, 16157)] = Tw.D(6985, 16817),
                            [Tw.D(7029, 18042)] = Tw.D(7125, 17993),
                        },
                        [Tw.D(7095, 29411)] = new Dictionary<string, object>
                        {
                            [Tw.D(7005, 16157)] = Tw.D(6985, 16817),
                            [Tw.D(7029, 18088)] = Tw.D(7129, 17858),
                        },
                        [Tw.D(7096, 29579)] = new Dictionary<string, object>
                        {
                            [Tw.D(7005, 16163)] = Tw.D(6985, 16817),
                            [Tw.D(7029, 18134)] = Tw.D(7127, 17870),
                        },
                        [Tw.D(7097, 29676)] = new Dictionary<string, object>
                        {
                            [Tw.D(7005, 16163)] = Tw.D(6985, 16817),
                            [Tw.D(7029, 18167)] = Tw.D(7127, 18357),
                        },
                    },
                    [Tw.D(7022, 29527)] = new List<object> { Tw.D(7094, 29063) },
                },
            });
        }

        public Task<Dictionary<string, object>> ExecuteAsync(Dictionary<string, object> args)
        {
            // Runs synchronously and returns a task that is already complete.
            return Task.FromResult(this.Execute(args));
        }

        public Dictionary<string, object> Execute(Dictionary<string, object> args)
        {
            // Validation uses a freshly built definition, and any message stops the call before
            // the account is touched.
            string validationError = McpToolContract.Validate(this.GetDefinition(), args);
            if (validationError != null)
            {
                return McpToolHelpers.ErrorContent(validationError);
            }

            // A missing or null name becomes empty, and surrounding spaces are trimmed before the
            // length check, so "  Bob  " counts as 3 characters.
            string name = (McpToolHelpers.GetString(args, Tw.D(7094, 29063), null) ?? string.Empty).Trim();
            // Names of 1 to 16 characters pass after trimming, while lengths of 0 or 17 are
            // rejected.
            if (name.Length < 1 || name.Length > 16)
            {
                return McpToolHelpers.ErrorContent(Tw.D(7057, 23801));
            }

            IAccountContext account;
            // On failure, the resolver's ready-made error content is returned unchanged.
            Dictionary<string, object> resolveError = McpAccountResolver.ResolveOrError(args, out account);
            if (resolveError != null)
            {
                return resolveError;
            }

            string phase = McpToolHelpers.GetLoginPhase(account);
            if (phase != Tw.D(6968, 23678))
            {
                // The current phase is placed inside the error text so the caller can see where
                // the account stands.
                return McpToolHelpers.ErrorContent(Tw.D(7002, 30057) + phase + Tw.D(7067, 30080));
            }

            INetworkSend send = account.Send;
            if (send == null)
            {
                return McpToolHelpers.ErrorContent(Tw.D(7058, 30103));
            }

            // Absent values fall back to 0 and are passed on unchanged.
            int race = McpToolHelpers.GetInt(args, Tw.D(7095, 29411), 0);
            int sex = McpToolHelpers.GetInt(args, Tw.D(7096, 29579), 0);
            int classId = McpToolHelpers.GetInt(args, Tw.D(7097, 29676), 0);

            // The new-character packet goes out before the create request on the same sender.
            send.NewCharacter();
            // Name, race, class and sex come from the arguments in that order, and all other
            // values are the same for every character.
            send.CharacterCreate(name, race, classId, sex, 40, 30, 43, 21, 11, 25, 0, 0, 0);
            // Stop followed by Start restarts the login timer, and the null-conditional calls skip
            // this when the account has no timer.
            account.timerLogin?.Stop();
            account.timerLogin?.Start();

            // A null login name is replaced by a fixed fallback string in the success text.
            string login = account.LoginName ?? Tw.D(6983, 11589);
            return McpToolHelpers.OkContent(Tw.D(7023, 30119) + name + Tw.D(7068, 30520) + login);
        }
    }
}

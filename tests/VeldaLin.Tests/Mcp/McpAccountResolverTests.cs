/*
 * Checks how McpAccountResolver picks an account from a tool call's arguments, and how
 * McpToolHelpers.GetLoginPhase names an account's login phase. The first test puts a fresh
 * registry on the process-wide McpServiceLocator and adds accounts one at a time, so each
 * assertion sees a known set. It then checks lookups by id, by login name, by alias and by config
 * path, the fallback to a lone account, the error details, and that disposed accounts drop out.
 * The theory sets the connection flags and the login timer on a bare account and compares the
 * phase text.
 */
using System.Collections.Generic;
using System.IO;
using VeldaLin.Core.Mcp;
using VeldaLin.Mcp.Tools;
using VeldaLin.Tests.Accounts;
using Xunit;

namespace VeldaLin.Tests.Mcp
{
    // McpServiceLocator is process-wide: tests that set it share this collection.
    [Collection("McpServiceLocator")]
    public class McpAccountResolverTests
    {
        /// <summary>
        /// ConfigPath is made absolute, so a lookup by path is measured against a full path and not
        /// against whatever relative text the caller gives.
        /// </summary>
        private static AccountRuntime Account(string login, string path) =>
            new AccountRuntime { options = new TestOptions { LoginName = login }, ConfigPath = Path.GetFullPath(path) };

        private static Dictionary<string, object> Args(string key, string value) => new Dictionary<string, object> { [key] = value };

        [Fact]
        public void AnAccountIsFoundByIdNameOrPathElseTheOnlyOne()
        {
            var registry = new AccountRegistry();
            McpServiceLocator.UseRegistry(registry);
            // The alias hook gives an alias only to the account whose login is "hero". That is why
            // the lookup by "knight" further down finds hero, which also shows that aliases are
            // compared regardless of case.
            McpServiceLocator.GetAccountAlias = a => a.LoginName == "hero" ? "Knight" : null;
            var hero = Account("hero", "cfg/hero.xml");
            var mage = Account("mage", "cfg/mage.xml");
            registry.Add(hero);
            // With exactly one account loaded, arguments that name nothing fall back to that
            // account.
            Assert.Same(hero, McpAccountResolver.Resolve(new Dictionary<string, object>(), out _));

            registry.Add(mage);
            string detail;
            Assert.Null(McpAccountResolver.Resolve(new Dictionary<string, object>(), out detail));
            Assert.Equal("Several accounts are loaded; name one with account_id or account_name.", detail);
            Assert.Same(mage, McpAccountResolver.Resolve(Args("account_id", mage.UniqueId), out _));
            Assert.Same(hero, McpAccountResolver.Resolve(Args("account_name", "HERO"), out _));
            Assert.Same(hero, McpAccountResolver.Resolve(Args("account_name", "knight"), out _));
            // A path passed as account_name still matches. The ".." segment collapses onto mage's
            // full config path, and the upper-case file name matches as well.
            Assert.Same(mage, McpAccountResolver.Resolve(Args("account_name", "cfg/../cfg/MAGE.xml"), out _));
            Assert.Same(mage, McpServiceLocator.FindAccount("mage"));
            Assert.Same(hero, McpAccountResolver.Resolve(Args("config_path", "cfg/hero.xml"), out _));
            // An id decides even when a name is given too.
            Assert.Same(mage, McpAccountResolver.Resolve(new Dictionary<string, object> { ["account_id"] = mage.UniqueId, ["account_name"] = "hero" }, out _));

            Assert.Null(McpAccountResolver.Resolve(Args("account_id", "none"), out detail));
            Assert.Equal("No account matches account_id 'none'.", detail);
            // A second account logging in as "Hero" makes the name "hero" match two accounts.
            // ResolveOrError then hands back a non-null error result and a null account.
            registry.Add(Account("Hero", "cfg/other.xml"));
            Assert.NotNull(McpAccountResolver.ResolveOrError(Args("account_name", "hero"), out IAccountContext none));
            Assert.Null(none);

            mage.Dispose();                                       // the locator leaves closed accounts out
            // The disposed account is no longer found even by its own id.
            Assert.Null(McpAccountResolver.Resolve(Args("account_id", mage.UniqueId), out _));
        }

        /// <summary>
        /// Rows in order: nothing set gives disconnected, and the login timer alone gives login.
        /// Timer plus game server gives character_selection, and adding creation gives the creation
        /// phase. In game without the timer gives in_game even while the creation flag is set.
        /// </summary>
        [Theory]
        [InlineData(false, false, false, false, "disconnected")]
        [InlineData(true, false, false, false, "login")]
        [InlineData(true, true, false, false, "character_selection")]
        [InlineData(true, true, true, false, null)]
        [InlineData(false, true, true, true, "in_game")]
        public void TheLoginPhaseFollowsTheAccountState(bool loginTimer, bool gameServer, bool creation, bool inGame, string phase)
        {
            using (var account = new AccountRuntime { isGSConnected = gameServer, isInCharacterCreation = creation, isInGame = inGame })
            {
                // The minute-long interval keeps the timer from elapsing while it is enabled for
                // the assertion.
                account.timerLogin.Interval = 60000;
                account.timerLogin.Enabled = loginTimer;
                // A null phase in the data means the value built by Tw.D(6968, 23678).
                // McpServerTests waits for that same value before creating a character.
                Assert.Equal(phase ?? Tw.D(6968, 23678), McpToolHelpers.GetLoginPhase(account));
            }
        }
    }
}

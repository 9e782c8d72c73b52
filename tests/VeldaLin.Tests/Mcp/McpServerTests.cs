/*
 * Runs an McpServer on a loopback port with five tools registered and drives it over HttpClient
 * with JSON-RPC bodies, the way an MCP client would. Each test instance gets its own server,
 * client and temporary directory, and Dispose tears all three down. Tests that need accounts
 * install them on the process-wide McpServiceLocator, which is why the class shares the
 * "McpServiceLocator" collection and clears Accounts afterwards. The request helpers build on each
 * other: raw POST text, then a JSON-RPC envelope, then a tools/call result and its first text
 * item. The last two tests call the internal client commands and the schema check directly,
 * without HTTP.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VeldaLin.Core.Mcp;
using VeldaLin.Core.Mcp.Tools;
using VeldaLin.JavaScript;
using VeldaLin.Mcp.Tools;
using VeldaLin.Network;
using VeldaLin.Platform;
using VeldaLin.Stubs;
using VeldaLin.Tests.Accounts;
using VeldaLin.Tests.Network;
using VeldaLin.Tests.Options;
using Xunit;

namespace VeldaLin.Tests.Mcp
{
    // The program's tools served over loopback and called as an MCP client calls them.
    [Collection("McpServiceLocator")]
    public sealed class McpServerTests : IDisposable
    {
        /// <summary>
        /// The order of this array matters: tools/list must return these definitions in the same
        /// order.
        /// </summary>
        private readonly IMcpTool[] _tools = { new CreateCharacterTool(), new RunBotAutomationTool(), new OpenAccountTool(), new ManageAccountConfigTool(), new ManageAccountScriptsTool() };
        private readonly McpServer _server = new McpServer();
        private readonly HttpClient _http = new HttpClient();
        /// <summary>
        /// A separate temporary directory per test instance keeps the config files of one test away
        /// from another's.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("mcp").FullName;

        public McpServerTests()
        {
            foreach (IMcpTool tool in _tools)
                _server.Register(tool);
            // Port 0 lets the system choose a free port, which the helpers read back from
            // _server.Port.
            _server.Start(0);
        }

        public void Dispose()
        {
            _server.Dispose();
            _http.Dispose();
            // The locator outlives this instance, so its account service is cleared before the
            // next test in the collection runs.
            McpServiceLocator.Accounts = null;
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// The reply is null when the body is empty, as for a notification. The optional Origin
        /// header lets a test send a request from a foreign page.
        /// </summary>
        private async Task<(HttpStatusCode Status, JObject Reply)> PostAsync(string body, string origin = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:" + _server.Port + "/mcp")
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            };
            if (origin != null)
                request.Headers.Add("Origin", origin);
            HttpResponseMessage response = await _http.SendAsync(request);
            string text = await response.Content.ReadAsStringAsync();
            return (response.StatusCode, text.Length == 0 ? null : JObject.Parse(text));
        }

        private async Task<JObject> CallAsync(string method, object parameters)
        {
            // Every call uses id 7, and the initialize test checks that the reply echoes it.
            return (await PostAsync(JsonConvert.SerializeObject(new { jsonrpc = "2.0", id = 7, method, @params = parameters }))).Reply;
        }

        /// <summary>
        /// On a protocol error the reply has "error" instead of "result", so this returns null.
        /// Only use it where the call is expected to reach the tool.
        /// </summary>
        private async Task<JToken> ResultAsync(string name, object arguments) => (await CallAsync("tools/call", new { name, arguments }))["result"];

        // A tools/call result: its error flag and its text.
        private async Task<(bool IsError, string Text)> ToolAsync(string name, object arguments)
        {
            JToken result = await ResultAsync(name, arguments);
            // Only the first content item's text is read, and isError must be present or the cast
            // throws.
            return ((bool)result["isError"], (string)result["content"][0]["text"]);
        }

        /// <summary>
        /// Puts both the registry and the service on the locator, so the tools see exactly the
        /// accounts that this service loads.
        /// </summary>
        private static AccountService Service(IAccountHost host)
        {
            var service = new AccountService(new AccountRegistry(), host, new EventBus());
            McpServiceLocator.UseRegistry(service.Accounts);
            McpServiceLocator.Accounts = service;
            return service;
        }

        [Fact]
        public async Task AClientInitializesAndListsTheTools()
        {
            // The server echoes the requested protocol version, advertises a tools capability and
            // names itself "VeldaLin".
            JObject init = await CallAsync("initialize", new { protocolVersion = "2025-03-26", capabilities = new { }, clientInfo = new { name = "t", version = "1" } });
            Assert.Equal(7, (int)init["id"]);
            Assert.Equal("2025-03-26", (string)init["result"]["protocolVersion"]);
            Assert.NotNull(init["result"]["capabilities"]["tools"]);
            Assert.Equal("VeldaLin", (string)init["result"]["serverInfo"]["name"]);

            // A notification carries no id, so the server answers 202 Accepted with an empty body.
            var initialized = await PostAsync("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}");
            Assert.Equal(HttpStatusCode.Accepted, initialized.Status);
            Assert.Null(initialized.Reply);

            JToken listed = (await CallAsync("tools/list", new { }))["result"]["tools"];
            // Each listed entry must equal the tool's own GetDefinition serialized as JSON, in
            // registration order.
            Assert.True(JToken.DeepEquals(new JArray(_tools.Select(t => JToken.FromObject(t.GetDefinition()))), listed));
            Assert.Equal(new[] { Tw.D(7065, 17827), "run_bot_automation", "open_account", "manage_account_config", "manage_account_scripts" },
                listed.Select(t => (string)t["name"]));
        }

        [Fact]
        public async Task ACharacterIsCreatedOnlyAtCharacterCreationAndWithANameOf1To16Characters()
        {
            using var server = new GameServer();
            server.AddAccount("hero", "pw");
            // The test host points the account's login server at the local GameServer's login
            // port.
            var service = Service(new TestHost { Network = o => (o.LoginServerIP, o.LoginServerPort) = ("127.0.0.1", server.LoginPort) });
            AccountRuntime account = await service.LoadAsync(null);
            string tool = Tw.D(7065, 17827), name = Tw.D(7094, 29063);

            // Before the account is started, the tool answers with an error whose text contains
            // the phase "disconnected". No connection to the server is opened.
            Assert.Equal((true, Tw.D(7002, 30057) + "disconnected" + Tw.D(7067, 30080)), await ToolAsync(tool, new Dictionary<string, object> { [name] = "Nova" }));
            Assert.Empty(server.Connections);

            await service.StartAsync(account.UniqueId);
            // Creation is only attempted once the login phase reaches the value that marks
            // character creation.
            await NetworkJobTests.Until(() => McpToolHelpers.GetLoginPhase(account) == Tw.D(6968, 23678));
            // An empty name and a 17-character name both fail with the same message. Because the
            // game connection still shows only the two login opcodes, neither attempt sent a
            // packet.
            foreach (string bad in new[] { "", new string('n', 17) })
                Assert.Equal((true, Tw.D(7057, 23801)), await ToolAsync(tool, new Dictionary<string, object> { [name] = bad }));
            StubConnection game = server.Connections.Last(c => c.IsGame);
            Assert.Equal(new[] { Opcodes.ProtocolVersion, Opcodes.AuthLogin }, game.Opcodes);

            // The name " Nova " is trimmed before use. The three numeric arguments arrive on the
            // server as race 1, class 2 and sex 1, as the next assertions show.
            Assert.Equal((false, Tw.D(7023, 30119) + "Nova" + Tw.D(7068, 30520) + "hero"),
                await ToolAsync(tool, new Dictionary<string, object> { [name] = " Nova ", [Tw.D(7095, 29411)] = 1, [Tw.D(7096, 29579)] = 1, [Tw.D(7097, 29676)] = 2 }));
            await NetworkJobTests.Until(() => server.GetCharacters("hero").Count == 1);
            StubCharacter character = server.GetCharacters("hero")[0];
            Assert.Equal(("Nova", 1, 2, 1), (character.Name, character.Race, character.ClassId, character.Sex));
            // Skip(2) passes over ProtocolVersion and AuthLogin. The tool then sends NewCharacter
            // followed by CharacterCreate.
            Assert.Equal(new[] { Opcodes.NewCharacter, Opcodes.CharacterCreate }, game.Opcodes.Skip(2).Take(2));
            // Success also shows on the account itself: its character list gains the name and the
            // creation flag clears.
            await NetworkJobTests.Until(() => account.CharactersList.ContainsName("Nova") && !account.isInCharacterCreation);
            await service.CloseAsync(account.UniqueId);
        }

        [Fact]
        public async Task TheAccountToolsOpenChangeSaveAndLoadAConfig()
        {
            string first = Path.Combine(_dir, "first.xml"), second = Path.Combine(_dir, "second.xml");
            new TestConfig { LoginName = "hero" }.Save(first);
            new TestConfig { LoginName = "mage", AutoReconDelay = 7 }.Save(second);
            var service = Service(new TestHost());

            // open_account reports the new account's UniqueId as structuredContent.account_id and
            // keeps the given path as its ConfigPath.
            JToken opened = await ResultAsync("open_account", new { config_path = first });
            string id = (string)opened["structuredContent"]["account_id"];
            AccountRuntime account = service.Accounts.Snapshot().Cast<AccountRuntime>().Single();
            Assert.Equal((false, id, first), ((bool)opened["isError"], account.UniqueId, account.ConfigPath));
            Assert.True((await ToolAsync("open_account", new { config_path = first })).IsError);     // loaded already
            account.options = new TestConfig { LoginName = "hero" };    // the test host's options (with their script recorder) are not saveable

            // Property names are matched regardless of case (autoReconDelay), and the text "IG" is
            // turned into the ConnectionMode enum value.
            Assert.False((await ToolAsync("manage_account_config", new { account_id = id, action = "modify", properties = new { autoReconDelay = 5, AutoReconnect = false, ConnectionMode = "IG", CharacterName = "Nova" } })).IsError);
            var options = account.options;
            Assert.Equal((5, false, Enums.ConnectionMode.IG, "Nova"), (options.AutoReconDelay, options.AutoReconnect, options.ConnectionMode, options.CharacterName));
            // One name or value that does not fit sets none.
            Assert.True((await ToolAsync("manage_account_config", new { action = "modify", properties = new { AutoReconDelay = 9, Nope = 1 } })).IsError);
            // A value of the wrong type fails the whole request in the same way. These calls name
            // no account and still resolve, because only one account is loaded.
            Assert.True((await ToolAsync("manage_account_config", new { action = "modify", properties = new { AutoReconnect = true, AutoReconDelay = "soon" } })).IsError);
            // Neither failed request changed anything, so AutoReconnect is still false and the
            // delay is still 5.
            Assert.Equal((5, false), (options.AutoReconDelay, options.AutoReconnect));

            // Save writes to the account's ConfigPath, the first file. Reading that file back
            // shows the edited values next to the unchanged login name.
            Assert.False((await ToolAsync("manage_account_config", new { action = "save" })).IsError);
            var saved = new TestConfig();
            Assert.True(saved.Load(first));
            Assert.Equal(("hero", 5, "Nova"), (saved.LoginName, saved.AutoReconDelay, saved.CharacterName));

            Assert.False((await ToolAsync("manage_account_config", new { action = "load", config_path = second })).IsError);
            // The options object captured before the load now holds the second file's values. So
            // the load fills the existing options in place, and ConfigPath moves to the second
            // file.
            Assert.Equal(("mage", 7, second), (options.LoginName, options.AutoReconDelay, account.ConfigPath));
            Assert.True((await ToolAsync("manage_account_config", new { action = "load", config_path = Path.Combine(_dir, "none.xml") })).IsError);
            // An unknown action gets an error text that lists the valid actions.
            Assert.Equal("Unknown action 'drop'; use load, modify or save.", (await ToolAsync("manage_account_config", new { action = "drop" })).Text);

            // A plan step naming no loaded account fails alone and turns the summary into an error.
            var plan = await ToolAsync("run_bot_automation", new { accounts = new[] { new { account_name = "nobody", start_combat = true } } });
            // One step that fails turns the whole summary into an error.
            Assert.True(plan.IsError);
            // The summary lists each step with its error and the actions it ran, and here none
            // ran.
            Assert.True(JToken.DeepEquals(JObject.Parse("{'ok':false,'accounts':[{'error':\"No account matches account_name 'nobody'.\",'actions':[]}]}"), JObject.Parse(plan.Text)));
            // Naming no account did not start combat on the one account that is loaded.
            Assert.False(account.isInCombat);
            await service.CloseAsync(id);
        }

        [Fact]
        public async Task LoadingAnotherConfigMovesTheAccountsHoldOnTheFile()
        {
            string hero = Path.Combine(_dir, "hero.xml"), alt = Path.Combine(_dir, "hero-alt.xml");
            new TestConfig { LoginName = "hero" }.Save(hero);
            new TestConfig { LoginName = "alt" }.Save(alt);
            var service = Service(new TestHost());
            string id = (string)(await ResultAsync("open_account", new { config_path = hero }))["structuredContent"]["account_id"];
            string other = (string)(await ResultAsync("open_account", new { config_path = alt }))["structuredContent"]["account_id"];

            // The file is held by the other account, so loading it is refused with this exact
            // text.
            Assert.Equal((true, "Another account has " + alt + " loaded."), await ToolAsync("manage_account_config", new { account_id = id, action = "load", config_path = alt }));
            await service.CloseAsync(other);
            // Once the other account is closed, the same load succeeds and the file is now held by
            // this account.
            Assert.False((await ToolAsync("manage_account_config", new { account_id = id, action = "load", config_path = alt })).IsError);
            // Opening the file again is refused, because loading it gave this account the hold.
            Assert.True((await ToolAsync("open_account", new { config_path = alt })).IsError);
            await service.CloseAsync(id);
            // After the account is closed, neither file is held and both can be opened.
            Assert.False((await ToolAsync("open_account", new { config_path = hero })).IsError);
            Assert.False((await ToolAsync("open_account", new { config_path = alt })).IsError);
        }

        // Options with a real script list, as Option has.
        private sealed class ScriptedConfig : TestConfig
        {
            public readonly ScriptsCollection<Script> Scripts = new ScriptsCollection<Script>();
            /// <summary>
            /// Returning the real collection lets the script tool find, start and stop scripts on
            /// these options.
            /// </summary>
            protected override IScriptsCollection HostScripts => Scripts;
        }

        [Fact]
        public async Task AScriptIsStartedAndStoppedByName()
        {
            var registry = new AccountRegistry();
            McpServiceLocator.UseRegistry(registry);
            var options = new ScriptedConfig();
            var account = new AccountRuntime { options = options };
            registry.Add(account);
            // Starting the script runs its top-level code, which sets isAttacking. Its OnEnter
            // handler would set isWaitingPl only while the script is running.
            options.Scripts.AddSafe(new Script { Name = "farm", context = account, Source = "context.isAttacking = true; function OnEnter() { context.isWaitingPl = true; }" });

            // The script is found by name regardless of case.
            Assert.False((await ToolAsync("manage_account_scripts", new { action = "start", script_name = "FARM" })).IsError);
            Assert.True(account.isAttacking);
            Assert.False((await ToolAsync("manage_account_scripts", new { action = "stop", script_name = "farm" })).IsError);
            options.Scripts.notify("OnEnter");
            // After stop, an OnEnter notification no longer reaches the script.
            Assert.False(account.isWaitingPl);
            Assert.Equal("The account has no script named 'fish'.", (await ToolAsync("manage_account_scripts", new { action = "start", script_name = "fish" })).Text);
            account.Dispose();
        }

        [Fact]
        public void TheInternalCommandsStartCombatAndTargetElseAreUnknown()
        {
            using var account = new AccountRuntime();
            account.CreaturesList.AddSafe(new Entities.L2Entity { Name = "Wolf" });
            // Surrounding spaces are ignored. The /target command then matches a creature in
            // CreaturesList by name regardless of case.
            account.ProcessInternalClientCommands(" /startcombat ");
            account.ProcessInternalClientCommands("/target wolf");
            Assert.Equal((true, "Wolf"), (account.isInCombat, account.targetCrt.Name));
            // A target with no matching creature throws InvalidOperationException, while an
            // unknown command throws ArgumentException whose message names it.
            Assert.Throws<InvalidOperationException>(() => account.ProcessInternalClientCommands("/target Bear"));
            Assert.Equal("Unknown command: /sit", Assert.Throws<ArgumentException>(() => account.ProcessInternalClientCommands("/sit")).Message);
        }

        [Fact]
        public async Task ProtocolFaultsAreJsonRpcErrors()
        {
            // These are the standard JSON-RPC 2.0 codes. An unknown tool and arguments sent as an
            // array instead of an object are invalid params (-32602), and an unknown method gives
            // -32601.
            Assert.Equal(-32602, (int)(await CallAsync("tools/call", new { name = "nope", arguments = new { } }))["error"]["code"]);
            Assert.Equal(-32602, (int)(await CallAsync("tools/call", new { name = "run_bot_automation", arguments = new[] { 1 } }))["error"]["code"]);
            Assert.Equal(-32601, (int)(await CallAsync("resources/list", new { }))["error"]["code"]);
            // Truncated JSON is a parse error (-32700), and a jsonrpc version other than "2.0" is
            // an invalid request (-32600).
            Assert.Equal(-32700, (int)(await PostAsync("{\"jsonrpc\":")).Reply["error"]["code"]);
            Assert.Equal(-32600, (int)(await PostAsync("{\"jsonrpc\":\"1.0\",\"id\":1,\"method\":\"ping\"}")).Reply["error"]["code"]);
            // A request that carries a foreign Origin header is refused with 403, whatever its
            // body.
            Assert.Equal(HttpStatusCode.Forbidden, (await PostAsync("{}", "http://example.invalid")).Status);
            // Only POST is served on /mcp, so GET gets 405.
            Assert.Equal(HttpStatusCode.MethodNotAllowed, (await _http.GetAsync("http://127.0.0.1:" + _server.Port + "/mcp")).StatusCode);
        }

        /// <summary>
        /// The rows show the rules. 1.5 is no integer but 2.0 is one. Paths into arrays read like
        /// steps[0].play. A property whose type name is unknown, or that the schema does not list,
        /// passes unchecked.
        /// </summary>
        [Theory]
        [InlineData("{'times':1.5}", "Argument 'times' must be an integer.")]
        [InlineData("{'text':5}", "Argument 'text' must be a string.")]
        [InlineData("{'steps':{}}", "Argument 'steps' must be an array.")]
        [InlineData("{'steps':[{'play':'yes'}]}", "Argument 'steps[0].play' must be a boolean.")]
        [InlineData("{'steps':[{'play':true,'options':[]}]}", "Argument 'steps[0].options' must be an object.")]
        [InlineData("{'steps':[{'options':{}}]}", "Missing required argument 'steps[0].play'.")]
        [InlineData("{'text':'a','times':2.0,'steps':[{'play':true,'options':{}}],'hidden':[1],'other':1}", null)]
        public void ArgumentsAreCheckedAgainstTheSchemaTypes(string args, string fault)
        {
            Dictionary<string, object> Type(string type) => new Dictionary<string, object> { ["type"] = type };
            // Define takes a tool name and a dictionary holding its inputSchema. Validate returns
            // null when the arguments fit, or else the first fault as text.
            var definition = McpToolContract.Define("t", new Dictionary<string, object>
            {
                ["inputSchema"] = new Dictionary<string, object>
                {
                    ["type"] = "object",
                    ["properties"] = new Dictionary<string, object>
                    {
                        ["text"] = Type("string"),
                        ["times"] = Type("integer"),
                        ["hidden"] = Type("money"),     // a type name it does not know
                        ["steps"] = new Dictionary<string, object>
                        {
                            ["type"] = "array",
                            ["items"] = new Dictionary<string, object>
                            {
                                ["type"] = "object",
                                ["properties"] = new Dictionary<string, object> { ["play"] = Type("boolean"), ["options"] = Type("object") },
                                ["required"] = new List<object> { "play" },
                            },
                        },
                    },
                },
            });

            // Top-level values arrive plain and nested ones as Newtonsoft tokens, as a JSON decoder leaves them.
            Assert.Equal(fault, McpToolContract.Validate(definition, JObject.Parse(args).ToObject<Dictionary<string, object>>()));
        }
    }
}

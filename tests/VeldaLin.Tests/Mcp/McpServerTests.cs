using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VeldaLin.Core.Mcp;
using VeldaLin.Mcp.Tools;
using Xunit;

namespace VeldaLin.Tests.Mcp
{
    public sealed class McpServerTests : IDisposable
    {
        // Only to exercise the server until the project's tools are in the build: one required text, one integer.
        private sealed class RepeatTool : IMcpTool
        {
            public int Runs;
            public string Name => "repeat";

            public Dictionary<string, object> GetDefinition() => McpToolContract.Define(Name, new Dictionary<string, object>
            {
                ["inputSchema"] = new Dictionary<string, object>
                {
                    ["type"] = "object",
                    ["properties"] = new Dictionary<string, object>
                    {
                        ["text"] = new Dictionary<string, object> { ["type"] = "string" },
                        ["times"] = new Dictionary<string, object> { ["type"] = "integer" },
                    },
                    ["required"] = new List<object> { "text" },
                },
            });

            public Task<Dictionary<string, object>> ExecuteAsync(Dictionary<string, object> args)
            {
                Runs++;
                string text = McpToolHelpers.GetString(args, "text", null);
                return Task.FromResult(McpToolHelpers.OkContent(string.Concat(Enumerable.Repeat(text, McpToolHelpers.GetInt(args, "times", 1)))));
            }
        }

        private readonly McpServer _server = new McpServer();
        private readonly RepeatTool _tool = new RepeatTool();
        private readonly HttpClient _http = new HttpClient();

        public McpServerTests()
        {
            _server.Register(_tool);
            _server.Start(0);
        }

        public void Dispose()
        {
            _server.Dispose();
            _http.Dispose();
        }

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
            return (await PostAsync(JsonConvert.SerializeObject(new { jsonrpc = "2.0", id = 7, method, @params = parameters }))).Reply;
        }

        [Fact]
        public async Task AClientInitializesListsTheToolsAndCallsOne()
        {
            JObject init = await CallAsync("initialize", new { protocolVersion = "2025-03-26", capabilities = new { }, clientInfo = new { name = "t", version = "1" } });
            Assert.Equal(7, (int)init["id"]);
            Assert.Equal("2025-03-26", (string)init["result"]["protocolVersion"]);
            Assert.NotNull(init["result"]["capabilities"]["tools"]);
            Assert.Equal("VeldaLin", (string)init["result"]["serverInfo"]["name"]);

            var initialized = await PostAsync("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}");
            Assert.Equal(HttpStatusCode.Accepted, initialized.Status);
            Assert.Null(initialized.Reply);

            JObject list = await CallAsync("tools/list", new { });
            Assert.True(JToken.DeepEquals(new JArray(JToken.FromObject(_tool.GetDefinition())), list["result"]["tools"]));
            Assert.Equal("repeat", (string)list["result"]["tools"][0]["name"]);        // Define names the tool

            JObject call = await CallAsync("tools/call", new { name = "repeat", arguments = new { text = "ab", times = 2 } });
            Assert.False((bool)call["result"]["isError"]);
            Assert.Equal("abab", (string)call["result"]["content"][0]["text"]);
        }

        [Fact]
        public async Task AMissingRequiredArgumentIsRefusedBeforeTheToolRuns()
        {
            JObject call = await CallAsync("tools/call", new { name = "repeat", arguments = new { times = 2 } });
            Assert.True((bool)call["result"]["isError"]);
            Assert.Equal("Missing required argument 'text'.", (string)call["result"]["content"][0]["text"]);
            Assert.Equal(0, _tool.Runs);
        }

        [Fact]
        public async Task ProtocolFaultsAreJsonRpcErrors()
        {
            Assert.Equal(-32602, (int)(await CallAsync("tools/call", new { name = "nope", arguments = new { } }))["error"]["code"]);
            Assert.Equal(-32602, (int)(await CallAsync("tools/call", new { name = "repeat", arguments = new[] { 1 } }))["error"]["code"]);
            Assert.Equal(-32601, (int)(await CallAsync("resources/list", new { }))["error"]["code"]);
            Assert.Equal(-32700, (int)(await PostAsync("{\"jsonrpc\":")).Reply["error"]["code"]);
            Assert.Equal(-32600, (int)(await PostAsync("{\"jsonrpc\":\"1.0\",\"id\":1,\"method\":\"ping\"}")).Reply["error"]["code"]);
            Assert.Equal(HttpStatusCode.Forbidden, (await PostAsync("{}", "http://example.invalid")).Status);
            Assert.Equal(HttpStatusCode.MethodNotAllowed, (await _http.GetAsync("http://127.0.0.1:" + _server.Port + "/mcp")).StatusCode);
            Assert.Equal(0, _tool.Runs);
        }

        [Theory]
        [InlineData("{'text':'a','times':1.5}", "Argument 'times' must be an integer.")]
        [InlineData("{'text':5}", "Argument 'text' must be a string.")]
        [InlineData("{'text':'a','steps':{}}", "Argument 'steps' must be an array.")]
        [InlineData("{'text':'a','steps':[{'play':'yes'}]}", "Argument 'steps[0].play' must be a boolean.")]
        [InlineData("{'text':'a','steps':[{'play':true,'options':[]}]}", "Argument 'steps[0].options' must be an object.")]
        [InlineData("{'text':'a','steps':[{'options':{}}]}", "Missing required argument 'steps[0].play'.")]
        [InlineData("{'text':'a','times':2.0,'steps':[{'play':true,'options':{}}],'hidden':[1],'other':1}", null)]
        public void ArgumentsAreCheckedAgainstTheSchemaTypes(string args, string fault)
        {
            var step = new Dictionary<string, object>
            {
                ["type"] = "object",
                ["properties"] = new Dictionary<string, object>
                {
                    ["play"] = new Dictionary<string, object> { ["type"] = "boolean" },
                    ["options"] = new Dictionary<string, object> { ["type"] = "object" },
                },
                ["required"] = new List<object> { "play" },
            };
            var definition = new RepeatTool().GetDefinition();
            var properties = (Dictionary<string, object>)((Dictionary<string, object>)definition["inputSchema"])["properties"];
            properties["steps"] = new Dictionary<string, object> { ["type"] = "array", ["items"] = step };
            properties["hidden"] = new Dictionary<string, object> { ["type"] = Tw.D(6985, 16817) };    // a type name it does not know

            // Top-level values arrive plain and nested ones as Newtonsoft tokens, as a JSON decoder leaves them.
            Assert.Equal(fault, McpToolContract.Validate(definition, JObject.Parse(args).ToObject<Dictionary<string, object>>()));
        }
    }
}

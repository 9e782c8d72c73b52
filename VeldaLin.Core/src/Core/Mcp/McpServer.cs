/*
 * The MCP server: JSON-RPC 2.0 over HTTP POST on 127.0.0.1 (the streamable HTTP transport, plain
 * JSON replies, no event streams). It answers initialize, ping, tools/list (each registered tool's
 * definition) and tools/call (the tool runs with the arguments, checking them against its own input
 * schema, and its content dictionary is the result; a refused or failed call is error content).
 * Notifications such as notifications/initialized get 202 and no body. Bad JSON, a malformed
 * request, an unknown method and an unknown tool are JSON-RPC errors. A request from a web page of
 * another host (an Origin header that is not loopback) is refused with 403.
 *
 * The HTTP side is a small HTTP/1.1 reader on a TcpListener bound to 127.0.0.1, one request a
 * connection: HttpListener on Windows needs a URL reservation for a 127.0.0.1 prefix, and its
 * "localhost" prefix refuses requests addressed to 127.0.0.1.
 */
namespace VeldaLin.Core.Mcp
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using VeldaLin.Mcp.Tools;

    public sealed class McpServer : IDisposable
    {
        /// <summary>Answered when the client names no protocol version.</summary>
        public const string ProtocolVersion = "2025-06-18";

        private readonly List<IMcpTool> _tools = new List<IMcpTool>();
        private TcpListener _listener;

        /// <summary>The port listened on; the one chosen by the system when Start was given 0.</summary>
        public int Port { get; private set; }

        /// <summary>Tools are listed in the order registered; a name may be registered once.</summary>
        public void Register(IMcpTool tool)
        {
            if (tool == null)
                throw new ArgumentNullException(nameof(tool));
            lock (_tools)
            {
                if (FindTool(tool.Name) != null)
                    throw new InvalidOperationException("A tool named '" + tool.Name + "' is already registered.");
                _tools.Add(tool);
            }
        }

        public void Start(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            if (Interlocked.CompareExchange(ref _listener, listener, null) != null)
                throw new InvalidOperationException("The MCP server is already running.");
            try
            {
                listener.Start();
            }
            catch
            {
                _listener = null;
                throw;
            }
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            _ = AcceptAsync(listener);
        }

        public void Stop()
        {
            Interlocked.Exchange(ref _listener, null)?.Stop();
        }

        public void Dispose()
        {
            Stop();
        }

        private async Task AcceptAsync(TcpListener listener)
        {
            while (_listener == listener)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    // Stop ends the wait with an exception; any other failure waits for the next client.
                    continue;
                }
                _ = ServeAsync(client);
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    await ServeRequestAsync(stream).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
                {
                    // The client went away; there is no one to answer.
                }
            }
        }

        private async Task ServeRequestAsync(NetworkStream stream)
        {
            // The head: read until the blank line; what follows it is the start of the body.
            var received = new MemoryStream();
            var buffer = new byte[8192];
            int headEnd;
            while ((headEnd = IndexOfBlankLine(received)) < 0)
            {
                int read = await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                if (read == 0)
                    return;
                received.Write(buffer, 0, read);
            }

            string[] lines = Encoding.ASCII.GetString(received.GetBuffer(), 0, headEnd).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string method = lines[0].Split(' ')[0];
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in lines.Skip(1))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                    headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }

            string origin;
            if (headers.TryGetValue("Origin", out origin) && !(Uri.TryCreate(origin, UriKind.Absolute, out Uri originUri) && originUri.IsLoopback))
            {
                await RespondAsync(stream, 403, "Forbidden", null).ConfigureAwait(false);
                return;
            }
            if (method != "POST")
            {
                await RespondAsync(stream, 405, "Method Not Allowed", null).ConfigureAwait(false);
                return;
            }
            string lengthText;
            int length;
            if (!headers.TryGetValue("Content-Length", out lengthText) || !int.TryParse(lengthText, out length) || length < 0)
            {
                await RespondAsync(stream, 411, "Length Required", null).ConfigureAwait(false);
                return;
            }
            string expect;
            if (headers.TryGetValue("Expect", out expect) && string.Equals(expect, "100-continue", StringComparison.OrdinalIgnoreCase))
                await WriteAsync(stream, "HTTP/1.1 100 Continue\r\n\r\n").ConfigureAwait(false);

            var body = new byte[length];
            int have = Math.Min(length, (int)received.Length - headEnd - 4);
            Array.Copy(received.GetBuffer(), headEnd + 4, body, 0, have);
            while (have < length)
            {
                int read = await stream.ReadAsync(body, have, length - have).ConfigureAwait(false);
                if (read == 0)
                    return;
                have += read;
            }

            string reply = await HandleAsync(Encoding.UTF8.GetString(body)).ConfigureAwait(false);
            if (reply == null)
                await RespondAsync(stream, 202, "Accepted", null).ConfigureAwait(false);
            else
                await RespondAsync(stream, 200, "OK", reply).ConfigureAwait(false);
        }

        /// <summary>One JSON-RPC message in, the reply out; null for a notification.</summary>
        private async Task<string> HandleAsync(string body)
        {
            JToken message;
            try
            {
                message = ParseJson(body);
            }
            catch (JsonException)
            {
                return Error(null, -32700, "Parse error");
            }

            var request = message as JObject;
            string method = Text(request?["method"]);
            JToken id = request?["id"];
            if (request == null || Text(request["jsonrpc"]) != "2.0" || method == null)
                return Error(id, -32600, "Invalid Request");
            try
            {
                return await DispatchAsync(method, request["params"] as JObject, id).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return id == null ? null : Error(id, -32603, "Internal error: " + ex.Message);
            }
        }

        private async Task<string> DispatchAsync(string method, JObject parameters, JToken id)
        {
            JToken result;
            switch (method)
            {
                case "initialize":
                    result = new JObject
                    {
                        // The server speaks only what all versions share (tools over POST), so it
                        // answers with the version the client asks for.
                        ["protocolVersion"] = Text(parameters?["protocolVersion"]) ?? ProtocolVersion,
                        ["capabilities"] = new JObject { ["tools"] = new JObject() },
                        ["serverInfo"] = new JObject { ["name"] = "VeldaLin", ["version"] = typeof(McpServer).Assembly.GetName().Version.ToString() },
                    };
                    break;
                case "ping":
                    result = new JObject();
                    break;
                case "tools/list":
                    IMcpTool[] tools;
                    lock (_tools)
                        tools = _tools.ToArray();
                    result = new JObject { ["tools"] = new JArray(tools.Select(t => JToken.FromObject(t.GetDefinition()))) };
                    break;
                case "tools/call":
                    string name = Text(parameters?["name"]);
                    IMcpTool tool;
                    lock (_tools)
                        tool = FindTool(name);
                    if (tool == null)
                        return id == null ? null : Error(id, -32602, "Unknown tool: " + name);
                    JToken arguments = parameters["arguments"];
                    if (arguments != null && arguments.Type != JTokenType.Object && arguments.Type != JTokenType.Null)
                        return id == null ? null : Error(id, -32602, "The arguments must be an object.");
                    result = JToken.FromObject(await CallAsync(tool, McpToolHelpers.Plain(arguments) as Dictionary<string, object> ?? new Dictionary<string, object>()).ConfigureAwait(false));
                    break;
                default:
                    // Notifications (notifications/initialized and the others) need no answer.
                    return id == null ? null : Error(id, -32601, "Method not found: " + method);
            }
            return id == null ? null : new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result }.ToString(Formatting.None);
        }

        private static async Task<Dictionary<string, object>> CallAsync(IMcpTool tool, Dictionary<string, object> args)
        {
            try
            {
                return await tool.ExecuteAsync(args).ConfigureAwait(false) ?? McpToolHelpers.ErrorContent("The tool returned no result.");
            }
            catch (Exception ex)
            {
                return McpToolHelpers.ErrorContent(ex.Message);
            }
        }

        /// <summary>Call only under the lock of _tools.</summary>
        private IMcpTool FindTool(string name)
        {
            return _tools.FirstOrDefault(t => t.Name == name);
        }

        /// <summary>One value and nothing after it; text that looks like a date stays text.</summary>
        private static JToken ParseJson(string body)
        {
            using (var reader = new JsonTextReader(new StringReader(body)) { DateParseHandling = DateParseHandling.None })
            {
                JToken token = JToken.ReadFrom(reader);
                if (reader.Read())
                    throw new JsonReaderException("Text after the JSON value.");
                return token;
            }
        }

        private static string Text(JToken token)
        {
            return token != null && token.Type == JTokenType.String ? (string)token : null;
        }

        private static string Error(JToken id, int code, string message)
        {
            return new JObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = id ?? JValue.CreateNull(),
                ["error"] = new JObject { ["code"] = code, ["message"] = message },
            }.ToString(Formatting.None);
        }

        private static int IndexOfBlankLine(MemoryStream received)
        {
            byte[] data = received.GetBuffer();
            for (int i = 0; i + 3 < received.Length; i++)
            {
                if (data[i] == '\r' && data[i + 1] == '\n' && data[i + 2] == '\r' && data[i + 3] == '\n')
                    return i;
            }
            return -1;
        }

        private static async Task RespondAsync(NetworkStream stream, int status, string reason, string json)
        {
            byte[] body = json == null ? new byte[0] : Encoding.UTF8.GetBytes(json);
            string head = "HTTP/1.1 " + status + " " + reason + "\r\n"
                + (json == null ? string.Empty : "Content-Type: application/json\r\n")
                + "Content-Length: " + body.Length + "\r\nConnection: close\r\n\r\n";
            await WriteAsync(stream, head).ConfigureAwait(false);
            await stream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
        }

        private static Task WriteAsync(NetworkStream stream, string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            return stream.WriteAsync(data, 0, data.Length);
        }
    }
}

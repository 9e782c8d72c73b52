/*
 * One tool that the MCP server lists and calls. Definitions, arguments and results are plain
 * dictionaries in the shapes of the MCP messages: a definition has "name", "description" and
 * "inputSchema"; a result has "content" and "isError".
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace VeldaLin.Mcp.Tools
{
    public interface IMcpTool
    {
        string Name { get; }

        Dictionary<string, object> GetDefinition();

        Task<Dictionary<string, object>> ExecuteAsync(Dictionary<string, object> args);
    }
}

/*
 * Serves MCP requests as JSON-RPC 2.0 over the process's standard input and output, one JSON
 * message per line. Run builds a server over a workspace and blocks on RunAsync, which reads lines
 * until input closes and hands each non-blank line to ProcessMessageAsync. ProcessMessageAsync
 * parses the request, dispatches by method name to the initialize, tool and resource handlers, and
 * wraps the result or any exception in a serialized response. Tool calls go to McpToolHandlers,
 * and file access goes through the McpWorkspace that both this class and the handlers share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace prisara.Mcp
{
    /// <summary>
    /// JSON-RPC 2.0 over standard stdin/stdout MCP Server.
    /// </summary>
    public class McpServer
    {
        /// <summary>
        /// Holds the workspace root and read-only flag; the tool handlers are built over this same
        /// instance in the constructor.
        /// </summary>
        private readonly McpWorkspace _workspace;
        private readonly McpToolHandlers _toolHandlers;
        private bool _isInitialized;

        public McpServer(string workspaceDir, bool isReadOnly = false)
        {
            _workspace = new McpWorkspace(workspaceDir, isReadOnly);
            _toolHandlers = new McpToolHandlers(_workspace);
        }

        /// <summary>
        /// Blocks synchronously on RunAsync, so it returns only after standard input is closed.
        /// </summary>
        public static void Run(string workspaceDir, bool isReadOnly = false)
        {
            var server = new McpServer(workspaceDir, isReadOnly);
            server.RunAsync().GetAwaiter().GetResult();
        }

        public async System.Threading.Tasks.Task RunAsync()
        {
            // Force UTF-8 encoding for stdin/stdout PIPE communications
            try
            {
                // A failed encoding setter is ignored so the server can still start; the reader
                // and writer below set UTF-8 on their own in any case.
                Console.InputEncoding = Encoding.UTF8;
            }
            catch { }

            try
            {
                // Write UTF-8 without BOM to prevent JSON parsing issue
                Console.OutputEncoding = new UTF8Encoding(false);
            }
            catch { }

            // Log to stderr only (so it doesn't break JSON-RPC on stdout)
            try
            {
                Console.Error.WriteLine($"[prisara-mcp] Server started. Workspace: '{_workspace.RootDirectory}', ReadOnly: {_workspace.IsReadOnly}");
            }
            catch { }

            // These wrap the raw standard streams with explicit UTF-8 (no BOM on output),
            // independent of the Console encoding settings above.
            using (var reader = new StreamReader(Console.OpenStandardInput(), Encoding.UTF8))
            using (var writer = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)))
            {
                // Each reply line is pushed out as soon as it is written, so a client waiting on a
                // response is not left behind a partly filled buffer.
                writer.AutoFlush = true;

                while (true)
                {
                    // Requests are handled strictly one at a time: the next line is not read until
                    // the current reply has been written.
                    string line = await reader.ReadLineAsync();
                    if (line == null) break; // Pipe closed

                    // Surrounding whitespace is dropped, and blank lines are skipped rather than
                    // being reported as parse errors.
                    line = line.Trim();
                    if (string.IsNullOrEmpty(line)) continue;

                    // A null or empty string means no reply is due, as for a notification, so
                    // nothing is written.
                    string response = await ProcessMessageAsync(line);
                    if (!string.IsNullOrEmpty(response))
                    {
                        await writer.WriteLineAsync(response);
                    }
                }
            }

            Console.Error.WriteLine("[prisara-mcp] Server stopped.");
        }

        /// <summary>
        /// Turns one JSON line into one serialized response, or null when none is due. Unparseable
        /// JSON gives a parse error and a missing method an invalid-request error, both with a null
        /// id because the request id is unknown. An unknown method gives method-not-found, and an
        /// exception from a handler gives an internal error carrying its message. Example:
        /// {"id":3,"method":"ping"} yields an empty-object result with id 3.
        /// </summary>
        private async System.Threading.Tasks.Task<string> ProcessMessageAsync(string jsonLine)
        {
            JsonRpcRequest request;
            try
            {
                request = JsonConvert.DeserializeObject<JsonRpcRequest>(jsonLine);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[prisara-mcp] JSON Parse error: " + ex.Message);
                return JsonConvert.SerializeObject(new JsonRpcResponse
                {
                    Id = null,
                    Error = JsonRpcError.ParseError(ex.Message)
                }, Formatting.None);
            }

            // This check runs before Id is read, so these error replies are sent even when the
            // message had no id.
            if (request == null || string.IsNullOrEmpty(request.Method))
            {
                return JsonConvert.SerializeObject(new JsonRpcResponse
                {
                    Id = null,
                    Error = JsonRpcError.InvalidRequest("Missing method")
                }, Formatting.None);
            }

            // Notifications have no ID
            bool isNotification = request.Id == null;

            try
            {
                object result = null;

                // Method names are matched exactly and case-sensitively.
                switch (request.Method)
                {
                    case "initialize":
                        // HandleInitialize ignores the client's params, so this reply is the same
                        // on every call.
                        result = HandleInitialize(request.Params as JObject);
                        _isInitialized = true;
                        break;

                    case "notifications/initialized":
                        return null; // Notification, no response

                    case "ping":
                        result = new { };
                        break;

                    case "tools/list":
                        result = new { tools = _toolHandlers.GetToolDefinitions() };
                        break;

                    case "tools/call":
                        result = await HandleToolCallAsync(request.Params as JObject);
                        break;

                    case "resources/list":
                        result = HandleResourceList();
                        break;

                    case "resources/read":
                        result = HandleResourceRead(request.Params as JObject);
                        break;

                    default:
                        // An unknown method sent without an id is dropped silently instead of
                        // getting an error reply.
                        if (isNotification)
                        {
                            return null;
                        }
                        return JsonConvert.SerializeObject(new JsonRpcResponse
                        {
                            Id = request.Id,
                            Error = JsonRpcError.MethodNotFound(request.Method)
                        }, Formatting.None);
                }

                // A known method sent without an id still runs its handler, so a tools/call does
                // execute, but its result is discarded.
                if (isNotification)
                {
                    return null;
                }

                return JsonConvert.SerializeObject(new JsonRpcResponse
                {
                    Id = request.Id,
                    Result = result
                }, Formatting.None);
            }
            catch (Exception ex)
            {
                // The full exception, with its stack trace, goes to stderr; the client sees only
                // ex.Message.
                Console.Error.WriteLine($"[prisara-mcp] Error processing method '{request.Method}': {ex}");
                if (isNotification) return null;

                return JsonConvert.SerializeObject(new JsonRpcResponse
                {
                    Id = request.Id,
                    Error = JsonRpcError.InternalError(ex.Message)
                }, Formatting.None);
            }
        }

        /// <summary>
        /// Ignores its parameter and advertises a fixed protocol version, default capabilities, and
        /// this server's name and version.
        /// </summary>
        private McpInitializeResult HandleInitialize(JObject p)
        {
            return new McpInitializeResult
            {
                ProtocolVersion = "2024-11-05",
                Capabilities = new McpServerCapabilities(),
                ServerInfo = new McpImplementation
                {
                    Name = "prisara-mcp",
                    Version = "1.67"
                }
            };
        }

        /// <summary>
        /// Missing params or an empty tool name become a tool-level error result, which is sent as
        /// a normal JSON-RPC result and not as a JSON-RPC error. A missing or non-object
        /// "arguments" value becomes an empty object.
        /// </summary>
        private async System.Threading.Tasks.Task<McpCallToolResult> HandleToolCallAsync(JObject p)
        {
            if (p == null)
            {
                return McpCallToolResult.Error("Missing call parameters.");
            }

            string toolName = p["name"]?.ToString();
            JObject args = p["arguments"] as JObject ?? new JObject();

            if (string.IsNullOrEmpty(toolName))
            {
                return McpCallToolResult.Error("Tool name is required.");
            }

            return await _toolHandlers.CallToolAsync(toolName, args);
        }

        private object HandleResourceList()
        {
            // Return available files in the workspace as resources
            var files = _workspace.ListFiles(null, "*.pdf", true);
            var list = new List<McpResource>();
            foreach (var file in files)
            {
                string relative = _workspace.GetRelativePath(file.FullName);
                list.Add(new McpResource
                {
                    Uri = "file:///" + relative.Replace('\\', '/'),
                    Name = file.Name,
                    Description = $"PDF File ({file.Length / 1024} KB)",
                    MimeType = "application/pdf"
                });
            }

            return new { resources = list };
        }

        /// <summary>
        /// Reverses the URI form that HandleResourceList produces and resolves the result through
        /// the workspace. Only .txt, .csv and .xml files are returned, read as UTF-8; .csv is
        /// labelled text/csv and the other two text/plain. A PDF listed by resources/list raises
        /// NotSupportedException here. Every failure is thrown, and ProcessMessageAsync turns it
        /// into an internal error.
        /// </summary>
        private object HandleResourceRead(JObject p)
        {
            string uri = p?["uri"]?.ToString();
            if (string.IsNullOrEmpty(uri))
            {
                throw new ArgumentException("URI is required.");
            }

            string relative = uri.Replace("file:///", "").Replace('/', Path.DirectorySeparatorChar);
            string fullPath = _workspace.ResolveAndValidatePath(relative, false);

            if (!File.Exists(fullPath))
            {
                throw new FileNotFoundException("Resource not found: " + relative);
            }

            // The extension is lowercased, so "NOTES.TXT" also matches the text branch.
            string ext = Path.GetExtension(fullPath).ToLowerInvariant();
            if (ext == ".txt" || ext == ".csv" || ext == ".xml")
            {
                string text = File.ReadAllText(fullPath, Encoding.UTF8);
                var content = new McpResourceContent
                {
                    Uri = uri,
                    MimeType = ext == ".csv" ? "text/csv" : "text/plain",
                    Text = text
                };
                return new McpReadResourceResult { Contents = { content } };
            }

            throw new NotSupportedException($"Direct read of '{ext}' as text resource is not supported. Use PDF tools instead.");
        }
    }
}

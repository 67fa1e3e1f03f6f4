/*
 * Hosts the same MCP JSON-RPC methods over local HTTP using the Server-Sent Events transport.
 * Start binds an HttpListener on localhost, trying up to ten consecutive ports, and runs a listen
 * loop that hands each request to HandleRequestAsync on the thread pool. A GET /sse opens a
 * long-lived event stream, registers its writer in _sessions under a new session id and announces
 * the POST URL for that session. Each POST to that URL is answered at once with 202, and its
 * JSON-RPC reply is later written as an event on the matching stream. Requests with a non-loopback
 * Origin header are refused, and GET / serves an HTML status page.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace prisara.Mcp
{
    /// <summary>
    /// Local HTTP Server-Sent Events (SSE) MCP Server listening on 127.0.0.1:9876.
    /// </summary>
    public class McpSseServer
    {
        /// <summary>
        /// This is the port tried first when a non-positive port is requested.
        /// </summary>
        public const int DefaultPort = 9876;

        private readonly McpWorkspace _workspace;
        private readonly McpToolHandlers _toolHandlers;
        /// <summary>
        /// Port probing begins here; the port actually bound may be higher and is kept in
        /// _actualPort.
        /// </summary>
        private readonly int _requestedPort;
        
        private HttpListener _listener;
        private CancellationTokenSource _cts;
        /// <summary>
        /// Holds the open SSE streams keyed by session id. An entry is added when a client connects
        /// to /sse and removed when that stream ends, and POST handlers look up their reply stream
        /// here. Connects, disconnects and posts run on different pool threads, hence the
        /// concurrent dictionary.
        /// </summary>
        private readonly ConcurrentDictionary<string, StreamWriter> _sessions = new ConcurrentDictionary<string, StreamWriter>();

        /// <summary>
        /// Start sets this on success; Stop clears it only if it still refers to this server.
        /// </summary>
        public static McpSseServer Instance { get; private set; }
        public bool IsRunning { get; private set; }
        /// <summary>
        /// Stays zero until Start binds, so SseUrl and StatusUrl mean something only after a
        /// successful Start.
        /// </summary>
        private int _actualPort;
        public int ActualPort => _actualPort;
        public string SseUrl => $"http://localhost:{_actualPort}/sse";
        public string StatusUrl => $"http://localhost:{_actualPort}/";

        public string WorkspaceDir => _workspace != null ? _workspace.RootDirectory : null;
        public bool IsReadOnly => _workspace != null && _workspace.IsReadOnly;

        public McpSseServer(string workspaceDir, int port = DefaultPort, bool isReadOnly = false)
        {
            // Example: port 0 or -1 falls back to 9876.
            _requestedPort = port > 0 ? port : DefaultPort;
            _workspace = new McpWorkspace(workspaceDir, isReadOnly);
            _toolHandlers = new McpToolHandlers(_workspace);
        }

        public static void Run(string workspaceDir, int port = DefaultPort, bool isReadOnly = false)
        {
            var server = new McpSseServer(workspaceDir, port, isReadOnly);
            server.StartAndBlock();
        }

        /// <summary>
        /// Starts the server, prints its settings, then blocks the calling thread on the listen
        /// loop until Stop cancels it (Ctrl+C here) or the listener stops listening. If binding
        /// fails, it prints the error and returns at once.
        /// </summary>
        public void StartAndBlock()
        {
            if (!Start(out string error))
            {
                Console.Error.WriteLine(error);
                return;
            }

            Console.WriteLine();
            Console.WriteLine("=================================================================");
            Console.WriteLine(" [prisara] MCP Local SSE Server is Running!");
            Console.WriteLine($"   * Port          : {_actualPort}");
            Console.WriteLine($"   * SSE Endpoint  : http://localhost:{_actualPort}/sse");
            Console.WriteLine($"   * Status Page   : http://localhost:{_actualPort}/");
            Console.WriteLine($"   * Workspace Dir : '{_workspace.RootDirectory}'");
            Console.WriteLine($"   * ReadOnly Mode : {_workspace.IsReadOnly}");
            Console.WriteLine($"   * OCR Engine    : " + (TesseractRunner.IsInstalled ? "Tesseract OCR (高精度)" : "Windows Media OCR"));
            Console.WriteLine("=================================================================");
            Console.WriteLine(" Press Ctrl+C to stop server.");
            Console.WriteLine();

            // Hook cancellation
            try
            {
                // Setting e.Cancel keeps Ctrl+C from ending the process outright, so Stop can
                // cancel and close the listener, which ends the blocking loop below and lets this
                // method return.
                Console.CancelKeyPress += (s, e) =>
                {
                    e.Cancel = true;
                    Stop();
                };
            }
            catch { }

            ListenLoopAsync(_cts.Token).GetAwaiter().GetResult();
        }

        public bool Start(out string errorMessage)
        {
            errorMessage = null;
            if (IsRunning) return true;

            // A fresh token source is made on each start, because a cancelled one cannot be reset.
            _cts = new CancellationTokenSource();
            _listener = new HttpListener();

            int currentPort = _requestedPort;
            bool successfullyBound = false;

            for (int i = 0; i < 10; i++)
            {
                try
                {
                    // Each attempt needs a fresh listener with its own prefixes for that port; the
                    // first uses the one made above.
                    if (i > 0) _listener = new HttpListener();
                    _listener.Prefixes.Add($"http://localhost:{currentPort}/");
                    _listener.Prefixes.Add($"http://127.0.0.1:{currentPort}/");
                    _listener.Start();
                    _actualPort = currentPort;
                    successfullyBound = true;
                    break;
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is System.Net.Sockets.SocketException)
                {
                    // A port already in use or access denied moves on to the next port: Windows
                    // throws HttpListenerException, Mono SocketException. Any other exception propagates.
                    // The failed listener is closed before the next is made.
                    _listener.Close();
                    currentPort++; // Increment until bound
                    continue;
                }
            }

            // Only the two listed exception types reach this point; any other bind exception has
            // already left the method.
            if (!successfullyBound)
            {
                errorMessage = $"Failed to bind to any port starting from {_requestedPort}.";
                return false;
            }

            IsRunning = true;
            // Instance is published only after binding succeeds, so it never refers to a server
            // that is not listening.
            Instance = this;

            // Run loop in background
            ListenLoopAsync(_cts.Token);
            return true;
        }

        /// <summary>
        /// Cancels the token that the listen loop and the SSE keep-alive loops check, then stops
        /// and closes the listener. Errors during shutdown are ignored, and IsRunning and Instance
        /// are reset regardless.
        /// </summary>
        public void Stop()
        {
            if (!IsRunning) return;
            try
            {
                _cts?.Cancel();
                _listener?.Stop();
                _listener?.Close();
            }
            catch { }
            finally
            {
                IsRunning = false;
                if (Instance == this) Instance = null;
            }
        }

        /// <summary>
        /// Accepts contexts until cancellation or until the listener stops listening. Each request
        /// is started on the thread pool without being awaited, so a long-lived SSE stream does not
        /// hold up the next accept. An exception after cancellation ends the loop; any other
        /// exception is logged and accepting continues.
        /// </summary>
        private async Task ListenLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested && _listener.IsListening)
            {
                try
                {
                    var context = await _listener.GetContextAsync();
                    // Handle request in thread pool
                    _ = Task.Run(() => HandleRequestAsync(context));
                }
                catch (HttpListenerException) when (ct.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    if (ct.IsCancellationRequested) break;
                    Console.Error.WriteLine("[prisara-mcp-sse] Listener error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Checks the Origin, adds CORS headers and answers preflight requests, then routes by
        /// method and path: GET /sse, POST /messages, GET / or /status, and 404 for anything else.
        /// The path match ignores a trailing slash and letter case, so "/SSE/" reaches the SSE
        /// handler. An exception from a handler is logged and answered with 500 while the response
        /// can still be changed.
        /// </summary>
        private async Task HandleRequestAsync(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;

            string origin = request.Headers["Origin"];
            // A page loaded in a browser from another site sends its own Origin and gets 403 here.
            // Clients that send no Origin at all pass through.
            if (!IsLoopbackOrigin(origin))
            {
                response.StatusCode = 403;
                response.Close();
                return;
            }

            // CORS Headers for all responses
            if (!string.IsNullOrEmpty(origin))
            {
                // The caller's exact origin is echoed rather than "*", and Vary tells caches that
                // the response differs by Origin.
                response.AddHeader("Access-Control-Allow-Origin", origin);
                response.AddHeader("Vary", "Origin");
            }
            response.AddHeader("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            response.AddHeader("Access-Control-Allow-Headers", "Content-Type, Authorization");

            if (request.HttpMethod == "OPTIONS")
            {
                response.StatusCode = 204;
                response.Close();
                return;
            }

            // Example: "/" trims to "" and is put back as "/".
            string path = request.Url.AbsolutePath.TrimEnd('/');
            if (string.IsNullOrEmpty(path)) path = "/";

            try
            {
                response.AddHeader("Access-Control-Allow-Headers", "Content-Type, Accept, Authorization, X-Requested-With");
                response.AddHeader("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                
                if (request.HttpMethod == "OPTIONS")
                {
                    response.StatusCode = 204;
                    response.Close();
                    return;
                }

                if (request.HttpMethod == "GET" && path.Equals("/sse", StringComparison.OrdinalIgnoreCase))
                {
                    await HandleSseConnectAsync(context);
                }
                else if (request.HttpMethod == "POST" && path.Equals("/messages", StringComparison.OrdinalIgnoreCase))
                {
                    await HandlePostMessageAsync(context);
                }
                else if (request.HttpMethod == "GET" && (path == "/" || path.Equals("/status", StringComparison.OrdinalIgnoreCase)))
                {
                    await HandleStatusPageAsync(context);
                }
                else
                {
                    response.StatusCode = 404;
                    using (var sw = new StreamWriter(response.OutputStream, Encoding.UTF8))
                        await sw.WriteAsync("404 Not Found");
                    response.Close();
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[prisara-mcp-sse] Request error: " + ex.Message);
                try
                {
                    response.StatusCode = 500;
                    response.Close();
                }
                catch { }
            }
        }

        private static bool IsLoopbackOrigin(string origin)
        {
            if (string.IsNullOrEmpty(origin)) return true;
            Uri originUri;
            if (!Uri.TryCreate(origin, UriKind.Absolute, out originUri)) return false;
            return originUri.IsLoopback;
        }

        /// <summary>
        /// Opens an SSE stream that lasts as long as the session. The first event, "endpoint",
        /// gives the client the relative URL for its JSON-RPC posts, carrying a new 32-hex-digit
        /// session id. The handler then idles and writes an SSE comment every 15 seconds; a failed
        /// write means the client has gone. On every exit path the session is removed and the
        /// response closed, and later posts for that id get 400.
        /// </summary>
        private async Task HandleSseConnectAsync(HttpListenerContext context)
        {
            var response = context.Response;
            response.StatusCode = 200;
            response.ContentType = "text/event-stream; charset=utf-8";
            response.AddHeader("Cache-Control", "no-cache, no-transform");
            response.AddHeader("Connection", "keep-alive");
            // The stream stays open with no known length, so it is sent chunked.
            response.SendChunked = true;

            string sessionId = Guid.NewGuid().ToString("N");
            var writer = new StreamWriter(response.OutputStream, new UTF8Encoding(false))
            {
                AutoFlush = true
            };

            // The session is registered before the endpoint event goes out, so a client that posts
            // as soon as it receives the URL finds its stream.
            _sessions[sessionId] = writer;
            Console.WriteLine("[prisara-mcp-sse] Client connected to SSE. SessionId: " + sessionId);

            try
            {
                // Send initial endpoint event with a relative URL
                string endpointUrl = $"/messages?sessionId={sessionId}";
                // A blank line ends an SSE event, hence the double newline.
                await writer.WriteAsync($"event: endpoint\ndata: {endpointUrl}\n\n");
                await writer.FlushAsync();

                // Keep alive loop
                while (_listener.IsListening && !_cts.IsCancellationRequested)
                {
                    // This delay does not watch the cancellation token, so after Stop the loop can
                    // take up to 15 seconds to exit. Lines that start with a colon are comments
                    // that SSE clients ignore; writing one reveals a closed client through the
                    // failed write.
                    await Task.Delay(15000);
                    try
                    {
                        // Replies from POSTs write to the same stream; the lock on the writer lets
                        // only one write go at a time.
                        lock (writer) writer.Write(": ping\n\n");
                    }
                    catch
                    {
                        break; // Client disconnected
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[prisara-mcp-sse] SSE session {sessionId} error: " + ex.Message);
            }
            finally
            {
                _sessions.TryRemove(sessionId, out _);
                Console.WriteLine("[prisara-mcp-sse] Client disconnected from SSE. SessionId: " + sessionId);
                try { response.Close(); } catch { }
            }
        }

        /// <summary>
        /// Checks sessionId against the open streams and answers 400 if it is unknown. It then
        /// reads the whole body, answers 202 and closes the HTTP response, and processes the
        /// message on the thread pool. The reply is written as a "message" event on that session's
        /// stream, and the HTTP response never carries the JSON-RPC result. A failure while
        /// writing, for example after the stream has closed, is only logged.
        /// </summary>
        private async Task HandlePostMessageAsync(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;

            string sessionId = request.QueryString["sessionId"];
            if (string.IsNullOrEmpty(sessionId) || !_sessions.TryGetValue(sessionId, out var sseWriter))
            {
                response.StatusCode = 400;
                using (var sw = new StreamWriter(response.OutputStream, Encoding.UTF8))
                    await sw.WriteAsync("Missing or invalid sessionId");
                response.Close();
                return;
            }

            string requestBody;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                requestBody = await reader.ReadToEndAsync();
            }

            // Send immediate 202 Accepted HTTP response
            response.StatusCode = 202;
            // Because the response is closed before processing, the POST does not wait on a slow
            // tool. Concurrent posts each run in their own task, so their replies can arrive in
            // any order.
            response.Close();

            // Process JSON-RPC message asynchronously and send response down SSE stream
            _ = Task.Run(async () =>
            {
                try
                {
                    string rpcResponse = await ProcessRpcMessageAsync(requestBody);
                    if (!string.IsNullOrEmpty(rpcResponse))
                    {
                        // The serialized response has no line breaks, because formatting is set to
                        // none, so it fits in a single SSE data line.
                        // Requests in flight together reply on the one stream, so each write
                        // (flushed by AutoFlush) holds the writer's lock, as the keep-alive does.
                        lock (sseWriter) sseWriter.Write($"event: message\ndata: {rpcResponse}\n\n");
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("[prisara-mcp-sse] Error sending SSE response: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Uses the same request parsing and error mapping as McpServer.ProcessMessageAsync, and
        /// like it returns null for notifications. It differs in three ways: initialize reports the
        /// server name "prisara-mcp-sse", initialization is not tracked, and tools/call is unpacked
        /// inline.
        /// </summary>
        private async Task<string> ProcessRpcMessageAsync(string json)
        {
            JsonRpcRequest request;
            try
            {
                request = JsonConvert.DeserializeObject<JsonRpcRequest>(json);
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new JsonRpcResponse
                {
                    Id = null,
                    Error = JsonRpcError.ParseError(ex.Message)
                }, Formatting.None);
            }

            if (request == null || string.IsNullOrEmpty(request.Method))
            {
                return JsonConvert.SerializeObject(new JsonRpcResponse
                {
                    Id = null,
                    Error = JsonRpcError.InvalidRequest("Missing method")
                }, Formatting.None);
            }

            bool isNotification = request.Id == null;

            try
            {
                object result = null;
                switch (request.Method)
                {
                    case "resources/list":
                        result = HandleResourceList();
                        break;

                    case "resources/read":
                        result = HandleResourceRead(request.Params as JObject);
                        break;

                    case "initialize":
                        result = new McpInitializeResult
                        {
                            ProtocolVersion = "2024-11-05",
                            Capabilities = new McpServerCapabilities(),
                            ServerInfo = new McpImplementation { Name = "prisara-mcp-sse", Version = "1.67" }
                        };
                        break;

                    case "notifications/initialized":
                        return null;

                    case "ping":
                        result = new { };
                        break;

                    case "tools/list":
                        result = new { tools = _toolHandlers.GetToolDefinitions() };
                        break;

                    case "tools/call":
                        // Params and name are not checked here; a missing name reaches
                        // CallToolAsync as null, and missing or non-object arguments become an
                        // empty object.
                        JObject p = request.Params as JObject;
                        string toolName = p?["name"]?.ToString();
                        JObject args = p?["arguments"] as JObject ?? new JObject();
                        result = await _toolHandlers.CallToolAsync(toolName, args);
                        break;

                    default:
                        if (isNotification) return null;
                        return JsonConvert.SerializeObject(new JsonRpcResponse
                        {
                            Id = request.Id,
                            Error = JsonRpcError.MethodNotFound(request.Method)
                        }, Formatting.None);
                }

                // A known method sent without an id still runs, but no event is written to the
                // stream for it.
                if (isNotification) return null;
                return JsonConvert.SerializeObject(new JsonRpcResponse
                {
                    Id = request.Id,
                    Result = result
                }, Formatting.None);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[prisara-mcp-sse] Error in method '{request.Method}': {ex}");
                if (isNotification) return null;
                return JsonConvert.SerializeObject(new JsonRpcResponse
                {
                    Id = request.Id,
                    Error = JsonRpcError.InternalError(ex.Message)
                }, Formatting.None);
            }
        }

        /// <summary>
        /// Sizes are whole kilobytes by integer division, so a 1,500-byte PDF shows as 1 KB.
        /// </summary>
        private object HandleResourceList()
        {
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
        /// Accepts only .txt, .csv and .xml files under the workspace, read as UTF-8. Every failure
        /// is thrown and becomes an internal error in ProcessRpcMessageAsync.
        /// </summary>
        private object HandleResourceRead(JObject p)
        {
            string uri = p?["uri"]?.ToString();
            if (string.IsNullOrEmpty(uri)) throw new ArgumentException("URI is required.");

            string relative = uri.Replace("file:///", "").Replace('/', Path.DirectorySeparatorChar);
            string fullPath = _workspace.ResolveAndValidatePath(relative, false);

            if (!File.Exists(fullPath)) throw new FileNotFoundException("Resource not found: " + relative);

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

        /// <summary>
        /// Builds the whole status page in one string, listing the server settings and every tool
        /// from GetToolDefinitions in a table, then sends it with an explicit length rather than
        /// chunked.
        /// </summary>
        private async Task HandleStatusPageAsync(HttpListenerContext context)
        {
            var response = context.Response;
            response.StatusCode = 200;
            response.ContentType = "text/html; charset=utf-8";

            var tools = _toolHandlers.GetToolDefinitions();
            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html><html><head><meta charset='utf-8'><title>prisara MCP SSE Server</title>");
            sb.AppendLine("<style>");
            sb.AppendLine("body { font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, Helvetica, Arial, sans-serif; margin: 40px; background: #f8f9fa; color: #333; }");
            sb.AppendLine(".card { background: white; border-radius: 8px; padding: 24px; box-shadow: 0 2px 8px rgba(0,0,0,0.08); margin-bottom: 24px; }");
            sb.AppendLine("h1 { color: #0066cc; margin-top: 0; }");
            sb.AppendLine("table { width: 100%; border-collapse: collapse; margin-top: 16px; }");
            sb.AppendLine("th, td { text-align: left; padding: 10px 12px; border-bottom: 1px solid #e1e4e8; }");
            sb.AppendLine("th { background: #f1f3f5; }");
            sb.AppendLine(".badge { display: inline-block; padding: 4px 8px; border-radius: 4px; font-size: 12px; font-weight: bold; background: #e3f2fd; color: #0277bd; }");
            sb.AppendLine("code { background: #f1f3f5; padding: 2px 6px; border-radius: 4px; font-family: Consolas, monospace; }");
            sb.AppendLine("</style></head><body>");

            sb.AppendLine("<div class='card'>");
            sb.AppendLine("<h1>prisara MCP Server (SSE)</h1>");
            sb.AppendLine("<p><span class='badge'>Running</span> Local Server-Sent Events Endpoint for AI Clients</p>");
            sb.AppendLine("<ul>");
            sb.AppendLine($"<li><b>Port:</b> {_actualPort}</li>");
            sb.AppendLine($"<li><b>SSE URL:</b> <code>http://localhost:{_actualPort}/sse</code></li>");
            sb.AppendLine($"<li><b>Workspace Directory:</b> <code>{_workspace.RootDirectory}</code></li>");
            sb.AppendLine($"<li><b>Mode:</b> " + (_workspace.IsReadOnly ? "Read-Only" : "Read / Write") + "</li>");
            sb.AppendLine($"<li><b>OCR Engine:</b> " + (TesseractRunner.IsInstalled ? "Tesseract OCR (高精度)" : "Windows Media OCR") + "</li>");
            sb.AppendLine("</ul>");
            sb.AppendLine("</div>");

            sb.AppendLine("<div class='card'>");
            sb.AppendLine($"<h2>Available MCP Tools ({tools.Count})</h2>");
            sb.AppendLine("<table><tr><th>Tool Name</th><th>Description</th></tr>");
            foreach (var t in tools)
            {
                sb.AppendLine("<tr><td><code>" + t.Name + "</code></td><td>" + t.Description + "</td></tr>");
            }
            sb.AppendLine("</table></div></body></html>");

            // The length is the UTF-8 byte count, not the character count, because the page
            // contains non-ASCII text.
            byte[] buf = Encoding.UTF8.GetBytes(sb.ToString());
            response.ContentLength64 = buf.Length;
            await response.OutputStream.WriteAsync(buf, 0, buf.Length);
            response.Close();
        }
    }
}

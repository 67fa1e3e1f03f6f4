/*
 * Defines the JSON-RPC 2.0 message shapes and the MCP result objects that the server reads and
 * writes with Newtonsoft.Json. Incoming text is read into JsonRpcRequest. A handler builds one of
 * the Mcp* result objects, which goes into JsonRpcResponse.Result, or a JsonRpcError goes into
 * Error instead. The JsonProperty attributes fix the wire names, and the null-handling settings
 * decide which members appear in the output JSON.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace prisara.Mcp
{
    /// <summary>
    /// JSON-RPC 2.0 リクエスト (Id が null ならば通知)
    /// </summary>
    public class JsonRpcRequest
    {
        [JsonProperty("jsonrpc")]
        public string JsonRpc { get; set; }

        /// <summary>
        /// Typed as object so that either a numeric or a string id from the JSON can be held; it
        /// stays null when the member is absent, which marks a notification.
        /// </summary>
        [JsonProperty("id")]
        public object Id { get; set; }

        [JsonProperty("method")]
        public string Method { get; set; }

        /// <summary>
        /// Kept as a raw JToken so each method can read its own parameter shape; it is null when
        /// the request has no params member.
        /// </summary>
        [JsonProperty("params")]
        public JToken Params { get; set; }
    }

    /// <summary>
    /// JSON-RPC 2.0 レスポンス。id は null でも必ず出力し、result と error はどちらか一方のみ。
    /// </summary>
    public class JsonRpcResponse
    {
        /// <summary>
        /// Getter-only yet still serialized, so every response carries "2.0" without callers
        /// setting it.
        /// </summary>
        [JsonProperty("jsonrpc")]
        public string JsonRpc { get; } = "2.0";

        /// <summary>
        /// Include keeps "id": null in the output, which a response needs when the request id could
        /// not be read, such as after a parse error.
        /// </summary>
        [JsonProperty("id", NullValueHandling = NullValueHandling.Include)]
        public object Id { get; set; }

        /// <summary>
        /// With Ignore, a null Result or Error is left out entirely, which is how a response
        /// carries just one of the two.
        /// </summary>
        [JsonProperty("result", NullValueHandling = NullValueHandling.Ignore)]
        public object Result { get; set; }

        [JsonProperty("error", NullValueHandling = NullValueHandling.Ignore)]
        public JsonRpcError Error { get; set; }
    }

    public class JsonRpcError
    {
        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        /// <summary>
        /// Each factory pairs a JSON-RPC reserved error code with a fixed message prefix; e.g.
        /// MethodNotFound("foo") gives code -32601 and message "Method not found: foo".
        /// </summary>
        public static JsonRpcError ParseError(string message) => new JsonRpcError { Code = -32700, Message = "Parse error: " + message };
        public static JsonRpcError InvalidRequest(string message) => new JsonRpcError { Code = -32600, Message = "Invalid Request: " + message };
        public static JsonRpcError MethodNotFound(string method) => new JsonRpcError { Code = -32601, Message = "Method not found: " + method };
        public static JsonRpcError InternalError(string message) => new JsonRpcError { Code = -32603, Message = "Internal error: " + message };
    }

    public class McpInitializeResult
    {
        [JsonProperty("protocolVersion")]
        public string ProtocolVersion { get; set; }

        [JsonProperty("capabilities")]
        public McpServerCapabilities Capabilities { get; set; }

        [JsonProperty("serverInfo")]
        public McpImplementation ServerInfo { get; set; }
    }

    /// <summary>
    /// tools と resources を空オブジェクトで広告し、クライアントに tools/list・resources/list を呼ばせる。
    /// </summary>
    public class McpServerCapabilities
    {
        [JsonProperty("tools")]
        public JObject Tools { get; } = new JObject();

        [JsonProperty("resources")]
        public JObject Resources { get; } = new JObject();
    }

    public class McpImplementation
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }
    }

    public class McpResource
    {
        [JsonProperty("uri")]
        public string Uri { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("mimeType")]
        public string MimeType { get; set; }
    }

    public class McpReadResourceResult
    {
        [JsonProperty("contents")]
        public List<McpResourceContent> Contents { get; } = new List<McpResourceContent>();
    }

    public class McpToolDefinition
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("inputSchema")]
        public JObject InputSchema { get; set; }
    }

    public class McpTextContent
    {
        /// <summary>
        /// Fixed to "text" and serialized even though it has no setter.
        /// </summary>
        [JsonProperty("type")]
        public string Type { get; } = "text";

        [JsonProperty("text")]
        public string Text { get; set; }
    }

    public class McpCallToolResult
    {
        [JsonProperty("content")]
        public List<McpTextContent> Content { get; } = new List<McpTextContent>();

        /// <summary>
        /// Defaults are not ignored here, so "isError": false is written on successful results too.
        /// </summary>
        [JsonProperty("isError")]
        public bool IsError { get; set; }

        public static McpCallToolResult Success(string text)
        {
            var result = new McpCallToolResult();
            result.Content.Add(new McpTextContent { Text = text });
            return result;
        }

        /// <summary>
        /// Reuses Success so the message becomes the single text item, then sets the flag; e.g.
        /// Error("x") yields content [{type:"text",text:"x"}] with isError true.
        /// </summary>
        public static McpCallToolResult Error(string message)
        {
            var result = Success(message);
            result.IsError = true;
            return result;
        }
    }
}

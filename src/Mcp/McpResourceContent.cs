/*
 * Holds one resource entry for JSON output through Newtonsoft.Json; Uri is always written, while
 * MimeType and Text are left out when null.
 */
using System;
using Newtonsoft.Json;

namespace prisara.Mcp
{
    /// <summary>
    /// 動態內容專案/檔案檢視表示 (可動態生成資源檢視)
    /// </summary>
    public class McpResourceContent
    {
        [JsonProperty("uri")]
        public string Uri { get; set; }

        [JsonProperty("mimeType", NullValueHandling = NullValueHandling.Ignore)]
        public string MimeType { get; set; }

        [JsonProperty("text", NullValueHandling = NullValueHandling.Ignore)]
        public string Text { get; set; }
    }
}

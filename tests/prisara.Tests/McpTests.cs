using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using prisara.Mcp;
using Xunit;

namespace prisara.Tests
{
    public class McpTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "mcp_" + Guid.NewGuid().ToString("N"), "ws");

        public McpTests()
        {
            Directory.CreateDirectory(_dir);
            MakePdf("a.pdf", 1);
            MakePdf("b.pdf", 2);
        }

        public void Dispose()
        {
            try { Directory.Delete(Path.GetDirectoryName(_dir), true); } catch { }
        }

        private void MakePdf(string name, int pages)
        {
            using (var doc = new PdfDocument())
            {
                for (int i = 0; i < pages; i++) doc.AddPage();
                doc.Save(Path.Combine(_dir, name));
            }
        }

        // The stdio server's own line handler, as RunAsync calls it for each input line.
        private static JObject Send(McpServer server, string line)
        {
            MethodInfo m = typeof(McpServer).GetMethod("ProcessMessageAsync", BindingFlags.NonPublic | BindingFlags.Instance);
            return JObject.Parse(((Task<string>)m.Invoke(server, new object[] { line })).GetAwaiter().GetResult());
        }

        private static JToken Call(McpServer server, string tool, object args)
        {
            string line = JsonConvert.SerializeObject(new { jsonrpc = "2.0", id = 7, method = "tools/call", @params = new { name = tool, arguments = args } });
            JObject reply = Send(server, line);
            Assert.Equal(7, (int)reply["id"]);
            return reply["result"];
        }

        [Fact]
        public void ToolCall_MergesWorkspacePdfs()
        {
            JToken result = Call(new McpServer(_dir), "merge_pdf", new { files = new[] { "a.pdf", "b.pdf" }, output = "out/m.pdf" });

            Assert.False((bool)result["isError"]);
            Assert.Equal("Created: " + Path.Combine("out", "m.pdf"), (string)result["content"][0]["text"]);
            using (PdfDocument doc = PdfReader.Open(Path.Combine(_dir, "out", "m.pdf"), PdfDocumentOpenMode.Import))
                Assert.Equal(3, doc.PageCount);
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public void Sse_ParallelRequestsOnOneSession_AllAnswer()
        {
            var server = new McpSseServer(_dir, FreePort());
            Assert.True(server.Start(out _));
            try
            {
                string root = "http://127.0.0.1:" + server.ActualPort;
                ServicePointManager.FindServicePoint(new Uri(root)).ConnectionLimit = 30;
                var sse = new StreamReader(WebRequest.Create(root + "/sse").GetResponse().GetResponseStream());
                Assert.Equal("event: endpoint", sse.ReadLine());
                string endpoint = sse.ReadLine().Substring("data: ".Length);
                string[] methods = { "tools/list", "resources/list", "ping" };
                Task.WaitAll(Enumerable.Range(0, 20).Select(i => new WebClient().UploadStringTaskAsync(root + endpoint, "{\"jsonrpc\":\"2.0\",\"id\":" + i + ",\"method\":\"" + methods[i % 3] + "\"}")).ToArray());
                Task<int> replies = Task.Run(() =>
                {
                    int n = 0;
                    for (string line; n < 20 && (line = sse.ReadLine()) != null;) if (line.StartsWith("data: {")) n++;
                    return n;
                });
                Assert.Equal(20, replies.Wait(20000) ? replies.Result : -1);
            }
            finally { server.Stop(); }
        }

        [Fact]
        public void Sse_TakenPort_MovesToTheNextPort()
        {
            var taken = new TcpListener(IPAddress.Loopback, FreePort());
            taken.Start();
            int port = ((IPEndPoint)taken.LocalEndpoint).Port;
            var server = new McpSseServer(_dir, port);
            try
            {
                Assert.True(server.Start(out _));
                Assert.True(server.ActualPort > port);
            }
            finally { server.Stop(); taken.Stop(); }
        }

        [Fact]
        public void ErrorPaths_ComeBackAsErrorResults()
        {
            var server = new McpServer(_dir);
            // Output outside the workspace: refused before any folder is created.
            Assert.True((bool)Call(server, "split_pdf", new { file = "a.pdf", output_dir = "../evil" })["isError"]);
            Assert.False(Directory.Exists(Path.Combine(Path.GetDirectoryName(_dir), "evil")));
            Assert.True((bool)Call(server, "no_such_tool", new { })["isError"]);
            Assert.True((bool)Call(server, "extract_pages", new { file = "a.pdf" })["isError"]);

            JToken ro = Call(new McpServer(_dir, true), "split_pdf", new { file = "a.pdf" });
            Assert.True((bool)ro["isError"]);
            Assert.False(File.Exists(Path.Combine(_dir, "a_001.pdf")));

            JObject parse = Send(server, "{not json");
            Assert.Equal(-32700, (int)parse["error"]["code"]);
            Assert.Equal(JTokenType.Null, parse["id"].Type);
        }
    }
}

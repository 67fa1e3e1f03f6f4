/*
 * Gives every caller the same lazily created WebView2 environment task, with user data kept in a
 * fixed folder under the temp directory.
 */
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace prisara
{
    /// <summary>
    /// WebView2 の共有環境。ユーザーデータフォルダーは一時フォルダー配下に置き、プロセス内で一度だけ作る。
    /// </summary>
    public static class WebCaptureUtility
    {
        private static Task<CoreWebView2Environment> environmentTask;

        public static Task<CoreWebView2Environment> GetEnvironmentAsync()
        {
            if (environmentTask == null)
            {
                string userDataFolder = Path.Combine(Path.GetTempPath(), "prisara_WebView2");
                environmentTask = CoreWebView2Environment.CreateAsync(null, userDataFolder);
            }
            return environmentTask;
        }
    }
}

/*
 * Confines file access to one root directory. The constructor fixes a normalized absolute root.
 * ResolveAndValidatePath turns relative or absolute input into a full path and rejects anything
 * outside the root through IsUnderRoot, which GetRelativePath also uses to shorten paths.
 * ListFiles and ListDirectories send any subdirectory they are given through that same validation
 * before they enumerate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace prisara.Mcp
{
    /// <summary>
    /// 安全沙箱工作區 (McpWorkspace)
    /// 確保所有檔案操作皆受限於授權的工作目錄，防止目錄穿越攻擊。
    /// </summary>
    public class McpWorkspace
    {
        /// <summary>
        /// 授權工作區根目錄
        /// </summary>
        public string RootDirectory { get; }

        /// <summary>
        /// 是否為唯讀模式
        /// </summary>
        public bool IsReadOnly { get; }

        public McpWorkspace(string rootDirectory, bool isReadOnly = false)
        {
            // A blank root falls back to the current directory. The root is then made absolute and
            // its trailing separators are stripped, so IsUnderRoot can append exactly one
            // separator when it compares.
            if (string.IsNullOrWhiteSpace(rootDirectory))
            {
                rootDirectory = Directory.GetCurrentDirectory();
            }

            // 標準化根目錄路徑
            RootDirectory = Path.GetFullPath(rootDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            
            // 若目錄不存在則自動建立
            if (!Directory.Exists(RootDirectory))
            {
                Directory.CreateDirectory(RootDirectory);
            }

            IsReadOnly = isReadOnly;
        }

        /// <summary>
        /// 解析檔案路徑並進行安全性校驗
        /// </summary>
        /// <param name="path">要處理的路徑 (可能是相對路徑或絕對路徑)</param>
        /// <param name="allowCreateDirectory">是否允許自動建立父目錄</param>
        /// <returns>經過校驗的絕對路徑</returns>
        /// <exception cref="UnauthorizedAccessException">當路徑超出工作區範圍時拋出</exception>
        public string ResolveAndValidatePath(string path, bool allowCreateDirectory = false)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("Path cannot be empty.");
            }

            // 1. 先判斷 path 是否為絕對路徑
            string fullPath;
            // A rooted input is normalized as given and is not re-anchored to the root, so it
            // passes only if it already lies inside the workspace.
            if (Path.IsPathRooted(path))
            {
                fullPath = Path.GetFullPath(path);
            }
            else
            {
                // 若是相對路徑，相對於 Workspace RootDirectory 解析
                fullPath = Path.GetFullPath(Path.Combine(RootDirectory, path));
            }

            // 2. 安全性校驗：確保絕對路徑以 RootDirectory 為開頭 (不區分大小寫)
            if (!IsUnderRoot(fullPath))
            {
                // With root /data/ws, the path ../x resolves to /data/x, fails the check and ends
                // here.
                throw new UnauthorizedAccessException($"[Security Error] Access denied: Path '{path}' is outside the allowed workspace '{RootDirectory}'.");
            }

            // 3. 若允許，自動建立父資料夾
            if (allowCreateDirectory)
            {
                // Parent folders are created only after validation, so they always lie under the
                // root.
                string parentDir = Path.GetDirectoryName(fullPath);
                if (!string.IsNullOrEmpty(parentDir) && !Directory.Exists(parentDir))
                {
                    Directory.CreateDirectory(parentDir);
                }
            }

            return fullPath;
        }

        /// <summary>
        /// 檢查目標路徑是否包含在工作區根目錄下
        /// </summary>
        private bool IsUnderRoot(string fullPath)
        {
            // Appending the separator keeps sibling folders out. With root /data/ws, /data/ws2/f
            // fails and /data/ws/f passes, and the root itself matches through the equality
            // branch. Case is ignored on every platform.
            return fullPath.Equals(RootDirectory, StringComparison.OrdinalIgnoreCase) ||
                   fullPath.StartsWith(RootDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 獲取相對於 RootDirectory 的路徑 (方便輸出給 AI 閱讀)
        /// </summary>
        public string GetRelativePath(string fullPath)
        {
            // With root /data/ws, the path /data/ws/a/b.txt gives a/b.txt, and the root itself
            // gives ".". A path outside the root is returned unchanged.
            if (IsUnderRoot(fullPath))
            {
                string relative = fullPath.Substring(RootDirectory.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return string.IsNullOrEmpty(relative) ? "." : relative;
            }
            return fullPath;
        }

        /// <summary>
        /// 列出工作區下特定檔案
        /// </summary>
        /// <param name="subDir">工作區下的子目錄相對路徑 (若為 null 則列出 RootDirectory 內容)</param>
        /// <param name="searchPattern">搜尋條件 (如 "*.pdf", "*.*")</param>
        /// <param name="recursive">是否遞迴列出子目錄</param>
        public IEnumerable<FileInfo> ListFiles(string subDir = null, string searchPattern = "*", bool recursive = false)
        {
            // A blank subDir means the root. Any other subDir is validated, so one outside the
            // root throws UnauthorizedAccessException. A directory that is missing gives an empty
            // result.
            string targetDir = string.IsNullOrWhiteSpace(subDir) ? RootDirectory : ResolveAndValidatePath(subDir);
            if (!Directory.Exists(targetDir))
            {
                return Enumerable.Empty<FileInfo>();
            }

            SearchOption option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            DirectoryInfo dirInfo = new DirectoryInfo(targetDir);
            // A blank pattern falls back to "*". EnumerateFiles is lazy, so reading the directory,
            // and any errors from it, happen when the caller iterates.
            return dirInfo.EnumerateFiles(string.IsNullOrWhiteSpace(searchPattern) ? "*" : searchPattern, option);
        }

        /// <summary>
        /// 列出工作區下特定目錄
        /// </summary>
        public IEnumerable<DirectoryInfo> ListDirectories(string subDir = null, bool recursive = false)
        {
            string targetDir = string.IsNullOrWhiteSpace(subDir) ? RootDirectory : ResolveAndValidatePath(subDir);
            if (!Directory.Exists(targetDir))
            {
                return Enumerable.Empty<DirectoryInfo>();
            }

            SearchOption option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            DirectoryInfo dirInfo = new DirectoryInfo(targetDir);
            // The fixed "*" pattern returns every subdirectory, including nested ones when
            // recursive is true.
            return dirInfo.EnumerateDirectories("*", option);
        }
    }
}

/*
 * Reads and sets key=value lines under [section] headers in a text file. Every get and set rereads
 * the whole file, and a set rewrites all of it. Both rely on FindKey, which gives the line of the
 * key and also where a new key would go.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace prisara
{
    /// <summary>
    /// INI ファイルの読み書き（マネージドコードのみ）。値の書き込みは即座にファイルへ反映し、
    /// 他のセクションや行はそのまま残す。
    /// </summary>
    public class IniFile
    {
        private readonly string path;

        public IniFile(string path)
        {
            this.path = path;
        }

        public string GetValue(string section, string key, string defaultValue)
        {
            List<string> lines = ReadLines();
            int sectionEnd;
            int i = FindKey(lines, section, key, out sectionEnd);
            // A missing file, section or key all give defaultValue.
            if (i < 0) return defaultValue;
            // The value is everything after the first '=', trimmed, so "k = a=b " yields "a=b".
            return lines[i].Substring(lines[i].IndexOf('=') + 1).Trim();
        }

        public string this[string section, string key]
        {
            // The empty default makes an absent key look the same as an empty value.
            get { return GetValue(section, key, ""); }
            set
            {
                List<string> lines = ReadLines();
                int sectionEnd;
                int i = FindKey(lines, section, key, out sectionEnd);
                string line = key + "=" + value;
                if (i >= 0) lines[i] = line;
                else if (sectionEnd >= 0) lines.Insert(sectionEnd, line);
                else { lines.Add("[" + section + "]"); lines.Add(line); }
                File.WriteAllLines(path, lines);
            }
        }

        private List<string> ReadLines()
        {
            // A missing file counts as empty, so the first set creates it with a new section.
            return File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
        }

        /// <summary>
        /// キーの行番号を返す（無ければ -1）。sectionEnd はセクション最後の値行の次の位置（セクションが無ければ -1）。
        /// セクション名・キー名は Windows の INI と同じく大文字小文字を区別しない。
        /// </summary>
        private static int FindKey(List<string> lines, string section, string key, out int sectionEnd)
        {
            sectionEnd = -1;
            bool inSection = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string t = lines[i].Trim();
                if (t.StartsWith("[") && t.EndsWith("]"))
                {
                    inSection = string.Equals(t.Substring(1, t.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    if (inSection) sectionEnd = i + 1;
                    continue;
                }
                // Blank lines do not move sectionEnd, so a new key lands before trailing blanks.
                // For example, with ["[A]","x=1","","[B]"] and section A, sectionEnd ends at 2 and
                // the key goes right after x=1.
                if (!inSection || t.Length == 0) continue;
                sectionEnd = i + 1;
                int eq = t.IndexOf('=');
                // eq > 0 skips lines that start with '='.
                if (eq > 0 && string.Equals(t.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }
    }
}

/*
 * Reads and writes the app's UI language in a settings file written in a small RON dialect. That
 * file is a top-level map of string keys to string values. The value under LangStorageKey is an
 * escaped string holding a JSON object with a "language" field. ReadCurrent and Apply both find
 * that entry with FindRonValue, unescape it with RonUnescape and locate the field with
 * FindTopLevelValue. Apply re-escapes the edited object with RonString and splices it back, so all
 * text outside that value is kept as it was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MIVELIA.StandaloneInstaller
{
    /// <summary>
    /// Thiết lập ngôn ngữ giao diện qua Config.LangFile (RON của PdfCraft).
    /// Bên ngoài khối bọc của ứng dụng không chạm: bộ cài chỉ thêm một mục
    /// vào bên trong khối đó.
    /// </summary>
    internal static class UiLanguage
    {
        /// <summary>
        /// Both constants must be non-empty. Install skips all language handling otherwise.
        /// </summary>
        public static bool Enabled
        {
            get { return Config.LangFile.Length > 0 && Config.LangOptions.Length > 0; }
        }

        /// <summary>
        /// Splits LangOptions on '|' and each part at its first '='. "en=English" gives ("en",
        /// "English"). Parts with no '=' or nothing before it are dropped, and order is kept.
        /// </summary>
        public static List<KeyValuePair<string, string>> Options()
        {
            var options = new List<KeyValuePair<string, string>>();
            foreach (var entry in Config.LangOptions.Split('|'))
            {
                int eq = entry.IndexOf('=');
                if (eq > 0)
                    options.Add(new KeyValuePair<string, string>(entry.Substring(0, eq).Trim(), entry.Substring(eq + 1).Trim()));
            }
            return options;
        }

        /// <summary>
        /// Matches only the code side of each pair, ignoring case.
        /// </summary>
        public static bool IsOption(string code)
        {
            foreach (var o in Options())
                if (string.Equals(o.Key, code, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static string FilePath(string targetDir)
        {
            return Path.Combine(targetDir, Config.LangFile.Replace('\\', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Returns the stored language code, "auto" when the JSON value is null, or null when the
        /// file, entry or field is missing, the value is not a string, or any parse error is
        /// thrown. Substring(vs + 1, ve - vs - 2) strips the quotes: for "ab" at vs = 0, ve = 4 it
        /// yields ab.
        /// </summary>
        public static string ReadCurrent(string targetDir)
        {
            try
            {
                string path = FilePath(targetDir);
                if (!File.Exists(path)) return null;
                string ron = File.ReadAllText(path, Encoding.UTF8);
                int vs, ve;
                if (!FindRonValue(ron, Config.LangStorageKey, out vs, out ve)) return null;
                string inner = RonUnescape(ron.Substring(vs + 1, ve - vs - 2));
                int a, b;
                if (!FindTopLevelValue(inner, "language", out a, out b)) return null;
                string v = inner.Substring(a, b - a).Trim();
                if (v == "null") return "auto";
                // A quoted value such as "en" returns en. Numbers, booleans and objects return
                // null.
                return v.Length >= 2 && v[0] == '"' ? v.Substring(1, v.Length - 2) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Edits or creates the language entry and returns false only when no opening brace can be
        /// found. Parse errors and IO errors are thrown to the caller. The new content goes to a
        /// temporary file first and then replaces or becomes the settings file.
        /// </summary>
        public static bool Apply(string targetDir, string code)
        {
            string path = FilePath(targetDir);
            string value = "\"language\":\"" + code + "\"";
            string output;
            if (!File.Exists(path))
            {
                // No file yet: a fresh root map is written with a single entry whose value is the
                // escaped JSON {"language":"code"}.
                output = "{\n    " + RonString(Config.LangStorageKey) + ": " + RonString("{" + value + "}") + ",\n}";
            }
            else
            {
                string ron = File.ReadAllText(path, Encoding.UTF8);
                int vs, ve;
                if (FindRonValue(ron, Config.LangStorageKey, out vs, out ve))
                {
                    string inner = RonUnescape(ron.Substring(vs + 1, ve - vs - 2));
                    int a, b;
                    if (FindTopLevelValue(inner, "language", out a, out b))
                    {
                        // Only the value span is replaced, so other fields and their order stay
                        // unchanged.
                        inner = inner.Substring(0, a) + "\"" + code + "\"" + inner.Substring(b);
                    }
                    else
                    {
                        // Inserts the field right after the object's opening brace.
                        // {"theme":"dark"} becomes {"language":"en","theme":"dark"}, while {}
                        // becomes {"language":"en"} with no comma.
                        int brace = inner.IndexOf('{');
                        if (brace < 0) return false;
                        bool empty = inner.Substring(brace + 1).Trim().StartsWith("}");
                        inner = inner.Substring(0, brace + 1) + value + (empty ? "" : ",") + inner.Substring(brace + 1);
                    }
                    output = ron.Substring(0, vs) + RonString(inner) + ron.Substring(ve);
                }
                else
                {
                    int rootBrace = ron.IndexOf('{');
                    if (rootBrace < 0) return false;
                    // When the storage key is missing, a new entry is inserted right after the
                    // root brace. The trailing comma separates it from any existing entries, and
                    // FindRonValue accepts the comma before the closing brace.
                    output = ron.Substring(0, rootBrace + 1) + "\n    " + RonString(Config.LangStorageKey) + ": " + RonString("{" + value + "}") + "," + ron.Substring(rootBrace + 1);
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // File.Replace needs an existing destination, so a first-time write uses Move instead.
            // Neither path keeps a backup.
            string tmp = path + ".installer-tmp";
            File.WriteAllText(tmp, output, new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
            return true;
        }

        // --- RON (bản nhỏ)
        private static void SkipWs(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        /// <summary>
        /// Expects i at an opening quote and leaves it one past the closing quote. A backslash
        /// skips the following character, so \" does not end the string. Returns the index of the
        /// opening quote. Throws FormatException when there is no quote at i or the string never
        /// closes.
        /// </summary>
        private static int SkipQuoted(string s, ref int i)
        {
            if (i >= s.Length || s[i] != '"') throw new FormatException("thiếu chuỗi");
            int start = i++;
            while (i < s.Length && s[i] != '"') i += s[i] == '\\' ? 2 : 1;
            if (i >= s.Length) throw new FormatException("chuỗi chưa đóng");
            i++; // bỏ qua dấu '"' kết thúc
            return start;
        }

        /// <summary>
        /// Walks the root map entry by entry. Any value that is not a quoted string makes
        /// SkipQuoted throw. On a match, vs is the value's opening quote and ve is one past its
        /// closing quote. Returns false on a missing root brace, an early end, a closing brace, or
        /// a missing colon. Commas between entries are optional.
        /// </summary>
        private static bool FindRonValue(string ron, string key, out int vs, out int ve)
        {
            vs = ve = -1;
            int i = 0;
            SkipWs(ron, ref i);
            if (i >= ron.Length || ron[i] != '{') return false;
            i++;
            while (true)
            {
                SkipWs(ron, ref i);
                if (i >= ron.Length) return false;
                if (ron[i] == '}') return false;
                int kStart = SkipQuoted(ron, ref i);
                string k = RonUnescape(ron.Substring(kStart + 1, i - kStart - 2));
                SkipWs(ron, ref i);
                if (i >= ron.Length || ron[i] != ':') return false;
                i++;
                SkipWs(ron, ref i);
                int valueStart = SkipQuoted(ron, ref i);
                if (k == key)
                {
                    vs = valueStart;
                    ve = i;
                    return true;
                }
                SkipWs(ron, ref i);
                if (i < ron.Length && ron[i] == ',') i++;
            }
        }

        private static string RonUnescape(string body)
        {
            var sb = new StringBuilder(body.Length);
            for (int i = 0; i < body.Length; i++)
            {
                char c = body[i];
                if (c != '\\' || i + 1 >= body.Length) { sb.Append(c); continue; }
                char e = body[++i];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case '0': sb.Append('\0'); break;
                    case 'x': sb.Append((char)Convert.ToInt32(body.Substring(i + 1, 2), 16)); i += 2; break;
                    case 'u':
                        if (i + 1 < body.Length && body[i + 1] == '{')
                        {
                            int end = body.IndexOf('}', i);
                            sb.Append(char.ConvertFromUtf32(Convert.ToInt32(body.Substring(i + 2, end - i - 2), 16)));
                            i = end;
                        }
                        else
                        {
                            sb.Append((char)Convert.ToInt32(body.Substring(i + 1, 4), 16));
                            i += 4;
                        }
                        break;
                    default: sb.Append(e); break; // \\ \" \' \v \s \w
                }
            }
            return sb.ToString();
        }

        private static string RonString(string s)
        {
            var sb = new StringBuilder("\"");
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' || c == '"' || c == '\'') sb.Append('\\').Append(c);
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else if (c >= 0x20 && c < 0x7F) sb.Append(c);
                else
                {
                    int cp = char.IsHighSurrogate(c) && i + 1 < s.Length ? char.ConvertToUtf32(c, s[++i]) : c;
                    sb.Append("\\u{").Append(cp.ToString("x")).Append('}');
                }
            }
            return sb.Append('"').ToString();
        }

        // --- JSON (chỉ cấp cao nhất; giá trị khác đối tượng/mảng bỏ qua)
        private static void SkipJsonString(string s, ref int i)
        {
            // Expects i at an opening quote and steps past it. After the loop, i is one past the
            // closing quote, or past the end for an unclosed string.
            i++;
            while (i < s.Length && s[i] != '"') i += s[i] == '\\' ? 2 : 1;
            i++;
        }

        /// <summary>
        /// Advances i over one JSON value without interpreting it. Strings are skipped whole.
        /// Objects and arrays are skipped by counting brackets of both kinds together, with strings
        /// skipped so brackets inside them do not count. Scalars run until a comma, closing bracket
        /// or whitespace.
        /// </summary>
        private static void SkipJsonValue(string s, ref int i)
        {
            SkipWs(s, ref i);
            if (i >= s.Length) return;
            if (s[i] == '"') { SkipJsonString(s, ref i); return; }
            if (s[i] == '{' || s[i] == '[')
            {
                int depth = 0;
                while (i < s.Length)
                {
                    char c = s[i];
                    if (c == '"') { SkipJsonString(s, ref i); continue; }
                    if (c == '{' || c == '[') depth++;
                    else if (c == '}' || c == ']')
                    {
                        depth--;
                        if (depth == 0) { i++; return; }
                    }
                    i++;
                }
                return;
            }
            while (i < s.Length && s[i] != ',' && s[i] != '}' && s[i] != ']' && !char.IsWhiteSpace(s[i])) i++;
        }

        /// <summary>
        /// Returns the raw text span of a top-level field, such as the quoted string, null or an
        /// object. For {"language":"en"} it gives vs = 12 and ve = 16, the span "en" with its
        /// quotes. Keys are compared without unescaping. Returns false on the first malformed
        /// element or when the key is absent.
        /// </summary>
        private static bool FindTopLevelValue(string json, string key, out int vs, out int ve)
        {
            vs = ve = -1;
            int i = 0;
            SkipWs(json, ref i);
            if (i >= json.Length || json[i] != '{') return false;
            i++;
            while (true)
            {
                SkipWs(json, ref i);
                if (i >= json.Length || json[i] == '}') return false;
                if (json[i] != '"') return false;
                int kStart = i;
                SkipJsonString(json, ref i);
                string k = json.Substring(kStart + 1, i - kStart - 2);
                SkipWs(json, ref i);
                if (i >= json.Length || json[i] != ':') return false;
                i++;
                SkipWs(json, ref i);
                int valueStart = i;
                SkipJsonValue(json, ref i);
                if (k == key)
                {
                    vs = valueStart;
                    ve = i;
                    return true;
                }
                SkipWs(json, ref i);
                if (i < json.Length && json[i] == ',') i++;
            }
        }
    }
}

/*
 * Parses JSON text into plain objects. Objects become Dictionary<string, object>, arrays become
 * List<object>, and numbers are always double. Parsing is recursive descent over one index passed
 * by ref: each Parse routine starts on its opening character and leaves the index just past what
 * it consumed. It is lenient, stopping at the first unexpected character and returning what it has
 * built so far. Typed accessors read members with a fallback default, and Escape prepares strings
 * for hand-built JSON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BRIVIREX {
    /// <summary>轻量 JSON 工具：对象解析 + 取值 + 转义。</summary>
    internal static class Json {
        public static object Parse(string text) {
            if (text == null) return null;
            int i = 0;
            SkipWs(text, ref i);
            // Any text after the first value is ignored.
            return ParseValue(text, ref i);
        }

        private static void SkipWs(string s, ref int i) {
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\r' || s[i] == '\n')) i++;
        }

        private static object ParseValue(string s, ref int i) {
            // Empty or whitespace-only input yields null.
            if (i >= s.Length) return null;
            char c = s[i];
            if (c == '{') return ParseObject(s, ref i);
            if (c == '[') return ParseArray(s, ref i);
            if (c == '"') return ParseString(s, ref i);
            // Literals are recognised by their first letter, and the index advances by the
            // literal's length: 4 for true, 5 for false, 4 for null.
            if (c == 't') { i += 4; return true; }
            if (c == 'f') { i += 5; return false; }
            if (c == 'n') { i += 4; return null; }
            return ParseNumber(s, ref i);
        }

        private static Dictionary<string, object> ParseObject(string s, ref int i) {
            var obj = new Dictionary<string, object>();
            i++; // {
            SkipWs(s, ref i);
            if (i < s.Length && s[i] == '}') { i++; return obj; }
            while (i < s.Length) {
                SkipWs(s, ref i);
                if (s[i] != '"') break;
                string key = ParseString(s, ref i);
                SkipWs(s, ref i);
                if (i < s.Length && s[i] == ':') i++;
                SkipWs(s, ref i);
                // A duplicate key keeps its last value.
                obj[key] = ParseValue(s, ref i);
                SkipWs(s, ref i);
                if (i < s.Length && s[i] == ',') { i++; continue; }
                if (i < s.Length && s[i] == '}') { i++; break; }
                // A missing comma or closing brace ends the object without an error; members read
                // so far are kept.
                break;
            }
            return obj;
        }

        private static List<object> ParseArray(string s, ref int i) {
            var list = new List<object>();
            i++; // [
            SkipWs(s, ref i);
            if (i < s.Length && s[i] == ']') { i++; return list; }
            while (i < s.Length) {
                SkipWs(s, ref i);
                list.Add(ParseValue(s, ref i));
                SkipWs(s, ref i);
                if (i < s.Length && s[i] == ',') { i++; continue; }
                if (i < s.Length && s[i] == ']') { i++; break; }
                break;
            }
            return list;
        }

        private static string ParseString(string s, ref int i) {
            i++; // opening quote
            var sb = new StringBuilder();
            while (i < s.Length) {
                char c = s[i];
                // A string with no closing quote yields the text up to the end of input.
                if (c == '"') { i++; break; }
                if (c == '\\') {
                    i++;
                    if (i >= s.Length) break;
                    char e = s[i];
                    switch (e) {
                        case '"': sb.Append('"'); i++; break;
                        case '\\': sb.Append('\\'); i++; break;
                        case '/': sb.Append('/'); i++; break;
                        case 'b': sb.Append('\b'); i++; break;
                        case 'f': sb.Append('\f'); i++; break;
                        case 'n': sb.Append('\n'); i++; break;
                        case 'r': sb.Append('\r'); i++; break;
                        case 't': sb.Append('\t'); i++; break;
                        case 'u':
                            if (i + 4 < s.Length) {
                                string hex = s.Substring(i + 1, 4);
                                int code;
                                if (int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                                    sb.Append((char)code);
                                i += 5;
                            } else {
                                i++;
                            }
                            break;
                        // An unknown escape keeps the escaped character, e.g. \q yields q.
                        default: sb.Append(e); i++; break;
                    }
                } else {
                    sb.Append(c);
                    i++;
                }
            }
            return sb.ToString();
        }

        private static object ParseNumber(string s, ref int i) {
            int start = i;
            // Collects the longest run of number characters; an empty or unparseable run yields
            // 0.0, and an id of 12 comes back as 12.0.
            while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '-' || s[i] == '+' || s[i] == '.' || s[i] == 'e' || s[i] == 'E'))
                i++;
            string num = s.Substring(start, i - start);
            double d;
            if (double.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            return 0.0;
        }

        // ---- helpers ----

        public static Dictionary<string, object> AsDict(object o) {
            return o as Dictionary<string, object>;
        }

        public static List<object> AsList(object o) {
            return o as List<object>;
        }

        public static string Str(object o, string key, string def) {
            var d = AsDict(o);
            if (d == null || !d.ContainsKey(key) || d[key] == null) return def;
            // Uses the invariant culture, so the number 1.5 reads as "1.5" and the value true
            // reads as "True".
            return Convert.ToString(d[key], CultureInfo.InvariantCulture);
        }

        public static int Int32(object o, string key, int def) {
            var d = AsDict(o);
            if (d == null || !d.ContainsKey(key) || d[key] == null) return def;
            // Convert.ToInt32 rounds a double to the nearest integer, with halves going to even:
            // 2.5 gives 2 and 3.5 gives 4. Numeric strings such as "42" also convert; out-of-range
            // or non-numeric values give def.
            try { return Convert.ToInt32(d[key], CultureInfo.InvariantCulture); } catch (Exception) { return def; }
        }

        public static long Int64(object o, string key, long def) {
            var d = AsDict(o);
            if (d == null || !d.ContainsKey(key) || d[key] == null) return def;
            try { return Convert.ToInt64(d[key], CultureInfo.InvariantCulture); } catch (Exception) { return def; }
        }

        public static bool Bool(object o, string key, bool def) {
            var d = AsDict(o);
            if (d == null || !d.ContainsKey(key) || d[key] == null) return def;
            if (d[key] is bool) return (bool)d[key];
            // A non-bool value is true when it is numerically non-zero: 1 or "1" gives true, 0
            // gives false, and "yes" gives def.
            try { return Convert.ToDouble(d[key], CultureInfo.InvariantCulture) != 0.0; } catch (Exception) { return def; }
        }

        public static List<object> List(object o, string key) {
            var d = AsDict(o);
            // A missing key or a non-array value gives a new empty list, never null, so callers
            // can iterate directly.
            if (d == null || !d.ContainsKey(key)) return new List<object>();
            var lst = AsList(d[key]);
            return lst ?? new List<object>();
        }

        /// <summary>
        /// Escapes quote, backslash, newline, carriage return and tab; null becomes an empty
        /// string.
        /// </summary>
        public static string Escape(string s) {
            if (s == null) return "";
            var sb = new StringBuilder();
            foreach (char c in s) {
                switch (c) {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }
    }
}

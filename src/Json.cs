using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PeakSkin
{
    /// <summary>
    /// One JSON value. Every lookup that finds nothing (missing key, wrong kind, index out of
    /// range) returns the shared Nil, never null, so chains such as
    /// root["skins"][i]["joints"].Count simply read as empty.
    /// </summary>
    internal sealed class JNode
    {
        /// <summary>The absent value: Kind Null, Obj and Arr null. Never written to.</summary>
        public static readonly JNode Nil = new JNode();

        public JKind Kind;
        public bool Bool;
        public double Num;
        public string Str;
        // Set only on arrays and objects; GltfPacker tells them apart by these being null.
        public List<JNode> Arr;
        public Dictionary<string, JNode> Obj;

        public bool IsNull { get { return Kind == JKind.Null; } }
        public bool IsObject { get { return Kind == JKind.Object; } }
        public bool IsArray { get { return Kind == JKind.Array; } }

        /// <summary>Array length; 0 for anything else.</summary>
        public int Count { get { return Kind == JKind.Array && Arr != null ? Arr.Count : 0; } }

        public JNode this[string key]
        {
            get
            {
                JNode v;
                if (Kind != JKind.Object || Obj == null || key == null || !Obj.TryGetValue(key, out v) || v == null) return Nil;
                return v;
            }
        }

        public JNode this[int index]
        {
            get
            {
                if (Kind != JKind.Array || Arr == null || index < 0 || index >= Arr.Count || Arr[index] == null) return Nil;
                return Arr[index];
            }
        }

        /// <summary>
        /// The value of a number node; -1 otherwise, so an index read from a non-number fails the
        /// caller's range check instead of picking element 0.
        /// </summary>
        public int I { get { return Kind == JKind.Number ? (int)Num : -1; } }

        public bool Has(string key)
        {
            return Kind == JKind.Object && Obj != null && key != null && Obj.ContainsKey(key);
        }

        public int IntOr(string key, int def)
        {
            JNode v = this[key];
            return v.Kind == JKind.Number ? (int)v.Num : def;
        }

        public float FloatOr(string key, float def)
        {
            JNode v = this[key];
            return v.Kind == JKind.Number ? (float)v.Num : def;
        }

        public bool BoolOr(string key, bool def)
        {
            JNode v = this[key];
            return v.Kind == JKind.Bool ? v.Bool : def;
        }

        public string StringOr(string key, string def)
        {
            JNode v = this[key];
            return v.Kind == JKind.String ? v.Str : def;
        }

        /// <summary>Array element as an int; -1 when absent or not a number (callers range-check).</summary>
        public int IAt(int i)
        {
            JNode v = this[i];
            return v.Kind == JKind.Number ? (int)v.Num : -1;
        }

        /// <summary>Array element as a float; 0 when absent or not a number.</summary>
        public float FAt(int i)
        {
            JNode v = this[i];
            return v.Kind == JKind.Number ? (float)v.Num : 0f;
        }
    }

    /// <summary>
    /// Strict JSON parser (RFC 8259) in one pass over the text. A leading byte-order mark and
    /// surrounding whitespace (GLB pads its JSON chunk with spaces) are allowed; anything else
    /// that is not JSON throws a FormatException that says where.
    /// </summary>
    internal static class Json
    {
        // glTF nests a handful of levels; the cap turns a hostile file into an exception instead
        // of a stack overflow, which would take the game down.
        private const int MaxDepth = 512;

        public static JNode Parse(string text)
        {
            if (text == null) throw new FormatException("JSON: no text");
            var p = new Parser(text);
            if (p.Pos < text.Length && text[p.Pos] == '\uFEFF') p.Pos++;
            p.SkipWs();
            JNode root = p.Value(0);
            p.SkipWs();
            if (p.Pos < text.Length) throw p.Error("unexpected text after the value");
            return root;
        }

        private sealed class Parser
        {
            private readonly string _s;
            public int Pos;

            public Parser(string s) { _s = s; }

            public FormatException Error(string what)
            {
                return new FormatException("JSON: " + what + " at offset " + Pos);
            }

            public void SkipWs()
            {
                while (Pos < _s.Length)
                {
                    char c = _s[Pos];
                    if (c != ' ' && c != '\t' && c != '\n' && c != '\r') return;
                    Pos++;
                }
            }

            public JNode Value(int depth)
            {
                if (Pos >= _s.Length) throw Error("unexpected end");
                char c = _s[Pos];
                switch (c)
                {
                    case '{': return ReadObject(depth + 1);
                    case '[': return ReadArray(depth + 1);
                    case '"': return new JNode { Kind = JKind.String, Str = ReadString() };
                    case 't': Word("true"); return new JNode { Kind = JKind.Bool, Bool = true };
                    case 'f': Word("false"); return new JNode { Kind = JKind.Bool, Bool = false };
                    case 'n': Word("null"); return new JNode { Kind = JKind.Null };
                    default:
                        if (c == '-' || (c >= '0' && c <= '9')) return ReadNumber();
                        throw Error("unexpected character '" + c + "'");
                }
            }

            private JNode ReadObject(int depth)
            {
                if (depth > MaxDepth) throw Error("nested too deeply");
                var n = new JNode { Kind = JKind.Object, Obj = new Dictionary<string, JNode>(StringComparer.Ordinal) };
                Pos++;
                SkipWs();
                if (Pos < _s.Length && _s[Pos] == '}') { Pos++; return n; }
                while (true)
                {
                    if (Pos >= _s.Length || _s[Pos] != '"') throw Error("expected a key");
                    string key = ReadString();
                    SkipWs();
                    if (Pos >= _s.Length || _s[Pos] != ':') throw Error("expected ':'");
                    Pos++;
                    SkipWs();
                    // A repeated key keeps its last value.
                    n.Obj[key] = Value(depth);
                    SkipWs();
                    if (Pos >= _s.Length) throw Error("unexpected end in an object");
                    char c = _s[Pos++];
                    if (c == '}') return n;
                    if (c != ',') { Pos--; throw Error("expected ',' or '}'"); }
                    SkipWs();
                }
            }

            private JNode ReadArray(int depth)
            {
                if (depth > MaxDepth) throw Error("nested too deeply");
                var n = new JNode { Kind = JKind.Array, Arr = new List<JNode>() };
                Pos++;
                SkipWs();
                if (Pos < _s.Length && _s[Pos] == ']') { Pos++; return n; }
                while (true)
                {
                    n.Arr.Add(Value(depth));
                    SkipWs();
                    if (Pos >= _s.Length) throw Error("unexpected end in an array");
                    char c = _s[Pos++];
                    if (c == ']') return n;
                    if (c != ',') { Pos--; throw Error("expected ',' or ']'"); }
                    SkipWs();
                }
            }

            private void Word(string w)
            {
                if (string.CompareOrdinal(_s, Pos, w, 0, w.Length) != 0) throw Error("unknown literal");
                Pos += w.Length;
            }

            /// <summary>Reads a string starting at its opening quote; escapes are decoded.</summary>
            private string ReadString()
            {
                int start = ++Pos;
                // Most strings have no escape: take them as one substring.
                while (Pos < _s.Length)
                {
                    char c = _s[Pos];
                    if (c == '"') { Pos++; return _s.Substring(start, Pos - 1 - start); }
                    if (c == '\\') break;
                    if (c < 0x20) throw Error("control character in a string");
                    Pos++;
                }
                var sb = new StringBuilder(_s, start, Pos - start, Pos - start + 16);
                while (Pos < _s.Length)
                {
                    char c = _s[Pos++];
                    if (c == '"') return sb.ToString();
                    if (c < 0x20) { Pos--; throw Error("control character in a string"); }
                    if (c != '\\') { sb.Append(c); continue; }
                    if (Pos >= _s.Length) break;
                    char e = _s[Pos++];
                    switch (e)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            // Each \uXXXX is one UTF-16 unit, so a surrogate pair written as two
                            // escapes comes out as the pair.
                            int v = 0;
                            for (int k = 0; k < 4; k++)
                            {
                                int h = Pos < _s.Length ? Hex(_s[Pos]) : -1;
                                if (h < 0) throw Error("bad \\u escape");
                                v = v * 16 + h;
                                Pos++;
                            }
                            sb.Append((char)v);
                            break;
                        default:
                            Pos--;
                            throw Error("bad escape '\\" + e + "'");
                    }
                }
                throw Error("unterminated string");
            }

            private static int Hex(char c)
            {
                if (c >= '0' && c <= '9') return c - '0';
                if (c >= 'a' && c <= 'f') return c - 'a' + 10;
                if (c >= 'A' && c <= 'F') return c - 'A' + 10;
                return -1;
            }

            /// <summary>-?(0|[1-9][0-9]*)(.[0-9]+)?([eE][+-]?[0-9]+)? read with the invariant culture.</summary>
            private JNode ReadNumber()
            {
                int start = Pos;
                if (_s[Pos] == '-') Pos++;
                if (Pos < _s.Length && _s[Pos] == '0') Pos++;
                else if (Digits() == 0) throw Error("bad number");
                if (Pos < _s.Length && _s[Pos] == '.')
                {
                    Pos++;
                    if (Digits() == 0) throw Error("bad number");
                }
                if (Pos < _s.Length && (_s[Pos] == 'e' || _s[Pos] == 'E'))
                {
                    Pos++;
                    if (Pos < _s.Length && (_s[Pos] == '+' || _s[Pos] == '-')) Pos++;
                    if (Digits() == 0) throw Error("bad number");
                }
                double d;
                if (!double.TryParse(_s.Substring(start, Pos - start), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                    throw Error("number out of range");
                return new JNode { Kind = JKind.Number, Num = d };
            }

            private int Digits()
            {
                int from = Pos;
                while (Pos < _s.Length && _s[Pos] >= '0' && _s[Pos] <= '9') Pos++;
                return Pos - from;
            }
        }
    }
}

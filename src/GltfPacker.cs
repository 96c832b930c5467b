using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace PeakSkin
{
    /// <summary>
    /// 把 glTF 文本工程压成一个自包含 GLB。
    ///   1. 用 Json.Parse 解析原 gltf 文本；
    ///   2. 每个 buffer 按 uri（data: / 本地文件）读成原始字节，读不到就按 byteLength 补 0；
    ///   3. 原有的 bufferView 全部重排到一个新 buffer 里；
    ///   4. 每个只带 uri 的 image 读出字节、嗅出 mimeType，追加进新 buffer，
    ///      并补一个指向这段字节的 bufferView；
    ///   5. 重写 JSON + BIN chunk，返回 GLB 字节。
    ///
    /// 返回 null 的情况：gltf 文本为空、JSON 解析失败、根节点不是对象。
    /// </summary>
    internal static class GltfPacker
    {
        /// <summary>
        /// Written little-endian as the first word of the 12-byte GLB header; the two chunk codes
        /// below go into each chunk header.
        /// </summary>
        private const uint Magic = 0x46546C67; // "glTF"
        private const uint ChunkJson = 0x4E4F534A; // "JSON"
        private const uint ChunkBin = 0x004E4942; // "BIN\0"

        /// <summary>
        /// Returns the finished GLB bytes; baseDir is the folder relative uris are resolved
        /// against, and log receives warnings and a final summary line.
        /// </summary>
        public static byte[] Pack(string gltfJson, string baseDir, Action<string> log)
        {
            // A no-op logger lets every later step call log without a null check.
            if (log == null) log = _ => { };
            if (string.IsNullOrEmpty(gltfJson)) { log("[gltf] 空 gltf 文本"); return null; }
            // An empty base directory falls back to the current directory, so Path.Combine still
            // produces a usable relative path.
            if (string.IsNullOrEmpty(baseDir)) baseDir = ".";

            JNode doc;
            try
            {
                doc = Json.Parse(gltfJson);
            }
            catch (Exception e)
            {
                log("[gltf] JSON 解析失败: " + e.Message);
                return null;
            }
            if (!doc.IsObject) { log("[gltf] 根节点不是对象"); return null; }
            // An object node with no dictionary gets one here, because the steps below write keys
            // straight into doc.Obj.
            if (doc.Obj == null) doc.Obj = new Dictionary<string, JNode>(StringComparer.Ordinal);

            // asset.version 统一写成 2.0
            JNode asset = doc["asset"];
            // A missing or non-object asset is replaced by a fresh object so the version can be
            // written into it.
            if (!asset.IsObject)
            {
                asset = NewObj();
                doc.Obj["asset"] = asset;
            }
            asset.Obj["version"] = NewStr("2.0");

            JNode buffersNode = doc["buffers"];
            int bufferCount = buffersNode.Count;
            List<byte[]> buffers = new List<byte[]>(bufferCount);
            List<int> bufferOffsets = new List<int>(bufferCount);
            // Loaded buffers keep their original indices, so each bufferView can still find its
            // source by its buffer field.
            for (int i = 0; i < bufferCount; i++)
            {
                JNode b = buffersNode[i];
                int declared = b.IntOr("byteLength", 0);
                if (declared < 0) declared = 0;
                // A byteOffset on the buffer entry itself is remembered and added to every view's
                // start when copying.
                bufferOffsets.Add(b.IntOr("byteOffset", 0));
                byte[] data = ReadUri(b.StringOr("uri", null), baseDir, log, "buffer", i);
                // An unreadable buffer becomes its declared size in zeros, e.g. byteLength 64
                // gives 64 zero bytes, so views into it still copy their full length.
                if (data == null)
                {
                    log("[gltf] buffer[" + i + "] 无数据，用 " + declared + " 字节 0 占位");
                    data = new byte[declared];
                }
                buffers.Add(data);
            }

            // 原有 bufferView 全部重排进新 buffer（统一成单 buffer 方便收尾）
            JNode views = doc["bufferViews"];
            if (!views.IsArray)
            {
                views = NewArr();
                doc.Obj["bufferViews"] = views;
            }
            int viewCount = views.Count;
            // The capacity is only a starting estimate, never below 1024 bytes.
            MemoryStream rebuilt = new MemoryStream(Math.Max(1024, TotalLength(buffers)));
            int extraViews = 0;
            for (int i = 0; i < viewCount; i++)
            {
                JNode v = views[i];
                // Entries that are not objects are skipped and left exactly as they were.
                if (v.Obj == null) continue;
                // Missing fields default to 0, so a view with no buffer field reads from buffer 0
                // at offset 0.
                int bi = v.IntOr("buffer", 0), off = v.IntOr("byteOffset", 0), len = v.IntOr("byteLength", 0);
                if (len < 0) len = 0;
                // Each view starts at the next multiple of 4: with 13 bytes written, Align4 gives
                // 16 and Pad adds three zero bytes.
                int newOff = Align4((int)rebuilt.Length);
                Pad(rebuilt, newOff);
                byte[] src = (bi >= 0 && bi < buffers.Count) ? buffers[bi] : null;
                int srcStart = (src != null ? bufferOffsets[bi] : 0) + off;
                int copied = 0;
                // Only bytes that exist are copied: with a 100-byte buffer, offset 90 and length
                // 20, srcStart is 90 and copied is 10, so the last 10 bytes of the piece stay
                // zero. A start past the end copies nothing.
                if (src != null && srcStart >= 0 && srcStart <= src.Length)
                {
                    copied = Math.Min(len, src.Length - srcStart);
                }
                if (copied < len) log("[gltf] bufferView[" + i + "] 越界(off=" + off + " len=" + len + ")，只拷到 " + copied + " 字节");
                byte[] piece = new byte[len]; // 越界部分留 0
                if (copied > 0) Buffer.BlockCopy(src, srcStart, piece, 0, copied);
                // The full declared length is written even when less was copied, so the view's
                // byteLength still matches its slice of the new buffer.
                rebuilt.Write(piece, 0, len);
                // Views are edited in place and keep their indices, so accessors and images
                // already pointing at a view need no change.
                v.Obj["byteOffset"] = NewInt(newOff);
                v.Obj["buffer"] = NewInt(0);
            }

            // 核心：把 image uri 指向的字节搬进 BIN，补上 bufferView，改成标准 image
            JNode images = doc["images"];
            for (int i = 0; i < images.Count; i++)
            {
                JNode img = images[i];
                if (img.Obj == null) continue;
                if (img.Has("bufferView"))
                {
                    // 已经是标准写法，只确保没有残留的 uri
                    if (img.Has("uri")) img.Obj.Remove("uri");
                    continue;
                }
                string uri = img.StringOr("uri", null);
                // Images with neither a bufferView nor a uri are left untouched.
                if (string.IsNullOrEmpty(uri)) continue;
                byte[] imgBytes = ReadUri(uri, baseDir, log, "image", i);
                // Only PNG and JPEG are recognized; any other content is handled the same way as a
                // failed read.
                string mime = imgBytes != null ? MimeOf(imgBytes) : null;
                if (imgBytes == null || mime == null)
                {
                    // 读不到或嗅不出格式就去掉 uri，让这张图空着
                    img.Obj.Remove("uri");
                    log("[gltf] image[" + i + "] 跳过(" + (imgBytes == null ? "读不到" : "未知格式") + "): " + Short(uri));
                    continue;
                }
                int newOff = Align4((int)rebuilt.Length);
                Pad(rebuilt, newOff);
                rebuilt.Write(imgBytes, 0, imgBytes.Length);

                // New views go after all existing ones, so with 5 original views the first packed
                // image gets view 5 and the next gets view 6.
                int newViewIdx = viewCount + extraViews;
                extraViews++;
                JNode bv = NewObj();
                bv.Obj["buffer"] = NewInt(0);
                bv.Obj["byteOffset"] = NewInt(newOff);
                bv.Obj["byteLength"] = NewInt(imgBytes.Length);
                views.Arr.Add(bv);

                img.Obj["bufferView"] = NewInt(newViewIdx);
                img.Obj["mimeType"] = NewStr(mime);
                img.Obj.Remove("uri");
            }

            // Padding the tail keeps the BIN chunk length a multiple of 4.
            Pad(rebuilt, Align4((int)rebuilt.Length));
            byte[] bin = rebuilt.ToArray();
            rebuilt.Dispose();

            // 收尾：单一 buffer 引用指向我们的 BIN chunk（无 bin 数据就整个 buffers 不要）
            if (bin.Length > 0)
            {
                // The single buffer has no uri, which in a GLB means it refers to the BIN chunk;
                // every bufferView was already pointed at index 0 above.
                JNode b0 = NewObj();
                b0.Obj["byteLength"] = NewInt(bin.Length);
                JNode arr = NewArr();
                arr.Arr.Add(b0);
                doc.Obj["buffers"] = arr;
            }
            else
            {
                // With no binary data no BIN chunk is written, so the buffers array is removed and
                // only the JSON chunk remains.
                doc.Obj.Remove("buffers");
            }

            string newJson = ToJson(doc);
            byte[] jsonBytes = Encoding.UTF8.GetBytes(newJson);
            // The JSON is padded with spaces to a multiple of 4: 1021 bytes gives 1021 & 3 = 1 and
            // a pad of 3, while 1024 bytes gives a pad of 0.
            int jsonPad = (4 - (jsonBytes.Length & 3)) & 3; // JSON chunk 用空格补齐
            // The 12-byte file header plus an 8-byte header per chunk: 1024 bytes of padded JSON
            // and a 200-byte BIN give 12 + 8 + 1024 + 8 + 200 = 1252.
            int total = 12 + 8 + jsonBytes.Length + jsonPad;
            if (bin.Length > 0) total += 8 + bin.Length;

            byte[] glb = new byte[total];
            WriteU32(glb, 0, Magic);
            // Container version 2, followed by the total file length.
            WriteU32(glb, 4, 2);
            WriteU32(glb, 8, (uint)total);
            int p = 12;
            // The chunk length counts the padding but not the 8-byte chunk header itself.
            WriteU32(glb, p, (uint)(jsonBytes.Length + jsonPad));
            WriteU32(glb, p + 4, ChunkJson);
            p += 8;
            Buffer.BlockCopy(jsonBytes, 0, glb, p, jsonBytes.Length);
            p += jsonBytes.Length;
            for (int i = 0; i < jsonPad; i++) glb[p++] = 0x20;
            if (bin.Length > 0)
            {
                WriteU32(glb, p, (uint)bin.Length);
                WriteU32(glb, p + 4, ChunkBin);
                p += 8;
                Buffer.BlockCopy(bin, 0, glb, p, bin.Length);
            }

            log("[gltf] packed: views=" + (viewCount + extraViews) + " (新增 " + extraViews + ") bin=" + bin.Length + " glb=" + total);
            return glb;
        }

        // ---------------------------------------------------------------- URI 解析 + 容错

        /// <summary>
        /// 读一个 uri 指向的字节：data: / file:// / 绝对 / 相对；http(s) 远程 uri 跳过。
        /// 路径先解一次转义、再解两次转义，两种都试；
        /// 最后做大小写不敏感兜底。
        /// </summary>
        private static byte[] ReadUri(string uri, string baseDir, Action<string> log, string kind, int index)
        {
            if (string.IsNullOrEmpty(uri)) return null;
            uri = uri.Trim();

            // Embedded data is decoded before any path handling, so data: uris never touch the
            // file system.
            if (uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                return DecodeDataUri(uri);
            }

            string low = uri.ToLowerInvariant();
            // Remote uris are not fetched and are treated as unreadable.
            if (low.StartsWith("http://") || low.StartsWith("https://"))
            {
                log("[gltf] " + kind + "[" + index + "] 远程 uri 跳过: " + Short(uri));
                return null;
            }

            string rel = uri;
            if (low.StartsWith("file://"))
            {
                rel = uri.Substring(7);
                // file:///G:/x -> /G:/x
                if (rel.Length > 2 && rel[0] == '/' && rel[2] == ':') rel = rel.Substring(1);
            }

            string found = ResolvePath(baseDir, rel);
            if (found == null)
            {
                log("[gltf] " + kind + "[" + index + "] 找不到文件: " + Short(uri));
                return null;
            }
            // Read errors are logged and turned into null, the same result as a file that was not
            // found.
            try
            {
                return File.ReadAllBytes(found);
            }
            catch (Exception e)
            {
                log("[gltf] " + kind + "[" + index + "] 读取失败: " + Short(uri) + " " + e.Message);
                return null;
            }
        }

        private static string ResolvePath(string baseDir, string rel)
        {
            // The path is tried unescaped once and then twice, so %2520a.png is tried as %20a.png
            // and then with a real space; text without % gives the same candidate twice.
            string[] candidates = { Unescape(rel), Unescape(Unescape(rel)) };
            foreach (string cand in candidates)
            {
                if (cand == null) continue;
                // Backslashes become slashes and leading / and ./ are stripped, so /tex/a.png and
                // ./tex/a.png both resolve under baseDir.
                string x = cand.Replace('\\', '/').Trim();
                while (x.StartsWith("/")) x = x.Substring(1);
                while (x.StartsWith("./")) x = x.Substring(2);
                if (x.Length == 0) continue;
                // A rooted path such as G:/x is used as is; otherwise it is joined onto baseDir
                // using the platform separator.
                string full = Path.IsPathRooted(x) ? x : Path.Combine(baseDir, x.Replace('/', Path.DirectorySeparatorChar));
                if (File.Exists(full)) return full;
                // If the exact name is missing, the folders are searched ignoring case before the
                // next candidate is tried.
                string ci = WalkCaseInsensitive(baseDir, x);
                if (ci != null) return ci;
            }
            return null;
        }

        /// <summary>
        /// 逐级目录做一次大小写不敏感匹配：每级先直接探一次，探不到再枚举目录比对名字。
        /// </summary>
        private static string WalkCaseInsensitive(string baseDir, string rel)
        {
            string cur = baseDir;
            string[] parts = rel.Replace('\\', '/').Split('/');
            foreach (string part in parts)
            {
                if (part.Length == 0 || part == ".") continue;
                // A .. step moves to the parent folder and gives up at the root, where
                // GetDirectoryName returns null.
                if (part == "..")
                {
                    string up = Path.GetDirectoryName(cur);
                    if (up == null) return null;
                    cur = up;
                    continue;
                }
                string direct = Path.Combine(cur, part);
                // An exact name that exists is taken without listing the directory.
                if (File.Exists(direct) || Directory.Exists(direct))
                {
                    cur = direct;
                    continue;
                }
                string match = null;
                try
                {
                    // The first entry whose name matches ignoring case wins; a listing error
                    // leaves match null, which ends the walk.
                    foreach (string entry in Directory.EnumerateFileSystemEntries(cur))
                    {
                        if (string.Equals(Path.GetFileName(entry), part, StringComparison.OrdinalIgnoreCase))
                        {
                            match = entry;
                            break;
                        }
                    }
                }
                catch
                {
                }
                if (match == null) return null;
                cur = match;
            }
            // A walk that ends on a directory counts as not found.
            return File.Exists(cur) ? cur : null;
        }

        private static byte[] DecodeDataUri(string uri)
        {
            // Everything between data: and the first comma is the header, e.g.
            // data:application/octet-stream;base64,AAE gives the media type with ;base64 as header
            // and AAE as payload.
            int comma = uri.IndexOf(',');
            if (comma < 0) return null;
            string header = comma > 5 ? uri.Substring(5, comma - 5) : "";
            string payload = uri.Substring(comma + 1);
            // Without base64 in the header the payload is percent-decoded text, returned as UTF-8
            // bytes.
            if (header.IndexOf("base64", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return Encoding.UTF8.GetBytes(Unescape(payload) ?? "");
            }
            StringBuilder clean = new StringBuilder(payload.Length + 4);
            for (int i = 0; i < payload.Length; i++)
            {
                char c = payload[i];
                // Whitespace is dropped and the URL-safe - and _ are mapped to + and /, so both
                // base64 alphabets decode.
                if (c == ' ' || c == '\r' || c == '\n' || c == '\t') continue;
                if (c == '-') c = '+';
                else if (c == '_') c = '/';
                clean.Append(c);
            }
            while ((clean.Length & 3) != 0) clean.Append('=');
            // The loop above restores missing padding, turning the 3-character AAE into AAE=;
            // input that Convert still rejects yields null.
            try
            {
                return Convert.FromBase64String(clean.ToString());
            }
            catch
            {
                return null;
            }
        }

        /// <summary>只认魔数嗅 PNG/JPEG；认不出来返回 null</summary>
        private static string MimeOf(byte[] d)
        {
            if (d == null) return null;
            if (d.Length >= 8 && d[0] == 0x89 && d[1] == 0x50 && d[2] == 0x4E && d[3] == 0x47
                && d[4] == 0x0D && d[5] == 0x0A && d[6] == 0x1A && d[7] == 0x0A) return "image/png";
            if (d.Length >= 3 && d[0] == 0xFF && d[1] == 0xD8 && d[2] == 0xFF) return "image/jpeg";
            return null;
        }

        private static string Unescape(string s)
        {
            // Strings without % come back unchanged, and a failed unescape also returns the input,
            // so callers never get an exception from here.
            if (s == null || s.IndexOf('%') < 0) return s;
            try
            {
                return Uri.UnescapeDataString(s);
            }
            catch
            {
                return s;
            }
        }

        private static string Short(string s)
        {
            // Log lines cut uris to 96 characters plus an ellipsis, which stops long data: uris
            // from flooding the log.
            if (s == null) return "";
            return s.Length <= 96 ? s : s.Substring(0, 96) + "...";
        }

        // ---------------------------------------------------------------- JSON 序列化

        private static string ToJson(JNode n)
        {
            // Starts with a 64 KB builder that WriteJson fills recursively.
            StringBuilder sb = new StringBuilder(1 << 16);
            WriteJson(n, sb);
            return sb.ToString();
        }

        private static void WriteJson(JNode n, StringBuilder sb)
        {
            // A null node, like any kind not handled below, is written as null.
            if (n == null) { sb.Append("null"); return; }
            switch (n.Kind)
            {
                case JKind.Bool:
                    sb.Append(n.Bool ? "true" : "false");
                    break;
                case JKind.Number:
                    sb.Append(NumStr(n.Num));
                    break;
                case JKind.String:
                    WriteString(n.Str, sb);
                    break;
                case JKind.Array:
                    sb.Append('[');
                    if (n.Arr != null)
                    {
                        for (int i = 0; i < n.Arr.Count; i++)
                        {
                            if (i > 0) sb.Append(',');
                            WriteJson(n.Arr[i], sb);
                        }
                    }
                    sb.Append(']');
                    break;
                case JKind.Object:
                    sb.Append('{');
                    if (n.Obj != null)
                    {
                        bool first = true;
                        // Keys come out in the dictionary's enumeration order, and the output
                        // contains no whitespace.
                        foreach (KeyValuePair<string, JNode> kv in n.Obj)
                        {
                            if (!first) sb.Append(',');
                            first = false;
                            WriteString(kv.Key, sb);
                            sb.Append(':');
                            WriteJson(kv.Value, sb);
                        }
                    }
                    sb.Append('}');
                    break;
                default:
                    sb.Append("null");
                    break;
            }
        }

        private static void WriteString(string s, StringBuilder sb)
        {
            sb.Append('"');
            if (s != null)
            {
                for (int i = 0; i < s.Length; i++)
                {
                    char c = s[i];
                    switch (c)
                    {
                        case '"': sb.Append("\\\""); break;
                        case '\\': sb.Append("\\\\"); break;
                        case '\b': sb.Append("\\b"); break;
                        case '\f': sb.Append("\\f"); break;
                        case '\n': sb.Append("\\n"); break;
                        case '\r': sb.Append("\\r"); break;
                        case '\t': sb.Append("\\t"); break;
                        default:
                            if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                            else sb.Append(c);
                            break;
                    }
                }
            }
            sb.Append('"');
        }

        private static string NumStr(double d)
        {
            // JSON has no NaN or infinity, so both are written as 0.
            if (double.IsNaN(d) || double.IsInfinity(d)) return "0";
            // Whole numbers below 9e15 in magnitude print without a decimal point, so 3.0 becomes
            // 3 and indices stay integers; other values use round-trip format, such as 0.5.
            if (d == Math.Floor(d) && Math.Abs(d) < 9e15)
                return ((long)d).ToString(CultureInfo.InvariantCulture);
            return d.ToString("R", CultureInfo.InvariantCulture);
        }

        // ---------------------------------------------------------------- 二进制小工具

        private static int Align4(int v) => (v + 3) & ~3;

        /// <summary>
        /// Appends zero bytes until the stream reaches the given length; a stream already that long
        /// is left alone.
        /// </summary>
        private static void Pad(Stream s, int to)
        {
            while (s.Length < to) s.WriteByte(0);
        }

        /// <summary>
        /// Writes v little-endian as GLB requires: 1252, which is 0x4E4, becomes E4 04 00 00.
        /// </summary>
        private static void WriteU32(byte[] b, int off, uint v)
        {
            b[off] = (byte)v;
            b[off + 1] = (byte)(v >> 8);
            b[off + 2] = (byte)(v >> 16);
            b[off + 3] = (byte)(v >> 24);
        }

        /// <summary>
        /// New object nodes use ordinal key comparison, like the root dictionary created in Pack.
        /// </summary>
        private static JNode NewObj() => new JNode { Kind = JKind.Object, Obj = new Dictionary<string, JNode>(StringComparer.Ordinal) };
        private static JNode NewArr() => new JNode { Kind = JKind.Array, Arr = new List<JNode>() };
        /// <summary>
        /// Ints are stored as double in Num, and NumStr prints them back without a decimal point.
        /// </summary>
        private static JNode NewInt(int v) => new JNode { Kind = JKind.Number, Num = v };
        private static JNode NewStr(string v) => new JNode { Kind = JKind.String, Str = v };

        /// <summary>
        /// Only sizes the MemoryStream; each non-null part counts its length plus 8 bytes.
        /// </summary>
        private static int TotalLength(List<byte[]> parts)
        {
            int n = 0;
            for (int i = 0; i < parts.Count; i++) if (parts[i] != null) n += parts[i].Length + 8;
            return n;
        }
    }
}

/*
 * Turns the bytes of a binary FBX file into a RawModel: a node hierarchy, triangle meshes with
 * optional skin weights and inverse bind matrices, materials and their textures. Read resets the
 * record counter and calls ReadCore, which first parses the whole record tree through ParseTop,
 * ReadNode, ReadProp and ReadArray, then indexes the Objects records by id and records their
 * Connections in a Graph. From that graph it builds nodes from Model objects with local matrices
 * taken from their Properties70, turns the up axis to Y on the roots, reads materials and
 * textures, and bakes each geometry into primitives through BuildMesh and AttachSkin. Matrices
 * stay row-major double[16] in row-vector form until they are stored, when they are moved into
 * Unity's Z-negated frame. Last, every position is rescaled uniformly when the measured body
 * height falls outside a plausible range, and any exception ends in a log line and a null result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

namespace PeakSkin
{
    /// Binary FBX reader. Parses the record tree itself, builds nodes, skinned
    /// meshes, materials and textures, and normalises the body to the
    /// reference height.
    internal static class FbxReader
    {
        /// <summary>
        /// Height in model units that an out-of-range body is rescaled to; with 1 unit read as 1
        /// metre, a body measuring 170 units gets the factor 1.7 / 170 = 0.01.
        /// </summary>
        private const float TargetHeight = 1.7f;
        /// <summary>
        /// Bounds of the accepted body height: anything from 0.35 to 4.5 units keeps its own scale,
        /// so only bodies far outside human size in metres are rescaled.
        /// </summary>
        private const float HeightLow = 0.35f;
        private const float HeightHigh = 4.5f;
        /// <summary>
        /// Caps on the total record count and on record nesting, both checked in ReadNode, so a
        /// corrupt file ends in an FbxError rather than in unbounded recursion or allocation.
        /// </summary>
        private const int MaxNodes = 400000;
        private const int MaxDepth = 200;
        /// <summary>
        /// Records read so far in the current parse; it is static, so Read resets it before each
        /// parse and ReadNode increments it once per record.
        /// </summary>
        private static int _nodesRead;

        /// <summary>
        /// Entry point that returns null instead of throwing for bad input: a format FbxError and
        /// any other exception raised during parsing are both logged and give a null result. A null
        /// log becomes a no-op delegate so the rest of the code can call log unconditionally.
        /// </summary>
        public static RawModel Read(byte[] bytes, string baseDir, Action<string> log)
        {
            if (log == null) log = delegate(string x) { };
            if (bytes == null)
            {
                log("[fbx] no data");
                return null;
            }
            // Texture lookups resolve paths against baseDir, so an empty one falls back to the
            // process working directory.
            if (string.IsNullOrEmpty(baseDir))
                baseDir = Directory.GetCurrentDirectory();
            try
            {
                _nodesRead = 0;
                return ReadCore(bytes, baseDir, log);
            }
            catch (FbxError e)
            {
                log("[fbx] " + e.Message);
                return null;
            }
            catch (Exception e)
            {
                log("[fbx] parse failed: " + e.GetType().Name + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Linear search; the first top-level record with that name wins, and null comes back when
        /// there is none.
        /// </summary>
        private static Node FindTop(List<Node> tops, string name)
        {
            for (int i = 0; i < tops.Count; i++)
                if (tops[i].Name == name) return tops[i];
            return null;
        }

        /// <summary>
        /// Checks the 27-byte header (20-byte magic, three bytes, then a little-endian uint32
        /// version at offset 23) and reads top-level records from offset 27 until a null record
        /// appears or too few bytes remain for another record header, which leaves the trailing
        /// footer unread.
        /// </summary>
        private static List<Node> ParseTop(byte[] bytes, out uint version)
        {
            version = 0;
            if (bytes.Length < 27)
                throw new FbxError("file is only " + bytes.Length + " bytes, needs at least 27");
            string magic = Encoding.ASCII.GetString(bytes, 0, 20);
            if (magic != "Kaydara FBX Binary  ")
            {
                // A text FBX starts with ';' comment lines, which LooksAscii detects so the error
                // can name the real problem.
                if (LooksAscii(bytes))
                    throw new FbxError("ascii fbx not supported");
                throw new FbxError("bad magic, not a binary FBX file");
            }
            version = (uint)(bytes[23] | (bytes[24] << 8) | (bytes[25] << 16) | (bytes[26] << 24));
            // 7500 moved record offsets and counts to 64 bits.
            bool wide = version >= 7500;
            // Record header size is three offsets or counts plus a one-byte name length: 3 * 8 + 1
            // = 25 in the wide layout, 3 * 4 + 1 = 13 otherwise.
            int nodeOverhead = wide ? 25 : 13;
            Rd r = new Rd(bytes);
            r.P = 27;
            var tops = new List<Node>();
            while (r.Left >= nodeOverhead)
            {
                Node n = ReadNode(r, wide, bytes.Length, 0);
                if (n == null) break;
                tops.Add(n);
            }
            if (tops.Count == 0)
                throw new FbxError("no top level record in the file");
            return tops;
        }

        /// <summary>
        /// Scans at most the first 400 bytes: whitespace and NUL bytes are passed over, a ';' seen
        /// first means text, and any other byte seen first means not text.
        /// </summary>
        private static bool LooksAscii(byte[] bytes)
        {
            int sample = Math.Min(bytes.Length, 400);
            for (int i = 0; i < sample; i++)
            {
                byte b = bytes[i];
                if (b == ';') return true;
                if (b != ' ' && b != '\t' && b != '\r' && b != '\n' && b != 0) return false;
            }
            return false;
        }

        /// <summary>
        /// Reads one record and, recursively, its children. end is an absolute file offset, so end
        /// 0 marks the null record that closes a child list. limit is the parent's end (the file
        /// length at top level), and a child whose end passes it is rejected as corrupt. After the
        /// children the cursor jumps to end, which skips any bytes between the last child and the
        /// record's end.
        /// </summary>
        private static Node ReadNode(Rd r, bool wide, int limit, int depth)
        {
            if (depth > MaxDepth)
                throw new FbxError("record nesting deeper than " + MaxDepth);
            int nodeOverhead = wide ? 25 : 13;
            if (r.Left < nodeOverhead) return null;
            long end = wide ? (long)r.U64() : r.U32();
            long nprops = wide ? (long)r.U64() : r.U32();
            long plen = wide ? (long)r.U64() : r.U32();
            int nlen = r.U8();
            if (end == 0)
                return null; // null record
            if (end > r.B.Length)
                throw new FbxError("truncated record at offset " + (r.P - 1) + ": claims end offset " + end + " but the file is " + r.B.Length + " bytes");
            if (nlen > 255 || end < r.P || end > limit || nprops < 0 || nprops > 1000000 || plen < 0)
                throw new FbxError("corrupt record at offset " + (r.P - 1) + " (end=" + end + " props=" + nprops + " propLen=" + plen + " nameLen=" + nlen + ")");
            if (++_nodesRead > MaxNodes)
                throw new FbxError("more than " + MaxNodes + " records, giving up");
            Node n = new Node();
            n.Name = r.Ascii(nlen);
            // Each property is parsed by its own type code, which moves the cursor past it; plen
            // is only checked for a negative value.
            for (long i = 0; i < nprops; i++)
                n.Props.Add(ReadProp(r));
            // Children follow only while a full record header still fits before end; a null child
            // record ends the list early.
            while (r.P + nodeOverhead <= end)
            {
                Node k = ReadNode(r, wide, (int)end, depth + 1);
                if (k == null) break;
                n.Kids.Add(k);
            }
            // Children that consumed bytes beyond the parent's end mean the offsets in the file
            // disagree with each other.
            if (r.P > end)
                throw new FbxError("record '" + n.Name + "' ran past its end offset");
            r.P = (int)end;
            return n;
        }

        /// <summary>
        /// One typed property: 'Y' int16, 'C' bool from one byte, 'I' int32, 'F' float, 'D' double,
        /// 'L' int64, 'S' string and 'R' raw bytes with an int32 length, and lower-case codes for
        /// arrays. Numbers come back boxed, so callers convert them through Node.Lng and Node.Dbl.
        /// </summary>
        private static object ReadProp(Rd r)
        {
            byte code = r.U8();
            switch (code)
            {
                case (byte)'Y': return (short)r.U16();
                case (byte)'C': return r.U8() != 0;
                case (byte)'I': return r.I32();
                case (byte)'F': return r.F32();
                case (byte)'D': return r.F64();
                case (byte)'L': return r.I64();
                case (byte)'S':
                {
                    int n = r.I32();
                    if (n < 0 || n > r.Left)
                        throw new FbxError("string of " + n + " bytes at offset " + r.P);
                    byte[] b = r.Take(n);
                    // The string is cut at its first NUL byte, so anything after an embedded zero
                    // is dropped.
                    int zero = 0;
                    while (zero < b.Length && b[zero] != 0) zero++;
                    return Encoding.UTF8.GetString(b, 0, zero);
                }
                case (byte)'R':
                {
                    int n = r.I32();
                    if (n < 0 || n > r.Left)
                        throw new FbxError("raw blob of " + n + " bytes at offset " + r.P);
                    return r.Take(n);
                }
                case (byte)'f': return ReadArray(r, 4, 'f');
                case (byte)'d': return ReadArray(r, 8, 'd');
                case (byte)'l': return ReadArray(r, 8, 'l');
                case (byte)'i': return ReadArray(r, 4, 'i');
                case (byte)'b': return ReadArray(r, 1, 'b');
                default:
                    throw new FbxError("unknown property type '" + (char)code + "' (0x" + code.ToString("X2") + ") at offset " + (r.P - 1));
            }
        }

        /// <summary>
        /// The array header is element count, encoding (0 plain, 1 zlib) and stored byte length;
        /// the stored bytes are always consumed in full before decoding. Example: 100 doubles
        /// compressed into 300 bytes read bytelen 300, inflate, and must yield at least 100 * 8 =
        /// 800 bytes. Extra decoded bytes are ignored.
        /// </summary>
        private static object ReadArray(Rd r, int elem, char kind)
        {
            int count = r.I32();
            int enc = r.I32();
            int bytelen = r.I32();
            if (count < 0 || bytelen < 0 || bytelen > r.Left)
                throw new FbxError("array of " + count + " " + kind + " (byteLen " + bytelen + ") at offset " + r.P);
            byte[] raw = r.Take(bytelen);
            byte[] data;
            if (enc == 0) data = raw;
            else if (enc == 1) data = Inflate(raw);
            else throw new FbxError("array encoding " + enc + " not supported");
            // Computed in long so a huge count cannot overflow the size check.
            long need = (long)count * elem;
            if (need > int.MaxValue)
                throw new FbxError("array of " + count + " " + kind + " is too large");
            if (data.Length < need)
                throw new FbxError("array of " + count + " " + kind + " decoded to " + data.Length + " bytes, needs " + need);
            switch (kind)
            {
                case 'd':
                {
                    var a = new double[count];
                    for (int i = 0; i < count; i++) a[i] = BitConverter.ToDouble(data, i * 8);
                    return a;
                }
                case 'f':
                {
                    var a = new float[count];
                    for (int i = 0; i < count; i++) a[i] = BitConverter.ToSingle(data, i * 4);
                    return a;
                }
                case 'i':
                {
                    var a = new int[count];
                    for (int i = 0; i < count; i++) a[i] = BitConverter.ToInt32(data, i * 4);
                    return a;
                }
                case 'l':
                {
                    var a = new long[count];
                    for (int i = 0; i < count; i++) a[i] = BitConverter.ToInt64(data, i * 8);
                    return a;
                }
                // 'b' arrays come back as raw bytes, one per element, not as booleans.
                default:
                {
                    var a = new byte[count];
                    Buffer.BlockCopy(data, 0, a, 0, count);
                    return a;
                }
            }
        }

        // Zlib is usually what the compressed arrays carry; a raw deflate
        // stream without the zlib header is accepted too.
        private static byte[] Inflate(byte[] z)
        {
            // A zlib stream starts with a CMF byte whose low nibble is 8 for deflate; then the
            // 2-byte header is skipped and the 4-byte Adler-32 trailer left out, because
            // DeflateStream reads only raw deflate data. Example: 20 zlib bytes give a 14-byte
            // window starting at offset 2.
            bool hasZlibHeader = z.Length > 6 && (z[0] & 0x0F) == 8;
            int skip = hasZlibHeader ? 2 : 0;
            int len = z.Length - skip - (hasZlibHeader ? 4 : 0);
            if (len <= 0)
                throw new FbxError("compressed array has no payload (" + z.Length + " bytes)");
            try
            {
                using (MemoryStream src = new MemoryStream(z, skip, len, false))
                using (DeflateStream d = new DeflateStream(src, CompressionMode.Decompress))
                using (MemoryStream dst = new MemoryStream())
                {
                    d.CopyTo(dst);
                    return dst.ToArray();
                }
            }
            catch (Exception e)
            {
                // Any decoder failure becomes an FbxError so Read logs it as a format problem.
                throw new FbxError("compressed array could not be inflated: " + e.Message);
            }
        }

        // ---- row-major 4x4 matrices, row-vector convention (point p*M) ----

        private static double[] Ident()
        {
            return new double[] { 1, 0, 0, 0,
                                  0, 1, 0, 0,
                                  0, 0, 1, 0,
                                  0, 0, 0, 1 };
        }

        /// <summary>
        /// Row-vector product: p * (a * b) applies a first and then b, so chains of Mul read left
        /// to right in the order the transforms act on a point. Output row r is row r of a combined
        /// with the rows of b.
        /// </summary>
        private static double[] Mul(double[] a, double[] b)
        {
            var o = new double[16];
            for (int r = 0; r < 4; r++)
            {
                double x = a[r * 4 + 0], y = a[r * 4 + 1], z = a[r * 4 + 2], w = a[r * 4 + 3];
                for (int c = 0; c < 4; c++)
                    o[r * 4 + c] = x * b[0 + c] + y * b[4 + c] + z * b[8 + c] + w * b[12 + c];
            }
            return o;
        }

        /// <summary>
        /// The translation sits in the last row, elements 12 to 14, because p * M adds that row to
        /// x, y and z.
        /// </summary>
        private static double[] Trans(double x, double y, double z)
        {
            double[] m = Ident();
            m[12] = x; m[13] = y; m[14] = z;
            return m;
        }

        private static double[] ScaleOf(double sx, double sy, double sz)
        {
            double[] m = Ident();
            m[0] = sx; m[5] = sy; m[10] = sz;
            return m;
        }

        /// <summary>
        /// Degrees to a rotation that turns about X first, then Y, then Z, since Mul(Mul(Rx, Ry),
        /// Rz) acts left to right on row vectors. Each single-axis matrix is the transpose of its
        /// column-vector form; for example Rx holds sa at row 1, column 2 and -sa at row 2, column
        /// 1.
        /// </summary>
        private static double[] Euler(double dx, double dy, double dz)
        {
            double a = dx * Math.PI / 180.0, b = dy * Math.PI / 180.0, g = dz * Math.PI / 180.0;
            double ca = Math.Cos(a), sa = Math.Sin(a), cb = Math.Cos(b), sb = Math.Sin(b),
                   cg = Math.Cos(g), sg = Math.Sin(g);
            double[] Rx = Ident();
            Rx[5] = ca; Rx[6] = sa; Rx[9] = -sa; Rx[10] = ca;
            double[] Ry = Ident();
            Ry[0] = cb; Ry[2] = -sb; Ry[8] = sb; Ry[10] = cb;
            double[] Rz = Ident();
            Rz[0] = cg; Rz[1] = sg; Rz[4] = -sg; Rz[5] = cg;
            return Mul(Mul(Rx, Ry), Rz);
        }

        // A rotation has an orthonormal basis, so the inverse is the transpose.
        private static double[] RotInverse(double[] m)
        {
            // Only the upper 3x3 is transposed and the translation row stays zero, so this suits
            // pure rotations such as those from Euler.
            double[] o = Ident();
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    o[r * 4 + c] = m[c * 4 + r];
            return o;
        }

        // General 4x4 inverse by Gauss-Jordan elimination; a singular matrix
        // gives the identity.
        private static double[] Inv(double[] m)
        {
            // Works on the augmented 4x8 matrix [m | I]; once the left half is reduced to the
            // identity, the right half holds the inverse.
            double[,] a = new double[4, 8];
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++) a[r, c] = m[r * 4 + c];
                a[r, 4 + r] = 1;
            }
            for (int c = 0; c < 4; c++)
            {
                // Partial pivoting: the row with the largest absolute value in this column becomes
                // the pivot row, which limits rounding error. A pivot below 1e-12 counts as
                // singular.
                int p = c;
                for (int r = c + 1; r < 4; r++)
                    if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
                if (Math.Abs(a[p, c]) < 1e-12) return Ident();
                if (p != c)
                    for (int i = 0; i < 8; i++)
                    {
                        double t = a[c, i]; a[c, i] = a[p, i]; a[p, i] = t;
                    }
                double d = a[c, c];
                for (int i = 0; i < 8; i++) a[c, i] /= d;
                for (int r = 0; r < 4; r++)
                {
                    if (r == c) continue;
                    double k = a[r, c];
                    if (k == 0) continue;
                    for (int i = 0; i < 8; i++) a[r, i] -= k * a[c, i];
                }
            }
            double[] o = new double[16];
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++) o[r * 4 + c] = a[r, 4 + c];
            return o;
        }

        /// <summary>
        /// Transforms a point as the row vector (x, y, z, 1) times m; the fourth column is ignored,
        /// so m is treated as affine.
        /// </summary>
        private static void Xform(double[] m, double x, double y, double z, out double ox, out double oy, out double oz)
        {
            ox = x * m[0] + y * m[4] + z * m[8] + m[12];
            oy = x * m[1] + y * m[5] + z * m[9] + m[13];
            oz = x * m[2] + y * m[6] + z * m[10] + m[14];
        }

        /// <summary>
        /// Copies the first 16 values of a double-array property, or gives null when the property
        /// is missing, not a double array, or shorter than 16; float arrays are not accepted here.
        /// </summary>
        private static double[] Mat16(object o)
        {
            double[] a = o as double[];
            if (a == null || a.Length < 16) return null;
            var m = new double[16];
            Array.Copy(a, m, 16);
            return m;
        }

        private static int Count(IList<int>[] a) { return a == null ? 0 : a.Length; }

        // ---------------------------------------------------------- objects

        private static string SplitName(string full, out string type)
        {
            // Splits a name at its first NUL: the part before it is returned as the name, and the
            // rest, after an optional 0x01 byte, goes into type. Without a NUL the whole string is
            // the name and type stays null; a null or empty input gives an empty name.
            type = null;
            if (string.IsNullOrEmpty(full)) return "";
            int sep = full.IndexOf('\0');
            if (sep < 0) return full;
            int s = sep + 1;
            if (s < full.Length && full[s] == '\x01') s++;
            type = full.Substring(s);
            return full.Substring(0, sep);
        }

        /// <summary>
        /// A skin is a Deformer whose sub-type is Skin; a cluster may be typed Deformer or
        /// SubDeformer, with sub-type Cluster in both cases.
        /// </summary>
        private static bool IsSkin(Obj o) { return o.Type == "Deformer" && o.Sub == "Skin"; }
        private static bool IsCluster(Obj o)
        {
            return o.Sub == "Cluster" && (o.Type == "Deformer" || o.Type == "SubDeformer");
        }

        // ---------------------------------------- transform from node props

        private static bool P70Vec(Node p70, string key, double[] dst)
        {
            // Finds the first P entry whose property 0 equals key and reads the numbers at
            // properties 4 to 6; a missing or non-numeric component keeps the value already in
            // dst, so callers preset the defaults before calling.
            if (p70 == null) return false;
            for (int i = 0; i < p70.Kids.Count; i++)
            {
                Node p = p70.Kids[i];
                if (p.Name != "P" || p.Str(0) != key) continue;
                dst[0] = p.Dbl(4, dst[0]);
                dst[1] = p.Dbl(5, dst[1]);
                dst[2] = p.Dbl(6, dst[2]);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same lookup for one number at property 4; v is 0 and the result false when the key is
        /// absent, and a present but non-numeric value also reads as 0.
        /// </summary>
        private static bool P70Num(Node p70, string key, out double v)
        {
            v = 0;
            if (p70 == null) return false;
            for (int i = 0; i < p70.Kids.Count; i++)
            {
                Node p = p70.Kids[i];
                if (p.Name != "P" || p.Str(0) != key) continue;
                v = p.Dbl(4, 0);
                return true;
            }
            return false;
        }

        // entity-local matrix from the P entries that are actually in the
        // file; what is not there is an identity, not an error.
        private static double[] LocalOf(Node n)
        {
            Node p70 = n.Kid("Properties70");
            double[] T = new double[3], R = new double[3], S = { 1, 1, 1 };
            double[] RO = new double[3], RP = new double[3], PRE = new double[3];
            double[] PostR = new double[3], SO = new double[3], SP = new double[3];
            P70Vec(p70, "Lcl Translation", T);
            P70Vec(p70, "Lcl Rotation", R);
            P70Vec(p70, "Lcl Scaling", S);
            P70Vec(p70, "RotationOffset", RO);
            P70Vec(p70, "RotationPivot", RP);
            P70Vec(p70, "PreRotation", PRE);
            P70Vec(p70, "PostRotation", PostR);
            P70Vec(p70, "ScalingOffset", SO);
            P70Vec(p70, "ScalingPivot", SP);
            // Read left to right in the order the steps act on a point: remove the scaling pivot,
            // scale, restore the pivot, add the scaling offset, remove the rotation pivot, undo
            // the post-rotation, rotate, pre-rotate, restore the pivot, add the rotation offset,
            // then translate. With only Lcl Translation (1, 2, 3) present every other factor is an
            // identity and the result equals Trans(1, 2, 3).
            return Mul(Mul(Mul(Mul(Mul(Mul(Mul(Mul(Mul(Mul(
                Trans(-SP[0], -SP[1], -SP[2]), ScaleOf(S[0], S[1], S[2])),
                Trans(SP[0], SP[1], SP[2])), Trans(SO[0], SO[1], SO[2])),
                Trans(-RP[0], -RP[1], -RP[2])), RotInverse(Euler(PostR[0], PostR[1], PostR[2]))),
                Euler(R[0], R[1], R[2])), Euler(PRE[0], PRE[1], PRE[2])),
                Trans(RP[0], RP[1], RP[2])), Trans(RO[0], RO[1], RO[2])),
                Trans(T[0], T[1], T[2]));
        }

        /// <summary>
        /// World matrix of a Model, memoised in cache: its local times the parent's world, so the
        /// parent acts after the child's own transform. The parent is followed only when it is
        /// another Model with a local matrix and not the object itself; an id without a local
        /// matrix counts as identity. At depth 80 the recursion stops and that ancestor's local is
        /// used as its world, which also ends any parent cycle.
        /// </summary>
        private static double[] WorldOf(long id, Dictionary<long, double[]> local,
            Dictionary<long, long> parentOf, Dictionary<long, double[]> cache, int depth)
        {
            double[] w;
            if (cache.TryGetValue(id, out w)) return w;
            double[] l;
            if (!local.TryGetValue(id, out l)) l = Ident();
            long pid;
            if (depth < 80 && parentOf.TryGetValue(id, out pid) && pid != id && local.ContainsKey(pid))
                w = Mul(l, WorldOf(pid, local, parentOf, cache, depth + 1));
            else
                w = l;
            cache[id] = w;
            return w;
        }

        /// <summary>
        /// Divides each basis row by its scale and turns the rotation into a unit quaternion with
        /// the usual trace branches: the largest of the trace and the three diagonal terms selects
        /// the formula, which keeps s away from zero. Because the rows are the basis vectors, the
        /// off-diagonal differences are taken as r12 - r21 and so on, the transpose of the
        /// column-vector formulas. A near-zero result gives the identity.
        /// </summary>
        private static Quaternion QuatOf(double[] m, double sx, double sy, double sz)
        {
            double r00 = m[0] / sx, r01 = m[1] / sx, r02 = m[2] / sx;
            double r10 = m[4] / sy, r11 = m[5] / sy, r12 = m[6] / sy;
            double r20 = m[8] / sz, r21 = m[9] / sz, r22 = m[10] / sz;
            double tr = r00 + r11 + r22;
            double qx, qy, qz, qw;
            if (tr > 0)
            {
                double s = Math.Sqrt(tr + 1) * 2;
                qw = 0.25 * s; qx = (r12 - r21) / s; qy = (r20 - r02) / s; qz = (r01 - r10) / s;
            }
            else if (r00 > r11 && r00 > r22)
            {
                double s = Math.Sqrt(1 + r00 - r11 - r22) * 2;
                qw = (r12 - r21) / s; qx = 0.25 * s; qy = (r01 + r10) / s; qz = (r02 + r20) / s;
            }
            else if (r11 > r22)
            {
                double s = Math.Sqrt(1 + r11 - r00 - r22) * 2;
                qw = (r20 - r02) / s; qx = (r01 + r10) / s; qy = 0.25 * s; qz = (r12 + r21) / s;
            }
            else
            {
                double s = Math.Sqrt(1 + r22 - r00 - r11) * 2;
                qw = (r01 - r10) / s; qx = (r02 + r20) / s; qy = (r12 + r21) / s; qz = 0.25 * s;
            }
            double n = Math.Sqrt(qx * qx + qy * qy + qz * qz + qw * qw);
            if (n < 1e-9) return Quaternion.identity;
            return new Quaternion((float)(qx / n), (float)(qy / n), (float)(qz / n), (float)(qw / n));
        }

        // TRS out of a 4x4. A mirroring matrix gets a negative X scale; the
        // result is false for a zero scale or a sheared basis.
        private static bool Decompose(double[] m, out Vector3 pos, out Quaternion rot,
            out Vector3 scl, out bool mirrored)
        {
            // The translation is always filled from the last row, even when the result is false.
            pos = new Vector3((float)m[12], (float)m[13], (float)m[14]);
            rot = Quaternion.identity;
            scl = Vector3.one;
            mirrored = false;
            // The scale on each axis is the length of basis row 0, 1 or 2; a row shorter than 1e-9
            // fails at once.
            double len0 = Math.Sqrt(m[0] * m[0] + m[1] * m[1] + m[2] * m[2]);
            double len1 = Math.Sqrt(m[4] * m[4] + m[5] * m[5] + m[6] * m[6]);
            double len2 = Math.Sqrt(m[8] * m[8] + m[9] * m[9] + m[10] * m[10]);
            if (len0 < 1e-9 || len1 < 1e-9 || len2 < 1e-9) return false;
            double det = m[0] * (m[5] * m[10] - m[6] * m[9])
                       - m[1] * (m[4] * m[10] - m[6] * m[8])
                       + m[2] * (m[4] * m[9] - m[5] * m[8]);
            // A negative determinant means the basis is mirrored; the single reflection is put on
            // X by negating its scale, which also negates row 0 when QuatOf divides by it.
            if (det < 0)
            {
                mirrored = true;
                len0 = -len0;
            }
            // Cosines between the basis rows; the basis counts as unsheared when each is below
            // 1e-3. Example: a uniform scale of 2 gives lengths 2, 2, 2, determinant 8 and cosines
            // 0, so the result is true with scale (2, 2, 2).
            double sk01 = (m[0] * m[4] + m[1] * m[5] + m[2] * m[6]) / (len0 * len1);
            double sk02 = (m[0] * m[8] + m[1] * m[9] + m[2] * m[10]) / (len0 * len2);
            double sk12 = (m[4] * m[8] + m[5] * m[9] + m[6] * m[10]) / (len1 * len2);
            scl = new Vector3((float)len0, (float)len1, (float)len2);
            rot = QuatOf(m, len0, len1, len2);
            return Math.Abs(sk01) < 1e-3 && Math.Abs(sk02) < 1e-3 && Math.Abs(sk12) < 1e-3;
        }

        /// <summary>
        /// Moves a position into Unity's left-handed frame by negating Z.
        /// </summary>
        private static Vector3 Flip(Vector3 v) { return new Vector3(v.x, v.y, -v.z); }

        /// <summary>
        /// The matching rotation under a Z mirror: negating x and y of the quaternion reverses the
        /// turns about X and Y and keeps the turn about Z.
        /// </summary>
        private static Quaternion Flip(Quaternion q) { return new Quaternion(-q.x, -q.y, q.z, q.w); }

        // row-vector array -> Unity's column-vector matrix (the transpose)
        private static Matrix4x4 ToM4(double[] m)
        {
            Matrix4x4 o = new Matrix4x4();
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    o[c, r] = (float)m[r * 4 + c];
            return o;
        }

        // ------------------------------------------------------------- build

        private static RawModel ReadCore(byte[] bytes, string baseDir, Action<string> log)
        {
            // Steps run in a fixed order: records, object index, connections, global settings,
            // bind poses, nodes and their transforms, materials, meshes, then height
            // normalisation; later steps read the dictionaries filled by earlier ones.
            uint version;
            var top = ParseTop(bytes, out version);
            Node objects = FindTop(top, "Objects");
            if (objects == null)
                throw new FbxError("no Objects record, not a usable binary FBX");

            var g = new Graph();
            for (int i = 0; i < objects.Kids.Count; i++)
            {
                Node k = objects.Kids[i];
                // An object needs id, name and class properties; one with fewer is skipped, as is
                // one whose id is negative or not numeric, since Lng then returns -1.
                if (k.Props.Count < 3) continue;
                Obj o = new Obj();
                o.Id = k.Lng(0, -1);
                o.N = k;
                string t;
                o.Name = SplitName(k.Str(1), out t);
                // When the name carries no class after a separator, the record name itself, such
                // as Model or Geometry, serves as the type that Link and the later passes match
                // on.
                o.Type = string.IsNullOrEmpty(t) ? k.Name : t;
                o.Sub = k.Str(2) ?? "";
                if (o.Id < 0) continue;
                g.ById[o.Id] = o;
                g.Order.Add(o);
            }
            if (g.Order.Count == 0)
                throw new FbxError("the Objects record is empty");

            Node conns = FindTop(top, "Connections");
            if (conns != null)
                for (int i = 0; i < conns.Kids.Count; i++)
                {
                    Node c = conns.Kids[i];
                    // A C record holds its kind at property 0, the child id at 1 and the parent id
                    // at 2; links to ids that are not among the objects are dropped.
                    if (c.Name != "C" || c.Props.Count < 3) continue;
                    Obj child, par;
                    if (!g.ById.TryGetValue(c.Lng(1, -1), out child)) continue;
                    if (!g.ById.TryGetValue(c.Lng(2, -1), out par)) continue;
                    g.Link(child, par);
                }

            // Defaults are Y up and a unit factor of 1. UpAxis is read as 0 for X, 1 for Y and 2
            // for Z; the unit factor is only logged, because the height normalisation below sets
            // the final scale.
            int upAxis = 1;
            double unit = 1;
            Node gs = FindTop(top, "GlobalSettings");
            if (gs != null)
            {
                Node p70 = gs.Kid("Properties70");
                if (p70 != null)
                    for (int i = 0; i < p70.Kids.Count; i++)
                    {
                        Node p = p70.Kids[i];
                        if (p.Name != "P") continue;
                        string k = p.Str(0);
                        if (k == "UpAxis") upAxis = (int)p.Lng(4, 1);
                        else if (k == "UnitScaleFactor") unit = p.Dbl(4, 1);
                    }
            }

            var m = new RawModel();
            m.Format = "fbx";
            m.SpecYaw = 0f;

            // bind poses, keyed by node object id
            for (int i = 0; i < g.Order.Count; i++)
            {
                // Only the first PoseNode seen for a node id is kept, across every Pose object in
                // file order.
                Obj o = g.Order[i];
                if (o.Type != "Pose") continue;
                for (int k = 0; k < o.N.Kids.Count; k++)
                {
                    Node one = o.N.Kids[k];
                    if (one.Name != "PoseNode") continue;
                    long nodeId = one.Kid("Node") == null ? -1 : one.Kid("Node").Lng(0, -1);
                    double[] bind = one.Kid("Matrix") == null ? null
                        : Mat16(one.Kid("Matrix").Props.Count > 0 ? one.Kid("Matrix").Props[0] : null);
                    if (nodeId < 0 || bind == null) continue;
                    if (!g.BindPose.ContainsKey(nodeId)) g.BindPose[nodeId] = bind;
                }
            }

            // entities
            var localOf = new Dictionary<long, double[]>();
            var cache = new Dictionary<long, double[]>();
            var nodeOf = new Dictionary<long, int>();
            // Each Model becomes a node, in object order, before any parenting is known; nodeOf
            // maps the object id to its node index.
            for (int i = 0; i < g.Order.Count; i++)
            {
                Obj o = g.Order[i];
                if (o.Type != "Model") continue;
                nodeOf[o.Id] = m.AddNode(o.Name, -1);
                localOf[o.Id] = LocalOf(o.N);
            }
            // Parenting is rebuilt from ParentOf, so whatever AddNode put into Roots and Children
            // is cleared first. A Model whose parent is missing or is not a Model becomes a root.
            m.Roots.Clear();
            for (int i = 0; i < m.Nodes.Count; i++) m.Nodes[i].Children.Clear();
            foreach (KeyValuePair<long, int> kv in nodeOf)
            {
                long pid;
                int p;
                if (g.ParentOf.TryGetValue(kv.Key, out pid) && nodeOf.TryGetValue(pid, out p) && p != kv.Value)
                {
                    m.Nodes[kv.Value].Parent = p;
                    m.Nodes[p].Children.Add(kv.Value);
                }
                else
                {
                    m.Nodes[kv.Value].Parent = -1;
                    m.Roots.Add(kv.Value);
                }
            }

            // the up axis is fixed once, on the roots; anything but Y up is
            // rotated to it.
            double[] fix = Ident();
            if (upAxis == 2)
            {
                fix = Euler(-90, 0, 0);
                log("[fbx] up axis is Z, rotating -90 degrees about X");
            }
            else if (upAxis == 0)
            {
                fix = Euler(0, 0, 90);
                log("[fbx] up axis is X, rotating 90 degrees about Z");
            }
            if (Math.Abs(unit - 1.0) > 1e-6 && unit > 1e-6)
                log("[fbx] unit scale factor " + unit.ToString("F5", CultureInfo.InvariantCulture)
                    + " (normalised by the body height)");
            // The up-axis matrix is post-multiplied onto root locals only, so it acts after each
            // root's own transform and reaches every descendant through its world matrix. Example:
            // with Z up, a root-space point (0, 0, 1) ends at (0, 1, 0); with X up, (1, 0, 0) ends
            // at (0, 1, 0).
            if (upAxis != 1)
                foreach (KeyValuePair<long, int> kv in nodeOf)
                {
                    long pid;
                    if (!g.ParentOf.TryGetValue(kv.Key, out pid) || pid == kv.Key || !nodeOf.ContainsKey(pid))
                        localOf[kv.Key] = Mul(localOf[kv.Key], fix);
                }

            // World matrices are taken after the up-axis rotation was applied to the roots, so
            // they are in the Y-up frame; unskinned-bind fallbacks below and bone fallbacks in
            // BindMatrices read them.
            var worldOf = new Dictionary<long, double[]>();
            foreach (KeyValuePair<long, int> kv in nodeOf)
                worldOf[kv.Key] = WorldOf(kv.Key, localOf, g.ParentOf, cache, 0);

            // Each node keeps its local TRS in Unity's frame: decomposed from the file-frame local
            // matrix, then mirrored on Z.
            foreach (KeyValuePair<long, int> kv in nodeOf)
            {
                double[] l = localOf[kv.Key];
                Vector3 pos;
                Quaternion rot;
                Vector3 scl;
                bool mirrored;
                // Decompose fails for a zero-length axis or a sheared basis; in that case the node
                // ends with the matrix translation, identity rotation and unit scale.
                if (!Decompose(l, out pos, out rot, out scl, out mirrored))
                {
                    // the translation is kept so the hierarchy stays intact
                    mirrored = false;
                    if (!Decompose(l, out pos, out rot, out scl, out mirrored))
                    {
                        pos = new Vector3((float)l[12], (float)l[13], (float)l[14]);
                        rot = Quaternion.identity;
                        scl = Vector3.one;
                    }
                }
                RNode n = m.Nodes[kv.Value];
                // Scale needs no mirroring; only position and rotation change with the Z flip.
                n.Pos = Flip(pos);
                n.Rot = Flip(rot);
                n.Scale = scl;
            }

            // materials
            var matIndex = new Dictionary<long, int>();
            // Materials are added in object order; matIndex maps a material object id to its index
            // in the model for the slot lookup in BuildMesh.
            for (int i = 0; i < g.Order.Count; i++)
            {
                Obj o = g.Order[i];
                if (o.Type != "Material") continue;
                matIndex[o.Id] = m.AddMat(ReadMaterial(m, o, g, baseDir, log));
            }

            // geometry, bound through every cluster that skins it
            int clusterCount = 0;
            var bonesUsed = new HashSet<long>();
            int prims = 0;
            // Reverse of nodeOf, from node index back to object id, which AttachSkin uses to find
            // each joint's inverse bind matrix.
            var idOfNode = new Dictionary<int, long>();
            foreach (KeyValuePair<long, int> kv in nodeOf) idOfNode[kv.Value] = kv.Key;
            for (int i = 0; i < g.Order.Count; i++)
            {
                Obj o = g.Order[i];
                if (o.Type != "Model") continue;
                List<long> geoms;
                // Only Models with connected geometry produce meshes, one mesh per connected
                // geometry.
                if (!g.GeomsOf.TryGetValue(o.Id, out geoms)) continue;
                int ownerNode = nodeOf[o.Id];
                for (int gi = 0; gi < geoms.Count; gi++)
                {
                    Obj geo;
                    if (!g.ById.TryGetValue(geoms[gi], out geo)) continue;
                    var clusters = ClustersFor(g, geo.Id, nodeOf, out clusterCount, bonesUsed);
                    // an unskinned mesh stays in its node's own space; a skinned
                    // one goes into the model's by its own bind-time matrix
                    double[] bake = Ident();
                    if (clusters.Count > 0)
                    {
                        double[] bind;
                        // The bind matrix comes from the Model's own bind pose; without one, each
                        // cluster in turn supplies Transform * TransformLink when it has both, or
                        // else its TransformAssociateModel, until one yields a matrix. The up-axis
                        // matrix is then appended; with no bind matrix at all, the Model's world
                        // matrix, which already contains it, is used.
                        if (!g.BindPose.TryGetValue(o.Id, out bind))
                            for (int q = 0; q < clusters.Count && bind == null; q++)
                                bind = clusters[q].Transform != null && clusters[q].TransformLink != null
                                    ? Mul(clusters[q].Transform, clusters[q].TransformLink) : clusters[q].Associate;
                        bake = bind != null ? Mul(bind, fix) : worldOf[o.Id];
                    }
                    // Inverse bind matrices per bone, computed once per geometry from that
                    // geometry's clusters.
                    var binds = BindMatrices(clusters, worldOf, fix);

                    var mesh = new RMesh();
                    mesh.Name = string.IsNullOrEmpty(geo.Name) ? o.Name : geo.Name;
                    List<long> slots;
                    // slots lists the materials connected to the Model in connection order; the
                    // geometry's material layer indexes into it.
                    if (!g.SlotMats.TryGetValue(o.Id, out slots)) slots = new List<long>();
                    int made = BuildMesh(m, mesh, geo, clusters, bake, nodeOf, binds, idOfNode,
                                         slots, matIndex, version, log);
                    // A geometry without usable vertices or polygons adds no mesh.
                    if (made == 0) continue;
                    int meshIndex = m.AddMesh(mesh);
                    prims += made;
                    // The first mesh goes on the Model's own node.
                    if (m.Nodes[ownerNode].Mesh < 0)
                    {
                        m.Nodes[ownerNode].Mesh = meshIndex;
                        if (clusters.Count > 0)
                        {
                            // skinned: the vertices are in the model's space, so the node goes to the root
                            int parent = m.Nodes[ownerNode].Parent;
                            // Detached from its parent and reset to identity because the baked
                            // vertices already carry the whole bind transform; a parent or local
                            // transform would be applied on top of it again.
                            if (parent >= 0) { m.Nodes[parent].Children.Remove(ownerNode); m.Nodes[ownerNode].Parent = -1; m.Roots.Add(ownerNode); }
                            m.Nodes[ownerNode].Pos = Vector3.zero;
                            m.Nodes[ownerNode].Rot = Quaternion.identity;
                            m.Nodes[ownerNode].Scale = Vector3.one;
                        }
                    }
                    else
                    {
                        // Further meshes of the same Model get a child node named after the Model
                        // and the geometry.
                        int child = m.AddNode(o.Name + "_" + geo.Name, ownerNode);
                        m.Nodes[child].Mesh = meshIndex;
                        // identity transform: the geometry is already in its
                        // owner's space (a skinned owner sits at the root)
                    }
                }
            }

            // Height is the spread of world-space vertex Y over every node that has a mesh, using
            // the model's node matrices; vertices and triangles are counted on the way for the
            // log.
            float minY = float.MaxValue, maxY = float.MinValue;
            int verts = 0, tri = 0;
            for (int ni = 0; ni < m.Nodes.Count; ni++)
            {
                if (m.Nodes[ni].Mesh < 0) continue;
                // measured where its node puts the geometry
                Matrix4x4 place = m.WorldMatrix(ni);
                RMesh mesh = m.Meshes[m.Nodes[ni].Mesh];
                for (int pi = 0; pi < mesh.Prims.Count; pi++)
                {
                    RPrim prim = mesh.Prims[pi];
                    if (prim.Pos == null) continue;
                    verts += prim.Pos.Length;
                    if (prim.Tri != null) tri += prim.Tri.Length / 3;
                    for (int k = 0; k < prim.Pos.Length; k++)
                    {
                        float y = place.MultiplyPoint3x4(prim.Pos[k]).y;
                        if (y < minY) minY = y;
                        if (y > maxY) maxY = y;
                    }
                }
            }
            if (verts == 0) throw new FbxError("no vertices in any geometry");

            // the body is normalised to the reference height when it falls
            // outside the plausible range. The scale is uniform.
            float scale = 1f;
            float height = maxY - minY;
            // A height of 0.0001 or less, a flat or single-point cloud, keeps the scale at 1 and
            // only warns.
            if (height > 0.0001f)
            {
                if (height < HeightLow || height > HeightHigh)
                {
                    // Example: a body 180 units tall gives 1.7 / 180 ≈ 0.00944; one 1.2 units tall
                    // is inside the range and stays at scale 1.
                    scale = TargetHeight / height;
                    log("[fbx] body measures " + height.ToString("F2", CultureInfo.InvariantCulture)
                        + " m at 1 unit = 1 m, renormalising to " + TargetHeight
                        + " m (factor " + scale.ToString("F5", CultureInfo.InvariantCulture) + ")");
                }
            }
            else log("[fbx] WARNING: flat vertex cloud (height " + height.ToString("F4", CultureInfo.InvariantCulture) + "), keeping the units as they are");
            if (scale != 1f)
            {
                for (int mi = 0; mi < m.Meshes.Count; mi++) for (int pi = 0; pi < m.Meshes[mi].Prims.Count; pi++)
                {
                    RPrim prim = m.Meshes[mi].Prims[pi];
                    if (prim.Pos == null) continue;
                    for (int k = 0; k < prim.Pos.Length; k++) prim.Pos[k] = prim.Pos[k] * scale;
                    // Inverse bind matrices are Unity column-vector matrices by now, so their
                    // translation is column 3, rows 0 to 2.
                    if (prim.Ibm != null) for (int k = 0; k < prim.Ibm.Length; k++)
                    {
                        Matrix4x4 im = prim.Ibm[k];
                        // the rotation stays; the translation scales with the positions
                        for (int r = 0; r < 3; r++) im[r, 3] = im[r, 3] * scale;
                        prim.Ibm[k] = im;
                    }
                }
                // Node positions are scaled while rotations and node scales stay, which scales the
                // whole hierarchy uniformly together with the vertices.
                for (int i = 0; i < m.Nodes.Count; i++) m.Nodes[i].Pos = m.Nodes[i].Pos * scale;
            }

            log("[fbx] ok: ver=" + version + " v=" + verts + " tri=" + tri
                + " mat=" + m.Mats.Count + " tex=" + m.Texes.Count + " bone=" + bonesUsed.Count
                + " cluster=" + clusterCount + " nodes=" + m.Nodes.Count + " prims=" + prims
                + " scale=" + scale.ToString("F5", CultureInfo.InvariantCulture));
            return m;
        }

        // Every cluster that weights one geometry and whose bone is a known
        // node; each bone is counted once in bonesUsed.
        private static List<Cluster> ClustersFor(Graph g, long geomId,
            Dictionary<long, int> nodeOf, out int clusterCount, HashSet<long> bonesUsed)
        {
            // found stays empty, and clusterCount 0, when the geometry has no skin or the skin has
            // no clusters.
            var found = new List<Cluster>();
            clusterCount = 0;
            long skinId;
            // The chain is geometry to skin, skin to clusters, cluster to bone Model; a cluster
            // whose bone is not a Model node is skipped.
            if (!g.SkinOfGeom.TryGetValue(geomId, out skinId)) return found;
            List<long> clusters;
            if (!g.ClustersOfSkin.TryGetValue(skinId, out clusters)) return found;
            for (int i = 0; i < clusters.Count; i++)
            {
                Obj def;
                long bone;
                if (!g.ById.TryGetValue(clusters[i], out def)) continue;
                if (!g.BoneOfCluster.TryGetValue(def.Id, out bone)) continue;
                if (!nodeOf.ContainsKey(bone)) continue;
                Cluster c = new Cluster();
                c.Def = def;
                c.Bone = bone;
                // Indexes and Weights are parallel arrays of vertex indices and weights; when
                // either is null, BuildMesh skips that cluster's influences.
                Node idx = def.N.Kid("Indexes");
                c.Indexes = idx == null ? null : idx.Ints();
                Node w = def.N.Kid("Weights");
                c.Weights = w == null ? null : w.Doubles();
                Node tr = def.N.Kid("Transform");
                // Transform, TransformLink and TransformAssociateModel are read as 16-value
                // matrices, each null when absent or too short.
                c.Transform = tr == null ? null : Mat16(tr.Props.Count > 0 ? tr.Props[0] : null);
                Node tl = def.N.Kid("TransformLink");
                c.TransformLink = tl == null ? null : Mat16(tl.Props.Count > 0 ? tl.Props[0] : null);
                Node ta = def.N.Kid("TransformAssociateModel");
                c.Associate = ta == null ? null : Mat16(ta.Props.Count > 0 ? ta.Props[0] : null);
                found.Add(c);
                clusterCount++;
                bonesUsed.Add(bone);
            }
            return found;
        }

        /// <summary>
        /// Both spellings of the per-vertex mapping are accepted; an unknown or missing name reads
        /// as per polygon corner.
        /// </summary>
        private static Map MapOf(string s)
        {
            if (s == "ByVertice" || s == "ByVertex") return Map.ByVertex;
            if (s == "ByPolygon") return Map.ByPolygon;
            if (s == "AllSame") return Map.AllSame;
            return Map.PolygonVertex;
        }

        /// <summary>
        /// Which layer entry one corner uses: the position index for per-vertex mapping, the
        /// polygon number for per-polygon, entry 0 when all share one, and otherwise the corner's
        /// own number.
        /// </summary>
        private static int Slot(Map map, int corner, int posIdx, int poly)
        {
            switch (map)
            {
                case Map.ByVertex: return posIdx;
                case Map.ByPolygon: return poly;
                case Map.AllSame: return 0;
                default: return corner;
            }
        }

        // Resolve one layer to an element. Direct layers index the array
        // itself, indexed layers through the companion index, both with the
        // count checked so a bad file degrades rather than throws.
        private static int Element(int[] index, int slot, int count)
        {
            // Example: with index {2, 0} and count 3, slot 0 resolves to element 2 and slot 5 to
            // -1; without an index, slot 5 against count 3 also gives -1.
            if (index != null)
            {
                if (slot < 0 || slot >= index.Length) return -1;
                int e = index[slot];
                return (e < 0 || e >= count) ? -1 : e;
            }
            return (slot < 0 || slot >= count) ? -1 : slot;
        }

        /// <summary>
        /// Turns one geometry into primitives, one per used material slot: decodes the polygon
        /// stream, fan-triangulates, welds corners that share position, normal and UV element,
        /// bakes positions and normals through bake into Unity's Z-negated frame, and attaches skin
        /// data. Returns how many primitives were added to mesh, zero when nothing was usable.
        /// </summary>
        private static int BuildMesh(RawModel m, RMesh mesh, Obj geo, List<Cluster> clusters,
            double[] bake, Dictionary<long, int> nodeOf, Dictionary<long, Matrix4x4> ibmByBone,
            Dictionary<int, long> idOfNode, List<long> slots, Dictionary<long, int> matIndex,
            uint version, Action<string> log)
        {
            Node vn = geo.N.Kid("Vertices");
            double[] verts = vn == null ? null : vn.Doubles();
            Node pi = geo.N.Kid("PolygonVertexIndex");
            int[] indices = pi == null ? null : pi.Ints();
            if (verts == null || verts.Length < 3)
            {
                log("[fbx] geometry '" + geo.Name + "' has no vertices, skipped");
                return 0;
            }
            if (indices == null || indices.Length < 3)
            {
                log("[fbx] geometry '" + geo.Name + "' has no polygon index, skipped");
                return 0;
            }
            int vcount = verts.Length / 3;

            // corner stream plus polygon boundaries, which are what the layer
            // mapping talks about
            var cornerVert = new List<int>(indices.Length);
            var cornerPoly = new List<int>(indices.Length);
            var polyStart = new List<int>();
            var polyLen = new List<int>();
            int start = 0;
            int poly = 0;
            // A negative entry closes a polygon and holds the bitwise complement of its position
            // index. Example: 0, 1, 2, -4, 4, 5, -7 gives a quad on positions 0 to 3 starting at
            // corner 0 and a triangle on positions 4 to 6 starting at corner 4.
            for (int k = 0; k < indices.Length; k++)
            {
                int v = indices[k];
                bool last = v < 0;
                int idx = last ? ~v : v;
                // An out-of-range position index drops that corner; when it was the closing one
                // the polygon is left out of polyStart too, but the polygon number still advances
                // so per-polygon layers stay aligned.
                if (idx < 0 || idx >= vcount)
                {
                    if (last)
                    {
                        start = k + 1;
                        poly++;
                    }
                    continue;
                }
                cornerVert.Add(idx);
                cornerPoly.Add(poly);
                if (last)
                {
                    polyStart.Add(start);
                    polyLen.Add(k - start + 1);
                    start = k + 1;
                    poly++;
                }
            }
            if (polyStart.Count == 0)
            {
                log("[fbx] geometry '" + geo.Name + "' has no closed polygon, skipped");
                return 0;
            }

            // layers
            Node ln = geo.N.Kid("LayerElementNormal");
            // Only the first normal, UV and material layer is read. A missing mapping name
            // defaults to per-corner, and a missing material layer to AllSame.
            double[] nrm = ln == null || ln.Kid("Normals") == null ? null : ln.Kid("Normals").Doubles();
            Map nmap = ln == null ? Map.PolygonVertex : MapOf(ln.Kid("MappingInformationType") == null ? null : ln.Kid("MappingInformationType").Str(0));
            int[] nidx = ln == null || ln.Kid("NormalsIndex") == null ? null : ln.Kid("NormalsIndex").Ints();
            Node lu = geo.N.Kid("LayerElementUV");
            double[] uvs = lu == null || lu.Kid("UV") == null ? null : lu.Kid("UV").Doubles();
            Map umap = lu == null ? Map.PolygonVertex : MapOf(lu.Kid("MappingInformationType") == null ? null : lu.Kid("MappingInformationType").Str(0));
            int[] uidx = lu == null || lu.Kid("UVIndex") == null ? null : lu.Kid("UVIndex").Ints();
            Node lm = geo.N.Kid("LayerElementMaterial");
            int[] slotUse = lm == null || lm.Kid("Materials") == null ? null : lm.Kid("Materials").Ints();
            Map mmap = lm == null ? Map.AllSame : MapOf(lm.Kid("MappingInformationType") == null ? null : lm.Kid("MappingInformationType").Str(0));
            int ncount = nrm == null ? 0 : nrm.Length / 3;
            int uvCount = uvs == null ? 0 : uvs.Length / 2;

            // One primitive per referenced material slot; a slot that does
            // not resolve falls back to the first.
            var corners = new Dictionary<int, List<int>>();
            var usedSlots = new List<int>();
            for (int p = 0; p < polyStart.Count; p++)
            {
                int s0 = polyStart[p], len = polyLen[p];
                if (len < 3) continue;
                // The polygon's material slot is resolved with corner argument 0, so a per-corner
                // material mapping reads entry 0; an unresolved slot, or no material layer, gives
                // slot 0.
                int sl = slotUse == null ? 0 : Element(slotUse, Slot(mmap, 0, cornerVert[s0], p), slots.Count);
                if (sl < 0) sl = 0;
                List<int> list;
                if (!corners.TryGetValue(sl, out list)) { list = new List<int>(); corners[sl] = list; usedSlots.Add(sl); }
                // Fan triangulation from the first corner: n corners give n - 2 triangles, so the
                // quad above yields corners (0, 1, 2) and (0, 2, 3). Lists hold corner numbers,
                // not position indices, and polygons under three corners are skipped.
                for (int j = 1; j + 1 < len; j++)
                {
                    list.Add(s0); list.Add(s0 + j); list.Add(s0 + j + 1);
                }
            }
            if (usedSlots.Count == 0) return 0;
            // Sorting makes primitives come out in slot order rather than first-use order.
            usedSlots.Sort();

            // influences per source position
            List<int>[] infBone = null;
            List<double>[] infW = null;
            // Influences are gathered per source position from every cluster before welding, so
            // each output vertex later finds them through the position it came from. Indexes
            // outside the position range are ignored.
            if (clusters != null && clusters.Count > 0)
            {
                infBone = new List<int>[vcount];
                infW = new List<double>[vcount];
                for (int ci = 0; ci < clusters.Count; ci++)
                {
                    Cluster c = clusters[ci];
                    int bone;
                    if (c.Indexes == null || c.Weights == null || !nodeOf.TryGetValue(c.Bone, out bone)) continue;
                    int n = Math.Min(c.Indexes.Length, c.Weights.Length);
                    for (int k = 0; k < n; k++)
                    {
                        int at = c.Indexes[k];
                        if (at < 0 || at >= vcount) continue;
                        if (infBone[at] == null)
                        {
                            infBone[at] = new List<int>(2);
                            infW[at] = new List<double>(2);
                        }
                        infBone[at].Add(bone);
                        infW[at].Add(c.Weights[k]);
                    }
                }
            }

            int made = 0;
            for (int si = 0; si < usedSlots.Count; si++)
            {
                int sl = usedSlots[si];
                List<int> list = corners[sl];
                if (list.Count < 3) continue;

                // The weld key is (position, normal element, UV element): a corner reuses an
                // output vertex only when all three match. Example: a cube corner shared by three
                // faces with three different normals yields three output vertices.
                var remap = new Dictionary<ValueTuple<int, int, int>, int>();
                var pos = new List<Vector3>();
                var norm = new List<Vector3>();
                var uv = new List<Vector2>();
                var srcPos = new List<int>();
                var tri = new int[list.Count];

                for (int k = 0; k < list.Count; k++)
                {
                    int corner = list[k];
                    int v = cornerVert[corner];
                    int ni = ncount > 0 ? Element(nidx, Slot(nmap, corner, v, cornerPoly[corner]), ncount) : -1;
                    int ui = uvCount > 0 ? Element(uidx, Slot(umap, corner, v, cornerPoly[corner]), uvCount) : -1;
                    var key = new ValueTuple<int, int, int>(v, ni, ui);
                    int found;
                    if (!remap.TryGetValue(key, out found))
                    {
                        // The position goes through the whole bake, translation included, and is
                        // then mirrored on Z.
                        double x = verts[v * 3], y = verts[v * 3 + 1], z = verts[v * 3 + 2];
                        double ox, oy, oz;
                        Xform(bake, x, y, z, out ox, out oy, out oz);
                        found = pos.Count;
                        pos.Add(new Vector3((float)ox, (float)oy, (float)(-oz)));
                        srcPos.Add(v);
                        remap[key] = found;

                        if (ni >= 0)
                        {
                            double nx = nrm[ni * 3], ny = nrm[ni * 3 + 1], nz = nrm[ni * 3 + 2];
                            // rotate without the bake translation, then flip Z
                            double rx = nx * bake[0] + ny * bake[4] + nz * bake[8];
                            double ry = nx * bake[1] + ny * bake[5] + nz * bake[9];
                            double rz = nx * bake[2] + ny * bake[6] + nz * bake[10];
                            double rlen = Math.Sqrt(rx * rx + ry * ry + rz * rz);
                            // Normalising removes any scale in bake; a near-zero vector is left as
                            // it is.
                            if (rlen > 1e-12)
                            {
                                rx /= rlen;
                                ry /= rlen;
                                rz /= rlen;
                            }
                            norm.Add(new Vector3((float)rx, (float)ry, (float)(-rz)));
                        }
                        else norm.Add(Vector3.zero);

                        // V is stored as 1 - v; a corner without a UV gets (0, 0), and one without
                        // a normal gets zero, which the normal recomputation can replace.
                        if (ui >= 0) uv.Add(new Vector2((float)uvs[ui * 2], 1f - (float)uvs[ui * 2 + 1]));
                        else uv.Add(Vector2.zero);
                    }
                    tri[k] = found;
                }

                var prim = new RPrim();
                prim.Pos = pos.ToArray();
                prim.Nrm = norm.ToArray();
                prim.Uv = uv.ToArray();
                prim.Tri = tri;
                // The slot maps to a model material through slots and matIndex; -1 when there is
                // no such material, logged only if the Model has any materials at all.
                prim.Mat = sl < slots.Count && matIndex.ContainsKey(slots[sl])
                    ? matIndex[slots[sl]] : -1;
                if (prim.Mat < 0 && slots.Count > 0)
                    log("[fbx] material slot " + sl + " is outside the " + slots.Count + " material(s) of '" + geo.Name + "'");
                // Skin data is attached only when clusters were found; normals are then
                // recomputed, on positions already in the Z-mirrored frame, if every one is zero.
                if (infBone != null) AttachSkin(prim, srcPos, infBone, infW, ibmByBone, idOfNode);
                FixNormals(prim);
                mesh.Prims.Add(prim);
                made++;
            }
            return made;
        }

        // When every normal is zero, normals are recomputed from the faces.
        private static void FixNormals(RPrim prim)
        {
            bool zero = true;
            for (int i = 0; i < prim.Nrm.Length; i++)
                if (prim.Nrm[i].sqrMagnitude > 1e-12) { zero = false; break; }
            if (!zero) return;
            // Face normals are unnormalised cross products, so larger triangles weigh more in each
            // vertex's sum; a vertex with no usable triangle gets straight up, (0, 1, 0).
            var acc = new Vector3[prim.Pos.Length];
            for (int t = 0; t + 2 < prim.Tri.Length; t += 3)
            {
                int a = prim.Tri[t], b = prim.Tri[t + 1], c = prim.Tri[t + 2];
                if (a < 0 || b < 0 || c < 0 || a >= acc.Length || b >= acc.Length || c >= acc.Length) continue;
                // Positions are already mirrored on Z, which turns the cross product around, so
                // its operands are swapped to keep the normal outward.
                Vector3 face = Vector3.Cross(prim.Pos[c] - prim.Pos[a], prim.Pos[b] - prim.Pos[a]);
                acc[a] += face;
                acc[b] += face;
                acc[c] += face;
            }
            for (int i = 0; i < acc.Length; i++)
                prim.Nrm[i] = acc[i].sqrMagnitude > 1e-20f ? acc[i].normalized : new Vector3(0, 1, 0);
        }

        // Every used influence becomes a node index in the primitive's own
        // joint palette. The four strongest influences are kept and
        // renormalised.
        private static void AttachSkin(RPrim prim, List<int> srcPos, List<int>[] infBone,
            List<double>[] infW, Dictionary<long, Matrix4x4> ibmByBone, Dictionary<int, long> idOfNode)
        {
            var jointOf = new List<int>();
            var slotOf = new Dictionary<int, int>();
            var bw = new BoneWeight[srcPos.Count];
            int[] tb = new int[4];
            double[] tw = new double[4];
            for (int i = 0; i < srcPos.Count; i++)
            {
                int src = srcPos[i];
                List<int> bones = src < infBone.Length ? infBone[src] : null;
                List<double> ws = src < infW.Length ? infW[src] : null;
                int n = 0;
                if (bones != null && ws != null)
                    for (int k = 0; k < bones.Count && k < ws.Count; k++)
                    {
                        double w = ws[k];
                        if (w <= 0) continue;
                        // The first four positive weights fill the slots; each further one
                        // replaces the smallest kept weight only if it is larger. Weights of zero
                        // or less never count.
                        if (n < 4)
                        {
                            tb[n] = bones[k];
                            tw[n] = w;
                            n++;
                        }
                        else
                        {
                            int lo = 0;
                            for (int q = 1; q < 4; q++) if (tw[q] < tw[lo]) lo = q;
                            if (w > tw[lo])
                            {
                                tb[lo] = bones[k];
                                tw[lo] = w;
                            }
                        }
                    }
                BoneWeight out_ = new BoneWeight();
                if (n == 0)
                {
                    // an unskinned position is bound to joint 0
                    if (jointOf.Count == 0) jointOf.Add(0);
                    // Palette slot 0 is node 0 only when the palette was still empty; otherwise it
                    // is whichever joint took slot 0 first.
                    out_.boneIndex0 = 0;
                    out_.weight0 = 1f;
                    bw[i] = out_;
                    continue;
                }
                // Example: kept weights 0.5, 0.3, 0.1 and 0.06 sum to 0.96 and become about 0.521,
                // 0.313, 0.104 and 0.0625. A near-zero sum is replaced by 1.
                double sum = 0;
                for (int q = 0; q < n; q++) sum += tw[q];
                if (sum <= 1e-12) sum = 1;
                for (int q = 0; q < n; q++)
                {
                    int slot;
                    // Palette slots are handed out on first use, so prim.Joints lists node indices
                    // in the order vertices first reference them.
                    if (!slotOf.TryGetValue(tb[q], out slot))
                    {
                        slot = jointOf.Count;
                        jointOf.Add(tb[q]);
                        slotOf[tb[q]] = slot;
                    }
                    float w = (float)(tw[q] / sum);
                    if (q == 0) { out_.boneIndex0 = slot; out_.weight0 = w; }
                    else if (q == 1) { out_.boneIndex1 = slot; out_.weight1 = w; }
                    else if (q == 2) { out_.boneIndex2 = slot; out_.weight2 = w; }
                    else { out_.boneIndex3 = slot; out_.weight3 = w; }
                }
                bw[i] = out_;
            }
            prim.Weights = bw;
            prim.Joints = jointOf.ToArray();
            Matrix4x4[] arr = new Matrix4x4[prim.Joints.Length];
            // Each palette entry gets its bone's inverse bind matrix; a joint whose node has no
            // entry in ibmByBone, which can be node 0 added for unskinned positions, gets the
            // identity.
            for (int q = 0; q < prim.Joints.Length; q++)
            {
                long nid;
                Matrix4x4 ib;
                if (idOfNode.TryGetValue(prim.Joints[q], out nid) && ibmByBone.TryGetValue(nid, out ib))
                    arr[q] = ib;
                else
                    arr[q] = Matrix4x4.identity;
            }
            prim.Ibm = arr;
        }

        // Inverse bind matrix per bone from the cluster's Transform and
        // TransformLink (in the file's frame, so the up-axis fix is undone
        // first), falling back to the inverse of the bone's world matrix
        // (which holds the fix), then flipped to the Z-negated frame.
        private static Dictionary<long, Matrix4x4> BindMatrices(List<Cluster> clusters,
            Dictionary<long, double[]> nWorld, double[] up)
        {
            var inv = new Dictionary<long, Matrix4x4>();
            if (clusters == null) return inv;
            for (int i = 0; i < clusters.Count; i++)
            {
                Cluster c = clusters[i];
                // Only the first cluster for each bone sets its matrix.
                if (inv.ContainsKey(c.Bone)) continue;
                double[] world = null;
                // Transform * Inv(TransformLink) takes a point through Transform and then out of
                // TransformLink's space; with only one of the two, its inverse alone is used.
                if (c.Transform != null && c.TransformLink != null)
                    world = Mul(c.Transform, Inv(c.TransformLink));
                else if (c.TransformLink != null)
                    world = Inv(c.TransformLink);
                else if (c.Transform != null)
                    world = Inv(c.Transform);
                // Inv(up) acts first in row-vector order, taking a baked vertex back out of the
                // Y-up frame before the file-frame matrix; the fallback inverse world needs no
                // such step because that world already includes the up-axis rotation.
                if (world != null) world = Mul(Inv(up), world);
                else
                {
                    double[] wmat;
                    if (nWorld != null && nWorld.TryGetValue(c.Bone, out wmat))
                        world = Inv(wmat);
                }
                // ToM4 transposes into Unity's column-vector layout before the Z mirror is
                // applied.
                if (world != null)
                    inv[c.Bone] = Glb.FlipZ(ToM4(world));
            }
            return inv;
        }

        // ------------------------------------------------------ materials

        private static bool IsPng(byte[] b)
        {
            // Signature check on the first four bytes: 0x89 followed by the letters P, N, G.
            return b != null && b.Length > 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47;
        }

        /// <summary>
        /// JPEG data begins with the bytes FF D8 FF.
        /// </summary>
        private static bool IsJpeg(byte[] b)
        {
            return b != null && b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF;
        }

        /// <summary>
        /// Fewer than 16 bytes counts as missing. PNG and JPEG pass unchanged; anything else goes
        /// to TexCodec.ToPngOrJpeg and is kept only when that yields at least 16 bytes, logged as
        /// png when the result has the PNG signature and as jpeg otherwise.
        /// </summary>
        private static byte[] Accept(byte[] data, string name, Action<string> log)
        {
            if (data == null || data.Length < 16)
            {
                log("[fbx] missing texture '" + name + "'");
                return null;
            }
            if (IsPng(data) || IsJpeg(data)) return data;
            byte[] conv = TexCodec.ToPngOrJpeg(data);
            if (conv == null || conv.Length < 16)
            {
                log("[fbx] texture '" + name + "' is not png/jpeg/bmp/tga, skipped");
                return null;
            }
            log("[fbx] texture '" + name + "' re-encoded to " + (IsPng(conv) ? "png" : "jpeg"));
            return conv;
        }

        /// <summary>
        /// True when path resolves inside baseDir. A separator is appended to the root first so
        /// that a base folder named models does not match a sibling named models2. The comparison
        /// ignores case, and any path error counts as outside.
        /// </summary>
        private static bool IsUnder(string baseDir, string path)
        {
            try
            {
                string root = Path.GetFullPath(baseDir);
                string full = Path.GetFullPath(path);
                if (!root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                    root += Path.DirectorySeparatorChar;
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Null for an empty path, a missing file or any read error, so callers simply try the next
        /// candidate.
        /// </summary>
        private static byte[] ReadFile(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                return File.ReadAllBytes(path);
            }
            catch (Exception) { return null; }
        }

        // Embedded image first, then the stored file paths, then a search of
        // the base folder by file name.
        private static byte[] LoadTexture(Obj tex, Graph g, string baseDir, out string texName, Action<string> log)
        {
            string rel = tex.N.Kid("RelativeFilename") == null ? null : tex.N.Kid("RelativeFilename").Str(0);
            string abs = tex.N.Kid("FileName") == null ? null : tex.N.Kid("FileName").Str(0);
            long vid;
            Obj video = null;
            // Embedded bytes in the connected Video's Content come first; the name is taken from
            // the texture's relative path, then its file name, then the Video's name. The result
            // of Accept is returned even when null, so no file on disk is tried after embedded
            // data.
            if (g.TexVideo.TryGetValue(tex.Id, out vid))
            {
                g.ById.TryGetValue(vid, out video);
                if (video != null)
                {
                    Node content = video.N.Kid("Content");
                    if (content != null && content.Props.Count > 0)
                    {
                        byte[] body = content.Props[0] as byte[];
                        if (body != null && body.Length > 16)
                        {
                            texName = Path.GetFileName(!string.IsNullOrEmpty(rel) ? rel : (abs ?? video.Name));
                            return Accept(body, texName, log);
                        }
                    }
                    // Paths the texture lacks are taken from its Video.
                    if (string.IsNullOrEmpty(rel) && video.N.Kid("RelativeFilename") != null)
                        rel = video.N.Kid("RelativeFilename").Str(0);
                    if (string.IsNullOrEmpty(abs) && video.N.Kid("FileName") != null)
                        abs = video.N.Kid("FileName").Str(0);
                }
            }
            if (string.IsNullOrEmpty(rel) && string.IsNullOrEmpty(abs))
            {
                texName = tex.Name;
                log("[fbx] missing texture '" + texName + "'");
                return null;
            }
            texName = Path.GetFileName(!string.IsNullOrEmpty(rel) ? rel : abs);
            if (string.IsNullOrEmpty(texName)) texName = tex.Name;
            // Candidates in order: the stored absolute path (joined to baseDir when not rooted),
            // the relative path under baseDir, the relative path's file name in baseDir, then the
            // absolute path's file name in baseDir. Any candidate that resolves outside baseDir is
            // skipped.
            var candidates = new List<string>();
            if (!string.IsNullOrEmpty(abs)) candidates.Add(Path.IsPathRooted(abs) ? abs : Path.Combine(baseDir, abs));
            if (!string.IsNullOrEmpty(rel))
            {
                candidates.Add(Path.Combine(baseDir, rel));
                candidates.Add(Path.Combine(baseDir, Path.GetFileName(rel)));
            }
            if (!string.IsNullOrEmpty(abs)) candidates.Add(Path.Combine(baseDir, Path.GetFileName(abs)));
            for (int i = 0; i < candidates.Count; i++)
            {
                if (!IsUnder(baseDir, candidates[i])) continue;
                byte[] b = ReadFile(candidates[i]);
                if (b != null) return Accept(b, texName, log);
            }
            // Last resort: the file name in each .fbm folder directly under baseDir, then anywhere
            // below baseDir; a directory error ends the search with a missing-texture log.
            try
            {
                if (Directory.Exists(baseDir))
                {
                    // textures may sit in .fbm folders next to the model
                    string[] boxes = Directory.GetDirectories(baseDir, "*.fbm");
                    for (int i = 0; i < boxes.Length; i++)
                    {
                        byte[] b = ReadFile(Path.Combine(boxes[i], texName));
                        if (b != null) return Accept(b, texName, log);
                    }
                    foreach (string f in Directory.GetFiles(baseDir, texName, SearchOption.AllDirectories))
                    {
                        byte[] b = ReadFile(f);
                        if (b != null) return Accept(b, texName, log);
                    }
                }
            }
            catch (Exception) { }
            log("[fbx] missing texture '" + texName + "'");
            return null;
        }

        /// <summary>
        /// Diffuse colour defaults to grey 0.8. A TransparencyFactor above zero sets BLEND with
        /// alpha 1 - factor, clamped to 0..1, so 0.25 gives 0.75; otherwise an Opacity below 1 sets
        /// BLEND with that alpha. A shading model containing unlit or constant marks the material
        /// unlit.
        /// </summary>
        private static RMat ReadMaterial(RawModel m, Obj o, Graph g, string baseDir, Action<string> log)
        {
            RMat mat = new RMat();
            mat.Name = string.IsNullOrEmpty(o.Name) ? "mat" : o.Name;
            Node p70 = o.N.Kid("Properties70");
            double[] dc = { 0.8, 0.8, 0.8 };
            P70Vec(p70, "DiffuseColor", dc);
            mat.Color = new Color((float)dc[0], (float)dc[1], (float)dc[2], 1f);
            double tf;
            if (P70Num(p70, "TransparencyFactor", out tf) && tf > 1e-6)
            {
                mat.AlphaMode = "BLEND";
                mat.Color.a = (float)Math.Max(0, Math.Min(1, 1 - tf));
            }
            else
            {
                double opa;
                if (P70Num(p70, "Opacity", out opa) && opa < 0.999999)
                {
                    mat.AlphaMode = "BLEND";
                    mat.Color.a = (float)Math.Max(0, Math.Min(1, opa));
                }
            }
            string shading = o.N.Kid("ShadingModel") == null ? null : o.N.Kid("ShadingModel").Str(0);
            if (!string.IsNullOrEmpty(shading))
            {
                string lower = shading.ToLowerInvariant();
                if (lower.Contains("unlit") || lower.Contains("constant"))
                    mat.Unlit = true;
            }
            // One texture per material at most, the one Link recorded last for it; when it cannot
            // be loaded, no texture is added.
            long did;
            if (g.MatTex.TryGetValue(o.Id, out did))
            {
                Obj tex;
                if (g.ById.TryGetValue(did, out tex))
                {
                    string tn;
                    byte[] data = LoadTexture(tex, g, baseDir, out tn, log);
                    if (data != null)
                    {
                        RTex t = new RTex();
                        t.Name = tn;
                        t.Data = data;
                        mat.Tex = m.AddTex(t);
                    }
                }
            }
            return mat;
        }

        // ---------------------------------------------------------- internals

        private enum Map { PolygonVertex, ByVertex, ByPolygon, AllSame }

        /// <summary>
        /// Little-endian cursor over the file bytes. Every read checks the remaining length through
        /// Need and throws FbxError on overrun, so truncated input never indexes past the array.
        /// </summary>
        private sealed class Rd
        {
            public readonly byte[] B;
            public int P;
            public Rd(byte[] b) { B = b; }
            public int Left { get { return B.Length - P; } }
            private void Need(int n)
            {
                if (n < 0 || P + n > B.Length)
                    throw new FbxError("truncated at offset " + P);
            }
            public byte U8() { Need(1); return B[P++]; }
            public ushort U16() { Need(2); ushort v = (ushort)(B[P] | (B[P + 1] << 8)); P += 2; return v; }
            public uint U32() { Need(4); int v = B[P] | (B[P + 1] << 8) | (B[P + 2] << 16) | (B[P + 3] << 24); P += 4; return (uint)v; }
            /// <summary>
            /// 64-bit values are read as two 32-bit halves, low half first.
            /// </summary>
            public ulong U64() { ulong lo = U32(); ulong hi = U32(); return lo | (hi << 32); }
            public long I64() { return (long)U64(); }
            /// <summary>
            /// I32 and I64 reinterpret the unsigned bits, so 0xFFFFFFFF reads as -1.
            /// </summary>
            public int I32() { return (int)U32(); }
            public float F32() { Need(4); float v = BitConverter.ToSingle(B, P); P += 4; return v; }
            public double F64() { Need(8); double v = BitConverter.ToDouble(B, P); P += 8; return v; }
            public byte[] Take(int n) { Need(n); byte[] o = new byte[n]; Buffer.BlockCopy(B, P, o, 0, n); P += n; return o; }
            public string Ascii(int n) { Need(n); string s = Encoding.ASCII.GetString(B, P, n); P += n; return s; }
        }

        /// <summary>
        /// One parsed record: its name, its typed properties in file order and its child records.
        /// </summary>
        private sealed class Node
        {
            public string Name;
            public readonly List<object> Props = new List<object>();
            public readonly List<Node> Kids = new List<Node>();
            /// <summary>
            /// First child with the name, or null.
            /// </summary>
            public Node Kid(string name)
            {
                for (int i = 0; i < Kids.Count; i++) if (Kids[i].Name == name) return Kids[i];
                return null;
            }
            public string Str(int i) { return i < 0 || i >= Props.Count ? null : Props[i] as string; }
            /// <summary>
            /// Widens any numeric property, or a bool as 1 or 0, to long; doubles and floats are
            /// truncated toward zero. A missing index or any other type gives the fallback.
            /// </summary>
            public long Lng(int i, long fallback)
            {
                if (i < 0 || i >= Props.Count) return fallback;
                object v = Props[i];
                if (v is long) return (long)v;
                if (v is int) return (int)v;
                if (v is short) return (short)v;
                if (v is double) return (long)(double)v;
                if (v is float) return (long)(float)v;
                if (v is bool) return (bool)v ? 1 : 0;
                return fallback;
            }
            /// <summary>
            /// Same for double, except that bools are not converted.
            /// </summary>
            public double Dbl(int i, double fallback)
            {
                if (i < 0 || i >= Props.Count) return fallback;
                object v = Props[i];
                if (v is double) return (double)v;
                if (v is float) return (float)v;
                if (v is long) return (long)v;
                if (v is int) return (int)v;
                if (v is short) return (short)v;
                return fallback;
            }
            /// <summary>
            /// First property as a double array; a float array is widened into a new copy, and any
            /// other type gives null.
            /// </summary>
            public double[] Doubles()
            {
                if (Props.Count == 0) return null;
                double[] d = Props[0] as double[];
                if (d != null) return d;
                float[] f = Props[0] as float[];
                if (f != null)
                {
                    var c = new double[f.Length];
                    for (int i = 0; i < f.Length; i++) c[i] = f[i];
                    return c;
                }
                return null;
            }
            /// <summary>
            /// First property as an int array; a long array is narrowed by a plain cast, which
            /// keeps only the low 32 bits.
            /// </summary>
            public int[] Ints()
            {
                if (Props.Count == 0) return null;
                int[] a = Props[0] as int[];
                if (a != null) return a;
                long[] l = Props[0] as long[];
                if (l != null)
                {
                    var c = new int[l.Length];
                    for (int i = 0; i < l.Length; i++) c[i] = (int)l[i];
                    return c;
                }
                return null;
            }
            /// <summary>
            /// First property as bytes; a string property is encoded as UTF-8.
            /// </summary>
            public byte[] Raw()
            {
                if (Props.Count == 0) return null;
                byte[] b = Props[0] as byte[];
                if (b != null) return b;
                string s = Props[0] as string;
                return s == null ? null : Encoding.UTF8.GetBytes(s);
            }
        }

        /// <summary>
        /// One entry of the Objects record: Id from property 0, Name and Type split from property
        /// 1, Sub from property 2, and N the record itself.
        /// </summary>
        private sealed class Obj
        {
            public long Id;
            public string Name;
            public string Type;
            public string Sub;
            public Node N;
        }

        /// <summary>
        /// Connection index filled by Link: ById and Order hold every object, Order in file order,
        /// and each dictionary maps an object id to related ids, such as Model to parent Model,
        /// Model to materials and geometries, skin to clusters and cluster to bone.
        /// </summary>
        private sealed class Graph
        {
            public readonly Dictionary<long, Obj> ById = new Dictionary<long, Obj>();
            public readonly List<Obj> Order = new List<Obj>();
            public readonly Dictionary<long, long> ParentOf = new Dictionary<long, long>();
            public readonly Dictionary<long, List<long>> SlotMats = new Dictionary<long, List<long>>();
            public readonly Dictionary<long, long> MatTex = new Dictionary<long, long>();
            public readonly Dictionary<long, long> TexVideo = new Dictionary<long, long>();
            public readonly Dictionary<long, List<long>> GeomsOf = new Dictionary<long, List<long>>();
            public readonly Dictionary<long, long> GeomOwner = new Dictionary<long, long>();
            public readonly Dictionary<long, long> SkinOfGeom = new Dictionary<long, long>();
            public readonly Dictionary<long, List<long>> ClustersOfSkin = new Dictionary<long, List<long>>();
            public readonly Dictionary<long, long> BoneOfCluster = new Dictionary<long, long>();
            public readonly Dictionary<long, double[]> BindPose = new Dictionary<long, double[]>();

            /// <summary>
            /// Appends under key, creating the list on first use and ignoring a value already
            /// present, so repeated connections keep one entry in first-seen order.
            /// </summary>
            private static void Add(Dictionary<long, List<long>> map, long key, long value)
            {
                List<long> l;
                if (!map.TryGetValue(key, out l)) { l = new List<long>(); map[key] = l; }
                for (int i = 0; i < l.Count; i++) if (l[i] == value) return;
                l.Add(value);
            }

            // Records one connection between two objects, in either order.
            public void Link(Obj a, Obj b)
            {
                // Model to Model is ordered: a is the child from property 1 of the connection and
                // b the parent. The first parent recorded wins and self-links are ignored.
                if (a.Type == "Model" && b.Type == "Model")
                {
                    if (a.Id != b.Id && !ParentOf.ContainsKey(a.Id)) ParentOf[a.Id] = b.Id;
                    return;
                }
                if (a.Type == "Model" && b.Type == "Material") { Add(SlotMats, a.Id, b.Id); return; }
                if (a.Type == "Material" && b.Type == "Model") { Add(SlotMats, b.Id, a.Id); return; }
                // Single-valued maps are overwritten, so the last connection wins for a material's
                // texture, a texture's video, a geometry's skin and a cluster's bone. Pairs that
                // match no rule are ignored.
                if (a.Type == "Material" && b.Type == "Texture") { MatTex[a.Id] = b.Id; return; }
                if (a.Type == "Texture" && b.Type == "Material") { MatTex[b.Id] = a.Id; return; }
                if (a.Type == "Texture" && b.Type == "Video") { TexVideo[a.Id] = b.Id; return; }
                if (a.Type == "Video" && b.Type == "Texture") { TexVideo[b.Id] = a.Id; return; }
                if (a.Type == "Geometry" && b.Type == "Model") { Add(GeomsOf, b.Id, a.Id); GeomOwner[a.Id] = b.Id; return; }
                if (a.Type == "Model" && b.Type == "Geometry") { Add(GeomsOf, a.Id, b.Id); GeomOwner[b.Id] = a.Id; return; }
                if (IsSkin(a) && b.Type == "Geometry") { SkinOfGeom[b.Id] = a.Id; return; }
                if (IsSkin(b) && a.Type == "Geometry") { SkinOfGeom[a.Id] = b.Id; return; }
                if (IsCluster(a) && IsSkin(b)) { Add(ClustersOfSkin, b.Id, a.Id); return; }
                if (IsSkin(a) && IsCluster(b)) { Add(ClustersOfSkin, a.Id, b.Id); return; }
                if (IsCluster(a) && b.Type == "Model") { BoneOfCluster[a.Id] = b.Id; return; }
                if (IsCluster(b) && a.Type == "Model") { BoneOfCluster[b.Id] = a.Id; return; }
            }
        }

        /// <summary>
        /// Skin data of one cluster for one bone: parallel vertex Indexes and Weights plus its bind
        /// matrices, each null when missing.
        /// </summary>
        private sealed class Cluster
        {
            public Obj Def;
            public long Bone;
            public int[] Indexes;
            public double[] Weights;
            public double[] Transform;
            public double[] TransformLink;
            public double[] Associate;
        }
    }
}

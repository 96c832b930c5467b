/*
 * Turns the bytes of a Blender .blend file into a RawModel. Unpack removes a gzip or zstd wrapper.
 * Parse then splits the file into blocks, indexed by the pointer each block had when saved, and
 * builds the SDNA struct catalogue; Rec reads typed fields by name against that catalogue.
 * ReadCore visits every OB block in file order. For each mesh object, ReadMesh reads positions,
 * corners, faces, UVs, normals and weights, while BuildRig, MaterialSlots and Texture fill
 * per-pointer caches so that a shared armature, material or image is added once per Read. Any
 * inconsistency raises the private Bad exception, which Read turns into a logged null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

namespace PeakSkin
{
    // ------------------------------------------------------------------
    // BlendReader: Blender .blend (plain, gzip or zstd) -> RawModel.
    //
    // Every struct field is found by its name in the file's own SDNA
    // catalogue, so one code path reads Blender 2.8 to 4.x. Mesh data is
    // taken from the CustomData layers, which hold both the legacy arrays
    // (MVert, MLoop, MPoly, MLoopUV) and the 3.5+ named attributes
    // (position, .corner_vert, material_index, float2 UV maps).
    //
    // Frame: Blender is right-handed and Z up. (x, y, z) -> (x, z, y) is
    // the glTF exporter's (x, z, -y) followed by RawModel's Z mirror; it is
    // a reflection, so Blender's CCW triangle order is kept, as ObjReader
    // keeps OBJ's. A Blender character faces -Y, which lands on -Z, hence
    // SpecYaw 180. V is turned to glTF's top-left origin (1 - v).
    // ------------------------------------------------------------------
    internal static class BlendReader
    {
        // CustomData layer types (eCustomDataType)
        private const int CdMVert = 0, CdDeformVert = 2, CdPropInt32 = 11, CdMLoopUv = 16,
            CdMPoly = 25, CdMLoop = 26, CdPropFloat3 = 48, CdPropFloat2 = 49, CdPropBool = 50;
        /// <summary>
        /// Object.type values: only mesh objects are read, and only a parent of armature type gives
        /// a mesh a rig.
        /// </summary>
        private const int ObMesh = 1, ObArmature = 25;

        /// <summary>
        /// Raised for each structural problem found in the file; Read logs its message as it
        /// stands, while other exceptions are logged with their type name.
        /// </summary>
        private sealed class Bad : Exception
        {
            public Bad(string msg) : base(msg) { }
        }

        /// <summary>
        /// A null log becomes a no-op, and an empty baseDir falls back to the process's current
        /// directory, which then anchors texture file lookups in Texture.
        /// </summary>
        public static RawModel Read(byte[] bytes, string baseDir, Action<string> log)
        {
            if (log == null) log = delegate(string x) { };
            if (string.IsNullOrEmpty(baseDir)) baseDir = Directory.GetCurrentDirectory();
            // Any failure becomes a logged null, so callers only need a null check.
            try
            {
                return ReadCore(bytes, baseDir, log);
            }
            catch (Bad e)
            {
                log("[blend] " + e.Message);
                return null;
            }
            catch (Exception e)
            {
                // Any other exception, from the runtime or from parsing the bytes, keeps its type
                // name in the log so it can be told apart from a Bad.
                log("[blend] parse failed: " + e.GetType().Name + ": " + e.Message);
                return null;
            }
        }

        // ---- the file: blocks and the SDNA catalogue ----

        private sealed class Field
        {
            /// <summary>
            /// The SDNA type name as written in the catalogue, such as "float" or a struct name;
            /// Int, Flt and Sub decide how to read the field from it.
            /// </summary>
            public string Type;
            /// <summary>
            /// Off is the byte offset within the struct, summed from the fields before it; Size is
            /// the whole field in bytes, array dimensions included.
            /// </summary>
            public int Off, Size;
            /// <summary>
            /// True when the raw field name contains '*', in which case Size counts pointers of the
            /// file's pointer size, not the pointee type.
            /// </summary>
            public bool Ptr;
        }

        /// <summary>
        /// One catalogue entry; Size is the sum of its field sizes, which ParseDna checks against
        /// the TLEN size of its type.
        /// </summary>
        private sealed class Struct
        {
            public string Name;
            public int Size;
            /// <summary>
            /// Keyed by the bare name that Key returns; when two raw names reduce to the same key,
            /// the first one keeps the slot.
            /// </summary>
            public readonly Dictionary<string, Field> Fields = new Dictionary<string, Field>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Start is the offset of the block's data just past its header, Len that data's byte
        /// length, and Sdna the catalogue index of the struct it holds.
        /// </summary>
        private sealed class Block
        {
            public string Code;
            public int Start, Len, Sdna;
        }

        /// <summary>
        /// The whole parsed file: the decompressed bytes, the blocks in file order, the pointer
        /// index and the struct catalogue, shared by every Rec built from it.
        /// </summary>
        private sealed class Blend
        {
            /// <summary>
            /// Every offset held by Block and Rec, and every offset the readers below compute,
            /// indexes this array.
            /// </summary>
            public byte[] D;
            /// <summary>
            /// Either 4 or 8, set from the header; it sizes pointer fields in FieldOf and decides
            /// how wide a pointer read is.
            /// </summary>
            public int PtrSize;
            /// <summary>
            /// The header's three version digits as a number, or 0 when they do not parse; it is
            /// only reported in the final log line.
            /// </summary>
            public int Version;
            public readonly List<Block> Blocks = new List<Block>();
            /// <summary>
            /// Maps a block's saved pointer to the block; pointer fields inside structs are
            /// resolved through this map, and the first block seen with a pointer keeps it.
            /// </summary>
            public readonly Dictionary<ulong, Block> ByPtr = new Dictionary<ulong, Block>();
            public Struct[] Structs;
            public readonly Dictionary<string, Struct> ByName = new Dictionary<string, Struct>(StringComparer.Ordinal);

            /// <summary>
            /// Little-endian reads, which hold for every file that gets this far because Parse
            /// refuses big-endian headers.
            /// </summary>
            public int I32(int at) { return D[at] | (D[at + 1] << 8) | (D[at + 2] << 16) | (D[at + 3] << 24); }
            public short I16(int at) { return (short)(D[at] | (D[at + 1] << 8)); }
            public float F32(int at) { return BitConverter.ToSingle(D, at); }
            public ulong Ptr(int at)
            {
                // With 8-byte pointers the low word comes first: bytes 10 00 00 00 01 00 00 00
                // give 0x100000010. The uint casts stop a negative low word from sign-extending
                // into the high word.
                return PtrSize == 4 ? (uint)I32(at) : (uint)I32(at) | ((ulong)(uint)I32(at + 4) << 32);
            }

            /// <summary>
            /// A missing struct is a Bad rather than a null, so callers can use the result without
            /// checking it.
            /// </summary>
            public Struct Get(string name)
            {
                Struct s;
                if (!ByName.TryGetValue(name, out s)) throw new Bad("the catalogue has no struct " + name);
                return s;
            }

            /// <summary>
            /// The start of the block that pointer p names, checked to hold count elements of size
            /// bytes. A null pointer or an unknown one is an error: callers ask only for data the
            /// file must have.
            /// </summary>
            public int Array(ulong p, int size, int count, string what)
            {
                Block b;
                if (p == 0 || !ByPtr.TryGetValue(p, out b)) throw new Bad(what + ": no data block for pointer 0x" + p.ToString("x"));
                // The product is taken as long so a large count cannot wrap int and slip past: 12
                // bytes times 200,000,000 needs 2.4 GB, which no block holds, and is refused.
                if (count < 0 || (long)size * count > b.Len)
                    throw new Bad(what + ": block holds " + b.Len + " bytes, needs " + ((long)size * count));
                // Only the start is returned; callers read element i at start + i * size, which
                // the length check above keeps inside the block.
                return b.Start;
            }

            /// <summary>A block's bytes as the named struct, checked to be long enough.</summary>
            public Rec At(Block b, string structName)
            {
                Struct s = Get(structName);
                if (b.Len < s.Size) throw new Bad(structName + " block at offset " + b.Start + " is shorter than the struct (" + b.Len + " < " + s.Size + ")");
                return new Rec(this, s, b.Start);
            }

            /// <summary>The struct a pointer names, or a null Rec for a null or unknown pointer.</summary>
            public Rec Deref(ulong p, string structName)
            {
                Block b;
                // default(Rec) has a null S, which is exactly what IsNull tests.
                if (p == 0 || !ByPtr.TryGetValue(p, out b)) return default(Rec);
                return At(b, structName);
            }

            /// <summary>The elements of a ListBase, following next pointers.</summary>
            public List<Rec> List(Rec listBase, string structName)
            {
                var got = new List<Rec>();
                // A first pointer of 0 makes Deref return a null Rec, so an empty ListBase gives
                // an empty list.
                Rec r = Deref(listBase.Ptr("first"), structName);
                // a broken next chain that loops ends at the block count
                while (!r.IsNull && got.Count <= Blocks.Count)
                {
                    got.Add(r);
                    r = Deref(r.Ptr("next"), structName);
                }
                return got;
            }
        }

        // One struct instance in the file: its catalogue entry and the offset of its bytes.
        private struct Rec
        {
            /// <summary>
            /// Field reads land at At plus the field's Off within F.D; a Rec never copies bytes.
            /// </summary>
            public readonly Blend F;
            public readonly Struct S;
            public readonly int At;

            public Rec(Blend f, Struct s, int at) { F = f; S = s; At = at; }

            /// <summary>
            /// A Rec built through At, Sub or the constructor with a catalogue struct always has S
            /// set, so only default(Rec) is null.
            /// </summary>
            public bool IsNull { get { return S == null; } }
            public bool Has(string name) { return S.Fields.ContainsKey(name); }

            /// <summary>
            /// Unlike Has, an absent field is an error here, so a field that some versions lack
            /// must be tested with Has or chosen with Pick before it is read.
            /// </summary>
            private Field Fld(string name)
            {
                Field fd;
                if (!S.Fields.TryGetValue(name, out fd)) throw new Bad("struct " + S.Name + " has no field " + name);
                return fd;
            }

            /// <summary>The first of the names that this struct has (fields renamed across versions).</summary>
            public string Pick(params string[] names)
            {
                // Names are tried in the order given: Pick("totvert", "verts_num") returns
                // "totvert" when the file has it and "verts_num" otherwise.
                for (int i = 0; i < names.Length; i++) if (Has(names[i])) return names[i];
                throw new Bad("struct " + S.Name + " has no field " + string.Join(" or ", names));
            }

            public int Int(string name)
            {
                Field fd = Fld(name);
                int at = At + fd.Off;
                switch (fd.Type)
                {
                    // Narrow types are widened to int: single bytes are read unsigned, 16-bit
                    // fields through I16 with sign extension.
                    case "char": case "uchar": case "int8_t": case "uint8_t": return F.D[at];
                    case "short": case "ushort": case "int16_t": return F.I16(at);
                    case "int": case "uint": case "int32_t": return F.I32(at);
                    default: throw new Bad(S.Name + "." + name + " is " + fd.Type + ", not an integer");
                }
            }

            public float Flt(string name, int i)
            {
                Field fd = Fld(name);
                // i is bounded by the field's byte size: for a float[3] field, i = 2 passes, while
                // i = 3 fails because (3 + 1) * 4 = 16 exceeds its 12 bytes.
                if (fd.Type != "float" || (i + 1) * 4 > fd.Size) throw new Bad(S.Name + "." + name + " is not a float[" + (i + 1) + "]");
                return F.F32(At + fd.Off + i * 4);
            }

            public ulong Ptr(string name)
            {
                Field fd = Fld(name);
                if (!fd.Ptr) throw new Bad(S.Name + "." + name + " is not a pointer");
                return F.Ptr(At + fd.Off);
            }

            /// <summary>
            /// Stops at the first NUL within the field, so a name that fills all of a char array is
            /// taken whole rather than running into the next field; the bytes are decoded as UTF-8.
            /// </summary>
            public string Str(string name)
            {
                Field fd = Fld(name);
                int at = At + fd.Off, n = 0;
                while (n < fd.Size && F.D[at + n] != 0) n++;
                return Encoding.UTF8.GetString(F.D, at, n);
            }

            /// <summary>An embedded struct member, such as Object.id or Mesh.vdata.</summary>
            public Rec Sub(string name)
            {
                // The result points inside this Rec's own bytes, typed by the member's catalogue
                // struct; a pointer field must be followed with Ptr and Deref instead.
                Field fd = Fld(name);
                if (fd.Ptr) throw new Bad(S.Name + "." + name + " is a pointer, not a member struct");
                return new Rec(F, F.Get(fd.Type), At + fd.Off);
            }

            /// <summary>A float[4][4]; Blender stores it column by column, as Matrix4x4's index does.</summary>
            public Matrix4x4 Mat(string name)
            {
                var m = new Matrix4x4();
                for (int k = 0; k < 16; k++) m[k] = Flt(name, k);
                return m;
            }

            /// <summary>
            /// ID names begin with a two-letter type code that is dropped, so "OBBody" gives
            /// "Body"; a name of two characters or fewer is returned unchanged.
            /// </summary>
            public string IdName { get { string s = Sub("id").Str("name"); return s.Length > 2 ? s.Substring(2) : s; } }
        }

        // ---- containers ----

        private static byte[] Unpack(byte[] b)
        {
            // These four bytes are the zstd frame magic and 1F 8B is the gzip magic; any other
            // data passes through untouched for Parse to check. ReadCore has already ensured at
            // least 12 bytes, so these reads stay in range.
            if (b[0] == 0x28 && b[1] == 0xB5 && b[2] == 0x2F && b[3] == 0xFD)
            {
                // A decompressor failure becomes a Bad so Read logs a readable reason instead of
                // an exception type name.
                try { return Unzstd(b); }
                catch (Exception e) { throw new Bad("zstd data is broken or cut short: " + e.Message); }
            }
            if (b[0] == 0x1F && b[1] == 0x8B)
            {
                try
                {
                    using (var src = new MemoryStream(b))
                    using (var gz = new GZipStream(src, CompressionMode.Decompress))
                    using (var dst = new MemoryStream())
                    {
                        gz.CopyTo(dst);
                        return dst.ToArray();
                    }
                }
                catch (Exception e) { throw new Bad("gzip data is broken or cut short: " + e.Message); }
            }
            // Uncompressed input is returned as the same array, not a copy.
            return b;
        }

        /// <summary>
        /// Kept out of the other methods so ZstdSharp is resolved only when this one is compiled,
        /// after Plugin has installed its embedded-assembly resolver. DecompressionStream reads
        /// every frame Blender writes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static byte[] Unzstd(byte[] b)
        {
            using (var src = new MemoryStream(b))
            using (var z = new ZstdSharp.DecompressionStream(src))
            using (var dst = new MemoryStream())
            {
                z.CopyTo(dst);
                return dst.ToArray();
            }
        }

        // Header "BLENDER" + pointer size ('_' 4, '-' 8) + endianness ('v' little) + version,
        // then blocks (code, length, old pointer, SDNA index, count) up to ENDB.
        private static Blend Parse(byte[] d)
        {
            // Twelve bytes are the file header: seven of magic, then pointer size, endianness and
            // three version digits.
            if (d.Length < 12 || Encoding.ASCII.GetString(d, 0, 7) != "BLENDER")
                throw new Bad("not a .blend file (no BLENDER header, nor gzip or zstd)");
            var f = new Blend { D = d };
            if (d[7] == '_') f.PtrSize = 4;
            else if (d[7] == '-') f.PtrSize = 8;
            else throw new Bad("unknown header '" + Encoding.ASCII.GetString(d, 0, 12) + "' (Blender 2.8 to 4.x are read)");
            if (d[8] != 'v') throw new Bad("big-endian .blend files are not supported");
            int ver;
            // A version that does not parse leaves ver at 0 rather than failing the file.
            int.TryParse(Encoding.ASCII.GetString(d, 9, 3), out ver);
            f.Version = ver;
            // A block header is code (4) + length (4) + saved pointer (PtrSize) + SDNA index (4) +
            // count (4): 24 bytes with 8-byte pointers, 20 with 4.
            int head = 16 + f.PtrSize;
            int p = 12;
            Block dna = null;
            while (true)
            {
                // Each pass reads one block header at p, checks it, then moves p past the block's
                // data; only ENDB ends the loop, so a file without one stops here once too few
                // bytes remain.
                if (d.Length - p < head)
                    throw new Bad("file is cut short: no ENDB block (block header at offset " + p + " needs " + head + " bytes, " + (d.Length - p) + " left)");
                // Code bytes must be printable ASCII or NUL padding, which catches p landing
                // outside a block header after a wrong length.
                for (int k = 0; k < 4; k++)
                    if (d[p + k] != 0 && (d[p + k] < 0x20 || d[p + k] > 0x7E))
                        throw new Bad("broken block header at offset " + p + " (code bytes " + BitConverter.ToString(d, p, 4) + ")");
                var b = new Block
                {
                    Code = Encoding.ASCII.GetString(d, p, 4).TrimEnd('\0'),
                    Len = f.I32(p + 4),
                    Sdna = f.I32(p + 8 + f.PtrSize),
                    Start = p + head
                };
                // The element count is read only so that a negative one can be refused; readers
                // take their counts from struct fields.
                int count = f.I32(p + 12 + f.PtrSize);
                if (b.Len < 0 || count < 0)
                    throw new Bad("broken block '" + b.Code + "' at offset " + p + " (length " + b.Len + ", count " + count + ")");
                // Comparing against the bytes left, instead of adding Start and Len, keeps a huge
                // length from overflowing int.
                if (b.Len > d.Length - b.Start)
                    throw new Bad("file is cut short: block '" + b.Code + "' at offset " + p + " claims " + b.Len + " bytes, " + (d.Length - b.Start) + " left");
                // ENDB passes the length checks first and is then neither stored nor indexed.
                if (b.Code == "ENDB") break;
                f.Blocks.Add(b);
                ulong old = f.Ptr(p + 8);
                // A saved pointer of 0 is never indexed, since Deref treats 0 as null; when blocks
                // share a pointer, the first one keeps it.
                if (old != 0 && !f.ByPtr.ContainsKey(old)) f.ByPtr[old] = b;
                // If several DNA1 blocks appear, the last one is the catalogue used.
                if (b.Code == "DNA1") dna = b;
                p = b.Start + b.Len;
            }
            if (dna == null) throw new Bad("no DNA1 block (struct catalogue)");
            // The catalogue is parsed only after all blocks are known, since it may sit anywhere
            // before ENDB.
            ParseDna(f, dna);
            // Every block's struct index is checked once here, so any block's Sdna is a valid
            // index into Structs afterwards.
            for (int i = 0; i < f.Blocks.Count; i++)
                if (f.Blocks[i].Sdna < 0 || f.Blocks[i].Sdna >= f.Structs.Length)
                    throw new Bad("broken block '" + f.Blocks[i].Code + "' at offset " + (f.Blocks[i].Start - head) + " (struct index " + f.Blocks[i].Sdna + ")");
            return f;
        }

        // SDNA: NAME (field names), TYPE (type names), TLEN (type sizes), STRC (per struct: type
        // and (type, name) pairs), each section aligned to 4 bytes from the block start.
        private static void ParseDna(Blend f, Block blk)
        {
            byte[] d = f.D;
            // q is the read cursor shared by the three helpers below; end is the first byte past
            // the DNA1 data.
            int q = blk.Start, end = blk.Start + blk.Len;
            // Checks that n more bytes fit before end and returns the cursor; a negative n, as
            // from a corrupt count, is refused too.
            Func<int, int> need = n =>
            {
                if (n < 0 || q + n > end) throw new Bad("broken DNA1 catalogue (runs past its block at offset " + q + ")");
                return q;
            };
            Action<string> tag = t =>
            {
                // Rounds q up to a multiple of 4 counted from the block start: offset 13 becomes
                // 16, while 16 stays 16.
                q = (q - blk.Start + 3) / 4 * 4 + blk.Start;
                need(4);
                if (Encoding.ASCII.GetString(d, q, 4) != t) throw new Bad("broken DNA1 catalogue (no " + t + " at offset " + q + ")");
                q += 4;
            };
            // Reads a count and then that many NUL-terminated strings; the count is capped by the
            // bytes left because each string takes at least its terminator.
            Func<string[]> strings = () =>
            {
                need(4);
                int n = f.I32(q);
                q += 4;
                if (n < 0 || n > end - q) throw new Bad("broken DNA1 catalogue (" + n + " entries)");
                var s = new string[n];
                for (int i = 0; i < n; i++)
                {
                    int e = q;
                    while (e < end && d[e] != 0) e++;
                    // The + 1 covers the terminator, so a string that runs to end without one is
                    // refused.
                    need(e - q + 1);
                    s[i] = Encoding.ASCII.GetString(d, q, e - q);
                    q = e + 1;
                }
                return s;
            };
            // The sections are read in this fixed order, each after its tag; a missing or
            // misplaced tag stops parsing.
            tag("SDNA");
            tag("NAME");
            string[] names = strings();
            tag("TYPE");
            string[] types = strings();
            tag("TLEN");
            // TLEN holds one 16-bit size per type, in TYPE order.
            need(2 * types.Length);
            var tlen = new int[types.Length];
            for (int i = 0; i < types.Length; i++, q += 2) tlen[i] = f.I16(q);
            tag("STRC");
            need(4);
            int ns = f.I32(q);
            q += 4;
            // A struct entry takes at least 4 bytes, hence the cap of a quarter of the bytes left.
            if (ns < 0 || ns > (end - q) / 4) throw new Bad("broken DNA1 catalogue (" + ns + " structs)");
            f.Structs = new Struct[ns];
            for (int i = 0; i < ns; i++)
            {
                need(4);
                // Each entry is a type index and a field count, followed by that many 16-bit
                // (type, name) index pairs.
                int t = f.I16(q), nf = f.I16(q + 2);
                q += 4;
                need(4 * nf);
                if (t < 0 || t >= types.Length) throw new Bad("broken DNA1 catalogue (struct type " + t + ")");
                var s = new Struct { Name = types[t] };
                // Offsets come from summing field sizes in order with no alignment added, so the
                // size check below passes only when the listed fields, padding included, cover
                // every byte.
                int off = 0;
                for (int k = 0; k < nf; k++, q += 4)
                {
                    int ft = f.I16(q), fn = f.I16(q + 2);
                    if (ft < 0 || ft >= types.Length || fn < 0 || fn >= names.Length)
                        throw new Bad("broken DNA1 catalogue (field of " + s.Name + ")");
                    var fd = FieldOf(names[fn], types[ft], tlen[ft], f.PtrSize);
                    fd.Off = off;
                    off += fd.Size;
                    string key = Key(names[fn]);
                    // The first field of a duplicated key wins, as Struct.Fields documents.
                    if (!s.Fields.ContainsKey(key)) s.Fields[key] = fd;
                }
                // The fields must fill the struct exactly, or offsets read from them are wrong.
                if (off != tlen[t]) throw new Bad("broken DNA1 catalogue (" + s.Name + " fields add up to " + off + " bytes, its size is " + tlen[t] + ")");
                s.Size = off;
                f.Structs[i] = s;
                // A later struct with the same name replaces the earlier one in ByName.
                f.ByName[s.Name] = s;
            }
        }

        // "*next", "obmat[4][4]", "(*func)()" -> next, obmat, func
        private static string Key(string name)
        {
            // Skips leading '*' and '(' and stops at the first character that is not a letter,
            // digit or underscore; a name with no identifier characters gives an empty key.
            int i = 0;
            while (i < name.Length && name[i] != '_' && !char.IsLetterOrDigit(name[i])) i++;
            int e = i;
            while (e < name.Length && (name[e] == '_' || char.IsLetterOrDigit(name[e]))) e++;
            return name.Substring(i, e - i);
        }

        private static Field FieldOf(string name, string type, int tlen, int ptrSize)
        {
            // Any '*' makes the field pointer-sized, so "**mat" and "(*func)()" both count as a
            // single pointer each.
            var fd = new Field { Type = type, Ptr = name.IndexOf('*') >= 0 };
            int n = 1;
            // Multiplies every bracketed dimension: "obmat[4][4]" gives n = 16, so as float (4
            // bytes) its Size is 64; "*mtex[18]" gives 18 pointers.
            for (int i = name.IndexOf('['); i >= 0; i = name.IndexOf('[', i + 1))
            {
                int e = name.IndexOf(']', i);
                int dim;
                if (e < 0 || !int.TryParse(name.Substring(i + 1, e - i - 1), out dim)) throw new Bad("broken DNA1 catalogue (field " + name + ")");
                n *= dim;
            }
            fd.Size = (fd.Ptr ? ptrSize : tlen) * n;
            return fd;
        }

        // ---- the model ----

        private sealed class Rig
        {
            /// <summary>
            /// Indices into m.Nodes of the bones in depth-first order; a bone's position in this
            /// list is the joint index that skin weights refer to.
            /// </summary>
            public readonly List<int> Nodes = new List<int>();
            /// <summary>
            /// Bone name to its position in Nodes; when names repeat, the first bone keeps the
            /// name.
            /// </summary>
            public readonly Dictionary<string, int> Slot = new Dictionary<string, int>(StringComparer.Ordinal);
        }

        private sealed class Layer
        {
            /// <summary>
            /// Type is the eCustomDataType value; Active is read from the layer and interpreted by
            /// Find.
            /// </summary>
            public int Type, Active;
            public string Name;
            /// <summary>
            /// The saved pointer of the layer's data array, resolved and bounds-checked through
            /// Blend.Array.
            /// </summary>
            public ulong Data;
        }

        private static RawModel ReadCore(byte[] bytes, string baseDir, Action<string> log)
        {
            // The 12-byte minimum protects the magic checks in Unpack and the header reads in
            // Parse.
            if (bytes == null || bytes.Length < 12)
                throw new Bad("empty or too small: " + (bytes == null ? 0 : bytes.Length) + " bytes");
            Blend f = Parse(Unpack(bytes));
            var m = new RawModel { Format = "blend", SpecYaw = 180f };
            // Caches keyed by saved pointer: an armature parenting several meshes yields one rig
            // and one set of bone nodes, and a material or image used by several slots or meshes
            // is added once.
            var rigs = new Dictionary<ulong, Rig>();
            var mats = new Dictionary<ulong, int>();
            var texes = new Dictionary<ulong, int>();
            // These counters only feed the final log line.
            int verts = 0, tris = 0, prims = 0, bones = 0, meshes = 0;
            for (int i = 0; i < f.Blocks.Count; i++)
            {
                Block b = f.Blocks[i];
                // Only OB blocks are visited, in file order, which sets the order of nodes and
                // meshes in the model.
                if (b.Code != "OB") continue;
                Rec ob = f.At(b, "Object");
                if (ob.Int("type") != ObMesh) continue;
                Rec me = f.Deref(ob.Ptr("data"), "Mesh");
                if (me.IsNull) { log("[blend] object '" + ob.IdName + "' has no mesh data, skipped"); continue; }
                Rig rig = null;
                Rec par = f.Deref(ob.Ptr("parent"), "Object");
                // A mesh is skinned only when its direct parent is an armature object; any other
                // parent leaves rig null and the mesh unweighted.
                if (!par.IsNull && par.Int("type") == ObArmature)
                {
                    ulong key = ob.Ptr("parent");
                    if (!rigs.TryGetValue(key, out rig))
                    {
                        rig = BuildRig(f, m, par);
                        rigs[key] = rig;
                        bones += rig.Nodes.Count;
                    }
                }
                // ReadMesh may add materials and textures before finding that no face has three
                // corners, so a mesh skipped below can still leave them in m.
                var mesh = new RMesh { Name = me.IdName };
                ReadMesh(f, m, ob, me, rig, mesh, mats, texes, baseDir, log);
                if (mesh.Prims.Count == 0) { log("[blend] mesh '" + mesh.Name + "' has no faces, skipped"); continue; }
                // Each mesh object gets a root node (parent -1) named after the object; ReadMesh
                // has already placed the vertices in world space, so no transform is set here.
                int node = m.AddNode(ob.IdName, -1);
                m.Nodes[node].Mesh = m.AddMesh(mesh);
                meshes++;
                for (int k = 0; k < mesh.Prims.Count; k++)
                {
                    verts += mesh.Prims[k].Pos.Length;
                    tris += mesh.Prims[k].Tri.Length / 3;
                }
                prims += mesh.Prims.Count;
            }
            // A file whose every mesh was skipped is a failure, not an empty model.
            if (meshes == 0) throw new Bad("no mesh object with faces in the file");
            log("[blend] ok: ver=" + f.Version + " meshes=" + meshes + " v=" + verts + " tri=" + tris
                + " mat=" + m.Mats.Count + " tex=" + m.Texes.Count + " bone=" + bones
                + " nodes=" + m.Nodes.Count + " prims=" + prims);
            return m;
        }

        // The armature object becomes a node with its object matrix; its bones, in rest pose, a
        // node tree below it. arm_mat is a bone's rest matrix in armature space. A bone keeps its
        // own axes (Y along the bone) with Z negated, as the glTF exporter's bones come out after
        // RawModel's Z mirror: C * matrix * diag(1, 1, -1), a proper rotation.
        private static Rig BuildRig(Blend f, RawModel m, Rec armOb)
        {
            var rig = new Rig();
            // The armature node sits at the model root with its converted world matrix, and every
            // bone node hangs below it.
            int top = m.AddNode(armOb.IdName, -1);
            Matrix4x4 ow = ObjectMatrix(f, armOb, 0);
            SetTrs(m.Nodes[top], Conv(ow));
            Rec arm = f.Deref(armOb.Ptr("data"), "bArmature");
            // Without armature data the rig stays empty, and ReadMesh then skips weights because
            // rig.Nodes.Count is 0.
            if (arm.IsNull) return rig;
            var stack = new List<KeyValuePair<Rec, int>>();
            List<Rec> roots = f.List(arm.Sub("bonebase"), "Bone");
            // Roots are pushed in reverse so that the first root is popped first.
            for (int i = roots.Count - 1; i >= 0; i--) stack.Add(new KeyValuePair<Rec, int>(roots[i], top));
            // World matrices in RawModel's frame by node index, so each bone's local TRS can be
            // derived as the inverse of its parent's world times its own.
            var worldOf = new Dictionary<int, Matrix4x4>();
            worldOf[top] = Conv(ow);
            // depth first, children in file order; the guard stops a looping bone tree
            while (stack.Count > 0 && rig.Nodes.Count <= f.Blocks.Count)
            {
                Rec bone = stack[stack.Count - 1].Key;
                int parent = stack[stack.Count - 1].Value;
                stack.RemoveAt(stack.Count - 1);
                // Conv swapped the bone's local Y and Z too: swap them back, negating Z
                Matrix4x4 x = Conv(ow * bone.Mat("arm_mat")), w = x;
                // Column 1 of w takes x's column 2 and column 2 takes x's negated column 1,
                // undoing the swap that Conv made to the bone's local axes.
                w.m01 = x.m02; w.m11 = x.m12; w.m21 = x.m22;
                w.m02 = -x.m01; w.m12 = -x.m11; w.m22 = -x.m21;
                string name = bone.Str("name");
                int n = m.AddNode(name, parent);
                SetTrs(m.Nodes[n], RawModel.Inv(worldOf[parent]) * w);
                worldOf[n] = w;
                // rig.Nodes.Count before the Add is this bone's joint index.
                if (!rig.Slot.ContainsKey(name)) rig.Slot[name] = rig.Nodes.Count;
                rig.Nodes.Add(n);
                List<Rec> kids = f.List(bone.Sub("childbase"), "Bone");
                for (int k = kids.Count - 1; k >= 0; k--) stack.Add(new KeyValuePair<Rec, int>(kids[k], n));
            }
            return rig;
        }

        // obmat up to 4.1; later files keep only loc/rot/size, parentinv and the parent.
        private static Matrix4x4 ObjectMatrix(Blend f, Rec ob, int depth)
        {
            // A stored world matrix, under either field name, is used as it is; only files that
            // have neither are rebuilt from loc, rot and size.
            if (ob.Has("obmat")) return ob.Mat("obmat");
            if (ob.Has("object_to_world")) return ob.Mat("object_to_world");
            Quaternion q;
            int mode = ob.Int("rotmode");
            if (mode == 0)
                q = new Quaternion(ob.Flt("quat", 1), ob.Flt("quat", 2), ob.Flt("quat", 3), ob.Flt("quat", 0));
            else if (mode == -1)
                q = Quaternion.AngleAxis(ob.Flt("rotAngle", 0) * Mathf.Rad2Deg,
                    new Vector3(ob.Flt("rotAxis", 0), ob.Flt("rotAxis", 1), ob.Flt("rotAxis", 2)));
            else
            {
                // rotmode 1..6 = XYZ XZY YXZ YZX ZXY ZYX, the first axis applied first
                string order = mode >= 1 && mode <= 6 ? new[] { "XYZ", "XZY", "YXZ", "YZX", "ZXY", "ZYX" }[mode - 1] : "XYZ";
                // Each later axis multiplies from the left, so for XYZ the result is Rz * Ry * Rx
                // and X acts first.
                q = Quaternion.identity;
                for (int k = 0; k < 3; k++)
                {
                    int ax = order[k] - 'X';
                    var axis = new Vector3(ax == 0 ? 1 : 0, ax == 1 ? 1 : 0, ax == 2 ? 1 : 0);
                    q = Quaternion.AngleAxis(ob.Flt("rot", ax) * Mathf.Rad2Deg, axis) * q;
                }
            }
            float len = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            // The quaternion is normalised; a zero one, as from an unset quat, becomes the
            // identity instead of dividing by zero.
            q = len > 1e-12f ? new Quaternion(q.x / len, q.y / len, q.z / len, q.w / len) : Quaternion.identity;
            Matrix4x4 local = RawModel.Trs(new Vector3(ob.Flt("loc", 0), ob.Flt("loc", 1), ob.Flt("loc", 2)), q,
                new Vector3(ob.Flt("size", 0), ob.Flt("size", 1), ob.Flt("size", 2)));
            Rec par = f.Deref(ob.Ptr("parent"), "Object");
            // depth guards a looping parent chain: past 64 levels the local matrix alone is
            // returned.
            if (par.IsNull || depth > 64) return local;
            // world = parent's world * parentinv * local, applied recursively up the parent chain.
            return ObjectMatrix(f, par, depth + 1) * ob.Mat("parentinv") * local;
        }

        // Blender frame -> RawModel frame: swap Y and Z (C * m * C, C the Y/Z swap).
        private static Matrix4x4 Conv(Matrix4x4 m)
        {
            // Permuting rows and columns by p = (0, 2, 1, 3) computes C * m * C; for example
            // r[1,3] = m[2,3], so Blender's Z translation becomes Y.
            int[] p = { 0, 2, 1, 3 };
            var r = new Matrix4x4();
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) r[i, j] = m[p[i], p[j]];
            return r;
        }

        private static Vector3 Conv(Vector3 v) { return new Vector3(v.x, v.z, v.y); }

        // Node TRS from a column-vector matrix (rotation and scale, no shear).
        private static void SetTrs(RNode n, Matrix4x4 m)
        {
            var c0 = new Vector3(m.m00, m.m10, m.m20);
            var c1 = new Vector3(m.m01, m.m11, m.m21);
            var c2 = new Vector3(m.m02, m.m12, m.m22);
            // The columns are the scaled basis axes, and their lengths are the scale.
            var s = new Vector3(c0.magnitude, c1.magnitude, c2.magnitude);
            // a mirroring matrix keeps a proper rotation by negating the X scale
            if (Vector3.Dot(Vector3.Cross(c0, c1), c2) < 0) s.x = -s.x;
            n.Pos = new Vector3(m.m03, m.m13, m.m23);
            n.Scale = s;
            // With a zero scale the axes cannot be normalised, so Rot is left as the node had it.
            if (Mathf.Abs(s.x) < 1e-12f || s.y < 1e-12f || s.z < 1e-12f) return;
            c0 /= s.x; c1 /= s.y; c2 /= s.z;
            float m00 = c0.x, m10 = c0.y, m20 = c0.z, m01 = c1.x, m11 = c1.y, m21 = c1.z, m02 = c2.x, m12 = c2.y, m22 = c2.z;
            // Branching on the trace or the largest diagonal keeps k well away from zero; for the
            // identity, tr = 3 and k = 4, giving w = 1 and x = y = z = 0.
            float tr = m00 + m11 + m22, w, x, y, z, k;
            if (tr > 0) { k = Mathf.Sqrt(tr + 1) * 2; w = k / 4; x = (m21 - m12) / k; y = (m02 - m20) / k; z = (m10 - m01) / k; }
            else if (m00 > m11 && m00 > m22) { k = Mathf.Sqrt(1 + m00 - m11 - m22) * 2; w = (m21 - m12) / k; x = k / 4; y = (m01 + m10) / k; z = (m02 + m20) / k; }
            else if (m11 > m22) { k = Mathf.Sqrt(1 + m11 - m00 - m22) * 2; w = (m02 - m20) / k; x = (m01 + m10) / k; y = k / 4; z = (m12 + m21) / k; }
            else { k = Mathf.Sqrt(1 + m22 - m00 - m11) * 2; w = (m10 - m01) / k; x = (m02 + m20) / k; y = (m12 + m21) / k; z = k / 4; }
            n.Rot = new Quaternion(x, y, z, w);
        }

        private static List<Layer> Layers(Blend f, Rec cd)
        {
            var ls = new List<Layer>();
            // All layers sit in one contiguous array of CustomDataLayer structs whose size comes
            // from the catalogue.
            int n = cd.Int("totlayer");
            if (n <= 0) return ls;
            Struct s = f.Get("CustomDataLayer");
            int at = f.Array(cd.Ptr("layers"), s.Size, n, "custom data layers");
            for (int i = 0; i < n; i++)
            {
                var r = new Rec(f, s, at + i * s.Size);
                ls.Add(new Layer { Type = r.Int("type"), Name = r.Str("name"), Data = r.Ptr("data"), Active = r.Int("active") });
            }
            return ls;
        }

        // A layer of the type, by name; with a null name the active one of that type.
        private static Layer Find(List<Layer> ls, int type, string name)
        {
            var all = new List<Layer>();
            for (int i = 0; i < ls.Count; i++)
                if (ls[i].Type == type && (name == null || ls[i].Name == name)) all.Add(ls[i]);
            // With a name, the filter usually leaves one layer, and an Active index other than 0
            // then falls back to that layer; without a name, three UV maps with Active 1 give the
            // second.
            if (all.Count == 0) return null;
            // every layer of a type carries the index of the type's active one
            int a = all[0].Active;
            Layer got = a >= 0 && a < all.Count ? all[a] : all[0];
            // A chosen layer with no data counts as absent, so callers fall through to the next
            // source or error.
            return got.Data != 0 ? got : null;
        }

        private static void ReadMesh(Blend f, RawModel m, Rec ob, Rec me, Rig rig, RMesh mesh,
            Dictionary<ulong, int> mats, Dictionary<ulong, int> texes, string baseDir, Action<string> log)
        {
            string what = "mesh '" + mesh.Name + "'";
            // Pick reads each count under whichever of its two names the file has.
            int nv = me.Int(me.Pick("totvert", "verts_num"));
            int nf = me.Int(me.Pick("totpoly", "faces_num"));
            int nl = me.Int(me.Pick("totloop", "corners_num"));
            // Any zero count leaves the mesh without primitives, which ReadCore logs and skips.
            if (nv <= 0 || nf <= 0 || nl <= 0) return;
            List<Layer> vl = Layers(f, me.Sub(me.Pick("vdata", "vert_data")));
            List<Layer> pl = Layers(f, me.Sub(me.Pick("pdata", "face_data")));
            List<Layer> ll = Layers(f, me.Sub(me.Pick("ldata", "corner_data")));

            // Positions, into world space. Each array is allocated only once its block is known to
            // hold it, so a broken count cannot ask for gigabytes.
            Vector3[] pos;
            // The named float3 attribute is tried before the legacy MVert array, reading 12 bytes
            // per vertex.
            Layer L = Find(vl, CdPropFloat3, "position");
            Struct st;
            int at;
            if (L != null)
            {
                at = f.Array(L.Data, 12, nv, what + " positions");
                pos = new Vector3[nv];
                for (int i = 0; i < nv; i++) pos[i] = new Vector3(f.F32(at + i * 12), f.F32(at + i * 12 + 4), f.F32(at + i * 12 + 8));
            }
            else if ((L = Find(vl, CdMVert, null)) != null)
            {
                st = f.Get("MVert");
                at = f.Array(L.Data, st.Size, nv, what + " vertices");
                pos = new Vector3[nv];
                for (int i = 0; i < nv; i++)
                {
                    var r = new Rec(f, st, at + i * st.Size);
                    pos[i] = new Vector3(r.Flt("co", 0), r.Flt("co", 1), r.Flt("co", 2));
                }
            }
            else throw new Bad(what + " has no vertex positions");
            // Positions are moved into world space in Blender's frame; the Y and Z swap happens
            // later, when vertices are emitted.
            Matrix4x4 world = ObjectMatrix(f, ob, 0);
            for (int i = 0; i < nv; i++) pos[i] = world.MultiplyPoint3x4(pos[i]);

            // corners: the vertex of each
            int[] cv;
            if ((L = Find(ll, CdPropInt32, ".corner_vert")) != null)
            {
                at = f.Array(L.Data, 4, nl, what + " corners");
                cv = new int[nl];
                for (int i = 0; i < nl; i++) cv[i] = f.I32(at + i * 4);
            }
            else if ((L = Find(ll, CdMLoop, null)) != null)
            {
                st = f.Get("MLoop");
                at = f.Array(L.Data, st.Size, nl, what + " loops");
                cv = new int[nl];
                for (int i = 0; i < nl; i++) cv[i] = new Rec(f, st, at + i * st.Size).Int("v");
            }
            else throw new Bad(what + " has no corners");
            // Checked once here, so every later pos[cv[..]] and vn[cv[..]] lookup is in range.
            for (int i = 0; i < nl; i++)
                if (cv[i] < 0 || cv[i] >= nv) throw new Bad(what + ": corner " + i + " names vertex " + cv[i] + " of " + nv);

            // faces: first corner, corner count, material, smooth flag
            L = Find(pl, CdMPoly, null);
            // Legacy MPoly gives each face's start and count; otherwise the offset array holds nf
            // + 1 starts, and offsets 0, 4, 7 give faces of 4 and 3 corners.
            st = L != null ? f.Get("MPoly") : null;
            at = L != null ? f.Array(L.Data, st.Size, nf, what + " polygons")
                : f.Array(me.Ptr(me.Pick("poly_offset_indices", "face_offset_indices")), 4, nf + 1, what + " face offsets");
            var first = new int[nf];
            var count = new int[nf];
            var fmat = new int[nf];
            var smooth = new bool[nf];
            if (L != null)
            {
                for (int i = 0; i < nf; i++)
                {
                    var r = new Rec(f, st, at + i * st.Size);
                    first[i] = r.Int("loopstart");
                    count[i] = r.Int("totloop");
                    fmat[i] = r.Int("mat_nr");
                    // Bit 1 of the MPoly flag marks a smooth face.
                    smooth[i] = (r.Int("flag") & 1) != 0;
                }
            }
            else
            {
                for (int i = 0; i < nf; i++)
                {
                    first[i] = f.I32(at + i * 4);
                    count[i] = f.I32(at + i * 4 + 4) - first[i];
                }
                // without a sharp_face attribute every face is smooth
                Layer sh = Find(pl, CdPropBool, "sharp_face");
                int sat = sh == null ? -1 : f.Array(sh.Data, 1, nf, what + " sharp faces");
                for (int i = 0; i < nf; i++) smooth[i] = sat < 0 || f.D[sat + i] == 0;
            }
            // Comparing count with nl - first avoids overflow; afterwards every corner a face
            // names lies inside cv.
            for (int i = 0; i < nf; i++)
                if (first[i] < 0 || count[i] < 0 || count[i] > nl - first[i])
                    throw new Bad(what + ": face " + i + " has corners " + first[i] + ".." + (first[i] + count[i]) + " of " + nl);
            // The material_index attribute, when present, replaces the legacy mat_nr; with neither
            // source, every face keeps material 0.
            if ((L = Find(pl, CdPropInt32, "material_index")) != null)
            {
                at = f.Array(L.Data, 4, nf, what + " material indices");
                for (int i = 0; i < nf; i++) fmat[i] = f.I32(at + i * 4);
            }

            // UVs of the active map: float2 attributes (3.5+) or MLoopUV
            Vector2[] uv = null;
            if ((L = Find(ll, CdPropFloat2, null)) != null)
            {
                at = f.Array(L.Data, 8, nl, what + " UV map");
                uv = new Vector2[nl];
                // V is flipped, so 0.25 in Blender becomes 0.75.
                for (int i = 0; i < nl; i++) uv[i] = new Vector2(f.F32(at + i * 8), 1f - f.F32(at + i * 8 + 4));
            }
            else if ((L = Find(ll, CdMLoopUv, null)) != null)
            {
                st = f.Get("MLoopUV");
                at = f.Array(L.Data, st.Size, nl, what + " UV map");
                uv = new Vector2[nl];
                for (int i = 0; i < nl; i++)
                {
                    var r = new Rec(f, st, at + i * st.Size);
                    uv[i] = new Vector2(r.Flt("uv", 0), 1f - r.Flt("uv", 1));
                }
            }

            // face normals (Newell, area-weighted) and smooth vertex normals, in Blender's frame
            var fn = new Vector3[nf];
            var vn = new Vector3[nv];
            // The Newell sums give each face a normal whose length is twice its area, so larger
            // faces weigh more in the vertex sums; both arrays are normalised only when emitted.
            for (int i = 0; i < nf; i++)
            {
                Vector3 s = Vector3.zero;
                for (int k = 0; k < count[i]; k++)
                {
                    Vector3 a = pos[cv[first[i] + k]], b = pos[cv[first[i] + (k + 1) % count[i]]];
                    s += new Vector3((a.y - b.y) * (a.z + b.z), (a.z - b.z) * (a.x + b.x), (a.x - b.x) * (a.y + b.y));
                }
                fn[i] = s;
                for (int k = 0; k < count[i]; k++) vn[cv[first[i] + k]] += s;
            }

            // Weights are read per source vertex and picked up per output vertex through src.
            BoneWeight[] weights = rig == null || rig.Nodes.Count == 0 ? null : Weights(f, ob, me, vl, nv, rig, what);
            int[] slots = MaterialSlots(f, m, me, mats, texes, baseDir, log);

            // one primitive per material index, in index order; faces fanned from their first corner
            var used = new SortedDictionary<int, List<int>>();
            for (int i = 0; i < nf; i++)
            {
                // Faces of fewer than three corners are dropped; SortedDictionary keeps primitives
                // in ascending material index.
                if (count[i] < 3) continue;
                List<int> list;
                if (!used.TryGetValue(fmat[i], out list)) used[fmat[i]] = list = new List<int>();
                list.Add(i);
            }
            foreach (KeyValuePair<int, List<int>> kv in used)
            {
                // Keyed by vertex, face (-1 when smooth) and UV: smooth faces sharing a vertex and
                // UV share one output vertex, while a cube corner on three flat faces becomes
                // three.
                var map = new Dictionary<ValueTuple<int, int, float, float>, int>();
                var p = new List<Vector3>();
                var nrm = new List<Vector3>();
                var uvs = new List<Vector2>();
                var src = new List<int>();
                var tri = new List<int>();
                var idx = new int[3];
                foreach (int face in kv.Value)
                {
                    int s0 = first[face], len = count[face];
                    // A face with corners c0..c4 yields (c0,c1,c2), (c0,c2,c3) and (c0,c3,c4),
                    // that is len - 2 triangles.
                    for (int j = 1; j + 1 < len; j++)
                    {
                        idx[0] = s0; idx[1] = s0 + j; idx[2] = s0 + j + 1;
                        for (int k = 0; k < 3; k++)
                        {
                            int c = idx[k], v = cv[c];
                            Vector2 t = uv == null ? Vector2.zero : uv[c];
                            var key = new ValueTuple<int, int, float, float>(v, smooth[face] ? -1 : face, t.x, t.y);
                            int o;
                            if (!map.TryGetValue(key, out o))
                            {
                                o = p.Count;
                                map[key] = o;
                                // Conv applies the same frame change to positions and normals;
                                // normalizing a zero vector gives zero.
                                p.Add(Conv(pos[v]));
                                nrm.Add(Conv((smooth[face] ? vn[v] : fn[face]).normalized));
                                uvs.Add(t);
                                src.Add(v);
                            }
                            tri.Add(o);
                        }
                    }
                }
                var prim = new RPrim
                {
                    Pos = p.ToArray(),
                    Nrm = nrm.ToArray(),
                    Uv = uvs.ToArray(),
                    Tri = tri.ToArray(),
                    // an index past the slots takes the last one, as Blender clamps it
                    Mat = slots.Length == 0 ? -1 : slots[Math.Max(0, Math.Min(kv.Key, slots.Length - 1))]
                };
                // Every primitive of a skinned mesh lists all of the rig's bone nodes as joints,
                // so BoneWeight indices are positions in rig.Nodes.
                if (weights != null)
                {
                    prim.Joints = rig.Nodes.ToArray();
                    prim.Weights = new BoneWeight[src.Count];
                    for (int i = 0; i < src.Count; i++) prim.Weights[i] = weights[src[i]];
                }
                mesh.Prims.Add(prim);
            }
        }

        // Per vertex: its four largest deform weights on groups named after a bone, as slots in
        // rig.Nodes. A vertex without any is bound fully to the first (root) bone.
        private static BoneWeight[] Weights(Blend f, Rec ob, Rec me, List<Layer> vl, int nv, Rig rig, string what)
        {
            // vertex group names live on the mesh since 3.0, on the object before
            Rec names = me.Has("vertex_group_names") ? me.Sub("vertex_group_names") : ob.Sub("defbase");
            // Groups are matched to bones by name; the group order sets def_nr.
            List<Rec> groups = f.List(names, "bDeformGroup");
            var slotOf = new int[groups.Count];
            for (int g = 0; g < groups.Count; g++)
            {
                int sl;
                // Groups without a bone of the same name map to -1 and are ignored.
                slotOf[g] = rig.Slot.TryGetValue(groups[g].Str("name"), out sl) ? sl : -1;
            }
            var bw = new BoneWeight[nv];
            // The default binding is weight0 = 1 on boneIndex0 = 0, the first bone in rig.Nodes.
            for (int i = 0; i < nv; i++) bw[i].weight0 = 1f;
            Layer L = Find(vl, CdDeformVert, null);
            if (L == null) return bw;
            Struct dv = f.Get("MDeformVert"), dw = f.Get("MDeformWeight");
            int at = f.Array(L.Data, dv.Size, nv, what + " deform weights");
            var ts = new int[4];
            var tw = new float[4];
            for (int i = 0; i < nv; i++)
            {
                var r = new Rec(f, dv, at + i * dv.Size);
                int n = r.Int("totweight"), got = 0;
                if (n <= 0) continue;
                // Each vertex's weights are a separate block, checked against its own totweight.
                int wat = f.Array(r.Ptr("dw"), dw.Size, n, what + " weights of vertex " + i);
                for (int k = 0; k < n; k++)
                {
                    var w = new Rec(f, dw, wat + k * dw.Size);
                    int g = w.Int("def_nr");
                    float x = w.Flt("weight", 0);
                    // !(x > 0) also rejects NaN, not only zero and negative weights.
                    if (g < 0 || g >= slotOf.Length || slotOf[g] < 0 || !(x > 0)) continue;
                    // kept sorted, largest first; a fifth weight replaces the smallest if bigger
                    int j;
                    if (got < 4) j = got++;
                    else if (x > tw[3]) j = 3;
                    else continue;
                    ts[j] = slotOf[g];
                    tw[j] = x;
                    // Insertion step: with 0.5, 0.2, 0.1, 0.05 kept, a new 0.3 replaces 0.05 and
                    // moves up to give 0.5, 0.3, 0.2, 0.1.
                    for (; j > 0 && tw[j] > tw[j - 1]; j--)
                    {
                        int a = ts[j]; ts[j] = ts[j - 1]; ts[j - 1] = a;
                        float b = tw[j]; tw[j] = tw[j - 1]; tw[j - 1] = b;
                    }
                }
                // A vertex whose weights all fall on non-bone groups keeps the default binding.
                if (got == 0) continue;
                float sum = 0;
                // The kept weights are rescaled to sum to 1, so 0.6 and 0.2 become 0.75 and 0.25.
                for (int k = 0; k < got; k++) sum += tw[k];
                var o = new BoneWeight();
                o.boneIndex0 = ts[0]; o.weight0 = tw[0] / sum;
                if (got > 1) { o.boneIndex1 = ts[1]; o.weight1 = tw[1] / sum; }
                if (got > 2) { o.boneIndex2 = ts[2]; o.weight2 = tw[2] / sum; }
                if (got > 3) { o.boneIndex3 = ts[3]; o.weight3 = tw[3] / sum; }
                bw[i] = o;
            }
            return bw;
        }

        // Material slots of the mesh as indices into m.Mats (-1 for an empty slot).
        private static int[] MaterialSlots(Blend f, RawModel m, Rec me, Dictionary<ulong, int> mats,
            Dictionary<ulong, int> texes, string baseDir, Action<string> log)
        {
            int n = me.Int("totcol");
            // A mesh with no material slots gives an empty array, and its primitives get material
            // -1.
            if (n <= 0 || me.Ptr("mat") == 0) return new int[0];
            int at = f.Array(me.Ptr("mat"), f.PtrSize, n, "material slots of mesh '" + me.IdName + "'");
            var slots = new int[n];
            for (int i = 0; i < n; i++)
            {
                ulong p = f.Ptr(at + i * f.PtrSize);
                int got;
                // The cache is shared across meshes, and a null or unknown slot caches -1 as well.
                if (mats.TryGetValue(p, out got)) { slots[i] = got; continue; }
                Rec ma = f.Deref(p, "Material");
                slots[i] = ma.IsNull ? -1 : m.AddMat(Material(f, m, ma, texes, baseDir, log));
                mats[p] = slots[i];
            }
            return slots;
        }

        // Name and base colour: the Principled BSDF's Base Color when the material uses nodes,
        // else its viewport colour. The texture is the image node feeding Base Color (or, through
        // other nodes, the tree's first image node); a textured colour is white, as the glTF
        // exporter writes it.
        private static RMat Material(Blend f, RawModel m, Rec ma, Dictionary<ulong, int> texes, string baseDir, Action<string> log)
        {
            var mat = new RMat { Name = ma.IdName };
            // The viewport colour is the fallback, with alpha fixed at 1.
            if (ma.Has("r")) mat.Color = new Color(ma.Flt("r", 0), ma.Flt("g", 0), ma.Flt("b", 0), 1f);
            // The node tree is used unless a use_nodes field exists and is 0.
            Rec tree = ma.Has("nodetree") && (!ma.Has("use_nodes") || ma.Int("use_nodes") != 0)
                ? f.Deref(ma.Ptr("nodetree"), "bNodeTree") : default(Rec);
            if (tree.IsNull) return mat;
            ulong anyImage = 0, baseImage = 0;
            bool principled = false, linked = false;
            foreach (Rec node in f.List(tree.Sub("nodes"), "bNode"))
            {
                string kind = node.Str("idname");
                // The first image node anywhere in the tree is remembered as a fallback texture.
                if (kind == "ShaderNodeTexImage" && anyImage == 0) anyImage = node.Ptr("id");
                // Only the first Principled BSDF node is inspected.
                if (kind != "ShaderNodeBsdfPrincipled" || principled) continue;
                principled = true;
                foreach (Rec sock in f.List(node.Sub("inputs"), "bNodeSocket"))
                {
                    if (sock.Str("name") != "Base Color") continue;
                    Rec link = f.Deref(sock.Ptr("link"), "bNodeLink");
                    if (link.IsNull)
                    {
                        Rec v = f.Deref(sock.Ptr("default_value"), "bNodeSocketValueRGBA");
                        if (!v.IsNull) mat.Color = new Color(v.Flt("value", 0), v.Flt("value", 1), v.Flt("value", 2), 1f);
                        continue;
                    }
                    linked = true;
                    Rec from = f.Deref(link.Ptr("fromnode"), "bNode");
                    // Only an image node linked directly to Base Color sets baseImage; a link from
                    // any other node just marks linked.
                    if (!from.IsNull && from.Str("idname") == "ShaderNodeTexImage") baseImage = from.Ptr("id");
                }
            }
            // With no direct image, the tree's first image is used when there is no Principled
            // node or when its Base Color is linked through other nodes; an unlinked Base Color
            // gets no texture.
            ulong img = baseImage != 0 ? baseImage : (!principled || linked ? anyImage : 0);
            if (img == 0) return mat;
            int got;
            // Texture results, -1 included, are cached per Image pointer, so a missing image is
            // logged once.
            if (!texes.TryGetValue(img, out got))
            {
                Rec im = f.Deref(img, "Image");
                got = im.IsNull ? -1 : Texture(f, m, im, baseDir, log);
                texes[img] = got;
            }
            mat.Tex = got;
            // Only a linked Base Color is made white; a texture found without a Principled node
            // keeps the viewport colour.
            if (got >= 0 && linked) mat.Color = Color.white;
            return mat;
        }

        // The image's packed bytes, else its file, looked for under baseDir only.
        private static int Texture(Blend f, RawModel m, Rec im, string baseDir, Action<string> log)
        {
            // Backslashes are normalised before the file name is taken, so "//tex\\skin.png" gives
            // the label "skin.png".
            string path = im.Str(im.Pick("filepath", "name"));
            string label = Path.GetFileName(path.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar));
            if (string.IsNullOrEmpty(label)) label = im.IdName;
            ulong pf = 0;
            // Either packed-data field may be present; the first entry of packedfiles is
            // preferred.
            if (im.Has("packedfiles"))
            {
                List<Rec> packs = f.List(im.Sub("packedfiles"), "ImagePackedFile");
                if (packs.Count > 0) pf = packs[0].Ptr("packedfile");
            }
            if (pf == 0 && im.Has("packedfile")) pf = im.Ptr("packedfile");
            Rec pr = f.Deref(pf, "PackedFile");
            byte[] data;
            if (!pr.IsNull)
            {
                int size = pr.Int("size");
                // The packed size is checked against its data block, and a negative size also
                // fails there.
                int at = f.Array(pr.Ptr("data"), 1, size, "packed image '" + label + "'");
                data = new byte[size];
                Buffer.BlockCopy(f.D, at, data, 0, size);
            }
            else
            {
                // "//" starts a path relative to the .blend.
                string file = ObjReader.ResolveFile(baseDir, path.StartsWith("//", StringComparison.Ordinal) ? path.Substring(2) : path);
                data = null;
                // A read error is treated like a missing file.
                try { if (file != null) data = File.ReadAllBytes(file); } catch { }
                if (data == null) { log("[blend] texture '" + label + "' is not packed and not found under the model folder"); return -1; }
            }
            // Only data the codec can turn into PNG or JPEG is added; other data logs and gives
            // -1.
            byte[] conv = TexCodec.ToPngOrJpeg(data);
            if (conv == null) { log("[blend] texture '" + label + "' is not png/jpeg/tga/bmp, skipped"); return -1; }
            return m.AddTex(new RTex { Name = label, Data = conv });
        }
    }
}

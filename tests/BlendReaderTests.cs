/*
 * Tests the .blend reader end to end. It covers the sample rigged figure read from zstd, plain and
 * gzip bytes, a small Blender 4.x-style file built in memory, an unpacked texture path, and six
 * kinds of damaged input. Sample finds the data file, Zstd and Plain supply its compressed and
 * decompressed bytes, and Read hands either to BlendReader.Read with the temp folder as model
 * folder and a list as log sink. Maker writes a minimal .blend with its own DNA catalogue, so
 * pointer width and struct layout can vary per test. The failure tests check only the reason the
 * reader writes to the log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using PeakSkin;
using UnityEngine;
using Xunit;

namespace PeakSkin.Tests
{
    public class BlendReaderTests
    {
        // The sample figure saved by Blender 3.4 with zstd (legacy MVert/MLoop/MPoly layout), in
        // tests/data above the test assembly's folder.
        private static string Sample()
        {
            // Walks up from the test assembly's folder through every parent and stops at the first
            // that holds data/humanoid_metarig_zstd.blend; if none does, the test fails with
            // FileNotFoundException.
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            {
                string p = Path.Combine(d.FullName, "data", "humanoid_metarig_zstd.blend");
                if (File.Exists(p)) return p;
            }
            throw new FileNotFoundException("tests/data/humanoid_metarig_zstd.blend");
        }

        private static byte[] Zstd() { return File.ReadAllBytes(Sample()); }

        private static byte[] Plain()
        {
            // Decompresses the whole zstd sample with ZstdSharp, giving the bytes of an
            // uncompressed .blend.
            using (var z = new ZstdSharp.DecompressionStream(new MemoryStream(Zstd())))
            using (var o = new MemoryStream()) { z.CopyTo(o); return o.ToArray(); }
        }

        private static RawModel Read(byte[] b, List<string> log)
        {
            // The temp folder stands as the model folder, so any texture lookup on disk happens
            // outside the test data.
            return BlendReader.Read(b, Path.GetTempPath(), log.Add);
        }

        [Fact]
        public void Loader_WritesSkinnedGlbFacingTheRigWay()
        {
            var log = new List<string>();
            LoadedModel lm = ModelLoader.Load(Sample(), log.Add);

            Assert.Equal("blend", lm.Format);
            Assert.Equal(180f, lm.SpecYaw);
            // Root is the GLB's JSON chunk; its first skin carries one joint per bone, the same 21
            // the reader reports for the sample.
            Assert.Equal(21, Glb.Load(lm.Glb, log.Add).Root["skins"][0]["joints"].Count);
        }

        [Theory]
        [InlineData("zstd")]
        [InlineData("plain")]
        [InlineData("gzip")]
        public void Sample_ReadsRiggedFigureInGameFrame(string kind)
        {
            byte[] b = kind == "zstd" ? Zstd() : Plain();
            if (kind == "gzip")
            {
                var o = new MemoryStream();
                // The GZipStream is disposed before ToArray so the gzip trailer is written;
                // disposing also closes o, but MemoryStream.ToArray still works on a closed
                // stream.
                using (var gz = new GZipStream(o, CompressionMode.Compress)) gz.Write(b, 0, b.Length);
                b = o.ToArray();
            }
            var log = new List<string>();
            RawModel m = Read(b, log);

            Assert.NotNull(m);
            // The reader's summary is the last log line, and all three inputs must give the same
            // counts.
            Assert.StartsWith("[blend] ok: ver=304 meshes=1 v=672 tri=372 mat=2 tex=1 bone=21", log.Last());
            Assert.Equal(180f, m.SpecYaw);
            Assert.Equal(new[] { "Body", "Shoes" }, m.Mats.Select(x => x.Name));
            Assert.Equal(new Color(0, 0.5f, 0, 1), m.Mats[1].Color);
            byte[] png = m.Texes[m.Mats[0].Tex].Data;
            // PNG puts IHDR width in bytes 16-19 and height in 20-23, big-endian; bytes 19 and 23
            // are their low bytes, both 16 here.
            Assert.Equal(16, png[19]);
            Assert.Equal(16, png[23]);
            var prims = m.Meshes.SelectMany(x => x.Prims).ToList();
            var all = prims.SelectMany(p => p.Pos).ToList();
            // The figure's height along game Y is 1.7 to two decimals.
            Assert.Equal(1.7f, all.Max(v => v.y) - all.Min(v => v.y), 2);

            // Triangles are CCW from outside once written as glTF (z negated): positive volume.
            double vol = 0;
            foreach (RPrim p in prims)
                for (int t = 0; t < p.Tri.Length; t += 3)
                {
                    Vector3 a = p.Pos[p.Tri[t]], c = p.Pos[p.Tri[t + 1]], d = p.Pos[p.Tri[t + 2]];
                    // The sum of a·(c×d) over all triangles is six times the signed volume they
                    // enclose; the minus accounts for the z flip to glTF.
                    vol -= Vector3.Dot(a, Vector3.Cross(c, d));
                }
            Assert.True(vol > 0);

            // Per bone: the vertices bound to it. They lie near the bone's rest position (same
            // space). Before the 180 degree yaw the figure faces -Z (toes) with the bigger, left
            // hand on +X. The head samples the red top half of the texture once V is turned.
            Func<string, List<KeyValuePair<Vector3, Vector2>>> bound = name =>
            {
                // Node index of the bone; a prim's Joints maps each weight's bone slot back to
                // such a node index.
                int node = m.Nodes.FindIndex(n => n.Name == name);
                // Only vertices whose first weight is exactly 1 on that bone are taken, so
                // vertices shared between bones are left out.
                return prims.SelectMany(p => Enumerable.Range(0, p.Pos.Length)
                    .Where(i => p.Joints[p.Weights[i].boneIndex0] == node && p.Weights[i].weight0 == 1f)
                    .Select(i => new KeyValuePair<Vector3, Vector2>(p.Pos[i], p.Uv[i]))).ToList();
            };
            // Extent along game Y of the vertices bound to a bone.
            Func<string, float> width = name => bound(name).Max(v => v.Key.y) - bound(name).Min(v => v.Key.y);
            Assert.Equal(21, prims[0].Joints.Length);
            Assert.Equal(24, bound("hand.L").Count);
            // The left hand's bound vertices span 1.5 times the right hand's height, which tells
            // the two hands apart.
            Assert.Equal(1.5f, width("hand.L") / width("hand.R"), 2);
            Assert.True(bound("hand.L").All(v => v.Key.x > 0.6f));
            Matrix4x4 hand = m.WorldMatrix(m.Nodes.FindIndex(n => n.Name == "hand.L"));
            // The world matrix's translation column is the hand bone's position; every bound
            // vertex must lie within 0.2 of it.
            Assert.True(bound("hand.L").All(v => (v.Key - new Vector3(hand.m03, hand.m13, hand.m23)).magnitude < 0.2f));
            Assert.True(bound("spine.006").All(v => v.Value.y < 0.5f));
            Assert.True(bound("toe.L").All(v => v.Value.y > 0.5f && v.Key.z < 0));
        }

        // Blender 4.x layout: position, .corner_vert, material_index and a float2 UV map as named
        // attributes, faces from poly_offset_indices; the object matrix given as obmat (8-byte
        // pointers) or, as files from 4.2 on keep it, as loc/rot/size (4-byte pointers). Parented
        // to an armature of five bones b0..b4; vertex 0 has six weights, one on a group that
        // names no bone.
        [Theory]
        [InlineData(8, true)]
        [InlineData(4, false)]
        public void AttributeLayout_FansFacesPerMaterialIntoGameFrame(int ptr, bool obmat)
        {
            // Pointer width comes from the theory data, and each struct string becomes a DNA
            // struct. Object lists obmat only in the 8-byte case, and parentinv in its place
            // otherwise.
            var f = new Maker(ptr,
                "ID: char name[66]",
                "CustomDataLayer: int type; int active; char name[68]; void *data",
                "CustomData: CustomDataLayer *layers; int totlayer",
                "ListBase: void *first; void *last",
                "Bone: Bone *next; char name[64]; ListBase childbase; float arm_mat[4][4]",
                "bArmature: ID id; ListBase bonebase",
                "bDeformGroup: bDeformGroup *next; char name[64]",
                "MDeformWeight: int def_nr; float weight",
                "MDeformVert: MDeformWeight *dw; int totweight",
                "Material: ID id; float r; float g; float b",
                "Mesh: ID id; Material **mat; short totcol; int totvert; int totpoly; int totloop; CustomData vdata; CustomData pdata; CustomData ldata; int *poly_offset_indices; ListBase vertex_group_names",
                "Object: ID id; short type; short rotmode; void *data; Object *parent; float loc[3]; float rot[3]; float size[3]" + (obmat ? "; float obmat[4][4]" : "; float parentinv[4][4]"));
            // Five vertices in Blender coordinates: v0 (0,0,0), v1 (1,0,0), v2 (1,0,1), v3
            // (0,0,1), v4 (2,0,0).
            var verts = new[] { 0f, 0, 0, 1, 0, 0, 1, 0, 1, 0, 0, 1, 2, 0, 0 };
            // A column-major 4x4 identity, used for bone matrices, the rig's obmat and the parent
            // inverse.
            var one = new[] { 1f, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
            // The rig object sits at old address 6, and its data points at the armature block at
            // 7.
            f.Block("OB", 6, f.Rec("Object", "id.name", "OBRig", "type", 25, "rotmode", 1, "data", 7L, "size", new[] { 1f, 1, 1 }, "obmat", one));
            f.Block("AR", 7, f.Rec("bArmature", "bonebase.first", 40L));
            for (int i = 0; i < 6; i++)
            {
                // Bones b0..b4 sit at addresses 40..44, each linked to the next and the last
                // ending the chain with 0.
                if (i < 5) f.Block("DATA", 40 + i, f.Rec("Bone", "next", i < 4 ? 41L + i : 0L, "name", "b" + i, "arm_mat", one));
                // Deform groups 50..55 are named b0..b4 and then "none", which matches no bone.
                f.Block("DATA", 50 + i, f.Rec("bDeformGroup", "next", i < 5 ? 51L + i : 0L, "name", i < 5 ? "b" + i : "none"));
            }
            // One MDeformVert record per vertex. Vertex 0 points at block 31 with six weights. The
            // four zeroed records after it, each a pointer plus an int (ptr+4 bytes), leave
            // vertices 1 to 4 with no weights.
            f.Block("DATA", 30, f.Rec("MDeformVert", "dw", 31L, "totweight", 6).Concat(new byte[4 * (ptr + 4)]).ToArray());
            // g runs 5..10, so the groups in order are 5,0,1,2,3,4. Group "none" gets 0.9, and
            // b0..b4 get 0.1, 0.2, 0.3, 0.4, 0.5.
            f.Block("DATA", 31, Enumerable.Range(5, 6).SelectMany(g => f.Rec("MDeformWeight", "def_nr", g % 6, "weight", g == 5 ? 0.9f : 0.1f * (g % 6 + 1))).ToArray());
            // In the obmat case loc is zero, so only reading obmat gives the (1,2,5) offset and
            // the 90 degree Z turn. Without obmat the struct has no such field and Rec skips it,
            // so the same transform must come from loc, rot and size. Rec likewise skips parentinv
            // when the struct lacks it.
            f.Block("OB", 1, f.Rec("Object", "id.name", "OBThing", "type", 1, "rotmode", 1, "data", 2L, "parent", 6L, "parentinv", one,
                "loc", obmat ? new float[3] : new[] { 1f, 2, 5 }, "rot", new[] { 0, 0, (float)Math.PI / 2 }, "size", new[] { 1f, 1, 1 },
                "obmat", new[] { 0f, 1, 0, 0, -1, 0, 0, 0, 0, 0, 1, 0, 1, 2, 5, 1 }));
            // Mesh data: 5 vertices, 2 faces and 7 corners, with vertex, face and corner layers at
            // blocks 10, 11 and 12.
            f.Block("ME", 2, f.Rec("Mesh", "id.name", "METhing", "mat", 3L, "totcol", 2, "totvert", 5, "totpoly", 2, "totloop", 7,
                "vdata.layers", 10L, "vdata.totlayer", 2, "vertex_group_names.first", 50L, "pdata.layers", 11L, "pdata.totlayer", 1,
                "ldata.layers", 12L, "ldata.totlayer", 2, "poly_offset_indices", 13L));
            f.Block("DATA", 3, f.Ptrs(4, 5));
            f.Block("MA", 4, f.Rec("Material", "id.name", "MAred", "r", 1f, "g", 0f, "b", 0f));
            f.Block("MA", 5, f.Rec("Material", "id.name", "MAblue", "r", 0f, "g", 0f, "b", 1f));
            // Two vertex layers: positions in block 20, and the weight records in block 30.
            f.Block("DATA", 10, f.Rec("CustomDataLayer", "type", 48, "name", "position", "data", 20L)
                .Concat(f.Rec("CustomDataLayer", "type", 2, "data", 30L)).ToArray());
            f.Block("DATA", 11, f.Rec("CustomDataLayer", "type", 11, "name", "material_index", "data", 21L));
            f.Block("DATA", 12, f.Rec("CustomDataLayer", "type", 11, "name", ".corner_vert", "data", 22L)
                .Concat(f.Rec("CustomDataLayer", "type", 49, "name", "UVMap", "data", 23L)).ToArray());
            f.Block("DATA", 20, Maker.Bytes(verts));
            // material_index gives face 0 material 1 (blue) and face 1 material 0 (red).
            f.Block("DATA", 21, Maker.Bytes(1, 0));
            // Seven corners; with offsets 0,4,7 face 0 is corners 0..3 (vertices 0,1,2,3) and face
            // 1 is corners 4..6 (vertices 1,4,2).
            f.Block("DATA", 22, Maker.Bytes(0, 1, 2, 3, 1, 4, 2));
            // Corner c gets UV (2c/20, (2c+1)/20); corner 3, for example, gets (0.3, 0.35).
            f.Block("DATA", 23, Maker.Bytes(Enumerable.Range(0, 14).Select(i => i / 20f).ToArray()));
            f.Block("DATA", 13, Maker.Bytes(0, 4, 7));
            var log = new List<string>();
            RawModel m = Read(f.Bytes(), log);

            // On failure the message is the whole log, so the reader's reason shows.
            Assert.True(m != null, string.Join("\n", log));
            // The reader drops the two-letter prefix, so "MAred" reads as "red".
            Assert.Equal(new[] { "red", "blue" }, m.Mats.Select(x => x.Name));
            Assert.Equal(Color.blue, m.Mats[1].Color);
            RPrim[] p = m.Meshes[0].Prims.ToArray();
            // Prims follow material order, so the red triangle is p[0] and the blue quad is p[1].
            Assert.Equal(new[] { 0, 1 }, p.Select(x => x.Mat));
            // world = Rz(90) * v + (1, 2, 5), then (x, y, z) -> (x, z, y)
            Func<int, Vector3> game = v => new Vector3(1 - verts[v * 3 + 1], 5 + verts[v * 3 + 2], 2 + verts[v * 3]);
            // Compares positions corner by corner rather than indices, so it holds however the
            // prim numbers its vertices, while fixing both winding and fan order.
            Func<RPrim, int[], bool> fan = (q, vs) => q.Tri.Length == vs.Length
                && vs.Select((v, k) => (q.Pos[q.Tri[k]] - game(v)).magnitude < 1e-5f).All(x => x);
            Assert.True(fan(p[0], new[] { 1, 4, 2 }));
            Assert.True(fan(p[1], new[] { 0, 1, 2, 0, 2, 3 }));
            // Tri[5] is the quad's last fanned corner, vertex 3 at corner 3, so its UV (0.3, 0.35)
            // must come out with V turned to 1 - 0.35.
            Assert.Equal(new Vector2(0.3f, 1 - 0.35f), p[1].Uv[p[1].Tri[5]]);
            // vertex 0: the four largest bone weights, renormalised; vertex 4 has none: root bone
            BoneWeight w = p[1].Weights[p[1].Tri[0]];
            // Maps a prim's bone slot to the name of the node it stands for.
            Func<int, string> bone = k => m.Nodes[p[1].Joints[k]].Name;
            Assert.Equal(new[] { "b4", "b3", "b2", "b1" }, new[] { w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3 }.Select(bone));
            // b4's 0.5 divided by the 1.4 total.
            Assert.Equal(0.5f / 1.4f, w.weight0, 5);
            // Tri[1] of the triangle is vertex 4, which has no weights.
            Assert.Equal("b0", bone(p[0].Weights[p[0].Tri[1]].boneIndex0));
        }

        // The sample with its image unpacked (Image.packedfile and packedfiles zeroed, at offsets
        // from the file's catalogue) and its path changed: the file is read from under baseDir only.
        [Theory]
        [InlineData("//humanoid_body.png", true)]
        [InlineData("//../humanoid_body.png", false)]
        public void UnpackedTexture_IsReadFromUnderTheModelFolderOnly(string path, bool inside)
        {
            byte[] b = Plain();
            // im locates the image's record through its ID name; the cleared and overwritten
            // ranges below are measured from im.
            int im = Encoding.ASCII.GetString(b).IndexOf("IMhumanoid_body.png", StringComparison.Ordinal) - 40;
            Array.Clear(b, im + 1344, 16);
            // The new path keeps the terminating zero, so no tail of the old path survives.
            Encoding.ASCII.GetBytes(path + "\0").CopyTo(b, im + 192);
            string dir = Path.Combine(Path.GetTempPath(), "blendtest_" + Guid.NewGuid().ToString("N"), "model");
            Directory.CreateDirectory(dir);
            // Only a PNG signature and the start of an IHDR length are written; the test checks
            // only whether the file is picked up, through Tex and the log.
            File.WriteAllBytes(Path.Combine(inside ? dir : Path.GetDirectoryName(dir), "humanoid_body.png"),
                new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13 });
            var log = new List<string>();
            RawModel m = BlendReader.Read(b, dir, log.Add);
            // The folder is deleted before the asserts, so a failing assertion leaves no temp
            // files behind.
            Directory.Delete(Path.GetDirectoryName(dir), true);

            // Tex is 0, the first texture, when the file is found, and -1 when no texture is used.
            Assert.Equal(inside ? 0 : -1, m.Mats[0].Tex);
            Assert.Equal(inside, !log.Contains("[blend] texture 'humanoid_body.png' is not packed and not found under the model folder"));
        }

        [Theory]
        [InlineData("cut", "file is cut short")]
        [InlineData("length", "broken block 'REND'")]
        [InlineData("code", "broken block header at offset 12")]
        [InlineData("dna", "broken DNA1 catalogue")]
        [InlineData("zstd", "zstd data is broken or cut short")]
        [InlineData("text", "not a .blend file")]
        public void BrokenFile_LogsWhyAndGivesNoModel(string how, string why)
        {
            byte[] b = how == "zstd" ? Zstd() : Plain();
            // Halving cuts either the plain file or the zstd stream short.
            if (how == "cut" || how == "zstd") Array.Resize(ref b, b.Length / 2);
            // The plain header is 12 bytes, so the first block's code sits at 12 and its length at
            // 16. Writing -8 makes that length negative; the expected message names that first
            // block, REND.
            if (how == "length") BitConverter.GetBytes(-8).CopyTo(b, 16);
            if (how == "code") b[12] = 1;
            // IndexOf scans the whole file for the first "TLEN", and replacing its T breaks that
            // catalogue tag.
            if (how == "dna") b[Encoding.ASCII.GetString(b).IndexOf("TLEN", StringComparison.Ordinal)] = (byte)'X';
            // Plain OBJ text, which lacks the .blend header entirely.
            if (how == "text") b = Encoding.ASCII.GetBytes("v 0 0 0\nv 1 0 0\nf 1 2 3\n");
            var log = new List<string>();

            Assert.Null(Read(b, log));
            Assert.Contains(log, l => l.StartsWith("[blend] " + why, StringComparison.Ordinal));
        }

        // Writes a minimal little-endian .blend: header, blocks, a DNA1 catalogue of the structs
        // given as "Name: type field; type *ptr; type arr[n]", and ENDB.
        private sealed class Maker
        {
            /// <summary>
            /// Pointer width in bytes, 8 or 4; it sets both the header character and every pointer
            /// field.
            /// </summary>
            private readonly int _ptr;
            private readonly List<string> _names = new List<string>();
            /// <summary>
            /// _types and _lens run in parallel, with the primitive types first; each struct def
            /// appends its name and, once summed, its size.
            /// </summary>
            private readonly List<string> _types = new List<string> { "char", "short", "int", "float", "void" };
            private readonly List<int> _lens = new List<int> { 1, 2, 4, 4, 0 };
            /// <summary>
            /// Each struct record is the type index, the field count, then a type-index and
            /// name-index pair per field.
            /// </summary>
            private readonly List<int[]> _structs = new List<int[]>();
            /// <summary>
            /// For each struct, field name to byte offset and type name, or "ptr" for any pointer
            /// field.
            /// </summary>
            private readonly Dictionary<string, Dictionary<string, Tuple<int, string>>> _fields = new Dictionary<string, Dictionary<string, Tuple<int, string>>>();
            private readonly MemoryStream _body = new MemoryStream();

            public Maker(int ptr, params string[] defs)
            {
                _ptr = ptr;
                foreach (string def in defs)
                {
                    string name = def.Substring(0, def.IndexOf(':'));
                    _types.Add(name);
                    _lens.Add(0);
                    // rec[1] starts at 0 and counts the fields as they are added.
                    var rec = new List<int> { _types.Count - 1, 0 };
                    var map = _fields[name] = new Dictionary<string, Tuple<int, string>>();
                    int off = 0;
                    foreach (string fd in def.Substring(name.Length + 1).Split(';'))
                    {
                        string[] tn = fd.Trim().Split(' ');
                        // n is the product of the array dimensions, for example arm_mat[4][4]
                        // gives 16, and a plain field gives 1.
                        int n = tn[1].Split('[').Skip(1).Aggregate(1, (a, d) => a * int.Parse(d.TrimEnd(']')));
                        // "**mat" and "*next" are keyed without stars or brackets; every pointer
                        // field is typed "ptr" whatever it points to.
                        map[tn[1].TrimStart('*').Split('[')[0]] = Tuple.Create(off, tn[1].StartsWith("*") ? "ptr" : tn[0]);
                        // Fields are packed with no padding: in Object, id takes 66 bytes, so type
                        // sits at 66, rotmode at 68 and data at 70. A struct used by value must
                        // come earlier in defs so its size is already known.
                        off += (tn[1].StartsWith("*") ? ptr : _lens[_types.IndexOf(tn[0])]) * n;
                        _names.Add(tn[1]);
                        rec.Add(_types.IndexOf(tn[0]));
                        rec.Add(_names.Count - 1);
                        rec[1]++;
                    }
                    _lens[_lens.Count - 1] = off;
                    _structs.Add(rec.ToArray());
                }
            }

            /// <summary>One struct's bytes; values by field ("id.name" reaches into a member).</summary>
            public byte[] Rec(string st, params object[] kv)
            {
                // The buffer starts zeroed, so any field not given stays zero and a string shorter
                // than its field ends in a zero.
                var b = new byte[_lens[_types.IndexOf(st)]];
                for (int i = 0; i < kv.Length; i += 2)
                {
                    string s = st, path = (string)kv[i];
                    int at = 0;
                    // Each part of the dotted path adds its offset and then steps into that
                    // member's struct type.
                    foreach (string part in path.Split('.'))
                    {
                        // A field the struct lacks skips the value silently, which lets one call
                        // serve both Object layouts.
                        if (!_fields[s].ContainsKey(part)) { at = -1; break; }
                        at += _fields[s][part].Item1;
                        s = _fields[s][part].Item2;
                    }
                    if (at < 0) continue;
                    object v = kv[i + 1];
                    // How a value is written depends on its type: a string as ASCII, a long as a
                    // pointer of _ptr width, floats as 4 bytes, and an int as a short when the
                    // field is short, otherwise as 4 bytes.
                    byte[] raw = v is string ? Encoding.ASCII.GetBytes((string)v) : v is long ? Ptrs((long)v)
                        : v is float[] ? Bytes((float[])v) : v is float ? Bytes((float)v)
                        : s == "short" ? BitConverter.GetBytes((short)(int)v) : BitConverter.GetBytes((int)v);
                    raw.CopyTo(b, at);
                }
                return b;
            }

            public byte[] Ptrs(params long[] p)
            {
                // With 4-byte pointers each address is cut to an int.
                return p.SelectMany(x => _ptr == 8 ? BitConverter.GetBytes(x) : BitConverter.GetBytes((int)x)).ToArray();
            }

            public static byte[] Bytes(params float[] v) { return v.SelectMany(BitConverter.GetBytes).ToArray(); }
            public static byte[] Bytes(params int[] v) { return v.SelectMany(BitConverter.GetBytes).ToArray(); }

            public void Block(string code, long ptr, byte[] data)
            {
                // Block header: a 4-byte code padded with zeros, data length, the old address at
                // pointer width, then 0 and 1 as struct index and count.
                var w = new BinaryWriter(_body);
                w.Write(Encoding.ASCII.GetBytes(code.PadRight(4, '\0')));
                w.Write(data.Length);
                w.Write(Ptrs(ptr));
                w.Write(0);
                w.Write(1);
                w.Write(data);
            }

            public byte[] Bytes()
            {
                // Catalogue: "SDNA", NAME and TYPE lists with a count and zero-terminated strings,
                // TLEN sizes as shorts, then STRC records as shorts; pad starts each tag on a
                // 4-byte boundary.
                var dna = new MemoryStream();
                var w = new BinaryWriter(dna);
                Action pad = () => { while (dna.Length % 4 != 0) w.Write((byte)0); };
                Action<string, List<string>> strings = (tag, l) =>
                {
                    pad();
                    w.Write(Encoding.ASCII.GetBytes(tag));
                    w.Write(l.Count);
                    foreach (string s in l) { w.Write(Encoding.ASCII.GetBytes(s)); w.Write((byte)0); }
                };
                w.Write(Encoding.ASCII.GetBytes("SDNA"));
                strings("NAME", _names);
                strings("TYPE", _types);
                pad();
                w.Write(Encoding.ASCII.GetBytes("TLEN"));
                foreach (int l in _lens) w.Write((short)l);
                pad();
                w.Write(Encoding.ASCII.GetBytes("STRC"));
                w.Write(_structs.Count);
                foreach (int[] s in _structs) foreach (int x in s) w.Write((short)x);
                Block("DNA1", 999, dna.ToArray());
                Block("ENDB", 0, new byte[0]);
                // The 12-byte header is "BLENDER", then '-' for 8-byte or '_' for 4-byte pointers,
                // then "v400" for little-endian version 400; the DNA1 block (old address 999) and
                // ENDB follow the data blocks.
                return Encoding.ASCII.GetBytes("BLENDER" + (_ptr == 8 ? "-" : "_") + "v400").Concat(_body.ToArray()).ToArray();
            }
        }
    }
}

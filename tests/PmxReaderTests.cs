/*
 * Checks PmxReader and ModelLoader against PMX bytes built in memory by Pmx. The index sizes, text
 * encoding, weight kind, extra UV count, texture list and material textures all vary per test.
 * Each test instance creates its own temp folder in the constructor and deletes it with its
 * contents in Dispose, so texture lookups have a real model folder. The tests cover conversion to
 * glb, every weight kind, texture lookup, and the logged reason when a broken file is refused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using PeakSkin;
using UnityEngine;
using Xunit;

namespace PeakSkin.Tests
{
    public class PmxReaderTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own uniquely named folder.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "pmxtest_" + Guid.NewGuid().ToString("N"));

        public PmxReaderTests() { Directory.CreateDirectory(_dir); }
        public void Dispose() { Directory.Delete(_dir, true); }

        // A tiny PMX: `verts` vertices weighted by `kind`, one triangle (0, n-2, n-1) owned by
        // material 0, further materials without faces, and two bones: 左腕 (IK, inherit and tail
        // bone flags) whose parent 親 comes after it in the file.
        private static byte[] Pmx(bool utf8, int vSize, int bSize, int kind, int verts = 3, int addUv = 0,
            string[] texes = null, int[] matTex = null)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // Text writes a byte count and then the bytes, in UTF-8 or, through Encoding.Unicode,
            // UTF-16 little-endian, matching the header's encoding flag.
            void Text(string s) { byte[] b = (utf8 ? Encoding.UTF8 : Encoding.Unicode).GetBytes(s); w.Write(b.Length); w.Write(b); }
            // Indices take 1, 2 or 4 bytes, so -1 becomes 255 as one byte and 0xFFFF as two.
            void Idx(int size, int v) { if (size == 1) w.Write((byte)v); else if (size == 2) w.Write((short)v); else w.Write(v); }
            void F(params float[] a) { foreach (float x in a) w.Write(x); }
            // Version 2.1 is written only for kind 4.
            w.Write(Encoding.ASCII.GetBytes("PMX ")); F(kind == 4 ? 2.1f : 2f);
            // Per the PMX format, the eight globals are encoding, additional UV count, then
            // vertex, texture, material, bone, morph and rigid-body index sizes. Only the vertex
            // and bone sizes vary here.
            w.Write((byte)8); w.Write(new byte[] { (byte)(utf8 ? 1 : 0), (byte)addUv, (byte)vSize, 1, 1, (byte)bSize, 1, 1 });
            Text("模型"); Text("model"); Text(""); Text("");
            w.Write(verts);
            for (int i = 0; i < verts; i++)
            {
                // Vertex i sits at (i, 2i, 3i) with normal (0,0,-1) and UV (0.5,0.25), followed by
                // addUv zeroed four-float UVs.
                F(i, 2 * i, 3 * i, 0, 0, -1, 0.5f, 0.25f); F(new float[addUv * 4]);
                w.Write((byte)kind);
                // Kind 0 weights one bone, 0. Kinds 1 and 3 give bones 0 and 1 with 0.25 on the
                // first, and kind 3 adds nine SDEF floats. Kinds 2 and 4 give bones 1, 0, -1, -1
                // with weights 0.6 and 0.4.
                if (kind == 0) Idx(bSize, 0);
                else if (kind == 1 || kind == 3) { Idx(bSize, 0); Idx(bSize, 1); F(0.25f); if (kind == 3) F(new float[9]); }
                else if (kind == 2 || kind == 4) { Idx(bSize, 1); Idx(bSize, 0); Idx(bSize, -1); Idx(bSize, -1); F(0.6f, 0.4f, 0, 0); }
                F(1);
            }
            // With 200 vertices the triangle is 0, 198, 199, so one-byte vertex indices above 127
            // occur.
            w.Write(3); Idx(vSize, 0); Idx(vSize, verts - 2); Idx(vSize, verts - 1);
            // The default is a single material with no texture.
            texes = texes ?? new string[0]; matTex = matTex ?? new[] { -1 };
            w.Write(texes.Length); foreach (string t in texes) Text(t);
            w.Write(matTex.Length);
            for (int m = 0; m < matTex.Length; m++)
            {
                Text("材質" + m); Text("mat");
                F(1, 0.5f, 0.25f, 0.5f); F(new float[7]);                        // diffuse; specular, strength, ambient
                w.Write((byte)1); F(new float[5]);                                // no culling; edge
                Idx(1, matTex[m]); Idx(1, -1); w.Write((byte)0); w.Write((byte)1); w.Write((byte)0);  // shared toon
                // Only material 0 claims the triangle's three indices.
                Text(""); w.Write(m == 0 ? 3 : 0);
            }
            w.Write(2);
            // Flags 0x0121 set bits 0x0001, 0x0020 and 0x0100, which the PMX format reads as tail
            // by bone index, IK and inherited rotation. Their fields follow in that order.
            Text("左腕"); Text("arm"); F(1, 12, 3); Idx(bSize, 1); w.Write(0); w.Write((short)0x0121);
            Idx(bSize, 1); Idx(bSize, 1); F(0.5f);                               // tail bone; inherit
            Idx(bSize, 1); w.Write(10); F(1); w.Write(1); Idx(bSize, 1); w.Write((byte)1); F(new float[6]);  // IK, one limited link
            // Bone 1 has no parent and no flags, so its tail is written as the offset (0,1,0).
            Text("親"); Text("root"); F(0, 10, 2); Idx(bSize, -1); w.Write(0); w.Write((short)0); F(0, 1, 0);
            return ms.ToArray();
        }

        [Fact]
        public void Loader_TurnsAPmxFileIntoAGlbTurnedHalfAround()
        {
            string f = Path.Combine(_dir, "a.pmx");
            File.WriteAllBytes(f, Pmx(false, 2, 2, 0));
            LoadedModel lm = ModelLoader.Load(f, null);
            Assert.Equal("pmx", lm.Format);
            // SpecYaw 180 is the half turn, and the glb bytes begin with the glTF magic.
            Assert.Equal(180f, lm.SpecYaw);
            Assert.Equal("glTF", Encoding.ASCII.GetString(lm.Glb, 0, 4));
        }

        [Theory]
        [InlineData(false, 1, 1, 0, 200, 0, "左腕=1")]                 // BDEF1; vertex indices past 127 as one unsigned byte
        [InlineData(true, 2, 2, 1, 3, 1, "左腕=0.25 親=0.75")]         // BDEF2, UTF-8, an additional UV
        [InlineData(false, 4, 4, 2, 3, 0, "親=0.6 左腕=0.4")]          // BDEF4, its unused -1 bones
        [InlineData(true, 1, 2, 3, 3, 2, "左腕=0.25 親=0.75")]         // SDEF read as BDEF2
        [InlineData(false, 2, 4, 4, 3, 0, "親=0.6 左腕=0.4")]          // QDEF (2.1) read as BDEF4
        public void Read_WeightKinds_IndexSizes_Encodings(bool utf8, int vSize, int bSize, int kind, int verts, int addUv, string weights)
        {
            RawModel m = PmxReader.Read(Pmx(utf8, vSize, bSize, kind, verts, addUv), _dir, s => { });
            RPrim p = Assert.Single(m.Meshes.Single().Prims);
            // Only the triangle's vertices, in reversed order, scaled to metres with Z kept.
            Assert.Equal(3, p.Pos.Length);
            // Positions scale by 0.08. Vertex verts-1 has z = 3(verts-1), so with 3 vertices z = 6
            // * 0.08 = 0.48, found at Tri[1] because the order is reversed.
            Assert.Equal(3 * (verts - 1) * 0.08f, p.Pos[p.Tri[1]].z, 4);
            Assert.Equal((verts - 2) * 0.08f, p.Pos[p.Tri[2]].x, 4);
            BoneWeight bw = p.Weights[0];
            var got = new List<string>();
            // Each nonzero weight is named by its joint's node at two decimals. Zero-weight slots,
            // such as BDEF4's -1 bones, are skipped.
            void Add(int slot, float x) { if (x != 0) got.Add(m.Nodes[p.Joints[slot]].Name + "=" + x.ToString("0.##", CultureInfo.InvariantCulture)); }
            Add(bw.boneIndex0, bw.weight0); Add(bw.boneIndex1, bw.weight1); Add(bw.boneIndex2, bw.weight2); Add(bw.boneIndex3, bw.weight3);
            Assert.Equal(weights, string.Join(" ", got));
            // The bone after its child in the file is still its parent; local = difference of positions.
            RNode arm = m.Nodes.Single(n => n.Name == "左腕");
            Assert.Equal("親", m.Nodes[arm.Parent].Name);
            // 左腕 (1,12,3) minus 親 (0,10,2) is (1,2,1), which at 0.08 gives (0.08, 0.16, 0.08).
            Assert.True((arm.Pos - new Vector3(0.08f, 0.16f, 0.08f)).magnitude < 1e-5f);
            RMat mat = m.Mats[p.Mat];
            // Diffuse alpha 0.5 yields BLEND, and draw flag 1 yields double-sided.
            Assert.Equal(("材質0", 0.5f, "BLEND", true), (mat.Name, mat.Color.a, mat.AlphaMode, mat.DoubleSided));
        }

        [Fact]
        public void Read_ResolvesTexturesUnderTheModelFolderOnly()
        {
            string dir = Path.Combine(_dir, "model");
            Directory.CreateDirectory(Path.Combine(dir, "Tex"));
            byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0, 0, 0, 0, 0 };
            File.WriteAllBytes(Path.Combine(dir, "Tex", "Skin.PNG"), png);
            File.WriteAllBytes(Path.Combine(_dir, "out.png"), png);
            File.WriteAllBytes(Path.Combine(dir, "bad.png"), new byte[16]);
            var log = new List<string>();
            // The backslashed, lower-case name still finds Tex/Skin.PNG. ../out.png exists but
            // lies outside the model folder, and bad.png is all zeros.
            RawModel m = PmxReader.Read(Pmx(false, 1, 1, 0, texes: new[] { "Tex\\skin.png", "../out.png", "bad.png" },
                matTex: new[] { 0, 1, 2, 0 }), dir, log.Add);
            // Materials 0 and 3 share the one stored texture, while the other two lose theirs.
            Assert.Equal(new[] { 0, -1, -1, 0 }, m.Mats.Select(x => x.Tex));
            Assert.Equal(png, m.Texes.Single().Data);
            Assert.Single(log, l => l == "[pmx] texture not found: ../out.png");
            Assert.Single(log, l => l.StartsWith("[pmx] texture is not png"));
        }

        [Theory]
        [InlineData("magic", "[pmx] not a PMX file (bad magic)")]
        [InlineData("header", "[pmx] parse failed: file cut short in header")]
        [InlineData("bones", "[pmx] parse failed: file cut short in bones")]
        [InlineData("weight", "[pmx] parse failed: vertex 0 has unknown weight type 7")]
        public void Read_RefusesABrokenFile_AndSaysWhy(string fault, string reason)
        {
            // Kind 7 writes no weight data, and the reader stops at its type byte.
            byte[] b = Pmx(false, 2, 2, fault == "weight" ? 7 : 0);
            // Changing the third byte breaks the magic.
            if (fault == "magic") b[2] = (byte)'D';
            // Twenty bytes end inside the first text's length field, which the reader counts as
            // header.
            if (fault == "header") Array.Resize(ref b, 20);
            // Dropping the last byte cuts the final bone's tail offset short.
            if (fault == "bones") Array.Resize(ref b, b.Length - 1);
            var log = new List<string>();
            Assert.Null(PmxReader.Read(b, _dir, log.Add));
            // Exactly one line is logged, and it starts with the reason.
            Assert.StartsWith(reason, Assert.Single(log));
        }
    }
}

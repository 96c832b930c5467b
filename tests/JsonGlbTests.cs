/*
 * Tests for the Json parser, its JNode lookups and the Glb reader, with GLB files built in memory
 * by MakeGlb. Parsing is checked for escapes, for numbers read under a comma-decimal culture, and
 * for malformed texts that must throw FormatException. Glb is checked for accessor reads that
 * honour stride, offsets and normalization and give zero outside the data. Further tests cover
 * load errors that name their cause, renaming of humanoid bone nodes from extensions, skins or
 * names, and the glTF-to-Unity conversions. The last test writes a RawModel with GlbWriter, loads
 * it and builds Unity objects with VrmFactory.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using PeakSkin;
using UnityEngine;
using Xunit;

namespace PeakSkin.Tests
{
    public class JsonGlbTests
    {
        // A GLB from JSON text (single quotes stand for double ones) and an optional BIN chunk.
        private static byte[] MakeGlb(string json, byte[] bin)
        {
            byte[] j = Encoding.UTF8.GetBytes(json.Replace('\'', '"'));
            // Both chunks are padded to a multiple of 4, so (n + 3) & ~3 turns 13 into 16; bl also
            // counts the BIN chunk's 8-byte header, and stays 0 when there is no BIN.
            int jl = (j.Length + 3) & ~3, bl = bin == null ? 0 : 8 + ((bin.Length + 3) & ~3);
            var w = new BinaryWriter(new MemoryStream());
            // The 12-byte GLB header: magic, version 2 and total length, which is the padded
            // chunks plus 20 for this header and the JSON chunk header.
            w.Write(0x46546C67u); w.Write(2u); w.Write((uint)(20 + jl + bl));
            // JSON chunk: padded length, JSON chunk type, the text, then spaces up to the padded
            // length.
            w.Write((uint)jl); w.Write(0x4E4F534Au); w.Write(j); w.Write(Enumerable.Repeat((byte)' ', jl - j.Length).ToArray());
            // BIN chunk: length without its header, BIN chunk type, the data, then zero padding.
            if (bin != null) { w.Write((uint)(bl - 8)); w.Write(0x004E4942u); w.Write(bin); w.Write(new byte[bl - 8 - bin.Length]); }
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        [Fact]
        public void Parse_ReadsEscapesNumbersAndLiterals_WhateverTheCulture()
        {
            CultureInfo saved = CultureInfo.CurrentCulture;
            var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            comma.NumberFormat.NumberDecimalSeparator = ",";
            // Under a comma decimal separator, parsing that follows the current culture would
            // misread 1.25, so passing shows the parser does not; finally restores the culture.
            CultureInfo.CurrentCulture = comma;
            try
            {
                // A leading byte order mark, spaces and CR LF between tokens, and trailing spaces
                // are all accepted.
                JNode r = Json.Parse("\uFEFF { \"s\" : \"q\\\"b\\\\s\\/\\b\\f\\n\\r\\t\\u00e9\\uD83D\\uDE00頭\",\r\n"
                    + "\"n\":[-1.5e3, 0, 2E-2, 1.25, 9007199254740993], \"t\":true, \"f\":false, \"z\":null, \"o\":{}, \"a\":[] }   ");
                Assert.Equal("q\"b\\s/\b\f\n\r\t\u00e9\U0001F600頭", r["s"].Str);
                // Numbers come back as doubles: 9007199254740993 is one past 2^53, has no exact
                // double, and reads as 9007199254740992.
                Assert.Equal(new[] { -1500, 0, 0.02, 1.25, 9007199254740992.0 }, r["n"].Arr.Select(x => x.Num));
                Assert.True(r.BoolOr("t", false));
                Assert.False(r.BoolOr("f", true));
                Assert.True(r.Has("z") && r["z"].IsNull);
                Assert.True(r["o"].IsObject && r["a"].IsArray && r["a"].Count == 0);
            }
            finally { CultureInfo.CurrentCulture = saved; }
        }

        [Theory]
        [InlineData("")]
        [InlineData("  ")]
        [InlineData("{")]
        [InlineData("{'a' 1}")]
        [InlineData("{a:1}")]
        [InlineData("{'a':1,}")]
        [InlineData("[1,]")]
        [InlineData("[1 2]")]
        [InlineData("[01]")]
        [InlineData("[1.]")]
        [InlineData("[-]")]
        [InlineData("[.5]")]
        [InlineData("['\\x']")]
        [InlineData("['\\u12g4']")]
        [InlineData("['a\nb']")]
        [InlineData("['open")]
        [InlineData("[tru]")]
        [InlineData("{} {}")]
        public void Parse_ThrowsOnMalformedText(string text)
        {
            // After quotes are swapped, each row is cut short, misses or adds a comma or colon,
            // leaves a key unquoted, uses a number form JSON forbids, has a bad escape or a raw
            // newline in a string, spells a literal partly, or has text after the value.
            Assert.Throws<FormatException>(() => Json.Parse(text.Replace('\'', '"')));
        }

        [Fact]
        public void Lookups_ThatFindNothing_GiveNilAndDefaults()
        {
            JNode r = Json.Parse("{\"skins\":[{\"joints\":[4,\"x\"]}],\"n\":3,\"s\":\"v\"}");
            // Nil is one shared instance: an index past the end, a key on a number, a negative
            // index and an index on an object all give it, so lookups chain without null checks.
            Assert.Same(JNode.Nil, r["skins"][1]["joints"]);
            Assert.Same(JNode.Nil, r["n"]["x"]);
            Assert.Same(JNode.Nil, r["skins"][-1]);
            Assert.Same(JNode.Nil, r[0]);
            // Chaining through Nil keeps giving Nil, whose Count is 0.
            Assert.Equal(0, r["missing"][2]["joints"].Count);
            Assert.Equal(2, r["skins"][0]["joints"].Count);
            // IAt gives -1 where the element is the string "x"; FAt gives 0 for an index past the
            // end.
            Assert.Equal(-1, r["skins"][0]["joints"].IAt(1));
            Assert.Equal(0f, r["skins"][0]["joints"].FAt(5));
            // Obj and Arr are null for a number and for Nil.
            Assert.Null(r["n"].Obj);
            Assert.Null(r["n"].Arr);
            Assert.Null(JNode.Nil.Obj);
            // The Or helpers fall back to the default when the key holds another type ("s" a
            // string, "n" a number) and give the value when the type matches, as 3 shows.
            Assert.Equal(7, r.IntOr("s", 7));
            Assert.Equal("d", r.StringOr("n", "d"));
            Assert.Equal(3, r.IntOr("n", 7));
            Assert.False(r["n"].Has("x") || JNode.Nil.Has("x"));
        }

        // View 0 starts 4 bytes into BIN, is 24 bytes long with an 8-byte stride, and is followed
        // by bytes (7) that no accessor may read.
        [Fact]
        public void Accessors_HonourStrideOffsetAndNormalized_AndReadZeroOutsideTheData()
        {
            // Four 0xEE bytes lie before the view's offset; then come three 8-byte strides with
            // data in bytes 0-1 and 4-5 of each and 9s between.
            byte[] bin = { 0xEE, 0xEE, 0xEE, 0xEE,
                255, 0, 9, 9, 0x00, 0x80, 9, 9,
                51, 102, 9, 9, 1, 0, 9, 9,
                0, 255, 9, 9, 0xFF, 0xFF, 9, 9,
                7, 7, 7, 7, 7, 7, 7, 7 };
            // Accessor 0 reads normalized unsigned byte pairs at each stride's start; 1 and 2 read
            // the 16-bit value 4 bytes in, unsigned raw and signed normalized; 3 asks for a fourth
            // element past the view; 4 has no view.
            Glb g = Glb.Load(MakeGlb("{'asset':{'version':'2.0'},'bufferViews':[{'buffer':0,'byteOffset':4,'byteLength':24,'byteStride':8}],"
                + "'accessors':[{'bufferView':0,'componentType':5121,'normalized':true,'count':3,'type':'VEC2'},"
                + "{'bufferView':0,'byteOffset':4,'componentType':5123,'count':3,'type':'SCALAR'},"
                + "{'bufferView':0,'byteOffset':4,'componentType':5122,'normalized':true,'count':3,'type':'SCALAR'},"
                + "{'bufferView':0,'componentType':5121,'count':4,'type':'VEC2'},"
                + "{'componentType':5126,'count':2,'type':'VEC3'}]}", bin), null);

            // Element 0 of accessor 0 is (255, 0), which normalizes to 1; element 1 is (51, 102),
            // so component 1 is 102 / 255 = 0.4.
            Assert.Equal(1f, g.CompF(0, 0, 0));
            Assert.Equal(0.4f, g.CompF(0, 1, 1), 5);
            Assert.Equal(1f, g.CompF(0, 2, 1));
            // Bytes 0x00, 0x80 read little-endian as 32768; unnormalized, element 1's bytes 1, 0
            // give 1 as a float and 0xFF, 0xFF give 65535.
            Assert.Equal(32768, g.CompI(1, 0, 0));
            Assert.Equal(1f, g.CompF(1, 1, 0));
            Assert.Equal(65535, g.CompI(1, 2, 0));
            // The same bytes as a signed short are -32768, and -32768 / 32767 is clamped to -1;
            // the last element, 0xFFFF, is -1 and gives -1 / 32767.
            Assert.Equal(-1f, g.CompF(2, 0, 0));
            Assert.Equal(-1f / 32767f, g.CompF(2, 2, 0), 6);
            // Out of range: element, component, past the view's end, no view, no accessor.
            Assert.Equal(0f, g.CompF(0, 3, 0));
            Assert.Equal(0f, g.CompF(0, 0, 2));
            // Accessor 3's element 3 would start 3 × 8 = 24 bytes into a 24-byte view, on the 7s
            // after it.
            Assert.Equal(0, g.CompI(3, 3, 0));
            // Count gives the declared count even with no view behind it, while reads give 0; an
            // index with no accessor counts 0.
            Assert.Equal(2, g.Count(4));
            Assert.Equal(0f, g.CompF(4, 1, 2));
            Assert.Equal(0, g.Count(9));
            Assert.Equal(0f, g.CompF(9, 0, 0));
            // BufferBase plus the view's byteOffset lands on the view's first byte, 255, past the
            // 0xEE lead.
            Assert.Equal(255, g.Bin[g.BufferBase + g.Views[0].ByteOffset]);

            // GltfPacker writes no BIN chunk when there is no data.
            Glb empty = Glb.Load(MakeGlb("{'asset':{},'bufferViews':[{'byteLength':8}],'accessors':[{'bufferView':0,'componentType':5126,'count':2,'type':'SCALAR'}]}", null), null);
            Assert.Empty(empty.Bin);
            // An 8-byte view over an empty Bin still reads 0 rather than failing.
            Assert.Equal(0f, empty.CompF(0, 1, 0));
        }

        [Theory]
        [InlineData("nonglb", "not a GLB")]
        [InlineData("cut", "cut short")]
        [InlineData("json", "broken JSON")]
        public void Load_ThrowsWithTheReason(string kind, string reason)
        {
            byte[] ok = MakeGlb("{'asset':{}}", new byte[16]);
            // Bare JSON text with no GLB header, a valid GLB missing its last 4 bytes, and a GLB
            // whose JSON stops after a key.
            byte[] bytes = kind == "nonglb" ? Encoding.ASCII.GetBytes("{\"asset\":{\"version\":\"2.0\"}}")
                : kind == "cut" ? ok.Take(ok.Length - 4).ToArray()
                : MakeGlb("{'asset':", null);
            var e = Assert.Throws<InvalidDataException>(() => Glb.Load(bytes, null));
            // Each case throws InvalidDataException whose message contains the matching reason.
            Assert.Contains(reason, e.Message);
        }

        // Nodes renamed from a VRM 0.x list, a VRM 1.0 map, or (neither) their names, where a skin
        // joint beats a plain node and a mesh node is never a bone; clashing names move aside.
        [Theory]
        [InlineData("[{'name':'J_Bip_C_Hips'},{'name':'Hips'},{'name':'Eye_L'},{'name':'B'}]",
            "{'VRM':{'humanoid':{'humanBones':[{'bone':'hips','node':0},{'bone':'leftEye','node':2},{'bone':'leftUpperArm','node':3}]}}}", "[]",
            "hips,Hips_orig,Eye_L,upper_arm.L")]
        [InlineData("[{'name':'Bone_00'},{'name':'Bone_01'},{'name':'hips'}]",
            "{'VRMC_vrm':{'humanoid':{'humanBones':{'hips':{'node':0},'rightHand':{'node':1},'jaw':{'node':2}}}}}", "[]",
            "hips,hand.R,hips_orig")]
        [InlineData("[{'name':'Hips'},{'name':'Head','mesh':0},{'name':'mixamorig:Head'},{'name':'J_Bip_C_Hips'},{'name':'LeftUpperArm'},{'name':'Chest','mesh':0}]",
            "{}", "[{'joints':[2,3,4]}]",
            "Hips_orig,Head_orig,head,hips,upper_arm.L,Chest")]
        public void Load_NamesTheHumanoidBones(string nodes, string ext, string skins, string expected)
        {
            Glb g = Glb.Load(MakeGlb("{'asset':{},'nodes':" + nodes + ",'extensions':" + ext + ",'skins':" + skins + "}", null), null);
            JNode n = g.Root["nodes"];
            // In the first row the list's hips entry renames node 0 and pushes the name-matched
            // Hips aside as Hips_orig, leftEye leaves Eye_L as it was, and node B becomes
            // upper_arm.L; in the last row, skin joints 2 and 3 take head and hips from the
            // non-joint Hips and the mesh node Head.
            Assert.Equal(expected, string.Join(",", Enumerable.Range(0, n.Count).Select(i => n[i].StringOr("name", null))));
            // IsVrm1 is set by the VRMC_vrm extension and not by the VRM one.
            Assert.Equal(ext.Contains("VRMC_vrm"), g.IsVrm1);
        }

        // The rotation of glTF's TRS seen through FlipZ is ToUnityQuat of its rotation, whatever
        // the scale, a negative X scale included.
        [Theory]
        [InlineData(10, 20, 30, 1, 1, 1)]
        [InlineData(-40, 75, 120, 0.01f, 2, 5)]
        [InlineData(15, -60, 170, -1, 1, 1)]
        public void ExtractRotation_IgnoresScale(float ex, float ey, float ez, float sx, float sy, float sz)
        {
            Quaternion q = Quaternion.Euler(ex, ey, ez);
            Matrix4x4 m = Glb.FlipZ(Matrix4x4.TRS(new Vector3(1, 2, 3), q, new Vector3(sx, sy, sz)));
            Assert.True(Quaternion.Angle(Glb.ToUnityQuat(q.x, q.y, q.z, q.w), Glb.ExtractRotation(m)) < 0.1f);
            // ToUnityPos of the TRS translation must equal the flipped matrix's last column, m03,
            // m13 and m23.
            Assert.True(Glb.ToUnityPos(1, 2, 3) == new Vector3(m.m03, m.m13, m.m23));
        }

        // RawModel → GlbWriter → Glb → VrmFactory: bones come out named and the bind poses are
        // Unity's (bone.worldToLocal × renderer.localToWorld), so the rest pose skins in place.
        [Fact]
        public void WrittenModel_BuildsWithNamedBonesAndUnityBindPoses()
        {
            // Armature is turned 30 degrees about Y, Hips below it is moved and turned, and
            // LeftUpperArm below Hips is turned and scaled by 2, so each bind pose combines
            // rotation, translation and scale through two parents.
            var m = new RawModel();
            int arm = m.AddNode("Armature", -1);
            m.Nodes[arm].Rot = Quaternion.Euler(0, 30, 0);
            int hips = m.AddNode("Hips", arm);
            m.Nodes[hips].Pos = new Vector3(0, 1, 0.2f);
            m.Nodes[hips].Rot = Quaternion.Euler(10, 20, 30);
            int upper = m.AddNode("LeftUpperArm", hips);
            m.Nodes[upper].Pos = new Vector3(0.3f, 0.4f, 0);
            m.Nodes[upper].Rot = Quaternion.Euler(0, 0, -80);
            m.Nodes[upper].Scale = new Vector3(2, 2, 2);
            int body = m.AddNode("Body", -1);
            // Vertex 0 is fully weighted to hips, and vertices 1 and 2 fully to the arm.
            var prim = new RPrim
            {
                Pos = new[] { new Vector3(0, 0, 0), new Vector3(0, 1.7f, 0), new Vector3(0.5f, 1.4f, 0.1f) },
                Tri = new[] { 0, 1, 2 },
                Joints = new[] { hips, upper },
                Weights = new[] { new BoneWeight { weight0 = 1 }, new BoneWeight { boneIndex0 = 1, weight0 = 1 }, new BoneWeight { boneIndex0 = 1, weight0 = 1 } },
            };
            var mesh = new RMesh();
            mesh.Prims.Add(prim);
            m.Nodes[body].Mesh = m.AddMesh(mesh);

            // The shader is registered under this name with _Color as its property before Find
            // below looks it up.
            Shader.Register("Test/Unlit", "_Color");
            VrmModel vm = VrmFactory.Build(Glb.Load(GlbWriter.Write(m, null), null), Shader.Find("Test/Unlit"), true, s => { });
            SkinnedMeshRenderer smr = Assert.Single(vm.Smrs);
            // Hips and LeftUpperArm come out as the canonical hips and upper_arm.L.
            Assert.Equal(new[] { "hips", "upper_arm.L" }, smr.bones.Select(b => b.name));
            for (int k = 0; k < 2; k++)
            {
                Matrix4x4 want = smr.bones[k].worldToLocalMatrix * smr.transform.localToWorldMatrix;
                for (int i = 0; i < 16; i++) Assert.Equal(want[i], smr.sharedMesh.bindposes[k][i], 4);
            }
            // The vertices run from y 0 to 1.7, and Height matches that 1.7.
            Assert.Equal(1.7f, vm.Height, 4);
            vm.Root.SetActive(true);
            // After the root is activated, the skinned bounds' top corner must be the rest
            // vertices' maxima, (0.5, 1.7, 0.1).
            Assert.True((smr.bounds.max - new Vector3(0.5f, 1.7f, 0.1f)).magnitude < 1e-4f);
        }
    }
}

/*
 * End-to-end tests that pass OBJ text, hand-built binary FBX bytes or RawModels through GlbWriter,
 * Glb.Load and VrmFactory.Build, and check the Unity meshes, transforms and skins that result. N
 * and Put serialize a tree of FBX records, and Fbx() assembles a fixed scene of two nulls and a
 * mesh with UVs and two materials, to which a test may add objects and connections. Build is the
 * shared path from RawModel to VrmModel and can blank the GLB's index references. The checks cover
 * matrix conventions, Euler order, parenting, bind-pose placement, UV orientation, material slots,
 * winding against normals, a byte order mark, meshes past 65535 vertices, and which mesh nodes get
 * a skin.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using PeakSkin;
using UnityEngine;
using Xunit;

namespace PeakSkin.Tests
{
    // Through the readers, GlbWriter, Glb and VrmFactory as the loader joins them.
    public class ModelPipelineTests
    {
        // One triangle facing +Z (counter-clockwise, as OBJ and FBX have it), V rising with the height.
        const string Obj = "v 0 0 0\nv 1 0 0\nv 0 1 0\nvt 0 0.25\nvt 1 0.25\nvt 0 0.75\nvn 0 0 1\nf 1/1/1 2/2/1 3/3/1\n";

        // A binary FBX 7400 record: name, properties, children.
        sealed class N
        {
            /// <summary>
            /// P holds the property values, each written with a type code chosen from its runtime
            /// type; K holds the child records.
            /// </summary>
            public string Name; public object[] P; public N[] K;
            public N(string name, object[] p, params N[] k) { Name = name; P = p; K = k; }
        }

        /// <summary>
        /// A Properties70 entry: the key as both name and type, an empty subtype, the flags "A",
        /// then the three components.
        /// </summary>
        static N Prop(string key, double x, double y, double z) { return new N("P", new object[] { key, key, "", "A", x, y, z }); }
        /// <summary>
        /// An object record: id, name and subclass, with optional children.
        /// </summary>
        static N Obj3(string kind, long id, string name, string sub, params N[] k) { return new N(kind, new object[] { id, name, sub }, k); }
        /// <summary>
        /// An object-to-object connection from child id to parent id.
        /// </summary>
        static N C(long child, long parent) { return new N("C", new object[] { "OO", child, parent }); }

        /// <summary>
        /// Writes one record in the FBX 7.4 layout: end offset, property count and property list
        /// length as 32-bit values, the name length as a byte, the name, the properties, the
        /// children, and a 13-byte null record after any children.
        /// </summary>
        static void Put(BinaryWriter w, N n)
        {
            Stream s = w.BaseStream;
            long at = s.Position;
            // The end offset and the property list length are written as 0 here and patched once
            // they are known.
            w.Write(0u); w.Write((uint)n.P.Length); w.Write(0u); w.Write((byte)n.Name.Length); w.Write(Encoding.ASCII.GetBytes(n.Name));
            long p0 = s.Position;
            // Each property starts with its type code: L a long, D a double, S a length-prefixed
            // string, and d or i an array written with count, encoding 0 and byte length.
            foreach (object o in n.P)
                switch (o)
                {
                    case long l: w.Write((byte)'L'); w.Write(l); break;
                    case double d: w.Write((byte)'D'); w.Write(d); break;
                    case string t: w.Write((byte)'S'); w.Write(t.Length); w.Write(Encoding.ASCII.GetBytes(t)); break;
                    case double[] a: w.Write((byte)'d'); w.Write(a.Length); w.Write(0); w.Write(a.Length * 8); foreach (double d in a) w.Write(d); break;
                    case int[] a: w.Write((byte)'i'); w.Write(a.Length); w.Write(0); w.Write(a.Length * 4); foreach (int i in a) w.Write(i); break;
                }
            long p1 = s.Position;
            foreach (N k in n.K) Put(w, k);
            // A record with children ends with 13 zero bytes; one without children gets none.
            if (n.K.Length > 0) w.Write(new byte[13]);
            long end = s.Position;
            // The end offset is the absolute stream position, which is right only because Fbx
            // writes the file header into the same stream first; the property list length goes at
            // offset 8.
            s.Position = at; w.Write((uint)end); s.Position = at + 8; w.Write((uint)(p1 - p0)); s.Position = end;
        }

        // Null "P" turned by Lcl Rotation (90, 90, 0) with child "C" at (1, 2, 3); mesh "M" holding
        // the triangle of Obj, with materials A and B, all its polygons on the second (AllSame, one entry 1).
        // More records go to Objects, or to Connections when named "C".
        static byte[] Fbx(params N[] more)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // The 23-byte binary FBX magic, then version 7400.
            w.Write(Encoding.ASCII.GetBytes("Kaydara FBX Binary  \0\x1a\0")); w.Write(7400);
            N geo = Obj3("Geometry", 4, "G", "Mesh",
                new N("Vertices", new object[] { new double[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 } }),
                new N("PolygonVertexIndex", new object[] { new[] { 0, 1, ~2 } }),
                new N("LayerElementUV", new object[0], new N("MappingInformationType", new object[] { "ByPolygonVertex" }),
                    new N("ReferenceInformationType", new object[] { "Direct" }), new N("UV", new object[] { new double[] { 0, 0.25, 1, 0.25, 0, 0.75 } })),
                new N("LayerElementMaterial", new object[0], new N("MappingInformationType", new object[] { "AllSame" }),
                    new N("ReferenceInformationType", new object[] { "IndexToDirect" }), new N("Materials", new object[] { new[] { 1 } })));
            var objs = new List<N>
            {
                Obj3("Model", 1, "P", "Null", new N("Properties70", new object[0], Prop("Lcl Rotation", 90, 90, 0))),
                Obj3("Model", 2, "C", "Null", new N("Properties70", new object[0], Prop("Lcl Translation", 1, 2, 3))),
                Obj3("Model", 3, "M", "Mesh"), geo, Obj3("Material", 5, "A", ""), Obj3("Material", 6, "B", "")
            };
            // C goes under P, and the geometry and both materials go on M in the order A, B; P and
            // M get no parent here.
            var cons = new List<N> { C(2, 1), C(4, 3), C(5, 3), C(6, 3) };
            foreach (N n in more) (n.Name == "C" ? cons : objs).Add(n);
            Put(w, new N("Objects", new object[0], objs.ToArray()));
            Put(w, new N("Connections", new object[0], cons.ToArray()));
            // The top level ends with its own 13-byte null record.
            w.Write(new byte[13]);
            return ms.ToArray();
        }

        // RawModel -> GLB -> Glb -> Unity objects, as Plugin.LoadModel does; noIndices blanks the
        // primitives' "indices" so VrmFactory makes the triangles itself.
        static VrmModel Build(RawModel m, bool noIndices = false)
        {
            byte[] glb = GlbWriter.Write(m, null);
            if (noIndices)
                glb = Encoding.Latin1.GetBytes(Regex.Replace(Encoding.Latin1.GetString(glb), "\"indices\":\\d+,", x => new string(' ', x.Length)));
            // The URP Unlit shader is registered with _BaseMap and _BaseColor and passed to
            // VrmFactory for the materials.
            Shader sh = Shader.Register("Universal Render Pipeline/Unlit", "_BaseMap", "_BaseColor");
            return VrmFactory.Build(Glb.Load(glb, s => { }), sh, true, s => { });
        }

        /// <summary>
        /// The first MeshFilter in the hierarchy, inactive objects included; every caller builds a
        /// model with a single unskinned mesh.
        /// </summary>
        static Mesh MeshOf(VrmModel v) { return v.Root.GetComponentsInChildren<MeshFilter>(true)[0].sharedMesh; }

        static void Near(Vector3 want, Vector3 got) { Assert.True((want - got).magnitude < 1e-4f, "want " + want + " got " + got); }

        [Fact]
        public void Trs_TranslationInTheLastColumn_BindPosesUndoTheBones()
        {
            var m = new RawModel();
            // Bone a sits at (0, 1, 0) turned 90 about Y, bone b inside it at (0, 0.5, 0.25), and
            // mesh node m at the root is skinned only to b.
            int a = m.AddNode("a", -1), b = m.AddNode("b", a), n = m.AddNode("m", -1);
            m.Nodes[a].Pos = new Vector3(0, 1, 0); m.Nodes[a].Rot = Quaternion.Euler(0, 90, 0);
            m.Nodes[b].Pos = new Vector3(0, 0.5f, 0.25f);
            var w = new BoneWeight { boneIndex0 = 0, weight0 = 1 };
            var mesh = new RMesh();
            mesh.Prims.Add(new RPrim { Pos = new[] { Vector3.zero, Vector3.right, Vector3.up }, Tri = new[] { 0, 1, 2 },
                Weights = new[] { w, w, w }, Joints = new[] { b } });
            m.Nodes[n].Mesh = m.AddMesh(mesh);
            SkinnedMeshRenderer smr = Build(m).Smrs[0];
            // At rest each bone's world matrix times its bind pose is the identity.
            Matrix4x4 rest = smr.bones[0].localToWorldMatrix * smr.sharedMesh.bindposes[0];
            for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++) Assert.Equal(r == c ? 1f : 0f, rest[r, c], 4);
        }

        [Fact]
        public void FbxEuler_XyzOrderTurnsAboutXFirst()
        {
            VrmModel v = Build(FbxReader.Read(Fbx(), null, null));
            // (1, 2, 3) about X by 90 is (1, -3, 2), then about Y by 90 (2, -3, -1); Z mirrored for Unity.
            Near(new Vector3(2, -3, 1), v.Nodes[v.IndexOf("C")].position);
        }

        [Fact]
        public void FbxMeshUnderATurnedParent_LandsWhereItsNodePutsIt()
        {
            // C(3, 2) connects mesh M under null C, so the mesh takes C's offset and P's turn.
            VrmModel v = Build(FbxReader.Read(Fbx(C(3, 2)), null, null));
            MeshRenderer r = v.Root.GetComponentsInChildren<MeshRenderer>(true)[0];
            Assert.Same(v.Nodes[v.IndexOf("C")], r.transform.parent);
            // As in FbxEuler: (1, 2, 3) + (0, 0, 0), (1, 0, 0), (0, 1, 0) go to (2, -3, 1), (2, -3, 2), (3, -3, 1).
            Near(new Vector3(2, -3, 1), r.bounds.min);
            Near(new Vector3(3, -3, 2), r.bounds.max);
        }

        // M skinned to bone B, under null N that moves it by (0, 2, 0), turns it 90 about Z and scales it 2, as its
        // bind pose says; the cluster's associate model (the armature) stays at the origin.
        [Fact]
        public void FbxSkinnedMeshUnderAMovedNull_LandsByItsBindPose()
        {
            // The bind pose Matrix is column-major: it sends x to (0, 2, 0) and y to (-2, 0, 0),
            // scales z by 2 and moves by (0, 2, 0), as N's own values do; the connections put M
            // under N, skin S on geometry G, cluster K on S and bone B on K.
            VrmModel v = Build(FbxReader.Read(Fbx(
                Obj3("Model", 7, "N", "Null", new N("Properties70", new object[0], Prop("Lcl Translation", 0, 2, 0),
                    Prop("Lcl Rotation", 0, 0, 90), Prop("Lcl Scaling", 2, 2, 2))),
                Obj3("Model", 8, "B", "LimbNode"), Obj3("Deformer", 9, "S", "Skin"),
                Obj3("Deformer", 10, "K", "Cluster", new N("Indexes", new object[] { new[] { 0, 1, 2 } }),
                    new N("Weights", new object[] { new double[] { 1, 1, 1 } }),
                    new N("TransformAssociateModel", new object[] { new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 } })),
                new N("Pose", new object[] { 11L, "BP", "BindPose" }, new N("PoseNode", new object[0], new N("Node", new object[] { 3L }),
                    new N("Matrix", new object[] { new double[] { 0, 2, 0, 0, -2, 0, 0, 0, 0, 0, 2, 0, 0, 2, 0, 1 } }))),
                C(3, 7), C(9, 4), C(10, 9), C(8, 10)), null, null));
            // (0, 0, 0), (1, 0, 0), (0, 1, 0) land at (0, 2, 0), (0, 4, 0), (-2, 2, 0), skinned and measured alike.
            Near(new Vector3(-2, 2, 0), v.Smrs[0].bounds.min);
            Near(new Vector3(0, 4, 0), v.Smrs[0].bounds.max);
            // MinY and MaxY report the same span from 2 to 4 as the skinned bounds.
            Assert.Equal(2f, v.MinY, 4);
            Assert.Equal(4f, v.MaxY, 4);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ObjAndFbxUv_TopOfTheModelSamplesTheTopOfTheTexture(bool fbx)
        {
            // The OBJ text and Fbx() carry the same triangle and UVs, so both rows expect the same
            // mapping.
            RawModel m = fbx ? FbxReader.Read(Fbx(), null, null) : ObjReader.Read(Encoding.ASCII.GetBytes(Obj), null, null);
            Mesh me = MeshOf(Build(m));
            // At y 0 V must be 0.25 and at y 1 it must be 0.75, as the vt rows give them; 1 - V
            // would give 0.75 and 0.25 instead.
            Vector3[] p = me.vertices;
            Vector2[] uv = me.uv;
            // Unity's V, like the files', starts at the bottom of the image.
            for (int i = 0; i < p.Length; i++) Assert.Equal(0.25f + 0.5f * p[i].y, uv[i].y, 4);
        }

        [Fact]
        public void FbxMaterialSlot_CheckedAgainstTheMaterialsNotThePolygonArray()
        {
            RawModel m = FbxReader.Read(Fbx(), null, null);
            // Materials [1] indexes the mesh's connected materials A and B, so slot 1 is B even
            // though the per-polygon array holds one entry.
            Assert.Equal("B", m.Mats[m.Meshes[0].Prims[0].Mat].Name);
        }

        // The FBX row carries no normals, so FbxReader makes them from the faces.
        [Theory]
        [InlineData(false, false)]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void BuildMesh_FrontFacesFollowTheNormals(bool fbx, bool noIndices)
        {
            // The rows cover OBJ with and without index references, and FBX with them.
            RawModel m = fbx ? FbxReader.Read(Fbx(), null, null) : ObjReader.Read(Encoding.ASCII.GetBytes(Obj), null, null);
            Mesh me = MeshOf(Build(m, noIndices));
            Vector3[] p = me.vertices, nr = me.normals;
            int[] t = me.triangles;
            Assert.NotEmpty(t);
            // Unity's front is clockwise: its normal is cross(b - a, c - a).
            for (int i = 0; i < t.Length; i += 3)
                Assert.True(Vector3.Dot(Vector3.Cross(p[t[i + 1]] - p[t[i]], p[t[i + 2]] - p[t[i]]), nr[t[i]]) > 0, "triangle " + i / 3);
        }

        [Fact]
        public void ObjWithAByteOrderMark_KeepsItsFirstStatement()
        {
            byte[] obj = Encoding.UTF8.GetPreamble().Concat(Encoding.ASCII.GetBytes(Obj)).ToArray();
            // Three vertices mean the v line right after the mark was read.
            Assert.Equal(3, MeshOf(Build(ObjReader.Read(obj, null, null))).vertexCount);
        }

        [Fact]
        public void MeshPast65535Vertices_KeepsThemAll()
        {
            var m = new RawModel();
            var mesh = new RMesh();
            // 65538 distinct positions, more than a 16-bit index can address, and no Tri.
            mesh.Prims.Add(new RPrim { Pos = Enumerable.Range(0, 65538).Select(i => new Vector3(i % 7, i / 7 * 1e-4f, 0)).ToArray() });
            m.Nodes[m.AddNode("m", -1)].Mesh = m.AddMesh(mesh);
            Mesh me = MeshOf(Build(m));
            Assert.Equal(65538, me.vertexCount);
            // The index count equals the vertex count: 65538 = 3 × 21846.
            Assert.Equal(65538, me.triangles.Length);
        }

        // Bone "b" skins mesh "s"; mesh "h" hangs unskinned under the bone. A mesh whose joints are all out of range
        // writes no skin.
        [Fact]
        public void OnlySkinnedMeshNodesGetTheSkin()
        {
            // Node b is both the only joint of mesh s and the parent of the unskinned mesh h.
            var m = new RawModel();
            int b = m.AddNode("b", -1);
            var w = new BoneWeight { weight0 = 1 };
            var skinned = new RMesh();
            skinned.Prims.Add(new RPrim { Pos = new[] { Vector3.zero, Vector3.right, Vector3.up }, Weights = new[] { w, w, w }, Joints = new[] { b } });
            var hat = new RMesh();
            hat.Prims.Add(new RPrim { Pos = new[] { Vector3.zero, Vector3.right, Vector3.up } });
            m.Nodes[m.AddNode("s", -1)].Mesh = m.AddMesh(skinned);
            m.Nodes[m.AddNode("h", b)].Mesh = m.AddMesh(hat);
            VrmModel v = Build(m);
            // Only s becomes a SkinnedMeshRenderer; h stays a plain MeshRenderer though it hangs
            // under a bone.
            Assert.Equal("s", Assert.Single(v.Smrs).name);
            Assert.Equal("h", Assert.Single(v.Root.GetComponentsInChildren<MeshRenderer>(true)).name);

            // Joint 99 is no node of this three-node model; the written GLB is searched as Latin1
            // text for a "skin" key.
            skinned.Prims[0].Joints = new[] { 99 };
            Assert.DoesNotContain("\"skin\"", Encoding.Latin1.GetString(GlbWriter.Write(m, null)));
        }
    }
}

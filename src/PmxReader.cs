using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace PeakSkin
{
    // ------------------------------------------------------------------
    // PmxReader: MikuMikuDance PMX 2.0 / 2.1 -> RawModel.
    //
    // PMX is left-handed and Y-up like the game, so positions and normals
    // keep their Z. Its front faces are clockwise there, while RawModel
    // holds the order ObjReader and FbxReader produce, so every triangle
    // is reversed. UVs are top-left origin already. Units (about 8 cm)
    // are scaled to metres.
    //
    // Read: header, vertices (BDEF1/2/4, SDEF as BDEF2, QDEF as BDEF4),
    // faces, textures, materials, bones. Morphs, display frames, rigid
    // bodies and joints come after the bones and are not read.
    // ------------------------------------------------------------------
    internal static class PmxReader
    {
        private const float Scale = 0.08f;

        public static RawModel Read(byte[] bytes, string baseDir, Action<string> log)
        {
            if (log == null) log = delegate(string s) { };
            // Any exception while parsing becomes a logged null, so callers only need a null
            // check.
            try
            {
                return ReadPmx(bytes, baseDir, log);
            }
            catch (Exception e)
            {
                log("[pmx] parse failed: " + e.Message);
                return null;
            }
        }

        private static RawModel ReadPmx(byte[] bytes, string baseDir, Action<string> log)
        {
            if (bytes == null || bytes.Length < 4 || bytes[0] != 'P' || bytes[1] != 'M' || bytes[2] != 'X' || bytes[3] != ' ')
            {
                log("[pmx] not a PMX file (bad magic)");
                return null;
            }
            var r = new Rd(bytes);
            r.P = 4;
            r.Sec = "header";
            float version = r.F();
            if (version < 1.99f || version > 2.11f)
            {
                log("[pmx] unsupported version " + version.ToString(CultureInfo.InvariantCulture));
                return null;
            }
            // Globals: encoding, additional UVs, then the sizes of the vertex, texture, material,
            // bone, morph and rigid body indices. 2.1 may append more; only the first 8 matter.
            int ng = r.U8();
            if (ng < 8) throw new InvalidDataException("header has " + ng + " globals, needs 8");
            byte[] g = r.Bytes(ng);
            r.Utf8 = g[0] == 1;
            int addUv = g[1];
            for (int i = 2; i < 8; i++)
                if (g[i] != 1 && g[i] != 2 && g[i] != 4) throw new InvalidDataException("index size " + g[i] + " in header");
            int vSize = g[2], tSize = g[3], bSize = g[5];     // material, morph, rigid body: later sections
            string modelName = r.Text();
            r.Text(); r.Text(); r.Text();          // universal name, comments

            r.Sec = "vertices";
            int vc = r.Count(37 + addUv * 16 + bSize);
            var pos = new Vector3[vc];
            var nrm = new Vector3[vc];
            var uv = new Vector2[vc];
            var wts = new BoneWeight[vc];
            for (int i = 0; i < vc; i++)
            {
                pos[i] = r.V3() * Scale;
                nrm[i] = r.V3();
                uv[i] = new Vector2(r.F(), r.F());
                r.Skip(addUv * 16);
                var w = new BoneWeight();
                int kind = r.U8();
                switch (kind)
                {
                    case 0:     // BDEF1
                        w.boneIndex0 = r.Idx(bSize); w.weight0 = 1f;
                        break;
                    case 1:     // BDEF2
                    case 3:     // SDEF: its C/R0/R1 correction vectors are skipped, leaving BDEF2
                        w.boneIndex0 = r.Idx(bSize); w.boneIndex1 = r.Idx(bSize);
                        w.weight0 = r.F(); w.weight1 = 1f - w.weight0;
                        if (kind == 3) r.Skip(36);
                        break;
                    case 2:     // BDEF4
                    case 4:     // QDEF (2.1): same layout, blended linearly here
                        w.boneIndex0 = r.Idx(bSize); w.boneIndex1 = r.Idx(bSize);
                        w.boneIndex2 = r.Idx(bSize); w.boneIndex3 = r.Idx(bSize);
                        w.weight0 = r.F(); w.weight1 = r.F(); w.weight2 = r.F(); w.weight3 = r.F();
                        break;
                    default:
                        throw new InvalidDataException("vertex " + i + " has unknown weight type " + kind);
                }
                wts[i] = w;
                r.F();                                  // edge scale
            }

            r.Sec = "faces";
            int ic = r.Count(vSize);
            var idx = new int[ic];
            for (int i = 0; i < ic; i++)
            {
                idx[i] = r.VIdx(vSize);
                if (idx[i] < 0 || idx[i] >= vc) throw new InvalidDataException("face index " + idx[i] + " out of range (" + vc + " vertices)");
            }

            r.Sec = "textures";
            var texPaths = new string[r.Count(4)];
            for (int i = 0; i < texPaths.Length; i++) texPaths[i] = r.Text();

            r.Sec = "materials";
            var model = new RawModel { Format = "pmx" };
            int nm = r.Count(84 + 2 * tSize);
            var matFaces = new int[nm];
            // Texture table entry -> RawModel texture; -2 means not tried yet. A failure stays -1,
            // so each texture is read and logged once however many materials use it.
            var texOf = new int[texPaths.Length];
            for (int i = 0; i < texOf.Length; i++) texOf[i] = -2;
            for (int i = 0; i < nm; i++)
            {
                var mat = new RMat();
                string jp = r.Text(), en = r.Text();
                mat.Name = jp.Length > 0 ? jp : (en.Length > 0 ? en : "mat" + i);
                mat.Color = new Color(r.F(), r.F(), r.F(), r.F());
                if (mat.Color.a < 1f) mat.AlphaMode = "BLEND";
                r.Skip(12 + 4 + 12);                    // specular, strength, ambient
                int flags = r.U8();
                mat.DoubleSided = (flags & 0x01) != 0;  // "no culling"
                r.Skip(16 + 4);                         // edge colour and size
                int tex = r.Idx(tSize);
                r.Idx(tSize);                           // sphere map: RMat has one texture only
                r.U8();                                 // sphere blend mode
                if (r.U8() == 0) r.Idx(tSize); else r.U8();   // toon: own texture or shared 0..9
                r.Text();                               // memo
                matFaces[i] = r.I32();
                if (tex >= 0 && tex < texPaths.Length)
                {
                    if (texOf[tex] == -2) texOf[tex] = LoadTex(model, baseDir, texPaths[tex], log);
                    mat.Tex = texOf[tex];
                }
                model.AddMat(mat);
            }

            r.Sec = "bones";
            int nb = r.Count(8 + 12 + bSize + 4 + 2 + bSize);
            var boneName = new string[nb];
            var bonePos = new Vector3[nb];
            var boneParent = new int[nb];
            for (int i = 0; i < nb; i++)
            {
                string jp = r.Text(), en = r.Text();
                boneName[i] = jp.Length > 0 ? jp : en;
                bonePos[i] = r.V3() * Scale;
                boneParent[i] = r.Idx(bSize);
                r.I32();                                // deform layer
                int flags = r.U8() | (r.U8() << 8);
                if ((flags & 0x0001) != 0) r.Idx(bSize); else r.V3();        // tail: bone or offset
                if ((flags & 0x0300) != 0) { r.Idx(bSize); r.F(); }         // inherited rotation/move
                if ((flags & 0x0400) != 0) r.V3();                            // fixed axis
                if ((flags & 0x0800) != 0) { r.V3(); r.V3(); }                // local axes
                if ((flags & 0x2000) != 0) r.I32();                           // external parent key
                if ((flags & 0x0020) != 0)                                    // IK
                {
                    r.Idx(bSize); r.I32(); r.F();
                    int links = r.Count(bSize + 1);
                    for (int k = 0; k < links; k++)
                    {
                        r.Idx(bSize);
                        if (r.U8() != 0) { r.V3(); r.V3(); }
                    }
                }
            }

            // Bones become nodes, parents first: a parent may come later in the file, so each pass
            // adds the bones whose parent is already a node. When a pass adds none (a parent
            // cycle), the first bone left becomes a root.
            var nodeOf = new int[nb];
            for (int i = 0; i < nb; i++) nodeOf[i] = -1;
            int placed = 0;
            void Place(int i)
            {
                int p = boneParent[i];
                int pn = p >= 0 && p < nb ? nodeOf[p] : -1;
                nodeOf[i] = model.AddNode(boneName[i], pn);
                model.Nodes[nodeOf[i]].Pos = pn < 0 ? bonePos[i] : bonePos[i] - bonePos[p];
                placed++;
            }
            while (placed < nb)
            {
                int before = placed;
                for (int i = 0; i < nb; i++)
                {
                    int p = boneParent[i];
                    if (nodeOf[i] < 0 && (p < 0 || p >= nb || nodeOf[p] >= 0)) Place(i);
                }
                if (placed == before) Place(Array.IndexOf(nodeOf, -1));
            }

            // One primitive per material, each with its own vertices. Its Joints are all bones in
            // file order, so a weight's slot is its bone index.
            var mesh = new RMesh { Name = modelName.Length > 0 ? modelName : "pmx" };
            var local = new int[vc];
            int start = 0, tris = 0;
            for (int mi = 0; mi < nm; mi++)
            {
                int cnt = matFaces[mi];
                if (cnt < 0 || start + cnt > ic) throw new InvalidDataException("material " + mi + " uses indices " + start + ".." + (start + cnt) + " of " + ic);
                for (int i = 0; i < vc; i++) local[i] = -1;
                var pp = new List<Vector3>(); var pn = new List<Vector3>(); var pu = new List<Vector2>();
                var pw = new List<BoneWeight>(); var tri = new List<int>();
                for (int i = start; i + 2 < start + cnt; i += 3)
                {
                    // a, c, b: the reversed order
                    tri.Add(Local(idx[i], local, pos, nrm, uv, wts, nb, pp, pn, pu, pw));
                    tri.Add(Local(idx[i + 2], local, pos, nrm, uv, wts, nb, pp, pn, pu, pw));
                    tri.Add(Local(idx[i + 1], local, pos, nrm, uv, wts, nb, pp, pn, pu, pw));
                }
                start += cnt;
                if (tri.Count == 0) continue;
                tris += tri.Count / 3;
                var prim = new RPrim { Pos = pp.ToArray(), Nrm = pn.ToArray(), Uv = pu.ToArray(), Tri = tri.ToArray(), Mat = mi };
                if (nb > 0) { prim.Weights = pw.ToArray(); prim.Joints = (int[])nodeOf.Clone(); }
                mesh.Prims.Add(prim);
            }
            if (mesh.Prims.Count == 0) { log("[pmx] no triangles (" + vc + " vertices, " + ic + " indices, " + nm + " materials)"); return null; }
            int meshNode = model.AddNode(mesh.Name, -1);
            model.Nodes[meshNode].Mesh = model.AddMesh(mesh);
            // MMD models face -Z; the avatar turns them half around.
            model.SpecYaw = 180f;

            float lo = float.MaxValue, hi = float.MinValue;
            for (int i = 0; i < vc; i++) { if (pos[i].y < lo) lo = pos[i].y; if (pos[i].y > hi) hi = pos[i].y; }
            log("[pmx] ok: ver=" + version.ToString("0.0", CultureInfo.InvariantCulture) + " enc=" + (r.Utf8 ? "utf8" : "utf16")
                + " v=" + vc + " tri=" + tris + " mat=" + nm + " tex=" + model.Texes.Count + " bone=" + nb
                + " prims=" + mesh.Prims.Count + " height=" + (vc > 0 ? hi - lo : 0).ToString("F2", CultureInfo.InvariantCulture) + "m");
            return model;
        }

        // The primitive's index for file vertex v, copying it in on first use. Weights on a bone
        // index outside the bone list drop to 0.
        private static int Local(int v, int[] local, Vector3[] pos, Vector3[] nrm, Vector2[] uv, BoneWeight[] wts, int nb,
            List<Vector3> pp, List<Vector3> pn, List<Vector2> pu, List<BoneWeight> pw)
        {
            if (local[v] >= 0) return local[v];
            local[v] = pp.Count;
            pp.Add(pos[v]); pn.Add(nrm[v]); pu.Add(uv[v]);
            BoneWeight w = wts[v];
            if (w.boneIndex0 < 0 || w.boneIndex0 >= nb) { w.boneIndex0 = 0; w.weight0 = 0; }
            if (w.boneIndex1 < 0 || w.boneIndex1 >= nb) { w.boneIndex1 = 0; w.weight1 = 0; }
            if (w.boneIndex2 < 0 || w.boneIndex2 >= nb) { w.boneIndex2 = 0; w.weight2 = 0; }
            if (w.boneIndex3 < 0 || w.boneIndex3 >= nb) { w.boneIndex3 = 0; w.weight3 = 0; }
            pw.Add(w);
            return local[v];
        }

        private static int LoadTex(RawModel model, string baseDir, string rel, Action<string> log)
        {
            string path = ObjReader.ResolveFile(baseDir, rel);
            if (path == null) { log("[pmx] texture not found: " + rel); return -1; }
            byte[] data = null;
            try
            {
                data = TexCodec.ToPngOrJpeg(File.ReadAllBytes(path));
                if (data == null) log("[pmx] texture is not png/jpeg/tga/bmp: " + rel);
            }
            catch (Exception e)
            {
                log("[pmx] texture read failed " + rel + ": " + e.Message);
            }
            if (data == null) return -1;
            return model.AddTex(new RTex { Name = Path.GetFileNameWithoutExtension(path), Data = data });
        }

        // Little-endian cursor over the file; running past the end throws with the section name.
        private sealed class Rd
        {
            public readonly byte[] B;
            public int P;
            public string Sec = "";
            public bool Utf8;
            public Rd(byte[] b) { B = b; }

            private void Need(int n)
            {
                if (n < 0 || P + n > B.Length)
                    throw new EndOfStreamException("file cut short in " + Sec + " at byte " + P + " of " + B.Length);
            }

            public int U8() { Need(1); return B[P++]; }
            public byte[] Bytes(int n) { Need(n); var a = new byte[n]; Buffer.BlockCopy(B, P, a, 0, n); P += n; return a; }
            public void Skip(int n) { Need(n); P += n; }
            public int I32() { Need(4); int v = BitConverter.ToInt32(B, P); P += 4; return v; }
            public float F() { Need(4); float v = BitConverter.ToSingle(B, P); P += 4; return v; }
            public Vector3 V3() { return new Vector3(F(), F(), F()); }

            /// <summary>
            /// An element count, checked against the bytes left (each element takes at least
            /// minEach), so a corrupt count fails here instead of allocating.
            /// </summary>
            public int Count(int minEach)
            {
                int n = I32();
                if (n < 0 || (long)n * minEach > B.Length - P)
                    throw new EndOfStreamException("file cut short in " + Sec + ": " + n + " entries do not fit in the " + (B.Length - P) + " bytes left");
                return n;
            }

            public string Text()
            {
                int n = I32();
                Need(n);
                string s = Utf8 ? Encoding.UTF8.GetString(B, P, n) : Encoding.Unicode.GetString(B, P, n);
                P += n;
                return s;
            }

            /// <summary>
            /// Texture, material and bone indices: signed, -1 for none.
            /// </summary>
            public int Idx(int size)
            {
                Need(size);
                int v = size == 1 ? (sbyte)B[P] : size == 2 ? BitConverter.ToInt16(B, P) : BitConverter.ToInt32(B, P);
                P += size;
                return v;
            }

            /// <summary>
            /// Vertex indices: unsigned for sizes 1 and 2, signed for 4.
            /// </summary>
            public int VIdx(int size)
            {
                Need(size);
                int v = size == 1 ? B[P] : size == 2 ? BitConverter.ToUInt16(B, P) : BitConverter.ToInt32(B, P);
                P += size;
                return v;
            }
        }
    }
}

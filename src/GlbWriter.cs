/*
 * Converts a RawModel into a single binary glTF (GLB) byte array. Write first gathers the skin
 * joints, then emits mesh attribute and index data, nodes, the scene root list, one shared skin,
 * textures and materials. Every binary block is appended to a shared Bin through AddView and
 * AddAccessor, which return the indices the JSON refers to. The JSON text is built by
 * concatenation, with F and Q formatting numbers and names, then packed with the binary buffer
 * into the GLB header and two chunks. Z coordinates are mirrored on output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace PeakSkin
{
    internal static class GlbWriter
    {
        /// <summary>
        /// Number format for JSON floats: up to nine fractional digits with trailing zeros dropped,
        /// so 1.5f prints as 1.5 and 2f as 2.
        /// </summary>
        const string Num = "0.#########";

        /// <summary>
        /// Returns the GLB bytes, or null after logging when the model is null or has no meshes.
        /// Meshes, nodes and materials keep their model indices in the output; textures are
        /// renumbered when some are skipped.
        /// </summary>
        public static byte[] Write(RawModel m, Action<string> log)
        {
            // A null log becomes a no-op, so later calls need no null checks.
            if (log == null) log = a => { };
            if (m == null || m.Meshes.Count == 0) { log.Invoke("[glb] nothing to write (no meshes)"); return null; }

            // jointOf maps a model node index to its slot in the single output skin; joints lists
            // those nodes in first-seen order, so joints[jointOf[n]] == n.
            var jointOf  = new Dictionary<int, int>();
            var joints   = new List<int>();
            bool hasSkin = false;
            // skinnedMesh marks meshes with at least one skinned primitive; node output uses it to
            // decide which mesh nodes reference the skin.
            var skinnedMesh = new bool[m.Meshes.Count];
            for (int mi = 0; mi < m.Meshes.Count; mi++)
            {
                var me = m.Meshes[mi];
                for (int pi = 0; pi < me.Prims.Count; pi++)
                {
                    var rp = me.Prims[pi];
                    // A primitive counts as skinned only when it has weights and a non-empty joint
                    // list.
                    if (rp == null || rp.Weights == null || rp.Joints == null || rp.Joints.Length == 0) continue;
                    hasSkin = true;
                    skinnedMesh[mi] = true;
                    for (int j = 0; j < rp.Joints.Length; j++)
                    {
                        int n = rp.Joints[j];
                        // Out-of-range node indices and nodes that already have a slot are
                        // skipped, so a bone shared by several primitives appears once in the
                        // skin.
                        if (n < 0 || n >= m.Nodes.Count || jointOf.ContainsKey(n)) continue;
                        jointOf[n] = joints.Count;
                        joints.Add(n);
                    }
                }
            }

            var bin         = new Bin();
            var accessors   = new List<string>();
            var bufferViews = new List<string>();
            var meshJson    = new List<string>();

            for (int mi = 0; mi < m.Meshes.Count; mi++)
            {
                var me = m.Meshes[mi];
                var prims = new List<string>();
                for (int pi = 0; pi < me.Prims.Count; pi++)
                {
                    var rp = me.Prims[pi];
                    // Primitives without positions are dropped, so prims may end up empty.
                    if (rp == null || rp.Pos == null || rp.Pos.Length == 0) continue;
                    int n = rp.Pos.Length;
                    var attrs = new List<string>();

                    // Twelve bytes per vertex: three floats.
                    byte[] pb = new byte[n * 12];
                    float minx = float.MaxValue, miny = float.MaxValue, minz = float.MaxValue;
                    float maxx = float.MinValue, maxy = float.MinValue, maxz = float.MinValue;
                    for (int i = 0; i < n; i++)
                    {
                        // Z is negated when writing positions, the same mirror applied to normals,
                        // node translations and rotations below.
                        var p = new Vector3(rp.Pos[i].x, rp.Pos[i].y, -rp.Pos[i].z);
                        PutF(pb, i * 12, p.x); PutF(pb, i * 12 + 4, p.y); PutF(pb, i * 12 + 8, p.z);
                        if (p.x < minx) minx = p.x; if (p.x > maxx) maxx = p.x;
                        if (p.y < miny) miny = p.y; if (p.y > maxy) maxy = p.y;
                        if (p.z < minz) minz = p.z; if (p.z > maxz) maxz = p.z;
                    }
                    // POSITION is the only accessor given min and max, and they are taken from the
                    // mirrored values.
                    int posAcc = AddAccessor(bin, accessors, bufferViews, pb, 5126, "VEC3", n,
                        "[" + F(minx) + "," + F(miny) + "," + F(minz) + "]",
                        "[" + F(maxx) + "," + F(maxy) + "," + F(maxz) + "]");
                    attrs.Add("\"POSITION\":" + posAcc);

                    // Normals and UVs are written only when their array length matches the
                    // position count; otherwise the attribute is left out.
                    if (rp.Nrm != null && rp.Nrm.Length == n)
                    {
                        byte[] nb = new byte[n * 12];
                        for (int i = 0; i < n; i++)
                        {
                            var v = new Vector3(rp.Nrm[i].x, rp.Nrm[i].y, -rp.Nrm[i].z);
                            PutF(nb, i * 12, v.x); PutF(nb, i * 12 + 4, v.y); PutF(nb, i * 12 + 8, v.z);
                        }
                        int nrmAcc = AddAccessor(bin, accessors, bufferViews, nb, 5126, "VEC3", n, null, null);
                        attrs.Add("\"NORMAL\":" + nrmAcc);
                    }

                    if (rp.Uv != null && rp.Uv.Length == n)
                    {
                        byte[] ub = new byte[n * 8];
                        // UVs are copied as is, with no change to the v axis.
                        for (int i = 0; i < n; i++) { PutF(ub, i * 8, rp.Uv[i].x); PutF(ub, i * 8 + 4, rp.Uv[i].y); }
                        int uvAcc = AddAccessor(bin, accessors, bufferViews, ub, 5126, "VEC2", n, null, null);
                        attrs.Add("\"TEXCOORD_0\":" + uvAcc);
                    }

                    // Joint indices go out as four 16-bit values per vertex (8 bytes), and weights
                    // as four floats (16 bytes).
                    if (rp.Weights != null && rp.Weights.Length == n && rp.Joints != null && rp.Joints.Length > 0)
                    {
                        byte[] jb = new byte[n * 8];
                        byte[] wb = new byte[n * 16];
                        for (int i = 0; i < n; i++)
                        {
                            var w = rp.Weights[i];
                            // Each bone index is local to this primitive's Joints array; MapJoint
                            // turns it into the skin slot of the node it names.
                            int j0 = MapJoint(jointOf, rp, w.boneIndex0);
                            int j1 = MapJoint(jointOf, rp, w.boneIndex1);
                            int j2 = MapJoint(jointOf, rp, w.boneIndex2);
                            int j3 = MapJoint(jointOf, rp, w.boneIndex3);
                            PutU16(jb, i * 8, j0); PutU16(jb, i * 8 + 2, j1); PutU16(jb, i * 8 + 4, j2); PutU16(jb, i * 8 + 6, j3);

                            // Negative weights are clamped to zero and the rest are scaled to sum
                            // to 1, e.g. 0.5, 0.5, 0.5, -0.2 become 1/3, 1/3, 1/3, 0. If the sum
                            // is near zero, the whole weight goes to the first joint.
                            float a0 = Mathf.Max(0f, w.weight0), a1 = Mathf.Max(0f, w.weight1);
                            float a2 = Mathf.Max(0f, w.weight2), a3 = Mathf.Max(0f, w.weight3);
                            float sum = a0 + a1 + a2 + a3;
                            if (sum <= 1e-6f) { a0 = 1f; a1 = a2 = a3 = 0f; }
                            else { a0 /= sum; a1 /= sum; a2 /= sum; a3 /= sum; }
                            PutF(wb, i * 16, a0); PutF(wb, i * 16 + 4, a1); PutF(wb, i * 16 + 8, a2); PutF(wb, i * 16 + 12, a3);
                        }
                        int jAcc = AddAccessor(bin, accessors, bufferViews, jb, 5123, "VEC4", n, null, null);
                        int wAcc = AddAccessor(bin, accessors, bufferViews, wb, 5126, "VEC4", n, null, null);
                        attrs.Add("\"JOINTS_0\":" + jAcc);
                        attrs.Add("\"WEIGHTS_0\":" + wAcc);
                    }

                    // Without at least three indices, vertices are drawn as a plain list of whole
                    // triangles, e.g. n = 7 gives indices 0 to 5 and the seventh vertex goes
                    // unused.
                    int[] ti = rp.Tri;
                    if (ti == null || ti.Length < 3)
                    {
                        int whole = (n / 3) * 3;
                        if (whole <= 0) continue;
                        ti = new int[whole];
                        for (int i = 0; i < whole; i++) ti[i] = i;
                    }
                    // A trailing partial triangle is dropped, e.g. 8 indices keep 6.
                    int icount = (ti.Length / 3) * 3;
                    if (icount <= 0) continue;
                    byte[] ib = new byte[icount * 4];
                    for (int i = 0; i < icount; i++)
                    {
                        int ix = ti[i];
                        // An index outside the vertex range is redirected to vertex 0.
                        if (ix < 0 || ix >= n) ix = 0;
                        PutU32(ib, i * 4, (uint)ix);
                    }
                    // Indices are stored as 32-bit unsigned integers.
                    int iAcc = AddAccessor(bin, accessors, bufferViews, ib, 5125, "SCALAR", icount, null, null);
                    int mat = rp.Mat;

                    var pj = new StringBuilder();
                    pj.Append("{\"attributes\":{").Append(string.Join(",", attrs.ToArray())).Append("}");
                    pj.Append(",\"indices\":").Append(iAcc);
                    // Mode 4 is a triangle list.
                    pj.Append(",\"mode\":4");
                    // The material is attached only when its index exists in the model's material
                    // list.
                    if (mat >= 0 && mat < m.Mats.Count) pj.Append(",\"material\":").Append(mat);
                    pj.Append("}");
                    prims.Add(pj.ToString());
                }
                // Every mesh adds exactly one entry, even with no primitives, so meshJson indices
                // stay equal to the model mesh indices that nodes refer to.
                if (prims.Count == 0)
                    meshJson.Add("{\"name\":" + Q(me.Name) + ",\"primitives\":[]}");
                else
                    meshJson.Add("{\"name\":" + Q(me.Name) + ",\"primitives\":[" + string.Join(",", prims.ToArray()) + "]}");
            }

            var nodeJson = new List<string>();
            for (int i = 0; i < m.Nodes.Count; i++)
            {
                var nd = m.Nodes[i];
                var sb = new StringBuilder();
                sb.Append("{\"name\":").Append(Q(nd.Name));
                // Default transform parts are omitted. Translation mirrors z, rotation negates x
                // and y (the quaternion form of that mirror), and scale is unchanged.
                if (nd.Pos != Vector3.zero) sb.Append(",\"translation\":[").Append(Arr3(nd.Pos.x, nd.Pos.y, -nd.Pos.z)).Append("]");
                if (nd.Rot != Quaternion.identity) sb.Append(",\"rotation\":[").Append(Arr4(-nd.Rot.x, -nd.Rot.y, nd.Rot.z, nd.Rot.w)).Append("]");
                if (nd.Scale != Vector3.one) sb.Append(",\"scale\":[").Append(Arr3(nd.Scale.x, nd.Scale.y, nd.Scale.z)).Append("]");
                if (nd.Children.Count > 0)
                {
                    var l = new List<string>();
                    for (int c = 0; c < nd.Children.Count; c++)
                    {
                        int ch = nd.Children[c];
                        // Child indices outside the node list are dropped.
                        if (ch >= 0 && ch < m.Nodes.Count) l.Add(ch.ToString(CultureInfo.InvariantCulture));
                    }
                    if (l.Count > 0) sb.Append(",\"children\":[").Append(string.Join(",", l.ToArray())).Append("]");
                }
                // nd.Mesh is checked against meshJson.Count, which equals m.Meshes.Count, so the
                // skinnedMesh lookup stays in range.
                if (nd.Mesh >= 0 && nd.Mesh < meshJson.Count)
                {
                    sb.Append(",\"mesh\":").Append(nd.Mesh);
                    // A mesh node gets skin 0 when the skin is written and its own primitives are
                    // skinned.
                    if (hasSkin && joints.Count > 0 && skinnedMesh[nd.Mesh])
                        sb.Append(",\"skin\":0");
                }
                sb.Append("}");
                nodeJson.Add(sb.ToString());
            }

            // Scene roots list the valid Roots first, in order and without duplicates, then every
            // node with a negative Parent not already added. E.g. Roots = [2, 2] with node 0
            // parentless gives [2, 0].
            var scene = new List<string>();
            var seen = new bool[m.Nodes.Count];
            for (int i = 0; i < m.Roots.Count; i++)
            {
                int r = m.Roots[i];
                if (r >= 0 && r < m.Nodes.Count && !seen[r]) { seen[r] = true; scene.Add(r.ToString(CultureInfo.InvariantCulture)); }
            }
            for (int i = 0; i < m.Nodes.Count; i++)
                if (m.Nodes[i].Parent < 0 && !seen[i]) { seen[i] = true; scene.Add(i.ToString(CultureInfo.InvariantCulture)); }

            var skinJson = new List<string>();
            if (hasSkin && joints.Count > 0)
            {
                // Sixty-four bytes per joint, one 4x4 float matrix. Each inverse bind matrix is
                // the inverse of the joint node's current world matrix, so the model's present
                // pose serves as the bind pose.
                byte[] ibm = new byte[joints.Count * 64];
                for (int j = 0; j < joints.Count; j++)
                {
                    var inv = Glb.FlipZ(RawModel.Inv(m.WorldMatrix(joints[j])));
                    // The first index varies fastest, so under a [row, column] indexer each group
                    // of four floats is one column, the column-major order glTF uses for MAT4.
                    for (int r = 0; r < 4; r++)
                        for (int c = 0; c < 4; c++)
                            PutF(ibm, j * 64 + (r * 4 + c) * 4, inv[c, r]);
                }
                int acc = AddAccessor(bin, accessors, bufferViews, ibm, 5126, "MAT4", joints.Count, null, null);
                var jl = new List<string>();
                for (int j = 0; j < joints.Count; j++) jl.Add(joints[j].ToString(CultureInfo.InvariantCulture));
                skinJson.Add("{\"joints\":[" + string.Join(",", jl.ToArray()) + "],\"inverseBindMatrices\":" + acc + "}");
            }

            var imgJson = new List<string>();
            var sampJson = new List<string>();
            var texJson = new List<string>();
            // texIndex maps a model texture to its output texture index, or -1 when skipped. Each
            // kept texture adds one image, one sampler and one texture, so the three lists stay
            // the same length.
            var texIndex = new int[m.Texes.Count];
            for (int i = 0; i < m.Texes.Count; i++)
            {
                texIndex[i] = -1;
                var t = m.Texes[i];
                // Texture data shorter than 12 bytes is skipped without a log entry.
                if (t == null || t.Data == null || t.Data.Length < 12) continue;
                string mime = ImageMime(t.Data);
                if (mime == null) { log.Invoke("[glb] texture " + t.Name + " is not png/jpeg, skipped"); continue; }
                // Image bytes are stored whole in the buffer, with no accessor.
                int view = AddView(bin, bufferViews, t.Data, 0);
                imgJson.Add("{\"name\":" + Q(t.Name) + ",\"bufferView\":" + view + ",\"mimeType\":\"" + mime + "\"}");
                // Clamp selects clamp-to-edge wrapping, otherwise repeat; the filters are linear
                // magnification and linear mipmapped minification.
                int wrap = t.Clamp ? 33071 : 10497;
                sampJson.Add("{\"magFilter\":9729,\"minFilter\":9987,\"wrapS\":" + wrap + ",\"wrapT\":" + wrap + "}");
                texJson.Add("{\"sampler\":" + (sampJson.Count - 1) + ",\"source\":" + (imgJson.Count - 1) + "}");
                texIndex[i] = texJson.Count - 1;
            }

            var matJson = new List<string>();
            bool unlit = false;
            for (int i = 0; i < m.Mats.Count; i++)
            {
                // A null material slot gets default RMat values, so material indices still line up
                // with primitives.
                var mt = m.Mats[i] ?? new RMat();
                var sb = new StringBuilder();
                sb.Append("{\"name\":").Append(Q(mt.Name));
                sb.Append(",\"pbrMetallicRoughness\":{\"baseColorFactor\":[")
                  .Append(Arr3(mt.Color.r, mt.Color.g, mt.Color.b)).Append(",").Append(F(mt.Color.a)).Append("]");
                // A material that points at a missing or skipped texture simply gets no
                // baseColorTexture.
                int ti = (mt.Tex >= 0 && mt.Tex < texIndex.Length) ? texIndex[mt.Tex] : -1;
                if (ti >= 0) sb.Append(",\"baseColorTexture\":{\"index\":").Append(ti).Append("}");
                // Metallic 0 and roughness 1 are fixed for every material.
                sb.Append(",\"metallicFactor\":0,\"roughnessFactor\":1}");
                // Alpha mode is upper-cased; empty means OPAQUE, which is not written. alphaCutoff
                // is written only for MASK.
                string mode = string.IsNullOrEmpty(mt.AlphaMode) ? "OPAQUE" : mt.AlphaMode.ToUpperInvariant();
                if (mode != "OPAQUE") sb.Append(",\"alphaMode\":\"").Append(mode).Append("\"");
                if (mode == "MASK") sb.Append(",\"alphaCutoff\":").Append(F(mt.AlphaCutoff));
                if (mt.DoubleSided) sb.Append(",\"doubleSided\":true");
                // Any unlit material causes the extension to be listed once in extensionsUsed
                // below.
                if (mt.Unlit) { unlit = true; sb.Append(",\"extensions\":{\"KHR_materials_unlit\":{}}"); }
                sb.Append("}");
                matJson.Add(sb.ToString());
            }

            var json = new StringBuilder();
            json.Append("{\"asset\":{\"version\":\"2.0\",\"generator\":\"PeakSkin\"}");
            if (unlit) json.Append(",\"extensionsUsed\":[\"KHR_materials_unlit\"]");
            json.Append(",\"scene\":0,\"scenes\":[{\"nodes\":[").Append(string.Join(",", scene.ToArray())).Append("]}]");
            json.Append(",\"nodes\":[").Append(string.Join(",", nodeJson.ToArray())).Append("]");
            json.Append(",\"meshes\":[").Append(string.Join(",", meshJson.ToArray())).Append("]");
            // Optional arrays are left out when empty; accessors, bufferViews and buffers always
            // appear.
            if (matJson.Count > 0) json.Append(",\"materials\":[").Append(string.Join(",", matJson.ToArray())).Append("]");
            if (texJson.Count > 0)
            {
                json.Append(",\"textures\":[").Append(string.Join(",", texJson.ToArray())).Append("]");
                json.Append(",\"samplers\":[").Append(string.Join(",", sampJson.ToArray())).Append("]");
                json.Append(",\"images\":[").Append(string.Join(",", imgJson.ToArray())).Append("]");
            }
            if (skinJson.Count > 0) json.Append(",\"skins\":[").Append(string.Join(",", skinJson.ToArray())).Append("]");
            json.Append(",\"accessors\":[").Append(string.Join(",", accessors.ToArray())).Append("]");
            json.Append(",\"bufferViews\":[").Append(string.Join(",", bufferViews.ToArray())).Append("]");
            // The binary payload is zero-padded to a multiple of four before its length goes into
            // the buffer entry, e.g. 10 bytes gets 2 bytes of padding and 12 gets none.
            int payload = bin.D.Count;
            int binPad = (4 - (payload & 3)) & 3;
            while (binPad-- > 0) bin.D.Add(0);
            json.Append(",\"buffers\":[{\"byteLength\":").Append(bin.D.Count).Append("}]}");

            byte[] jsonBytes = Encoding.UTF8.GetBytes(json.ToString());
            // The JSON chunk is padded with spaces to a four-byte boundary, e.g. 101 bytes becomes
            // 104.
            int jsonPad = (4 - (jsonBytes.Length & 3)) & 3;
            int jsonChunk = jsonBytes.Length + jsonPad;
            // Total size is the 12-byte header, the 8-byte JSON chunk header, the JSON, the 8-byte
            // binary chunk header and the binary data.
            int total = 12 + 8 + jsonChunk + 8 + bin.D.Count;
            var glb = new byte[total];
            // The header holds the magic, container version 2 and the total length, followed by
            // the JSON chunk's length and type.
            PutU32(glb, 0, 0x46546C67u);
            PutU32(glb, 4, 2u);
            PutU32(glb, 8, (uint)total);
            PutU32(glb, 12, (uint)jsonChunk);
            PutU32(glb, 16, 0x4E4F534Au);
            System.Buffer.BlockCopy(jsonBytes, 0, glb, 20, jsonBytes.Length);
            for (int i = 0; i < jsonPad; i++) glb[20 + jsonBytes.Length + i] = 0x20;
            // The binary chunk follows the padded JSON, with its own length and type words.
            int binStart = 20 + jsonChunk;
            PutU32(glb, binStart, (uint)bin.D.Count);
            PutU32(glb, binStart + 4, 0x004E4942u);
            bin.D.CopyTo(0, glb, binStart + 8, bin.D.Count);

            log.Invoke("[glb] nodes=" + m.Nodes.Count + " meshes=" + meshJson.Count +
                " mats=" + matJson.Count + " tex=" + texJson.Count +
                " skins=" + skinJson.Count + " joints=" + joints.Count + " bytes=" + total);
            return glb;
        }

        /// <summary>
        /// Maps a primitive-local bone index to a skin slot; an index outside rp.Joints, or a node
        /// without a slot, falls back to slot 0.
        /// </summary>
        static int MapJoint(Dictionary<int, int> jointOf, RPrim rp, int boneIndex)
        {
            if (boneIndex < 0 || boneIndex >= rp.Joints.Length) return 0;
            int modelBone = rp.Joints[boneIndex];
            int slot;
            return jointOf.TryGetValue(modelBone, out slot) ? slot : 0;
        }

        /// <summary>
        /// Appends data at the next four-byte-aligned offset and records a buffer view over it,
        /// returning the view index. Callers here pass stride 0, so no byteStride is written.
        /// </summary>
        static int AddView(Bin bin, List<string> views, byte[] data, int stride)
        {
            int off = bin.Align4();
            bin.D.AddRange(data);
            var s = new StringBuilder();
            s.Append("{\"buffer\":0,\"byteOffset\":").Append(off).Append(",\"byteLength\":").Append(data.Length);
            if (stride > 0) s.Append(",\"byteStride\":").Append(stride);
            s.Append("}");
            views.Add(s.ToString());
            return views.Count - 1;
        }

        /// <summary>
        /// Stores data in its own view and adds an accessor of count elements over it, returning
        /// the accessor index. min and max are raw JSON array text or null.
        /// </summary>
        static int AddAccessor(Bin bin, List<string> accessors, List<string> views,
            byte[] data, int componentType, string type, int count, string min, string max)
        {
            int view = AddView(bin, views, data, 0);
            var s = new StringBuilder();
            s.Append("{\"bufferView\":").Append(view).Append(",\"componentType\":").Append(componentType);
            s.Append(",\"count\":").Append(count).Append(",\"type\":\"").Append(type).Append("\"");
            if (min != null) s.Append(",\"min\":").Append(min);
            if (max != null) s.Append(",\"max\":").Append(max);
            s.Append("}");
            accessors.Add(s.ToString());
            return accessors.Count - 1;
        }

        /// <summary>
        /// Recognises PNG by its first four signature bytes and JPEG by its first two; anything
        /// else returns null, and the texture is skipped.
        /// </summary>
        static string ImageMime(byte[] b)
        {
            if (b.Length > 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return "image/png";
            if (b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8) return "image/jpeg";
            return null;
        }

        /// <summary>
        /// NaN and infinities become 0, since JSON has no literal for them; the invariant culture
        /// keeps '.' as the decimal separator.
        /// </summary>
        static string F(float v)
        {
            if (float.IsNaN(v) || float.IsInfinity(v)) v = 0f;
            return v.ToString(Num, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Quotes a JSON string, escaping quote and backslash and replacing control characters with
        /// a space; null becomes an empty string.
        /// </summary>
        static string Q(string s)
        {
            if (s == null) s = "";
            var b = new StringBuilder(s.Length + 2);
            b.Append('"');
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '"' || c == '\\') b.Append('\\').Append(c);
                else if (c < 0x20) b.Append(' ');
                else b.Append(c);
            }
            b.Append('"');
            return b.ToString();
        }

        static string Arr3(float a, float b, float c) { return F(a) + "," + F(b) + "," + F(c); }
        static string Arr4(float a, float b, float c, float d) { return F(a) + "," + F(b) + "," + F(c) + "," + F(d); }

        /// <summary>
        /// PutU16 and PutU32 write little-endian explicitly; PutF copies the bytes that
        /// BitConverter gives on the running machine.
        /// </summary>
        static void PutF(byte[] d, int o, float v) { var t = BitConverter.GetBytes(v); d[o] = t[0]; d[o + 1] = t[1]; d[o + 2] = t[2]; d[o + 3] = t[3]; }
        static void PutU16(byte[] d, int o, int v) { d[o] = (byte)(v & 0xFF); d[o + 1] = (byte)((v >> 8) & 0xFF); }
        static void PutU32(byte[] d, int o, uint v) { d[o] = (byte)(v & 0xFF); d[o + 1] = (byte)((v >> 8) & 0xFF); d[o + 2] = (byte)((v >> 16) & 0xFF); d[o + 3] = (byte)((v >> 24) & 0xFF); }

        /// <summary>
        /// Growable byte buffer that becomes the single GLB binary buffer; offsets into D are byte
        /// offsets in that buffer.
        /// </summary>
        private sealed class Bin
        {
            /// <summary>
            /// A starting capacity of 1 MiB only; the list grows past it.
            /// </summary>
            public readonly List<byte> D = new List<byte>(1 << 20);

            /// <summary>
            /// Pads with zeros to a multiple of four and returns the new length as the next write
            /// offset.
            /// </summary>
            public int Align4()
            {
                while ((D.Count & 3) != 0) D.Add(0);
                return D.Count;
            }
        }
    }
}

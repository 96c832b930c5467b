/*
 * Converts Wavefront OBJ text, plus any .mtl files it references, into a RawModel with one mesh,
 * one node, and the materials and textures its faces use. Read wraps ReadObj, which walks the text
 * line by line. It collects v/vt/vn statements into file-wide pools, loads mtl files on mtllib,
 * and switches the current Prim on usemtl; each face is fan-triangulated and its corners are
 * deduplicated per Prim through Vtx. A material is built the first time its usemtl name is seen,
 * so an mtllib must come before the usemtl lines that rely on it. After the scan, accumulated
 * normals are normalized and each Prim that has triangles becomes an RPrim.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace PeakSkin
{
    // ------------------------------------------------------------------
    // ObjReader: Wavefront OBJ (+ .mtl) -> RawModel.
    //
    // Positions and normals are mirrored on Z into the game's frame; V is
    // turned to glTF's top-left origin (1 - v). Faces are fan-triangulated and split into one
    // primitive per usemtl group.
    //
    // .mtl: newmtl/Kd/d/Tr/illum/map_Kd are honored; everything else is
    // accepted and ignored. A missing map_Kd keeps the Kd color.
    // ------------------------------------------------------------------
    internal static class ObjReader
    {
        /// <summary>
        /// When true, each fan triangle is stored as (a, c, b) instead of (a, b, c), flipping its
        /// facing.
        /// </summary>
        private static readonly bool ReverseWinding;

        // A complete (pos/uv/nrm) corner key. Corners of one primitive are
        // deduplicated through this map.
        private readonly struct Corner : IEquatable<Corner>
        {
            /// <summary>
            /// V is a 0-based position index; T and N are 0-based uv and normal indices, or -1 when
            /// the face corner gave none, so a corner with a uv and one without stay distinct.
            /// </summary>
            public readonly int V, T, N;
            public Corner(int v, int t, int n) { V = v; T = t; N = n; }
            public bool Equals(Corner o) { return V == o.V && T == o.T && N == o.N; }
            public override bool Equals(object o) { return o is Corner && Equals((Corner)o); }
            /// <summary>
            /// Mixes the three indices by multiplying each by a different large constant and
            /// XOR-ing; Equals still compares all three fields, so a hash collision only costs an
            /// extra comparison.
            /// </summary>
            public override int GetHashCode() { return (V * 73856093) ^ (T * 19349663) ^ (N * 83492791); }
        }

        // One mesh primitive per usemtl group.
        private sealed class Prim
        {
            /// <summary>
            /// The usemtl name exactly as written, or "" for faces that come before any usemtl.
            /// </summary>
            public string MatName = "";
            /// <summary>
            /// Index into the model's material list, set by MatFor when GetPrim creates this Prim.
            /// </summary>
            public int Mat = -1;
            /// <summary>
            /// Pos, Nrm, Uv and AutoN are parallel lists with one entry per unique corner; Tri
            /// holds index triples into them.
            /// </summary>
            public readonly List<Vector3> Pos = new List<Vector3>();
            public readonly List<Vector3> Nrm = new List<Vector3>();
            public readonly List<Vector2> Uv = new List<Vector2>();
            public readonly List<int> Tri = new List<int>();
            // per corner: 1 if its normal is accumulated from the faces
            public readonly List<byte> AutoN = new List<byte>();
            /// <summary>
            /// Maps a (v, t, n) triple to its corner index, so repeated corners share one vertex
            /// inside this Prim; separate Prims never share vertices.
            /// </summary>
            public readonly Dictionary<Corner, int> Map = new Dictionary<Corner, int>();
        }

        /// <summary>
        /// Settings from one newmtl block; the defaults (white Kd, alpha 1, illum 2, no map) apply
        /// to whatever the block leaves out.
        /// </summary>
        private sealed class Mtl
        {
            public string Name = "";
            public Color Kd = Color.white;
            public float Alpha = 1.0f; // d, Tr folded together
            public int Illum = 2;
            /// <summary>
            /// The map_Kd file name after MapPath strips its options; null when the block has no
            /// map_Kd.
            /// </summary>
            public string MapKd;
        }

        /// <summary>
        /// Returns null on any failure: both ReadObj's own rejections and any exception thrown
        /// while parsing, which is logged with its message.
        /// </summary>
        public static RawModel Read(byte[] objBytes, string baseDir, Action<string> log)
        {
            // A null logger becomes a no-op, so the rest of the reader can call log
            // unconditionally.
            if (log == null) log = s => { };
            try
            {
                return ReadObj(objBytes, baseDir, log);
            }
            catch (Exception e)
            {
                log("[obj] parse failed: " + e.Message);
                return null;
            }
        }

        // ---- vector math ----

        private static Vector3 Cross3(Vector3 a, Vector3 b)
        {
            // Right-handed cross product; for two triangle edges its length is twice the
            // triangle's area, so larger faces weigh more when normals are summed.
            return new Vector3(
                a.y * b.z - a.z * b.y,
                a.z * b.x - a.x * b.z,
                a.x * b.y - a.y * b.x);
        }

        /// <summary>
        /// Returns the unit vector; a length of 1e-10 or less, such as the summed normal of a
        /// degenerate triangle, falls back to (0, 1, 0).
        /// </summary>
        private static Vector3 NormalizeOrUp(Vector3 v)
        {
            float len = (float)Math.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
            if (len <= 1e-10f) return Vector3.up;
            float inv = 1f / len;
            return new Vector3(v.x * inv, v.y * inv, v.z * inv);
        }

        // ---- OBJ reader ----

        private static RawModel ReadObj(byte[] objBytes, string baseDir, Action<string> log)
        {
            // Inputs under 8 bytes are rejected before any text check.
            if (objBytes == null || objBytes.Length < 8)
            {
                log("[obj] empty or too small: " + (objBytes == null ? 0 : objBytes.Length) + " bytes");
                return null;
            }
            // Normal OBJs are plain text. A NUL byte early on means this is
            // actually a binary file wearing an .obj name.
            int probe = Math.Min(objBytes.Length, 8192);
            // Only the first 8192 bytes are scanned; a single NUL among them rejects the whole
            // file.
            int nuls = 0;
            for (int i = 0; i < probe; i++) if (objBytes[i] == 0) { nuls++; }
            if (nuls > 0)
            {
                log("[obj] not a text OBJ: " + nuls + " NUL bytes in the first " + probe + " bytes");
                return null;
            }
            // A UTF-8 byte-order mark is not part of the first statement.
            string text = Encoding.UTF8.GetString(objBytes).TrimStart('\uFEFF');
            // pos, uvs and nrms are file-wide pools in file order that face references index into;
            // each Prim copies the values it uses out of them.
            var model = new RawModel { Format = "obj" };
            var pos = new List<Vector3>(4096);
            var uvs = new List<Vector2>(4096);
            var nrms = new List<Vector3>(4096);
            var prims = new List<Prim>();
            // Prim and material lookups are ordinal, while mtl definitions, loaded mtl paths and
            // textures ignore case, so usemtl "Skin" and "skin" make two Prims and two materials
            // that both use the same mtl definition.
            var primByName = new Dictionary<string, Prim>(StringComparer.Ordinal);
            var matIndex = new Dictionary<string, int>(StringComparer.Ordinal);
            var mtlDefs = new Dictionary<string, Mtl>(StringComparer.OrdinalIgnoreCase);
            var mtlLoaded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var texIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // One Prim per usemtl name; a later usemtl with the same name appends faces to the
            // existing Prim instead of starting a new one.
            Prim GetPrim(string name)
            {
                Prim p;
                if (primByName.TryGetValue(name, out p)) return p;
                p = new Prim { MatName = name, Mat = MatFor(name) };
                primByName[name] = p;
                prims.Add(p);
                return p;
            }
            int MatFor(string name)
            {
                int got;
                if (matIndex.TryGetValue(name, out got)) return got;
                Mtl m;
                // Builds one RMat per name and caches it. A defined name takes Kd with the d/Tr
                // alpha, becomes Unlit for illum 0 or 1, and uses BLEND below alpha 0.999, for
                // example d 0.5; an undefined name gets a default RMat.
                var mm = new RMat { Name = name.Length > 0 ? name : "default" };
                if (mtlDefs.TryGetValue(name, out m))
                {
                    mm.Color = new Color(m.Kd.r, m.Kd.g, m.Kd.b, m.Alpha);
                    mm.Unlit = m.Illum <= 1;
                    if (m.Alpha < 0.999f) mm.AlphaMode = "BLEND";
                    if (!string.IsNullOrEmpty(m.MapKd)) mm.Tex = TexFor(m.MapKd);
                }
                else if (name.Length > 0)
                {
                    log("[obj] material '" + name + "' is not defined in any mtl, using a default");
                }
                got = model.AddMat(mm);
                matIndex[name] = got;
                return got;
            }
            int TexFor(string rel)
            {
                // The resolved path is the cache key, and failures are cached as -1 too, so a
                // missing or unreadable texture is tried and logged only once.
                string path = ResolveFile(baseDir, rel);
                if (path == null) { log("[obj] map_Kd not found: " + rel); return -1; }
                int got;
                if (texIndex.TryGetValue(path, out got)) return got;
                byte[] data = null;
                try
                {
                    data = TexCodec.ToPngOrJpeg(File.ReadAllBytes(path));
                    if (data == null) log("[obj] texture is not png/jpeg/tga/bmp: " + Path.GetFileName(path));
                }
                catch (Exception e)
                {
                    log("[obj] texture read failed " + Path.GetFileName(path) + ": " + e.Message);
                }
                if (data == null) { texIndex[path] = -1; return -1; }
                got = model.AddTex(new RTex { Name = Path.GetFileNameWithoutExtension(path), Data = data });
                texIndex[path] = got;
                return got;
            }
            // Returns false when the file cannot be found or read, and true when it is parsed now
            // or was parsed earlier.
            bool LoadMtl(string rel)
            {
                string path = ResolveFile(baseDir, rel);
                if (path == null) return false;
                // The path is marked before reading, so after a failed read later calls return
                // true without trying again.
                if (!mtlLoaded.Add(path)) return true; // already parsed
                string mtext;
                try { mtext = File.ReadAllText(path); }
                catch (Exception e) { log("[obj] mtl read failed " + Path.GetFileName(path) + ": " + e.Message); return false; }
                int before = mtlDefs.Count;
                ParseMtl(mtext, mtlDefs);
                log("[obj] mtl " + Path.GetFileName(path) + ": " + (mtlDefs.Count - before) + " materials");
                return true;
            }

            // skipped and badLines count every rejected face or short statement, but only the
            // first eight of each are logged.
            int faces = 0, tris = 0, skipped = 0, badLines = 0;
            string title = null;
            // Corner buffers reused across faces: they first hold raw OBJ references, then are
            // rewritten in place as 0-based indices; they double in size past 16 corners.
            int[] fv = new int[16], ft = new int[16], fn = new int[16];
            Prim cur = null;
            int n = text.Length;
            int lineNo = 0;
            int pos0 = 0;
            while (pos0 < n)
            {
                // Each line is the range [ls, le) without its '\n' and trailing '\r'; the last
                // line may have no '\n'.
                int nl = text.IndexOf('\n', pos0);
                if (nl < 0) nl = n;
                int nextLine = nl + 1;
                int ls = pos0;
                int le = nl;
                pos0 = nextLine;
                lineNo++;
                if (le > ls && text[le - 1] == '\r') le--;
                int i = ls;
                while (i < le && (text[i] == ' ' || text[i] == '\t')) i++;
                if (i >= le) continue;
                char c0 = text[i];
                if (c0 == '#') continue;
                if (c0 == 'v')
                {
                    // exact tokens: "v" / "vt" / "vn"
                    if (IsKw(text, i, le, "v"))
                    {
                        int q = i + 1;
                        float x, y, z;
                        // Positions are stored unmirrored here; Vtx negates Z when it copies a
                        // position into a Prim.
                        if (Num(text, ref q, le, out x) && Num(text, ref q, le, out y) && Num(text, ref q, le, out z))
                            pos.Add(new Vector3(x, y, z));
                        else if (badLines++ < 8) log("[obj] line " + lineNo + ": short v statement");
                    }
                    else if (IsKw(text, i, le, "vt"))
                    {
                        // V is flipped as it is read, for example "vt 0.25 0.75" is stored as
                        // (0.25, 0.25).
                        int q = i + 2;
                        float u, v;
                        if (Num(text, ref q, le, out u) && Num(text, ref q, le, out v))
                            uvs.Add(new Vector2(u, 1f - v));
                        else if (badLines++ < 8) log("[obj] line " + lineNo + ": short vt statement");
                    }
                    else if (IsKw(text, i, le, "vn"))
                    {
                        int q = i + 2;
                        float x, y, z;
                        if (Num(text, ref q, le, out x) && Num(text, ref q, le, out y) && Num(text, ref q, le, out z))
                            nrms.Add(new Vector3(x, y, z));
                        else if (badLines++ < 8) log("[obj] line " + lineNo + ": short vn statement");
                    }
                }
                else if (c0 == 'f')
                {
                    // Only an exact "f" token counts, so words such as "fo" are ignored.
                    if (!IsKw(text, i, le, "f")) continue;
                    // face corners with 1-based (possibly negative) raws
                    int k = 0;
                    // Each corner is v, v/t, v//n or v/t/n; a missing part reads as 0, meaning
                    // absent, and reading stops at the first token that does not start with an
                    // integer.
                    int q = i + 1;
                    while (true)
                    {
                        q = SkipSpace(text, q, le);
                        if (q >= le) break;
                        int v;
                        if (!ReadInt(text, ref q, le, out v)) break;
                        int t = 0, nn = 0;
                        if (q < le && text[q] == '/')
                        {
                            q++;
                            if (!ReadInt(text, ref q, le, out t)) t = 0;
                            if (q < le && text[q] == '/')
                            {
                                q++;
                                if (!ReadInt(text, ref q, le, out nn)) nn = 0;
                            }
                        }
                        if (k == fv.Length)
                        {
                            int nc = k * 2;
                            Array.Resize(ref fv, nc); Array.Resize(ref ft, nc); Array.Resize(ref fn, nc);
                        }
                        fv[k] = v; ft[k] = t; fn[k] = nn;
                        k++;
                    }
                    // Fewer than three corners cannot form a triangle, so the line is dropped.
                    if (k < 3)
                    {
                        if (skipped++ < 8) log("[obj] line " + lineNo + ": face with " + k + " corners, skipped");
                        continue;
                    }
                    // resolve negative / out-of-range raw indices to 0-based
                    bool ok = true;
                    for (int j = 0; j < k; j++)
                    {
                        // With 10 positions, raw 3 becomes 2, raw -1 becomes 9, and raw 0 or 11 is
                        // out of range; a single bad corner rejects the whole face.
                        int v = fv[j] < 0 ? pos.Count + fv[j] : fv[j] - 1;
                        if (v < 0 || v >= pos.Count) { ok = false; break; }
                        int t = -1;
                        if (ft[j] != 0)
                        {
                            t = ft[j] < 0 ? uvs.Count + ft[j] : ft[j] - 1;
                            if (t < 0 || t >= uvs.Count) { ok = false; break; }
                        }
                        int nr = -1;
                        if (fn[j] != 0)
                        {
                            nr = fn[j] < 0 ? nrms.Count + fn[j] : fn[j] - 1;
                            if (nr < 0 || nr >= nrms.Count) { ok = false; break; }
                        }
                        fv[j] = v; ft[j] = t; fn[j] = nr;
                    }
                    if (!ok)
                    {
                        if (skipped++ < 8) log("[obj] line " + lineNo + ": index out of range, face skipped");
                        continue;
                    }
                    // Faces before any usemtl go to the Prim named "", which MatFor turns into a
                    // material called "default".
                    if (cur == null) cur = GetPrim(""); // default group before any usemtl
                    faces++;
                    // triangle fan: (v0, vj, vj+1) for j in 1..n-2
                    for (int j = 1; j + 1 < k; j++)
                    {
                        // A quad with corners 0..3 yields (0,1,2) and (0,2,3); corner 0 is looked
                        // up each time, but deduplication returns the same index.
                        int ia = Vtx(cur, fv[0], ft[0], fn[0], pos, uvs, nrms);
                        int ib = Vtx(cur, fv[j], ft[j], fn[j], pos, uvs, nrms);
                        int ic = Vtx(cur, fv[j + 1], ft[j + 1], fn[j + 1], pos, uvs, nrms);
                        if (ReverseWinding) { cur.Tri.Add(ia); cur.Tri.Add(ic); cur.Tri.Add(ib); }
                        else { cur.Tri.Add(ia); cur.Tri.Add(ib); cur.Tri.Add(ic); }
                        tris++;
                        // flat geometric normal for corners without a vn ref
                        Vector3 g = Cross3(pos[fv[j]] - pos[fv[0]], pos[fv[j + 1]] - pos[fv[0]]);
                        g = new Vector3(g.x, g.y, -g.z);
                        Accum(cur, ia, g); Accum(cur, ib, g); Accum(cur, ic, g);
                    }
                }
                else if (c0 == 'u')
                {
                    // exact token: "usemtl"
                    if (!IsKw(text, i, le, "usemtl")) continue;
                    // The rest of the line, trimmed, is the name, so names with inner spaces are
                    // kept; a bare "usemtl" selects the same "" Prim as the default group.
                    cur = GetPrim(Trim(text, i + 6, le));
                }
                else if (c0 == 'm')
                {
                    if (!IsKw(text, i, le, "mtllib")) continue;
                    // the rest of the line is tried as one file name first;
                    // if that fails, every token is loaded on its own
                    string rel = Trim(text, i + 6, le);
                    if (rel.Length == 0) continue;
                    // For "mtllib a.mtl b.mtl", the whole string is tried first; when no such file
                    // exists, a.mtl and b.mtl are loaded separately, while a single file name
                    // containing a space still loads as one.
                    if (!LoadMtl(rel))
                    {
                        int q = i + 6;
                        while (q < le)
                        {
                            q = SkipSpace(text, q, le);
                            int s = q;
                            while (q < le && text[q] != ' ' && text[q] != '\t') q++;
                            if (q > s) LoadMtl(text.Substring(s, q - s));
                        }
                    }
                }
                else if (c0 == 'o' || c0 == 'g')
                {
                    // o and g statements do not split the geometry; only the first non-empty name
                    // is kept, and it names both the mesh and the node.
                    if (!IsKw(text, i, le, "o") && !IsKw(text, i, le, "g")) continue;
                    string nm = Trim(text, i + 1, le);
                    if (title == null && nm.Length > 0) title = nm;
                }
            }
            // Fails when no positions were read or no face passed the index checks.
            if (pos.Count == 0 || faces == 0)
            {
                log("[obj] no geometry: positions=" + pos.Count + " faces=" + faces);
                return null;
            }
            var mesh = new RMesh { Name = title ?? "obj" };
            foreach (var pr in prims)
            {
                // A Prim without triangles, such as a usemtl with no faces after it, is dropped
                // here, but its material was already added to the model by MatFor.
                if (pr.Tri.Count == 0) continue;
                // Summed normals are normalized only here, after every face has contributed, so a
                // corner shared by several faces gets a smooth average.
                for (int i = 0; i < pr.Nrm.Count; i++)
                    if (pr.AutoN[i] != 0) pr.Nrm[i] = NormalizeOrUp(pr.Nrm[i]);
                mesh.Prims.Add(new RPrim
                {
                    Pos = pr.Pos.ToArray(),
                    Nrm = pr.Nrm.ToArray(),
                    Uv = pr.Uv.ToArray(),
                    Tri = pr.Tri.ToArray(),
                    Mat = pr.Mat
                });
            }
            // Reached only if every Prim with faces ended up with no triangles.
            if (mesh.Prims.Count == 0) { log("[obj] no triangles after triangulation (" + faces + " faces)"); return null; }
            string nodeName = title ?? "obj";
            // The single mesh is attached to one node created with the title as its name.
            int meshIdx = model.AddMesh(mesh);
            int nodeIdx = model.AddNode(nodeName, -1);
            model.Nodes[nodeIdx].Mesh = meshIdx;
            model.SpecYaw = 0f;
            log("[obj] parsed: pos=" + pos.Count + " uv=" + uvs.Count + " nrm=" + nrms.Count +
                " faces=" + faces + " tris=" + tris + " prims=" + mesh.Prims.Count +
                " mats=" + model.Mats.Count + " texes=" + model.Texes.Count +
                (skipped > 0 ? " skippedFaces=" + skipped : "") +
                (badLines > 0 ? " badLines=" + badLines : ""));
            return model;
        }

        // accumulate a flat geometric face normal onto an auto-normal corner
        private static void Accum(Prim p, int idx, Vector3 g)
        {
            // Corners that took their normal from a vn (AutoN 0) keep it unchanged.
            if (p.AutoN[idx] != 0) p.Nrm[idx] = p.Nrm[idx] + g;
        }

        // Corners are deduplicated by their (v, t, n) triple within one
        // primitive.
        private static int Vtx(Prim p, int v, int t, int n, List<Vector3> pos, List<Vector2> uvs, List<Vector3> nrms)
        {
            // Returns the existing index for a triple already seen in this Prim. Otherwise it
            // appends the Z-mirrored position, the uv or (0, 0), and either the mirrored,
            // normalized vn with AutoN 0 or a zero normal with AutoN 1 that Accum sums later.
            var key = new Corner(v, t, n);
            int got;
            if (p.Map.TryGetValue(key, out got)) return got;
            got = p.Pos.Count;
            Vector3 pp = pos[v];
            p.Pos.Add(new Vector3(pp.x, pp.y, -pp.z));
            p.Uv.Add(t >= 0 ? uvs[t] : Vector2.zero);
            if (n >= 0)
            {
                Vector3 nn = nrms[n];
                nn = new Vector3(nn.x, nn.y, -nn.z);
                p.Nrm.Add(NormalizeOrUp(nn));
                p.AutoN.Add(0);
            }
            else
            {
                p.Nrm.Add(Vector3.zero);
                p.AutoN.Add(1);
            }
            p.Map[key] = got;
            return got;
        }

        // ---- .mtl text ----

        private static void ParseMtl(string text, Dictionary<string, Mtl> defs)
        {
            // Lines before the first newmtl, or after a newmtl with no name, are ignored because
            // cur is null.
            Mtl cur = null;
            int n = text.Length;
            int pos = 0;
            while (pos < n)
            {
                int nl = text.IndexOf('\n', pos);
                if (nl < 0) nl = n;
                int nextLine = nl + 1;
                int ls = pos;
                int le = nl;
                pos = nextLine;
                if (le > ls && text[le - 1] == '\r') le--;
                int i = ls;
                while (i < le && (text[i] == ' ' || text[i] == '\t')) i++;
                if (i >= le || text[i] == '#') continue;
                char c0 = text[i];
                if (c0 == 'n' && IsKw(text, i, le, "newmtl"))
                {
                    string nm = Trim(text, i + 6, le);
                    if (nm.Length == 0) { cur = null; continue; }
                    cur = new Mtl { Name = nm };
                    // A later newmtl with the same name, ignoring case, replaces the earlier one,
                    // even one from another mtl file, since all files share defs.
                    defs[nm] = cur;
                    continue;
                }
                if (cur == null) continue;
                if (c0 == 'K' && IsKw(text, i, le, "Kd"))
                {
                    int q = i + 2;
                    float r, g, b;
                    // Kd needs three numbers; with fewer, the previous color is kept.
                    if (Num(text, ref q, le, out r) && Num(text, ref q, le, out g) && Num(text, ref q, le, out b))
                        cur.Kd = new Color(r, g, b, 1.0f);
                }
                else if (c0 == 'd' && IsKw(text, i, le, "d"))
                {
                    // An optional -halo flag is skipped, and the value is clamped: d 1.4 gives 1
                    // and d -0.2 gives 0. d and Tr write the same Alpha, so whichever comes last
                    // in the block wins.
                    int q = SkipSpace(text, i + 1, le);
                    if (IsKw(text, q, le, "-halo")) q += 5;
                    float d;
                    if (Num(text, ref q, le, out d)) cur.Alpha = d < 0 ? 0 : (d > 1 ? 1 : d);
                }
                else if (c0 == 'T' && IsKw(text, i, le, "Tr"))
                {
                    int q = i + 2;
                    float t;
                    // Tr is inverted after clamping, for example Tr 0.25 gives alpha 0.75.
                    if (Num(text, ref q, le, out t)) cur.Alpha = 1.0f - (t < 0 ? 0 : (t > 1 ? 1 : t));
                }
                else if (c0 == 'i' && IsKw(text, i, le, "illum"))
                {
                    int q = i + 5;
                    int ill;
                    if (ReadInt(text, ref q, le, out ill)) cur.Illum = ill;
                }
                else if (c0 == 'm' && IsKw(text, i, le, "map_Kd"))
                {
                    cur.MapKd = MapPath(text, i + 6, le);
                }
                // all other statements are accepted and ignored
            }
        }

        // map_Kd [options] filename: -s/-o/-t take 3 numbers, -mm takes 2,
        // any other option takes 1.
        private static string MapPath(string s, int i, int e)
        {
            // For "-s 1 1 1 -bm 0.5 tex.png", -s takes three numbers and -bm one, leaving
            // "tex.png"; for "-clamp on tex.png", the word "on" is taken as -clamp's value.
            int q = SkipSpace(s, i, e);
            int guard = 0;
            // At most 24 options are stripped; any further option words stay in the returned name.
            while (q < e && s[q] == '-' && guard++ < 24)
            {
                int s0 = q;
                while (q < e && s[q] != ' ' && s[q] != '\t') q++;
                string opt = s.Substring(s0, q - s0).ToLowerInvariant();
                q = SkipSpace(s, q, e);
                int want;
                switch (opt)
                {
                    case "-mm": want = 2; break;
                    case "-s": case "-o": case "-t": want = 3; break;
                    default: want = 1; break;
                }
                int taken = 0;
                while (taken < want)
                {
                    int w0 = q;
                    int w1 = q;
                    while (w1 < e && s[w1] != ' ' && s[w1] != '\t') w1++;
                    // The range ran out before the option had all its values.
                    if (w1 == w0) break;
                    if (IsNumeric(s, w0, w1)) { q = SkipSpace(s, w1, e); taken++; continue; }
                    // a non-numeric word right after the option is its value
                    if (taken == 0) q = SkipSpace(s, w1, e);
                    break;
                }
            }
            string rest = Trim(s, q, e);
            // When stripping options leaves nothing, the whole trimmed text after map_Kd is
            // returned as the name.
            return rest.Length > 0 ? rest : Trim(s, i, e);
        }

        // ---- path resolving ----

        // relative to the model file (also for the PMX and .blend readers),
        // tolerating / and \ as separators, with a case-insensitive file name
        // fallback (filenames in models are frequently mis-cased).
        internal static string ResolveFile(string baseDir, string rel)
        {
            // Quotes and surrounding spaces are trimmed, and both separators are normalized. A
            // candidate is accepted only if it exists, allowing a case-folded match, and lies
            // under baseDir; otherwise the bare file name is tried in baseDir, so
            // "C:\tex\skin.png" can resolve to baseDir/skin.png. Any exception gives null.
            if (string.IsNullOrEmpty(rel)) return null;
            string r = rel.Trim().Trim('"');
            if (r.Length == 0) return null;
            try
            {
                r = r.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
                string p = Path.IsPathRooted(r) ? r : Path.Combine(baseDir ?? "", r);
                string hit = ExistOrCaseFold(p);
                if (hit != null && IsUnderBase(baseDir, hit)) return hit;
                string name = Path.GetFileName(r);
                if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(baseDir))
                {
                    hit = ExistOrCaseFold(Path.Combine(baseDir, name));
                    if (hit != null && IsUnderBase(baseDir, hit)) return hit;
                }
            }
            catch { }
            return null;
        }

        // true if path lies inside the model folder (the working directory
        // when no folder is given)
        private static bool IsUnderBase(string baseDir, string path)
        {
            // A trailing separator is added so that a base of "models" does not accept a path
            // inside "models2".
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                root += Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            // Case is ignored only where the separator is a backslash.
            StringComparison cmp = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return full.StartsWith(root, cmp);
        }

        /// <summary>
        /// Returns the path as given if it exists; otherwise returns the first file in its
        /// directory whose name matches ignoring case, in Directory.GetFiles order, or null if the
        /// directory is missing.
        /// </summary>
        private static string ExistOrCaseFold(string p)
        {
            try
            {
                if (File.Exists(p)) return p;
                string dir = Path.GetDirectoryName(p);
                string name = Path.GetFileName(p);
                if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(name) || !Directory.Exists(dir)) return null;
                string[] all = Directory.GetFiles(dir);
                for (int i = 0; i < all.Length; i++)
                    if (string.Equals(Path.GetFileName(all[i]), name, StringComparison.OrdinalIgnoreCase)) return all[i];
            }
            catch { }
            return null;
        }

        // ---- hand-rolled token reads over a string range [i, e) ----
        // Culture-invariant: numbers are parsed by hand.

        // exact keyword at i, followed by a space, a tab or the end of range
        private static bool IsKw(string s, int i, int e, string kw)
        {
            // "vt 0 0" fails for "v" because the character after the "v" is 't', not a space, a
            // tab or the end of the range.
            int k = kw.Length;
            if (e - i < k) return false;
            if (e - i > k && s[i + k] != ' ' && s[i + k] != '\t') return false;
            return string.CompareOrdinal(s, i, kw, 0, k) == 0;
        }

        private static int SkipSpace(string s, int i, int e)
        {
            while (i < e && (s[i] == ' ' || s[i] == '\t')) i++;
            return i;
        }

        // [i, e) without leading/trailing spaces and tabs
        private static string Trim(string s, int i, int e)
        {
            i = SkipSpace(s, i, e);
            while (e > i && (s[e - 1] == ' ' || s[e - 1] == '\t' || s[e - 1] == '\r')) e--;
            return i < e ? s.Substring(i, e - i) : "";
        }

        /// <summary>
        /// True for any run of digits, '.', '+', '-', 'e' and 'E' that contains at least one digit:
        /// "1e-3" passes, while "-" and "on" fail.
        /// </summary>
        private static bool IsNumeric(string s, int i, int e)
        {
            if (i >= e) return false;
            bool any = false;
            for (int k = i; k < e; k++)
            {
                char ch = s[k];
                if (ch >= '0' && ch <= '9') { any = true; continue; }
                if (ch != '.' && ch != '-' && ch != '+' && ch != 'e' && ch != 'E') return false;
            }
            return any;
        }

        // float: [-+] digits [. digits] [eE [-+] digits]
        private static bool Num(string s, ref int i, int e, out float v)
        {
            // "1.5e-2" gives 0.015. In "1e", the 'e' is left unconsumed and the value is 1.
            // Exponent digits stop growing once the value reaches 1000, so huge exponents end up
            // as infinity or zero instead of overflowing an int.
            v = 0;
            i = SkipSpace(s, i, e);
            if (i >= e) return false;
            int start = i;
            bool neg = false;
            char c = s[i];
            if (c == '-') { neg = true; i++; }
            else if (c == '+') { i++; }
            double mant = 0;
            bool got = false;
            while (i < e)
            {
                c = s[i];
                if (c < '0' || c > '9') break;
                mant = mant * 10 + (c - '0');
                i++;
                got = true;
            }
            if (i < e && s[i] == '.')
            {
                i++;
                double f = 0.1;
                while (i < e)
                {
                    c = s[i];
                    if (c < '0' || c > '9') break;
                    mant += (c - '0') * f;
                    f *= 0.1;
                    i++;
                    got = true;
                }
            }
            // Without any digit, such as "." or "-", the position goes back to where the token
            // began.
            if (!got) { i = start; return false; }
            if (i < e && (s[i] == 'e' || s[i] == 'E'))
            {
                int save = i;
                i++;
                int expSign = 1;
                if (i < e && (s[i] == '-' || s[i] == '+'))
                {
                    if (s[i] == '-') expSign = -1;
                    i++;
                }
                int exp = 0;
                bool eg = false;
                while (i < e)
                {
                    c = s[i];
                    if (c < '0' || c > '9') break;
                    if (exp < 1000) exp = exp * 10 + (c - '0');
                    i++;
                    eg = true;
                }
                if (eg) mant *= Math.Pow(10, expSign * exp);
                else i = save;
            }
            v = (float)(neg ? -mant : mant);
            return true;
        }

        // Integer index token (face corners). Saturates at int.MaxValue so
        // 32-bit overflow can't wrap into a valid-looking index.
        private static bool ReadInt(string s, ref int i, int e, out int v)
        {
            // Unlike Num, a failed read leaves i after any spaces and sign it consumed.
            v = 0;
            i = SkipSpace(s, i, e);
            if (i >= e) return false;
            bool neg = false;
            char c = s[i];
            if (c == '-') { neg = true; i++; }
            else if (c == '+') { i++; }
            long acc = 0;
            bool got = false;
            while (i < e)
            {
                c = s[i];
                if (c < '0' || c > '9') break;
                acc = acc * 10 + (c - '0');
                if (acc > int.MaxValue) acc = int.MaxValue;
                i++;
                got = true;
            }
            if (!got) return false;
            // A saturated negative gives -int.MaxValue, which the face code then rejects as out of
            // range.
            v = neg ? (int)-acc : (int)acc;
            return true;
        }
    }
}

/*
 * Turns an already-parsed glTF/VRM (JSON root plus binary chunk) into an inactive Unity object
 * hierarchy described by a VrmModel. Build first creates one Transform per glTF node, links
 * parents and applies each node's local transform. It then makes one Unity Mesh per primitive with
 * BuildMesh and attaches either a SkinnedMeshRenderer, when the node has a valid skin, or a
 * MeshFilter and MeshRenderer. A single MaterialFactory per Build call caches materials by
 * material index and textures by texture index, so primitives that share a material share one
 * Material. The vertical extent of every built mesh, in the root's space, becomes MinY, MaxY and
 * Height; PickShader separately chooses the shader handed to Build.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PeakSkin
{
    /// <summary>One loaded VRM model.</summary>
    internal sealed class VrmModel
    {
        /// <summary>
        /// Created inactive by Build; every node without a glTF parent hangs directly under it.
        /// </summary>
        public GameObject Root;
        public Transform[] Nodes;       // glTF node index -> Transform
        public string[] Names;          // glTF node index -> node name
        /// <summary>
        /// Height keeps 1.8 only until Build overwrites it with the measured extent or its own 1.8
        /// fallback.
        /// </summary>
        public float MinY, MaxY, Height = 1.8f;
        /// <summary>
        /// Holds only skinned renderers; unskinned primitives get a MeshRenderer that is not
        /// recorded here.
        /// </summary>
        public readonly List<SkinnedMeshRenderer> Smrs = new List<SkinnedMeshRenderer>();
        public UnityEngine.Shader UsedShader;      // for logging which pipeline we ended up on
        public float SpecYaw;

        /// <summary>
        /// Linear, exact-match search over Names; with duplicate node names the lowest index wins,
        /// and -1 means no match or Names was never set.
        /// </summary>
        public int IndexOf(string nodeName)
        {
            if (Names == null) return -1;
            for (int i = 0; i < Names.Length; i++) if (Names[i] == nodeName) return i;
            return -1;
        }
    }

    internal static class VrmFactory
    {
        /// <summary>
        /// Pick a shader that renders this VRM: an override, else the first available common shader, else the game's own,
        /// else Diffuse.
        /// </summary>
        public static UnityEngine.Shader PickShader(string overrideName, UnityEngine.Shader fallback, Action<string> log)
        {
            // A null or empty override skips straight to the preferred list; an override that is
            // not found is logged and also falls through.
            if (!string.IsNullOrEmpty(overrideName))
            {
                var s = UnityEngine.Shader.Find(overrideName);
                if (s != null) { log("[shader] override -> " + overrideName); return s; }
                log("[shader] override not found: " + overrideName);
            }
            string[] preferred =
            {
                "Universal Render Pipeline/Unlit",
                "Universal Render Pipeline/Lit",
                "Universal Render Pipeline/Simple Lit",
                "Unlit/Texture", "Sprites/Default", "Standard",
            };
            // Order matters: the first name Shader.Find resolves wins, so URP shaders are
            // preferred over the built-in ones.
            foreach (var name in preferred)
            {
                var s = UnityEngine.Shader.Find(name);
                if (s != null) { log("[shader] using " + name); return s; }
            }
            if (fallback != null) { log("[shader] falling back to game shader: " + fallback.name); return fallback; }
            log("[shader] nothing found, trying Diffuse");
            // Shader.Find returns null when the shader is absent, so the result can still be null
            // here.
            return UnityEngine.Shader.Find("Diffuse");
        }

        /// <summary>Build renderers from an already-parsed VRM (glTF JSON + BIN).</summary>
        public static VrmModel Build(Glb g, UnityEngine.Shader shader, bool flipV, Action<string> log)
        {
            var m = new VrmModel { UsedShader = shader };
            var root = new GameObject("MelmevikVrm");
            // Deactivating the root before any children exist keeps the whole hierarchy hidden
            // while it is assembled, until a caller activates it.
            root.SetActive(false);
            m.Root = root;

            JNode nodes = g.Root["nodes"];
            int nc = nodes.Count;
            var tr = new Transform[nc];
            var names = new string[nc];
            var hasParent = new bool[nc];
            for (int i = 0; i < nc; i++)
            {
                // Unnamed nodes get their index as a name, e.g. node 7 becomes "n7", so Names and
                // IndexOf always have a value per node.
                string nm = nodes[i].StringOr("name", "n" + i);
                var go = new GameObject(nm);
                tr[i] = go.transform;
                names[i] = nm;
            }
            m.Nodes = tr;
            m.Names = names;

            // Mark which nodes have a parent, then establish parents before any TRS is applied.
            for (int i = 0; i < nc; i++)
            {
                JNode ch = nodes[i]["children"];
                // Out-of-range child indices are ignored here and in the parenting loop below.
                for (int k = 0; k < ch.Count; k++) { int c = ch.IAt(k); if (c >= 0 && c < nc) hasParent[c] = true; }
            }
            for (int i = 0; i < nc; i++)
            {
                JNode ch = nodes[i]["children"];
                for (int k = 0; k < ch.Count; k++)
                {
                    int c = ch.IAt(k);
                    // worldPositionStays is false, so only local values matter; a node listed
                    // under two parents ends up under the later one.
                    if (c >= 0 && c < nc) tr[c].SetParent(tr[i], false);
                }
            }
            for (int i = 0; i < nc; i++)
            {
                // Nodes that no other node lists as a child become direct children of the root.
                if (!hasParent[i]) tr[i].SetParent(root.transform, false);
                ApplyTrs(nodes[i], tr[i]);
            }
            for (int i = 0; i < nc; i++) ApplyTrs(nodes[i], tr[i]);

            var mats = new MaterialFactory(g, shader, log);
            float minY = float.MaxValue, maxY = float.MinValue;

            for (int i = 0; i < nc; i++)
            {
                JNode nd = nodes[i];
                if (!nd.Has("mesh")) continue;
                int meshIndex = nd["mesh"].I;
                JNode meshes = g.Root["meshes"];
                // A bad mesh index is logged and the node is left as an empty transform.
                if (meshIndex < 0 || meshIndex >= meshes.Count) { log("[build] node " + names[i] + " has invalid mesh " + meshIndex); continue; }

                int skinIndex = nd.IntOr("skin", -1);
                JNode mesh = meshes[meshIndex];
                string meshName = mesh.StringOr("name", "mesh" + meshIndex);
                JNode prims = mesh["primitives"];

                Transform[] bones = null;
                Matrix4x4[] bindposes = null;
                Transform rootBone = null;
                // Only a valid skin index yields bones and bindposes; otherwise bones stays null
                // and every primitive of this node takes the unskinned branch.
                if (skinIndex >= 0 && skinIndex < g.Root["skins"].Count)
                {
                    JNode skin = g.Root["skins"][skinIndex];
                    JNode joints = skin["joints"];
                    int jc = joints.Count;
                    bones = new Transform[jc];
                    // Joint indices outside the node range leave a null entry, keeping bone slots
                    // aligned with the vertices' joint indices.
                    for (int k = 0; k < jc; k++) { int ji = joints.IAt(k); bones[k] = (ji >= 0 && ji < nc) ? tr[ji] : null; }
                    int ibm = skin.IntOr("inverseBindMatrices", -1);
                    bindposes = new Matrix4x4[jc];
                    // Without an inverseBindMatrices accessor every bind pose is the identity
                    // matrix.
                    for (int k = 0; k < jc; k++) bindposes[k] = ibm >= 0 ? g.ReadMatrix(ibm, k) : Matrix4x4.identity;
                    int sk = skin.IntOr("skeleton", -1);
                    // Root bone priority: the skin's skeleton node, else the first joint, else the
                    // mesh node itself when the skin has no joints.
                    rootBone = (sk >= 0 && sk < nc) ? tr[sk] : (jc > 0 ? bones[0] : tr[i]);
                }

                for (int pi = 0; pi < prims.Count; pi++)
                {
                    JNode prim = prims[pi];
                    // With several primitives each gets a suffix, e.g. mesh "Body" with 3
                    // primitives yields "Body_0", "Body_1", "Body_2"; a single primitive keeps
                    // "Body".
                    string n = meshName + (prims.Count > 1 ? "_" + pi : "");
                    var me = BuildMesh(g, prim, n, flipV, log);
                    // A primitive without positions or vertices is skipped without a renderer.
                    if (me == null) continue;

                    Transform host = tr[i];
                    // A GameObject can carry only one renderer, so extra primitives each get their
                    // own child object under the node.
                    if (prims.Count > 1)
                    {
                        var sub = new GameObject(n);
                        sub.transform.SetParent(tr[i], false);
                        host = sub.transform;
                    }
                    // A primitive without a material asks for index -1, which MaterialFactory
                    // builds once from defaults and caches.
                    var mat = mats.Build(prim.IntOr("material", -1));

                    if (bones != null && bindposes != null)
                    {
                        me.bindposes = bindposes;   // MUST be set before the SMR; default identity would T-pose the skinning
                        var smr = host.gameObject.AddComponent<SkinnedMeshRenderer>();
                        smr.sharedMesh = me;
                        smr.bones = bones;
                        smr.rootBone = rootBone;
                        // The mesh bounds are in bind pose, so they are used as local bounds and
                        // the renderer is also updated offscreen rather than culled by those
                        // bounds.
                        smr.updateWhenOffscreen = true;
                        smr.localBounds = me.bounds;
                        smr.sharedMaterial = mat;
                        m.Smrs.Add(smr);
                        AccumulateBounds(me.bounds, root.transform, host, ref minY, ref maxY);
                        log("[build] " + n + " verts=" + me.vertexCount + " tris=" + (me.triangles.Length / 3) + " bones=" + bones.Length + " mat=" + (mat != null ? mat.name : "null"));
                    }
                    else
                    {
                        var mf = host.gameObject.AddComponent<MeshFilter>();
                        mf.sharedMesh = me;
                        var mr = host.gameObject.AddComponent<MeshRenderer>();
                        mr.sharedMaterial = mat;
                        AccumulateBounds(me.bounds, root.transform, host, ref minY, ref maxY);
                        log("[build] " + n + " verts=" + me.vertexCount + " (unskinned)");
                    }
                }
            }

            // minY still above maxY means no mesh was built, so a default 0 to 1.8 range is used.
            if (minY > maxY) { minY = 0f; maxY = 1.8f; }
            m.MinY = minY; m.MaxY = maxY; m.Height = maxY - minY;
            // A nearly flat model (under 5 cm tall) falls back to 1.8 so later scaling by Height
            // cannot blow up.
            if (m.Height < 0.05f) m.Height = 1.8f;
            log("[build] model AABB height=" + m.Height.ToString("F3") + " minY=" + minY.ToString("F3") + " maxY=" + maxY.ToString("F3") + " renderers=" + m.Smrs.Count);
            return m;
        }

        /// <summary>
        /// Maps a mesh's bounds from the host's space into the root's local space and widens
        /// minY/maxY by its vertical span. Example: center y 0.9, extents y 0.9, host at the root
        /// with no rotation or scale gives lo 0 and hi 1.8.
        /// </summary>
        private static void AccumulateBounds(Bounds b, Transform root, Transform host, ref float minY, ref float maxY)
        {
            Matrix4x4 toRoot = root.worldToLocalMatrix * host.localToWorldMatrix;
            Vector3 c = toRoot.MultiplyPoint3x4(b.center);
            // MultiplyVector drops translation; Abs keeps the span positive when the host's
            // transform flips the Y axis.
            Vector3 e = toRoot.MultiplyVector(b.extents);
            float ey = UnityEngine.Mathf.Abs(e.y);
            float lo = c.y - ey, hi = c.y + ey;
            if (lo < minY) minY = lo;
            if (hi > maxY) maxY = hi;
        }

        /// <summary>
        /// Sets a node's local transform from translation, rotation and scale, each defaulting to
        /// identity when absent; a matrix with at least 16 entries then overrides all three.
        /// </summary>
        private static void ApplyTrs(JNode nd, Transform t)
        {
            JNode tra = nd["translation"];
            t.localPosition = tra.IsNull ? Vector3.zero : Glb.ToUnityPos(tra.FAt(0), tra.FAt(1), tra.FAt(2));
            JNode rot = nd["rotation"];
            // A rotation with fewer than four components is treated as no rotation rather than
            // read out of range.
            t.localRotation = rot.IsNull || rot.Count < 4 ? Quaternion.identity : Glb.ToUnityQuat(rot.FAt(0), rot.FAt(1), rot.FAt(2), rot.FAt(3));
            JNode sc = nd["scale"];
            t.localScale = sc.IsNull ? Vector3.one : new Vector3(sc.FAt(0), sc.FAt(1), sc.FAt(2));

            JNode mat = nd["matrix"];
            if (!mat.IsNull && mat.Count >= 16)
            {
                var x = new Matrix4x4();
                // glTF stores matrices column-major, so element c*4+r is row r of column c; the
                // translation at entries 12, 13, 14 lands in column 3.
                for (int c = 0; c < 4; c++)
                    for (int r = 0; r < 4; r++)
                        x[r, c] = mat.FAt(c * 4 + r);
                // The converted matrix is decomposed into translation from column 3, rotation, and
                // per-axis scale as the length of each basis column.
                x = Glb.FlipZ(x);
                t.localPosition = new Vector3(x.m03, x.m13, x.m23);
                t.localRotation = Glb.ExtractRotation(x);
                t.localScale = new Vector3(x.GetColumn(0).magnitude, x.GetColumn(1).magnitude, x.GetColumn(2).magnitude);
            }
        }

        /// <summary>
        /// Reads one primitive's accessors into a Unity Mesh, returning null when there are no
        /// positions; normals and UVs are used only when their count equals the vertex count.
        /// </summary>
        private static Mesh BuildMesh(Glb g, JNode prim, string name, bool flipV, Action<string> log)
        {
            JNode attrs = prim["attributes"];
            int posA = attrs.IntOr("POSITION", -1);
            if (posA < 0) { log("[mesh] " + name + ": no POSITION"); return null; }
            int vc = g.Count(posA);
            if (vc <= 0) { log("[mesh] " + name + ": 0 verts"); return null; }

            var verts = new Vector3[vc];
            // Z is negated to go from glTF's right-handed space to Unity's left-handed one;
            // normals below get the same flip, and each triangle's order is reversed so its front
            // (clockwise in Unity) still faces along its normals.
            for (int i = 0; i < vc; i++) verts[i] = new Vector3(g.CompF(posA, i, 0), g.CompF(posA, i, 1), -g.CompF(posA, i, 2));

            int normA = attrs.IntOr("NORMAL", -1);
            Vector3[] normals = null;
            // Without matching normals the mesh gets recalculated normals after triangles are set.
            if (normA >= 0 && g.Count(normA) == vc)
            {
                normals = new Vector3[vc];
                for (int i = 0; i < vc; i++) normals[i] = new Vector3(g.CompF(normA, i, 0), g.CompF(normA, i, 1), -g.CompF(normA, i, 2));
            }

            int uvA = attrs.IntOr("TEXCOORD_0", -1);
            Vector2[] uvs = null;
            if (uvA >= 0 && g.Count(uvA) == vc)
            {
                uvs = new Vector2[vc];
                for (int i = 0; i < vc; i++)
                {
                    float u = g.CompF(uvA, i, 0), v = g.CompF(uvA, i, 1);
                    // glTF: V=0 is the TOP of the image. Unity textures and mesh UVs use V=0 at the BOTTOM.
                    uvs[i] = new Vector2(u, flipV ? 1f - v : v);
                }
            }

            // Bone weights are built only when both JOINTS_0 and WEIGHTS_0 exist; joint values
            // index the skin's joint list, which matches the bones array Build assigns.
            int jointsA = attrs.IntOr("JOINTS_0", -1), weightsA = attrs.IntOr("WEIGHTS_0", -1);
            BoneWeight[] weights = null;
            if (jointsA >= 0 && weightsA >= 0)
            {
                weights = new BoneWeight[vc];
                for (int i = 0; i < vc; i++)
                {
                    int ja = g.CompI(jointsA, i, 0), jb = g.CompI(jointsA, i, 1), jc = g.CompI(jointsA, i, 2), jd = g.CompI(jointsA, i, 3);
                    float wa = g.CompF(weightsA, i, 0), wb = g.CompF(weightsA, i, 1), wc = g.CompF(weightsA, i, 2), wd = g.CompF(weightsA, i, 3);
                    // Example: weights 2, 1, 1, 0 sum to 4 and become 0.5, 0.25, 0.25, 0.
                    float sum = wa + wb + wc + wd;
                    // Renormalize, and give an unweighted vertex full weight on its first joint.
                    if (sum <= 1e-6f) { wa = 1f; wb = 0f; wc = 0f; wd = 0f; jb = jc = jd = ja; }
                    else { wa /= sum; wb /= sum; wc /= sum; wd /= sum; }
                    weights[i] = new BoneWeight
                    {
                        boneIndex0 = ja, weight0 = wa,
                        boneIndex1 = jb, weight1 = wb,
                        boneIndex2 = jc, weight2 = wc,
                        boneIndex3 = jd, weight3 = wd,
                    };
                }
            }

            int indAcc = prim.IntOr("indices", -1);
            int[] tris = null;
            if (indAcc >= 0)
            {
                int ic = g.Count(indAcc);
                // A count that is not a multiple of three is truncated, e.g. 11 indices keep 9 and
                // drop the last two.
                ic -= ic % 3;
                if (ic > 0)
                {
                    tris = new int[ic];
                    // i + 2 - 2*(i % 3) maps positions 0, 1, 2 to indices 2, 1, 0 and 3, 4, 5 to
                    // 5, 4, 3, reversing each triangle's winding to match the negated Z.
                    for (int i = 0; i < ic; i++) tris[i] = g.CompI(indAcc, i + 2 - 2 * (i % 3), 0);
                }
            }

            var me = new Mesh();
            me.name = name;
            // Vertices are assigned before triangles, because Unity checks triangle indices
            // against the current vertex count; past 65535 vertices they need 32-bit indices.
            if (vc > 65535) me.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            me.vertices = verts;
            if (normals != null) me.normals = normals;
            if (uvs != null) me.uv = uvs;
            if (weights != null) me.boneWeights = weights;
            if (tris != null) me.triangles = tris;
            else me.triangles = AutoTris(vc);
            // RecalculateNormals needs the triangles, so it runs only after they are assigned.
            if (normals == null) me.RecalculateNormals();
            me.RecalculateBounds();
            return me;
        }

        private static int[] AutoTris(int vc)
        {
            // Without indices, consecutive vertex triples form triangles, each in reverse order as
            // above; with 10 vertices, vertex 9 is left unused.
            int n = (vc / 3) * 3;
            var t = new int[n];
            for (int i = 0; i < n; i++) t[i] = i + 2 - 2 * (i % 3);
            return t;
        }
    }

    /// <summary>
    /// Created once per Build call; both caches live only as long as that call's factory.
    /// </summary>
    internal sealed class MaterialFactory
    {
        private readonly Glb _g;
        private readonly UnityEngine.Shader _shader;
        private readonly Action<string> _log;
        private readonly Dictionary<int, Texture2D> _tex = new Dictionary<int, Texture2D>();
        private readonly Dictionary<int, Material> _mat = new Dictionary<int, Material>();

        public MaterialFactory(Glb g, UnityEngine.Shader shader, Action<string> log) { _g = g; _shader = shader; _log = log; }

        public Material Build(int matIndex)
        {
            // Every requested index, including -1 and out-of-range ones, is cached after its first
            // build, so repeats return the same Material.
            if (_mat.TryGetValue(matIndex, out var cached)) return cached;

            JNode mats = _g.Root["materials"];
            // An invalid index reads an empty node, giving a white, opaque, single-sided material
            // without texture.
            JNode nd = (matIndex >= 0 && matIndex < mats.Count) ? mats[matIndex] : JNode.Nil;
            JNode pbr = nd["pbrMetallicRoughness"];

            int bct = pbr["baseColorTexture"].IntOr("index", -1);
            Texture2D tex = bct >= 0 ? GetTexture(bct) : null;
            Color color = Color.white;
            JNode fac = pbr["baseColorFactor"];
            // Three components are enough; alpha then defaults to 1.
            if (!fac.IsNull && fac.Count >= 3) color = new Color(fac.FAt(0), fac.FAt(1), fac.FAt(2), fac.Count > 3 ? fac.FAt(3) : 1f);

            // glTF alphaMode: OPAQUE, MASK (discard below alphaCutoff) or BLEND (true transparency).
            string alphaMode = nd.StringOr("alphaMode", "OPAQUE");
            // Mode names compare case-insensitively; anything other than BLEND or MASK is treated
            // as opaque.
            bool blend = string.Equals(alphaMode, "BLEND", StringComparison.OrdinalIgnoreCase);
            bool mask = string.Equals(alphaMode, "MASK", StringComparison.OrdinalIgnoreCase);
            float alphaCutoff = nd.FloatOr("alphaCutoff", 0.5f);
            bool doubleSided = nd.BoolOr("doubleSided", false);

            var mat = new Material(_shader);
            mat.name = "Melmevik_" + (nd.IsNull ? "mat" + matIndex : nd.StringOr("name", "mat" + matIndex));

            if (tex != null)
            {
                // The texture and color go to every matching property name the shader has, so URP,
                // built-in and other naming conventions all receive them.
                if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", tex);
                if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", tex);
                if (mat.HasProperty("_BaseColorMap")) mat.SetTexture("_BaseColorMap", tex);
            }
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", color);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", color);
            // Unity cull values: 0 turns culling off for double-sided materials, 2 culls back
            // faces.
            if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", doubleSided ? 0f : 2f);
            // No metallic, low smoothness.
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
            if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.1f);
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0.1f);
            if (mat.HasProperty("_AlphaClip")) mat.SetFloat("_AlphaClip", mask ? 1f : 0f);
            if (mat.HasProperty("_Cutoff")) mat.SetFloat("_Cutoff", alphaCutoff);

            // alphaMode setup for shaders that use the _Surface/_Blend convention (URP Unlit),
            // plus _SrcBlend/_DstBlend/_ZWrite and the _SURFACE_TYPE_TRANSPARENT keyword.
            mat.DisableKeyword("_ALPHATEST_ON");
            mat.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
            if (blend)
            {
                if (mat.HasProperty("_Surface")) mat.SetFloat("_Surface", 1f);
                if (mat.HasProperty("_Blend")) mat.SetFloat("_Blend", 0f);
                if (mat.HasProperty("_SrcBlend")) mat.SetFloat("_SrcBlend", 5f); // BlendMode.SrcAlpha
                if (mat.HasProperty("_DstBlend")) mat.SetFloat("_DstBlend", 10f); // BlendMode.OneMinusSrcAlpha
                if (mat.HasProperty("_ZWrite")) mat.SetFloat("_ZWrite", 0f);
                mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                // The transparent queue draws blended parts after opaque geometry, with depth
                // writes off.
                mat.renderQueue = 3000; // Transparent
            }
            else if (mask)
            {
                if (mat.HasProperty("_Surface")) mat.SetFloat("_Surface", 0f);
                if (mat.HasProperty("_Blend")) mat.SetFloat("_Blend", 0f);
                if (mat.HasProperty("_SrcBlend")) mat.SetFloat("_SrcBlend", 1f); // One
                if (mat.HasProperty("_DstBlend")) mat.SetFloat("_DstBlend", 0f); // Zero
                if (mat.HasProperty("_ZWrite")) mat.SetFloat("_ZWrite", 1f);
                mat.EnableKeyword("_ALPHATEST_ON");
                // Masked parts write depth and use the alpha-test queue between opaque and
                // transparent.
                mat.renderQueue = 2450; // AlphaTest
            }
            else
            {
                if (mat.HasProperty("_Surface")) mat.SetFloat("_Surface", 0f);
                if (mat.HasProperty("_Blend")) mat.SetFloat("_Blend", 0f);
                if (mat.HasProperty("_SrcBlend")) mat.SetFloat("_SrcBlend", 1f);
                if (mat.HasProperty("_DstBlend")) mat.SetFloat("_DstBlend", 0f);
                if (mat.HasProperty("_ZWrite")) mat.SetFloat("_ZWrite", 1f);
                // -1 tells Unity to use the shader's own default render queue.
                mat.renderQueue = -1;
            }
            mat.doubleSidedGI = doubleSided;
            mat.enableInstancing = false;

            _log("[mat] " + mat.name + " shader=" + _shader.name + " alpha=" + alphaMode + (mask ? "(" + alphaCutoff.ToString("0.##") + ")" : "") + " tex=" + (tex != null ? tex.name + "(" + tex.width + "x" + tex.height + ")" : "none"));
            if (blend) _log("[mat] blend check " + mat.name + " _Surface=" + mat.HasProperty("_Surface") + " _SrcBlend=" + mat.HasProperty("_SrcBlend") + " _DstBlend=" + mat.HasProperty("_DstBlend") + " _ZWrite=" + mat.HasProperty("_ZWrite") + " transparentKeyword=" + mat.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT") + " queue=" + mat.renderQueue);
            _mat[matIndex] = mat;
            return mat;
        }

        /// <summary>
        /// Decodes an embedded image for a glTF texture index; a decode failure is cached as null,
        /// while invalid indices return null without caching.
        /// </summary>
        private Texture2D GetTexture(int texIndex)
        {
            if (_tex.TryGetValue(texIndex, out var cached)) return cached;

            JNode textures = _g.Root["textures"];
            if (texIndex < 0 || texIndex >= textures.Count) return null;
            JNode tx = textures[texIndex];
            int imgIdx = tx.IntOr("source", -1);
            int smpIdx = tx.IntOr("sampler", -1);
            // Defaults apply without a sampler; only wrapS value 33071 gives Clamp and only
            // magFilter 9728 gives Point, so any other value ends as Repeat and Bilinear.
            int wrap = 10497, mag = 9729;
            JNode smps = _g.Root["samplers"];
            if (smpIdx >= 0 && smpIdx < smps.Count) { JNode s = smps[smpIdx]; wrap = s.IntOr("wrapS", 10497); mag = s.IntOr("magFilter", 9729); }
            if (imgIdx < 0) return null;
            JNode images = _g.Root["images"];
            if (imgIdx >= images.Count) return null;
            JNode img = images[imgIdx];
            // Images referenced by URI are not loaded; only images stored in a buffer view of the
            // binary chunk are.
            if (img.Has("uri")) { _log("[tex] external uri unsupported: " + img.StringOr("uri", "?")); return null; }
            int bvIdx = img.IntOr("bufferView", -1);
            if (bvIdx < 0 || bvIdx >= _g.Views.Count) return null;
            GlbView v = _g.Views[bvIdx];
            // The view's range is checked against the binary chunk, offset by BufferBase, before
            // copying, so BlockCopy cannot read past its end.
            if (v.ByteOffset < 0 || v.ByteLength <= 0 || _g.BufferBase + v.ByteOffset + v.ByteLength > _g.Bin.Length) { _log("[tex] bad bufferView range for image " + imgIdx); return null; }

            var png = new byte[v.ByteLength];
            System.Buffer.BlockCopy(_g.Bin, _g.BufferBase + v.ByteOffset, png, 0, v.ByteLength);

            // The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded image.
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false, false);
            bool ok = false;
            try { ok = ImageConversion.LoadImage(t, png); }
            catch (Exception ex) { _log("[tex] LoadImage threw: " + ex.Message); }
            // The failed texture is destroyed and null is cached, so later materials using this
            // texture skip decoding.
            if (!ok) { _log("[tex] LoadImage failed for image " + imgIdx + " (" + png.Length + " bytes)"); UnityEngine.Object.Destroy(t); _tex[texIndex] = null; return null; }

            t.name = img.StringOr("name", "melmevik_tex" + imgIdx);
            // Only wrapS is read, and the chosen mode applies to both texture axes.
            t.wrapMode = wrap == 33071 ? TextureWrapMode.Clamp : TextureWrapMode.Repeat;
            t.filterMode = mag == 9728 ? FilterMode.Point : FilterMode.Bilinear;
            t.anisoLevel = 1;
            _log("[tex] " + t.name + " " + t.width + "x" + t.height + " fmt=" + t.format + " bytes=" + png.Length);
            _tex[texIndex] = t;
            return t;
        }
    }

    internal enum JKind
    {
        Null = 0,
        Bool = 1,
        Number = 2,
        String = 3,
        Array = 4,
        Object = 5,
    }
}

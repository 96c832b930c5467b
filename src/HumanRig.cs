using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace PeakSkin
{
    /// <summary>
    /// Finds the humanoid bones of a model and gives them the canonical names that BonePairs,
    /// AvatarManager and VrmAvatar look for: hips, spine, chest, neck, head, and shoulder,
    /// upper_arm, lower_arm, hand, upper_leg, lower_leg, foot, toes with ".L"/".R".
    /// </summary>
    internal static class HumanRig
    {
        // Canonical stems without a side; every other stem takes ".L" or ".R".
        private static readonly string[] Center = { "hips", "spine", "chest", "neck", "head" };

        // Name key (see Key) → canonical stem, and a key that must (or, after '!', must not) be
        // among the model's keys. The first row whose key and condition match decides.
        // Families: Unity/VRM humanoid (hips, upperarm), Mixamo (arm, forearm, upleg, leg,
        // toebase, spine1), VRoid J_Bip_* (toebase), Blender metarig (spine.001…, forearm, thigh,
        // shin, toe) and MMD (Japanese).
        private static readonly string[,] Table =
        {
            // The metarig's "spine" is its pelvis; "spine.001" gives the family away.
            { "spine", "hips", "spine001" }, { "hips", "hips", null }, { "下半身", "hips", null },
            { "spine", "spine", null }, { "spine001", "spine", null }, { "上半身", "spine", null },
            { "chest", "chest", null }, { "spine1", "chest", null }, { "spine002", "chest", null }, { "上半身2", "chest", null },
            // An upper chest stands in for the chest only in a model that has no chest below it,
            // as in the VRM humanoid, where chest is the bone right above the spine.
            { "upperchest", "chest", "!chest" }, { "spine2", "chest", "!spine1" }, { "spine003", "chest", "!spine002" },
            { "neck", "neck", null }, { "spine004", "neck", null }, { "首", "neck", null },
            { "head", "head", null }, { "spine006", "head", null }, { "頭", "head", null },
            { "shoulder", "shoulder", null }, { "肩", "shoulder", null },
            { "upperarm", "upper_arm", null }, { "arm", "upper_arm", null }, { "腕", "upper_arm", null },
            { "lowerarm", "lower_arm", null }, { "forearm", "lower_arm", null }, { "ひじ", "lower_arm", null },
            { "hand", "hand", null }, { "手首", "hand", null },
            { "upperleg", "upper_leg", null }, { "upleg", "upper_leg", null }, { "thigh", "upper_leg", null }, { "足", "upper_leg", null },
            // Mixamo's "Leg" is the shin; it says so by also having "UpLeg".
            { "lowerleg", "lower_leg", null }, { "leg", "lower_leg", "upleg" }, { "shin", "lower_leg", null }, { "ひざ", "lower_leg", null },
            { "foot", "foot", null }, { "足首", "foot", null },
            { "toes", "toes", null }, { "toebase", "toes", null }, { "toe", "toes", null }, { "つま先", "toes", null },
        };

        /// <summary>
        /// For each name its canonical bone name, or null. Each canonical name goes to at most one
        /// index: of several candidates the first with weighted(i) true wins, else the first
        /// (weighted may be null). Also reads the VRM humanoid keys (leftUpperArm …).
        /// </summary>
        internal static string[] Canonical(IList<string> names, Func<int, bool> weighted)
        {
            int n = names.Count;
            var keys = new string[n];
            var sides = new int[n];
            var present = new HashSet<string>();
            for (int i = 0; i < n; i++)
            {
                keys[i] = Key(names[i], out sides[i]);
                if (!string.IsNullOrEmpty(keys[i])) present.Add(keys[i]);
            }
            var result = new string[n];
            var owner = new Dictionary<string, int>();
            for (int i = 0; i < n; i++)
            {
                string c = Lookup(keys[i], sides[i], present);
                if (c == null) continue;
                int prev;
                if (owner.TryGetValue(c, out prev))
                {
                    // MMD's D twins: the bone that carries the weights is the one that moves the mesh.
                    if (weighted == null || weighted(prev) || !weighted(i)) continue;
                    result[prev] = null;
                }
                owner[c] = i;
                result[i] = c;
            }
            return result;
        }

        /// <summary>
        /// Lower-case ASCII letters and digits plus any non-ASCII character (full-width forms
        /// folded to ASCII), without a namespace, a "mixamorig" prefix, a side or an MMD "D";
        /// side is 1 for left, 2 for right, 0 for none.
        /// </summary>
        private static string Key(string name, out int side)
        {
            side = 0;
            if (name == null) return null;
            int colon = name.LastIndexOf(':');
            if (colon >= 0) name = name.Substring(colon + 1);
            int n = name.Length;
            // Blender's suffixes ".L", "_R", " l".
            if (n > 2 && "._ ".IndexOf(name[n - 2]) >= 0 && "LlRr".IndexOf(name[n - 1]) >= 0)
            {
                side = name[n - 1] == 'L' || name[n - 1] == 'l' ? 1 : 2;
                name = name.Substring(0, n - 2);
            }
            var sb = new StringBuilder(name.Length);
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (c >= '\uFF01' && c <= '\uFF5E') c = (char)(c - 0xFEE0);
                if (c >= 'A' && c <= 'Z') c = (char)(c + 32);
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c > 127) sb.Append(c);
            }
            string k = sb.ToString();
            if (k.StartsWith("mixamorig", StringComparison.Ordinal)) k = k.Substring(9).TrimStart("0123456789".ToCharArray());
            if (side == 0)
            {
                if (k.StartsWith("左", StringComparison.Ordinal)) { side = 1; k = k.Substring(1); }
                else if (k.StartsWith("右", StringComparison.Ordinal)) { side = 2; k = k.Substring(1); }
                else if (k.StartsWith("jbip", StringComparison.Ordinal) && k.Length > 5)
                {
                    side = k[4] == 'l' ? 1 : k[4] == 'r' ? 2 : 0;
                    k = k.Substring(5);
                }
                else if (k.StartsWith("left", StringComparison.Ordinal)) { side = 1; k = k.Substring(4); }
                else if (k.StartsWith("right", StringComparison.Ordinal)) { side = 2; k = k.Substring(5); }
            }
            // 足D, ひざD, 足首D: the D twin stands for the same bone.
            if (k.Length > 1 && k[k.Length - 1] == 'd' && k[k.Length - 2] > 127) k = k.Substring(0, k.Length - 1);
            return k;
        }

        private static string Lookup(string key, int side, HashSet<string> present)
        {
            if (string.IsNullOrEmpty(key)) return null;
            for (int r = 0; r < Table.GetLength(0); r++)
            {
                if (Table[r, 0] != key) continue;
                string cond = Table[r, 2];
                if (cond != null && present.Contains(cond.TrimStart('!')) == (cond[0] == '!')) continue;
                string stem = Table[r, 1];
                bool sided = Array.IndexOf(Center, stem) < 0;
                if (sided != (side != 0)) return null;
                return sided ? stem + (side == 1 ? ".L" : ".R") : stem;
            }
            return null;
        }

        /// <summary>
        /// Renames the recognised humanoid bones to their canonical names and fills m.Bones with
        /// them (and nothing else). A recognised bone without weights joins every skinned
        /// primitive's Joints, since the avatar binds skin joints only.
        /// </summary>
        public static void Normalize(RawModel m, Action<string> log)
        {
            if (log == null) log = delegate(string s) { };
            int n = m.Nodes.Count;
            var weighted = new bool[n];
            foreach (RPrim p in SkinnedPrims(m))
                for (int v = 0; v < p.Weights.Length; v++)
                {
                    BoneWeight w = p.Weights[v];
                    Mark(weighted, p.Joints, w.boneIndex0, w.weight0); Mark(weighted, p.Joints, w.boneIndex1, w.weight1);
                    Mark(weighted, p.Joints, w.boneIndex2, w.weight2); Mark(weighted, p.Joints, w.boneIndex3, w.weight3);
                }
            // A node that carries a mesh is a part, not a bone, whatever it is called.
            var names = new string[n];
            for (int i = 0; i < n; i++) names[i] = m.Nodes[i].Mesh >= 0 ? null : m.Nodes[i].Name;
            string[] canon = Canonical(names, delegate(int i) { return weighted[i]; });

            m.Bones.Clear();
            for (int i = 0; i < n; i++) if (canon[i] != null) m.Bones[canon[i]] = i;
            // AvatarManager matches bones by Norm, so another node that reads the same moves aside.
            var taken = new HashSet<string>();
            foreach (string c in m.Bones.Keys) taken.Add(AvatarManager.Norm(c));
            for (int i = 0; i < n; i++)
                if (canon[i] == null && taken.Contains(AvatarManager.Norm(m.Nodes[i].Name))) m.Nodes[i].Name += "_" + i;
            foreach (KeyValuePair<string, int> kv in m.Bones) m.Nodes[kv.Value].Name = kv.Key;

            var idle = new List<int>();
            foreach (int b in m.Bones.Values) if (!weighted[b]) idle.Add(b);
            var added = new SortedSet<string>(StringComparer.Ordinal);
            if (idle.Count > 0)
                foreach (RPrim p in SkinnedPrims(m))
                {
                    var joints = new List<int>(p.Joints);
                    // Ibm stays one matrix per joint, as the readers make it.
                    var ibm = p.Ibm != null && p.Ibm.Length == p.Joints.Length ? new List<Matrix4x4>(p.Ibm) : null;
                    foreach (int b in idle)
                    {
                        if (joints.Contains(b)) continue;
                        joints.Add(b);
                        if (ibm != null) ibm.Add(m.WorldInverse(b));
                        added.Add(m.Nodes[b].Name);
                    }
                    p.Joints = joints.ToArray();
                    if (ibm != null) p.Ibm = ibm.ToArray();
                }

            var missing = new StringBuilder();
            foreach (string stem in Center)
                if (!m.Bones.ContainsKey(stem)) missing.Append(' ').Append(stem);
            foreach (string stem in new[] { "shoulder", "upper_arm", "lower_arm", "hand", "upper_leg", "lower_leg", "foot", "toes" })
                foreach (string side in new[] { ".L", ".R" })
                    if (!m.Bones.ContainsKey(stem + side)) missing.Append(' ').Append(stem).Append(side);
            log("[rig] " + m.Bones.Count + " humanoid bone(s) among " + n + " node(s)"
                + (m.Bones.Count > 0 && missing.Length > 0 ? "; missing:" + missing : "")
                + (added.Count > 0 ? "; weightless, made joints: " + string.Join(" ", added) : ""));
        }

        private static void Mark(bool[] weighted, int[] joints, int slot, float w)
        {
            if (w <= 0f || slot < 0 || slot >= joints.Length) return;
            int node = joints[slot];
            if (node >= 0 && node < weighted.Length) weighted[node] = true;
        }

        // Skinned as GlbWriter counts it: weights and a non-empty joint list.
        private static IEnumerable<RPrim> SkinnedPrims(RawModel m)
        {
            foreach (RMesh me in m.Meshes)
                foreach (RPrim p in me.Prims)
                    if (p != null && p.Weights != null && p.Joints != null && p.Joints.Length > 0) yield return p;
        }

        /// <summary>
        /// For a model without a skeleton: a root "hips" node at the horizontal centre of b, at
        /// pelvis height, registered in m.Bones, for WeldTo to skin the whole mesh to. A hips bone
        /// the model already has is kept. No other bone is added: after the weld only hips is a
        /// skin joint, so nothing would bind one.
        /// </summary>
        public static void SyntheticBiped(RawModel m, Bounds b)
        {
            int hips;
            if (m.Bones.TryGetValue("hips", out hips) && hips >= 0 && hips < m.Nodes.Count) return;
            for (int i = 0; i < m.Nodes.Count; i++)
                if (AvatarManager.Norm(m.Nodes[i].Name) == "hips") m.Nodes[i].Name += "_" + i;
            hips = m.AddNode("hips", -1);
            // The hip joint sits a little above half the body's height (0.95 m of 1.70 m).
            m.Nodes[hips].Pos = new Vector3(b.center.x, b.min.y + 0.56f * b.size.y, b.center.z);
            m.Bones["hips"] = hips;
        }
    }
}

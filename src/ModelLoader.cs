/*
 * Turns a model file on disk into a LoadedModel whose bytes are binary glTF. Load dispatches on
 * the lower-cased extension. GLB and VRM bytes pass through after a magic check, and glTF JSON is
 * packed together with its folder. PMX, OBJ, FBX and Blend files are parsed into a RawModel and
 * have their rig normalised. If they lack a usable skeleton or skin they get a synthetic biped and
 * a rigid weld before being written as GLB. Zip archives are unpacked into a throwaway folder, the
 * preferred model inside is picked, and Load runs again on it before the folder is deleted.
 * Problems are reported through the caller's log callback and a null result.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

namespace PeakSkin
{
    internal sealed class LoadedModel
    {
        public byte[] Glb;                       // always a binary glTF 2.0 from this point on
        /// <summary>
        /// Only FromRaw copies a value here from the RawModel; pass-through GLB and packed glTF
        /// keep the -1 default.
        /// </summary>
        public float SpecYaw = -1f;              // how this format asked to be rotated (model space)
        public string Format = "?";              // vrm / glb / gltf / pmx / obj / fbx / blend / zip
    }

    internal static class ModelLoader
    {
        /// <summary>
        /// IsModelFile compares against these entries exactly, so each must stay lower-case with
        /// its leading dot.
        /// </summary>
        public static readonly string[] Extensions =
            { ".vrm", ".glb", ".gltf", ".pmx", ".obj", ".fbx", ".blend", ".zip" };

        public static bool IsModelFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // A path with no extension, such as a bare folder name, is rejected here.
            string e = Path.GetExtension(path); if (string.IsNullOrEmpty(e)) return false;
            e = e.ToLowerInvariant();
            foreach (string x in Extensions) if (x == e) return true;
            return false;
        }

        // ---------- dispatch ----------

        public static LoadedModel Load(string path, Action<string> log)
        {
            // A null callback becomes a no-op, so every later log call can skip a null check.
            if (log == null) log = delegate(string s) { };
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) { log("[load] missing file: " + path); return null; }
            // Lower-casing lets "Model.GLB" match the ".glb" case below.
            string ext = Path.GetExtension(path).ToLowerInvariant();
            byte[] bytes; try { bytes = File.ReadAllBytes(path); }
            catch (Exception ex) { log("[load] read failed: " + ex.Message); return null; }
            // The model's folder is handed to the readers and to GltfPacker along with the bytes.
            string dir = Path.GetDirectoryName(path);
            log("[load] " + Path.GetFileName(path) + " ext=" + ext + " bytes=" + bytes.Length);
            // Any exception thrown by a reader, the packer or the writer is caught below and
            // turned into a logged null.
            try
            {
                switch (ext)
                {
                    case ".vrm": case ".glb":  return DirectGlb(bytes, ext, log);
                    case ".gltf":              return FromGltf(bytes, dir, log);
                    case ".pmx":               return FromRaw(PmxReader.Read(bytes, dir, log),     "pmx", log);
                    case ".obj":               return FromRaw(ObjReader.Read(bytes, dir, log),     "obj", log);
                    case ".fbx":               return FromRaw(FbxReader.Read(bytes, dir, log),     "fbx", log);
                    case ".blend":             return FromRaw(BlendReader.Read(bytes, dir, log),   "blend", log);
                    // The zip path is reopened by FromZip; the bytes already read are not passed
                    // on.
                    case ".zip":               return FromZip(path, log);
                    default:
                        // magic-byte fallback: maybe it is a GLB with the wrong extension
                        if (bytes.Length > 4 && bytes[0] == 'g' && bytes[1] == 'l' && bytes[2] == 'T' && bytes[3] == 'F')
                            return DirectGlb(bytes, ext, log);
                        log("[load] unsupported extension: " + ext); return null;
                }
            }
            catch (Exception ex) { log("[load] " + ext + " failed: " + ex.GetType().Name + ": " + ex.Message); return null; }
        }

        private static LoadedModel DirectGlb(byte[] bytes, string ext, Action<string> log)
        {
            // A GLB needs a 12-byte header plus an 8-byte chunk header, hence at least 20 bytes.
            if (bytes.Length < 20 || bytes[0] != 'g' || bytes[1] != 'l' || bytes[2] != 'T' || bytes[3] != 'F')
            {
                log("[load] not a GLB (bad magic)"); return null;
            }
            // Format comes from the extension, so ".vrm" gives "vrm", and a fallback file named
            // ".bin" gives "bin".
            return new LoadedModel { Glb = bytes, Format = ext.TrimStart('.') };
        }

        private static LoadedModel FromGltf(byte[] bytes, string dir, Action<string> log)
        {
            // DecodeText returns null unless the first non-blank byte is '{'.
            string json = DecodeText(bytes);
            if (json == null) { log("[load] gltf: not text"); return null; }
            byte[] glb = GltfPacker.Pack(json, dir, log);
            if (glb == null) return null;
            return new LoadedModel { Glb = glb, Format = "gltf" };
        }

        /// <summary>Any raw model: normalise the rig, synthesise one when there is none, write GLB.</summary>
        private static LoadedModel FromRaw(RawModel m, string format, Action<string> log)
        {
            if (m == null) return null;
            // Normalising first means the bone count and the "hips" lookup below see the
            // normalised bone keys.
            HumanRig.Normalize(m, log);

            // No skeleton worth speaking of? Build one from the silhouette and skin to it.
            if (m.Bones.Count < 5 || !HasSkin(m))
            {
                // Taken when there are fewer than five bones or no primitive carries weights; for
                // example, an OBJ with zero bones. The bounds of all positions size the synthetic
                // biped.
                Bounds b = BoundsOf(m);
                log("[load] no skeleton; synthesising a biped over " + b.size.ToString() + " and welding to hips");
                HumanRig.SyntheticBiped(m, b);
                // If no "hips" entry exists after synthesis, WeldTo logs it and leaves the mesh
                // unskinned.
                WeldTo(m, "hips", log);
            }
            else if (!m.Bones.ContainsKey("hips"))
                log("[load] WARNING: no hips bone found — the model may not animate");

            byte[] glb = GlbWriter.Write(m, log);
            if (glb == null) return null;
            return new LoadedModel { Glb = glb, Format = format, SpecYaw = m.SpecYaw };
        }

        /// <summary>Models ship in folders: the .pmx with its textures, the .vrm on its own, and a
        /// lot of people zip the whole folder. Unpack into a temp dir and load the main model file
        /// inside. The temp dir is wiped afterwards.</summary>
        private static LoadedModel FromZip(string path, Action<string> log)
        {
            string tmp = null;
            try
            {
                // Both TempDirFor and Unpack return null rather than throw, so each failure ends
                // the load here; the finally block still runs.
                tmp = TempDirFor(path, log);
                if (tmp == null) return null;
                string root = Unpack(path, tmp, log);
                if (root == null) return null;
                string main = PickMain(root, log);
                if (main == null) { log("[load] zip: no model file inside"); return null; }
                log("[load] zip main = " + main);
                // The result's bytes are fully in memory, so deleting the folder afterwards is
                // fine. Zips inside the archive are never extracted or picked, because Wanted and
                // PickMain leave out ".zip".
                return Load(main, log);   // nested zips are not followed
            }
            finally
            {
                // When tmp is still null, Directory.Exists returns false and nothing is deleted.
                try
                {
                    // Best-effort cleanup: a failure only leaves a folder behind.
                    if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
                }
                catch { }
            }
        }

        /// <summary>Where to unpack to: a fresh folder beside the zip first, and the system temp
        /// folder as the fallback.</summary>
        private static string TempDirFor(string zipPath, Action<string> log)
        {
            // The "N" format gives 32 hex digits without dashes, so concurrent loads of the same
            // zip get separate folders.
            string name = "PeakSkin_" + Guid.NewGuid().ToString("N");
            try
            {
                // A folder beside the zip is tried first; if creating it throws, for instance in a
                // read-only location, the system temp folder is used.
                string near = Path.GetDirectoryName(zipPath);
                if (!string.IsNullOrEmpty(near))
                {
                    string d = Path.Combine(near, name);
                    Directory.CreateDirectory(d);
                    return d;
                }
            }
            catch (Exception ex) { log("[load] zip: local temp folder unavailable (" + ex.Message + ")"); }
            try
            {
                string d = Path.Combine(Path.GetTempPath(), name);
                Directory.CreateDirectory(d);
                return d;
            }
            catch (Exception ex) { log("[load] zip: no writable temp folder (" + ex.Message + ")"); }
            // Null only when neither location could be created.
            return null;
        }

        private static string Unpack(string zipPath, string dest, Action<string> log)
        {
            try
            {
                Directory.CreateDirectory(dest);
                using (FileStream fs = File.OpenRead(zipPath))
                using (ZipArchive za = new ZipArchive(fs, ZipArchiveMode.Read))
                {
                    // kept counts extracted files; total sums the uncompressed lengths of the
                    // entries accepted so far.
                    int kept = 0; long total = 0;
                    foreach (ZipArchiveEntry e in za.Entries)
                    {
                        if (e.FullName.EndsWith("/") || e.FullName.EndsWith("\\")) continue;   // directory entries
                        // Backslashes become slashes and leading slashes are dropped, so
                        // "\tex\a.png" becomes "tex/a.png".
                        string rel = e.FullName.Replace('\\', '/').TrimStart('/');
                        // Any ".." is rejected, even inside a name such as "a..png", so no entry
                        // can climb out of dest.
                        if (rel.Length == 0 || rel.Contains("..") || Path.IsPathRooted(rel)) continue;     // no zip-slip
                        if (!Wanted(rel)) continue;
                        // An entry over 96 MiB is skipped silently and is not added to total.
                        if (e.Length > 96L * 1024 * 1024) continue;              // nobody ships a 96MB texture
                        total += e.Length;
                        // The entry that pushes total past 512 MiB is not extracted. For example,
                        // with six 90 MiB entries the sixth brings total to 540 MiB, so only five
                        // files are written.
                        if (total > 512L * 1024 * 1024) { log("[load] zip too large, stopping at " + (total / 1048576) + "MB"); break; }
                        string target = Path.Combine(dest, rel);
                        string folder = Path.GetDirectoryName(target);
                        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                        // Overwriting is allowed, so if two entries map to the same path, the
                        // later one wins.
                        e.ExtractToFile(target, true);
                        kept++;
                    }
                    log("[load] zip unpacked " + kept + " files (" + (total / 1024) + " KB)");
                    // A zip with nothing wanted yields null, which FromZip treats as failure.
                    if (kept == 0) return null;
                }
                return dest;
            }
            catch (Exception ex) { log("[load] zip failed: " + ex.Message); return null; }
        }

        private static bool Wanted(string rel)
        {
            // Model files plus their material, buffer and texture companions are kept; everything
            // else is skipped.
            switch (Path.GetExtension(rel).ToLowerInvariant())
            {
                case ".pmx": case ".fbx": case ".pmd": case ".glb": case ".vrm": case ".obj": case ".mtl":
                case ".bin": case ".png": case ".jpg": case ".jpeg": case ".tga": case ".bmp": case ".dds":
                case ".spa": case ".sph": case ".gltf": case ".blend": return true;
                default: return false;
            }
        }

        /// <summary>Formats are tried in order of preference; within one format the biggest file
        /// wins.</summary>
        private static string PickMain(string root, Action<string> log)
        {
            // Formats are searched through every subfolder. A zip holding body.pmx and preview.glb
            // loads the PMX, whatever the sizes.
            string[] pref = { "*.pmx", "*.glb", "*.vrm", "*.gltf", "*.obj", "*.fbx", "*.blend" };
            for (int i = 0; i < pref.Length; i++)
            {
                string best = null; long bestLen = -1;
                foreach (string f in Directory.EnumerateFiles(root, pref[i], SearchOption.AllDirectories))
                {
                    long len = new FileInfo(f).Length;
                    // A strict comparison means that among equal sizes the first file enumerated
                    // is kept.
                    if (len > bestLen) { bestLen = len; best = f; }
                }
                if (best != null) return best;
            }
            return null;
        }

        // ---------- small helpers ----------

        private static string DecodeText(byte[] b)
        {
            if (b == null || b.Length == 0) return null;
            int off = 0;
            // A UTF-8 byte-order mark is skipped for the check, but decoding still starts at byte
            // 0.
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) off = 3;
            // Only the first 64 bytes, counted from the start of the buffer, are scanned, so JSON
            // preceded by more blanks than that is refused.
            while (off < b.Length && off < 64)
            {
                byte c = b[off];
                if (c == ' ' || c == '\t' || c == '\r' || c == '\n') { off++; continue; }
                if (c == '{') return Encoding.UTF8.GetString(b, 0, b.Length);
                return null;
            }
            return null;
        }

        /// <summary>"Does this model already animate?" — decides between welding and synthesising.</summary>
        private static bool HasSkin(RawModel m)
        {
            for (int i = 0; i < m.Meshes.Count; i++)
            {
                RMesh r = m.Meshes[i];
                for (int j = 0; j < r.Prims.Count; j++)
                {
                    RPrim p = r.Prims[j];
                    // One primitive with a non-empty weight array is enough to count the whole
                    // model as skinned.
                    if (p != null && p.Weights != null && p.Weights.Length > 0) return true;
                }
            }
            return false;
        }

        private static Bounds BoundsOf(RawModel m)
        {
            bool any = false; Vector3 lo = Vector3.zero, hi = Vector3.zero;
            for (int i = 0; i < m.Meshes.Count; i++)
            {
                RMesh r = m.Meshes[i];
                for (int j = 0; j < r.Prims.Count; j++)
                {
                    RPrim p = r.Prims[j];
                    if (p == null || p.Pos == null) continue;
                    for (int k = 0; k < p.Pos.Length; k++)
                    {
                        Vector3 v = p.Pos[k];
                        // The first vertex seeds both corners, so no sentinel infinities are
                        // needed.
                        if (!any) { lo = v; hi = v; any = true; continue; }
                        if (v.x < lo.x) lo.x = v.x; if (v.y < lo.y) lo.y = v.y; if (v.z < lo.z) lo.z = v.z;
                        if (v.x > hi.x) hi.x = v.x; if (v.y > hi.y) hi.y = v.y; if (v.z > hi.z) hi.z = v.z;
                    }
                }
            }
            // A model with no positions gets a 1 × 1.8 × 1 box centred on the origin, so biped
            // synthesis still has a size to work from.
            if (!any) return new Bounds(Vector3.zero, new Vector3(1, 1.8f, 1));
            Bounds b = new Bounds(); b.SetMinMax(lo, hi);
            return b;
        }

        /// <summary>Rigid-body a skinless model to one bone: every vertex takes (bone, identity),
        /// and the model comes along wherever that bone goes.</summary>
        private static void WeldTo(RawModel m, string key, Action<string> log)
        {
            int bone;
            // The bone's value must be a valid node index, since it is used directly to index
            // Nodes.
            if (!m.Bones.TryGetValue(key, out bone) || bone < 0 || bone >= m.Nodes.Count)
            {
                log("[load] weld: no '" + key + "' bone, leaving the mesh unskinned");
                return;
            }
            // The inverse of the bone's current world matrix becomes the bind pose, so at rest the
            // skinned mesh stays where it is.
            Matrix4x4 ibm = RawModel.Inv(m.WorldMatrix(bone));
            int[] joints = new int[] { bone };  Matrix4x4[] ibms = new Matrix4x4[] { ibm };
            int n = 0;
            for (int i = 0; i < m.Meshes.Count; i++)
            {
                RMesh r = m.Meshes[i];
                for (int j = 0; j < r.Prims.Count; j++)
                {
                    RPrim p = r.Prims[j];
                    if (p == null || p.Pos == null) continue;
                    BoneWeight[] w = new BoneWeight[p.Pos.Length];
                    // boneIndex0 = 0 indexes into Joints, not into the node list.
                    for (int k = 0; k < w.Length; k++) { BoneWeight bw = new BoneWeight(); bw.boneIndex0 = 0; bw.weight0 = 1f; w[k] = bw; }
                    // Every primitive shares the same joint and bind-matrix arrays and loses any
                    // weights it had.
                    p.Weights = w; p.Joints = joints; p.Ibm = ibms;
                    n++;
                }
            }
            log("[load] welded " + n + " primitive(s) to '" + key + "'");
        }
    }
}

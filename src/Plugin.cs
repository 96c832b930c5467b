/*
 * Loads a character model for the game's local player from model files on disk and offers an
 * in-game panel for switching between them. Awake binds the config, creates the plugin and skin
 * folders, moves loose model files into the skin folder, scans the search directories into
 * ModelFiles, and loads one model. It then creates a persistent manager object that carries the
 * avatar, panel, editor and cursor components. SkinPanel calls back into the static Plugin
 * methods, which share CurrentModel, CurrentModelPath and ModelFiles as the single record of what
 * is worn and what can be chosen. Tune packs per-model scale, rotation and offset into a
 * nine-field text form, and BoneBinding holds per-bone pairing state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace PeakSkin
{
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "peak.skin";
        public const string Name = "PeakSkin";
        public const string Version = "1.15.35";

        /// <summary>
        /// Stays null until Awake runs, so Log and Err must check it before each use.
        /// </summary>
        internal static ManualLogSource LogSource;
        /// <summary>
        /// Holds messages logged before Awake. Awake replays them through the BepInEx logger and
        /// then clears the list.
        /// </summary>
        static readonly List<string> _pending = new List<string>(64);
        internal static string ShotDir = "";
        internal static string ModelDir = "";
        internal static string SkinDir = "";
        /// <summary>
        /// A null value means the vanilla outfit is worn. SkinPanel reads it that way when it marks
        /// the vanilla button.
        /// </summary>
        internal static VrmModel CurrentModel;
        internal static string CurrentModelPath = "";
        /// <summary>
        /// ReloadModelList replaces this list with a new one instead of changing it in place, so a
        /// reader that holds the old reference still sees a complete list.
        /// </summary>
        internal static List<string> ModelFiles = new List<string>();

        /// <summary>
        /// Chosen once in Awake. If that attempt fails and leaves it null, LoadModel tries again
        /// the next time a model loads.
        /// </summary>
        static Shader _shader;

        static Plugin()
        {
            // Registering the resolver in the static constructor makes it active before any other
            // member of this class runs. The embedded dependencies can then resolve the first time
            // they are needed.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbedded;
        }

        static Assembly ResolveEmbedded(object sender, ResolveEventArgs args)
        {
            string want;
            // A name that cannot be parsed returns null, which leaves the request to any other
            // resolver.
            try { want = new AssemblyName(args.Name).Name; } catch { return null; }
            // Only these two simple names are served from resources. Every other request returns
            // null.
            if (want != "ZstdSharp"
                && want != "System.Runtime.CompilerServices.Unsafe")
                return null;
            try
            {
                // The resource name is the prefix plus the simple name plus ".dll". For example,
                // ZstdSharp looks up "PeakSkin.Embedded.ZstdSharp.dll".
                using (Stream s = typeof(Plugin).Assembly.GetManifestResourceStream(
                    "PeakSkin.Embedded." + want + ".dll"))
                {
                    if (s == null) return null;
                    byte[] raw = new byte[(int)s.Length];
                    int filled = 0;
                    // Stream.Read may return fewer bytes than requested, so the loop keeps reading
                    // until the buffer is full or a read returns zero.
                    while (filled < raw.Length)
                    {
                        int n = s.Read(raw, filled, raw.Length - filled);
                        if (n <= 0) break;
                        filled += n;
                    }
                    return Assembly.Load(raw);
                }
            }
            catch (Exception ex)
            {
                // This can run before Awake. In that case the message goes into the pending queue
                // rather than the BepInEx log.
                Log("[asm] cannot load embedded " + want + ": " + ex.Message);
                return null;
            }
        }

        internal static void Log(string msg)
        {
            try
            {
                // Before Awake there is no BepInEx logger, so the message is queued for later
                // replay and also echoed to the Unity log.
                if (LogSource != null) LogSource.LogInfo(msg);
                else
                {
                    _pending.Add(msg);
                    // The Unity echo stops once 400 messages are queued, but the queue itself
                    // keeps growing until Awake drains it.
                    if (_pending.Count < 400)
                        UnityEngine.Debug.Log("[PeakSkin] " + msg);
                }
            }
            catch { }
        }

        /// <summary>
        /// Unlike Log, errors are never queued. Before Awake they reach only the Unity error log.
        /// </summary>
        internal static void Err(string msg)
        {
            try
            {
                if (LogSource != null) LogSource.LogError(msg);
                else UnityEngine.Debug.LogError("[PeakSkin] " + msg);
            }
            catch { }
        }

        /// <summary>
        /// The order of steps matters: folder paths are set first, then migration, then the list
        /// scan, and only then the model choice, because ResolveVrmPath falls back to the freshly
        /// built ModelFiles.
        /// </summary>
        void Awake()
        {
            LogSource = Logger;
            // Flushes every message logged before the BepInEx logger existed, keeping their
            // original order.
            for (int i = 0; i < _pending.Count; i++) Logger.LogInfo(_pending[i]);
            _pending.Clear();
            // If config binding fails, the method returns early. No folders, model or manager
            // object are created.
            try { ModConfig.Bind(Config); }
            catch (Exception ex) { Logger.LogError("config bind failed: " + ex.Message); return; }
            Log("=== PeakSkin v" + Version + " ===");
            // When disabled, nothing else runs. No manager object exists, so the panel key does
            // nothing.
            if (!ModConfig.Enabled) { Log("disabled by config"); return; }
            ModelDir = Path.Combine(Paths.PluginPath, Name);
            // A failure to create the folder is ignored. Later scans guard each directory with
            // Directory.Exists or a try block.
            try { Directory.CreateDirectory(ModelDir); } catch { }
            SkinDir = Path.Combine(ModelDir, "skin");
            try { Directory.CreateDirectory(SkinDir); } catch { }
            // Must run after SkinDir is set, because it moves files from ModelDir into SkinDir.
            try { MigrateLooseModels(); }
            catch (Exception ex) { Log("[skin] migrate skipped: " + ex.Message); }
            Log("[skin] model folder = " + SkinDir);
            ShotDir = "";
            if (ModConfig.DumpShaders) DumpShaders();
            // Loads the shader early. If this throws, _shader stays null and LoadModel picks it
            // lazily instead.
            try { _shader = VrmFactory.PickShader(ModConfig.ShaderName,
                null, Log); }
            catch { }
            // Builds ModelFiles before ResolveVrmPath, which may return the first entry of this
            // list.
            ReloadModelList();
            // Vanilla mode leaves CurrentModel null and CurrentModelPath empty, which is the same
            // state a failed load produces.
            if (ModConfig.Vanilla)
                Log("[model] 原版装扮：本次不加载模型（面板里点任意模型可换回）。");
            else
            {
                string path = ResolveVrmPath();
                if (path == null)
                    Logger.LogError("no model found; drop a .vrm/.glb/.gltf/.pmx/.obj/.fbx/.blend/.zip into "
                        + SkinDir + " and press K in game");
                else
                {
                    // If loading fails, CurrentModel stays null and the path stays empty, so the
                    // panel shows the vanilla outfit as current.
                    CurrentModel = LoadModel(path);
                    if (CurrentModel == null) Logger.LogError("model build failed: " + path);
                    else CurrentModelPath = path;
                }
            }
            // The Harmony patches are installed whether or not a model was loaded.
            InstallFreeMouse();
            // This object survives scene loads and hosts every runtime component. The
            // AvatarManager receives only the model that was loaded here at startup.
            GameObject go = new GameObject("PeakSkinManager");
            UnityEngine.Object.DontDestroyOnLoad(go);
            AvatarManager mgr = go.AddComponent<AvatarManager>();
            mgr.Model = CurrentModel;
            go.AddComponent<SkinPanel>();
            go.AddComponent<ModelEditor>();
            go.AddComponent<FreeMouseProbe>();
            Log("ready; waiting for a local Character to spawn (press K for the model panel)");
        }

        static void InstallFreeMouse()
        {
            try
            {
                // PatchAll applies every Harmony-attributed patch class in this assembly under the
                // given id. An exception is logged as an error and does not stop Awake.
                new Harmony("peak.skin.freecursor").PatchAll(typeof(Plugin).Assembly);
                Log("[free] harmony patches ok; the K panel frees the cursor");
            }
            catch (Exception ex) { Err("[free] harmony patch failed: " + ex); }
        }

        /// <summary>
        /// Runs a three-stage pipeline. ModelLoader turns the file into GLB bytes, Glb.Load parses
        /// them, and VrmFactory.Build creates the scene objects. Every failure is logged and
        /// returns null, so callers only need a null check.
        /// </summary>
        internal static VrmModel LoadModel(string path)
        {
            try
            {
                LoadedModel prep = ModelLoader.Load(path, Log);
                if (prep == null || prep.Glb == null)
                {
                    Err("unsupported or broken model: " + path);
                    return null;
                }
                Glb glb = Glb.Load(prep.Glb, Log);
                Log("glb: nodes=" + glb.Root["nodes"].Count
                    + " meshes=" + glb.Root["meshes"].Count
                    + " skins=" + glb.Root["skins"].Count
                    + " materials=" + glb.Root["materials"].Count);
                if (_shader == null)
                    _shader = VrmFactory.PickShader(ModConfig.ShaderName, null, Log);
                VrmModel model = VrmFactory.Build(glb, _shader, ModConfig.FlipV, Log);
                // A build with no skinned renderers counts as a failure, as does a null result.
                if (model == null || model.Smrs.Count == 0)
                {
                    Err("built with 0 skinned renderers: " + path);
                    return null;
                }
                // The root survives scene loads. Whoever replaces the model must destroy it, as
                // SwitchModel and WearVanilla do.
                UnityEngine.Object.DontDestroyOnLoad(model.Root);
                // A negative SpecYaw means the loader gave no facing, so the yaw falls back to the
                // glTF flavour. For example, SpecYaw = -1 with IsVrm1 true gives 180, while IsVrm1
                // false gives 0.
                model.SpecYaw = prep.SpecYaw >= 0f ? prep.SpecYaw : (glb.IsVrm1 ? 180f : 0f);
                if (model.SpecYaw != 0f)
                    Log("[model] " + prep.Format + " (" + Path.GetFileName(path)
                        + ") faces +Z; adding a half turn so it lines up with the 0.x rig");
                Log(string.Format("[model] built height={0:F3} renderers={1} mat={2}",
                    model.Height, model.Smrs.Count, model.UsedShader));
                return model;
            }
            catch (Exception ex)
            {
                Err("load failed " + path + ": " + ex);
                return null;
            }
        }

        /// <summary>
        /// The new model is loaded before anything else changes. If the load fails, the current
        /// model, the path and the config all stay as they were.
        /// </summary>
        internal static void SwitchModel(string path)
        {
            VrmModel next = LoadModel(path);
            if (next == null) return;
            VrmModel old = CurrentModel;
            CurrentModel = next;
            CurrentModelPath = path;
            // Persists the choice, so the next launch leaves vanilla mode and resolves this same
            // path.
            ModConfig.SetVanilla(false);
            ModConfig.SetVrmPath(path);
            if (old != null && old.Root != null)
            {
                // Destroy takes effect at the end of the frame, so the old root is deactivated
                // first to hide it immediately. Errors during teardown are ignored.
                try { old.Root.SetActive(false); UnityEngine.Object.Destroy(old.Root); }
                catch { }
            }
            Log("[model] switched to " + Path.GetFileName(path));
            try
            {
                // Announces the catalog id of the new path. A failure here only gets logged,
                // because the local switch has already happened.
                NetSync.Publish(ModelCatalog.IdOf(path));
            }
            catch (Exception ex) { Log("[net] republish failed: " + ex.Message); }
        }

        /// <summary>
        /// Mirrors SwitchModel in reverse. It clears the model and path, persists vanilla mode,
        /// destroys the old root and announces the vanilla marker.
        /// </summary>
        internal static void WearVanilla()
        {
            VrmModel old = CurrentModel;
            CurrentModel = null;
            CurrentModelPath = "";
            ModConfig.SetVanilla(true);
            if (old != null && old.Root != null)
            {
                try { old.Root.SetActive(false); UnityEngine.Object.Destroy(old.Root); }
                catch { }
            }
            Log("[model] 已切回原版装扮（AvatarManager 会在下一帧拆掉模型并恢复原版渲染）。");
            try { NetSync.Publish(NetSync.VanillaMarker); }
            catch (Exception ex) { Log("[net] announce vanilla failed: " + ex.Message); }
        }

        /// <summary>
        /// Searches only the top level of dir, once per supported extension. An extension whose
        /// search throws is skipped. The result is sorted case-insensitively.
        /// </summary>
        internal static string[] ScanModels(string dir)
        {
            List<string> found = new List<string>(8);
            string[] exts = ModelLoader.Extensions;
            for (int e = 0; e < exts.Length; e++)
            {
                try
                {
                    string[] f = Directory.GetFiles(dir, "*" + exts[e], SearchOption.TopDirectoryOnly);
                    for (int i = 0; i < f.Length; i++) found.Add(f[i]);
                }
                catch { }
            }
            found.Sort(StringComparer.OrdinalIgnoreCase);
            return found.ToArray();
        }

        /// <summary>
        /// The order sets the search priority: the skin folder, the plugin's own folder and its
        /// models subfolder, the plugin root, and the parent of the BepInEx root. Empty folder
        /// paths are left out.
        /// </summary>
        internal static List<string> ModelDirs()
        {
            List<string> dirs = new List<string>(5);
            if (!string.IsNullOrEmpty(SkinDir)) dirs.Add(SkinDir);
            if (!string.IsNullOrEmpty(ModelDir))
            {
                dirs.Add(ModelDir);
                dirs.Add(Path.Combine(ModelDir, "models"));
            }
            try { dirs.Add(Paths.PluginPath); } catch { }
            try { dirs.Add(Directory.GetParent(Paths.BepInExRootPath).FullName); } catch { }
            return dirs;
        }

        /// <summary>
        /// Moves model files from the top level of ModelDir into SkinDir. A file whose name already
        /// exists in SkinDir stays where it is, so nothing is overwritten.
        /// </summary>
        static void MigrateLooseModels()
        {
            if (string.IsNullOrEmpty(ModelDir) || string.IsNullOrEmpty(SkinDir)
                || ModelDir == SkinDir) return;
            string[] loose = ScanModels(ModelDir);
            for (int i = 0; i < loose.Length; i++)
            {
                string name = Path.GetFileName(loose[i]);
                string dest = Path.Combine(SkinDir, name);
                if (File.Exists(dest))
                {
                    Log("[skin] " + name + " already in skin\\, left the loose copy alone");
                    continue;
                }
                try { File.Move(loose[i], dest); Log("[skin] moved " + name + " -> skin\\"); }
                catch (Exception ex) { Err("[skin] move " + name + " failed: " + ex.Message); }
            }
        }

        /// <summary>
        /// Merges the scans of every search directory in priority order, keeping the first
        /// occurrence of each full path. The duplicate check uses List.Contains, which compares
        /// paths case-sensitively.
        /// </summary>
        internal static void ReloadModelList()
        {
            List<string> list = new List<string>(16);
            List<string> dirs = ModelDirs();
            for (int d = 0; d < dirs.Count; d++)
            {
                try
                {
                    if (!Directory.Exists(dirs[d])) continue;
                    string[] found = ScanModels(dirs[d]);
                    foreach (string p in found)
                    {
                        string full = Path.GetFullPath(p);
                        if (!list.Contains(full)) list.Add(full);
                    }
                }
                catch { }
            }
            // A configured path that is not rooted is taken relative to the plugin root. It is put
            // first only if the file exists and the scan did not already find it. Otherwise it
            // keeps its scanned position.
            if (!string.IsNullOrEmpty(ModConfig.VrmPath))
                try
                {
                    string cfg = Path.IsPathRooted(ModConfig.VrmPath)
                        ? ModConfig.VrmPath
                        : Path.Combine(Paths.PluginPath, ModConfig.VrmPath);
                    cfg = Path.GetFullPath(cfg);
                    if (File.Exists(cfg) && !list.Contains(cfg)) list.Insert(0, cfg);
                }
                catch { }
            ModelFiles = list;
            // The catalog is rebuilt from the same list, so catalog ids and panel entries stay in
            // step.
            ModelCatalog.Rebuild(list);
            Log("[panel] " + list.Count + " model(s) found in " + string.Join("; ", dirs.ToArray()));
        }

        /// <summary>
        /// Tries the configured path in several ways. First it checks the path as given, which
        /// resolves against the process working directory. Then it tries it under the skin, plugin
        /// and plugin-root folders. After that it takes the first listed model, and finally the
        /// first file from a fresh scan. It returns null when nothing matches.
        /// </summary>
        static string ResolveVrmPath()
        {
            if (!string.IsNullOrEmpty(ModConfig.VrmPath))
                try
                {
                    if (File.Exists(ModConfig.VrmPath)) return Path.GetFullPath(ModConfig.VrmPath);
                    string[] roots = { SkinDir, ModelDir, Paths.PluginPath };
                    for (int r = 0; r < roots.Length; r++)
                    {
                        if (string.IsNullOrEmpty(roots[r])) continue;
                        string cand = Path.Combine(roots[r], ModConfig.VrmPath);
                        if (File.Exists(cand)) return Path.GetFullPath(cand);
                    }
                }
                catch { }
            if (ModelFiles != null && ModelFiles.Count > 0) return ModelFiles[0];
            try
            {
                List<string> dirs = ModelDirs();
                for (int d = 0; d < dirs.Count; d++)
                {
                    if (!Directory.Exists(dirs[d])) continue;
                    string[] one = ScanModels(dirs[d]);
                    if (one.Length > 0) return Path.GetFullPath(one[0]);
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Lists every loaded shader, inactive ones included, sorted by name, one per line in a
        /// single log entry.
        /// </summary>
        static void DumpShaders()
        {
            try
            {
                Shader[] all = Resources.FindObjectsOfTypeAll<Shader>();
                List<string> names = new List<string>(all.Length);
                for (int i = 0; i < all.Length; i++)
                    if (all[i] != null) names.Add(all[i].name);
                names.Sort(StringComparer.OrdinalIgnoreCase);
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < names.Count; i++) sb.Append(names[i]).Append('\n');
                Log("[shaders] " + names.Count + " available:\n" + sb);
            }
            catch (Exception ex) { Log("[shaders] dump failed: " + ex.Message); }
        }
    }

    /// <summary>
    /// IMGUI panel that shows the model list. Instance is set in Awake so other components can
    /// reach it.
    /// </summary>
    internal sealed class SkinPanel : MonoBehaviour
    {
        public static SkinPanel Instance;
        public bool Visible;
        Vector2 _scroll;
        GUIStyle _label, _btn, _cur;
        string _status = "";
        float _statusUntil;

        void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Showing the panel rescans the folders and frees the cursor. Hiding it locks and hides
        /// the cursor again and also closes the model editor.
        /// </summary>
        public void ToggleVisible()
        {
            Visible = !Visible;
            if (Visible)
            {
                Plugin.ReloadModelList();
                ApplyCursor();
            }
            else
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
                if (ModelEditor.Instance != null) ModelEditor.Instance.Hide();
            }
            Plugin.Log("[panel] visible=" + Visible);
        }

        static void ApplyCursor()
        {
            try
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            catch { }
        }

        /// <summary>
        /// While the panel is visible, the cursor is unlocked again on every frame. Any lock set
        /// elsewhere in the meantime is undone.
        /// </summary>
        void Update()
        {
            if (!Visible) return;
            ApplyCursor();
        }

        void BuildStyles()
        {
            // Styles are built once, on the first OnGUI call, because GUI.skin is only available
            // inside OnGUI.
            if (_label != null) return;
            Font zh = null;
            // If no font in the fallback list can be created, zh stays null and the styles keep
            // the skin's default font.
            try { zh = Font.CreateDynamicFontFromOSFont(new[] { "Microsoft YaHei", "SimHei", "Arial Unicode MS", "Arial" }, 15); } catch { }
            _label = new GUIStyle(GUI.skin.label) { fontSize = 15, wordWrap = false };
            _btn = new GUIStyle(GUI.skin.button) { fontSize = 15, alignment = TextAnchor.MiddleLeft };
            _cur = new GUIStyle(GUI.skin.button) { fontSize = 15, alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold };
            if (zh != null) { _label.font = zh; _btn.font = zh; _cur.font = zh; }
        }

        void OnGUI()
        {
            if (!Visible) return;
            BuildStyles();
            List<string> files = Plugin.ModelFiles;
            int n = files != null ? files.Count : 0;
            float w = 430f;
            // Allows 146 pixels for the fixed rows plus 36 per model, capped at the screen height
            // minus 40. The list gets whatever remains, but at least 60. For example, 5 models
            // give 326, and on a 1080-pixel screen the list height is 180.
            float desired = 146f + n * 36f;
            float h = Mathf.Min(desired, Screen.height - 40f);
            float listH = Mathf.Max(60f, h - 146f);
            Rect win = new Rect(16f, 16f, w, h);
            GUI.color = new Color(0f, 0f, 0f, 0.82f);
            GUI.DrawTexture(win, Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Box(win, GUIContent.none);
            GUILayout.BeginArea(new Rect(win.x + 12f, win.y + 10f, win.width - 24f, win.height - 20f));
            // The vanilla button is styled as current when no model is worn. Clicking it then does
            // nothing.
            bool vanilla = Plugin.CurrentModel == null;
            if (GUILayout.Button(vanilla ? "● PEAK 原版装扮（当前）" : "  切回 PEAK 原版装扮", vanilla ? _cur : _btn, GUILayout.Height(30f))
                && !vanilla)
            {
                Plugin.WearVanilla();
                _status = "已切回原版装扮";
                _statusUntil = Time.unscaledTime + 3f;
            }
            if (GUILayout.Button("打开模型编辑器", _btn, GUILayout.Height(30f)))
            {
                if (ModelEditor.Instance != null) ModelEditor.Instance.Show();
                else Plugin.Log("[editor] component missing");
            }
            _scroll = GUILayout.BeginScrollView(_scroll, false, true, GUILayout.Height(listH));
            if (n == 0)
            {
                GUILayout.Label("没找到模型文件（vrm/glb/gltf/pmx/obj/fbx/blend/zip）。", _label);
                GUILayout.Label("放到: " + Plugin.SkinDir, _label);
            }
            for (int i = 0; i < n; i++)
            {
                string path = files[i];
                bool cur = SamePath(path, Plugin.CurrentModelPath);
                string line = (cur ? "● " : "  ") + (i + 1) + ". " + Path.GetFileName(path);
                // Clicking the entry for the current model does nothing. Any other entry calls
                // SwitchModel, which leaves the current model in place if the load fails.
                if (GUILayout.Button(line, cur ? _cur : _btn, GUILayout.Height(30f)) && !cur)
                {
                    Plugin.SwitchModel(path);
                    _status = "已切换: " + Path.GetFileName(path);
                    _statusUntil = Time.unscaledTime + 3f;
                }
            }
            GUILayout.EndScrollView();
            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("重新扫描", _btn, GUILayout.Height(28f), GUILayout.Width(110f)))
                Plugin.ReloadModelList();
            // Opens the skin folder in the system file browser. Failures are ignored.
            if (GUILayout.Button("打开目录", _btn, GUILayout.Height(28f), GUILayout.Width(110f)))
                try { System.Diagnostics.Process.Start("explorer.exe", Plugin.SkinDir); }
                catch { }
            if (GUILayout.Button("关闭", _btn, GUILayout.Height(28f), GUILayout.Width(90f)))
                ToggleVisible();
            GUILayout.EndHorizontal();
            // Status text stays visible for three seconds of unscaled time, so it still expires
            // while the game's time scale is zero.
            if (Time.unscaledTime < _statusUntil)
                GUILayout.Label(_status, _label);
            GUILayout.EndArea();
        }

        /// <summary>
        /// Compares full paths case-insensitively. An empty side returns false, so no entry is
        /// marked while vanilla is worn.
        /// </summary>
        static bool SamePath(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b),
                StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Nine adjustment values for a model: three scale factors, three rotations and three offsets.
    /// Identity sets the scales to 1 and leaves everything else at zero.
    /// </summary>
    struct Tune
    {
        public float Scale, Width, Height;
        public float RotX, RotY, RotZ;
        public float YOffset, Forward, Right;

        public static readonly Tune Identity = new Tune { Scale = 1f, Width = 1f, Height = 1f };

        public static Tune FromConfig()
        {
            Tune t;
            t.Scale = ModConfig.Scale;
            t.Width = ModConfig.ScaleWidth;
            t.Height = ModConfig.ScaleHeight;
            t.RotX = ModConfig.RotX;
            t.RotY = ModConfig.RotY;
            t.RotZ = ModConfig.RotZ;
            t.YOffset = ModConfig.YOffset;
            t.Forward = ModConfig.OffsetForward;
            t.Right = ModConfig.OffsetRight;
            return t;
        }

        /// <summary>
        /// Writes nine comma-separated fields in invariant culture. Scales and offsets get two
        /// decimals and rotations whole degrees, so 1.234 becomes "1.23" and 12.6 degrees becomes
        /// "13". A decoded value may therefore fail Same against the original.
        /// </summary>
        public string Encode()
        {
            return F(Scale, "F2") + "," + F(Width, "F2") + "," + F(Height, "F2")
                + "," + F(RotX, "F0") + "," + F(RotY, "F0") + "," + F(RotZ, "F0")
                + "," + F(YOffset, "F2") + "," + F(Forward, "F2") + "," + F(Right, "F2");
        }

        static string F(float v, string fmt)
        {
            return v.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Uses exact float equality across all nine fields, with no tolerance.
        /// </summary>
        public bool Same(Tune o)
        {
            return Scale == o.Scale && Width == o.Width && Height == o.Height
                && RotX == o.RotX && RotY == o.RotY && RotZ == o.RotZ
                && YOffset == o.YOffset && Forward == o.Forward && Right == o.Right;
        }

        /// <summary>
        /// Accepts exactly nine fields in invariant culture. On any failure, t is left as Identity.
        /// For example, "1,1,1,0,180,0,0,0,0" parses with RotY = 180, while eight fields or a
        /// culture-specific decimal comma are rejected.
        /// </summary>
        public static bool TryParse(string s, out Tune t)
        {
            t = Identity;
            if (string.IsNullOrEmpty(s)) return false;
            string[] parts = s.Split(',');
            if (parts.Length != 9) return false;
            float[] v = new float[9];
            for (int i = 0; i < 9; i++)
            {
                if (!float.TryParse(parts[i].Trim(),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out v[i]))
                    return false;
            }
            // Each of the three scale factors must be at least 0.01. A zero or negative scale
            // makes the whole string invalid, even if every other field parsed.
            if (v[0] < 0.01f || v[1] < 0.01f || v[2] < 0.01f) return false;
            t.Scale = v[0]; t.Width = v[1]; t.Height = v[2];
            t.RotX = v[3]; t.RotY = v[4]; t.RotZ = v[5];
            t.YOffset = v[6]; t.Forward = v[7]; t.Right = v[8];
            return true;
        }

        /// <summary>
        /// Produces a readable one-line form for logs. Unlike Encode, it labels each group of
        /// values.
        /// </summary>
        public string Describe()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "scale={0:F2} wxz={1:F2} hy={2:F2} rot=({3:F0},{4:F0},{5:F0}) off=({6:F2},{7:F2},{8:F2})",
                Scale, Width, Height, RotX, RotY, RotZ, YOffset, Forward, Right);
        }
    }

    /// <summary>
    /// Per-bone record that pairs a game transform with the matching transform in the loaded model,
    /// together with rest rotations and flags that code elsewhere fills in and reads.
    /// </summary>
    sealed class BoneBinding
    {
        public Transform Game, Our;
        public Quaternion K, W0, LG, LO;
        public bool IsHead;
        public Quaternion GRest, GPRest;
        public bool Local;
        public Transform GameChild, OurChild;
        public Vector3 RestDirLocal;
        public bool Aim, AimSelf, ArmsDown, NoAim, ReachArm;
        /// <summary>
        /// The only field with a non-default initial value. All other fields start at zero, null or
        /// false.
        /// </summary>
        public float ArmsDownSide = 1f;
        public int Depth;
        public Quaternion LastRot;
        /// <summary>
        /// Each Last value has a matching Has flag. All of them start false or zero until code
        /// elsewhere records a value.
        /// </summary>
        public bool HasLast;
        public Quaternion LastGameRot;
        public bool HasLastGame;
        public Vector3 LastAimDir;
        public bool HasLastAimDir;
    }
}

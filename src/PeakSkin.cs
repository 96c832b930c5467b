/*
 * Loads the plugin's settings from a BepInEx config file into public static fields that the rest
 * of the plugin reads directly. Entry handles are kept only for the values written back at run
 * time: the model path, the vanilla flag and the nine transform values. ModelCatalog turns local
 * model files into content fingerprints, so a model can be named across players by id. An id
 * resolves to a path only when a file with that fingerprint was hashed here. Until Bind runs, the
 * fields hold their initializers and nothing is persisted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace PeakSkin
{
    /// <summary>
    /// Values are copied from the entries once in Bind, so later edits to the file are not seen
    /// until Bind runs again.
    /// </summary>
    public static class ModConfig
    {
        /// <summary>
        /// The file and the eleven kept entries stay null until Bind; every write-back path checks
        /// them, so calls made earlier only change the fields.
        /// </summary>
        private static ConfigFile _cfg;
        private static ConfigEntry<string> _vrmEntry;
        private static ConfigEntry<bool> _vanillaEntry;
        private static ConfigEntry<float> _scaleEntry, _scaleWidthEntry, _scaleHeightEntry, _rotXEntry, _rotYEntry, _rotZEntry, _yEntry, _fwdEntry, _rightEntry;

        public static void Bind(ConfigFile cfg)
        {
            _cfg = cfg;
            // Settings bound without a kept entry are read once here and never written back by
            // this class.
            Enabled = cfg.Bind("1.General", "Enabled", true, "启用换模").Value;
            _vrmEntry = cfg.Bind("1.General", "VrmPath", "", "当前模型文件路径；按 K 在面板里切换会自动写回这里");
            VrmPath = _vrmEntry.Value;
            _vanillaEntry = cfg.Bind("1.General", "Vanilla", false, "穿 PEAK 原版装扮，不替换自己的模型。面板里点「原版 PEAK 装扮」也会改这里；点任意一个模型文件就自动关掉");
            Vanilla = _vanillaEntry.Value;
            ReplaceOthers = cfg.Bind("1.General", "ReplaceOtherPlayers", false, "替换其他玩家：对方也装了 PeakSkin 且本地有同一份模型时，显示他自己选的模型；否则退回显示你当前这个模型。关掉就完全不碰别人").Value;
            SyncOwnModel = cfg.Bind("1.General", "SyncOwnModel", true, "联机时告诉同房间的 PeakSkin 用户你穿的哪个模型（只发一个文件指纹，不发模型文件本体）").Value;
            ShowOtherModels = cfg.Bind("1.General", "ShowOtherModels", true, "用对方自己选的模型显示别人。你本地没有那份模型时，对方的模型会保持原版（不会套错模型）").Value;
            PanelEnabled = cfg.Bind("1.General", "PanelKeyEnabled", true, "允许用 K 键打开换模面板").Value;

            AutoFit = cfg.Bind("2.Transform", "AutoFit", true, "按游戏角色身高自动缩放（推荐）").Value;
            _scaleEntry = cfg.Bind("2.Transform", "Scale", 1.0f, "额外缩放倍率（AutoFit 生效时是相对值）");
            Scale = _scaleEntry.Value;
            _scaleWidthEntry = cfg.Bind("2.Transform", "ScaleWidth", 1.0f, "横向（X/Z）缩放倍率，和 Scale 一起决定宽高比。面板里的模型编辑器会实时改这里");
            ScaleWidth = _scaleWidthEntry.Value;
            _scaleHeightEntry = cfg.Bind("2.Transform", "ScaleHeight", 1.0f, "竖向（Y）缩放倍率，和 Scale 一起决定宽高比。面板里的模型编辑器会实时改这里");
            ScaleHeight = _scaleHeightEntry.Value;
            _rotXEntry = cfg.Bind("2.Transform", "RotX", 0.0f, "整体俯仰（度，正=前倾）。模型编辑器实时改");
            RotX = _rotXEntry.Value;
            _rotYEntry = cfg.Bind("2.Transform", "RotY", 0.0f, "整体朝向（度）。和 YawOffset 的区别：这个不用重进游戏，滑块即时生效");
            RotY = _rotYEntry.Value;
            _rotZEntry = cfg.Bind("2.Transform", "RotZ", 0.0f, "整体侧倾（度，正=向右倒）。模型编辑器实时改");
            RotZ = _rotZEntry.Value;
            _yEntry = cfg.Bind("2.Transform", "YOffset", 0.0f, "上下偏移（米）");
            YOffset = _yEntry.Value;
            YawOffset = cfg.Bind("2.Transform", "YawOffset", 0.0f, "朝向偏移（度，180=掉头）").Value;
            AnchorToHip = cfg.Bind("2.Transform", "AnchorToHip", true, "钉在角色髋骨上（默认开）。PEAK 的角色是物理布娃娃，Character.transform 根本不移动，只有髋骨跟着人跑；关掉会退回旧锚点，模型就会停在原地不跟随").Value;
            _fwdEntry = cfg.Bind("2.Transform", "OffsetForward", 0.0f, "前后微调（米，相对模型自身朝向；模型比实际位置偏前/偏后时用它）");
            OffsetForward = _fwdEntry.Value;
            _rightEntry = cfg.Bind("2.Transform", "OffsetRight", 0.0f, "左右微调（米，相对模型自身朝向）");
            OffsetRight = _rightEntry.Value;
            GroundFeet = cfg.Bind("2.Transform", "GroundFeet", true, "脚落地（默认开）：髋部仍跟着游戏髋骨，但高度改成让模型自己的最低点（脚底）贴在游戏角色的最低点上。PEAK 的腿占身高 47%，这些模型只占 10-19%，只钉髋骨的话脚会悬空 0.3-0.9 米。第一人称不生效（那个视角的高度是另外框定的）。关掉=退回旧行为，模型会比地面高出一截").Value;

            FlipV = cfg.Bind("3.Render", "FlipV", true, "贴图 V 轴翻转（贴图上下颠倒时改这里）").Value;
            ShaderName = cfg.Bind("3.Render", "Shader", "", "强制指定着色器名，例如 Universal Render Pipeline/Lit；留空自动挑").Value;
            DumpShaders = cfg.Bind("3.Render", "DumpShaderNames", false, "启动时把所有可用着色器名写进日志（排查用）").Value;
            HideAllRenderers = cfg.Bind("3.Render", "HideAllCharacterRenderers", false, "隐藏角色下所有渲染器（含手持物品，慎用）").Value;
            HideWithGameBody = cfg.Bind("3.Render", "HideWithGameBody", true, "第一人称相机进入模型内部时自动隐藏（关掉会看到模型内部，一般不要关）").Value;
            FirstPersonBody = cfg.Bind("3.Render", "FirstPersonBody", true, "第一人称保留身体：只裁掉头部，手/脚/躯干照常显示（关掉=旧行为，相机进入模型内部就整只隐藏）").Value;
            FirstPersonNearClip = cfg.Bind("3.Render", "FirstPersonNearClip", 0.05f, "第一人称保留身体时的近裁剪距离（米）。相机钻进头部空腔后，比这个距离更近的东西会被裁掉").Value;
            // 默认多留两个部位：Tripo 系模型（PEAK Dolphin）的身体/裙摆/鱼尾经常把权重刷到了 lower_arm / lower_leg。
            // 只留 hand/foot 会把这些骨头全切掉 → 玩第一人称时看自己就是「光溜溜的」（用户反馈的问题）。
            var fpKeep = cfg.Bind("3.Render", "FirstPersonKeepBones",
                FpKeepDefault,
                "第一人称保留哪些部位（逗号分隔，按骨骼名包含匹配）。默认留手腕以下加小腿，因为模型的掌心权重常落在 lower_arm、整条小腿（含脚）落在 lower_leg，只留 hand/foot 会缺一块");
            // 一次性迁移：旧版默认值 FpKeepLegacy 在 Tripo 模型上会把腿切掉。旧配置文件里存的就是它，
            // 所以改了默认也不生效。如果你明确想回到只留手/脚，在 BepInEx/config/PeakSkin.cfg 里写 lower_arm,lower_leg 这样的自定义值就行。
            if (string.Equals(fpKeep.Value.Trim(), FpKeepLegacy, StringComparison.OrdinalIgnoreCase))
            {
                // Only the exact legacy list, ignoring case and surrounding spaces, is replaced;
                // any other custom list is kept. A failed save still leaves the new value in
                // memory for this session.
                fpKeep.Value = FpKeepDefault;
                try { cfg.Save(); } catch { }
            }
            FirstPersonKeepBones = fpKeep.Value;
            FirstPersonRadius = cfg.Bind("3.Render", "FirstPersonRadius", 0.18f, "第一人称保留的顶点还必须离自己那根骨头这么近（米）。Tripo 系模型（蓝色小肥鱼）把身体/裙摆/鱼尾的一大块权重刷到了手脚骨上（权重>0.5、最远 0.8 米），只按骨骼名筛会把它们拖到眼前。0=不限距离").Value;
            ArmsDown = cfg.Bind("3.Render", "ArmsDown", true, "待机双手垂在身侧：游戏上臂朝上或水平时，把模型上臂改成朝下（游戏本来就在下垂时不干预）").Value;
            GameMeshRestEuler = cfg.Bind("3.Render", "GameMeshRestEuler", "-90,0,0", "游戏网格节点 bind 时的世界欧拉角（PEAK 骨架是 Rx(-90)，一般不用动）").Value;
            // When the string is not three numbers, ParseEuler falls back to (-90,0,0), so a
            // malformed setting still gives the default rest rotation.
            GameMeshRest = Quaternion.Euler(ParseEuler(GameMeshRestEuler, new Vector3(-90f, 0f, 0f)));
            Retarget = cfg.Bind("3.Render", "Retarget", "aim",
                "绑骨方式：aim=让我们的骨头指向游戏同一节骨头的方向（推荐，不受模型 rest 姿势差异影响）；world=世界旋转直抄（旧版；VRM1.0/Blender 导出的模型手臂会举起来）；local=按关节角度差回放（对这些模型会变成手朝后）；right/conj=两种备选对齐摆法").Value;

            // 清掉旧版已经删掉的配置项。这俩控制的是已经被移除的「自由鼠标」功能，
            // 但旧配置文件里还留着，新装的人不会有，老玩家的 cfg 里会一直躺着两条幽灵配置。
            try { cfg.Remove(new BepInEx.Configuration.ConfigDefinition("4.Mouse", "FreeMouseKey")); } catch { }
            try { cfg.Remove(new BepInEx.Configuration.ConfigDefinition("4.Mouse", "FreeMouseWithPanel")); } catch { }
            // Each removal and the final save are wrapped separately, so one failure does not skip
            // the others; the save writes the file without the two removed keys.
            try { cfg.Save(); } catch { }
        }

        /// <summary>
        /// The field changes even before Bind, so the session uses the new path at once; it is
        /// persisted only when the entry exists, and save errors are swallowed.
        /// </summary>
        public static void SetVrmPath(string path)
        {
            VrmPath = path;
            if (_vrmEntry == null) return;
            try { _vrmEntry.Value = path; if (_cfg != null) _cfg.Save(); } catch { }
        }

        /// <summary>
        /// Same pattern as SetVrmPath: the flag takes effect in memory first, and the file is
        /// written only after Bind.
        /// </summary>
        public static void SetVanilla(bool on)
        {
            Vanilla = on;
            if (_vanillaEntry == null) return;
            try { _vanillaEntry.Value = on; if (_cfg != null) _cfg.Save(); } catch { }
        }

        /// <summary>
        /// Copies the nine transform fields into their entries and saves the file once. ModelEditor
        /// calls this on close, on Save and on reset. Any exception is swallowed, so the in-memory
        /// values stay in effect even if the write fails.
        /// </summary>
        public static void SaveTransform()
        {
            try
            {
                if (_scaleEntry != null) _scaleEntry.Value = Scale;
                if (_scaleWidthEntry != null) _scaleWidthEntry.Value = ScaleWidth;
                if (_scaleHeightEntry != null) _scaleHeightEntry.Value = ScaleHeight;
                if (_rotXEntry != null) _rotXEntry.Value = RotX;
                if (_rotYEntry != null) _rotYEntry.Value = RotY;
                if (_rotZEntry != null) _rotZEntry.Value = RotZ;
                if (_yEntry != null) _yEntry.Value = YOffset;
                if (_fwdEntry != null) _fwdEntry.Value = OffsetForward;
                if (_rightEntry != null) _rightEntry.Value = OffsetRight;
                if (_cfg != null) _cfg.Save();
            }
            catch { }
        }

        public static void Save()
        {
            try { if (_cfg != null) _cfg.Save(); } catch { }
        }

        /// <summary>
        /// Needs exactly three comma-separated numbers in invariant culture: " -90, 0 ,0" gives
        /// (-90,0,0), while "1,2", "x,0,0", null and empty all return the fallback.
        /// </summary>
        public static Vector3 ParseEuler(string s, Vector3 fallback)
        {
            if (string.IsNullOrEmpty(s)) return fallback;
            var p = s.Split(',');
            if (p.Length != 3) return fallback;
            float x, y, z;
            if (!float.TryParse(p[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out x)) return fallback;
            if (!float.TryParse(p[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out y)) return fallback;
            if (!float.TryParse(p[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out z)) return fallback;
            return new Vector3(x, y, z);
        }

        public static bool Enabled = true;
        public static string VrmPath = "";
        public static bool ReplaceOthers = false;
        public static bool SyncOwnModel = true;
        public static bool ShowOtherModels = true;
        public static bool PanelEnabled = true;
        // 二级开关：「穿原版」不等于「关掉换模」。换模关着时所有人（包括自己）都走原版逻辑，
        // 否则「关掉」就变成「自己穿着，别人看不到」—— 原版逻辑只给自己用。
        public static bool Vanilla = false;
        public static bool AutoFit = true;
        public static float Scale = 1f;
        public static float ScaleWidth = 1f, ScaleHeight = 1f;
        public static float RotX = 0f, RotY = 0f, RotZ = 0f;
        public static float YOffset = 0f;
        public static float YawOffset = 0f;
        public static bool AnchorToHip = true;
        public static float OffsetForward = 0f;
        public static float OffsetRight = 0f;
        public static bool GroundFeet = true;
        public static bool FlipV = true;
        public static string ShaderName = "";
        public static bool DumpShaders = false;
        public static bool HideAllRenderers = false;
        public static bool HideWithGameBody = true;
        public static bool FirstPersonBody = true;
        public static float FirstPersonNearClip = 0.05f;
        // 两个阶段的第一个：只按骨骼名筛（和 v1 完全一样，只是多留了 lower_arm / lower_leg）。
        private const string FpKeepDefault = "lower_arm,hand,thumb,wrist,finger,lower_leg,foot,toe,toes,ankle";
        // 旧版默认值。如果旧配置文件里还是这串，启动时会自动换成新的（上面）。
        private const string FpKeepLegacy = "hand,thumb,foot,toe,ankle,wrist,finger";
        public static string FirstPersonKeepBones = FpKeepDefault;
        // 已知的 Tripo 模型（蓝色小肥鱼、lime 绿鱼、紫色变形鱼）有一块身体/鱼尾/裙摆权重刷到了手脚骨上。
        // 只按骨骼名筛会把那一整块都留下来，正好挡在自己眼前。0 = 不限距离。
        public static float FirstPersonRadius = 0.18f;
        public static bool ArmsDown = true;
        public static string GameMeshRestEuler = "-90,0,0";
        // aim / world / local / right / conj
        public static string Retarget = "world";
        /// <summary>
        /// Bind derives this from GameMeshRestEuler; assigning the string later does not update the
        /// quaternion.
        /// </summary>
        public static Quaternion GameMeshRest = Quaternion.Euler(-90f, 0f, 0f);

    }

    /// <summary>
    /// 模型指纹目录。换模同步的核心约束：别人的 PeakSkin 不能想读哪个文件就读哪个
    /// （路径 = 内存读任意文件），所以对方告诉我们的是一个**不透明指纹**，
    /// 我们在本地把它解析成指纹 → 路径。
    /// 指纹算法和 peak-model-share 那边 cached_model_id 一字不差：
    ///   "<字节数十六进制>-" + FNV1a64(文件头 64k + 文件尾 64k)
    /// </summary>
    internal static class ModelCatalog
    {
        /// <summary>
        /// Both maps ignore case, so differently cased spellings of one path share an entry;
        /// Path2Id also serves as the fingerprint cache keyed by full path.
        /// </summary>
        private static readonly Dictionary<string, string> Id2Path = new Dictionary<string, string>(8, StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> Path2Id = new Dictionary<string, string>(8, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The head and tail chunks are fed to FNV-1a 64-bit using its standard offset basis and
        /// prime.
        /// </summary>
        private const int Chunk = 65536;
        private const ulong FnvOffset = 0xCBF29CE484222325UL;
        private const ulong FnvPrime = 0x100000001B3UL;

        public static void Rebuild(List<string> files)
        {
            // Clearing Path2Id drops the cache, so every listed file is hashed again, and a null
            // list leaves the catalog empty. Files with the same length, head and tail share one
            // id, and the later one in the list wins.
            Id2Path.Clear();
            Path2Id.Clear();
            if (files == null) return;
            for (int i = 0; i < files.Count; i++)
            {
                string p = files[i];
                if (string.IsNullOrEmpty(p)) continue;
                string id = IdOf(p);
                // Overwrites the full path that IdOf stored with the list entry as given.
                if (id != null) Id2Path[id] = p;
            }
            Plugin.Log("[net] catalog indexed " + Id2Path.Count + " model(s)");
        }

        /// <summary>返回文件指纹；算过的缓存起来。和对方的算法必须一字不差，否则永远对不上 → 卡原版。</summary>
        public static string IdOf(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            // A full path lets relative and absolute spellings share one cache entry; if
            // GetFullPath throws, the input is used unchanged.
            string key = Safe(path);
            string hit;
            if (Path2Id.TryGetValue(key, out hit)) return hit;
            string id = null;
            try { if (File.Exists(key)) id = Compute(key); }
            catch (Exception e) { Plugin.Log("[net] id failed for " + path + ": " + e.Message); }
            // Only successes are cached; a missing or unreadable file returns null and is tried
            // again on the next call.
            if (id != null)
            {
                Path2Id[key] = id;
                Id2Path[id] = key;
            }
            return id;
        }

        /// <summary>指纹反查本地路径。没有同一份模型就返回 null（调用方保持原版，绝不拿别的模型顶替）。</summary>
        public static string PathOf(string id)
        {
            // Only ids already hashed here resolve; an unknown id returns null rather than some
            // other file.
            if (string.IsNullOrEmpty(id)) return null;
            string p;
            return Id2Path.TryGetValue(id, out p) ? p : null;
        }

        public static bool Has(string id) { return PathOf(id) != null; }
        public static int Count { get { return Id2Path.Count; } }

        private static string Safe(string p)
        {
            try { return Path.GetFullPath(p); } catch { return p; }
        }

        private static string Compute(string path)
        {
            long len = new FileInfo(path).Length;
            ulong h = FnvOffset;
            byte[] buf = new byte[Chunk];
            using (var fs = File.OpenRead(path))
            {
                int n = fs.Read(buf, 0, Chunk);
                for (int i = 0; i < n; i++) { h ^= buf[i]; h *= FnvPrime; }
                // Files of at most two chunks hash only their first read: a 100000-byte file
                // contributes its first 65536 bytes.
                if (len > Chunk * 2)
                {
                    fs.Seek(-Chunk, SeekOrigin.End);
                    n = fs.Read(buf, 0, Chunk);
                    for (int i = 0; i < n; i++) { h ^= buf[i]; h *= FnvPrime; }
                }
            }
            // The id is the byte length in lowercase hex, a dash, and the hash as 16 zero-padded
            // hex digits. A 200000-byte file hashes bytes 0–65535 and 134464–199999, and its id
            // starts "30d40-".
            var sb = new System.Text.StringBuilder(24);
            sb.Append(len.ToString("x")).Append('-');
            sb.Append(h.ToString("x16"));
            return sb.ToString();
        }
    }
}

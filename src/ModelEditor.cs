/*
 * Draws a Unity immediate-mode overlay with nine sliders that read and write the transform fields
 * of ModConfig directly, so each drag changes the live values right away. OnGUI does nothing
 * unless Visible is set. When it does run, it builds the styles, the rows and the measured layout,
 * in that order, because measuring needs the first two. Slider moves only change memory: the
 * config file is written when the panel is closed by Hide, on Save, or on Reset.
 */
using System;
using UnityEngine;
using ZstdSharp;

namespace PeakSkin
{
    /// <summary>
    /// 模型编辑器：用滑块实时调整模型的大小、宽 XZ、高 Y、旋转 X/Y/Z 和上下/前后/左右偏移。
    /// 关闭或点「保存」时写回配置。
    /// </summary>
    internal sealed class ModelEditor : MonoBehaviour
    {
        public static ModelEditor Instance;
        public bool Visible;

        // ---- 样式 ----
        private GUIStyle _label, _val, _btn;
        // 参数表在第一次画时才建。
        private Param[] _params;

        // 布局常量。盒子按「列宽 + 间距」固定。
        private const float BoxX = 458f;        // 盒子左边沿的 x，屏幕太窄时往左收
        private const float PadX = 12f, PadY = 10f;
        private const float BtnH = 30f;
        private const float SliderMinW = 170f;  // 滑块最小可用宽 —— 标签和数值都可能很长，滑块至少要这么宽
        // 三列(名称/滑块/数值)的实际宽度，OnGUI 里按内容量出来。用不到就别占那块地。
        private float _labelW, _valW;

        /// <summary>滑块行距 —— 事先没法知道（字号跟分辨率走），第一帧量出来，之后固定，
        /// 不能每帧变，否则格子会抖。0 表示还没量过。</summary>
        private float _rowStep;
        private float _boxW;              // 盒子宽度 —— 按内容量出来，别写死

        private void Awake() { Instance = this; }

        public void Show() { Visible = true; Plugin.Log("[editor] open"); }

        // 关掉时才写回 BepInEx 配置 —— 滑块一动就写，每帧几十次 DiskWrite，卡。
        public void Hide()
        {
            // Returning early when already hidden means a second Hide does not save again.
            if (!Visible) return;
            ModConfig.SaveTransform();
            Visible = false;
            Plugin.Log("[editor] closed");
        }

        private static Param Row(string name, float min, float max,
            Func<float> get, Action<float> set, string fmt)
        {
            return new Param { Name = name, Min = min, Max = max, Get = get, Set = set, Fmt = fmt };
        }

        // 参数行。**每一项都是滑块，没有开关**，不然盒子高度说不准，格子会抖。
        // 这里列出 9 个影响渲染的字段。
        private void EnsureParams()
        {
            // Built once; each row's getter and setter close over a ModConfig static, so the
            // sliders work on the live values rather than copies.
            if (_params != null) return;
            _params = new Param[]
            {
                Row("大小",   0.1f, 2.5f, () => ModConfig.Scale,      (v) => ModConfig.Scale = v,         "F2"),
                Row("宽 XZ",  0.3f, 2f,   () => ModConfig.ScaleWidth, (v) => ModConfig.ScaleWidth = v,    "F2"),
                Row("高 Y",   0.3f, 2f,   () => ModConfig.ScaleHeight,(v) => ModConfig.ScaleHeight = v,   "F2"),
                Row("旋转X",  -180f, 180f, () => ModConfig.RotX,      (v) => ModConfig.RotX = v,         "F0"),
                Row("旋转Y",  -180f, 180f, () => ModConfig.RotY,      (v) => ModConfig.RotY = v,         "F0"),
                Row("旋转Z",  -180f, 180f, () => ModConfig.RotZ,      (v) => ModConfig.RotZ = v,         "F0"),
                Row("上下",   -0.8f, 0.8f, () => ModConfig.YOffset,    (v) => ModConfig.YOffset = v,      "F2"),
                Row("前后",   -0.8f, 0.8f, () => ModConfig.OffsetForward, (v) => ModConfig.OffsetForward = v, "F2"),
                Row("左右",   -0.8f, 0.8f, () => ModConfig.OffsetRight,   (v) => ModConfig.OffsetRight = v,   "F2"),
            };
        }

        private void BuildStyles()
        {
            // GUI.skin is only usable inside OnGUI, so the styles are created there on the first
            // call and kept; a non-null _label marks them as built.
            if (_label != null) return;
            // Unity 默认字体没有中文字形，这里从系统字体里按顺序挑一个：
            // 微软雅黑 → 黑体 → Arial Unicode MS → Arial。
            Font uiFont = null;
            // Unity uses the first listed name the system has; if creation throws, uiFont stays
            // null and the styles keep the skin's default font.
            try
            {
                uiFont = Font.CreateDynamicFontFromOSFont(
                    new[] { "Microsoft YaHei", "SimHei", "Arial Unicode MS", "Arial" }, 14);
            }
            catch { }
            _label = MakeStyle(GUI.skin.label,  TextAnchor.MiddleLeft);
            _val   = MakeStyle(GUI.skin.label,  TextAnchor.MiddleRight);
            _btn   = MakeStyle(GUI.skin.button, TextAnchor.MiddleCenter);
            _btn.padding = new RectOffset(4, 4, 4, 4);
            if (uiFont != null) { _label.font = uiFont; _val.font = uiFont; _btn.font = uiFont; }
        }

        /// <summary>
        /// Copies the skin style so the shared skin is untouched, then fixes size 14, no wrapping,
        /// overflow instead of clipping, and zero padding and margin so each rect is used exactly
        /// as given.
        /// </summary>
        private static GUIStyle MakeStyle(GUIStyle src, TextAnchor anchor)
        {
            var s = new GUIStyle(src);
            s.fontSize = 14;
            s.alignment = anchor;
            s.wordWrap = false;
            s.clipping = TextClipping.Overflow;
            s.padding = new RectOffset(0, 0, 0, 0);
            s.margin = new RectOffset(0, 0, 0, 0);
            return s;
        }

        private void Measure()
        {
            // A non-zero _rowStep marks the layout as measured, so row height and column widths
            // are fixed after the first pass.
            if (_rowStep > 0f) return;

            // 行距：字号跟分辨率走，事先不知道，得从样式量。滑块和数值标签竖着居中放，
            // 行距只需 **装得下一行文字**，不能给汉字预留上下各半行 —— 预留会让格子之间空一大截（本项目过去的「间隙」bug）。
            float th = _label.CalcSize(new GUIContent("国")).y;
            if (th <= 0f) th = 19f;
            // Text height plus 8, at least 24, rounded up: a measured 17 gives 25, a measured 12
            // gives 24.
            _rowStep = Mathf.Ceil(Mathf.Max(24f, th + 8f));

            // 列宽：**默认按内容量**，不估字符数。全部量标签/封顶数值里最宽的那个
            // （「-180」、「0.00」），取 max + 4px 余量。
            // 什么都不截断，也不留无用空白。
            float lw = 0f;
            for (int i = 0; i < _params.Length; i++) lw = Mathf.Max(lw, _label.CalcSize(new GUIContent(_params[i].Name)).x);
            _labelW = Mathf.Ceil(Mathf.Max(lw, 40f)) + 4f;

            float vw = Mathf.Max(_val.CalcSize(new GUIContent("-180")).x,
                                 _val.CalcSize(new GUIContent("0.00")).x);
            // The box width then adds padding, two 8 px gaps and the 170 px slider, with a floor
            // of 340: a label column of 44 and a value column of 36 sum to 290, so the box is 340.
            _valW = Mathf.Ceil(Mathf.Max(vw, 26f)) + 4f;

            // 盒子整体
            _boxW = Mathf.Ceil(Mathf.Max(340f, PadX * 2f + _labelW + 8f + SliderMinW + 8f + _valW));
        }

        // 重置下面这些字段：Scale / ScaleWidth / ScaleHeight / RotX / RotY / RotZ / YOffset / OffsetForward / OffsetRight。
        // 动完写回 BepInEx/config/PeakSkin.cfg。
        private void ResetAll()
        {
            // Unlike a slider move, a reset is written to the file at once; the sliders show the
            // new values on the next pass because they read ModConfig each time.
            ModConfig.Scale = 1f; ModConfig.ScaleWidth = 1f; ModConfig.ScaleHeight = 1f;
            ModConfig.RotX = ModConfig.RotY = ModConfig.RotZ = 0f;
            ModConfig.YOffset = ModConfig.OffsetForward = ModConfig.OffsetRight = 0f;
            ModConfig.SaveTransform();
            Plugin.Log("[editor] 已重置为默认");
        }

        private void OnGUI()
        {
            if (!Visible) { return; }
            // Measure reads _label and _params, so both must exist before it runs.
            BuildStyles();
            EnsureParams();
            Measure();

            // Box height is 2×10 padding, one step per row, an 8 px gap and the 30 px button row;
            // 9 rows at 25 give 283.
            int n = _params.Length;
            // 底下托的是一行 [重置][保存][关闭]，垂直间距横向自撑开 —— 整块都按行距算，事先没法写死。
            float boxH = PadY * 2f + n * _rowStep + 8f + BtnH;

            // 左边沿从 BoxX 开始，屏幕放不下时往左收，至少留 8px
            float bx = Mathf.Clamp(BoxX, 8f, Mathf.Max(8f, Screen.width - _boxW - 8f));
            // bx stays 458 on a 1920-wide screen; at 600 wide with a 340 box it becomes 252; at
            // 356 or narrower it bottoms out at 8.
            Rect box = new Rect(bx, 16f, _boxW, boxH);
            // 半透明黑底 + GUI.Box 边框。
            GUI.color = new Color(0f, 0f, 0f, 0.86f);
            // The GUI colour tints the white texture into the translucent black fill; it is reset
            // to white so the border and controls are not tinted.
            GUI.DrawTexture(box, Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Box(box, GUIContent.none);

            float x = box.x + PadX;
            float innerW = _boxW - PadX * 2f;
            float sliderX = x + _labelW + 8f;
            // Inner 316 minus label 44, value 36 and two 8 px gaps leaves a 220 px slider.
            float sliderW = Mathf.Max(60f, innerW - _labelW - 8f - _valW - 8f);
            float valX = sliderX + sliderW + 8f;

            float y = box.y + PadY;
            for (int i = 0; i < n; i++)
            {
                Param p = _params[i];
                // 行内文字竖着居中，行距只需装得下一行字
                GUI.Label(new Rect(x, y, _labelW, _rowStep),
                    p.Name, _label);

                float v = GUI.HorizontalSlider(new Rect(sliderX, y, sliderW, _rowStep),
                    p.Get(), p.Min, p.Max);
                // 取到 0.01，值没变就不写回。
                v = Mathf.Round(v * 100f) / 100f;
                // Values are rounded to two decimals (1.234 becomes 1.23). The setter is called
                // only when the rounded value differs, so GUI events with no movement write
                // nothing.
                if (!Mathf.Approximately(v, p.Get())) p.Set(v);

                // Reads the value again after a possible write, so the number matches the slider
                // in the same pass.
                GUI.Label(new Rect(valX, y, _valW, _rowStep),
                    p.Get().ToString(p.Fmt), _val);

                y += _rowStep;
            }

            // 重置 / 保存 / 关闭 ——「关闭」走 Hide()（会先写回配置）
            y += 8f;
            // With two 6 px gaps the three buttons exactly span the inner width: 316 gives about
            // 101.33 each.
            float bw = (innerW - PadX) / 3f;
            if (GUI.Button(new Rect(x, y, bw, BtnH), "重置", _btn)) ResetAll();
            if (GUI.Button(new Rect(x + bw + 6f, y, bw, BtnH), "保存", _btn))
            {
                ModConfig.SaveTransform();
                Plugin.Log(string.Format("[editor] 已保存 scale={0:F2} wxz={1:F2} hy={2:F2} rot=({3:F0},{4:F0},{5:F0})",
                    ModConfig.Scale, ModConfig.ScaleWidth, ModConfig.ScaleHeight,
                    ModConfig.RotX, ModConfig.RotY, ModConfig.RotZ));
            }
            if (GUI.Button(new Rect(x + (bw + 6f) * 2f, y, bw, BtnH), "关闭", _btn)) Hide();
        }

        /// <summary>
        /// Disabling the component hides the panel without Hide, so unsaved slider values are not
        /// written then.
        /// </summary>
        private void OnDisable() { Visible = false; }

        private sealed class Param
        {
            public string Name;
            public float Min, Max;
            public Func<float> Get;
            public Action<float> Set;
            public string Fmt;
        }
    }
}

using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakSkin
{
    /// <summary>
    /// Keeps the live avatars and, before every camera renders, lets each decide what that camera
    /// sees (VrmAvatar.ApplyVisibilityFor). Register runs inside AddComponent, before the avatar's
    /// fields are set, so nothing here reads the avatar until a camera renders.
    /// </summary>
    internal static class CameraVisibility
    {
        static readonly List<VrmAvatar> _live = new List<VrmAvatar>();
        static bool _hooked;

        public static void Register(VrmAvatar av)
        {
            if (av == null) return;
            // Re-enabling registers again, so the list is checked first.
            if (!_live.Contains(av)) _live.Add(av);
            if (_hooked) return;
            // Subscribed once for the whole process; the callback runs after LateUpdate, where the
            // avatars make their once-per-frame hide decision.
            _hooked = true;
            RenderPipelineManager.beginCameraRendering += BeforeCamera;
        }

        public static void Unregister(VrmAvatar av)
        {
            _live.Remove(av);
        }

        static void BeforeCamera(ScriptableRenderContext ctx, Camera cam)
        {
            // Backwards, so a destroyed avatar (equal to null) drops out where it is met.
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                if (_live[i] == null) { _live.RemoveAt(i); continue; }
                _live[i].ApplyVisibilityFor(cam);
            }
        }

        /// <summary>
        /// One line naming each camera and whether its culling mask draws the game body's layer
        /// and each layer our renderers are on.
        /// </summary>
        public static string Audit(Renderer[] ours, Renderer gameSignal)
        {
            int gameLayer = gameSignal != null ? gameSignal.gameObject.layer : -1;
            List<int> ourLayers = Layers(ours);
            StringBuilder sb = new StringBuilder("[mirror] audit: game body layer=" + gameLayer
                + " ours=" + string.Join(",", ourLayers.ConvertAll(l => l.ToString()).ToArray()));
            Camera[] cams = Camera.allCameras;
            for (int i = 0; i < cams.Length; i++)
            {
                Camera c = cams[i];
                if (c == null) continue;
                bool drawsGame = gameLayer >= 0 && (c.cullingMask & (1 << gameLayer)) != 0;
                bool drawsOurs = ourLayers.Count > 0;
                for (int k = 0; k < ourLayers.Count; k++)
                    if ((c.cullingMask & (1 << ourLayers[k])) == 0) drawsOurs = false;
                sb.Append(" | '").Append(c.name).Append("' mask=").Append(c.cullingMask.ToString("X8"))
                    .Append(" game=").Append(drawsGame ? "yes" : "no")
                    .Append(" ours=").Append(drawsOurs ? "yes" : "no");
            }
            if (cams.Length == 0) sb.Append(" | no camera");
            return sb.ToString();
        }

        /// <summary>
        /// Moves our renderers onto the game body's layer, so a camera that draws the game's body
        /// (a mirror, a spectator view) draws the avatar too.
        /// </summary>
        public static string AlignLayer(Renderer[] ours, Renderer gameSignal)
        {
            if (gameSignal == null) return "[mirror] no game body renderer; layers left alone";
            int layer = gameSignal.gameObject.layer;
            int moved = 0;
            List<int> from = Layers(ours);
            if (ours != null)
                for (int i = 0; i < ours.Length; i++)
                {
                    if (ours[i] == null || ours[i].gameObject.layer == layer) continue;
                    ours[i].gameObject.layer = layer;
                    moved++;
                }
            return moved == 0
                ? "[mirror] our renderers already on the game body layer " + layer
                : "[mirror] moved " + moved + " renderer(s) from layer "
                    + string.Join(",", from.ConvertAll(l => l.ToString()).ToArray()) + " to the game body layer " + layer;
        }

        static List<int> Layers(Renderer[] rs)
        {
            List<int> layers = new List<int>();
            if (rs == null) return layers;
            for (int i = 0; i < rs.Length; i++)
                if (rs[i] != null && !layers.Contains(rs[i].gameObject.layer)) layers.Add(rs[i].gameObject.layer);
            return layers;
        }
    }

    internal static class SmrHandoff
    {
        /// <summary>
        /// Makes every skinned renderer in the array skin every frame, on screen or not, so an
        /// explicit Camera.Render shows the current pose. Nulls and other renderers are skipped.
        /// </summary>
        public static void AlwaysUpdate(Renderer[] renderers)
        {
            if (renderers == null) return;
            for (int i = 0; i < renderers.Length; i++)
            {
                SkinnedMeshRenderer s = renderers[i] as SkinnedMeshRenderer;
                if (s != null) s.updateWhenOffscreen = true;
            }
        }
    }
}

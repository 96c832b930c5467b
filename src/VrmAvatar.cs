/*
 * Drives a custom humanoid model from the game character's skeleton once per frame, after the game
 * rig has been posed. LateUpdate first sorts the bone bindings parent-first and decides whether
 * the local camera sits inside the body. It then pulls the current tuning and scales, turns and
 * places ModelRoot on the game hips, optionally settling the soles on the floor. Last, it writes
 * each bound bone through one of five rotation paths. ApplyVisibilityFor reads the once-per-frame
 * hide decision for each camera and either disables renderers or swaps in cut meshes that keep
 * only hands and feet. The remaining public methods render portraits offscreen and build
 * diagnostic log lines from the same bindings.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PeakSkin
{
    /// <summary>
    /// An execution order of 30000 runs LateUpdate after scripts with lower or default order, so
    /// the game bones read here already hold this frame's pose.
    /// </summary>
    [DefaultExecutionOrder(30000)]
    internal sealed class VrmAvatar : MonoBehaviour
    {
        /// <summary>
        /// Static, so it is shared by every avatar. Only the world-rotation retarget path reads it:
        /// 1 and 3 put Align outside gRef, 2 puts it beside the game-relative rotation, so in this
        /// code 3 behaves like 1.
        /// </summary>
        public static int YawMode = 3; // 0=none,1=head,2=carrier,3=both

        /// <summary>
        /// Root that gets this avatar's scale, rotation and position every frame; LateUpdate does
        /// nothing while it or GameRef is null.
        /// </summary>
        public Transform ModelRoot;
        /// <summary>
        /// Its rotation is the reference frame of the world-rotation retarget path, and its forward
        /// aims the back portrait.
        /// </summary>
        public Transform GameRef;
        /// <summary>
        /// Anchor used when the hips can't be used: its position plus AnchorY.
        /// </summary>
        public Transform GameRoot;
        /// <summary>
        /// Game renderer whose bounds give the floor height for grounding and the body shell for
        /// the camera-inside test.
        /// </summary>
        public Renderer GameSignal;
        /// <summary>
        /// FpMesh sizes _fpTried, _fpMesh and _fullMesh from this array's length on first use and
        /// indexes them in parallel, so the array must keep its length after that.
        /// </summary>
        public Renderer[] OurRenderers;
        /// <summary>
        /// Game renderers that ReapplyHiding keeps switched off through forceRenderingOff.
        /// </summary>
        public Renderer[] Hidden;
        /// <summary>
        /// Sort orders these by transform depth so each parent bone is written before its children.
        /// The NoAim, Aim and head paths read b.Our.parent.rotation, which must already hold this
        /// frame's value.
        /// </summary>
        public BoneBinding[] Bindings;
        public bool IsLocalPlayer;
        /// <summary>
        /// Vertical offset added after anchoring and grounding; it is rewritten from the tuning
        /// every frame.
        /// </summary>
        public float YOffset;
        /// <summary>
        /// Height above GameRoot used only on the character-root anchor path.
        /// </summary>
        public float AnchorY;
        public Transform HeadBone;
        public Transform HipBone;
        /// <summary>
        /// Used by the camera-inside test and as the origin of the reach look-target.
        /// </summary>
        public Transform GameHead;
        public Transform GameTorso;
        /// <summary>
        /// OffsetForward and OffsetRight are in the model's rotated frame, so they turn with the
        /// body.
        /// </summary>
        public float OffsetForward;
        public float OffsetRight;
        /// <summary>
        /// Primary position anchor and the source of the teleport check that clears per-bone
        /// history.
        /// </summary>
        public Transform GameHip;
        /// <summary>
        /// Last fallback for the body facing when neither the character data, the camera nor the
        /// shoulders give one.
        /// </summary>
        public Transform GameRig;
        /// <summary>
        /// Together with ModelHipLocal, lets the model's own hips be placed exactly on GameHip
        /// instead of placing ModelRoot there.
        /// </summary>
        public bool HasModelHip;
        /// <summary>
        /// Model hip position in ModelRoot's local space before scaling; LateUpdate scales it by
        /// lossyScale and rotates it into world space.
        /// </summary>
        public Vector3 ModelHipLocal;
        public Character Character;
        public VrmModel SourceModel;
        public string ModelId;
        /// <summary>
        /// Debug mode that places the avatar in front of the camera facing it; it also turns off
        /// grounding and the local-camera hiding.
        /// </summary>
        public bool ShowInFront;
        /// <summary>
        /// Right-arm chain cached by CacheReachChain; the aim path lifts these bones while
        /// reaching, and UpdateReach samples them.
        /// </summary>
        private Transform _reachUpper;
        private Transform _reachLower;
        private Transform _reachHand;
        private Transform _reachGameHand;
        /// <summary>
        /// Seconds spent reaching so far; reset to zero whenever the character stops reaching.
        /// </summary>
        private float _reachHold;
        private int _reachSamples;
        public float DiagAt;
        public bool DiagDone;
        /// <summary>
        /// While set, body placement continues but no bone rotations are written and no snap
        /// history is updated.
        /// </summary>
        public bool FreezeRetarget;
        /// <summary>
        /// _poseT and _poseN drive the periodic pose dumps: three dumps, each after two more
        /// seconds.
        /// </summary>
        private float _poseT;
        private int _poseN;
        /// <summary>
        /// Static camera cache shared by all avatars, refreshed by FindCamera once it is no longer
        /// active and enabled.
        /// </summary>
        private static Camera _cam;
        /// <summary>
        /// World-space rest directions of the upper arms from CaptureRest; CandLine uses the left
        /// one, and a zero vector makes its predictions NaN.
        /// </summary>
        private Vector3 _restArmL;
        private Vector3 _restArmR;
        /// <summary>
        /// Returned by BodyYaw on frames where no facing source exists, so the avatar keeps its
        /// last heading instead of snapping to zero.
        /// </summary>
        private float _lastYaw;
        private bool _sorted;
        /// <summary>
        /// Parsed once from the config and kept in a static, so later config edits don't change
        /// which bones the first-person cut keeps.
        /// </summary>
        private static string[] _fpTokens;
        private bool _anchorLogged;
        /// <summary>
        /// The once-per-frame hide decision. ApplyVisibilityFor reads it for each camera, and
        /// ApplyGround skips grounding while it is set.
        /// </summary>
        private bool _visWantHide;
        /// <summary>
        /// Last eased floor correction in metres; _groundW is the 0..1 weight it is applied with.
        /// </summary>
        private float _groundShift;
        private float _groundW;
        /// <summary>
        /// The soles are set 4.5 cm above the game body's lowest bound.
        /// </summary>
        private const float GroundLift = 0.045f;
        private bool _groundLogged;
        /// <summary>
        /// _holdPrev logs hands busy or free only on a change; _holdN caps the busy hand-gap dumps
        /// at three in total.
        /// </summary>
        private bool _holdPrev;
        private int _holdN;
        private bool[] _fpTried;
        private Mesh[] _fpMesh;
        private Mesh[] _fullMesh;
        private bool _audited;
        private bool _flipLogged;
        /// <summary>
        /// Game bones bound to our hips and chest (or spine), used by BodyUpright. They differ from
        /// GameHip, which is assigned from outside.
        /// </summary>
        private Transform _gameHip;
        private Transform _gameChest;
        private float _snapT;
        private float _aimT;
        /// <summary>
        /// Last frame's GameHip position, compared each frame to detect a jump of more than two
        /// metres.
        /// </summary>
        private Vector3 _lastHipPos;
        private bool _haveHipPos;
        /// <summary>
        /// Text of the last camera-inside probe, added to the hide and show log lines.
        /// </summary>
        private string _visProbe;

        public void CapturePortrait(string dir, string tag) { Capture(dir, tag, false); }
        public void CapturePortraitBack(string dir, string tag) { Capture(dir, tag, true); }

        /// <summary>
        /// Renders the avatar alone into a 720x1024 PNG under dir. It builds a temporary disabled
        /// camera, frames the union of the avatar's renderer bounds, moves the renderers to layer
        /// 31 for the shot, and undoes everything in finally even when a step throws.
        /// </summary>
        public void Capture(string dir, string tag, bool behind)
        {
            GameObject go = null;
            RenderTexture rt = null;
            Texture2D tex = null;
            int[] layers = null;
            try
            {
                go = new GameObject("PeakMelmevikPortraitCam");
                Camera cam = go.AddComponent<Camera>();
                // A disabled camera draws only on the explicit Render call below, never on its own
                // in the game loop.
                cam.enabled = false;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0.13f, 0.14f, 0.17f, 1f);
                cam.fieldOfView = 32f;
                cam.nearClipPlane = 0.05f;
                cam.farClipPlane = 60f;
                cam.allowHDR = false;
                cam.allowMSAA = false;

                // Fallback framing box about 0.9 scaled units above the root, used only when no
                // renderer gives bounds.
                Bounds b = new Bounds(ModelRoot.position + Vector3.up * (0.9f * Scale), Vector3.one * 0.5f);
                bool has = false;
                if (OurRenderers != null)
                    for (int i = 0; i < OurRenderers.Length; i++)
                    {
                        Renderer r = OurRenderers[i];
                        if (r == null) continue;
                        // The has flag makes the first renderer replace the fallback box instead
                        // of being merged with it.
                        if (!has) { b = r.bounds; has = true; } else { b.Encapsulate(r.bounds); }
                    }
                Vector3 center = b.center;
                // The 32 degree FOV has a 16 degree half angle, so the distance fits the bounds
                // radius into view with a 15% margin. An extents length of 1.0 gives 1 / tan 16° ≈
                // 3.49, times 1.15 ≈ 4.01 m; tiny bounds are held to at least 0.25, about 1.0 m.
                float dist = Mathf.Max(0.25f, b.extents.magnitude) / Mathf.Tan(16f * Mathf.Deg2Rad) * 1.15f;
                Vector3 look = ModelRoot.rotation * Vector3.forward;
                if (behind && GameRef != null) look = GameRef.rotation * Vector3.forward;
                // The front shot stands along the model's forward so it sees the face; the back
                // shot stands opposite GameRef's forward. Both rise 5 cm above the centre.
                cam.transform.position = center + (behind ? -look : look) * dist + Vector3.up * 0.05f;
                cam.transform.LookAt(center, Vector3.up);
                Plugin.Log(string.Format("[portrait] framing bounds={0}..{1} center={2} dist={3:F2} camPos={4}",
                    b.min.ToString("F2"), b.max.ToString("F2"), center.ToString("F2"), dist,
                    cam.transform.position.ToString("F2")));

                if (OurRenderers != null)
                {
                    // Original layers are saved by index so finally can put each renderer back.
                    layers = new int[OurRenderers.Length];
                    for (int i = 0; i < OurRenderers.Length; i++)
                    {
                        Renderer r = OurRenderers[i];
                        if (r == null) continue;
                        layers[i] = r.gameObject.layer;
                        // Layer 31 matches the culling mask below, so only the avatar is drawn on
                        // the solid background.
                        r.gameObject.layer = 31;
                        // Forced on so renderers hidden for the local camera still appear in the
                        // shot.
                        r.enabled = true;
                    }
                    SmrHandoff.AlwaysUpdate(OurRenderers);
                }
                cam.cullingMask = 1 << 31;

                rt = new RenderTexture(720, 1024, 24);
                cam.targetTexture = rt;
                cam.Render();
                // ReadPixels copies from the active render texture, so rt must be active while
                // reading and cleared afterwards.
                RenderTexture.active = rt;
                tex = new Texture2D(720, 1024, TextureFormat.RGBA32, false);
                tex.ReadPixels(new Rect(0, 0, 720, 1024), 0, 0);
                tex.Apply();
                RenderTexture.active = null;
                cam.targetTexture = null;

                string path = System.IO.Path.Combine(dir, "portrait_" + tag + ".png");
                System.IO.File.WriteAllBytes(path, tex.EncodeToPNG());
                Plugin.Log("[portrait] " + path + " center=" + center.ToString("F2")
                    + " scale=" + Scale.ToString("F3"));
            }
            catch (Exception e) { Plugin.Log("[portrait] failed: " + e); }
            finally
            {
                // layers is null when the throw came before it was filled, and then no layer is
                // touched.
                if (OurRenderers != null && layers != null)
                    for (int i = 0; i < OurRenderers.Length; i++)
                    {
                        Renderer r = OurRenderers[i];
                        if (r != null) r.gameObject.layer = layers[i];
                    }
                if (RenderTexture.active != null) RenderTexture.active = null;
                if (rt != null) Destroy(rt);
                if (tex != null) Destroy(tex);
                if (go != null) Destroy(go);
            }
        }

        /// <summary>
        /// Lists each binding with its bind corrections K and W0 and the current game and model
        /// rotations; W0's angle from identity shows how far the bind pose is from the game's.
        /// </summary>
        public string DumpBind()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            if (Bindings == null) return "[bind] none";
            for (int i = 0; i < Bindings.Length; i++)
            {
                BoneBinding b = Bindings[i];
                if (b.Game == null) continue;
                sb.AppendFormat("{0} K={1} gameR={2} ourR={3} locS={4} lossyS={5} W0={6}({7:F0})\n",
                    b.Game.name, b.K.eulerAngles.ToString("F0"),
                    b.Game.rotation.eulerAngles.ToString("F0"),
                    b.Our == null ? "null" : b.Our.rotation.eulerAngles.ToString("F0"),
                    b.Our == null ? "null" : b.Our.localScale.ToString("F2"),
                    b.Our == null ? "null" : b.Our.lossyScale.ToString("F2"),
                    b.W0.eulerAngles.ToString("F0"), Quaternion.Angle(Quaternion.identity, b.W0));
                sb.AppendFormat("    our={0} depth={1} parent={2}\n",
                    b.Our == null ? "null" : b.Our.name, b.Depth,
                    b.Our == null || b.Our.parent == null ? "-" : b.Our.parent.name);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reports how far each model bone sits from its game bone in world metres, with the
        /// largest one named, then detail for Hip, Head and Hand_L and the renderer bound sizes.
        /// ModelRoot and GameRef must be non-null.
        /// </summary>
        public string DumpBones()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("[bones] ");
            float worst = 0f; string worstName = "-"; int cnt = 0;
            if (Bindings != null)
            {
                for (int i = 0; i < Bindings.Length; i++)
                {
                    BoneBinding b = Bindings[i];
                    if (b.Game == null || b.Our == null) continue;
                    cnt++;
                    Vector3 d = b.Our.position - b.Game.position;
                    float m = d.magnitude;
                    sb.AppendFormat("{0}={1:F3} ", b.Game.name, m);
                    if (m > worst) { worst = m; worstName = b.Game.name; }
                }
            }
            sb.AppendFormat("| bones={0} maxDev={1:F3}@ {2}", cnt, worst, worstName);
            sb.AppendFormat(" | rootPos={0} gameHip={1} charRoot={2} gameRef={3}",
                ModelRoot.position.ToString("F2"),
                GameHip == null ? "null" : GameHip.position.ToString("F2"),
                GameRoot == null ? "null" : GameRoot.position.ToString("F2"),
                GameRef.position.ToString("F2"));
            if (Bindings != null)
            {
                for (int i = 0; i < Bindings.Length; i++)
                {
                    BoneBinding b = Bindings[i];
                    if (b.Game == null || b.Our == null) continue;
                    string n = b.Game.name;
                    if (n != "Hip" && n != "Head" && n != "Hand_L") continue;
                    sb.AppendFormat(" | {0} our={1} game={2} ourLoc={3} ourRotE={4}",
                        n, b.Our.position.ToString("F2"), b.Game.position.ToString("F2"),
                        b.Our.localPosition.ToString("F3"), b.Our.localEulerAngles.ToString("F1"));
                }
            }
            if (OurRenderers != null)
            {
                sb.Append(" | bounds ");
                for (int i = 0; i < OurRenderers.Length; i++)
                {
                    Renderer r = OurRenderers[i];
                    if (r == null) continue;
                    Bounds b = r.bounds;
                    sb.AppendFormat("{0}:[{1}] ", r.name, b.size.ToString("F2"));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// On the first call it also logs the CameraVisibility audit and layer alignment; _audited
        /// is set before the try, so a failing audit is not retried. It returns a one-line state
        /// with the renderer counts, the union bounds and how far that union is from the game hips.
        /// </summary>
        public string Diagnose()
        {
            if (!_audited && OurRenderers != null && OurRenderers.Length > 0)
            {
                _audited = true;
                try
                {
                    Plugin.Log(CameraVisibility.Audit(OurRenderers, GameSignal));
                    Plugin.Log(CameraVisibility.AlignLayer(OurRenderers, GameSignal));
                }
                catch (Exception e) { Plugin.Log("[mirror] audit failed: " + e.Message); }
            }
            Plugin.Log("[pose diag] " + PoseLine());
            int enabled = 0, visible = 0;
            // A default Bounds sits at the origin, so haveUnion makes the first renderer replace
            // it rather than stretch it to the world origin.
            Bounds union = new Bounds();
            bool haveUnion = false;
            if (OurRenderers != null)
                for (int i = 0; i < OurRenderers.Length; i++)
                {
                    Renderer r = OurRenderers[i];
                    if (r == null) continue;
                    if (r.enabled) enabled++;
                    if (r.isVisible) visible++;
                    if (!haveUnion) { union = r.bounds; haveUnion = true; } else { union.Encapsulate(r.bounds); }
                }
            string align = "align=n/a";
            // Horizontal and vertical gaps are measured from GameHip, or GameRoot when there is no
            // hip.
            Transform anchor = GameHip != null ? GameHip : GameRoot;
            if (haveUnion && anchor != null)
            {
                Vector3 off = union.center - anchor.position;
                off.y = 0f;
                align = string.Format("offHoriz={0:F3} offVert={1:F3} (boundsCenter - {2})",
                    off.magnitude, union.center.y - anchor.position.y, anchor.name);
            }
            Camera cam = FindCamera();
            string camInfo = cam == null ? "no-camera" : string.Format("cam=({0:F2},{1:F2},{2:F2}) distToModel={3:F2}",
                cam.transform.position.x, cam.transform.position.y, cam.transform.position.z,
                Vector3.Distance(cam.transform.position,
                    ModelRoot == null ? Vector3.zero : ModelRoot.position));
            string sig = "signal=null";
            if (GameSignal != null)
            {
                sig = "signal.enabled=" + GameSignal.enabled.ToString()
                    + " signal.isVisible=" + GameSignal.isVisible.ToString();
                // Material property reads are best effort; any failure just leaves vghost out of
                // the line.
                try
                {
                    Material sm = GameSignal.sharedMaterial;
                    if (sm != null && sm.HasProperty("_VertexGhost"))
                        sig += " vghost=" + sm.GetFloat("_VertexGhost").ToString("F2");
                }
                catch { }
            }
            return string.Format(
                "root=({0:F2},{1:F2},{2:F2}) rotY={3:F1} scale={4:F3} ourEnabled={5}/{6} ourVisible={7} bounds={8}..{9} {10} {11} | {12}",
                ModelRoot.position.x, ModelRoot.position.y, ModelRoot.position.z,
                ModelRoot.eulerAngles.y, ModelRoot.lossyScale.x,
                enabled, OurRenderers == null ? 0 : OurRenderers.Length, visible,
                haveUnion ? union.min.ToString("F2") : "n/a",
                haveUnion ? union.max.ToString("F2") : "n/a",
                camInfo, sig, align);
        }

        internal static string Q(Quaternion q)
        {
            return string.Format("({0:F3},{1:F3},{2:F3},{3:F3})", q.x, q.y, q.z, q.w);
        }

        /// <summary>
        /// Prints world rotations as raw quaternions for three game and model bone pairs; a pair is
        /// left out when either name isn't bound.
        /// </summary>
        public string RotLine()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("root=").Append(Q(ModelRoot.rotation)).Append(" gameRef=").Append(Q(GameRef.rotation));
            string[,] map = new string[,] {
                { "Arm_L", "upper_arm.L" }, { "Elbow_L", "lower_arm.L" },
                { "AimJoint", "chest" } };
            for (int i = 0; i < map.GetLength(0); i++)
            {
                Transform g = Pick(map[i, 0]);
                Transform o = Pick(map[i, 1]);
                if (g == null || o == null) continue;
                sb.Append(" | ").Append(map[i, 1]).Append(" G=").Append(Q(g.rotation))
                  .Append(" O=").Append(Q(o.rotation));
            }
            return sb.ToString();
        }

        // Snapshot the rest direction of the upper arm segments and the head's rest facing.
        public void CaptureRest()
        {
            _restArmL = Segment("upper_arm.L", "lower_arm.L");
            _restArmR = Segment("upper_arm.R", "lower_arm.R");
            Transform head = Pick("head");
            // The model's forward is stored in the head's local frame, so head.rotation times it
            // later gives where the face points in the current pose. Call this while the model is
            // still in rest pose.
            if (head != null && ModelRoot != null) _restFaceLocal = Quaternion.Inverse(head.rotation) * ModelRoot.forward;
        }

        private Vector3 Segment(string a, string b)
        {
            Transform ta = Pick(a), tb = Pick(b);
            if (ta == null || tb == null) return Vector3.zero;
            Vector3 d = tb.position - ta.position;
            // A zero vector marks a missing or degenerate segment; ElevOf turns it into NaN.
            return d.sqrMagnitude > 1e-8f ? d.normalized : Vector3.zero;
        }

        /// <summary>
        /// Builds a head report: face pitch and azimuth, head and chest roll about the face, the
        /// neck-to-head axis, the game head's offset from its parent, and which retarget path the
        /// head binding takes.
        /// </summary>
        public string HeadLine()
        {
            Transform h = Pick("head"), n = Pick("neck"), gh = Pick("Head");
            Transform gp = gh != null ? gh.parent : null;
            System.Text.StringBuilder sb = new System.Text.StringBuilder("[head]");
            if (h != null && ModelRoot != null)
            {
                Vector3 face = h.rotation * _restFaceLocal;
                sb.Append(" face p/az=").Append(PitchDeg(face)).Append('/').Append(AzS(face));
                Vector3 mu = ModelRoot.up;
                // Roll is the signed angle from the model's up to the head's up around the face
                // direction; 0 means no roll.
                sb.Append(" roll=").Append(Mathf.RoundToInt(Vector3.SignedAngle(mu, h.up, face)));
                Transform ch = Pick("chest") ?? Pick("spine");
                if (ch != null) sb.Append(" trol=").Append(Mathf.RoundToInt(Vector3.SignedAngle(mu, ch.up, face)));
            }
            else
                sb.Append(" face=-");
            if (h != null && n != null)
            {
                Vector3 axis = h.position - n.position;
                sb.Append(" | axis=").Append(PitchDeg(axis)).Append('/').Append(AzS(axis));
            }
            else
                sb.Append(" | axis=-");
            if (gh != null && gp != null)
            {
                Vector3 pos = gh.position - gp.position;
                sb.Append(" | game=").Append(PitchDeg(pos)).Append('/').Append(AzS(pos));
            }
            else
                sb.Append(" | game=-");
            sb.Append(" | gameFwd p/az=")
              .Append(gh != null ? PitchDeg(gh.forward) : "-").Append('/')
              .Append(gh != null ? AzS(gh.forward) : "-");
            sb.Append(" | parent=").Append(gp != null ? gp.name : "-");
            sb.Append(" | path=").Append(HeadPath());
            return sb.ToString();
        }

        /// <summary>
        /// Returns a label for the head binding's path, checking the flags in a fixed order.
        /// </summary>
        private string HeadPath()
        {
            if (Bindings == null) return "n/a";
            for (int i = 0; i < Bindings.Length; i++)
            {
                BoneBinding b = Bindings[i];
                if (b.Our == null || b.Our.name.ToLowerInvariant() != "head") continue;
                if (b.NoAim) return "noaim";
                if (b.IsHead) return "head-euler";
                if (b.Aim) return b.AimSelf ? "aim-self" : "aim-child";
                if (b.Local) return "delta";
                return "world";
            }
            return "none";
        }

        /// <summary>
        /// Elevation in degrees from asin(y/|v|): (0,1,1) gives 45, a vector shorter than 1e-6
        /// gives a dash.
        /// </summary>
        private static string PitchDeg(Vector3 v)
        {
            float m = v.magnitude;
            if (m < 1e-6f) return "-";
            return (Mathf.Asin(Mathf.Clamp(v.y / m, -1f, 1f)) * Mathf.Rad2Deg).ToString("F0");
        }

        /// <summary>
        /// Predicts the left upper arm's elevation if Align were applied on the left, on the right
        /// or as a conjugation, next to the game's and the current model elevation. It needs
        /// CaptureRest to have filled _restArmL.
        /// </summary>
        public string CandLine()
        {
            if (Bindings == null) return "cand n/a";
            BoneBinding b = null;
            for (int i = 0; i < Bindings.Length; i++)
                if (Bindings[i].Game != null && Bindings[i].Game.name == "Arm_L") { b = Bindings[i]; break; }
            if (b == null || b.Our == null) return "cand n/a";
            Quaternion A = Align;
            Quaternion g = GameRef.rotation * (b.Game.rotation * b.K);
            // Quaternion products apply right to left, so here Align is applied last, in world
            // space.
            Quaternion l = A * g * b.W0;        // left-multiply the correction
            Quaternion r = g * b.W0 * A;        // right-multiply
            Quaternion c = A * g * Quaternion.Inverse(A) * b.W0;
            return string.Format("pred L: left={0:F0} right={1:F0} conj={2:F0} | game={3:F0} now={4:F0}",
                ElevOf(l, b.W0, _restArmL), ElevOf(r, b.W0, _restArmL),
                ElevOf(c, b.W0, _restArmL),
                Elev("Arm_L", "Elbow_L"), Elev("upper_arm.L", "lower_arm.L"));
        }

        /// <summary>
        /// Carries the rest direction into the bone's bind-local frame, turns it by the candidate
        /// world rotation, and returns its elevation. The input is already unit length, so y is the
        /// sine directly.
        /// </summary>
        private static float ElevOf(Quaternion worldRot, Quaternion bindRot, Vector3 restDirWorld)
        {
            if (restDirWorld.sqrMagnitude < 1e-8f) return float.NaN;
            Vector3 local = Quaternion.Inverse(bindRot) * restDirWorld;
            Vector3 now = worldRot * local;
            return Mathf.Asin(Mathf.Clamp(now.y, -1f, 1f)) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Compares upper and lower arm elevations and hand and head heights between the game rig
        /// (capitalised names) and the model, with the current retarget mode.
        /// </summary>
        public string PoseLine()
        {
            return string.Format(
                "elev game L={0:F0}/{1:F0} R={2:F0}/{3:F0} | ours L={4:F0}/{5:F0} R={6:F0}/{7:F0} | handY game={8:F2} ours={9:F2} | headY game={10:F2} ours={11:F2} | mode={12}",
                Elev("Arm_L", "Elbow_L"), Elev("Elbow_L", "Hand_L"),
                Elev("Arm_R", "Elbow_R"), Elev("Elbow_R", "Hand_R"),
                Elev("upper_arm.L", "lower_arm.L"), Elev("lower_arm.L", "hand.L"),
                Elev("upper_arm.R", "lower_arm.R"), Elev("lower_arm.R", "hand.R"),
                Y("Hand_L"), Y("hand.L"), Y("Head"), Y("head"), ModConfig.Retarget);
        }

        /// <summary>
        /// Elevation of the segment from bone a to bone b; (0,-1,1) gives -45. NaN when a bone is
        /// unbound or the segment has no length.
        /// </summary>
        private float Elev(string a, string b)
        {
            Transform ta = Pick(a), tb = Pick(b);
            if (ta == null || tb == null) return float.NaN;
            Vector3 d = tb.position - ta.position;
            float m = d.magnitude;
            return m < 1e-6f ? float.NaN : Mathf.Asin(Mathf.Clamp(d.y / m, -1f, 1f)) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Compares body and root yaw with foot azimuth, toe pitch and ankle and toe heights
        /// between the game rig and the model.
        /// </summary>
        public string LegLine()
        {
            return string.Format(
                "yawBody={0:F0} yawRoot={1:F0} | toeAz g/o L={2:F0}/{3:F0} R={4:F0}/{5:F0} | pitch g/o L={6:F0}/{7:F0} R={8:F0}/{9:F0} | ankY g/o L={10:F2}/{11:F2} | toeY g/o L={12:F2}/{13:F2}",
                BodyYaw(), ModelRoot == null ? 0f : ModelRoot.eulerAngles.y,
                Az("Foot_L", "S_Toe_1_L"), Az("foot.L", "toes.L"),
                Az("Foot_R", "S_Toe_1_R"), Az("foot.R", "toes.R"),
                Elev("Foot_L", "S_Toe_1_L"), Elev("foot.L", "toes.L"),
                Elev("Foot_R", "S_Toe_1_R"), Elev("foot.R", "toes.R"),
                Y("Foot_L"), Y("foot.L"), Y("S_Toe_1_L"), Y("toes.L"));
        }

        /// <summary>
        /// Lists each facing source BodyYaw may use beside the model's actual facing, to show which
        /// one is driving the yaw.
        /// </summary>
        public string YawLine()
        {
            Camera cam = FindCamera();
            CharacterData d = Character != null ? Character.data : null;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("[yaw] cam=").Append(AzS(cam != null ? cam.transform.forward : Vector3.zero));
            sb.Append(" look=").Append(AzS(d != null ? d.lookDirection_Flat : Vector3.zero));
            sb.Append(" yaw=").Append(AzS(BodyYaw()));
            sb.Append(" face=").Append(ModelRoot == null ? "-" : AzS(ModelRoot.forward));
            sb.Append(" rig=").Append(GameRig == null ? "null" : AzS(GameRig.forward));
            sb.Append(" spanAz g/o=").Append(AzS(Deg("Arm_R", "Arm_L"))).Append('/').Append(AzS(Deg("upper_arm.R", "upper_arm.L")));
            sb.Append(" rootY=").Append(ModelRoot == null ? "-" : AzS(ModelRoot.eulerAngles.y));
            sb.Append(" hipsPar=").Append(HipsParentName());
            return sb.ToString();
        }

        /// <summary>
        /// Azimuth of the horizontal vector from the left to the right bone, by Atan2(x, z): 0
        /// along +z, 90 along +x.
        /// </summary>
        private float Deg(string rName, string lName)
        {
            Transform r = Pick(rName), l = Pick(lName);
            if (r == null || l == null) return float.NaN;
            Vector3 s = r.position - l.position;
            s.y = 0f;
            return s.sqrMagnitude < 1e-8f ? float.NaN : Mathf.Atan2(s.x, s.z) * Mathf.Rad2Deg;
        }

        private static string AzS(float a) { return float.IsNaN(a) ? "-" : a.ToString("F0"); }
        /// <summary>
        /// Vectors that are nearly vertical or zero print as a dash instead of an unstable angle.
        /// </summary>
        private static string AzS(Vector3 v) { Vector3 f; return Flatten(v, out f) ? AzS(Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg) : "-"; }

        private string HipsParentName()
        {
            Transform h = Pick("hips");
            if (h == null) return "none";
            Transform p = h.parent;
            return p == null ? "scene" : p.name + (p == ModelRoot ? "(=ModelRoot)" : "");
        }

        private float Az(string a, string b)
        {
            Transform ta = Pick(a);
            Transform tb = Pick(b);
            if (ta == null || tb == null) return float.NaN;
            Vector3 d = tb.position - ta.position;
            if (d.sqrMagnitude < 1e-8f) return float.NaN;
            return Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        }

        private float Y(string name)
        {
            Transform t = Pick(name);
            return t == null ? float.NaN : t.position.y;
        }

        /// <summary>
        /// Linear scan that returns the first match, checking the game name before our name on each
        /// binding. The match is case-sensitive, so game Head and model head stay apart.
        /// </summary>
        private Transform Pick(string name)
        {
            if (Bindings == null) return null;
            for (int i = 0; i < Bindings.Length; i++)
            {
                BoneBinding b = Bindings[i];
                if (b.Game != null && b.Game.name == name) return b.Game;
                if (b.Our != null && b.Our.name == name) return b.Our;
            }
            return null;
        }

        // The hand bone on our rig, or the game's hand bone it is bound to.
        internal Transform HandBone(bool right, bool gameSide)
        {
            if (Bindings == null) return null;
            string want = right ? "hand.R" : "hand.L";
            for (int i = 0; i < Bindings.Length; i++)
            {
                BoneBinding b = Bindings[i];
                // Unlike Pick, this match ignores case.
                if (b.Our == null || !string.Equals(b.Our.name, want, StringComparison.OrdinalIgnoreCase)) continue;
                return gameSide ? b.Game : b.Our;
            }
            return null;
        }

        public void ToggleShowInFront()
        {
            ShowInFront = !ShowInFront;
            Plugin.Log("[debug] showInFront=" + ShowInFront);
        }

        /// <summary>
        /// The cached camera is reused while it is active and enabled. Otherwise Camera.main is
        /// tried, then the first active camera in Camera.allCameras; it returns null when there is
        /// none.
        /// </summary>
        private static Camera FindCamera()
        {
            if (_cam != null && _cam.isActiveAndEnabled) return _cam;
            _cam = Camera.main;
            if (_cam != null) return _cam;
            Camera[] all = Camera.allCameras;
            for (int i = 0; i < all.Length; i++)
                if (all[i] != null && all[i].isActiveAndEnabled) { _cam = all[i]; break; }
            return _cam;
        }

        /// <summary>
        /// Treats a zero parent scale axis as 1, so the division in LateUpdate can't produce an
        /// infinite local scale.
        /// </summary>
        private static float Safe(float v) { return Mathf.Approximately(v, 0f) ? 1f : v; }

        /// <summary>
        /// Yaw in degrees by Atan2(x, z): forward (1,0,0) gives 90. Each successful call also
        /// refreshes the fallback value.
        /// </summary>
        internal float BodyYaw()
        {
            Vector3 fwd;
            if (!TryBodyForward(out fwd)) return _lastYaw;
            _lastYaw = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
            return _lastYaw;
        }

        /// <summary>
        /// Tries facing sources in priority order and returns true on the first one with a usable
        /// horizontal part: carrier, rope or wall, look direction, local camera, shoulder line,
        /// game rig.
        /// </summary>
        internal bool TryBodyForward(out Vector3 fwd)
        {
            CharacterData d = Character != null ? Character.data : null;
            if (d != null)
            {
                // While being carried the body faces along the carrier's carry marker.
                if (d.carrier != null && d.carrier.refs != null && d.carrier.refs.carryPosRef != null)
                    return Flatten(d.carrier.refs.carryPosRef.forward, out fwd);

                // Hanging off rope or wall: face whatever the body is pressed against,
                // not where the camera points.
                if (d.isRopeClimbing) return Flatten(-d.ropeClimbWorldNormal, out fwd);
                if (d.isClimbing) return Flatten(-d.climbNormal, out fwd);

                // The flat look direction is the usual source when the character is on foot.
                if (Flatten(d.lookDirection_Flat, out fwd)) return true;
            }
            // For the local player the camera's horizontal aim is the next best facing.
            if (IsLocalPlayer)
            {
                Camera cam = FindCamera();
                if (cam != null && Flatten(cam.transform.forward, out fwd)) return true;
            }
            Transform s1 = Pick("Arm_R"), s2 = Pick("Arm_L");
            if (s1 == null || s2 == null)
            {
                s1 = Pick("S_Shoulder_R");
                s2 = Pick("S_Shoulder_L");
            }
            // The right-minus-left shoulder vector points sideways; turning it -90 degrees about
            // up gives forward. Facing +z, the span (1,0,0) becomes (0,0,1).
            if (s1 != null && s2 != null && Flatten(s1.position - s2.position, out fwd))
            {
                fwd = Quaternion.AngleAxis(-90f, Vector3.up) * fwd;
                return true;
            }

            // Only a fallback for when the shoulders are unavailable.
            if (GameRig != null && Flatten(GameRig.forward, out fwd)) return true;
            fwd = Vector3.zero;
            return false;
        }

        /// <summary>
        /// A horizontal part shorter than 0.01 fails, so straight up or down gives no direction.
        /// </summary>
        private static bool Flatten(Vector3 v, out Vector3 f)
        {
            f = new Vector3(v.x, 0f, v.z);
            if (f.sqrMagnitude < 0.0001f) { f = Vector3.zero; return false; }
            f.Normalize();
            return true;
        }

        /// <summary>
        /// Diagnostic only: it logs reach samples and never changes the pose. Samples are taken at
        /// least 0.6 s apart, at most three per reach.
        /// </summary>
        private void UpdateReach()
        {
            CharacterData d = Character != null ? Character.data : null;
            if (d == null || !d.isReaching)
            {
                _reachHold = 0f;
                _reachSamples = 0;
                _reachNextSample = 0f;
                return;
            }
            // A null chain stops sampling but still lets the reach time pass unlogged.
            if (_reachUpper == null || _reachHand == null) return;

            _reachHold += Time.unscaledDeltaTime;
            if (_reachSamples >= 3 || _reachHold < 0.6f || _reachHold < _reachNextSample) return;
            _reachSamples++;
            _reachNextSample = _reachHold + 0.6f;

            Vector3 shoulder = _reachUpper.position;
            Vector3 dir; float dist; string src;
            bool ok = TryReachDir(shoulder, out dir, out dist, out src);
            float gap = Vector3.Distance(shoulder, _reachHand.position);
            float gameGap = _reachGameHand != null ? Vector3.Distance(shoulder, _reachGameHand.position) : 0f;
            string vpText = "no-cam", gvpText = "no-cam";
            Camera cam = Camera.main;
            if (cam != null)
            {
                Vector3 vp = cam.WorldToViewportPoint(_reachHand.position);
                vpText = "(" + vp.x.ToString("F2") + "," + vp.y.ToString("F2") + "," + vp.z.ToString("F2") + ")";
                if (_reachGameHand != null)
                {
                    Vector3 gw = cam.WorldToViewportPoint(_reachGameHand.position);
                    gvpText = "(" + gw.x.ToString("F2") + "," + gw.y.ToString("F2") + "," + gw.z.ToString("F2") + ")";
                }
            }
            Plugin.Log("[reach] t=" + _reachHold.ToString("F2") + "s src=" + src + " ok=" + ok + " arm=" + gap.ToString("F3")
                + " gameHand=" + gameGap.ToString("F3") + " dir=(" + dir.ToString("F2") + ") range=" + dist.ToString("F2")
                + " vp=" + vpText + " gameVp=" + gvpText);
        }

        // The reach direction comes from the game's hand bone, or failing that from a point
        // ahead of the head along the look direction.
        private bool TryReachDir(Vector3 shoulder, out Vector3 dir, out float dist, out string src)
        {
            dir = Vector3.zero; dist = 0f; src = "none";

            if (_reachGameHand != null)
            {
                Vector3 d = _reachGameHand.position - shoulder;
                float m = d.magnitude;
                if (m > 1e-3f) { dir = d / m; dist = m; src = "game-hand"; return true; }
            }
            Vector3 look, axR, axU;
            if (TryLookBasis(out look, out axR, out axU))
            {
                Transform head = GameHead != null ? GameHead : Pick("Head");
                if (head != null)
                {
                    // The fallback target is 1.5 m ahead of the head, 15 cm to its right and 10 cm
                    // below it.
                    Vector3 target = head.position + look * 1.5f + axR * 0.15f - axU * 0.1f;
                    Vector3 d = target - shoulder;
                    float m = d.magnitude;
                    if (m > 1e-3f) { dir = d / m; dist = m; src = "look-target"; return true; }
                }
            }
            return false;
        }

        /// <summary>
        /// Builds an orthonormal look, right and up basis. With look (0,0,1), up × look gives right
        /// (1,0,0), and look × right gives up (0,1,0).
        /// </summary>
        private bool TryLookBasis(out Vector3 look, out Vector3 right, out Vector3 up)
        {
            look = right = up = Vector3.zero;
            CharacterData d = Character != null ? Character.data : null;
            if (d != null && d.lookDirection.sqrMagnitude > 0.0001f)
            {
                look = d.lookDirection.normalized;
                right = Vector3.Cross(Vector3.up, look);
                // A vertical look direction has no defined right, so the method fails here without
                // trying the camera.
                if (right.sqrMagnitude < 1e-6f) return false;
                right.Normalize();
                up = Vector3.Cross(look, right).normalized;
                return true;
            }
            if (IsLocalPlayer)
            {
                Camera cam = FindCamera();
                if (cam != null)
                {
                    look = cam.transform.forward;
                    right = cam.transform.right;
                    up = cam.transform.up;
                    return true;
                }
            }
            if (d != null && Flatten(d.lookDirection_Flat, out look))
            {
                right = Vector3.Cross(Vector3.up, look).normalized;
                up = Vector3.Cross(look, right).normalized;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The hang is allowed when the character is unknown. Otherwise it needs ground contact,
        /// free hands, no climbing or reaching, and movement input below 0.2 in length
        /// (sqrMagnitude 0.04).
        /// </summary>
        private bool ArmsHangAllowed()
        {
            // The arms only hang while standing still on the ground with free hands.
            if (Character == null) return true;
            CharacterData cd = Character.data;
            if (cd == null) return true;
            if (cd.isReaching || cd.isClimbing || cd.isRopeClimbing || cd.isVineClimbing) return false;
            if (cd.carrier != null || cd.grabJoint != null) return false;
            // Holding an item means the arm is raised.
            if (cd.currentItem) return false;
            return cd.isGrounded && cd.worldMovementInput_Lerp.sqrMagnitude < 0.04f;
        }

        // True while the body is carried, grabbing or holding an item.
        private bool HandsBusy()
        {
            CharacterData d = Character != null ? Character.data : null;
            if (d == null) return false;
            if (d.carrier != null || d.grabJoint != null) return true;
            return d.currentItem;
        }

        public string HandLine()
        {
            return "L " + HandGap("Hand_L") + " | R " + HandGap("Hand_R");
        }

        private string HandGap(string name)
        {
            if (Bindings == null) return "n/a";
            for (int i = 0; i < Bindings.Length; i++)
            {
                BoneBinding b = Bindings[i];
                if (b.Game == null || b.Our == null || b.Game.name != name) continue;
                Vector3 d = b.Our.position - b.Game.position;
                return string.Format("d=({0:F2},{1:F2},{2:F2}) |d|={3:F3} dy={4:F3}",
                    d.x, d.y, d.z, d.magnitude, d.y);
            }
            return "unbound";
        }

        /// <summary>
        /// Dot of the game hip-to-chest axis with world up: 1 upright, 0 lying flat. It returns 1
        /// when the bones are unknown, so the arm hang stays allowed.
        /// </summary>
        private float BodyUpright()
        {
            if (_gameHip == null || _gameChest == null) return 1f;
            Vector3 axis = _gameChest.position - _gameHip.position;
            if (axis.sqrMagnitude < 0.0001f) return 1f;
            return Vector3.Dot(axis.normalized, Vector3.up);
        }

        /// <summary>
        /// Computes each model bone's transform depth and sorts ascending, so parents come before
        /// children in LateUpdate, then rebuilds the cached bone references. Call it again whenever
        /// Bindings is replaced.
        /// </summary>
        public void Sort()
        {
            if (Bindings == null) { _sorted = true; return; }
            for (int i = 0; i < Bindings.Length; i++) Bindings[i].Depth = DepthOf(Bindings[i].Our);
            Array.Sort(Bindings, delegate(BoneBinding a, BoneBinding b) { return a.Depth.CompareTo(b.Depth); });
            _sorted = true;
            CacheReachChain();
        }

        /// <summary>
        /// Finds the right-arm chain and the game bones behind hips and chest by the model's
        /// lower-case bone names. Chest is assigned without condition, so it wins over spine in
        /// either order.
        /// </summary>
        private void CacheReachChain()
        {
            _reachUpper = _reachLower = _reachHand = null;
            _reachGameHand = null;
            _gameHip = _gameChest = null;
            if (Bindings == null) return;
            for (int i = 0; i < Bindings.Length; i++)
            {
                Transform t = Bindings[i].Our;
                if (t == null) continue;
                string n = t.name.ToLowerInvariant();
                if (n == "upper_arm.r") _reachUpper = t;
                else if (n == "lower_arm.r") _reachLower = t;
                else if (n == "hand.r") { _reachHand = t; _reachGameHand = Bindings[i].Game; }
                else if (n == "hips") _gameHip = Bindings[i].Game;
                else if (n == "chest") _gameChest = Bindings[i].Game;
                else if (n == "spine" && _gameChest == null) _gameChest = Bindings[i].Game;
            }
        }

        /// <summary>
        /// Counts ancestors up to the scene root, with a cap of 501 steps.
        /// </summary>
        private static int DepthOf(Transform t)
        {
            int d = 0;
            while (t != null && t.parent != null) { t = t.parent; d++; if (d > 500) break; }
            return d;
        }

        /// <summary>
        /// forceRenderingOff keeps the game renderers drawn off while they stay enabled; call this
        /// again whenever something may have turned them back on.
        /// </summary>
        public void ReapplyHiding()
        {
            if (Hidden == null) return;
            for (int i = 0; i < Hidden.Length; i++)
            {
                Renderer r = Hidden[i];
                if (r != null && !r.forceRenderingOff) r.forceRenderingOff = true;
            }
        }

        // The local player follows the config, remote players use the Live tuning.
        private void SyncLiveTuning()
        {
            Tune t = IsLocalPlayer ? Tune.FromConfig() : Live;
            // The slider scale is multiplied by the auto-fit factor, so 1.1 with a fit of 0.9
            // gives 0.99. Any Scale set from outside is overwritten here every frame.
            Scale = t.Scale * AutoFitScale;
            _widthRatio = t.Width;
            _heightRatio = t.Height;
            YOffset = t.YOffset;
            OffsetForward = t.Forward;
            OffsetRight = t.Right;
            AnchorToHip = ModConfig.AnchorToHip;
            GroundFeet = ModConfig.GroundFeet;
            // The manual tilt, applied to the root, to aim directions and to world-path bones.
            _extraRot = Quaternion.Euler(t.RotX, t.RotY, t.RotZ);
        }

        /// <summary>
        /// Per-frame pipeline. Visibility and tuning come first, then scale, rotation and position
        /// of the root, then the teleport check, then the bone writes. Snap logging last saves this
        /// frame's rotations for the next frame's limits.
        /// </summary>
        private void LateUpdate()
        {
            if (!_sorted) Sort();   // in case the model is added after Start()
            if (ModelRoot == null || GameRef == null) return;
            // Runs before placement so ApplyGround below reads this frame's hide decision.
            ApplyVisibility();
            SyncLiveTuning();

            Quaternion gRef = GameRef.rotation;
            Quaternion invRef = Quaternion.Inverse(gRef);
            Quaternion align = Align;
            // aRot and aCarry place Align on the two sides of gRef in the world retarget path,
            // chosen by YawMode.
            Quaternion aRot = (YawMode == 1 || YawMode == 3) ? align : Quaternion.identity;
            Quaternion aCarry = (YawMode == 2) ? align : Quaternion.identity;

            Camera ourCam = ShowInFront ? FindCamera() : null;
            Quaternion extra = Quaternion.identity;
            Vector3 camFwd = Vector3.zero;
            if (ourCam != null)
            {
                camFwd = ourCam.transform.forward; camFwd.y = 0f;
                if (camFwd.sqrMagnitude < 0.0001f) camFwd = Vector3.forward;
                camFwd.Normalize();
                // Lives in local space, so the manual tilt composes on top of it.
                extra = Quaternion.LookRotation(-camFwd, Vector3.up) * Quaternion.Inverse(gRef);
            }

            // Lossy so live scale slider changes take effect.
            Vector3 parentLossy = ModelRoot.parent != null ? ModelRoot.parent.lossyScale : Vector3.one;
            float w = Scale * _widthRatio;
            float h = Scale * _heightRatio;
            // Dividing by the parent's lossy scale makes the world size exactly w by h. For Scale
            // 1.2, width 1 and a parent scale of 2, the local scale is 0.6 and the world scale
            // 1.2.
            ModelRoot.localScale = new Vector3(w / Safe(parentLossy.x),
                                               h / Safe(parentLossy.y),
                                               w / Safe(parentLossy.z));

            // Facing follows the body's own yaw each frame.
            Quaternion rot = _extraRot * extra * align * Quaternion.Euler(0f, BodyYaw(), 0f);
            // Set before hipTilt below, which needs this rotation and the scale just written. The
            // yaw is the innermost turn, then Align, the camera turn and the manual tilt
            // outermost.
            ModelRoot.rotation = rot;

            // Anchor on the real hips bone so a lean or a squat moves the avatar with it.
            Vector3 hipTilt = Vector3.zero;
            if (HasModelHip)
                hipTilt = rot * Vector3.Scale(ModelHipLocal, ModelRoot.lossyScale);

            // The game's hips bone is the actual pelvis; the character root is only the fallback.
            Vector3 basePos;
            if (AnchorToHip && GameHip != null && HasModelHip)
                basePos = GameHip.position - hipTilt;
            else if (GameRoot != null)
                basePos = GameRoot.position + Vector3.up * AnchorY;
            else
                basePos = ModelRoot.position;
            // Grounding needs the hip anchor and is skipped in show-in-front mode.
            if (ourCam == null && GroundFeet && AnchorToHip && GameHip != null && HasModelHip)
                ApplyGround(ref basePos);

            Vector3 pos = basePos + Vector3.up * YOffset;
            if (OffsetForward != 0f || OffsetRight != 0f)
                pos += rot * new Vector3(OffsetRight, 0f, OffsetForward);

            if (ourCam != null)
            {
                // Camera aim each frame so turning stays on track instead of staircasing.
                pos = ourCam.transform.position + camFwd * FrontDistance;
                // In front of the camera only the horizontal position changes; the height still
                // follows the anchor plus YOffset.
                pos.y = basePos.y + YOffset;
            }

            ModelRoot.position = pos;
            // Logged once, after GameHip is first set, to compare the hip and root anchors.
            if (!_anchorLogged && GameHip != null)
            {
                _anchorLogged = true;
                Plugin.Log(string.Format("[anchor] hip=({0}) charRoot=({1}) hipToRoot=({2}) gap={3:F2} anchor={4}",
                    GameHip.position.ToString("F2"),
                    GameRoot == null ? "null" : GameRoot.position.ToString("F2"),
                    hipTilt.ToString("F2"),
                    GameRoot == null ? 0f : Vector3.Distance(GameHip.position, GameRoot.position),
                    (AnchorToHip && HasModelHip) ? "hip-bone" : "character-root"));
            }

            UpdateReach();

            // A jump of the hips by more than two metres in one frame clears the per-bone
            // history, so that frame copies the game instead of limiting the change.
            bool cHandsBusy;
            if (GameHip != null)
            {
                // 4 is the squared distance, so the threshold is 2 m. _lastHipPos is refreshed
                // every frame, so only consecutive frames are compared.
                if (_haveHipPos && (GameHip.position - _lastHipPos).sqrMagnitude > 4f && Bindings != null)
                {
                    for (int i = 0; i < Bindings.Length; i++)
                    {
                        Bindings[i].HasLast = false;
                        Bindings[i].HasLastGame = false;
                        Bindings[i].HasLastAimDir = false;
                    }
                }
                _lastHipPos = GameHip.position;
                _haveHipPos = true;
            }

            if (Bindings != null && !FreezeRetarget)
            {
                _uprightNow = BodyUpright();
                // Eased at 2.5 per second, so a full change from upright to flat takes 0.4 s.
                _uprightSm = Mathf.MoveTowards(_uprightSm, _uprightNow, Time.unscaledDeltaTime * 2.5f);
                // Blend the whole arm hang instead of switching it, or lying flat or going ragdoll
                // turns it back on for a frame and the arm whips while the direction flips.
                float clampTarget = _uprightSm > 0.6f ? 1f : 0f;
                // The hang weight returns at 2 per second (0.5 s) and leaves at 8 per second
                // (0.125 s), so it goes quickly when the body tips over.
                _armClampW = Mathf.MoveTowards(_armClampW, clampTarget, Time.unscaledDeltaTime * (clampTarget > _armClampW ? 2f : 8f));
                // Uses the same 0.6 threshold as the clamp target, only to log the state change.
                bool upNow = _uprightSm > 0.6f;
                if (upNow != _armClampUpright)
                {
                    _armClampUpright = upNow;
                    Plugin.Log("[armsdown] " + (upNow ? "re-enabled" : "disabled: body not upright") + " (upright=" + _uprightNow.ToString("F2") + " w=" + _armClampW.ToString("F2") + ")");
                }
                for (int i = 0; i < Bindings.Length; i++)
                {
                    BoneBinding b = Bindings[i];
                    if (b.Game == null || b.Our == null) continue;
                    // NoAim bones stay at rest relative to their parent: the parent's world
                    // rotation times the stored local rest LO, or ModelRoot when there is no
                    // parent.
                    if (b.NoAim)
                    {
                        Transform p = b.Our.parent;
                        b.Our.rotation = (p != null ? p.rotation : ModelRoot.rotation) * b.LO;
                        continue;
                    }
                    if (b.Aim)
                    {
                        // Aim from the game's own bone positions rather than its rotations.
                        Vector3 gameDir;
                        // The direction runs from the game bone to its child, or from its parent
                        // to the bone for the end of a chain.
                        if (b.GameChild != null) gameDir = b.GameChild.position - b.Game.position;
                        else if (b.Game.parent != null) gameDir = b.Game.position - b.Game.parent.position;
                        else gameDir = Vector3.zero;
                        bool aimOk = gameDir.sqrMagnitude > 1e-6f;
                        // A degenerate direction reuses last frame's aim; with no history either,
                        // the bone goes to rest.
                        if (!aimOk && b.HasLastAimDir) { gameDir = b.LastAimDir; aimOk = true; }
                        if (!aimOk) { Transform p = b.Our.parent; b.Our.rotation = (p != null ? p.rotation : ModelRoot.rotation) * b.LO; continue; }
                        Vector3 cand = gameDir.normalized;
                        Vector3 prevAim = b.LastAimDir;
                        bool havePrevAim = b.HasLastAimDir;
                        // A one-frame jump of more than 90 degrees while the game bone barely turned is
                        // dropped; any other jump is limited to an allowance that grows with the game
                        // bone's own turn.
                        if (havePrevAim)
                        {
                            // LastGameRot is written later, in the snap loop, so here it still
                            // holds the previous frame's game rotation.
                            float gameTurn = b.HasLastGame ? Quaternion.Angle(b.LastGameRot, b.Game.rotation) : 0f;
                            // A game turn of 8° allows 30°; any turn up to 4° gives the 20° floor.
                            float allow = Mathf.Max(20f, gameTurn * 2.5f + 10f);
                            float ourTurn = Vector3.Angle(prevAim, cand);
                            if (ourTurn > 90f && gameTurn < 20f)
                            {
                                cand = prevAim;
                                if (Time.unscaledTime >= _aimT)
                                {
                                    _aimT = Time.unscaledTime + 0.35f;
                                    Plugin.Log(string.Format("[aim] {0}: dropped a {1:F0} deg one-frame jump (game turned {2:F0})",
                                        b.Our.name, ourTurn, gameTurn));
                                }
                            }
                            else if (ourTurn > allow)
                            {
                                // When the two directions are parallel or opposite the cross
                                // product vanishes, so world up and then world right give a usable
                                // axis.
                                Vector3 cross = Vector3.Cross(prevAim, cand);
                                if (cross.sqrMagnitude < 1e-8f) cross = Vector3.Cross(prevAim, Vector3.up);
                                if (cross.sqrMagnitude < 1e-8f) cross = Vector3.Cross(prevAim, Vector3.right);
                                // Turns the previous aim by exactly the allowance toward the new
                                // one.
                                cand = Quaternion.AngleAxis(allow, cross.normalized) * prevAim;
                                if (Time.unscaledTime >= _aimT)
                                {
                                    _aimT = Time.unscaledTime + 0.35f;
                                    Plugin.Log(string.Format("[aim] {0}: direction jumped {1:F0} deg in one frame (game turned {2:F0}) -- limited to {3:F0}",
                                        b.Our.name, ourTurn, gameTurn, allow));
                                }
                            }
                        }
                        // Stored before the tilt, reach lift and hang are applied, so the jump
                        // limiter compares game-derived directions from frame to frame.
                        b.LastAimDir = cand; b.HasLastAimDir = true;
                        Transform ourParent = b.Our.parent;
                        Quaternion ap = (ourParent != null ? ourParent.rotation : ModelRoot.rotation) * b.LO;
                        // restDir is where the bone points at rest under its current parent;
                        // FromToRotation from it to cand, applied to ap, turns the rest pose onto
                        // the aim.
                        Vector3 restDir = ap * b.RestDirLocal;     // the model's bone points its own way; FromToRotation needs from == this
                        cand = _extraRot * cand;                   // the manual tilt applies to aim as well as head
                        // While reaching, the right arm chain never aims below a slight upward lift.
                        if (b.Our == _reachUpper || b.Our == _reachLower || b.Our == _reachHand)
                        {
                            if (Character != null && Character.data != null && Character.data.isReaching && cand.y < 0.18f)
                            {
                                // Example: (0,-0.5,0.866) becomes (0,0.18,0.866), about 12° above
                                // level after normalising.
                                cand.y = 0.18f; cand.Normalize();
                            }
                        }
                        // An aim that points along the body's facing never hangs.
                        bool facingBody = false;
                        Vector3 face;
                        if (TryBodyForward(out face))
                        {
                            Vector3 f = new Vector3(cand.x, 0f, cand.z);
                            // A dot above 0.35 means the horizontal aim is within about 70° of the
                            // body's facing.
                            if (f.sqrMagnitude > 1e-6f) facingBody = Vector3.Dot(f.normalized, face) > 0.35f;
                        }

                        // Blend the aim toward a relaxed hang, weighted by the upright fade, so the arm
                        // never pops between the hang and the aim.
                        float downW = 0f;
                        if (b.ArmsDown && !facingBody && ArmsHangAllowed())
                            downW = _armClampW * Mathf.Clamp01((cand.y + 0.55f) / 0.25f);
                        if (downW > 0.0005f)
                        {
                            // The character's own side: the root's turn without Align. Align and the
                            // body yaw both turn about Y, so taking Align off on the right removes it.
                            Vector3 side = rot * Quaternion.Inverse(align) * Vector3.right * b.ArmsDownSide; side.y = 0f;
                            if (side.sqrMagnitude < 1e-6f) side = Vector3.right * b.ArmsDownSide;
                            side.Normalize();
                            Vector3 d = new Vector3(cand.x, 0f, cand.z);
                            if (d.sqrMagnitude < 1e-6f) d = side; else d.Normalize();
                            Vector3 outward = (d * 0.45f + side * 0.55f).normalized;
                            // Mostly down, leaning outward: with d equal to side, the hang is
                            // about 40° from vertical, since atan 0.85 ≈ 40°.
                            Vector3 hang = (Vector3.down + outward * 0.85f).normalized;
                            Vector3 dn = Vector3.Lerp(cand, hang, downW);
                            if (dn.sqrMagnitude > 1e-6f) cand = dn.normalized;
                        }
                        // An aim exactly opposite the rest direction leaves FromToRotation's axis
                        // undefined: hold last frame's aim, or take the part perpendicular to the rest.
                        if (havePrevAim)
                        {
                            Vector3 rd = restDir.normalized;
                            Vector3 cn = cand.sqrMagnitude > 1e-8f ? cand.normalized : rd;
                            // -0.995 catches aims within about 6° of straight against the rest
                            // direction.
                            if (Vector3.Dot(rd, cn) < -0.995f)
                            {
                                if (Vector3.Dot(rd, prevAim) > -0.995f)
                                    cand = prevAim;
                                else
                                {
                                    // Removes the rest component, leaving the part perpendicular
                                    // to it.
                                    Vector3 nc = cn - rd * Vector3.Dot(rd, cn);
                                    if (nc.sqrMagnitude > 1e-6f) cand = nc.normalized;
                                }
                            }
                        }
                        b.Our.rotation = Quaternion.FromToRotation(restDir, cand) * ap;
                    }
                    else if (b.IsHead)
                    {
                        // The game's head turn relative to its parent, limited to 80 degrees, drives only
                        // a pitch of at most 25 degrees about a level side axis. The roll is then turned
                        // back toward the model's up, fading out as the face points straight up or down.
                        Quaternion gD = b.Game.rotation * Quaternion.Inverse(b.GRest);
                        Transform gpT = b.Game.parent;
                        Quaternion gdR = (gpT != null ? gpT.rotation * Quaternion.Inverse(b.GPRest) : Quaternion.identity);
                        Quaternion drw = Quaternion.Inverse(gdR) * gD;
                        // Rotation angle from w: w 0.9 gives 2·acos 0.9 ≈ 51.7°. Above 80° the
                        // turn is slerped down, so 120° is scaled by 2/3.
                        float dRawAng = 2f * Mathf.Acos(Mathf.Clamp(drw.w, -1f, 1f)) * Mathf.Rad2Deg;
                        if (dRawAng > 80f) drw = Quaternion.Slerp(Quaternion.identity, drw, 80f / dRawAng);
                        Transform ourParentHead = b.Our.parent;
                        Quaternion restOurHead = (ourParentHead != null ? ourParentHead.rotation : ModelRoot.rotation) * b.LO;
                        Vector3 restFace = Vector3.Normalize(restOurHead * Vector3.forward);
                        // pitch is the negated change in face elevation, clamped to ±25. With a level
                        // rest face, a 30° upward turn gives -30, clamped to -25.
                        float pitch = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp((drw * restFace).y, -1f, 1f)) * Mathf.Rad2Deg
                            + Mathf.Asin(Mathf.Clamp(restFace.y, -1f, 1f)) * Mathf.Rad2Deg, -25f, 25f);
                        Vector3 sideAxis = restOurHead * Vector3.right;
                        sideAxis.y = 0f;
                        if (sideAxis.sqrMagnitude > 1e-4f) { sideAxis.Normalize(); _headPitchAxis = sideAxis; }
                        else sideAxis = _headPitchAxis;   // side axis near vertical: keep the axis it had
                        // The pitch is applied about the flattened side axis on top of the head's
                        // rest rotation, so game yaw and roll are not copied.
                        Quaternion headRot = Quaternion.AngleAxis(pitch, sideAxis) * restOurHead;
                        Vector3 headFace = (headRot * _restFaceLocal).normalized;
                        Vector3 upRef = ModelRoot != null ? ModelRoot.up : Vector3.up;
                        Vector3 upWant = upRef - Vector3.Dot(upRef, headFace) * headFace;
                        Vector3 headUp = headRot * Vector3.up;
                        Vector3 upHave = headUp - Vector3.Dot(headUp, headFace) * headFace;
                        // The model's up projected across the face has length sin of the angle
                        // between them: 1 for a level face, 0.5 for a face 60° up, 0 straight up.
                        float rollW = Mathf.Clamp01(upWant.magnitude);
                        if (rollW > 0.0001f && upHave.sqrMagnitude > 1e-6f)
                            headRot = Quaternion.AngleAxis(Vector3.SignedAngle(upHave.normalized, upWant.normalized, headFace) * rollW, headFace) * headRot;
                        // Logged once when the weight drops below 0.5 and re-armed only above 0.9,
                        // so a weight near one threshold doesn't flood the log.
                        if (!_flipLogged && rollW < 0.5f)
                        {
                            _flipLogged = true;
                            Plugin.Log(string.Format("[flip] head roll reference faded (w={0:F2}) -- head follows the body through the flip, no snap", rollW));
                        }
                        else if (rollW > 0.9f)
                            _flipLogged = false;
                        b.Our.rotation = headRot;
                    }
                    else if (b.Local)
                        b.Our.localRotation = b.LO * (Quaternion.Inverse(b.LG) * b.Game.localRotation);
                    else
                    {
                        // The game bone's rotation in GameRef's frame; K and W0 are the
                        // per-binding bind corrections on either side.
                        Quaternion t = invRef * b.Game.rotation;
                        string mode = ModConfig.Retarget;
                        // The right and conj modes ignore YawMode, the camera turn and the manual
                        // tilt.
                        if (mode == "right" || mode == "conj")
                        {
                            // Alternative placements of the alignment, selectable in the config.
                            Quaternion CA = Align;
                            Quaternion g = gRef * (t * b.K);
                            b.Our.rotation = (mode == "right") ? (g * b.W0 * CA) : (CA * g * Quaternion.Inverse(CA) * b.W0);
                        }
                        else 
                            b.Our.rotation = _extraRot * extra * (aRot * (gRef * (aCarry * t * b.K))) * b.W0;
                    }
                }
            }

            // Log the worst frame-to-frame bone snap, rate limited.
            if (Bindings != null && !FreezeRetarget)
            {
                float snapDt = Time.unscaledDeltaTime;
                float snapWorst = 0f;
                float snapAllow = 0f;
                float snapGame = 0f;
                Vector3 snapFrom = Vector3.zero;
                Vector3 snapWant = Vector3.zero;
                string snapName = null;
                bool snapAim = false;
                for (int i = 0; i < Bindings.Length; i++)
                {
                    BoneBinding b = Bindings[i];
                    if (b.Our == null) continue;
                    // The world rotation just written by the retarget loop, or left from the last
                    // frame when retargeting was skipped for this binding.
                    Quaternion now = b.Our.rotation;
                    // How much the game's own bone turned since last frame.
                    float gameTurn = 0f;
                    if (b.Game != null)
                    {
                        if (b.HasLastGame) gameTurn = Quaternion.Angle(b.LastGameRot, b.Game.rotation);
                        // Stored every frame, and read by the aim limiter on the next one.
                        b.LastGameRot = b.Game.rotation;
                        b.HasLastGame = true;
                    }
                    // The first frame after a reset only seeds the history, so it can never be
                    // reported as a snap.
                    if (!b.HasLast) { b.LastRot = now; b.HasLast = true; continue; }
                    // The allowance grows with the game bone's own turn.
                    float allow = Mathf.Max(20f, gameTurn * 2.5f + 10f);
                    float dAng = Quaternion.Angle(b.LastRot, now);
                    // Only the worst bone over its allowance is kept, and at most one report is
                    // logged every 0.35 s.
                    if (dAng > allow && dAng > snapWorst)
                    {
                        snapWorst = dAng;
                        snapName = b.Our.name;
                        snapAllow = allow;
                        snapGame = gameTurn;
                        snapAim = b.Aim;
                        snapFrom = b.LastRot.eulerAngles;
                        snapWant = now.eulerAngles;
                    }
                    b.LastRot = now;
                }
                if (snapName != null && Time.unscaledTime >= _snapT)
                {
                    _snapT = Time.unscaledTime + 0.35f;
                    Plugin.Log(string.Format("[snap] {0}{1}: our {2:F0} deg vs game {3:F0} deg (dt={4:F3}s, allow {5:F0}) prev=({6:F0},{7:F0},{8:F0}) want=({9:F0},{10:F0},{11:F0})",
                        snapName, snapAim ? " (aim)" : "", snapWorst, snapGame, snapDt, snapAllow,
                        snapFrom.x, snapFrom.y, snapFrom.z, snapWant.x, snapWant.y, snapWant.z));
                }
            }

            // Periodic dump so logs can be compared while posing, plus one on state changes.
            if (_poseN < 3)
            {
                _poseT += Time.unscaledDeltaTime;
                if (_poseT > 2f)
                {
                    _poseT = 0f; _poseN++;
                    Plugin.Log("[pose t" + _poseN + "] " + PoseLine());
                    Plugin.Log("[legs t" + _poseN + "] " + LegLine());
                    Plugin.Log("[yaw t" + _poseN + "] " + YawLine());
                    Plugin.Log("[rob t" + _poseN + "] " + RotLine());
                    Plugin.Log("[cand t" + _poseN + "] " + CandLine());
                    Plugin.Log("[head t" + _poseN + "] " + HeadLine());
                }
            }
            cHandsBusy = HandsBusy();
            if (cHandsBusy != _holdPrev)
            {
                _holdPrev = cHandsBusy;
                Plugin.Log("[ground] hands=" + (cHandsBusy
                    ? "busy -> hip height (item wins)" : "free -> soles onto the floor"));
            }
            // _holdN is never reset, so only the first three busy frames are dumped.
            if (cHandsBusy && _holdN < 3)
            {
                _holdN++;
                Plugin.Log("[hands t" + _holdN + "] " + HandLine());
            }
        }

        /// <summary>
        /// Moves basePos up or down so the model's lowest point sits GroundLift above the game
        /// body's lowest point. The correction is eased in and out.
        /// </summary>
        private void ApplyGround(ref Vector3 basePos)
        {
            // Carried or holding an item the soles are not put on the floor. Easing the shift is
            // what keeps that change from being a visible jump.
            bool stand = !_visWantHide && !HandsBusy() && GameSignal != null
                && OurRenderers != null && OurRenderers.Length > 0;
            // Capped at 0.1 s so one long frame can't move the correction all at once.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            if (stand)
            {
                // Lowest point of the enabled renderers.
                float low = float.MaxValue;
                for (int i = 0; i < OurRenderers.Length; i++)
                {
                    Renderer r = OurRenderers[i];
                    if (r == null || !r.enabled) continue;
                    Bounds bb = r.bounds;
                    // Empty bounds are skipped so an unused renderer can't pull the lowest point
                    // to its origin.
                    if (bb.size.sqrMagnitude < 1e-8f) continue;
                    if (bb.min.y < low) low = bb.min.y;
                }
                if (low < float.MaxValue)
                {
                    // The bounds were drawn where the root stood, shift and YOffset included, so
                    // the low's height above the root is put on this frame's base. Low 0.10 with
                    // the root at 0.05 and a base of 0 gives plain 0.05; a game low of 0 then wants
                    // -0.05 + 0.045 = -0.005.
                    float plain = low - ModelRoot.position.y + basePos.y;
                    float want = GameSignal.bounds.min.y - plain + GroundLift;
                    // Clamp, one stray bound or a scale frame must not snap the whole body.
                    want = Mathf.Clamp(want, -1.5f, 1.5f);
                    // Time constant of 0.06 s: at 60 fps each frame covers about 24% of the
                    // remaining gap.
                    _groundShift = Mathf.Lerp(_groundShift, want, 1f - Mathf.Exp(-dt / 0.06f));
                    if (!_groundLogged)
                    {
                        _groundLogged = true;
                        Plugin.Log(string.Format(
                            "[ground] soles: ourLow={0:F3} gameLow={1:F3} plain={2:F3} target={3:F3} lift={4:F3} scale={5:F2}",
                            low, GameSignal.bounds.min.y, plain, want, GroundLift, ModelRoot.lossyScale.y));
                    }
                }
            }
            // The weight fades at 3.5 per second, about 0.3 s for a full change, so stopping
            // grounding eases back too.
            _groundW = Mathf.MoveTowards(_groundW, stand ? 1f : 0f, dt * 3.5f);
            basePos.y += _groundShift * _groundW;
        }

        // Decide once per frame whether the local camera is inside the avatar.
        private void ApplyVisibility()
        {
            if (OurRenderers == null || OurRenderers.Length == 0) return;
            EnsureSkinnedAlwaysOn();   // renderer could be enabled late, belt and braces
            // Short-circuiting means the camera test and its hysteresis state update only while
            // hiding is possible.
            bool wantHide = HideWithGame && !ShowInFront && ShouldHideForLocalCamera(out _visProbe);
            if (wantHide != _visWantHide)
            {
                _visWantHide = wantHide;
                Plugin.Log((wantHide
                    ? "[hide] local camera inside the avatar -> hidden for the local camera only"
                    : "[show] avatar visible again") + " (" + _visProbe + ")");
            }
        }

        // Called per camera: only the local camera hides the avatar, and only while it is inside it.
        public void ApplyVisibilityFor(Camera cam)
        {
            if (OurRenderers == null || OurRenderers.Length == 0) return;
            // Only the camera FindCamera returns counts as local; every other camera sees the full
            // avatar.
            bool isLocal = cam != null && cam == FindCamera();
            bool hideCam = _visWantHide && !ShowInFront && isLocal;
            bool fpBody = hideCam && ModConfig.FirstPersonBody;
            for (int i = 0; i < OurRenderers.Length; i++)
            {
                Renderer r = OurRenderers[i];
                if (r == null) continue;
                if (!hideCam)
                {
                    // Restores the renderer and its full mesh whenever this camera shouldn't hide
                    // the avatar.
                    ShowFull(i);
                    continue;
                }
                if (!fpBody)
                {
                    // Without a first-person body the avatar is switched off for this camera.
                    if (r.enabled) r.enabled = false;
                    continue;
                }
                // First-person body: only the hand and foot part of each mesh is drawn.
                Mesh fp = FpMesh(i);
                // Null means no first-person mesh could be built, so the renderer is cut whole.
                bool live = fp != null;
                if (r.enabled != live) r.enabled = live;
                if (live) SwapToFp(i, fp);
            }
            // Runs for every camera, so the near clip is restored as soon as a non-hiding camera
            // comes through.
            ApplyNearClip(cam, fpBody);
            // Log once which other camera renders the avatar.
            if (!hideCam && !isLocal && cam != null && !_loggedSecondary)
            {
                _loggedSecondary = true;
                Plugin.Log("[mirror] secondary camera '" + cam.name + "' renders the avatar (layer "
                    + cam.cullingMask.ToString("X8") + ", hidLocal=" + _visWantHide + ")");
            }
        }

        /// <summary>
        /// Matches when the bone name contains any comma-separated config token, ignoring case; the
        /// token hand keeps hand.L.
        /// </summary>
        private static bool IsExtremityBone(string n)
        {
            if (string.IsNullOrEmpty(n)) return false;
            if (_fpTokens == null)
                _fpTokens = (ModConfig.FirstPersonKeepBones ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            string low = n.ToLowerInvariant();
            for (int i = 0; i < _fpTokens.Length; i++)
            {
                string t = _fpTokens[i].Trim().ToLowerInvariant();
                if (t.Length > 0 && low.Contains(t)) return true;
            }
            return false;
        }

        /// <summary>
        /// Builds, once per renderer, a copy of the skinned mesh that keeps only triangles on the
        /// configured bones. _fpTried makes a failed build return null later without trying again.
        /// </summary>
        private Mesh FpMesh(int i)
        {
            if (_fpTried == null)
            {
                _fpTried = new bool[OurRenderers.Length];
                _fpMesh = new Mesh[OurRenderers.Length];
                _fullMesh = new Mesh[OurRenderers.Length];
            }
            if (_fpTried[i]) return _fpMesh[i];
            _fpTried[i] = true;
            SkinnedMeshRenderer smr = OurRenderers[i] as SkinnedMeshRenderer;
            if (smr == null || smr.sharedMesh == null) return null;
            string rname = smr.name;
            try
            {
                Mesh src = smr.sharedMesh;
                Transform[] bones = smr.bones;
                BoneWeight[] bw = src.boneWeights;
                if (bones == null || bones.Length == 0 || bw == null || bw.Length == 0) return null;

                // Bones named in the config (hand, foot and the like) are the ones kept.
                bool[] safe = new bool[bones.Length];
                int nSafe = 0;
                for (int j = 0; j < bones.Length; j++)
                    if (bones[j] != null && IsExtremityBone(bones[j].name)) { safe[j] = true; nSafe++; }
                if (nSafe == 0) return null;

                // Distance gate. A vertex further from its kept bone's joint than the radius is dropped.
                Matrix4x4[] bindposes = src.bindposes;
                Vector3[] jointPos = new Vector3[bones.Length];
                // The inverse bind pose maps the bone's origin into mesh space, which gives the
                // joint position in the same space as the vertices.
                for (int j = 0; j < bones.Length; j++)
                    jointPos[j] = (bindposes != null && j < bindposes.Length)
                        ? bindposes[j].inverse.MultiplyPoint3x4(Vector3.zero) : Vector3.zero;
                Vector3[] verts = src.vertices;
                float radius = ModConfig.FirstPersonRadius;
                float r2 = radius * radius;
                // The radius test runs only when it is enabled and every vertex has both a
                // position and a weight.
                bool doDist = radius > 0.001f && verts != null && verts.Length == bw.Length;
                bool[] keep = new bool[bw.Length];
                int kept = 0, dist = 0;
                for (int v = 0; v < bw.Length; v++)
                {
                    BoneWeight b = bw[v];
                    // Strongest kept influence wins, above a floor of 0.3.
                    int pick = -1; float pw = 0.3f;
                    int j0 = b.boneIndex0; float w0 = b.weight0;
                    if (w0 >= pw && j0 >= 0 && j0 < safe.Length && safe[j0]) { pw = w0; pick = j0; }
                    int j1 = b.boneIndex1; float w1 = b.weight1;
                    if (w1 >= pw && j1 >= 0 && j1 < safe.Length && safe[j1]) { pw = w1; pick = j1; }
                    int j2 = b.boneIndex2; float w2 = b.weight2;
                    if (w2 >= pw && j2 >= 0 && j2 < safe.Length && safe[j2]) { pw = w2; pick = j2; }
                    int j3 = b.boneIndex3; float w3 = b.weight3;
                    if (w3 >= pw && j3 >= 0 && j3 < safe.Length && safe[j3]) { pw = w3; pick = j3; }
                    if (pick < 0) continue;
                    if (doDist && (verts[v] - jointPos[pick]).sqrMagnitude > r2) { dist++; continue; }
                    keep[v] = true; kept++;
                }
                if (kept == 0) return null;

                // Each submesh (one per material) is cut on its own.
                var keepSub = new System.Collections.Generic.List<int>[src.subMeshCount];
                int keptTri = 0, allTri = 0;
                for (int s = 0; s < keepSub.Length; s++)
                {
                    int[] st = src.GetTriangles(s);
                    System.Collections.Generic.List<int> keepTri = keepSub[s] = new System.Collections.Generic.List<int>(st.Length);
                    for (int t = 0; t + 2 < st.Length; t += 3)
                    {
                        int a = st[t], b = st[t + 1], c = st[t + 2];
                        // A triangle is kept only when all three of its corners are kept.
                        if (keep[a] && keep[b] && keep[c]) { keepTri.Add(a); keepTri.Add(b); keepTri.Add(c); }
                    }
                    keptTri += keepTri.Count / 3;
                    allTri += st.Length / 3;
                }
                if (keptTri == 0) return null;

                // Instantiate makes a separate mesh, so the shared source stays whole for the
                // other cameras; OnDestroy frees the copy.
                Mesh fp = UnityEngine.Object.Instantiate(src);
                fp.name = src.name + "_fp";
                for (int s = 0; s < keepSub.Length; s++) fp.SetTriangles(keepSub[s], s);
                fp.bounds = src.bounds;   // keep culling bounds sane after the cut
                _fpMesh[i] = fp;
                Plugin.Log("[fp] " + rname + ": kept " + keptTri + "/" + allTri
                    + " tris, " + kept + "/" + bw.Length + " verts on hand/foot bones"
                    + ", " + dist + " dropped by the " + radius.ToString("F2") + " m radius");
                return fp;
            }
            catch (Exception e) { Plugin.Log("[fp] " + rname + " first-person mesh failed: " + e.Message); }
            return null;
        }

        /// <summary>
        /// The full mesh is saved once, before the first swap, so ShowFull can put it back.
        /// </summary>
        private void SwapToFp(int i, Mesh fp)
        {
            SkinnedMeshRenderer smr = OurRenderers[i] as SkinnedMeshRenderer;
            if (smr == null || fp == null) return;
            if (smr.sharedMesh == fp) return;
            if (_fullMesh[i] == null) _fullMesh[i] = smr.sharedMesh;
            smr.sharedMesh = fp;
        }

        private void ShowFull(int i)
        {
            // Switch the renderer back on and restore the full mesh if it was swapped.
            Renderer r = OurRenderers[i];
            if (r != null && !r.enabled) r.enabled = true;
            if (_fullMesh == null || _fullMesh[i] == null) return;
            SkinnedMeshRenderer smr = r as SkinnedMeshRenderer;
            if (smr != null && smr.sharedMesh != _fullMesh[i]) smr.sharedMesh = _fullMesh[i];
            // Clearing the slot lets the next swap save the mesh again.
            _fullMesh[i] = null;
        }

        // With the first-person body the camera's near clip is set from the config; the
        // camera's own value is restored the moment it stops.
        private Camera _nearCam;
        private float _nearSaved;
        private bool _loggedSecondary;

        /// <summary>
        /// With the first-person body on, the camera's own near clip is saved once and the config
        /// value is applied, clamped to 0.01..1. The saved value is put back when the body stops.
        /// </summary>
        private void ApplyNearClip(Camera cam, bool fpBody)
        {
            if (cam == null) return;
            if (fpBody)
            {
                if (cam != _nearCam)
                {
                    _nearCam = cam;
                    _nearSaved = cam.nearClipPlane;
                }
                float want = Mathf.Clamp(ModConfig.FirstPersonNearClip, 0.01f, 1f);
                if (Mathf.Abs(cam.nearClipPlane - want) > 0.0001f) cam.nearClipPlane = want;
            }
            else if (_nearCam != null)
            {
                if (_nearSaved > 0f) _nearCam.nearClipPlane = _nearSaved;
                _nearCam = null;
            }
        }

        private bool _skinnedFixed;
        /// <summary>
        /// One-shot. updateWhenOffscreen makes skinned bounds follow the pose every frame, and both
        /// grounding and the camera-inside test read those bounds.
        /// </summary>
        private void EnsureSkinnedAlwaysOn()
        {
            if (_skinnedFixed) return;
            _skinnedFixed = true;
            for (int i = 0; i < OurRenderers.Length; i++)
            {
                SkinnedMeshRenderer s = OurRenderers[i] as SkinnedMeshRenderer;
                if (s != null && !s.updateWhenOffscreen) s.updateWhenOffscreen = true;
            }
        }

        /// <summary>
        /// Register and Unregister are paired through enable and disable.
        /// </summary>
        private void OnEnable()
        {
            CameraVisibility.Register(this);
        }

        private void OnDisable()
        {
            CameraVisibility.Unregister(this);
        }

        /// <summary>
        /// Destroys only the first-person copies this component made; the meshes in _fullMesh are
        /// the originals and are left alone.
        /// </summary>
        private void OnDestroy()
        {
            if (_fpMesh == null) return;
            for (int i = 0; i < _fpMesh.Length; i++)
            {
                if (_fpMesh[i] == null) continue;
                UnityEngine.Object.Destroy(_fpMesh[i]);
                _fpMesh[i] = null;
            }
        }

        // Hysteresis for the local camera test: once inside, wider limits apply before it counts as outside.
        private bool _fpActive;

        /// <summary>
        /// Decides whether the local camera is inside the body from several distance tests, with
        /// tighter limits to enter than to stay. A camera 0.7 m from the head is not inside yet,
        /// but stays inside once it is, since the exit limit is 0.8.
        /// </summary>
        private bool ShouldHideForLocalCamera(out string probe)
        {
            Camera cam = FindCamera();
            if (cam == null) { probe = "-"; return false; }
            Vector3 cp = cam.transform.position;
            bool inOurMesh = false;
            for (int i = 0; i < OurRenderers.Length; i++)
            {
                Renderer r = OurRenderers[i];
                if (r == null) continue;
                Bounds b = r.bounds;
                b.Expand(0.06f);          // head tip sticks out past the box
                if (b.Contains(cp)) { inOurMesh = true; break; }
            }
            float rigD = -1f;
            if (GameHead != null)
                rigD = Vector3.Distance(GameHead.InverseTransformPoint(cp), new Vector3(0f, 1f, -0.5f));
            float gameHeadD = -1f, gameSegD = -1f, gameTorsoD = -1f;
            Vector3 headPos = Vector3.zero;
            bool haveHead = false;
            if (GameHead != null) { headPos = GameHead.position; haveHead = true; }
            else if (Character != null) { headPos = Character.Head; haveHead = true; }
            if (haveHead)
            {
                gameHeadD = Vector3.Distance(cp, headPos);
                // Distance to the hip-to-head segment catches a camera anywhere along the spine.
                if (GameHip != null) gameSegD = DistanceToSegment(cp, GameHip.position, headPos);
            }
            if (Character != null) gameTorsoD = Vector3.Distance(cp, Character.Center);
            bool inGameBody = false;
            if (GameSignal != null)
            {
                Bounds gb = GameSignal.bounds;
                // 4 cm to enter, so a camera that merely grazes the shell is not inside it;
                // 28 cm while already inside.
                gb.Expand(_fpActive ? 0.28f : 0.04f);
                inGameBody = gb.Contains(cp);
            }
            probe = string.Format("rigD={0:F2} gameHeadD={1:F2} gameSegD={2:F2} gameTorsoD={3:F2} inGameBody={4} inOurMesh={5}",
                rigD, gameHeadD, gameSegD, gameTorsoD, inGameBody, inOurMesh);
            // Near the head and inside our mesh or the game's body counts regardless of the other tests.
            bool nearHeadInside = (gameHeadD >= 0f && gameHeadD < 0.6f) && (inOurMesh || inGameBody);
            bool enter = nearHeadInside
                   || (rigD >= 0f && rigD < 0.9f)
                   || (gameHeadD >= 0f && gameHeadD < 0.55f)
                   || (gameSegD >= 0f && gameSegD < 0.45f)
                   || (gameTorsoD >= 0f && gameTorsoD < 0.7f);
            bool exit = nearHeadInside
                   || (rigD >= 0f && rigD < 1.1f)
                   || (gameHeadD >= 0f && gameHeadD < 0.8f)
                   || (gameSegD >= 0f && gameSegD < 0.65f)
                   || (gameTorsoD >= 0f && gameTorsoD < 1.0f);
            // While inside, only the wider exit limits apply; while outside, only the enter
            // limits.
            _fpActive = _fpActive ? exit : enter;
            return _fpActive;
        }

        /// <summary>
        /// Clamps the projection to the segment. For a (0,0,0), b (0,2,0) and p (1,3,0), t is
        /// clamped to 1 and the distance is to b, √2 ≈ 1.41.
        /// </summary>
        private static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float d = ab.sqrMagnitude;
            if (d < 1e-6f) return Vector3.Distance(p, a);
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / d);
            return Vector3.Distance(p, a + ab * t);
        }

        /// <summary>
        /// When false, the avatar is never hidden for the local camera.
        /// </summary>
        public bool HideWithGame = true;
        /// <summary>
        /// Alignment rotation used in the root rotation, the world retarget path and CandLine.
        /// </summary>
        public Quaternion Align = Quaternion.identity;
        /// <summary>
        /// World scale before the width and height ratios; SyncLiveTuning rewrites it every frame.
        /// </summary>
        public float Scale = 1f;
        public float AutoFitScale = 1f;   // model height relative to the peak's
        private Quaternion _extraRot = Quaternion.identity;
        /// <summary>
        /// Tuning used by remote players' avatars; the local player reads the config instead.
        /// </summary>
        public Tune Live = Tune.Identity;
        private float _widthRatio = 1f, _heightRatio = 1f;
        public bool AnchorToHip = true;
        public bool GroundFeet = true;
        public int ActorNumber = -1;
        public float FrontDistance = 2.5f;    // how far in front of the camera the show-in-front avatar floats
        public float FrontDrop = 0.85f;
        /// <summary>
        /// Reach time after which the next reach sample may be logged.
        /// </summary>
        private float _reachNextSample = 0.6f;

        /// <summary>
        /// Model forward in head-local space; stays +z until CaptureRest runs.
        /// </summary>
        private Vector3 _restFaceLocal = Vector3.forward;
        /// <summary>
        /// Last usable pitch axis, reused when the head's side axis is nearly vertical.
        /// </summary>
        private Vector3 _headPitchAxis = Vector3.right;

        private float _uprightNow = 1f;   // body axis vs world up, 1 upright, 0 flat, -1 ragdoll
        private float _uprightSm = 1f;    // eased so the clamp doesn't pop frame to frame
        /// <summary>
        /// Last logged arm-hang state, so the log fires only when it changes.
        /// </summary>
        private bool _armClampUpright = true;

        /// <summary>
        /// Current arm-hang weight from 0 to 1, eased toward the upright target.
        /// </summary>
        private float _armClampW = 1f;
    }
}

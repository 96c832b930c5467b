/*
 * Replaces the body of each Character in the scene with a clone of a loaded model, keeping at most
 * one avatar per character in _avatars. Update polls twice a second: it ticks NetSync first, then
 * Scan lists the characters. For each one, PickModel decides between the local model, a peer model
 * that PeerModel loads on demand and caches by id, or the vanilla body. Scan then rebuilds avatars
 * whose model changed and removes avatars that should be vanilla. Attach builds an avatar: it
 * matches bones by normalized name, derives rest rotations from the game mesh's bind poses, scales
 * the model to the game body, and collects the vanilla renderers to hide. When Plugin.CurrentModel
 * changes, SwapModel destroys every avatar so the next scan rebuilds them, while cached peer
 * models are kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakSkin
{
    /// <summary>
    /// Swaps the model on every PEAK character: enumerate every Character, one avatar per instance.
    /// Remote characters wear the model their owner announced (NetSync) when it is installed here,
    /// otherwise the local model if ReplaceOthers is on.
    /// </summary>
    internal sealed class AvatarManager : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake; if more than one instance wakes, the last one to wake owns it.
        /// </summary>
        public static AvatarManager Instance;

        /// <summary>
        /// Null means the local player keeps the vanilla body. The comparison in Update is by
        /// reference, so loading the same file again as a new object still counts as a change and
        /// triggers a rebuild.
        /// </summary>
        public VrmModel Model;                       // mirrors Plugin.CurrentModel; Update() checks it every frame
        /// <summary>
        /// Unscaled time before which Update skips the network tick and the scan. Each pass pushes
        /// it 0.5 s ahead.
        /// </summary>
        private float _next;
        /// <summary>
        /// Earliest time the periodic check in Scan runs again. Each time it runs, it is pushed 5 s
        /// ahead.
        /// </summary>
        private float _nextDiag;

        /// <summary>
        /// Every avatar built by Attach. FindAvatar searches it linearly by character reference,
        /// and the end of each Scan prunes entries whose character is gone.
        /// </summary>
        private readonly List<VrmAvatar> _avatars = new List<VrmAvatar>();

        // Models loaded to stand in for the models other players wear (NetSync). Bounded by MaxPeerModels.
        private readonly Dictionary<string, VrmModel> _peer = new Dictionary<string, VrmModel>(4, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Also receives ids rejected by the peer-model limit, so those ids are not tried again
        /// either. Nothing clears this set.
        /// </summary>
        private readonly HashSet<string> _failed = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // ids that did not load
        /// <summary>
        /// Never cleared, so each missing id is reported once per session, even when a different
        /// actor later wears it.
        /// </summary>
        private readonly HashSet<string> _warned = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // ids already reported missing
        /// <summary>
        /// Model id for anything wearing the local model: my own character, or other players under
        /// ReplaceOthers. PickTune compares against it to fall back to the configured tune.
        /// </summary>
        private const string LocalId = "local";      // placeholder for Plugin.CurrentModel
        /// <summary>
        /// Compared with the number of entries in _peer. No code here removes entries, so once six
        /// distinct peer models have loaded, every new id is rejected for the session.
        /// </summary>
        private const int MaxPeerModels = 6;

        private int _lastCount = -1;
        private string _lastLocal = "<none>";

        private void Awake() { Instance = this; }

        private void Update()
        {
            // This check runs every frame, ahead of the half-second throttle, so a model change
            // tears down the old avatars at once. The new avatars are built by the next Scan.
            if (!ReferenceEquals(Model, Plugin.CurrentModel)) SwapModel();

            // K hides the panel, not the mod.
            if (ModConfig.PanelEnabled && Input.GetKeyDown(KeyCode.K) && SkinPanel.Instance != null)
                SkinPanel.Instance.ToggleVisible();

            // Unscaled time keeps the polling running while the game's timeScale is zero.
            float now = Time.unscaledTime;
            // Throttle example: with _next = 10.5, a frame at 10.2 returns here. A frame at 10.5
            // runs and sets _next to 11.0.
            if (now < _next) return;
            _next = now + 0.5f;

            // Network first, so the scan below already sees what the other players wear this half second.
            try { NetSync.Tick(); } catch (Exception e) { Plugin.Log("[net] tick failed: " + e.Message); }
            // Each call is guarded separately, so a failing network tick does not stop the scan,
            // and the reverse holds too.
            try { Scan(); } catch (Exception e) { Plugin.Err("scan failed: " + e); }
        }

        private void SwapModel()
        {
            // The message branches on whether the new model is null, that is, whether avatars are
            // only being removed or will be rebuilt.
            Plugin.Log(Plugin.CurrentModel == null
                ? "[model] 原版装扮 — tearing down every PeakSkin avatar"
                : "[model] rebuild avatars for " + (Plugin.CurrentModelPath ?? "<null>"));
            // Every avatar first gets its hidden vanilla renderers restored inside DestroyAvatar.
            // That method never touches the list, which is emptied in one step afterwards.
            for (int i = _avatars.Count - 1; i >= 0; i--) DestroyAvatar(_avatars[i]);
            _avatars.Clear();
            // Adopting the current model makes Update's reference check pass again until the next
            // change.
            Model = Plugin.CurrentModel;
            // Resetting the diagnostic state makes the next Scan log the character list again.
            _lastCount = -1; _lastLocal = "<none>";
            // _peer is kept: reselecting a model you used to watch should be instant.
        }

        // Un-hide before destroying, or the player's old body would stay invisible.
        private void DestroyAvatar(VrmAvatar av)
        {
            // Null entries are ignored, so callers can pass the result of FindAvatar without
            // checking it.
            if (av == null) return;
            // Each hidden renderer is restored separately. Any exception is swallowed, so a
            // renderer destroyed along with its character cannot stop the avatar from being torn
            // down.
            try { if (av.Hidden != null) for (int i = 0; i < av.Hidden.Length; i++) if (av.Hidden[i] != null) av.Hidden[i].forceRenderingOff = false; }
            catch { }
            // Deactivating first removes the avatar from view immediately, because Unity's Destroy
            // only takes effect at the end of the frame.
            try { av.gameObject.SetActive(false); UnityEngine.Object.Destroy(av.gameObject); } catch { }
        }

        // This character should keep the vanilla body: remove its avatar, if any.
        private void DropAvatar(Character c)
        {
            // The avatar is removed from the list before it is destroyed, so Scan's cleanup pass
            // never sees it afterwards.
            VrmAvatar av = FindAvatar(c);
            if (av == null) return;
            // Calling this for a character that has no avatar does nothing, which is why Scan can
            // call it on every vanilla character each pass.
            _avatars.Remove(av);
            DestroyAvatar(av);
        }

        /// <summary>
        /// Which model, if any, this character wears. ok=false means "keep the vanilla body", not an
        /// error.
        /// </summary>
        private bool PickModel(Character c, bool local, out VrmModel want, out string modelId)
        {
            // Both out values stay null on every path that returns false.
            want = null; modelId = null;

            // The local character depends only on Model: ShowOtherModels and ReplaceOthers play no
            // part in it.
            if (local)
            {
                if (Model == null) return false;          // 原版装扮 on my side
                want = Model; modelId = LocalId;
                return true;
            }

            // The actor number is -1 when the character has no view or its owner cannot be read.
            int actor = ActorOf(c);
            // With ShowOtherModels off, the id is null, so the character falls through to the
            // ReplaceOthers branch below.
            string id = ModConfig.ShowOtherModels ? NetSync.IdOfActor(actor) : null;

            // "none" is not ignorance: it is that player deciding not to wear anything.
            if (string.Equals(id, NetSync.VanillaMarker, StringComparison.OrdinalIgnoreCase)) return false;

            // Example: actor 3 announces an id with no file in the local catalog. PeerModel
            // returns null, WarnMissing logs once, and the character stays vanilla.
            if (!string.IsNullOrEmpty(id))
            {
                // When the announced id equals this machine's own id, PeerModel hands back Model
                // itself. Such a remote character wears my model, but under the peer's id rather
                // than LocalId.
                VrmModel peer = PeerModel(id);
                if (peer != null) { want = peer; modelId = id; return true; }
                WarnMissing(actor, id);
                return false;                               // an unknown id is never guessed at
            }

            // Not announced (still handshaking, or not running this mod): old behaviour.
            if (ModConfig.ReplaceOthers && Model != null) { want = Model; modelId = LocalId; return true; }
            // Reached when nothing was announced and either ReplaceOthers is off or there is no
            // local model.
            return false;
        }

        // The tune to apply: the wearer's announced tune wins; my tune is the fallback for my own model.
        private static Tune PickTune(VrmAvatar av)
        {
            // The tune a remote wearer announced always wins when other players' models are shown.
            // Otherwise a foreign model gets the identity tune, and only the local model uses the
            // configured tune.
            if (ModConfig.ShowOtherModels && NetSync.TryGetTuneOfActor(av.ActorNumber, out Tune theirs)) return theirs;
            // This string comparison is ordinal and case-sensitive. That is enough because ModelId
            // only ever holds LocalId exactly as PickModel set it.
            if (av.ModelId != LocalId) return Tune.Identity;   // another skin and no tune of its own
            return Tune.FromConfig();
        }

        /// <summary>
        /// Our decoded model for a model id, loading it on demand. null = not installed here, or the
        /// file refused to load: a failed id is not retried for the rest of the session.
        /// </summary>
        private VrmModel PeerModel(string id)
        {
            // An empty or null id never triggers a catalog lookup.
            if (string.IsNullOrEmpty(id)) return null;
            // My own id is answered with the local model object, so no second copy is loaded. This
            // only applies while a local model exists.
            if (Model != null && string.Equals(NetSync.OwnId, id, StringComparison.OrdinalIgnoreCase)) return Model;
            // A cached entry counts only while its Root is still alive under Unity's null check.
            // If the Root was destroyed, the code falls through and may load the model again into
            // the same key.
            if (_peer.TryGetValue(id, out VrmModel cached) && cached != null && cached.Root != null) return cached;

            // The folder lookup comes before the _failed check. An id that is no longer installed
            // returns null no matter whether it once failed.
            string path = ModelCatalog.PathOf(id);
            if (path == null) return null;                  // not in this machine's folder
            if (_failed.Contains(id)) return null;          // tried already: do not reload a broken file

            // Example: six peer models are cached and a seventh id arrives. The limit is logged
            // once; the id goes into _failed, so later scans return null at the _failed check
            // without logging again.
            if (_peer.Count >= MaxPeerModels)
            {
                Plugin.Log("[net] peer model limit reached (" + MaxPeerModels + "), ignoring " + Path.GetFileName(path));
                _failed.Add(id);
                return null;
            }

            Plugin.Log("[net] loading peer model " + Path.GetFileName(path) + " (" + id + ")");
            VrmModel m;
            // A thrown exception and a null result are treated the same way: both end in the
            // failure branch below.
            try { m = Plugin.LoadModel(path); } catch (Exception e) { Plugin.Log("[net] peer model load failed: " + e.Message); m = null; }
            if (m == null) { _failed.Add(id); Plugin.Log("[net] giving up on " + Path.GetFileName(path) + " — it will stay vanilla this session"); return null; }

            // The dictionary's comparer ignores case, so ids that differ only by case share one
            // cached model.
            _peer[id] = m;
            return m;
        }

        private void WarnMissing(int actor, string id)
        {
            // HashSet.Add returns false for an id it already holds. Without this, the warning
            // would repeat on every half-second scan.
            if (!_warned.Add(id)) return;                   // once per model, not twice a second
            // Having a path means the id is installed here but could not be used, which includes
            // ids rejected by the peer limit. No path means the model is not on this machine.
            string f = ModelCatalog.PathOf(id);
            Plugin.Log("[net] actor " + actor + " wears " + id + (f == null
                ? " — not on this machine; put the same model in the skin folder to see them"
                : " — that file failed to load"));
        }

        /// <summary>
        /// Returns the owner's actor number. It uses Owner.ActorNumber when Owner is set and
        /// OwnerActorNr otherwise, and returns -1 when there is no view or any read throws.
        /// </summary>
        private static int ActorOf(Character c)
        {
            try
            {
                var pv = c.photonView;
                if (pv == null) return -1;
                return pv.Owner != null ? pv.Owner.ActorNumber : pv.OwnerActorNr;
            }
            catch { return -1; }
        }

        private void Scan()
        {
            // The only early exit. Without a local model, ReplaceOthers has nothing to show, so
            // only announced peer models could still apply. Existing avatars are left untouched
            // here.
            if (Model == null && !ModConfig.ShowOtherModels)
            {
                Diag("model is null");   // 原版装扮, and other players' models switched off
                return;
            }

            // Unity's default FindObjectsOfType returns only active objects, so inactive
            // characters get neither avatars nor cleanup from the loop below.
            var chars = UnityEngine.Object.FindObjectsOfType<Character>();
            // Reading the local character is guarded, so a failure leaves it null and every
            // character is then treated as remote.
            Character localC = null; try { localC = Character.localCharacter; } catch { }
            string localName = localC == null ? "<none>" : localC.gameObject.name;

            // The list is logged only when the count or the local name changes. When the
            // five-second clause alone opens this block, it only moves _nextDiag forward and logs
            // nothing.
            if (chars.Length != _lastCount || localName != _lastLocal || Time.unscaledTime >= _nextDiag)
            {
                _nextDiag = Time.unscaledTime + 5f;
                if (chars.Length != _lastCount || localName != _lastLocal)
                {
                    _lastCount = chars.Length; _lastLocal = localName;
                    var sb = new StringBuilder();
                    // At most eight names go into the log line, however many characters exist.
                    for (int i = 0; i < chars.Length && i < 8; i++) sb.Append(' ').Append(chars[i] == null ? "<null>" : chars[i].gameObject.name);
                    Diag("characters=" + chars.Length + " local=" + localName + " names:" + sb);
                }
            }

            for (int i = 0; i < chars.Length; i++)
            {
                Character c = chars[i];
                if (c == null) continue;
                bool local = IsLocal(c);
                // With both remote options off, remote characters are returned to vanilla every
                // scan, including any that still carry an avatar from earlier settings.
                if (!local && !ModConfig.ReplaceOthers && !ModConfig.ShowOtherModels) { DropAvatar(c); continue; }

                // Settle what this character should wear BEFORE creating anything: an unresolvable id
                // (not installed, failed to load) keeps vanilla without building an avatar first.
                VrmModel want; string wantId;
                // A false result routes through DropAvatar, so a character whose wearer switched
                // to vanilla or to an unknown id gets its vanilla body back.
                if (!PickModel(c, local, out want, out wantId)) { DropAvatar(c); continue; }

                VrmAvatar existing = FindAvatar(c);
                if (existing != null)
                {
                    // The avatar is kept only when both the model object and the id match. The
                    // same model under a different id, for example my model as LocalId versus as a
                    // peer's announced id, forces a rebuild.
                    if (ReferenceEquals(existing.SourceModel, want) && existing.ModelId == wantId) continue;
                    Plugin.Log("[net] " + c.gameObject.name + " switched to " + (wantId ?? "?") + " — rebuilding avatar");
                    _avatars.Remove(existing); DestroyAvatar(existing);
                }
                // Attach records the avatar only near its end. If it throws earlier, the character
                // has no entry, and the next scan tries again.
                try { Attach(c, want, wantId); } catch (Exception e) { Plugin.Err("attach failed on " + c.name + ": " + e); }
            }

            // Cleanup, and reassert the hiding of the vanilla renderers.
            for (int i = _avatars.Count - 1; i >= 0; i--)
            {
                VrmAvatar av = _avatars[i];
                // The avatar is pruned when its character has been destroyed, which makes the
                // reference compare equal to null under Unity's rules. No unhiding is done,
                // because the vanilla renderers went with the character.
                if (av == null || av.Character == null) { if (av != null) UnityEngine.Object.Destroy(av.gameObject); _avatars.RemoveAt(i); continue; }
                // Hiding is asserted again on every scan, not only once in Attach.
                av.ReapplyHiding();
                // A remote wearer's tune arrives (or changes) after the avatar exists.
                if (!av.IsLocalPlayer)
                {
                    // Only remote avatars are re-tuned here. The local avatar keeps the configured
                    // tune that Attach gave it.
                    Tune wanted = PickTune(av);
                    // Live is assigned only when Same reports a difference, so each tune change is
                    // logged once.
                    if (!wanted.Same(av.Live)) { Plugin.Log("[net] " + av.Character.gameObject.name + " tune " + wanted.Describe()); av.Live = wanted; }
                }
                // Each avatar writes one diagnostic, about two seconds after it was attached (see
                // DiagAt), and DiagDone keeps it from repeating.
                if (!av.DiagDone && Time.unscaledTime > av.DiagAt) { av.DiagDone = true; Diag(av.Diagnose()); }
            }
        }

        private VrmAvatar FindAvatar(Character c)
        {
            // This is a linear search by reference, and it finds at most the first avatar bound to
            // the character.
            for (int i = 0; i < _avatars.Count; i++) { var av = _avatars[i]; if (av != null && ReferenceEquals(av.Character, c)) return av; }
            return null;
        }

        private static bool IsLocal(Character c)
        {
            // If reading the local character throws, the character is treated as remote.
            try { return ReferenceEquals(Character.localCharacter, c); } catch { return false; }
        }

        private void Attach(Character c, VrmModel model, string modelId)
        {
            // Each precondition that fails logs and returns before anything is instantiated.
            // Nothing is recorded, so Scan retries on every pass and logs the same skip each half
            // second.
            if (model == null || model.Root == null) { Diag("attach skip: no model for " + c.gameObject.name); return; }
            var refs = c.refs;
            if (refs == null) { Diag("attach skip: refs null on " + c.gameObject.name); return; }
            var mainR = refs.mainRenderer;
            if (mainR == null || mainR.bones == null || mainR.bones.Length == 0) { Diag("attach skip: mainRenderer/bones missing on " + c.gameObject.name); return; }
            var cust = refs.customization;
            if (cust == null) { Diag("attach skip: customization null on " + c.gameObject.name); return; }
            var custRefs = cust.refs;
            if (custRefs == null) { Diag("attach skip: CustomizationRefs null on " + c.gameObject.name); return; }

            // The yaw is the sum of the configured offset and the model's own offset. For example,
            // 180 + 0 gives a half turn about Y. The avatar receives this as Align.
            Quaternion align = Quaternion.Euler(0f, ModConfig.YawOffset + model.SpecYaw, 0f);

            // Game bones by name, preferring the skinned mesh's own bones.
            var gameBones = new Dictionary<string, Transform>(128);
            // The skinned mesh's bones go in first, and AddBone keeps the first transform for each
            // normalized name. A skinned bone therefore wins over any other transform with the
            // same normalized name.
            var mainBones = mainR.bones;
            for (int i = 0; i < mainBones.Length; i++) AddBone(gameBones, mainBones[i]);
            // All transforms under the character, including inactive ones, then fill in names the
            // mesh does not reference.
            var allT = c.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < allT.Length; i++) AddBone(gameBones, allT[i]);

            // The clone is parented without keeping its world position, so its local transform
            // relative to the character is the model root's.
            var go = UnityEngine.Object.Instantiate(model.Root);
            go.name = "MelmevikVrm_" + c.gameObject.name;
            go.transform.SetParent(c.transform, false);
            go.SetActive(true);
            try { UnityEngine.Object.DontDestroyOnLoad(go); } catch { }

            // Our renderers and our bone map
            var ourSmrs = go.GetComponentsInChildren<SkinnedMeshRenderer>(true);

            // Particle, line and trail renderers of the imported model are left out.
            var allOurRenderers = go.GetComponentsInChildren<Renderer>(true);
            // Particle, line and trail renderers never enter OurRenderers, and they are excluded
            // from the shadow changes below.
            var keptOurRenderers = new List<Renderer>(allOurRenderers.Length);
            for (int i = 0; i < allOurRenderers.Length; i++)
            {
                var r = allOurRenderers[i];
                if (r == null) continue;
                if (r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer) continue;
                keptOurRenderers.Add(r);
            }
            allOurRenderers = keptOurRenderers.ToArray();
            // Only transforms that some skinned mesh uses as a bone are mapped. For each
            // normalized name, the first skinned mesh and bone index to list it wins.
            var ourBoneByName = new Dictionary<string, Transform>(128);
            for (int i = 0; i < ourSmrs.Length; i++)
            {
                var bs = ourSmrs[i] == null ? null : ourSmrs[i].bones;
                if (bs == null) continue;
                for (int j = 0; j < bs.Length; j++)
                {
                    var b = bs[j];
                    if (b == null) continue;
                    var nm = Norm(b.name);
                    if (!ourBoneByName.ContainsKey(nm)) ourBoneByName[nm] = b;
                }
            }

            // The model's hips offset from the model origin.
            Vector3 modelHipLocal = Vector3.zero; bool hasModelHip = false;
            // The hips offset is measured in the clone's local space right after parenting, so it
            // does not depend on where the character stands.
            if (ourBoneByName.TryGetValue(Norm("hips"), out var ourHipsT) && ourHipsT != null)
            {
                hasModelHip = true;
                modelHipLocal = go.transform.InverseTransformPoint(ourHipsT.position);
            }
            // Computed once here and applied to every bind rotation in the loop below.
            Quaternion gOff = Quaternion.Inverse(ModConfig.GameMeshRest);

            // Rest/bind rotations:
            //   gameRestWorld[b] — the bind rotation composed with the inverse game mesh rest.
            //   gameBp[b]        — the bind rotation as extracted from the bind matrices.
            var gameRestWorld = new Dictionary<string, Quaternion>(128);
            var gameBp = new Dictionary<string, Quaternion>(128);
            // Unity pairs bindposes[i] with bones[i]. Taking the shorter length guards against
            // arrays of different sizes.
            if (mainR.sharedMesh != null)
            {
                var bindposes = mainR.sharedMesh.bindposes;
                if (bindposes != null)
                {
                    int n = Mathf.Min(bindposes.Length, mainBones.Length);
                    for (int i = 0; i < n; i++)
                    {
                        var tt = mainBones[i];
                        if (tt == null) continue;
                        // A name can occur twice: the first binding wins in both maps.
                        string key = Norm(tt.name);
                        // Example: the bind rotation of the bone normalized as "spine" is stored
                        // as is in gameBp, and multiplied by gOff in gameRestWorld.
                        if (!gameRestWorld.ContainsKey(key)) gameRestWorld[key] = Glb.ExtractRotation(bindposes[i]) * gOff;
                        if (!gameBp.ContainsKey(key)) gameBp[key] = Glb.ExtractRotation(bindposes[i]);
                    }
                }
            }

            // One-shot bind pose diagnostic for a few key bones.
            if (mainR.sharedMesh != null)
            {
                // The checked names are normalized forms, so a bone named "Hand_L" matches
                // "handl". Only these bones are logged.
                var bindposes = mainR.sharedMesh.bindposes;
                if (bindposes != null)
                {
                    int n = Mathf.Min(bindposes.Length, mainBones.Length);
                    for (int i = 0; i < n; i++)
                    {
                        var gb = mainBones[i];
                        if (gb == null) continue;
                        string gBoneName = Norm(gb.name);
                        if (gBoneName == "hip" || gBoneName == "head" || gBoneName == "handl" || gBoneName == "handr"
                            || gBoneName == "arml" || gBoneName == "legl" || gBoneName == "footl" || gBoneName == "toe1l" || gBoneName == "kneel" || gBoneName == "torso")
                        {
                            // angErr is the angle in degrees between Glb's extraction and Unity's
                            // own Matrix4x4.rotation for the same bind matrix.
                            Quaternion bp = Glb.ExtractRotation(bindposes[i]);
                            Plugin.Log(string.Format("[bp] {0} det={1:F3} mine={2} unity={3} angErr={4:F1} boneLossy={5}",
                                gb.name, bindposes[i].determinant, bp.eulerAngles.ToString("F1"),
                                bindposes[i].rotation.eulerAngles.ToString("F1"),
                                Quaternion.Angle(bp, bindposes[i].rotation), gb.lossyScale.ToString("F2")));
                        }
                    }
                }
            }

            // ---- Bone bindings ----
            var bindings = new List<BoneBinding>(32);
            // Every skipped pair is recorded here, prefixed game:, vrm: or bind: according to
            // which lookup failed.
            var missing = new StringBuilder();
            // Each row of Pairs holds a game bone name and a model bone name. A row is bound only
            // when the game bone, the model bone and the game bone's bind pose are all found.
            for (int i = 0; i < BonePairs.Pairs.GetLength(0); i++)
            {
                string gName = BonePairs.Pairs[i, 0];
                string vName = BonePairs.Pairs[i, 1];
                if (!gameBones.TryGetValue(Norm(gName), out var gt)) { missing.Append(" game:" ).Append(gName); continue; }
                if (!ourBoneByName.TryGetValue(Norm(vName), out var vt)) { missing.Append(" vrm:" ).Append(vName); continue; }
                // Only skinned bones have bind rotations. A game bone found only among the other
                // transforms is skipped with a "bind:" entry.
                if (!gameRestWorld.TryGetValue(Norm(gName), out var restRot)) { missing.Append(" bind:" ).Append(gName); continue; }

                // Our bone's rotation relative to the model root.
                Quaternion localRH = Quaternion.Inverse(go.transform.rotation) * vt.rotation;
                // The game bone's bind rotation relative to its parent's bind rotation.
                Quaternion lhSeed = Quaternion.identity;
                // A bind pose holds the inverse of a bone's world transform, so parentBp *
                // inverse(ownBp) equals inverse(parent world) * own world: the bone's local
                // rotation at bind time. A seed exists only when the direct parent is also a
                // skinned bone.
                bool lhSeeded = false;
                if (gameBp.TryGetValue(Norm(gName), out var ownBp))
                {
                    Transform pt = gt.parent;
                    if (pt != null && gameBp.TryGetValue(Norm(pt.name), out var parentBp))
                    {
                        lhSeed = parentBp * Quaternion.Inverse(ownBp);
                        lhSeeded = true;
                    }
                }
                // A pair counts as the head when either its game name or its model name normalizes
                // to "head".
                bool isHead = Norm(gName) == "head" || Norm(vName) == "head";
                if (isHead && !lhSeeded)
                    Plugin.Log("[head] no bind partner for " + gName + " -> the head stays on aim");

                // The rest data is captured at attach time. GRest and GPRest are the game bone's
                // and its parent's current world rotations; the bone's own rotation stands in when
                // it has no parent. Local mode is reserved for non-head bones that have a seed,
                // and only when Retarget is "local".
                bindings.Add(new BoneBinding
                {
                    Game = gt, Our = vt,
                    K = restRot,
                    W0 = localRH,
                    LG = lhSeed,
                    LO = vt.localRotation,
                    GRest = gt.rotation,
                    GPRest = gt.parent != null ? gt.parent.rotation : gt.rotation,
                    IsHead = isHead,
                    Local = !isHead && lhSeeded && ModConfig.Retarget == "local"
                });
                // Extra rest data is logged only for rows 2, 6 and 8 of the pair table.
                if (i == 2 || i == 6 || i == 8) Plugin.Log("[rb] " + gName + " bp=" + (gameBp.TryGetValue(Norm(gName), out var bpq) ? VrmAvatar.Q(bpq) : "?")
                    + " worldO=" + VrmAvatar.Q(vt.rotation) + " w0=" + VrmAvatar.Q(localRH) + " bpGForMeshRest=" + VrmAvatar.Q(ModConfig.GameMeshRest));
            }
            // Direction frames: each binding points at its child binding's bone, or away from its own
            // parent when it has no bound child.
            for (int i = 0; i < bindings.Count; i++)
            {
                // Bindings are class instances, so setting fields on b updates the entry stored in
                // the list.
                BoneBinding b = bindings[i];
                if (b.Game == null || b.Our == null) continue;
                // The child is the first binding whose game bone's direct parent is this game
                // bone. The nested scan is quadratic, which stays small for a table of about
                // thirty rows.
                for (int j = 0; j < bindings.Count; j++)
                {
                    var cc = bindings[j];
                    if (cc.Game != null && cc.Our != null && cc.Game.parent == b.Game) { b.GameChild = cc.Game; b.OurChild = cc.Our; break; }
                }
                if (b.OurChild != null)
                {
                    // The direction is stored in our bone's local frame. Example: with an identity
                    // rotation and the child 0.3 straight above, RestDirLocal is (0,1,0). A
                    // squared length of 1e-8 or less, that is bones closer than 1e-4 units, leaves
                    // it at zero.
                    Vector3 d = b.OurChild.position - b.Our.position;
                    if (d.sqrMagnitude > 1e-8f) b.RestDirLocal = (Quaternion.Inverse(b.Our.rotation) * d).normalized;
                }
                else if (b.Our.parent != null)
                {
                    // With no bound child, the bone points away from its own parent, and AimSelf
                    // marks that case.
                    Vector3 d = b.Our.position - b.Our.parent.position;
                    if (d.sqrMagnitude > 1e-8f)
                    {
                        b.RestDirLocal = (Quaternion.Inverse(b.Our.rotation) * d).normalized;
                        b.AimSelf = true;
                    }
                }
                // All of these flags are taken from the lower-cased model bone name, not from the
                // game bone.
                string bn = b.Our != null ? b.Our.name.ToLowerInvariant() : "";
                b.ArmsDown = ModConfig.ArmsDown && bn.Contains("upper_arm");
                // Names ending in ".l" get -1. Every other bone gets +1, including bones that have
                // no side.
                b.ArmsDownSide = bn.EndsWith(".l") ? -1f : 1f;
                b.NoAim = bn.StartsWith("foot.") || bn.StartsWith("toes.");
                b.ReachArm = bn == "upper_arm.r" || bn == "lower_arm.r";
                // A RestDirLocal that was never set stays zero, so the 0.5 threshold requires a
                // normalized direction. The model bone named exactly "head" is never aimed.
                b.Aim = ModConfig.Retarget == "aim" && (b.GameChild != null || b.AimSelf) && b.RestDirLocal.sqrMagnitude > 0.5f && bn != "head";
            }
            var aimDiag = new StringBuilder("[aim]");
            int nAim = 0, nSelf = 0, nWorld = 0, nDelta = 0;
            // Each binding is counted once: aimed bones as self or child, then local bones as
            // delta, and all others as world.
            for (int i = 0; i < bindings.Count; i++) { var b = bindings[i]; if (b.Our == null) continue; if (b.Aim) { if (b.AimSelf) nSelf++; else nAim++; } else if (b.Local) nDelta++; else nWorld++; }
            aimDiag.Append(" child=").Append(nAim).Append(" self=").Append(nSelf).Append(" delta=").Append(nDelta).Append(" world=").Append(nWorld);
            aimDiag.Append(" armsDown=").Append(ModConfig.ArmsDown ? "on" : "off");
            aimDiag.Append(" fpRadius=").Append(ModConfig.FirstPersonRadius.ToString("F2"));
            aimDiag.Append(" |");
            // Any binding marked as head is labelled head-euler, whatever its other flags.
            for (int i = 0; i < bindings.Count; i++) { var b = bindings[i]; if (b.Our == null) continue; aimDiag.Append(' ').Append(b.Our.name).Append('=').Append(b.IsHead ? "head-euler" : b.Aim ? (b.AimSelf ? "self" : "aim") : (b.Local ? "delta" : "world")); }
            Plugin.Log(aimDiag.ToString());

            // One-shot diagnostic: the model's rest elevation of each arm, upper->lower.
            LogRestArm(ourBoneByName, "upper_arm.L", "lower_arm.L", "L");
            LogRestArm(ourBoneByName, "upper_arm.R", "lower_arm.R", "R");

            // Scale ourselves to the body we replace, so every model comes out at the game body's height.
            //   game body height : mainR.bounds.size.y
            //   our body height  : model.Height
            float gameH = mainR.bounds.size.y;
            // Heights of 0.2 or less on either side are treated as unusable, and the auto-fit
            // factor stays 1. Example: gameH 1.6 and ourH 1.8 give 0.889, and with Scale 1 the
            // final scale is 0.889. The game height is taken from the world bounds in the current
            // pose.
            float ourH = model.Height;
            float autoFit = (ModConfig.AutoFit && gameH > 0.2f && ourH > 0.2f) ? (gameH / ourH) : 1f;
            float finalScale = ModConfig.Scale * autoFit;

            // The vanilla renderers our avatar hides.
            var toHide = new List<Renderer>(32);
            // AddR skips nulls and duplicate references, so fields that share a renderer are
            // hidden only once.
            AddR(toHide, custRefs.mainRenderer); AddR(toHide, custRefs.mainRendererShadow);
            AddR(toHide, custRefs.mouthRenderer); AddR(toHide, custRefs.accessoryRenderer);
            AddR(toHide, custRefs.shorts); AddR(toHide, custRefs.skirt);
            AddR(toHide, custRefs.skirtShadow); AddR(toHide, custRefs.shortsShadow);
            AddR(toHide, custRefs.sashRenderer); AddR(toHide, custRefs.medalRenderer);
            AddR(toHide, custRefs.blindRenderer); AddR(toHide, custRefs.chickenRenderer); AddR(toHide, custRefs.headShadow);
            AddR(toHide, custRefs.skeletonRenderer);
            AddRs(toHide, custRefs.PlayerRenderers);
            AddRs(toHide, custRefs.EyeRenderers);
            AddRs(toHide, custRefs.playerHats);
            AddRs(toHide, custRefs.stoneRenderers);
            AddRs(toHide, custRefs.AllRenderers);
            // Renderers under the third eye object, including inactive ones, are hidden as well.
            if (custRefs.thirdEye != null) AddRs(toHide, custRefs.thirdEye.GetComponentsInChildren<Renderer>(true));

            // Optionally hide every non-avatar renderer on the character.
            if (ModConfig.HideAllRenderers)
            {
                // Particle renderers and anything under our own clone are excluded from this
                // blanket hiding.
                var allCharR = c.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < allCharR.Length; i++)
                {
                    var r = allCharR[i];
                    if (r == null || r is ParticleSystemRenderer) continue;
                    if (go != null && r.transform.IsChildOf(go.transform)) continue;   // our avatar is replacing, not hiding
                    AddR(toHide, r);
                }
            }

            // The shadow casters of HideTheBody are hidden as well.
            int hideShadowAvatarParts = 0;
            // The counter counts the shadow caster objects found, not the renderers collected from
            // them.
            try
            {
                var hb = refs.hideTheBody;
                if (hb != null)
                {
                    if (hb.shadowCaster != null) { AddRs(toHide, hb.shadowCaster.GetComponentsInChildren<Renderer>(true)); hideShadowAvatarParts++; }
                    if (hb.shadowCasterHat != null) { AddRs(toHide, hb.shadowCasterHat.GetComponentsInChildren<Renderer>(true)); hideShadowAvatarParts++; }
                }
                if (custRefs != null && custRefs.hatShadowMeshFilter != null)
                    AddR(toHide, custRefs.hatShadowMeshFilter.GetComponent<Renderer>());
            }
            catch (Exception e) { Diag("[shadow] hideTheBody: " + e.Message); }

            // Every shadow-only renderer on the Character other than our own avatar, and every renderer
            // whose material name starts with "Shadow".
            try
            {
                // The sweep catches shadow-only renderers and those whose material name begins
                // with "Shadow", ignoring case. It again skips particles and our own clone.
                var allCharR = c.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < allCharR.Length; i++)
                {
                    var r = allCharR[i];
                    if (r == null || r is ParticleSystemRenderer) continue;
                    if (go != null && r.transform.IsChildOf(go.transform)) continue;   // never adopt our own meshes
                    var m = r.sharedMaterial;
                    if (r.shadowCastingMode == ShadowCastingMode.ShadowsOnly
                        || (m != null && m.name.StartsWith("Shadow", StringComparison.OrdinalIgnoreCase)))
                        AddR(toHide, r);
                }
            }
            catch (Exception e) { Diag("[shadow] sweep: " + e.Message); }

            // Our own renderers cast no shadow themselves; each opaque skinned mesh gets a
            // shadow-only twin that shares its mesh and bones.
            int shadowTwins = 0;
            // Our renderers stop casting shadows. Each skinned mesh that has a mesh and an opaque
            // material instead gets a sibling that casts shadows only.
            try
            {
                for (int i = 0; i < allOurRenderers.Length; i++)
                {
                    var r = allOurRenderers[i];
                    if (r == null) continue;

                    // Casting is switched off for every kept renderer, including the transparent
                    // ones and the non-skinned ones that get no twin.
                    r.shadowCastingMode = ShadowCastingMode.Off;

                    var smr = r as SkinnedMeshRenderer;
                    // IsTransparent treats a null material as transparent, so a mesh without a
                    // material gets no shadow twin.
                    if (smr == null || smr.sharedMesh == null || IsTransparent(smr.sharedMaterial)) continue;
                    // The twin copies the layer so that culling and lighting treat it like the
                    // mesh it mirrors.
                    var proxyGo = new GameObject(smr.name + "_shadow")
                    {
                        layer = smr.gameObject.layer
                    };
                    // The twin sits beside the original with the same local transform. Because it
                    // shares the same bones, it deforms exactly like the visible mesh.
                    var proxyParent = smr.transform.parent != null ? smr.transform.parent : go.transform;
                    proxyGo.transform.SetParent(proxyParent, false);
                    proxyGo.transform.localPosition = smr.transform.localPosition;
                    proxyGo.transform.localRotation = smr.transform.localRotation;
                    proxyGo.transform.localScale = smr.transform.localScale;

                    var ourShadowCaster = proxyGo.AddComponent<SkinnedMeshRenderer>();
                    ourShadowCaster.sharedMesh = smr.sharedMesh;
                    ourShadowCaster.bones = smr.bones;
                    ourShadowCaster.rootBone = smr.rootBone;
                    ourShadowCaster.sharedMaterial = smr.sharedMaterial;
                    ourShadowCaster.localBounds = smr.localBounds;
                    // Updating while offscreen keeps the shadow animated when the visible body is
                    // out of view.
                    ourShadowCaster.updateWhenOffscreen = true;
                    ourShadowCaster.receiveShadows = false;
                    ourShadowCaster.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
                    shadowTwins++;
                }
            }
            catch (Exception e)
            {
                Diag("[shadow] proxy: " + e.Message);
            }

            Plugin.Log("[shadow] fake casters hidden=" + hideShadowAvatarParts + " (hide list " + toHide.Count + ") | ours " + allOurRenderers.Length
                + ": cast=Off, shadowsOnly=" + shadowTwins);
            // The twins were created after the renderer and mesh lists were taken, so they are not
            // part of OurRenderers or of the counts logged below.
            var av = go.AddComponent<VrmAvatar>();
            av.ModelRoot = go.transform;
            av.GameRef = mainR.transform;
            av.GameRoot = c.transform;
            av.GameSignal = mainR;
            av.HideWithGame = ModConfig.HideWithGameBody;
            av.OurRenderers = allOurRenderers;
            av.Hidden = toHide.ToArray();
            av.Bindings = bindings.ToArray();
            // CaptureRest runs right after the renderers, hidden list and bindings are assigned,
            // before the alignment and scale fields are set.
            av.CaptureRest();
            av.Align = align;
            av.AutoFitScale = autoFit;
            av.Scale = finalScale;
            av.YOffset = ModConfig.YOffset;
            av.AnchorToHip = ModConfig.AnchorToHip;
            av.OffsetForward = ModConfig.OffsetForward;
            av.OffsetRight = ModConfig.OffsetRight;
            av.IsLocalPlayer = IsLocal(c);
            av.ActorNumber = ActorOf(c);
            av.Character = c;
            av.SourceModel = model;
            av.ModelId = modelId;
            // The local avatar always takes the configured tune, while remote ones go through
            // PickTune. Scan later re-checks only the remote avatars.
            av.Live = av.IsLocalPlayer ? Tune.FromConfig() : PickTune(av);
            if (ourBoneByName.TryGetValue(Norm("head"), out var h)) av.HeadBone = h;
            if (ourBoneByName.TryGetValue(Norm("hips"), out var hb0)) av.HipBone = hb0;
            // The one-off diagnostic in Scan fires after this time, which is about two seconds
            // after the attach.
            av.DiagAt = Time.unscaledTime + 2.0f;

            // ---- Anchor: the game renderer's lowest point, less our own lowest point at this scale ----
            float anchorY = 0f;
            try
            {
                Bounds gameB = mainR.bounds;
                // This is relative to the character root. Example: game minimum y 10.05, MinY
                // -0.1, scale 0.9 and root y 10.0 give 10.05 + 0.09 - 10.0 = 0.14. If reading the
                // bounds throws, the anchor stays 0.
                anchorY = gameB.min.y - model.MinY * finalScale - c.transform.position.y;
                Plugin.Log("[anchor] gameBounds y=" + gameB.min.y.ToString("F3") + ".." + gameB.max.y.ToString("F3")
                    + " rootY=" + c.transform.position.y.ToString("F3")
                    + " ourMinY=" + model.MinY.ToString("F3") + " anchorY=" + anchorY.ToString("F3"));
            }
            catch (System.Exception e) { Plugin.Log("[anchor] bounds failed: " + e.Message); }
            av.AnchorY = anchorY;

            // The hip and the head come from the character's references first. Otherwise they come
            // from the name map, under the normalized names "hip" and "head".
            Transform gmHip = null;
            try { if (refs.hip != null) gmHip = refs.hip.transform; } catch { }
            if (gmHip == null && gameBones.TryGetValue(Norm("hip"), out var gmHip2)) gmHip = gmHip2;
            av.GameHip = gmHip;
            Transform gmHead = null;
            try { if (refs.head != null) gmHead = refs.head.transform; } catch { }
            if (gmHead == null && gameBones.TryGetValue(Norm("head"), out var gmHead2)) gmHead = gmHead2;
            av.GameHead = gmHead;
            av.HasModelHip = hasModelHip;
            av.ModelHipLocal = modelHipLocal;
            Transform gameRig = null;
            try { if (refs.rigCreator != null) gameRig = refs.rigCreator.transform; } catch { }
            // When there is no rig reference, the code climbs from the hip at most 16 levels. The
            // result is accepted only if it is a direct child of the character. Example:
            // Character/Rig/Hip resolves to Rig.
            if (gameRig == null && gmHip != null)
            {
                // Fallback: the hip's topmost ancestor below the Character.
                Transform t = gmHip;
                for (int up = 0; up < 16 && t.parent != null && t.parent != c.transform; up++) t = t.parent;
                if (t != null && t.parent == c.transform) gameRig = t;
            }
            av.GameRig = gameRig;
            Plugin.Log("[body] rig=" + (av.GameRig == null ? "NULL" : av.GameRig.name) + " yaw=" + av.BodyYaw().ToString("F0")
                + " (absolute heading; 0 = world +Z, the face follows this)");
            Plugin.Log(string.Format("[anchor] hip={0} ourHips={1} local=({2}) charRoot=({3})",
                gmHip == null ? "NULL" : gmHip.name, hasModelHip ? "yes" : "no",
                modelHipLocal.ToString("F3"),
                c.transform.position.ToString("F2")));
            // Hiding is applied immediately, so the vanilla body vanishes in this frame instead of
            // waiting for the next scan.
            av.Sort();
            av.ReapplyHiding();

            // Only from this point does the avatar exist for FindAvatar and for Scan's cleanup.
            _avatars.Add(av);
            string missStr = missing.Length > 0 ? " missing:" + missing.ToString() : "";
            // The bones field shows the bindings made out of the rows in the pair table; the last
            // count is the model's skinned meshes.
            Plugin.Log(string.Format(
                "[attach] {0} local={1} bones={2}/{3} scale={4:F3} (gameH={5:F3} ourH={6:F3}) hidden={7} ourRenderers={8}{9}",
                c.gameObject.name, IsLocal(c), bindings.Count, BonePairs.Pairs.GetLength(0), finalScale, gameH, ourH,
                toHide.Count, ourSmrs.Length, missStr));

            // ---- W0 rest diagnostic ----
            float restMax = 0f; string restMaxName = "-";
            var restList = new StringBuilder();
            // Each W0 is measured as its angle from identity. Bones at 1 degree or more are
            // listed, and the largest is reported with its name.
            for (int i = 0; i < bindings.Count; i++)
            {
                float deg = Quaternion.Angle(Quaternion.identity, bindings[i].W0);
                if (deg > restMax) { restMax = deg; restMaxName = bindings[i].Our.name; }
                if (deg >= 1f) restList.AppendFormat("{0}={1:F0} ", bindings[i].Our.name, deg);
            }
            Plugin.Log(string.Format("[rest] W0 max={0:F1}@ {1} affected={2}", restMax, restMaxName, restList.Length == 0 ? "none (identity-rest model, W0 is a no-op)" : restList.ToString()));
        }

        /// <summary>
        /// Every scan and attach diagnostic gets the same "[scan]" prefix.
        /// </summary>
        private static void Diag(string msg) { Plugin.Log("[scan] " + msg); }

        /// <summary>
        /// The first transform for each normalized name wins; later ones with the same key are
        /// ignored.
        /// </summary>
        private static void AddBone(Dictionary<string, Transform> dict, Transform t)
        {
            if (t == null) return;
            string key = Norm(t.name);
            if (!dict.ContainsKey(key)) dict[key] = t;
        }

        /// <summary>
        /// The duplicate check is by reference and linear, so the hide list is quadratic in size
        /// but holds each renderer once.
        /// </summary>
        private static void AddR(List<Renderer> list, Renderer r)
        {
            if (r == null) return;
            for (int i = 0; i < list.Count; i++) if (ReferenceEquals(list[i], r)) return;
            list.Add(r);
        }

        private static void AddRs(List<Renderer> list, Renderer[] rs)
        {
            if (rs == null) return;
            for (int i = 0; i < rs.Length; i++) AddR(list, rs[i]);
        }

        /// <summary>
        /// Queue 3000 and above is Unity's transparent range. In the URP Lit shaders, _Surface 1
        /// means Transparent; a null material counts as transparent too.
        /// </summary>
        private static bool IsTransparent(Material m)
        {
            if (m == null) return true;
            if (m.renderQueue >= 3000) return true;
            if (m.HasProperty("_Surface") && m.GetFloat("_Surface") > 0.5f) return true;
            return false;
        }

        /// <summary>Lower-case alphanumerics only — makes "Player_Spine" and "Player_mixamorig6:Spine" agree.</summary>
        public static string Norm(string s)
        {
            // Only ASCII letters are lowered. Every other character, including non-ASCII letters,
            // is dropped. Example: "upper_arm.L" becomes "upperarml", and "Hand_L" becomes
            // "handl".
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch >= 'A' && ch <= 'Z') ch = (char)(ch + 32);
                if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9')) sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>One-shot: the model's rest elevation for one arm, upper→lower.</summary>
        private static void LogRestArm(Dictionary<string, Transform> bones, string up, string low, string side)
        {
            // The method returns silently when either bone is unmapped, null, or at the same
            // position as the other.
            if (!bones.TryGetValue(Norm(up), out Transform u) || !bones.TryGetValue(Norm(low), out Transform l)) return;
            if (u == null || l == null) return;
            Vector3 d = l.position - u.position;
            float len = d.magnitude;
            if (len < 1e-6f) return;
            // Elevation is asin(dy / length) in degrees. Example: a lower arm 0.25 below the upper
            // arm at a distance of 0.3 gives asin(-0.833), about -56.4 degrees. The clamp guards
            // against rounding just past ±1.
            Plugin.Log(string.Format("[rest] {0} {1}->{2}: elev={3:F1} deg len={4:F3}",
                side, up, low, Mathf.Asin(Mathf.Clamp(d.y / len, -1f, 1f)) * Mathf.Rad2Deg, len));
        }
    }
}

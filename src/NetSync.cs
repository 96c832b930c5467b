/*
 * Publishes the local player's model id and tuning string as Photon player custom properties and
 * reads the same keys back for other actors. Tick does nothing between its unscaled-time
 * deadlines, so it can run every frame, and it only pushes a value that differs from the one
 * stored on the local player. Push merges into the existing table so either key can change alone,
 * and readers find a peer by actor number in PhotonNetwork.PlayerList.
 */
using System;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace PeakSkin
{
    // Lets every client see everyone else's chosen character. The local model id and tuning are published
    // through PhotonNetwork.LocalPlayer.CustomProperties and read back per actor number.
    internal static class NetSync
    {
        public const string Key = "ps.vrm";
        public const string TuneKey = "ps.tune";
        public const string VanillaMarker = "none"; // "original avatar"

        private static float _nextModelPublish;
        private static float _nextTunePublish;
        private static bool _warnedNoRoom;

        public static bool InRoom
        {
            get
            {
                // Needs both InRoom and the Joined client state; an exception from Photon reads as
                // false.
                try { return PhotonNetwork.InRoom && PhotonNetwork.NetworkClientState == Photon.Realtime.ClientState.Joined; }
                catch { return false; }
            }
        }

        public static string OwnId
        {
            get { try { return ModelCatalog.IdOf(Plugin.CurrentModelPath); } catch { return null; } }
        }

        // Re-publishes our model id and tuning on a slow cadence whenever they differ from what is announced.
        public static void Tick()
        {
            if (!ModConfig.SyncOwnModel) return;
            if (!InRoom) return;
            // Model id is rechecked every 2 seconds and tuning every 0.5 seconds; unscaled time
            // keeps this running when the game's time scale changes.
            float now = UnityEngine.Time.unscaledTime;
            if (now >= _nextModelPublish)
            {
                _nextModelPublish = now + 2f;
                string id = OwnId;
                // No catalog id, including a failed lookup, is announced as VanillaMarker.
                if (string.IsNullOrEmpty(id)) id = VanillaMarker;
                // Ids compare case-insensitively, so a change only in letter case is not re-sent;
                // the tune string must match exactly.
                if (!string.Equals(Announced(Key), id, StringComparison.OrdinalIgnoreCase)) Push(id, null);
            }
            if (now >= _nextTunePublish)
            {
                _nextTunePublish = now + 0.5f;
                string tune = Tune.FromConfig().Encode();
                if (!string.Equals(Announced(TuneKey), tune, StringComparison.Ordinal)) Push(null, tune);
            }
        }

        private static string Announced(string key)
        {
            Hashtable props;
            try { props = PhotonNetwork.LocalPlayer.CustomProperties; } catch { return null; }
            return Str(props, key);
        }

        /// <summary>
        /// Pushes at once, skipping Tick's throttle and equality check.
        /// </summary>
        public static void Publish(string id) { if (id == null) return; Push(id, null); }

        private static void Push(string id, string tune)
        {
            if (!ModConfig.SyncOwnModel) return;
            if (id == null && tune == null) return;
            // Nothing is kept for later; once in a room, Tick pushes whatever differs from the
            // announced values.
            if (!InRoom) { if (!_warnedNoRoom) { _warnedNoRoom = true; Plugin.Log("[net] not in a room yet; will publish on join"); } return; }
            try
            {
                // Merge into the existing property set; do not clobber any keys other code wrote.
                Hashtable props = new Hashtable();
                Hashtable existing = PhotonNetwork.LocalPlayer.CustomProperties;
                // Copying every existing entry first means a model-only push leaves the tune key
                // as it was, and the reverse.
                if (existing != null) foreach (System.Collections.DictionaryEntry e in existing) props[e.Key] = e.Value;
                if (id != null) props[Key] = id;
                if (tune != null) props[TuneKey] = tune;
                PhotonNetwork.LocalPlayer.SetCustomProperties(props);
                if (id != null) Plugin.Log("[net] announced model id " + id + (id == VanillaMarker ? " (原版装扮)" : " (" + (ModelCatalog.PathOf(id) ?? "?") + ")"));
                if (tune != null) Plugin.Log("[net] announced tune " + Tune.FromConfig().Describe());
            }
            catch (Exception e) { Plugin.Log("[net] publish failed: " + e.Message); }
        }

        // Another player's model id, or null if none known.
        public static string IdOfActor(int actorNumber) { return Str(PropsOf(actorNumber), Key); }

        public static bool TryGetTuneOfActor(int actorNumber, out Tune tune)
        {
            tune = Tune.Identity;
            string enc = Str(PropsOf(actorNumber), TuneKey);
            // Tune stays Identity and the result is false when the peer has no tune string.
            if (string.IsNullOrEmpty(enc)) return false;
            return Tune.TryParse(enc, out tune);
        }

        private static Hashtable PropsOf(int actorNumber)
        {
            if (actorNumber <= 0 || !InRoom) return null;
            try
            {
                var players = PhotonNetwork.PlayerList;
                if (players == null) return null;
                for (int i = 0; i < players.Length; i++)
                {
                    var p = players[i];
                    // Linear scan; an actor not in PlayerList, a non-positive number or being out
                    // of a room all give null.
                    if (p != null && p.ActorNumber == actorNumber) return p.CustomProperties;
                }
            }
            catch (Exception e) { if (!_warnedNoRoom) { _warnedNoRoom = true; Plugin.Log("[net] read peer property failed: " + e.Message); } }
            // The catch above shares Push's one-shot flag, so only the first of the not-in-room
            // notice and this read failure is logged.
            return null;
        }

        private static string Str(Hashtable props, string key)
        {
            if (props == null) return null;
            object o;
            // A missing key and a non-string value both yield null.
            if (!props.TryGetValue(key, out o)) return null;
            return o as string;
        }
    }
}

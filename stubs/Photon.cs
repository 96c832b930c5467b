// Stand-in for Photon PUN 2 (Photon.Pun), Photon Realtime (Photon.Realtime) and the ExitGames client
// (ExitGames.Client.Photon): an in-process room that plays the server's part. Every player object is shared by
// all clients of the process, so a property set by one player is seen by everyone at once. JoinRoom(int),
// AddPlayer and LeaveRoom are host-only, for the host example and the tests.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    /// <summary>
    /// As in Photon, a Dictionary whose enumerator yields DictionaryEntry, so
    /// `foreach (System.Collections.DictionaryEntry e in h)` compiles.
    /// </summary>
    public class Hashtable : Dictionary<object, object>
    {
        /// <summary>As in Photon, a missing key reads as null instead of throwing.</summary>
        public new object this[object key]
        {
            get
            {
                object v;
                TryGetValue(key, out v);
                return v;
            }
            set { base[key] = value; }
        }

        public new IEnumerator<System.Collections.DictionaryEntry> GetEnumerator()
        {
            foreach (KeyValuePair<object, object> kv in (Dictionary<object, object>)this)
                yield return new System.Collections.DictionaryEntry(kv.Key, kv.Value);
        }
    }
}

namespace Photon.Realtime
{
    public enum ClientState
    {
        PeerCreated,
        Joined = 5,
        Disconnected = 8
    }

    public class Player
    {
        public int ActorNumber { get; private set; }
        public string NickName { get; set; }
        public Hashtable CustomProperties { get; private set; }

        internal Player(int actorNumber)
        {
            ActorNumber = actorNumber;
            NickName = "Player" + actorNumber;
            CustomProperties = new Hashtable();
        }

        /// <summary>Merges into this player's properties; a null value removes its key.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null)
        {
            if (propertiesToSet == null) return false;
            foreach (System.Collections.DictionaryEntry e in propertiesToSet)
            {
                if (e.Value == null) CustomProperties.Remove(e.Key);
                else CustomProperties[e.Key] = e.Value;
            }
            return true;
        }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        static readonly List<Player> _players = new List<Player>();

        public static bool InRoom { get; private set; }
        public static ClientState NetworkClientState { get; private set; } = ClientState.PeerCreated;
        public static Player LocalPlayer { get; private set; }
        public static Player[] PlayerList { get { return _players.ToArray(); } }

        /// <summary>Host-only: this client joins the room under the given actor number.</summary>
        public static void JoinRoom(int localActorNumber)
        {
            _players.Clear();
            LocalPlayer = new Player(localActorNumber);
            _players.Add(LocalPlayer);
            InRoom = true;
            NetworkClientState = ClientState.Joined;
        }

        /// <summary>Host-only: another player joins the room.</summary>
        public static Player AddPlayer(int actorNumber)
        {
            var p = new Player(actorNumber);
            _players.Add(p);
            return p;
        }

        /// <summary>Host-only: the room is left; views keep their owner numbers but lose their owners.</summary>
        public static bool LeaveRoom()
        {
            _players.Clear();
            LocalPlayer = null;
            InRoom = false;
            NetworkClientState = ClientState.Disconnected;
            return true;
        }

        internal static Player Find(int actorNumber)
        {
            for (int i = 0; i < _players.Count; i++)
                if (_players[i].ActorNumber == actorNumber) return _players[i];
            return null;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        /// <summary>Host-settable: the actor number of the owning player.</summary>
        public int OwnerActorNr { get; set; }

        /// <summary>The room's player with OwnerActorNr, or null once that player is gone.</summary>
        public Player Owner { get { return PhotonNetwork.Find(OwnerActorNr); } }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        PhotonView _pv;

        /// <summary>The PhotonView on the same GameObject, looked up once.</summary>
        public PhotonView photonView
        {
            get
            {
                if (_pv == null) _pv = GetComponent<PhotonView>();
                return _pv;
            }
        }
    }
}

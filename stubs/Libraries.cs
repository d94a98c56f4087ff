// Stand-ins for the game's libraries that no registry serves: DOTween (tweens, of which the
// plugin only stops them), Steamworks (a Steam lobby kept in memory: lobby data, member data,
// member limit, names), FishNet (server flag, connections, transport), the Mod Menu mod's API
// (prints which config entries it hides) and Computerys Modding Utilities (nothing is called).
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace DG.Tweening
{
    public static class ShortcutExtensions
    {
        /// <summary>
        /// Always returns 0 and stops nothing, whereas DOTween's DOKill kills the target's tweens
        /// and returns how many it killed.
        /// </summary>
        public static int DOKill(this UnityEngine.Component target, bool complete = false) => 0;
    }
}

// The plugin names this namespace but calls nothing in it; a namespace needs one type to exist.
namespace ComputerysModdingUtilities { public static class Namespace { } }

namespace ModMenu.Api
{
    public static class ModMenuCustomisation
    {
        public static readonly List<ConfigEntryBase> Hidden = new List<ConfigEntryBase>();
        public static void HideEntries(IEnumerable<ConfigEntryBase> entries)
        {
            foreach (var e in entries)
            {
                Hidden.Add(e);
                Console.WriteLine("[mod menu] hides " + e.Definition);
            }
        }
    }
}

namespace Steamworks
{
    public struct CSteamID : IEquatable<CSteamID>
    {
        public static readonly CSteamID Nil = new CSteamID(0);
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
        /// <summary>
        /// Any nonzero id counts as valid here, whereas Steamworks also checks the id's account
        /// type and universe.
        /// </summary>
        public bool IsValid() => m_SteamID != 0;
        public bool Equals(CSteamID o) => o.m_SteamID == m_SteamID;
        public override bool Equals(object o) => o is CSteamID c && Equals(c);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
        public static bool operator !=(CSteamID a, CSteamID b) => !(a == b);
        public static explicit operator ulong(CSteamID c) => c.m_SteamID;
        public override string ToString() => m_SteamID.ToString();
    }

    // The Steam client of this machine: who the player is, and the names of others it has seen.
    public static class SteamUser
    {
        public static ulong Me = 76561198000000001;
        public static CSteamID GetSteamID() => new CSteamID(Me);
    }
    public static class SteamApps
    {
        public static CSteamID GetAppOwner() => SteamUser.GetSteamID();
    }
    public static class SteamFriends
    {
        public static readonly Dictionary<ulong, string> Names = new Dictionary<ulong, string>();
        public static string GetPersonaName() => GetFriendPersonaName(SteamUser.GetSteamID());
        public static string GetFriendPersonaName(CSteamID id) => Names.TryGetValue(id.m_SteamID, out var n) ? n : "[unknown]";
        public static bool RequestUserInformation(CSteamID id, bool nameOnly) => false;
        public static int GetMediumFriendAvatar(CSteamID id) => 0;
    }
    public static class SteamUtils
    {
        public static bool GetImageSize(int image, out uint w, out uint h) { w = h = 0; return false; }
        public static bool GetImageRGBA(int image, byte[] dest, int size) => false;
    }

    // Lobbies in memory: each has an owner, members in join order, lobby data that only the owner
    // may write, each member's own data, and a member limit.
    public static class SteamMatchmaking
    {
        public class Lobby
        {
            public ulong Owner;
            public int Limit = 4;
            public readonly List<ulong> Members = new List<ulong>();
            public readonly Dictionary<string, string> Data = new Dictionary<string, string>();
            public readonly Dictionary<ulong, Dictionary<string, string>> MemberData = new Dictionary<ulong, Dictionary<string, string>>();
        }
        public static readonly Dictionary<ulong, Lobby> Lobbies = new Dictionary<ulong, Lobby>();
        static Lobby Of(CSteamID id) => Lobbies.TryGetValue(id.m_SteamID, out var l) ? l : null;

        public static string GetLobbyData(CSteamID lobby, string key) => Of(lobby) is Lobby l && l.Data.TryGetValue(key, out var v) ? v : "";
        public static bool SetLobbyData(CSteamID lobby, string key, string value)
        {
            var l = Of(lobby);
            if (l == null || l.Owner != SteamUser.Me) return false;
            l.Data[key] = value;
            return true;
        }
        public static string GetLobbyMemberData(CSteamID lobby, CSteamID member, string key)
            => Of(lobby) is Lobby l && l.MemberData.TryGetValue(member.m_SteamID, out var d) && d.TryGetValue(key, out var v) ? v : "";
        public static void SetLobbyMemberData(CSteamID lobby, string key, string value) => SetMemberData(lobby.m_SteamID, SteamUser.Me, key, value);
        // What another member's own client writes.
        public static void SetMemberData(ulong lobby, ulong member, string key, string value)
        {
            if (!Lobbies.TryGetValue(lobby, out var l) || !l.Members.Contains(member)) return;
            if (!l.MemberData.TryGetValue(member, out var d)) l.MemberData[member] = d = new Dictionary<string, string>();
            d[key] = value;
        }
        public static CSteamID GetLobbyOwner(CSteamID lobby) => new CSteamID(Of(lobby)?.Owner ?? 0);
        public static int GetNumLobbyMembers(CSteamID lobby) => Of(lobby)?.Members.Count ?? 0;
        public static CSteamID GetLobbyMemberByIndex(CSteamID lobby, int i) => Of(lobby) is Lobby l && i >= 0 && i < l.Members.Count ? new CSteamID(l.Members[i]) : CSteamID.Nil;
        public static int GetLobbyMemberLimit(CSteamID lobby) => Of(lobby)?.Limit ?? 0;
        public static bool SetLobbyMemberLimit(CSteamID lobby, int limit)
        {
            var l = Of(lobby);
            if (l == null || l.Owner != SteamUser.Me) return false;
            l.Limit = limit;
            return true;
        }
        public static void Join(ulong lobby, ulong member)
        {
            if (Lobbies.TryGetValue(lobby, out var l) && !l.Members.Contains(member)) l.Members.Add(member);
        }
        public static void Leave(ulong lobby, ulong member)
        {
            if (!Lobbies.TryGetValue(lobby, out var l)) return;
            l.Members.Remove(member);
            l.MemberData.Remove(member);
            if (l.Owner == member) l.Owner = l.Members.FirstOrDefault();
        }
    }
}

namespace FishNet.Transporting
{
    public abstract class Transport : UnityEngine.MonoBehaviour
    {
        int max = 4;
        public virtual int GetMaximumClients() => max;
        public virtual void SetMaximumClients(int value) => max = value;
    }
}

namespace FishNet.Managing
{
    public class TransportManager : UnityEngine.MonoBehaviour { public FishNet.Transporting.Transport Transport; }
    public class NetworkManager : UnityEngine.MonoBehaviour { }
}

namespace FishySteamworks
{
    public class FishySteamworks : FishNet.Transporting.Transport { }
}

namespace FishNet.Connection
{
    public class NetworkConnection
    {
        static int next;
        public readonly int ClientId = next++;
        public bool IsActive = true;
        public string Address = "";
        public string GetAddress() => Address;
        public readonly List<string> Told = new List<string>();
        /// <summary>
        /// Only marks the connection inactive and records "disconnected"; unlike FishNet, no client
        /// is actually dropped from the server.
        /// </summary>
        public void Disconnect(bool immediately) { IsActive = false; Told.Add("disconnected"); }
        public override string ToString() => "connection " + ClientId;
    }
}

namespace FishNet.Object.Synchronizing
{
    /// <summary>
    /// A plain field: setting Value sends nothing to clients and raises no change callback, unlike
    /// FishNet's SyncVar.
    /// </summary>
    public class SyncVar<T> { public T Value; }
}

namespace FishNet.Object
{
    using FishNet.Connection;
    public class NetworkBehaviour : UnityEngine.MonoBehaviour
    {
        public NetworkConnection Owner { get; set; }
        public bool IsOwner { get; set; }
        public bool IsServer => InstanceFinder.IsServer;
        /// <summary>
        /// Here host means the server owns this object, whereas FishNet's IsHost means the server
        /// and a client both run in this process.
        /// </summary>
        public bool IsHost => InstanceFinder.IsServer && IsOwner;
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
    }
    public class NetworkObject : NetworkBehaviour { }
}

namespace FishNet
{
    public static class InstanceFinder
    {
        public static bool IsServer;
        public static FishNet.Managing.TransportManager TransportManager => UnityEngine.Object.FindObjectOfType<FishNet.Managing.TransportManager>();
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Object;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Steamworks;
using TMPro;
using UnityEngine;

namespace StraftatTournaments;

/// <summary>
/// Everything the host decides (who spectates, what map pool everyone must be on, who takes which
/// map ban) lives in the lobby's Steam data. The host writes it, everybody reads it.
/// </summary>
internal static class LobbyState
{
    private const string SpecKey = "brarafen_t_spec";
    private const string BanKey = "brarafen_t_ban";
    private const string ReqKey = "brarafen_t_req";
    private const string SlotsKey = "brarafen_t_slots";
    private const string SeatKey = "brarafen_t_seat";
    private const string ModKey = "brarafen_t_mod";
    private const string PoolKey = "brarafen_t_pool";
    private const string CapsKey = "brarafen_t_caps";
    private const string MatchKey = "brarafen_t_match";
    private const string PanelKey = "brarafen_t_panel";
    private const string LiveKey = "brarafen_t_live";

    internal sealed class Bans
    {
        public List<string> Pool = new();   // maps going into the drafting
        public List<string> Banned = new(); // bans in order; one of them may be a "-" pass
        public ulong[] Caps = new ulong[2]; // the two team captains who alternate the bans
        public string[] CapNames = new string[2]; // their names, so spectators can read the bar without Steam lookups
        public int Seq; // bumps on every (re)start so a ban request can't land on the wrong list
        public int Per; // bans each team gets

        public const string None = "-"; // the ban a captain passes with when it isn't worth using

        /// <summary>
        /// Passes don't use up a map. With a pool of 7 and Banned = [a, "-", b], Left is 5.
        /// </summary>
        public int Left => Pool.Count - Banned.Count(m => m != None);
        /// <summary>
        /// Passes count towards the quota but not towards the maps left. With Per 2 and a pool of
        /// 3, two real bans leave 1 map and end it early; with a pool of 9, four entries of any
        /// kind end it.
        /// </summary>
        public bool Done => Banned.Count >= Per * 2 || Left <= 1;
        /// <summary>
        /// Even counts go to Caps[0] and odd counts to Caps[1], so a pass still hands the turn
        /// over.
        /// </summary>
        public ulong Turn => Caps[Banned.Count % 2];
        public IEnumerable<string> Remaining => Pool.Where(m => !Banned.Contains(m));
    }

    internal static Bans Ban;
    private static float _next;
    private static ulong _lobby;
    internal static bool HostLive;
    private static bool _panelStart;
    private static float _boxCheck;
    private static float _readyCheck;
    private static float _slotsCheck;
    internal static bool InLobby { get { var lobby = SteamLobby.Instance; return lobby != null && lobby.inSteamLobby && lobby.CurrentLobbyID != 0; } }
    internal static readonly HashSet<ulong> Spectators = new();
    private static string _specRaw = "";
    private static string _banRaw = "";
    private static string _capsRaw = "";
    internal static readonly HashSet<ulong> Captains = new();
    internal static string Note = "";

    private static readonly AccessTools.FieldRef<PlayerListItem, TMP_Dropdown> TeamBox = AccessTools.FieldRefAccess<PlayerListItem, TMP_Dropdown>("teamIdDropdown");
    private static readonly AccessTools.FieldRef<GameManager, bool> PlayingTeamsField = AccessTools.FieldRefAccess<GameManager, bool>("playingTeams");
    private static readonly AccessTools.FieldRef<SteamLobby, global::FishySteamworks.FishySteamworks> FishySteamworks = AccessTools.FieldRefAccess<SteamLobby, global::FishySteamworks.FishySteamworks>("_fishySteamworks");
    private static readonly Dictionary<ulong, string> _seatDone = new(); // last seat ask answered, per player
    private static readonly Dictionary<ulong, float> _firstSeen = new(); // when each joiner first turned up
    private static readonly HashSet<ulong> _told = new();                // whoever has been shown the no-mod note
    private static readonly HashSet<ulong> _over = new();                // joiners turned up while the lobby was over the team seats
    private static readonly List<ulong> _gone = new();

    private static CSteamID Lobby => new(SteamLobby.Instance.CurrentLobbyID);
    /// <summary>
    /// This reads 0 when Steam isn't available; IsSpectator never matches 0.
    /// </summary>
    internal static ulong Me { get { try { return SteamUser.GetSteamID().m_SteamID; } catch { return 0; } } }
    internal static bool IsHost { get { try { return InLobby && SteamMatchmaking.GetLobbyOwner(Lobby).m_SteamID == Me; } catch { return false; } } }
    internal static bool IsSpectator(ulong steam) => steam != 0 && Spectators.Contains(steam);

    /// <summary>Someone's name: the one given, else Steam's persona name, else a stand-in.</summary>
    internal static string NameOf(ulong steam, string name)
    {
        if (!string.IsNullOrWhiteSpace(name)) return name;
        try
        {
            string who = steam == Me ? SteamFriends.GetPersonaName() : SteamFriends.GetFriendPersonaName(new CSteamID(steam));
            if (!string.IsNullOrWhiteSpace(who)) return who;
        }
        catch (Exception ex) { TournamentPlugin.WarnOnce("LobbyState.NameOf", ex); }
        return "a player";
    }

    internal static bool InMatch
    {
        get { var pm = PauseManager.Instance; return InLobby && pm != null && !pm.inMainMenu; }
    }

    internal static ulong LobbyId => InLobby ? SteamLobby.Instance.CurrentLobbyID : 0;
    internal static ulong HostId { get { try { return InLobby ? SteamMatchmaking.GetLobbyOwner(Lobby).m_SteamID : 0; } catch { return 0; } } }
    // One lobby is one match: the host stamps an id when a match starts.
    internal static string MatchId { get { try { return InLobby ? SteamMatchmaking.GetLobbyData(Lobby, MatchKey) ?? "" : ""; } catch { return ""; } } }

    /// <summary>Only the host stamps: that way the id means one lobby's match for everyone in it.</summary>
    internal static void NewMatch()
    {
        if (!IsHost) return;
        byte[] raw = new byte[8];
        // Eight random bytes, hex-encoded, give each match its id.
        using (System.Security.Cryptography.RandomNumberGenerator random = System.Security.Cryptography.RandomNumberGenerator.Create())
            random.GetBytes(raw);
        SteamMatchmaking.SetLobbyData(Lobby, MatchKey, MatchLog.Hex(raw));
        SteamMatchmaking.SetLobbyData(Lobby, PanelKey, _panelStart ? "1" : "");
        _panelStart = false;
    }
    internal static bool PanelMatch { get { try { return InLobby && SteamMatchmaking.GetLobbyData(Lobby, PanelKey) == "1"; } catch { return false; } } }

    /// <summary>Puts the lobby on the tournament settings right before a match starts.</summary>
    private static void TournamentRules()
    {
        Updater.ApplyPool();
        try
        {
            var lobby = SteamLobby.Instance;
            if (lobby == null) return;
            if (lobby.enemyOutlineToggle != null && !lobby.enemyOutlineToggle.isOn) lobby.enemyOutlineToggle.isOn = true;
            if (lobby.friendlyFireToggle != null && lobby.friendlyFireToggle.isOn) lobby.friendlyFireToggle.isOn = false;
            var motor = SceneMotor.Instance;
            var rounds = motor != null ? Traverse.Create(motor).Field("roundAmountDropdown").GetValue() as TMP_Dropdown : null;
            if (rounds != null)
            {
                if (rounds.value != 4) rounds.value = 4;
                if (motor.roundAmount != 6) motor.CmdChangeRoundAmount();
            }
        }
        catch (Exception ex) { TournamentPlugin.LogErrorOnce(ex); }
    }

    internal static void Tick()
    {
        if (Time.unscaledTime < _next) return;
        // The checks run once a second in a match and every 0.2 s in the menu.
        _next = Time.unscaledTime + (InMatch ? 1f : 0.2f); // slower checks during play, quick ones in the menu
        ulong lobby = InLobby ? SteamLobby.Instance.CurrentLobbyID : 0;
        // On a lobby change every cache is emptied, and so are the raw strings. Any non-empty
        // lobby data then differs from them and is re-read on this same tick.
        if (lobby != _lobby)
        {
            _lobby = lobby;
            Spectators.Clear();
            Ban = null;
            _capsRaw = _banRaw = _specRaw = "";
            Captains.Clear();
            _seatDone.Clear();
            _firstSeen.Clear();
            _over.Clear();
            _told.Clear();
            Note = "";
            RestoreMaps(SceneMotor.Instance); // changed lobby mid-way: give that lobby's own maps back
            if (lobby != 0)
            {
                // clear our own stale requests and seat asks
                try { SteamMatchmaking.SetLobbyMemberData(Lobby, ReqKey, ""); SteamMatchmaking.SetLobbyMemberData(Lobby, SeatKey, ""); }
                catch (Exception ex) { TournamentPlugin.WarnOnce("LobbyState.Tick", ex); }
            }
            // A host entering a lobby starts with no spectator seats open.
            if (lobby != 0 && IsHost) TournamentPlugin.SpectatorSlots.Value = 0;
        }
        if (lobby == 0) { HostLive = false; return; }
        string live = Updater.Live ? "1" : "";
        // Only writes on a change, so the lobby data isn't rewritten every tick.
        if (IsHost) { if ((SteamMatchmaking.GetLobbyData(Lobby, LiveKey) ?? "") != live) SteamMatchmaking.SetLobbyData(Lobby, LiveKey, live); }
        HostLive = IsHost ? Updater.Live : SteamMatchmaking.GetLobbyData(Lobby, LiveKey) == "1";

        string spec = SteamMatchmaking.GetLobbyData(Lobby, SpecKey) ?? "";
        if (spec != _specRaw)
        {
            _specRaw = spec;
            Spectators.Clear();
            foreach (string s in spec.Split(','))
                if (ulong.TryParse(s, out ulong id)) Spectators.Add(id);
        }
        string caps = SteamMatchmaking.GetLobbyData(Lobby, CapsKey) ?? "";
        if (caps != _capsRaw)
        {
            _capsRaw = caps;
            Captains.Clear();
            foreach (string s in caps.Split(','))
                if (ulong.TryParse(s, out ulong id)) Captains.Add(id);
        }
        string bans = SteamMatchmaking.GetLobbyData(Lobby, BanKey) ?? "";
        if (bans != _banRaw)
        {
            _banRaw = bans;
            Ban = ParseBans(bans);
            // When the ban data is cleared or restarted, the maps are put back; ApplyBans narrows
            // them again once the new bans are done.
            if (Ban == null || !Ban.Done) RestoreMaps(SceneMotor.Instance); // a fresh set of bans replaced the one already applied
        }

        string pool = SteamMatchmaking.GetLobbyData(Lobby, PoolKey) ?? "";
        // Clients follow the host's pool; an empty pool key is ignored so a lobby that never
        // shared one leaves the local setting alone.
        if (!IsHost && pool != "" && pool != TournamentPlugin.Pool.Value)
            Updater.SetPool(pool);

        if (IsHost)
        {
            if (pool != TournamentPlugin.Pool.Value) SharePool();
            KeepSlots();
            FillSpectatorSlots();
            // TakeRequest relies on Ban being non-null here.
            if (Ban != null && !Ban.Done) TakeRequest();
            if (!InMatch) TakeSeats();
            CheckJoiners();
        }

        // Publishing the version is what other code checks. A non-empty value counts as "has the
        // mod" in CheckJoiners and FillSpectatorSlots.
        if ((SteamMatchmaking.GetLobbyMemberData(Lobby, SteamUser.GetSteamID(), ModKey) ?? "") != "1.5.1")
            SteamMatchmaking.SetLobbyMemberData(Lobby, ModKey, "1.5.1");
        StayReady();
        TeamBoxes();
    }

    /// <summary>The dropdown up by each player's name shows the team the game actually has them on.</summary>
    private static void TeamBoxes()
    {
        if (InMatch || !PlayingTeams || Time.unscaledTime < _boxCheck) return;
        _boxCheck = Time.unscaledTime + 1f;
        try
        {
            var controller = LobbyController.Instance;
            var scores = ScoreManager.Instance;
            if (controller == null || scores == null || controller.Steamidtolistiem == null) return;
            foreach (var client in ClientInstance.playerInstances.Values)
            {
                if (client == null) continue;
                if (!scores.PlayerIdToTeamId.TryGetValue(client.PlayerId, out int team)) continue;
                if (!controller.Steamidtolistiem.TryGetValue(client.PlayerSteamID, out PlayerListItems items) || items == null) continue;
                Box(items.PlayerListItem, team);
                Box(items.PlayerListItemTab, team);
            }
        }
        catch (Exception ex) { TournamentPlugin.LogErrorOnce(ex); }
    }

    private static void Box(PlayerListItem row, int team)
    {
        if (row == null) return;
        TMP_Dropdown box = TeamBox(row);
        // This shows the team without raising the dropdown's change event; team numbers outside
        // the options are left alone.
        if (box != null && box.value != team && team >= 0 && team < box.options.Count) box.SetValueWithoutNotify(team);
    }

    /// <summary>The mod version a player is running, from their own lobby member data.</summary>
    internal static string ModOf(ulong steam)
    {
        if (steam == Me) return "1.5.1";
        if (!InLobby) return "";
        return SteamMatchmaking.GetLobbyMemberData(Lobby, new CSteamID(steam), ModKey) ?? "";
    }

    /// <summary>Version order, numeric: "1.10.0" is newer than "1.9.0".</summary>
    internal static int CompareVersions(string a, string b)
    {
        // Version.TryParse needs at least two parts. Otherwise an ordinal compare is used, which
        // would rank "1.10.0" below "1.9.0".
        if (!Version.TryParse(a, out var x) || !Version.TryParse(b, out var y)) return string.CompareOrdinal(a, b);
        return x.CompareTo(y);
    }

    internal static bool PlayingTeams
    {
        get
        {
            try
            {
                var gm = GameManager.Instance;
                return gm != null && PlayingTeamsField(gm);
            }
            catch
            {
                return false;
            }
        }
    }

    internal static int TeamOf(int playerId)
    {
        var scores = ScoreManager.Instance;
        // Without a team entry, the player id stands in as the team, so each player is a team of
        // one. Two players then make two groups for the bans.
        return scores != null && scores.PlayerIdToTeamId.TryGetValue(playerId, out int team) ? team : playerId;
    }

    internal sealed class Member
    {
        public ulong Steam;
        public int PlayerId;
        public int Team;
        public string Name;
    }

    internal static List<Member> Members()
    {
        var list = new List<Member>();
        foreach (var client in ClientInstance.playerInstances.Values)
        {
            if (client == null) continue;
            list.Add(new Member { Steam = client.PlayerSteamID, PlayerId = client.PlayerId, Team = TeamOf(client.PlayerId), Name = Updater.Plain(client.PlayerName) });
        }
        list.Sort((a, b) =>
        {
            // Spectators sort after players, and ties break by PlayerId.
            int spectating = (IsSpectator(a.Steam) ? 1 : 0).CompareTo(IsSpectator(b.Steam) ? 1 : 0);
            return spectating != 0 ? spectating : a.PlayerId.CompareTo(b.PlayerId);
        });
        return list;
    }

    /// <summary>The team capacity, as the host set it.</summary>
    internal static int TeamSlots { get { var lobby = SteamLobby.Instance; return lobby != null ? lobby.maxPlayers : 4; } }

    /// <summary>The seats set aside for spectating: the host's setting, shared with everyone else through lobby data.</summary>
    internal static int SpectatorSlots
    {
        get
        {
            if (!InLobby) return 0;
            // Both sides clamp to 0–6; an unparsable or missing value reads as 0.
            if (IsHost) return Mathf.Clamp(TournamentPlugin.SpectatorSlots.Value, 0, 6);
            int.TryParse(SteamMatchmaking.GetLobbyData(Lobby, SlotsKey) ?? "", out int n);
            return Mathf.Clamp(n, 0, 6);
        }
    }

    /// <summary>True only once somebody is in the team seats and every one of them has said they're ready: spectators' readiness doesn't decide it.</summary>
    internal static bool PlayersReady()
    {
        var lobby = SteamLobby.Instance;
        if (lobby == null) return false;
        int played = 0;
        foreach (var net in lobby.players)
        {
            if (net != null && net.GetComponent<ClientInstance>() is { } client && !IsSpectator(client.PlayerSteamID))
            {
                if (!client.Ready) return false;
                played++;
            }
        }
        // With no one in the team seats, this reports not ready.
        return played > 0;
    }

    /// <summary>How many are in the team seats right now.</summary>
    internal static int Playing()
    {
        int n = 0;
        var lobby = SteamLobby.Instance;
        if (lobby == null) return 0;
        foreach (var net in lobby.players)
            if (net != null && net.GetComponent<ClientInstance>() is { } client && !IsSpectator(client.PlayerSteamID)) n++;
        return n;
    }

    internal static bool TeamsFull => Playing() >= TeamSlots;
    internal static int Watching => Members().Count(m => IsSpectator(m.Steam));

    /// <summary>The host moves a player between the team seats and the spectator seats.</summary>
    internal static string ToggleSpectator(ulong steam)
    {
        if (!IsHost || steam == 0) return "";
        if (InMatch) return "the seats are locked during a match";
        // The change works on a copy, so a refused move leaves Spectators untouched.
        var set = new HashSet<ulong>(Spectators);
        if (set.Remove(steam))
        {
            // A spectator can't go back to the teams while they are full.
            if (TeamsFull) return "the teams are full";
        }
        else
        {
            if (Watching >= SpectatorSlots) return SpectatorSlots == 0 ? "open a spectator slot first" : "open another spectator slot first";
            set.Add(steam);
        }
        WriteSpectators(set);
        return "";
    }

    /// <summary>A player's own half of the seats: the host sits down directly, anyone else asks and gets the seat through lobby data once there's room for it.</summary>
    internal static string AskSeat(bool spectate)
    {
        if (!InLobby) return "";
        if (InMatch) return "the seats are locked during a match";
        if (IsSpectator(Me) == spectate) return "";
        if (IsHost) return ToggleSpectator(Me);
        if (spectate && Watching >= SpectatorSlots) return SpectatorSlots == 0 ? "the host hasn't opened a spectator slot" : "the spectator slots are full";
        if (!spectate && TeamsFull) return "the teams are full";
        // The counter makes every ask a new string ("3:spec", then "4:play"), so the host's
        // once-per-ask check never mistakes a repeated ask for one already answered.
        _seatAsk++;
        SteamMatchmaking.SetLobbyMemberData(Lobby, SeatKey, _seatAsk + (spectate ? ":spec" : ":play"));
        return "";
    }

    private static int _seatAsk;

    /// <summary>Seat asks on the host's side: each new ask is answered once.</summary>
    private static void TakeSeats()
    {
        foreach (var member in Members())
        {
            if (member.Steam == Me) continue;
            string raw = SteamMatchmaking.GetLobbyMemberData(Lobby, new CSteamID(member.Steam), SeatKey) ?? "";
            if (raw == "") continue;
            // Each distinct ask is handled once. If ToggleSpectator refuses it (seats full), it
            // isn't retried until the player sends a new ask.
            if (_seatDone.TryGetValue(member.Steam, out string done) && done == raw) continue;
            _seatDone[member.Steam] = raw;
            bool spectate = raw.EndsWith(":spec");
            if (IsSpectator(member.Steam) != spectate) ToggleSpectator(member.Steam);
        }
    }

    /// <summary>Joiners while the lobby is over the team seats get 1.5 s to show the mod; without it they're told they can't spectate. One who leaves within 3 s of turning up is told too.</summary>
    private static void CheckJoiners()
    {
        var lobby = SteamLobby.Instance;
        int count = SteamMatchmaking.GetNumLobbyMembers(Lobby);
        var present = new HashSet<ulong>();
        for (int i = 0; i < count; i++)
        {
            CSteamID member = SteamMatchmaking.GetLobbyMemberByIndex(Lobby, i);
            ulong id = member.m_SteamID;
            present.Add(id);
            if (id == Me) continue;
            // The member count includes the host; going over maxPlayers means someone is past the
            // team seats. Only a joiner first seen then is tracked, not those already seated.
            if (!_firstSeen.ContainsKey(id))
            {
                _firstSeen[id] = Time.unscaledTime;
                if (count > lobby.maxPlayers) _over.Add(id);
            }
            // Joiners get 1.5 s to publish their mod version. Those who do are taken off _over, so
            // leaving later won't be reported.
            if (count > lobby.maxPlayers && _over.Contains(id) && Time.unscaledTime - _firstSeen[id] >= 1.5f && !_told.Contains(id))
            {
                if ((SteamMatchmaking.GetLobbyMemberData(Lobby, member, ModKey) ?? "") != "") _over.Remove(id);
                else Tell(id);
            }
        }
        // Leavers are collected first because removing from _firstSeen while iterating it would throw.
        _gone.Clear();
        foreach (ulong seenId in _firstSeen.Keys)
            if (!present.Contains(seenId)) _gone.Add(seenId);
        foreach (ulong left in _gone)
        {
            // Someone gone within 3 s of turning up while over the seats is reported as if sent
            // away, unless already told.
            if (_over.Remove(left) && !_told.Contains(left) && Time.unscaledTime - _firstSeen[left] < 3f) Tell(left);
            // Forgetting the first-seen time and the last answered ask means a rejoin starts a
            // fresh grace period and its asks count anew.
            _firstSeen.Remove(left);
            _seatDone.Remove(left);
        }
    }

    /// <summary>Said once per person rather than once per turn-away.</summary>
    private static void Tell(ulong steam)
    {
        // The person is marked before the name lookup, so a failing lookup still won't repeat the
        // note.
        _told.Add(steam);
        string name = Updater.Plain(SteamFriends.GetFriendPersonaName(new CSteamID(steam)));
        Note = name + " was sent away from a spectator seat: no Straftat Tournaments";
        Popup.Say(name + " can't spectate", "They don't have Straftat Tournaments, so they were sent away from the spectator seat.");
    }

    /// <summary>A spectator always stays ready, so they never hold up the start.</summary>
    private static void StayReady()
    {
        // Checked at most once a second, and only outside a match.
        if (InMatch || !IsSpectator(Me) || Time.unscaledTime < _readyCheck) return;
        _readyCheck = Time.unscaledTime + 1f;
        var me = ClientInstance.Instance;
        if (me != null && !me.Ready) me.ServerSetPlayerReadyState(true);
    }

    /// <summary>The host's start: only once the bans are done and everyone in the team seats is ready.</summary>
    internal static void StartMatch()
    {
        if (!IsHost || InMatch) return;
        if (Ban != null && !Ban.Done) { Note = "the map bans aren't done yet"; return; }
        if (!PlayersReady()) { Note = "everyone has to be ready first"; return; }
        var pm = PauseManager.Instance;
        if (pm == null) return;
        TournamentRules();
        // NewMatch reads this flag to mark the match as started from the panel, then clears it.
        _panelStart = true;
        if (Panel.IsOpen) Panel.Toggle();
        pm.StartGameSteam();
    }

    /// <summary>The host shares their map pool with the lobby.</summary>
    internal static void SharePool()
    {
        if (!IsHost) return;
        SteamMatchmaking.SetLobbyData(Lobby, PoolKey, TournamentPlugin.Pool.Value);
        // Setting _next to 0 makes the next Tick run at once and pick up the change.
        _next = 0f;
    }

    internal static void MarkSpectator(ulong steam)
    {
        if (!IsHost || steam == 0 || Spectators.Contains(steam)) return;
        Spectators.Add(steam);
        WriteSpectators(new HashSet<ulong>(Spectators));
        // The raw string is updated so the next Tick doesn't rebuild Spectators from data it
        // already matches.
        _specRaw = SteamMatchmaking.GetLobbyData(Lobby, SpecKey) ?? "";
    }

    private static void WriteSpectators(HashSet<ulong> set)
    {
        SteamMatchmaking.SetLobbyData(Lobby, SpecKey, string.Join(",", set.Select(s => s.ToString())));
        _next = 0f;
    }

    /// <summary>Keeps the lobby's member limit and the transport's client limit at the team seats plus the spectator seats.</summary>
    private static void KeepSlots()
    {
        if (Time.unscaledTime < _slotsCheck) return;
        _slotsCheck = Time.unscaledTime + 1f;
        var lobby = SteamLobby.Instance;
        // The setting is raised to cover everyone already spectating, but never past 6.
        if (Watching > TournamentPlugin.SpectatorSlots.Value)
            TournamentPlugin.SpectatorSlots.Value = Mathf.Min(6, Watching);
        int spectating = SpectatorSlots;
        // Team seats plus spectator seats. With maxPlayers 4 and 2 spectator seats, the member
        // limit is 6 and the transport's client limit is 5.
        int figure = lobby.maxPlayers + spectating;
        if ((SteamMatchmaking.GetLobbyData(Lobby, SlotsKey) ?? "") != spectating.ToString())
            SteamMatchmaking.SetLobbyData(Lobby, SlotsKey, spectating.ToString());
        if (SteamMatchmaking.GetLobbyMemberLimit(Lobby) != figure) SteamMatchmaking.SetLobbyMemberLimit(Lobby, figure);
        try
        {
            var transport = FishNet.InstanceFinder.TransportManager?.Transport;
            if (transport != null && transport.GetMaximumClients() != figure - 1)
            {
                transport.SetMaximumClients(figure - 1);
                var fishy = FishySteamworks(lobby);
                // When the FishySteamworks instance is a separate object from the active
                // transport, it gets the same limit.
                if (fishy != null && !ReferenceEquals(fishy, transport)) fishy.SetMaximumClients(figure - 1);
            }
        }
        catch (Exception ex) { TournamentPlugin.LogErrorOnce(ex); }
    }

    /// <summary>Anyone past the team seats goes to the spectator seats; one without the mod is kicked once their grace is over.</summary>
    private static void FillSpectatorSlots()
    {
        var lobby = SteamLobby.Instance;
        int played = 0;
        HashSet<ulong> grown = null;
        foreach (var net in lobby.players)
        {
            if (net == null || net.GetComponent<ClientInstance>() is not { } client || client.PlayerSteamID == 0 || IsSpectator(client.PlayerSteamID)) continue;
            // The first maxPlayers non-spectators in lobby.players order keep their team seats.
            // With maxPlayers 4, the fifth one is moved or kicked.
            if (++played <= lobby.maxPlayers) continue;
            if (ModOf(client.PlayerSteamID) == "")
            {
                // This grace runs on times recorded by CheckJoiners, which runs after this in
                // Tick. A joiner with no time recorded yet is never kicked here.
                if (_firstSeen.TryGetValue(client.PlayerSteamID, out float seen) && Time.unscaledTime - seen > 1.5f && client.Owner != null && GameManager.Instance != null)
                {
                    GameManager.Instance.CmdKickPlayer(client.Owner, "Spectating this lobby needs the Straftat Tournaments mod");
                    Turned(client.PlayerSteamID);
                }
                continue;
            }
            // The copy is made only when someone has to move, and it is written once after the
            // loop.
            grown ??= new HashSet<ulong>(Spectators);
            grown.Add(client.PlayerSteamID);
        }
        if (grown != null) WriteSpectators(grown);
    }

    internal static void StartBans(int per)
    {
        if (!IsHost) return;
        Updater.ApplyPool();
        var pool = CurrentPool();
        // Sorting case-insensitively gives everyone the same order for the pool.
        pool.Sort(StringComparer.OrdinalIgnoreCase);
        if (pool.Count < 2) { Note = "pick a playlist with at least 2 maps first"; return; }
        // Only the team seats count. Exactly two teams are needed; teams of different sizes are
        // still accepted.
        var makers = new List<IGrouping<int, Member>>(Members().Where(m => !IsSpectator(m.Steam)).GroupBy(m => m.Team));
        if (makers.Count != 2) { Note = "map bans need two teams (1v1 or 2v2), there are " + makers.Count; return; }
        if (!PlayersReady()) { Note = "everyone has to be ready first"; return; }
        // Seq goes up from the previous draft, which voids requests still aimed at it. Per is kept
        // to 1–20.
        var next = new Bans { Seq = (Ban?.Seq ?? 0) + 1, Per = Mathf.Clamp(per, 1, 20), Pool = pool };
        for (int i = 0; i < 2; i++)
        {
            // The named captain is used if there is one, otherwise the teammate with the lowest
            // PlayerId.
            var keep = makers[i].FirstOrDefault(m => Captains.Contains(m.Steam)) ?? makers[i].OrderBy(m => m.PlayerId).First();
            next.Caps[i] = keep.Steam;
            next.CapNames[i] = keep.Name;
        }
        Note = "";
        Write(next);
    }

    /// <summary>Whether a player takes the bans for their team: the named captains before the bans start, the two in the bans after.</summary>
    internal static bool IsCaptain(ulong steam)
    {
        if (Ban == null) return Captains.Contains(steam);
        return Ban.Caps.Contains(steam);
    }

    /// <summary>The host names a player captain of their team, in place of any teammate who was.</summary>
    internal static void MakeCaptain(ulong steam)
    {
        if (!IsHost || steam == 0 || IsSpectator(steam)) return;
        var members = Members();
        var me = members.FirstOrDefault(m => m.Steam == steam);
        if (me == null) return;
        // The player is in mates too. Their teammates lose captaincy, other teams' captains stay,
        // and the player is added.
        var mates = new HashSet<ulong>(members.Where(m => m.Team == me.Team).Select(m => m.Steam));
        var rest = new HashSet<ulong>(Captains.Where(c => !mates.Contains(c))) { steam };
        SteamMatchmaking.SetLobbyData(Lobby, CapsKey, string.Join(",", rest.Select(c => c.ToString())));
        if (Ban != null)
        {
            for (int i = 0; i < 2; i++)
                if (mates.Contains(Ban.Caps[i])) { Ban.Caps[i] = steam; Ban.CapNames[i] = me.Name; Write(Ban); break; }
        }
        Note = "";
        _next = 0f;
    }

    internal static void ResetBans()
    {
        if (!IsHost) return;
        SteamMatchmaking.SetLobbyData(Lobby, BanKey, "");
        Note = "";
        RestoreMaps(SceneMotor.Instance);
        _next = 0f;
    }

    /// <summary>The captain whose turn it is asks the host for a ban through their member data.</summary>
    internal static void RequestBan(string map)
    {
        if (Ban == null || Ban.Done || Ban.Turn != Me) return;
        // The request reads "seq:count:map", for example "2:3:mapname". The host takes it only
        // while both numbers match the current Seq and ban count, so a request from an earlier
        // draft, or one already applied, is never applied twice.
        SteamMatchmaking.SetLobbyMemberData(Lobby, ReqKey, Ban.Seq + ":" + Ban.Banned.Count + ":" + map);
        _next = 0f;
    }

    private static void TakeRequest()
    {
        ulong turn = Ban!.Turn;
        string raw = SteamMatchmaking.GetLobbyMemberData(Lobby, new CSteamID(turn), ReqKey) ?? "";
        // The limit of 3 parts keeps any colon inside the map name as part of parts[2].
        var parts = raw.Split(':', 3);
        if (parts.Length != 3 || parts[0] != Ban.Seq.ToString() || parts[1] != Ban.Banned.Count.ToString()) return;
        string map = parts[2];
        // A "-" pass is always accepted. A real map must be in the pool and not banned yet;
        // otherwise the request is dropped without an answer.
        if (map != Bans.None && (!Ban.Pool.Contains(map) || Ban.Banned.Contains(map))) return;
        Ban.Banned.Add(map);
        Write(Ban);
    }

    /// <summary>The pool from the active playlist, else the maps the lobby is already spinning.</summary>
    private static List<string> CurrentPool()
    {
        var mm = MapsManager.Instance;
        if (mm != null && mm.activePlaylistIndex >= 0 && mm.activePlaylistIndex < mm.Playlists.Count)
            return mm.Playlists[mm.activePlaylistIndex].Maps.Distinct().Where(m => mm.allMapsDict.ContainsKey(m)).ToList();
        var motor = SceneMotor.Instance;
        return motor != null ? motor.PlayListMaps.Distinct().ToList() : new List<string>();
    }

    private static void Write(Bans b)
    {
        // short keys: lobby data is limited in size
        var raw = new JObject
        {
            ["s"] = b.Seq, ["per"] = b.Per,
            ["pool"] = new JArray(b.Pool), ["out"] = new JArray(b.Banned),
            ["caps"] = new JArray(b.Caps.Select(c => c.ToString())),
            ["names"] = new JArray(b.CapNames.Select(n => n ?? ""))
        }.ToString(Newtonsoft.Json.Formatting.None);
        // Past 8000 characters nothing is written, so the bans don't start.
        if (raw.Length > 8000) { Note = "that playlist is too big to ban from"; return; }
        SteamMatchmaking.SetLobbyData(Lobby, BanKey, raw);
        _next = 0f;
    }

    private static Bans ParseBans(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return null;
        try
        {
            var job = JObject.Parse(raw);
            // A missing or malformed field throws and ends up as null, which means no bans.
            var b = new Bans { Seq = (int)job["s"], Per = (int)job["per"] };
            b.Pool = job["pool"].Select(t => (string)t).ToList();
            b.Banned = job["out"].Select(t => (string)t).ToList();
            var caps = job["caps"].Select(t => ulong.Parse((string)t)).ToArray();
            var names = job["names"].Select(t => (string)t).ToArray();
            // Exactly two captains are required; names fall back to blanks.
            if (caps.Length != 2) return null;
            b.Caps = caps;
            b.CapNames = names.Length == 2 ? names : new[] { "", "" };
            return b;
        }
        catch
        {
            return null;
        }
    }

    private static List<string> _mapsBefore;
    private static List<string> _mapsAfter;

    /// <summary>On the host, once the bans are done, the lobby plays only the maps left; otherwise its own maps come back.</summary>
    internal static void ApplyBans(SceneMotor motor)
    {
        if (motor == null) return;
        // Only the host narrows the maps. Clients, and drafts not yet done, get the lobby's own
        // maps back.
        if (Ban == null || !Ban.Done || !IsHost) { RestoreMaps(motor); return; }
        var remaining = Ban.Remaining.ToList();
        // If every map was banned, the lobby's maps are left as they are.
        if (remaining.Count == 0) return;
        // Already applied with a full queue: skip, so the queue isn't reshuffled on every call.
        if (_mapsAfter != null && motor.PlayListMaps.SequenceEqual(_mapsAfter) && motor.PlayListMapsQueue.Count == remaining.Count) return;
        // The pre-ban list is saved only when the motor isn't already showing the list applied
        // here. Otherwise a reapply would record the banned list as the original.
        if (_mapsAfter == null || !motor.PlayListMaps.SequenceEqual(_mapsAfter)) _mapsBefore = new List<string>(motor.PlayListMaps);
        SetMaps(motor, remaining);
        _mapsAfter = remaining;
        TournamentPlugin.Log.LogInfo("Straftat Tournaments: playing the maps left after bans: " + string.Join(", ", remaining));
    }

    /// <summary>Gives the lobby back the maps it had before the bans were applied.</summary>
    private static void RestoreMaps(SceneMotor motor)
    {
        if (_mapsAfter == null) return;
        // Maps are put back only if the motor still holds exactly what was applied. Either way
        // both lists are forgotten, so a later apply saves a fresh original.
        if (motor != null && _mapsBefore != null && motor.PlayListMaps.SequenceEqual(_mapsAfter)) SetMaps(motor, _mapsBefore);
        _mapsAfter = _mapsBefore = null;
    }

    private static void SetMaps(SceneMotor motor, List<string> maps)
    {
        // The list keeps the given order; the queue is a shuffled copy.
        motor.PlayListMaps.Clear();
        motor.PlayListMaps.AddRange(maps);
        var shuffled = new List<string>(maps);
        motor.Shuffle(shuffled);
        motor.PlayListMapsQueue.Clear();
        foreach (string m in shuffled) motor.PlayListMapsQueue.Enqueue(m);
    }
}

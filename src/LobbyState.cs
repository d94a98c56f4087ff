/*
 * Keeps one tournament lobby's shared state in step across the host and its members through Steam
 * lobby data and per-member data, polled from Tick. The host writes the lobby-wide values:
 * spectators, captains, seat count, pool, match id, live flag and the ban race as JSON. Every
 * member re-reads these and re-parses them only when the raw string changes. Members write only
 * their own member data: seat and ban requests and their mod version. The host reads that on its
 * own ticks and turns it into lobby writes. Spectator seats sit on top of the game's team seats.
 * The host raises Steam's member limit and the FishNet transport's client cap to fit them, seats
 * extra clients that report the mod, and kicks those that don't. A finished two-captain ban race
 * replaces the host's SceneMotor playlist until the race ends, and then the earlier list is put
 * back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Transporting;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace StraftatTournaments {

    /// <summary>
    /// All state is static, so it covers one lobby at a time; Tick notices a change of lobby id and
    /// wipes every cache before reading the new lobby.
    /// </summary>
    internal static class LobbyState {

        // Lobby data, read by everyone in it.
        private const string SpecKey = "brarafen_t_spec";
        private const string BanKey = "brarafen_t_ban";     // the ban race, while there is one
        private const string ReqKey = "brarafen_t_req";     // member data: mine, "<seq>:<steps>:<map>"
        private const string SlotsKey = "brarafen_t_slots"; // how many spectator seats are open
        private const string SeatKey = "brarafen_t_seat";   // member data: "<n>:spec" or "<n>:play"
        private const string ModKey = "brarafen_t_mod";     // member data: your version
        private const string PoolKey = "brarafen_t_pool";   // the host's pool setting
        private const string CapsKey = "brarafen_t_caps";   // who the host asked to captain their teams
        private const string MatchKey = "brarafen_t_match"; // a fresh id for every match
        private const string PanelKey = "brarafen_t_panel"; // "1" when the match was started from the panel
        private const string LiveKey = "brarafen_t_live";   // "1" when the host is live

        /// <summary>
        /// Every member re-parses this from the ban JSON whenever that string changes. The host
        /// edits its copy in place and calls Write, and a later Tick replaces it with the parsed
        /// result.
        /// </summary>
        internal static Bans Ban; // null = not banning: no race, done, or cancelled

        // Map banning changes the host's playlist for the session. These remember the playlist
        // before that so it can be put back once the race is over.
        private static List<string> _mapsBefore;
        /// <summary>
        /// The list the bans put in place. Null means no ban list is applied, which turns
        /// RestoreMaps into a no-op.
        /// </summary>
        private static List<string> _mapsAfter;

        /// <summary>
        /// Unscaled time before which Tick does nothing. Writers set it to 0 so the very next Tick
        /// runs and reads what they wrote.
        /// </summary>
        private static float _next;
        /// <summary>
        /// Lobby id seen on the last Tick. Any change, including to 0 on leaving, triggers the full
        /// reset.
        /// </summary>
        private static ulong _lobby;

        #region who

        /// <summary>
        /// Steam ids in spectator seats, parsed from the comma list under SpecKey. Only the host
        /// writes that value; MarkSpectator and UnmarkSpectator also edit this set directly before
        /// saving it.
        /// </summary>
        internal static readonly HashSet<ulong> Spectators = new HashSet<ulong>();
        /// <summary>
        /// Last raw SpecKey string read, so ReadIds skips re-parsing while nothing has changed.
        /// </summary>
        private static string _specRaw = "";

        /// <summary>
        /// Id 0 is never a spectator, so rows with a 0 id are counted as players.
        /// </summary>
        internal static bool IsSpectator(ulong steam) => steam != 0 && Spectators.Contains(steam);

        // Someone's name, even without their client.
        internal static string NameOf(ulong steam, string name) {
            if (!string.IsNullOrWhiteSpace(name)) return name;
            try {
                string n = steam == Me ? SteamFriends.GetPersonaName() : SteamFriends.GetFriendPersonaName(new CSteamID(steam));
                if (!string.IsNullOrWhiteSpace(n)) return n;
            } catch (Exception e) { TournamentPlugin.WarnOnce("LobbyState.NameOf", e); }
            return "a player";
        }

        /// <summary>
        /// True while in a lobby with the pause manager off its main menu. It locks seats, slows
        /// Tick to once a second and stops seat handling and the team-box sync.
        /// </summary>
        internal static bool InMatch { get {
            PauseManager p = PauseManager.Instance;
            return InLobby && p != null && !p.inMainMenu;
        } }

        #endregion

        internal static ulong LobbyId => InLobby ? SteamLobby.Instance.CurrentLobbyID : 0UL;
        /// <summary>
        /// Returns 0 outside a lobby or when the Steam call throws.
        /// </summary>
        internal static ulong HostId { get { try { return InLobby ? SteamMatchmaking.GetLobbyOwner(Lobby).m_SteamID : 0UL; } catch { return 0UL; } } }

        // The host's Updater.Live, shared through the lobby.
        internal static bool HostLive;

        /// <summary>
        /// Asks Steam for the owner on every call instead of caching, so host duties follow
        /// ownership from the next Tick on.
        /// </summary>
        internal static bool IsHost { get { try { return InLobby && SteamMatchmaking.GetLobbyOwner(Lobby).m_SteamID == Me; } catch { return false; } } }
        /// <summary>
        /// Needs the game's lobby object, its in-lobby flag and a nonzero id.
        /// </summary>
        internal static bool InLobby { get {
            SteamLobby s = SteamLobby.Instance;
            return s != null && s.inSteamLobby && s.CurrentLobbyID != 0;
        } }
        /// <summary>
        /// Built fresh from the game's current lobby id on each use.
        /// </summary>
        private static CSteamID Lobby => new CSteamID(SteamLobby.Instance.CurrentLobbyID);
        /// <summary>
        /// Returns 0 when the Steam call throws; IsSpectator never counts 0 as a spectator.
        /// </summary>
        internal static ulong Me { get { try { return SteamUser.GetSteamID().m_SteamID; } catch { return 0UL; } } }

        #region match id

        /// <summary>
        /// Empty outside a lobby, when the host hasn't set one, or if Steam throws.
        /// </summary>
        internal static string MatchId { get {
            try { return !InLobby ? "" : SteamMatchmaking.GetLobbyData(Lobby, MatchKey) ?? ""; } catch { return ""; }
        } }

        // The host gives every match, restarts included, an id of its own.
        internal static void NewMatch(bool restart) {
            // Only the host writes the id; members read it through MatchId.
            if (!IsHost) return;
            // Eight bytes from the cryptographic generator, turned into text by MatchLog.Hex, so
            // separate matches in a lobby almost surely get different ids.
            byte[] id = new byte[8];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(id);
            SteamMatchmaking.SetLobbyData(Lobby, MatchKey, MatchLog.Hex(id, -1));
            // A restart leaves the panel flag as it was. A fresh match writes whether _panelStart
            // is set, and only StartMatch sets it, so a match begun any other way gets an empty
            // flag.
            if (!restart) SteamMatchmaking.SetLobbyData(Lobby, PanelKey, _panelStart ? "1" : "");
            // Cleared either way so the flag can't carry over to a later match started another
            // way.
            _panelStart = false;
        }

        internal static bool PanelMatch { get {
            try { return InLobby && SteamMatchmaking.GetLobbyData(Lobby, PanelKey) == "1"; } catch { return false; }
        } }

        #endregion

        #region spectator seats

        /// <summary>
        /// Reflection handle to the row's private team dropdown. Box checks it for null, so a
        /// missing field only turns off the dropdown sync.
        /// </summary>
        private static readonly System.Reflection.FieldInfo TeamBox = AccessTools.Field(typeof(PlayerListItem), "teamIdDropdown");

        /// <summary>
        /// Reflection handle to the game manager's private teams flag, read by PlayingTeams.
        /// </summary>
        private static readonly System.Reflection.FieldInfo PlayingTeamsField = AccessTools.Field(typeof(GameManager), "playingTeams");

        /// <summary>
        /// Last raw CapsKey string, compared by ReadIds the same way as _specRaw.
        /// </summary>
        private static string _capsRaw = "";

        // Up to two per lobby, and they stick until the host changes them.
        internal static readonly HashSet<ulong> Captains = new HashSet<ulong>();

        // While banning, the captains are the race's two.
        internal static bool IsCaptain(ulong steam) => Ban == null ? Captains.Contains(steam) : Ban.Caps.Contains(steam);

        /// <summary>
        /// Last status text. It is set when an action is refused or someone is sent away, and
        /// cleared when an action goes through or the lobby changes.
        /// </summary>
        internal static string Note = "";

        /// <summary>
        /// The last seat request handled for each member. TakeSeats re-reads member data every
        /// tick, and this makes it act on each request string only once.
        /// </summary>
        private static readonly Dictionary<ulong, string> _seatDone = new Dictionary<ulong, string>();
        /// <summary>
        /// Unscaled time each member was first seen. It gives clients time to report ModKey before
        /// they are judged.
        /// </summary>
        private static readonly Dictionary<ulong, float> _firstSeen = new Dictionary<ulong, float>();
        /// <summary>
        /// Members already reported as sent away, so the note and popup appear once per member per
        /// lobby.
        /// </summary>
        private static readonly HashSet<ulong> _told = new HashSet<ulong>();
        /// <summary>
        /// Members first seen while the lobby held more than its team seats and not yet shown to
        /// have the mod.
        /// </summary>
        private static readonly HashSet<ulong> _over = new HashSet<ulong>();
        /// <summary>
        /// Scratch list for CheckJoiners, cleared before each use.
        /// </summary>
        private static readonly List<ulong> _gone = new List<ulong>();

        /// <summary>
        /// Direct accessor to the lobby's private transport field. KeepSlots uses it to cap that
        /// instance too when it isn't the transport in use.
        /// </summary>
        private static readonly AccessTools.FieldRef<SteamLobby, FishySteamworks.FishySteamworks> FishySteamworks =
            AccessTools.FieldRefAccess<SteamLobby, FishySteamworks.FishySteamworks>("_fishySteamworks");

        // How many watchers are in right now.
        internal static int Watching => Members().Count(m => IsSpectator(m.Steam));

        /// <summary>
        /// Scratch collections reused by DropLeftSpectators on each of its checks.
        /// </summary>
        private static readonly HashSet<ulong> _here = new HashSet<ulong>();
        private static readonly List<ulong> _left = new List<ulong>();

        /// <summary>
        /// A snapshot row. Team comes from TeamOf, so it equals PlayerId when the score manager has
        /// no team for that player.
        /// </summary>
        internal sealed class Member {
            public ulong Steam;
            public int PlayerId;
            public int Team;
            public string Name;
        }

        // Who's sitting here, with their team; players first, then spectators.
        internal static List<Member> Members() {
            List<Member> all = new List<Member>();
            foreach (ClientInstance client in ClientInstance.playerInstances.Values) {
                if (client == null) continue;
                // Names go through Updater.Plain before they reach any list or note.
                all.Add(new Member { Steam = client.PlayerSteamID, PlayerId = client.PlayerId, Team = TeamOf(client.PlayerId), Name = Updater.Plain(client.PlayerName) });
            }
            // Spectators sort after players, and each group is ordered by PlayerId. E.g. players 3
            // and 1 with spectator 2 come out as 1, 3, 2.
            all.Sort((a, b) => {
                int specA = IsSpectator(a.Steam) ? 1 : 0, specB = IsSpectator(b.Steam) ? 1 : 0;
                return specA != specB ? specA.CompareTo(specB) : a.PlayerId.CompareTo(b.PlayerId);
            });
            return all;
        }

        /// <summary>
        /// The game's own player cap, or 4 when the lobby object is missing.
        /// </summary>
        internal static int TeamSlots {
            get {
                SteamLobby s = SteamLobby.Instance;
                return s == null ? 4 : s.maxPlayers;
            }
        }

        /// <summary>
        /// The host reads its own setting, while members read the number the host published. Both
        /// are clamped to 0..6, and a missing or unparsable value reads as 0.
        /// </summary>
        internal static int SpectatorSlots {
            get {
                if (!InLobby) return 0;
                if (IsHost) return Mathf.Clamp(TournamentPlugin.SpectatorSlots.Value, 0, 6);
                int n;
                int.TryParse(SteamMatchmaking.GetLobbyData(Lobby, SlotsKey) ?? "", out n);
                return Mathf.Clamp(n, 0, 6);
            }
        }

        // Everyone playing is ready, and there's at least one.
        internal static bool PlayersReady() {
            SteamLobby lobby = SteamLobby.Instance;
            if (lobby == null) return false;
            int playing = 0;
            foreach (NetworkObject client in lobby.players) {
                ClientInstance p = client == null ? null : client.GetComponent<ClientInstance>();
                // Spectators are skipped entirely, so their ready state never blocks a start.
                if (p == null || IsSpectator(p.PlayerSteamID)) continue;
                if (!p.Ready) return false;
                playing++;
            }
            return playing > 0;
        }

        // How many are in a team seat.
        internal static int Playing() {
            int playing = 0;
            SteamLobby lobby = SteamLobby.Instance;
            if (lobby == null) return 0;
            foreach (NetworkObject client in lobby.players) {
                ClientInstance p = client == null ? null : client.GetComponent<ClientInstance>();
                // Counts the same clients PlayersReady looks at, without regard to readiness.
                if (p != null && !IsSpectator(p.PlayerSteamID)) playing++;
            }
            return playing;
        }

        /// <summary>
        /// E.g. with 4 team seats and 4 players counted, any move onto a team is refused.
        /// </summary>
        internal static bool TeamsFull => Playing() >= TeamSlots;

        // The host moves someone between a team seat and a spectator seat.
        internal static string ToggleSpectator(ulong steam) {
            // Returns an empty string on success or when nothing is done, otherwise a reason text.
            if (!IsHost || steam == 0) return "";
            if (InMatch) return "the seats are locked during a match";
            // Works on a copy, so the lobby value changes only after the checks pass. The local
            // set then updates when Tick re-reads SpecKey.
            HashSet<ulong> set = new HashSet<ulong>(Spectators);
            // Leaving a spectator seat needs a free team seat. Playing() doesn't count this member
            // yet, so with 4 seats and 4 players the move fails.
            if (set.Remove(steam)) { if (TeamsFull) return "the teams are full"; }
            else if (Watching >= SpectatorSlots) return SpectatorSlots == 0 ? "open a spectator slot first" : "open another spectator slot first";
            else set.Add(steam);
            WriteSpectators(set);
            return "";
        }

        // Asking is all a client can do; the host is who moves anyone.
        internal static string AskSeat(bool spectate) {
            if (!InLobby) return "";
            if (InMatch) return "the seats are locked during a match";
            // Already in the seat asked for, so there is nothing to do.
            if (IsSpectator(Me) == spectate) return "";
            // The host doesn't need to ask and moves itself straight away.
            if (IsHost) return ToggleSpectator(Me);
            // These checks only spare a request that would fail; the host checks again in
            // ToggleSpectator when it acts.
            if (spectate && Watching >= SpectatorSlots) return SpectatorSlots == 0 ? "the host hasn't opened a spectator slot" : "the spectator slots are full";
            if (!spectate && TeamsFull) return "the teams are full";
            // The counter makes every request string new, so _seatDone on the host treats a
            // repeated ask as fresh. E.g. asking spec, then play, then spec writes 1:spec, 2:play,
            // 3:spec.
            _seatAsk++;
            SteamMatchmaking.SetLobbyMemberData(Lobby, SeatKey, _seatAsk + ":" + (spectate ? "spec" : "play"));
            return "";
        }

        private static int _seatAsk;

        /// <summary>
        /// Host side. Only a ":spec" ending means spectate; any other request means play. A request
        /// that matches the current seat is recorded and changes nothing. A refusal from
        /// ToggleSpectator is dropped, and because the string is already marked done, it isn't
        /// retried.
        /// </summary>
        private static void TakeSeats() {
            foreach (Member m in Members()) {
                if (m.Steam == Me) continue;
                string req = SteamMatchmaking.GetLobbyMemberData(Lobby, new CSteamID(m.Steam), SeatKey) ?? "";
                if (req == "") continue;
                string done;
                if (_seatDone.TryGetValue(m.Steam, out done) && done == req) continue;
                _seatDone[m.Steam] = req;
                bool spec = req.EndsWith(":spec");
                if (IsSpectator(m.Steam) != spec) ToggleSpectator(m.Steam);
            }
        }

        // Anyone who joins past the team seats and hasn't reported the mod is told about.
        private static void CheckJoiners() {
            SteamLobby s = SteamLobby.Instance;
            // Works from Steam's member list rather than game clients, so it also sees members who
            // never got a client.
            int count = SteamMatchmaking.GetNumLobbyMembers(Lobby);
            HashSet<ulong> here = new HashSet<ulong>();
            for (int i = 0; i < count; i++) {
                CSteamID id = SteamMatchmaking.GetLobbyMemberByIndex(Lobby, i);
                ulong steam = id.m_SteamID;
                here.Add(steam);
                if (steam == Me) continue;
                // Over means the Steam lobby holds more members than the game's team seats. Only a
                // member first seen while that holds is tracked, so those already seated aren't.
                bool over = count > s.maxPlayers;
                if (!_firstSeen.ContainsKey(steam)) {
                    _firstSeen[steam] = Time.unscaledTime;
                    if (over) _over.Add(steam);
                }
                // After 1.5 s in the lobby, a member with any ModKey value stops being tracked.
                // One still without it is reported once.
                if (over && _over.Contains(steam) && Time.unscaledTime - _firstSeen[steam] >= 1.5f && !_told.Contains(steam)) {
                    string mod = SteamMatchmaking.GetLobbyMemberData(Lobby, id, ModKey) ?? "";
                    // It has reported its version, so it's running the mod.
                    if (mod != "") _over.Remove(steam);
                    else Tell(steam);
                }
            }
            // Someone over the limit who left within three seconds was likely turned away.
            _gone.Clear();
            // Members no longer in the member list are dropped from tracking.
            foreach (ulong steam in _firstSeen.Keys) if (!here.Contains(steam)) _gone.Add(steam);
            foreach (ulong steam in _gone) {
                // Reported only if they were tracked, weren't reported already and left less than
                // 3 s after first being seen. Their first-seen time and last seat request are
                // forgotten either way, so a rejoin starts the clock again and may ask anew.
                if (_over.Remove(steam) && !_told.Contains(steam) && Time.unscaledTime - _firstSeen[steam] < 3f) Tell(steam);
                _firstSeen.Remove(steam);
                _seatDone.Remove(steam);
            }
        }

        /// <summary>
        /// Kicks through the game manager with a reason text, then reports the member unless
        /// already reported.
        /// </summary>
        internal static void TurnAway(NetworkConnection owner, ulong steam) {
            GameManager.Instance.CmdKickPlayer(owner, "Spectating this lobby needs the Straftat Tournaments mod");
            if (!_told.Contains(steam)) Tell(steam);
        }

        /// <summary>A player sent away from a spectator seat.</summary>
        internal static void Turned(ulong steam)
        {
            if (!_told.Contains(steam)) Tell(steam);
        }

        /// <summary>
        /// Marks the member as reported before building the note and popup from their Steam name.
        /// </summary>
        private static void Tell(ulong steam) {
            _told.Add(steam);
            string who = Updater.Plain(SteamFriends.GetFriendPersonaName(new CSteamID(steam)));
            Note = who + " was sent away from a spectator seat: no Straftat Tournaments";
            Popup.Say(who + " can't spectate", "They don't have Straftat Tournaments, so they were sent away from the spectator seat.");
        }

        #endregion

        #region match

        // Re-offered rather than once, so a restart doesn't come back with them unready.
        private static float _readyCheck;

        private static void StayReady() {
            // Runs at most once a second, only while the local client spectates outside a match.
            // It asks the server to set ready only when the client isn't ready already.
            if (InMatch || !IsSpectator(Me) || Time.unscaledTime < _readyCheck) return;
            _readyCheck = Time.unscaledTime + 1f;
            ClientInstance local = ClientInstance.Instance;
            if (local != null && !local.Ready) local.ServerSetPlayerReadyState(true);
        }

        // The host starts the match once the bans are done and everyone is ready.
        internal static void StartMatch() {
            // The ban check comes before the ready check, so unfinished bans are what the Note
            // reports when both fail.
            if (!IsHost || InMatch) return;
            if (Ban != null && !Ban.Done) { Note = "the map bans aren't done yet"; return; }
            if (!PlayersReady()) { Note = "everyone has to be ready first"; return; }
            PauseManager p = PauseManager.Instance;
            if (p == null) return;
            // Rules are set before the game start call, so the match begins with them.
            TournamentRules();
            // Marks the match as started from the panel.
            _panelStart = true;
            if (Panel.IsOpen) Panel.Toggle();
            p.StartGameSteam();
        }

        /// <summary>
        /// Set by StartMatch and consumed by NewMatch, which writes it to PanelKey and clears it.
        /// </summary>
        private static bool _panelStart;

        // What a tournament match is played with, whatever was picked the last time: outlines on,
        // friendly fire off, and six rounds to a win. All of it through the game's own controls, so
        // every client is told the same.
        private static void TournamentRules() {
            Updater.ApplyPool();
            try {
                SteamLobby lobby = SteamLobby.Instance;
                if (lobby == null) return;
                // Each toggle is written only when it differs from the wanted value.
                if (lobby.enemyOutlineToggle != null && !lobby.enemyOutlineToggle.isOn) lobby.enemyOutlineToggle.isOn = true;
                if (lobby.friendlyFireToggle != null && lobby.friendlyFireToggle.isOn) lobby.friendlyFireToggle.isOn = false;
                SceneMotor motor = SceneMotor.Instance;
                // Reads the motor's private round dropdown by reflection on each call; a missing
                // motor leaves it null and skips the round setting.
                TMP_Dropdown rounds = motor == null ? null : AccessTools.Field(typeof(SceneMotor), "roundAmountDropdown")
                    .GetValue(motor) as TMP_Dropdown;
                if (rounds != null) {
                    if (rounds.value != 4) rounds.value = 4; // 6
                    // The motor's own count is checked apart from the dropdown, and the command
                    // goes out only while that count isn't 6.
                    if (motor.roundAmount != 6) motor.CmdChangeRoundAmount();
                }
            } catch (Exception e) { TournamentPlugin.LogErrorOnce(e); }
        }

        /// <summary>
        /// Host publishes its pool setting and forces an immediate Tick. Members take it up in Tick
        /// through Updater.SetPool when it differs from theirs.
        /// </summary>
        internal static void SharePool() {
            if (!IsHost) return;
            SteamMatchmaking.SetLobbyData(Lobby, PoolKey, TournamentPlugin.Pool.Value);
            _next = 0;
        }

        #endregion

        #region lobby data

        private static string _banRaw = "";

        /// <summary>
        /// Re-parses only when the raw string changed. Blank or non-numeric entries are skipped, so
        /// an empty value clears the set. E.g. "76,x,,9" yields {76, 9}.
        /// </summary>
        private static void ReadIds(string key, ref string was, HashSet<ulong> ids) {
            string now = SteamMatchmaking.GetLobbyData(Lobby, key) ?? "";
            if (now == was) return;
            was = now;
            ids.Clear();
            foreach (string s in now.Split(',')) { ulong id; if (ulong.TryParse(s, out id)) ids.Add(id); }
        }

        #endregion

        internal static void Tick() {
            // Runs every 0.2 s in the lobby and once a second in a match; writers reset _next to 0
            // to get the next call through.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + (InMatch ? 1f : 0.2f);
            ulong lobby = LobbyId;
            string live, raw, pool;
            // Joining, leaving or switching lobbies clears every cache so nothing carries over
            // from the old lobby. Any ban playlist is put back too.
            if (lobby != _lobby) {
                _lobby = lobby;
                Spectators.Clear();
                Ban = null;
                // Emptying the raw caches forces a re-parse even if the new lobby holds the same
                // strings as the old.
                _capsRaw = _banRaw = _specRaw = "";
                Captains.Clear();
                _seatDone.Clear();
                _firstSeen.Clear();
                _over.Clear();
                _told.Clear();
                Note = "";
                RestoreMaps(SceneMotor.Instance);
                // A request left over from another lobby means nothing here.
                if (lobby != 0) {
                    // Clears this member's old ban and seat requests in the new lobby, so a
                    // leftover string can't match a fresh race or seat ask.
                    try { SteamMatchmaking.SetLobbyMemberData(Lobby, ReqKey, ""); SteamMatchmaking.SetLobbyMemberData(Lobby, SeatKey, ""); }
                    catch (Exception e) { TournamentPlugin.WarnOnce("LobbyState.Tick", e); }
                }
                // A lobby this client hosts starts with no spectator slots open.
                if (lobby != 0 && IsHost) TournamentPlugin.SpectatorSlots.Value = 0;
            }
            // Outside a lobby nothing past this point runs.
            if (lobby == 0) { HostLive = false; return; }

            live = Updater.Live ? "1" : "";
            // The host writes its live flag only when it changes; everyone else reads it.
            if (IsHost && (SteamMatchmaking.GetLobbyData(Lobby, LiveKey) ?? "") != live) SteamMatchmaking.SetLobbyData(Lobby, LiveKey, live);
            HostLive = IsHost ? Updater.Live : SteamMatchmaking.GetLobbyData(Lobby, LiveKey) == "1";

            ReadIds(SpecKey, ref _specRaw, Spectators);
            ReadIds(CapsKey, ref _capsRaw, Captains);

            // The ban JSON is parsed only when it changes. A cleared, unreadable or unfinished
            // race puts the playlist back, while a finished one is left for ApplyBans.
            raw = SteamMatchmaking.GetLobbyData(Lobby, BanKey) ?? "";
            if (raw != _banRaw) {
                _banRaw = raw;
                Ban = ParseBans(raw);
                if (Ban == null || !Ban.Done) RestoreMaps(SceneMotor.Instance);
            }

            pool = SteamMatchmaking.GetLobbyData(Lobby, PoolKey) ?? "";
            // Members follow the host's pool; an empty lobby value is ignored and leaves theirs as
            // it is.
            if (!IsHost && pool != "" && pool != TournamentPlugin.Pool.Value) Updater.SetPool(pool);

            // Host duties in this order: re-share the pool if needed, keep the limits, seat extra
            // clients, keep the race moving, apply seat requests outside a match, then check
            // joiners for the mod.
            if (IsHost) {
                if (pool != TournamentPlugin.Pool.Value) SharePool();
                KeepSlots();
                FillSpectatorSlots();
                if (Ban != null && !Ban.Done) {
                    NewCaptainIfGone();
                    TakeRequest();
                }
                if (!InMatch) TakeSeats();
                CheckJoiners();
            }

            // Every member, host included, publishes its mod version. Any value there is what
            // CheckJoiners and FillSpectatorSlots take as having the mod.
            if ((SteamMatchmaking.GetLobbyMemberData(Lobby, SteamUser.GetSteamID(), ModKey) ?? "") != TournamentPlugin.Version)
                SteamMatchmaking.SetLobbyMemberData(Lobby, ModKey, TournamentPlugin.Version);
            StayReady();
            TeamBoxes();
        }

        private static float _boxCheck;

        // Keeps the team dropdowns on every row showing the team each player is actually on.
        private static void TeamBoxes() {
            // Runs only outside a match, in team play, and at most once a second.
            if (InMatch || !PlayingTeams || Time.unscaledTime < _boxCheck) return;
            _boxCheck = Time.unscaledTime + 1f;
            try {
                LobbyController lc = LobbyController.Instance;
                ScoreManager sm = ScoreManager.Instance;
                if (lc == null || sm == null || lc.Steamidtolistiem == null) return;
                foreach (ClientInstance client in ClientInstance.playerInstances.Values) {
                    if (client == null) continue;
                    int team;
                    // Players without a team entry are skipped, not given a default.
                    if (!sm.PlayerIdToTeamId.TryGetValue(client.PlayerId, out team)) continue;
                    PlayerListItems pl;
                    if (!lc.Steamidtolistiem.TryGetValue(client.PlayerSteamID, out pl) || pl == null) continue;
                    // Each player has two rows, the list item and the tab item, and both are
                    // synced.
                    Box(pl.PlayerListItem, team);
                    Box(pl.PlayerListItemTab, team);
                }
            } catch (Exception e) { TournamentPlugin.LogErrorOnce(e); }
        }

        /// <summary>
        /// Sets the value without notifying, so the dropdown's change handler doesn't fire. It only
        /// uses a team index the dropdown has.
        /// </summary>
        private static void Box(PlayerListItem row, int team) {
            if (row == null) return;
            TMP_Dropdown dd = TeamBox == null ? null : TeamBox.GetValue(row) as TMP_Dropdown;
            if (dd != null && dd.value != team && team >= 0 && team < dd.options.Count) dd.SetValueWithoutNotify(team);
        }

        // The version of the mod a member reports, or "" without it.
        internal static string ModOf(ulong steam) =>
            steam == Me ? TournamentPlugin.Version : !InLobby ? "" : SteamMatchmaking.GetLobbyMemberData(Lobby, new CSteamID(steam), ModKey) ?? "";

        // Orders two versions, falling back to plain text order.
        internal static int CompareVersions(string a, string b) {
            // E.g. "1.10.0" against "1.9.2" parses and counts as newer. If either side fails to
            // parse, ordinal text order is used, where "1.10" sorts before "1.9".
            System.Version x, y;
            return System.Version.TryParse(a, out x) && System.Version.TryParse(b, out y) ? x.CompareTo(y) : string.CompareOrdinal(a, b);
        }

        internal static bool PlayingTeams {
            // False when the game manager is missing or the reflection read fails.
            get { try { GameManager g = GameManager.Instance; return g != null && (bool) PlayingTeamsField.GetValue(g); } catch { return false; } }
        }

        /// <summary>
        /// Falls back to the player id, so with no team map each player forms a team of their own.
        /// In a 1v1 that still gives StartBans its two teams.
        /// </summary>
        internal static int TeamOf(int playerId) {
            ScoreManager sm = ScoreManager.Instance;
            int team;
            return sm != null && sm.PlayerIdToTeamId.TryGetValue(playerId, out team) ? team : playerId;
        }

        #region spectator slots

        private static float _slotsCheck;

        /// <summary>
        /// Anyone in the Steam member list or with a game client counts as present. Only spectators
        /// in neither are removed, and the set is saved only if someone was.
        /// </summary>
        private static void DropLeftSpectators() {
            if (Spectators.Count == 0) return;
            _here.Clear();
            int count = SteamMatchmaking.GetNumLobbyMembers(Lobby);
            for (int i = 0; i < count; i++) _here.Add(SteamMatchmaking.GetLobbyMemberByIndex(Lobby, i).m_SteamID);
            foreach (ClientInstance client in ClientInstance.playerInstances.Values) if (client != null) _here.Add(client.PlayerSteamID);
            _left.Clear();
            foreach (ulong steam in Spectators) if (!_here.Contains(steam)) _left.Add(steam);
            if (_left.Count == 0) return;
            foreach (ulong steam in _left) Spectators.Remove(steam);
            SaveSpectators();
        }

        internal static void MarkSpectator(ulong steam) {
            // A false result from Add means the member is already a spectator, so nothing is
            // written.
            if (!IsHost || steam == 0 || !Spectators.Add(steam)) return;
            SaveSpectators();
        }

        internal static void UnmarkSpectator(ulong steam) {
            // Nothing is written when the member wasn't a spectator.
            if (!IsHost || !Spectators.Remove(steam)) return;
            SaveSpectators();
        }

        /// <summary>
        /// The set was edited directly, so the raw cache is brought up to the written value. The
        /// next Tick then sees no change to parse.
        /// </summary>
        private static void SaveSpectators() {
            WriteSpectators(new HashSet<ulong>(Spectators));
            _specRaw = SteamMatchmaking.GetLobbyData(Lobby, SpecKey) ?? "";
        }

        /// <summary>
        /// Writes the ids as a comma list in the set's own order, then forces an immediate Tick.
        /// </summary>
        private static void WriteSpectators(HashSet<ulong> set) {
            SteamMatchmaking.SetLobbyData(Lobby, SpecKey, string.Join(",", set.Select(s => s.ToString()).ToArray()));
            _next = 0; // tick again at once
        }

        // The host keeps the lobby's member limit, and the transport's, at the team seats plus
        // the spectator slots.
        private static void KeepSlots() {
            if (Time.unscaledTime < _slotsCheck) return;
            _slotsCheck = Time.unscaledTime + 1f;
            SteamLobby s = SteamLobby.Instance;
            // Dropping leavers first keeps them from counting as watchers below.
            DropLeftSpectators();
            // Someone already watching never loses their seat, whatever the count is set to.
            if (Watching > TournamentPlugin.SpectatorSlots.Value) TournamentPlugin.SpectatorSlots.Value = Mathf.Min(6, Watching);
            int slots = SpectatorSlots;
            // E.g. 4 team seats and 2 spectator slots give a Steam member limit of 6 and a
            // transport cap of 5.
            int limit = s.maxPlayers + slots;
            // Publishes the slot count that members read through SpectatorSlots, writing only on
            // change.
            if ((SteamMatchmaking.GetLobbyData(Lobby, SlotsKey) ?? "") != slots.ToString()) SteamMatchmaking.SetLobbyData(Lobby, SlotsKey, slots.ToString());
            if (SteamMatchmaking.GetLobbyMemberLimit(Lobby) != limit) SteamMatchmaking.SetLobbyMemberLimit(Lobby, limit);
            try {
                Transport transport = InstanceFinder.TransportManager?.Transport;
                if (transport != null && transport.GetMaximumClients() != limit - 1) {
                    transport.SetMaximumClients(limit - 1);
                    FishySteamworks.FishySteamworks fishy = FishySteamworks(s);
                    // The lobby's own FishySteamworks instance is capped too when it isn't the
                    // transport in use.
                    if (fishy != null && !ReferenceEquals(fishy, transport)) fishy.SetMaximumClients(limit - 1);
                }
            } catch (Exception e) { TournamentPlugin.LogErrorOnce(e); }
        }

        // Past the team seats, a client with the mod takes a spectator seat and one without it is
        // sent away once it has had time to report.
        private static void FillSpectatorSlots() {
            SteamLobby s = SteamLobby.Instance;
            int humans = 0;
            HashSet<ulong> extra = null;
            // Counts non-spectator clients in the lobby's list order. The first maxPlayers of them
            // keep team seats, and anyone after that is extra.
            foreach (NetworkObject client in s.players) {
                ClientInstance p = client == null ? null : client.GetComponent<ClientInstance>();
                if (p == null || p.PlayerSteamID == 0 || IsSpectator(p.PlayerSteamID)) continue;
                if (++humans <= s.maxPlayers) continue;
                // Extras with the mod go into a copy of the spectator set, which is written once
                // after the loop.
                if (ModOf(p.PlayerSteamID) != "") {
                    if (extra == null) extra = new HashSet<ulong>(Spectators);
                    extra.Add(p.PlayerSteamID);
                    continue;
                }
                float first;
                // Extras without the mod are kicked once 1.5 s have passed since CheckJoiners
                // first saw them. One with no first-seen time yet waits for a later tick.
                if (_firstSeen.TryGetValue(p.PlayerSteamID, out first) && Time.unscaledTime - first > 1.5f && p.Owner != null && GameManager.Instance != null) TurnAway(p.Owner, p.PlayerSteamID);
            }
            if (extra != null) WriteSpectators(extra);
        }

        #endregion

        #region map banning

        // The host starts a ban race over the current playlist, with a captain for each team.
        internal static void StartBans(int per) {
            if (!IsHost) return;
            // Checks run in this order: at least two maps, exactly two non-spectator teams, then
            // everyone ready.
            Updater.ApplyPool();
            List<string> pool = CurrentPool();
            // Sorted case-insensitively, so the race's pool and the playlist it later leaves
            // behind are in name order.
            pool.Sort(StringComparer.OrdinalIgnoreCase);
            if (pool.Count < 2) { Note = "pick a playlist with at least 2 maps first"; return; }
            // Spectators don't belong to either team.
            List<IGrouping<int, Member>> teams = Members().Where(m => !IsSpectator(m.Steam)).GroupBy(m => m.Team).ToList();
            if (teams.Count != 2) { Note = "map bans need two teams (1v1 or 2v2), there are " + teams.Count; return; }
            if (!PlayersReady()) { Note = "everyone has to be ready first"; return; }
            // Seq counts past the previous race's, so requests left from it don't match this one.
            // Per is clamped to 1..20 bans per captain.
            Bans ban = new Bans { Seq = (Ban != null ? Ban.Seq : 0) + 1, Per = Mathf.Clamp(per, 1, 20), Pool = pool };
            for (int t = 0; t < 2; t++) {
                // Each team's captain is its chosen captain if it has one, else its lowest player
                // id with the mod, else its lowest player id. Groups follow Members' order, so the
                // team holding the lowest player id is Caps[0] and bans first.
                Member pick = teams[t].FirstOrDefault(m => Captains.Contains(m.Steam))
                    ?? teams[t].OrderBy(m => m.PlayerId).FirstOrDefault(m => ModOf(m.Steam) != "")
                    ?? teams[t].OrderBy(m => m.PlayerId).First();
                ban.Caps[t] = pick.Steam;
                ban.CapNames[t] = pick.Name;
            }
            Note = "";
            Write(ban);
        }

        // One captain per team; during a race the new one replaces their team's captain, or one
        // who has left.
        internal static void MakeCaptain(ulong steam) {
            // Spectators and members without a client row can't be made captain.
            if (!IsHost || steam == 0 || IsSpectator(steam)) return;
            List<Member> members = Members();
            Member me = members.FirstOrDefault(m => m.Steam == steam);
            if (me == null) return;
            HashSet<ulong> mates = new HashSet<ulong>(members.Where(m => m.Team == me.Team).Select(m => m.Steam));
            // Drops any captain from the same team and adds the new one, so a team never has two;
            // captains from other teams stay.
            HashSet<ulong> next = new HashSet<ulong>(Captains.Where(c => !mates.Contains(c))) { steam };
            SteamMatchmaking.SetLobbyData(Lobby, CapsKey, string.Join(",", next.Select(c => c.ToString()).ToArray()));
            if (Ban != null) {
                // During a race, the slot held by a teammate is replaced first, else a slot whose
                // holder has left. If neither is found, the race keeps its captains.
                int i = Array.FindIndex(Ban.Caps, c => mates.Contains(c));
                if (i < 0) { HashSet<ulong> here = new HashSet<ulong>(members.Select(m => m.Steam)); i = Array.FindIndex(Ban.Caps, c => !here.Contains(c)); }
                if (i >= 0) { Ban.Caps[i] = steam; Ban.CapNames[i] = me.Name; Write(Ban); }
            }
            Note = "";
            _next = 0;
        }

        // Whoever it fell to has left: then it's a teammate's.
        private static void NewCaptainIfGone() {
            // Only the captain whose turn it is gets replaced. The turn follows the number of
            // entries so far, e.g. after 3 bans slot 1 is up.
            int i = Ban.Banned.Count % 2;
            List<Member> members = Members();
            // Any member counts as present here, spectators included.
            if (members.Any(m => m.Steam == Ban.Caps[i])) return;
            List<IGrouping<int, Member>> teams = members.Where(m => !IsSpectator(m.Steam)).GroupBy(m => m.Team).ToList();
            Member other = members.FirstOrDefault(m => m.Steam == Ban.Caps[1 - i]);
            // With the other captain present, the new one comes from a team that isn't theirs.
            // With both gone, slot i takes team i, but only when there are exactly two teams.
            IGrouping<int, Member> team = teams.FirstOrDefault(t => other == null ? teams.Count == 2 && t == teams[i] : t.Key != other.Team);
            // The lowest player id on that team takes the slot.
            Member next = team == null ? null : team.OrderBy(m => m.PlayerId).FirstOrDefault();
            // Never puts the same member in both slots.
            if (next == null || next.Steam == Ban.Caps[1 - i]) return;
            Ban.Caps[i] = next.Steam;
            Ban.CapNames[i] = next.Name;
            Write(Ban);
        }

        // Everyone sees it end the same way, by there being no race left to read.
        internal static void ResetBans() {
            // Clearing the key makes ParseBans return null on every member's next read. The host
            // puts its playlist back now instead of waiting for that.
            if (!IsHost) return;
            SteamMatchmaking.SetLobbyData(Lobby, BanKey, "");
            Note = "";
            RestoreMaps(SceneMotor.Instance);
            _next = 0;
        }

        // From whichever of the two captains is up; the host re-checks it, so a late click after
        // the turn's changed does nothing.
        internal static void RequestBan(string map) {
            // Only the captain whose turn it is may ask, and only while a race is running.
            if (Ban == null || Ban.Done || Ban.Turn != Me) return;
            // Names the race and the step, e.g. race 2 after 3 bans writes "2:3:" followed by the
            // map name.
            SteamMatchmaking.SetLobbyMemberData(Lobby, ReqKey, Ban.Seq + ":" + Ban.Banned.Count + ":" + map);
            _next = 0;
        }

        // The host takes the request of whoever's turn it is, if it's for this step of this race.
        private static void TakeRequest() {
            ulong turn = Ban.Turn;
            // Split into at most three parts, so a map name containing ':' stays whole.
            string[] req = (SteamMatchmaking.GetLobbyMemberData(Lobby, new CSteamID(turn), ReqKey) ?? "").Split(new[] { ':' }, 3);
            if (req.Length != 3) return;
            // A request for an older race or a step already taken is ignored. Once a ban is added
            // the step moves on, so re-reading the same member data never adds it twice.
            if (req[0] != Ban.Seq + "" || req[1] != Ban.Banned.Count + "") return;
            string map = req[2];
            // The skip marker passes without a pool check; a real map must be in the pool and not
            // banned yet.
            if (map != Bans.None && (!Ban.Pool.Contains(map) || Ban.Banned.Contains(map))) return;
            Ban.Banned.Add(map);
            Write(Ban);
        }

        // The active playlist's maps, or the motor's when there's none.
        private static List<string> CurrentPool() {
            MapsManager mm = MapsManager.Instance;
            if (mm != null && mm.activePlaylistIndex >= 0 && mm.activePlaylistIndex < mm.Playlists.Count)
                return mm.Playlists[mm.activePlaylistIndex].Maps.Distinct().Where(m => mm.allMapsDict.ContainsKey(m)).ToList();
            SceneMotor motor = SceneMotor.Instance;
            // Without a usable playlist, the motor's list is used, deduplicated, or an empty list
            // without a motor.
            return motor == null ? new List<string>() : motor.PlayListMaps.Distinct().ToList();
        }

        /// <summary>
        /// Serialises the race to compact JSON with ids as strings. Oversized results set Note and
        /// aren't written, so the lobby keeps its previous ban value.
        /// </summary>
        private static void Write(Bans b) {
            string json = new JObject {
                ["s"] = b.Seq, ["per"] = b.Per, ["pool"] = new JArray(b.Pool), ["out"] = new JArray(b.Banned),
                ["caps"] = new JArray(b.Caps.Select(c => c.ToString())), ["names"] = new JArray(b.CapNames.Select(n => n ?? ""))
            }.ToString(Formatting.None);
            // A lobby value only holds so much.
            if (json.Length > 8000) { Note = "that playlist is too big to ban from"; return; }
            // Forcing an immediate Tick lets the host re-read and parse what it just wrote.
            SteamMatchmaking.SetLobbyData(Lobby, BanKey, json);
            _next = 0;
        }

        /// <summary>
        /// Returns null for empty text, any parse or cast failure, or a captain list that doesn't
        /// hold exactly two. A names list of the wrong length becomes two blanks instead.
        /// </summary>
        private static Bans ParseBans(string raw) {
            if (string.IsNullOrEmpty(raw)) return null;
            try {
                JObject json = JObject.Parse(raw);
                Bans b = new Bans { Seq = (int) json["s"], Per = (int) json["per"] };
                b.Pool = json["pool"].Select(t => (string) t).ToList();
                b.Banned = json["out"].Select(t => (string) t).ToList();
                ulong[] caps = json["caps"].Select(t => ulong.Parse((string) t)).ToArray();
                string[] names = json["names"].Select(t => (string) t).ToArray();
                if (caps.Length != 2) return null;
                b.Caps = caps;
                b.CapNames = names.Length == 2 ? names : new[] { "", "" };
                return b;
            } catch { return null; }
        }

        // Once the bans are done, the host plays only the maps that are left.
        internal static void ApplyBans(SceneMotor motor) {
            if (motor == null) return;
            // Only the host, with a finished race, changes the playlist. In every other case the
            // pre-ban list is put back.
            if (Ban == null || !Ban.Done || !IsHost) { RestoreMaps(motor); return; }
            List<string> left = Ban.Remaining.ToList();
            // If every map was banned, the playlist is left as it is.
            if (left.Count == 0) return;
            // Already in place.
            if (_mapsAfter != null && _mapsAfter.SequenceEqual(motor.PlayListMaps) && motor.PlayListMapsQueue.Count == left.Count) return;
            // The pre-ban list is captured only when the motor doesn't already hold the ban list,
            // so a repeat apply can't record the banned list as the old one.
            if (_mapsAfter == null || !_mapsAfter.SequenceEqual(motor.PlayListMaps)) _mapsBefore = new List<string>(motor.PlayListMaps);
            SetMaps(motor, left);
            _mapsAfter = left;
            TournamentPlugin.Log.LogInfo("Straftat Tournaments: playing the maps left after bans: " + string.Join(", ", left.ToArray()));
        }

        // Puts back the playlist from before the bans, unless it has been changed since.
        private static void RestoreMaps(SceneMotor motor) {
            // With no list applied there is nothing to undo. Otherwise both records are cleared
            // whether or not the playlist was put back, so a later ApplyBans captures afresh.
            if (_mapsAfter == null) return;
            if (motor != null && _mapsBefore != null && motor.PlayListMaps.SequenceEqual(_mapsAfter)) SetMaps(motor, _mapsBefore);
            _mapsAfter = null;
            _mapsBefore = null;
        }

        // Sets the playlist and refills the queue from it, shuffled.
        private static void SetMaps(SceneMotor motor, List<string> maps) {
            // Copying first keeps this correct even if maps were the motor's own list, which Clear
            // would otherwise empty.
            List<string> list = new List<string>(maps);
            motor.PlayListMaps.Clear();
            motor.PlayListMaps.AddRange(list);
            List<string> queue = new List<string>(list);
            // The queue is rebuilt from a shuffled copy, so later maps come from the new list in
            // random order.
            motor.Shuffle(queue);
            motor.PlayListMapsQueue.Clear();
            foreach (string map in queue) motor.PlayListMapsQueue.Enqueue(map);
        }

        /// <summary>
        /// Plain data mirrored through the lobby as JSON. Left, Done, Turn and Remaining are worked
        /// out from Pool, Banned and Caps on each read.
        /// </summary>
        internal sealed class Bans {
            /// <summary>
            /// A skipped turn's entry in Banned. It moves the turn and counts toward Per * 2, but
            /// removes no map.
            /// </summary>
            public const string None = "-";

            public int Seq;
            public int Per;
            public List<string> Pool = new List<string>();
            public List<string> Banned = new List<string>();
            public ulong[] Caps = new ulong[2];
            public string[] CapNames = new string[2];

            // Maps not yet banned; a skipped turn bans nothing.
            public int Left => Pool.Count - Banned.Count(m => m != None);

            /// <summary>
            /// E.g. 7 maps with Per 2 ends after 4 entries, leaving 3 maps. 3 maps with Per 2 ends
            /// after 2 real bans, when one map is left.
            /// </summary>
            public bool Done => Banned.Count >= Per * 2 || Left <= 1;

            /// <summary>
            /// Captains alternate, starting with Caps[0], and a skip still moves the turn on.
            /// </summary>
            public ulong Turn => Caps[Banned.Count % 2];

            /// <summary>
            /// Keeps the pool's order, so the applied playlist stays in StartBans' sorted order.
            /// </summary>
            public IEnumerable<string> Remaining => Pool.Where(m => !Banned.Contains(m));
        }

        #endregion
    }
}

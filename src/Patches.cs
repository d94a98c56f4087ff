/*
 * Harmony patches that let a FishNet game lobby on Steam hold spectators beside its players, so a
 * match can be watched without the watchers counting as players. Apply runs first and hooks the
 * game's methods with prefixes, postfixes, finalizers and one transpiler; it also fills the
 * MethodInfo fields that several prefixes invoke later. Many hooks fall back to the game's own
 * behaviour when LobbyState lists no spectators. Otherwise they filter spectators out of spawning,
 * alive and connected teams, team lists, ready checks and rematch votes, and for a spectating
 * client they take over the kill cam, start delay, outlines and victory title. The round screen
 * path shares static state: _hideDepth and _hidden pull spectators out of
 * ClientInstance.playerInstances, and _slots, _real and _swapped renumber the shown players to 0-3
 * while each step of the screen's enumerator runs, with finalizers putting everything back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Steamworks;
using BepInEx.Configuration;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace StraftatTournaments;

internal static class Patches
{
    /// <summary>
    /// Field refs read and write PlayerManager's non-public fields by name; because they are refs,
    /// SpawnSetPrefix can assign CurrentSpawnPoints directly through Current.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerManager, ClientInstance> Client =
        AccessTools.FieldRefAccess<PlayerManager, ClientInstance>("ClientScript");

    private static readonly AccessTools.FieldRef<PlayerManager, SpawnPoint[]> Current =
        AccessTools.FieldRefAccess<PlayerManager, SpawnPoint[]>("CurrentSpawnPoints");

    private static readonly AccessTools.FieldRef<PlayerManager, SpawnPoint[]> Spawns1v1 =
        AccessTools.FieldRefAccess<PlayerManager, SpawnPoint[]>("SpawnPoint1v1");

    private static readonly AccessTools.FieldRef<PlayerManager, SpawnPoint[]> Spawns4v4 =
        AccessTools.FieldRefAccess<PlayerManager, SpawnPoint[]>("SpawnPoint4v4");

    /// <summary>
    /// The four-argument SpawnPlayer overload, resolved in Apply and invoked by SpawnPointPrefix
    /// with a position it chose itself.
    /// </summary>
    private static MethodInfo _spawnAt;
    /// <summary>
    /// Registers every patch on the given Harmony instance; a prefix returning false skips the
    /// original method, and a finalizer runs even when the original throws.
    /// </summary>
    internal static void Apply(Harmony h)
    {
        var m = typeof(Patches);
        _spawnAt = AccessTools.Method(typeof(PlayerManager), "SpawnPlayer",
            new[] { typeof(int), typeof(int), typeof(Vector3), typeof(Quaternion) });
        // SpawnPointPrefix's own Invoke of this overload passes through SpawnPrefix as well, which
        // lets a non-spectator's spawn through.
        h.Patch(_spawnAt, prefix: new HarmonyMethod(m, nameof(SpawnPrefix)));
        h.Patch(AccessTools.Method(typeof(PlayerManager), "SpawnPlayer",
            new[] { typeof(int), typeof(int) }),
            prefix: new HarmonyMethod(m, nameof(SpawnPointPrefix)));
        h.Patch(AccessTools.Method(typeof(PlayerManager), nameof(PlayerManager.SetActiveSpawnPoints)),
            prefix: new HarmonyMethod(m, nameof(SpawnSetPrefix)));
        h.Patch(AccessTools.Method(typeof(GameManager), nameof(GameManager.GetAliveTeams)),
            prefix: new HarmonyMethod(m, nameof(AlivePrefix)));
        // EscapePrefix guards both the pause menu and the window tween, so escape is ignored by
        // both while the panel wants it.
        h.Patch(AccessTools.Method(typeof(PauseManager), "Menu"),
            prefix: new HarmonyMethod(m, nameof(EscapePrefix)));
        h.Patch(AccessTools.Method(typeof(PauseManager), "Update"),
            prefix: new HarmonyMethod(m, nameof(PausePrefix)));
        h.Patch(AccessTools.Method(typeof(WindowPositionTween), "Update"),
            prefix: new HarmonyMethod(m, nameof(EscapePrefix)));
        h.Patch(AccessTools.Method(typeof(ScoreManager), nameof(ScoreManager.GetPlayerIdsForTeam)),
            postfix: new HarmonyMethod(m, nameof(TeamPostfix)));
        h.Patch(AccessTools.Method(typeof(LobbyController), "UpdatePlayerList"),
            postfix: new HarmonyMethod(m, nameof(ReadyPostfix)));
        h.Patch(AccessTools.Method(typeof(LobbyController), nameof(LobbyController.ReadyPlayer)),
            prefix: new HarmonyMethod(m, nameof(UnreadyPrefix)));
        h.Patch(AccessTools.Method(typeof(VictoryMenu), "Start"),
            postfix: new HarmonyMethod(m, nameof(RematchPostfix)));
        // The RPC body that receives the start time, hooked so a spectator also runs the round
        // start delay.
        h.Patch(AccessTools.Method(typeof(GameManager), "RpcLogic___SetStartTime_431000436"),
            postfix: new HarmonyMethod(m, nameof(StartTimePostfix)));
        h.Patch(AccessTools.Method(typeof(PlayerSetup), "RpcLogic___ChangeDress_1876325648"),
            postfix: new HarmonyMethod(m, nameof(DressPostfix)));
        h.Patch(AccessTools.Method(typeof(GameManager), nameof(GameManager.GetConnectedTeams)),
            postfix: new HarmonyMethod(m, nameof(ConnectedPostfix)));
        // The prefix runs on both start and restart, but the transpiler rewrites only the start
        // method's team check.
        h.Patch(AccessTools.Method(typeof(SceneMotor), nameof(SceneMotor.ServerStartGameScene)),
            prefix: new HarmonyMethod(m, nameof(StartPrefix)),
            transpiler: new HarmonyMethod(m, nameof(TeamCheckTranspiler)));
        h.Patch(AccessTools.Method(typeof(SceneMotor), nameof(SceneMotor.ServerRestartGameScene)),
            prefix: new HarmonyMethod(m, nameof(StartPrefix)));
        h.Patch(AccessTools.Method(typeof(KillCam), "Update"),
            prefix: new HarmonyMethod(m, nameof(KillCamPrefix)));
        // These four ClientInstance methods are looked up here for JoinPrefix, which returns to
        // the game's own join handling if any of them is null.
        _addNew = AccessTools.Method(typeof(ClientInstance), nameof(ClientInstance.AddNewPlayer));
        _tell = AccessTools.Method(typeof(ClientInstance), nameof(ClientInstance.UpdateOnClients),
            new[] { typeof(int) });
        _runIn = AccessTools.Method(typeof(ClientInstance), "RunIntoLobby");
        _initiate = AccessTools.Method(typeof(ClientInstance), "InitiateClient");
        h.Patch(AccessTools.Method(typeof(ClientInstance), nameof(ClientInstance.SetSyncValues)),
            prefix: new HarmonyMethod(m, nameof(JoinPrefix)));
        h.Patch(AccessTools.Method(typeof(SteamLobby), "KickSelf"),
            prefix: new HarmonyMethod(m, nameof(KickSelfPrefix)));
        // EndRoundPrefix calls HidePrefix before anything else, and this finalizer balances it
        // with Unhide whether the method returns, skips or throws.
        h.Patch(AccessTools.Method(typeof(RoundManager), nameof(RoundManager.NextRoundCall)),
            prefix: new HarmonyMethod(m, nameof(EndRoundPrefix)),
            finalizer: new HarmonyMethod(m, nameof(Unhide)));
        // InterfaceSetup is an iterator, so its MoveNext is patched: StepPrefix and StepEnd wrap
        // every single step of the round screen coroutine.
        _roundScreen = AccessTools.Method(typeof(RoundManager), "InterfaceSetup");
        if (_roundScreen != null)
            h.Patch(AccessTools.EnumeratorMoveNext(_roundScreen),
                prefix: new HarmonyMethod(m, nameof(StepPrefix)),
                finalizer: new HarmonyMethod(m, nameof(StepEnd)));
        h.Patch(AccessTools.Method(typeof(ScoreManager), nameof(ScoreManager.GetTeamId)),
            prefix: new HarmonyMethod(m, nameof(TeamIdPrefix)));
        h.Patch(AccessTools.Method(typeof(VictoryMenuUI), "Start"),
            prefix: new HarmonyMethod(m, nameof(HidePrefix)),
            postfix: new HarmonyMethod(m, nameof(VictoryPostfix)),
            finalizer: new HarmonyMethod(m, nameof(Unhide)));
        // Only the overload taking the winner id and score dictionary is patched; PointsPrefix
        // calls a different UpdateVisuals overload per team.
        h.Patch(AccessTools.Method(typeof(MatchPoitnsHUD), nameof(MatchPoitnsHUD.UpdateVisuals),
            new[] { typeof(int), typeof(Dictionary<int, int>) }),
            prefix: new HarmonyMethod(m, nameof(PointsPrefix)));
        // Prefix, postfix and finalizer share __state, the list item's real PlayerIdNumber, across
        // one Update call.
        h.Patch(AccessTools.Method(typeof(PlayerListItem), "Update"),
            prefix: new HarmonyMethod(m, nameof(ItemPrefix)),
            postfix: new HarmonyMethod(m, nameof(ItemPostfix)),
            finalizer: new HarmonyMethod(m, nameof(ItemFinalizer)));
        // Each of these RPC bodies is gated by PreviewPrefix; one that can't be resolved is
        // skipped with a warning, not patched.
        foreach (var rpc in new[] { "RpcLogic___RunIntoLobby_3316948804",
                                        "RpcLogic___MenuAnimationObservers_1692629761",
                                        "RpcLogic___DressAboubiObservers_2497120398" })
        {
            var code = AccessTools.Method(typeof(ClientInstance), rpc);
            if (code != null)
                h.Patch(code, prefix: new HarmonyMethod(m, nameof(PreviewPrefix)));
            else
                TournamentPlugin.Log.LogWarning("Straftat Tournaments: no " + rpc + " in this game version");
        }
    }
    // this client hosts a lobby that has spectators
    private static bool HostWithSpectators =>
        LobbyState.Spectators.Count > 0 && InstanceFinder.IsServer;

    /// <summary>
    /// On a host with spectators, skips the spawn when this PlayerManager's client is a spectator;
    /// with no client, or on any exception, the game spawns as usual.
    /// </summary>
    private static bool SpawnPrefix(PlayerManager __instance)
    {
        try
        {
            if (!HostWithSpectators) return true;
            var c = Client(__instance);
            return c == null || !LobbyState.IsSpectator(c.PlayerSteamID);
        }
        catch (Exception e)
        {
            TournamentPlugin.LogErrorOnce(e);
            return true;
        }
    }

    // more than 2 players admitted is a team match, spawn that one for everyone
    private static bool SpawnSetPrefix(PlayerManager __instance)
    {
        try
        {
            // Takes over choosing the spawn set only while spectators exist and the transport is
            // Steamworks. With more than two players counted by LobbyState.Playing and a non-empty
            // 4v4 set, that set is used; otherwise the 1v1 set, e.g. 2 players plus 3 spectators
            // still get 1v1 points.
            if (LobbyState.Spectators.Count == 0) return true;
            var c = Client(__instance);
            if (c == null || c.nonSteamworksTransport) return true;
            var v4 = Spawns4v4(__instance);
            Current(__instance) = LobbyState.Playing() > 2 && v4 != null && v4.Length > 0
                ? v4 : Spawns1v1(__instance);
            return false;
        }
        catch (Exception e)
        {
            TournamentPlugin.LogErrorOnce(e);
            return true;
        }
    }

    // a player's place among the players, over the teams spawned together
    private static bool SpawnPointPrefix(PlayerManager __instance, int suitIndex, int cigIndex)
    {
        try
        {
            // Places each player by their order among non-spectators, so spectators never use up
            // spawn points. SetActiveSpawnPoints is called first so Current holds the set
            // SpawnSetPrefix picked.
            if (!HostWithSpectators) return true;
            var me = Client(__instance);
            if (me == null) return true;
            // A spectator's own spawn is skipped entirely.
            if (LobbyState.IsSpectator(me.PlayerSteamID)) return false;
            __instance.SetActiveSpawnPoints();
            var points = Current(__instance);
            if (points == null || points.Length == 0) return true;
            var sm = ScoreManager.Instance;
            // TakeIndex offsets every index, so the same players start from different points on
            // different takes.
            var take = sm.sync___get_value_TakeIndex();
            // the players only, or a 2v2's second player gets another's point
            var all = ClientInstance.playerInstances.Values
                .Where(p => p != null && !LobbyState.IsSpectator(p.PlayerSteamID))
                .OrderBy(p => p.PlayerId).ToList();
            // A player not found in the list gets rank 0 rather than -1.
            var rank = Math.Max(0, all.FindIndex(p => p.PlayerId == me.PlayerId));
            int idx;
            // Two players or fewer: rank 0 gets take, anyone else take + 1; with take 2, the
            // second player gets index 3.
            if (all.Count <= 2)
            {
                idx = take + (rank == 0 ? 0 : 1);
            }
            else
            {
                var teamGroups = all.GroupBy(p => sm.GetTeamId(p.PlayerId)).OrderBy(g => g.Key).ToList();
                // Exactly two teams of two: myTeamIndex is 0 or 1 by ascending team id and mySlot
                // is the place within the team, so idx = take + team + slot*2. With take 0, team 0
                // gets points 0 and 2 and team 1 gets 1 and 3, interleaving the teams.
                if (all.Count == 4 && teamGroups.Count == 2 && teamGroups.All(g => g.Count() == 2))
                {
                    var myTeamIndex = teamGroups.FindIndex(g => g.Key == sm.GetTeamId(me.PlayerId));
                    var mineInGame = sm.GetPlayerIdsForTeam(teamGroups[myTeamIndex].Key)
                        .Where(id => all.Any(p => p.PlayerId == id)).ToList();
                    var mySlot = Math.Max(0, mineInGame.IndexOf(me.PlayerId));
                    idx = take + myTeamIndex + mySlot * 2;
                }
                else idx = take + rank;
            }
            // Wraps idx into the array for either sign: idx -1 with 4 points gives ((-1 % 4) + 4)
            // % 4 = 3.
            var point = points[((idx % points.Length) + points.Length) % points.Length];
            // Spawns at the chosen point with only its yaw kept, then skips the game's own point
            // choice.
            _spawnAt.Invoke(__instance, new object[] { suitIndex, cigIndex,
                point.transform.position, Quaternion.Euler(0, point.transform.eulerAngles.y, 0) });
            return false;
        }
        catch (Exception e)
        {
            TournamentPlugin.LogErrorOnce(e);
            return true;
        }
    }
    // the ids of the spectators in the lobby now
    private static readonly List<int> _spectatorIds = new List<int>();
    /// <summary>
    /// Reuses one static list and clears it on each call, so a caller must finish with the result
    /// before the next call.
    /// </summary>
    private static List<int> SpectatorIds()
    {
        _spectatorIds.Clear();
        foreach (var client in ClientInstance.playerInstances.Values)
            if (client != null && LobbyState.IsSpectator(client.PlayerSteamID))
                _spectatorIds.Add(client.PlayerId);
        return _spectatorIds;
    }

    private static void AlivePrefix(GameManager __instance)
    {
        try
        {
            // hidden spectators would otherwise stay "alive" forever and no team could ever win
            if (LobbyState.Spectators.Count == 0) return;
            // A void prefix, so GetAliveTeams always runs afterwards, reading alivePlayers without
            // spectator ids.
            foreach (var id in SpectatorIds()) __instance.alivePlayers.Remove(id);
        }
        catch (Exception e) { TournamentPlugin.LogErrorOnce(e); }
    }

    // the teams actually playing, by their player ids rather than the lobby's
    private static void ConnectedPostfix(ref int[] __result)
    {
        try
        {
            // Replaces the result with the distinct team ids of non-spectators in playerInstances
            // order; players in teams 0, 0, 1 give [0, 1]. With no spectators the game's result
            // stands.
            if (LobbyState.Spectators.Count == 0) return;
            var sm = ScoreManager.Instance;
            var teams = new List<int>();
            foreach (var client in ClientInstance.playerInstances.Values)
            {
                if (client == null || LobbyState.IsSpectator(client.PlayerSteamID)) continue;
                var team = sm.GetTeamId(client.PlayerId);
                if (!teams.Contains(team)) teams.Add(team);
            }
            __result = teams.ToArray();
        }
        catch (Exception e) { TournamentPlugin.LogErrorOnce(e); }
    }

    // the game builds the play deck from the map pool, so the bans go in it
    private static void StartPrefix(SceneMotor __instance, MethodBase __originalMethod)
    {
        try
        {
            // Restart is told apart from start by the patched method's name; bans go into the map
            // pool before the original builds its play deck from it.
            LobbyState.NewMatch(__originalMethod.Name == nameof(SceneMotor.ServerRestartGameScene));
            LobbyState.ApplyBans(__instance);
        }
        catch (Exception e) { TournamentPlugin.LogErrorOnce(e); }
    }

    // the game's check for more than one team is redone without the spectators
    private static IEnumerable<CodeInstruction> TeamCheckTranspiler(IEnumerable<CodeInstruction> code)
    {
        // Finds the first load of PlayListMaps whose previous instruction is an ldsfld, and
        // inserts before that ldsfld a sequence that passes local 0 through TeamsDiffer and stores
        // the answer back in local 0. The ldsfld's labels move to the new first instruction so any
        // jump to that point also runs the new code. Only the first match is changed; with no
        // match the method is returned untouched and a warning logged.
        var list = code.ToList();
        var playList = AccessTools.Field(typeof(SceneMotor), "PlayListMaps");
        for (var i = 1; i < list.Count; i++)
        {
            if (!list[i].LoadsField(playList)) continue;
            if (list[i - 1].opcode != OpCodes.Ldsfld) continue;

            var ldLoc = new CodeInstruction(OpCodes.Ldloc_0);
            ldLoc.labels.AddRange(list[i - 1].labels);
            list[i - 1].labels.Clear();   // move the jump target to stay in the right place

            // teams differ = TeamsDiffer(game's result)
            var calc = new[]
            {
                ldLoc,
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Patches), nameof(TeamsDiffer))),
                new CodeInstruction(OpCodes.Stloc_0),
            };
            list.InsertRange(i - 1, calc);
            return list;
        }
        TournamentPlugin.Log.LogWarning("Straftat Tournaments: the game's team check has changed, left as it is");
        return list;
    }

    private static bool TeamsDiffer(bool game)
    {
        try
        {
            // Gives the game's own answer back when there are no spectators and every player id is
            // below 4. Otherwise the answer is whether the non-spectators span more than one team
            // id, and false when there is no ScoreManager.
            var players = ClientInstance.playerInstances.Values
                .Where(c => c != null && !LobbyState.IsSpectator(c.PlayerSteamID)).ToList();
            // without spectators and within the game's four slots, the game's answer stands
            if (LobbyState.Spectators.Count == 0 && players.All(c => c.PlayerId < 4)) return game;
            var sm = ScoreManager.Instance;
            return sm != null && players.Select(c => sm.GetTeamId(c.PlayerId)).Distinct().Count() > 1;
        }
        catch (Exception e)
        {
            TournamentPlugin.LogErrorOnce(e);
            // Any failure keeps the game's answer.
            return game;
        }
    }

    private static bool KillCamPrefix(KillCam __instance)
    {
        try
        {
            // On a spectating client outside the main menu, Spectate.Update runs in place of the
            // kill cam's own Update.
            var pm = PauseManager.Instance;
            if (!Spectating() || pm == null || pm.inMainMenu) return true;
            Spectate.Update(__instance);
            return false;
        }
        catch (Exception e)
        {
            TournamentPlugin.LogErrorOnce(e);
            return true;
        }
    }
    // this client watches the match as a spectator
    internal static bool Spectating() => LobbyState.Spectators.Count > 0 && LobbyState.IsSpectator(LobbyState.Me);

    // free look from the mouse, with the game's sensitivity and inversion
    internal static void Look(Transform tr)
    {
        // Does nothing on gamepad, without a mouse or when the mouse has not moved this frame.
        var pm = PauseManager.Instance;
        if (pm != null && pm.gamepad) return;
        var m = UnityEngine.InputSystem.Mouse.current;
        if (m == null) return;
        var d = m.delta.ReadValue();
        if (d == Vector2.zero) return;
        var so = Settings.Instance;
        Sens(out var sx, out var sy);
        // With a delta of 10 and sensitivity 2, the 0.1 scale turns the camera by 2 degrees.
        const float scale = 0.1f;
        float yaw = d.x * sx * scale * (so != null && so.invertMouseX ? -1 : 1);
        float pitch = d.y * sy * scale * (so != null && so.invertMouseY ? -1 : 1);
        var e = tr.eulerAngles;
        // Euler x comes back in 0-360, so it is shifted to a signed angle (350 becomes -10) before
        // clamping pitch to ±89 so the view can't flip over; roll is always zero.
        float x = e.x > 180 ? e.x - 360 : e.x;
        tr.rotation = Quaternion.Euler(
            Mathf.Clamp(x - pitch, -89, 89), e.y + yaw, 0);
    }

    /// <summary>
    /// Lookup cache for an optional TrueSens plugin; _trueSensLooked makes the assembly scan happen
    /// once, even when the plugin is not found.
    /// </summary>
    private static bool _trueSensLooked;
    private static MethodInfo _trueSensHip;
    private static ConfigEntry<bool> _trueSensOn;

    // yaw and pitch sensitivity, from TrueSens when it is on, else the game's settings
    private static void Sens(out float x, out float y)
    {
        // Scans the loaded assemblies for TrueSens.Plugin and keeps its HipSens method and its On
        // config entry.
        if (!_trueSensLooked)
        {
            _trueSensLooked = true;
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                var t = a.GetType("TrueSens.Plugin", false);
                if (t == null) continue;
                _trueSensHip = AccessTools.Method(t, "HipSens");
                _trueSensOn = AccessTools.Field(t, "On")?.GetValue(null) as ConfigEntry<bool>;
                break;
            }
        }

        // When TrueSens is present and switched on, its hip sensitivity is used for both axes.
        if (_trueSensHip != null && _trueSensOn != null && _trueSensOn.Value)
            x = y = (float)_trueSensHip.Invoke(null, null);
        else
        {
            var so = Settings.Instance;
            // Without Settings both axes fall back to 2; with toggleTwoAxis the separate
            // horizontal and vertical values are used, otherwise mouseSensitivity for both.
            if (so == null) x = y = 2;
            else
            {
                x = so.toggleTwoAxis ? so.horizontalSensitivity : so.mouseSensitivity;
                y = so.toggleTwoAxis ? so.verticalSensitivity : so.mouseSensitivity;
            }
        }
    }

    private static MethodInfo _addNew;
    private static MethodInfo _tell;
    private static MethodInfo _runIn;
    private static MethodInfo _initiate;

    // a joiner marked as spectator, or one past the player seats, takes a spectator seat
    private static bool JoinPrefix(ClientInstance __instance, NetworkObject newPlayer)
    {
        try
        {
            // Seats a joiner itself when spectator seats are configured. The joiner's Steam id is
            // parsed from the connection address; if that fails, the game's own SetSyncValues
            // runs.
            var slots = LobbyState.SpectatorSlots;
            var lobby = SteamLobby.Instance;
            if (slots <= 0 || lobby == null || newPlayer == null
                || _addNew == null || _tell == null || _runIn == null || _initiate == null) return true;
            var conn = newPlayer.Owner;
            if (!ulong.TryParse(conn.GetAddress(), out var joinerId)) return true;

            var clients = ClientInstance.playerInstances.Values.Where(c => c != null).ToList();
            int players = clients.Count(c => !LobbyState.IsSpectator(c.PlayerSteamID));
            int watchers = clients.Count - players;
            // A joiner is a spectator if already marked so or if the player seats are full, e.g.
            // with maxPlayers 4 and 4 players present the fifth joiner watches.
            bool watcher = LobbyState.IsSpectator(joinerId) || players >= lobby.maxPlayers;
            // A spectator arriving when all spectator seats are taken is kicked.
            if (watcher && watchers >= slots)
            {
                GameManager.Instance.CmdKickPlayer(conn, "Lobby is full");
                return false;
            }
            // When LobbyState.ModOf gives an empty string for a would-be spectator, they are
            // kicked with the mod message and recorded through Turned.
            if (watcher && LobbyState.ModOf(joinerId) == "")
            {
                GameManager.Instance.CmdKickPlayer(conn, "Spectating this lobby needs the Straftat Tournaments mod");
                LobbyState.Turned(joinerId);
                return false;
            }
            // Players take the lowest free seat from 0 and spectators from 4; with seats 0, 1 and
            // 4 taken, a player gets 2 and a spectator 5.
            int slot = watcher ? 4 : 0;
            while (ClientInstance.playerInstances.ContainsKey(slot)) slot++;
            if (watcher) LobbyState.MarkSpectator(joinerId);
            // Registers the joiner in the chosen seat, pushes maxPlayers to the clients, moves the
            // seat into the lobby and initiates the client, in that order, then skips the game's
            // own method.
            _addNew.Invoke(__instance, new object[] { conn, newPlayer, slot, joinerId });
            _tell.Invoke(__instance, new object[] { lobby.maxPlayers });
            _runIn.Invoke(__instance, new object[] { slot });
            _initiate.Invoke(__instance, new object[] { conn, slot });
            return false;
        }
        catch (Exception e) { TournamentPlugin.LogErrorOnce(e); return true; }
    }

    // spectator seats come after maxPlayers, so only a seat past those is kicked
    private static bool KickSelfPrefix(SteamLobby __instance)
    {
        try
        {
            // Lets the game's self-kick run only when the local entry isn't found or sits past
            // maxPlayers plus the spectator seats; with 4 players and 2 seats, indices 0-5 stay.
            var slots = LobbyState.SpectatorSlots;
            if (slots <= 0) return true;
            var me = LobbyController.Instance != null ? LobbyController.Instance.LocalPlayerController : null;
            int mine = me != null ? __instance.players.FindIndex(p => p != null && p.GetComponent<ClientInstance>() == me) : -1;
            return mine < 0 || mine >= __instance.maxPlayers + slots;
        }
        catch (Exception e) { TournamentPlugin.LogErrorOnce(e); return true; }
    }
    /// <summary>
    /// The lobby's start button field, read by reflection so ReadyPostfix can set its interactable
    /// state.
    /// </summary>
    private static readonly FieldInfo StartButton =
        AccessTools.Field(typeof(LobbyController), "StartGameButton");
    /// <summary>
    /// For an entry Lobby takes, the game's Update runs with PlayerIdNumber at 0. The real number
    /// goes to Lobby.Place in the postfix, and the finalizer restores it even when Update throws.
    /// Any other entry is placed by the game and handed to Lobby.Leave.
    /// </summary>
    private static void ItemPrefix(PlayerListItem __instance, out int __state)
    {
        __state = __instance.PlayerIdNumber;
        if (Lobby.Takes(__state)) __instance.PlayerIdNumber = 0;
    }

    private static void ItemPostfix(PlayerListItem __instance, int __state)
    {
        try { if (Lobby.Takes(__state)) Lobby.Place(__instance, __state); else Lobby.Leave(__instance); }
        catch (Exception e) { TournamentPlugin.LogErrorOnce(e); }
    }

    private static void ItemFinalizer(PlayerListItem __instance, int __state)
    {
        __instance.PlayerIdNumber = __state;
    }

    /// <summary>
    /// Returning false skips these RPC bodies on this client for ids Lobby.HasPreview rejects; on
    /// an error they run as usual.
    /// </summary>
    private static bool PreviewPrefix(int id)
    {
        try { return Lobby.HasPreview(id); }
        catch (Exception e) { TournamentPlugin.LogErrorOnce(e); return true; }
    }

    // escape is left to the panel while it is open
    private static bool EscapePrefix() => !Panel.IsOpen && !Panel.SwallowEscape;

    /// <summary>
    /// While the panel is open this runs every frame: it keeps the game paused, frees and shows the
    /// cursor, and skips the game's own Update.
    /// </summary>
    private static bool PausePrefix(PauseManager __instance)
    {
        if (!Panel.IsOpen) return true;
        __instance.pause = true;
        if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
        if (!Cursor.visible) Cursor.visible = true;
        return false;
    }

    /// <summary>
    /// False for an id with no instance, a null instance or a non-spectator.
    /// </summary>
    private static bool IsSpectatorId(int playerId) =>
        ClientInstance.playerInstances.TryGetValue(
            playerId, out var c) && c != null && LobbyState.IsSpectator(c.PlayerSteamID);

    // spectators are left out of every team's player list
    private static void TeamPostfix(ref List<int> __result)
    {
        try
        {
            // A first pass returns early when no spectator is listed, so the common case allocates
            // nothing; otherwise a new filtered list replaces the result and the list the original
            // returned is left as it was.
            if (LobbyState.Spectators.Count == 0 || __result == null) return;
            var any = false;
            foreach (var id in __result) if (IsSpectatorId(id)) { any = true; break; }
            if (!any) return;
            var kept = new List<int>(__result.Count);
            foreach (var id in __result) if (!IsSpectatorId(id)) kept.Add(id);
            __result = kept;
        }
        catch (Exception e) { TournamentPlugin.LogErrorOnce(e); }
    }

    // the start button follows whether the players, not the spectators, are ready
    private static void ReadyPostfix(LobbyController __instance)
    {
        try
        {
            // Runs on the host only; LobbyState.PlayersReady drives both the start button and
            // SteamLobby.AllReady, overriding what UpdatePlayerList just set.
            if (LobbyState.Spectators.Count == 0 || !InstanceFinder.IsServer) return;
            var ready = LobbyState.PlayersReady();
            if (StartButton != null
                && StartButton.GetValue(__instance) is Selectable sel) sel.interactable = ready;
            if (SteamLobby.Instance != null) SteamLobby.Instance.AllReady = ready;
        }
        catch (Exception e) { TournamentPlugin.LogErrorOnce(e); }
    }

    private static bool UnreadyPrefix()
    {
        // A spectator's ReadyPlayer call is skipped; if that check throws, the game's method runs.
        try { return !LobbyState.IsSpectator(LobbyState.Me); }
        catch { return true; }
    }

    // spectators can't ask for a rematch
    private static readonly FieldInfo RematchVoters =
        AccessTools.Field(typeof(VictoryMenu), "playersThatCanRequestARestart");
    /// <summary>
    /// The voter collection's element type isn't known here, so Remove is found by reflection.
    /// Spectators are collected first and removed afterwards, since removing while the collection
    /// is being enumerated would break the loop.
    /// </summary>
    private static void RematchPostfix(VictoryMenu __instance)
    {
        try
        {
            if (LobbyState.Spectators.Count == 0 || RematchVoters == null) return;
            if (!(RematchVoters.GetValue(__instance) is IEnumerable list)) return;
            var remove = list.GetType().GetMethod("Remove");
            if (remove == null) return;
            var drop = new List<object>();
            foreach (var v in list) if (IsSpectatorThing(v)) drop.Add(v);
            foreach (var v in drop) remove.Invoke(list, new[] { v });
        }
        catch (Exception e) { TournamentPlugin.LogErrorOnce(e); }
    }

    /// <summary>
    /// Recognises a voter entry as a component carrying a ClientInstance, a Steam id as ulong or
    /// CSteamID, or a player id as int; any other shape counts as not a spectator.
    /// </summary>
    private static bool IsSpectatorThing(object v) => v switch
    {
        Component c when c.GetComponent<ClientInstance>() is ClientInstance ci =>
            LobbyState.IsSpectator(ci.PlayerSteamID),
        ulong id => LobbyState.IsSpectator(id),
        CSteamID id => LobbyState.IsSpectator(id.m_SteamID),
        int i => IsSpectatorId(i),
        _ => false,
    };

    // the palette the players' colours come from, by the team's seat
    private static readonly Color[] TeamColors =
    {
        new Color(0.00f, 0.90f, 1.00f),   // cyan
        new Color(1.00f, 0.15f, 0.15f),   // red
        new Color(0.20f, 1.00f, 0.30f),   // green
        new Color(1.00f, 0.90f, 0.10f),   // yellow
    };
    /// <summary>
    /// The player objects whose renderers carry the outline material, read by reflection in
    /// DressPostfix.
    /// </summary>
    private static readonly FieldInfo Outlined =
        AccessTools.Field(typeof(PlayerSetup), "gameObjectsToDisableForMe");

    // a spectator runs the round start delay too
    private static void StartTimePostfix(GameManager __instance)
    {
        try
        {
            // On a spectating client in a match, clears hasSetStartTime and starts PauseManager's
            // round delay with the game's timeTillStart.
            if (!Spectating()) return;
            var pm = PauseManager.Instance;
            if (pm == null || pm.inMainMenu) return;
            __instance.hasSetStartTime = false;
            pm.StartRoundDelay(__instance.timeTillStart);
        }
        catch (Exception e) { TournamentPlugin.LogErrorOnce(e); }
    }

    // a spectator sees every player outlined in their team's colour
    private static void DressPostfix(PlayerSetup __instance)
    {
        try
        {
            // Runs after a player's dress changes, for a spectator only. The team index wraps into
            // the four colours for any sign: team 5 gets red and team -1 yellow.
            if (!Spectating()) return;
            var values = __instance.GetComponent<PlayerValues>();
            var c = values != null ? values.sync___get_value_playerClient() : null;
            if (c == null) return;
            var team = LobbyState.TeamOf(c.PlayerId);
            Color tint = TeamColors[((team % TeamColors.Length) + TeamColors.Length) % TeamColors.Length];
            if (Outlined == null || !(Outlined.GetValue(__instance) is GameObject[] parts)) return;
            // the outline lives on the first material
            foreach (var part in parts)
            {
                var rend = part != null ? part.GetComponent<SkinnedMeshRenderer>() : null;
                if (rend == null) continue;
                var mats = rend.materials;
                if (mats.Length == 0) continue;
                // The head part gets half the outline width of the other parts, both scaled by
                // OutlineHandler's multiplier; the array is written back to the renderer
                // afterwards.
                mats[0].SetFloat("_ASEOutlineWidth",
                    (part.name == "SM_Aboubi_Head00" ? 0.02f : 0.04f) * OutlineHandler.OutlineWidthMultiplier);
                mats[0].SetColor("_ASEOutlineColor", tint);
                rend.materials = mats;
            }
        }
        catch (Exception e) { TournamentPlugin.LogErrorOnce(e); }
    }

    // a spectating host starts the round once the ready connections match, waiting at most 7.5s
    private static bool _starting;
    /// <summary>
    /// Starting at -10 means the first call is never held back by the 4-second gap between starts.
    /// </summary>
    private static float _lastStart = -10f;
    /// <summary>
    /// Starts HostStart only when none is running, 4 seconds have passed since the last start, this
    /// client is the spectating host, a match is loaded and at least one connection is ready.
    /// </summary>
    internal static void HostStarts(MonoBehaviour runner)
    {
        if (_starting || Time.unscaledTime - _lastStart < 4 || !InstanceFinder.IsServer || !Spectating()) return;
        var pm = PauseManager.Instance;
        var gm = GameManager.Instance;
        if (pm == null || pm.inMainMenu || gm == null || gm.NetworkConnectionsReady.Count == 0) return;
        runner.StartCoroutine(HostStart());
    }

    /// <summary>
    /// Waits one frame at a time until the connections expected to start equal the ready ones, or
    /// 7.5 seconds pass. Each frame it drops inactive connections and any ready one no longer
    /// expected. It then clears both sets and sets the start time: 3.25 s when TakeIndex is 0, else
    /// 1.45 s. _starting is set for the whole run so HostStarts can't launch a second one.
    /// </summary>
    private static IEnumerator HostStart()
    {
        _starting = true;
        var gm = GameManager.Instance;
        float waited = 0;
        while (gm != null && !(gm.ConnectionsToStartGame.SetEquals(gm.NetworkConnectionsReady) || waited >= 7.5f))
        {
            yield return null;
            waited += Time.deltaTime;
            gm.ConnectionsToStartGame.RemoveWhere(c => !c.IsActive);
            gm.NetworkConnectionsReady.RemoveWhere(c => !gm.ConnectionsToStartGame.Contains(c));
        }
        if (gm != null)
        {
            gm.ConnectionsToStartGame.Clear();
            gm.NetworkConnectionsReady.Clear();
            float t = (ScoreManager.Instance.sync___get_value_TakeIndex() == 0 ? 3f : 1.2f) + 0.25f;
            gm.SetStartTime(t);
            _lastStart = Time.unscaledTime;
        }
        _starting = false;
    }

    // pull the spectators out of the round screen, so the 4-slot split doesn't scramble them
    private static int _hideDepth;
    /// <summary>
    /// Spectator instances taken out of playerInstances by their seat keys, kept until the
    /// outermost Unhide.
    /// </summary>
    private static readonly Dictionary<int, ClientInstance> _hidden = new();
    /// <summary>
    /// _hideDepth counts nested calls; only the outermost call does the hiding, and only when
    /// spectators exist. The key list is copied with ToList before removal so playerInstances isn't
    /// changed while being enumerated.
    /// </summary>
    private static void HidePrefix()
    {
        try
        {
            _hideDepth++;
            if (_hideDepth > 1 || LobbyState.Spectators.Count == 0) return;
            foreach (var kv in ClientInstance.playerInstances.ToList())
                if (kv.Value != null && LobbyState.IsSpectator(kv.Value.PlayerSteamID))
                    _hidden[kv.Key] = kv.Value;
            foreach (var id in _hidden.Keys) ClientInstance.playerInstances.Remove(id);
        }
        catch (Exception e) { TournamentPlugin.LogErrorOnce(e); }
    }

    /// <summary>
    /// Paired one-to-one with HidePrefix, which always increments first. Only the call bringing the
    /// depth to 0 restores the hidden instances, and a seat filled again in the meantime is not
    /// overwritten.
    /// </summary>
    private static void Unhide()
    {
        if (_hideDepth > 0) _hideDepth--;
        if (_hideDepth > 0) return;
        foreach (var kv in _hidden)
            if (!ClientInstance.playerInstances.ContainsKey(kv.Key))
                ClientInstance.playerInstances[kv.Key] = kv.Value;
        _hidden.Clear();
    }

    // the round screen shows the first four players; for a spectator the winning team leads
    private static MethodInfo _roundScreen;
    /// <summary>
    /// Real player ids shown at round screen positions 0-3; null when the game's own screen runs,
    /// which keeps StepPrefix and TeamIdPrefix from renumbering.
    /// </summary>
    private static int[] _slots;

    /// <summary>
    /// With no spectators the game's method runs, but only for player ids 0-3. Otherwise up to four
    /// non-spectator seats with the lowest ids are shown, and the game's method is skipped.
    /// </summary>
    private static bool EndRoundPrefix(RoundManager __instance, int playerId, bool won, int winningTeamId)
    {
        HidePrefix();
        try
        {
            if (LobbyState.Spectators.Count == 0)
            {
                _slots = null;
                return playerId >= 0 && playerId < 4;
            }
            if (_roundScreen == null) return false;
            var sm = ScoreManager.Instance;
            var shown = ClientInstance.playerInstances
                .Where(kv => kv.Value != null && !LobbyState.IsSpectator(kv.Value.PlayerSteamID))
                .Select(kv => kv.Key).OrderBy(i => i).Take(4).ToList();
            // A spectator leads with the first shown member of the winning team; with shown [0, 1,
            // 5, 6] and winners 5 and 6, playerId is 5 and lead is 2.
            bool spectating = Spectating();
            if (spectating)
            {
                // a spectator has no win or loss, so the screen leads with a player of the team that won
                playerId = -1;
                foreach (var id in sm.GetPlayerIdsForTeam(winningTeamId))
                    if (shown.Contains(id)) { playerId = id; break; }
            }
            int lead = shown.IndexOf(playerId);
            if (lead < 0) return false;    // no shown player to lead with, nothing to show
            _slots = shown.ToArray();
            // Names and scores are always four long; positions past the shown players stay blank
            // and 0, and each score is the points of that player's team.
            __instance.names = new string[4];
            __instance.scores = new int[4];
            for (int i = 0; i < 4; i++)
            {
                var c = i < shown.Count ? ClientInstance.playerInstances[shown[i]] : null;
                __instance.names[i] = c != null ? c.PlayerName : "";
                __instance.scores[i] = i < shown.Count ? sm.GetPoints(sm.GetTeamId(shown[i])) : 0;
            }
            // Round stats and the map achievement are recorded only for a player, never for a
            // spectator.
            if (!spectating)
            {
                // a spectator is in no team, so nothing of theirs was won or lost
                Settings.Instance.RecordAchievementMap(won);
                if (won) Settings.Instance.IncreaseRoundsWon();
                else Settings.Instance.IncreaseRoundsLost();
            }
            // The screen coroutine is started with the lead position, a win for a spectator, and
            // the winning team; it is stored in InterfaceSetupCoroutine as well as started.
            var ie = (IEnumerator)_roundScreen.Invoke(__instance, new object[] { lead, spectating || won, winningTeamId });
            __instance.InterfaceSetupCoroutine = ie;
            __instance.StartCoroutine(ie);
            // A spectator's win text is replaced a few frames later with the winning team's plain,
            // lower-case names joined by " & ".
            if (spectating)
            {
                var names = new List<string>();
                foreach (var id in sm.GetPlayerIdsForTeam(winningTeamId))
                    if (ClientInstance.playerInstances.TryGetValue(id, out var w) && w != null)
                        names.Add(Updater.Plain(w.PlayerName).ToLower());
                __instance.StartCoroutine(Winners(__instance, string.Join(" & ", names)));
            }
            return false;
        }
        catch (Exception e)
        {
            TournamentPlugin.LogErrorOnce(e);
            // On any failure the game's method runs instead.
            return true;
        }
    }

    // while the round screen runs, the shown players sit at 0-3; the real seats come back after each step
    private static readonly Dictionary<int, ClientInstance> _real = new();
    /// <summary>
    /// Set while playerInstances holds the renumbered view, so a nested step does not swap again
    /// and StepEnd knows there is something to restore.
    /// </summary>
    private static bool _swapped;
    /// <summary>
    /// Each step first hides spectators, then, when EndRoundPrefix set _slots, saves the remaining
    /// seats in _real and refills playerInstances with the shown players at keys 0 upward; with
    /// _slots [0, 1, 5, 6], key 2 holds player 5.
    /// </summary>
    private static void StepPrefix()
    {
        HidePrefix();
        try
        {
            if (_slots == null || _swapped) return;
            _real.Clear();
            foreach (var kv in ClientInstance.playerInstances) _real[kv.Key] = kv.Value;
            ClientInstance.playerInstances.Clear();
            for (int i = 0; i < _slots.Length; i++)
                if (_real.TryGetValue(_slots[i], out var c)) ClientInstance.playerInstances[i] = c;
            _swapped = true;
        }
        catch (Exception e) { TournamentPlugin.LogErrorOnce(e); }
    }

    /// <summary>
    /// Puts the saved seats back before Unhide, because _real was taken after spectators were
    /// hidden and Unhide then returns them.
    /// </summary>
    private static void StepEnd()
    {
        if (_swapped)
        {
            _swapped = false;
            ClientInstance.playerInstances.Clear();
            foreach (var kv in _real) ClientInstance.playerInstances[kv.Key] = kv.Value;
            _real.Clear();
        }
        Unhide();
    }

    // while swapped, a slot number maps back to the real player id
    private static void TeamIdPrefix(ref int playerId)
    {
        // While swapped, the game asks for team ids by screen position, so position 2 with _slots
        // [0, 1, 5, 6] is looked up as player 5; ids outside the shown range are left alone.
        if (_swapped && _slots != null && playerId >= 0 && playerId < _slots.Length)
            playerId = _slots[playerId];
    }

    // the winning team's players, in place of the game's own one or two names
    private static readonly FieldInfo WinText = AccessTools.Field(typeof(RoundManager), "winText");
    /// <summary>
    /// Waits three frames before changing winText, then sizes the names to one line between the
    /// game's font size and a fifth of it, at least 8: a size of 60 allows 12 to 60.
    /// </summary>
    private static IEnumerator Winners(RoundManager rm, string names)
    {
        for (int i = 0; i < 3; i++) yield return null;
        if (names != "" && WinText != null && WinText.GetValue(rm) is TMP_Text t)
        {
            float prev = t.fontSize;       // the game's line, kept as the top size
            t.enableWordWrapping = false;  // the names stay on one line
            t.enableAutoSizing = true;
            t.fontSizeMax = prev;
            t.fontSizeMin = Mathf.Max(8f, prev * 0.2f);
            t.overflowMode = TextOverflowModes.Overflow;
            t.text = names;
        }
    }

    // the game titles the screen Victory or Defeat by its team; a spectator has neither
    private static readonly AccessTools.FieldRef<VictoryMenuUI, TMP_Text> VictoryText =
        AccessTools.FieldRefAccess<VictoryMenuUI, TMP_Text>("victoryDefeatText");
    /// <summary>
    /// For a spectator the Victory/Defeat title becomes "Match over" in the UI text colour.
    /// </summary>
    private static void VictoryPostfix(VictoryMenuUI __instance)
    {
        try
        {
            if (!Spectating()) return;
            var t = VictoryText(__instance);
            if (t != null) { t.text = "Match over"; t.color = UI.Txt; }
        }
        catch (Exception e) { TournamentPlugin.LogErrorOnce(e); }
    }

    // one mark per team that has a player in the match
    private static readonly AccessTools.FieldRef<MatchPoitnsHUD, MeshRenderer> PrimaryPoints =
        AccessTools.FieldRefAccess<MatchPoitnsHUD, MeshRenderer>("primaryPointMesh");
    /// <summary>
    /// The extra point rows past the first two teams.
    /// </summary>
    private static readonly AccessTools.FieldRef<MatchPoitnsHUD, MeshRenderer[]> SecondaryPoints =
        AccessTools.FieldRefAccess<MatchPoitnsHUD, MeshRenderer[]>("secondaryPointObjects");
    private static readonly AccessTools.FieldRef<MatchPoitnsHUD, TMP_Text[]> PointsTexts =
        AccessTools.FieldRefAccess<MatchPoitnsHUD, TMP_Text[]>("pointsTexts");

    /// <summary>
    /// Collects, in TeamIdToPlayerIds key order, each team with at least one non-spectator present.
    /// With one team or none the HUD update is skipped.
    /// </summary>
    private static bool PointsPrefix(MatchPoitnsHUD __instance, int winnerTeamId,
        Dictionary<int, int> roundScores)
    {
        try
        {
            if (LobbyState.Spectators.Count == 0) return true;
            var sm = ScoreManager.Instance;
            var teams = new List<int>();   // in the lobby's seat order
            foreach (var tid in sm.TeamIdToPlayerIds.Keys)
                foreach (var pid in sm.TeamIdToPlayerIds[tid])
                    if (ClientInstance.playerInstances.TryGetValue(pid, out var c)
                        && c != null && !LobbyState.IsSpectator(c.PlayerSteamID)) { teams.Add(tid); break; }
            if (teams.Count <= 1) return false;
            var secondary = SecondaryPoints(__instance);
            // The first two teams need no secondary row, so 3 teams enable secondary[0] only.
            for (int i = 0; i < secondary.Length; i++)
                secondary[i].gameObject.SetActive(i < teams.Count - 2);
            foreach (var t in PointsTexts(__instance)) t.text = "";
            var primary = PrimaryPoints(__instance);
            var mats = primary.materials;
            // Draws at most two more teams than there are secondary rows, a team with no round
            // score shows 0, and the primary materials are written back once after all teams.
            for (int i = 0; i < teams.Count && i < secondary.Length + 2; i++)
                __instance.UpdateVisuals(i,
                    roundScores.GetValueOrDefault(teams[i], 0), teams[i] == winnerTeamId, mats);
            primary.materials = mats;
            return false;
        }
        catch (Exception e)
        {
            TournamentPlugin.LogErrorOnce(e);
            return true;
        }
    }

    // the start doesn't wait on the spectators' connections
    internal static void SkipSpectatorsAtStart()
    {
        // Only on a host with spectators and while a start is pending: spectators' owner
        // connections are removed from both sets, so the start does not wait for them.
        if (!HostWithSpectators) return;
        var gm = GameManager.Instance;
        if (gm == null || gm.ConnectionsToStartGame.Count == 0) return;
        foreach (var c in ClientInstance.playerInstances.Values)
            if (c != null && LobbyState.IsSpectator(c.PlayerSteamID) && c.Owner != null)
            {
                gm.ConnectionsToStartGame.Remove(c.Owner);
                gm.NetworkConnectionsReady.Remove(c.Owner);
            }
    }
}

/*
 * Exercises the plugin inside the one shared world that World.Up builds. Each test sets up a lobby
 * and its players through MainMenu, drives the game by passing Time and running frames, and then
 * checks the plugin's statics, the shown texts or what the Web object received. Test
 * parallelization is turned off for the assembly, and every test shares the same statics: the
 * config entries, LobbyState, ClientInstance.playerInstances and the managers. So each test puts
 * back what it changed in a finally block, most often ending with World.Home, and the next test
 * starts from the main menu.
 */
using System.IO;
using System.Linq;
using BepInEx;
using ModMenu.Api;
using StraftatTournaments;
using UnityEngine;
using Xunit;

public class JobTests
{
    /// <summary>
    /// xUnit makes a new instance for every test, so World.Up runs before each one; its _up flag
    /// means only the first call builds the world.
    /// </summary>
    public JobTests() => World.Up();

    [Fact]
    public void StartBindsSettingsAndHidesAllButThePanelKeyInTheModMenu()
    {
        // These are the values bound at start. Tests that change Pool or SpectatorSlots reset them
        // in finally, so these checks hold in any test order.
        Assert.Equal("2v2", TournamentPlugin.Pool.Value);
        Assert.Equal(KeyCode.F6, TournamentPlugin.PanelKey.Value);
        Assert.Equal(0, TournamentPlugin.SpectatorSlots.Value);
        // World.Up points Paths.ConfigPath at a fresh temp folder, so this file holds only what
        // this run's plugin wrote.
        var cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, TournamentPlugin.Guid + ".cfg"));
        Assert.Contains("Spectator Box Spot", cfg);
        // Exactly three entries are hidden from the mod menu, and Panel Key is not one of them, so
        // players can still rebind it there.
        Assert.DoesNotContain(ModMenuCustomisation.Hidden, e => e.Definition.Key == "Panel Key");
        Assert.Equal(3, ModMenuCustomisation.Hidden.Count);
    }

    [Fact]
    public void PanelKeyOpensAndClosesThePanelButNotWhileChatting()
    {
        var pm = PauseManager.Instance;
        // pause is cleared first, so the later checks see only the pause state that the panel
        // itself sets.
        pm.pause = false;
        pm.chatting = true;
        // World.Key presses in one frame and releases in the next, so the plugin sees one full
        // press.
        World.Key(KeyCode.F6);
        Assert.False(Panel.IsOpen);
        pm.chatting = false;
        World.Key(KeyCode.F6);
        Assert.True(Panel.IsOpen);
        // Opening the panel sets pause, and closing it clears pause again.
        Assert.True(pm.pause);
        World.Key(KeyCode.F6);
        Assert.False(Panel.IsOpen);
        Assert.False(pm.pause);
    }

    [Fact]
    public void PanelRowFollowsAMembersModVersion()
    {
        const ulong lobbyId = 907, other = 602;
        // The own user owns the lobby, and the other member joins with no mod member data, so
        // their row reads "no mod".
        MainMenu.Lobby(lobbyId, Steamworks.SteamUser.Me);
        Steamworks.SteamMatchmaking.Join(lobbyId, other);
        MainMenu.Player(1, other, "Bob");
        World.Key(KeyCode.F6);
        try
        {
            Assert.True(Shown("no mod"));
            // Writes the mod-version key for the member; a second plus two frames lets the panel
            // read it again.
            Steamworks.SteamMatchmaking.SetMemberData(lobbyId, other, "brarafen_t_mod", TournamentPlugin.Version);
            Time.Pass(1);
            World.Frames(2);
            Assert.False(Shown("no mod"));
        }
        finally { World.Key(KeyCode.F6); World.Home(); }
    }

    [Fact]
    public void PopupSaysForEightSeconds()
    {
        // The popup is shown for eight seconds; Time.Pass(9) goes past that, and two frames let it
        // hide.
        Popup.Say("Map bans", "your turn");
        World.Frames(2);
        Assert.True(Shown("your turn"));
        Time.Pass(9);
        World.Frames(2);
        Assert.False(Shown("your turn"));
    }

    /// <summary>
    /// True when any active text reads exactly the given string.
    /// </summary>
    static bool Shown(string text) => World.Shown(text).Any();

    [Fact]
    public void SpectatorsAreLeftOutOfTeamsAndAliveCount()
    {
        var sm = ScoreManager.Instance;
        // The spectator is player id 4 with steam id 77, registered in playerInstances and marked
        // in LobbyState.Spectators.
        var spec = new GameObject("spec").AddComponent<ClientInstance>();
        spec.PlayerId = 4; spec.PlayerSteamID = 77;
        ClientInstance.playerInstances[4] = spec;
        LobbyState.Spectators.Add(77);
        try
        {
            // Both ids are put on team 0, yet only 0 comes back, because the spectator is left out
            // of the team's list.
            sm.SetTeam(0, 0); sm.SetTeam(4, 0);
            Assert.Equal(new[] { 0 }, sm.GetPlayerIdsForTeam(0));
            GameManager.Instance.alivePlayers.AddRange(new[] { 0, 4 });
            // GetAliveTeams is called for its side effect: it removes spectator 4 from
            // alivePlayers.
            GameManager.Instance.GetAliveTeams();
            Assert.DoesNotContain(4, GameManager.Instance.alivePlayers);
        }
        finally
        {
            // Clears the shared statics so later tests see no spectators, players or alive ids.
            LobbyState.Spectators.Clear();
            ClientInstance.playerInstances.Clear();
            GameManager.Instance.alivePlayers.Clear();
        }
    }
}

public class PageTests
{
    public PageTests() => World.Up();

    /// <summary>
    /// Builds a share code the way the web server stub does: gzip of the UTF-8 JSON, then base64
    /// made URL-safe. The ban and captain tests call it as well.
    /// </summary>
    internal static string Code(string json)
    {
        var ms = new System.IO.MemoryStream();
        using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Compress))
            gz.Write(System.Text.Encoding.UTF8.GetBytes(json));
        // '+' and '/' become '-' and '_', and padding is dropped, so a base64 text ending in "=="
        // loses those two characters.
        return System.Convert.ToBase64String(ms.ToArray()).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    [Fact]
    public void TournamentPageGivesStatusAndPutsThePoolInThePicker()
    {
        using var web = new Web();
        var playlist = Code("{\"name\":\"Winter Cup\",\"maps\":[\"Castle\",\"Dock\"]}");
        // The pool key 2v2 matches the default Pool, so this pool's playlist is the one that gets
        // loaded.
        web.Body = "{\"live\":true,\"updated\":5,\"pools\":{\"2v2\":{\"playlist\":{\"code\":\"" + playlist + "\"}}}}";
        // Status is cleared before each check so that Until waits for this check's result, not the
        // one left from before.
        Updater.Status = "";
        Updater.CheckNow();
        Assert.True(Web.Until(() => Updater.Status == "up to date"));
        Assert.Equal("Winter Cup", Updater.PlaylistName);
        Assert.Equal(2, Updater.PlaylistMaps);
        // The playlist reaches the map picker later than Status does, so this waits on its own
        // condition.
        Assert.True(Web.Until(() => MapsManager.Instance.Playlists.Exists(p => Updater.IsOurs(p.Name))));

        // A body that doesn't parse gives the "unexpected" status.
        web.Body = "not json";
        Updater.Status = "";
        Updater.CheckNow();
        Assert.True(Web.Until(() => Updater.Status == "cymerio.com sent something unexpected"));

        // The body is still not JSON, but a 500 gives the "couldn't reach" status, so the status
        // code is checked before the body.
        web.Code = 500;
        Updater.Status = "";
        Updater.CheckNow();
        Assert.True(Web.Until(() => Updater.Status == "couldn't reach cymerio.com, try again later"));
    }
}

public class SeatTests
{
    public SeatTests() => World.Up();

    [Fact]
    public void HostSeatsASpectatorWithTheModAndSendsAwayOneWithout()
    {
        // One player seat and two spectator slots: each joiner after the host goes to a spectator
        // seat. Only withMod gets the mod member data.
        const ulong lobbyId = 900, withMod = 501, without = 502;
        var me = Steamworks.SteamUser.Me;
        MainMenu.Lobby(lobbyId, me);
        foreach (var m in new[] { withMod, without }) Steamworks.SteamMatchmaking.Join(lobbyId, m);
        Steamworks.SteamMatchmaking.SetMemberData(lobbyId, withMod, "brarafen_t_mod", TournamentPlugin.Version);
        SteamLobby.Instance.maxPlayers = 1;
        TournamentPlugin.SpectatorSlots.Value = 2;
        var host = MainMenu.Player(0, me, "Ann");
        try
        {
            // Setting sync values for a joiner is what seats it; the seated spectator takes player
            // id 4.
            var a = Joiner(withMod);
            host.SetSyncValues(a);
            Assert.Same(a.GetComponent<ClientInstance>(), ClientInstance.playerInstances[4]);
            Assert.True(LobbyState.IsSpectator(withMod));

            // The joiner without the mod is told why, a note is left for the host, and
            // playerInstances keeps only the host and the first joiner.
            var b = Joiner(without);
            host.SetSyncValues(b);
            Assert.Contains("Spectating this lobby needs the Straftat Tournaments mod", b.Owner.Told);
            Assert.Contains("sent away from a spectator seat", LobbyState.Note);
            Assert.Equal(2, ClientInstance.playerInstances.Count);
        }
        finally
        {
            // Puts back the slot count and lobby size that other tests rely on.
            TournamentPlugin.SpectatorSlots.Value = 0;
            SteamLobby.Instance.maxPlayers = 4;
            World.Home();
        }
    }

    [Fact]
    public void SpectatorsRowsAndPreviewAreHiddenAndTheFightersAfterThemMoveUpUntilTheyPlayAgain()
    {
        var me = Steamworks.SteamUser.Me;
        MainMenu.Lobby(906, me);
        // Player 0 is the own user; players 1 to 3 get steam ids 701 to 703.
        for (int i = 0; i < 4; i++) MainMenu.Player(i, i == 0 ? me : 700UL + (ulong)i, "P" + i);
        var lc = LobbyController.Instance;
        // Rows looks a player's list items up by steam id through their ClientInstance.
        PlayerListItems Rows(int id) => lc.Steamidtolistiem[ClientInstance.playerInstances[id].PlayerSteamID];
        try
        {
            // Frames are run before marking so the rows and previews already exist.
            World.Frames(3);
            LobbyState.MarkSpectator(701);
            World.Frames(3);
            // A spectator's row, tab row and preview are hidden by scaling them to zero, not by
            // removing them.
            Assert.Equal(Vector3.zero, Rows(1).PlayerListItem.transform.localScale);
            Assert.Equal(Vector3.zero, Rows(1).PlayerListItemTab.transform.localScale);
            Assert.Equal(Vector3.zero, lc.previews[1].transform.localScale);
            // Each player after the spectator moves up one slot: player k normally sits at
            // clientPosition[k-1], so player 2 now sits at [0] and player 3 at [1]. Each preview
            // moves to the parent of the preview before it.
            for (int id = 2; id < 4; id++)
            {
                Assert.Equal(lc.clientPosition[id - 2].position, Rows(id).PlayerListItem.transform.position);
                Assert.Equal(lc.tabclientPosition[id - 2].position, Rows(id).PlayerListItemTab.transform.position);
                Assert.Equal(lc.previews[id - 1].parentObj.position, lc.previews[id].transform.position);
            }
            // After unmarking, player 1 is back at full scale in clientPosition[0], and preview 3
            // is back at its own parent.
            LobbyState.UnmarkSpectator(701);
            World.Frames(3);
            Assert.Equal(Vector3.one, Rows(1).PlayerListItem.transform.localScale);
            Assert.Equal(lc.clientPosition[0].position, Rows(1).PlayerListItem.transform.position);
            Assert.Equal(lc.previews[3].parentObj.position, lc.previews[3].transform.position);
        }
        finally { World.Home(); }
    }

    /// <summary>
    /// The connection's Address holds the steam id as decimal text.
    /// </summary>
    static FishNet.Object.NetworkObject Joiner(ulong steam)
    {
        var o = new GameObject("joiner").AddComponent<FishNet.Object.NetworkObject>();
        o.Owner = new FishNet.Connection.NetworkConnection { Address = steam.ToString() };
        return o;
    }
}

public class HostActionTests
{
    public HostActionTests() => World.Up();

    [Fact]
    public void MapPoolSwitchesOnlyForTheHostInALobby()
    {
        const ulong lobbyId = 901;
        // The lobby is owned by id 42, which is not the own user, so the first SwapPool leaves the
        // pool unchanged.
        MainMenu.Lobby(lobbyId, 42);
        try
        {
            Updater.SwapPool();
            Assert.Equal("2v2", TournamentPlugin.Pool.Value);
            // Once the own user owns the lobby, SwapPool flips 2v2 to 1v1 and writes the new pool
            // to the lobby data as well.
            Steamworks.SteamMatchmaking.Lobbies[lobbyId].Owner = Steamworks.SteamUser.Me;
            Updater.SwapPool();
            Assert.Equal("1v1", TournamentPlugin.Pool.Value);
            Assert.Equal("1v1", Steamworks.SteamMatchmaking.GetLobbyData(new Steamworks.CSteamID(lobbyId), "brarafen_t_pool"));
        }
        finally
        {
            // Puts the pool back to the default that the start test expects.
            TournamentPlugin.Pool.Value = "2v2";
            World.Home();
        }
    }

    [Fact]
    public void KickIsAtOnceAndBanAsksFirstThenBansOnASecondPressWithinThreeSeconds()
    {
        const ulong lobbyId = 902, other = 601;
        var lobby = SteamLobby.Instance;
        MainMenu.Lobby(lobbyId, Steamworks.SteamUser.Me);
        var c = MainMenu.Player(1, other, "Bob");
        // Kick and Ban are private, so they are reached through reflection.
        var ban = typeof(Panel).GetMethod("Ban", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        try
        {
            // The false argument is passed to Kick as it stands. The kick is told to the player
            // and counted at once.
            typeof(Panel).GetMethod("Kick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { other, false });
            Assert.Contains("You got kicked", c.Owner.Told);
            Assert.Equal(1, lobby.HostKicks);
            // The first Ban press only asks. After four seconds, past the three-second window, the
            // next press asks again. The third press, made at once, bans.
            ban.Invoke(null, new object[] { other });
            Assert.Empty(lobby.Bans);
            Time.Pass(4);
            ban.Invoke(null, new object[] { other });
            Assert.Empty(lobby.Bans);
            ban.Invoke(null, new object[] { other });
            Assert.Equal(new[] { other }, lobby.Bans);
            Assert.Contains("You've been banned from that lobby", c.Owner.Told);
        }
        finally
        {
            // Clears the bans and the kick count on the shared SteamLobby.
            lobby.Bans.Clear();
            lobby.HostKicks = 0;
            World.Home();
        }
    }
}

public class MatchLogTests
{
    public MatchLogTests() => World.Up();

    /// <summary>
    /// Starts the private MatchLog.Send coroutine with a match id, a meta object and a fixed logz
    /// text. After one frame it returns the file kept in the unsent folder. SingleOrDefault throws
    /// if more than one file is there.
    /// </summary>
    static string Send(string match)
    {
        var send = typeof(TournamentPlugin).Assembly.GetType("StraftatTournaments.MatchLog")
            .GetMethod("Send", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        var dir = Path.Combine(Paths.ConfigPath, "StraftatTournaments-unsent");
        TournamentPlugin.Instance.StartCoroutine((System.Collections.IEnumerator)send.Invoke(null,
            new object[] { match, new Newtonsoft.Json.Linq.JObject { ["match"] = match }, "H4sIAAAAAAAAA0tMSgYAwkEkNQMAAAA=" }));
        World.Frames(1);
        return Directory.GetFiles(dir).SingleOrDefault();
    }

    [Fact]
    public void KeptLogIsPostedAndDeletedWhenAcceptedOrRefusedAndKeptOnServerError()
    {
        using var web = new Web();
        // On a 503 the post is made, but the kept file stays.
        web.Code = 503;
        var file = Send("m/1:x");
        // The slash and colon in the match id become underscores in the file name: "m/1:x" gives
        // "m_1_x.json".
        Assert.Equal("m_1_x.json", Path.GetFileName(file));
        Assert.True(Web.Until(() => web.Posted.Count == 1));
        // The sleep and frames give the failed response time to be handled before the check that
        // the file is still there.
        System.Threading.Thread.Sleep(300);
        World.Frames(3);
        Assert.True(File.Exists(file));
        Assert.Contains("\"logz\"", web.Posted[0]);

        // Sending the same match id again uses the same file; a 400 refusal deletes it.
        web.Code = 400;
        Send("m/1:x");
        Assert.True(Web.Until(() => !File.Exists(file)));

        // A 200 deletes the file too. That makes three posts in all, one for each Send.
        web.Code = 200;
        file = Send("m2");
        Assert.True(Web.Until(() => !File.Exists(file)));
        Assert.Equal(3, web.Posted.Count);
    }
}

public class NoticeTests
{
    public NoticeTests() => World.Up();

    [Fact]
    public void NewerVersionShowsTheNoticeInTheMainMenuUnlessThePanelCoversIt()
    {
        // Six steps of 2.5 s, 15 s in all, with a frame each, give the notice time to appear. Its
        // version comes from the package body set in World.Up.
        for (int i = 0; i < 6; i++) { Time.Pass(2.5f); World.Frames(1); }
        Assert.Contains(GUI.Drawn, d => d.Contains("Straftat Tournaments 1.7.0 is out"));
        // With the panel open the notice is not drawn; the second Toggle closes the panel again.
        Panel.Toggle();
        World.Frames(2);
        Assert.DoesNotContain(GUI.Drawn, d => d.Contains("is out"));
        Panel.Toggle();
    }
}

public class SpectateTests
{
    public SpectateTests() => World.Up();

    /// <summary>
    /// Builds a player with ClientInstance, PlayerValues and PlayerHealth, registered under its id,
    /// with steam id 700 plus the id.
    /// </summary>
    static PlayerHealth Player(int id, string name, float health)
    {
        var go = new GameObject(name);
        var c = go.AddComponent<ClientInstance>();
        c.PlayerId = id; c.PlayerName = name; c.PlayerSteamID = (ulong)(700 + id);
        ClientInstance.playerInstances[id] = c;
        go.AddComponent<PlayerValues>().playerClient = c;
        var h = go.AddComponent<PlayerHealth>();
        h.health = health;
        return h;
    }

    /// <summary>
    /// Reads a private TMP_Text field of the KillCam by name.
    /// </summary>
    static string Text(KillCam cam, string field) =>
        ((TMPro.TMP_Text)typeof(KillCam).GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(cam)).text;

    [Fact]
    public void SpectatorFollowsLivingPlayersSwitchesWithTheMouseAndHidesTextsWithH()
    {
        var pm = PauseManager.Instance;
        var cam = new GameObject("killcam").AddComponent<KillCam>();
        var a = Player(0, "Ann", 3);
        var b = Player(1, "Bob", 2);
        // Marking the own user as spectator and leaving the main menu is what makes the spectator
        // view follow players.
        LobbyState.Spectators.Add(Steamworks.SteamUser.Me);
        pm.inMainMenu = false;
        try
        {
            World.Frames(2);
            Assert.False(cam.Ran);
            Assert.Equal("Player : Ann", Text(cam, "playerNameText"));
            // Ann's health of 3 reads as 75 in the text.
            Assert.Equal("Health : 75", Text(cam, "playerHpText"));
            // A left click moves the view to the next living player, Bob.
            UnityEngine.InputSystem.Mouse.current.Press(0, true);
            World.Frames(1);
            UnityEngine.InputSystem.Mouse.current.Press(0, false);
            Assert.Equal("Player : Bob", Text(cam, "playerNameText"));
            // Once Bob is killed, 0.3 s and a frame move the view back to Ann.
            b.isKilled = true;
            Time.Pass(0.3f);
            World.Frames(1);
            Assert.Equal("Player : Ann", Text(cam, "playerNameText"));
            // H blanks the texts; the second press shows them again, so later tests see them.
            World.Key(KeyCode.H);
            Assert.Equal("", Text(cam, "switchCamText"));
            Assert.Equal("", Text(cam, "playerHpText"));
            World.Key(KeyCode.H);
        }
        finally
        {
            // Puts the menu flag back and destroys the test objects, then runs a frame so the
            // destroys take effect.
            pm.inMainMenu = true;
            LobbyState.Spectators.Clear();
            ClientInstance.playerInstances.Clear();
            Object.Destroy(cam.gameObject); Object.Destroy(a.gameObject); Object.Destroy(b.gameObject);
            World.Frames(1);
        }
    }
}

public class StartMatchTests
{
    public StartMatchTests() => World.Up();

    [Fact]
    public void StartWaitsForEveryoneReadyThenStartsWithAFreshMatchId()
    {
        const ulong lobbyId = 903;
        MainMenu.Lobby(lobbyId, Steamworks.SteamUser.Me);
        SceneMotor.Instance.PlayListMaps.AddRange(new[] { "Castle", "Dock" });
        var players = new[] { MainMenu.Player(0, 800, "Ann"), MainMenu.Player(1, 801, "Bob") };
        try
        {
            // With only Ann ready, StartMatch leaves a note and stays in the main menu.
            players[0].Ready = true;
            LobbyState.StartMatch();
            Assert.Equal("everyone has to be ready first", LobbyState.Note);
            Assert.True(PauseManager.Instance.inMainMenu);
            players[1].Ready = true;
            LobbyState.StartMatch();
            Assert.False(PauseManager.Instance.inMainMenu);
            // The match id is 16 lowercase hex characters, and the scene loaded is one of the
            // playlist maps.
            Assert.Matches("^[0-9a-f]{16}$", LobbyState.MatchId);
            Assert.Contains(UnityEngine.SceneManagement.SceneManager.GetActiveScene().name, SceneMotor.Instance.PlayListMaps);
        }
        finally
        {
            SceneMotor.Instance.PlayListMaps.Clear();
            World.Home();
        }
    }
}

public class BanTests
{
    public BanTests() => World.Up();

    [Fact]
    public void CaptainsBanInTurnsAndTheRemainingMapsArePlayed()
    {
        const ulong lobbyId = 904, other = 650;
        var me = Steamworks.SteamUser.Me;
        MainMenu.Lobby(lobbyId, me);
        Steamworks.SteamMatchmaking.Join(lobbyId, other);
        Steamworks.SteamMatchmaking.SetMemberData(lobbyId, other, "brarafen_t_mod", TournamentPlugin.Version);
        var mm = MapsManager.Instance;
        // The current code is saved and restored in finally, since other tests read PlaylistCode.
        var code = Updater.PlaylistCode;
        Updater.PlaylistCode = PageTests.Code("{\"name\":\"Cup\",\"maps\":[\"Mill\",\"Castle\",\"Dock\"]}");
        SceneMotor.Instance.PlayListMaps.AddRange(new[] { "Castle", "Dock", "Mill" });
        // Both players are marked ready; the own user and the other member, who has the mod, are
        // the two captains.
        MainMenu.Player(0, me, "Ann").Ready = MainMenu.Player(1, other, "Bob").Ready = true;
        try
        {
            LobbyState.StartBans(1);
            World.Frames(2);
            // The pool comes out sorted even though the playlist lists Mill first, and the own
            // user bans first.
            Assert.Equal(new[] { "Castle", "Dock", "Mill" }, LobbyState.Ban.Pool);
            Assert.Equal(me, LobbyState.Ban.Turn);
            Assert.True(Panel.IsOpen);
            LobbyState.RequestBan("Mill");
            World.Frames(2);
            Assert.Equal(new[] { "Mill" }, LobbyState.Ban.Banned);
            // A ban out of turn is ignored, so Banned still holds only Mill.
            LobbyState.RequestBan("Dock");   // the other captain's turn now
            World.Frames(2);
            Assert.Single(LobbyState.Ban.Banned);
            // The other captain's request arrives as member data. After it the round is done, with
            // Mill as the only ban.
            Steamworks.SteamMatchmaking.SetMemberData(lobbyId, other, "brarafen_t_req", LobbyState.Ban.Seq + ":1:-");
            Assert.True(Web.Until(() => LobbyState.Ban.Done));
            // Applying bans removes Mill from the played list; ResetBans clears the round and
            // brings back all three maps.
            LobbyState.ApplyBans(SceneMotor.Instance);
            Assert.Equal(new[] { "Castle", "Dock" }, SceneMotor.Instance.PlayListMaps.OrderBy(m => m));
            LobbyState.ResetBans();
            World.Frames(2);
            Assert.Null(LobbyState.Ban);
            Assert.Equal(3, SceneMotor.Instance.PlayListMaps.Count);
        }
        finally
        {
            SceneMotor.Instance.PlayListMaps.Clear();
            Updater.PlaylistCode = code;
            if (Panel.IsOpen) Panel.Toggle();
            World.Home();
        }
    }
}

public class TeamCaptainTests
{
    public TeamCaptainTests() => World.Up();

    [Fact]
    public void InA2v2ANewCaptainReplacesTheirTeammateNotTheOtherTeamsCaptain()
    {
        var me = Steamworks.SteamUser.Me;
        MainMenu.Lobby(907, me);
        var steam = new[] { me, 711UL, 712UL, 713UL };
        for (int i = 0; i < 4; i++) MainMenu.Player(i, steam[i], "P" + i).Ready = true;
        var lc = LobbyController.Instance;
        var code = Updater.PlaylistCode;
        Updater.PlaylistCode = PageTests.Code("{\"name\":\"Cup\",\"maps\":[\"Mill\",\"Castle\",\"Dock\"]}");
        try
        {
            // Teams picked in the list rows' dropdowns, as a player does; the tab rows follow.
            World.Frames(1);
            // Dropdown values are i/2: player 1 gets 0 and players 2 and 3 get 1. Player 0 keeps
            // team 0, so the teams are {0,1} and {2,3}.
            for (int i = 1; i < 4; i++) lc.Steamidtolistiem[steam[i]].PlayerListItem.GetComponent<TMPro.TMP_Dropdown>().value = i / 2;
            // The 1.1 s and frames let the tab rows copy the list rows' teams.
            Time.Pass(1.1f);
            World.Frames(2);
            Assert.Equal(1, lc.Steamidtolistiem[steam[3]].PlayerListItemTab.GetComponent<TMPro.TMP_Dropdown>().value);
            // Making 712 captain, then 713, replaces 712 with their own teammate, so 711 and 713
            // remain.
            foreach (var c in new[] { steam[1], steam[2], steam[3] }) { LobbyState.MakeCaptain(c); World.Frames(1); }
            Assert.Equal(new[] { steam[1], steam[3] }, LobbyState.Captains.OrderBy(c => c));
            LobbyState.StartBans(1);
            World.Frames(2);
            Assert.Equal(new[] { steam[1], steam[3] }, LobbyState.Ban.Caps);
            // A captain made during a ban round replaces their teammate 711 in Caps, not 713.
            LobbyState.MakeCaptain(me);
            World.Frames(2);
            Assert.Equal(new[] { me, steam[3] }, LobbyState.Ban.Caps);
        }
        finally
        {
            Updater.PlaylistCode = code;
            // Clears the teams and the private playingTeams flag so later tests don't play in
            // teams.
            ScoreManager.Instance.PlayerIdToTeamId.Clear();
            ScoreManager.Instance.TeamIdToPlayerIds.Clear();
            typeof(GameManager).GetField("playingTeams", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(GameManager.Instance, false);
            if (Panel.IsOpen) Panel.Toggle();
            World.Home();
        }
    }
}

public class RecordedMatchTests
{
    public RecordedMatchTests() => World.Up();

    [Fact]
    public void LiveMatchRecordsShotsHitsKillsAimAndClicksAndPostsTheLog()
    {
        using var web = new Web();
        var me = Steamworks.SteamUser.Me;
        MainMenu.Lobby(905, me);
        var a = MainMenu.Player(0, me, "Ann");
        var b = MainMenu.Player(1, 700, "Bob");
        // Logging runs only while Updater.Live is set and the game is out of the main menu.
        Updater.Live = true;
        PauseManager.Instance.inMainMenu = false;
        try
        {
            var mine = MainMenu.Body(a);
            var theirs = MainMenu.Body(b);
            var gun = mine.GetComponentInChildren<Gun>();
            Time.Pass(0.3f);
            World.Frames(2);
            // Two shots, then one hit on the head with the killer set, give the summary 2 shots, 1
            // hit, 1 head hit and 1 kill.
            gun.Fire(); gun.Fire();
            var mouse = UnityEngine.InputSystem.Mouse.current;
            // A left press with a 30-unit move, then a release, gives aim rows, and the log must
            // hold two click rows.
            mouse.Press(0, true); mouse.Move(new Vector2(30, 0));
            World.Frames(1);
            mouse.Press(0, false);
            theirs.killer = mine.transform;
            gun.GiveDamage(4, theirs, "Head");
            for (int i = 0; i < 5; i++) { Time.Pass(0.05f); World.Frames(1); }
            // Adding a VictoryMenuUI ends the match as finished and posts the log.
            new GameObject("victory").AddComponent<VictoryMenuUI>();
            Assert.True(Web.Until(() => web.Posted.Count > 0));

            // logz is base64 of gzip of the log JSON, so it is undone in that order.
            var logz = System.Convert.FromBase64String((string)Newtonsoft.Json.Linq.JObject.Parse(web.Posted[0])["logz"]);
            using var gz = new System.IO.Compression.GZipStream(new MemoryStream(logz), System.IO.Compression.CompressionMode.Decompress);
            var log = Newtonsoft.Json.Linq.JObject.Parse(new StreamReader(gz).ReadToEnd());
            Assert.Equal("finished", (string)log["match"]["result"]);
            var sum = log["summary"];
            Assert.Equal(new[] { 2, 1, 1, 1 }, new[] { "shots", "hits", "headHits", "kills" }.Select(k => (int)sum[k]));
            // The kill event names the victim by steam id as text.
            Assert.Contains(log["events"], e => (string)e["type"] == "kill" && (string)e["victim"] == "700");
            Assert.NotEmpty(log["aim"]["rows"]);
            Assert.Equal(2, log["clicks"]["rows"].Count());
        }
        finally
        {
            Updater.Live = false;
            World.Home();
        }
    }
}

public class GuestTests
{
    public GuestTests() => World.Up();

    const ulong LobbyId = 906, Host = 670;

    /// <summary>
    /// The lobby is owned by Host, who has the mod; the own user is player 1, a guest.
    /// </summary>
    static void Guest()
    {
        MainMenu.Lobby(LobbyId, Host);
        MainMenu.Player(0, Host, "Hal");
        MainMenu.Player(1, Steamworks.SteamUser.Me, "Ann");
        Steamworks.SteamMatchmaking.SetMemberData(LobbyId, Host, "brarafen_t_mod", TournamentPlugin.Version);
    }

    // The host's own plugin writes the lobby data; a moment passes and the guest ticks.
    static void HostWrites(string key, string value)
    {
        // Writes straight into the lobby data, then a second and two frames let the guest's plugin
        // read it.
        Steamworks.SteamMatchmaking.Lobbies[LobbyId].Data[key] = value;
        Time.Pass(1);
        World.Frames(2);
    }

    static TMPro.TMP_Text Label(string text) => World.Shown(text).FirstOrDefault();

    [Fact]
    public void SpectatorBoxListsTheSlotsJoinsAndSavesItsSpotWhenDragged()
    {
        var spot = TournamentPlugin.SpectatorBox.Value;
        Guest();
        try
        {
            // Two slots give two "open" labels in the spectator box.
            HostWrites("brarafen_t_slots", "2");
            Assert.Equal(2, World.Shown("open").Count());
            // Clicking join writes a seat request ending in ":spec" into the own member data.
            UnityEngine.EventSystems.EventSystem.Click(Label("join").gameObject);
            Assert.EndsWith(":spec", Steamworks.SteamMatchmaking.Lobbies[LobbyId].MemberData[Steamworks.SteamUser.Me]["brarafen_t_seat"]);
            // Once the host lists the own id as a spectator, the box offers "leave" and shows the
            // own name.
            HostWrites("brarafen_t_spec", Steamworks.SteamUser.Me.ToString());
            Assert.NotNull(Label("leave"));
            Assert.NotNull(Label("Ann"));

            // The saved spot keeps x and stores y as the negative of the anchored y. A drag of
            // (100, -50) from (20, -30) saves (120, 80).
            var box = (RectTransform)Label("spectators").transform.parent;
            var before = box.anchoredPosition;
            foreach (var _ in UnityEngine.EventSystems.EventSystem.Drag(box.gameObject, new Vector2(100, -50))) World.Frames(1);
            Assert.Equal(new Vector2(before.x + 100, 50 - before.y), TournamentPlugin.SpectatorBox.Value);
        }
        finally
        {
            // Puts the saved box spot back.
            TournamentPlugin.SpectatorBox.Value = spot;
            World.Home();
        }
    }

    [Fact]
    public void TurnNoticePopsUpOnlyWhileThePanelIsClosedAndOpenOpensIt()
    {
        // OUT and ME are replaced to fill the banned list and the second captain's id.
        const string round = "{\"s\":1,\"per\":1,\"pool\":[\"Castle\",\"Dock\",\"Mill\"],\"out\":[OUT],\"caps\":[\"670\",\"ME\"],\"names\":[\"Hal\",\"Ann\"]}";
        var me = Steamworks.SteamUser.Me.ToString();
        Guest();
        try
        {
            // A new round with nothing banned opens the panel; it is closed so the next check can
            // see the notice.
            HostWrites("brarafen_t_ban", round.Replace("OUT", "").Replace("ME", me));
            Assert.True(Panel.IsOpen);
            Panel.Toggle();
            // After one ban it is the own user's turn, and with the panel closed the notice pops
            // up; its open button opens the panel and removes the notice.
            HostWrites("brarafen_t_ban", round.Replace("OUT", "\"Castle\"").Replace("ME", me));
            Assert.NotNull(Label("your turn to ban"));
            UnityEngine.EventSystems.EventSystem.Click(Label("open").gameObject);
            World.Frames(2);
            Assert.True(Panel.IsOpen);
            Assert.Null(Label("your turn to ban"));
        }
        finally
        {
            if (Panel.IsOpen) Panel.Toggle();
            World.Home();
        }
    }
}

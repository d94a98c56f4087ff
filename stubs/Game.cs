// Stand-in for the game's own classes (Assembly-CSharp): the managers, the lobby, players and the
// menus, with the fields and methods the plugin reads, calls and patches. Each method does the
// plain work its name says, so the patched ones run as the game's would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Object;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// Most managers here keep their state in public fields and a static Instance that Awake sets, and
/// many methods only record a call as a list entry or a counter. MainMenu.Create must run first,
/// because Lobby and Player reach the managers through those Instance fields. Lobby then seats this
/// client, Player adds a seat that UpdatePlayerList turns into list rows, Body gives a player a
/// match body, and Leave clears the players and the lobby again.
/// </summary>
public class PauseManager : MonoBehaviour
{
    public static PauseManager Instance;
    public bool pause, chatting, inMainMenu = true, gamepad;
    public string InteractPromptLetter = "E";
    public GameObject minimalistUi;
    public string genericMenuClip = "generic", pressMenuClip = "press";
    public readonly List<string> Played = new List<string>();
    public void PlayMenuClip(string clip) => Played.Add(clip);
    public readonly List<string> Log = new List<string>();
    public float roundDelay;
    void Awake() => Instance = this;
    public void StartGameSteam() { inMainMenu = false; SceneMotor.Instance?.ServerStartGameScene(); }
    public void WriteLog(string line) { Log.Add(line); System.Console.WriteLine("game log: " + line); }
    public void StartRoundDelay(float t) => roundDelay = t;
    // Esc opens and closes the pause menu.
    public void Menu() => pause = !pause;
    void Update() { if (Input.GetKeyDown(KeyCode.Escape)) Menu(); }
}

public class WindowPositionTween : MonoBehaviour { public Vector2 Offset; void Update() { if (Input.GetKeyDown(KeyCode.Escape)) Offset = Vector2.zero; } }

public class Settings : MonoBehaviour
{
    public static Settings Instance;
    public GameObject localPlayer;
    public bool invertMouseX, invertMouseY, toggleTwoAxis;
    public float normalFovValue = 90, mouseSensitivity = 2, horizontalSensitivity = 2, verticalSensitivity = 2;
    public int roundsWon, roundsLost;
    public readonly List<bool> Maps = new List<bool>();
    void Awake() => Instance = this;
    public void RecordAchievementMap(bool won) => Maps.Add(won);
    public void IncreaseRoundsWon() => roundsWon++;
    public void IncreaseRoundsLost() => roundsLost++;
}

public class SaveLoadSystem : MonoBehaviour { public static SaveLoadSystem Instance; public int Saves; void Awake() => Instance = this; public void Save() => Saves++; }
public static class OutlineHandler { public static float OutlineWidthMultiplier = 1; }
public class HatPosition : MonoBehaviour { }
public class SpawnPoint : MonoBehaviour { }

public class SteamLobby : MonoBehaviour
{
    public static SteamLobby Instance;
    public ulong CurrentLobbyID;
    public bool inSteamLobby, AllReady;
    public int maxPlayers = 4;
    public List<NetworkObject> players = new List<NetworkObject>();
    public Toggle friendlyFireToggle, enemyOutlineToggle;
    private FishySteamworks.FishySteamworks _fishySteamworks;
    public readonly List<ulong> Bans = new List<ulong>();
    public int HostKicks;
    void Awake() => Instance = this;
    public void AddLobbyBan(ulong steam) => Bans.Add(steam);
    public void RecordHostKick() => HostKicks++;
    // A member past the lobby's seats leaves it.
    public void KickSelf() { inSteamLobby = false; CurrentLobbyID = 0; }
}

public class ClientInstance : NetworkBehaviour
{
    public static Dictionary<int, ClientInstance> playerInstances = new Dictionary<int, ClientInstance>();
    public static ClientInstance Instance;
    public ulong PlayerSteamID;
    public int PlayerId;
    public string PlayerName = "";
    public bool Ready, nonSteamworksTransport;
    public int LobbySize;
    public void ServerSetPlayerReadyState(bool ready) { Ready = ready; LobbyController.Instance?.UpdatePlayerList(); }
    // The host gives a joiner the first free seat.
    public void SetSyncValues(NetworkObject newPlayer)
    {
        int slot = 0;
        while (playerInstances.ContainsKey(slot)) slot++;
        ulong.TryParse(newPlayer.Owner.GetAddress(), out var steam);
        AddNewPlayer(newPlayer.Owner, newPlayer, slot, steam);
        UpdateOnClients(SteamLobby.Instance != null ? SteamLobby.Instance.maxPlayers : 4);
        RunIntoLobby(slot);
        InitiateClient(newPlayer.Owner, slot);
    }
    public void AddNewPlayer(NetworkConnection conn, NetworkObject newPlayer, int id, ulong steam)
    {
        var c = newPlayer.GetComponent<ClientInstance>() ?? newPlayer.gameObject.AddComponent<ClientInstance>();
        c.Owner = conn; c.PlayerId = id; c.PlayerSteamID = steam;
        c.PlayerName = SteamFriends.GetFriendPersonaName(new CSteamID(steam));
        playerInstances[id] = c;
        SteamLobby.Instance?.players.Add(newPlayer);
    }
    public void UpdateOnClients(int size) => LobbySize = size;
    void RunIntoLobby(int id) => RpcLogic___RunIntoLobby_3316948804(id);
    void InitiateClient(NetworkConnection conn, int id) => LobbyController.Instance?.UpdatePlayerList();
    public int Previewed = -1;
    void RpcLogic___RunIntoLobby_3316948804(int id) => Previewed = id;
    void RpcLogic___MenuAnimationObservers_1692629761(int id) => Previewed = id;
    void RpcLogic___DressAboubiObservers_2497120398(int id) => Previewed = id;
}

public class PlayerListItem : MonoBehaviour
{
    public ulong PlayerSteamID;
    public int PlayerIdNumber;
    public string PlayerName = "";
    TMP_Dropdown teamIdDropdown;
    // The team dropdown lists the lobby's four teams, "team 1" first; picking one puts the player
    // on it, in team play.
    void Awake()
    {
        teamIdDropdown = gameObject.AddComponent<TMP_Dropdown>();
        for (int t = 0; t < 4; t++) teamIdDropdown.options.Add(new TMP_Dropdown.OptionData("team " + (t + 1)));
        teamIdDropdown.onValueChanged.AddListener(t => { ScoreManager.Instance.SetTeam(PlayerIdNumber, t); GameManager.Instance.playingTeams = true; });
    }
    void Start() { int t = ScoreManager.Instance.GetTeamId(PlayerIdNumber); if (t < teamIdDropdown.options.Count) teamIdDropdown.SetValueWithoutNotify(t); }
    // The row sits at its seat: seat 0 at the host's anchor, seat N at client anchor N-1, in the
    // list or the tab view.
    void Update()
    {
        var lc = LobbyController.Instance;
        bool tab = transform.parent.name == "-- TAB SCREEN --";
        transform.position = (PlayerIdNumber == 0 ? tab ? lc.tabhostPosition : lc.hostPosition
            : (tab ? lc.tabclientPosition : lc.clientPosition)[PlayerIdNumber - 1]).position;
    }
}

public class PlayerListItems { public PlayerListItem PlayerListItem, PlayerListItemTab; }

public class AboubiPreviewLobby : MonoBehaviour
{
    public GameObject previewObject;
    public Transform parentObj;
    Vector3 initialPosition;
    bool isRunning;
}

public class LobbyController : MonoBehaviour
{
    public static LobbyController Instance;
    public AboubiPreviewLobby[] previews = new AboubiPreviewLobby[0];
    public ClientInstance LocalPlayerController;
    public GameObject PlayerListViewContent;
    public Dictionary<ulong, PlayerListItems> Steamidtolistiem = new Dictionary<ulong, PlayerListItems>();
    public Transform[] clientPosition = new Transform[0], tabclientPosition = new Transform[0];
    internal Transform hostPosition, tabhostPosition;
    Button StartGameButton;
    void Awake() => Instance = this;
    // Each player has a row in the list and one in the tab view, and loses both on leaving. The
    // start button is on once every member is ready.
    public void UpdatePlayerList()
    {
        var all = ClientInstance.playerInstances.Values.Where(c => c != null).ToList();
        foreach (var c in all.Where(c => !Steamidtolistiem.ContainsKey(c.PlayerSteamID)))
            Steamidtolistiem[c.PlayerSteamID] = new PlayerListItems { PlayerListItem = Row(c, PlayerListViewContent.transform), PlayerListItemTab = Row(c, tabhostPosition.parent) };
        foreach (var gone in Steamidtolistiem.Where(kv => !all.Any(c => c.PlayerSteamID == kv.Key)).ToList())
        {
            Destroy(gone.Value.PlayerListItem.gameObject);
            Destroy(gone.Value.PlayerListItemTab.gameObject);
            Steamidtolistiem.Remove(gone.Key);
        }
        if (SteamLobby.Instance != null) SteamLobby.Instance.AllReady = all.Count > 0 && all.All(c => c.Ready);
        if (StartGameButton != null) StartGameButton.interactable = SteamLobby.Instance != null && SteamLobby.Instance.AllReady;
    }
    public void ReadyPlayer() { if (LocalPlayerController != null) LocalPlayerController.ServerSetPlayerReadyState(!LocalPlayerController.Ready); }
    static PlayerListItem Row(ClientInstance c, Transform parent)
    {
        var row = new GameObject("row " + c.PlayerName).AddComponent<PlayerListItem>();
        row.PlayerSteamID = c.PlayerSteamID; row.PlayerIdNumber = c.PlayerId; row.PlayerName = c.PlayerName;
        row.transform.SetParent(parent);
        return row;
    }
}

public class MapsManager : MonoBehaviour
{
    public class Playlist { public string Name; public string[] Maps; }
    public static MapsManager Instance;
    // The player's own playlist, picked, and the game's maps.
    public List<Playlist> Playlists = new List<Playlist> { new Playlist { Name = "my maps", Maps = new[] { "Castle", "Dock", "Mill" } } };
    public int activePlaylistIndex = 0;
    public Dictionary<string, int> allMapsDict = new Dictionary<string, int> { ["Castle"] = 0, ["Dock"] = 1, ["Mill"] = 2, ["Tower"] = 3 };
    public int Saves;
    void Awake() => Instance = this;
    void Start() => SetActivePlaylist(activePlaylistIndex);
    public void AddPlaylistWithoutUpdate(string[] maps, string name) => Playlists.Add(new Playlist { Name = name, Maps = maps });
    // The picked playlist's maps become the ones played.
    public void SetActivePlaylist(int i)
    {
        activePlaylistIndex = i;
        if (i >= 0 && SceneMotor.Instance != null) MapSelection.Instance?.LoadScenes(Playlists[i].Maps);
    }
    public void UpdatePlaylists(bool save) => Saves++;
}

public class MapSelection : MonoBehaviour
{
    public static MapSelection Instance;
    void Awake() => Instance = this;
    public void LoadScenes(string[] maps) { var m = SceneMotor.Instance.PlayListMaps; m.Clear(); m.AddRange(maps); }
    public void SelectAll() => LoadScenes(MapsManager.Instance.allMapsDict.Keys.ToArray());
}

public class WeaponRemapPreset { public string Name; public Dictionary<string, string> Maps = new Dictionary<string, string>(); }

public class WeaponRemapper : MonoBehaviour
{
    public static WeaponRemapPreset SelectedPreset;
    List<WeaponRemapPreset> _weaponRemaps = new List<WeaponRemapPreset>();
    public int Saves;
    public void AddPreset(WeaponRemapPreset p) => _weaponRemaps.Add(p);
    public void TriggerSave() => Saves++;
}

public class SceneMotor : NetworkBehaviour
{
    public static SceneMotor Instance;
    public List<string> PlayListMaps = new List<string>();
    public Queue<string> PlayListMapsQueue = new Queue<string>();
    public int roundAmount = 3;
    public bool inLoadingScreen, testMap;
    public GameObject _loaderCanvas;
    TMP_Dropdown roundAmountDropdown;
    public string Refused;
    void Awake() => Instance = this;
    public void Shuffle(List<string> maps)
    {
        for (int i = maps.Count - 1; i > 0; i--) { int j = UnityEngine.Random.Range(0, i + 1); (maps[i], maps[j]) = (maps[j], maps[i]); }
    }
    public void CmdChangeRoundAmount() { roundAmount = roundAmount % 6 + 1; if (roundAmountDropdown != null) roundAmountDropdown.value = roundAmount - 1; }
    // Starts only with more than one team, then plays the pool's maps in a shuffled order.
    public void ServerStartGameScene()
    {
        bool teams = GameManager.Instance != null && GameManager.Instance.GetConnectedTeams().Length > 1;
        var maps = new List<string>(Instance.PlayListMaps);
        if (!teams) { Refused = "needs two teams"; return; }
        Refused = null;
        Shuffle(maps);
        PlayListMapsQueue.Clear();
        foreach (var m in maps) PlayListMapsQueue.Enqueue(m);
        NextMap();
    }
    public void ServerRestartGameScene() => ServerStartGameScene();
    public void NextMap()
    {
        if (PlayListMapsQueue.Count == 0) return;
        if (PauseManager.Instance != null) PauseManager.Instance.inMainMenu = false;
        UnityEngine.SceneManagement.SceneManager.Load(PlayListMapsQueue.Dequeue());
    }
}

public class ScoreManager : NetworkBehaviour
{
    public static ScoreManager Instance;
    public Dictionary<int, int> PlayerIdToTeamId = new Dictionary<int, int>();
    public Dictionary<int, List<int>> TeamIdToPlayerIds = new Dictionary<int, List<int>>();
    public Dictionary<int, int> Points = new Dictionary<int, int>();
    public int RoundScoreRequiredToWin = 3, TakeIndex;
    void Awake() => Instance = this;
    public void SetTeam(int playerId, int team)
    {
        foreach (var l in TeamIdToPlayerIds.Values) l.Remove(playerId);
        PlayerIdToTeamId[playerId] = team;
        if (!TeamIdToPlayerIds.TryGetValue(team, out var list)) TeamIdToPlayerIds[team] = list = new List<int>();
        list.Add(playerId);
    }
    public int GetTeamId(int playerId) => PlayerIdToTeamId.TryGetValue(playerId, out var t) ? t : playerId;
    public List<int> GetPlayerIdsForTeam(int teamId) =>
        TeamIdToPlayerIds.TryGetValue(teamId, out var l) ? new List<int>(l) : PlayerIdToTeamId.ContainsKey(teamId) ? new List<int>() : new List<int> { teamId };
    public int GetPoints(int teamId) => Points.TryGetValue(teamId, out var p) ? p : 0;
    public int sync___get_value_TakeIndex() => TakeIndex;
}

public class GameManager : NetworkBehaviour
{
    public static GameManager Instance;
    public List<int> alivePlayers = new List<int>();
    public bool hasSetStartTime;
    public float timeTillStart = 3;
    public HashSet<NetworkConnection> NetworkConnectionsReady = new HashSet<NetworkConnection>();
    public HashSet<NetworkConnection> ConnectionsToStartGame = new HashSet<NetworkConnection>();
    internal bool playingTeams;
    public int[] AliveTeams = new int[0];
    void Awake() => Instance = this;
    public int[] GetAliveTeams() => AliveTeams = alivePlayers.Select(p => ScoreManager.Instance.GetTeamId(p)).Distinct().ToArray();
    public int[] GetConnectedTeams() =>
        ClientInstance.playerInstances.Values.Where(c => c != null).Select(c => ScoreManager.Instance.GetTeamId(c.PlayerId)).Distinct().ToArray();
    public void CmdKickPlayer(NetworkConnection conn, string reason) { conn.Told.Add(reason); conn.Disconnect(true); System.Console.WriteLine("kick " + conn.GetAddress() + ": " + reason); }
    public void SetStartTime(float t) => RpcLogic___SetStartTime_431000436(t);
    void RpcLogic___SetStartTime_431000436(float t) { timeTillStart = t; hasSetStartTime = true; }
    // A team takes the round, or those named draw.
    public void RpcLogic___AchievementTakeResult_451821701(int winningTeamId, int[] drawPlayers)
    {
        if (winningTeamId >= 0) ScoreManager.Instance.Points[winningTeamId] = ScoreManager.Instance.GetPoints(winningTeamId) + 1;
    }
}

public class PlayerManager : NetworkBehaviour
{
    ClientInstance ClientScript;
    SpawnPoint[] CurrentSpawnPoints, SpawnPoint1v1 = new SpawnPoint[0], SpawnPoint4v4 = new SpawnPoint[0];
    public GameObject Spawned;
    void Awake() => ClientScript = GetComponent<ClientInstance>();
    public void SetActiveSpawnPoints() => CurrentSpawnPoints = ClientInstance.playerInstances.Count > 2 && SpawnPoint4v4.Length > 0 ? SpawnPoint4v4 : SpawnPoint1v1;
    public void SpawnPlayer(int suitIndex, int cigIndex)
    {
        SetActiveSpawnPoints();
        var p = CurrentSpawnPoints.Length > 0 ? CurrentSpawnPoints[ClientScript.PlayerId % CurrentSpawnPoints.Length].transform : null;
        SpawnPlayer(suitIndex, cigIndex, p != null ? p.position : Vector3.zero, p != null ? p.rotation : Quaternion.identity);
    }
    public void SpawnPlayer(int suitIndex, int cigIndex, Vector3 position, Quaternion rotation)
    {
        Spawned = MainMenu.Body(ClientScript).gameObject;
        Spawned.transform.position = position;
        Spawned.transform.rotation = rotation;
    }
}

public class PlayerValues : NetworkBehaviour
{
    public ClientInstance playerClient;
    public ClientInstance sync___get_value_playerClient() => playerClient;
}

public class PlayerHealth : NetworkBehaviour
{
    public float health = 4;
    public bool isKilled;
    public Transform killer;
    public Transform sync___get_value_killer() => killer;
    public void sync___set_value_health(float value, bool asServer) { health = value; if (value <= 0) isKilled = true; }
}

public class PlayerSetup : NetworkBehaviour
{
    GameObject[] gameObjectsToDisableForMe = new GameObject[0];
    public int Dress = -1;
    void RpcLogic___ChangeDress_1876325648(int dress) => Dress = dress;
}

public class FirstPersonController : NetworkBehaviour
{
    public float rotationX, lookSpeedX = 2, lookSpeedY = 2, lookSpeedAim = 1, lookSpeedAimNoScope = 1.5f;
    public Camera playerCamera;
    // The mouse turns the body (yaw) and the camera (pitch).
    void HandleMouseLook()
    {
        var d = Mouse.current.delta.ReadValue();
        rotationX = Mathf.Clamp(rotationX - d.y * lookSpeedY * 0.1f, -89, 89);
        transform.rotation = Quaternion.Euler(0, transform.eulerAngles.y + d.x * lookSpeedX * 0.1f, 0);
    }
    void Update() { if (IsOwner) HandleMouseLook(); }
    public void Teleport(Vector3 position, Quaternion rotation) { transform.position = position; transform.rotation = rotation; }
}

public class WeaponBehaviour { public string weaponName; }

public class Weapon : NetworkBehaviour
{
    public FirstPersonController playerController;
    public WeaponBehaviour behaviour = new WeaponBehaviour();
    public int currentAmmo = 10;
    public void Fire() => currentAmmo--;
    public virtual void GiveDamage(float damageToGive, PlayerHealth enemyHealth, string name) =>
        enemyHealth.sync___set_value_health(enemyHealth.health - damageToGive, true);
}
public class Gun : Weapon
{
    public override void GiveDamage(float damageToGive, PlayerHealth enemyHealth, string name) => base.GiveDamage(damageToGive, enemyHealth, name);
}

public class KillCam : MonoBehaviour
{
    TextMeshProUGUI switchCamText, playerNameText, playerHpText;
    public InputAction interact = new InputAction { Key = KeyCode.E }, move = new InputAction(), run = new InputAction();
    public bool Ran;
    void Awake()
    {
        var ui = new GameObject("kill cam").AddComponent<Canvas>().transform;
        ui.SetParent(transform);
        switchCamText = new GameObject("switch").AddComponent<TextMeshProUGUI>();
        playerNameText = new GameObject("name").AddComponent<TextMeshProUGUI>();
        playerHpText = new GameObject("hp").AddComponent<TextMeshProUGUI>();
        foreach (var t in new[] { switchCamText, playerNameText, playerHpText }) t.transform.SetParent(ui);
    }
    void Update() => Ran = true;
}

public class RoundManager : NetworkBehaviour
{
    public int[] scores = new int[4];
    public string[] names = new string[4];
    public IEnumerator InterfaceSetupCoroutine;
    TMP_Text winText;
    public string Shown;
    // The round screen: who leads it, and whether it shows a win.
    public void NextRoundCall(int playerId, bool won, int winningTeamId)
    {
        InterfaceSetupCoroutine = InterfaceSetup(playerId, won, winningTeamId);
        StartCoroutine(InterfaceSetupCoroutine);
    }
    IEnumerator InterfaceSetup(int lead, bool won, int winningTeamId)
    {
        Shown = (won ? "won" : "lost") + " led by " + lead + ": " + string.Join(",", ClientInstance.playerInstances.Keys.OrderBy(k => k));
        yield return null;
    }
}

public class MatchPoitnsHUD : MonoBehaviour
{
    MeshRenderer primaryPointMesh;
    MeshRenderer[] secondaryPointObjects = new MeshRenderer[0];
    TMP_Text[] pointsTexts = new TMP_Text[0];
    public readonly List<string> Drawn = new List<string>();
    public void UpdateVisuals(int winnerTeamId, Dictionary<int, int> roundScores) =>
        Drawn.Add("won by " + winnerTeamId + ": " + string.Join(",", roundScores.Select(kv => kv.Key + "=" + kv.Value)));
    public void UpdateVisuals(int slot, int score, bool won, Material[] mats) => Drawn.Add(slot + ":" + score + (won ? " won" : ""));
}

public class VictoryMenuUI : MonoBehaviour
{
    TMP_Text victoryDefeatText;
    void Start() { if (victoryDefeatText != null) victoryDefeatText.text = "Victory"; }
}

public class VictoryMenu : MonoBehaviour
{
    List<ulong> playersThatCanRequestARestart = new List<ulong>();
    void Start() { foreach (var c in ClientInstance.playerInstances.Values) if (c != null) playersThatCanRequestARestart.Add(c.PlayerSteamID); }
}

// The main menu as the game starts it: one object holding the managers. The other members put
// this client where the game would: in a Steam lobby, with players, in a match, and back.
public static class MainMenu
{
    public static GameObject Create()
    {
        var game = new GameObject("game");
        foreach (var t in new[] { typeof(PauseManager), typeof(Settings), typeof(SteamLobby), typeof(MapsManager),
                     typeof(MapSelection), typeof(SceneMotor), typeof(ScoreManager), typeof(GameManager), typeof(WeaponRemapper) })
            game.AddComponent(t);
        return game;
    }

    // This client joins Steam lobby `id`, hosted by `owner` (this client when it is SteamUser.Me).
    public static void Lobby(ulong id, ulong owner)
    {
        SteamMatchmaking.Lobbies[id] = new SteamMatchmaking.Lobby { Owner = owner };
        SteamMatchmaking.Join(id, owner);
        SteamMatchmaking.Join(id, SteamUser.Me);
        SteamLobby.Instance.inSteamLobby = true;
        SteamLobby.Instance.CurrentLobbyID = id;
        FishNet.InstanceFinder.IsServer = owner == SteamUser.Me;
        var menu = new GameObject("lobby menu").AddComponent<LobbyController>();
        menu.PlayerListViewContent = new GameObject("player list");
        menu.PlayerListViewContent.transform.SetParent(menu.transform);
        // The host's anchor and three client anchors in the list and in the tab view, and a
        // character preview at each of the four seats.
        var tab = new GameObject("-- TAB SCREEN --").transform;
        tab.SetParent(menu.transform);
        Transform Spot(string name, Transform parent, Vector3 at)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent);
            t.position = at;
            return t;
        }
        menu.hostPosition = Spot("host", menu.PlayerListViewContent.transform, new Vector3(-600, 300, 0));
        menu.tabhostPosition = Spot("host", tab, new Vector3(0, 300, 0));
        menu.clientPosition = Enumerable.Range(1, 3).Select(i => Spot("client " + i, menu.PlayerListViewContent.transform, new Vector3(-600, 300 - 60 * i, 0))).ToArray();
        menu.tabclientPosition = Enumerable.Range(1, 3).Select(i => Spot("client " + i, tab, new Vector3(0, 300 - 60 * i, 0))).ToArray();
        menu.previews = Enumerable.Range(0, 4).Select(i =>
        {
            var p = new GameObject("preview " + i).AddComponent<AboubiPreviewLobby>();
            p.transform.SetParent(menu.transform);
            p.parentObj = Spot("seat " + i, menu.transform, new Vector3(2 * i - 3, 0, 5));
            p.transform.position = p.parentObj.position;
            p.previewObject = new GameObject("aboubi");
            p.previewObject.transform.SetParent(p.transform);
            return p;
        }).ToArray();
    }

    // A player's row in the lobby: the network object and client instance the game spawns.
    public static ClientInstance Player(int id, ulong steam, string name)
    {
        var o = new GameObject("player " + id).AddComponent<NetworkObject>();
        o.Owner = new NetworkConnection { Address = steam.ToString() };
        var c = o.gameObject.AddComponent<ClientInstance>();
        c.Owner = o.Owner; c.PlayerId = id; c.PlayerSteamID = steam; c.PlayerName = name;
        SteamFriends.Names[steam] = name;
        ClientInstance.playerInstances[id] = c;
        SteamLobby.Instance.players.Add(o);
        if (steam == SteamUser.Me && LobbyController.Instance != null) LobbyController.Instance.LocalPlayerController = c;
        LobbyController.Instance?.UpdatePlayerList();
        return c;
    }

    // A player's body in a match: health, values, and a controller with a gun, owned when it is
    // this client's.
    public static PlayerHealth Body(ClientInstance c)
    {
        var body = new GameObject("body " + c.PlayerId);
        body.AddComponent<PlayerValues>().playerClient = c;
        var me = body.AddComponent<FirstPersonController>();
        me.IsOwner = c.PlayerSteamID == SteamUser.Me;
        var gun = new GameObject("gun").AddComponent<Gun>();
        gun.transform.SetParent(body.transform);
        gun.playerController = me;
        return body.AddComponent<PlayerHealth>();
    }

    // Out of the lobby and any match, back in the main menu.
    public static void Leave()
    {
        foreach (var b in UnityEngine.Object.FindObjectsOfType<PlayerHealth>()) UnityEngine.Object.Destroy(b.gameObject);
        foreach (var o in SteamLobby.Instance.players) if (o != null) UnityEngine.Object.Destroy(o.gameObject);
        SteamLobby.Instance.players.Clear();
        ClientInstance.playerInstances.Clear();
        if (LobbyController.Instance != null) UnityEngine.Object.Destroy(LobbyController.Instance.gameObject);
        SteamLobby.Instance.inSteamLobby = false;
        SteamLobby.Instance.CurrentLobbyID = 0;
        FishNet.InstanceFinder.IsServer = false;
        PauseManager.Instance.inMainMenu = true;
        UnityEngine.SceneManagement.SceneManager.Load("MainMenu");
    }
}

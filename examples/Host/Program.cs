// Example host: does the game's part for the plugin. It builds the main menu's managers, loads
// the plugin as BepInEx would (config under the given folder), then runs a step file, one step a
// line (the README lists them), and prints what the plugin drew as text.
// Usage: Host <config dir> <steps> [--modmenu]
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using StraftatTournaments;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Steamworks;

static class Host
{
    /// <summary>
    /// LobbyId is the one lobby every step and Print use, through
    /// SteamMatchmaking.Lobbies[LobbyId]. HostSteam is the Steam id that "lobby guest" gives to the
    /// lobby owner and to the player in seat 0.
    /// </summary>
    const ulong LobbyId = 1000, HostSteam = 76561198000000002;
    /// <summary>
    /// This is the local player's body, set only by "spawn". The "fire" and "hit" steps dereference
    /// it, so they need an earlier spawn that gave this client a body.
    /// </summary>
    static PlayerHealth _me;

    static void Main(string[] args)
    {
        // This must be set before the plugin is created, because the BaseUnityPlugin constructor
        // opens its .cfg file under Paths.ConfigPath. With no arguments, a folder under the system
        // temp path is used.
        Paths.ConfigPath = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "straftat-config");
        // This puts an empty PluginInfo under that GUID in Chainloader.PluginInfos before the
        // plugin exists, so any lookup of that GUID in the loaded-plugin list finds it.
        if (args.Contains("--modmenu"))
            Chainloader.PluginInfos["kestrel.straftat.modmenu"] = new PluginInfo();
        MainMenu.Create();
        new GameObject("plugin").AddComponent<TournamentPlugin>();
        // With no step file, the host runs ten frames and prints once.
        var lines = args.Length > 1 ? File.ReadAllLines(args[1]) : new[] { "frames 10", "print" };
        foreach (var raw in lines)
        {
            // Splitting into at most two parts gives the step name and one argument string. For
            // example, "drag Map list 0 -40" becomes "drag" and "Map list 0 -40". Blank lines and
            // lines starting with # are skipped.
            var s = raw.Trim().Split(' ', 2);
            if (s[0] == "" || s[0].StartsWith("#")) continue;
            var arg = s.Length > 1 ? s[1] : "";
            Console.WriteLine("> " + raw.Trim());
            switch (s[0])
            {
                case "frames": for (int i = 0; i < int.Parse(arg); i++) Engine.Frame(); break;
                case "wait": Wait(float.Parse(arg)); break;
                // Each input step is followed by exactly one frame, so the change is processed
                // before the next step. "release" mirrors this.
                case "press": Input.Press(Enum.Parse<KeyCode>(arg)); Engine.Frame(); break;
                case "release": Input.Release(Enum.Parse<KeyCode>(arg)); Engine.Frame(); break;
                // Only the chatting flag changes here, and no frame runs. A later step or "frames"
                // lets the code see it.
                case "chat": PauseManager.Instance.chatting = arg == "on"; break;
                // The first word is the button index. Any argument not ending in "down" releases
                // the button, so "mouse 1 up" and "mouse 1" both release button 1.
                case "mouse": Mouse.current.Press(int.Parse(arg.Split(' ')[0]), arg.EndsWith("down")); Engine.Frame(); break;
                // The two numbers are the mouse delta x and y, applied over one frame.
                case "move": var xy = arg.Split(' ').Select(float.Parse).ToArray(); Mouse.current.Move(new Vector2(xy[0], xy[1])); Engine.Frame(); break;
                case "click": EventSystem.Click(Find(arg)); Engine.Frame(); break;
                case "hover": EventSystem.Hover(Find(arg), true); Engine.Frame(); break;
                case "unhover": EventSystem.Hover(Find(arg), false); Engine.Frame(); break;
                // The last two words are the drag offset, and every word before them is rejoined
                // as the label, so labels with spaces and "#N" work. For example, "drag Map list
                // #2 0 -40" finds the second "Map list" and drags it by (0, -40).
                case "drag":
                    var d = arg.Split(' ');
                    var by = new Vector2(float.Parse(d[^2]), float.Parse(d[^1]));
                    // One frame runs for each item the drag sequence yields, so a long drag spans
                    // several frames.
                    foreach (var _ in EventSystem.Drag(Find(string.Join(" ", d[..^2])), by)) Engine.Frame();
                    break;
                case "lobby":
                    // For "guest", the lobby is owned by HostSteam: the Host takes seat 0 and this
                    // client seat 1. For any other argument, this client owns the lobby and sits
                    // at seat 0. MainMenu.Lobby sets IsServer from the owner, which also decides
                    // which path Member takes later.
                    MainMenu.Lobby(LobbyId, arg == "guest" ? HostSteam : SteamUser.Me);
                    if (arg == "guest") MainMenu.Player(0, HostSteam, "Host");
                    MainMenu.Player(arg == "guest" ? 1 : 0, SteamUser.Me, "You");
                    Engine.Frame();
                    break;
                // "lobbydata KEY" with no value stores an empty string, which Print leaves out of
                // the lobby line.
                case "lobbydata": var ld = arg.Split(' ', 2); SteamMatchmaking.Lobbies[LobbyId].Data[ld[0]] = ld.Length > 1 ? ld[1] : ""; Engine.Frame(); break;
                case "member": Member(arg.Split(' ')); Engine.Frame(); break;
                case "team":
                    // As picking "team N" in that player's dropdown on the lobby list.
                    var tm = arg.Split(' ');
                    // The step is "team STEAM N", with N counted from 1, so the dropdown index is
                    // N-1. The row must already exist for that Steam id, or the dictionary lookup
                    // throws.
                    LobbyController.Instance.Steamidtolistiem[ulong.Parse(tm[0])].PlayerListItem.GetComponent<TMPro.TMP_Dropdown>().value = int.Parse(tm[1]) - 1;
                    Engine.Frame();
                    break;
                // This marks every seated client ready. Each call refreshes the player list, so
                // the start button state follows.
                case "ready": foreach (var c in ClientInstance.playerInstances.Values) c.ServerSetPlayerReadyState(true); Engine.Frame(); break;
                case "spawn":
                    // Each client's PlayerManager spawns its body; one left without a body watches
                    // through the kill cam.
                    _me = null;
                    foreach (var c in ClientInstance.playerInstances.Values.ToList())
                    {
                        var pm = c.GetComponent<PlayerManager>() ?? c.gameObject.AddComponent<PlayerManager>();
                        // Spawned is cleared first, so a PlayerManager reused from an earlier
                        // spawn cannot leave an old body that would be taken as this client's.
                        pm.Spawned = null;
                        pm.SpawnPlayer(0, 0);
                        if (c.PlayerSteamID == SteamUser.Me && pm.Spawned != null) _me = pm.Spawned.GetComponent<PlayerHealth>();
                    }
                    // A kill cam is added only when no spawn gave this client a body.
                    if (_me == null) new GameObject("killcam").AddComponent<KillCam>();
                    Engine.Frame();
                    break;
                // The step is "fire N": one Fire and one frame per shot, using the first Gun under
                // this client's body.
                case "fire": for (int i = 0; i < int.Parse(arg); i++) { _me.GetComponentInChildren<Gun>().Fire(); Engine.Frame(); } break;
                case "hit":
                    var h = arg.Split(' ');
                    // The step is "hit STEAM DAMAGE [PART]". The target is the first body whose
                    // client has that Steam id, and First throws when none does. The killer is set
                    // to this client's body before the damage lands, and the part defaults to
                    // "Body".
                    var them = UnityEngine.Object.FindObjectsOfType<PlayerHealth>().First(p => p.GetComponent<PlayerValues>().playerClient.PlayerSteamID == ulong.Parse(h[0]));
                    them.killer = _me.transform;
                    _me.GetComponentInChildren<Gun>().GiveDamage(float.Parse(h[1]), them, h.Length > 2 ? h[2] : "Body");
                    Engine.Frame();
                    break;
                // This calls the RPC body directly with an empty draw list. The round stub then
                // adds a point to that team when its id is 0 or more.
                case "round": GameManager.Instance.RpcLogic___AchievementTakeResult_451821701(int.Parse(arg), new int[0]); Engine.Frame(); break;
                case "map":
                    // An existing RoundManager is reused, so repeated "map" steps act on one round
                    // screen.
                    var rounds = UnityEngine.Object.FindObjectOfType<RoundManager>() ?? new GameObject("rounds").AddComponent<RoundManager>();
                    var team = int.Parse(arg);
                    // The one number is both the leading player and the winning team, and only
                    // team 0 counts as a win. For example, "map 0" shows a win led by 0, and "map
                    // 2" shows a loss led by 2.
                    rounds.NextRoundCall(team, team == 0, team);
                    Engine.Frame();
                    Console.WriteLine("round screen: " + rounds.Shown);
                    break;
                case "victory": new GameObject("victory").AddComponent<VictoryMenuUI>(); Engine.Frame(); break;
                case "menu": MainMenu.Leave(); Engine.Frame(); break;
                case "print": Print(); break;
                // Unknown steps are reported and skipped, so the rest of the file still runs.
                default: Console.WriteLine("unknown step " + s[0]); break;
            }
        }
    }

    // S real seconds pass with frames running all along, about one every 1/30 s, each as long as
    // the real time since the last, as in the game.
    static void Wait(float secs)
    {
        // The stopwatch measures real time, so frame lengths follow how long each sleep and frame
        // actually took.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        for (double last = 0, now; last < secs; last = now)
        {
            System.Threading.Thread.Sleep(33);
            // Clamping to secs makes the frame deltas add up to exactly secs. For example, with
            // secs = 0.05, the first frame gets about 0.033 and the second gets the remaining
            // 0.017, after which last equals secs and the loop stops. With secs = 0, no frame
            // runs.
            now = Math.Min(clock.Elapsed.TotalSeconds, secs);
            Engine.Frame((float)(now - last));
        }
    }

    // Another member joins ("add STEAM NAME [VERSION]"), leaves ("remove STEAM") or sets their own
    // member data as their plugin would ("data STEAM KEY VALUE").
    static void Member(string[] a)
    {
        // All three forms carry the Steam id as their second word, so at least two words are
        // needed.
        var steam = ulong.Parse(a[1]);
        if (a[0] == "add")
        {
            SteamMatchmaking.Join(LobbyId, steam);
            // The version, when given, is stored as that member's data before they are seated, so
            // it is already set when the seat is made.
            if (a.Length > 3) SteamMatchmaking.SetMemberData(LobbyId, steam, "brarafen_t_mod", a[3]);
            SteamFriends.Names[steam] = a[2];
            // The host seats a joiner as the game does, through its own instance's SetSyncValues.
            if (FishNet.InstanceFinder.IsServer)
            {
                var o = new GameObject("player " + a[2]).AddComponent<FishNet.Object.NetworkObject>();
                o.Owner = new FishNet.Connection.NetworkConnection { Address = a[1] };
                ClientInstance.playerInstances.Values.First(c => c.PlayerSteamID == SteamUser.Me).SetSyncValues(o);
                return;
            }
            // As a guest, the joiner takes the lowest free player id. For example, with 0 and 1
            // taken, they get 2.
            int id = 0;
            while (ClientInstance.playerInstances.ContainsKey(id)) id++;
            MainMenu.Player(id, steam, a[2]);
        }
        else if (a[0] == "remove")
        {
            SteamMatchmaking.Leave(LobbyId, steam);
            // The matches are copied first because the loop removes from playerInstances. Every
            // instance with that Steam id is removed, and the list refresh then drops its rows.
            foreach (var c in ClientInstance.playerInstances.Values.Where(c => c.PlayerSteamID == steam).ToList())
            {
                ClientInstance.playerInstances.Remove(c.PlayerId);
                SteamLobby.Instance.players.Remove(c.NetworkObject);
                UnityEngine.Object.Destroy(c.gameObject);
            }
            LobbyController.Instance?.UpdatePlayerList();
        }
        else SteamMatchmaking.SetMemberData(LobbyId, steam, a[2], a.Length > 3 ? a[3] : "");
    }

    // The active button, toggle or text with this label (or object name), the Nth one shown for
    // "LABEL #N"; clicks go to its handler.
    static GameObject Find(string label)
    {
        // A trailing " #N" picks the Nth match: "Play #2" becomes label "Play" with n = 2.
        // Requiring at > 0 keeps a label that starts with " #" whole, and a suffix that is not a
        // number stays part of the label.
        int n = 1, at = label.LastIndexOf(" #");
        if (at > 0 && int.TryParse(label[(at + 2)..], out var nth)) { n = nth; label = label[..at]; }
        var all = UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.gameObject.activeInHierarchy);
        // Text is matched first, and the text's own object is returned, not its button. The name
        // fallback ignores N and takes the first active object with that name.
        var t = all.Where(t => t.GetComponent<TMPro.TMP_Text>()?.text == label).Skip(n - 1).FirstOrDefault() ?? all.FirstOrDefault(t => t.name == label);
        if (t == null) throw new Exception("nothing shown is labelled " + label);
        return t.gameObject;
    }

    // The renderer's stand-in: every active text and button, indented by depth, with where it is.
    static void Print()
    {
        Console.WriteLine("scene " + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name + (PauseManager.Instance.inMainMenu ? ", main menu" : ", in a match")
            + (PauseManager.Instance.pause ? ", paused" : ""));
        var mm = MapsManager.Instance;
        // The active playlist is marked with a leading *.
        Console.WriteLine("playlists " + string.Join(", ", mm.Playlists.Select((p, i) => (i == mm.activePlaylistIndex ? "*" : "") + Updater.Plain(p.Name))));
        Console.WriteLine("maps to play " + string.Join(", ", SceneMotor.Instance.PlayListMaps));
        Console.WriteLine("swapper " + (WeaponRemapper.SelectedPreset != null ? Updater.Plain(WeaponRemapper.SelectedPreset.Name) : "none"));
        // Lobby data and member data are printed only while this client is in the Steam lobby, and
        // empty values are left out.
        if (SteamMatchmaking.Lobbies.TryGetValue(LobbyId, out var l) && SteamLobby.Instance.inSteamLobby)
        {
            Console.WriteLine("lobby " + string.Join(", ", l.Data.Where(kv => kv.Value != "").Select(kv => kv.Key + "=" + kv.Value)));
            foreach (var m in l.MemberData) Console.WriteLine("member " + m.Key + ": " + string.Join(", ", m.Value.Where(kv => kv.Value != "").Select(kv => kv.Key + "=" + kv.Value)));
        }
        var lc = LobbyController.Instance;
        if (lc != null)
        {
            // Each lobby row and preview, by the anchor or seat it stands on.
            foreach (var row in lc.Steamidtolistiem.Values.SelectMany(r => new[] { r.PlayerListItem, r.PlayerListItemTab }))
            {
                var team = row.GetComponent<TMPro.TMP_Dropdown>();
                // A row is compared only with the anchors under its own parent, so list rows
                // report list anchors and tab rows report tab anchors.
                Console.WriteLine("row " + row.PlayerName + (row.transform.parent.name == "-- TAB SCREEN --" ? " (tab)" : "") + ", " + team.options[team.value].text + ": "
                    + Where(row.transform, row.transform.parent.Cast<Transform>().Where(a => a.GetComponent<PlayerListItem>() == null)));
            }
            for (int i = 0; i < lc.previews.Length; i++)
                Console.WriteLine("preview " + i + " (" + (ClientInstance.playerInstances.TryGetValue(i, out var c) ? c.PlayerName : "nobody") + "): "
                    + Where(lc.previews[i].transform, lc.previews.Select(p => p.parentObj).Where(s => s != null)));
        }
        // Every canvas is printed as its own tree, starting at depth 0.
        foreach (var g in UnityEngine.Object.FindObjectsOfType<Canvas>().Select(c => c.gameObject)) Tree(g.transform, 0);
        foreach (var d in GUI.Drawn) Console.WriteLine("gui " + d);
    }

    /// <summary>
    /// A zero scale prints as "hidden". Otherwise the result is the name of the first spot at the
    /// same position, or the raw position when none matches.
    /// </summary>
    static string Where(Transform t, System.Collections.Generic.IEnumerable<Transform> spots) =>
        t.localScale == Vector3.zero ? "hidden" : "at " + (spots.FirstOrDefault(s => s.position == t.position)?.name ?? t.position.ToString());

    static void Tree(Transform t, int depth)
    {
        // activeSelf stops at an inactive object, so its whole subtree is left out.
        if (!t.gameObject.activeSelf) return;
        var text = t.GetComponent<TMPro.TMP_Text>();
        var btn = t.GetComponent<UnityEngine.UI.Button>();
        // A button is printed with its label, which is then not printed again on its own.
        if (btn == null && text != null && t.parent.GetComponent<UnityEngine.UI.Button>() != null) text = null;
        else if (btn != null) text = t.GetComponentInChildren<TMPro.TMP_Text>();
        if (text != null || btn != null)
            Console.WriteLine(new string(' ', depth * 2) + (btn != null ? (btn.interactable ? "[button] " : "[greyed] ") : "") + (text != null ? text.text : t.name)
                + (t is RectTransform r ? " @" + r.anchoredPosition : ""));
        foreach (Transform c in t) Tree(c, depth + 1);
    }
}

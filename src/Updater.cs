using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace StraftatTournaments;

// The tournament's map pools. One page holds, for each pool (1v1 and 2v2), the
// stored playlist and swapper as share codes, plus the live flag and when it
// was updated. The pool's playlist and swapper are added to the game under a
// coloured "Straftat Tournaments: " name, picked when a match is set up, and
// what the player had picked before comes back afterwards.
internal static class Updater
{
    const string Url = "https://cymerio.com/api/tournament";
    // What the pool's playlist and swapper are named, so they can be told from
    // the player's own.
    internal const string Prefix = "Straftat Tournaments: ";
    const string OldPrefix = "tournament:"; // what they were named before, found again on updates
    const float Every = 5 * 60f; // seconds, how often the page is checked for a fresh result

    static readonly AccessTools.FieldRef<WeaponRemapper, List<WeaponRemapPreset>> Presets =
        AccessTools.FieldRefAccess<WeaponRemapper, List<WeaponRemapPreset>>("_weaponRemaps");

    internal static long Updated;      // the page's stamp when the last good result came in
    internal static string PlaylistCode = ""; // "" while the pool has no playlist
    internal static string SwapperCode = "";
    internal static string PlaylistName = "";
    internal static string Status = "checking cymerio.com"; // "up to date", or what went wrong
    internal static int PlaylistMaps;   // how many maps the pool holds, for the panel
    internal static string SwapperName = ""; // what the swapper was called, for the panel
    static bool _fetched;              // the server was reached at least once this run
    static bool _playlistPending;      // applied once there's a map list to use
    static bool _swapperPending;       // applied once the weapon remapper is on screen

    // Look for the weapon remapper once a second at most.
    static float _nextSwapperLook = 0f;

    // What was picked before ours ("" if nothing was), kept across a restart.
    static string _prevPlaylist = "";
    static string[] _prevMaps = new string[0];
    static bool _hasPrev;

    // Going back happens on a seen match ending, on leaving the lobby, or when
    // no match was started within a minute.
    static bool _pick; // the swapper is being picked for the player, not just updated
    static bool _held;         // the old playlist is away and comes back at a seen match end or a lobby left
    static bool _sawMatch;     // a match was seen being played while held
    static bool _startChecked; // the picker has been looked at once since launch
    static bool _swapBack;             // the previous swapper comes back once in the menu
    static bool _swapperRemembered;    // Hold took a note of the swapper picked before
    static float _heldAt;              // when the old playlist was put away
    static float _nextHoldLook;        // don't read the scene and the picker every frame

    // Live is the tournament flag from the server; Updated is the page's stamp.
    internal static bool Live;
    static string _prevSwapper = null;    // the name of the swapper that was picked before ours
    static JObject _last; // the last page, kept so switching between pools can re-read it

    // "Straftat Tournaments: " with every letter its own colour, going from
    // white on the left to light blue on the right, then the bare name.
    internal static string Named(string name)
    {
        var title = "Straftat Tournaments";
        var left = new Color32(255, 255, 255, 255);
        var right = new Color32(127, 212, 255, 255);
        var s = new StringBuilder();
        for (var i = 0; i < title.Length; i++)
            s.Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(
                    Color.Lerp(left, right, i / (title.Length - 1f))))
                .Append('>').Append(title[i]).Append("</color>");
        // Bare keeps a name that is already prefixed from getting the prefix twice.
        return s.Append(": ").Append(Bare(name)).ToString();
    }

    // The name without rich text and without our prefix or the old one, however
    // often and in whatever order they were put in front of it.
    internal static string Bare(string name)
    {
        var s = Plain(name);
        // Plain trims the whole string, so a name after the prefix that is empty would lose the
        // prefix's trailing space. The trimmed prefix still matches then.
        var self = Prefix.TrimEnd();
        while (true)
        {
            // For example, "tournament: Straftat Tournaments: Pool A" comes down to "Pool A".
            if (s.StartsWith(self, StringComparison.Ordinal)) s = s.Substring(self.Length).TrimStart();
            else if (s.StartsWith(OldPrefix, StringComparison.Ordinal)) s = s.Substring(OldPrefix.Length).TrimStart();
            else break;
        }
        return s;
    }

    // Whether a name, without its rich text, opens with our prefix or the old one.
    internal static bool IsOurs(string name)
    {
        if (name == null) return false;
        var s = Plain(name);
        return s.StartsWith(Prefix.TrimEnd(), StringComparison.Ordinal) ||
               s.StartsWith(OldPrefix,      StringComparison.Ordinal);
    }

    // The pool's name for display: the playlist's, else the swapper's, else the
    // name of our playlist already in the picker.
    internal static string PoolName
    {
        get
        {
            if (PlaylistName != "") return PlaylistName;
            if (SwapperName  != "") return SwapperName;  // a pool with only a swap table left
            var m = MapsManager.Instance;
            var ours = m != null && m.Playlists != null
                ? m.Playlists.Find(p => IsOurs(p.Name)) : null;
            if (ours == null) return "";                  // while the scene is still loading
            return Bare(ours.Name);
        }
    }

    // What was picked before the pool, kept in the config folder across a restart.
    static string CachePath => Path.Combine(Paths.ConfigPath, "brarafen.straftat.straftattournaments.json");
    // What the file was called before. A file left under the old name is one of
    // ours, so it's deleted when read.
    static string OldCachePath => Path.Combine(Paths.ConfigPath, "brarafen.straftat.tournament.json");

    // Reads what was picked before and starts checking the page.
    internal static void Start(MonoBehaviour host)
    {
        ReadCache();
        host.StartCoroutine(Loop());
    }

    // One request, then one every Every seconds, while in the main menu.
    static IEnumerator Loop()
    {
        while (true)
        {
            // Only fetch in the main menu, not while a match is being played.
            var pause = PauseManager.Instance;
            // No PauseManager yet counts as being in the menu.
            if (pause == null || pause.inMainMenu) yield return Fetch();
            // Real time, so the check isn't stalled when the time scale is 0.
            yield return new WaitForSecondsRealtime(Every);
        }
    }

    // Asks for the page once; a good answer goes to Take, a failure only sets Status.
    static IEnumerator Fetch()
    {
        using (var req = UnityWebRequest.Get(Url))
        {
            // Seconds. A timeout shows up as a result other than Success.
            req.timeout = 15;
            req.SetRequestHeader("User-Agent", "StraftatTournaments/1.5.1");
            yield return req.SendWebRequest();
            if (req.result != UnityWebRequest.Result.Success)
            {
                Status = "couldn't reach cymerio.com, try again later";
                yield break;
            }
            try
            {
                Take(JObject.Parse(req.downloadHandler.text));
            }
            catch (Exception e)
            {
                Status = "cymerio.com sent something unexpected";
                TournamentPlugin.Log.LogWarning(Prefix + e.Message);
            }
        }
    }

    // Remembers the swapper picked before and holds the old playlist aside until
    // the match is over or the lobby is left.
    static void Hold()
    {
        // Noted once per hold and cleared only in SwapperBack, so calling ApplyPool again never
        // replaces the player's swapper with ours. Ours is never noted as the one picked before.
        if (!_swapperRemembered)
        {
            _prevSwapper = WeaponRemapper.SelectedPreset != null && !IsOurs(WeaponRemapper.SelectedPreset.Name)
                ? WeaponRemapper.SelectedPreset.Name : null;
            _swapperRemembered = true;
        }
        _held = true;
        _sawMatch = false;
        _heldAt = Time.unscaledTime;
    }

    // While _held, watches for a match being played and one that's over, by
    // whether the game is in the menu or not.
    static void Holding()
    {
        if (Time.unscaledTime < _nextHoldLook) return;
        _nextHoldLook = Time.unscaledTime + 0.5f;
        var mm = MapsManager.Instance;
        if (!_startChecked)
        {
            // Wait until the picker has its playlists.
            if (mm == null || mm.Playlists == null || mm.Playlists.Count == 0) return;
            _startChecked = true;
            // The pool left picked from the last run is taken back.
            if (!_held && Picked(mm)) PutBack("left picked from before");
            // Our swapper left picked from the last run goes back to none.
            if (!_held && WeaponRemapper.SelectedPreset != null && IsOurs(WeaponRemapper.SelectedPreset.Name))
            {
                _swapBack = true;
                _prevSwapper = null; // the swapper picked before the last run isn't known
            }
        }
        if (!_held) return;
        // The hold lasts until the menu comes back, and only then is the match counted as over.
        if (!InMenu()) { _sawMatch = true; return; }  // a match is being played
        if (_sawMatch) PutBack("the match is over");
        else if (!LobbyState.InLobby) PutBack("the lobby was left");
        else if (LobbyState.Ban == null && Time.unscaledTime - _heldAt > 60f) // nothing started in a minute
            PutBack("no match was started");
    }

    static bool Picked(MapsManager mm)
    {
        // -1 or an index out of range means nothing is picked.
        var i = mm.activePlaylistIndex;
        return i >= 0 && i < mm.Playlists.Count && IsOurs(mm.Playlists[i].Name);
    }

    // What was picked before ours comes back: the playlist right away, the
    // swapper once the weapon remapper is in the menu again.
    static void PutBack(string why)
    {
        _held = false;
        _sawMatch = false;
        var mm = MapsManager.Instance;
        if (mm != null && mm.Playlists != null && Picked(mm))
        {
            TournamentPlugin.Log.LogInfo("Map pool: " + why + ", the playlist picked before is back");
            GoBack(mm);
        }
        // && binds tighter than ||, so the swapper goes back if Hold noted one, or if ours is
        // picked now.
        if (_swapperRemembered || WeaponRemapper.SelectedPreset != null && IsOurs(WeaponRemapper.SelectedPreset.Name)) _swapBack = true;
        // With _hasPrev false, the cache is written empty, so the next launch has nothing to go
        // back to.
        _hasPrev = false;
        WriteCache();
    }

    static void SwapperBack()
    {
        if (!InMenu() || Time.unscaledTime < _nextSwapperLook) return; // gameplay has its own remappers, don't touch them
        _nextSwapperLook = Time.unscaledTime + 1f;
        WeaponRemapper rm = null; // the one in the open menu
        // FindObjectsOfTypeAll also returns objects that aren't in a scene. A valid scene keeps
        // only ones that were instantiated.
        foreach (var r in Resources.FindObjectsOfTypeAll<WeaponRemapper>())
            if (r != null && r.gameObject.scene.IsValid()) { rm = r; break; }
        if (rm == null) return;
        // The flags are cleared once a remapper is found, even when nothing needs changing.
        _swapBack = false; _swapperRemembered = false;
        if (WeaponRemapper.SelectedPreset == null || !IsOurs(WeaponRemapper.SelectedPreset.Name)) return; // someone else's already picked
        var presets = Presets(rm); // the game's own list, private on the class
        // No swapper noted, or one no longer there, leaves nothing picked.
        var back = _prevSwapper == null ? null : presets?.Find(p => p != null && p.Name == _prevSwapper);
        WeaponRemapper.SelectedPreset = back;
        rm.TriggerSave();
    }

    // Makes sure the pool's playlist is there and picks it, and the swapper too
    // when the pool has one; false if there's no pool to pick.
    internal static bool ApplyPool()
    {
        var mm = MapsManager.Instance;
        if (mm == null || mm.Playlists == null) return false;
        // TryPlaylist clears this only once the picker has playlists, so an empty picker keeps it
        // pending.
        _playlistPending = true;           // caught on the next tick if it isn't there yet
        TryPlaylist();
        var i = mm.Playlists.FindIndex(p => IsOurs(p.Name));
        if (i < 0) return false;

        // Hold runs before TrySwapper picks ours, so the swapper noted is still the player's.
        Hold();
        // When ours is already picked, Remember is skipped, so the playlist noted as before is
        // never ours.
        if (mm.activePlaylistIndex != i)
        {
            Remember(mm);
            mm.activePlaylistIndex = i;
            try { mm.SetActivePlaylist(i); }
            catch (Exception x) { TournamentPlugin.WarnOnce("Updater.ApplyPool", x); }
            Save(mm);
        }
        if (SwapperCode != "")
        {
            _pick = true;
            // finally clears _pick even if TrySwapper throws, so later updates never change the
            // player's choice.
            try { TrySwapper(); } finally { _pick = false; }
        }
        return true;
    }

    // For "check now": send for the page again instead of waiting for the next check.
    internal static void CheckNow()
    {
        if (TournamentPlugin.Instance != null)
            TournamentPlugin.Instance.StartCoroutine(Fetch());
    }

    // Takes in a page that came back from the server.
    static void Take(JObject j)
    {
        _last = j;
        // A missing or null "live" or "updated" reads as false or 0. A value that can't be cast
        // throws, and Fetch catches it.
        Live = ((bool?)j["live"]).GetValueOrDefault();
        Updated = ((long?)j["updated"]).GetValueOrDefault();
        Status = "up to date";
        _fetched = true;
        Pick();
    }

    // Reads the chosen pool's codes off the last page and marks what changed
    // to be applied.
    static void Pick()
    {
        if (_last == null) return;
        // A page without "pools" has one flat pair, used for 2v2.
        var pick = _last["pools"]?[TournamentPlugin.Pool.Value] ?? (TournamentPlugin.Pool.Value == "2v2" ? _last : null);
        var code = (string)pick?["playlist"]?["code"] ?? "";
        var swap = (string)pick?["swapper"]?["code"] ?? "";
        // Only a changed code marks work, so the same page every five minutes leaves the picker
        // alone.
        if (code != PlaylistCode) { PlaylistCode = code; _playlistPending = true; }
        if (swap != SwapperCode) { SwapperCode = swap; _swapperPending = true; }
        Describe();
    }

    // Switches between the 1v1 and 2v2 pools. The pool's codes are re-read off
    // the last page if there is one.
    internal static void SetPool(string pool)
    {
        if (pool != "1v1" && pool != "2v2") return;
        if (TournamentPlugin.Pool.Value == pool) return;
        TournamentPlugin.Pool.Value = pool;
        // Re-reading the last page needs no request.
        if (_last != null) Pick(); // no new questioning of the server
        else CheckNow(); // nothing to switch to yet
    }

    // Picks the other pool. In a lobby only the host can, and the lobby is told.
    internal static void SwapPool()
    {
        // For a guest in a lobby, this does nothing.
        if (LobbyState.InLobby && !LobbyState.IsHost) return;
        SetPool(TournamentPlugin.Pool.Value == "1v1" ? "2v2" : "1v1");
        LobbyState.SharePool();
    }

    static void Describe()
    {
        var pl = Decode(PlaylistCode);
        var sw = Decode(SwapperCode);
        // A missing name reads as "", since Plain takes null.
        PlaylistName = pl != null ? Bare((string)pl["name"]) : "";
        var maps = pl?["maps"] as JArray;
        PlaylistMaps = maps != null ? maps.Count : 0;
        SwapperName  = sw != null ? Bare((string)sw["Preset"]?["Name"]) : "";
    }

    // Rich text only ever changes colour or styling, so cutting those tags
    // leaves the letters a TextMeshPro component would have shown.
    internal static string Plain(string s) =>
        string.IsNullOrEmpty(s) ? "" : Regex.Replace(s,
            @"</?(?:color|b|i|u|s|size|alpha|mark|sup|sub|font|material|sprite|" +
            @"link|nobr|noparse|lowercase|uppercase|smallcaps|cspace|mspace|voffset|" +
            @"width|indent|line-height|line-indent|pos|rotate|style|gradient)" +
            @"(?:=[^>]*)?>|<#[0-9a-fA-F]{3,8}>", "", RegexOptions.IgnoreCase).Trim();

    // A share code: URL-safe base64 of gzipped JSON; null if it isn't one.
    internal static JObject Decode(string code)
    {
        if (string.IsNullOrEmpty(code)) return null;
        try
        {
            var b64 = code.Trim().Replace('-', '+').Replace('_', '/');
            while (b64.Length % 4 != 0) b64 += "=";
            using var ms = new MemoryStream(Convert.FromBase64String(b64));
            using var gz = new GZipStream(ms, CompressionMode.Decompress);
            using var sr = new StreamReader(gz, Encoding.UTF8);
            return JObject.Parse(sr.ReadToEnd());
        }
        catch { return null; } // whatever shape the server hands back for something unusual
    }

    // Runs every frame: applies what's pending and watches for the match to end.
    internal static void Tick()
    {
        if (_playlistPending) TryPlaylist();
        Holding();
        if (_swapBack) SwapperBack();
        // Shares _nextSwapperLook with SwapperBack, so between them the scene is scanned at most
        // once a second.
        if (_swapperPending && InMenu() && Time.unscaledTime >= _nextSwapperLook)
        {
            _nextSwapperLook = Time.unscaledTime + 1f;
            TrySwapper();
        }
    }

    static bool InMenu()
    {
        var pause = PauseManager.Instance;
        return pause == null || pause.inMainMenu;
    }

    // Puts the pool's playlist into the picker, updates it, or takes it away
    // when the pool has none any more.
    static void TryPlaylist()
    {
        var mm = MapsManager.Instance;
        if (mm == null || mm.Playlists == null || mm.Playlists.Count == 0) return;
        _playlistPending = false;

        // Only one of our playlists is kept; any later ones are removed.
        var keep = mm.Playlists.FindIndex(p => IsOurs(p.Name));
        // Runs from the end down so removing a later copy never shifts an index still to be
        // visited, and the active index is moved to match. When no playlist is ours, keep is -1
        // and the loop doesn't run. For example, with keep 2, copies at 4 and 6 and active 5:
        // removing 6 leaves it at 5, and removing 4 brings it to 4.
        for (var i = mm.Playlists.Count - 1; i > keep && keep >= 0; i--)
            if (IsOurs(mm.Playlists[i].Name))
            {
                if      (mm.activePlaylistIndex ==  i) mm.activePlaylistIndex = keep; // the pool loaded
                else if (mm.activePlaylistIndex >   i) mm.activePlaylistIndex--;      // before this one
                mm.Playlists.RemoveAt(i);
            }

        var playlist = Decode(PlaylistCode);
        var maps = playlist?["maps"] as JArray;
        if (maps == null || maps.Count == 0)
        {
            // A pool with no code at all, once the server has answered, is gone,
            // so the saved playlist is taken away with it.
            if (keep >= 0 && PlaylistCode == "" && _fetched)
            {
                // Whether it was picked is read before the removal, and an active index past it
                // moves down one. For example, keep 1 and active 3 gives 2.
                var active = mm.activePlaylistIndex == keep;
                if (mm.activePlaylistIndex > keep) mm.activePlaylistIndex--;
                mm.Playlists.RemoveAt(keep);
                // If it was the one picked, what was picked before comes back.
                if (active) GoBack(mm);
                else Save(mm);
            }
            return;
        }
        var names = new string[maps.Count];
        for (var n = 0; n < maps.Count; n++) names[n] = (string)maps[n];

        var given = Bare((string)playlist["name"]);
        // A pool without a name is shown as "playlist".
        var name = Named(given != "" ? given : "playlist");
        if (keep >= 0)
        {
            mm.Playlists[keep].Name = name;
            mm.Playlists[keep].Maps = names;
        }
        else
        {
            mm.AddPlaylistWithoutUpdate(names, name);
            keep = mm.Playlists.Count - 1;
        }
        Save(mm);
        TournamentPlugin.Log.LogInfo("Map pool: " + given + ", " + names.Length + " maps");
    }

    // Remembers what was picked before ours, in memory and on disk, so it's put
    // back once a match finishes.
    static void Remember(MapsManager mm)
    {
        var i = mm.activePlaylistIndex;
        // A null name is stored as "", the same as nothing picked.
        _prevPlaylist = i >= 0 && i < mm.Playlists.Count ? mm.Playlists[i].Name ?? "" : "";
        var sel = SceneMotor.Instance;
        // The map selection is kept for when the playlist can't be found by name again.
        _prevMaps = sel != null ? sel.PlayListMaps.ToArray() : new string[0];
        _hasPrev = true;
        WriteCache();
    }

    static void GoBack(MapsManager mm)
    {
        // Found by name, so reordering the playlists since doesn't matter. Not found gives -1 and
        // no playlist, then the maps noted before, or all maps.
        var i = _prevPlaylist != "" ? mm.Playlists.FindIndex(p => p.Name == _prevPlaylist) : -1;
        mm.activePlaylistIndex = i;
        try
        {
            mm.SetActivePlaylist(i);
            if (i < 0 && MapSelection.Instance != null)
            {
                if (_hasPrev && _prevMaps.Length != 0) MapSelection.Instance.LoadScenes(_prevMaps);
                else MapSelection.Instance.SelectAll();
            }
        }
        catch (Exception e) { TournamentPlugin.Log.LogWarning("Straftat Tournaments: couldn't pick the old playlist again: " + e.Message); }
        Save(mm);
        TournamentPlugin.Log.LogInfo("Map pool: back to " + (i >= 0 ? Plain(_prevPlaylist) : "all maps"));
    }

    static void Save(MapsManager mm)
    {
        // If the game's own update throws, a plain save is tried instead.
        try { mm.UpdatePlaylists(false); }
        catch { try { SaveLoadSystem.Instance.Save(); } catch (Exception x) { TournamentPlugin.WarnOnce("Updater.Save", x); } }
    }

    // The server's swap table for the pool, added, updated or taken off like the
    // playlist, and only picked while _pick is set.
    static void TrySwapper()
    {
        WeaponRemapper rm = null;
        foreach (var r in Resources.FindObjectsOfTypeAll<WeaponRemapper>())
            if (r != null && r.gameObject.scene.IsValid()) { rm = r; break; }
        if (rm == null) return;
        _swapperPending = false;
        var presets = Presets(rm);
        var have = presets?.Find(p => p != null && IsOurs(p.Name));
        // Only one of ours is kept.
        if (have != null) presets.RemoveAll(p => p != null && p != have && IsOurs(p.Name));

        var sw = Decode(SwapperCode);
        WeaponRemapPreset preset = null;
        try { preset = sw?["Preset"]?.ToObject<WeaponRemapPreset>(); }
        catch (Exception e) { TournamentPlugin.WarnOnce("Updater.TrySwapper", e); }

        // A share code that doesn't decode also lands here. It only removes ours when the code is
        // "", so a bad code leaves the existing preset as it was.
        if (preset == null)
        {
            if (have != null && SwapperCode == "" && _fetched) // pool over for good, not before any answer
            {
                presets.Remove(have);
                if (WeaponRemapper.SelectedPreset == have) WeaponRemapper.SelectedPreset = null;
                rm.TriggerSave();
            }
            return;
        }
        var given = Bare(preset.Name);
        preset.Name = Named(given != "" ? given : "swapper");
        if (have != null)
        {
            // The existing preset is changed in place, so a SelectedPreset pointing at it stays
            // picked.
            have.Name = preset.Name;
            have.Maps = preset.Maps;
        }
        else
        {
            rm.AddPreset(preset);
            have = preset;
        }
        // Only while the pool is being applied; other updates leave the
        // player's choice alone.
        if (_pick) WeaponRemapper.SelectedPreset = have;
        rm.TriggerSave();
    }

    // Read once at launch; a file under the old name is deleted.
    static void ReadCache()
    {
        try
        {
            // The old file is deleted before anything else is read.
            if (File.Exists(OldCachePath)) File.Delete(OldCachePath);
            if (!File.Exists(CachePath)) return;
            var j = JObject.Parse(File.ReadAllText(CachePath));
            _prevPlaylist = (string)j["previousPlaylist"] ?? "";
            var maps = j["previousMaps"] as JArray;
            _prevMaps = maps != null ? maps.Select(t => (string)t).ToArray() : new string[0];
            // Key presence stands for _hasPrev, since WriteCache leaves the keys out when nothing
            // is held.
            _hasPrev = j["previousPlaylist"] != null;
            // Pending, so the picker is brought in line once it has loaded.
            _playlistPending = true;
        }
        catch (Exception e)
        {
            TournamentPlugin.Log.LogWarning("Couldn't read what was picked before the map pool: " + e.Message);
        }
    }

    // A failed write is only logged.
    static void WriteCache()
    {
        try
        {
            var j = new JObject();
            if (_hasPrev)
            {
                j["previousPlaylist"] = _prevPlaylist;
                j["previousMaps"] = new JArray(_prevMaps);
            }
            File.WriteAllText(CachePath, j.ToString());
        }
        catch (Exception e) { TournamentPlugin.Log.LogWarning("Couldn't save what was picked before the map pool: " + e.Message); }
    }
}

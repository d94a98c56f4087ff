/*
 * Builds JSON lists of the code running in the game client: the BepInEx plugins with their files
 * and fingerprints, the Harmony patches other assemblies laid on aim-related types, every loaded
 * assembly sorted by where its file lies, and the assemblies from outside the game and loader
 * folders with their classes, live MonoBehaviours and per-frame callbacks. Each list is capped and
 * catches its own failures, adding an entry holding only the exception type name instead of
 * throwing. Where sorts an assembly by comparing its normalised location against BepInEx's path
 * properties, and Code and Outside both build on it. Fingerprint hashes files into a cache shared
 * under a lock, and Warm fills that cache on a pool thread so later calls can find entries ready.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.LowLevel;

namespace StraftatTournaments;

internal static class MatchLogCode
{
    /// <summary>
    /// Caps Mods, Hooks and Code at 80 entries each; Outside keeps its own limits of 10 assemblies,
    /// 60 class names and 20 frame entries.
    /// </summary>
    private const int Max = 80;
    private static bool _warmed;

    internal static void Warm()
    {
        // The flag is set before any work, so a second call returns at once even when gathering
        // the paths failed.
        if (_warmed) return;
        _warmed = true;

        // Locations are read on the calling thread; only the hashing is handed to the pool.
        var paths = new List<string>();
        try
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Dynamic assemblies and those with an empty Location have no file to hash.
                try { if (!a.IsDynamic && !string.IsNullOrEmpty(a.Location)) paths.Add(a.Location); }
                catch (Exception e) { TournamentPlugin.WarnOnce("MatchLogCode.Warm", e); }
            }
        }
        catch { return; }

        // Fingerprint stores each result in Prints, so a path hashed here is served from the cache
        // to Mods, Code and Add afterwards.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            foreach (var p in paths) Fingerprint(p);
        });
    }

    // the plugins the client loaded, as the game lists them
    internal static JArray Mods()
    {
        var list = new JArray();
        // Normalised the same way as each location, so the prefix test below compares
        // forward-slash paths without a trailing slash.
        string folder = Norm(Paths.PluginPath);
        try
        {
            foreach (var kv in BepInEx.Bootstrap.Chainloader.PluginInfos)
            {
                if (list.Count >= Max) break;
                var info = kv.Value;
                // A null info gives an empty location, which Norm and Fingerprint both turn into
                // "".
                string loc = info?.Location ?? "";
                string file = Norm(loc);
                // With folder "C:/Game/BepInEx/plugins" and location
                // "C:\Game\BepInEx\plugins\X\x.dll", file becomes "X/x.dll"; a plugin outside the
                // folder shows only its file name.
                list.Add(new JObject
                {
                    ["id"]          = kv.Key,
                    ["name"]        = info?.Metadata?.Name ?? "",
                    ["version"]     = info?.Metadata?.Version?.ToString() ?? "",
                    ["file"]        = file.StartsWith(folder, StringComparison.OrdinalIgnoreCase) ? file.Substring(folder.Length).TrimStart('/') : Path.GetFileName(file),
                    ["fingerprint"] = Fingerprint(loc)
                });
            }
        }
        catch (Exception e) { list.Add(new JObject { ["error"] = e.GetType().Name }); }
        return list;
    }

    // the methods the loaded mods changed that this game runs, and what changed them
    internal static JArray Hooks()
    {
        var outList = new JArray();
        try
        {
            // Any patched method counts here, whichever Harmony instance patched it; the cap
            // counts only the entries written out.
            foreach (var method in Harmony.GetAllPatchedMethods())
            {
                if (outList.Count >= Max) break;
                Type owner = method?.DeclaringType;
                // IsAimType checks the declaring type and its base types by simple name.
                if (owner == null || !IsAimType(owner)) continue;

                HarmonyLib.Patches info = Harmony.GetPatchInfo(method);
                if (info == null) continue;

                // Ordinal sorted sets merge repeats when one owner lays several patches and keep
                // the output order stable.
                var mods  = new SortedSet<string>(StringComparer.Ordinal);
                var files = new SortedSet<string>(StringComparer.Ordinal);
                Add(mods, files, info.Prefixes);
                Add(mods, files, info.Postfixes);
                Add(mods, files, info.Transpilers);
                Add(mods, files, info.Finalizers);
                // Skipped when every patch came from this mod or had no owner, since Add drops
                // those.
                if (mods.Count == 0) continue;

                outList.Add(new JObject
                {
                    ["method"] = owner.Name + "." + method.Name,
                    ["mods"]   = new JArray(mods),
                    ["files"]  = new JArray(files)
                });
            }
        }
        catch (Exception e) { outList.Add(new JObject { ["error"] = e.GetType().Name }); }
        return outList;
    }

    internal static bool IsOutside(JObject l)
    {
        // True for the strings Where gives a file with no location, one outside every known
        // folder, and one under the game root but outside the Managed, BepInEx, plugin and patcher
        // folders; a missing "from" counts as "".
        string f = (string)l["from"] ?? "";
        return f == "no file" || f.StartsWith("elsewhere/", StringComparison.Ordinal) || f.StartsWith("game/", StringComparison.Ordinal);
    }

    /// <summary>What is loaded in the game: name, version, where it comes from and a fingerprint,
    /// sorted by name and capped. Assemblies made on the fly are counted rather than listed.</summary>
    internal static JArray Code(out int madeOnTheFly)
    {
        madeOnTheFly = 0;
        var all = new List<JObject>();
        try
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Where sets onTheFly even when it returns null, so generated assemblies are
                // counted though never listed.
                string where = Where(a, out string name, out string loc, out bool onTheFly);
                if (onTheFly) madeOnTheFly++;
                if (where == null) continue;

                string version = "";
                // A null Version throws here and is caught, leaving version as "".
                try { version = a.GetName().Version.ToString(); }
                catch (Exception e) { TournamentPlugin.WarnOnce("MatchLogCode.Code", e); }

                all.Add(new JObject
                {
                    ["name"]        = name,
                    ["version"]     = version,
                    ["from"]        = where,
                    ["fingerprint"] = Fingerprint(loc)
                });
            }
        }
        catch (Exception e) { all.Add(new JObject { ["error"] = e.GetType().Name }); }

        // Sorting comes before the cap, so the 80 kept are the first by name, not by load order;
        // an error entry has no name, reads as null and sorts first.
        all.Sort((x, y) => string.CompareOrdinal((string)x["name"], (string)y["name"]));
        var list = new JArray();
        foreach (var j in all)
        {
            if (list.Count >= Max) break;
            list.Add(j);
        }
        return list;
    }

    internal static JArray Outside()
    {
        var list = new JArray();
        try
        {
            // what is loaded from outside the game's and the mod loader's folders, or patched
            // into the game in memory, with its classes, the scene objects of those classes
            // and what of it the engine calls each frame
            var by = new Dictionary<Assembly, JObject>();
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                string from = Where(a, out string name, out _, out _);
                // && binds tighter than ||, so the assemblies kept are those from no file,
                // elsewhere/, game/ or patched in memory.
                if (from == null || !IsOutside(new JObject { ["from"] = from }) && from != "game, patched in memory") continue;

                var names = new JArray();
                int count = 0;
                try
                {
                    foreach (var t in a.GetTypes())
                    {
                        // Types whose name contains '<' are neither counted nor named; every other
                        // type counts, but only the first 60 names are kept.
                        if (t == null || t.Name.IndexOf('<') >= 0) continue;
                        count++;
                        if (names.Count < 60) names.Add(t.FullName);
                    }
                }
                catch (ReflectionTypeLoadException e)
                {
                    // Types holds the types that did load, with null in place of each that failed,
                    // so a partial listing is still reported.
                    foreach (var t in e.Types)
                    {
                        if (t == null || t.Name.IndexOf('<') >= 0) continue;
                        count++;
                        if (names.Count < 60) names.Add(t.FullName);
                    }
                }
                catch (Exception e) { TournamentPlugin.WarnOnce("MatchLogCode.Outside", e); }

                var j = new JObject
                {
                    ["name"]       = name,
                    ["from"]       = from,
                    ["classes"]    = count,
                    ["classNames"] = names,
                    ["running"]    = new JArray(),
                    ["everyFrame"] = new JArray()
                };
                by[a] = j;
                list.Add(j);
                // The break comes after the tenth entry is added, so at most 10 assemblies are
                // looked at further.
                if (list.Count >= 10) break;
            }
            // With nothing listed, the scene scan and the frame-loop walk are skipped.
            if (by.Count == 0) return list;

            // Credits each target of a delegate to the listed assembly that declares its method,
            // adding at most 20 entries per assembly.
            void Called(Delegate d, string kind)
            {
                if (d == null) return;
                foreach (var h in d.GetInvocationList())
                {
                    var m = h.Method;
                    if (m == null || m.DeclaringType == null
                        || !by.TryGetValue(m.DeclaringType.Assembly, out var j)) continue;
                    var every = (JArray)j["everyFrame"];
                    if (every.Count < 20) every.Add(kind + ": " + m.DeclaringType.FullName + "." + m.Name);
                }
            }

            void Walk(PlayerLoopSystem s, string path)
            {
                // A root without a type gives "", so its children start the path; a root without a
                // type with child Update and grandchild ScriptRunBehaviourUpdate gives
                // "Update/ScriptRunBehaviourUpdate", and a child without a type shows as "?".
                string here = path.Length == 0 ? (s.type != null ? s.type.Name : "")
                                               : path + "/" + (s.type != null ? s.type.Name : "?");
                Called(s.updateDelegate, "frame loop " + here);
                if (s.subSystemList != null)
                    foreach (var sub in s.subSystemList) Walk(sub, here);
            }

            var counts = new Dictionary<Type, int>();
            // FindObjectsOfTypeAll also returns inactive objects and loaded assets, so counts can
            // exceed what is live in the scene.
            foreach (MonoBehaviour b in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
            {
                // A destroyed Unity object compares equal to null and is skipped.
                if (b == null) continue;
                Type t = b.GetType();
                if (!by.ContainsKey(t.Assembly)) continue;
                // A type not yet seen leaves seen at 0, so its first object counts as 1.
                counts.TryGetValue(t, out int seen);
                counts[t] = seen + 1;
            }
            foreach (var kv in counts)
                ((JArray)by[kv.Key.Assembly]["running"]).Add(new JObject
                {
                    ["class"] = kv.Key.FullName,
                    ["count"] = kv.Value
                });

            // the frame's own call list: what the engine is told to call each frame,
            // walked through its sub systems, with the camera's frame callbacks as they are raised
            try { Walk(PlayerLoop.GetCurrentPlayerLoop(), ""); }
            catch (Exception e) { TournamentPlugin.WarnOnce("MatchLogCode.Outside", e); }
            try
            {
                // These static camera callbacks are raised around rendering, so their handlers run
                // each frame a camera draws.
                Called(Camera.onPreCull, "camera before culling");
                Called(Camera.onPreRender, "camera before drawing");
                Called(Camera.onPostRender, "camera after drawing");
            }
            catch (Exception e) { TournamentPlugin.WarnOnce("MatchLogCode.Outside", e); }

            // game assemblies patched in memory that have nothing running and nothing
            // called each frame are left out
            for (int i = list.Count - 1; i >= 0; i--)
            {
                // The loop runs from the end so RemoveAt never shifts an entry still to be
                // visited; removal comes after the cap of 10, so fewer than 10 may remain.
                var j = (JObject)list[i];
                if ((string)j["from"] == "game, patched in memory"
                    && ((JArray)j["running"]).Count == 0
                    && ((JArray)j["everyFrame"]).Count == 0)
                    list.RemoveAt(i);
            }
        }
        catch (Exception e) { list.Add(new JObject { ["error"] = e.GetType().Name }); }
        return list;
    }

    /// <summary>Where an assembly comes from: plugins, patchers, the game's folder, elsewhere, or no file.
    /// Returns null for assemblies made on the fly, for the game's Managed folder, the mod loader's own
    /// folder and system libraries.</summary>
    private static string Where(Assembly a, out string name, out string loc, out bool onTheFly)
    {
        // All outputs are set first so every return path leaves them defined.
        name = null; loc = ""; onTheFly = false;
        // An assembly whose name can't be read returns null without being counted as made on the
        // fly.
        try { name = a.GetName().Name; }
        catch { return null; }
        if (name == null) return null;

        bool dynamic = false;
        try
        {
            dynamic = a.IsDynamic;
            if (!dynamic) loc = a.Location ?? "";
        }
        catch (Exception e) { TournamentPlugin.WarnOnce("MatchLogCode.Where", e); }

        // The && binds only to the MonoMod test, so a MonoMod assembly with a file is still
        // listed; the other name prefixes count as generated even with a file.
        if (dynamic
            || name.StartsWith("DMD", StringComparison.Ordinal)
            || name.StartsWith("HarmonySharedState", StringComparison.Ordinal)
            || name.StartsWith("HarmonyDTFAssembly", StringComparison.Ordinal)
            || name.StartsWith("MonoMod.", StringComparison.Ordinal) && loc.Length == 0)
        {
            onTheFly = true;
            return null;
        }

        string managed = Norm(Paths.ManagedPath);
        string core    = Norm(Paths.BepInExAssemblyDirectory);
        string plugins = Norm(Paths.PluginPath);
        string patch   = Norm(Paths.PatcherPluginPath);
        string game    = Norm(Paths.GameRootPath);
        string file    = Norm(loc);

        if (file.Length == 0)
        {
            // no location: a game assembly of that name in the Managed folder means the
            // game's own code loaded from memory
            if (PatchedGame(name)) return "game, patched in memory";
            return "no file";
        }
        // Checked before the plugin, patcher and game-root tests, so a file in the Managed or
        // BepInEx core folder returns null even where it lies under the game root.
        if (file.StartsWith(managed, StringComparison.OrdinalIgnoreCase)
            || file.StartsWith(core,    StringComparison.OrdinalIgnoreCase)) return null;
        if (file.StartsWith(plugins, StringComparison.OrdinalIgnoreCase)) return "plugins/" + file.Substring(plugins.Length).TrimStart('/');
        if (file.StartsWith(patch,   StringComparison.OrdinalIgnoreCase)) return "patchers/" + file.Substring(patch.Length).TrimStart('/');
        // The plugin and patcher prefixes are tested first, so only files under the game root
        // outside those folders get "game/".
        if (file.StartsWith(game,    StringComparison.OrdinalIgnoreCase)) return "game/" + file.Substring(game.Length).TrimStart('/');
        // System names are tested only for files outside every known folder, so a system library
        // shipped in the plugins folder is still listed.
        if (IsSystem(name)) return null;
        // Only the file name is kept: "D:/tools/x.dll" becomes "elsewhere/x.dll".
        return "elsewhere/" + Path.GetFileName(file);
    }

    // whether a DLL of this name sits in the game's Managed folder
    private static bool PatchedGame(string name)
    {
        // The catch covers a name that Path.Combine rejects, such as one with invalid path
        // characters.
        try { return File.Exists(Path.Combine(Paths.ManagedPath, name + ".dll")); }
        catch { return false; }
    }

    /// <summary>
    /// Matched by simple name only, so Unity's own Camera, Transform, Physics and Input classes
    /// match as well as game types of these names.
    /// </summary>
    private static readonly string[] AimTypes =
    {
        "FirstPersonController", "Weapon", "Gun",
        "Shotgun", "Minigun", "ChargeGun", "BeamGun", "LargeRaycastGun", "MeleeWeapon",
        "Crosshair", "Camera", "Physics", "Input",
        "Transform", "PlayerPickup", "Settings", "PlayerHealth"
    };

    private static bool IsAimType(Type t)
    {
        // Walks the base chain up to object, so a subclass of Weapon counts as an aim type.
        for (var cur = t; cur != null && cur != typeof(object); cur = cur.BaseType)
            if (Array.IndexOf(AimTypes, cur.Name) >= 0) return true;
        return false;
    }

    private static void Add(SortedSet<string> owners, SortedSet<string> files, IEnumerable<Patch> patches)
    {
        if (patches == null) return;
        var mine = typeof(MatchLogCode).Assembly;
        foreach (var p in patches)
        {
            // A patch without an owner id is left out of both sets.
            if (p == null || string.IsNullOrEmpty(p.owner)) continue;

            Assembly asm = null;
            try { asm = p.PatchMethod?.DeclaringType?.Assembly; }
            catch (Exception e) { TournamentPlugin.WarnOnce("MatchLogCode.Add", e); }
            // When the patch method can't be read, asm stays null, so the owner is still added and
            // its file shows as "no file".
            if (asm == mine) continue;   // this mod's own patches

            owners.Add(p.owner);

            string loc = "";
            try { if (asm != null && !asm.IsDynamic) loc = asm.Location ?? ""; }
            catch (Exception e) { TournamentPlugin.WarnOnce("MatchLogCode.Add", e); }
            // The files set holds fingerprints, not paths; a file that fails to hash adds "".
            files.Add(loc == "" ? "no file" : Fingerprint(loc));
        }
    }

    private static bool IsSystem(string name)
        => name == "mscorlib" || name == "netstandard"
           || name.StartsWith("System", StringComparison.Ordinal)
           || name.StartsWith("Mono.", StringComparison.Ordinal)
           || name.StartsWith("Microsoft.", StringComparison.Ordinal);

    /// <summary>
    /// Keyed case-insensitively by the path as given; failed hashes are stored as "" and never
    /// retried.
    /// </summary>
    private static readonly Dictionary<string, string> Prints = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    private static string Fingerprint(string path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        // The lock is not held while hashing, so Warm's worker and a caller can hash the same file
        // together; both store the same value.
        lock (Prints) { if (Prints.TryGetValue(path, out string f)) return f; }

        string hash = "";
        try
        {
            // A missing file leaves the hash "", which is cached like any other result.
            if (File.Exists(path))
            {
                using (var sha = SHA256.Create())
                using (var stream = File.OpenRead(path))
                {
                    byte[] digest = sha.ComputeHash(stream);
                    // Only the first 8 of the 32 SHA-256 digest bytes are kept and handed to
                    // MatchLog.Hex.
                    byte[] head = new byte[8];
                    Array.Copy(digest, head, 8);
                    hash = MatchLog.Hex(head);
                }
            }
        }
        catch { hash = ""; }

        lock (Prints) Prints[path] = hash;
        return hash;
    }

    /// <summary>
    /// "C:\Game\BepInEx\plugins\" becomes "C:/Game/BepInEx/plugins"; null or empty gives "".
    /// </summary>
    private static string Norm(string p) => string.IsNullOrEmpty(p) ? "" : p.Replace('\\', '/').TrimEnd('/');
}

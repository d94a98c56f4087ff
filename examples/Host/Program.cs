// Example host: does the game's part for the plugin. It builds the main menu's managers, loads
// the plugin as BepInEx would (config under the given folder), then runs a step file, one step a
// line: "frames N", "wait S" (real time), "press KEY", "release KEY", "chat on|off", "menu",
// "lobby", "print" (what the plugin drew as text). Usage: Host <config dir> <steps> [--modmenu]
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using StraftatTournaments;
using UnityEngine;

static class Host
{
    static void Main(string[] args)
    {
        Paths.ConfigPath = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "straftat-config");
        if (args.Contains("--modmenu"))
            Chainloader.PluginInfos["kestrel.straftat.modmenu"] = new PluginInfo();
        MainMenu.Create();
        new GameObject("plugin").AddComponent<TournamentPlugin>();
        var lines = args.Length > 1 ? File.ReadAllLines(args[1]) : new[] { "frames 10", "print" };
        foreach (var raw in lines)
        {
            var s = raw.Trim().Split(' ', 2);
            if (s[0] == "" || s[0].StartsWith("#")) continue;
            var arg = s.Length > 1 ? s[1] : "";
            Console.WriteLine("> " + raw.Trim());
            switch (s[0])
            {
                case "frames": for (int i = 0; i < int.Parse(arg); i++) Engine.Frame(); break;
                case "wait": Time.Pass(float.Parse(arg)); Engine.Frame(); break;
                case "press": Input.Press(Enum.Parse<KeyCode>(arg)); Engine.Frame(); break;
                case "release": Input.Release(Enum.Parse<KeyCode>(arg)); Engine.Frame(); break;
                case "chat": PauseManager.Instance.chatting = arg == "on"; break;
                case "print": Print(); break;
                default: Console.WriteLine("unknown step " + s[0]); break;
            }
        }
    }

    // The renderer's stand-in: every active text and button, indented by depth.
    static void Print()
    {
        foreach (var g in UnityEngine.Object.FindObjectsOfType<Canvas>().Select(c => c.gameObject)) Tree(g.transform, 0);
        foreach (var d in GUI.Drawn) Console.WriteLine("gui " + d);
    }

    static void Tree(Transform t, int depth)
    {
        if (!t.gameObject.activeSelf) return;
        var text = t.GetComponent<TMPro.TMP_Text>();
        var btn = t.GetComponent<UnityEngine.UI.Button>();
        if (text != null || btn != null)
            Console.WriteLine(new string(' ', depth * 2) + (btn != null ? (btn.interactable ? "[button] " : "[greyed] ") : "") + (text != null ? text.text : t.name));
        foreach (Transform c in t) Tree(c, depth + 1);
    }
}

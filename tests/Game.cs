// The world every test runs in: the game's managers and the plugin, loaded once as the host does.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using StraftatTournaments;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class World
{
    static bool _up;
    public static void Up()
    {
        if (_up) return;
        _up = true;
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "st-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("STRAFTAT_WEB_BASE", "http://127.0.0.1:9");
        Chainloader.PluginInfos["kestrel.straftat.modmenu"] = new PluginInfo();
        MainMenu.Create();
        // The package list names a newer version, so the update notice is made at start.
        using (var web = new Web { Body = "{\"latest\":{\"version_number\":\"1.7.0\"}}" })
        {
            var plugin = new GameObject("plugin");
            plugin.AddComponent<TournamentPlugin>();
            Web.Until(() => plugin.GetComponents<Component>().Any(c => c.GetType().Name == "Notice"));
        }
    }
    public static void Frames(int n) { for (int i = 0; i < n; i++) Engine.Frame(); }
    // Back in the main menu out of any lobby, with the plugin's lobby tick run once there and a
    // popup's 8 s over.
    public static void Home() { MainMenu.Leave(); Time.Pass(9); Frames(1); }
    // The active texts that read `text`.
    public static System.Collections.Generic.IEnumerable<TMPro.TMP_Text> Shown(string text) =>
        UnityEngine.Object.FindObjectsOfType<TMPro.TMP_Text>().Where(t => t.text == text && t.gameObject.activeInHierarchy);
    public static void Key(KeyCode k) { Input.Press(k); Engine.Frame(); Input.Release(k); Engine.Frame(); }
}

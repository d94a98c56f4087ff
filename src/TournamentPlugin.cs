using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace StraftatTournaments
{
    // Tournament Tools: map pool, spectator slots and map bans for lobbies.
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(ModMenuBridge.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class TournamentPlugin : BaseUnityPlugin
    {
        public const string Guid = "brarafen.straftat.straftattournaments";
        public const string Name = "Straftat Tournaments";
        public const string Version = "1.6.1";

        /// <summary>
        /// Set in Awake, so these are null until the plugin has loaded.
        /// </summary>
        internal static ManualLogSource Log;
        internal static TournamentPlugin Instance;
        internal static ConfigEntry<KeyCode> PanelKey;
        internal static ConfigEntry<string> Pool;
        internal static ConfigEntry<int> SpectatorSlots;
        internal static ConfigEntry<Vector2> SpectatorBox;

        private static bool _errorLogged;

        private void Awake()
        {
            Log = Logger;
            Log.LogInfo("Straftat Tournaments " + Version + " loaded. Brarafen was here.");
            Instance = this;
            // Keeps the plugin's object out of the hierarchy view and out of saved scenes.
            gameObject.hideFlags = HideFlags.HideAndDontSave;

            // If the update check fails to start, it is only logged at info level, and Awake goes
            // on to bind the config.
            try { ModUpdates.Start(this); } catch (Exception e) { Log.LogInfo("Updates: " + e.Message); }

            // Values in the config file are checked against these two strings.
            Pool = Config.Bind("Map Pool", "Map Pool", "2v2",
                new ConfigDescription("Which of the tournament's map pools a match started from the panel plays.",
                    new AcceptableValueList<string>("1v1", "2v2")));
            PanelKey = Config.Bind("Keys", "Panel Key", KeyCode.F6,
                "Opens the Straftat Tournaments panel: map pool, spectators and map bans.");
            // The default of 0 adds no extra places.
            SpectatorSlots = Config.Bind("Spectators", "Spectator Slots", 0,
                new ConfigDescription("Extra places in lobbies you host, for spectators only. " +
                                      "They don't take a team slot.",
                    new AcceptableValueRange<int>(0, 6)));
            // (-1, -1) is the marker for the default spot on the left, not a real position.
            SpectatorBox = Config.Bind("Spectators", "Spectator Box Spot", new Vector2(-1, -1),
                "Where the spectators box sits in the lobby. Drag it to move it, -1 puts it on the left.");

            // The mod menu is only a soft dependency, so its page is registered only when the
            // chainloader has its GUID.
            if (Chainloader.PluginInfos.ContainsKey(ModMenuBridge.Guid))
            {
                try { ModMenuBridge.Register(Config); }
                catch (Exception e) { Log.LogWarning("Mod Menu page: " + e.Message); }
            }

            // One patch failing is a log line, not a plugin that never opens.
            var harmony = new Harmony(Guid);
            try { Patches.Apply(harmony); }
            catch (Exception e) { Log.LogError("Some Straftat Tournaments hooks don't fit this game version: " + e.Message); }
            try { MatchLog.Apply(harmony); }
            catch (Exception e) { Log.LogError("The match log's hooks don't fit this game version: " + e.Message); }

            Updater.Start(this);
        }

        private void Update()
        {
            // A throw from any tick skips the rest of that frame's ticks, including the panel key
            // and the popup, and only the first throw is ever logged.
            try
            {
                // Runs first, so the ticks after it, such as Popup reading the ban state, see this
                // frame's lobby state.
                LobbyState.Tick();
                Updater.Tick();
                Lobby.Tick();
                Patches.SkipSpectatorsAtStart();
                Patches.HostStarts(this);
                MatchLog.Tick();
                // Not while someone is typing lobby chat.
                if (Input.GetKeyDown(PanelKey.Value) && !Chatting())
                    Panel.Toggle();
                Panel.Tick();
                Popup.Tick();
            }
            catch (Exception e) { LogErrorOnce(e); }
        }

        private void LateUpdate()
        {
            // LateUpdate runs after every Update, so these lines override cursor changes made
            // earlier in the same frame.
            if (!Panel.IsOpen) return;
            // The game's own pause and inventory handling fight over the cursor; the panel insists.
            if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
            if (!Cursor.visible) Cursor.visible = true;
        }

        internal static bool Chatting()
        {
            var pm = PauseManager.Instance;
            // False when no PauseManager exists, for example before one is created.
            return pm != null && pm.chatting;
        }

        // Once, not once a frame. The BepInEx console means an Update that throws over and over otherwise.
        internal static void LogErrorOnce(Exception e)
        {
            if (_errorLogged) return;
            _errorLogged = true;
            Log.LogError("Error (further errors are not logged): " + e);
        }

        // A failure that changes what the tool does is still said, just the first few of each kind.
        static readonly HashSet<string> Said = new HashSet<string>();

        internal static void WarnOnce(string where, Exception e)
        {
            // Keyed by location, so each one warns at most once, and once 32 locations have been
            // recorded, no new ones are logged.
            if (Said.Count < 32 && Said.Add(where)) Log.LogWarning(where + ": " + e.Message);
        }
    }
}

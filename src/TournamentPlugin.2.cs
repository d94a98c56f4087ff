using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace StraftatTournaments
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(ModMenuBridge.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class TournamentPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also the Harmony id below and, through BepInEx, the name of this plugin's config file,
        /// so changing it leaves the saved settings behind.
        /// </summary>
        public const string Guid    = "brarafen.straftat.straftattournaments";
        public const string Name    = "Straftat Tournaments";
        public const string Version = "1.5.1";

        internal static BepInEx.Logging.ManualLogSource Log;
        internal static TournamentPlugin Instance;

        // The panel key starts as F6 but is a config, if it's already taken.
        internal static ConfigEntry<KeyCode> PanelKey;

        // The stack the next lobby starts, chosen in the panel.
        internal static ConfigEntry<string> Pool;

        // Extra places in lobbies you host for spectators.
        internal static ConfigEntry<int>      SpectatorSlots;
        internal static ConfigEntry<Vector2>  SpectatorBox;   // screen fraction - the page's point, by drag or to type

        private static bool _errorLogged;

        void Awake()
        {
            Log = Logger;
            Log.LogInfo($"{Name} {Version} loaded. Brarafen was here.");
            Instance = this;

            // Hidden and unsaved, so loading a new scene doesn't destroy this object and stop its
            // Update.
            gameObject.hideFlags = HideFlags.HideAndDontSave;

            // Updates first - they're the part that has to keep working.
            Harmony harmony;
            // Runs before every other step here. A failure is only logged at info level, and setup
            // carries on.
            try { ModUpdates.Start(this); } catch (Exception e) { Log.LogInfo("Updates: " + e.Message); }

            Pool          = Config.Bind("Map Pool", "Map Pool", "2v2",
                                new ConfigDescription("Which of the tournament's map pools a match started from the panel plays.", new AcceptableValueList<string>("1v1", "2v2")));
            PanelKey      = Config.Bind("Keys", "Panel Key", KeyCode.F6, "Opens the Straftat Tournaments panel: map pool, spectators and map bans.");
            SpectatorSlots = Config.Bind("Spectators", "Spectator Slots", 0,
                                new ConfigDescription("Extra places in lobbies you host, for spectators only. They don't take a team slot.", new AcceptableValueRange<int>(0, 6)));
            SpectatorBox  = Config.Bind("Spectators", "Spectator Box Spot", new Vector2(-1f, -1f), "Where the spectators box sits in the lobby. Drag it to move it, -1 puts it on the left.");

            // Soft dependency: the bridge is only called when the mod menu is actually loaded.
            if (Chainloader.PluginInfos.ContainsKey(ModMenuBridge.Guid))
                try { ModMenuBridge.Register(Config); }
                catch (Exception e) { Log.LogWarning("Mod Menu page: " + e.Message); }

            // One Harmony instance is shared by both sets of hooks, each applied in its own try.
            harmony = new Harmony(Guid);
            try { Patches.Apply(harmony); }
            catch (Exception e) { Log.LogError("Some Straftat Tournaments hooks don't fit this game version: " + e.Message); }
            // Apart from the panel, so one can't take down the other.
            try { MatchLog.Apply(harmony); }
            catch (Exception e) { Log.LogError("The match log's hooks don't fit this game version: " + e.Message); }
            Updater.Start(this);
        }

        void Update()
        {
            // One try covers every tick, so the first exception skips the rest of this frame's
            // ticks, panel included.
            try
            {
                LobbyState.Tick();
                Updater.Tick();
                Lobby.Tick();
                Patches.SkipSpectatorsAtStart();
                Patches.HostStarts(this);

                MatchLog.Tick();

                // A key the game is listening to types that letter instead of
                // toggling the panel, so leave keys alone while someone's chatting.
                if (Input.GetKeyDown(PanelKey.Value) && !Chatting())
                    Panel.Toggle();

                Panel.Tick();
                Popup.Tick();
            }
            catch (Exception e) { LogErrorOnce(e); }
        }

        // The game does its own cursor work on things we don't own (Update above),
        // so putting the cursor back belongs after all of that, not inside it.
        void LateUpdate()
        {
            if (!Panel.IsOpen) return;
            if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
            if (!Cursor.visible) Cursor.visible = true;
        }

        internal static bool Chatting()
        {
            var pm = PauseManager.Instance;
            // With no pause manager, the player counts as not chatting.
            return pm != null && pm.chatting;
        }

        // One log line is enough when something is wrong every frame.
        internal static void LogErrorOnce(Exception e)
        {
            // The flag never resets, so only the first error of the session is logged.
            if (_errorLogged) return;
            _errorLogged = true;
            Log.LogError("Error (further errors are not logged): " + e);
        }

        private static readonly HashSet<string> Said = new HashSet<string>();

        // A second warning for the same place only teaches the player to fear a word.
        internal static void WarnOnce(string where, Exception e)
        {
            // At most 32 distinct places are remembered, so the set stays bounded. Past that, new
            // places are never logged.
            if (Said.Count >= 32 || !Said.Add(where)) return;
            Log.LogWarning(where + ": " + e.Message);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using ModMenu.Api;
using UnityEngine;

namespace StraftatTournaments
{
    // Hides every config entry but the panel key from ModMenu.
    internal static class ModMenuBridge
    {
        public const string Guid = "kestrel.straftat.modmenu";

        // Kept out of line so the ModMenu types are only resolved when this method is actually called.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Register(ConfigFile config)
        {
            var hidden = new List<ConfigEntryBase>();
            // Only entries bound before this call are listed; any bound later stay visible.
            foreach (var kv in config)
                if (kv.Value != TournamentPlugin.PanelKey)
                    hidden.Add(kv.Value);
            ModMenuCustomisation.HideEntries(hidden);
        }
    }
}

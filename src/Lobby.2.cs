using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace StraftatTournaments
{
    static class Lobby
    {
        /// <summary>
        /// Looked up by field name when the class is first used; a missing field makes that first
        /// use throw.
        /// </summary>
        static readonly AccessTools.FieldRef<LobbyController, Transform> HostPos = AccessTools.FieldRefAccess<LobbyController, Transform>("hostPosition");
        static readonly AccessTools.FieldRef<LobbyController, Transform> TabHostPos = AccessTools.FieldRefAccess<LobbyController, Transform>("tabhostPosition");
        static readonly AccessTools.FieldRef<AboubiPreviewLobby, Vector3> InitialPos = AccessTools.FieldRefAccess<AboubiPreviewLobby, Vector3>("initialPosition");
        static readonly AccessTools.FieldRef<AboubiPreviewLobby, bool> Running = AccessTools.FieldRefAccess<AboubiPreviewLobby, bool>("isRunning");

        // Slot of a player id among the players who are actually playing.
        static readonly Dictionary<int, int> SlotOf = new Dictionary<int, int>();
        static readonly List<int> _ids = new List<int>();

        static LobbyController _lc;
        static Vector3[] _homes;
        static readonly Dictionary<AboubiPreviewLobby, Vector3> _scales = new Dictionary<AboubiPreviewLobby, Vector3>();

        internal static void Tick()
        {
            var lc = LobbyController.Instance;
            // Outside a lobby the spectator box is hidden.
            if (lc == null || !LobbyState.InLobby) { SpecBox.Hide(); return; }

            Slots();

            // In the menu, hold the previews where we decided; in a match leave
            // the game's own cameras and animations alone.
            if (InMenu() && lc.LocalPlayerController != null) Previews(lc);

            SpecBox.Tick(lc);
        }

        internal static bool InMenu()
        {
            var pm = PauseManager.Instance;
            return pm == null || pm.inMainMenu;
        }

        /// <summary>Packs the players who are playing into 0..n-1, in id order.</summary>
        static void Slots()
        {
            // Rebuilt every tick, so a player turning spectator shifts the later slots down. For
            // example, ids 0, 2 and 3 with 1 spectating give slots 0, 1 and 2.
            SlotOf.Clear();
            _ids.Clear();
            foreach (var c in ClientInstance.playerInstances.Values)
                if (c != null && !LobbyState.IsSpectator(c.PlayerSteamID)) _ids.Add(c.PlayerId);
            _ids.Sort();
            for (int i = 0; i < _ids.Count; i++) SlotOf[_ids[i]] = i;
        }

        /// <summary>
        /// Moves a player's list item to the spot of their packed slot, on the
        /// lobby or the tab screen. Spectators are hidden instead.
        /// </summary>
        internal static void Place(PlayerListItem item, int playerId)
        {
            var lc = LobbyController.Instance;
            if (item == null || lc == null) return;

            // Hidden, not their place - and restored when they're not.
            if (LobbyState.IsSpectator(item.PlayerSteamID)) { item.transform.localScale = Vector3.zero; return; }
            // A zero scale means hidden here; it is put back to one once the player is no longer
            // spectating.
            if (item.transform.localScale == Vector3.zero) item.transform.localScale = Vector3.one;

            bool tab = item.transform.parent != null
                    && item.transform.parent.gameObject.name == "-- TAB SCREEN --";

            // Ids that aren't packed fall back to their raw id.
            int slot = SlotOf.TryGetValue(playerId, out int s) ? s : playerId;
            Transform at;
            if (slot <= 0)
            {
                at = tab ? TabHostPos(lc) : HostPos(lc);
            }
            else
            {
                var spots = tab ? lc.tabclientPosition : lc.clientPosition;
                if (spots == null || spots.Length == 0) return;
                // Slot 1 uses the first client spot. Slots past the end share the last one, so
                // slot 4 with three spots goes to the third.
                at = spots[Mathf.Min(slot - 1, spots.Length - 1)];
            }
            if (at != null) item.transform.position = at.position;
        }

        /// <summary>
        /// Notes the homes and scales of the first four previews, once per lobby.
        /// </summary>
        static void Remember(LobbyController lc)
        {
            // Noted once per LobbyController instance; a new controller is noted again.
            if (_lc == lc && _homes != null) return;
            _lc = lc; _scales.Clear();

            // Only four homes are kept, so previews in slots 4 and up are never repositioned.
            int n = Mathf.Min(4, lc.previews.Length);
            _homes = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                var p = lc.previews[i];
                if (p == null) continue;
                var home = InitialPos(p);
                // A zero initial position is read as not set yet, and the current position is used
                // instead.
                _homes[i] = home == Vector3.zero ? p.transform.position : home;
                _scales[p] = p.transform.localScale;
            }
        }

        // An id beyond the previews there are gets new ones, copied from an
        // existing preview, up to sixteen.
        internal static bool HasPreview(int id)
        {
            var lc = LobbyController.Instance;
            if (lc == null || lc.previews == null || id < 0) return false;
            if (id >= lc.previews.Length)
            {
                Remember(lc);
                var donor = lc.previews.FirstOrDefault(p => p != null);
                // Ids of 16 and up never get a preview.
                if (donor == null || id >= 16) return false;
                // Grown to exactly id + 1. For example, four previews and id 6 give seven entries,
                // three of them clones.
                var grown = new AboubiPreviewLobby[id + 1];
                System.Array.Copy(lc.previews, grown, lc.previews.Length);
                for (int i = lc.previews.Length; i < grown.Length; i++)
                {
                    var go = UnityEngine.Object.Instantiate(donor.gameObject, donor.transform.parent);
                    go.name = "DT_Preview" + i;
                    var p = go.GetComponent<AboubiPreviewLobby>();
                    p.parentObj = null;
                    if (p.previewObject != null) p.previewObject.SetActive(false);
                    // The hats the donor was wearing come along otherwise.
                    foreach (var h in go.GetComponentsInChildren<HatPosition>(true))
                        if (h != null) UnityEngine.Object.Destroy(h.gameObject);
                    _scales[p] = donor.transform.localScale;
                    grown[i] = p;
                }
                // Replaces the game's own array, so the clones are treated as its previews.
                lc.previews = grown;
            }
            return lc.previews[id] != null;
        }

        static void Previews(LobbyController lc)
        {
            if (lc.previews == null || lc.previews.Length == 0) return;
            Remember(lc);

            for (int pid = 0; pid < lc.previews.Length; pid++)
            {
                var p = lc.previews[pid];
                // The preview index is used as the player id here.
                if (p == null || !ClientInstance.playerInstances.TryGetValue(pid, out var c) || c == null) continue;

                // Spectators' previews are hidden, and shown again at their
                // remembered scale when they're playing.
                if (!_scales.TryGetValue(p, out var full)) _scales[p] = full = p.transform.localScale;
                if (LobbyState.IsSpectator(c.PlayerSteamID))
                {
                    if (p.transform.localScale != Vector3.zero) p.transform.localScale = Vector3.zero;
                    continue;
                }
                if (p.transform.localScale == Vector3.zero) p.transform.localScale = full;

                // Its own slot in the row. The game also reads its home as the place
                // to go back to when it animates back into position, so the two
                // have to agree.
                if (!SlotOf.TryGetValue(pid, out int slot) || slot >= _homes.Length) continue;
                var home = _homes[slot];

                if (InitialPos(p) != home) InitialPos(p) = home;
                // Only moved while not animating, and only when more than 0.01 units off (a
                // squared distance of 0.0001).
                if (!Running(p) && (p.transform.position - home).sqrMagnitude > 0.0001f)
                    p.transform.position = home;
            }
        }
    }
}

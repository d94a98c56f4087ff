/*
 * Seats tournament spectators in the lobby by changing which of four seats each fighter's list
 * entry and preview takes. Each Tick rebuilds a compact slot map from the connected clients. It
 * then does one of three things: moves fighters' previews into the first four home spots
 * (spectator mode), only hides spectator previews when a loaded plugin extends seats past four
 * (grid mode), or puts moved previews back home when neither applies. Place and Leave are called
 * per list entry and read the slot map built by the last Tick. HasPreview grows the preview array
 * by cloning when a higher id needs one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace StraftatTournaments;

internal static class Lobby
{
    /// <summary>
    /// Number of seats laid out; a player id at or above this count falls outside them.
    /// </summary>
    private const int Places = 4;

    /// <summary>
    /// Accessors to private fields: the host anchors in the list and tab views, and each preview's
    /// stored home and animation flag.
    /// </summary>
    private static readonly AccessTools.FieldRef<LobbyController, Transform> HostPos =
        AccessTools.FieldRefAccess<LobbyController, Transform>("hostPosition");

    private static readonly AccessTools.FieldRef<LobbyController, Transform> TabHostPos =
        AccessTools.FieldRefAccess<LobbyController, Transform>("tabhostPosition");

    private static readonly AccessTools.FieldRef<AboubiPreviewLobby, Vector3> InitialPos =
        AccessTools.FieldRefAccess<AboubiPreviewLobby, Vector3>("initialPosition");

    private static readonly AccessTools.FieldRef<AboubiPreviewLobby, bool> Running =
        AccessTools.FieldRefAccess<AboubiPreviewLobby, bool>("isRunning");

    /// <summary>
    /// Maps a non-spectator player id to its rank among non-spectator ids; _ids is scratch space
    /// for building it.
    /// </summary>
    private static readonly Dictionary<int, int> SlotOf = new();
    private static readonly List<int> _ids = new();
    /// <summary>
    /// Original scale per preview, so a preview hidden by zero scale can be shown again at its real
    /// size.
    /// </summary>
    private static readonly Dictionary<AboubiPreviewLobby, Vector3> _scales = new();

    /// <summary>
    /// Set while spectator mode has moved previews; Release clears it only once every preview is at
    /// rest.
    /// </summary>
    private static bool _moved;
    /// <summary>
    /// Controller whose home positions are held in _homes; a different controller makes Remember
    /// capture them again.
    /// </summary>
    private static LobbyController _lc;
    private static Vector3[] _homes;

    /// <summary>
    /// Spectator seating is in effect: a spectator or a player id of four or more exists, and grid
    /// mode is off.
    /// </summary>
    internal static bool Active { get; private set; }

    /// <summary>
    /// More than four non-spectators and a seat-extending plugin is loaded; that plugin's layout is
    /// left alone except for hiding spectators.
    /// </summary>
    internal static bool Grid { get; private set; }

    /// <summary>
    /// True when the chainloader has either of the two listed plugin GUIDs loaded.
    /// </summary>
    private static bool GridMod()
    {
        Dictionary<string, PluginInfo> all = Chainloader.PluginInfos;
        return all.ContainsKey("dorsth.straftat.strafth") || all.ContainsKey("com.nitrogenia.morestrafts");
    }

    /// <summary>
    /// Slots must refresh Active and Grid before a preview mode is chosen. Leaving the lobby clears
    /// Active and hides the box but moves no previews.
    /// </summary>
    internal static void Tick()
    {
        LobbyController lc = LobbyController.Instance;
        if (lc == null || !LobbyState.InLobby)
        {
            Active = false;
            SpecBox.Hide();
            return;
        }

        Slots();

        // Preview handling waits until the local player exists.
        if (lc.LocalPlayerController != null)
        {
            if (Active)
            {
                Previews(lc);
            }
            else if (Grid)
            {
                GridPreviews(lc);
            }
            else
            {
                Release(lc);
            }
        }

        SpecBox.Tick(lc);
    }

    /// <summary>
    /// Counts as being in the menu when no pause manager exists yet.
    /// </summary>
    internal static bool InMenu()
    {
        PauseManager pm = PauseManager.Instance;
        return pm == null || pm.inMainMenu;
    }

    private static void Slots()
    {
        // Rebuilt from scratch each tick so departed players drop out of the map.
        SlotOf.Clear();
        _ids.Clear();

        bool spec = false;
        foreach (ClientInstance c in ClientInstance.playerInstances.Values)
        {
            if (c == null)
            {
                continue;
            }

            // Spectators get no slot, so the fighters after them move up.
            if (LobbyState.IsSpectator(c.PlayerSteamID))
            {
                spec = true;
                continue;
            }

            // A fighter whose id is past the four seats still needs remapping, so it also turns
            // spectator mode on.
            if (c.PlayerId >= Places)
            {
                spec = true;
            }

            _ids.Add(c.PlayerId);
        }

        // Example: non-spectator ids 0, 2 and 5 with spectator id 1 give slots 0, 1 and 2. Three
        // fighters is not more than four, so Grid stays off and Active turns on.
        Grid = _ids.Count > Places && GridMod();
        Active = spec && !Grid;

        _ids.Sort();
        for (int i = 0; i < _ids.Count; i++)
        {
            SlotOf[_ids[i]] = i;
        }
    }

    /// <summary>
    /// True in spectator mode, or for an id past the four seats when no grid plugin owns the
    /// layout.
    /// </summary>
    internal static bool Takes(int playerId)
    {
        return Active || (!Grid && playerId >= Places);
    }

    /// <summary>
    /// In grid mode a spectator's entry is hidden by zero scale; otherwise any entry left at zero
    /// scale is restored to unit scale.
    /// </summary>
    internal static void Leave(PlayerListItem item)
    {
        if (item == null)
        {
            return;
        }

        if (Grid && LobbyState.IsSpectator(item.PlayerSteamID))
        {
            item.transform.localScale = Vector3.zero;
            return;
        }

        if (item.transform.localScale == Vector3.zero)
        {
            item.transform.localScale = Vector3.one;
        }
    }

    internal static void Place(PlayerListItem item, int playerId)
    {
        LobbyController lc = LobbyController.Instance;
        if (item == null || lc == null)
        {
            return;
        }

        bool spec = LobbyState.IsSpectator(item.PlayerSteamID);

        // Spectator entries are hidden by zero scale rather than removed.
        if (spec)
        {
            item.transform.localScale = Vector3.zero;
            return;
        }

        if (item.transform.localScale == Vector3.zero)
        {
            item.transform.localScale = Vector3.one;
        }

        // The tab overlay and the lobby list have separate anchor sets.
        bool tab = IsTab(item.transform.parent);

        // A player missing from the map falls back to their raw id.
        int slot = SlotOf.TryGetValue(playerId, out int s) ? s : playerId;

        Transform target;
        // Slot 0 takes the host anchor and slot n takes client anchor n-1, capped at the last one.
        // So slot 5 with three client anchors lands on the third.
        if (slot <= 0)
        {
            target = tab ? TabHostPos(lc) : HostPos(lc);
        }
        else
        {
            Transform[] clients = tab ? lc.tabclientPosition : lc.clientPosition;
            // With no client anchors the entry keeps its current position.
            if (clients == null || clients.Length == 0)
            {
                return;
            }

            target = clients[Mathf.Min(slot - 1, clients.Length - 1)];
        }

        if (target != null)
        {
            item.transform.position = target.position;
        }
    }

    /// <summary>
    /// Sorts a parent into tab or list by its object name, caching each answer so the name compare
    /// is skipped for a parent already seen.
    /// </summary>
    private static bool IsTab(Transform parent)
    {
        if (parent == null)
        {
            return false;
        }

        if (parent == _tabParent)
        {
            return true;
        }

        if (parent == _listParent)
        {
            return false;
        }

        bool tab = parent.gameObject.name == "-- TAB SCREEN --";
        if (tab)
        {
            _tabParent = parent;
        }
        else
        {
            _listParent = parent;
        }

        return tab;
    }

    private static Transform _tabParent;
    private static Transform _listParent;

    /// <summary>
    /// Reports whether a preview exists for an id, growing lc.previews when the id is past its end.
    /// Ids of 16 or more, or no non-null preview to copy, give false.
    /// </summary>
    internal static bool HasPreview(int id)
    {
        LobbyController lc = LobbyController.Instance;
        if (lc == null || lc.previews == null || id < 0)
        {
            return false;
        }

        if (id >= lc.previews.Length)
        {
            // Remember runs before clones are recorded, because a change of controller clears
            // _scales and would drop their entries.
            Remember(lc);
            AboubiPreviewLobby template = lc.previews.FirstOrDefault(p => p != null);
            if (template == null || id >= 16)
            {
                return false;
            }

            // Example: four previews and id 5 make a six-entry array with clones at indexes 4 and
            // 5.
            AboubiPreviewLobby[] copy = new AboubiPreviewLobby[id + 1];
            Array.Copy(lc.previews, copy, lc.previews.Length);
            for (int i = lc.previews.Length; i < copy.Length; i++)
            {
                GameObject go = UnityEngine.Object.Instantiate(template.gameObject, template.transform.parent);
                go.name = "DT_Preview" + i;
                AboubiPreviewLobby p = go.GetComponent<AboubiPreviewLobby>();
                // Each clone starts with no parentObj, a deactivated preview object and its
                // HatPosition children destroyed; the template's scale is recorded for later
                // restoring.
                p.parentObj = null;
                if (p.previewObject != null)
                {
                    p.previewObject.SetActive(false);
                }

                foreach (HatPosition hp in go.GetComponentsInChildren<HatPosition>(true))
                {
                    if (hp != null)
                    {
                        UnityEngine.Object.Destroy(hp.gameObject);
                    }
                }

                _scales[p] = template.transform.localScale;
                copy[i] = p;
            }

            lc.previews = copy;
        }

        return lc.previews[id] != null;
    }

    /// <summary>
    /// Captures home positions and scales for the first four previews, once per controller.
    /// </summary>
    private static void Remember(LobbyController lc)
    {
        if (_lc == lc && _homes != null)
        {
            return;
        }

        _lc = lc;
        _scales.Clear();

        int count = Mathf.Min(Places, lc.previews.Length);
        _homes = new Vector3[count];
        for (int i = 0; i < count; i++)
        {
            AboubiPreviewLobby p = lc.previews[i];
            if (p == null)
            {
                continue;
            }

            Vector3 home = InitialPos(p);
            // A zero stored home is treated as unset, so the current position is used instead; a
            // null preview leaves a zero home.
            _homes[i] = home == Vector3.zero ? p.transform.position : home;

            _scales[p] = p.transform.localScale;
        }
    }

    /// <summary>
    /// Hides spectators' previews and moves each fighter's preview to the home of its slot, so
    /// fighters fill the first homes in id order.
    /// </summary>
    private static void Previews(LobbyController lc)
    {
        if (lc.previews == null || lc.previews.Length == 0)
        {
            return;
        }

        Remember(lc);
        _moved = true;

        for (int i = 0; i < lc.previews.Length; i++)
        {
            AboubiPreviewLobby p = lc.previews[i];
            ClientInstance c;
            // Each preview is paired with the client stored under the same dictionary key as the
            // preview's index.
            if (p == null || !ClientInstance.playerInstances.TryGetValue(i, out c) || c == null)
            {
                continue;
            }

            if (!_scales.TryGetValue(p, out Vector3 home))
            {
                _scales[p] = home = p.transform.localScale;
            }

            if (LobbyState.IsSpectator(c.PlayerSteamID))
            {
                if (p.transform.localScale != Vector3.zero)
                {
                    p.transform.localScale = Vector3.zero;
                }

                continue;
            }

            if (p.transform.localScale == Vector3.zero)
            {
                p.transform.localScale = home;
            }

            // A slot past the recorded homes, such as a fifth fighter's slot 4, keeps whatever
            // position it has.
            if (!SlotOf.TryGetValue(i, out int slot) || slot >= _homes.Length)
            {
                continue;
            }

            Vector3 target = _homes[slot];
            // The stored home is rewritten to match the slot. The position snaps only when the
            // preview is not animating and sits more than 0.01 units away (0.0001 squared).
            if (InitialPos(p) != target)
            {
                InitialPos(p) = target;
            }

            if (!Running(p) && (p.transform.position - target).sqrMagnitude > 0.0001f)
            {
                p.transform.position = target;
            }
        }
    }

    /// <summary>
    /// The grid plugin places the previews, so this only hides spectators and clears _moved so that
    /// Release does not pull them back.
    /// </summary>
    private static void GridPreviews(LobbyController lc)
    {
        if (lc.previews == null)
        {
            return;
        }

        _moved = false;

        // Scale of the first visible fighter preview, reused for any fighter preview found hidden;
        // if none is visible, hidden ones stay hidden.
        Vector3 scale = Vector3.zero;
        foreach (ClientInstance c in ClientInstance.playerInstances.Values)
        {
            AboubiPreviewLobby preview = PreviewOf(lc, c);
            if (preview != null && !LobbyState.IsSpectator(c.PlayerSteamID) && preview.transform.localScale != Vector3.zero)
            {
                scale = preview.transform.localScale;
                break;
            }
        }
        foreach (ClientInstance c in ClientInstance.playerInstances.Values)
        {
            AboubiPreviewLobby p = PreviewOf(lc, c);
            if (p == null)
            {
                continue;
            }

            if (LobbyState.IsSpectator(c.PlayerSteamID))
            {
                if (p.transform.localScale != Vector3.zero)
                {
                    p.transform.localScale = Vector3.zero;
                }

                continue;
            }

            if (p.transform.localScale == Vector3.zero && scale != Vector3.zero)
            {
                p.transform.localScale = scale;
            }
        }
    }

    /// <summary>
    /// Null when the client is null or its id has no preview index.
    /// </summary>
    private static AboubiPreviewLobby PreviewOf(LobbyController lc, ClientInstance c)
    {
        return c != null
            && c.PlayerId >= 0 && c.PlayerId < lc.previews.Length
            ? lc.previews[c.PlayerId] : null;
    }

    /// <summary>
    /// Returns previews moved by spectator mode to their own index's home and restores any hidden
    /// scale.
    /// </summary>
    private static void Release(LobbyController lc)
    {
        if (!_moved || _homes == null || lc.previews == null)
        {
            return;
        }

        bool idle = true;

        for (int i = 0; i < lc.previews.Length; i++)
        {
            AboubiPreviewLobby p = lc.previews[i];
            if (p == null)
            {
                continue;
            }

            if (p.transform.localScale == Vector3.zero && _scales.TryGetValue(p, out Vector3 back))
            {
                p.transform.localScale = back;
            }

            if (i >= _homes.Length)
            {
                continue;
            }

            Vector3 home = _homes[i];

            if (InitialPos(p) != home)
            {
                InitialPos(p) = home;
            }

            // Still sliding: the next frames finish what the game started.
            if (Running(p))
            {
                idle = false;
                continue;
            }

            if ((p.transform.position - home).sqrMagnitude > 0.0001f)
            {
                p.transform.position = home;
            }
        }

        // A preview still animating keeps _moved set, so the next tick tries again.
        _moved = !idle;
    }
}

/*
 * Shows a pane of the lobby's spectators and open seats while the lobby menu's player list is
 * visible, and hides it during loading, matches or the cover screen. Tick runs repeatedly and
 * builds a key from the seat count, the local player's role, whether teams are full, the last seat
 * note and every spectator name. Build is called only when that key changes, and it recreates the
 * whole window under one kept canvas while carrying over the window's position. The Drag component
 * moves the window, then clamps and saves its position in the plugin setting that Start reads
 * back.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace StraftatTournaments;

// Draggable pane listing the lobby's spectators and its open spectator seats,
// with a join/leave button for the local player. Its position is remembered.
internal static class SpecBox
{
    private static Canvas _canvas;
    private static RectTransform _root;
    /// <summary>
    /// Holds the key of the last build; an empty value forces the next Tick to rebuild.
    /// </summary>
    private static string _shown = "";
    /// <summary>
    /// Text returned by the last seat request, shown under the rows; it is part of the key and of
    /// the height.
    /// </summary>
    private static string _note = "";

    private const float W = 320f;
    private const float Pad = 20f;
    private const float Row = 40f;
    private const float Gap = 8f;
    private const float Head = 36f;

    // True while a loading screen, a match or the cover screen is up.
    private static bool Busy()
    {
        try
        {
            var sm = SceneMotor.Instance;
            if (sm != null && (sm.inLoadingScreen
                || (sm._loaderCanvas != null && sm._loaderCanvas.activeSelf))) return true;

            var s = Settings.Instance;
            if (s != null && s.localPlayer != null) return true;

            // Searches for the cover object at most every half second until it is found, since
            // GameObject.Find walks the whole scene.
            if (_cover == null && Time.unscaledTime >= _coverLook)
            {
                _coverLook = Time.unscaledTime + 0.5f;
                _cover = GameObject.Find("ST_Cover");
            }
            if (_cover != null && _cover.activeInHierarchy) return true;
        }
        catch (System.Exception ex) { TournamentPlugin.WarnOnce("SpecBox.Busy", ex); }

        return false;
    }

    private static GameObject _cover;
    private static float _coverLook;

    internal static void Hide()
    {
        // The canvas is kept and only turned off.
        if (_canvas != null && _canvas.gameObject.activeSelf) _canvas.gameObject.SetActive(false);
    }

    internal static void Tick(LobbyController lc)
    {
        if (!Lobby.InMenu() || lc.PlayerListViewContent == null || !lc.PlayerListViewContent.activeInHierarchy
            || Busy())
        { Hide(); return; }

        int slots = LobbyState.SpectatorSlots;
        var watching = LobbyState.Members().Where(m => LobbyState.IsSpectator(m.Steam)).ToList();

        // No seats and nobody watching leaves nothing to show.
        if (slots == 0 && watching.Count == 0) { Hide(); return; }

        // Every spectator's name joins the build key, so a rename rebuilds the pane.
        var key = new System.Text.StringBuilder()
            .Append(slots).Append('|')
            .Append(LobbyState.IsSpectator(LobbyState.Me) ? 'S' : 'P')
            .Append(LobbyState.TeamsFull ? 'F' : '-')
            .Append(_note).Append('|');
        foreach (var m in watching) key.Append(m.Name).Append(',');

        // Reactivated before the key check, so showing the pane again after Hide does not rebuild
        // it when nothing changed.
        if (_canvas != null && !_canvas.gameObject.activeSelf) _canvas.gameObject.SetActive(true);

        if (key.ToString() == _shown && _canvas != null) return;
        _shown = key.ToString();

        Build(watching.Select(m => m.Name).ToList(), slots);
    }

    /// <summary>
    /// Three rows with no note give 64 + 3 × 48 − 8 + 20 = 220.
    /// </summary>
    private static float Height(int rows) =>
        64f + rows * (Row + Gap) - Gap + (_note != "" ? 28f : 0f) + Pad;

    private static void Build(List<string> names, int slots)
    {
        UI.Prepare();
        UI.EnsureEventSystem();

        if (_canvas == null) _canvas = UI.MakeCanvas("DT_Spectators", 1100);

        // Uses the larger of the two counts, so spectators beyond the seat count are still listed.
        int rows = Mathf.Max(slots, names.Count);
        float h = Height(rows);
        var keep = _root != null ? _root.anchoredPosition : Start();

        if (_root != null) Object.Destroy(_root.gameObject);
        var win = UI.Window(_canvas.transform);
        _root = win.rectTransform; UI.At(_root, 0, 0, W, h);
        // Converts screen width to units of a 1080-high canvas, so 2560×1440 gives 1920; Max(1, …)
        // avoids dividing by zero.
        _root.anchoredPosition = Clamp(keep, Screen.width * 1080f / Mathf.Max(1, Screen.height), h);
        win.gameObject.AddComponent<Drag>();

        var title = UI.Label(_root, "spectators", 22, UI.Txt, TextAlignmentOptions.MidlineLeft);
        UI.At(title.rectTransform, Pad, Pad, W - Pad * 2f, Head);

        var count = UI.Label(_root, names.Count + " / " + slots, 16, UI.Dim, TextAlignmentOptions.MidlineRight);
        UI.At(count.rectTransform, Pad, Pad, W - Pad * 2f, Head);

        bool watching = LobbyState.IsSpectator(LobbyState.Me);
        if (watching || names.Count < slots)
        {
            var btn = UI.Btn(_root, watching ? "leave" : "join", 15, () =>
            {
                // Stores the request's reply as the note and clears the key, so the next Tick
                // rebuilds with the new state.
                _note = LobbyState.AskSeat(!watching); _shown = "";
            }, true);
            // Placed left of the count label's measured width, with a gap.
            float labelW = count.GetPreferredValues(count.text).x;
            // The x is 300 − labelW − 82, and the y is 20 + 4 = 24, which centres the 28-high
            // button in the 36-high header.
            UI.At((RectTransform)btn.transform, (W - Pad) - labelW - 12f - 70f, Pad + (Head - 28f) * 0.5f, 70f, 28f);
        }

        float y = Head + 28f;
        for (int i = 0; i < rows; i++)
        {
            bool filled = i < names.Count;
            var cell = UI.Panel(_root, UI.Tint(filled ? 0.1f : 0.04f), UI.RoundSmall);
            UI.At(cell.rectTransform, Pad, y, W - Pad * 2f, Row);

            var lab = UI.Label(cell.rectTransform, filled ? names[i] : "open", 18, filled ? UI.Txt : UI.Mix(0.4f), TextAlignmentOptions.MidlineLeft);
            lab.enableWordWrapping = false;
            lab.raycastTarget = false;
            UI.Fill(lab.rectTransform, 0f);
            lab.margin = new Vector4(16f, 0, 16f, 0);
            y += Row + Gap;
        }
        // Drops the gap after the last row, so the note sits directly below it.
        y -= Gap;
        if (_note != "")
        { var ln = UI.Label(_root, _note, 15, UI.Dim, TextAlignmentOptions.MidlineLeft); UI.At(ln.rectTransform, Pad, y + Pad * 0.2f, W - Pad * 2f, 24f); }
        UI.Seal(win);
    }

    private static Vector2 Start()
    {
        var s = TournamentPlugin.SpectatorBox.Value;
        // Unplaced until the player drags it.
        return s.x >= 0f && s.y >= 0f ? new Vector2(s.x, -s.y) : new Vector2(64f, -360f);
    }

    internal static Vector2 Clamp(Vector2 p, float sw, float h)
    {
        // Keeps the window 16 units inside both side edges; Max keeps the range valid when the
        // screen is narrower than the window.
        p.x = Mathf.Clamp(p.x, 16f, Mathf.Max(16f, sw - W - 16f));
        // Keeps the window 16 units inside the top and bottom edges; with h = 220 the range is
        // −844 to −16.
        p.y = Mathf.Clamp(p.y, -(1080f - h - 16f), -16f);
        return p;
    }

    private sealed class Drag : MonoBehaviour, IDragHandler, IEndDragHandler
    {
        public void OnDrag(PointerEventData e)
        {
            var rt = (RectTransform)transform;
            // Screen pixels are canvas units × scaleFactor.
            float f = _canvas != null && _canvas.scaleFactor > 0 ? _canvas.scaleFactor : 1f;
            // Divides by the scale factor to turn the pointer's pixel delta into canvas units.
            rt.anchoredPosition += e.delta / f;
        }

        public void OnEndDrag(PointerEventData e)
        {
            var rt = (RectTransform)transform;
            // Clamping happens only when the drag ends, so during a drag the window can pass the
            // screen edges.
            rt.anchoredPosition = Clamp(
                rt.anchoredPosition,
                Screen.width * 1080f / Mathf.Max(1, Screen.height),
                rt.sizeDelta.y);
            // Stored with y going down from the top edge.
            TournamentPlugin.SpectatorBox.Value = new Vector2(rt.anchoredPosition.x, -rt.anchoredPosition.y);
        }
    }
}

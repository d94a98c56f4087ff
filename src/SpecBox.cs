/*
 * Draws a draggable spectator window over the lobby list, with one row per offered seat, the names
 * taken, open rows and a join or leave button. Tick is driven by Lobby.Tick, refreshes at most
 * every 0.2 seconds, and rebuilds the whole window only when a text key of the shown state
 * changes. The window keeps its position through rebuilds, is clamped after each drag, and is
 * saved to config with y flipped.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace StraftatTournaments;

internal static class SpecBox
{
    /// <summary>
    /// Window width and the spacings used by both Height and Build.
    /// </summary>
    private const float W = 320f;
    private const float Pad = 20f;
    private const float Row = 40f;
    private const float Gap = 8f;
    private const float Head = 36f;

    /// <summary>
    /// Key of the state last drawn; clearing it forces a rebuild.
    /// </summary>
    private static string _shown = "";
    /// <summary>
    /// Message returned by the last join or leave request, shown under the rows.
    /// </summary>
    private static string _note = "";
    private static Canvas _canvas;
    private static RectTransform _root;
    private static GameObject _cover;
    /// <summary>
    /// Earliest time to search for the cover object again, so the name lookup runs at most twice a
    /// second.
    /// </summary>
    private static float _coverLook;
    /// <summary>
    /// Earliest time for the next full refresh.
    /// </summary>
    private static float _look;
    /// <summary>
    /// Whether the last refresh wanted the box visible, so throttled ticks can show it again.
    /// </summary>
    private static bool _want;

    private sealed class Drag : MonoBehaviour, IDragHandler, IEndDragHandler
    {
        public void OnDrag(PointerEventData e)
        {
            RectTransform t = (RectTransform)transform;
            // Pointer delta is in screen pixels; dividing by the canvas scale factor turns it into
            // canvas units, with 1 used when the factor is unset.
            float f = _canvas != null && _canvas.scaleFactor > 0f ? _canvas.scaleFactor : 1f;
            t.anchoredPosition += e.delta / f;
        }

        public void OnEndDrag(PointerEventData e)
        {
            RectTransform t = (RectTransform)transform;
            // Width is the screen width scaled to a height of 1080, matching the vertical range in
            // Clamp.
            t.anchoredPosition = Clamp(t.anchoredPosition,
                Screen.width * 1080f / Mathf.Max(1, Screen.height), t.sizeDelta.y);
            // Saved with y flipped so the stored values are non-negative; Start reads a negative
            // component as no saved position.
            TournamentPlugin.SpectatorBox.Value = new Vector2(t.anchoredPosition.x, -t.anchoredPosition.y);
        }
    }

    /// <summary>
    /// True while a panel is loading, the settings hold a local player, or the cover object is
    /// active. An exception is logged once and counts as not busy.
    /// </summary>
    private static bool Busy()
    {
        try
        {
            if (Panel.Loading())
            {
                return true;
            }

            Settings s = Settings.Instance;
            if (s != null && s.localPlayer != null)
            {
                return true;
            }

            if (_cover == null && Time.unscaledTime >= _coverLook)
            {
                _coverLook = Time.unscaledTime + 0.5f;
                _cover = GameObject.Find("ST_Cover");
            }

            if (_cover != null && _cover.activeInHierarchy)
            {
                return true;
            }
        }
        catch (System.Exception e)
        {
            TournamentPlugin.WarnOnce("SpecBox.Busy", e);
        }

        return false;
    }

    /// <summary>
    /// Only deactivates the canvas, keeping the built window and _shown so it can be shown again
    /// cheaply.
    /// </summary>
    internal static void Hide()
    {
        if (_canvas != null && _canvas.gameObject.activeSelf)
        {
            _canvas.gameObject.SetActive(false);
        }
    }

    internal static void Tick(LobbyController lc)
    {
        if (!Lobby.InMenu() || lc.PlayerListViewContent == null || !lc.PlayerListViewContent.activeInHierarchy || Busy())
        {
            Hide();
            return;
        }

        // Between refreshes, only re-shows a box that the last refresh wanted.
        if (Time.unscaledTime < _look)
        {
            if (_want && _canvas != null && !_canvas.gameObject.activeSelf)
            {
                _canvas.gameObject.SetActive(true);
            }
            return;
        }
        _look = Time.unscaledTime + 0.2f;

        int slots = LobbyState.SpectatorSlots;
        List<LobbyState.Member> names = LobbyState.Members()
            .Where(m => LobbyState.IsSpectator(m.Steam)).ToList();
        // Shown when seats are offered or anyone is spectating.
        _want = slots > 0 || names.Count > 0;
        if (!_want)
        {
            Hide();
            return;
        }

        // Example: two slots, self a fighter, teams not full, no note and one spectator named A
        // give "2|P-|A,"; any change in these forces a rebuild.
        StringBuilder sb = new StringBuilder().Append(slots).Append('|')
            .Append(LobbyState.IsSpectator(LobbyState.Me) ? 'S' : 'P')
            .Append(LobbyState.TeamsFull ? 'F' : '-')
            .Append(_note).Append('|');
        foreach (LobbyState.Member m in names)
        {
            sb.Append(m.Name).Append(',');
        }
        string key = sb.ToString();

        if (_canvas != null && !_canvas.gameObject.activeSelf)
        {
            _canvas.gameObject.SetActive(true);
        }

        // Skips the rebuild when nothing changed, unless the canvas was never made.
        if (key == _shown && _canvas != null)
        {
            return;
        }

        _shown = key;
        Build(names.Select(m => m.Name).ToList(), slots);
    }

    private static float Height(int rows)
    {
        // Example: two rows and no note give 20+36+8+2*48-8+20 = 172; zero rows give 76.
        return Pad + Head + Gap + rows * (Row + Gap) - Gap + (_note != "" ? 28f : 0f) + Pad;
    }

    private static void Build(List<string> names, int slots)
    {
        UI.Prepare();
        UI.EnsureEventSystem();

        if (_canvas == null)
        {
            _canvas = UI.MakeCanvas("DT_Spectators", 1100);
        }

        // Rows cover every offered seat and extend past that count so extra spectators are still
        // listed.
        int rows = Mathf.Max(slots, names.Count);
        float h = Height(rows);

        // An existing window keeps its position through the rebuild; the first build uses the
        // saved or default position.
        Vector2 keep = _root != null
            ? _root.anchoredPosition
            : Start();

        if (_root != null)
        {
            Object.Destroy(_root.gameObject);
        }

        Image box = UI.Window(_canvas.transform);
        GameObject go = box.gameObject;
        _root = box.rectTransform;
        UI.At(_root, 0f, 0f, W, h);
        _root.anchoredPosition = Clamp(keep, Screen.width * 1080f / Mathf.Max(1, Screen.height), h);
        go.AddComponent<Drag>();

        UI.At(UI.Label(_root, "spectators", 22f, UI.Txt, TextAlignmentOptions.MidlineLeft, true).rectTransform, Pad, Pad, 280f, Head);
        TextMeshProUGUI count = UI.Label(_root, names.Count + " / " + slots, 16f, UI.Dim, TextAlignmentOptions.MidlineRight, true);
        UI.At(count.rectTransform, Pad, Pad, 280f, Head);

        bool watching = LobbyState.IsSpectator(LobbyState.Me);
        // Leave shows while spectating; join shows only while seats are free.
        if (watching || names.Count < slots)
        {
            Button b = UI.Btn(_root, watching ? "leave" : "join", 15f, delegate
            {
                // Clearing _shown and _look makes the next tick rebuild at once so the returned
                // note appears.
                _note = LobbyState.AskSeat(!watching);
                _shown = "";
                _look = 0f;
            }, true);
            // Sits left of the count's own width.
            float cw = count.GetPreferredValues(count.text).x;
            UI.At((RectTransform)b.transform, W - Pad - cw - 12f - 70f, Pad + 4f, 70f, 28f);
        }

        // Rows stack below the header, each one Row high plus Gap.
        float y = Pad + Head + Gap;
        for (int i = 0; i < rows; i++)
        {
            bool taken = i < names.Count;
            Image row = UI.Panel(_root, UI.Tint(taken ? 0.1f : 0.04f), UI.RoundSmall);
            UI.At(row.rectTransform, Pad, y, W - 2f * Pad, Row);
            TextMeshProUGUI name = UI.Label(row.rectTransform,
                taken ? names[i] : "open", 18f, taken ? UI.Txt : UI.Mix(0.4f), TextAlignmentOptions.MidlineLeft, false);
            UI.Fill(name.rectTransform);
            name.margin = new Vector4(16f, 0f, 16f, 0f);
            y += Row + Gap;
        }
        y -= Gap;

        if (_note != "")
        {
            UI.At(UI.Label(_root, _note, 15f, UI.Dim, TextAlignmentOptions.MidlineLeft, true).rectTransform,
                Pad, y + 4f, W - 2f * Pad, 24f);
        }

        UI.Seal(box);
    }

    /// <summary>
    /// A negative saved component means nothing was saved, which gives the default (64, -360).
    /// </summary>
    private static Vector2 Start()
    {
        Vector2 last = TournamentPlugin.SpectatorBox.Value;
        return last.x >= 0f && last.y >= 0f ? new Vector2(last.x, -last.y) : new Vector2(64f, -360f);
    }

    /// <summary>
    /// Limits x to 16 through sw - W - 16 and y to -(1080 - h - 16) through -16. Example: 1920 wide
    /// with h 172 gives x from 16 to 1584 and y from -892 to -16.
    /// </summary>
    internal static Vector2 Clamp(Vector2 p, float sw, float h)
    {
        p.x = Mathf.Clamp(p.x, 16f, Mathf.Max(16f, sw - W - 16f));
        p.y = Mathf.Clamp(p.y, -(1080f - h - 16f), -16f);
        return p;
    }
}

/*
 * Shows at most one notice, centred at the top of the screen, about map bans or a one-off message.
 * Tick polls LobbyState.Ban every frame and compares its sequence number and ban count with the
 * last values seen, so a notice appears only when something changed. Say takes over Tick for eight
 * seconds. Show rebuilds the window from scratch each time and destroys the previous one.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace StraftatTournaments
{
    // A small notice at the top of the screen about map bans.
    internal static class Popup
    {
        const float W = 520, H = 112, Pad = 20;

        static Canvas _canvas;
        static RectTransform _root;
        /// <summary>
        /// A ban whose Seq is 0 counts as already seen, so it raises no start notice.
        /// </summary>
        static int _seenSeq = 0;
        static string _seenTurn = "";
        static float _until;
        static float _sayUntil;

        // A one-off line, overriding the usual popups until it expires.
        internal static void Say(string title, string line)
        {
            Show(title, line, false);
            // Replaces the 15 seconds Show set, and _sayUntil makes Tick leave this notice alone
            // until it expires.
            _until = _sayUntil = Time.unscaledTime + 8f;
        }

        // Watches for a ban that just started and for the turn coming back to you. A turn only raises a
        // notice when something new happened.
        internal static void Tick()
        {
            if (_root != null && Time.unscaledTime < _sayUntil) return;
            // This runs once when a Say expires, or sooner if its window was closed, and clears it
            // before the normal checks resume.
            if (_sayUntil > 0f) { _sayUntil = 0f; Hide(); }

            var bans = LobbyState.Ban;
            // The seen markers are reset, so a ban in the next lobby is new again.
            if (bans == null || !LobbyState.InLobby) { Hide(); _seenTurn = ""; _seenSeq = 0; return; }

            if (bans.Seq != _seenSeq)
            {
                _seenSeq = bans.Seq;
                if (!bans.Done && !Panel.IsOpen)
                    Show("map bans started", bans.CapNames[0] + "  vs  " + bans.CapNames[1], true);
            }

            // The key changes with every ban, e.g. Seq 3 with 2 banned is "3:2", so the turn
            // notice repeats only after someone has banned, not on every frame of your turn.
            string key = bans.Seq + ":" + bans.Banned.Count;
            if (!bans.Done && bans.Turn == LobbyState.Me && key != _seenTurn)
            {
                _seenTurn = key;
                if (!Panel.IsOpen) Show("your turn to ban", bans.Left + " maps left", true);
            }

            // Closes when the panel opens, the bans finish, or the time set by Show or Say has
            // passed.
            if (_root != null && (Panel.IsOpen || bans.Done || Time.unscaledTime > _until)) Hide();
        }

        static void Show(string title, string line, bool open)
        {
            UI.Prepare();
            UI.EnsureEventSystem();
            if (_canvas == null) _canvas = UI.MakeCanvas("DT_TournamentPopup", 1150);
            _canvas.gameObject.SetActive(true);
            // Destroying the old root first keeps at most one notice on screen.
            if (_root != null) Object.Destroy(_root.gameObject);

            var paper = UI.Window(_canvas.transform);
            _root = paper.rectTransform;
            _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 1);
            _root.pivot = new Vector2(0.5f, 1);
            _root.anchoredPosition = new Vector2(0, -40);
            _root.sizeDelta = new Vector2(W, H);

            // This leaves room for the buttons: with the open button it is 520 - 40 - 200 = 280
            // wide, and without it 424.
            float textW = W - 2 * Pad - (open ? 200 : 56);

            UI.At(UI.Label(_root, title, 24, UI.Txt, TextAlignmentOptions.Left, false).rectTransform,
                Pad, Pad, textW, 36);
            UI.At(UI.Label(_root, line, 16, UI.Dim, TextAlignmentOptions.Left, !open).rectTransform,
                Pad, Pad + 32, textW, 44);

            // The open button sits at x = 520 - 20 - 48 - 8 - 140 = 304, centred vertically at y =
            // 32, just left of the close button at x = 452.
            if (open)
                UI.At((RectTransform)UI.Btn(_root, "open", Pad, delegate { Hide(); if (!Panel.IsOpen) Panel.Toggle(); }, true).transform,
                    W - Pad - 48 - 8 - 140, (H - 48) / 2, 140, 48);
            UI.BtnAt(_root, "x", Pad, Hide, W - Pad - 48, (H - 48) / 2, 48, 48, false);

            _until = Time.unscaledTime + 15f;
            UI.Seal(paper);
        }

        static void Hide() { if (_root != null) Object.Destroy(_root.gameObject); _root = null; }
    }
}

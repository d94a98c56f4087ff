using System;
using UnityEngine;
using UnityEngine.UI;

namespace StraftatTournaments;

// Banner at the top of the screen while map bans are on in the lobby: when they
// start and when it's this player's turn to ban. "open" opens the panel, "x"
// dismisses it, and it goes by itself after a while. Say puts up a message of
// its own for a few seconds.
internal static class Popup
{
    const float W = 520, H = 112, Pad = 20;

    static Canvas _canvas;
    static RectTransform _root;
    static int _seenSeq;
    static float _until;
    static float _sayUntil;
    static string _seenTurn = "";

    internal static void Say(string title, string line)
    {
        Show(title, line, open: false);
        // Show sets 15 seconds, and this shortens it to 8.
        _until = _sayUntil = Time.unscaledTime + 8;
    }

    internal static void Tick()
    {
        // A message from Say stays up until its time is over, then goes.
        if (_root != null && Time.unscaledTime < _sayUntil) return;
        // This hides the message once after its time, then resets so later calls skip this.
        if (_sayUntil > 0f) { _sayUntil = 0f; Hide(); }

        var b = LobbyState.Ban;
        // Resetting means a new lobby or round shows its banners again.
        if (b == null || !LobbyState.InLobby) { Hide(); _seenTurn = ""; _seenSeq = 0; return; }

        if (b.Seq != _seenSeq)
        {
            // A new round of bans.
            _seenSeq = b.Seq;
            if (!b.Done && !Panel.IsOpen) Show("map bans started", b.CapNames[0] + "  vs  " + b.CapNames[1], open: true);
        }

        // Each turn is told apart by the seq and how many maps are banned.
        var turn = b.Seq + ":" + b.Banned.Count;
        if (!b.Done && b.Turn == LobbyState.Me && turn != _seenTurn)
        {
            _seenTurn = turn;
            if (!Panel.IsOpen) Show("your turn to ban", b.Left + " maps left", open: true);
        }

        // Opening the panel, bans ending or the 15 seconds running out all take the banner down.
        if (_root != null && (Panel.IsOpen || b.Done || Time.unscaledTime > _until)) Hide();
    }

    static void Show(string title, string line, bool open)
    {
        UI.Prepare();
        UI.EnsureEventSystem();
        if (_canvas == null) _canvas = UI.MakeCanvas("DT_TournamentPopup", 1150);
        ((Component)_canvas).gameObject.SetActive(true);

        // Only one banner at a time, so the old one is destroyed first.
        if (_root != null) UnityEngine.Object.Destroy(((Component)_root).gameObject);
        var img = UI.Window(((Component)_canvas).transform);
        _root = ((Graphic)img).rectTransform;
        _root.anchorMax = _root.anchorMin = new Vector2(0.5f, 1f);
        _root.pivot = new Vector2(0.5f, 1f);
        _root.anchoredPosition = new Vector2(0f, -40f);
        _root.sizeDelta = new Vector2(W, H);

        // 280 wide with the open button, 424 with only the x.
        var textWidth = W - 2 * Pad - (open ? 200f : 56f); // leaves the buttons' side clear
        var heading = UI.Label(_root, title, 24f, UI.Txt, TMPro.TextAlignmentOptions.Left);
        heading.enableWordWrapping = false;
        heading.overflowMode = TMPro.TextOverflowModes.Ellipsis; // a long title can't spill out
        UI.At(heading.rectTransform, Pad, Pad, textWidth, 36f);
        var body = UI.Label(_root, line, 16f, UI.Dim, TMPro.TextAlignmentOptions.Left);
        // Wrapping is on only without the open button, which has the room.
        body.enableWordWrapping = !open;
        body.overflowMode = TMPro.TextOverflowModes.Ellipsis;
        UI.At(body.rectTransform, Pad, Pad + 32f, textWidth, 44f);
        if (open)
            UI.At((RectTransform)UI.Btn(_root, "open", Pad, () => { Hide(); if (!Panel.IsOpen) Panel.Toggle(); }, true).transform,
                W - Pad - 48f - 8f - 140f, (H - 48f) / 2f, 140f, 48f);
        // "x" dismisses the banner
        var x = UI.Btn(_root, "x", Pad, Hide);
        UI.At((RectTransform)x.transform, W - Pad - 48f, (H - 48f) / 2f, 48f, 48f);
        UI.Center(x);

        _until = Time.unscaledTime + 15;
        UI.Seal(img);
    }

    static void Hide() { if (_root != null) UnityEngine.Object.Destroy(((Component)_root).gameObject); _root = null; }
}

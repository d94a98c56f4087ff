/*
 * Draws the tournament interface on its own Unity canvas and keeps it in step with the lobby and
 * updater state. Tick runs every frame: it handles Esc and the rules that open or close the window
 * on their own, then rebuilds everything when the text from Signature differs from the last one
 * shown. Build destroys the previous window objects and lays out either the wide ban window or the
 * main window, placing rows top to bottom with a running y offset and sizing the result in Finish.
 * Buttons go through Click, which logs failures and clears the stored signature so the next Tick
 * rebuilds. The nested behaviours handle dragging the window, dragging players between lists,
 * hover buttons and the floating map picture, and they share static fields such as _moved,
 * _dragging, _hoverSteam and _banSure with the rebuild code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Object;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace StraftatTournaments
{
    // The tournament window. Any change in what it shows rebuilds the whole
    // thing, and when the content is taller than the window it scrolls with
    // its own floating scrollbar.
    internal static class Panel
    {
        /// <summary>
        /// Created once in Build and kept; rebuilds destroy only the windows on it, and Toggle
        /// switches it on and off.
        /// </summary>
        private static Canvas _canvas;
        /// <summary>
        /// Content of the current scroll view. Caption, RowBox, Zone and the button code all parent
        /// to it, so it has to be set from Scroll before any of them runs.
        /// </summary>
        private static RectTransform _root;

        /// <summary>
        /// Signature of the state last built. Signature's result contains '|' and is never empty,
        /// so clearing this to "" forces a rebuild on the next Tick.
        /// </summary>
        private static string _shown = "";
        /// <summary>
        /// Bans per captain as picked by the host before a round starts, held at 0 to 20 by its
        /// stepper; 0 turns the start button into starting the match.
        /// </summary>
        private static int _per = 2;

        private const float W = 748f;
        private const float Pad = 28f;
        /// <summary>
        /// 748 - 2 * 28 = 692, the width every row takes inside the padding.
        /// </summary>
        private const float Inner = W - Pad * 2f;
        private const float Row = 48f;
        private const float Gap = 8f;
        private const float Section = 24f;
        /// <summary>
        /// Height kept clear above the viewport for the title; Scroll insets the viewport by it and
        /// Finish adds it to the window height, so both agree.
        /// </summary>
        private const float Top = 84f;
        /// <summary>
        /// Content taller than this scrolls instead of growing the window.
        /// </summary>
        private const float MaxH = 1000f;

        // How much the mouse wheel moves a scroll view.
        private const float WheelPx = 32f;

        /// <summary>
        /// The main window, or the ban window when a round exists; Mover moves it directly.
        /// </summary>
        private static RectTransform _window;

        // Replacing the window puts its scroll back at the top, so the offset
        // is read before destroying and put back after.
        private static float _mainOffset;
        private static float _sideOffset;

        // The Esc press that closed the window must not reach the game's own
        // menu as well, so it is held here until the key is released.
        private static bool _escHeld;
        /// <summary>
        /// Starts far in the past so the frame check in SwallowEscape cannot match before the first
        /// press.
        /// </summary>
        private static int _escFrame = -10;

        /// <summary>
        /// Kept in step with the canvas's active state by Toggle.
        /// </summary>
        private static bool _open;
        /// <summary>
        /// Pause state when the window opened, given back on close outside a match.
        /// </summary>
        private static bool _pauseBefore;
        /// <summary>
        /// Lets a window opened during a match stay open there, while Tick closes one opened
        /// earlier once a match starts.
        /// </summary>
        private static bool _openedInMatch;

        // The last bans sequence seen, so a new round of bans can open the window.
        private static int _seenSeq = -1;

        // Dragging the window off the middle. The window is rebuilt for
        // anything that changes what is in it, so the offset is put back after
        // every rebuild.
        private static Vector2 _moved = Vector2.zero;
        /// <summary>
        /// Combined width and height of the visible windows, written by Build and BanWindow before
        /// every ClampMove so the limits match the current size.
        /// </summary>
        private static float _both = W;
        private static float _top;

        // The areas a dragged row is released over to move a player between
        // the players and the spectators.
        private static RectTransform _playersZone;
        /// <summary>
        /// Set from PlayerRow's lists through Players; RowDrag tests the drop point against these.
        /// </summary>
        private static RectTransform _specZone;
        /// <summary>
        /// True while a row is being dragged; Tick skips rebuilding then, which would otherwise
        /// destroy the dragged row and its handler.
        /// </summary>
        private static bool _dragging;

        // A second window to the right holds the maps.
        private const float SideW = 520f;
        /// <summary>
        /// Also used as the general inner inset for labels and the tooltip's distance from the
        /// screen edge.
        /// </summary>
        private const float Between = 16f;
        // The ban window is wider than the main one so the maps fit six across.
        private const float BanW = 1040f;
        /// <summary>
        /// The maps window and its scroll content; cleared on every rebuild.
        /// </summary>
        private static RectTransform _side;
        private static RectTransform _sideBody;
        /// <summary>
        /// Only successfully loaded textures are stored. The count of them is part of the
        /// signature, so an avatar arriving late triggers a rebuild.
        /// </summary>
        private static readonly Dictionary<ulong, Texture2D> _avatars = new Dictionary<ulong, Texture2D>();
        /// <summary>
        /// Per Steam id, the time before which Avatar will not ask Steam again.
        /// </summary>
        private static readonly Dictionary<ulong, float> _avatarTry = new Dictionary<ulong, float>();

        // A ban takes a second press within a few seconds to go through.
        private static ulong _banSure;
        /// <summary>
        /// Id of the row under the cursor, so a rebuild can show that row's buttons again.
        /// </summary>
        private static ulong _hoverSteam;
        /// <summary>
        /// _sayTo, _say and _sayUntil hold a short message shown in place of one row's buttons
        /// until the deadline.
        /// </summary>
        private static ulong _sayTo;
        private static string _say = "";
        private static float _sayUntil;
        /// <summary>
        /// Deadline for the second press on a ban; the confirm state counts only while the current
        /// time is below it.
        /// </summary>
        private static float _banUntil;

        // The map picture follows the cursor and floats on top of everything
        // else on the canvas.
        private static readonly Dictionary<string, Texture2D> _pictures =
            new Dictionary<string, Texture2D>();

        /// <summary>
        /// Fixed width of the picture panel; its height follows the picture's shape.
        /// </summary>
        private const float TipW = 360f;
        private const float TipPad = Gap;
        /// <summary>
        /// The picture panel and its image, built once in ShowMap and reused; _tipMap is the map it
        /// shows now.
        /// </summary>
        private static RectTransform _tip;
        private static RawImage _tipImg;
        private static string _tipMap;

        internal static bool IsOpen { get { return _open; } }

        /// <summary>
        /// Flips the window, saves or restores the game's pause flag and clears the signature so
        /// the next Tick builds fresh. Opening inside a lobby also asks the updater to check.
        /// </summary>
        internal static void Toggle()
        {
            _open = !_open;
            var pause = PauseManager.Instance;
            if (_open)
            {
                // Remembered so Tick does not close a window the player opened during a match.
                _openedInMatch = LobbyState.InMatch;
                _pauseBefore = pause != null && pause.pause;
                if (pause != null) pause.pause = true;
                if (LobbyState.InLobby) Updater.CheckNow();
            }
            else if (pause != null)
            {
                // Closing outside a match gives the pause back as it was; inside
                // one it never leaves the game paused.
                pause.pause = !LobbyState.InMatch && _pauseBefore;
            }
            // Forces a rebuild; the canvas may not exist yet on the first open, in which case
            // Build creates it with the current _open.
            _shown = "";
            if (_canvas != null) _canvas.gameObject.SetActive(_open);
        }

        /// <summary>
        /// True while the Esc press that closed the window is still down. Example: Esc on frame 500
        /// sets _escFrame to 500; frames 500 and 501 return true without reading the key; from 502
        /// on it stays true only while Esc is held, and resets once it is released.
        /// </summary>
        internal static bool SwallowEscape
        {
            get
            {
                if (!_escHeld)
                    return false;
                // As long as the same press is still the latest event.
                if (Time.frameCount - _escFrame <= 1)
                    return true;
                // Once the key really is up there is nothing left to swallow.
                if (!Input.GetKey(KeyCode.Escape))
                    _escHeld = false;
                return _escHeld;
            }
        }

        // Called every frame; this only shows the state the rest of the plugin
        // leaves behind.
        internal static void Tick()
        {
            // Reading the property here clears _escHeld after release even when nothing else asks
            // for it.
            if (_escHeld)
                _ = SwallowEscape;

            bool inMatch = LobbyState.InMatch;
            if (_open)
            {
                // Closes for a loading screen, or when a match starts after the window was opened
                // outside one.
                if (Loading() || (inMatch && !_openedInMatch))
                    Toggle();
            }
            // A new round of bans opens the window on its own.
            var bans = LobbyState.InLobby ? LobbyState.Ban : null;
            // 0 when outside a lobby or with no round, so leaving a lobby also counts as a change.
            int bansSeq = bans != null ? bans.Seq : 0;
            if (bansSeq != _seenSeq)
            {
                // _seenSeq is below zero only before the first Tick, so a round already running at
                // start never opens the window; later changes do, if that round is unfinished.
                bool open = _seenSeq >= 0 && bans != null && !bans.Done;
                _seenSeq = bansSeq;
                if (open && !_open && !LobbyState.InMatch && !Loading())
                    Toggle();
            }
            if (!_open)
                return;

            // Esc typed into chat is left alone. Closing returns at once so nothing is built for a
            // window that is now hidden.
            if (Input.GetKeyDown(KeyCode.Escape) && !TournamentPlugin.Chatting())
            {
                _escFrame = Time.frameCount;
                _escHeld = true;
                Toggle();
                return;
            }

            // Runs before the rebuild check so the map picture follows the cursor on frames that
            // do not rebuild.
            FollowMouse();
            if (_dragging)
                return;

            // A missing canvas also forces the first build.
            string sig = Signature();
            if (sig == _shown && _canvas != null)
                return;
            _shown = sig;
            Build();
        }

        // Whether the game is showing its loading screen.
        private static bool Loading()
        {
            // Any exception from the game's objects is treated as not loading.
            try
            {
                var motor = SceneMotor.Instance;
                return motor != null && (motor.inLoadingScreen
                    || (motor._loaderCanvas != null && motor._loaderCanvas.activeSelf));
            }
            catch { return false; }
        }

        /// <summary>
        /// Joins, with '|' between them, the values the window shows; Tick rebuilds when the result
        /// changes. A value that affects the layout but is left out here is not redrawn when it
        /// changes. The ban confirm and the row message count only before their deadlines, so when
        /// one expires the string changes and the row goes back without a click.
        /// </summary>
        private static string Signature()
        {
            var border = new System.Text.StringBuilder();
            border.Append(Updater.Status).Append('|')
                .Append(Updater.PlaylistName).Append('|')
                .Append(Updater.SwapperName).Append('|')
                .Append(TournamentPlugin.Pool.Value).Append('|')
                .Append(LobbyState.InLobby).Append(LobbyState.IsHost).Append('|')
                .Append(LobbyState.Note).Append('|').Append(_per).Append('|')
                .Append(_avatars.Count(kv => kv.Value != null)).Append('|')
                .Append(_banSure != 0 && Time.unscaledTime < _banUntil ? _banSure : 0UL).Append('|')
                .Append(_sayTo != 0 && Time.unscaledTime < _sayUntil ? _sayTo : 0UL).Append('|')
                .Append(LobbyState.SpectatorSlots).Append('|')
                .Append(LobbyState.TeamSlots).Append('|')
                .Append(LobbyState.PlayingTeams)
                .Append(LobbyState.PlayersReady() ? 'R' : '-');
            // Per member: id, team, spectator flag, name, whether an avatar is loaded and the
            // reported mod version.
            foreach (var m in LobbyState.Members())
                border.Append(m.Steam).Append(m.Team)
                    .Append(LobbyState.IsSpectator(m.Steam) ? "s" : "")
                    .Append(m.Name)
                    .Append(Avatar(m.Steam) != null ? "a" : "")
                    .Append(LobbyState.ModOf(m.Steam)).Append(',');
            // The round's sequence, ban count, bans each and both captains, so every ban made
            // rebuilds the grid.
            var bans = LobbyState.Ban;
            if (bans != null)
                border.Append('|').Append(bans.Seq).Append(':')
                    .Append(bans.Banned.Count).Append(':').Append(bans.Per).Append(':')
                    .Append(bans.Caps[0]).Append(bans.Caps[1]);
            border.Append('|').Append(string.Join(",",
                LobbyState.Captains.Select(c => c.ToString())));
            return border.ToString();
        }

        /// <summary>
        /// Rebuilds the visible windows from scratch, keeping the canvas, the scroll offsets and
        /// the drag offset across rebuilds.
        /// </summary>
        private static void Build()
        {
            // Runs before any UI element is created.
            UI.Prepare();
            UI.EnsureEventSystem();

            // Made once, with sort order 1200.
            if (_canvas == null)
            {
                _canvas = UI.MakeCanvas("DT_Tournament", 1200);
                _canvas.gameObject.SetActive(_open);
            }

            // Read before the objects are destroyed, since a fresh scroll view starts at the top.
            if (_root != null) _mainOffset = _root.anchoredPosition.y;
            if (_sideBody != null) _sideOffset = _sideBody.anchoredPosition.y;
            // Unity destroys at the end of the frame, so the old windows still exist while the new
            // ones are built.
            if (_window != null) UnityEngine.Object.Destroy(_window.gameObject);
            if (_side != null) UnityEngine.Object.Destroy(_side.gameObject);
            _sideBody = null;
            _root = null;
            _side = null;
            _window = null;
            // Hides the picture because the tile under the cursor is about to go.
            HideMap(null);

            var back = UI.Window(_canvas.transform);
            _window = back.rectTransform;
            _window.anchorMin = _window.anchorMax = new Vector2(0.5f, 0.5f);

            bool bansing = LobbyState.InLobby && LobbyState.Ban != null && !LobbyState.Ban.Done;

            // Any round in a lobby, finished or not, uses the wide ban window instead and returns
            // from there.
            if (LobbyState.InLobby && LobbyState.Ban != null)
            {
                BanWindow(back, LobbyState.Ban);
                return;
            }

            // An invisible bar along the top that takes the drags moving the window.
            var bar = UI.Panel(_window, new Color(0, 0, 0, 0), null);
            // The bar is transparent but must still take raycasts, or Mover would never get the
            // drag events.
            bar.raycastTarget = true;
            // Covers the full width and the top 72 units, above the scroll viewport.
            UI.At(bar.rectTransform, 0, 0, W, 72);
            bar.gameObject.AddComponent<Mover>();

            var title = UI.Label(_window, bansing ? "map bans" : "Straftat Tournaments", 28f, UI.Txt,
                TextAlignmentOptions.MidlineLeft);
            UI.At(title.rectTransform, Pad, 22, 400, 40);
            if (!bansing)
            {
                // The version label goes 10 units after the measured width of the title text.
                float width = title.GetPreferredValues(title.text).x;
                UI.At(UI.Label(_window, "1.5.1", 18f, UI.Dim, TextAlignmentOptions.MidlineLeft).rectTransform,
                    Pad + width + 10, 25, 120, 40);
            }

            var quit = UI.Btn(_window, "x", 20f, Toggle);
            UI.At((RectTransform)quit.transform, W - Pad - 40, 22, 40, 40);
            UI.Center(quit);

            // Everything below is laid out in the scroll content, with y growing downward from 0.
            var parts = Scroll(_window);
            _root = parts.content;
            float y = 0f;
            if (bansing) Bans(ref y, false);
            else Tournament(ref y);
            if (!bansing)
            {
                if (!LobbyState.InLobby)
                {
                    Caption("lobby", ref y);
                    Line(ref y, "join or host a lobby for spectators and map bans", UI.Dim);
                }
                else
                {
                    Players(ref y);
                    Bans(ref y, true);
                }
            }
            // A lobby note is added at the end of whichever page was built.
            if (LobbyState.Note != "")
                Line(ref y, LobbyState.Note, UI.Txt);

            // y - Gap drops the gap added after the last row; the window height comes back.
            float bot = Finish(parts, _window, W, y - Gap, _mainOffset);
            UI.Seal(back);

            // 0 when there is no maps window, so only the main window's height counts.
            float sideH = LobbyState.InLobby && LobbyState.Ban != null
                ? MapsWindow(LobbyState.Ban) : 0f;

            // The maps window sits to the right when it is there, and both
            // share the same top so they line up.
            float both = _side != null ? W + Between + SideW : W;
            // With a top-left pivot on a centre anchor, x of -both / 2 and y of half the taller
            // height centre the pair. Example: both 748 and height 600 give (-374, 300), so the
            // window spans -374 to 374 and 300 to -300 around the centre.
            float half = Mathf.Max(bot, sideH) / 2f;
            _window.pivot = new Vector2(0f, 1f);
            _both = both;
            _top = Mathf.Max(bot, sideH);
            // The drag offset is clamped again because the window may have changed size.
            _moved = ClampMove(_moved);
            _window.anchoredPosition = new Vector2(-both / 2f, half) + _moved;

            if (_side != null)
            {
                _side.anchorMin = _side.anchorMax = new Vector2(0.5f, 0.5f);
                _side.pivot = new Vector2(0f, 1f);
                // Sits W + Between to the right of the main window's left edge, sharing its top.
                _side.anchoredPosition = new Vector2(-both / 2f + W + Between, half) + _moved;
            }

            // The picture is on top of both windows or it would be hidden
            // behind whichever one of them draws second.
            if (_tip != null) _tip.SetAsLastSibling();
        }

        // How far the windows may go from the middle at the size they are at
        // now, so they stay on the screen.
        private static Vector2 ClampMove(Vector2 m)
        {
            // Works in units where the screen is 1080 tall. Example: a 1920 by 1080 screen,
            // windows 748 wide and 600 tall give lim (1920 - 748) / 2 - 16 = 570 and hi (1080 -
            // 600) / 2 - 16 = 224. A window larger than the screen gets 0, so it cannot move that
            // way.
            float by = Screen.width * 1080f / Mathf.Max(1, Screen.height);
            const float bo = 1080f;
            float lim = Mathf.Max(0f, (by - _both) / 2f - Between);
            float hi = Mathf.Max(0f, (bo - _top) / 2f - Between);
            return new Vector2(Mathf.Clamp(m.x, -lim, lim), Mathf.Clamp(m.y, -hi, hi));
        }

        // ---- pages ------------------------------------------------------

        private static void Tournament(ref float y)
        {
            // Pool row with arrows and current pool, then the updater status row with its check
            // button.
            Caption("map pool", ref y);
            string pool = Updater.PoolName;
            // The name shows dim "none set" when no pool is set.
            var row = RowBox(ref y, pool != "" ? pool : "none set", 22f,
                pool != "" ? null : (Color?)UI.Dim, true);
            if (Updater.PlaylistMaps > 0)
                RightText(row, Updater.PlaylistMaps + " maps"
                    + (Updater.SwapperName != "" ? ", swapper" : ""));

            // Either arrow swaps the pool, for whoever may change it.
            bool editable = !LobbyState.InLobby || LobbyState.IsHost;
            // x is the left edge for the next control in the row, starting 8 in.
            float x = 8f;
            if (editable)
            {
                // Both arrows call the same SwapPool.
                var previous = UI.Btn(row, "<", 20f, () => Click(Updater.SwapPool));
                UI.At((RectTransform)previous.transform, x, 4, 40, 40);
                UI.Center(previous);
                x += 44;
            }

            // Well showing the pool value from the plugin's config.
            var well = UI.Accent(row);
            UI.At(well.rectTransform, x, 4, 64, 40);
            UI.Fill(UI.Label(well.transform, TournamentPlugin.Pool.Value, 18f, UI.Txt,
                TextAlignmentOptions.Center).rectTransform, 0f);
            x += 68;

            if (editable)
            {
                var next = UI.Btn(row, ">", 20f, () => Click(Updater.SwapPool));
                UI.At((RectTransform)next.transform, x, 4, 40, 40);
                UI.Center(next);
                x += 40;
            }

            // The pool's name moves past the buttons.
            if (row.GetChild(0) is RectTransform name)
            {
                // Child 0 is the label RowBox made first. Example, editable: x = 8 + 44 + 68 + 40
                // = 160, so the name starts at 176 with width 692 - 160 - 16 - 200 = 316, leaving
                // the right side to the map count.
                UI.At(name, x + Between, 0f,
                    Inner - x - Between - 200f, Row);
            }

            // The status row gets a check button at its right end.
            var refresh = UI.Btn(RowBox(ref y, Updater.Status, 18f, UI.Dim, false),
                "check now", 18f, Updater.CheckNow, false);
            UI.At((RectTransform)refresh.transform, Inner - 188f, 4, 180, 40);
            UI.Center(refresh);
            y += Section;
        }

        /// <summary>
        /// Splits the lobby into players and spectators and records a drop zone around each list
        /// for RowDrag.
        /// </summary>
        private static void Players(ref float y)
        {
            bool host = LobbyState.IsHost;
            var everyone = LobbyState.Members();
            var players = everyone
                .Where(m => !LobbyState.IsSpectator(m.Steam)).ToList();
            var specs = everyone
                .Where(m => LobbyState.IsSpectator(m.Steam)).ToList();

            Caption("players", ref y);
            // Top of the players list, for its drop zone.
            float zoneStart = y;
            foreach (var m in players) PlayerRow(m, false, host, ref y);
            if (players.Count == 0) Line(ref y, "no players", UI.Dim);
            // The zone ends at the last row's bottom, without the trailing gap.
            _playersZone = Zone(zoneStart, y - Gap);

            // Open slots are filled up to this count below the spectators.
            int cap = LobbyState.SpectatorSlots;
            Caption("spectators", ref y, specs.Count + " / " + cap);
            zoneStart = y;
            foreach (var m in specs) PlayerRow(m, true, host, ref y);
            // Open spectator slots show as empty rows.
            for (int i = specs.Count; i < cap; i++)
            {
                // Each open slot is a faint outlined row reading "open".
                var slot = UI.Panel(_root, UI.Tint(0.03f), UI.RoundSmall);
                UI.At(slot.rectTransform, Pad, y, Inner, Row);
                UI.Edge(slot, UI.Tint(0.12f), true);
                UI.At(UI.Label(slot.transform, "open", 18f, UI.Mix(0.4f),
                    TextAlignmentOptions.MidlineLeft).rectTransform, Between, 0f,
                    660f, Row);
                y += Row + Gap;
            }
            _specZone = Zone(zoneStart, y - Gap);

            // The host gets a stepper that writes the plugin's config value, from
            // LobbyState.Watching up to 6; others see the number only.
            var slots = RowBox(ref y, "spectator slots");
            if (host) Stepper(slots, cap,
                () => TournamentPlugin.SpectatorSlots.Value =
                    Mathf.Max(LobbyState.Watching, TournamentPlugin.SpectatorSlots.Value - 1),
                () => TournamentPlugin.SpectatorSlots.Value =
                    Mathf.Min(6, TournamentPlugin.SpectatorSlots.Value + 1));
            else RightText(slots, cap.ToString());
            y += Section;
        }

        // The area a dragged row is released over to count as moving it.
        private static RectTransform Zone(float top, float bottom)
        {
            // An empty node with no graphic, at least one row tall so a list with nothing in it
            // still has an area to drop on.
            var zone = UI.Node("zone", _root);
            UI.At(zone, Pad, top, Inner, Mathf.Max(Row, bottom - top));
            return zone;
        }

        /// <summary>
        /// One member row: avatar, name, team, captain and mod tags, and for the host the drag
        /// handler and the hover buttons.
        /// </summary>
        private static void PlayerRow(LobbyState.Member m, bool spec, bool host, ref float y)
        {
            bool captain = LobbyState.IsCaptain(m.Steam);
            var row = RowBox(ref y, m.Name, 20f, spec ? UI.Dim : UI.Txt, false);
            // Child 0 is the name label from RowBox; it is resized below and by RowHover.
            var text = row.GetChild(0) as RectTransform;

            // 32 by 32 avatar at the left, or a grey square until one loads.
            var picture = UI.Node("avatar", row).gameObject.AddComponent<RawImage>();
            picture.raycastTarget = false;
            UI.At(picture.rectTransform, 8, 8, 32, 32);
            var face = Avatar(m.Steam);
            if (face != null)
            {
                picture.texture = face;
                // Steam's image rows run top first and Unity's bottom first, so the picture is
                // flipped vertically.
                picture.uvRect = new Rect(0, 1, 1, -1);
            }
            else picture.color = UI.Tint(0.14f);

            // Teams are shown from 1; the text is empty unless teams are in play.
            string team = LobbyState.PlayingTeams ? "team " + (m.Team + 1) : "";
            // Spectators get no team or captain text.
            string tag = spec ? "" : team + (captain ? (team != "" ? ", captain" : "captain") : "");
            // "no mod" when nothing is reported; otherwise any version other than 1.5.1 is marked
            // old or newer. Example: 1.4.0 compares lower and reads "old 1.4.0".
            var far = LobbyState.ModOf(m.Steam);
            string not = "";
            if (far == "") not = "no mod";
            else if (far != "1.5.1")
                not = (LobbyState.CompareVersions(far, "1.5.1") < 0 ? "old " : "newer ") + far;
            if (not != "") tag = tag != "" ? tag + ", " + not : not;
            // A version mismatch shows in full text colour, plain tags dim.
            var role = UI.Label(row, tag, 16f, not != "" ? UI.Txt : UI.Dim, TextAlignmentOptions.MidlineRight);
            UI.At(role.rectTransform, 476f, 0f, 200, Row);

            // Name width while no buttons show.
            float pill = 363.2f;
            if (text != null) UI.At(text, 52f, 0f, pill, Row);

            // Only the host gets dragging and buttons.
            if (!host) return;
            var steam = m.Steam;
            var drag = row.gameObject.AddComponent<RowDrag>();
            drag.Steam = steam;
            drag.Name = m.Name;
            drag.Spec = spec;
            // The row itself has to catch pointers for the drag to start
            // anywhere on it.
            row.GetComponent<Image>().raycastTarget = true;

            // A message from Say takes the place of the buttons and role text until it expires.
            if (_sayTo == steam && Time.unscaledTime < _sayUntil)
            {
                var said = UI.Accent(row);
                var what = UI.Label(said.transform, _say, 16f, UI.Txt, TextAlignmentOptions.Center);
                what.enableWordWrapping = false;
                float sayWidth = what.GetPreferredValues(_say).x + 32f;
                // Right-aligned and sized to the text plus 32 units.
                UI.At(said.rectTransform, Inner - Gap - sayWidth, 4f, sayWidth, 40f);
                UI.Fill(what.rectTransform, 0f);
                role.gameObject.SetActive(false);
                return;
            }

            // The host's own row gets no kick or ban.
            bool me = steam == LobbyState.Me;
            // Each entry is label, action, highlighted state and button width.
            var tools = new List<(string Label, Action Act, bool On, float Width)>();
            // Spectators cannot be made captain; the button is highlighted on the current captain.
            if (!spec) tools.Add((captain ? "captain" : "make captain",
                () => LobbyState.MakeCaptain(steam), captain, 140f));
            // This row's ban waits for its second press.
            bool sure = _banSure == steam && Time.unscaledTime < _banUntil;
            if (!me)
            {
                tools.Add(("kick", () => Kick(steam, false), false, 64f));
                tools.Add((sure ? "sure?" : "ban", () => Ban(steam), sure, 64f));
            }
            // Only reached with no entries, which is the host's own row as a spectator.
            if (tools.Count == 0) return;

            // The buttons sit at the row's right end and the name narrows to
            // make room for them while they show.
            float width = tools.Sum(x => x.Width) + Gap * (tools.Count - 1);
            // Example with all three buttons: 140 + 64 + 64 + 2 * 8 = 284 wide, starting at 692 -
            // 8 - 284 = 400.
            float start = Inner - Gap - width;
            // Example: min(415.2, 400) - 52 - 8 = 340, the name's width while the buttons show.
            float narrow = Mathf.Min(52f + pill, start) - 52f - Gap;
            var actions = UI.Node("actions", row);
            UI.At(actions, start, 4, width, 40);
            float sx = 0f;
            foreach (var tool in tools)
            {
                var action = tool.Act;
                // Copied to a local first so each button's lambda keeps its own action.
                var b = UI.Btn(actions, tool.Label, 18f, () => Click(action), tool.On);
                UI.At((RectTransform)b.transform, sx, 0, tool.Width, 40);
                UI.Center(b);
                sx += tool.Width + Gap;
            }
            // Swaps buttons and role text on hover and narrows the name.
            var hover = row.gameObject.AddComponent<RowHover>();
            hover.Show = actions.gameObject;
            hover.Hide = role.gameObject;
            hover.Steam = steam;
            hover.Name = text;
            hover.Wide = pill;
            hover.Narrow = narrow;
            // A row rebuilt under the cursor, or waiting for a ban to be
            // confirmed, keeps its buttons showing.
            hover.Set(sure || _hoverSteam == steam);
        }

        // The host starts the bans or the match; the captains take turns
        // banning maps.
        private static void Bans(ref float y, bool caption)
        {
            // The ban section of the main page: setup and start for the host, or the state of a
            // round.
            bool host = LobbyState.IsHost;
            var bans = LobbyState.Ban;
            if (caption) Caption("map bans", ref y);

            // With no round the host picks bans per captain and starts; others only see a note.
            if (bans == null)
            {
                if (!host)
                {
                    Line(ref y, "the host starts the map bans or the match", UI.Dim);
                    return;
                }
                // The count stays in _per until the start button sends it.
                Stepper(RowBox(ref y, "bans per captain"), _per,
                    () => _per = Mathf.Max(0, _per - 1),
                    () => _per = Mathf.Min(20, _per + 1));
                Button start;
                // A positive count starts bans; 0 starts the match straight away.
                if (_per > 0)
                {
                    start = UI.Btn(_root, "start map bans", 22f,
                        () => Click(() => LobbyState.StartBans(_per)), true);
                }
                else
                {
                    bool ready = LobbyState.PlayersReady();
                    start = UI.Btn(_root, ready ? "start match"
                        : "start match (not everyone is ready)", 22f,
                            () => Click(LobbyState.StartMatch), true);
                    // Greyed out while not every player is ready.
                    Able(start, ready);
                }
                UI.At((RectTransform)start.transform, Pad, y, Inner, Row);
                y += Row + Gap;
                return;
            }

            // True only during an unfinished round when it is this player's turn.
            bool my = !bans.Done && bans.Turn == LobbyState.Me;
            string one = LobbyState.NameOf(bans.Caps[0], bans.CapNames[0]);
            string two = LobbyState.NameOf(bans.Caps[1], bans.CapNames[1]);
            RightText(RowBox(ref y, one + "  vs  " + two), bans.Per + (bans.Per == 1 ? " ban" : " bans") + " each");

            // An even number of bans waits for the first captain, an odd one for the second.
            // Example: after 3 bans it waits for the second.
            string show = bans.Done ? "done, " + bans.Left + " maps left"
                : my ? "your turn, pick a map to ban"
                : "waiting for " + (bans.Banned.Count % 2 == 0 ? one : two);
            var status = RowBox(ref y, show, 20f, my ? UI.Txt : UI.Dim, true);
            // The status row is outlined while it is this player's turn.
            if (my) UI.Edge(status.GetComponent<Image>(), UI.Tint(0.5f), true);

            if (bans.Done)
            {
                bool ready = LobbyState.PlayersReady();
                if (host)
                {
                    var start = UI.Btn(_root, ready ? "start match" : "start match (not everyone is ready)",
                        22f, () => Click(LobbyState.StartMatch), true);
                    Able(start, ready);
                    UI.At((RectTransform)start.transform, Pad, y, Inner, Row);
                    y += Row + Gap;
                }
                else Line(ref y, ready
                    ? "waiting for the host to start the match"
                    : "waiting for everyone to be ready", UI.Dim);
            }

            // The bans can be run again by the host.
            if (!host) return;
            // Only the host reaches here, for a round or none.
            var reset = UI.Btn(_root, "reset map bans", 18f, () => Click(LobbyState.ResetBans));
            UI.At((RectTransform)reset.transform, Pad, y, 220, 40);
            UI.Center(reset);
            // The last item, so no gap follows.
            y += Row;
        }

        // While bans are on, the map list is the window itself, wider than the
        // main one.
        private static void BanWindow(Image window, LobbyState.Bans bans)
        {
            // Builds the ban page straight into the window: title bar, status strip with its
            // buttons, then the maps six across.
            bool host = LobbyState.IsHost;
            bool my = !bans.Done && bans.Turn == LobbyState.Me;
            // 1040 - 56 = 984 units inside the padding.
            float content = BanW - Pad * 2;
            string one = LobbyState.NameOf(bans.Caps[0], bans.CapNames[0]);
            string two = LobbyState.NameOf(bans.Caps[1], bans.CapNames[1]);

            // The bar under the title takes the drags, as on the main window.
            var bar = UI.Panel(_window, new Color(0, 0, 0, 0), null);
            bar.raycastTarget = true;
            UI.At(bar.rectTransform, 0, 0, BanW, 72);
            bar.gameObject.AddComponent<Mover>();

            var title = UI.Label(_window, "map bans", 26f, UI.Txt, TextAlignmentOptions.MidlineLeft);
            title.enableWordWrapping = false;
            UI.At(title.rectTransform, Pad, Between, 200, 40);
            // Dim right-aligned summary beside the title, cut with an ellipsis when too long.
            var sub = UI.Label(_window, one + "  vs  " + two + ", " + bans.Per
                + (bans.Per == 1 ? " ban" : " bans") + " each, " + bans.Left + " of "
                + bans.Pool.Count + " left", 18f, UI.Dim, TextAlignmentOptions.MidlineRight);
            sub.enableWordWrapping = false;
            sub.overflowMode = TextOverflowModes.Ellipsis;
            UI.At(sub.rectTransform, 228f, Between, content - 200 - Pad * 2, 40);
            var quit = UI.Btn(_window, "x", 20f, Toggle);
            UI.At((RectTransform)quit.transform, BanW - Pad - 40, Between, 40, 40);
            UI.Center(quit);

            var parts = Scroll(_window);
            _root = parts.content;
            float y = 0;

            string show = bans.Done ? "done, " + bans.Left + " maps left"
                : my ? "your turn, click a map to ban it"
                : "waiting for " + (bans.Banned.Count % 2 == 0 ? one : two);
            // The status strip is brighter and outlined on this player's turn.
            var status = UI.Panel(_root, UI.Tint(my ? 0.12f : 0.06f), UI.RoundSmall);
            UI.At(status.rectTransform, Pad, y, content, 40);
            if (my) UI.Edge(status, UI.Tint(0.5f), true);
            var state = UI.Label(status.transform, show, 18f, my ? UI.Txt : UI.Dim, TextAlignmentOptions.MidlineLeft);
            state.enableWordWrapping = false;
            // The text takes the left 60 percent, leaving the right side to buttons.
            UI.At(state.rectTransform, Between, 0, content * 0.6f, 40);

            if (bans.Done)
            {
                bool ready = LobbyState.PlayersReady();
                if (host)
                {
                    // The start button sits at the right end of the strip, greyed out until
                    // everyone is ready.
                    var start = UI.Btn(status.transform, ready ? "start match"
                        : "start match (not everyone is ready)", 18f, () => Click(LobbyState.StartMatch), true);
                    Able(start, ready);
                    UI.At((RectTransform)start.transform, content - 4f - 340f, 4f, 340f, 32f);
                    UI.Center(start);
                }
                else UI.At(UI.Label(status.transform, ready
                    ? "waiting for the host to start" : "waiting for everyone to be ready",
                        16f, UI.Dim, TextAlignmentOptions.MidlineRight).rectTransform,
                    content * 0.4f, 0f, content * 0.6f - Between, 40f);
            }
            else
            {
                // Passing is only for the player whose turn it is, and it
                // ends the turn like any other ban.
                var right = content - 4f;
                // Buttons are placed from the right edge leftward, "none" first.
                if (my)
                {
                    // Sends the pass value in place of a map name.
                    var none = UI.Btn(status.transform, "none", 18f, () => Click(
                        () => LobbyState.RequestBan(LobbyState.Bans.None)), true);
                    UI.At((RectTransform)none.transform, right - 120, 4, 120, 32);
                    UI.Center(none);
                    // 120 for the button plus 8 gap, so reset lands to the left of "none".
                    right -= 128;
                }
                if (host)
                {
                    var reset = UI.Btn(status.transform, "reset", 16f, () => Click(LobbyState.ResetBans));
                    UI.At((RectTransform)reset.transform, right - 100, 4, 100, 32);
                    UI.Center(reset);
                }
            }
            // The 40-unit strip plus 12 space.
            y += 52f;

            // Six maps across.
            float t = (content - 30f) / 6;
            // Example: t = (984 - 30) / 6 = 159; columns start 165 apart, and five 6-unit gaps
            // make up the 30 taken off. Tiles are 34 tall on a 40-unit pitch.
            for (int i = 0; i < bans.Pool.Count; i++)
            {
                var map = bans.Pool[i];
                bool gone = bans.Banned.Contains(map);
                float x = Pad + (i % 6) * (t + 6f);
                float cy = y + (i / 6) * 40f;
                MapTile(_root, map, gone, my, x, cy, t, 34f, 15f, 6f);
            }
            // Example: 14 maps take 3 rows, so 120.
            y += Mathf.CeilToInt(bans.Pool.Count / 6f) * 40f;

            if (LobbyState.Note != "")
            {
                UI.At(UI.Label(_root, LobbyState.Note, 16f, UI.Txt, TextAlignmentOptions.MidlineLeft).rectTransform,
                    Pad, y + 4f, content, Pad);
                y += 36f;
            }

            // y - 6 drops the space under the last tile row, the 40 pitch minus the 34 tile.
            float bot = Finish(parts, _window, BanW, y - 6f, _mainOffset);
            UI.Seal(window);
            // Centred as in Build, but with the ban window only.
            _window.pivot = new Vector2(0f, 1f);
            _both = BanW;
            _top = bot;
            _moved = ClampMove(_moved);
            _window.anchoredPosition = new Vector2(-BanW / 2f, bot / 2f) + _moved;
            if (_tip != null) _tip.SetAsLastSibling();
        }

        // Everything scrolls on one of these rather than growing past the edge.
        private static ScrollParts Scroll(RectTransform window)
        {
            // Builds viewport, content and ScrollRect inside a window, between the title area and
            // the bottom padding.
            var viewport = UI.Node("viewport", window);
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            // Inset Pad from the bottom and Top from the top, matching the heights Finish uses.
            viewport.offsetMin = new Vector2(0f, Pad);
            viewport.offsetMax = new Vector2(0f, -Top);
            // A transparent graphic gives the viewport a raycast target, so wheel and drag events
            // over empty space reach the ScrollRect.
            viewport.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0);
            // Clips rows scrolled outside the viewport.
            viewport.gameObject.AddComponent<RectMask2D>();

            var content = UI.Node("content", viewport);
            // Anchored at the top, so anchoredPosition.y rises as the content scrolls down, which
            // is the value Build saves and Finish restores.
            content.anchorMin = content.anchorMax = new Vector2(0f, 1f);
            content.pivot = new Vector2(0f, 1f);

            var rect = viewport.gameObject.AddComponent<ScrollRect>();
            rect.viewport = viewport;
            rect.content = content;
            rect.horizontal = false;
            rect.vertical = true;
            // No elastic overshoot and no drift after release.
            rect.movementType = ScrollRect.MovementType.Clamped;
            rect.inertia = false;
            rect.scrollSensitivity = WheelPx;
            return new ScrollParts { viewport = viewport, content = content, rect = rect };
        }

        // Sizes the window to its content up to the maximum height, and adds a
        // thin scrollbar at the right edge when the content is taller.
        private static float Finish(ScrollParts s, RectTransform window, float width, float bodyH, float offset)
        {
            // An empty page gives y - Gap below 0, taken here as 0.
            bodyH = Mathf.Max(0f, bodyH);
            // Example: body 500 gives a 612 window with 500 visible and no scrolling; body 1200
            // gives a 1000 window with 888 visible and offsets 0 to 312.
            float windowH = Mathf.Min(Top + bodyH + Pad, MaxH);
            float viewH = windowH - Top - Pad;

            window.sizeDelta = new Vector2(width, windowH);
            s.content.sizeDelta = new Vector2(width, bodyH);
            // The saved offset is clamped into the new range, so a shorter page cannot stay
            // scrolled past its end.
            s.content.anchoredPosition = new Vector2(0f,
                Mathf.Clamp(offset, 0f, Mathf.Max(0f, bodyH - viewH)));

            // When it fits, within half a unit, the ScrollRect is switched off and no bar is made.
            if (bodyH <= viewH + 0.5f)
            {
                s.rect.enabled = false;
                return windowH;
            }

            // Floating over the window's right edge with its own background, so
            // the thumb has something to sit against.
            var track = UI.Panel(window, UI.Tint(0.06f), UI.RoundSmall);
            // Takes raycasts so clicks on the track reach the Scrollbar.
            track.raycastTarget = true;
            var ride = track.rectTransform;
            ride.anchorMin = new Vector2(1f, 0f);
            ride.anchorMax = new Vector2(1f, 1f);
            ride.pivot = new Vector2(1f, 1f);
            // A 6-unit strip, 8 to 14 in from the right edge, between the same insets as the
            // viewport.
            ride.offsetMin = new Vector2(-14f, Pad);
            ride.offsetMax = new Vector2(-Gap, -Top);

            var area = UI.Node("area", ride);
            UI.Fill(area, 0f);
            var thumb = UI.Panel(area, UI.Tint(0.4f), UI.RoundSmall);
            thumb.raycastTarget = true;
            // The Scrollbar sizes and moves the handle itself through its anchors.
            UI.Fill(thumb.rectTransform, 0f);

            var bar = track.gameObject.AddComponent<Scrollbar>();
            // Bottom to top matches the ScrollRect's vertical position, where 1 is the top.
            bar.direction = Scrollbar.Direction.BottomToTop;
            bar.handleRect = thumb.rectTransform;
            bar.targetGraphic = thumb;
            // The arrow keys are left to the game.
            bar.navigation = new Navigation { mode = Navigation.Mode.None };
            s.rect.verticalScrollbar = bar;
            // Permanent, since the bar is only made when there is something to scroll.
            s.rect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            return windowH;
        }

        // A map in the ban list: a button when it is the player's turn and the
        // map is still in, a plain tile otherwise.
        private static void MapTile(Transform parent, string map, bool gone, bool myTurn,
            float x, float y, float w, float h, float font, float margin)
        {
            // The card is the button's graphic or a plain panel; either way it gets a MapHover for
            // the picture.
            Image card;
            if (myTurn && !gone)
            {
                // Clicking asks to ban this map, through Click so the window rebuilds.
                var tile = UI.Btn(parent, null, 16f, () => Click(() => LobbyState.RequestBan(map)));
                // UI.Btn's target graphic is the Image, used as the card.
                card = (Image)tile.targetGraphic;
                var colors = tile.colors;
                // Semi-transparent white as the normal colour sets clickable tiles apart.
                colors.normalColor = new Color(1f, 1f, 1f, 0.55f);
                UI.SetColors(tile, colors);
            }
            else
            {
                // Banned maps are dimmer than maps still in.
                card = UI.Panel(parent, UI.Tint(gone ? 0.03f : 0.08f), UI.RoundSmall);
                // Plain tiles still take raycasts so their MapHover gets pointer events.
                card.raycastTarget = true;
            }
            UI.At(card.rectTransform, x, y, w, h);
            card.gameObject.AddComponent<MapHover>().Map = map;

            // Banned maps are struck through with the TextMeshPro tag.
            var text = UI.Label(card.transform, gone ? "<s>" + map + "</s>" : map, font,
                gone ? UI.Mix(0.35f) : UI.Txt, TextAlignmentOptions.Center);
            text.raycastTarget = false;
            text.enableWordWrapping = false;
            // Long names shrink down to 5 points below the given size.
            text.enableAutoSizing = true;
            text.fontSizeMin = font - 5;
            text.fontSizeMax = font;
            UI.Fill(text.rectTransform, 0f);
            text.margin = new Vector4(margin, 0, margin, 0);
        }

        // The maps in a second window beside the main one, three across.
        private static float MapsWindow(LobbyState.Bans bans)
        {
            // Builds a maps window on the canvas three across and returns its height so Build can
            // line up both windows.
            bool my = !bans.Done && bans.Turn == LobbyState.Me;
            var window = UI.Window(_canvas.transform);
            _side = window.rectTransform;

            UI.At(UI.Label(_side, "maps", 26f, UI.Txt, TextAlignmentOptions.MidlineLeft).rectTransform,
                Pad, Between, 300, 40);
            UI.At(UI.Label(_side, bans.Left + " of " + bans.Pool.Count + " left",
                16f, UI.Dim, TextAlignmentOptions.MidlineRight).rectTransform,
                Pad, Between, SideW - Pad * 2, 40);

            var parts = Scroll(_side);
            var content = parts.content;
            _sideBody = content;
            // Example: (520 - 56 - 16) / 3 = 149.33; three tiles and two 8-unit gaps fill 464.
            float t = (SideW - Pad * 2 - Between) / 3;
            float y = 0;
            for (int i = 0; i < bans.Pool.Count; i++)
            {
                var map = bans.Pool[i];
                bool gone = bans.Banned.Contains(map);
                float x = Pad + (i % 3) * (t + Gap);
                float cy = y + (i / 3) * Row;
                MapTile(content, map, gone, my, x, cy, t, 40f, 16f, Gap);
            }
            // One Row of height per row of three.
            y += Mathf.CeilToInt(bans.Pool.Count / 3f) * Row;

            // The side window keeps its own scroll offset.
            float bot = Finish(parts, _side, SideW, y - Gap, _sideOffset);

            UI.Seal(window);
            return bot;
        }

        /// <summary>
        /// Null or empty text clears any message; otherwise it shows on that row for 2.5 seconds.
        /// </summary>
        private static void Say(ulong steam, string text)
        {
            if (string.IsNullOrEmpty(text)) { _sayTo = 0; return; }
            _sayTo = steam;
            _say = text;
            _sayUntil = Time.unscaledTime + 2.5f;
        }

        /// <summary>
        /// Returns the cached avatar, or tries Steam at most once every 2 seconds per id and caches
        /// any result.
        /// </summary>
        private static Texture2D Avatar(ulong steam)
        {
            // Only real textures count as cached.
            if (_avatars.TryGetValue(steam, out var face) && face != null) return face;
            // Asked again after a wait when Steam has not fetched it yet.
            if (_avatarTry.TryGetValue(steam, out float wait) && Time.unscaledTime < wait) return null;
            // Set before asking, so a failure also waits 2 seconds.
            _avatarTry[steam] = Time.unscaledTime + 2f;

            try
            {
                var who = new CSteamID(steam);
                // A handle of 0 or below means nothing to read yet, so the user's info is
                // requested and a later call tries again.
                int image = SteamFriends.GetMediumFriendAvatar(who);
                if (image <= 0)
                {
                    SteamFriends.RequestUserInformation(who, false);
                    return null;
                }
                if (!SteamUtils.GetImageSize(image, out uint width, out uint height)
                    || width == 0 || height == 0)
                    return null;
                // Four bytes per pixel for RGBA; example: 64 by 64 needs 16384 bytes.
                var pixels = new byte[width * height * 4];
                if (!SteamUtils.GetImageRGBA(image, pixels, pixels.Length))
                    return null;

                // Single level, no mipmaps, filled from the raw bytes and uploaded by Apply.
                face = new Texture2D((int)width, (int)height, TextureFormat.RGBA32, false, false);
                face.LoadRawTextureData(pixels);
                face.Apply();
                _avatars[steam] = face;
                return face;
            }
            catch { return null; }
        }

        /// <summary>
        /// Linear search of the player instances for the one with this Steam id; null when none
        /// matches.
        /// </summary>
        private static ClientInstance ClientOf(ulong steam)
        {
            foreach (var client in ClientInstance.playerInstances.Values)
            {
                if (client != null && client.PlayerSteamID == steam)
                    return client;
            }
            return null;
        }

        /// <summary>
        /// Host only. Writes a log line, kicks through the game's manager with a message, and
        /// records a plain kick with the lobby.
        /// </summary>
        private static void Kick(ulong steam, bool banned)
        {
            if (!LobbyState.IsHost || GameManager.Instance == null)
                return;
            var client = ClientOf(steam);
            if (client == null || client.Owner == null)
                return;
            // The log uses the game's player name placeholder with the client's id.
            PauseManager.Instance.WriteLog("{PLAYER_NAME}:{" + client.PlayerId + "} was "
                + (banned ? "banned" : "kicked") + " by the host");
            GameManager.Instance.CmdKickPlayer(client.Owner,
                banned ? "You've been banned from that lobby" : "You got kicked");
            // Bans are recorded through AddLobbyBan in Ban instead.
            if (!banned)
                SteamLobby.Instance.RecordHostKick();
        }

        // The first press asks to be sure; a second one within three seconds bans.
        private static void Ban(ulong steam)
        {
            // Example: a press at 10 arms this id until 13; a second press at 12 bans; a press at
            // 14 only arms it again.
            if (_banSure != steam || Time.unscaledTime >= _banUntil)
            {
                _banSure = steam;
                _banUntil = Time.unscaledTime + 3f;
                return;
            }
            // Cleared before the host check so the confirm does not linger.
            _banSure = 0;
            if (!LobbyState.IsHost)
                return;
            // The id goes on the lobby's ban list before the kick.
            SteamLobby.Instance.AddLobbyBan(steam);
            Kick(steam, true);
        }

        /// <summary>
        /// Loads a picture by map name from Resources and caches the result, null included, so a
        /// map without one is not loaded again.
        /// </summary>
        private static Texture2D Picture(string map)
        {
            if (_pictures.TryGetValue(map, out var picture))
                return picture;
            try
            {
                picture = Resources.Load<Texture2D>("MapSprites/" + map);
            }
            catch
            {
                picture = null;
            }
            _pictures[map] = picture;
            return picture;
        }

        /// <summary>
        /// Shows the map's picture beside the cursor, or hides the panel when there is none.
        /// </summary>
        private static void ShowMap(string map)
        {
            var picture = map != null ? Picture(map) : null;
            if (picture == null || _canvas == null)
            {
                HideMap(null);
                return;
            }
            // Made once on the canvas itself, not inside a window, so rebuilds do not destroy it.
            if (_tip == null)
            {
                var back = UI.Window(_canvas.transform);
                back.raycastTarget = false;
                _tip = back.rectTransform;
                // Bottom-left anchor and pivot make anchoredPosition a canvas position from the
                // bottom-left, as FollowMouse uses.
                _tip.anchorMin = _tip.anchorMax = Vector2.zero;
                _tip.pivot = Vector2.zero;
                _tipImg = UI.Node("picture", _tip).gameObject.AddComponent<RawImage>();
                _tipImg.raycastTarget = false;
                UI.Fill(_tipImg.rectTransform, 0f);
                _tipImg.rectTransform.offsetMin = new Vector2(TipPad, TipPad);
                _tipImg.rectTransform.offsetMax = new Vector2(-TipPad, -TipPad);
                UI.Seal(back);
            }
            _tipMap = map;
            _tipImg.texture = picture;
            // Example: a 1920 by 1080 picture gives 344 * 1080 / 1920 + 16 = 209.5.
            float height = (TipW - TipPad * 2f) * picture.height / Mathf.Max(1f, picture.width) + TipPad * 2f;
            _tip.sizeDelta = new Vector2(TipW, height);
            // Drawn after both windows.
            _tip.SetAsLastSibling();
            _tip.gameObject.SetActive(true);
            FollowMouse();
        }

        // Hides the picture, unless it now shows a different map than the one named.
        private static void HideMap(string map)
        {
            // Leaving tile A after entering tile B keeps B's picture; a null map hides it always.
            if (_tip == null || (map != null && map != _tipMap))
                return;
            _tipMap = null;
            _tip.gameObject.SetActive(false);
        }

        // Keeps the picture beside the cursor and on the screen.
        private static void FollowMouse()
        {
            // Nothing to do while no picture is showing.
            if (_tip == null || !_tip.gameObject.activeSelf)
                return;
            // Pixel positions are divided by the canvas scale to get canvas units.
            float s = _canvas.scaleFactor > 0f ? _canvas.scaleFactor : 1f;
            Vector2 mouse = (Vector2)Input.mousePosition / s;
            Vector2 size = _tip.sizeDelta;
            Vector2 screen = new Vector2(Screen.width, Screen.height) / s;
            // The picture sits 24 up and right of the cursor and flips to the other side when it
            // would pass within 16 of the right or top edge. Example: with the cursor at x 1800 of
            // 1920 and a 360 panel, 1824 + 360 exceeds 1904, so x becomes 1800 - 24 - 360 = 1416.
            float x = mouse.x + Section;
            float y = mouse.y + Section;
            if (x + size.x > screen.x - Between)
                x = mouse.x - Section - size.x;
            if (y + size.y > screen.y - Between)
                y = mouse.y - Section - size.y;
            // Keeps at least 16 from the left and bottom edges.
            _tip.anchoredPosition = new Vector2(Mathf.Max(Between, x), Mathf.Max(Between, y));
        }

        /// <summary>
        /// Small dim heading, with optional text on the right of the same line, then 24 down.
        /// </summary>
        private static void Caption(string text, ref float y, string right = null)
        {
            UI.At(UI.Label(_root, text, 14f, UI.Dim, TextAlignmentOptions.MidlineLeft).rectTransform,
                Pad, y, Inner, 20f);
            if (right != null)
                UI.At(UI.Label(_root, right, 14f, UI.Dim, TextAlignmentOptions.MidlineRight).rectTransform,
                    Pad, y, Inner, 20f);
            y += Section;
        }

        /// <summary>
        /// A full-width row panel with its label as child 0, which PlayerRow and Tournament depend
        /// on. The label is 330 wide, or 660 when wide. Moves y down by Row + Gap, 56.
        /// </summary>
        private static RectTransform RowBox(ref float y, string label, float size = 22f, Color? color = null, bool wide = false)
        {
            var box = UI.Panel(_root, UI.Tint(0.06f), UI.RoundSmall);
            UI.At(box.rectTransform, Pad, y, Inner, Row);
            var text = UI.Label(box.transform, label, size, color ?? UI.Txt, TextAlignmentOptions.MidlineLeft);
            text.enableWordWrapping = false;
            UI.At(text.rectTransform, Between, 0f, wide ? 660f : 330f, Row);
            y += Row + Gap;
            return box.rectTransform;
        }

        /// <summary>
        /// A wide row holding only text.
        /// </summary>
        private static void Line(ref float y, string text, Color c)
        {
            RowBox(ref y, text, 18f, c, true);
        }

        /// <summary>
        /// Right-aligned dim text from 242.2 to 676 inside a row.
        /// </summary>
        private static void RightText(RectTransform r, string value)
        {
            var text = UI.Label(r, value, 18f, UI.Dim, TextAlignmentOptions.MidlineRight);
            text.enableWordWrapping = false;
            UI.At(text.rectTransform, 242.2f, 0f, 433.8f, Row);
        }

        /// <summary>
        /// Setting the colour straight away, with no fade, shows the disabled look at once on a
        /// button built that frame.
        /// </summary>
        private static void Able(Button b, bool on)
        {
            b.interactable = on;
            if (!on && b.targetGraphic != null)
                b.targetGraphic.CrossFadeColor(b.colors.disabledColor, 0f, true, true);
        }

        /// <summary>
        /// Shows the number and calls down or up through Click.
        /// </summary>
        private static void Stepper(RectTransform r, int value, Action down, Action up)
        {
            Stepper(r, value.ToString(), down, up);
        }

        /// <summary>
        /// Minus at 516, value well from 564 to 636, plus from 644 to 684, inside a 692 row.
        /// </summary>
        private static void Stepper(RectTransform r, string value, Action down, Action up)
        {
            var minus = UI.Btn(r, "-", 22f, () => Click(down));
            UI.At((RectTransform)minus.transform, 516f, 4f, 40f, 40f);
            UI.Center(minus);
            var well = UI.Panel(r, UI.Tint(0.14f), UI.RoundSmall);
            UI.At(well.rectTransform, 564f, 4f, 72f, 40f);
            UI.Fill(UI.Label(well.transform, value, 18f, UI.Txt, TextAlignmentOptions.Center).rectTransform, 0f);
            var plus = UI.Btn(r, "+", 22f, () => Click(up));
            UI.At((RectTransform)plus.transform, 644f, 4f, 40f, 40f);
            UI.Center(plus);
        }

        /// <summary>
        /// Logs any exception and always clears the signature, so each button press rebuilds the
        /// window on the next Tick.
        /// </summary>
        private static void Click(Action act)
        {
            try { act(); }
            catch (Exception ex) { TournamentPlugin.LogErrorOnce(ex); }
            _shown = "";
        }

        /// <summary>
        /// Sits on each title bar; drags move both windows, a double click centres them.
        /// </summary>
        private sealed class Mover : MonoBehaviour, IDragHandler, IPointerClickHandler,
            IBeginDragHandler, IEndDragHandler
        {
            // A double click puts the window back in the middle, unless it
            // comes right after a drag.
            private static float _lastDrag = -10f;
            /// <summary>
            /// Static, so a drag on any bar counts for the next click.
            /// </summary>
            private static bool _dragged;

            public void OnBeginDrag(PointerEventData e) { _dragged = true; }

            /// <summary>
            /// Converts the pixel delta to canvas units, clamps the total offset, and moves both
            /// windows by the step actually taken, so they move together without a rebuild.
            /// </summary>
            public void OnDrag(PointerEventData e)
            {
                float s = _canvas != null && _canvas.scaleFactor > 0f ? _canvas.scaleFactor : 1f;
                var want = ClampMove(_moved + e.delta / s);
                var step = want - _moved;
                _moved = want;
                if (_window != null)
                    _window.anchoredPosition += step;
                if (_side != null)
                    _side.anchoredPosition += step;
            }

            public void OnEndDrag(PointerEventData e)
            {
                _lastDrag = Time.unscaledTime;
            }

            /// <summary>
            /// A double click that is not the end of a drag, and not within half a second of one,
            /// moves both windows back by their whole offset.
            /// </summary>
            public void OnPointerClick(PointerEventData e)
            {
                bool dragged = _dragged;
                _dragged = false;
                if (e.clickCount < 2 || dragged || Time.unscaledTime - _lastDrag < 0.5f)
                    return;

                var step = -_moved;
                _moved = Vector2.zero;
                if (_window != null)
                    _window.anchoredPosition += step;
                if (_side != null)
                    _side.anchoredPosition += step;
            }
        }

        // Dropping a row onto the other list moves the player. The copy that
        // follows the cursor is built on the canvas, so it stays on top.
        private sealed class RowDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
        {
            /// <summary>
            /// Set by PlayerRow for the member this row shows.
            /// </summary>
            public ulong Steam;
            public string Name;
            public bool Spec;
            private RectTransform _ghost;

            /// <summary>
            /// Builds a card with the member's name on the canvas and places it under the cursor
            /// straight away.
            /// </summary>
            public void OnBeginDrag(PointerEventData e)
            {
                if (_canvas == null) return;
                // Stops Tick rebuilding, which would destroy this row mid-drag.
                _dragging = true;
                var card = UI.Accent(_canvas.transform);
                card.raycastTarget = false;
                _ghost = card.rectTransform;
                _ghost.anchorMin = _ghost.anchorMax = Vector2.zero;
                _ghost.pivot = new Vector2(0.5f, 0.5f);
                _ghost.sizeDelta = new Vector2(320f, Row);
                var text = UI.Label(_ghost, Name, 20f, UI.Txt, TextAlignmentOptions.Center);
                text.enableWordWrapping = false;
                UI.Fill(text.rectTransform, 0f);
                _ghost.SetAsLastSibling();
                OnDrag(e);
            }

            public void OnDrag(PointerEventData e)
            {
                if (_ghost == null) return;
                float s = _canvas.scaleFactor > 0f ? _canvas.scaleFactor : 1f;
                // With the anchor at the bottom-left, position divided by scale is the canvas
                // position.
                _ghost.anchoredPosition = e.position / s;
            }

            /// <summary>
            /// Removes the card, then moves the member only when dropped over the other list; a
            /// drop on the same list or elsewhere does nothing.
            /// </summary>
            public void OnEndDrag(PointerEventData e)
            {
                _dragging = false;
                if (_ghost != null) UnityEngine.Object.Destroy(_ghost.gameObject);
                _ghost = null;

                // CamOf supplies the camera the test needs for this canvas.
                bool spectators = _specZone != null && RectTransformUtility.RectangleContainsScreenPoint(
                    _specZone, e.position, UI.CamOf(_specZone));
                bool players = _playersZone != null && RectTransformUtility.RectangleContainsScreenPoint(
                    _playersZone, e.position, UI.CamOf(_playersZone));
                if ((spectators && !Spec) || (players && Spec))
                    Say(Steam, LobbyState.ToggleSpectator(Steam));

                // Rebuilds so the lists show the change.
                _shown = "";
            }

            /// <summary>
            /// A row destroyed mid-drag still removes its card and lets rebuilds resume.
            /// </summary>
            private void OnDisable()
            {
                if (_ghost != null) UnityEngine.Object.Destroy(_ghost.gameObject);
                _ghost = null;
                _dragging = false;
            }
        }

        // The row's buttons show while the cursor is over it, in place of the
        // role text, and the name narrows to make room.
        private sealed class RowHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            /// <summary>
            /// Show is the buttons node, Hide the role label, Name the name label, with its widths
            /// with buttons hidden and shown.
            /// </summary>
            public GameObject Show;
            public GameObject Hide;
            public RectTransform Name;
            public float Wide;
            public float Narrow;
            public ulong Steam;

            public void OnPointerEnter(PointerEventData e)
            {
                // Remembered so a rebuild under the cursor keeps the buttons showing.
                _hoverSteam = Steam;
                Set(true);
            }

            public void OnPointerExit(PointerEventData e)
            {
                // Cleared only if no other row took the hover since.
                if (_hoverSteam == Steam) _hoverSteam = 0;
                // A ban waiting to be confirmed keeps its buttons showing.
                Set(_banSure == Steam && Time.unscaledTime < _banUntil);
            }

            /// <summary>
            /// Shows the buttons in place of the role text and switches the name between its two
            /// widths.
            /// </summary>
            public void Set(bool on)
            {
                if (Show != null) Show.SetActive(on);
                if (Hide != null) Hide.SetActive(!on);
                if (Name != null)
                    Name.sizeDelta = new Vector2(on ? Narrow : Wide, Name.sizeDelta.y);
            }
        }

        /// <summary>
        /// Shows the map picture while the cursor is over a tile.
        /// </summary>
        private sealed class MapHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            public string Map;

            public void OnPointerEnter(PointerEventData e) { ShowMap(Map); }
            public void OnPointerExit(PointerEventData e) { HideMap(Map); }
            /// <summary>
            /// A tile destroyed under the cursor hides its picture.
            /// </summary>
            private void OnDisable() { HideMap(Map); }
        }

        /// <summary>
        /// The three parts Scroll makes, passed to Finish.
        /// </summary>
        private struct ScrollParts
        {
            public RectTransform viewport;
            public RectTransform content;
            public ScrollRect rect;
        }
    }
}

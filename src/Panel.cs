/*
 * Builds and runs the tournament window on its own canvas, entirely from code. Tick runs every
 * frame: it handles Esc, closes the window when a loading screen appears or a match starts after
 * it was opened, and opens it when a new round of bans appears. About every 0.15 s it compares a
 * signature string of everything shown and rebuilds only when that string changes. Build throws
 * the old window away and lays out either the main page or the ban grid, moving a running y cursor
 * down through the section helpers. Finish then sizes and places the window. Static fields carry
 * the drag offset, scroll position, hovered row, pending ban confirmation and move notes across
 * rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using DG.Tweening;
using FishNet.Object;
using FishNet.Managing;
using FishNet.Transporting;
using HarmonyLib;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace StraftatTournaments
{
    // Our window, drawn entirely in code: a centred scroll window with a drag bar along the top.
    internal static class Panel
    {
        // The window's width, and the spacing everything on it is laid out with.
        private const float W = 748f;
        private const float Pad = 28f;
        /// <summary>
        /// Usable width between the side pads: 748 - 2 × 28 = 692. Every row starts at x = Pad and
        /// spans this width.
        /// </summary>
        private const float Inner = W - 2f * Pad;
        /// <summary>
        /// Height of one row box. Gap is added after each row and Section after each caption or
        /// section.
        /// </summary>
        private const float Row = 48f;
        private const float Gap = 8f;
        private const float Section = 24f;

        /// <summary>
        /// The canvas is created once and kept. The window under it is destroyed and rebuilt, and
        /// _root is the scroll content that every section helper draws into.
        /// </summary>
        private static Canvas _canvas;
        private static RectTransform _root;
        private static RectTransform _window;
        /// <summary>
        /// Top is the height kept for the title bar above the scroll viewport, and MaxH caps the
        /// window's total height.
        /// </summary>
        private const float Top = 84f;
        private const float MaxH = 1000f;
        // How far the content was scrolled, carried over when the window is rebuilt.
        private static float _mainOffset;

        private static bool _open;
        /// <summary>
        /// The game's pause state from before opening, restored on close only outside a match.
        /// </summary>
        private static bool _pauseBefore;
        /// <summary>
        /// Whether the window was opened during a match, so Tick doesn't close it just because a
        /// match is running.
        /// </summary>
        private static bool _openedInMatch;
        // True while the key that closed the window is still down. One key feels like one key at a time.
        private static bool _escHeld;

        // Rebuilding the window while its button is mid-press stops the release from registering at all,
        // so a click can fire its action without firing its feedback. A sign says whether anything the
        // player sees actually changed, and rebuilds that don't happen can't swallow a click.
        private static string _shown = "";
        /// <summary>
        /// Unscaled time before which Tick won't recompute the signature.
        /// </summary>
        private static float _signAt;
        /// <summary>
        /// Bans per captain chosen by the host. The stepper keeps it in 0..20, and 0 turns the
        /// start button into "start match".
        /// </summary>
        private static int _per = 2;
        /// <summary>
        /// The window's offset from the canvas centre in canvas units, kept across rebuilds and
        /// clamped by ClampMove.
        /// </summary>
        private static Vector2 _moved;
        /// <summary>
        /// The last built window height, which ClampMove uses for the vertical band.
        /// </summary>
        private static float _height;
        /// <summary>
        /// The last ban Seq that Tick saw. Starting at -1 means the first Tick only records the
        /// current Seq and never opens the window for a round already under way.
        /// </summary>
        private static int _seenSeq = -1;

        internal static bool IsOpen => _open;

        internal static void Toggle()
        {
            // Closing restores the pause only outside a match, and even then only to what it was
            // before opening. A close during a match leaves the game unpaused.
            _open = !_open;
            ModUpdates.Covers(_open);
            PauseManager pm = PauseManager.Instance;
            if (_open)
            {
                _openedInMatch = LobbyState.InMatch;
                _pauseBefore = pm != null && pm.pause;
                if (pm != null) pm.pause = true;             // freeze the world behind the panel
                if (LobbyState.InLobby) Updater.CheckNow();
            }
            else if (pm != null) pm.pause = !LobbyState.InMatch && _pauseBefore;

            // An empty signature makes the next open frame bypass the 0.15 s wait and rebuild at
            // once.
            _shown = "";
            // Before the first Build there is no canvas yet; Build creates it with the current
            // open state.
            if (_canvas != null) _canvas.gameObject.SetActive(_open);
        }

        // Esc both opens and closes in menus, and can't be split between "close our window mid match"
        // and "pause the game". So it belongs to us in menus: swallow it and close. In a match we leave
        // it completely alone and the game's own pause keeps all of its behaviour.
        private static int _escFrame = -10;

        internal static bool SwallowEscape { get {
            // The result is true for the closing frame and the one after it, then for as long as
            // Esc stays down, and the flag clears on release.
            if (!_escHeld) return false;
            // The press that closed us is swallowed in its own frame and the next.
            if (Time.frameCount - _escFrame <= 1) return true;
            // After that, only for as long as the key stays down.
            if (!Input.GetKey(KeyCode.Escape)) _escHeld = false;
            return _escHeld;
        } }

        // Run every frame while the game is up.
        internal static void Tick()
        {
            // Reading the property here clears _escHeld once the key is released, even if nothing
            // else asks that frame.
            if (_escHeld) _ = SwallowEscape;
            bool match = LobbyState.InMatch;

            // If something else took the game over, get out of the way rather than fight it.
            if (_open && (Loading() || (match && !_openedInMatch)))
                Toggle();

            // A new round of bans started with the panel shut, so show it now.
            var bansNow = LobbyState.InLobby ? LobbyState.Ban : null;
            // No ban round gives Seq 0. So when a round ends, _seenSeq updates without opening
            // anything, because bansNow is null.
            int seqNow = bansNow != null ? bansNow.Seq : 0;
            if (seqNow != _seenSeq)
            {
                // For example, with _seenSeq at 3, a fresh unfinished round with Seq 4 counts as
                // appeared, and the closed window opens unless a match or load is running.
                bool appeared = _seenSeq >= 0 && bansNow != null && !bansNow.Done;
                _seenSeq = seqNow;
                if (appeared && !_open && !LobbyState.InMatch && !Loading()) Toggle();
            }

            if (!_open) return;

            // Esc closes us while the window is up, so that one key always does one thing. It is
            // swallowed on the native side so the game's pause menu can't open behind it.
            if (Input.GetKeyDown(KeyCode.Escape) && !TournamentPlugin.Chatting())
            {
                _escFrame = Time.frameCount;
                _escHeld = true;
                Toggle();
                return;
            }

            // Runs every frame, so the map preview tracks the pointer between rebuilds.
            FollowMouse();
            // No rebuild during a row drag, since a rebuild would destroy the dragged row and end
            // the drag without its end event.
            if (_dragging) return;

            // Between rebuilds the state only changes on network sends, so there is no point redrawing
            // every frame; check again a few times a second.
            if (_shown != "" && _canvas != null && Time.unscaledTime < _signAt) return;
            _signAt = Time.unscaledTime + 0.15f;
            string sig = Signature();
            // An unchanged signature means nothing visible changed, so the current window stays
            // and no click in progress is lost.
            if (sig == _shown && _canvas != null) return;
            _shown = sig;
            Build();
        }

        internal static bool Loading()
        {
            try
            {
                SceneMotor sm = SceneMotor.Instance;
                // Treated as loading when SceneMotor reports its loading screen or its loader
                // canvas is active.
                return sm != null && (sm.inLoadingScreen ||
                    (sm._loaderCanvas != null && sm._loaderCanvas.activeSelf));
            }
            catch { return false; }
        }

        // Everything the panel shows. Anything not in here won't update while it's up.
        private static string Signature()
        {
            var b = new System.Text.StringBuilder();
            b.Append(Updater.Status).Append('|').Append(Updater.PlaylistName).Append('|');
            b.Append(Updater.SwapperName).Append('|').Append(TournamentPlugin.Pool.Value).Append('|');
            b.Append(LobbyState.InLobby).Append(LobbyState.IsHost).Append('|');
            b.Append(LobbyState.Note).Append('|').Append(_per).Append('|');
            // Counts loaded avatars, so a picture arriving from Steam changes the signature and
            // gets drawn.
            b.Append(_avatars.Count(kv => kv.Value != null)).Append('|');
            // The pending ban and the move note add their Steam id only until they expire, so
            // expiry also changes the signature and the next rebuild removes them.
            b.Append(_banSure != 0 && Time.unscaledTime < _banUntil ? _banSure : 0UL).Append('|');
            b.Append(_sayTo != 0 && Time.unscaledTime < _sayUntil ? _sayTo : 0UL).Append('|');
            b.Append(LobbyState.SpectatorSlots).Append('|').Append(LobbyState.TeamSlots).Append('|');
            b.Append(LobbyState.PlayingTeams).Append(LobbyState.PlayersReady() ? 'R' : '-');
            foreach (var m in LobbyState.Members())
                b.Append(m.Steam).Append(m.Team).Append(LobbyState.IsSpectator(m.Steam) ? "s" : "")
                 .Append(m.Name).Append(Avatar(m.Steam) != null ? "a" : "").Append(LobbyState.ModOf(m.Steam)).Append(',');
            var bans = LobbyState.Ban;
            if (bans != null)
                b.Append('|').Append(bans.Seq).Append(':').Append(bans.Banned.Count).Append(':')
                 .Append(bans.Per).Append(':').Append(bans.Caps[0]).Append(bans.Caps[1]);
            b.Append('|').Append(string.Join(",", LobbyState.Captains.Select(c => c.ToString()).ToArray()));
            return b.ToString();
        }

        /// <summary>
        /// Invisible rects over the two lists, rebuilt with each page. RowDrag tests the drop point
        /// against them.
        /// </summary>
        private static RectTransform _playersZone, _specZone;
        /// <summary>
        /// Set by RowDrag while a row is being carried, so Tick holds off rebuilding.
        /// </summary>
        private static bool _dragging;

        // ---- building ----

        private static void Build()
        {
            UI.Prepare();
            UI.EnsureEventSystem();

            if (_canvas == null)
            {
                // Made on the first build only and reused afterwards. Only the window under it is
                // replaced.
                _canvas = UI.MakeCanvas("DT_Tournament", 1200);
                _canvas.gameObject.SetActive(_open);
            }
            // Remember how far it was scrolled, rebuilding the same copy shouldn't flip it back.
            if (_root != null) _mainOffset = _root.anchoredPosition.y;

            // Destroying the window takes its rows, zones and scroll content with it. The map
            // preview is a separate child of the canvas, so it survives and is hidden just below.
            if (_window != null) UnityEngine.Object.Destroy(_window.gameObject);
            _root = null;
            _window = null;
            // A null map hides the preview whatever it was showing.
            HideMap(null);

            // A centred window on our own canvas, drawn over the game's HUD.
            Image frame = UI.Window(_canvas.transform);
            _window = frame.rectTransform;
            _window.anchorMin = _window.anchorMax = new Vector2(.5f, .5f);

            // During a ban round in a lobby, the ban page replaces the whole main page.
            if (LobbyState.InLobby && LobbyState.Ban != null)
            {
                BanWindow(frame, LobbyState.Ban);
                return;
            }

            // A drag bar across the top moves the window.
            Image drag = UI.Panel(_window, new Color(0, 0, 0, 0));
            drag.raycastTarget = true;
            UI.At(drag.rectTransform, 0, 0, W, 72);
            drag.gameObject.AddComponent<Mover>();

            var title = UI.Label(_window, "Straftat Tournaments", Pad, UI.Txt,
                TextAlignmentOptions.Left);
            UI.At(title.rectTransform, Pad, 22, 400, 40);
            // The version label starts 10 units after the title text's preferred width, so it sits
            // right behind the title whatever the font.
            float tw = title.GetPreferredValues(title.text).x;
            UI.At(UI.Label(_window, TournamentPlugin.Version, 18, UI.Dim,
                TextAlignmentOptions.Left).rectTransform, Pad + tw + 10, 25, 120, 40);
            UI.BtnAt(_window, "x", 20, Toggle, W - Pad - 40, 22, 40, 40);

            var scroll = Scroll(_window);
            _root = scroll.content;

            // Running layout cursor. Each section helper places its rows at y and advances it by
            // their height.
            float y = 0f;
            Tournament(ref y);
            if (!LobbyState.InLobby)
            {
                Caption("lobby", ref y);
                Line(ref y, "join or host a lobby for spectators and map bans", UI.Dim);
            }
            else
            {
                Players(ref y);
                Bans(ref y);
            }
            if (LobbyState.Note != "") Line(ref y, LobbyState.Note, UI.Txt);
            // Capped in height, so a long list scrolls inside instead of running off the bottom.
            // See the note in Sized.
            Finish(scroll, frame, W, y - Gap);
        }

        // How far the window may be dragged from the centre. The canvas is 1080 units tall and as
        // wide as the screen's aspect makes it, and the window has to stay on it.
        private static Vector2 ClampMove(Vector2 m)
        {
            // Canvas width in canvas units. A 1920×1080 screen gives 1920, and a 2560×1080 screen
            // gives 2560.
            float w = Screen.width * 1080f / Mathf.Max(1, Screen.height);
            const float h = 1080f;
            // With a 1920-unit canvas and a 748-wide window, the window may move up to (1920 -
            // 748) / 2 - 16 = 570 either way. Max(0) keeps a window wider than the canvas centred.
            float bandX = Mathf.Max(0f, (w - _width) / 2f - 16f);
            // A 600-tall window gets (1080 - 600) / 2 - 16 = 224 units either way. It uses the
            // height from the last Finish.
            float bandY = Mathf.Max(0f, (h - _height) / 2f - 16f);
            return new Vector2(Mathf.Clamp(m.x, -bandX, bandX), Mathf.Clamp(m.y, -bandY, bandY));
        }

        // ---- tournament settings ----

        private static void Tournament(ref float y)
        {
            Caption("map pool", ref y);
            // The pool name and its map count together, matching every other setting on the page.
            RectTransform pool = RowBox(ref y, Updater.PoolName != "" ? Updater.PoolName : "none set",
                22, Updater.PoolName != "" ? default : (Color?)UI.Dim, true);
            if (Updater.PlaylistMaps > 0)
                RightText(pool, Updater.PlaylistMaps + " maps" +
                    (Updater.SwapperName != "" ? ", swapper" : ""));

            // Arrows either side of the pool the host plays from; only whoever hosts can change it.
            bool ours = !LobbyState.InLobby || LobbyState.IsHost;
            // Horizontal cursor along the row. With arrows: "<" at 8..48, the name box at 52..116
            // and ">" at 120..160, so x ends at 160. Without arrows the name box sits at 8..72 and
            // x ends at 76.
            float x = Gap;
            if (ours) { UI.BtnAt(pool, "<", 20, () => Click(Updater.SwapPool), x, 4, 40, 40); x += 44; }
            Image name = UI.Accent(pool);
            UI.At(name.rectTransform, x, 4, 64, 40);
            UI.Fill(UI.Label(name.transform, TournamentPlugin.Pool.Value, 18, UI.Txt,
                TextAlignmentOptions.Center).rectTransform);
            x += 68;
            if (ours) { UI.BtnAt(pool, ">", 20, () => Click(Updater.SwapPool), x, 4, 40, 40); x += 40; }
            // Moves RowBox's label, its first child, to the right of the controls. With arrows it
            // starts at 176 and is 692 - 176 - 200 = 316 wide.
            if (pool.GetChild(0) is RectTransform label) UI.At(label, x + 16, 0, Inner - x - 16 - 200, Row);

            // The update status, with a button to check again.
            RectTransform chk = RowBox(ref y, Updater.Status, 18, UI.Dim);
            // Right-aligned 8 units from the row's end, at x = 692 - 8 - 180 = 504.
            UI.BtnAt(chk, "check now", 18, Updater.CheckNow, Inner - Gap - 180, 4, 180, 40);
            y += Section;
        }

        // ---- players ----

        // Players and spectators are listed in two zones; the host drags a row from one to the other
        // to move someone.
        private static void Players(ref float y)
        {
            bool host = LobbyState.IsHost;
            List<LobbyState.Member> all = LobbyState.Members();
            // Each member lands in exactly one list, decided by IsSpectator.
            List<LobbyState.Member> players = all.Where(m => !LobbyState.IsSpectator(m.Steam)).ToList();
            List<LobbyState.Member> watching = all.Where(m => LobbyState.IsSpectator(m.Steam)).ToList();

            Caption("players", ref y);
            float playersTop = y;
            foreach (var m in players) PlayerRow(m, false, host, ref y);
            if (players.Count == 0) Line(ref y, "no players", UI.Dim);
            // The zone spans from the first row to the bottom of the last one, the "no players"
            // line included.
            _playersZone = Zone(playersTop, y - Gap);

            int slots = LobbyState.SpectatorSlots;
            Caption("spectators", ref y, watching.Count + " / " + slots);
            float specTop = y;
            foreach (var m in watching) PlayerRow(m, true, host, ref y);
            // Empty slots up to the spectator limit are drawn as "open" placeholders, so the zone
            // is as tall as the limit. With more spectators than slots, none are drawn.
            for (int i = watching.Count; i < slots; i++)
            {
                Image box = UI.Panel(_root, UI.Tint(.03f), UI.RoundSmall);
                UI.At(box.rectTransform, Pad, y, Inner, Row);
                UI.Edge(box, UI.Tint(.12f), true);
                UI.At(UI.Label(box.transform, "open", 18, UI.Mix(.4f),
                    TextAlignmentOptions.Left).rectTransform, 16, 0, Inner - 32, Row);
                y += Row + Gap;
            }
            _specZone = Zone(specTop, y - Gap);

            RectTransform r = RowBox(ref y, "spectator slots");
            if (host) Stepper(r, slots,
                () => TournamentPlugin.SpectatorSlots.Value = Mathf.Max(LobbyState.Watching, TournamentPlugin.SpectatorSlots.Value - 1),
                () => TournamentPlugin.SpectatorSlots.Value = Mathf.Min(6, TournamentPlugin.SpectatorSlots.Value + 1));
            else RightText(r, slots.ToString());
            y += Section;
        }

        private static RectTransform Zone(float top, float bottom)
        {
            var z = UI.Node("zone", _root);
            // A minimum of one row's height keeps a list a usable drop target.
            UI.At(z, Pad, top, Inner, Mathf.Max(Row, bottom - top));
            return z;
        }

        // One member. Captains are tagged, the host's own row never gets kick/ban buttons on itself.
        private static void PlayerRow(LobbyState.Member m, bool spec, bool host, ref float y)
        {
            bool captain = LobbyState.IsCaptain(m.Steam);
            RectTransform r = RowBox(ref y, m.Name, 20, spec ? UI.Dim : UI.Txt);
            // RowBox's label is its first child. It is reused as the name text so it can be
            // narrowed on hover.
            var face = r.GetChild(0) as RectTransform;

            // The player's own Steam picture, in code like the rest of the page. Textures are cached
            // and requested once, so sitting in the panel doesn't hammer Steam every refresh tick.
            var icon = UI.Node("avatar", r).gameObject.AddComponent<RawImage>();
            icon.raycastTarget = false;
            UI.At(icon.rectTransform, 8, 8, 32, 32);
            Texture2D tex = Avatar(m.Steam);
            if (tex != null)
            {
                icon.texture = tex;
                // A rect starting at v = 1 with height -1 draws the texture flipped vertically,
                // which uprights the Steam RGBA rows loaded into it.
                icon.uvRect = new Rect(0, 1, 1, -1);
            }
            else icon.color = UI.Tint(.14f);

            string tag = LobbyState.PlayingTeams ? "team " + (m.Team + 1) : "";
            // For example, a captain on team index 0 reads "team 1, captain", a captain with no
            // team play reads "captain", and spectators get no team text.
            string team = spec ? "" : tag + (captain ? (tag != "" ? ", captain" : "captain") : "");
            // What version they're on, in the same line as the team. Someone missing the mod or on
            // another version is shown brighter.
            string mod = LobbyState.ModOf(m.Steam);
            string had = "";
            // An empty version is reported as missing the mod. A different version is labelled old
            // or newer by CompareVersions, followed by that version.
            if (mod == "") had = "no mod";
            else if (mod != TournamentPlugin.Version)
                had = (LobbyState.CompareVersions(mod, TournamentPlugin.Version) < 0 ? "old " : "newer ") + mod;
            if (had != "") team = team == "" ? had : team + ", " + had;
            // Right aligned at the row's end, clear of the name.
            var who = UI.Label(r, team, 16, had != "" ? UI.Txt : UI.Dim, TextAlignmentOptions.Right);
            // The team text sits 16 units from the row's end, at x = 692 - 216 = 476, and is 200
            // wide.
            UI.At(who.rectTransform, Inner - 16 - 200, 0, 200, Row);
            // Name width when nothing covers it: 692 × 0.6 - 52 = 363.2, so the name runs from 52
            // to 415.2, clear of the team text.
            float w = Inner * .6f - 52;
            if (face != null) UI.At(face, 52, 0, w, Row);

            // Rows are display-only for anyone but the host.
            if (!host) return;

            ulong steam = m.Steam;

            // The host drags a row to move someone between the two lists.
            var drag = r.gameObject.AddComponent<RowDrag>();
            drag.Steam = steam; drag.Name = m.Name; drag.Spec = spec;
            // The row's background must take raycasts for RowDrag and RowHover to get pointer
            // events.
            r.GetComponent<Image>().raycastTarget = true;

            // A spectator being put somewhere shows it right where they were dropped.
            if (_sayTo == steam && Time.unscaledTime < _sayUntil)
            {
                Image note = UI.Accent(r);
                var t = UI.Label(note.transform, _say, 16, UI.Txt, TextAlignmentOptions.Center, false);
                // The note is as wide as its text plus 32 units of padding, anchored 8 units from
                // the row's end.
                float tw = t.GetPreferredValues(_say).x + 32;
                UI.At(note.rectTransform, Inner - Gap - tw, 4, tw, Row - 8);
                UI.Fill(t.rectTransform);
                who.gameObject.SetActive(false);
                return;
            }

            // Hovering the row shows its buttons in place of the team line and narrows the name to
            // make room for them.
            bool me = steam == LobbyState.Me;
            var acts = new List<(string label, Action act, bool on, float w)>();
            // The captain button is drawn active for a current captain and calls MakeCaptain
            // either way.
            if (!spec) acts.Add((captain ? "captain" : "make captain",
                () => LobbyState.MakeCaptain(steam), captain, 140f));
            bool sure = _banSure == steam && Time.unscaledTime < _banUntil;
            // The host's own row gets no kick or ban buttons, only the captain button when they
            // are a player.
            if (!me)
            {
                acts.Add(("kick", () => Kick(steam, false), false, 64f));
                acts.Add((sure ? "sure?" : "ban", () => Ban(steam), sure, 64));
            }
            // Only the host's own row as a spectator ends up with no buttons.
            if (acts.Count == 0) return;

            // With all three buttons, total = 140 + 64 + 64 + 2 × 8 = 284, so they start at 692 -
            // 8 - 284 = 400.
            float total = acts.Sum(x => x.w) + Gap * (acts.Count - 1);
            float actsLeft = Inner - Gap - total;
            // The buttons start over the name, so it keeps to what's left of the row.
            float narrow = Mathf.Min(52 + w, actsLeft) - 52 - Gap;
            RectTransform actionsRow = UI.Node("actions", r);
            UI.At(actionsRow, actsLeft, 4, total, Row - 8);
            float x = 0;
            foreach (var ac in acts)
            {
                var a = ac.act;
                UI.BtnAt(actionsRow, ac.label, 18, () => Click(a), x, 0, ac.w, Row - 8, ac.on);
                x += ac.w + Gap;
            }

            var hover = r.gameObject.AddComponent<RowHover>();
            hover.Show = actionsRow.gameObject;
            hover.Hide = who.gameObject;
            hover.Steam = steam;
            hover.Name = face;
            hover.Wide = w;
            hover.Narrow = narrow;
            // The buttons start out showing if a ban on this row awaits confirmation, or if the
            // pointer was over this row before the rebuild.
            hover.Set(sure || _hoverSteam == steam);
        }

        // ---- bans ----

        // Whose player row the pointer is over, so their buttons stay showing across rebuilds.
        private static ulong _hoverSteam;

        private static void Bans(ref float y)
        {
            Caption("map bans", ref y);
            if (!LobbyState.IsHost)
            {
                Line(ref y, "the host starts the map bans or the match", UI.Dim);
                return;
            }
            // Only the host picks the count, from 0 to 20. The value is local to this window until
            // StartBans receives it.
            Stepper(RowBox(ref y, "bans per captain"), _per,
                () => _per = Mathf.Max(0, _per - 1), () => _per = Mathf.Min(20, _per + 1));

            Button go;
            if (_per > 0) go = UI.Btn(_root, "start map bans", 22, () => Click(() => LobbyState.StartBans(_per)));
            else
            {
                // Shows whether everyone is ready.
                bool ready = LobbyState.PlayersReady();
                go = UI.Btn(_root, ready ? "start match" : "start match (not everyone is ready)", 22,
                    () => Click(LobbyState.StartMatch));
                // The button is still drawn when not everyone is ready, but greyed out and not
                // clickable.
                Able(go, ready);
            }
            UI.At(go.transform, Pad, y, Inner, Row);
            y += Row + Gap;
        }

        /// <summary>
        /// The ban page is wider than the main page, so six map tiles fit in a row.
        /// </summary>
        private const float BanW = 1040f;

        // The bans page: whose turn it is across the top, then the pool as a grid of map tiles.
        private static void BanWindow(Image window, LobbyState.Bans bans)
        {
            bool host = LobbyState.IsHost;
            bool myTurn = !bans.Done && bans.Turn == LobbyState.Me;
            // Content width of the ban page: 1040 - 56 = 984.
            const float inner = BanW - 2f * Pad;

            // NameOf receives the captain's Steam id together with the name stored in the round.
            string capA = LobbyState.NameOf(bans.Caps[0], bans.CapNames[0]);
            string capB = LobbyState.NameOf(bans.Caps[1], bans.CapNames[1]);

            // The drag bar goes on top of the whole window first, so it draws behind the pane and
            // every button still gets the click.
            Image drag = UI.Panel(_window, new Color(0, 0, 0, 0));
            drag.raycastTarget = true;
            UI.At(drag.rectTransform, 0, 0, BanW, 72);
            drag.gameObject.AddComponent<Mover>();

            UI.At(UI.Label(_window, "map bans", 26, UI.Txt, TextAlignmentOptions.Left, false).rectTransform,
                Pad, 16, 200, 40);
            // Reads, for example, "A  vs  B, 2 bans each, 5 of 9 left". It is right-aligned in the
            // 728 units after the title.
            UI.At(UI.Label(_window,
                capA + "  vs  " + capB + ", " + bans.Per + (bans.Per == 1 ? " ban" : " bans") + " each, " +
                bans.Left + " of " + bans.Pool.Count + " left",
                18, UI.Dim, TextAlignmentOptions.Right, false).rectTransform, 228, 16, inner - 200 - 56, 40);
            UI.BtnAt(_window, "x", 20, Toggle, BanW - Pad - 40, 16, 40, 40);

            var scroll = Scroll(_window);
            _root = scroll.content;

            float y = 0;

            // The pane sits across the ban area, with whose turn it is.
            string turn = bans.Done ? "done, " + bans.Left + " maps left"
                : myTurn ? "your turn, click a map to ban it"
                : "waiting for " + (bans.Banned.Count % 2 == 0 ? capA : capB);
            // The pane is brighter and outlined when it is the local player's turn.
            Image pane = UI.Panel(_root, UI.Tint(myTurn ? .12f : .06f), UI.RoundSmall);
            UI.At(pane.rectTransform, Pad, y, inner, 40);
            if (myTurn) UI.Edge(pane, UI.Tint(.5f), true);
            UI.At(UI.Label(pane.transform, turn, 18, myTurn ? UI.Txt : UI.Dim,
                TextAlignmentOptions.Left, false).rectTransform, 16, 0, inner * .6f, 40);
            if (bans.Done)
            {
                // Start match is the only button left, so it takes the pane's right end instead of
                // being dead.
                bool ready = LobbyState.PlayersReady();
                if (host)
                {
                    var go = UI.Btn(pane.transform,
                        ready ? "start match" : "start match (not everyone is ready)",
                        18, () => Click(LobbyState.StartMatch));
                    Able(go, ready);
                    // The start button is 340 wide and pinned 4 units from the pane's right end,
                    // at x = 984 - 344 = 640.
                    UI.At(go.transform, inner - 4 - 340, 4, 340, 32);
                    UI.Center(go);
                }
                else
                    UI.At(UI.Label(pane.transform,
                        ready ? "waiting for the host to start" : "waiting for everyone to be ready",
                        16, UI.Dim, TextAlignmentOptions.Right, true).rectTransform,
                        inner * .4f, 0, inner * .6f - 16, 40);
            }
            else
            {
                // Right-edge cursor for the pane's buttons, moving leftwards. On your turn, "none"
                // takes 860..980 and "reset" takes 752..852; otherwise reset sits at 880..980.
                float rx = inner - 4;
                if (myTurn)
                {
                    // The server resolves this name the same way it does any other.
                    UI.BtnAt(pane.transform, "none", 18, () => Click(() => LobbyState.RequestBan(LobbyState.Bans.None)),
                        rx - 120, 4, 120, 32, true);
                    rx -= 120 + 8;
                }
                if (host) UI.BtnAt(pane.transform, "reset", 16, () => Click(LobbyState.ResetBans),
                    rx - 100, 4, 100, 32, false);
            }
            y += 52;

            // Six tiles to a row across the pane's width.
            float w = (inner - 5 * 6f) / 6f;

            for (int i = 0; i < bans.Pool.Count; i++)
            {
                string map = bans.Pool[i];
                bool gone = bans.Banned.Contains(map);
                float x = Pad + (i % 6) * (w + 6);
                // Rows are 40 apart and tiles are 34 tall, leaving 6 between rows. Map 7, at index
                // 6, starts the second row.
                float ty = y + (i / 6) * (Row - 8);
                MapTile(_root, map, gone, myTurn, x, ty, w, 34, 15, 6);
            }
            // For example, 9 maps give ceil(1.5) = 2 rows, which is 80 units.
            y += Mathf.CeilToInt(bans.Pool.Count / 6f) * (Row - 8);

            if (LobbyState.Note != "")
            {
                UI.At(UI.Label(_root, LobbyState.Note, 16, UI.Txt, TextAlignmentOptions.Left, true)
                    .rectTransform, Pad, y + 4, inner, Pad);
                y += Row - 12;
            }

            // Subtracting 6 trims the spacing under the last tile row.
            Finish(scroll, window, BanW, y - 6);
        }

        // ---- pieces ----

        private struct ScrollParts { public RectTransform content; public ScrollRect rect; }

        // A clipped column with wheel scrolling.
        private static ScrollParts Scroll(RectTransform window)
        {
            // Below the title bar, down to the bottom pad.
            var viewport = UI.Node("viewport", window);
            viewport.anchorMin = Vector2.zero; viewport.anchorMax = Vector2.one;
            // The viewport fills the window minus Pad at the bottom and the title bar's Top at the
            // top.
            viewport.offsetMin = new Vector2(0, Pad); viewport.offsetMax = new Vector2(0, -Top);
            viewport.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0); // needs a graphic to mask
            viewport.gameObject.AddComponent<RectMask2D>();

            var content = UI.Node("content", viewport);
            // Content is anchored and pivoted top-left, so its anchored y is the scroll offset
            // that Build saves and Sized restores.
            content.anchorMin = content.anchorMax = new Vector2(0, 1); content.pivot = new Vector2(0, 1);

            var rect = viewport.gameObject.AddComponent<ScrollRect>();
            rect.viewport = viewport; rect.content = content;
            rect.horizontal = false; rect.vertical = true;
            // Clamped movement with no inertia stops exactly at the ends, so the saved offset is
            // always a resting position.
            rect.movementType = ScrollRect.MovementType.Clamped;
            rect.inertia = false;
            // ScrollRect's default is 1, which at this UI scale moves the page half a dozen pixels
            // per notch and reads as it not responding. Each row is 48, so one step is most of
            // one position.
            rect.scrollSensitivity = 32;
            return new ScrollParts { content = content, rect = rect };
        }

        // Size the window and its content, then centre the window plus however far the player
        // dragged it.
        private static float _width = W;

        private static void Finish(ScrollParts s, Image frame, float width, float bodyH)
        {
            float height = Sized(s, _window, width, bodyH, _mainOffset);
            UI.Seal(frame); // border only after the final size, so it never lags the panel

            // A top-left pivot places the window by its corner. The offset below puts its centre
            // on the canvas centre.
            _window.pivot = new Vector2(0f, 1f);
            _width = width;
            _height = height;
            // The window's size may have changed, so the kept drag offset is clamped again for the
            // new size.
            _moved = ClampMove(_moved);
            // A 748×600 window goes to (-374, 300), which centres it, plus the drag offset.
            _window.anchoredPosition = new Vector2(-width / 2f, height / 2f) + _moved;

            if (_tip != null) _tip.SetAsLastSibling(); // the map tip shares the canvas, keep it above
        }

        // Window height is capped at MaxH, with the rest below the title given to the body as its
        // scroll area. Oversized content scrolls.
        private static float Sized(ScrollParts s, RectTransform window, float width, float bodyH, float offset)
        {
            bodyH = Mathf.Max(0, bodyH);
            // For example, a 700-tall body gives 84 + 700 + 28 = 812. A 1200-tall body is capped
            // at 1000, leaving an 888-tall viewport.
            float height = Mathf.Min(Top + bodyH + Pad, MaxH);
            float size = height - Top - Pad;   // viewport height, down to the bottom rail

            window.sizeDelta = new Vector2(width, height);
            s.content.sizeDelta = new Vector2(width, bodyH);
            // Preserve the player's manual scroll position across same-size rebuilds, only clamp it
            // into the new range if the content got shorter.
            float offsetMax = Mathf.Max(0, bodyH - size);
            // With a 1200-tall body in an 888 viewport the offset can reach 312, so a saved 400 is
            // clamped to 312.
            s.content.anchoredPosition = new Vector2(0, Mathf.Clamp(offset, 0, offsetMax));

            // Content that fits, give or take half a unit, doesn't scroll at all.
            if (bodyH <= size + .5f) { s.rect.enabled = false; return height; }

            // A grip at the window's edge so it's discoverable and draggable, in addition to mousewheel
            // scroll.
            Image track = UI.Panel(window, UI.Tint(.06f), UI.RoundSmall);
            track.raycastTarget = true;
            var tr = track.rectTransform;
            tr.anchorMin = new Vector2(1, 0); tr.anchorMax = new Vector2(1, 1); tr.pivot = new Vector2(1, 1);
            // A 6-unit-wide track 8 units in from the right edge, spanning the same height as the
            // viewport.
            tr.offsetMin = new Vector2(-14, Pad); tr.offsetMax = new Vector2(-8, -Top);
            var area = UI.Node("area", tr);
            UI.Fill(area);
            Image grip = UI.Panel(area, UI.Tint(.4f), UI.RoundSmall);
            grip.raycastTarget = true;
            UI.Fill(grip.rectTransform);

            Scrollbar bar = track.gameObject.AddComponent<Scrollbar>();
            // Bottom-to-top matches a vertical ScrollRect, with value 1 at the top of the content.
            bar.direction = Scrollbar.Direction.BottomToTop;
            bar.handleRect = grip.rectTransform;
            bar.targetGraphic = grip;
            // With navigation off, keyboard or pad navigation never selects the bar.
            bar.navigation = new Navigation { mode = Navigation.Mode.None };
            s.rect.verticalScrollbar = bar;
            s.rect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            return height;
        }

        private static void MapTile(Transform parent, string map, bool gone, bool myTurn,
            float x, float y, float w, float h, float font, float margin)
        {
            Image card;
            // A tile is a button only on the local player's turn and only while its map is still
            // in play.
            if (myTurn && !gone)
            {
                var bt = UI.Btn(parent, null, 16, () => Click(() => LobbyState.RequestBan(map)), false);
                card = (Image)bt.targetGraphic;
                var c = bt.colors;
                // The tile's normal colour is half transparent, so clickable tiles read softer
                // until hovered.
                c.normalColor = new Color(1, 1, 1, .55f);
                UI.SetColors(bt, c);
            }
            else
            {
                card = UI.Panel(parent, UI.Tint(gone ? .03f : .08f), UI.RoundSmall);
                // Plain tiles still take raycasts, so MapHover shows previews on every tile.
                card.raycastTarget = true;
            }
            UI.At(card.rectTransform, x, y, w, h);
            // Every tile shows a preview on hover, whether clickable or not.
            card.gameObject.AddComponent<MapHover>().Map = map;

            // Auto size under a cap, so a long name shrinks to fit the tile.
            var txt = UI.Label(card.transform, gone ? "<s>" + map + "</s>" : map, font,
                gone ? UI.Mix(.35f) : UI.Txt, TextAlignmentOptions.Center, false);
            txt.enableAutoSizing = true;
            // Auto sizing may shrink text by up to 5 points below the given size.
            txt.fontSizeMin = font - 5; txt.fontSizeMax = font;
            UI.Fill(txt.rectTransform);
            txt.margin = new Vector4(margin, 0, margin, 0);
        }

        /// <summary>
        /// Text of the current move note, shown on the row of _sayTo until _sayUntil.
        /// </summary>
        private static string _say = "";

        private static ClientInstance ClientOf(ulong steam)
        {
            // A linear search over connected players by Steam id. It returns null for anyone
            // without a live client, and Kick then does nothing.
            foreach (ClientInstance c in ClientInstance.playerInstances.Values)
                if (c != null && c.PlayerSteamID == steam) return c;
            return null;
        }

        // Kicks someone from the host's side and writes it to the game's log; a plain kick also goes
        // on the lobby's kick record.
        private static void Kick(ulong steam, bool banned)
        {
            // Only the host can kick. Without a GameManager there is no way to send the kick.
            if (!LobbyState.IsHost || GameManager.Instance == null) return;
            ClientInstance c = ClientOf(steam);
            if (c == null || c.Owner == null) return;

            PauseManager.Instance.WriteLog("{PLAYER_NAME}:{" + c.PlayerId + "} was " +
                (banned ? "banned" : "kicked") + " by the host");
            GameManager.Instance.CmdKickPlayer(c.Owner,
                banned ? "You've been banned from that lobby" : "You got kicked");
            // Only a plain kick is added to the lobby's kick record; a ban goes on the ban list
            // instead.
            if (!banned) SteamLobby.Instance.RecordHostKick();
        }

        // Adds them to the lobby's ban list, then kicks them.
        private static ulong _banSure;
        /// <summary>
        /// When the pending ban confirmation for _banSure expires.
        /// </summary>
        private static float _banUntil;
        private static void Ban(ulong steam)
        {
            // First press asks ("sure?"), a second within three seconds carries it out.
            if (_banSure != steam || Time.unscaledTime >= _banUntil)
            { _banSure = steam; _banUntil = Time.unscaledTime + 3f; return; }
            // Cleared before the host check, so a confirmed press always ends the confirmation.
            _banSure = 0;
            if (!LobbyState.IsHost) return;
            SteamLobby.Instance.AddLobbyBan(steam);
            Kick(steam, true);
        }

        // Who was just moved by a drag, and until when their row shows what happened.
        private static ulong _sayTo;
        /// <summary>
        /// When the move note stops showing. The signature changes then, and the rebuild drops the
        /// note.
        /// </summary>
        private static float _sayUntil;

        private sealed class RowDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
        {
            /// <summary>
            /// Copied from the member when the row is built. A rebuild creates a new row component
            /// with fresh values.
            /// </summary>
            public ulong Steam; public string Name; public bool Spec;
            private RectTransform _ghost;

            public void OnBeginDrag(PointerEventData e)
            {
                if (_canvas == null) return;
                // Stops Tick from rebuilding, which would destroy this row mid drag.
                _dragging = true;
                // A floating copy of the row, so it's obvious what's being carried and the list
                // doesn't rebuild out from under the cursor while dragging.
                Image g = UI.Accent(_canvas.transform);
                g.raycastTarget = false;
                _ghost = g.rectTransform;
                _ghost.anchorMin = _ghost.anchorMax = Vector2.zero;
                _ghost.pivot = new Vector2(.5f, .5f);
                _ghost.sizeDelta = new Vector2(320, Row);
                UI.Fill(UI.Label(_ghost, Name, 20, UI.Txt, TextAlignmentOptions.Center, false).rectTransform);
                _ghost.SetAsLastSibling();
                // Placing the ghost at once keeps it from flashing at the canvas corner for one
                // frame.
                OnDrag(e);
            }
            public void OnDrag(PointerEventData e)
            {
                if (_ghost == null) return;
                float s = _canvas.scaleFactor > 0 ? _canvas.scaleFactor : 1;
                // The ghost is anchored bottom-left on the canvas, so the pointer's screen
                // position divided by the scale factor gives its canvas position.
                _ghost.anchoredPosition = e.position / s;
            }
            public void OnEndDrag(PointerEventData e)
            {
                _dragging = false;
                if (_ghost != null) UnityEngine.Object.Destroy(_ghost.gameObject);
                _ghost = null;

                bool onSpec = _specZone != null && RectTransformUtility.RectangleContainsScreenPoint(
                    _specZone, e.position, UI.CamOf(_specZone));
                bool onPlayers = _playersZone != null && RectTransformUtility.RectangleContainsScreenPoint(
                    _playersZone, e.position, UI.CamOf(_playersZone));
                // Only a drop on the other list moves the member. Dropping on their own list or
                // outside both zones does nothing.
                if ((onSpec && !Spec) || (onPlayers && Spec))
                    Say(Steam, LobbyState.ToggleSpectator(Steam));

                // Forces a rebuild on the next tick, now that rebuilds are allowed again.
                _shown = "";
            }

            // A row that goes away mid drag never gets its end event, so clean up here.
            private void OnDisable() { if (_ghost != null) UnityEngine.Object.Destroy(_ghost.gameObject); _ghost = null; _dragging = false; }
        }

        private static void Say(ulong steam, string text)
        {
            // Empty text clears any note, including one left over for another member.
            if (string.IsNullOrEmpty(text)) { _sayTo = 0; return; }
            _sayTo = steam; _say = text; _sayUntil = Time.unscaledTime + 2.5f;
        }

        // A row whose buttons only show while the pointer is over it, or while a ban waits to be
        // confirmed.
        private sealed class RowHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            public GameObject Show, Hide;
            public RectTransform Name;
            public float Wide, Narrow;
            public ulong Steam;
            /// <summary>
            /// Records the hovered row so that a rebuild under the pointer opens the new row with
            /// its buttons showing.
            /// </summary>
            public void OnPointerEnter(PointerEventData e) { _hoverSteam = Steam; Set(true); }
            public void OnPointerExit(PointerEventData e)
            {
                // Only clears the hover if it is still this row, in case another row's enter
                // already moved it on.
                if (_hoverSteam == Steam) _hoverSteam = 0;
                // The buttons stay up after the pointer leaves while a ban on this row awaits
                // confirmation.
                Set(_banSure == Steam && Time.unscaledTime < _banUntil);
            }
            public void Set(bool on)
            {
                if (Show != null) Show.SetActive(on);
                if (Hide != null) Hide.SetActive(!on);
                // The name narrows to make room for the buttons.
                if (Name != null) Name.sizeDelta = new Vector2(on ? Narrow : Wide, Name.sizeDelta.y);
            }
        }

        // The title bar's drag handle. A double click puts the window back in the middle.
        private sealed class Mover : MonoBehaviour, IDragHandler, IPointerClickHandler, IBeginDragHandler, IEndDragHandler
        {
            /// <summary>
            /// Static, so the main page's and ban page's handles share drag state, and it survives
            /// rebuilds.
            /// </summary>
            private static bool _dragged;
            private static float _lastDrag = -10f;

            public void OnBeginDrag(PointerEventData e) { _dragged = true; }

            public void OnDrag(PointerEventData e)
            {
                float s = _canvas != null && _canvas.scaleFactor > 0 ? _canvas.scaleFactor : 1;
                // The pointer delta is in screen pixels. Dividing by the scale factor gives canvas
                // units, and the new offset is clamped to the allowed band.
                Vector2 to = ClampMove(_moved + e.delta / s);
                // Only the clamped step moves the window, so dragging past an edge leaves it
                // resting at the edge.
                Vector2 step = to - _moved;
                _moved = to;
                if (_window != null) _window.anchoredPosition += step;
            }

            public void OnEndDrag(PointerEventData e) { _lastDrag = Time.unscaledTime; }

            public void OnPointerClick(PointerEventData e)
            {
                bool dragged = _dragged;
                _dragged = false;
                // A double click re-centres, unless the click ended a drag or came within half a
                // second of a drag ending.
                if (e.clickCount < 2 || dragged || Time.unscaledTime - _lastDrag < .5f) return;
                // Subtracting the whole offset moves the window back to the centre as last placed
                // by Finish.
                Vector2 back = -_moved;
                _moved = Vector2.zero;
                if (_window != null) _window.anchoredPosition += back;
            }
        }

        // A player's Steam avatar, as a texture we can show on the page. Cached, and requested once
        // per player rather than every refresh, since reading it is the thing that is slow.
        private static readonly Dictionary<ulong, Texture2D> _avatars = new Dictionary<ulong, Texture2D>();
        /// <summary>
        /// Earliest time each player's avatar may be tried again after an attempt that didn't
        /// produce a texture.
        /// </summary>
        private static readonly Dictionary<ulong, float> _avatarTry = new Dictionary<ulong, float>();

        private static Texture2D Avatar(ulong steam)
        {
            if (_avatars.TryGetValue(steam, out Texture2D t) && t != null) return t;
            // A failed try waits two seconds before the next, while Steam fetches the picture.
            if (_avatarTry.TryGetValue(steam, out float tryAt) && Time.unscaledTime < tryAt) return null;
            // Stamped before trying, so any failure below waits two seconds before the next try.
            _avatarTry[steam] = Time.unscaledTime + 2f;
            try
            {
                CSteamID id = new CSteamID(steam);
                int handle = SteamFriends.GetMediumFriendAvatar(id);
                // A handle of 0 or less means Steam doesn't have the picture yet.
                // RequestUserInformation with nameOnly false asks Steam to fetch it, and a later
                // try picks it up.
                if (handle <= 0) { SteamFriends.RequestUserInformation(id, false); return null; }
                if (!SteamUtils.GetImageSize(handle, out uint w, out uint h) || w == 0 || h == 0) return null;
                // Four bytes per RGBA pixel, so a 64×64 picture needs 16384 bytes.
                byte[] data = new byte[w * h * 4];
                if (!SteamUtils.GetImageRGBA(handle, data, data.Length)) return null;
                t = new Texture2D((int)w, (int)h, TextureFormat.RGBA32, false);
                t.LoadRawTextureData(data);
                t.Apply();
                // Only successful textures are cached. Failed attempts are retried after the two
                // second wait.
                _avatars[steam] = t;
                return t;
            }
            catch { return null; }
        }

        // ---- map previews ----

        // A picture of the map under the pointer, shown beside it on the canvas.
        private static RectTransform _tip;
        /// <summary>
        /// The RawImage inside the tip that shows the map picture.
        /// </summary>
        private static RawImage _tipImg;
        /// <summary>
        /// The map the tip is showing, so that leaving another tile doesn't hide it.
        /// </summary>
        private static string _tipMap;
        // Loaded on demand and cached, with nulls remembered so a missing picture isn't retried.
        private static readonly Dictionary<string, Texture2D> _pictures = new Dictionary<string, Texture2D>();

        private static Texture2D Picture(string map)
        {
            // A cached null also returns here, so a map without a picture is looked up only once.
            if (_pictures.TryGetValue(map, out Texture2D t)) return t;
            // Pictures are looked up in Resources under MapSprites by the map's name.
            try { t = Resources.Load<Texture2D>("MapSprites/" + map); }
            catch { t = null; }
            _pictures[map] = t;
            return t;
        }

        private static void ShowMap(string map)
        {
            Texture2D pic = map != null ? Picture(map) : null;
            // A map with no picture hides any tip that is showing rather than leaving an old one
            // up.
            if (pic == null || _canvas == null) { HideMap(null); return; }
            // Created on first use as a child of the canvas, separate from the window, so Build
            // doesn't destroy it.
            if (_tip == null)
            {
                Image tip = UI.Window(_canvas.transform);
                tip.raycastTarget = false;
                _tip = tip.rectTransform;
                _tip.anchorMin = _tip.anchorMax = Vector2.zero;
                _tip.pivot = Vector2.zero;
                _tipImg = UI.Node("picture", _tip).gameObject.AddComponent<RawImage>();
                _tipImg.raycastTarget = false;
                UI.Fill(_tipImg.rectTransform);
                _tipImg.rectTransform.offsetMin = new Vector2(8, 8);
                _tipImg.rectTransform.offsetMax = new Vector2(-8, -8);
                UI.Seal(tip);
            }
            _tipMap = map;
            _tipImg.texture = pic;
            // The height follows the picture's aspect ratio inside 8-unit padding. A 1920×1080
            // picture gives 344 × 1080 / 1920 + 16 = 209.5.
            float h = (TipW - 16) * pic.height / Mathf.Max(1, pic.width) + 16;
            _tip.sizeDelta = new Vector2(TipW, h);
            // Drawn above the window, which was added to the canvas earlier.
            _tip.SetAsLastSibling();
            _tip.gameObject.SetActive(true);
            FollowMouse();
        }

        // Only for the map we were showing, so moving over the next tile doesn't lose it.
        private static void HideMap(string map)
        {
            // A null map hides the tip whatever it shows. A named map hides it only if that map is
            // the one showing.
            if (_tip == null || (map != null && map != _tipMap)) return;
            _tipMap = null;
            _tip.gameObject.SetActive(false);
        }

        private const float TipW = 360, TipPad = 8;

        private static void FollowMouse()
        {
            if (_tip == null || !_tip.gameObject.activeSelf) return;
            // Input.mousePosition is in screen pixels, anchoredPosition in canvas units. Dividing by
            // the canvas' scaleFactor converts.
            float s = _canvas.scaleFactor > 0 ? _canvas.scaleFactor : 1;
            Vector2 m = (Vector2)Input.mousePosition / s;
            Vector2 sz = _tip.sizeDelta;
            Vector2 c = new Vector2(Screen.width, Screen.height) / s;
            // The tip sits Section units to the right of and above the pointer.
            float x = m.x + Section, y = m.y + Section;
            // It flips to the pointer's left if it would pass 16 units from the right edge. On a
            // 1920-wide canvas with the pointer at 1700 and a 360-wide tip, 2084 > 1904, so x
            // becomes 1316.
            if (x + sz.x > c.x - 16f) x = m.x - Section - sz.x;
            if (y + sz.y > c.y - 16f) y = m.y - Section - sz.y;
            // A 16-unit margin is also kept at the left and bottom edges after flipping.
            _tip.anchoredPosition = new Vector2(Mathf.Max(16f, x), Mathf.Max(16f, y));
        }

        private sealed class MapHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            public string Map;
            public void OnPointerEnter(PointerEventData e) { ShowMap(Map); }
            public void OnPointerExit(PointerEventData e) { HideMap(Map); }
            // The panel closed or the pool changed underneath the mouse.
            private void OnDisable() { HideMap(Map); }
        }

        private static void Caption(string text, ref float y, string right = null)
        {
            UI.At(UI.Label(_root, text, 14, UI.Dim, TextAlignmentOptions.Left).rectTransform, Pad, y, Inner, 20);
            // The optional right-hand text shares the caption's rect and is right-aligned in it,
            // such as the spectator count.
            if (right != null) UI.At(UI.Label(_root, right, 14, UI.Dim, TextAlignmentOptions.Right).rectTransform,
                Pad, y, Inner, 20);
            y += Section;
        }

        // wide spans the full width, for lines that have the whole window to themselves.
        private static RectTransform RowBox(ref float y, string label, float size = 22, Color? color = null, bool wide = false)
        {
            // The label is the box's first child. Tournament and PlayerRow reach it through
            // GetChild(0).
            Image box = UI.Panel(_root, UI.Tint(.06f), UI.RoundSmall);
            UI.At(box.rectTransform, Pad, y, Inner, Row);
            // A wide label is 692 - 32 = 660 wide. Otherwise it gets 692 × 0.5 - 16 = 330, leaving
            // the right half for controls.
            UI.At(UI.Label(box.transform, label, size, color ?? UI.Txt,
                TextAlignmentOptions.Left, false).rectTransform,
                16, 0, wide ? Inner - 32 : Inner * .5f - 16, Row);
            y += Row + Gap;
            return box.rectTransform;
        }

        /// <summary>
        /// A full-width row of 18-point text in the given colour, for messages.
        /// </summary>
        private static void Line(ref float y, string text, Color c) => RowBox(ref y, text, 18, c, true);

        // Right-align a value string inside an existing row.
        private static void RightText(RectTransform r, string value)
        {
            // The value is right-aligned and ends 16 units before the row's right edge.
            UI.At(UI.Label(r, value, 18, UI.Dim, TextAlignmentOptions.Right, false).rectTransform,
                Inner - 16 - 433.8f, 0, 433.8f, Row);
        }

        // Greys a button out at once instead of fading to it.
        private static void Able(Button b, bool on)
        {
            // Also stops hover and press colour changes on the disabled button.
            b.interactable = on;
            if (!on && b.targetGraphic != null)
                b.targetGraphic.CrossFadeColor(b.colors.disabledColor, 0f, true, true);
        }

        // The - / value / + stepper used by the spectator slot count and the bans per captain.
        private static void Stepper(RectTransform r, int value, Action down, Action up)
        {
            // Laid out from the right: "-" at 516..556, the value box at 564..636, and "+" at
            // 644..684 inside a 692-wide row.
            UI.BtnAt(r, "-", 22, () => Click(down), Inner - 2 * Gap - 160, 4, 40, 40, false);
            Image box = UI.Panel(r, UI.Tint(.14f), UI.RoundSmall);
            UI.At(box.rectTransform, Inner - 2 * Gap - 160 + 40 + Gap, 4,
                64 + Gap, 40);
            // Shows the value passed at build time. After a press, Click forces a rebuild, which
            // draws the new value.
            UI.Fill(UI.Label(box.transform, value.ToString(), 18, UI.Txt, TextAlignmentOptions.Center)
                .rectTransform);
            UI.BtnAt(r, "+", 22, () => Click(up), Inner - 2 * Gap - 160 + 40 + Gap + 64 + 2 * Gap,
                4, 40, 40, false);
        }

        // Any press forces a rebuild on the next tick.
        private static void Click(Action a)
        {
            // An exception from the action is logged once and kept from escaping the UI event.
            try { a(); } catch (Exception e) { TournamentPlugin.LogErrorOnce(e); }
            // A rebuild follows even when the action threw, so the window reflects whatever state
            // it left.
            _shown = "";
        }
    }
}

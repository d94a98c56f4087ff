/*
 * Asks Thunderstore's package API for this mod's newest release and, if it is above 1.6.1, logs it
 * and adds a Notice component to the host object. Start first guesses the mod manager from the
 * assembly's path. It then runs Ask, which stores the found version in _latest; Notice reads
 * _latest and _manager to build its text. Notice runs only on the "MainMenu" scene until it is
 * closed. It places itself beside the "Training Ground" menu text, and uses two AppDomain-wide
 * collections to stack below other notices and to hide while any registered menu is open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using ComputerysModdingUtilities;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace StraftatTournaments
{
    internal static class ModUpdates
    {
        private sealed class Notice : MonoBehaviour
        {
            private static readonly Color Link = new Color32(180, 246, 183, 255);
            private static readonly Color Note = new Color32(173, 179, 172, 255);
            /// <summary>
            /// Low-alpha tint drawn over the whole notice while the pointer is on it.
            /// </summary>
            private static readonly Color Lit = new Color(0.71f, 0.96f, 0.72f, 0.16f);

            //Where the notice goes on a 1080-high screen when there is no
            //menu text to line up with
            private const float CornerX = 378f, CornerY = 352f;

            //Once closed, it stays closed for the rest of the session
            private static bool _closed;

            private GUIStyle _big, _link, _small, _x, _xLit;
            private GUIContent _head, _go, _note, _close = new GUIContent("x");
            private Vector2 _headSize, _goSize, _noteSize, _closeSize;
            /// <summary>
            /// Screen.height is never -1, so the styles are built on the first drawn frame and
            /// rebuilt whenever the height changes.
            /// </summary>
            private int _madeFor = -1;

            //The menu text may not exist yet, so it is looked for a few
            //times, two seconds apart
            private TMP_Text _box;
            /// <summary>
            /// Counts searches for the menu text; after five failed ones the notice falls back to
            /// the fixed corner.
            /// </summary>
            private int _looks;
            private float _lookAt;

            /// <summary>
            /// A click counts only if the left button goes down and up on the same target, so the
            /// press is remembered between events.
            /// </summary>
            private bool _over, _down;
            private bool _overX, _downX;

            private void Awake()
            {
                //It shows on the main menu only, so this is checked again
                //whenever the scene changes
                SceneManager.activeSceneChanged +=
                    delegate (Scene _, Scene now) { Check(); };
                // The component is usually added after the menu scene has already loaded, so no
                // scene-change event would fire for it.
                Check();
            }

            private void Check()
            {
                // A _box left over from a destroyed scene compares equal to null in Unity, so
                // resetting the count lets the search run again in the new scene.
                _looks = 0;
                enabled = !_closed && Newer
                       && SceneManager.GetActiveScene().name == "MainMenu";
            }

            private void OnDisable()
            {
                // Frees this notice's slot so notices stacked below it move up.
                Heights.Remove(Me);
                _over = _down = _overX = _downX = false;
            }

            //Where the notice goes: beside the menu text, or the fixed corner
            //once that text was not found; false while it is not ready yet
            private bool Corner(float k, out Vector2 at)
            {
                // The corner is scaled from 1080 rows, e.g. on a 720-high screen k is about 0.667,
                // giving about (252, 234.7).
                at = new Vector2(CornerX * k, CornerY * k);
                if (_box == null && _looks < 5 && Time.unscaledTime >= _lookAt)
                {
                    _looks++;
                    _lookAt = Time.unscaledTime + 2f;
                    // FindObjectsOfTypeAll also returns assets and prefabs; only objects in a
                    // valid scene are accepted.
                    foreach (TMP_Text t in Resources.FindObjectsOfTypeAll<TMP_Text>())
                        if (t.text == "Training Ground"
                            && t.gameObject.scene.IsValid())
                        { _box = t; break; }
                }
                // Not ready while searches remain; after the fifth failure (about ten seconds),
                // the corner is used.
                if (_box == null) return _looks >= 5;

                var canvas = _box.canvas;
                var here = _box.textBounds;
                // A found but hidden or not yet laid-out text holds the notice back; it does not
                // fall back to the corner.
                if (!_box.isActiveAndEnabled || canvas == null || here.size.x < 1f)
                { return false; }
                // Overlay canvases map to the screen with a null camera.
                var cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay
                    ? null : canvas.worldCamera;
                var min = RectTransformUtility.WorldToScreenPoint(
                    cam, _box.transform.TransformPoint(here.min));
                var max = RectTransformUtility.WorldToScreenPoint(
                    cam, _box.transform.TransformPoint(here.max));
                var scale = canvas.rootCanvas.scaleFactor;
                // Screen points count y from the bottom and IMGUI counts from the top, so the
                // text's vertical middle is flipped and the notice is moved 167 canvas units down.
                // E.g. min.y 500, max.y 540, height 1080, scale 1 gives y = 1080 − 520 + 167 =
                // 727.
                at = new Vector2(min.x - 20f * scale,
                                 Screen.height - (min.y + max.y) * 0.5f
                                 + 167f * scale);
                return true;
            }

            private void OnGUI()
            {
                float k = Screen.height / 1080f;
                Vector2 b;
                //Nothing is drawn while one of the shared menus is open or
                //there is nothing to line up with yet
                if (Menus.Count > 0 || !Corner(k, out b))
                {
                    // Clearing the height and the hover state here keeps the notices below from
                    // leaving a gap, and avoids a stale hover sound on return.
                    Heights.Remove(Me);
                    _over = _down = _overX = _downX = false;
                    return;
                }

                // GUI.skin can be read only inside OnGUI, so the styles are built here rather than
                // in Awake.
                if (_madeFor != Screen.height)
                {
                    _madeFor = Screen.height;
                    _big = new GUIStyle(GUI.skin.label)
                    {
                        fontSize = Mathf.RoundToInt(20 * k),
                        fontStyle = FontStyle.BoldAndItalic,
                        alignment = TextAnchor.UpperLeft,
                        richText = false, wordWrap = false,
                        padding = new RectOffset(), margin = new RectOffset(),
                    };
                    _big.normal.textColor = Color.white;
                    _link = new GUIStyle(_big);
                    _link.normal.textColor = Link;
                    _small = new GUIStyle(_big)
                    {
                        fontSize = Mathf.RoundToInt(15 * k),
                        fontStyle = FontStyle.Italic,
                    };
                    _small.normal.textColor = Note;
                    //A label rather than a button, because GUI.Button draws its
                    //label on a style of its own and would come out different
                    _x = new GUIStyle(_big) { fontStyle = FontStyle.Bold };
                    _x.normal.textColor = Note;
                    _xLit = new GUIStyle(_x);
                    _xLit.normal.textColor = Color.white;
                    _head  = new GUIContent("Straftat Tournaments " + _latest + " is out");
                    // With a known manager the text only points there, and clicking the name does
                    // nothing, since byName needs _manager to be null.
                    _go    = new GUIContent(_manager != null
                        ? "Update it in " + _manager
                        : "Click to get it on Thunderstore");
                    _note  = new GUIContent("(close the game before you install)");
                    _headSize  = _big.CalcSize(_head);
                    _goSize    = _big.CalcSize(_go);
                    _noteSize  = _small.CalcSize(_note);
                    _closeSize = _x.CalcSize(_close);
                }

                float pad  = Mathf.Round(3f * k);
                float note = Mathf.Round(4f * k);
                float even = Mathf.Round(6f * k);
                float rule = Mathf.Max(1f, Mathf.Round(2f * k));
                // Height of the three lines with their gaps, e.g. at k = 1 it is head + 3 + go + 4
                // + note.
                float above = _headSize.y + pad + _goSize.y + note + _noteSize.y;

                //Another one of these may already be drawn up the screen, in which
                //case this one goes under it rather than on top of it. The height is
                //put in the shared table before this group is drawn, so the one
                //below already sees it when it looks up
                Heights[Me] = above + Mathf.Round(24f * k);
                float offset = 0f;
                // Sums the heights of every entry whose key sorts before Me, so this notice starts
                // below them.
                for (int i = Heights.IndexOfKey(Me) - 1; i >= 0; i--)
                    offset += Heights.Values[i];

                var at = new Rect(Mathf.Round(b.x), Mathf.Round(b.y + offset),
                    Mathf.Max(_headSize.x, Mathf.Max(_goSize.x, _noteSize.x)),
                    above);
                // The close mark sits two gaps right of the widest line, and keep frames the text
                // and the mark with a one-gap margin for the highlight and the clicks.
                var X = new Rect(at.xMax + 2f * even, at.y, _closeSize.x, _closeSize.y);
                var keep = new Rect(at.x - even, at.y - even,
                                    X.xMax + 2f * even - at.x, at.height + 2f * even);

                var e = Event.current;
                // The close mark's hit area is widened by one gap on each side and wins over the
                // name, so the two can never both be hovered.
                bool overX = new Rect(X.x - even, X.y - even, X.width + 2f * even,
                                      X.height + 2f * even).Contains(e.mousePosition);
                bool byName = !overX && _manager == null
                              && keep.Contains(e.mousePosition);
                if (e.type == EventType.MouseDown)
                {
                    _down  = byName && e.button == 0;
                    _downX = overX && e.button == 0;
                }
                else if (e.type == EventType.MouseUp)
                {
                    bool name  = _down  && byName && e.button == 0;
                    bool kill  = _downX && overX  && e.button == 0;
                    _down = _downX = false;
                    if (name)
                    {
                        // Using the event stops other IMGUI code from also acting on this release.
                        e.Use();
                        Application.OpenURL(Page);
                        return;
                    }
                    if (kill)
                    {
                        e.Use();
                        // Static, so Check keeps the notice off after later scene changes.
                        _closed = true;
                        enabled = false;
                        return;
                    }
                }

                // Only Repaint comes once per frame, so the hover sound and the drawing happen
                // here once.
                if (e.type != EventType.Repaint) return;

                //The game's menu sound when the pointer comes onto the notice
                if (byName != _over || overX != _overX)
                {
                    // Sound plays only when the pointer moves from nothing onto the notice, not
                    // when it moves between the name and the close mark.
                    bool came = (byName || overX) && !_over && !_overX;
                    _over = byName;
                    _overX = overX;
                    var pause = PauseManager.Instance;
                    if (came && pause != null && Application.isFocused)
                    {
                        // A failing sound call is swallowed so the notice still draws.
                        try { pause.PlayMenuClip(pause.genericMenuClip); }
                        catch (Exception) { }
                    }
                }
                // GUI.color tints everything drawn after it, so it is restored after each tinted
                // draw.
                var kept = GUI.color;
                if (byName || overX)
                {
                    GUI.color = Lit;
                    GUI.DrawTexture(keep, Texture2D.whiteTexture);
                    GUI.color = kept;
                }

                GUI.Label(X, _close, overX ? _xLit : _x);
                GUI.Label(new Rect(at.x, at.y, _headSize.x, _headSize.y),
                          _head, _big);
                var line = new Rect(at.x, at.y + _headSize.y + pad,
                                    _goSize.x, _goSize.y);
                GUI.Label(line, _go, _manager == null ? _link : _big);
                // Underlined only when clickable, with a rule at least one pixel high.
                if (_manager == null)
                {
                    GUI.color = Link;
                    GUI.DrawTexture(new Rect(line.x, line.yMax - rule,
                                             line.width, rule),
                                    Texture2D.whiteTexture);
                    GUI.color = kept;
                }
                GUI.Label(new Rect(at.x, line.yMax + note,
                                   _noteSize.x, _noteSize.y),
                          _note, _small);
            }
        }

        private const string Package = "Brarafen/Straftat_Tournaments";
        private const string Api = "https://thunderstore.io/api/experimental/package/" + Package + "/";
        private const string Page = "https://thunderstore.io/c/straftat/p/" + Package + "/";
        private const string Me = "Straftat Tournaments";
        //Shared through the AppDomain with other mods that draw such notices:
        //the heights of the notices drawn, and the menus that are open
        private static readonly SortedList<string, float> Heights
            = Kept<SortedList<string, float>>("brarafen.update.notices");
        private static readonly HashSet<string> Menus
            = Kept<HashSet<string>>("brarafen.menus.open");

        //The newest version found, and the mod manager this was installed with (null = none)
        private static string _latest, _manager;

        internal static void Start(MonoBehaviour host)
        {
            // Read once at start; the text built in OnGUI uses it.
            _manager = Manager(typeof(TournamentPlugin).Assembly.Location);
            host.StartCoroutine(Ask(host));
        }

        /// <summary>
        /// _latest always matches three dotted numbers, so it parses. E.g. "1.7.0" is newer than
        /// 1.6.1, and "1.6.1" is not.
        /// </summary>
        private static bool Newer => _latest != null
            && new Version(_latest) > new Version(TournamentPlugin.Version);

        private static T Kept<T>(string name) where T : class, new()
        {
            // Missing data, or data of another type, yields null and is replaced by a new empty
            // collection under the same name.
            var o = AppDomain.CurrentDomain.GetData(name) as T;
            if (o == null) AppDomain.CurrentDomain.SetData(name, o = new T());
            return o;
        }

        /// <summary>
        /// Registers this mod in the open-menus set, which hides every notice reading it while the
        /// set is non-empty.
        /// </summary>
        internal static void Covers(bool open)
        {
            if (open) Menus.Add(Me); else Menus.Remove(Me);
        }

        private static string Manager(string path)
        {
            // Separators and case are normalized before matching; a null path becomes empty and
            // gives no manager. E.g. ".../gale/.../profiles/x/..." gives "Gale".
            var p = (path ?? "").Replace('/', '\\').ToLowerInvariant();
            if (p.Contains("r2modman")) return "r2modman";
            if (p.Contains("thunderstore mod manager")) return "Thunderstore Mod Manager";
            if (p.Contains("gale") && p.Contains("\\profiles\\")) return "Gale";
            // Any other profiles folder gets the generic wording.
            return p.Contains("\\profiles\\") ? "your mod manager" : null;
        }

        private static IEnumerator Ask(MonoBehaviour host)
        {
            using (var check = UnityWebRequest.Get(Api))
            {
                check.timeout = 10;
                yield return check.SendWebRequest();
                // On a failure nothing more happens, and no notice is made.
                if (check.result != UnityWebRequest.Result.Success)
                {
                    TournamentPlugin.Log.LogInfo("Updates: Thunderstore did not answer: " + check.error);
                    yield break;
                }
                // Finds version_number inside the "latest" object, with no nested braces between
                // them. Without a match _latest stays null and Newer is false.
                var m = Regex.Match(check.downloadHandler.text,
                    "\"latest\"\\s*:\\s*\\{[^{}]*?\"version_number\"\\s*:\\s*\"(\\d+\\.\\d+\\.\\d+)\"");
                if (m.Success) _latest = m.Groups[1].Value;
            }

            if (!Newer) yield break;
            TournamentPlugin.Log.LogMessage(
                "Straftat Tournaments " + _latest + " is out (you have " + TournamentPlugin.Version + ").");
            // The new component's Awake decides right away whether it shows.
            host.gameObject.AddComponent<Notice>();
        }
    }
}

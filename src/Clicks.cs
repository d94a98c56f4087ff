/*
 * Records left and right mouse button presses and releases from raw Input System events while a
 * round runs, and turns them into a JSON row log plus summary statistics. Hook subscribes OnEvent
 * once. Begin resets all the shared static state and sets the time origin, and Stop ends
 * recording, so Begin must run before each game. OnEvent hands each mouse state event to Check for
 * both buttons; Check finds edges, filters bounces, keeps press times and left hold durations, and
 * appends a row up to a cap. Append writes the rows into a caller's JSON, and Summary derives
 * rate, rhythm, hold and left-then-right numbers from the stored presses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
using Newtonsoft.Json.Linq;

namespace StraftatTournaments
{
    // the mouse button states, straight from the device
    internal static class Clicks
    {
        /// <summary>
        /// The cap is checked only after the press and hold lists are updated, so Summary still
        /// counts presses past the cap.
        /// </summary>
        private const int MaxRows = 40000;         // hard cap, a really long game keeps the first part
        private static bool _on;
        private static double _t0;                  // when this game started, read from the device
        /// <summary>
        /// Last seen state per button (0 left, 1 right); Check compares against it so only changes
        /// count as edges.
        /// </summary>
        private static readonly bool[] _btn = new bool[2];
        private static int _count;
        private static readonly StringBuilder _rows = new StringBuilder(1 << 14);
        private static bool _hooked;

        internal static void Hook()
        {
            // Repeated calls add the handler only once.
            if (_hooked) return;
            _hooked = true;
            InputSystem.onEvent += OnEvent;
        }

        internal static void Begin()
        {
            _on = true;
            // Same clock as the event timestamps, so Check's ms values are milliseconds since
            // Begin.
            _t0 = InputState.currentTime;
            _btn[0] = _btn[1] = false;
            _rows.Length = 0;
            _count = 0;
            _down[0].Clear();
            _down[1].Clear();
            _holds.Clear();
            // -1 means no left press is open.
            _leftDownAt = -1;
            // A release far in the past means the first press can never count as a bounce.
            _upAt[0] = _upAt[1] = -1e9;
            _lastDown[0] = _lastDown[1] = 0;
            _bounces = 0;
        }

        internal static void Stop()
        {
            _on = false;
        }

        /// <summary>
        /// Press times in ms per button, appended in event order; Summary's sliding windows rely on
        /// them ascending.
        /// </summary>
        private static readonly List<double>[] _down = { new List<double>(), new List<double>() };
        private static readonly List<double> _holds = new List<double>();
        private static double _leftDownAt = -1;
        private static readonly double[] _upAt = { -1e9, -1e9 };
        private static readonly double[] _lastDown = new double[2];
        private const double Bounce = 15;          // a comeback this fast is one physical bounce
        private static int _bounces;

        private static void OnEvent(InputEventPtr e, InputDevice d)
        {
            // Any exception goes to WarnOnce instead of escaping into the input system's event
            // dispatch.
            try
            {
                if (!_on || !(d is Mouse m)) return;
                // Only full or delta state events carry button values.
                if (!e.IsA<StateEvent>() && !e.IsA<DeltaStateEvent>()) return;
                Check(m.leftButton, 0, e);
                Check(m.rightButton, 1, e);
            }
            catch (Exception ex) { TournamentPlugin.WarnOnce("Clicks.OnEvent", ex); }
        }

        private static void Check(UnityEngine.InputSystem.Controls.ButtonControl b, int i, InputEventPtr e)
        {
            // False when this event holds no state for this button.
            if (!b.ReadValueFromEvent(e, out float v)) return;
            bool down = v > 0.5f;
            if (down == _btn[i]) return;             // same state again, not an edge
            _btn[i] = down;
            // _btn is updated before this gate, so edges outside a round keep the state in step
            // and the next edge inside one is real.
            if (!Alive.Invoke()) return;             // only while a round is in progress
            // For example, e.time 12.3456 with _t0 10 gives 2345.6 ms.
            double ms = (e.time - _t0) * 1000;
            // a press back within 15 ms of the last release is a bounce: it undoes the last hold, the row is still logged
            if (down && ms - _upAt[i] < Bounce)
            {
                _bounces++;
                // Bounce presses are not added to _down. For left, the hold that ended at the last
                // release is dropped and the open press restored: press 100, release 160, press
                // 170 is a bounce, so a release at 300 records one hold of 200.
                if (i == 0 && _holds.Count > 0) { _holds.RemoveAt(_holds.Count - 1); _leftDownAt = _lastDown[0]; }
            }
            else
            {
                if (down) { _down[i].Add(ms); _lastDown[i] = ms; } else _upAt[i] = ms;
                if (i == 0)
                {
                    if (down) _leftDownAt = ms;
                    else if (_leftDownAt >= 0) { _holds.Add(ms - _leftDownAt); _leftDownAt = -1; }
                }
            }
            if (_count >= MaxRows) return;
            // Separator goes before every row but the first.
            if (_count > 0) _rows.Append(",\n");
            // Invariant culture keeps a "." decimal point, giving rows like [2345.6,0,1].
            _rows.Append("    [").Append(Math.Round(ms, 1).ToString("0.0", CultureInfo.InvariantCulture))
                 .Append(',').Append(i).Append(',').Append(down ? 1 : 0).Append(']');
            _count++;
        }

        /// <summary>the whole log as a JSON fragment</summary>
        internal static void Append(StringBuilder sb)
        {
            // Emits only the "clicks" property; the caller supplies any surrounding commas and
            // braces.
            sb.Append("  \"clicks\": {\n");
            sb.Append("    \"buttons\": \"0 is left, 1 is right\",\n");
            sb.Append("    \"columns\": [\"ms\", \"button\", \"down\"],\n");
            sb.Append("    \"rows\": [\n").Append(_rows).Append("\n    ]\n  }");
        }

        /// <summary>a few numbers summing up the clicks</summary>
        internal static JObject Summary()
        {
            var L = _down[0];
            var R = _down[1];
            // most clicks in any one second
            int best = 0;
            // j moves up while the window spans over 1000 ms: presses 0, 400, 900, 1200 give j=1
            // at i=3, a count of 3.
            for (int i = 0, j = 0; i < L.Count; i++)
            {
                while (L[i] - L[j] > 1000) j++;
                best = Math.Max(best, i - j + 1);
            }
            // the most uniform stretch of at least 10 clicks, in a row, no gap over a quarter second
            double bestSpread = -1, bestMean = 0;
            int bestCount = 0;
            // A gap of 250 ms or more ends a run, and c == L.Count closes the last one; a run of n
            // presses has n-1 gaps.
            for (int a = 0, c = 1; c <= L.Count; c++)
            {
                if (c < L.Count && L[c] - L[c - 1] < 250) continue;
                int n = c - a;
                if (n >= 10)
                {
                    var gaps = Enumerable.Range(a + 1, n - 1).Select(k => L[k] - L[k - 1]).ToList();
                    double mean = gaps.Average();
                    // Spread is sample std over mean gap; the lowest wins and ties keep the
                    // earlier run.
                    double spread = mean > 0 ? Std(gaps) / mean : 0;
                    if (bestSpread < 0 || spread < bestSpread) { bestSpread = spread; bestMean = mean; bestCount = n; }
                }
                a = c;
            }
            // Only holds under 80 ms are short holds.
            var holds = _holds.Where(x => x < 80).ToList();
            double hmean = holds.Count > 0 ? holds.Average() : 0;

            return new JObject {
                ["left"] = L.Count,
                ["right"] = R.Count,
                ["maxClicksPerSecond"] = best,
                ["evenestRun"] = bestCount == 0 ? null : new JObject {
                    ["clicks"] = bestCount,
                    ["meanGapMs"] = Math.Round(bestMean, 2),
                    ["spread"] = Math.Round(bestSpread, 4)
                },
                ["shortHolds"] = holds.Count,
                ["shortHoldStdMs"] = holds.Count < 10 ? (double?)null : Math.Round(Std(holds), 2),
                ["shortHoldMeanMs"] = holds.Count < 10 ? (double?)null : Math.Round(hmean, 2),
                ["bounces"] = _bounces,
                ["leftThenRight"] = Pairs(L, R)
            };
        }

        /// <summary>every left click, and where the nearest right click lands after it</summary>
        private static JObject Pairs(List<double> first, List<double> then)
        {
            var gaps = new List<double>();
            int same = 0, j = 0;
            // Both lists ascend, so j never moves back and finds the first right press at or after
            // t. A right press 5 ms after counts as together; 60 ms after adds a gap of 60.
            foreach (double t in first)
            {
                while (j < then.Count && then[j] < t) j++;
                if (j >= then.Count || then[j] - t > 150) continue;     // no right click near it
                if (then[j] - t < 8) same++; else gaps.Add(then[j] - t);
            }
            if (gaps.Count == 0) return new JObject { ["count"] = 0, ["together"] = same };
            return new JObject {
                ["count"] = gaps.Count,
                ["meanGapMs"] = Math.Round(gaps.Average(), 2),
                ["stdMs"] = gaps.Count < 2 ? 0 : Math.Round(Std(gaps), 2),
                ["together"] = same
            };
        }

        private static double Std(List<double> v)
        {
            // Sample deviation with n-1 divisor; fewer than two values give 0.
            if (v.Count < 2) return 0;
            double m = v.Average();
            return Math.Sqrt(v.Sum(x => (x - m) * (x - m)) / (v.Count - 1));
        }

        /// <summary>
        /// Stays false, recording no edges, until the plugin replaces it.
        /// </summary>
        internal static Func<bool> Alive = () => false;      // a round in progress, the plugin says
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using FishNet.Connection;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Steamworks;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace StraftatTournaments
{
    // A log of an entire match: every shot, hit and kill, samples of the aim, the players in the room and the map bans.
    // Everything is written to memory while the match runs and an aim sample is taken 25 times a second. The finished log
    // is kept on disk until the server has accepted it, and sent again if it hasn't, so a match is not lost when a send fails.
    // A recording is optional, if anything here fails the game goes on.
    internal static partial class MatchLog
    {
        private const string Url = "https://tournaments.example/api/tlog";
        private const float Rate = 0.04f;
        private const int MaxRows = 90000;
        private const int MaxEvents = 6000;

        private static bool _on;
        private static bool _done;
        private static float _t0;
        private static long _startedAt;
        private static JObject _head;
        private static string _match = "";
        private static string _scene = "";

        private static readonly List<string> _events = new List<string>();
        private static readonly StringBuilder _rows = new StringBuilder(64 * 1024);
        private static int _rowCount;
        private static readonly List<JObject> _maps = new List<JObject>();
        private static readonly Dictionary<ulong, JObject> _seen = new Dictionary<ulong, JObject>();

        private static double _real, _game, _paused;
        private static int _frames;
        private static float _worst;
        private static float _minScale = 1f, _maxScale = 1f;

        // Turning done by the mouse and all other turning are added up separately, per sample, so that turning which did not
        // come from the mouse can be told apart.
        private static float _mouseYaw, _mousePitch;
        private static float _lastYaw, _lastPitch;
        private static float _bucketEnd;
        private static bool _haveLast;
        private static bool _bucketFired, _bucketOnPlayer;
        private static float _bucketMouseYaw, _bucketMousePitch, _bucketOtherYaw, _bucketOtherPitch;
        private static double _sumMouse, _sumOther;
        private static ulong _onTarget;
        private static float _onSince = -1f;
        private static FirstPersonController _me;
        private static PlayerHealth _meHealth;
        private static readonly Dictionary<Weapon, int> _ammo = new Dictionary<Weapon, int>();

        // How long after the last shot turning is left out of the totals, since recoil turns the aim without the mouse.
        private static float _lastFired = -10f;
        private const float RecoilBack = 1.6f;

        // How much turning without the mouse happened at each point in a frame, outside of recoil, see FrameSpots.cs.
        private static readonly double[] _when = new double[4];

        // The aim before the mouse look and before a teleport, so the turning each of them makes can be worked out.
        private static float _yawBefore, _pitchBefore, _tpYaw, _teleported;

        private static int _shots, _hits, _heads, _kills, _deaths;
        private static float _damage;
        private static bool _dead;
        private static int _teleports;
        private static float _nextWeapons;

        // A player's health can reach zero before everything about the kill is in place, so the player is saved when it
        // happens and the kill is worked out a frame later.
        private struct Fallen
        {
            public PlayerHealth Who;
            public int Frame;
        }
        private static readonly List<Fallen> _fallen = new List<Fallen>();
        private static readonly HashSet<int> _down = new HashSet<int>();

        private static bool _sceneHooked;
        private static string _active = "";

        internal static void Apply(Harmony h)
        {
            var c = typeof(MatchLog);
            h.Patch(AccessTools.Method(typeof(FirstPersonController), "HandleMouseLook"),
                prefix: new HarmonyMethod(c, nameof(LookPrefix)), postfix: new HarmonyMethod(c, nameof(LookPostfix)));
            h.Patch(AccessTools.Method(typeof(FirstPersonController), nameof(FirstPersonController.Teleport)),
                prefix: new HarmonyMethod(c, nameof(TeleportPrefix)), postfix: new HarmonyMethod(c, nameof(TeleportPostfix)));

            // Every hit goes through one of these, whichever kind of weapon made it. A weapon without its own GiveDamage
            // simply doesn't get wrapped.
            foreach (var n in new[] { "Gun", "Shotgun", "Minigun", "ChargeGun", "BeamGun", "LargeRaycastGun", "MeleeWeapon", "RepulsiveGun" })
            {
                var w = AccessTools.TypeByName(n);
                var m = w != null ? AccessTools.Method(w, nameof(Weapon.GiveDamage),
                    new[] { typeof(float), typeof(PlayerHealth), typeof(string) }) : null;
                // A weapon type that isn't in this game, or has no such method, is skipped.
                if (m != null) h.Patch(m, prefix: new HarmonyMethod(c, nameof(HitPrefix)));
            }

            // A player's health being set to zero marks their death, and the kill is matched to its killer a frame later.
            var health = AccessTools.Method(typeof(PlayerHealth), "sync___set_value_health");
            if (health != null) h.Patch(health, postfix: new HarmonyMethod(c, nameof(HealthPostfix)));
            else TournamentPlugin.Log.LogWarning("Straftat Tournaments: no sync___set_value_health in this game version, kills are not counted");

            // A round won.
            var take = AccessTools.Method(typeof(GameManager), "RpcLogic___AchievementTakeResult_451821701");
            if (take != null) h.Patch(take, postfix: new HarmonyMethod(c, nameof(TakePostfix)));

            // A map won, and the victory screen, which marks the match over.
            h.Patch(AccessTools.Method(typeof(RoundManager), nameof(RoundManager.NextRoundCall)),
                prefix: new HarmonyMethod(c, nameof(MapWonPrefix)));
            h.Patch(AccessTools.Method(typeof(VictoryMenuUI), "Start"),
                postfix: new HarmonyMethod(c, nameof(VictoryPostfix)));

            MatchLogCode.Warm();

            // Clicks are recorded elsewhere, only while a match is recorded and the player is alive.
            Clicks.Alive = () => _on && _me != null && !_dead;
            Clicks.Hook();

            // Where in a frame the aim is turned, see FrameSpots.cs.
            FrameSpots.Who = () => _on && !_dead ? _me : null;
            FrameSpots.Install(TournamentPlugin.Instance.gameObject);

            TournamentPlugin.Instance.StartCoroutine(SendSaved());
        }

        // Called around this game's own mouse look, so what the player does on the mouse is worked out separately from
        // everything else that turns, rather than treating the turning of a whole frame as one thing.
        private static void LookPrefix(FirstPersonController __instance)
        {
            if (!_on || !__instance.IsOwner) return;
            _yawBefore = __instance.transform.eulerAngles.y;
            _pitchBefore = __instance.rotationX;

            FrameSpots.BeforeMouseLook();
        }

        private static void LookPostfix(FirstPersonController __instance)
        {
            if (!_on || !__instance.IsOwner) return;
            // DeltaAngle keeps the wrap at 0/360 from showing as a full turn: 359 to 1 is 2.
            _mouseYaw += Mathf.DeltaAngle(_yawBefore, __instance.transform.eulerAngles.y);
            _mousePitch += __instance.rotationX - _pitchBefore;

            FrameSpots.AfterMouseLook();
        }

        private static void TeleportPrefix(FirstPersonController __instance) { if (_on && __instance.IsOwner) _tpYaw = __instance.transform.eulerAngles.y; }
        private static void TeleportPostfix(FirstPersonController __instance)
        {
            if (!_on || !__instance.IsOwner) return;

            // The turning a teleport makes is held apart so Aim can take it out of the other
            // turning.
            _teleported += Mathf.DeltaAngle(_tpYaw, __instance.transform.eulerAngles.y);
            _teleports++;

            // FrameSpots is told about the teleport too.
            FrameSpots.Skip();
        }

        private static void HitPrefix(Weapon __instance, float damageToGive, PlayerHealth enemyHealth, string name)
        {
            try
            {
                // Only hits made by this player's own weapons are counted.
                if (!_on || enemyHealth == null || __instance.playerController == null || !__instance.playerController.IsOwner) return;
                var victim = ClientOf(enemyHealth);
                // Any part name containing "head", in any case, counts as a headshot.
                var head = name != null && name.IndexOf("head", StringComparison.OrdinalIgnoreCase) >= 0;
                _hits++;
                if (head) _heads++;
                _damage += damageToGive;

                ulong v = victim != null ? victim.PlayerSteamID : 0UL;
                // Set only when the player hit is the one under the crosshair, and gives how long
                // the crosshair had been on them.
                int? onMs = _onTarget == v && _onSince >= 0 ? Ms(Now() - _onSince) : (int?)null;
                Event("hit", ("weapon", WeaponName(__instance)), ("victim", v.ToString()),
                    ("damage", Round(damageToGive)), ("part", name ?? ""), ("head", head), ("crosshairOnMs", onMs));
            }
            catch (Exception e) { TournamentPlugin.LogErrorOnce(e); }
        }

        // Health set to zero or less is a player going down, anything above it means they are up again.
        private static void HealthPostfix(PlayerHealth __instance, float value)
        {
            try
            {
                if (!_on || __instance == null) return;
                int key = __instance.GetInstanceID();
                // Health above zero clears the mark, so that player's next death is counted again.
                if (value > 0) { _down.Remove(key); return; }
                // Add fails if the player is already down, so repeated zero values give one entry.
                // This player's own death is counted in Frame instead.
                if (!_down.Add(key) || __instance == _meHealth) return;
                _fallen.Add(new Fallen { Who = __instance, Frame = Time.frameCount });
            }
            catch (Exception e) { TournamentPlugin.LogErrorOnce(e); }
        }

        // A frame after each death it is looked at which player fell and who killed them, and the kill is counted if it was
        // this player's.
        private static void Kills()
        {
            // The list is walked backwards so RemoveAt doesn't skip the next entry.
            for (int i = _fallen.Count - 1; i >= 0; i--)
            {
                var f = _fallen[i];
                // A death is only looked at in a later frame than the one that recorded it, so the
                // killer has been set by then.
                if (f.Frame >= Time.frameCount) continue;
                _fallen.RemoveAt(i);
                if (f.Who == null) continue;

                var target = f.Who.sync___get_value_killer();
                var byWho = target != null ? target.GetComponentInParent<PlayerValues>() : null;
                var killer = byWho != null ? byWho.playerClient : null;
                var victim = ClientOf(f.Who);

                // Only kills made by this player, of someone else, are counted. Unknown killers
                // and self-kills are left out.
                if (killer == null || killer.PlayerSteamID != LobbyState.Me || victim == null || victim.PlayerSteamID == LobbyState.Me) continue;
                _kills++;
                Event("kill", ("victim", victim.PlayerSteamID.ToString()));
            }
        }

        // Every round, and which team won it. The match itself ends with the victory screen, which this already records.
        private static void TakePostfix(int winningTeamId, int[] drawPlayers)
        {
            if (!_on) return;
            // A negative team means no winner, written as null.
            Event("takeEnd", ("winnerTeam", winningTeamId < 0 ? (int?)null : winningTeamId + 1),
                ("draw", drawPlayers != null && drawPlayers.Length > 0));
        }

        private static void MapWonPrefix(int winningTeamId)
        {
            if (!_on) return;
            var now = Now();
            var points = Points();
            Event("mapEnd", ("map", _scene), ("winnerTeam", winningTeamId + 1), ("points", points));
            var cur = _maps.LastOrDefault();
            // The map that is still open gets its end time and winner.
            if (cur != null) { cur["endMs"] = Ms(now); cur["winnerTeam"] = winningTeamId + 1; }
        }

        private static void VictoryPostfix() { if (_on) Finish("finished"); }

        // ---- per frame ----

        internal static void Tick()
        {
            PauseManager pause = PauseManager.Instance;
            var menu = pause == null || pause.inMainMenu;
            if (menu)
            {
                // Going to the main menu ends the recording as "left".
                if (_on) Finish("left");
                // Only once the lobby has been left is the next match going to be a new one, so it is put back here rather than
                // at the moment the victory screen appears.
                _done = false;
                return;
            }
            if (!_on)
            {
                // A new match ID from the lobby means a new match, so recording may start again
                // without leaving the lobby.
                if (_done && LobbyState.MatchId != "" && LobbyState.MatchId != _match) _done = false;
                // Recording needs a live match, either this client's or the host's, in a lobby,
                // and not as a spectator.
                if (_done || (!Updater.Live && !LobbyState.HostLive) || !LobbyState.InLobby || Patches.Spectating()) return;
                var motor = SceneMotor.Instance;
                if (motor == null || motor.testMap) return;
                Begin();
            }
            Frame(pause);
        }

        private static void Begin()
        {
            _on = true; _done = false;
            _t0 = Time.unscaledTime;
            _startedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            _match = LobbyState.MatchId;
            // The made-up ID is the lobby ID, a dash, and the start in Unix seconds.
            if (_match == "") _match = LobbyState.LobbyId + "-" + _startedAt; // no match ID from the lobby, so one is made from the lobby and the start
            // Everything a match adds to is reset here, or it would carry into the next match.
            _events.Clear(); _rows.Length = 0; _rowCount = 0; _maps.Clear(); _seen.Clear();
            _paused = _game = _real = 0; _frames = 0; _worst = 0;
            _minScale = _maxScale = Time.timeScale;
            _haveLast = false; _bucketEnd = 0; _bucketOtherPitch = _bucketOtherYaw = _bucketMousePitch = _bucketMouseYaw = 0; _bucketFired = _bucketOnPlayer = false;
            _sumMouse = _sumOther = 0;
            _lastFired = -10; _teleported = 0; _teleports = 0;
            for (var j = 0; j < _when.Length; j++) _when[j] = 0;
            FrameSpots.Clear();
            _mouseYaw = _mousePitch = 0; _onTarget = 0; _onSince = -1;
            _me = null; _meHealth = null; _dead = false;
            _ammo.Clear(); _shots = _hits = _heads = _kills = _deaths = 0; _damage = 0;
            _fallen.Clear(); _down.Clear();
            Clicks.Begin();
            _scene = "";
            _head = Head();
            SeePlayers();
        }

        /// <summary>
        /// Unscaled time, so timeScale changes don't stretch the times written.
        /// </summary>
        private static float Now() => Time.unscaledTime - _t0;

        private static void Frame(PauseManager pause)
        {
            var t = Now();

            // A map change is the active scene changing. Every map played is recorded with when it started.
            if (!_sceneHooked)
            {
                _sceneHooked = true;
                _active = SceneManager.GetActiveScene().name;
                // This is subscribed once for the whole run. The first name is read directly
                // because the event fires only on a change.
                SceneManager.activeSceneChanged += (_, cur) => _active = cur.name;
            }
            var scene = _active;
            if (scene != _scene)
            {
                _scene = scene;
                // These scenes still update _scene, so the change isn't seen again every frame,
                // but they are not recorded as maps.
                if (scene != "VictoryScene" && scene != "MovedObjectsHolder")
                {
                    _maps.Add(new JObject { ["map"] = scene, ["startMs"] = Ms(t), ["endMs"] = null, ["winnerTeam"] = null });
                    Event("mapStart", ("map", scene));
                }
            }

            _real += Time.unscaledDeltaTime;
            _game += Time.deltaTime;
            _frames++;
            _worst = Mathf.Max(_worst, Time.unscaledDeltaTime);
            _minScale = Mathf.Min(_minScale, Time.timeScale);
            _maxScale = Mathf.Max(_maxScale, Time.timeScale);
            // Time spent paused is counted in real time.
            if (pause.pause) _paused += Time.unscaledDeltaTime;

            // Players who join or change during the match are picked up every sixty frames.
            if (_frames % 60 == 0) SeePlayers();
            // Deaths are only looked at while there are any waiting.
            if (_fallen.Count > 0) Kills();

            FindMe();
            // Without this player, the last aim is forgotten so the gap isn't counted as one turn.
            if (_me == null || _meHealth == null) { _haveLast = false; return; }

            var alive = _meHealth.health > 0 && !_meHealth.isKilled;
            // True only when alive has just changed, so each death is counted once.
            if (alive != !_dead)
            {
                _dead = !alive;
                if (!alive)
                {
                    _deaths++;
                    var by = _meHealth.killer != null ? _meHealth.killer.GetComponentInParent<PlayerValues>() : null;
                    var killer = by != null ? by.playerClient : null;
                    Event("death", ("killer", killer != null ? killer.PlayerSteamID.ToString() : null),
                        ("suicide", killer != null && killer.PlayerSteamID == LobbyState.Me));
                }
            }
            // While dead, the aim isn't followed, and the turning made while respawning isn't
            // counted.
            if (!alive) { _haveLast = false; return; }

            Shots();
            Aim(t);
        }

        private static readonly RaycastHit[] _ray = new RaycastHit[16];

        private static void FindMe()
        {
            // The player found is kept while it is active, and a new search happens at most every
            // quarter second. In between, _me is null and the frame ends early.
            if (_me != null && _me.gameObject.activeInHierarchy) return;
            _me = null;
            if (Time.unscaledTime < _nextFind) return;
            _nextFind = Time.unscaledTime + 0.25f;
            _meHealth = null;
            foreach (var p in UnityEngine.Object.FindObjectsOfType<FirstPersonController>())
            {
                if (p == null || !p.IsOwner) continue;
                // A new controller counts as a spawn. The ammo is cleared so it isn't compared
                // with weapons from the previous life.
                _me = p; _meHealth = p.GetComponent<PlayerHealth>(); _dead = false;
                _haveLast = false; _ammo.Clear();
                Event("spawn");
                return;
            }
        }

        private static float _nextFind;

        // Shots are worked out from ammo going down, since hits on their own can't tell how many shots missed. The weapons
        // are looked for again every half second rather than every frame, and new ones added as they appear.
        private static void Shots()
        {
            if (Time.unscaledTime >= _nextWeapons)
            {
                _nextWeapons = Time.unscaledTime + 0.5f;
                foreach (var w in UnityEngine.Object.FindObjectsOfType<Weapon>())
                    if (w != null && w.playerController == _me && !_ammo.ContainsKey(w)) _ammo[w] = w.currentAmmo;
            }
            // The keys are copied because the dictionary is changed inside the loop.
            foreach (var w in _ammo.Keys.ToList())
            {
                if (w == null || w.playerController != _me) { _ammo.Remove(w); continue; }
                var now = w.currentAmmo; var before = _ammo[w];
                // A drop of 1 to 10 rounds is counted as shots, so 30 to 27 adds 3. A larger drop,
                // a rise such as a reload, or negative ammo adds nothing.
                if (now < before && before - now <= 10 && now >= 0)
                {
                    _shots += before - now;
                    _bucketFired = true;
                }
                _ammo[w] = now;
            }
        }

        // What the crosshair is over, and how much of the turning since the last frame was the mouse's and how much wasn't.
        // Once a sample's time is up it is written as a row and the sums start again.
        private static void Aim(float t)
        {
            ulong target = 0;
            var camera = _me.playerCamera;
            if (camera != null)
            {
                // Up to 400 units on every layer, ignoring triggers. Hits past the 16 the buffer
                // holds are lost, and the hits aren't in distance order, hence the search for the
                // nearest.
                int n = Physics.RaycastNonAlloc(camera.transform.position, camera.transform.forward, _ray, 400f, ~0, QueryTriggerInteraction.Ignore);
                float best = float.MaxValue; Transform who = null;
                for (int i = 0; i < n; i++)
                {
                    var c = _ray[i].collider;
                    // Colliders belonging to this player are skipped so the ray doesn't count as
                    // on a player when it starts inside the player's own body.
                    if (c == null || c.transform.IsChildOf(_me.transform)) continue;
                    if (_ray[i].distance < best) { best = _ray[i].distance; who = c.transform; }
                }
                var hit = who != null ? who.GetComponentInParent<PlayerHealth>() : null;
                var cl = hit != null ? ClientOf(hit) : null;
                if (cl != null && cl.PlayerSteamID != LobbyState.Me) target = cl.PlayerSteamID;
            }
            // _onSince is when the crosshair came onto the current target, and -1 while it is on
            // no one.
            if (target != _onTarget) { _onTarget = target; _onSince = target != 0 ? t : -1; }
            _bucketOnPlayer = _bucketOnPlayer || target != 0;

            var yaw = _me.transform.eulerAngles.y;
            var pitch = _me.rotationX;
            if (_haveLast)
            {
                var moved = Mathf.DeltaAngle(_lastYaw, yaw);
                var up = pitch - _lastPitch;
                _bucketMouseYaw += _mouseYaw; _bucketMousePitch += _mousePitch;
                // The frame's whole yaw change, less the mouse look and any teleport, is the
                // turning that came from something else. It is wrapped again because the
                // subtraction can leave -180..180: moved -175, teleported 180, mouse 5 gives -360,
                // which wraps to 0.
                _bucketOtherYaw += Mathf.DeltaAngle(0, moved - _mouseYaw - _teleported);
                // Pitch is taken as a plain difference, the same way LookPostfix takes it, so it
                // is not wrapped.
                _bucketOtherPitch += up - _mousePitch;
            }
            _haveLast = true; _lastYaw = yaw; _lastPitch = pitch;
            _mouseYaw = _mousePitch = 0; _teleported = 0;

            // A row is written once t reaches the sample's end. The next end is set from t rather
            // than the previous end, so a slow frame makes a longer sample.
            if (t < _bucketEnd) return;
            // At 25 samples a second, 90000 rows is one hour. Later rows are dropped, but the
            // totals keep adding up.
            if (_rowCount < MaxRows)
            {
                if (_rowCount > 0) _rows.Append(",\n");
                // Angles are written in hundredths of a degree, so 1.234 degrees is 123.
                _rows.Append("    [").Append(Ms(t)).Append(',').Append(Hundredths(_bucketMouseYaw)).Append(',').Append(Hundredths(_bucketMousePitch)).Append(',').Append(Hundredths(_bucketOtherYaw)).Append(',').Append(Hundredths(_bucketOtherPitch)).Append(',').Append(_bucketFired ? 1 : 0).Append(',').Append(_bucketOnPlayer ? 1 : 0).Append(',').Append(When()).Append(']');
                _rowCount++;
            }
            // The shot time is set before the check, so a sample holding a shot is itself left
            // out, along with the 1.6 seconds after it.
            if (_bucketFired) _lastFired = t;
            if (t - _lastFired > RecoilBack)
            {
                for (var i = 0; i < _when.Length; i++) _when[i] += FrameSpots.Bucket[i];
                _sumMouse += Mathf.Abs(_bucketMouseYaw) + Mathf.Abs(_bucketMousePitch);
                _sumOther += Mathf.Abs(_bucketOtherYaw) + Mathf.Abs(_bucketOtherPitch);
            }
            _bucketOtherPitch = _bucketOtherYaw = _bucketMousePitch = _bucketMouseYaw = 0; for (var i = 0; i < FrameSpots.Bucket.Length; i++) FrameSpots.Bucket[i] = 0;
            _bucketFired = _bucketOnPlayer = false; _bucketEnd = t + Rate;
        }

        private static JObject WhenTotals()
        {
            var o = new JObject();
            for (var i = 0; i < _when.Length; i++) o[FrameSpots.Names[i]] = Math.Round(_when[i], 1);
            return o;
        }

        private static int When()
        {
            var w = FrameSpots.Bucket; int best = 0;
            for (int i = 1; i < w.Length; i++) if (w[i] > w[best]) best = i;
            // Gives the 1-based place with the most turning, or 0 if it is under 0.5. [0.2, 0.7,
            // 0.1, 0] gives 2. A tie goes to the earlier place.
            return w[best] >= 0.5f ? best + 1 : 0;
        }

        private static void Event(string type, params (string, object)[] fields)
        {
            // Past 6000 events, new ones are dropped without notice.
            if (!_on || _events.Count >= MaxEvents) return;
            var o = new JObject { ["ms"] = Ms(Now()), ["type"] = type };
            // A null field is written as a JSON null rather than being left out.
            foreach (var (k, v) in fields) o[k] = v == null ? JValue.CreateNull() : JToken.FromObject(v);
            _events.Add(o.ToString(Formatting.None));
        }

        // ---- everything else about who is in the match ----

        // Everyone in the lobby is recorded, and kept once seen, so players who leave early are still in the log.
        private static void SeePlayers()
        {
            foreach (var m in LobbyState.Members())
            {
                // A player is kept by Steam ID. Name and team are overwritten every time, so the
                // last values seen stay.
                if (!_seen.TryGetValue(m.Steam, out var p))
                    _seen[m.Steam] = p = new JObject { ["steam"] = m.Steam.ToString() };
                p["name"] = m.Name;
                // Teams are numbered from 1, as in the lobby.
                p["team"] = m.Team + 1;
                p["spectator"] = LobbyState.IsSpectator(m.Steam);
                p["captain"] = LobbyState.IsCaptain(m.Steam);
            }
        }

        private static JObject Head()
        {
            var lobby = SteamLobby.Instance;
            var ban = LobbyState.Ban;
            var me = LobbyState.Me;
            ulong owner = 0;
            try { owner = SteamApps.GetAppOwner().m_SteamID; } catch (Exception e) { TournamentPlugin.WarnOnce("MatchLog.Head", e); }

            var o = new JObject
            {
                ["format"] = "straftat-tournaments-match-log",
                ["formatVersion"] = 1,
                ["mod"] = TournamentPlugin.Version,
                ["game"] = Application.version,
            };
            o["match"] = new JObject
            {
                ["id"] = _match,
                ["lobby"] = LobbyState.LobbyId.ToString(),
                ["host"] = LobbyState.HostId.ToString(),
                ["result"] = null,
                ["startedAt"] = _startedAt,
                ["endedAt"] = null,
                ["durationMs"] = null,
                ["mapPool"] = new JObject { ["size"] = TournamentPlugin.Pool.Value, ["name"] = Updater.PoolName, ["used"] = LobbyState.PanelMatch },
                ["teamsMode"] = LobbyState.PlayingTeams,
                ["teamSlots"] = lobby != null ? lobby.maxPlayers : 0,
                ["spectatorSlots"] = LobbyState.SpectatorSlots,
                ["takesToWinMap"] = ScoreManager.Instance != null ? ScoreManager.Instance.RoundScoreRequiredToWin : 0,
            };
            o["player"] = new JObject
            {
                ["steam"] = me.ToString(),
                ["name"] = Updater.Plain(SteamFriends.GetPersonaName()),
                ["pc"] = Ids.Pc,
                ["gameOwner"] = owner != 0 && owner != me ? owner.ToString() : null,
            };
            o["bans"] = ban == null ? null : new JObject
            {
                ["perCaptain"] = ban.Per,
                ["captains"] = new JArray(ban.Caps.Select(c => c.ToString())),
                ["pool"] = new JArray(ban.Pool),
                ["banned"] = new JArray(ban.Banned),
                ["done"] = ban.Done,
            };
            return o;
        }

        // ---- sending ----

        private static string SavedDir => Path.Combine(Paths.ConfigPath, "StraftatTournaments-unsent");

        private static void Finish(string result)
        {
            if (!_on) return;
            SeePlayers();
            // _on is cleared first so any Event call from here on does nothing, and _done stops a
            // new recording of the same match.
            _on = false; _done = true;
            var inv = System.Globalization.CultureInfo.InvariantCulture;

            var head = _head ?? new JObject();
            var match = (JObject)head["match"];
            match["result"] = result;
            match["endedAt"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            match["durationMs"] = Ms(Now());
            match["maps"] = new JArray(_maps);
            match["points"] = Points();

            // Everyone seen during the match who is no longer in the lobby is marked as having left early.
            var here = new HashSet<ulong>(LobbyState.Members().Select(m => m.Steam));
            // A player counts as gone if they are not in the lobby when the match ends.
            foreach (var p in _seen) p.Value["leftEarly"] = !here.Contains(p.Key);

            var summary = new JObject
            {
                ["shots"] = _shots,
                ["hits"] = _hits,
                ["headHits"] = _heads,
                ["kills"] = _kills,
                ["deaths"] = _deaths,
                ["damage"] = Round(_damage),
                ["accuracy"] = _shots > 0 ? Math.Round((double)_hits / _shots, 3) : 0,
                ["turningWithoutMouse"] = _sumMouse > 0 ? Math.Round(_sumOther / _sumMouse, 4) : 0,
                ["turningWithoutMouseDeg"] = Math.Round(_sumOther, 1),
                ["teleports"] = _teleports,
                ["turningWithoutMouseWhen"] = WhenTotals(),
                ["clicks"] = Clicks.Summary(),
            };
            // The clicks aren't needed again until the next match.
            Clicks.Stop();

            var set = Settings.Instance;
            var me = _me;

            // The mods and code loaded at the end of the match, and what hooks the aim, so the match can be checked by hand.
            var software = new JObject
            {
                ["mods"] = MatchLogCode.Mods(),
                ["aimHooks"] = MatchLogCode.Hooks(),
                ["loadedCode"] = MatchLogCode.Code(out var generated),
                ["harmonyGenerated"] = generated,
                ["outsideCode"] = MatchLogCode.Outside(),
            };

            // The head's own formatVersion isn't copied. The full log and the key both say 4.
            var full = new JObject
            {
                ["format"] = head["format"], ["formatVersion"] = 4, ["mod"] = head["mod"], ["game"] = head["game"],
                ["units"] = new JObject { ["time"] = "milliseconds from the start of the match; keys ending in At are Unix seconds", ["angles"] = "hundredths of a degree", ["teams"] = "numbered from 1, as in the lobby" },
                ["match"] = match,
                ["player"] = head["player"],
                ["summary"] = summary,
                ["players"] = new JArray(_seen.Values),
                ["bans"] = head["bans"],
                ["clock"] = new JObject
                {
                    ["gameToReal"] = _real > 0 ? Math.Round(_game / _real, 4) : 0,
                    ["timeScale"] = new JObject { ["min"] = Round(_minScale), ["max"] = Round(_maxScale) },
                    ["averageFps"] = _real > 0 ? Math.Round(_frames / _real, 1) : 0,
                    ["worstFrameMs"] = Ms(_worst),
                    ["frames"] = _frames,
                    ["pausedMs"] = Ms((float)_paused),
                },
                ["settings"] = new JObject
                {
                    ["sensitivity"] = me != null ? new JObject { ["x"] = Round(me.lookSpeedX), ["y"] = Round(me.lookSpeedY), ["aim"] = Round(me.lookSpeedAimNoScope), ["scope"] = Round(me.lookSpeedAim) } : null,
                    ["fov"] = set != null ? Round(set.normalFovValue) : 0,
                    ["invertX"] = set != null && set.invertMouseX,
                    ["invertY"] = set != null && set.invertMouseY,
                },
                ["software"] = software,
            };

            // The capacity is only a guess to spare regrowing.
            var sb = new StringBuilder(_rows.Length + _events.Count * 120 + 8192);
            var json = full.ToString(Formatting.Indented);
            // The whole object is written out indented and its closing brace cut off, so events,
            // aim rows and clicks can be added after it as text already built. This only works
            // while the last '}' in the text is the object's own closing brace.
            sb.Append(json.Substring(0, json.LastIndexOf('}')).TrimEnd()).Append(",\n");
            sb.Append("  \"events\": [\n");
            // Every event but the last is followed by a comma.
            for (int i = 0; i < _events.Count; i++) sb.Append("    ").Append(_events[i]).Append(i + 1 < _events.Count ? ",\n" : "\n");
            sb.Append("  ],\n");
            sb.Append("  \"aim\": {\n");
            sb.Append("    \"samplesPerSecond\": ").Append((1f / Rate).ToString("0", inv)).Append(",\n");
            sb.Append("    \"columns\": [\"ms\", \"mouseYaw\", \"mousePitch\", \"nonMouseYaw\", \"nonMousePitch\", \"fired\", \"onPlayer\", \"nonMouseWhen\"],\n");
            sb.Append("    \"nonMouseWhen\": \"when most of the turning without the mouse happened: 0 none, 1 before Update, 2 in Update before the mouse look, 3 after the mouse look, 4 after LateUpdate\",\n");
            // The rows already hold their indentation and separators from Aim.
            sb.Append("    \"rows\": [\n").Append(_rows).Append("\n    ]\n  },\n");
            Clicks.Append(sb);
            sb.Append("\n}\n");

            var key = new JObject
            {
                ["match"] = _match,
                ["lobby"] = match["lobby"],
                ["host"] = match["host"],
                ["pool"] = match["mapPool"]?["size"],
                ["poolName"] = match["mapPool"]?["name"],
                ["result"] = result,
                ["seconds"] = Math.Round(Now(), 1),
                ["maps"] = _maps.Count,
                ["name"] = full["player"]?["name"],
                ["pc"] = Ids.Pc,
                ["gameOwner"] = full["player"]?["gameOwner"],
                ["players"] = new JArray(_seen.Values.Select(p => p["steam"] + ":" + p["name"])),
                ["summary"] = summary,
                ["mods"] = ((JArray)software["mods"]).Count,
                ["modPrints"] = new JArray(((JArray)software["mods"]).OfType<JObject>().Select(m => new JObject { ["id"] = m["id"], ["version"] = m["version"], ["fp"] = m["fingerprint"] })),
                ["formatVersion"] = 4,
                ["hooks"] = ((JArray)software["aimHooks"]).Count,
                ["hookFiles"] = software["aimHooks"],
                ["code"] = ((JArray)software["loadedCode"]).OfType<JObject>().Count(MatchLogCode.IsOutside),
                ["lateTurn"] = Math.Round(_when[3], 1),
                ["outsideRunning"] = ((JArray)software["outsideCode"]).OfType<JObject>().Sum(o => (o["running"] as JArray)?.Count ?? 0),
                ["timeScaleMax"] = Round(_maxScale),
                ["gameToReal"] = full["clock"]?["gameToReal"],
            };

            // Gzip, then Base64, so the log can go inside a JSON string.
            var file = Gzip(sb.ToString());
            TournamentPlugin.Log.LogInfo($"Match log: {_match}, {_events.Count} events, {_rowCount} aim samples, {file.Length / 1024} KB packed");
            TournamentPlugin.Instance.StartCoroutine(Send(_match, key, file));
        }

        // The log is saved to disk first and only deleted once it has been accepted, so a failed send doesn't lose a match.
        private static IEnumerator Send(string match, JObject meta, string packed)
        {
            var id = LobbyState.Me.ToString();
            // The signature covers the Steam ID, the match ID and a hash of the packed log, so any
            // change to one of them no longer matches it.
            var key = id + "|" + match + "|" + Sha(packed);
            var body = new JObject { ["steam"] = id, ["pc"] = Ids.Pc, ["meta"] = meta, ["logz"] = packed, ["sig"] = Sign(key), ["v"] = TournamentPlugin.Version };

            string file = null;
            // The file is named after the match, so saving the same match again replaces it. If it
            // can't be saved, it isn't sent either.
            try { Directory.CreateDirectory(SavedDir); file = Path.Combine(SavedDir, Safe(match) + ".json"); File.WriteAllText(file, body.ToString(Formatting.None)); }
            catch (Exception e) { TournamentPlugin.Log.LogWarning("Couldn't keep the match log: " + e.Message); yield break; }
            yield return Post(file);
        }

        // Saved logs that haven't been accepted yet are sent again, first shortly after start and then every three minutes.
        private static IEnumerator SendSaved()
        {
            // The first pass waits 20 seconds after start.
            yield return new WaitForSecondsRealtime(20);
            while (true)
            {
                string[] files;
                try { files = Directory.Exists(SavedDir) ? Directory.GetFiles(SavedDir, "*.json") : new string[0]; } catch { files = new string[0]; }
                foreach (var f in files) yield return Post(f);
                yield return new WaitForSecondsRealtime(180);
            }
        }

        private static readonly HashSet<string> _posting = new HashSet<string>();

        private static IEnumerator Post(string file)
        {
            // The same file may be sent from Send and from SendSaved at once, and only the first
            // one goes ahead.
            if (!_posting.Add(file)) yield break;
            string text = null;
            try { text = File.ReadAllText(file); } catch (Exception e) { TournamentPlugin.WarnOnce("MatchLog.Post", e); }
            if (text == null) { _posting.Remove(file); yield break; }

            using (var www = new UnityWebRequest(Url, "POST"))
            {
                www.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(text));
                www.downloadHandler = new DownloadHandlerBuffer();
                www.SetRequestHeader("content-type", "application/json");
                www.timeout = 30;
                yield return www.SendWebRequest();

                var ok = www.result == UnityWebRequest.Result.Success;
                // A 4xx other than 408 or 429 is taken as a final refusal. Those two, 5xx and
                // network errors are kept for another try.
                var bad = www.responseCode >= 400 && www.responseCode < 500 && www.responseCode != 429 && www.responseCode != 408;
                if (bad) TournamentPlugin.Log.LogWarning("Match log not taken: " + www.downloadHandler.text);
                else if (!ok) TournamentPlugin.Log.LogInfo("Match log not sent yet (" + (www.responseCode > 0 ? www.responseCode.ToString() : www.error) + "), trying again in a few minutes");
                // The file is deleted only once it is accepted or refused for good.
                if (ok || bad) { try { File.Delete(file); } catch (Exception e) { TournamentPlugin.WarnOnce("MatchLog.Post", e); } }
            }
            _posting.Remove(file);
        }

        private static JObject Points()
        {
            var o = new JObject();
            var sm = ScoreManager.Instance;
            if (sm == null) return o;
            // Teams are numbered from 1 in the log.
            try { foreach (var kv in sm.Points) o[(kv.Key + 1).ToString()] = kv.Value; }
            catch (Exception e) { TournamentPlugin.WarnOnce("MatchLog.Points", e); }
            return o;
        }

        internal static ClientInstance ClientOf(PlayerHealth p)
        {
            var pv = p != null ? p.GetComponent<PlayerValues>() : null;
            return pv != null ? pv.playerClient : null;
        }

        private static string WeaponName(Weapon w)
        {
            try { return w.behaviour != null && !string.IsNullOrEmpty(w.behaviour.weaponName) ? w.behaviour.weaponName : w.GetType().Name; }
            catch { return w.GetType().Name; }
        }

        /// <summary>
        /// Seconds to whole milliseconds: 1.2345 becomes 1235.
        /// </summary>
        private static int Ms(float s) => Mathf.RoundToInt(s * 1000);
        private static int Hundredths(float deg) => Mathf.RoundToInt(deg * 100);
        private static double Round(float v) => Math.Round(v, 3);

        private static string Gzip(string text)
        {
            using (var ms = new MemoryStream())
            {
                // leaveOpen keeps the memory stream usable. Disposing the gzip stream first writes
                // its ending, so ToArray has the whole file.
                using (var gz = new GZipStream(ms, CompressionLevel.Optimal, true)) { var b = Encoding.UTF8.GetBytes(text); gz.Write(b, 0, b.Length); }
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        internal static string Sha(string s)
        {
            using (var sh = SHA256.Create()) return Hex(sh.ComputeHash(Encoding.UTF8.GetBytes(s)));
        }

        private static string Sign(string what)
        {
            // The signing key is put together from its parts, joined with this PC's ID.
            var parts = new[] { "KEY_PART_1", "KEY_PART_2", "KEY_PART_3", "KEY_PART_4", "KEY_PART_5", "KEY_PART_6", "KEY_PART_7" };
            var b = new StringBuilder();
            for (int i = parts.Length - 1; i >= 0; i--) b.Append(parts[i]).Append(i * 3 % 7);
            using (var sh = new HMACSHA256(Encoding.UTF8.GetBytes(b.ToString() + Ids.Pc)))
                return Hex(sh.ComputeHash(Encoding.UTF8.GetBytes(what)));
        }

        internal static string Hex(byte[] b, int n = -1) { var s = new StringBuilder(b.Length * 2); foreach (var x in n < 0 ? b : b.Take(n)) s.Append(x.ToString("x2")); return s.ToString(); }

        // A kept log's file name: the match id with anything a file name can't hold replaced.
        private static string Safe(string match) =>
            match == "" ? "match" : new string(match.Select(ch => char.IsLetterOrDigit(ch) || ch == '-' ? ch : '_').ToArray());
    }
}

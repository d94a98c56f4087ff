/*
 * Takes over the game's KillCam each time Update is called with it, and keeps all state in static
 * fields that persist between calls. On a scene change it resets. It then detaches the camera and
 * refreshes the sorted list of living players every quarter second. It picks a target, reads the
 * toggles and switch clicks, and places the camera in one of three ways: free flight, following
 * the target, or a one-time view of a spawn point. Last, it writes the prompt, name and health
 * lines into the KillCam's own private text fields.
 */
using System.Collections.Generic;
using DG.Tweening;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace StraftatTournaments
{
    // The kill cam, rebuilt: follow any living player, switch between them, or fly freely.
    internal static class Spectate
    {
        /// <summary>
        /// These give access to KillCam's non-public text fields by name, so Texts can write to the
        /// game's existing HUD.
        /// </summary>
        static readonly AccessTools.FieldRef<KillCam, TextMeshProUGUI> SwitchText =
            AccessTools.FieldRefAccess<KillCam, TextMeshProUGUI>("switchCamText");
        static readonly AccessTools.FieldRef<KillCam, TextMeshProUGUI> NameText =
            AccessTools.FieldRefAccess<KillCam, TextMeshProUGUI>("playerNameText");
        static readonly AccessTools.FieldRef<KillCam, TextMeshProUGUI> HpText =
            AccessTools.FieldRefAccess<KillCam, TextMeshProUGUI>("playerHpText");

        static readonly List<PlayerHealth> _alive = new List<PlayerHealth>();
        static float _nextFind;
        /// <summary>
        /// Index into _alive for the current target. It can go stale when the list shrinks, so it
        /// is clamped or recomputed before use.
        /// </summary>
        static int _at;
        static PlayerHealth _target;
        static bool _free;
        static bool _hideHud;
        /// <summary>
        /// Once true, Wait no longer runs until the next scene, so losing a target leaves the
        /// camera where it was.
        /// </summary>
        static bool _placed;

        // On every level change the state is reset and any tween still running on the camera is killed.
        static int _scene = -1;

        internal static void Update(KillCam cam)
        {
            // The handle changes whenever a new scene is loaded, which is what triggers the reset.
            int scene = SceneManager.GetActiveScene().handle;
            if (scene != _scene)
            {
                _scene = scene;
                _target = null;
                _free = _placed = false;
                _nextFind = 0;
                cam.transform.DOKill();
            }

            PauseManager pm = PauseManager.Instance;
            // In the main menu nothing else runs, so the camera and its texts are left alone.
            if (pm == null || pm.inMainMenu) return;

            // It parents itself to the player watched, so it is detached here.
            Transform t = cam.transform;
            if (t.parent != null) t.SetParent(null);

            if (Time.unscaledTime >= _nextFind) Find();
            // A target that dies between refreshes is dropped at once, with the dead from the list,
            // instead of waiting for the next Find.
            if (_target != null && !Alive(_target)) { _target = null; _alive.RemoveAll(p => !Alive(p)); }
            if (_target == null && _alive.Count > 0)
            {
                // If the list shrank, for example from 4 to 2 with _at at 3, this picks index 1.
                _at = Mathf.Clamp(_at, 0, _alive.Count - 1);
                _target = _alive[_at];
            }

            // Not while paused or chatting.
            bool input = !pm.pause && !pm.chatting;
            if (input)
            {
                if (Input.GetKeyDown(KeyCode.H)) _hideHud = !_hideHud;
                if (cam.interact != null && cam.interact.WasPerformedThisFrame()) _free = !_free;
                // Clicking walks the list of living players.
                if (Input.GetMouseButtonDown(0)) Switch(1);
                if (Input.GetMouseButtonDown(1)) Switch(-1);
            }

            if (_free) FreeCam(cam, input);
            else if (_target != null) Follow(t, _target);
            else if (!_placed) Wait(t);

            Texts(cam, pm);
        }

        static void Find()
        {
            _nextFind = Time.unscaledTime + 0.25f;
            _alive.Clear();
            foreach (var p in Object.FindObjectsOfType<PlayerHealth>())
            {
                if (!Alive(p)) continue;
                _alive.Add(p);
            }
            // Join order, so the list doesn't reshuffle as people respawn.
            _alive.Sort((a, b) => Id(a).CompareTo(Id(b)));
            // If the target is no longer alive, IndexOf returns -1, and Max turns that into 0.
            if (_target != null) _at = Mathf.Max(0, _alive.IndexOf(_target));
        }

        static bool Alive(PlayerHealth p)
        {
            return p != null && p.gameObject.activeInHierarchy && !p.isKilled && p.health > 0;
        }

        static int Id(PlayerHealth p)
        {
            var c = MatchLog.ClientOf(p);
            // Players with no client sort last.
            return c != null ? c.PlayerId : int.MaxValue;
        }

        static void Switch(int step)
        {
            _free = false;
            if (_alive.Count == 0) return;
            // The C# remainder can be negative, so the count is added back. For example, _at 0,
            // step -1 and 3 players gives (-1 + 3) % 3 = 2.
            _at = ((_at + step) % _alive.Count + _alive.Count) % _alive.Count;
            _target = _alive[_at];
        }

        static void Follow(Transform cam, PlayerHealth p)
        {
            Transform pt = p.transform;
            // Behind and above their shoulder.
            cam.position = pt.position + new Vector3(0, 2.3f, 0) - pt.forward * 2.3f;
            cam.LookAt(pt.position + new Vector3(0, 1.7f, 0));
            _placed = true;
        }

        // Between rounds and before anyone's there, face where a player will be standing.
        static void Wait(Transform cam)
        {
            // Any spawn point will do, and with none the camera is not moved and _placed stays
            // false, so it tries again next frame.
            SpawnPoint spawn = Object.FindObjectOfType<SpawnPoint>();
            if (spawn == null) return;
            Transform st = spawn.transform;
            cam.position = st.position + new Vector3(0, 2.3f, 0) - st.forward * 2.3f;
            // Pitched 15 degrees down, facing the same way as the spawn point.
            cam.rotation = Quaternion.Euler(15f, st.eulerAngles.y, 0f);
            _placed = true;
        }

        static void FreeCam(KillCam cam, bool input)
        {
            Transform t = cam.transform;
            // While paused or chatting, the free camera stays still.
            if (!input) return;

            // Mouse turns the camera, the move keys move it, Q/E (or Ctrl/Space) drop and raise it,
            // the run key speeds it up.
            Patches.Look(t);

            Vector2 m = cam.move != null ? cam.move.ReadValue<Vector2>() : Vector2.zero;
            bool run = cam.run != null && cam.run.ReadValue<float>() > 0.1f;
            float rise = 0;
            if (Input.GetKey(KeyCode.Q) || Input.GetKey(KeyCode.LeftControl)) rise = -1f;
            // Checked after Q/Ctrl, so holding both sets rise to 1.
            if (Input.GetKey(KeyCode.E) || Input.GetKey(KeyCode.Space)) rise = 1f;
            // 15 units a second, or 30 when running, scaled by frame time. The movement follows
            // the camera's own axes, so forward includes its pitch.
            float speed = (run ? 30f : 15f) * Time.deltaTime;
            t.Translate((t.right * m.x + t.up * rise + t.forward * m.y) * speed, Space.World);
        }

        static void Texts(KillCam cam, PauseManager pm)
        {
            var switchT = SwitchText.Invoke(cam);
            var nameT = NameText.Invoke(cam);
            var hpT = HpText.Invoke(cam);

            string switchLine = "";
            string nameLine = "";
            string hpLine = "";
            // Hiding the HUD blanks all three lines, including the control prompt.
            if (!_hideHud)
            {
                switchLine = "Mouse Buttons to switch player. " + pm.InteractPromptLetter +
                             " to toggle free cam. H to hide HUD";
                if (_free) hpLine = "Free Camera";
                else if (_target != null)
                {
                    // Health is shown as a share of 4: health 3 shows 75, and 0.5 gives ceil(12.5)
                    // = 13.
                    hpLine = "Health : " + Mathf.Ceil(_target.health / 4f * 100f);
                    var c = MatchLog.ClientOf(_target);
                    if (c != null) nameLine = "Player : " + c.PlayerName;
                }
                else hpLine = "Waiting for players";
            }
            // Each text is assigned only when it changed, not every frame.
            if (switchT != null && switchT.text != switchLine) switchT.text = switchLine;
            if (nameT != null && nameT.text != nameLine) nameT.text = nameLine;
            if (hpT != null && hpT.text != hpLine) hpT.text = hpLine;
        }
    }
}

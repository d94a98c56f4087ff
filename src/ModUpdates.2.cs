using System;
using System.Collections;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace StraftatTournaments
{
    // Tournaments is on Thunderstore, and that is the list the mod managers read, r2modman included,
    // so we ask that: one small request, and say nothing unless there is something to say. Where no
    // manager we can recognise supplied this copy there is no honest button to offer: Notice says to
    // get it from Thunderstore instead. "Profiles" is the folder name the managers we know about share,
    // so one that is not named here is probably still doing that job.
    internal static class ModUpdates
    {
        private const string Package = "Brarafen/Straftat_Tournaments";
        private const string Api = "https://thunderstore.io/api/experimental/package/" + Package + "/";
        private const string Page = "https://thunderstore.io/c/straftat/p/" + Package + "/";
        private const string Me = "Straftat Tournaments";
        private const float Spot = 4f;
        private static string _latest;
        private static string _manager;

        internal static void Start(MonoBehaviour host)
        {
            _manager = Manager(typeof(TournamentPlugin).Assembly.Location);
            host.StartCoroutine(Ask(host));
        }

        /// <summary>The newest on Thunderstore, once we have it and it is later than the build we are running.</summary>
        private static bool Newer => _latest != null && new Version(_latest) > new Version("1.5.1");

        /// <summary>Which tool supplied this copy, from the folder it was installed under.</summary>
        private static string Manager(string path)
        {
            // Unifying the separators and the case lets one spelling match every path. A null path
            // gives null, which means the Thunderstore wording.
            string p = (path ?? "").Replace('/', '\\').ToLowerInvariant();
            if (p.Contains("r2modman")) return "r2modman";
            if (p.Contains("thunderstore mod manager")) return "Thunderstore Mod Manager";
            // The checks run in order and the first one that matches wins. A Gale path is only
            // named Gale when it also has a profiles folder.
            if (p.Contains("gale") && p.Contains(@"\profiles\")) return "Gale";
            if (p.Contains(@"\profiles\")) return "your mod manager";
            return null;
        }

        private static IEnumerator Ask(MonoBehaviour host)
        {
            using (UnityWebRequest req = UnityWebRequest.Get(Api))
            {
                req.timeout = 10;
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    TournamentPlugin.Log.LogInfo("Updates: Thunderstore did not answer: " + req.error);
                    yield break;
                }
                // The first "latest" is the newest release.
                Match m = Regex.Match(req.downloadHandler.text, "\"latest\"\\s*:\\s*\\{[^{}]*?\"version_number\"\\s*:\\s*\"(\\d+\\.\\d+\\.\\d+)\"");
                // With no match, _latest stays null, so Newer is false and nothing is shown.
                if (m.Success) _latest = m.Groups[1].Value;
            }
            if (!Newer) yield break;
            TournamentPlugin.Log.LogMessage(Me + " " + _latest + " is out (you have 1.5.1).");
            host.gameObject.AddComponent<Notice>();
        }

        /// <summary>Under the menu, for as long as it is late. "Update it" where a mod manager supplied this copy,
        /// otherwise "get it" and our page.</summary>
        private sealed class Notice : MonoBehaviour
        {
            private GUIStyle _st;
            private string _line;

            private void Awake()
            {
                // Only the main menu shows the line.
                SceneManager.activeSceneChanged += delegate { Check(); };
                Check();
            }

            private void Check()
            {
                // Disabling the component stops OnGUI, so the line is only drawn in MainMenu while
                // a newer release is known.
                enabled = Newer && SceneManager.GetActiveScene().name == "MainMenu";
            }

            private void OnGUI()
            {
                // _latest and _manager are both set before Notice exists, so the text is built
                // once.
                if (_line == null)
                {
                    _line = _manager != null
                        ? Me + " " + _latest + " is out. Close the game, then update it in " + _manager + "."
                        : Me + " " + _latest + " is out. Click to get it on Thunderstore, and close the game before you install it.";
                }
                // GUIStyle copies GUI.skin, which is only usable inside OnGUI, so the style is
                // built here once and reused on every later call.
                if (_st == null)
                {
                    _st = new GUIStyle(GUI.skin.label)
                    {
                        fontSize = Mathf.RoundToInt(Screen.height / 50f),
                        alignment = TextAnchor.MiddleCenter,
                        fontStyle = FontStyle.Italic,
                        richText = false
                    };
                    _st.normal.textColor = _manager == null ? new Color(0.62f, 0.95f, 0.75f) : new Color(0.85f, 0.85f, 0.85f);
                }
                float h = _st.fontSize * 2f;
                // The band sits Spot heights up from the bottom. At 1080 pixels high, the font is
                // round(21.6) = 22 and h = 44, so it spans 904 to 948.
                Rect r = new Rect(0f, Screen.height - h * Spot, Screen.width, h);
                GUI.Label(r, _line, _st);
                if (_manager == null && Event.current.type == EventType.MouseDown && r.Contains(Event.current.mousePosition))
                {
                    // Using the click stops other GUI code from handling the same press, so the
                    // page opens once.
                    Event.current.Use();
                    Application.OpenURL(Page);
                }
            }
        }
    }
}

/*
 * Draws an on-screen control panel for one of the cinema halls, attached once to a host object
 * through Ensure and reached through the static Instance. Open picks the hall and refuses to show
 * the panel while the local player is dead, at the terminal or in another menu; it also sets the
 * game's quick-menu flag, which Close clears. While open, Update frees the cursor every frame and
 * shuts the panel on death, Escape or Tab. OnGUI draws the glasses tint every time it runs, then
 * the hall's status, a host offer prompt, and the transport, link, volume, light, glasses and
 * movie controls. Those controls act through TerminalPatch commands, CinemaNet requests or
 * CinemaMoon calls.
 */
using System;
using UnityEngine;

namespace CinemaMod
{
    /// <summary>
    /// The cinema's own screen (opens when you hit the projector button).
    /// Plain IMGUI drawn over the game; playback requests go through CinemaNet.
    /// </summary>
    public class CinemaMenu : MonoBehaviour
    {
        /// <summary>
        /// Set only by Ensure, and cleared in OnDestroy only when the destroyed component is this
        /// one.
        /// </summary>
        public static CinemaMenu Instance { get; private set; }
        public static bool IsOpen => Instance != null && Instance._open;

        private bool _open;
        private Vector2 _scroll;
        private string _seek = "";
        private string _link = "";
        /// <summary>
        /// A negative value means the slider must reload the hall's current level on the next draw,
        /// so Open resets it to -1.
        /// </summary>
        private float _lightSlider = -1f;
        /// <summary>
        /// Unscaled time at which a pending light change is sent; 0 means nothing is pending.
        /// </summary>
        private float _nextLightSend;
        /// <summary>
        /// Built lazily in Styles because GUI.skin can only be read inside OnGUI; _title doubles as
        /// the marker that all four exist.
        /// </summary>
        private GUIStyle _title, _button, _label, _box;
        private int _hall;

        public static void Ensure(GameObject host)
        {
            // Only the first call adds a component; later calls with another host leave the
            // existing instance in place.
            if (Instance == null) Instance = host.AddComponent<CinemaMenu>();
        }

        public int Hall => _hall;

        /// <summary>hall is clamped to the four halls (0-3)</summary>
        public void Open(int hall = 0)
        {
            // For example, Open(7) selects hall index 3, shown as "HALL 4". The hall and slider
            // reset happen even when the checks below refuse to open.
            _hall = Mathf.Clamp(hall, 0, 3);
            _lightSlider = -1f;
            var p = GameNetworkManager.Instance?.localPlayerController;
            // A quick menu that is already open, including this panel, blocks opening.
            if (p == null || p.isPlayerDead || p.inTerminalMenu || p.quickMenuManager.isMenuOpen) return;
            _open = true;
            p.quickMenuManager.isMenuOpen = true;   // stops the body turning while the cursor is up
        }

        public void Close()
        {
            // Guards against relocking the cursor and clearing another menu's flag when the panel
            // was never open, such as from OnDestroy.
            if (!_open) return;
            _open = false;
            var p = GameNetworkManager.Instance?.localPlayerController;
            if (p != null) p.quickMenuManager.isMenuOpen = false;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        private void Update()
        {
            if (!_open) return;
            var p = GameNetworkManager.Instance?.localPlayerController;
            if (p == null || p.isPlayerDead) { Close(); return; }

            // Set every frame while open, not once in Open, so the cursor stays free for the whole
            // time the panel is up.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            var k = UnityEngine.InputSystem.Keyboard.current;
            // Keyboard.current is null when no keyboard is present, so the keys are then ignored.
            if (k != null && (k.escapeKey.wasPressedThisFrame || k.tabKey.wasPressedThisFrame)) Close();
        }
        private void OnDestroy()
        {
            Close();
            if (Instance == this) Instance = null;
        }

        private void Styles()
        {
            if (_title != null) return;
            _title = new GUIStyle(GUI.skin.label) { fontSize = 26, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            _title.normal.textColor = new Color(1f, 0.8f, 0.2f);
            _label = new GUIStyle(GUI.skin.label) { fontSize = 17, wordWrap = true, richText = true };
            _label.normal.textColor = Color.white;
            _button = new GUIStyle(GUI.skin.button) { fontSize = 18, fixedHeight = 38 };
            // A 1x1 texture that the box style stretches into a dark, mostly opaque backdrop.
            var bgPix = new Texture2D(1, 1);
            bgPix.SetPixel(0, 0, new Color(0.08f, 0.02f, 0.03f, 0.94f));
            bgPix.Apply();
            _box = new GUIStyle(GUI.skin.box);
            _box.normal.background = bgPix;
        }

        private void OnGUI()
        {
            // the 3D glasses tint is drawn even with the menu shut
            CinemaGlasses.DrawTint();
            if (!_open) return;
            Styles();
            var scr = CinemaScreen.Get(_hall);

            // Caps the panel at 620x640 with a 20 px margin; on a 600x500 screen it becomes
            // 560x460, centred.
            float w = Mathf.Min(620, Screen.width - 40), h = Mathf.Min(640, Screen.height - 40);
            var rect = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
            GUI.Box(rect, GUIContent.none, _box);

            GUILayout.BeginArea(new Rect(rect.x + 20, rect.y + 14, w - 40, h - 28));
            GUILayout.Label($"CINEMA  -  HALL {_hall + 1}", _title);
            // scr can be null, and that case reads the same as an empty CurrentFile.
            string status = scr == null || string.IsNullOrEmpty(scr.CurrentFile)
                ? "Nothing playing"
                : (scr.IsPlaying ? "Playing" : "Paused") + ": " + CinemaLinks.Display(scr.CurrentFile) + "   " + Format(scr.ExpectedPosition);
            if (CinemaLinks.Busy) status += "\n" + CinemaLinks.Status;
            // the other halls, so nobody can walk past one playing something and think nothing is on
            var others = new System.Text.StringBuilder();
            for (int i = 0; i < CinemaScreen.HallCount; i++)
            {
                if (i == _hall) continue;
                var s = CinemaScreen.Get(i);
                others.Append($"   Hall {i + 1}: {(s == null || string.IsNullOrEmpty(s.CurrentFile) ? "-" : CinemaLinks.Display(s.CurrentFile))}");
            }
            // Trim drops the leading spaces of the first entry; the size tag works because _label
            // has rich text on.
            status += "\n<size=13>" + others.ToString().Trim() + "</size>";
            GUILayout.Label(status, _label);

            // a video offered by the host, held until you accept it
            var netNow = Unity.Netcode.NetworkManager.Singleton;
            // Offers are shown only to connected clients, never to the host or when offline.
            if (netNow != null && netNow.IsListening && !netNow.IsServer)
            {
                var pending = CinemaTransfer.PendingOffer;
                GUILayout.BeginHorizontal();
                if (!string.IsNullOrEmpty(pending))
                {
                    GUILayout.Label($"<color=#ffcc55>Host wants to play \"{pending}\" ({CinemaTransfer.OfferSizeMB} MB)</color>", _label);
                    if (GUILayout.Button("Accept", _button, GUILayout.Width(90)))     CinemaTransfer.AcceptPending();
                    if (GUILayout.Button("Always accept", _button, GUILayout.Width(140)))
                    {
                        // Turns the setting on before accepting, so later offers skip this prompt.
                        Plugin.ReceiveVideos.Value = true;
                        CinemaTransfer.AcceptPending();
                    }
                }
                else
                {
                    GUILayout.Label("Videos from the host:", _label, GUILayout.Width(190));
                    if (GUILayout.Button(Plugin.ReceiveVideos.Value ? "Always accept: ON" : "Always accept: OFF", _button, GUILayout.Width(190)))
                        Plugin.ReceiveVideos.Value = !Plugin.ReceiveVideos.Value;
                    GUILayout.FlexibleSpace();
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(6);

            // transport
            GUILayout.BeginHorizontal();
            // Prev, Next and the seek buttons reuse the terminal command path, while Play, Pause
            // and Stop send CinemaNet requests directly.
            if (GUILayout.Button("|<  Prev", _button))        TerminalPatch.RunCommand("prev", _hall);
            // With no screen for this hall the Play button is shown.
            if (scr != null && scr.IsPlaying)
            {
                if (GUILayout.Button("||  Pause", _button)) CinemaNet.Request(CinemaAction.Pause, "", 0, _hall);
            }
            else
            {
                if (GUILayout.Button(">  Play", _button)) CinemaNet.Request(CinemaAction.Resume, "", 0, _hall);
            }
            if (GUILayout.Button("Next  >|", _button))        TerminalPatch.RunCommand("next", _hall);
            if (GUILayout.Button("Stop", _button))            CinemaNet.Request(CinemaAction.Stop, "", 0, _hall);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("-30s", _button)) TerminalPatch.RunCommand("seek -30", _hall);
            if (GUILayout.Button("-10s", _button)) TerminalPatch.RunCommand("seek -10", _hall);
            if (GUILayout.Button("+10s", _button)) TerminalPatch.RunCommand("seek +10", _hall);
            if (GUILayout.Button("+30s", _button)) TerminalPatch.RunCommand("seek +30", _hall);
            GUILayout.Label("Go to:", _label, GUILayout.Width(60));
            _seek = GUILayout.TextField(_seek, GUILayout.Width(80), GUILayout.Height(34));
            // The raw text is appended to "seek " and parsed by RunCommand; an empty field sends
            // nothing, and the field is kept after sending.
            if (GUILayout.Button("Go", _button, GUILayout.Width(50)) && _seek.Length > 0) TerminalPatch.RunCommand("seek " + _seek, _hall);
            GUILayout.EndHorizontal();

            // play a link
            GUILayout.BeginHorizontal();
            GUILayout.Label("Link:", _label, GUILayout.Width(60));
            _link = GUILayout.TextField(_link, GUILayout.Height(34));
            // A null clipboard becomes an empty field.
            if (GUILayout.Button("Paste", _button, GUILayout.Width(70))) _link = (GUIUtility.systemCopyBuffer ?? "").Trim();
            if (GUILayout.Button("Play link", _button, GUILayout.Width(100)) && _link.Trim().Length > 0)
            {
                CinemaNet.Request(CinemaAction.Url, _link.Trim(), 0, _hall);
                // Cleared only after a non-blank link is sent.
                _link = "";
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label($"Your volume: {Mathf.RoundToInt(Plugin.Volume.Value * 100)}", _label, GUILayout.Width(170));
            // Only changes the local config value; nothing is sent over the network.
            Plugin.Volume.Value = GUILayout.HorizontalSlider(Plugin.Volume.Value, 0f, 1f, GUILayout.Height(30));
            GUILayout.EndHorizontal();

            if (_lightSlider < 0) _lightSlider = CinemaMoon.LightLevelOf(_hall);
            GUILayout.BeginHorizontal();
            GUILayout.Label($"Lights: {Mathf.RoundToInt(_lightSlider * 100)}%", _label, GUILayout.Width(170));
            float before = _lightSlider;
            _lightSlider = GUILayout.HorizontalSlider(_lightSlider, CinemaMoon.MinLights, 1f, GUILayout.Height(30));
            if (GUILayout.Button("Dark", _button, GUILayout.Width(70)))  _lightSlider = CinemaMoon.MinLights;
            if (GUILayout.Button("Full", _button, GUILayout.Width(70)))  _lightSlider = 1f;
            GUILayout.EndHorizontal();

            // only send to the host once the slider has rested for a moment
            if (!Mathf.Approximately(_lightSlider, before)) { _nextLightSend = Time.unscaledTime + 0.12f; }
            if (_nextLightSend > 0f && Time.unscaledTime >= _nextLightSend)
            {
                _nextLightSend = 0f;
                CinemaMoon.RequestLights(_hall, _lightSlider);
            }
            else if (_nextLightSend <= 0f)
            {
                // Runs only when no send is pending, so changes made by other players show without
                // overriding a value still waiting to go out.
                _lightSlider = CinemaMoon.LightLevelOf(_hall);   // somebody else's slider moved it
            }

            if (GUILayout.Button(CinemaGlasses.LocalWearing ? "Take off 3D glasses" : "Put on 3D glasses", _button))
                CinemaGlasses.ToggleLocal();

            GUILayout.Space(8);
            GUILayout.Label("Movies (click to play for everyone):", _label);
            _scroll = GUILayout.BeginScrollView(_scroll);
            var files = TerminalPatch.AvailableVideos(false);
            if (files.Length == 0) GUILayout.Label("No videos found. Put .mp4 files in:\n" + Plugin.VideoDir, _label);
            foreach (var f in files)
            {
                // Case-insensitive, so a file listed as "A.mp4" is marked "> " while "a.mp4"
                // plays.
                bool playing = scr != null && string.Equals(f, scr.CurrentFile, StringComparison.OrdinalIgnoreCase);
                // Always starts the chosen file at position 0 in the current hall.
                if (GUILayout.Button((playing ? "> " : "") + f, _button)) CinemaNet.Request(CinemaAction.Play, f, 0, _hall);
            }
            GUILayout.EndScrollView();

            GUILayout.Space(6);
            // EndArea below still runs after Close, keeping the layout calls balanced for this
            // event.
            if (GUILayout.Button("Close  (Esc)", _button)) Close();
            GUILayout.EndArea();
        }

        internal static string Format(double t)
        {
            // Negative times clamp to 0; 75 s gives "1:15" and 3725 s gives "1:02:05".
            var ts = TimeSpan.FromSeconds(Math.Max(0, t));
            return ts.TotalHours >= 1 ? ts.ToString(@"h\:mm\:ss") : ts.ToString(@"m\:ss");
        }
    }
}

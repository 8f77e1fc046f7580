// Stand-in for the Input System's Keyboard: only the keys the plugin reads (E, Escape, Tab). There
// is no real keyboard; the host presses a key and it reads as pressed for exactly the next frame.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public class KeyControl
    {
        internal readonly string key;
        internal KeyControl(string key) => this.key = key;
        public bool wasPressedThisFrame { get; internal set; }
    }

    public class Keyboard
    {
        // Never null here: the stand-in always has a keyboard.
        public static Keyboard current { get; } = new();

        public KeyControl eKey { get; } = new("e");
        public KeyControl escapeKey { get; } = new("escape");
        public KeyControl tabKey { get; } = new("tab");

        static readonly object Gate = new();
        static readonly HashSet<string> Queued = new();

        KeyControl[] Keys => new[] { eKey, escapeKey, tabKey };

        /// <summary>Marks the key ("e", "escape" or "tab") pressed for the next frame.</summary>
        public static void Press(string key)
        {
            var name = (key ?? "").Trim().ToLowerInvariant();
            if (Array.Find(current.Keys, k => k.key == name) == null)
                throw new ArgumentException($"Unknown key \"{key}\": e, escape or tab", nameof(key));
            lock (Gate) Queued.Add(name);
        }

        // Called by the engine loop at the start of each frame: the presses queued since the last
        // frame become this frame's, and last frame's are released.
        internal static void BeginFrame()
        {
            lock (Gate)
            {
                foreach (var k in current.Keys) k.wasPressedThisFrame = Queued.Contains(k.key);
                Queued.Clear();
            }
        }
    }
}

// Stand-in for the rest of the engine that the plugin touches: audio sources that keep their
// values, the platform, the cursor, the screen size, terrain and particle components.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Linear = 1 }
    public sealed class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        public float volume { get; set; } = 1f;
        public bool mute { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
    }

    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, LinuxPlayer = 13 }

    public static class Application
    {
        // The platform this runs on.
        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer
            : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        public static bool visible { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// This stub always gives 1920 by 1080, whereas Unity reports the current screen size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public class Terrain : Behaviour { }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; } = true;
        /// <summary>
        /// Ignores both arguments and only clears the flag; Unity's Stop can also stop child
        /// systems and clear particles.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior) => isPlaying = false;
    }
}

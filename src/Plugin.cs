/*
 * Binds every setting of the mod to the BepInEx configuration when the plugin wakes, and keeps
 * each entry in a static field so other classes can read the settings, the log and the video
 * folder without a reference to the plugin. Awake then creates the Cinema folder and applies the
 * Harmony patches. The patches come last, so no patched method runs before the settings and the
 * folder exist.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CinemaMod
{
    /// <summary>
    /// The plugin: binds the settings, makes the Cinema folder next to the game and applies this
    /// assembly's Harmony patches.
    /// </summary>
    [BepInPlugin(Guid, "CinemaMod", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>Also the prefix of the plugin's own message names.</summary>
        public const string Guid = "example.cinemamod";

        /// <summary>
        /// Set first in Awake, and null before the plugin wakes.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>The Cinema folder, &lt;game root&gt;/Cinema.</summary>
        internal static string VideoDir;

        /// <summary>
        /// Entries are read through .Value. Bind returns the entry with any value already saved in
        /// the configuration file, so the defaults below only hold until a player changes them.
        /// </summary>
        internal static ConfigEntry<Vector3> GlassesOffset;
        internal static ConfigEntry<float> GlassesScale;
        internal static ConfigEntry<bool> GlassesTint;

        /// <summary>
        /// The first two sharing entries matter when hosting and the last two when receiving.
        /// </summary>
        internal static ConfigEntry<bool> ShareVideos;
        internal static ConfigEntry<int> TransferWindowKB;
        internal static ConfigEntry<bool> ReceiveVideos;
        internal static ConfigEntry<int> MaxReceiveMB;

        internal static ConfigEntry<bool> AllowLinks;
        internal static ConfigEntry<bool> AutoDownloadYtDlp;
        internal static ConfigEntry<int> LinkMaxHeight;

        internal static ConfigEntry<float> Volume;
        internal static ConfigEntry<float> AudioRange;
        internal static ConfigEntry<float> ScreenWidth;
        internal static ConfigEntry<Vector3> ScreenPosition;
        internal static ConfigEntry<Vector3> ScreenRotation;
        internal static ConfigEntry<bool> ShipScreen;
        internal static ConfigEntry<string> MaterialMode;

        internal static ConfigEntry<float> TheaterScreenWidth;
        internal static ConfigEntry<float> TheaterExposure;
        internal static ConfigEntry<bool> NightSky;
        internal static ConfigEntry<float> NightBrightness;

        private void Awake()
        {
            // The log is assigned first so that anything logged during the rest of setup has it.
            Log = Logger;

            GlassesOffset = Config.Bind("Glasses", "GlassesOffset", new Vector3(0f, 0.05f, 0.1f), "Where the 3D glasses sit from the head point: x right, y up, z forward.");
            GlassesScale = Config.Bind("Glasses", "GlassesScale", 1f, "Size of the worn 3D glasses.");
            GlassesTint = Config.Bind("Glasses", "GlassesTint", true, "Tint your view red and cyan while you wear the glasses.");

            ShareVideos = Config.Bind("Sharing", "ShareVideos", true, "As host, send your videos to players who don't have them.");
            TransferWindowKB = Config.Bind("Sharing", "TransferWindowKB", 256, "As host, how many KB may be on their way to one player before they confirm.");
            ReceiveVideos = Config.Bind("Sharing", "ReceiveVideos", false, "Download the host's videos without asking each time.");
            MaxReceiveMB = Config.Bind("Sharing", "MaxReceiveMB", 500, "Largest video you take from the host, in MB.");

            AllowLinks = Config.Bind("Links", "AllowLinks", true, "As host, let players play links.");
            AutoDownloadYtDlp = Config.Bind("Links", "AutoDownloadYtDlp", true, "On Windows, fetch yt-dlp (and ffmpeg) the first time a page link is played.");
            LinkMaxHeight = Config.Bind("Links", "LinkMaxHeight", 720, "Highest video height fetched for a page link.");

            Volume = Config.Bind("Screen", "Volume", 0.8f, "Your volume, 0 to 1.");
            AudioRange = Config.Bind("Screen", "AudioRange", 20f, "How far the ship's screen is heard, in metres.");
            ScreenWidth = Config.Bind("Screen", "ScreenWidth", 3f, "Width of the ship's screen, in metres.");
            ScreenPosition = Config.Bind("Screen", "ScreenPosition", new Vector3(1.5f, 2.6f, -14.9f), "Where the ship's screen stands in the ship. Left at the default, the screen places itself.");
            ScreenRotation = Config.Bind("Screen", "ScreenRotation", Vector3.zero, "How the ship's screen is turned, in degrees.");
            ShipScreen = Config.Bind("Screen", "ShipScreen", true, "Show hall 1's screen in the ship, driven from the terminal.");
            // Stored as text; its description names the values Auto and Unlit.
            MaterialMode = Config.Bind("Screen", "MaterialMode", "Auto", "Auto copies the ship's map monitor material for the picture; Unlit uses a plain unlit one.");

            // Bind does not hold this value to the 6 to 14 metres that its description names.
            TheaterScreenWidth = Config.Bind("Theater", "TheaterScreenWidth", 12f, "Width of the hall screens, 6 to 14 metres.");
            TheaterExposure = Config.Bind("Theater", "TheaterExposure", 9f, "Fixed exposure inside the cinema and under its night sky.");
            NightSky = Config.Bind("Theater", "NightSky", true, "Night sky, moonlight and no fog over the Theater moon.");
            NightBrightness = Config.Bind("Theater", "NightBrightness", 1f, "Strength of the moonlight.");

            VideoDir = Path.Combine(Paths.GameRootPath, "Cinema");
            // CreateDirectory does nothing when the folder already exists, so the folder and its
            // videos stay as they are from one start to the next.
            Directory.CreateDirectory(VideoDir);

            // PatchAll applies every [HarmonyPatch] class in this assembly, TerminalPatch among
            // them, with the Guid as the Harmony id.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo($"CinemaMod loaded. Videos go in {VideoDir}");
        }
    }
}

/*
 * Catches terminal sentences that start with the word cinema and answers them with a node built
 * from RunCommand's reply; every other sentence goes on to the game's own parser. The hall menus
 * share RunCommand and pass their own hall number. It resolves names and numbers against the local
 * video list merged with the host's catalog, checks its arguments, and only then hands the change
 * to CinemaNet.Request, returning text in every case. TryParseTime turns the seek forms into
 * seconds.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace CinemaMod
{
    /// <summary>
    /// "cinema ..." at the ship's terminal. The same commands drive the hall menus, so every
    /// playback request goes through CinemaNet.Request.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
    internal static class TerminalPatch
    {
        /// <summary>
        /// A sentence whose first word is "cinema" gets its own node; hall 0 is the ship's screen.
        /// </summary>
        static bool Prefix(string sentence, ref TerminalNode __result)
        {
            // A null sentence counts as empty. "cinema" alone, or followed by a space, matches in
            // any case, while "cinemas" does not and goes to the game's parser.
            var words = (sentence ?? "").Trim();
            if (!words.Equals("cinema", StringComparison.OrdinalIgnoreCase) && !words.StartsWith("cinema ", StringComparison.OrdinalIgnoreCase))
                return true;
            __result = ScriptableObject.CreateInstance<TerminalNode>();
            // Substring(6) drops the word cinema and leaves "" or " list ..." for RunCommand to
            // trim.
            __result.displayText = RunCommand(words.Substring(6), 0) + "\n\n";
            __result.clearPreviousText = true;
            // Returning false skips the game's ParsePlayerSentence, so the terminal loads this
            // node instead.
            return false;
        }

        /// <summary>The host's files, and on a client the host's catalog too; each name once, sorted like ListVideos.</summary>
        public static string[] AvailableVideos(bool refresh)
        {
            var files = CinemaScreen.ListVideos(refresh);
            var nm = NetworkManager.Singleton;
            // On the host, or when no network is running, only the local files count.
            if (nm == null || !nm.IsListening || nm.IsServer) return files;
            // Distinct keeps the first spelling it sees, which is the local one: a local "b.mp4"
            // with host names "B.mp4" and "a.mp4" gives "a.mp4", "b.mp4".
            return files.Concat(CinemaTransfer.HostCatalogNames)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>Runs one command for a hall and returns the reply. A mistake sends nothing.</summary>
        public static string RunCommand(string command, int hall)
        {
            // The command splits into at most two parts, the verb lowercased and the rest trimmed.
            // An empty command becomes "help", and "play  my film" gives the arg "my film".
            var parts = (command ?? "").Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string verb = parts.Length > 0 ? parts[0].ToLowerInvariant() : "help";
            string arg = parts.Length > 1 ? parts[1].Trim() : "";
            // The screen may be missing, so later uses go through ?. or check it for null.
            var screen = CinemaScreen.Get(hall);
            switch (verb)
            {
                case "help":
                    return Help(screen);
                case "list":
                {
                    var files = AvailableVideos(true);
                    if (files.Length == 0) return "No videos found. Put .mp4 files in:\n" + Plugin.VideoDir;
                    // The list is numbered from 1, which is the numbering "cinema play" takes.
                    return "VIDEOS\n" + string.Join("\n", files.Select((f, i) => $"{i + 1}. {f}")) + "\n\nType 'cinema play <number>'.";
                }
                case "play":
                {
                    if (arg.Length == 0)
                    {
                        CinemaNet.Request(CinemaAction.Resume, "", 0, hall);
                        return "Resuming.";
                    }
                    // Links are tried before numbers and names.
                    if (CinemaLinks.IsUrl(arg))
                    {
                        CinemaNet.Request(CinemaAction.Url, arg, 0, hall);
                        return "Playing the link " + CinemaLinks.Display(arg) + ".";
                    }
                    var files = AvailableVideos(true);
                    string file;
                    // The number indexes a freshly read list. It only means what the latest
                    // "cinema list" showed if the folder and the catalog haven't changed since.
                    if (int.TryParse(arg, out int n))
                    {
                        if (n < 1 || n > files.Length)
                            return $"There is no video {n}. Type 'cinema list' to see the {files.Length} video(s).";
                        file = files[n - 1];
                    }
                    else
                    {
                        // The whole name, the name without its extension, or the one name that holds the text.
                        var holding = files.Where(f => f.IndexOf(arg, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
                        // With "Alien.mp4" and "Aliens.mp4", "alien" picks Alien.mp4 by its name
                        // without extension even though both hold the text. "lien" fits two names
                        // and is refused.
                        file = files.FirstOrDefault(f => string.Equals(f, arg, StringComparison.OrdinalIgnoreCase))
                            ?? files.FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), arg, StringComparison.OrdinalIgnoreCase))
                            ?? (holding.Length == 1 ? holding[0] : null);
                        if (file == null)
                            return holding.Length > 1
                                ? $"\"{arg}\" fits {holding.Length} videos. Type more of the name, or its number from 'cinema list'."
                                : $"No video called \"{arg}\". Type 'cinema list' to see them.";
                    }
                    CinemaNet.Request(CinemaAction.Play, file, 0, hall);
                    return $"Playing {file}.";
                }
                case "pause":
                    CinemaNet.Request(CinemaAction.Pause, "", 0, hall);
                    return "Paused.";
                case "resume":
                    CinemaNet.Request(CinemaAction.Resume, "", 0, hall);
                    return "Resumed.";
                case "stop":
                    CinemaNet.Request(CinemaAction.Stop, "", 0, hall);
                    return "Stopped.";
                case "seek":
                {
                    if (!TryParseTime(arg, out double seconds, out bool relative))
                        return $"Can't read the time \"{arg}\". Use seconds, m:ss, h:mm:ss, +N or -N.";
                    // A relative seek starts from the hall's expected position, or from 0 with no
                    // screen, and is floored at 0: at 10 s, "-30" goes to 0.
                    double target = Math.Max(0, relative ? (screen?.ExpectedPosition ?? 0) + seconds : seconds);
                    CinemaNet.Request(CinemaAction.Seek, "", target, hall);
                    return "Going to " + CinemaMenu.Format(target) + ".";
                }
                case "next":
                case "prev":
                {
                    var files = AvailableVideos(true);
                    if (files.Length == 0) return "No videos found. Put .mp4 files in:\n" + Plugin.VideoDir;
                    // A null CurrentFile matches nothing and gives -1. Otherwise, adding Length -
                    // 1 steps back without going negative: with 3 files, prev from index 0 gives
                    // (0 + 2) % 3 = 2, and next from 2 wraps to 0.
                    int at = Array.FindIndex(files, f => string.Equals(f, screen?.CurrentFile, StringComparison.OrdinalIgnoreCase));
                    // With nothing of the list playing, next starts at the first and prev at the last.
                    int i = at < 0 ? (verb == "next" ? 0 : files.Length - 1)
                                   : (at + (verb == "next" ? 1 : files.Length - 1)) % files.Length;
                    CinemaNet.Request(CinemaAction.Play, files[i], 0, hall);
                    return $"Playing {files[i]}.";
                }
                case "glasses":
                    CinemaGlasses.ToggleLocal();
                    return "3D glasses toggled.";
                case "enter":
                    return CinemaMoon.Enter();
                case "accept":
                    return CinemaTransfer.AcceptPending();
                case "place":
                    if (screen == null) return "The screen isn't there.";
                    screen.BeginPlacement();
                    return "Leave the terminal and look at the spot for the screen. It moves there 4 seconds later.";
                case "posters":
                    return CinemaMoon.PosterReport;
                default:
                    return $"Unknown cinema command \"{verb}\".\n\n" + Help(screen);
            }
        }

        /// <summary>
        /// "+N" and "-N" are seconds from where the hall is; "N", "m:ss" and "h:mm:ss" are from the
        /// start. Minutes and seconds after a colon stay under 60.
        /// </summary>
        internal static bool TryParseTime(string text, out double seconds, out bool relative)
        {
            seconds = 0;
            text = (text ?? "").Trim();
            // The sign is read before it is removed, and the fields then allow only digits and a
            // decimal point, so "--5" fails and so does "+" alone.
            relative = text.StartsWith("+") || text.StartsWith("-");
            int sign = text.StartsWith("-") ? -1 : 1;
            if (relative) text = text.Substring(1);
            var fields = text.Split(':');
            // Empty fields fail TryParse, so "1:" fails, and more than three fields fail here.
            if (text.Length == 0 || fields.Length > 3) return false;
            for (int i = 0; i < fields.Length; i++)
            {
                if (!double.TryParse(fields[i], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double v)) return false;
                if (i > 0 && v >= 60) return false;
                // Each field multiplies the total so far by 60, so "1:02:03.5" is 3723.5 s and a
                // relative "-1:30" is -90. The first field has no upper bound, so "90:00" is 5400.
                seconds = seconds * 60 + v;
            }
            seconds *= sign;
            return true;
        }

        private static string Help(CinemaScreen screen)
        {
            // When something is loaded, the line shows the display form of the current file, then
            // "at" or "paused at", then the expected position.
            string playing = screen == null || string.IsNullOrEmpty(screen.CurrentFile)
                ? "nothing"
                : CinemaLinks.Display(screen.CurrentFile) + (screen.IsPlaying ? " at " : " paused at ") + CinemaMenu.Format(screen.ExpectedPosition);
            return "CINEMA\nThe screen plays: " + playing + "\n\n"
                + "cinema list                 the videos\n"
                + "cinema play <number|name|link>\n"
                + "cinema pause / resume / stop\n"
                + "cinema seek <+N|-N|seconds|m:ss|h:mm:ss>\n"
                + "cinema next / prev\n"
                + "cinema place                move the ship's screen\n"
                + "cinema glasses              3D glasses on or off\n"
                + "cinema enter                go to the Theater's cinema\n"
                + "cinema accept               take the video the host offers\n"
                + "cinema posters              what the poster folders hold";
        }
    }
}

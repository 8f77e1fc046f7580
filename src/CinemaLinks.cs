/*
 * Turns a pasted web link into something the screens can play. HostPlay checks the link. A direct
 * media link goes straight to CinemaNet; any other link starts DownloadRoutine as a coroutine. On
 * first use that routine fetches yt-dlp, and optionally ffmpeg, into the tools folder, then hands
 * off to StartYtDlp. yt-dlp output is parsed on background threads, and results are queued with
 * Post and run on the main thread by Tick, ending in Done or Fail. _busy allows one download at a
 * time. Cancel bumps _cancels and clears _process so that a stale coroutine or process result is
 * ignored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;

namespace CinemaMod
{
    // Any http(s) link can go in the URL box. Direct media links (mp4, webm, mov, m4v) are played
    // as they are; other pages go through yt-dlp, and what it fetches is saved as a normal video
    // file in the videos folder, then shared and played like any other file there.
    internal static class CinemaLinks
    {
        /// <summary>
        /// Compared against the lower-cased extension in IsDirectMedia, so entries must stay lower
        /// case and keep their leading dot.
        /// </summary>
        private static readonly string[] DirectExtensions = { ".mp4", ".webm", ".mov", ".m4v" };

        // yt-dlp from its "latest" release channel; a single file, downloaded once.
        private const string YtDlpUrl =
            "https://github.com/yt-dlp/yt-dlp/releases/latest/download/yt-dlp.exe";

        // The ffmpeg build published alongside yt-dlp, also from its "latest" release.
        private const string FfmpegUrl =
            "https://github.com/yt-dlp/FFmpeg-Builds/releases/download/latest/ffmpeg-master-latest-win64-gpl.zip";

        /// <summary>
        /// Written from yt-dlp reader and exit threads through Post and drained on the main thread
        /// by Tick; every access takes a lock on the queue itself.
        /// </summary>
        private static readonly Queue<Action> MainThread = new Queue<Action>();

        // Read by the screen's status line. Empty when there is nothing to say.
        public static string Status { get; private set; } = "";

        /// <summary>
        /// Set true only in HostPlay just before the coroutine starts; cleared by Done, Fail and
        /// Cancel.
        /// </summary>
        public static bool Busy => _busy;
        private static bool _busy;
        /// <summary>
        /// The yt-dlp process currently running. The Exited callback compares itself against this
        /// field to decide whether its result still counts.
        /// </summary>
        private static Process _process;
        // Counts Cancel calls, so a download routine can tell it was cancelled while it waited.
        private static int _cancels;

        /// <summary>
        /// Lives inside the videos folder, so the same folder also serves as FindTool's first
        /// search location.
        /// </summary>
        public static string ToolsDir => Path.Combine(Plugin.VideoDir, "_tools");

        // Keep downloads out of the videos folder while they are still half a file.
        private static string TempDir => Path.Combine(Plugin.VideoDir, "_tmp");

        public static bool IsUrl(string s) =>
            !string.IsNullOrEmpty(s) &&
            (s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
             s.StartsWith("https://", StringComparison.OrdinalIgnoreCase));

        public static bool IsDirectMedia(string url)
        {
            // Relative or malformed strings are never direct media, so they fall through to yt-dlp
            // in HostPlay.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
            var ext = Path.GetExtension(uri.AbsolutePath).ToLowerInvariant();
            return Array.IndexOf(DirectExtensions, ext) >= 0;
        }

        // A short name for menus and filmstrips: the file name when there is one, otherwise the host.
        public static string Display(string file)
        {
            // Non-links are assumed to be plain file names already and are returned unchanged.
            if (!IsUrl(file)) return file;
            if (Uri.TryCreate(file, UriKind.Absolute, out var uri))
            {
                var name = Path.GetFileName(uri.AbsolutePath);
                return string.IsNullOrEmpty(name) ? uri.Host : $"{name} ({uri.Host})";
            }
            // Reached only for text that starts like a link but does not parse; anything over 60
            // characters becomes 57 characters plus "...", exactly 60.
            return file.Length > 60 ? file.Substring(0, 57) + "..." : file;
        }

        // Called by the screen's URL field. Direct media goes out immediately; anything else is
        // fetched in the background and played when the file lands. A failed download just
        // leaves the screen on what it was playing.
        public static void HostPlay(string url, int hall = 0)
        {
            // Trimming comes first so that pasted leading spaces do not make IsUrl reject the
            // link.
            url = url.Trim();
            if (!Plugin.AllowLinks.Value)
            {
                CinemaScreen.Tip("Cinema", "Links are turned off in the host's config.", true);
                return;
            }
            if (!IsUrl(url))
            {
                CinemaScreen.Tip("Cinema", "That doesn't look like a link (it should start with https://).", true);
                return;
            }
            if (IsDirectMedia(url))
            {
                // Direct media needs no download and does not touch _busy. It uses the same
                // ServerSetState call that Done uses, with the link itself in place of a file
                // name.
                CinemaNet.ServerSetState(hall, url, true, 0);
                return;
            }
            if (_busy)
            {
                CinemaScreen.Tip("Cinema", "Still downloading the previous link, wait a moment.", true);
                return;
            }
            // Without a screen there is nothing to host the coroutine, so the request is dropped
            // before _busy is set; otherwise the flag would stay stuck.
            if (CinemaScreen.Instance == null) return;
            _busy = true;
            Status = "Getting ready...";
            CinemaScreen.Instance.StartCoroutine(DownloadRoutine(url, hall));
        }

        // yt-dlp's output arrives on background threads, but Unity calls must run on the main
        // thread. Callbacks are queued here and run by Tick.
        public static void Tick()
        {
            // Monitor locks are re-entrant, so an action that calls Post here is queued and then
            // run in this same loop.
            lock (MainThread)
            {
                while (MainThread.Count > 0) MainThread.Dequeue()?.Invoke();
            }
        }

        private static void Post(Action a)
        {
            lock (MainThread) MainThread.Enqueue(a);
        }

        private static IEnumerator DownloadRoutine(string url, int hall)
        {
            // Snapshot of the cancel counter. After every yield, a mismatch means Cancel ran
            // meanwhile; the routine then stops without reporting, because Cancel already cleared
            // the busy state.
            var cancels = _cancels;
            var ytdlp = FindTool("yt-dlp");
            if (ytdlp == null)
            {
                // Automatic fetching is used only when the config allows it and the game runs as a
                // Windows player, since the fetched tool is a Windows executable.
                if (!Plugin.AutoDownloadYtDlp.Value || Application.platform != RuntimePlatform.WindowsPlayer)
                {
                    Fail("yt-dlp not found. Put yt-dlp.exe in " + ToolsDir);
                    yield break;
                }
                CinemaScreen.Tip("Cinema", "First link: downloading the YouTube helper (yt-dlp), one moment...", false);
                Status = "Downloading yt-dlp...";
                Directory.CreateDirectory(ToolsDir);
                var target = Path.Combine(ToolsDir, "yt-dlp.exe");
                using (var req = UnityWebRequest.Get(YtDlpUrl))
                {
                    // Straight to disk; an aborted download leaves no half file behind.
                    req.downloadHandler = new DownloadHandlerFile(target + ".part") { removeFileOnAbort = true };
                    // Timeout in seconds for the whole request; a timeout ends up in Fail with the
                    // request's error text.
                    req.timeout = 120;
                    yield return req.SendWebRequest();
                    // Checked before the result, so a cancelled download is dropped silently even
                    // if it failed.
                    if (cancels != _cancels) yield break;
                    if (req.result != UnityWebRequest.Result.Success)
                    {
                        Fail("Could not download yt-dlp: " + req.error);
                        yield break;
                    }
                }
                try
                {
                    // File.Move refuses to overwrite, so any older copy is deleted first and the
                    // ".part" file is then renamed into place.
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(target + ".part", target);
                }
                catch (Exception e)
                {
                    Fail("Could not save yt-dlp: " + e.Message);
                    yield break;
                }
                ytdlp = target;
            }

            // Heights above 360p need ffmpeg to merge separate video and audio tracks. Without it
            // a single file that already has both tracks is requested.
            if (FindTool("ffmpeg") == null && Plugin.LinkMaxHeight.Value > 360 &&
                Plugin.AutoDownloadYtDlp.Value && Application.platform == RuntimePlatform.WindowsPlayer)
            {
                // Any failure inside EnsureFfmpeg only shows a tip. FindTool is asked again in
                // StartYtDlp, which picks the format based on whether ffmpeg now exists.
                yield return EnsureFfmpeg();
                if (cancels != _cancels) yield break;
            }

            Status = "Starting download...";
            CinemaScreen.Tip("Cinema", "Downloading the video, it starts as soon as it's done.", false);
            // From here the routine ends and the process callbacks take over; _busy stays set
            // until Done or Fail runs from the exit handler.
            try { StartYtDlp(ytdlp, url, hall); }
            catch (Exception e) { Fail("Could not start yt-dlp: " + e.Message); }
        }

        // Best effort: if this fails the download still happens, as a single combined file.
        private static IEnumerator EnsureFfmpeg()
        {
            // ffmpeg.zip and ffmpeg_tmp are working names inside the tools folder, and both are
            // removed in the cleanup below.
            Directory.CreateDirectory(ToolsDir);
            var zip = Path.Combine(ToolsDir, "ffmpeg.zip");
            var tmp = Path.Combine(ToolsDir, "ffmpeg_tmp");

            CinemaScreen.Tip("Cinema", "First link: downloading ffmpeg for 720p (one time, about 200 MB)...", false);
            using (var req = UnityWebRequest.Get(FfmpegUrl))
            {
                // Straight to disk rather than into memory.
                req.downloadHandler = new DownloadHandlerFile(zip) { removeFileOnAbort = true };
                // The request is polled each frame instead of awaited, so the status line can show
                // progress while it runs.
                var op = req.SendWebRequest();
                int lastTip = 0;
                while (!op.isDone)
                {
                    int pct = (int)(req.downloadProgress * 100);
                    Status = $"Downloading ffmpeg: {pct}%";
                    // Announces once per quarter: 10 and 20 share bucket 0, 26 moves to bucket 1
                    // and shows a tip. 100 is skipped because completion has its own message.
                    if (pct / 25 != lastTip / 25 && pct < 100)
                    {
                        lastTip = pct;
                        CinemaScreen.Tip("Cinema", $"Downloading ffmpeg: {pct}%", false);
                    }
                    yield return null;
                }
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Plugin.Log.LogWarning("ffmpeg download failed: " + req.error);
                    CinemaScreen.Tip("Cinema", "Couldn't get ffmpeg, playing in 360p instead.", true);
                    yield break;
                }
            }

            // Unzip in a separate process and wait for it frame by frame, so the game keeps running.
            Status = "Unpacking ffmpeg...";
            try
            {
                // A leftover folder from an earlier attempt is cleared so that the ffmpeg.exe
                // search below cannot pick up stale files.
                if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
                Directory.CreateDirectory(tmp);
            }
            catch { }

            // tar.exe ships with Windows; PowerShell is only the fallback.
            var sys32 = Environment.GetFolderPath(Environment.SpecialFolder.System);
            // Tried in order until one leaves an ffmpeg.exe under the temporary folder. Single
            // quotes are doubled so that paths stay inside PowerShell literal strings.
            var unzippers = new List<(string exe, string args)>
            {
                (Path.Combine(sys32, "tar.exe"), $"-xf \"{zip}\" -C \"{tmp}\""),
                ("powershell.exe", $"-NoProfile -NonInteractive -Command \"Expand-Archive -LiteralPath '{zip.Replace("'", "''")}' -DestinationPath '{tmp.Replace("'", "''")}' -Force\""),
            };
            string found = null;
            foreach (var (exe, args) in unzippers)
            {
                Process proc = null;
                try
                {
                    proc = Process.Start(new ProcessStartInfo(exe, args)
                        { UseShellExecute = false, CreateNoWindow = true });
                }
                catch (Exception e) { Plugin.Log.LogWarning($"Unzip with {exe} failed: {e.Message}"); }
                // A launcher that could not start is skipped and the next one is tried.
                if (proc == null) continue;

                // Up to 180 seconds of real time per unzipper; a hung one is killed rather than
                // blocking the download forever.
                var until = Time.realtimeSinceStartup + 180;
                while (!proc.HasExited && Time.realtimeSinceStartup < until) yield return null;
                try { if (!proc.HasExited) proc.Kill(); } catch { }
                proc.Dispose();

                try
                {
                    // Success is judged by the presence of ffmpeg.exe, not by the exit code. The
                    // archive nests its binaries in a subfolder, so the search covers all levels.
                    found = Directory.GetFiles(tmp, "ffmpeg.exe", SearchOption.AllDirectories).FirstOrDefault();
                }
                catch { }
                if (found != null) break;
            }

            // Only ffmpeg.exe and ffprobe.exe are kept.
            try
            {
                if (found != null)
                {
                    // ffprobe.exe is taken from the same folder as ffmpeg.exe and moved only if
                    // present.
                    var bin = Path.GetDirectoryName(found);
                    foreach (var name in new[] { "ffmpeg.exe", "ffprobe.exe" })
                    {
                        var src = Path.Combine(bin, name);
                        var dst = Path.Combine(ToolsDir, name);
                        if (File.Exists(src))
                        {
                            if (File.Exists(dst)) File.Delete(dst);
                            File.Move(src, dst);
                        }
                    }
                    Plugin.Log.LogInfo("ffmpeg installed in " + ToolsDir);
                }
                // The temporary folder and the zip are removed whether or not unpacking worked, so
                // a later link starts the process fresh.
                Directory.Delete(tmp, true);
                File.Delete(zip);
            }
            catch (Exception e) { Plugin.Log.LogWarning("ffmpeg cleanup: " + e.Message); }

            if (found == null)
                CinemaScreen.Tip("Cinema", "Couldn't unpack ffmpeg, playing in 360p instead.", true);
        }

        private static void StartYtDlp(string exe, string url, int hall)
        {
            Directory.CreateDirectory(Plugin.VideoDir);
            Directory.CreateDirectory(TempDir);

            var ffmpeg = FindTool("ffmpeg");
            // Keeps the configured height between 144 and 2160: 720 stays 720, and 4000 becomes
            // 2160.
            int height = Mathf.Clamp(Plugin.LinkMaxHeight.Value, 144, 2160);

            // H.264 video in mp4. Without ffmpeg the separate video and audio tracks can't be
            // merged, so ask for something that carries both tracks already.
            var format = ffmpeg != null
                ? $"bv*[vcodec^=avc1][height<={height}]+ba[ext=m4a]/b[ext=mp4][vcodec^=avc1]/b[ext=mp4]"
                : "b[ext=mp4][vcodec^=avc1]/b[ext=mp4]";

            var sb = new StringBuilder();
            // --newline prints each progress update on its own line, which the line readers below
            // need in order to see them. --restrict-filenames keeps the saved name free of spaces
            // and special characters.
            sb.Append("--no-playlist --newline --progress --no-simulate --restrict-filenames --encoding utf-8 ");
            sb.Append($"-f \"{format}\" ");

            // Hand yt-dlp a JS runtime when one is available.
            var deno = FindTool("deno");
            if (deno != null) sb.Append($"--js-runtimes \"deno:{deno}\" ");
            if (ffmpeg != null)
                sb.Append($"--merge-output-format mp4 --ffmpeg-location \"{Path.GetDirectoryName(ffmpeg)}\" ");

            // Trailing separators are trimmed so that a closing backslash cannot escape the quote
            // that follows it in the argument string.
            var outDir = Plugin.VideoDir.TrimEnd('\\', '/');
            sb.Append($"-P \"{outDir}\" -P \"temp:{TempDir.TrimEnd('\\', '/')}\" ");
            // The name ends in "-<id>.<ext>". The exit handler relies on this pattern to find the
            // file by its video ID when no path was printed.
            sb.Append("-o \"%(title).70B-%(id)s.%(ext)s\" ");
            sb.Append($"--print after_move:filepath ");
            // Double quotes are stripped from the link so that it cannot close the quoted argument
            // early.
            sb.Append('"').Append(url.Replace("\"", "")).Append('"');

            var psi = new ProcessStartInfo(exe, sb.ToString())
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = Plugin.VideoDir,
            };
            Plugin.Log.LogInfo("yt-dlp " + psi.Arguments);

            string finalPath = null, lastError = null;
            // Last progress value shown as a tip, so only every 25% is announced.
            int lastTip = -1;
            // Matches lines such as "[download]  42.7% of ..."; the number is parsed with the
            // invariant culture so that the decimal point works in every locale.
            var progress = new Regex(@"\[download\]\s+(\d+(?:\.\d+)?)%");
            var already = new Regex(@"\[download\]\s+(.+) has already been downloaded");

            var p = new Process { StartInfo = psi, EnableRaisingEvents = true };

            // Runs on background reader threads for both stdout and stderr. It only writes
            // captured locals and Status, and passes Unity tips through Post.
            void Handle(string data)
            {
                if (string.IsNullOrEmpty(data)) return;
                var line = data.Trim();
                // Keeps only the most recent error, without its prefix; it becomes the Fail
                // message if the process does not succeed.
                if (line.StartsWith("ERROR")) { lastError = line.Replace("ERROR:", "").Trim(); Plugin.Log.LogWarning("yt-dlp: " + line); return; }
                if (line.StartsWith("WARNING")) { Plugin.Log.LogWarning("yt-dlp: " + line); return; }

                var m = progress.Match(line);
                if (m.Success)
                {
                    int pct = (int)float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                    Status = $"Downloading: {pct}%";
                    // lastTip starts at -1, and -1/25 is 0 in integer division, so the first tip
                    // appears at 25%, then at 50% and 75%.
                    if (pct / 25 != lastTip / 25 && pct < 100)
                    {
                        lastTip = pct;
                        Post(() => CinemaScreen.Tip("Cinema", $"Downloading the video: {pct}%", false));
                    }
                    return;
                }
                m = already.Match(line);
                if (m.Success) { finalPath = m.Groups[1].Value.Trim(); return; }
                // With --print after_move:filepath the path is the last bare line.
                if (!line.StartsWith("[") && line.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase))
                    finalPath = line;
            }

            p.OutputDataReceived += (_, e) => Handle(e.Data);
            p.ErrorDataReceived += (_, e) => Handle(e.Data);
            // Extracted before the process starts; it is null for links that do not carry an
            // 11-character YouTube ID, and then the disk search below is skipped.
            var videoId = YouTubeId(url);

            p.Exited += (_, __) =>
            {
                // The asynchronous readers can still deliver lines after Exited; wait them out
                // before reading finalPath.
                try { p.WaitForExit(); } catch { }
                int code = -1;
                try { code = p.ExitCode; } catch { }
                // Copied after WaitForExit so that the posted action sees the values as they stood
                // once all output was read.
                var path = finalPath;
                var err = lastError;
                // yt-dlp sometimes skips the after_move print (e.g. when the file already
                // existed); the video ID in the name lets us find it again on disk.
                if ((path == null || !File.Exists(path)) && code == 0 && videoId != null)
                {
                    // Searches only the videos folder, using the same "-<id>.mp4" ending that the
                    // output template produces.
                    try { path = Directory.GetFiles(outDir, "*-" + videoId + ".mp4").FirstOrDefault(); }
                    catch { }
                }
                Post(() =>
                {
                    // A cancelled download reports nothing and leaves a newer one alone.
                    if (_process != p) { p.Dispose(); return; }
                    // Safe to compare here because StartYtDlp assigns _process on the main thread
                    // before any posted action can run in Tick.
                    _process = null;
                    p.Dispose();
                    // Success needs a zero exit code and a file that actually exists; otherwise
                    // the last ERROR line is shown, or a generic message carrying the code.
                    if (code == 0 && path != null && File.Exists(path)) Done(path, hall);
                    else Fail(err ?? $"yt-dlp failed (code {code}). See the BepInEx log.");
                });
            };

            // Start must come before the Begin...ReadLine calls, which only work on a running
            // process with redirected streams.
            p.Start();
            _process = p;
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
        }

        private static string YouTubeId(string url)
        {
            // Takes the 11 characters after markers like "v=", "youtu.be/" or "shorts/"; for
            // "watch?v=abcdefghijk&t=3" it returns "abcdefghijk".
            var m = Regex.Match(url, @"(?:v=|youtu\.be/|shorts/|embed/|live/)([A-Za-z0-9_-]{11})");
            return m.Success ? m.Groups[1].Value : null;
        }

        private static void Done(string path, int hall)
        {
            _busy = false;
            Status = "";
            // Guard the rare case where yt-dlp printed a path outside the videos folder.
            var fileDir = Path.GetDirectoryName(Path.GetFullPath(path));
            // GetDirectoryName returns no trailing separator, so the configured folder is trimmed
            // the same way before the case-insensitive comparison.
            var wantDir = Path.GetFullPath(Plugin.VideoDir).TrimEnd('\\', '/');
            var file = Path.GetFileName(path);
            if (!string.Equals(fileDir, wantDir, StringComparison.OrdinalIgnoreCase))
            {
                // Fail clears the busy state again, so this early return leaves nothing behind.
                Fail("Downloaded to an unexpected folder: " + path);
                return;
            }
            Plugin.Log.LogInfo("Link downloaded: " + file);
            // The list must be refreshed before the broadcast so that the catalog sent to other
            // players includes the new file.
            CinemaScreen.ListVideos(forceRefresh: true);
            // Refresh the list, tell the other players about the new file, then start it.
            CinemaTransfer.BroadcastCatalog();
            // Only the bare file name is sent; the file was confirmed above to be in the videos
            // folder.
            CinemaNet.ServerSetState(hall, file, true, 0);
        }

        private static void Fail(string message)
        {
            _busy = false;
            Status = "";
            Plugin.Log.LogError("Link: " + message);
            // The whole message lands in the BepInEx log; the screen gets a short version with the
            // reason.
            CinemaScreen.Tip("Cinema", message.Length > 120 ? message.Substring(0, 117) + "..." : message, true);
        }

        // The tools folder first, then the videos folder, then anywhere on PATH. Empty names are
        // skipped: a stray ";" in the PATH would otherwise probe the current working directory.
        private static string FindTool(string name)
        {
            // The ".exe" suffix is added only on Windows; other platforms look for the bare name.
            var exe = Application.platform == RuntimePlatform.WindowsPlayer ? name + ".exe" : name;
            var dirs = new List<string> { ToolsDir, Plugin.VideoDir };
            var path = Environment.GetEnvironmentVariable("PATH");
            if (!string.IsNullOrEmpty(path)) dirs.AddRange(path.Split(Path.PathSeparator));
            foreach (var d in dirs)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(d)) continue;
                    // Quotes are trimmed because PATH entries may be written with surrounding
                    // double quotes.
                    var candidate = Path.Combine(d.Trim().Trim('"'), exe);
                    if (File.Exists(candidate)) return candidate;
                }
                catch { }
            }
            return null;
        }

        // Stops a running download.
        public static void Cancel()
        {
            // Killing the process still fires Exited. Because _process is cleared next, that
            // handler only disposes the process and reports nothing.
            try { if (_process != null && !_process.HasExited) _process.Kill(); } catch { }
            _process = null;
            // Any coroutine waiting on a tool download sees the changed count after its next yield
            // and stops.
            _cancels++;
            _busy = false;
            Status = "";
        }
    }
}

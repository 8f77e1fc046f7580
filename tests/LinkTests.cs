/*
 * Tests playing links in the cinema. A small HttpListener site serves a real MP4, a text file
 * under an .mp4 name and an HTML page holding the video. Host and client Game instances are driven
 * through text commands, and the tests check the video state, the tips shown and the files that
 * land in the Cinema folder. The menu tests call OpenHallMenu before PlayLink types into the link
 * field and clicks Play. The other tests use the terminal command instead, one of them with a
 * shell script standing in for yt-dlp, and LinkRules calls CinemaLinks directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace CinemaMod.Tests
{
    // Job 13: direct media links play as they are, other pages go through yt-dlp.
    public class LinkTests
    {
        /// <summary>A small web server on this machine, serving a video, a file that isn't one and a page with the video in it.</summary>
        sealed class Site : IDisposable
        {
            /// <summary>
            /// Listens on a free local port, and Serve answers requests on a background thread
            /// until Dispose closes the listener.
            /// </summary>
            readonly HttpListener _listener = new();
            readonly Dictionary<string, byte[]> _files = new();
            public string Url { get; }

            public Site()
            {
                int port = Game.FreePort();
                Url = $"http://127.0.0.1:{port}/";
                // The clip is written under a fresh root and read back once, so every request is
                // served from this dictionary.
                _files["/clip.mp4"] = File.ReadAllBytes(Media.Mp4(Path.Combine(Game.NewRoot(), "clip.mp4"), 300));
                // These bytes start with neither the ftyp tag nor the WebM header, so the
                // VideoPlayer stub's check rejects them as not a video.
                _files["/bad.mp4"] = Encoding.ASCII.GetBytes("this is no video at all, only text");
                _files["/watch.html"] = Encoding.ASCII.GetBytes("<html><head><title>Local clip</title></head><body><video src=\"clip.mp4\"></video></body></html>");
                _listener.Prefixes.Add(Url);
                _listener.Start();
                new Thread(Serve) { IsBackground = true }.Start();
            }

            void Serve()
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext c;
                    // Once Dispose closes the listener, GetContext throws, and returning here ends
                    // the serving thread.
                    try { c = _listener.GetContext(); }
                    catch (Exception) { return; }
                    if (_files.TryGetValue(c.Request.Url.AbsolutePath, out var body))
                    {
                        // Only .html paths get text/html, and every other path gets video/mp4,
                        // bad.mp4 included.
                        c.Response.ContentType = c.Request.Url.AbsolutePath.EndsWith(".html") ? "text/html" : "video/mp4";
                        // Any Range header is ignored and the whole body is sent.
                        c.Response.OutputStream.Write(body);
                    }
                    else c.Response.StatusCode = 404;
                    // Close can throw when the client has already gone, and swallowing that keeps
                    // the loop serving.
                    try { c.Response.Close(); } catch (Exception) { }
                }
            }

            public void Dispose() => _listener.Close();
        }

        static void OpenHallMenu(Game game)
        {
            game.Land();
            game.Do("goto H0Desk");
            Assert.Equal("ok", game.Do("interact Hall 1 controls").Last());
        }

        static void PlayLink(Game game, string link)
        {
            game.Do("type Link: " + link);
            Assert.Equal("ok", game.Do("click Play link").Last());
        }

        [Fact]
        public void DirectLinkPlaysAsItIsAndAPageLandsInTheFolderAndReachesClients()
        {
            using var site = new Site();
            // This port is separate from the site's and is shared by host and client so that
            // --join reaches the host.
            string port = Game.FreePort().ToString();
            using var host = new Game(null, "--port", port);
            using var client = new Game(null, "--join", "--port", port);
            OpenHallMenu(host);

            PlayLink(host, site.Url + "clip.mp4");
            host.Do("wait 1");
            // A direct link is played as it is: the video line names the full URL, not a
            // downloaded file.
            Assert.Matches($"file={site.Url}clip.mp4 playing", host.Video(1));

            PlayLink(host, site.Url + "watch.html?v=abcdefghijk");
            string landed = null;
            // The page goes through a download, so the loop waits up to 30 rounds and stops as
            // soon as a file named after the page title appears.
            for (int i = 0; i < 30 && landed == null; i++)
            {
                host.Do("wait 1");
                landed = Directory.GetFiles(host.Cinema, "Local_clip*.mp4").Select(Path.GetFileName).FirstOrDefault();
            }
            Assert.NotNull(landed);
            host.Do("wait 1");
            Assert.Matches($"file={landed} playing", host.Video(1));
            // The client lacks the file: it is in the host's catalog and offered.
            Assert.Contains(client.Do("wait 1"), l => l.StartsWith($"TIP Cinema: The host is playing \"{landed}\""));
            Assert.Contains("1. " + landed, client.Text("terminal cinema list"));
        }

        [Fact]
        public void MistakesAnswerWithATipAndPlayNothing()
        {
            using var site = new Site();
            using var game = new Game();
            OpenHallMenu(game);

            PlayLink(game, "hello");
            Assert.Contains("TIP Cinema: That doesn't look like a link (it should start with https://).", game.Seen);
            PlayLink(game, site.Url + "bad.mp4");
            game.Until(l => l == "TIP Cinema: Can't play that link.", 10);

            // A second page while the first is still on its way.
            PlayLink(game, site.Url + "watch.html?v=abcdefghijk");
            // Sent with no wait in between, so the first page is still downloading when the second
            // arrives.
            PlayLink(game, site.Url + "watch.html?v=bcdefghijkl");
            Assert.Contains("TIP Cinema: Still downloading the previous link, wait a moment.", game.Seen);
        }

        [Fact]
        public void LinksOffOrNoYtDlpSayWhy()
        {
            var root = Game.NewRoot();
            // A first run on the root writes the config, and the Replace changes it only if the
            // line reads exactly "AllowLinks = true".
            using (var first = new Game(root)) { }
            var cfg = Path.Combine(root, "BepInEx", "config", "example.cinemamod.cfg");
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("AllowLinks = true", "AllowLinks = false"));
            using (var off = new Game(root))
            {
                Assert.Contains("TIP Cinema: Links are turned off in the host's config.", off.Do("terminal cinema play http://127.0.0.1:1/clip.mp4"));
            }

            // With this PATH no yt-dlp can be found, so a page link gives the not-found tip.
            using var bare = Game.WithPath("/nonexistent");
            Assert.Contains(bare.Do("terminal cinema play http://127.0.0.1:1/watch.html"), l => l.StartsWith("TIP Cinema: yt-dlp not found."));
        }

        // When yt-dlp prints no path, the file is found by the video id in its name; with no id to
        // go by the link fails.
        [Fact]
        public void AFileWithoutAPrintedPathIsFoundByItsVideoId()
        {
            var root = Game.NewRoot();
            var tools = Path.Combine(root, "Cinema", "_tools");
            Directory.CreateDirectory(tools);
            var fake = Path.Combine(tools, "yt-dlp");
            // Writes a video named like yt-dlp's output into the -P folder and prints nothing.
            File.WriteAllText(fake, "#!/bin/sh\nfor a; do case \"$prev\" in -P) case \"$a\" in temp:*) ;; *) out=\"$a\";; esac;; esac; prev=\"$a\"; done\n"
                + "head -c 64 \"$(dirname \"$0\")/seed.mp4\" > \"$out/Some_title-abcdefghijk.mp4\"\n");
            // Without the execute bit the script could not be run.
            File.SetUnixFileMode(fake, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            Media.Mp4(Path.Combine(tools, "seed.mp4"));
            using var game = new Game(root);

            // The id in this link matches the id in the file the script writes, so the file is
            // found even though no path is printed.
            game.Do("terminal cinema play http://127.0.0.1:1/watch?v=abcdefghijk");
            game.Do("wait 3");
            Assert.Matches("file=Some_title-abcdefghijk.mp4 playing", game.Video(1));

            // This link has no id, so the written file can't be matched, and the script's zero
            // exit code still ends in failure.
            game.Do("terminal cinema play http://127.0.0.1:1/page");
            game.Until(l => l == "TIP Cinema: yt-dlp failed (code 0). See the BepInEx log.", 20);
        }

        // The branches no run above reaches: a link that can't be parsed, and one with only a host.
        [Fact]
        public void LinkRules()
        {
            // A string that can't be parsed as a link is not direct media, even with an .mp4
            // ending.
            Assert.False(CinemaLinks.IsDirectMedia("not a link.mp4"));
            // With only a host and no path, the display text is the host alone.
            Assert.Equal("h.example", CinemaLinks.Display("https://h.example/"));
        }
    }
}

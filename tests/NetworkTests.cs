/*
 * Runs a host game and one or more client games as separate processes on a local port, and checks
 * what each peer sees of the other through terminal commands and the lines they print. The helpers
 * prepare each game's folder: Root writes videos into Cinema, and Config writes a [Sharing]
 * section. Host and Join start the peers, and Plays, Video and Red read state back. VideoOnceItHas
 * and WaitFor poll, because updates reach the other peer a few frames later. Each test takes its
 * own free port and starts the host before any client, and late joiners or a restarted client
 * reuse that port and root.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace CinemaMod.Tests
{
    // Job 11: a host and a client (each with its own folder, on a free port) play together.
    // Job 12: the host's videos reach clients that lack them, or are refused.
    // Then the rule they rest on: the catalog's names.
    public class NetworkTests
    {
        /// <summary>
        /// Only --port makes this game serve. Join adds --join to connect to the same port. The
        /// port is formatted with the invariant culture, so the argument doesn't depend on the test
        /// machine's locale.
        /// </summary>
        static Game Host(string root, int port) => new Game(root, "--port", port.ToString(CultureInfo.InvariantCulture));

        static Game Join(string root, int port)
        {
            var game = new Game(root, "--join", "--port", port.ToString(CultureInfo.InvariantCulture));
            // Fails the test at once unless the process reports itself ready as a client, so later
            // asserts never run against a game that didn't join.
            Assert.StartsWith("ready: client", game.Ready);
            return game;
        }

        static string Root(params string[] videos)
        {
            var root = Game.NewRoot();
            // Each named video becomes an MP4 in the root's Cinema folder. Root() with no names
            // writes no videos.
            foreach (var v in videos) Media.Mp4(Path.Combine(root, "Cinema", v));
            return root;
        }

        static void Config(string root, string lines)
        {
            // The config folder is made first because File.WriteAllText doesn't create
            // directories. The file holds a single [Sharing] header followed by the given lines,
            // so only keys under that section can be set here.
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", "example.cinemamod.cfg"), "[Sharing]\n" + lines + "\n");
        }

        /// <summary>An MP4 of the size whose body is random, so a byte out of place shows.</summary>
        static byte[] RandomMp4(string path, int size)
        {
            Media.Mp4(path, 600, size);
            var bytes = File.ReadAllBytes(path);
            // Seeding Random with the size gives the same bytes on every run for one size. The
            // first 200 bytes stay as Media wrote them and everything after is overwritten, so the
            // returned array is exactly what is on disk and can be compared byte for byte with a
            // received copy.
            new System.Random(size).NextBytes(bytes.AsSpan(200));
            File.WriteAllBytes(path, bytes);
            return bytes;
        }

        /// <summary>What `terminal cinema` says the ship's screen plays, e.g. "a.mp4 paused at 1:00" or "nothing".</summary>
        static string Plays(Game game) =>
            game.Do("terminal cinema").First(l => l.StartsWith("The screen plays: "))["The screen plays: ".Length..];

        static void WaitFor(Game game, string text, double seconds = 20)
        {
            // Lines already seen are checked first, so text printed before this call counts
            // without waiting. Otherwise it waits up to the given seconds.
            if (!game.Seen.Any(l => l.Contains(text))) game.Until(l => l.Contains(text), seconds);
        }

        /// <summary>The red of the object's colour, from `find`.</summary>
        static float Red(Game game, string name)
        {
            var line = game.Do("find " + name).First(l => l.StartsWith(name + " at "));
            // Takes the text after "RGBA(" and parses up to the first comma with the invariant
            // culture, so "0.300" parses whatever the locale's decimal separator. For example,
            // "RGBA(0.300, 0.2, 0.1, 1.000)" gives 0.3.
            var rgba = line[(line.IndexOf("RGBA(", StringComparison.Ordinal) + 5)..];
            return float.Parse(rgba[..rgba.IndexOf(',')], CultureInfo.InvariantCulture);
        }

        /// <summary>The ship screen's line once it holds the text (a player prepares a few frames after the state), within 3 s.</summary>
        static string VideoOnceItHas(Game game, string text)
        {
            var line = game.Video(1);
            // Reads once, then up to 15 more times 0.2 s apart, about 3 s in all. If the text
            // still isn't there, the Assert.Contains below fails and shows the last line.
            for (int i = 0; i < 15 && !line.Contains(text); i++)
            {
                game.Do("wait 0.2");
                line = game.Video(1);
            }
            Assert.Contains(text, line);
            return line;
        }

        static void InStep(Game host, Game client)
        {
            // The client is read first, waiting until it plays, and the host straight after, so
            // the two times are close in real time. They must differ by less than 1 s, and both
            // lines go into the failure message.
            string c = VideoOnceItHas(client, " playing "), h = host.Video(1);
            Assert.True(Math.Abs(Game.TimeOf(h) - Game.TimeOf(c)) < 1.0, $"host: {h}\nclient: {c}");
        }

        /// <summary>
        /// Received videos land in Cinema/_received, and a ".part" suffix marks the file while it
        /// downloads.
        /// </summary>
        static string Received(string root, string name) => Path.Combine(root, "Cinema", "_received", name);

        // ---------- job 11: playing together ----------

        [Fact]
        public void ClientFollowsTheHostsScreenAndItsOwnPauseReachesTheHost()
        {
            int port = Game.FreePort();
            using var host = Host(Root("a.mp4"), port);
            using var client = Join(Root("a.mp4"), port);

            // Play happens on the host. The 1 s wait lets the state reach the client before the
            // two times are compared.
            host.Do("terminal cinema play 1");
            host.Do("wait 1");
            InStep(host, client);
            Assert.Contains("file=a.mp4", client.Video(1));

            // The pause is typed on the client but must show on the host after 0.3 s, so a
            // client's own controls travel to the host.
            Assert.Contains("Paused.", client.Do("terminal cinema pause"));
            host.Do("wait 0.3");
            Assert.Contains(" paused ", host.Video(1));
            Assert.StartsWith("a.mp4 paused at", Plays(host));

            // A seek while paused must reach the client as time=60.0 without the film resuming.
            host.Do("terminal cinema seek 1:00");
            VideoOnceItHas(client, " paused time=60.0 ");

            host.Do("terminal cinema resume");
            host.Do("wait 1");
            // A client joining after the resume must start past 60.5 s, not at the beginning, so
            // joiners take the host's current position. Disposing it before the stop keeps it out
            // of the checks that follow.
            using (var late = Join(Root("a.mp4"), port))
            {
                InStep(host, late);
                Assert.True(Game.TimeOf(late.Video(1)) > 60.5);
            }

            // A stop on the host clears the client's screen too: Plays returns "nothing" and the
            // video is no longer playing.
            host.Do("terminal cinema stop");
            client.Do("wait 0.3");
            Assert.Equal("nothing", Plays(client));
            Assert.DoesNotContain(" playing ", client.Video(1));
        }

        [Fact]
        public void AtTheFilmsEndTheHostStopsItEverywhere()
        {
            int port = Game.FreePort();
            var hostRoot = Game.NewRoot();
            var clientRoot = Game.NewRoot();
            Media.Mp4(Path.Combine(hostRoot, "Cinema", "short.mp4"), 3);
            Media.Mp4(Path.Combine(clientRoot, "Cinema", "short.mp4"), 3);
            using var host = Host(hostRoot, port);
            using var client = Join(clientRoot, port);

            // "play short" picks short.mp4 by its name without the extension. After the host waits
            // 3.2 s, the film has run out, and both peers must report nothing.
            host.Do("terminal cinema play short");
            client.Do("wait 0.5");
            Assert.StartsWith("short.mp4 at", Plays(client));
            host.Do("wait 3.2");
            client.Do("wait 0.3");
            Assert.Equal("nothing", Plays(host));
            Assert.Equal("nothing", Plays(client));
        }

        [Fact]
        public void LightsGlassesAndPopcornShowOnTheOtherPeer()
        {
            int port = Game.FreePort();
            using var host = Host(Root(), port);
            using var client = Join(Root(), port);
            // Both peers land at the same time, so neither waits for the other's landing.
            Parallel.Invoke(host.Land, client.Land);

            // Job 7: the host's Dark in hall 2's menu dims hall 2 in the client's game, and only it.
            host.Do("goto H1Desk");
            host.Do("interact Hall 2 controls");
            Assert.Equal("ok", host.Do("click Dark").Last());
            client.Do("wait 0.3");
            // A red below 0.05 means the panel was dimmed, and above 0.25 means it kept its light.
            // The two asserts together show only one hall changed.
            Assert.True(Red(client, "H1Panel1") < 0.05f);
            Assert.True(Red(client, "H2Panel1") > 0.25f);
            // The client's own Full goes through the host, which sends the level back to everyone.
            client.Do("goto H1Desk");
            client.Do("interact Hall 2 controls");
            client.Do("click Full");
            client.Do("wait 0.3");
            // The host waits a short moment as well before being read, so the level the client
            // asked for has arrived.
            host.Do("wait 0.1");
            Assert.True(Red(host, "H1Panel1") > 0.25f);
            Assert.True(Red(client, "H1Panel1") > 0.25f);
            client.Do("press escape");

            // Job 8: the client's glasses show in the host's game.
            Assert.Contains("0 found", host.Do("find 3DGlasses"));
            client.Do("terminal cinema glasses");
            host.Do("wait 0.3");
            Assert.Contains("1 found", host.Do("find 3DGlasses"));

            // Job 9: the client asks, the host spawns, the client grabs and throws, the host sees the kernels.
            client.Do("goto PopcornCounter");
            client.Do("interact Get popcorn");
            host.Do("wait 0.3");
            Assert.Contains("1 found", host.Do("find PopcornBucket(Clone)"));
            Assert.Contains("1 found", client.Do("find PopcornBucket(Clone)"));
            Assert.Contains("holding Popcorn", client.Do("grab"));
            Assert.Equal("ok", client.Do("use").Last());
            host.Do("wait 0.3");
            // Exactly five matches for Popcorn on the host is the test's sign that the thrown
            // kernels were seen there.
            Assert.Contains("5 found", host.Do("find Popcorn"));
        }

        [Fact]
        public void LateJoinerGetsThePausedFilmTheLightsAndTheGlasses()
        {
            int port = Game.FreePort();
            using var host = Host(Root("a.mp4"), port);
            host.Land();
            host.Do("goto H1Desk");
            host.Do("interact Hall 2 controls");
            host.Do("click Dark");
            host.Do("wait 0.3"); // the menu sends the level once it has rested 0.12 s
            host.Do("press escape");
            host.Do("terminal cinema glasses");
            host.Do("terminal cinema play 1");
            host.Do("terminal cinema seek 1:00");
            host.Do("terminal cinema pause");
            // Everything is set up on the host before any client exists, so whatever the client
            // shows must come from the state it is sent on joining.
            host.Do("wait 1");

            using var client = Join(Root("a.mp4"), port);
            client.Do("wait 0.3");
            Assert.Equal("a.mp4 paused at 1:00", Plays(client));
            VideoOnceItHas(client, " paused time=60.0 ");
            Assert.Contains("1 found", client.Do("find 3DGlasses"));
            // The client lands before the panels are read, because the hall lights are checked on
            // the moon.
            client.Land();
            Assert.True(Red(client, "H1Panel1") < 0.05f);
            Assert.True(Red(client, "H2Panel1") > 0.25f);
        }

        // ---------- job 12: video sharing ----------

        [Fact]
        public void ClientAcceptsTheOfferDownloadsTheVideoAndPlaysInStep()
        {
            int port = Game.FreePort();
            var hostRoot = Game.NewRoot();
            var sent = RandomMp4(Path.Combine(hostRoot, "Cinema", "a.mp4"), 200_000);
            var clientRoot = Game.NewRoot();
            using var host = Host(hostRoot, port);
            // The host plays before the client joins. The client's root has no videos, which is
            // what prompts the offer tip.
            host.Do("terminal cinema play 1");
            using var client = Join(clientRoot, port);

            WaitFor(client, "TIP Cinema: The host is playing \"a.mp4\"", 5);
            Assert.Contains("Downloading \"a.mp4\"", client.Text("terminal cinema accept"));
            WaitFor(client, "\"a.mp4\" received");
            client.Do("wait 0.3");
            // The received file must match the sent bytes exactly, and no .part may be left once
            // it is complete.
            Assert.Equal(sent, File.ReadAllBytes(Received(clientRoot, "a.mp4")));
            Assert.False(File.Exists(Received(clientRoot, "a.mp4.part")));
            InStep(host, client);
        }

        [Fact]
        public void CutDownloadKeepsThePartAndResumesFromItsLength()
        {
            int port = Game.FreePort();
            var hostRoot = Game.NewRoot();
            // A 16 KB transfer window on the host slows the download enough for about 1 s to leave
            // only part of the 4 MiB (4,194,304-byte) file.
            Config(hostRoot, "TransferWindowKB = 16");
            const int size = 4 * 1024 * 1024;
            var sent = RandomMp4(Path.Combine(hostRoot, "Cinema", "big.mp4"), size);
            var clientRoot = Game.NewRoot();
            using var host = Host(hostRoot, port);
            host.Do("terminal cinema play 1");

            long kept;
            using (var first = Join(clientRoot, port))
            {
                WaitFor(first, "TIP Cinema: The host is playing \"big.mp4\"", 5);
                first.Do("terminal cinema accept");
                first.Do("wait 1");
                // Killing the first client cuts the download mid-way. The .part length is read
                // after the process is gone.
                first.Kill();
                kept = new FileInfo(Received(clientRoot, "big.mp4.part")).Length;
            }
            // The kept part must be at least one byte and less than the whole file, with no
            // finished copy.
            Assert.InRange(kept, 1, size - 1);
            Assert.False(File.Exists(Received(clientRoot, "big.mp4")));

            using var again = Join(clientRoot, port);
            WaitFor(again, "TIP Cinema: The host is playing \"big.mp4\"", 5);
            again.Do("terminal cinema accept");
            WaitFor(again, "\"big.mp4\" received", 30);
            // The second client logs that it resumes at exactly the kept length, and the finished
            // file still matches byte for byte.
            Assert.Contains($"Downloading big.mp4 from host (starting at {kept} bytes)", again.Log);
            Assert.Equal(sent, File.ReadAllBytes(Received(clientRoot, "big.mp4")));
        }

        [Fact]
        public void ClientRefusesAFileOverItsLimitAndOneThatIsNoVideo()
        {
            int port = Game.FreePort();
            var hostRoot = Game.NewRoot();
            // big.mp4 is made 1536 × 1024 = 1,572,864 bytes, above the client's 1 MB limit.
            // fake.mp4 is 40,000 bytes of plain text, well under it.
            Media.Mp4(Path.Combine(hostRoot, "Cinema", "big.mp4"), 600, 1536 * 1024);
            File.WriteAllText(Path.Combine(hostRoot, "Cinema", "fake.mp4"), string.Concat(Enumerable.Repeat("not a video at all. ", 2000)));
            var clientRoot = Game.NewRoot();
            Config(clientRoot, "MaxReceiveMB = 1");
            using var host = Host(hostRoot, port);
            host.Do("terminal cinema play big");
            using var client = Join(clientRoot, port);

            WaitFor(client, "TIP Cinema: The host is playing \"big.mp4\"", 5);
            // The oversized file is refused when accepted, before any bytes are written, so
            // neither the file nor a .part appears.
            Assert.Contains("bigger than your limit (1 MB", client.Text("terminal cinema accept"));
            client.Do("wait 1");
            Assert.False(File.Exists(Received(clientRoot, "big.mp4")) || File.Exists(Received(clientRoot, "big.mp4.part")));

            host.Do("terminal cinema play fake");
            WaitFor(client, "TIP Cinema: The host is playing \"fake.mp4\"", 5);
            // The fake file passes the size check and starts downloading, and is refused only once
            // its content is found not to be a video.
            Assert.Contains("Downloading \"fake.mp4\"", client.Text("terminal cinema accept"));
            WaitFor(client, "Refused \"fake.mp4\" from the host: it isn't a video file", 5);
            client.Do("wait 0.1"); // the tip prints before the .part is deleted, in the same frame
            Assert.False(File.Exists(Received(clientRoot, "fake.mp4")) || File.Exists(Received(clientRoot, "fake.mp4.part")));
        }

        [Fact]
        public void NothingArrivesWhenTheHostDoesNotShare()
        {
            int port = Game.FreePort();
            var hostRoot = Root("a.mp4");
            // With ShareVideos off on the host, the client can still accept, but after 1.5 s it
            // has no file, at most an empty .part, and nothing playing.
            Config(hostRoot, "ShareVideos = false");
            var clientRoot = Game.NewRoot();
            using var host = Host(hostRoot, port);
            host.Do("terminal cinema play 1");
            using var client = Join(clientRoot, port);

            WaitFor(client, "TIP Cinema: The host is playing \"a.mp4\"", 5);
            client.Do("terminal cinema accept");
            client.Do("wait 1.5");
            Assert.False(File.Exists(Received(clientRoot, "a.mp4")));
            var part = new FileInfo(Received(clientRoot, "a.mp4.part"));
            Assert.True(!part.Exists || part.Length == 0);
            Assert.DoesNotContain(" playing ", client.Video(1));
        }

        // ---------- rules ----------

        [Fact]
        public void CatalogTakesOnlyPlainVideoFileNames()
        {
            // The upper-case extension is accepted, so the extension check ignores case. Each
            // refused name is passed as the assert message, so a failure shows which one got
            // through.
            Assert.True(CinemaTransfer.IsVideoName("Film.WEBM"));
            // One name for each way a name is refused: blank, too long, a path, hidden, "..", a bad
            // character, a drive colon, not a video extension.
            foreach (var name in new[] { "  ", new string('x', 197) + ".mp4", "dir/film.mp4", ".film.mp4", "a..b.mp4", "film\0.mp4", "C:film.mp4", "film.txt" })
                Assert.False(CinemaTransfer.IsVideoName(name), name);
        }
    }
}

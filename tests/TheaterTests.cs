using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace CinemaMod.Tests
{
    // Jobs 5 to 10: the Theater moon's cinema, hosted with nobody joined.
    public class TheaterTests
    {
        static int Count(Game game, string name)
        {
            var last = game.Do("find " + name).Last(l => l.EndsWith(" found"));
            return int.Parse(last.Split(' ')[0], CultureInfo.InvariantCulture);
        }

        /// <summary>The position of the first object of that name, as x, y, z.</summary>
        static double[] Position(Game game, string name)
        {
            var line = game.Do("find " + name).First(l => l.StartsWith(name + " at ("));
            var inside = line[(line.IndexOf('(') + 1)..line.IndexOf(')')];
            return inside.Split(',').Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
        }

        static double Distance(double[] a, double[] b) => Math.Sqrt(a.Zip(b, (x, y) => (x - y) * (x - y)).Sum());

        static double VolumeOf(string videoLine) =>
            double.Parse(videoLine.Split(' ').First(p => p.StartsWith("volume="))[7..], CultureInfo.InvariantCulture);

        static int Lit(string findAnswer, string intensity) => findAnswer.Split('\n').Count(l => l.EndsWith(" light " + intensity));

        static string Colour(Game game, string name) => game.Do("find " + name).First(l => l.StartsWith(name + " at ("));

        /// <summary>A game whose Cinema folder holds the videos from the start (the menu's list is
        /// read at most every 3 s).</summary>
        static Game WithVideos(params string[] files)
        {
            var root = Game.NewRoot();
            foreach (var f in files) Media.Mp4(Path.Combine(root, "Cinema", f));
            return new Game(root);
        }

        static void OpenHall2Menu(Game game)
        {
            Assert.Equal("ok", game.Do("goto H1Desk").Last());
            Assert.Equal("ok", game.Do("interact Hall 2 controls").Last());
        }

        // Job 5: the ground, night sky and building go up on landing; the screens move onto their
        // anchors; leaving brings the player back, tears it all down and pauses the halls.
        [Fact]
        public void LandingRaisesTheCinemaAndLeavingTakesItDown()
        {
            using var game = WithVideos("a.mp4", "b.mp4");
            var inShip = Position(game, "CinemaScreen2");
            game.Land();

            var log = game.Log;
            Assert.Contains("Theater terrain built", log);
            Assert.Contains("Theater night sky built", log);
            Assert.Contains("Theater built on the ground", log);
            Assert.Equal(1, Count(game, "H0Desk"));
            for (int n = 1; n <= 4; n++)
                Assert.Equal(Position(game, "ScreenAnchor" + n), Position(game, "CinemaScreen" + n));
            Assert.True(Distance(Position(game, "CinemaScreen2"), inShip) > 50);
            Assert.Contains("Walk out of the door and look for the yellow sign", game.Text("terminal cinema enter"));

            // Hall 1 is the ship's screen too; hall 2 plays from its desk, where the player stays.
            game.Do("terminal cinema play a.mp4");
            OpenHall2Menu(game);
            game.Do("click b.mp4");
            Assert.Contains("file=b.mp4 playing", game.Video(2));

            Leave(game);
            Assert.Equal(0, Count(game, "H0Desk"));
            Assert.Equal(0, Count(game, "CinemaTerrain"));
            Assert.Equal(0, Count(game, "CinemaNightSky"));
            var player = Position(game, "Player0");
            Assert.True(Math.Abs(player[0]) < 3 && Math.Abs(player[2]) < 7, "player not back in the ship: " + string.Join(",", player));
            Assert.Contains("file=b.mp4 paused", game.Video(2));
            Assert.Contains("file=a.mp4 playing", game.Video(1));   // the ship's screen plays on
            Assert.Equal(inShip, Position(game, "CinemaScreen2"));
            Assert.DoesNotContain("HALL 2", game.Text("screen"));   // the hall menu closed with the building

            // The hall itself was paused, not just its player: back on the moon it still is.
            LandAgain(game);
            OpenHall2Menu(game);
            Assert.Contains("Paused: b.mp4", game.Text("screen"));
        }

        // Job 6: the hall menu drives its own hall; a hall you leave goes quiet, then pauses.
        [Fact]
        public void HallMenuPlaysAndSteersItsOwnHall()
        {
            using var game = WithVideos("a.mp4", "b.mp4", "c.mp4");
            game.Land();
            OpenHall2Menu(game);
            var menu = game.Text("screen");
            Assert.Contains("gui Label CINEMA  -  HALL 2", menu);
            foreach (var f in new[] { "a.mp4", "b.mp4", "c.mp4" }) Assert.Contains("gui Button " + f, menu);

            game.Do("click b.mp4");
            Assert.Contains("file=b.mp4 playing", game.Video(2));
            Assert.Contains("file=- ", game.Video(1));
            game.Do("click Pause");
            Assert.Contains("file=b.mp4 paused", game.Video(2));
            game.Do("click Play");
            Assert.Contains("file=b.mp4 playing", game.Video(2));
            game.Do("click +30s");
            Assert.InRange(Game.TimeOf(game.Video(2)), 30, 35);
            game.Do("type Go to: 1:00");
            game.Do("click Go");
            Assert.InRange(Game.TimeOf(game.Video(2)), 60, 62);
            game.Do("type Go to:");
            game.Do("click Go");
            Assert.InRange(Game.TimeOf(game.Video(2)), 60, 63);
            game.Do("click Next");
            Assert.Contains("file=c.mp4 playing", game.Video(2));
            game.Do("click Prev");
            Assert.Contains("file=b.mp4 playing", game.Video(2));
            game.Do("click Stop");
            Assert.Contains("Nothing playing", game.Text("screen"));
            Assert.Contains(" paused ", game.Video(2));

            game.Do("click a.mp4");
            game.Do("slide Your volume 0.5");
            game.Do("wait 0.3");
            Assert.Contains("volume=0.50", game.Video(2));
            game.Do("press escape");
            Assert.DoesNotContain("HALL 2", game.Text("screen"));
            game.Do("press e");
            Assert.Contains("HALL 2", game.Text("screen"));
            game.Do("press escape");

            game.Do("goto H0Desk");
            game.Do("wait 0.5");
            var quiet = game.Video(2);
            Assert.Contains("file=a.mp4 playing", quiet);
            Assert.Contains("volume=0.00", quiet);
            game.Do("wait 1.8");
            Assert.Contains("file=a.mp4 paused", game.Video(2));
        }

        // LocalHall: a hall is heard only from inside it. The partition line, the lobby (even in a
        // hall's width) and upstairs over hall 2 are not in halls 1 and 2.
        [Fact]
        public void OnlyTheHallYouStandInIsHeard()
        {
            using var game = new Game();
            game.Land();
            game.Do("goto Partition1");
            game.Do("wait 0.5");
            for (int n = 1; n <= 4; n++) Assert.Contains("volume=0.00", game.Video(n));
            game.Do("goto GlassesTableTop");
            game.Do("wait 0.5");
            Assert.Contains("volume=0.00", game.Video(1));
            game.Do("goto H3Desk");
            game.Do("wait 0.5");
            Assert.Contains("volume=0.00", game.Video(2));
            Assert.True(VolumeOf(game.Video(4)) > 0.5, game.Video(4));
            game.Do("goto H0Desk");
            game.Do("wait 0.5");
            Assert.True(VolumeOf(game.Video(1)) > 0.5, game.Video(1));
        }

        // Job 7: Dark / Full / the slider dim and restore that hall only; lamps keep their 15 %
        // floor, and no level goes under 2 %.
        [Fact]
        public void HallLightsDimOnlyTheirHall()
        {
            using var game = new Game();
            game.Land();
            OpenHall2Menu(game);
            game.Do("click Dark");
            game.Do("wait 0.3");
            var lights = game.Text("find Light");
            Assert.Equal(1, Lit(lights, "13.0"));      // 650 lm at 2 %
            Assert.Equal(1, Lit(lights, "9.0"));       // 450 lm at 2 %
            Assert.Equal(3, Lit(lights, "650.0"));
            Assert.Equal(3, Lit(lights, "450.0"));
            Assert.Equal(6, Lit(lights, "700.0"));     // the lobby's
            Assert.Contains("colour RGBA(0.006, 0.001, 0.001, 1.000)", Colour(game, "H1Panel1"));
            Assert.Contains("colour RGBA(0.150, 0.128, 0.083, 1.000)", Colour(game, "H1Lamp10"));
            Assert.Contains("colour RGBA(0.280, 0.040, 0.060, 1.000)", Colour(game, "H0Panel1"));
            Assert.Contains("colour RGBA(0.420, 0.100, 0.120, 1.000)", Colour(game, "HallWall1"));

            game.Do("click Full");
            game.Do("wait 0.3");
            Assert.Equal(4, Lit(game.Text("find Light"), "650.0"));
            Assert.Contains("colour RGBA(0.280, 0.040, 0.060, 1.000)", Colour(game, "H1Panel1"));

            game.Do("slide Lights 0");
            game.Do("wait 0.3");
            Assert.Contains("gui Label Lights: 2%", game.Text("screen"));
            Assert.Equal(1, Lit(game.Text("find Light"), "13.0"));
        }

        // Job 8: the table's trigger, E by the table, the menu button and the terminal toggle the
        // glasses; they sit on the head and tint the view. E away from the table does nothing.
        [Fact]
        public void GlassesToggleFromTableKeyMenuAndTerminal()
        {
            using var game = new Game();
            game.Land();
            game.Do("goto GlassesTableTop");
            Assert.Equal("ok", game.Do("interact Wear 3D glasses").Last());
            var head = Position(game, "Player0");
            head[1] += 1.6;
            Assert.True(Distance(Position(game, "3DGlasses"), head) < 0.3);
            var screen = game.Text("screen");
            Assert.Contains("gui Texture (x:0, y:0, width:960, height:1080) RGBA(1.000, 0.000, 0.000, 0.100)", screen);
            Assert.Contains("RGBA(0.000, 0.800, 1.000, 0.100)", screen);

            Assert.Equal("ok", game.Do("interact Take off 3D glasses").Last());
            Assert.Equal(0, Count(game, "3DGlasses"));
            Assert.DoesNotContain("gui Texture", game.Text("screen"));
            game.Do("press e");
            Assert.Equal(1, Count(game, "3DGlasses"));
            game.Do("goto LobbyPillar0");
            game.Do("press e");
            Assert.Equal(1, Count(game, "3DGlasses"));

            game.Do("goto H0Desk");
            game.Do("interact Hall 1 controls");
            Assert.Equal("ok", game.Do("click Take off 3D glasses").Last());
            Assert.Equal(0, Count(game, "3DGlasses"));
            game.Do("press escape");
            Assert.Contains("3D glasses toggled.", game.Text("terminal cinema glasses"));
            Assert.Equal(1, Count(game, "3DGlasses"));
        }

        // Job 9: the stand hands out buckets (0.5 s apart, 12 at most: an idle one makes room for
        // the 13th, never the held one); a throw gives five kernels that are gone after 4 s.
        [Fact]
        public void PopcornBucketsKernelsAndTheTwelveBucketCap()
        {
            const string bucket = "PopcornBucket(Clone)";
            using var game = new Game();
            game.Land();
            game.Do("goto PopcornCounter");
            // Both presses go in one write, so the game takes them well inside the 0.5 s gap.
            Assert.Contains("TIP Popcorn: A popcorn bucket is on the counter", game.Text("interact Get popcorn\ninteract Get popcorn"));
            game.Until(l => l == "ok");
            Assert.Equal(1, Count(game, bucket));
            Assert.Contains("holding Popcorn", game.Text("grab"));
            game.Do("use");
            Assert.Equal(5, Count(game, "Popcorn"));

            for (int i = 0; i < 11; i++)
            {
                game.Do("wait 0.55");
                game.Do("interact Get popcorn");
            }
            Assert.Equal(12, Count(game, bucket));
            Assert.Equal(0, Count(game, "Popcorn"));   // over 6 s after the throw
            game.Do("wait 0.55");
            game.Do("interact Get popcorn");
            Assert.Equal(12, Count(game, bucket));
            Assert.Equal("ok", game.Do("use").Last());  // still holding the first bucket
        }

        // Job 10 and the poster key: pictures in Cinema/Posters hang, broken ones count as failed;
        // the same set on the next landing is kept, a changed one is loaded again, in name order
        // and at most 64.
        [Fact]
        public void PostersHangAndReloadOnlyWhenTheSetChanges()
        {
            var root = Game.NewRoot();
            var posters = Path.Combine(root, "Cinema", "Posters");
            Media.Png(Path.Combine(posters, "a.png"), 200, 300);
            Media.Png(Path.Combine(posters, "b.png"), 300, 200);
            File.WriteAllText(Path.Combine(posters, "broken.png"), "not a picture");
            using var game = new Game(root);
            game.Land();
            var report = game.Text("terminal cinema posters");
            Assert.Contains("2 poster(s) loaded, 1 failed.", report);
            Assert.Contains("Searched: " + posters, report);
            int hung = Count(game, "PosterImage");
            Assert.True(hung > 0);

            Leave(game);
            LandAgain(game);
            Assert.Single(Regex.Matches(game.Log, "Posters: "));
            Assert.Equal(hung, Count(game, "PosterImage"));

            Leave(game);
            foreach (var f in Directory.GetFiles(posters)) File.Delete(f);
            for (int i = 0; i < 64; i++)
            {
                Media.Png(Path.Combine(posters, $"p{i:00}.png"), 100, 140);
                // Made among the others, so only the name puts it last.
                if (i == 30) File.WriteAllText(Path.Combine(posters, "zz.png"), "not a picture");
            }
            LandAgain(game);
            report = game.Text("terminal cinema posters");
            Assert.Contains("64 poster(s) loaded.", report);
            Assert.DoesNotContain("failed", report);
        }

        /// <summary>Takes off; the ship is back in orbit 2 s later, the moon's ground gone.</summary>
        static void Leave(Game game)
        {
            Assert.Equal("ok", game.Do("leave").Last());
            game.Do("wait 2.2");
        }

        /// <summary>Lands on Theater again; the cinema stands within a frame of the lever.</summary>
        static void LandAgain(Game game)
        {
            game.Do("terminal route theater");
            game.Do("terminal confirm");
            Assert.Equal("ok", game.Do("land").Last());
            game.Do("wait 0.3");
        }
    }
}

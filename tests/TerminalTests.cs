/*
 * The tests start the example host as its own process through Game, type terminal, wait, find and
 * screen commands into it, and check the answers and the reported video lines. Each process test
 * gets a fresh temporary root whose Cinema folder holds only the videos it wrote, and the using
 * scope ends the host. TheaterGoesIntoTheMoonsListOnceAfterTheLastMoon and
 * UnreadableTimesAreRefused run without a host and call CinemaMoon.RegisterTerminal and
 * TerminalPatch.TryParseTime directly. The Harness assembly attribute turns off test
 * parallelization, so the tests run one at a time.
 */
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace CinemaMod.Tests
{
    // Jobs 2-4: the ship's screen, its placement and the Theater moon, driven from the terminal;
    // then the rules they rest on: parsing numbers, names and times, the seek arithmetic,
    // next/prev round the list, and the Theater line in the moons list.
    public class TerminalTests
    {
        // A port of its own, so a host started elsewhere on this machine can't take it; a host that
        // could not start fails here.
        static Game Start(string root = null)
        {
            // Game adds a port only when the arguments lack "--port", so passing it here means the
            // host gets exactly one.
            var game = new Game(root, "--port", Game.FreePort().ToString());
            // Ready is the first line that starts with "ready" or "error", so a failed start shows
            // the host's error text in the failed assertion.
            Assert.Equal("ready: host", game.Ready);
            return game;
        }

        /// <summary>
        /// Each name becomes a small MP4 with a 600 s length before the host starts, and the list
        /// numbers them from 1 in this order.
        /// </summary>
        static Game WithVideos(params string[] names)
        {
            var root = Game.NewRoot();
            foreach (var name in names) Media.Mp4(Path.Combine(root, "Cinema", name));
            return Start(root);
        }

        [Fact]
        public void ShipScreenFollowsTheCinemaCommands()
        {
            using var game = WithVideos("alpha.mp4", "beta.mp4", "gamma.mp4");
            // With no argument, "cinema" answers with help that names what the screen plays.
            var help = game.Text("terminal cinema");
            Assert.Contains("The screen plays: nothing", help);
            Assert.Contains("cinema seek <+N|-N|seconds|m:ss|h:mm:ss>", help);
            Assert.Contains("1. alpha.mp4\n2. beta.mp4\n3. gamma.mp4", game.Text("terminal cinema list"));

            Assert.Contains("Playing beta.mp4.", game.Text("terminal cinema play 2"));
            game.Do("wait 1");
            var line = game.Video(1);
            Assert.Contains("file=beta.mp4 playing", line);
            // One waited second must show at least 0.8 s played, which leaves room for frame
            // timing.
            Assert.True(Game.TimeOf(line) >= 0.8, line);

            Assert.Contains("Paused.", game.Text("terminal cinema pause"));
            line = game.Video(1);
            Assert.Contains("file=beta.mp4 paused", line);
            Assert.True(Game.TimeOf(line) >= 0.8, line);
            // 1:30 is read as 90 s, and the following +10 counts from there to 100 s, shown as
            // 1:40; the hall is paused, so exact equality holds.
            Assert.Contains("Going to 1:30.", game.Text("terminal cinema seek 1:30"));
            Assert.Equal(90, Game.TimeOf(game.Video(1)));
            Assert.Contains("Going to 1:40.", game.Text("terminal cinema seek +10"));
            Assert.Equal(100, Game.TimeOf(game.Video(1)));

            // Mistakes answer and leave the screen as it was.
            var before = game.Video(1);
            // Only 3 files exist, so 9 is out of range and the answer gives the count.
            Assert.Contains("There is no video 9. Type 'cinema list' to see the 3 video(s).", game.Text("terminal cinema play 9"));
            Assert.Contains("Can't read the time \"abc\".", game.Text("terminal cinema seek abc"));
            Assert.Equal(before, game.Video(1));

            Assert.Contains("Resumed.", game.Text("terminal cinema resume"));
            Assert.Contains("file=beta.mp4 playing", game.Video(1));
            Assert.Contains("Playing gamma.mp4.", game.Text("terminal cinema next"));
            Assert.Contains("file=gamma.mp4 playing", game.Video(1));
            Assert.Contains("Playing beta.mp4.", game.Text("terminal cinema prev"));
            Assert.Contains("file=beta.mp4 playing", game.Video(1));
            Assert.Contains("Stopped.", game.Text("terminal cinema stop"));
            // Stop keeps the player, paused and rewound to 0.0.
            Assert.Contains("paused time=0.0", game.Video(1));
            Assert.Contains("The screen plays: nothing", game.Text("terminal cinema"));

            // By name: the one file whose name holds the text.
            Assert.Contains("Playing gamma.mp4.", game.Text("terminal cinema play gam"));
            Assert.Contains("file=gamma.mp4 playing", game.Video(1));
        }

        [Fact]
        public void PlacedScreenStandsInFrontOfThePlayerAndStaysThereAfterARestart()
        {
            var root = Game.NewRoot();
            string placed;
            using (var game = Start(root))
            {
                // The move happens 4 s after the command, so the 4.5 s wait covers it.
                Assert.Contains("It moves there 4 seconds later.", game.Text("terminal cinema place"));
                game.Do("wait 4.5");
                Assert.Contains("TIP Cinema: Look at the spot for the screen. Placing it in 4 seconds...", game.Seen);
                Assert.Contains("TIP Cinema: Screen placed. Saved to your config.", game.Seen);
                // The first answer line is the found object with its position.
                placed = game.Do("find CinemaScreen1")[0];
                // Auto-placed at (0, 2, -6.75) before. The local player stands at (-1, 0.2, -1) with the camera 1.6 m up looking along +z:
                // nothing to hit, so the screen stands 3 m out.
                Assert.Equal("CinemaScreen1 at (-1.00, 1.80, 2.10)", placed);
                // The position is checked as two substrings, so y may carry more digits after 1.8
                // and z is matched on its own.
                var config = game.Config;
                Assert.Contains("ScreenPosition = {\"x\":-1,\"y\":1.8", config);
                Assert.Contains("\"z\":2.1}", config);
                Assert.Contains("ScreenRotation = {\"x\":0,\"y\":0,\"z\":0}", config);
            }
            // A second host on the same root reads the saved config, so the screen must stand
            // where the first run put it without being placed again.
            using var again = Start(root);
            Assert.Equal(placed, again.Do("find CinemaScreen1")[0]);
        }

        [Fact]
        public void TheaterIsListedAndRoutedToForFreeOnlyOnConfirm()
        {
            using var game = Start();
            // Exactly one moons line may mention Theater.
            Assert.Equal(new[] { "* Theater [Cinema safe]" }, game.Do("terminal moons").Where(l => l.Contains("Theater")));

            var info = game.Text("terminal info theater");
            Assert.StartsWith("00 Theater\n", info);
            Assert.Contains("nothing on it but a cinema", info);

            var ask = game.Text("terminal route theater");
            Assert.Contains("The cost to route to 00 Theater is $0.", ask);
            Assert.Contains("Please CONFIRM or DENY.", ask);
            // After deny no route is set, so landing goes to 41 Experimentation, and leave with a
            // 2.2 s wait puts the ship back in orbit before routing again.
            Assert.Contains("You have cancelled the order.", game.Text("terminal deny"));
            Assert.Contains("landing on 41 Experimentation", game.Do("land"));
            game.Do("leave");
            game.Do("wait 2.2");

            game.Do("terminal route theater");
            var confirm = game.Text("terminal confirm");
            Assert.Contains("Routing autopilot to 00 Theater.\nYour new balance is $60.", confirm);
            Assert.Contains("landing on 00 Theater", game.Do("land"));
        }

        // The moons list of a game without moons; each StartOfRound.Start registers the terminal again.
        [Fact]
        public void TheaterGoesIntoTheMoonsListOnceAfterTheLastMoon()
        {
            // There is no host process here, and ??= keeps statics that an earlier in-process test
            // already set.
            Plugin.Log ??= new ManualLogSource("CinemaMod");
            CinemaMoon.Level ??= ScriptableObject.CreateInstance<SelectableLevel>();
            // A "moons" keyword whose result text is an empty moons list.
            var moons = ScriptableObject.CreateInstance<TerminalKeyword>();
            moons.word = "moons";
            moons.specialKeywordResult = ScriptableObject.CreateInstance<TerminalNode>();
            moons.specialKeywordResult.displayText = "No moons.\n";
            var terminal = new GameObject("Terminal").AddComponent<Terminal>();
            terminal.terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
            terminal.terminalNodes.allKeywords = new[] { moons };
            CinemaMoon.RegisterTerminal(terminal);
            // The second call stands for a second StartOfRound.Start, and the expected text "No
            // moons.\n" plus "\n* Theater [Cinema safe]\n\n" holds the Theater line only once.
            CinemaMoon.RegisterTerminal(terminal);
            Assert.Equal("No moons.\n\n* Theater [Cinema safe]\n\n", moons.specialKeywordResult.displayText);
        }

        /// <summary>
        /// The theory runs once per InlineData, and only the false result is checked; both out
        /// values are dropped.
        /// </summary>
        [Theory]
        [InlineData("1:60")]     // seconds after a colon stay under 60
        [InlineData("1:2:3:4")]  // at most h:mm:ss
        public void UnreadableTimesAreRefused(string text) =>
            Assert.False(TerminalPatch.TryParseTime(text, out _, out _));

        [Fact]
        public void SignedSeekCountsFromWhereThePlayingHallIsAndNeverGoesBelowZero()
        {
            using var game = WithVideos("alpha.mp4");
            game.Do("terminal cinema play 1");
            game.Do("wait 1");
            game.Do("terminal cinema seek +10");
            // About 1 s played plus 10 gives about 11, and the range allows for timing.
            Assert.InRange(Game.TimeOf(game.Video(1)), 10.9, 13);
            // -9999 from about 11 s would be negative, so the seek stops at 0:00.
            Assert.Contains("Going to 0:00.", game.Text("terminal cinema seek -9999"));
            Assert.InRange(Game.TimeOf(game.Video(1)), 0, 0.5);
        }

        [Fact]
        public void NextAndPrevWrapRoundTheList()
        {
            using var game = WithVideos("alpha.mp4", "beta.mp4", "gamma.mp4");
            // Nothing playing: prev starts at the last, next at the first.
            Assert.Contains("Playing gamma.mp4.", game.Text("terminal cinema prev"));
            // From the last, next goes to the first; from the first, prev to the last.
            Assert.Contains("Playing alpha.mp4.", game.Text("terminal cinema next"));
            Assert.Contains("Playing gamma.mp4.", game.Text("terminal cinema prev"));
            // After stop nothing counts as playing, so next starts from the first file again.
            game.Do("terminal cinema stop");
            Assert.Contains("Playing alpha.mp4.", game.Text("terminal cinema next"));
            Assert.Contains("file=alpha.mp4 playing", game.Video(1));
        }

        [Fact]
        public void NamesPlayOnlyWhenTheyPickOneFile()
        {
            using var game = WithVideos("Alien.mp4", "Aliens.mp4", "Zebra.mp4");
            // "lien" is in Alien.mp4 and Aliens.mp4 but not Zebra.mp4, giving 2 matches and no
            // play.
            Assert.Contains("\"lien\" fits 2 videos. Type more of the name, or its number from 'cinema list'.", game.Text("terminal cinema play lien"));
            Assert.Contains("No video called \"nope\".", game.Text("terminal cinema play nope"));
            // file=- shows that neither refused name started a video.
            Assert.Contains("CinemaScreen1 file=- ", game.Video(1));
            // The name without its extension wins over the two names that hold it.
            Assert.Contains("Playing Alien.mp4.", game.Text("terminal cinema play alien"));
            Assert.Contains("file=Alien.mp4 playing", game.Video(1));
        }
    }
}

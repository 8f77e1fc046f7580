/*
 * Starts a single game with only a fresh root path, so it runs as host. The test then checks the
 * startup log for the three registrations and no errors. It also checks that the written config
 * holds every setting key with the sharing defaults, and that the missing Cinema folder gets
 * created.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace CinemaMod.Tests
{
    // Job 1: the host starts; the config holds every setting; the registrations are logged.
    public class StartTests
    {
        [Fact]
        public void HostStartsWithEverySettingAndTheRegistrationsLogged()
        {
            // A root without the Cinema folder: the plugin makes it.
            using var game = new Game(Path.Combine(Path.GetTempPath(), "cinema-test-" + Path.GetRandomFileName()));
            Assert.Equal("ready: host", game.Ready);
            var log = game.Log;
            Assert.Contains("Popcorn bucket item registered", log);
            Assert.Contains("Theater moon added as level", log);
            Assert.Contains("Theater moon added to the terminal", log);
            Assert.DoesNotContain("[Error", log);
            var config = game.Config;
            // Each key must begin a line as "Key = ", so a key's name appearing inside another
            // line doesn't count.
            foreach (var key in new[] { "GlassesOffset", "GlassesScale", "GlassesTint", "ShareVideos", "TransferWindowKB", "ReceiveVideos",
                         "MaxReceiveMB", "AllowLinks", "AutoDownloadYtDlp", "LinkMaxHeight", "Volume", "AudioRange", "ScreenWidth",
                         "ScreenPosition", "ScreenRotation", "ShipScreen", "MaterialMode", "TheaterScreenWidth", "TheaterExposure",
                         "NightSky", "NightBrightness" })
                Assert.Contains("\n" + key + " = ", config);
            Assert.Contains("[Sharing]", config);
            // These two lines pin the defaults: a 500 MB receive limit and receiving turned off.
            Assert.Contains("MaxReceiveMB = 500", config);
            Assert.Contains("ReceiveVideos = false", config);
            Assert.True(Directory.Exists(game.Cinema));
        }
    }
}

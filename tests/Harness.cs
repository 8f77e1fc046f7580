// Test helpers: an example host started the way the README does, driven through its commands,
// and the small files the tests play (MP4 heads, PNG pictures).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CinemaMod.Tests
{
    public sealed class Game : IDisposable
    {
        readonly Process _process;
        readonly BlockingCollection<string> _lines = new();
        public readonly List<string> Seen = new();
        public string Root { get; }
        public string Ready { get; }
        public string Cinema => Path.Combine(Root, "Cinema");
        public string Log => File.ReadAllText(Path.Combine(Root, "BepInEx", "LogOutput.log"));
        public string Config => File.ReadAllText(Path.Combine(Root, "BepInEx", "config", "example.cinemamod.cfg"));

        public static string NewRoot()
        {
            var root = Path.Combine(Path.GetTempPath(), "cinema-test-" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(Path.Combine(root, "Cinema"));
            return root;
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public Game(string root = null, params string[] args) : this(root, args, null) { }

        /// <summary>A game with a PATH of its own.</summary>
        public static Game WithPath(string path, string root = null) => new Game(root, new string[0], path);

        Game(string root, string[] args, string path)
        {
            Root = root ?? NewRoot();
            var dll = Path.Combine(AppContext.BaseDirectory, "Example.dll");
            var dotnet = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet";
            var psi = new ProcessStartInfo(dotnet) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            if (path != null) psi.Environment["PATH"] = path;
            // A game of its own gets a free port, so no two runs meet.
            if (!args.Contains("--port")) args = args.Concat(new[] { "--port", FreePort().ToString() }).ToArray();
            foreach (var a in new[] { dll, "--root", Root }.Concat(args)) psi.ArgumentList.Add(a);
            _process = Process.Start(psi);
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) _lines.Add(e.Data); };
            _process.ErrorDataReceived += (_, e) => { };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            Ready = Until(l => l.StartsWith("ready") || l.StartsWith("error"), 60).Last();
        }

        /// <summary>The lines up to the one that fits, within the time.</summary>
        public List<string> Until(Func<string, bool> fits, double seconds = 60)
        {
            var got = new List<string>();
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                if (!_lines.TryTake(out var line, 200)) continue;
                got.Add(line);
                Seen.Add(line);
                if (fits(line)) return got;
            }
            throw new TimeoutException("no fitting line in: " + string.Join(" / ", got));
        }

        /// <summary>Runs a command and returns its answer, the closing ok or error included.</summary>
        public List<string> Do(string command)
        {
            _process.StandardInput.WriteLine(command);
            return Until(l => l == "ok" || l.StartsWith("error"));
        }

        public string Text(string command) => string.Join("\n", Do(command));

        /// <summary>The screen line of a video player, e.g. "video CinemaScreen1 file=a.mp4 playing time=3.0 ...".</summary>
        public string Video(int screen) => Do("screen").First(l => l.StartsWith($"video CinemaScreen{screen} "));

        public static double TimeOf(string videoLine) =>
            double.Parse(videoLine.Split(' ').First(p => p.StartsWith("time="))[5..], System.Globalization.CultureInfo.InvariantCulture);

        public void Land()
        {
            Do("terminal route theater");
            Do("terminal confirm");
            Assert.Equal("ok", Do("land").Last());
            Do("wait 2.5");
        }

        public void Dispose()
        {
            try
            {
                _process.StandardInput.WriteLine("quit");
                if (!_process.WaitForExit(10000)) _process.Kill(true);
            }
            catch (Exception) { }
            _process.Dispose();
        }

        /// <summary>Ends the game at once, as a crash or a cut cable would.</summary>
        public void Kill()
        {
            _process.Kill(true);
            _process.WaitForExit();
        }
    }

    public static class Media
    {
        static byte[] Box(string type, byte[] body)
        {
            var b = new byte[8 + body.Length];
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder(b.Length)).CopyTo(b, 0);
            Encoding.ASCII.GetBytes(type).CopyTo(b, 4);
            body.CopyTo(b, 8);
            return b;
        }

        /// <summary>A file whose head is an MP4 ftyp box, with an mvhd box giving its length, padded to the size.</summary>
        public static string Mp4(string path, double seconds = 600, int size = 4096)
        {
            var ftyp = Box("ftyp", Encoding.ASCII.GetBytes("isom\0\0\x02\0isomiso2avc1mp41"));
            var mvhd = new byte[100];
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder(1000)).CopyTo(mvhd, 12);
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)(seconds * 1000))).CopyTo(mvhd, 16);
            var head = ftyp.Concat(Box("moov", Box("mvhd", mvhd))).ToArray();
            var data = Box("mdat", new byte[Math.Max(0, size - head.Length - 8)]);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, head.Concat(data).ToArray());
            return path;
        }

        /// <summary>A PNG head of the given size (enough for the picture's size to be read).</summary>
        public static string Png(string path, int width, int height)
        {
            var ihdr = new byte[13];
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder(width)).CopyTo(ihdr, 0);
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder(height)).CopyTo(ihdr, 4);
            ihdr[8] = 8;
            ihdr[9] = 2;
            var chunk = new byte[8 + 13 + 4];
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder(13)).CopyTo(chunk, 0);
            Encoding.ASCII.GetBytes("IHDR").CopyTo(chunk, 4);
            ihdr.CopyTo(chunk, 8);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }.Concat(chunk).ToArray());
            return path;
        }
    }
}

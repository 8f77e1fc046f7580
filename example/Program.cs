// The example host: starts the game in a folder, loads the plugin through the BepInEx loader,
// starts the network (hosting, or joining with --join), builds the ship's scene and starts the
// round, then runs frames and turns each command on standard input into what the player does.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.Video;
using Object = UnityEngine.Object;

/// <summary>
/// Everything in the game runs on the thread that runs Main; the only other thread reads standard
/// input and just queues its lines.
/// </summary>
static class Program
{
    /// <summary>
    /// Distance from the local player within which Interact accepts a trigger and Grab considers
    /// items.
    /// </summary>
    const float Reach = 4f;
    /// <summary>
    /// Set once by Ship.Build in Main; Frame, Run and Goto all read it, so none of them may run
    /// before Build.
    /// </summary>
    static StartOfRound _round;
    static NetworkManager _net;
    static PlayerControllerB Local => GameNetworkManager.Instance.localPlayerController;

    /// <summary>
    /// Returns 2 for bad arguments, 1 when the network can't start, and 0 after "quit" or the end
    /// of input.
    /// </summary>
    static int Main(string[] args)
    {
        string root = null, address = "127.0.0.1";
        int port = 7777;
        bool join = false;
        // Options that take a value read the next argument by advancing i; anything unknown prints
        // the usage and returns 2.
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--root": root = args[++i]; break;
                case "--join": join = true; break;
                case "--address": address = args[++i]; break;
                case "--port": port = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
                default: Console.Error.WriteLine("usage: --root DIR [--join] [--address 127.0.0.1] [--port 7777]"); return 2;
            }
        }
        if (root == null) { Console.Error.WriteLine("usage: --root DIR [--join] [--address 127.0.0.1] [--port 7777]"); return 2; }

        // The game folder is handed to the loader before the plugin is loaded from the CinemaMod
        // assembly.
        Chainloader.Initialize(root);
        Chainloader.LoadPlugins(Assembly.Load("CinemaMod"));

        // The network starts first because Ship.Build uses LocalClientId to choose the local
        // player slot.
        _net = new NetworkManager();
        if (!(join ? _net.StartClient(address, port) : _net.StartHost(address, port)))
        {
            Console.WriteLine($"error: could not {(join ? "join" : "host")} on {address}:{port}");
            return 1;
        }
        // Ship.Build writes to GameNetworkManager.Instance, so the manager is created, kept across
        // scene loads and given one frame before Build runs.
        var manager = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        Object.DontDestroyOnLoad(manager);
        EngineLoop.RunFrame();
        _round = Ship.Build(_net.LocalClientId);
        // Two frames let the new scene run before "ready" tells the driving process that it may
        // send commands.
        Frames(2);
        Console.WriteLine(join ? $"ready: client {_net.LocalClientId}" : "ready: host");

        var lines = new BlockingCollection<string>();
        // Input is read on a background thread so frames keep running while waiting. The end of
        // input queues "quit", which ends the loop and shuts the network down.
        new Thread(() =>
        {
            string line;
            while ((line = Console.In.ReadLine()) != null) lines.Add(line);
            lines.Add("quit");
        }) { IsBackground = true }.Start();

        while (true)
        {
            // Each pass runs one frame and then waits up to 15 ms for a command, so between
            // commands the game steps about every 15 ms.
            Frame();
            if (!lines.TryTake(out var line, 15)) continue;
            line = line.Trim();
            if (line.Length == 0) continue;
            if (line == "quit") break;
            // A command that throws becomes an "error:" line, and the loop goes on.
            try { Console.WriteLine(Run(line)); }
            catch (Exception e) { Console.WriteLine("error: " + e.Message); }
        }
        _net.Shutdown();
        return 0;
    }

    // One frame of the game: the host marks the slots of connected players, as the game does.
    static void Frame()
    {
        EngineLoop.RunFrame();
        // Slot i stands for client id i. Hosting as 0 with client 1 connected marks slots 0 and 1
        // and clears 2 and 3; offline, only the local slot stays set.
        for (int i = 0; i < _round.allPlayerScripts.Length; i++)
            _round.allPlayerScripts[i].isPlayerControlled = _net.IsListening ? _net.ConnectedClientsIds.Contains((ulong)i) : i == (int)Local.playerClientId;
    }

    static void Frames(int n)
    {
        // Frames(2) takes at least 30 ms; commands call it so the game reacts before they reply.
        for (int i = 0; i < n; i++) { Frame(); Thread.Sleep(15); }
    }

    static string Run(string line)
    {
        int space = line.IndexOf(' ');
        // The verb ends at the first space and is matched case-sensitively; "goto  Terminal" gives
        // the verb "goto" and the rest "Terminal".
        string verb = space < 0 ? line : line[..space], rest = space < 0 ? "" : line[(space + 1)..].Trim();
        switch (verb)
        {
            case "terminal": return Terminal(rest);
            case "land":
                return _round.StartGame() ? "landing on " + _round.currentLevel.PlanetName + "\nok" : "error: the ship isn't in orbit";
            case "leave":
                if (_round.inShipPhase || _round.shipIsLeaving) return "error: the ship isn't on a moon";
                _round.ShipLeave();
                return "taking off\nok";
            case "goto": return Goto(rest);
            case "press":
                Keyboard.Press(rest);
                Frames(1);
                return "ok";
            case "interact": return Interact(rest);
            case "click": return Click(rest);
            case "type": return Type(rest);
            case "slide": return Slide(rest);
            case "grab": return Grab();
            case "use":
                var held = Object.FindObjectsOfType<GrabbableObject>().FirstOrDefault(g => g.playerHeldBy == Local);
                if (held == null) return "error: you hold nothing";
                held.ItemActivate(true, true);
                Frames(1);
                return "ok";
            case "screen": return Screen();
            case "find": return Find(rest);
            case "wait":
                // Fractional seconds work, and frames keep running until the time is up.
                var until = DateTime.UtcNow.AddSeconds(double.Parse(rest, CultureInfo.InvariantCulture));
                while (DateTime.UtcNow < until) Frames(1);
                return "ok";
            default: return $"error: unknown command '{verb}'";
        }
    }

    static string Terminal(string sentence)
    {
        var terminal = Object.FindObjectOfType<Terminal>();
        // The terminal is opened, the sentence is parsed and its node loaded, and then the
        // terminal is closed again so each command starts with it closed. Sentences starting with
        // "cinema" are answered by TerminalPatch.Prefix.
        terminal.BeginUsingTerminal(Local);
        Frames(1);
        var text = terminal.LoadNewNode(terminal.ParsePlayerSentence(sentence));
        terminal.QuitTerminal(Local);
        Frames(1);
        return text.TrimEnd() + "\nok";
    }

    static string Goto(string name)
    {
        var target = Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == name);
        if (target == null) return $"error: no active object named {name}";
        Local.TeleportPlayer(target.position);
        // Inside means within the room's bounds on x and z, with one unit of slack on y. With
        // Ship.Build's room that is x within 3, z within 7, and y between -1 and 4.
        bool inShip = _round.shipInnerRoomBounds.bounds is var b && Mathf.Abs(target.position.x - b.center.x) < b.extents.x
            && Mathf.Abs(target.position.z - b.center.z) < b.extents.z && Mathf.Abs(target.position.y - b.center.y) < b.extents.y + 1f;
        Local.isInHangarShipRoom = Local.isInElevator = inShip;
        Frames(1);
        return $"at {Local.transform.position}\nok";
    }

    // Aims at the trigger, presses E, and the game runs the trigger's interaction.
    static string Interact(string text)
    {
        // Hover tips match by substring, ignoring case, and only the nearest match is checked
        // against Reach.
        var trigger = Object.FindObjectsOfType<InteractTrigger>()
            .Where(t => t.hoverTip.Contains(text, StringComparison.OrdinalIgnoreCase))
            .OrderBy(t => Vector3.Distance(t.transform.position, Local.transform.position)).FirstOrDefault();
        if (trigger == null) return $"error: no trigger says '{text}'";
        if (Vector3.Distance(trigger.transform.position, Local.transform.position) > Reach) return $"error: '{trigger.hoverTip}' is out of reach";
        // The trigger counts as hovered only for the key press and its frame, and is cleared after
        // Interact runs.
        Local.hoveringOverTrigger = trigger;
        Keyboard.Press("e");
        Frames(1);
        trigger.Interact(Local);
        Local.hoveringOverTrigger = null;
        Frames(1);
        return "ok";
    }

    static string Click(string text)
    {
        // The first button in the last GUI pass whose text contains the words is clicked by its
        // full text. Two frames follow so that a GUI pass sees the click.
        var button = GUI.LastPass.FirstOrDefault(i => i.Kind == "Button" && i.Text.Contains(text, StringComparison.OrdinalIgnoreCase));
        if (button == null) return $"error: no button says '{text}'";
        GUI.QueueClick(button.Text);
        Frames(2);
        return "ok";
    }

    // The n-th field or slider of its kind that comes after the label holding the text.
    static int After(string label, string kind)
    {
        var pass = GUI.LastPass;
        // Example: with Label "Name:", TextField, Label "Url:", TextField and the label "Url:", at
        // is 2 and next is 3, with one text field before it, so the result is index 1 among all
        // text fields.
        int at = pass.ToList().FindIndex(i => i.Kind == "Label" && i.Text.Contains(label, StringComparison.OrdinalIgnoreCase));
        if (at < 0) return -1;
        int next = pass.ToList().FindIndex(at, i => i.Kind == kind);
        return next < 0 ? -1 : pass.Take(next).Count(i => i.Kind == kind);
    }

    static string Type(string rest)
    {
        int colon = rest.IndexOf(':');
        if (colon < 0) return "error: type <label:> <text>";
        // The label keeps its colon: "type Name: hall one" looks for a label holding "Name:" and
        // types "hall one".
        string label = rest[..(colon + 1)], text = rest[(colon + 1)..].Trim();
        int field = After(label, "TextField");
        if (field < 0) return $"error: no field after '{label}'";
        GUI.QueueText(field, text);
        Frames(2);
        return "ok";
    }

    static string Slide(string rest)
    {
        // The value follows the last space, so "slide Screen width 8.5" finds the slider after
        // "Screen width" and sets it to 8.5.
        int space = rest.LastIndexOf(' ');
        if (space < 0 || !float.TryParse(rest[(space + 1)..], NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            return "error: slide <label> <value>";
        int slider = After(rest[..space], "Slider");
        if (slider < 0) return $"error: no slider after '{rest[..space]}'";
        GUI.QueueSlider(slider, value);
        Frames(2);
        return "ok";
    }

    static string Grab()
    {
        var item = Object.FindObjectsOfType<GrabbableObject>()
            .Where(g => g.grabbable && !g.isHeld && Vector3.Distance(g.transform.position, Local.transform.position) <= Reach)
            .OrderBy(g => Vector3.Distance(g.transform.position, Local.transform.position)).FirstOrDefault();
        if (item == null) return "error: nothing to pick up within reach";
        item.playerHeldBy = Local;
        item.isHeld = true;
        // Network ownership moves to this client only when the item has a NetworkObject.
        item.NetworkObject?.ChangeOwnership(_net.LocalClientId);
        Frames(1);
        return $"holding {item.itemProperties?.itemName ?? item.name}\nok";
    }

    static string Screen()
    {
        // Each GUI item becomes one line: rectangles and colours for textures and boxes, two
        // decimals for sliders, and the text for everything else, with line breaks shown as " | ".
        var lines = GUI.LastPass.Select(i => i.Kind switch
        {
            "Texture" or "Box" => $"gui {i.Kind} {i.Rect} {i.Color}",
            "TextField" or "Slider" => $"gui {i.Kind} {(i.Kind == "Slider" ? i.Value.ToString("0.00", CultureInfo.InvariantCulture) : i.Text)}",
            _ => $"gui {i.Kind} {i.Text.Replace("\n", " | ")}",
        }).ToList();
        foreach (var v in Object.FindObjectsOfType<VideoPlayer>().OrderBy(v => v.name))
        {
            string file = string.IsNullOrEmpty(v.url) ? "-" : v.url.StartsWith("file:") ? System.IO.Path.GetFileName(new Uri(v.url).LocalPath) : v.url;
            bool visible = v.GetComponentsInChildren<Renderer>().Any(r => r.enabled);
            // The volume is 0 when track 0 has no audio source.
            float volume = v.GetTargetAudioSource(0)?.volume ?? 0f;
            lines.Add(string.Format(CultureInfo.InvariantCulture, "video {0} file={1} {2} time={3:0.0} length={4:0.0} volume={5:0.00} visible={6}",
                v.name, file, v.isPlaying ? "playing" : "paused", v.time, v.length, volume, visible ? "yes" : "no"));
        }
        lines.Add("ok");
        return string.Join("\n", lines);
    }

    static string Find(string name)
    {
        var found = Object.FindObjectsOfType<Transform>().Where(t => t.name == name).ToList();
        var lines = found.Select(t =>
        {
            var line = $"{name} at {t.position}";
            var material = t.GetComponent<Renderer>()?.sharedMaterial;
            if (material != null) line += " colour " + material.color;
            var hd = t.GetComponent<HDAdditionalLightData>();
            var light = t.GetComponent<Light>();
            // The HDRP light data's intensity is preferred over the plain light's.
            if (hd != null || light != null) line += " light " + (hd != null ? hd.intensity : light.intensity).ToString("0.0", CultureInfo.InvariantCulture);
            return line;
        }).ToList();
        // No match still succeeds, with "0 found".
        lines.Add($"{found.Count} found");
        lines.Add("ok");
        return string.Join("\n", lines);
    }
}

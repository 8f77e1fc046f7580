/*
 * Adds a safe, enemy-free moon cloned from the level whose sceneName is CompanyBuilding, wires it
 * into the terminal, and while that moon is current raises a cinema out of cube primitives under
 * one root object, _room. RegisterLevel must run before RegisterTerminal, because the terminal
 * entries read Level. Tick, run repeatedly from outside, decides from the round state whether the
 * building should exist, then builds or tears it down. Materials, poster textures and lights are
 * tracked in static lists so DestroyRoom can free them. Per-hall light levels are kept in sync
 * through a named network message, with the host as the authority.
 */
using BepInEx;
using GameNetcodeStuff;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace CinemaMod;

// A moon with nothing on it but a cinema: a foyer with three halls behind it and a fourth hall
// upstairs. The building stands on free ground near the ship, or 300 m above the ship when no
// spot is free (then the green pad by the entrance takes you back).
internal static class CinemaMoon
{
    /// <summary>
    /// Matched with EndsWith against PlanetName ("00 Theater" ends with it) when finding an earlier
    /// registration, when filtering the moons catalogue and when checking whether the moons list
    /// text already holds the entry.
    /// </summary>
    public const string MoonName = "Theater";
    /// <summary>
    /// The terminal word the new keyword answers to; Enter also shows it uppercased in the hint for
    /// players who have not landed yet.
    /// </summary>
    public const string Keyword = "theater";
    /// <summary>
    /// Stays null until RegisterLevel either finds or creates the level; IsCurrent and
    /// RegisterTerminal both return early or report false while it is null.
    /// </summary>
    public static SelectableLevel? Level;
    /// <summary>
    /// Root of everything built for the cinema. Non-null means the building stands. Box, Poster,
    /// BuildClown, AddLight and the volume setup all parent to it through '!', so they may only run
    /// between its creation in BuildRoom and DestroyRoom.
    /// </summary>
    private static GameObject? _room;
    /// <summary>
    /// World-space landing point for EnterAfterTerminal, computed in BuildRoom from room-space (0,
    /// 2.1, -12) in the lobby, 0.5 m above the lobby floor top at CabinFloor.
    /// </summary>
    private static Vector3 _seatSpawn;
    /// <summary>
    /// World-space centre of the green pad; Tick compares the player's position against it only
    /// when the building is in the sky.
    /// </summary>
    private static Vector3 _exitPad;
    /// <summary>
    /// Set by BuildRoom; it turns off the exit pad and pad checks, and makes Enter answer with
    /// walking directions instead of teleporting.
    /// </summary>
    private static bool _onGround;       // the cinema got a free spot on the moon's ground
    /// <summary>
    /// Feeds the ramp tilt and length in BuildRoom and gives the room-space ground height at the
    /// ramp foot, CabinFloor - _rampDrop.
    /// </summary>
    private static float _rampDrop;      // how far the entrance ramp drops from the cabin floor to the ground
    /// <summary>
    /// Cleared again in Tick once the moon is left, so the next landing gets a fresh attempt.
    /// </summary>
    private static bool _terrainFailed;  // the ground building could not be raised: don't retry every frame

    // === Layout: three halls in a row behind the foyer, a fourth hall upstairs ===
    // Room space: x across the building, z from the entrance (z = -15) to the back wall (z = +15).
    private const int Halls = 4;
    /// <summary>
    /// With three ground halls side by side, HallX puts their centres at -15, 0 and +15, so each
    /// spans HW/2 = 7.5 m either side of its centre.
    /// </summary>
    private const float HW = 15f;                  // hall width (x)
    private const int GroundHalls = 3;             // halls with a door off the ground-floor foyer
    /// <summary>
    /// Equals GroundHalls × HW, so the three ground halls fill the building edge to edge: 3 × 15 =
    /// 45, walls at x = ±22.5.
    /// </summary>
    private const float BW = 45f;  // outer building width (x)
    private const float LD = 10f;  // lobby depth
    private const float HD = 20f;  // hall depth
    /// <summary>
    /// D = LD + HD (10 + 20): the lobby runs from ZE = -15 to ZW = -5 and the halls from -5 to +15,
    /// the back wall.
    /// </summary>
    private const float D = 30f;   // building depth
    private const float H = 9f;    // ceiling height
    private const float WallThickness = 0.4f;     // wall/partition thickness
    private const float CabinFloor = 1.6f;        // cabin floor top height
    private const float RampLen = 6f;
    private const float TerraceD = 6f;   // entrance terrace depth
    private const float ZE = -15f;       // entrance wall
    private const float ZW = -5f;        // hall doors: the lobby ends here
    /// <summary>
    /// Matches the upper hall's floor from BuildHall, 0.4 + HallY(3) = 0.4 + 9.5 = 9.9, and the top
    /// of the UpperHallFloor slab.
    /// </summary>
    private const float Up = 9.9f;       // upper hall floor height
    /// <summary>
    /// Up + H = 9.9 + 9 = 18.9, so the upper hall has the same ceiling height as the ground halls;
    /// the roof slab sits just above.
    /// </summary>
    private const float Top = 18.9f;     // roof height
    /// <summary>
    /// The stairs climb toward -x: from x = -3 at the lobby floor to x = -21 at the upper foyer
    /// floor, an 18 m run.
    /// </summary>
    private const float StairX0 = -3f;   // foot of the stairs
    private const float StairX1 = -21f;  // head of the stairs
    private const float StairW = 2.2f;
    // The stairwell opening in the upper foyer floor
    private const float HoleX0 = -21f;
    /// <summary>
    /// The opening spans x -21..-11 and z from ZE (-15) to HoleZ (-12.6), a 10 × 2.4 m gap;
    /// SlabWithHole, GridLines and the foyer wall skins all cut around these same bounds.
    /// </summary>
    private const float HoleX1 = -11f;
    private const float HoleZ = -12.6f;
    /// <summary>
    /// Looked up from the "Room" layer name on each build, falling back to 0 when that layer does
    /// not exist.
    /// </summary>
    private static int _roomLayer;
    /// <summary>
    /// Signature of the poster file list used last time; LoadPosters skips reloading when a new
    /// build finds the same signature.
    /// </summary>
    private static string? _posterKey;
    /// <summary>
    /// Name of the Netcode named message that carries a hall index and light level; every peer
    /// registers the same name in RegisterNet.
    /// </summary>
    private const string LightsMsg = "example.cinemamod.lights2";
    /// <summary>
    /// Lowest light level RequestLights and SetLights allow, so a hall's lights never reach zero
    /// lumen.
    /// </summary>
    public const float MinLights = 0.02f;

    /// <summary>
    /// Screen anchor per hall, indexed by hall number; filled by BuildHall, read when screens are
    /// moved in, and cleared in DestroyRoom.
    /// </summary>
    private static readonly Transform[] _anchors = new Transform[Halls];
    /// <summary>
    /// World-space points just above each control desk, filled by BuildHall; DeskKeyFallback reads
    /// them only while _room exists, because Tick returns before it otherwise.
    /// </summary>
    private static readonly Vector3[] _deskPos = new Vector3[Halls];
    private static readonly Color FacadeCream = new Color(0.93f, 0.86f, 0.72f);
    private static readonly Color NeonBlue = new Color(0.35f, 0.72f, 1f);
    /// <summary>
    /// Loaded poster images; unlike the room materials they are not in RoomAssets, so they survive
    /// DestroyRoom and are reused by the next build when the file list is unchanged.
    /// </summary>
    private static readonly List<Texture2D> PosterTextures = new();
    /// <summary>
    /// One screen material per texture index; each is also added to RoomAssets, so DestroyRoom
    /// destroys it and clears this dictionary along with it.
    /// </summary>
    private static readonly Dictionary<int, Material> PosterMats = new();
    /// <summary>
    /// Human-readable summary of the last poster load, exposed through PosterReport.
    /// </summary>
    private static string _posterReport = "Posters not loaded yet (they load when the cinema is built).";
    /// <summary>
    /// Keyed by exact Color value; M fills it and DestroyRoom clears it, because the materials it
    /// holds are destroyed with the room.
    /// </summary>
    private static Dictionary<Color, Material> _matCache = new();
    /// <summary>
    /// Every material, volume profile and profile component created for a build; DestroyRoom
    /// destroys each of them.
    /// </summary>
    private static readonly List<Object> RoomAssets = new();
    /// <summary>
    /// Hall-bound materials that ApplyAll re-tints when that hall's light level changes.
    /// </summary>
    private static readonly List<Dimmed> DimMats = new();
    /// <summary>
    /// Each hall light with its full-brightness lumen value; the intensity applied is lumen × the
    /// hall's level, so dimming never loses the original value.
    /// </summary>
    private static readonly List<(HDAdditionalLightData light, float lumen, int hall)> DimLights = new();
    /// <summary>
    /// One level per hall, all starting at 1 (full). DestroyRoom leaves them alone, so a level
    /// carries over to the next build; UnregisterNet resets them.
    /// </summary>
    private static readonly float[] LightLevels = Enumerable.Repeat(1f, Halls).ToArray();

    /// <summary>
    /// Keeps the undimmed base colour beside each material, so every level change scales from the
    /// original instead of compounding on the last tint.
    /// </summary>
    private struct Dimmed
    {
        public Material Mat;
        public Color Base;
        public float Min;
        public int Hall;
    }

    // Halls 0..2 sit side by side on the ground floor, hall 3 is upstairs in the middle.
    private static float HallX(int i) { return i >= GroundHalls ? 0f : (i - 1) * HW; }
    /// <summary>
    /// HallX gives (i - 1) × HW for ground halls, so -15, 0, +15 for halls 0..2, and 0 for the
    /// upstairs hall; HallY lifts only the upstairs hall, whose floor BuildHall then puts 0.4
    /// higher, at 9.9.
    /// </summary>
    private static float HallY(int i) { return i >= GroundHalls ? 9.5f : 0f; }

    /// <summary>
    /// Compares by reference against the registered level object, so it is false before landing
    /// anywhere and while Level is null.
    /// </summary>
    public static bool IsCurrent => Level != null && StartOfRound.Instance != null && StartOfRound.Instance.currentLevel == Level;

    // Player's position in room space
    private static bool LocalPos(out Vector3 l)
    {
        // Room space puts the entrance at z = -15 and the ground-floor level at y = 0 regardless
        // of where or how the building was rotated.
        l = default;
        var p = GameNetworkManager.Instance?.localPlayerController;
        // A dead player counts as nowhere, so LocalPlayerInRoom, LocalHall and everything built on
        // them report outside.
        if (_room == null || p == null || p.isPlayerDead) return false;
        l = _room.transform.InverseTransformPoint(p.transform.position);
        return true;
    }

    /// <summary>
    /// Bounds are the outer walls with 0.5 m slack: |x| &lt; 23, z between -15.5 and 15.5, y
    /// between -1 and 19.9. The terrace and ramp lie at z below -15.5, so a player there counts as
    /// outside.
    /// </summary>
    public static bool LocalPlayerInRoom => LocalPos(out var l) && Mathf.Abs(l.x) < BW / 2 + 0.5f && l.z > ZE - 0.5f && l.z < D / 2 + 0.5f && l.y > -1f && l.y < Top + 1f;

    /// <summary>0..Halls-1 when the local player is inside that hall, else -1.</summary>
    public static int LocalHall
    {
        get
        {
            // A player must be past the hall doors (z above ZW - 0.2 = -5.2) to be in any hall;
            // the lobby and upper foyer therefore give -1.
            if (!LocalPos(out var l) || l.z < ZW - 0.2f || l.z > D / 2 + 0.5f || l.y < -1f || l.y > Top + 1f) return -1;
            // Anything above HallY(3) + 0.1 = 9.6 m is upstairs. The upper foyer floor is at 11.1,
            // but its z is below -5.2, so it was already rejected above.
            if (l.y > HallY(GroundHalls) + 0.1f) // upstairs
                return Mathf.Abs(l.x - HallX(GroundHalls)) < HW / 2 ? GroundHalls : -1;
            // First ground hall whose centre is within HW/2: x = 7.4 gives hall 1 (|7.4 - 0| <
            // 7.5), x = 8 gives hall 2 (|8 - 15| = 7). Exactly ±7.5 matches neither neighbour,
            // giving -1.
            for (int i = 0; i < GroundHalls; i++) if (Mathf.Abs(l.x - HallX(i)) < HW / 2) return i;
            return -1;
        }
    }

    /// <summary>True while the cinema stands and the local player is not in hall <paramref name="hall"/>.</summary>
    public static bool MuteFor(int hall) => _room != null && LocalHall != hall;

    /// <summary>Adds the Theater level to the game's level list. Called from the Terminal awake patch.</summary>
    public static void RegisterLevel(StartOfRound sor)
    {
        // Reuse a level added by an earlier plugin version if one is in the list
        if (sor.levels.Any(l => l != null && l.PlanetName.EndsWith(MoonName)))
        {
            // The Any check above guarantees a match exists; the found level is reused as is, with
            // none of the settings below applied to it.
            Level = sor.levels.First(l => l.PlanetName.EndsWith(MoonName));
            return;
        }
        // The copy keeps the template's sceneName, so landing on the Theater loads that same
        // scene; only the fields set below differ.
        var template = sor.levels.FirstOrDefault(l => l != null && l.sceneName == "CompanyBuilding");
        if (template == null)
        {
            Plugin.Log.LogError("Company moon not found; Theater moon not added.");
            return;
        }
        // Instantiate on a ScriptableObject makes an independent copy, so the changes below do not
        // touch the template level.
        Level = Object.Instantiate(template);
        Level.name = "TheaterLevel";
        Level.PlanetName = "00 Theater";
        Level.riskLevel = "Safe";
        // Set to the array length before appending, so the new level's ID equals its index in
        // sor.levels. Example: 13 levels give ID 13 and index 13.
        Level.levelID = sor.levels.Length;
        Level.planetHasTime = false;
        Level.spawnEnemiesAndScrap = false;
        // Weather is the enum cast of -1, with overriding off and an empty random-weather list, so
        // no weather can be rolled for this level.
        Level.currentWeather = (LevelWeatherType)(-1);
        Level.overrideWeather = false;
        Level.randomWeathers = new RandomWeatherWithVariables[0];
        Level.Enemies = new();
        Level.OutsideEnemies = new();
        Level.DaytimeEnemies = new();
        // The chained assignment zeroes all three enemy power caps in one statement.
        Level.maxEnemyPowerCount = Level.maxOutsideEnemyPowerCount = Level.maxDaytimeEnemyPowerCount = 0;
        Level.spawnableScrap = new();
        Level.minScrap = 0;
        Level.maxScrap = 0;
        Level.LevelDescription = "POPULATION: Just you and your crew.\n" +
            "CONDITIONS: Comfortable seating, big screen.\n" +
            "FAUNA: None. No time limit.";
        // Append plus ToArray builds a new array and stores it back on sor.levels; the original
        // array object is not changed.
        sor.levels = sor.levels.Append(Level).ToArray();
        Plugin.Log.LogInfo($"Theater moon added as level {Level.levelID}");
    }

    /// <summary>Adds the moon to the terminal: the moons catalogue and list, "route theater" and "info theater".</summary>
    public static void RegisterTerminal(Terminal terminal)
    {
        // Returns silently when RegisterLevel failed or has not run yet, so registration order
        // matters.
        if (Level == null || terminal == null) return;
        var nodes = terminal.terminalNodes;
        // Shows up in the moons catalogue
        if (terminal.moonsCatalogueList != null && !terminal.moonsCatalogueList.Contains(Level))
            terminal.moonsCatalogueList = terminal.moonsCatalogueList.Where(l => l == null || !l.PlanetName.EndsWith(MoonName)).Append(Level).ToArray();
        // Runs before the keyword check, so the moons list text is patched even when the keyword
        // is already registered; AddToMoonsList guards itself against duplicates.
        AddToMoonsList(nodes);
        // The keyword being present means this terminal was already patched; returning here keeps
        // the route and info nouns from being appended twice.
        if (nodes.allKeywords.Any(k => k.word == Keyword)) return;
        var route = nodes.allKeywords.FirstOrDefault(k => k.word == "route");
        var info = nodes.allKeywords.FirstOrDefault(k => k.word == "info");
        // "ROUTE THEATER": copy the company route flow (price, confirm, deny)
        var routeNoun = route?.compatibleNouns?.FirstOrDefault(n => n.noun != null && n.noun.word == "company");
        if (route == null || routeNoun == null) { Plugin.Log.LogError("Terminal route keyword not found; Theater not added to terminal."); return; }
        var keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
        keyword.name = MoonName;
        keyword.word = Keyword;
        keyword.isVerb = false;
        // The new keyword's defaultVerb points at the route keyword.
        keyword.defaultVerb = route;
        // main node: its own copy, free
        var nodeRoute = Object.Instantiate(routeNoun.result);
        nodeRoute.name = "theaterRoute";
        nodeRoute.displayText = $"The cost to route to {Level.PlanetName} is [totalCost]. It is currently [currentPlanetTime] on this moon.\n\nPlease CONFIRM or DENY.\n\n";
        nodeRoute.itemCost = 0;
        nodeRoute.displayPlanetInfo = Level.levelID;
        nodeRoute.buyRerouteToMoon = -2; // AwaitingConfirmation
        var opts = new List<CompatibleNoun>();
        // Each template option is copied. Options whose result reroutes to a moon
        // (buyRerouteToMoon >= 0) get a cloned confirm node pointing at this level; the others
        // keep their original result nodes.
        foreach (var o in routeNoun.result.terminalOptions)
        {
            // A new CompatibleNoun, so replacing its result below does not alter the template
            // node's option array.
            var option = new CompatibleNoun(o.noun, o.result);
            if (o.result != null && o.result.buyRerouteToMoon >= 0)
            {
                var confirm = Object.Instantiate(o.result);
                confirm.name = "theaterRouteConfirm";
                // The confirm node reroutes to this level's ID with zero cost, so the route is
                // free.
                confirm.buyRerouteToMoon = Level.levelID;
                confirm.itemCost = 0;
                confirm.displayPlanetInfo = Level.levelID;
                confirm.displayText = $"Routing autopilot to {Level.PlanetName}.\nYour new balance is [playerCredits].\n\nGrab some popcorn.\n\n";
                option.result = confirm;
            }
            opts.Add(option);
        }
        nodeRoute.terminalOptions = opts.ToArray();
        // Appends the new noun to the route keyword so that "route theater" resolves to the node
        // built above.
        route.compatibleNouns = route.compatibleNouns.Append(new CompatibleNoun(keyword, nodeRoute)).ToArray();
        // "INFO THEATER"
        if (info != null)
        {
            // A fresh node, not a copy; clearPreviousText makes the info screen replace the
            // terminal's text.
            var result = ScriptableObject.CreateInstance<TerminalNode>();
            result.name = "theaterInfo";
            result.displayText = $"{Level.PlanetName}\n----------------------\n\nA quiet moon with nothing on it but a cinema. No monsters, no clock: stay as long as you like.\n\nAfter landing, walk from the ship to the cinema building next to it. Inside: a control desk for the movies and lights, 3D glasses and a popcorn corner.\n\n";
            result.clearPreviousText = true;
            info.compatibleNouns = info.compatibleNouns.Append(new CompatibleNoun(keyword, result)).ToArray();
        }
        // The keyword is added last, after its nouns are in place; the Any check near the top
        // relies on it being present to detect a patched terminal.
        nodes.allKeywords = nodes.allKeywords.Append(keyword).ToArray();
        Plugin.Log.LogInfo("Theater moon added to the terminal");
    }

    // Adds the moon to the terminal's list of moons (the "MOONS" keyword result), after the last route line.
    private static void AddToMoonsList(TerminalNodesList nodes)
    {
        // The node shown for the "moons" keyword; nothing is patched when the keyword, its result
        // or its text is missing.
        var moons = nodes.allKeywords.FirstOrDefault(k => k.word == "moons")?.specialKeywordResult;
        // Checking for MoonName in the text makes repeated calls harmless.
        if (moons == null || moons.displayText == null || moons.displayText.Contains(MoonName)) return;
        string t = moons.displayText;
        string entry = $"* {MoonName} [Cinema safe]\n";
        // Finds the last occurrence of "* " and the newline that ends that line. Example: "...*
        // Titan [...]\n\n" gets "\n* Theater [Cinema safe]\n" inserted just after that newline.
        int routeLine = t.LastIndexOf("* ");
        int nl = routeLine >= 0 ? t.IndexOf('\n', routeLine) : -1;
        // Without any "* " in the text, the entry is appended at the end after trimming trailing
        // whitespace.
        moons.displayText = nl >= 0 ? t.Insert(nl + 1, "\n" + entry) : t.TrimEnd() + "\n\n" + entry + "\n";
        Plugin.Log.LogInfo("Theater added to the moons list");
    }

    /// <summary>
    /// Drives the terrain, ambience, building lifetime and per-player input. Terrain is built once
    /// per landing, and the building follows the terrain when there is one, else the ship's landed
    /// state.
    /// </summary>
    public static void Tick()
    {
        var sor = StartOfRound.Instance;
        // Terrain is wanted only while this moon is current, the round is not in ship phase, and
        // CinemaTerrain reports the moon scene as loaded.
        bool needTerrain = IsCurrent && !sor.inShipPhase && CinemaTerrain.MoonSceneLoaded(Level);
        // The negated Build result is latched in _terrainFailed, so a failure stops further
        // attempts until the moon is left.
        if (needTerrain && !CinemaTerrain.Built && !_terrainFailed)
            _terrainFailed = !CinemaTerrain.Build(Level!); // one try per landing
        else if (!needTerrain && (CinemaTerrain.Built || _terrainFailed))
        {
            // Leaving the moon removes the terrain and clears the failure latch, so the next
            // landing tries again.
            CinemaTerrain.Destroy();
            _terrainFailed = false;
        }
        // Applied on every call while the terrain stands and the ship is landed.
        if (CinemaTerrain.Built && sor.shipHasLanded) CinemaTerrain.CorrectAfterLanding();
        CinemaTerrain.EnsureSolid();
        CinemaNight.Tick();
        CinemaTerrain.UpdateAmbience(_room != null && LocalPlayerInRoom);

        // With terrain, the building exists as long as the terrain is wanted and the ship is not
        // leaving. Without terrain, it also needs the ship landed and the round out of ship phase.
        bool want = CinemaTerrain.Built ? (needTerrain && !sor.shipIsLeaving)
                                        : (IsCurrent && sor.shipHasLanded && !sor.shipIsLeaving && !sor.inShipPhase);
        // Builds only when missing and destroys only when present, so repeated ticks with the same
        // state do nothing.
        if (want && _room == null) BuildRoom();
        else if (!want && _room != null) DestroyRoom();

        var p = GameNetworkManager.Instance?.localPlayerController;
        // Popcorn handling runs for the local player even when no building stands.
        if (p != null) CinemaPopcorn.Tick(p);
        if (_room == null) return;
        if (p == null || p.isPlayerDead) return;
        // Key fallbacks run only while the building stands and the local player is alive.
        DeskKeyFallback(p);
        CinemaGlasses.KeyFallback(p);
        if (_onGround) return; // on the ground you walk back: no exit pad
        // The pad test is a box: within 1.2 m on x and on z, and from 0.5 m below to 2 m above the
        // pad centre. Example: standing 1 m to the side on the pad returns the player; 1.5 m away
        // does not.
        var df = p.transform.position - _exitPad; // only when standing ON the exit pad, not anywhere near it
        if (Mathf.Abs(df.x) < 1.2f && Mathf.Abs(df.z) < 1.2f && df.y > -0.5f && df.y < 2f) ReturnToShip(p);
    }

    /// <summary>Sends the local player to the cinema. Returns the hint line.</summary>
    public static string Enter()
    {
        // Refuses unless the Theater level is the current one.
        if (!IsCurrent) return $"You need to land on Theater first.\n\nType ROUTE {Keyword.ToUpper()}, then pull the lever.";
        if (_room == null) return "The theater opens once the ship has landed.";
        // On the ground the player walks over, so no teleport is scheduled.
        if (_onGround) return "The cinema is a building next to the ship. Walk out of the door and look for the yellow sign!";
        var p = GameNetworkManager.Instance?.localPlayerController;
        if (p == null) return "No player.";
        // The wait runs as a coroutine hosted by the screen instance, and the teleport happens
        // only after the terminal is closed.
        CinemaScreen.Instance?.StartCoroutine(EnterAfterTerminal(p));
        return "Enjoy the show! You'll be taken to the lobby when you leave the terminal.\n\nThe green pad by the entrance takes you back to the ship.";
    }

    /// <summary>
    /// Waits for the terminal to close and 0.3 s more, then rechecks _room, because the building
    /// may have been torn down during the wait.
    /// </summary>
    private static IEnumerator EnterAfterTerminal(PlayerControllerB p)
    {
        while (p.inTerminalMenu) yield return null;
        yield return new WaitForSeconds(0.3f);
        if (_room == null) yield break;
        // A random x offset of up to ±3 m keeps several players sent together from landing on one
        // point.
        Teleport(p, _seatSpawn + new Vector3(UnityEngine.Random.Range(-3f, 3f), 0f, 0f), false);
        CinemaScreen.Tip(MoonName, "Pick a hall: each one has its own movie. Green pad by the entrance = back to ship.", false);
    }

    /// <summary>
    /// The first player spawn position is used as the point inside the ship.
    /// </summary>
    private static void ReturnToShip(PlayerControllerB p)
    {
        Teleport(p, StartOfRound.Instance.playerSpawnPositions[0].position, true); // inside the ship
    }

    private static void Teleport(PlayerControllerB p, Vector3 pos, bool inShip)
    {
        // The location flags are set to match the destination before the teleport; the player is
        // never marked as inside the factory.
        p.isInElevator = inShip;
        p.isInHangarShipRoom = inShip;
        p.isInsideFactory = false;
        p.TeleportPlayer(pos, false, 0f, false, true);
    }

    // Searches rings around the ship door for flat, empty ground big enough for the building and its ramp.
    private static bool FindGroundSpot(out Vector3 origin, out Quaternion rotation, out float rampDrop, out string where)
    {
        // These outputs are what the caller gets when no spot is found.
        origin = default;
        rotation = Quaternion.identity;
        where = "";
        // Defaults used when no spot is found: the sky building uses a ramp drop of CabinFloor.
        rampDrop = CabinFloor;
        var sor = StartOfRound.Instance;
        // The ship door spawn point is the search centre; without it, the elevator transform's
        // position is used.
        Vector3 door = sor.outsideShipSpawnPosition != null ? sor.outsideShipSpawnPosition.position : sor.elevatorTransform.position;
        Vector3 middle = sor.middleOfShipNode != null ? sor.middleOfShipNode.position : sor.elevatorTransform.position;
        // Horizontal direction from the ship's middle out through the door; if the two points
        // nearly coincide, the elevator's forward is used instead.
        Vector3 outward = Vector3.ProjectOnPlane(door - middle, Vector3.up);
        if (outward.sqrMagnitude < 0.01f) outward = sor.elevatorTransform.forward;
        outward.Normalize();
        // Starts from all layers and clears each named layer that exists, so raycasts and box
        // checks see only ground and static scenery; missing layer names return -1 and are
        // skipped.
        int mask = -1;
        foreach (string name in new[] { "Player", "PlayerRagdoll", "Enemies", "Props", "PhysicsObject", "ScanNode", "Triggers", "MapRadar", "UI", "HelmetVisor", "LineOfSight" })
        {
            int layer = LayerMask.NameToLayer(name);
            if (layer >= 0) mask &= ~(1 << layer);
        }
        var footprint = new List<Vector3>();
        for (int ix = -2; ix <= 2; ix++)
            for (int iz = -2; iz <= 2; iz++)
                footprint.Add(new Vector3(ix * BW / 4f, 0f, iz * D / 4f));
        // Angles alternate left and right of straight out, widening to directly behind the ship.
        float[] angles = { 0f, 20f, -20f, 40f, -40f, 60f, -60f, 80f, -80f, 100f, -100f, 125f, -125f, 150f, -150f, 180f };
        // Rings go from nearest to farthest and the method returns on the first success, so the
        // closest ring, and within it the smallest angle, wins.
        foreach (float dist in new[] { 25f, 31f, 38f, 46f, 56f, 68f, 82f, 100f })
        {
            foreach (float angle in angles)
            {
                // Rotates the outward direction about the vertical; the building's local +z then
                // points away from the door, so its entrance and ramp face the ship.
                Vector3 dir = Quaternion.Euler(0f, angle, 0f) * outward;
                Vector3 centre = door + dir * dist;
                Quaternion rot = Quaternion.LookRotation(dir, Vector3.up);
                // The centre must hit ground within 8 m of the door's height, or the candidate is
                // skipped before sampling the footprint.
                if (!Ground(centre, door.y, mask, out float groundY) || Mathf.Abs(groundY - door.y) > 8f) continue;
                float low = groundY, high = groundY;
                bool ok = true;
                foreach (var offset in footprint)
                {
                    // Any footprint point with no ground below rejects the candidate; otherwise
                    // the lowest and highest hits are tracked.
                    if (!Ground(centre + rot * offset, groundY, mask, out float y)) { ok = false; break; }
                    low = Mathf.Min(low, y);
                    high = Mathf.Max(high, y);
                }
                // More than 3.5 m between the lowest and highest sample rejects the spot.
                if (!ok || high - low > 3.5f) continue;
                // Room-space z -27.5 is the ramp foot: rampZ (-21.5) minus RampLen (6), the same
                // frontZ that BuildRoom uses.
                if (!Ground(centre + rot * new Vector3(0f, 0f, -27.5f), groundY, mask, out float rampFoot)) continue;
                // The cabin floor is at high + CabinFloor and the ground at the ramp foot is rampFoot, so the
                // ramp drops their difference. Example: high 10.0, rampFoot 9.5 gives 1.6 + 0.5 =
                // 2.1 m.
                float drop = CabinFloor + (high - rampFoot);
                // Drops below 0.3 m or above 3.6 m are refused, keeping the ramp between a
                // near-flat slope and atan(3.6/6), about 31°.
                if (drop < 0.3f || drop > 3.6f) continue;
                // The first box is 46.2 × 18.6 × 31.2 m, slightly larger than the building, with
                // its bottom 0.8 m above the highest ground sample. The second covers the ramp
                // area around z -24.5, so scenery blocking the approach also rejects the spot.
                var half = new Vector3(23.1f, 9.3f, 15.6f);
                if (Physics.CheckBox(new Vector3(centre.x, high + WallThickness + WallThickness + half.y, centre.z), half, rot, mask, QueryTriggerInteraction.Ignore)
                    || Physics.CheckBox(new Vector3(centre.x, rampFoot + CabinFloor, centre.z) + rot * new Vector3(0f, 0f, -24.5f), new Vector3(2.6f, 1.2f, 3f), rot, mask, QueryTriggerInteraction.Ignore))
                    continue;
                // The origin's height is the highest ground sample, so room-space y = 0 meets the
                // top of the terrain and the foundation reaches down over lower ground.
                origin = new Vector3(centre.x, high, centre.z);
                rotation = rot;
                // The drop and a direction phrase for the tip are stored: within ±30° counts as
                // straight out, 150° or more as behind, otherwise the sign of the angle picks
                // right or left.
                rampDrop = drop;
                where = Mathf.Abs(angle) <= 30f ? "straight out of the ship door"
                      : Mathf.Abs(angle) >= 150f ? "behind the ship"
                      : angle > 0f ? "to the right when you walk out of the door" : "to the left when you walk out of the door";
                Plugin.Log.LogInfo($"Theater: found a spot {dist} m from the door at angle {angle} (ground spread {high - low:0.0} m)");
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Casts 90 m down from 30 m above the reference height, so ground is found anywhere between
    /// refY + 30 and refY - 60; trigger colliders are ignored.
    /// </summary>
    private static bool Ground(Vector3 at, float refY, int mask, out float y)
    {
        y = 0f;
        if (!Physics.Raycast(new Vector3(at.x, refY + 30f, at.z), Vector3.down, out RaycastHit hit, 90f, mask, QueryTriggerInteraction.Ignore)) return false;
        y = hit.point.y;
        return true;
    }

    /// <summary>
    /// Picks a place (terrain, free ground or sky), creates the root, then builds the shell,
    /// facade, lobby, upper floor, decor and halls. Only after all halls exist are the spawn points
    /// set and the screens moved onto their anchors.
    /// </summary>
    private static void BuildRoom()
    {
        // The ship supplies the scene for the room and the base for the sky position; null is
        // tolerated.
        var ship = StartOfRound.Instance.elevatorTransform;
        Vector3 origin;
        Quaternion rotation;
        string where;
        if (CinemaTerrain.Built)
        {
            // On terrain the building sits at the spot CinemaTerrain provides, with a ramp drop of
            // CabinFloor, which puts the ground at room-space y = 0.
            _onGround = true;
            origin = CinemaTerrain.Root.TransformPoint(CinemaTerrain.BuildingLocal);
            rotation = CinemaTerrain.Root.rotation;
            _rampDrop = CabinFloor;
            where = "at the end of the road";
        }
        else _onGround = FindGroundSpot(out origin, out rotation, out _rampDrop, out where);
        // Reached when the terrain does not exist and FindGroundSpot found nothing; the building
        // then floats 300 m above the ship and only the exit pad leads back.
        if (!_onGround)
        {
            Plugin.Log.LogWarning("Theater: no free spot near the ship, building the cinema in the sky (use 'cinema enter').");
            origin = (ship != null ? ship.position : Vector3.zero) + new Vector3(0f, 300f, 0f);
            rotation = Quaternion.identity;
            _rampDrop = CabinFloor;
        }
        _room = new GameObject("CinemaTheaterRoom");
        _room.transform.SetPositionAndRotation(origin, rotation);
        // The root is moved into the same scene as the ship object.
        if (ship != null) SceneManager.MoveGameObjectToScene(_room, ship.gameObject.scene);
        // Parented with world position kept, so it sits where computed and is removed with the
        // terrain root.
        if (CinemaTerrain.Built) _room.transform.SetParent(CinemaTerrain.Root, true);
        _roomLayer = LayerMask.NameToLayer("Room");
        if (_roomLayer < 0) _roomLayer = 0;
        int layer = _roomLayer;
        // Lobby colours are not tied to a hall, so hall dimming never changes them.
        var floorMat = Lobby(new Color(0.22f, 0.2f, 0.22f));
        var wallMat = Lobby(new Color(0.42f, 0.1f, 0.12f));
        var trim = Lobby(new Color(0.75f, 0.58f, 0.25f));
        var carpet = Lobby(new Color(0.3f, 0.05f, 0.08f));
        var ceiling = Lobby(new Color(0.045f, 0.05f, 0.085f));
        var marquee = Lobby(new Color(1f, 0.78f, 0.15f));
        var dark = Lobby(new Color(0.03f, 0.03f, 0.03f));
        var wood = Lobby(new Color(0.3f, 0.18f, 0.1f));
        var exitGreen = Lobby(new Color(0.1f, 0.9f, 0.25f));

        // Centre -2.9 and height 6.2 make it span y -6.0 to 0.2 under the whole 46 × 31 m
        // footprint, filling the gap above ground that lies below the highest sample, which is up
        // to 3.5 m lower.
        Box("Foundation", new Vector3(0f, -2.9f, 0f), new Vector3(46f, CabinFloor + 4.6f, 31f), floorMat, layer);
        // The top at 0.4 is the ground-floor hall floor height used by BuildHall.
        Box("HallFloor", new Vector3(0f, 0.3f, 5f), new Vector3(BW, 0.2f, HD), carpet, layer);
        // The top at 1.6 is the cabin floor.
        Box("LobbyFloor", new Vector3(0f, 1f, -10f), new Vector3(BW, 1.2f, LD), Lobby(new Color(0.11f, 0.13f, 0.18f)), layer);
        // Spans 9.4 to 9.7 with the stairwell cut out; it is the lobby ceiling and the underside
        // of the upper foyer floor.
        SlabWithHole("Ceiling", 9.4f, 9.7f, -23f, 23f, -15.5f, 15.5f, ceiling, layer);
        // Ground-floor walls rise to 9.4, where the ceiling slab begins.
        float wallH = 9.4f;
        Box("WallLeft", new Vector3(-22.75f, wallH / 2f, 0f), new Vector3(0.5f, wallH, D), wallMat, layer);
        Box("WallRight", new Vector3(22.75f, wallH / 2f, 0f), new Vector3(0.5f, wallH, D), wallMat, layer);
        Box("WallFront", new Vector3(0f, wallH / 2f, 15.25f), new Vector3(46f, wallH, 0.5f), floorMat, layer);

        // Entrance wall with a 4 m door in the middle
        var cream = Lobby(FacadeCream);
        float sideW = 20.5f;
        Box("EntranceL", new Vector3(-2f - sideW / 2f, wallH / 2f, -15.25f), new Vector3(sideW + 0.5f, wallH, 0.5f), cream, layer);
        Box("EntranceR", new Vector3(2f + sideW / 2f, wallH / 2f, -15.25f), new Vector3(sideW + 0.5f, wallH, 0.5f), cream, layer);
        Box("EntranceTop", new Vector3(0f, (5.2f + wallH) / 2f, -15.25f), new Vector3(4f, wallH - CabinFloor - 3.6f, 0.5f), cream, layer);
        Box("EntranceStep", new Vector3(0f, 0.8f, -15.25f), new Vector3(4f, CabinFloor, 0.5f), floorMat, layer);

        // Ramp from the terrace down to the ground
        float rampAngle = Mathf.Atan2(_rampDrop, RampLen) * Mathf.Rad2Deg;
        float rampLength = Mathf.Sqrt(RampLen * RampLen + _rampDrop * _rampDrop);
        float rampZ = -21.5f;
        Box("Ramp", new Vector3(0f, CabinFloor - _rampDrop / 2f - 0.12f, rampZ - 3f), new Vector3(4.8f, 0.25f, rampLength + 0.4f), floorMat, layer, true, new Vector3(-rampAngle, 0f, 0f));
        var red = Lobby(new Color(0.62f, 0.03f, 0.05f));
        var gold = Lobby(new Color(0.95f, 0.72f, 0.2f));
        // Ground height at the ramp foot in room space (CabinFloor - drop).
        float groundY = CabinFloor - _rampDrop;
        float frontZ = rampZ - RampLen;
        Box("CarpetRamp", new Vector3(0f, CabinFloor - _rampDrop / 2f + 0.02f, rampZ - 3f), new Vector3(2.6f, 0.02f, rampLength + 0.3f), red, 0, false, new Vector3(-rampAngle, 0f, 0f));
        Box("CarpetFront", new Vector3(0f, groundY + 0.08f, frontZ - 4.5f), new Vector3(2.6f, 0.04f, 9f), red, _roomLayer);
        Box("CarpetTerrace", new Vector3(0f, 1.62f, (rampZ + ZE - 0.5f) / 2f), new Vector3(2.6f, 0.02f, TerraceD), red, 0, false);
        Box("CarpetDoor", new Vector3(0f, 1.61f, -14.8f), new Vector3(2.6f, 0.02f, 1.4f), red, 0, false);
        Box("CarpetLobby", new Vector3(0f, 1.61f, -12f), new Vector3(2.6f, 0.02f, 5f), red, 0, false);
        for (int side = -1; side <= 1; side += 2)
        {
            // Two rows of five gold posts at x = ±1.75, 2 m apart from z -28 to -36 in front of
            // the ramp foot, with a rope between each neighbouring pair.
            float sx = side * 1.75f;
            for (int i = 0; i <= 4; i++)
            {
                float sz = frontZ - 0.5f - i * 2f;
                Box("Stanchion", new Vector3(sx, groundY + 0.5f, sz), new Vector3(0.08f, 1f, 0.08f), gold, 0, false);
                Box("StanchionTop", new Vector3(sx, groundY + 1.02f, sz), new Vector3(0.14f, 0.08f, 0.14f), gold, 0, false);
                Box("StanchionFoot", new Vector3(sx, groundY + 0.04f, sz), new Vector3(0.3f, 0.06f, 0.3f), gold, 0, false);
                if (i < 4) Box("Rope", new Vector3(sx, groundY + 0.85f, sz - 1f), new Vector3(0.05f, 0.05f, 1.9f), red, 0, false);
            }
        }
        // frontZ here is the ramp's top edge (rampZ); the doorway is 3.6 m high and 4 m wide.
        BuildFacade(groundY, rampZ, 3.6f, 4f);

        // Lobby
        float lobbyZ = -10f;
        // Posts at (i - 1.5) × 11.25, that is x = -16.875, -5.625, 5.625 and 16.875, standing from
        // the lobby floor to the ceiling at z -10.
        for (int i = 0; i < 4; i++)
        {
            float px = (i - 1.5f) * 11.25f;
            if (Mathf.Abs(px) < 3f) continue;
            Box("LobbyPillar" + i, new Vector3(px, CabinFloor + (wallH - CabinFloor) / 2f, lobbyZ), new Vector3(0.8f, wallH - CabinFloor, 0.8f), trim, layer);
        }
        Box("LobbyTrimL", new Vector3(-22.47f, 2.6f, lobbyZ), new Vector3(0.06f, 0.15f, LD), trim, 0, false);
        Box("LobbyTrimR", new Vector3(22.47f, 2.6f, lobbyZ), new Vector3(0.06f, 0.15f, LD), trim, 0, false);
        // The popcorn corner builds its parts through this class's Box, passed in as a delegate,
        // so they land under _room with the same rules.
        CinemaPopcorn.BuildCorner(_room.transform, new Vector3(-20.3f, CabinFloor, -5.9f),
            (name, pos, size, mat, lay, col) => Box(name, pos, size, mat, lay, col), layer);
        var table = new Vector3(-21.6f, CabinFloor, -10.55f);
        Box("GlassesTableTop", table + new Vector3(0f, 0.85f, 0f), new Vector3(0.7f, 0.06f, 0.9f), wood, layer);
        Box("GlassesTableLeg", table + new Vector3(0f, 0.41f, 0f), new Vector3(0.12f, 0.82f, 0.12f), dark, layer);
        Box("GlassesTableFoot", table + new Vector3(0f, 0.03f, 0f), new Vector3(0.5f, 0.06f, 0.5f), dark, layer);
        CinemaGlasses.PlaceOnTable(_room.transform, table + new Vector3(0f, 0.88f, 0f), 90f);
        // Three lobby lights at hall -1, so they always shine at full lumen.
        for (int i = 0; i < 3; i++)
            AddLight(new Vector3((i - 1) * HW, wallH - 0.6f, lobbyZ), 700f, 18f, new Color(1f, 0.88f, 0.72f), -1);

        // Back wall of the lobby with a door into each ground-floor hall
        float x0 = -22.5f;
        // Walks left to right placing wall segments between the 2.6 m doors: -22.5..-16.3,
        // -13.7..-1.3, 1.3..13.7 and 16.3..22.5. x0 jumps to each door's right edge.
        for (int i = 0; i <= GroundHalls; i++)
        {
            float x1 = i < GroundHalls ? HallX(i) - 1.3f : 22.5f;
            Box("HallWall" + i, new Vector3((x0 + x1) / 2f, wallH / 2f, ZW), new Vector3(x1 - x0, wallH, WallThickness), wallMat, layer);
            if (i < GroundHalls)
            {
                float hx = HallX(i);
                // Fills y 4.8 to 9.4 above each door, leaving an opening 3.2 m high above the
                // lobby floor at 1.6.
                Box("HallDoorTop" + i, new Vector3(hx, (4.8f + wallH) / 2f, ZW), new Vector3(2.6f, wallH - CabinFloor - 3.2f, WallThickness), wallMat, layer);
                Box("HallDoorFrame" + i, new Vector3(hx, 4.9f, -5.3f), new Vector3(3f, 0.2f, 0.06f), trim, 0, false);
                Digit(i + 1, new Vector3(hx, 6.4f, -5.34f), marquee, dark);
                x0 = hx + 1.3f;
            }
        }
        // Partitions stand at the boundaries between neighbouring halls, x = -7.5 and +7.5.
        for (int i = 1; i < GroundHalls; i++)
        {
            float px = HallX(i) - HW / 2f;
            Box("Partition" + i, new Vector3(px, wallH / 2f, 5f), new Vector3(WallThickness, wallH, HD), wallMat, layer);
        }
        // Posters must be loaded before the upper floor and lobby decor, because Poster reads
        // PosterTextures through PosterMaterial.
        LoadPosters();
        BuildUpperFloor(carpet, ceiling, floorMat, wallMat, trim, marquee, dark, wood);
        BuildLobbyDecor();
        // BuildHall fills _anchors and _deskPos, which the screen move below and DeskKeyFallback
        // depend on.
        for (int hall = 0; hall < Halls; hall++) BuildHall(hall, dark, exitGreen);

        // Spawn and pad points are turned into world space only after the root is placed and
        // parented.
        _seatSpawn = _room.transform.TransformPoint(new Vector3(0f, 2.1f, -12f));
        _exitPad = _room.transform.TransformPoint(new Vector3(0f, CabinFloor, -13.8f));
        if (!_onGround)
            Box("ExitPad", new Vector3(0f, 1.63f, -13.8f), new Vector3(2f, 0.06f, 2f), exitGreen, 0, false);
        // Added last among the geometry steps; it also adds its profile to RoomAssets for cleanup.
        AddInteriorVolume();
        // Each hall's screen object, when it exists, is moved onto that hall's anchor at the
        // configured width.
        for (int i = 0; i < Halls; i++)
        {
            var screen = CinemaScreen.Get(i);
            if (screen != null) screen.MoveTo(_anchors[i], ScreenWidth);
        }
        // On the ground the walking hint is shown after a 4 s delay, run on the screen instance
        // when there is one.
        Plugin.Log.LogInfo("Theater built" + (_onGround ? " on the ground" : " in the sky"));
        if (_onGround)
            CinemaScreen.Instance?.StartCoroutine(TipLater(CinemaTerrain.Built
                ? "Follow the road from the ship to the cinema!"
                : "The cinema is " + where + ". Look for the big lit sign over the door!"));
    }

    // Front of the building: terrace with plaza lines, benches, tiled front, glass doors, a curved neon
    // canopy and the big CINEMA sign.
    private static void BuildFacade(float groundY, float frontZ, float doorH, float gap)
    {
        // fz is the outer face of the entrance wall (-15.5); hw = 11 is half the terrace width.
        float fz = -15.5f;
        var cream = Lobby(FacadeCream);
        var white = Lobby(new Color(0.98f, 0.93f, 0.82f));
        var tile = Lobby(new Color(0.42f, 0.06f, 0.09f));
        var grout = Lobby(new Color(0.26f, 0.03f, 0.05f));
        var terracotta = Lobby(new Color(0.86f, 0.5f, 0.27f));
        var plazaLine = Lobby(new Color(0.97f, 0.93f, 0.85f));
        var neonRed = Lobby(new Color(1f, 0.12f, 0.08f));
        var neonOrange = Lobby(new Color(1f, 0.48f, 0.12f));
        var neonYellow = Lobby(new Color(1f, 0.86f, 0.45f));
        var neonBlue = Lobby(NeonBlue);
        var signWhite = Lobby(new Color(1f, 1f, 0.98f));
        var bronze = Lobby(new Color(0.32f, 0.2f, 0.13f));
        var brass = Lobby(new Color(0.55f, 0.35f, 0.22f));
        var coffer = Lobby(new Color(0.36f, 0.22f, 0.14f));
        var bulb = Lobby(new Color(1f, 0.95f, 0.8f));
        var windowGlass = Lobby(new Color(0.1f, 0.08f, 0.08f));
        var doorGlass = Lobby(new Color(0.62f, 0.42f, 0.25f));
        var letterRed = Lobby(new Color(0.78f, 0.05f, 0.08f));
        var benchWood = Lobby(new Color(0.4f, 0.24f, 0.13f));
        float hw = 11f;
        // Midway between the ramp top (rampZ, -21.5) and the wall face: -18.5, so the 6 m terrace
        // spans -21.5 to -15.5.
        float plazaZ = (frontZ + fz) / 2f;
        float ly = 1.615f;
        // These three are assigned further down but captured by Tile and Sign, so each must be set
        // before the first call that reads it, which C#'s definite-assignment rules enforce.
        float canopyY, tileH, sh;

        // Draws a flat line from a to b at the terrace top: its length is the horizontal distance
        // plus the line width, and its yaw is the negated atan2 of the direction, because a
        // positive Unity yaw turns +x toward -z.
        void PlazaLine(string n, Vector3 a, Vector3 b, float w = 0.12f)
        {
            Vector3 d = b - a;
            float len = new Vector2(d.x, d.z).magnitude;
            float yaw = -Mathf.Atan2(d.z, d.x) * Mathf.Rad2Deg;
            Box(n, new Vector3((a.x + b.x) / 2f, ly, (a.z + b.z) / 2f), new Vector3(len + w, 0.01f, w), plazaLine, 0, false, new Vector3(0f, yaw, 0f));
        }
        // Covers x0..x1 from the cabin floor up to the canopy with one tile slab, then lays thin
        // grout strips every 0.4 m, horizontal from y 2 upward and vertical from x0 + 0.4.
        void Tile(string n, float x0, float x1)
        {
            float w = x1 - x0;
            float cx = (x0 + x1) / 2f;
            Box(n, new Vector3(cx, CabinFloor + tileH / 2f, fz - 0.08f), new Vector3(w, tileH, 0.16f), tile, 0, false);
            for (float y = 2f; y < canopyY - 0.05f; y += 0.4f)
                Box(n + "GroutH", new Vector3(cx, y, fz - 0.165f), new Vector3(w, 0.03f, 0.01f), grout, 0, false);
            for (float x = x0 + 0.4f; x < x1 - 0.05f; x += 0.4f)
                Box(n + "GroutV", new Vector3(x, CabinFloor + tileH / 2f, fz - 0.165f), new Vector3(0.03f, tileH, 0.01f), grout, 0, false);
        }
        // z of the canopy's front edge: it bulges out most in the middle
        float CanopyEdge(float x)
        {
            // A parabola in x: t = x/11 gives z = fz - 5.6 at the centre (-21.1) and fz - 3 at the
            // ends (-18.5).
            float t = x / hw;
            return fz - (3f + 2.6f * (1f - t * t));
        }
        // Builds a backing board, a white face, a cream base and three neon strips; every offset
        // is turned by the same yaw, so tilted side boards keep their layers in order.
        void Sign(string n, Vector3 center, float w, float yaw)
        {
            var rot = Quaternion.Euler(0f, yaw, 0f);
            var euler = new Vector3(0f, yaw, 0f);
            Box(n + "Back", center + rot * new Vector3(0f, 0f, 0.15f), new Vector3(w + 0.3f, sh + 0.5f, 0.2f), bronze, 0, false, euler);
            Box(n, center, new Vector3(w, sh, 0.2f), signWhite, 0, false, euler);
            Box(n + "Base", center + new Vector3(0f, -sh / 2f - 0.25f, 0f) + rot * new Vector3(0f, 0f, 0.1f), new Vector3(w, 0.5f, 0.5f), cream, 0, false, euler);
            // Two neon strips run above the board and one below it, 0.14 m in front of its face.
            foreach (float y in new[] { sh / 2f + 0.12f, sh / 2f + 0.32f, -sh / 2f - 0.12f })
                Box(n + "Neon", center + new Vector3(0f, y, 0f) + rot * new Vector3(0f, 0f, -0.14f), new Vector3(w + 0.2f, 0.1f, 0.1f), neonBlue, 0, false, euler);
        }

        // Spans from 0.5 m below the ramp-foot ground up to the cabin floor, so it meets the
        // ground whatever the drop.
        Box("Terrace", new Vector3(0f, (groundY - 0.5f + CabinFloor) / 2f, plazaZ), new Vector3(22f, CabinFloor - groundY + 0.5f, 6f), terracotta, _roomLayer);
        for (int s = -1; s <= 1; s += 2)
        {
            PlazaLine("PlazaLineA", new Vector3(s * 3f, 0f, frontZ + 0.4f), new Vector3(s * 2.4f, 0f, fz - 0.4f));
            PlazaLine("PlazaLineB", new Vector3(s * 4f, 0f, frontZ + 0.4f), new Vector3(s * 3.2f, 0f, fz - 0.4f));
            PlazaLine("PlazaBorderSide", new Vector3(s * (hw - 0.6f), 0f, frontZ + 1.6f), new Vector3(s * (hw - 0.6f), 0f, fz - 0.6f));
            PlazaLine("PlazaBorderCorner", new Vector3(s * (hw - 0.6f), 0f, frontZ + 1.6f), new Vector3(s * (hw - 1.8f), 0f, frontZ + 0.5f));
            PlazaLine("PlazaBorderFront", new Vector3(s * (hw - 1.8f), 0f, frontZ + 0.5f), new Vector3(s * 4.6f, 0f, frontZ + 0.5f));
        }
        // 28 short chords around an ellipse with half-axes 2.6 m on x and 1.6 m on z, centred on
        // the terrace.
        for (int i = 0; i < 28; i++)
        {
            float a0 = i * Mathf.PI * 2f / 28f;
            float a1 = (i + 1) * Mathf.PI * 2f / 28f;
            PlazaLine("PlazaRing", new Vector3(Mathf.Cos(a0) * 2.6f, 0f, plazaZ + Mathf.Sin(a0) * 1.6f),
                                   new Vector3(Mathf.Cos(a1) * 2.6f, 0f, plazaZ + Mathf.Sin(a1) * 1.6f), 0.1f);
        }
        // Bollards and bench seats keep colliders on the room layer; backs, legs and caps are
        // decoration without colliders.
        foreach (var b in new[] { new Vector2(-8.4f, frontZ + 0.9f), new Vector2(8.4f, frontZ + 0.9f), new Vector2(-5.2f, frontZ + 0.9f), new Vector2(5.2f, frontZ + 0.9f) })
        {
            Box("Bollard", new Vector3(b.x, 2f, b.y), new Vector3(0.45f, 0.8f, 0.45f), cream, _roomLayer);
            Box("BollardCap", new Vector3(b.x, 2.43f, b.y), new Vector3(0.55f, 0.06f, 0.55f), brass, 0, false);
        }
        for (int s = -1; s <= 1; s += 2)
        {
            float bx = s * (hw - 1f);
            float bz = plazaZ - 0.5f;
            Box("BenchSeat", new Vector3(bx, 2.05f, bz), new Vector3(0.6f, 0.1f, 2.4f), benchWood, _roomLayer);
            Box("BenchBack", new Vector3(bx + s * 0.27f, 2.4f, bz), new Vector3(0.08f, 0.6f, 2.4f), benchWood, 0, false);
            for (int e = -1; e <= 1; e += 2)
                Box("BenchLeg", new Vector3(bx, CabinFloor + 0.2f, bz + e * 1f), new Vector3(0.5f, 0.4f, 0.08f), bronze, 0, false);
        }
        // side = 1 makes the clown face -x, toward the terrace middle, from the bench on the +x
        // side.
        BuildClown(new Vector3(hw - 1f - 0.05f, 2.1f, plazaZ - 0.5f + 0.3f), 1);

        // Tiled front with glass doors, windows and poster cases
        canopyY = 6.2f;
        // The tile height runs from the cabin floor to the canopy, 6.2 - 1.6 = 4.6 m, and Tile
        // reads it.
        tileH = canopyY - CabinFloor;
        for (int s = -1; s <= 1; s += 2)
        {
            // Inner strips flank the doorway (-2.6..-2 and 2..2.6), outer strips run from ±5.4 to
            // ±11, and the glass doors sit at ±4 between them.
            Tile("TileInner", s < 0 ? -gap / 2f - 0.6f : gap / 2f, s < 0 ? -gap / 2f : gap / 2f + 0.6f);
            Tile("TileOuter", s < 0 ? -hw : 5.4f, s < 0 ? -5.4f : hw);
            float doorX = s * 4f;
            Box("GlassDoorFrame", new Vector3(doorX, 3.2f, fz - 0.05f), new Vector3(2.8f, 3.2f, 0.1f), white, 0, false);
            for (int p = -1; p <= 1; p += 2)
                Box("GlassDoorPane", new Vector3(doorX + p * 0.66f, 3.1f, fz - 0.11f), new Vector3(1.2f, 2.8f, 0.04f), doorGlass, 0, false);
            Box("GlassDoorTransom", new Vector3(doorX, 5.05f, fz - 0.05f), new Vector3(2.8f, 0.5f, 0.1f), cream, 0, false);
            Box("GlassDoorHandleL", new Vector3(doorX - 0.12f, 2.7f, fz - 0.16f), new Vector3(0.04f, 0.5f, 0.06f), brass, 0, false);
            Box("GlassDoorHandleR", new Vector3(doorX + 0.12f, 2.7f, fz - 0.16f), new Vector3(0.04f, 0.5f, 0.06f), brass, 0, false);
            float windowX = s * 7.4f;
            float caseX = s * 9.7f;
            Box("WindowFrame", new Vector3(windowX, 3.4f, fz - 0.19f), new Vector3(1.9f, 2.7f, 0.06f), white, 0, false);
            Box("Window", new Vector3(windowX, 3.4f, fz - 0.23f), new Vector3(1.6f, 2.4f, 0.04f), windowGlass, 0, false);
            Box("PosterCaseFrame", new Vector3(caseX, CabinFloor + 1.7f, fz - 0.19f), new Vector3(1.3f, 1.9f, 0.06f), white, 0, false);
            Box("PosterCase", new Vector3(caseX, CabinFloor + 1.7f, fz - 0.23f), new Vector3(1.05f, 1.6f, 0.04f),
                Lobby(s < 0 ? new Color(0.95f, 0.75f, 0.3f) : new Color(0.4f, 0.7f, 0.95f)), 0, false);
        }
        Box("DoorJambL", new Vector3(-gap / 2f - 0.08f, CabinFloor + doorH / 2f, fz - 0.1f), new Vector3(0.16f, doorH, 0.2f), white, 0, false);
        Box("DoorJambR", new Vector3(gap / 2f + 0.08f, CabinFloor + doorH / 2f, fz - 0.1f), new Vector3(0.16f, doorH, 0.2f), white, 0, false);
        Box("DoorHeader", new Vector3(0f, CabinFloor + doorH + 0.1f, fz - 0.1f), new Vector3(gap + 0.32f, 0.2f, 0.2f), white, 0, false);

        // Canopy in 1 m segments following the curved edge
        for (int i = 0; i < 22; i++)
        {
            // The step is 22/22 = 1, so segment starts run from -11 to 10, each 1 m wide,
            // following CanopyEdge.
            float x0 = -hw + i * (2f * hw) / 22f;
            float x1 = x0 + 1f;
            float z0 = CanopyEdge(x0);
            float z1 = CanopyEdge(x1);
            float zMid = (z0 + z1) / 2f;
            float xMid = (x0 + x1) / 2f;
            float len = Mathf.Sqrt((x1 - x0) * (x1 - x0) + (z1 - z0) * (z1 - z0));
            var euler = new Vector3(0f, -Mathf.Atan2(z1 - z0, x1 - x0) * Mathf.Rad2Deg, 0f);
            // The body reaches from the wall face out to the curved edge at each segment's middle,
            // so its depth is fz - zMid.
            Box("CanopyBody", new Vector3(xMid, canopyY + 0.5f, (fz + zMid) / 2f), new Vector3(x1 - x0 + 0.02f, 1f, fz - zMid), cream, 0, false);
            Box("CanopyFascia", new Vector3(xMid, canopyY + 0.5f, zMid - 0.04f), new Vector3(len + 0.06f, 1.08f, 0.1f), white, 0, false, euler);
            foreach (var (height, mat) in new[] { (0.12f, neonRed), (0.36f, neonYellow), (0.6f, neonOrange), (0.86f, neonRed) })
                Box("CanopyNeon", new Vector3(xMid, canopyY + height, zMid - 0.12f), new Vector3(len + 0.06f, 0.07f, 0.06f), mat, 0, false, euler);
        }
        for (int s = -1; s <= 1; s += 2)
        {
            // At the ends, CanopyEdge(±11) lies 3 m from the wall, giving the end caps' depth.
            float depth = fz - CanopyEdge(s * hw);
            Box("CanopyCap", new Vector3(s * (hw + 0.05f), canopyY + 0.5f, fz - depth / 2f), new Vector3(0.1f, 1.08f, depth), white, 0, false);
            Box("CanopyCapNeon", new Vector3(s * (hw + 0.12f), canopyY + 0.12f, fz - depth / 2f), new Vector3(0.06f, 0.07f, depth), neonRed, 0, false);
            Box("CanopyCapNeon", new Vector3(s * (hw + 0.12f), canopyY + 0.86f, fz - depth / 2f), new Vector3(0.06f, 0.07f, depth), neonRed, 0, false);
        }
        float underY = canopyY - 0.01f;
        foreach (float cx in new[] { -7.5f, -3.2f, 3.2f, 7.5f })
        {
            float cz = (fz + CanopyEdge(cx)) / 2f;
            Box("Coffer", new Vector3(cx, underY, cz), new Vector3(2.4f, 0.02f, 1.3f), coffer, 0, false);
            for (int j = -1; j <= 1; j++)
                Box("Downlight", new Vector3(cx + j * 0.7f, underY - 0.015f, cz), new Vector3(0.2f, 0.02f, 0.2f), bulb, 0, false);
        }
        // Bulbs sit at the odd x from -9 to 9, just behind the curved front edge.
        for (int x = -9; x <= 9; x += 2)
            Box("EdgeBulb", new Vector3(x, underY - 0.01f, CanopyEdge(x) + 0.45f), new Vector3(0.16f, 0.02f, 0.16f), bulb, 0, false);
        Box("CanopyStrip", new Vector3(0f, underY - 0.02f, (fz + CanopyEdge(0f)) / 2f), new Vector3(0.22f, 0.02f, fz - CanopyEdge(0f)), neonYellow, 0, false);
        foreach (float lx in new[] { -6f, 0f, 6f })
            AddLight(new Vector3(lx, canopyY - 0.5f, (fz + CanopyEdge(lx)) / 2f), 1200f, 11f, new Color(1f, 0.82f, 0.6f), -1);

        // Fin above the canopy
        float finZ = CanopyEdge(0f) + 0.2f;
        // The fin runs from 0.7 m below the canopy up to 4.4 m above its top, centred on the
        // canopy's deepest point.
        float finBottom = canopyY - 0.7f;
        float finTop = canopyY + 1f + 3.4f;
        Box("Fin", new Vector3(0f, (finBottom + finTop) / 2f, finZ), new Vector3(1f, finTop - finBottom, 1.4f), bronze, 0, false);
        for (int j = -1; j <= 1; j++)
            Box("FinRib", new Vector3(j * 0.28f, (finBottom + finTop) / 2f + 0.1f, finZ - 0.72f), new Vector3(0.1f, finTop - finBottom - 0.4f, 0.06f), brass, 0, false);
        for (int s = -1; s <= 1; s += 2)
            Box("FinNeon", new Vector3(s * 0.53f, (finBottom + finTop) / 2f, finZ - 0.68f), new Vector3(0.06f, finTop - finBottom, 0.06f), neonRed, 0, false);
        Box("FinGlow", new Vector3(0f, finBottom - 0.3f, finZ - 0.4f), new Vector3(0.25f, 0.6f, 0.25f), neonOrange, 0, false);

        // The sign: a middle board and two angled side boards
        float signBottom = canopyY + 1f + 0.5f;
        // The board sits 0.5 m above the canopy top: bottom at 7.7, centre at 9.9, height 4.4.
        sh = 4.4f;
        float signY = signBottom + sh / 2f;
        float signZ = fz - 1.4f;
        Sign("SignMid", new Vector3(0f, signY, signZ), 12f, 0f);
        for (int s = -1; s <= 1; s += 2)
        {
            // The side boards start just past the 12 m middle board's edge (6.15) and sit half
            // their 4.8 m width along the 12° tilt, stepping back toward the wall.
            float tilt = 0.20943952f; // 12 degrees
            var pos = new Vector3(s * (6.15f + 2.4f * Mathf.Cos(tilt)), signY, signZ + 2.4f * Mathf.Sin(tilt));
            Sign("SignSide", pos, 4.8f, -s * 12f);
        }
        // 5x7 pixel letters
        string[] letters =
        {
            ".###.|#...#|#....|#....|#....|#...#|.###.",
            ".###.|..#..|..#..|..#..|..#..|..#..|.###.",
            "#...#|##..#|#.#.#|#..##|#...#|#...#|#...#",
            "#####|#....|#....|####.|#....|#....|#####",
            "#...#|##.##|#.#.#|#.#.#|#...#|#...#|#...#",
            ".###.|#...#|#...#|#####|#...#|#...#|#...#",
        };
        // Six letters at 6 columns of 0.3 m, minus the trailing gap: 6 × 1.8 - 0.3 = 10.5 m,
        // centred on a 12 m board.
        float textW = letters.Length * 6 * 0.3f - 0.3f;
        for (int li = 0; li < letters.Length; li++)
        {
            string[] rows = letters[li].Split('|');
            float left = -textW / 2f + li * 6 * 0.3f;
            for (int r = 0; r < rows.Length; r++)
            {
                // Row r sits at signY + (3 - r) × 0.3, so the seven rows span 0.9 m above to 0.9 m
                // below the board centre.
                float y = signY + (3 - r) * 0.3f;
                int start = -1;
                // Merges each run of '#' in a row into one box; column 5 is a virtual off cell
                // that closes a run at the row's end. Example: "#####" gives a single 1.5 m box
                // centred at left + 0.75.
                for (int c = 0; c <= 5; c++)
                {
                    bool on = c < 5 && rows[r][c] == '#';
                    if (on && start < 0) start = c;
                    if (!on && start >= 0)
                    {
                        float x = left + (start + c - 1) / 2f * 0.3f + 0.15f;
                        Box("Letter", new Vector3(x, y, signZ - 0.12f), new Vector3((c - start) * 0.3f, 0.3f, 0.06f), letterRed, 0, false);
                        start = -1;
                    }
                }
            }
        }
    }

    /// <summary>
    /// The user's own poster folder, under the plugin's video folder.
    /// </summary>
    internal static string PosterDir => Path.Combine(Plugin.VideoDir, "Posters");
    internal static string PosterReport => _posterReport;

    /// <summary>
    /// Matches by extension only, ignoring case.
    /// </summary>
    private static bool IsImage(string f) =>
        f.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase);

    // Poster folders: next to the dll, any cinema plugin's Posters folder, and the user's own folder
    private static List<string> PosterDirs()
    {
        // Folders are kept in search order: beside the assembly, then any under the plugin root,
        // then the user's folder. Duplicates are compared by full path ignoring case, and missing
        // folders are dropped.
        var dirs = new List<string>();
        void Add(string d)
        {
            if (!string.IsNullOrEmpty(d) && Directory.Exists(d)
                && !dirs.Any(x => string.Equals(Path.GetFullPath(x), Path.GetFullPath(d), StringComparison.OrdinalIgnoreCase)))
                dirs.Add(d);
        }
        // An empty folder name falls back to "", giving a relative "Posters" path checked by
        // Directory.Exists.
        Add(Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "", "Posters"));
        try
        {
            // Recursive search for folders named "Posters" whose full path contains "Cinema"
            // anywhere, ignoring case; an exception here is logged and the other folders are still
            // used.
            foreach (string d in Directory.GetDirectories(Paths.PluginPath, "Posters", SearchOption.AllDirectories))
                if (d.IndexOf("Cinema", StringComparison.OrdinalIgnoreCase) >= 0) Add(d);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Poster search under plugins failed: " + e.Message);
        }
        // Added last, so its images come after the others in the load order.
        Add(PosterDir);
        return dirs;
    }

    private static void LoadPosters()
    {
        try
        {
            // Creating the user folder first makes it exist, so PosterDirs includes it and the
            // report can point users at it.
            Directory.CreateDirectory(PosterDir);
            var dirs = PosterDirs();
            // Files stay grouped by folder in folder order and are sorted by file name within each
            // folder.
            var files = dirs.SelectMany(d => Directory.GetFiles(d).Where(IsImage).OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)).ToList();
            string dllDir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "";
            // Images lying directly beside the assembly, except icon.png, are used only when no
            // poster folder gave any file.
            if (files.Count == 0 && Directory.Exists(dllDir))
                files.AddRange(Directory.GetFiles(dllDir)
                    .Where(f => IsImage(f) && !Path.GetFileName(f).Equals("icon.png", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase));
            // Same files as last time: keep the loaded textures
            string key = string.Join("|", files.Select(f => f + ":" + new FileInfo(f).Length));
            // The key joins each path with its byte length; when it matches the last load and
            // textures are held, the existing textures are kept.
            if (key == _posterKey && PosterTextures.Count > 0) return;
            _posterKey = key;
            foreach (var tex in PosterTextures)
                if (tex != null) Object.Destroy(tex);
            PosterTextures.Clear();
            int failed = 0;
            // At most 64 files are loaded; failures are counted and logged without stopping the
            // loop.
            foreach (string file in files.Take(64))
            {
                try
                {
                    // A 2 × 2 texture with mipmaps is created; LoadImage resizes it to the image
                    // when decoding succeeds, and a failed decode destroys it.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "Poster " + Path.GetFileNameWithoutExtension(file) };
                    if (!tex.LoadImage(File.ReadAllBytes(file), false))
                    {
                        Object.Destroy(tex);
                        failed++;
                        Plugin.Log.LogWarning("Poster could not be read: " + file);
                        continue;
                    }
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.anisoLevel = 4;
                    // DontUnloadUnusedAsset keeps Unity's unused-asset sweep from freeing the
                    // texture between builds, when no material uses it.
                    tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    // Updates mipmaps, then drops the CPU copy, making the texture no longer
                    // readable from script.
                    tex.Apply(true, true);
                    PosterTextures.Add(tex);
                }
                catch (Exception e)
                {
                    failed++;
                    Plugin.Log.LogWarning("Poster " + file + " failed: " + e.Message);
                }
            }
            // The report lists counts, the assembly folder, the searched folders and where user
            // posters go; the log gets the same text on one line.
            _posterReport = $"{PosterTextures.Count} poster(s) loaded" + (failed > 0 ? $", {failed} failed" : "")
                + ".\nDll folder: " + dllDir
                + "\nSearched: " + (dirs.Count > 0 ? string.Join("\n  ", dirs) : "(no Posters folder found)")
                + "\nYour own posters go in: " + PosterDir;
            Plugin.Log.LogInfo("Posters: " + _posterReport.Replace("\n", " | "));
        }
        catch (Exception e)
        {
            _posterReport = "Loading posters failed: " + e.Message;
            Plugin.Log.LogWarning(_posterReport);
        }
    }

    /// <summary>
    /// Picks a texture by seed modulo the texture count and reports its width/height aspect.
    /// Example: 5 textures and seed 12 give index 2; with no textures it returns null and aspect
    /// 0.7.
    /// </summary>
    private static Material? PosterMaterial(int seed, out float aspect)
    {
        aspect = 0.7f;
        if (PosterTextures.Count == 0) return null;
        int index = seed % PosterTextures.Count;
        var tex = PosterTextures[index];
        aspect = (float)tex.width / Mathf.Max(1, tex.height);
        // Reuses a cached material for that texture index unless it has been destroyed.
        if (PosterMats.TryGetValue(index, out var mat) && mat != null) return mat;
        mat = CinemaScreen.CreateScreenMaterial(tex);
        // A null result from material creation is passed on, and nothing is cached.
        if (mat == null) return null;
        RoomAssets.Add(mat);
        PosterMats[index] = mat;
        return mat;
    }

    // A clown sitting on the plaza bench, made of primitives
    private static void BuildClown(Vector3 seatTop, int side)
    {
        // The whole figure is built inside try/catch, so a failure only logs a warning and the
        // rest of the building goes on.
        try
        {
            var root = new GameObject("BenchClown");
            root.layer = _roomLayer;
            root.transform.SetParent(_room!.transform, false);
            root.transform.localPosition = seatTop;
            root.transform.localRotation = Quaternion.LookRotation(new Vector3(-side, 0f, 0f), Vector3.up);
            // One box collider on the root stands in for the whole figure; each part has its
            // collider removed.
            var col = root.AddComponent<BoxCollider>();
            col.center = new Vector3(0f, 0.3f, 0.1f);
            col.size = new Vector3(0.6f, 1.1f, 0.7f);
            var yellow = M(new Color(1f, 0.8f, 0.08f));
            var red = M(new Color(0.86f, 0.08f, 0.1f));
            var white = M(new Color(0.98f, 0.97f, 0.94f));
            var hair = M(new Color(0.9f, 0.2f, 0.08f));
            var black = M(new Color(0.04f, 0.04f, 0.04f));
            var sphere = PrimitiveType.Sphere;
            var cylinder = PrimitiveType.Cylinder;
            var cube = PrimitiveType.Cube;

            // Creates one primitive under the clown root with no collider or shadows, at a local
            // position, scale and optional rotation.
            void Part(PrimitiveType type, Vector3 pos, Vector3 size, Material m, Quaternion? rot = null)
            {
                var go = GameObject.CreatePrimitive(type);
                Object.Destroy(go.GetComponent<Collider>());
                go.transform.SetParent(root.transform, false);
                go.transform.localPosition = pos;
                go.transform.localScale = size;
                if (rot.HasValue) go.transform.localRotation = rot.Value;
                var r = go.GetComponent<Renderer>();
                r.sharedMaterial = m;
                r.shadowCastingMode = ShadowCastingMode.Off;
            }
            // A limb from a to b in alternating coloured stripes
            void Striped(Vector3 a, Vector3 b, float thick, int stripes, Material m1, Material m2)
            {
                // Splits the segment a→b into equal cylinders turned to its direction, alternating
                // m1 and m2. Unity's cylinder is 2 units tall, so a y scale of seg/2 gives length
                // seg, plus 0.002 for overlap.
                Vector3 d = b - a;
                var rot = Quaternion.FromToRotation(Vector3.up, d.normalized);
                float seg = d.magnitude / stripes;
                for (int i = 0; i < stripes; i++)
                    Part(cylinder, a + d * ((i + 0.5f) / stripes), new Vector3(thick, seg / 2f + 0.002f, thick), i % 2 == 0 ? m1 : m2, rot);
            }

            // Every position is local to the seat top, with +z toward where the figure faces.
            Part(sphere, new Vector3(0f, 0.15f, -0.05f), new Vector3(0.46f, 0.3f, 0.42f), yellow);
            for (int s = -1; s <= 1; s += 2)
            {
                float x = s * 0.12f;
                // One stripe of a single colour makes a solid thigh; the shins use five red and
                // white stripes.
                Striped(new Vector3(x, 0.12f, -0.02f), new Vector3(x, 0.1f, 0.38f), 0.19f, 1, yellow, yellow);
                Part(sphere, new Vector3(x, 0.08f, 0.4f), new Vector3(0.19f, 0.19f, 0.19f), yellow);
                Striped(new Vector3(x, 0f, 0.41f), new Vector3(x, -0.38f, 0.43f), 0.11f, 5, red, white);
                Part(sphere, new Vector3(s * 0.13f, -0.43f, 0.52f), new Vector3(0.21f, 0.15f, 0.44f), red);
                Part(cube, new Vector3(s * 0.13f, -0.36f, 0.5f), new Vector3(0.08f, 0.02f, 0.1f), yellow);
            }
            Part(cylinder, new Vector3(0f, 0.5f, -0.08f), new Vector3(0.42f, 0.27f, 0.3f), yellow);
            Part(cube, new Vector3(0f, 0.5f, 0.07f), new Vector3(0.04f, 0.5f, 0.02f), red);
            Part(cylinder, new Vector3(0.1f, 0.6f, 0.065f), new Vector3(0.1f, 0.01f, 0.1f), red, Quaternion.Euler(90f, 0f, 0f));
            Part(cylinder, new Vector3(0f, 0.79f, -0.08f), new Vector3(0.3f, 0.025f, 0.26f), white);
            Part(sphere, new Vector3(0.22f, 0.7f, -0.08f), new Vector3(0.14f, 0.14f, 0.14f), red);
            Striped(new Vector3(0.24f, 0.7f, -0.08f), new Vector3(0.28f, 0.42f, 0.02f), 0.1f, 4, red, white);
            Striped(new Vector3(0.28f, 0.42f, 0.02f), new Vector3(0.18f, 0.22f, 0.32f), 0.09f, 4, white, red);
            Part(sphere, new Vector3(0.16f, 0.2f, 0.37f), new Vector3(0.1f, 0.08f, 0.13f), yellow);
            Part(sphere, new Vector3(-0.22f, 0.7f, -0.08f), new Vector3(0.14f, 0.14f, 0.14f), red);
            Striped(new Vector3(-0.24f, 0.7f, -0.1f), new Vector3(-0.45f, 0.64f, -0.32f), 0.1f, 4, red, white);
            Striped(new Vector3(-0.45f, 0.64f, -0.32f), new Vector3(-0.78f, 0.64f, -0.32f), 0.09f, 5, white, red);
            Part(sphere, new Vector3(-0.83f, 0.64f, -0.3f), new Vector3(0.12f, 0.09f, 0.1f), yellow);
            Part(cylinder, new Vector3(0f, 0.84f, -0.07f), new Vector3(0.11f, 0.05f, 0.11f), white);
            Part(sphere, new Vector3(0f, 1f, -0.06f), new Vector3(0.28f, 0.33f, 0.28f), white);
            Part(sphere, new Vector3(0f, 1f, 0.09f), new Vector3(0.06f, 0.06f, 0.06f), red);
            Part(sphere, new Vector3(0f, 0.93f, 0.065f), new Vector3(0.14f, 0.045f, 0.03f), red);
            for (int s = -1; s <= 1; s += 2)
            {
                Part(sphere, new Vector3(s * 0.055f, 1.05f, 0.075f), new Vector3(0.035f, 0.05f, 0.02f), black);
                Part(cube, new Vector3(s * 0.055f, 1.1f, 0.07f), new Vector3(0.06f, 0.012f, 0.012f), red);
                Part(sphere, new Vector3(s * 0.15f, 1f, -0.1f), new Vector3(0.14f, 0.2f, 0.22f), hair);
                Part(sphere, new Vector3(s * 0.1f, 1.12f, -0.1f), new Vector3(0.18f, 0.16f, 0.24f), hair);
            }
            Part(sphere, new Vector3(0f, 1.16f, -0.08f), new Vector3(0.26f, 0.14f, 0.26f), hair);
            Part(sphere, new Vector3(0f, 1.06f, -0.2f), new Vector3(0.28f, 0.26f, 0.12f), hair);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Bench clown failed: " + e.Message);
        }
    }

    // Cached lobby material per colour
    private static Material M(Color c)
    {
        // One material per colour for the lifetime of a build, created through Lobby, so it also
        // lands in RoomAssets and never dims.
        if (_matCache.TryGetValue(c, out var mat) && mat != null) return mat;
        mat = Lobby(c);
        _matCache[c] = mat;
        return mat;
    }

    // Thin grid lines on a floor or ceiling, leaving out the stairwell opening
    private static void GridLines(string name, float y, float x0, float x1, float z0, float z1, float step, float w, Material mat)
    {
        // Lines along z at each x step, then along x at each z step. Only heights between 8.9 and
        // 12.9 (the lobby ceiling grid and the upper foyer floor) are cut around the stairwell
        // opening.
        for (float x = x0 + step; x < x1 - 0.01f; x += step)
        {
            // For an x inside the opening, the line starts at HoleZ instead of z0, so it stops at
            // the stairwell's back edge.
            float zStart = x > HoleX0 && x < HoleX1 && y > 8.9f && y < 12.9f ? Mathf.Max(z0, HoleZ) : z0;
            if (z1 - zStart > 0.05f)
                Box(name, new Vector3(x, y, (zStart + z1) / 2f), new Vector3(w, 0.01f, z1 - zStart), mat, 0, false);
        }
        // The lobby floor joints at y 1.605 lie outside the cut band and always run the full
        // width.
        for (float z = z0 + step; z < z1 - 0.01f; z += step)
        {
            // Lines in front of HoleZ at an affected height are split into a piece left of the
            // opening and a piece right of it.
            if (!(z < HoleZ && y > 8.9f && y < 12.9f))
            {
                Box(name, new Vector3((x0 + x1) / 2f, y, z), new Vector3(x1 - x0, 0.01f, w), mat, 0, false);
                continue;
            }
            if (HoleX0 - x0 > 0.05f)
                Box(name, new Vector3((x0 + HoleX0) / 2f, y, z), new Vector3(HoleX0 - x0, 0.01f, w), mat, 0, false);
            if (x1 - HoleX1 > 0.05f)
                Box(name, new Vector3((HoleX1 + x1) / 2f, y, z), new Vector3(x1 - HoleX1, 0.01f, w), mat, 0, false);
        }
    }

    // A framed poster on a wall (normal n): a loaded image, or a drawn placeholder, with an optional light wash above
    private static void Poster(Vector3 c, Vector3 n, Color wall, int seed, bool wash = true)
    {
        // A normal along ±z means the poster spans x; Size swaps the across and depth axes for
        // posters on side walls.
        bool alongX = Mathf.Abs(n.z) > 0.5f;
        Vector3 Size(float across, float y, float depth) => alongX ? new Vector3(across, y, depth) : new Vector3(depth, y, across);
        Vector3 side = alongX ? Vector3.right : Vector3.forward;
        Color[] artColors =
        {
            new Color(0.55f, 0.06f, 0.06f), new Color(0.08f, 0.12f, 0.35f), new Color(0.9f, 0.55f, 0.1f), new Color(0.1f, 0.1f, 0.1f),
            new Color(0.15f, 0.4f, 0.55f), new Color(0.45f, 0.1f, 0.4f), new Color(0.85f, 0.8f, 0.6f), new Color(0.2f, 0.35f, 0.15f),
        };
        Color[] accents = { new Color(1f, 0.85f, 0.3f), new Color(0.95f, 0.95f, 0.9f), new Color(0.9f, 0.15f, 0.1f), new Color(0.3f, 0.75f, 1f) };
        // The seed picks the placeholder's art and accent colours, so neighbouring seeds look
        // different.
        Color art = artColors[seed % artColors.Length];
        Color title = accents[(seed * 3 + 1) % accents.Length];
        Color figure = accents[(seed + 2) % accents.Length];
        // A loaded image wins over the drawn placeholder whenever any textures are loaded.
        var image = PosterMaterial(seed, out float aspect);
        if (image != null)
        {
            // Width is twice the aspect, clamped to 1..1.9 m at a fixed 2 m height. Example:
            // aspect 0.675 gives 1.35 m.
            float width = Mathf.Clamp(2f * aspect, 1f, 1.9f);
            Box("PosterFrame", c + n * 0.03f, Size(width + 0.2f, 2.2f, 0.06f), M(new Color(0.16f, 0.16f, 0.18f)), 0, false);
            // A quad with its collider removed, placed 0.065 m out from the wall, in front of the
            // frame.
            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quad.name = "PosterImage";
            Object.Destroy(quad.GetComponent<Collider>());
            quad.transform.SetParent(_room!.transform, false);
            quad.transform.localPosition = c + n * 0.065f;
            // Facing -n turns the quad's visible side outward along n, toward the room.
            quad.transform.localRotation = Quaternion.LookRotation(-n, Vector3.up);
            quad.transform.localScale = new Vector3(width, 2f, 1f);
            var r = quad.GetComponent<Renderer>();
            r.sharedMaterial = image;
            r.shadowCastingMode = ShadowCastingMode.Off;
        }
        else
        {
            Box("PosterFrame", c + n * 0.03f, Size(1.6f, 2.2f, 0.06f), M(new Color(0.16f, 0.16f, 0.18f)), 0, false);
            Box("PosterArt", c + n * 0.065f, Size(1.4f, 2f, 0.02f), M(art), 0, false);
            Box("PosterTitle", c + n * 0.08f + Vector3.up * 0.7f, Size(1.2f, 0.3f, 0.01f), M(title), 0, false);
            // Moves the drawn figure -0.25, 0 or +0.25 m sideways, depending on the seed.
            float shift = (seed % 3 - 1) * 0.25f;
            Box("PosterFigure", c + n * 0.08f + side * shift + Vector3.up * 0.05f, Size(0.45f, 0.75f, 0.01f), M(figure * 0.8f), 0, false);
            Box("PosterHead", c + n * 0.08f + side * shift + Vector3.up * 0.58f, Size(0.28f, 0.3f, 0.01f), M(figure * 0.8f), 0, false);
            for (int t = 0; t < 2; t++)
                Box("PosterCredits", c + n * 0.08f + Vector3.up * (-0.8f + t * 0.12f), Size(1f - t * 0.2f, 0.05f, 0.01f), M(title * 0.85f), 0, false);
        }
        if (!wash) return;
        // The spot sits 1.85 m above the poster centre; below it, four bands of 0.18 m widen by
        // 0.38 m each and fade from strongly warm to nearly the wall colour.
        float spotY = c.y + 1f + 0.85f;
        Box("PosterSpot", new Vector3(c.x, spotY, c.z) + n * 0.12f, Size(0.18f, 0.12f, 0.22f), M(new Color(0.08f, 0.08f, 0.09f)), 0, false);
        var warm = new Color(0.95f, 0.72f, 0.45f);
        float[] strength = { 0.85f, 0.62f, 0.42f, 0.25f };
        for (int i = 0; i < 4; i++)
        {
            float band = 0.18f;
            float y = spotY - 0.1f - band / 2f - i * band;
            Box("PosterGlow", new Vector3(c.x, y, c.z) + n * 0.012f, Size(0.3f + i * 0.38f, band, 0.01f), M(Color.Lerp(wall, warm, strength[i])), 0, false);
        }
    }

    // A red carpet runner with gold borders and diamonds
    private static void Runner(float x0, float x1, float z0, float z1, float y, bool alongX)
    {
        // The runner's materials come from M, so repeated runners share them.
        var red = M(new Color(0.6f, 0.05f, 0.05f));
        var border = M(new Color(0.36f, 0.03f, 0.03f));
        var gold = M(new Color(0.88f, 0.62f, 0.2f));
        var orange = M(new Color(0.95f, 0.5f, 0.12f));
        float cx = (x0 + x1) / 2f;
        float cz = (z0 + z1) / 2f;
        // S and At turn along/across values into x/z, so one body of code lays runners in either
        // direction.
        Vector3 S(float along, float thick, float across) => alongX ? new Vector3(along, thick, across) : new Vector3(across, thick, along);
        Vector3 At(float along, float across) => alongX ? new Vector3(cx + along, 0f, cz + across) : new Vector3(cx + across, 0f, cz + along);
        float length = alongX ? x1 - x0 : z1 - z0;
        float width = alongX ? z1 - z0 : x1 - x0;
        Box("Runner", At(0f, 0f) + Vector3.up * (y + 0.01f), S(length, 0.02f, width), red, 0, false);
        for (int s = -1; s <= 1; s += 2)
        {
            Box("RunnerBorder", At(0f, s * (width / 2f - 0.11f)) + Vector3.up * (y + 0.025f), S(length, 0.01f, 0.22f), border, 0, false);
            Box("RunnerGold", At(0f, s * (width / 2f - 0.28f)) + Vector3.up * (y + 0.03f), S(length, 0.01f, 0.05f), gold, 0, false);
            // Gold dots every 0.6 m along both borders, stopping short of the ends.
            for (float a = -length / 2f + 0.3f; a < length / 2f - 0.2f; a += 0.6f)
                Box("RunnerDot", At(a, s * (width / 2f - 0.11f)) + Vector3.up * (y + 0.032f), S(0.08f, 0.006f, 0.08f), gold, 0, false);
        }
        // Diamonds every 1.2 m down the middle, each with a smaller inset and two gold flecks 0.6
        // m further on, all turned 45°.
        for (float a = -length / 2f + 0.7f; a < length / 2f - 0.5f; a += 1.2f)
        {
            Box("RunnerDiamond", At(a, 0f) + Vector3.up * (y + 0.03f), new Vector3(0.34f, 0.01f, 0.34f), orange, 0, false, new Vector3(0f, 45f, 0f));
            Box("RunnerDiamondIn", At(a, 0f) + Vector3.up * (y + 0.037f), new Vector3(0.16f, 0.006f, 0.16f), red, 0, false, new Vector3(0f, 45f, 0f));
            for (int s = -1; s <= 1; s += 2)
                Box("RunnerFleck", At(a + 0.6f, s * 0.3f) + Vector3.up * (y + 0.03f), new Vector3(0.12f, 0.01f, 0.12f), gold, 0, false, new Vector3(0f, 45f, 0f));
        }
    }

    /// <summary>
    /// Lines the upper foyer with thin colliderless wall skins, a glowing cove, a ceiling panel
    /// with neon and downlights, floor joints, carpet runners leading to the hall door, door glass
    /// and posters, plus three undimmed lights.
    /// </summary>
    private static void BuildUpperFoyerDecor(float doorX, float floorY)
    {
        var wallColor = new Color(0.19f, 0.23f, 0.29f);
        var wallMat = M(wallColor);
        var redGlow = M(new Color(0.55f, 0.07f, 0.05f));
        var neon = M(new Color(1f, 0.16f, 0.08f));
        var panel = M(new Color(0.05f, 0.045f, 0.06f));
        var bulb = M(new Color(1f, 0.95f, 0.85f));
        var baseboard = M(new Color(0.05f, 0.05f, 0.06f));
        // The ceiling sits 5.6 m above the foyer floor (16.7 when floorY is 11.1); the red glow
        // band continues 0.45 m above it.
        float ceilY = floorY + 5.6f;
        float zIn0 = ZE;
        float zIn1 = -5.2f;
        float halfW = 22.5f;
        float wallTop = ceilY - 0.05f;
        float glowTop = ceilY + 0.45f;

        // Skins one side wall across the foyer depth: main surface, the glow band above it, and a
        // baseboard.
        void WallX(string name, float x, float sign)
        {
            Box(name, new Vector3(x + sign * 0.01f, (floorY + wallTop) / 2f, (zIn0 + zIn1) / 2f), new Vector3(0.02f, wallTop - floorY, zIn1 - zIn0), wallMat, 0, false);
            Box(name + "Glow", new Vector3(x + sign * 0.01f, (wallTop + glowTop) / 2f, (zIn0 + zIn1) / 2f), new Vector3(0.02f, glowTop - wallTop, zIn1 - zIn0), redGlow, 0, false);
            Box(name + "Base", new Vector3(x + sign * 0.035f, floorY + 0.06f, (zIn0 + zIn1) / 2f), new Vector3(0.03f, 0.12f, zIn1 - zIn0), baseboard, 0, false);
        }
        // Skins part of a front or back wall from y0 up; tiny widths are skipped, and a baseboard
        // is added only when the piece starts at the floor.
        void WallZ(string name, float z, float sign, float x0, float x1, float y0)
        {
            if (x1 - x0 < 0.05f) return;
            Box(name, new Vector3((x0 + x1) / 2f, (y0 + wallTop) / 2f, z + sign * 0.01f), new Vector3(x1 - x0, wallTop - y0, 0.02f), wallMat, 0, false);
            if (y0 <= floorY + 0.01f)
                Box(name + "Base", new Vector3((x0 + x1) / 2f, floorY + 0.06f, z + sign * 0.035f), new Vector3(x1 - x0, 0.12f, 0.03f), baseboard, 0, false);
        }

        WallX("FoyerWallL", -halfW, 1f);
        WallX("FoyerWallR", halfW, -1f);
        // Back wall pieces leave a 2.6 m gap for the hall door, with a piece above it from 3.2 m
        // up, matching the opening in UpperDoorTop.
        WallZ("FoyerWallBackL", zIn1, -1f, -halfW, doorX - 1.3f, floorY);
        WallZ("FoyerWallBackR", zIn1, -1f, doorX + 1.3f, halfW, floorY);
        WallZ("FoyerWallBackTop", zIn1, -1f, doorX - 1.3f, doorX + 1.3f, floorY + 3.2f);
        Box("FoyerWallBackGlow", new Vector3(0f, (wallTop + glowTop) / 2f, zIn1 - 0.01f), new Vector3(BW, glowTop - wallTop, 0.02f), redGlow, 0, false);
        // The front wall skin over the stairwell starts 0.2 m above the floor, because the floor
        // there is open.
        WallZ("FoyerWallFrontL", zIn0, 1f, -halfW, HoleX0, floorY);
        WallZ("FoyerWallFrontR", zIn0, 1f, HoleX1, halfW, floorY);
        WallZ("FoyerWallFrontHole", zIn0, 1f, HoleX0, HoleX1, floorY + 0.2f);
        Box("FoyerWallFrontGlow", new Vector3(0f, (wallTop + glowTop) / 2f, zIn0 + 0.01f), new Vector3(BW, glowTop - wallTop, 0.02f), redGlow, 0, false);
        Box("FoyerCoveCeiling", new Vector3(0f, glowTop + 0.05f, (zIn0 + zIn1) / 2f), new Vector3(BW, 0.1f, zIn1 - zIn0), redGlow, 0, false);

        float px0 = -halfW + 1.2f;
        float px1 = halfW - 1.2f;
        float pz0 = zIn0 + 1.2f;
        float pz1 = zIn1 - 1.2f;
        // The panel is inset 1.2 m from every wall; neon strips run just outside its four edges.
        Box("FoyerCeilingPanel", new Vector3(0f, ceilY + 0.06f, (pz0 + pz1) / 2f), new Vector3(px1 - px0, 0.12f, pz1 - pz0), panel, 0, false);
        for (int s = -1; s <= 1; s += 2)
        {
            Box("FoyerCoveNeon", new Vector3(0f, ceilY + 0.16f, s < 0 ? pz0 - 0.07f : pz1 + 0.07f), new Vector3(px1 - px0 + 0.28f, 0.06f, 0.06f), neon, 0, false);
            Box("FoyerCoveNeon", new Vector3(s < 0 ? px0 - 0.07f : px1 + 0.07f, ceilY + 0.16f, (pz0 + pz1) / 2f), new Vector3(0.06f, 0.06f, pz1 - pz0 + 0.28f), neon, 0, false);
        }
        for (float x = px0 + 1.2f; x < px1 - 0.5f; x += 3f)
        {
            foreach (float z in new[] { pz0 + 1.6f, pz1 - 1.6f })
            {
                Box("FoyerDownlightRing", new Vector3(x, ceilY - 0.005f, z), new Vector3(0.36f, 0.01f, 0.36f), baseboard, 0, false);
                Box("FoyerDownlight", new Vector3(x, ceilY - 0.012f, z), new Vector3(0.24f, 0.01f, 0.24f), bulb, 0, false);
            }
        }
        // The floor joints sit 0.005 m above the floor, within GridLines' cut band, so they stop
        // at the stairwell.
        GridLines("FoyerTileJoint", floorY + 0.005f, -halfW, halfW, zIn0, zIn1, 1f, 0.025f, M(new Color(0.2f, 0.17f, 0.18f)));
        float runZ0 = -11.8f;
        float runZ1 = -9.8f;
        // One runner leads along x from the left wall to the door, and a second turns along z to
        // the door itself.
        Runner(-halfW + 0.2f, doorX + 1f, runZ0, runZ1, floorY, true);
        Runner(doorX - 1f, doorX + 1f, runZ1, zIn1 - 0.05f, floorY, false);

        var glass = M(new Color(0.3f, 0.55f, 1f));
        for (int s = -1; s <= 1; s += 2)
        {
            float gx = doorX + s * 1.75f;
            Box("DoorGlassFrame", new Vector3(gx, floorY + 1.55f, zIn1 - 0.03f), new Vector3(0.8f, 3.1f, 0.02f), baseboard, 0, false);
            Box("DoorGlass", new Vector3(gx, floorY + 1.55f, zIn1 - 0.05f), new Vector3(0.6f, 2.9f, 0.02f), glass, 0, false);
            for (int b = 1; b < 6; b++)
                Box("DoorGlassBar", new Vector3(gx, floorY + 0.1f + b * 0.48f, zIn1 - 0.065f), new Vector3(0.6f, 0.04f, 0.01f), M(new Color(0.12f, 0.2f, 0.4f)), 0, false);
            for (int l = 0; l < 4; l++)
                Box("FloorLed", new Vector3(doorX + s * (2.4f + l * 0.35f), floorY + 0.2f, zIn1 - 0.05f), new Vector3(0.06f, 0.06f, 0.02f), M(new Color(1f, 0.8f, 0.5f)), 0, false);
        }
        // A single counter gives every poster a different seed: 12 on the back wall (0-11), 8 on
        // the front wall (12-19) and 4 on the sides (20-23); the lobby goes on at 24.
        int seed = 0;
        float posterY = floorY + 2.2f;
        foreach (float off in new[] { 3.6f, 7.1f, 10.6f, 14.1f, 17.6f, 21f })
            for (int s = -1; s <= 1; s += 2)
                Poster(new Vector3(doorX + s * off, posterY, zIn1 - 0.02f), Vector3.back, wallColor, seed++);
        for (float x = -8f; x <= 20.5f; x += 4f)
            Poster(new Vector3(x, posterY, zIn0 + 0.02f), Vector3.forward, wallColor, seed++);
        foreach (float z in new[] { -10.4f, -7.4f })
        {
            Poster(new Vector3(-halfW + 0.02f, posterY, z), Vector3.right, wallColor, seed++);
            Poster(new Vector3(halfW - 0.02f, posterY, z), Vector3.left, wallColor, seed++);
        }
        // Lit at hall -1, so the foyer lights stay at full strength whatever the halls are set to.
        for (int i = 0; i < 3; i++)
            AddLight(new Vector3((i - 1) * HW, ceilY - 0.4f, -10f), 700f, 18f, new Color(1f, 0.85f, 0.75f), -1);
    }

    /// <summary>
    /// Dresses the ground-floor lobby with colliderless wood cladding, soffits, ceiling grid and
    /// downlights, floor joints, pillar cladding, ticket kiosks, a queue, a curved counter, menu
    /// screens, posters, planters and bollards.
    /// </summary>
    private static void BuildLobbyDecor()
    {
        var woodWall = M(new Color(0.42f, 0.26f, 0.16f));
        var groove = M(new Color(0.24f, 0.14f, 0.09f));
        var soffit = M(new Color(0.22f, 0.14f, 0.1f));
        var led = M(new Color(1f, 0.52f, 0.18f));
        var cove = M(new Color(0.85f, 0.42f, 0.18f));
        var bulb = M(new Color(1f, 0.96f, 0.88f));
        var kioskBody = M(new Color(0.08f, 0.09f, 0.11f));
        var screen = M(new Color(0.25f, 0.55f, 0.95f));
        var screenLine = M(new Color(0.75f, 0.88f, 1f));
        var chrome = M(new Color(0.7f, 0.72f, 0.75f));
        // Cladding stops at 7.6, where the soffits begin; the ceiling is at 9.4, and the back wall
        // face is at -5.2.
        float wallTop = 7.6f;
        float ceilY = 9.4f;
        float zb = -5.2f;

        // Wood cladding on the back wall between the hall doors
        void CladZ(float x0, float x1)
        {
            // Pieces under 0.05 m are skipped; grooves repeat every 1.2 m.
            if (x1 - x0 < 0.05f) return;
            Box("WoodBack", new Vector3((x0 + x1) / 2f, (CabinFloor + wallTop) / 2f, zb - 0.01f), new Vector3(x1 - x0, wallTop - CabinFloor, 0.02f), woodWall, 0, false);
            for (float x = x0 + 1.2f; x < x1 - 0.1f; x += 1.2f)
                Box("WoodGroove", new Vector3(x, (CabinFloor + wallTop) / 2f, zb - 0.025f), new Vector3(0.04f, wallTop - CabinFloor, 0.01f), groove, 0, false);
        }

        float halfW = 22.5f;
        float from = -halfW;
        // The cladding fills the same stretches as the back wall pieces, leaving each 2.6 m hall
        // door bare.
        for (int i = 0; i < GroundHalls; i++)
        {
            CladZ(from, HallX(i) - 1.3f);
            from = HallX(i) + 1.3f;
        }
        CladZ(from, halfW);
        for (int s = -1; s <= 1; s += 2)
        {
            float x = s * (halfW - 0.01f);
            Box("WoodSide", new Vector3(x, (CabinFloor + wallTop) / 2f, (ZE + zb) / 2f), new Vector3(0.02f, wallTop - CabinFloor, zb - ZE), woodWall, 0, false);
            for (float z = -13.8f; z < zb - 0.1f; z += 1.2f)
                Box("WoodGroove", new Vector3(x - s * 0.015f, (CabinFloor + wallTop) / 2f, z), new Vector3(0.01f, wallTop - CabinFloor, 0.04f), groove, 0, false);
        }
        // A 1.2 m deep soffit along the back and the sides, each with an LED line below and a cove
        // strip near the ceiling.
        Box("SoffitBack", new Vector3(0f, (wallTop + ceilY) / 2f, zb - 0.6f), new Vector3(BW, ceilY - wallTop, 1.2f), soffit, 0, false);
        Box("SoffitBackLed", new Vector3(0f, wallTop + 0.03f, zb - 1.23f), new Vector3(BW, 0.06f, 0.06f), led, 0, false);
        Box("SoffitBackCove", new Vector3(0f, ceilY - 0.12f, zb - 1.21f), new Vector3(BW, 0.08f, 0.02f), cove, 0, false);
        for (int s = -1; s <= 1; s += 2)
        {
            float sx = s * (halfW - 0.6f);
            float sz = zb - 1.2f;
            Box("SoffitSide", new Vector3(sx, (wallTop + ceilY) / 2f, (ZE + sz) / 2f), new Vector3(1.2f, ceilY - wallTop, sz - ZE), soffit, 0, false);
            Box("SoffitSideLed", new Vector3(s * (halfW - 1.23f), wallTop + 0.03f, (ZE + sz) / 2f), new Vector3(0.06f, 0.06f, sz - ZE), led, 0, false);
            Box("SoffitSideCove", new Vector3(s * (halfW - 1.21f), ceilY - 0.12f, (ZE + sz) / 2f), new Vector3(0.02f, 0.08f, sz - ZE), cove, 0, false);
        }
        float gx0 = -halfW + 1.2f;
        float gx1 = halfW - 1.2f;
        float gz1 = zb - 1.2f;
        // The ceiling grid sits just below the ceiling within the soffits; at y 9.394 it falls in
        // GridLines' cut band, so it skips the stairwell.
        GridLines("CeilingGrid", ceilY - 0.006f, gx0, gx1, ZE, gz1, 1.2f, 0.03f, M(new Color(0.09f, 0.1f, 0.15f)));
        for (float x = gx0 + 1.5f; x < gx1; x += 3f)
        {
            foreach (float z in new[] { -13.2f, -10.4f, gz1 - 1.2f })
            {
                if (x > -21.3f && x < -10.7f && z < -12.3f) continue; // stairwell opening
                Box("Downlight", new Vector3(x, ceilY - 0.015f, z), new Vector3(0.22f, 0.01f, 0.22f), bulb, 0, false);
            }
        }
        GridLines("FloorJoint", 1.605f, -halfW, halfW, ZE, zb, 1.5f, 0.02f, M(new Color(0.16f, 0.18f, 0.24f)));
        float pillarZ = -10f;
        // Same four x positions as the lobby pillars, clad slightly larger, with an LED strip on
        // each corner.
        for (int i = 0; i < 4; i++)
        {
            float x = (i - 1.5f) * 11.25f;
            if (Mathf.Abs(x) < 3f) continue;
            Box("PillarWood", new Vector3(x, (CabinFloor + ceilY) / 2f, pillarZ), new Vector3(0.9f, ceilY - CabinFloor, 0.9f), woodWall, 0, false);
            for (int a = -1; a <= 1; a += 2)
                for (int b = -1; b <= 1; b += 2)
                    Box("PillarLed", new Vector3(x + a * 0.46f, (CabinFloor + ceilY) / 2f, pillarZ + b * 0.46f), new Vector3(0.05f, ceilY - CabinFloor, 0.05f), led, 0, false);
        }
        // Ticket kiosks and the queue
        for (int i = 0; i < 4; i++)
        {
            // Four kiosks from x 8.5 to 12.7 against the entrance wall; only the kiosk bodies have
            // colliders.
            float kx = 8.5f + i * 1.4f;
            float kz = -14.6f;
            Box("Kiosk", new Vector3(kx, 2.35f, kz), new Vector3(0.75f, 1.5f, 0.5f), kioskBody, _roomLayer);
            Box("KioskScreen", new Vector3(kx, 2.85f, kz + 0.27f), new Vector3(0.55f, 0.4f, 0.03f), screen, 0, false, new Vector3(-12f, 0f, 0f));
            Box("KioskLine", new Vector3(kx, 2.92f, kz + 0.29f), new Vector3(0.4f, 0.04f, 0.01f), screenLine, 0, false, new Vector3(-12f, 0f, 0f));
            Box("KioskTop", new Vector3(kx, 3.13f, kz), new Vector3(0.75f, 0.06f, 0.5f), led, 0, false);
        }
        // Five posts 1.5 m apart with a belt between each neighbouring pair.
        for (int i = 0; i <= 4; i++)
        {
            float qx = 7.6f + i * 1.5f;
            float qz = -12.8f;
            Box("QueuePost", new Vector3(qx, 2.08f, qz), new Vector3(0.07f, 0.95f, 0.07f), chrome, 0, false);
            Box("QueueFoot", new Vector3(qx, 1.62f, qz), new Vector3(0.3f, 0.04f, 0.3f), chrome, 0, false);
            if (i < 4)
                Box("QueueBelt", new Vector3(qx + 0.75f, 2.45f, qz), new Vector3(1.45f, 0.06f, 0.02f), M(new Color(0.1f, 0.15f, 0.45f)), 0, false);
        }
        // Curved snack counter in the back right corner
        var corner = new Vector3(halfW, CabinFloor, zb);
        // Nine segments of 10° each sweep 180° to 270° around the back-right corner at radius 4.4.
        // Each chord is 8.8 × sin 5° + 0.05 ≈ 0.82 m, and the yaw lays the box along the arc.
        for (int i = 0; i < 9; i++)
        {
            float a0 = Mathf.PI + i * (Mathf.PI / 2f) / 9f;
            float a1 = a0 + 0.17453294f;
            float mid = (a0 + a1) / 2f;
            var outDir = new Vector3(Mathf.Cos(mid), 0f, Mathf.Sin(mid));
            Vector3 pos = corner + outDir * 4.4f;
            float len = 8.8f * Mathf.Sin((a1 - a0) / 2f) + 0.05f;
            var euler = new Vector3(0f, -(mid * Mathf.Rad2Deg + 90f), 0f);
            Box("Counter", pos + Vector3.up * 0.55f, new Vector3(len, 1.1f, 0.8f), kioskBody, _roomLayer, true, euler);
            Box("CounterTop", pos + Vector3.up * 1.13f + outDir * 0.05f, new Vector3(len, 0.06f, 0.95f), M(new Color(0.75f, 0.74f, 0.72f)), 0, false, euler);
            Box("CounterLed", pos + Vector3.up * 1.05f + outDir * 0.42f, new Vector3(len, 0.04f, 0.03f), led, 0, false, euler);
            Box("CounterLedLow", pos + Vector3.up * 0.06f + outDir * 0.41f, new Vector3(len, 0.03f, 0.03f), cove, 0, false, euler);
            // Registers stand on segments 1, 4 and 7.
            if (i % 3 == 1)
            {
                Box("Register", pos + Vector3.up * 1.35f - outDir * 0.15f, new Vector3(0.45f, 0.35f, 0.06f), kioskBody, 0, false, euler);
                Box("RegisterScreen", pos + Vector3.up * 1.36f - outDir * 0.12f, new Vector3(0.38f, 0.26f, 0.01f), screen, 0, false, euler);
            }
        }
        for (int i = 0; i < 2; i++)
        {
            float mx = halfW - 1.6f - i * 2.1f;
            Box("MenuScreenFrame", new Vector3(mx, 5.7f, zb - 0.04f), new Vector3(1.9f, 1.1f, 0.06f), kioskBody, 0, false);
            Box("MenuScreen", new Vector3(mx, 5.7f, zb - 0.08f), new Vector3(1.75f, 0.95f, 0.02f), screen, 0, false);
            for (int l = 0; l < 4; l++)
                Box("MenuLine", new Vector3(mx - 0.2f, 6f - l * 0.2f, zb - 0.095f), new Vector3(1.1f, 0.05f, 0.01f), screenLine, 0, false);
        }
        Box("MenuScreenSideFrame", new Vector3(halfW - 0.04f, 6.35f, zb - 2.9f), new Vector3(0.06f, 1.1f, 1.9f), kioskBody, 0, false);
        Box("MenuScreenSide", new Vector3(halfW - 0.08f, 6.35f, zb - 2.9f), new Vector3(0.02f, 0.95f, 1.75f), screen, 0, false);
        Box("DisplayCase", new Vector3(7.5f, CabinFloor + 1.2f, zb - 0.3f), new Vector3(1.6f, 2.4f, 0.55f), kioskBody, _roomLayer);
        Box("DisplayCaseGlow", new Vector3(7.5f, 2.85f, zb - 0.58f), new Vector3(1.35f, 2.1f, 0.02f), M(new Color(1f, 0.72f, 0.42f)), 0, false);
        for (int i = 1; i < 4; i++)
            Box("DisplayShelf", new Vector3(7.5f, CabinFloor + 0.2f + i * 0.52f, zb - 0.6f), new Vector3(1.35f, 0.04f, 0.02f), M(new Color(0.55f, 0.35f, 0.2f)), 0, false);
        var woodColor = new Color(0.42f, 0.26f, 0.16f);
        // Lobby posters use seeds 24 to 28 and leave out the light wash.
        Poster(new Vector3(-7.5f, 3.9f, zb - 0.04f), Vector3.back, woodColor, 24, false);
        for (int i = 0; i < 4; i++)
        {
            float z = -12.8f + (i % 2) * 4.5f;
            bool left = i < 2;
            Poster(new Vector3(left ? -halfW + 0.02f : halfW - 0.02f, 4.2f, z), left ? Vector3.right : Vector3.left, woodColor, 25 + i, false);
        }
        Box("LightboxLed", new Vector3(-7.5f, 5.15f, zb - 0.08f), new Vector3(1.8f, 0.05f, 0.04f), led, 0, false);
        // Planters with colliders by the back wall and beside the entrance; the leaves are stacked
        // boxes, each smaller and turned 37° from the one below.
        foreach (var p in new[] { new Vector2(-10.5f, zb - 0.6f), new Vector2(10.5f, zb - 0.6f), new Vector2(3.4f, -14.3f) })
        {
            Box("Planter", new Vector3(p.x, 2.1f, p.y), new Vector3(0.6f, 1f, 0.6f), M(new Color(0.72f, 0.12f, 0.1f)), _roomLayer);
            for (int l = 0; l < 4; l++)
                Box("Leaves", new Vector3(p.x + Mathf.Sin(l * 1.7f) * 0.15f, 2.9f + l * 0.18f, p.y + Mathf.Cos(l * 1.7f) * 0.15f),
                    new Vector3(0.55f - l * 0.1f, 0.35f, 0.55f - l * 0.1f), M(new Color(0.12f, 0.32f + l * 0.04f, 0.12f)), 0, false, new Vector3(0f, l * 37f, 0f));
        }
        // Three lit bollards on each side of the carpet at x = ±1.9.
        for (int s = -1; s <= 1; s += 2)
        {
            for (int i = 0; i < 3; i++)
            {
                float bx = s * 1.9f;
                float bz = -13.2f + i * 1.6f;
                Box("CarpetBollard", new Vector3(bx, 2f, bz), new Vector3(0.12f, 0.8f, 0.12f), kioskBody, 0, false);
                Box("CarpetBollardLight", new Vector3(bx, 2.46f, bz), new Vector3(0.16f, 0.12f, 0.16f), M(new Color(1f, 0.85f, 0.6f)), 0, false);
            }
        }
    }

    // A slab with the stairwell opening (HoleX0..HoleX1, z below HoleZ) cut out
    private static void SlabWithHole(string name, float y0, float y1, float x0, float x1, float z0, float z1, Material mat, int layer)
    {
        // Up to four slabs around the opening: A left of it, B right of it, C behind HoleZ, and D
        // in front of ZE when the slab reaches further forward. Parts under 0.01 m are skipped, so
        // with z0 = ZE no D is made.
        float y = (y0 + y1) / 2f;
        float t = y1 - y0;
        void Part(string suffix, float ax, float bx, float az, float bz)
        {
            if (bx - ax < 0.01f || bz - az < 0.01f) return;
            Box(name + suffix, new Vector3((ax + bx) / 2f, y, (az + bz) / 2f), new Vector3(bx - ax, t, bz - az), mat, layer);
        }
        float front = Mathf.Max(z0, ZE);
        Part("A", x0, HoleX0, z0, z1);
        Part("B", HoleX1, x1, z0, z1);
        Part("C", HoleX0, HoleX1, HoleZ, z1);
        Part("D", HoleX0, HoleX1, z0, front);
    }

    // Upper storey: outer walls, roof, upper foyer reached by the stairs, and the door into hall 4
    private static void BuildUpperFloor(Material carpet, Material ceiling, Material outside, Material lobbyWall, Material lobbyTrim, Material marquee, Material dark, Material wood)
    {
        int layer = _roomLayer;
        // The upper foyer floor top, 11.1: 1.2 m above the upper hall floor (9.9), the same step
        // the lobby has over the ground hall floors (1.6 over 0.4).
        float floorY = CabinFloor + 9.5f;
        float hallZ = 5f;
        float wallBase = 9.4f;
        // Upper walls run from 9.4 to Top, 9.5 m, on top of the ground-floor walls.
        float upperH = Top - wallBase;
        Box("UpperWallLeft", new Vector3(-22.75f, wallBase + upperH / 2f, 0f), new Vector3(0.5f, upperH, D), lobbyWall, layer);
        Box("UpperWallRight", new Vector3(22.75f, wallBase + upperH / 2f, 0f), new Vector3(0.5f, upperH, D), lobbyWall, layer);
        Box("UpperWallBack", new Vector3(0f, wallBase + upperH / 2f, 15.25f), new Vector3(46f, upperH, 0.5f), outside, layer);
        Box("UpperWallEntrance", new Vector3(0f, wallBase + upperH / 2f, -15.25f), new Vector3(46f, upperH, 0.5f), Lobby(FacadeCream), layer);
        Box("RoofNeon", new Vector3(0f, 19.25f, -15.58f), new Vector3(46f, 0.12f, 0.12f), Lobby(NeonBlue), 0, false);
        Box("Roof", new Vector3(0f, 19.15f, 0f), new Vector3(46f, 0.5f, 31f), ceiling, layer);
        Box("RoofTrim", new Vector3(0f, 19.5f, -15.45f), new Vector3(46.2f, 0.25f, 0.2f), lobbyTrim, 0, false);
        // The hall floor spans 9.7 to Up (9.9) over the halls' z range; the foyer slab is thicker
        // and rises to floorY.
        Box("UpperHallFloor", new Vector3(0f, (9.7f + Up) / 2f, hallZ), new Vector3(BW, Up - 9.7f, HD), carpet, layer);
        SlabWithHole("UpperFoyerFloor", 9.7f, floorY, -22.5f, 22.5f, ZE, ZW, Lobby(new Color(0.09f, 0.08f, 0.09f)), layer);

        // Straight stairs along the entrance wall
        float run = StairX0 - StairX1;
        // The stairs climb 9.5 m over an 18 m run: atan(9.5/18) ≈ 27.8° and a slanted length of
        // √(324 + 90.25) ≈ 20.35 m.
        float rise = floorY - CabinFloor;
        float angle = Mathf.Atan2(rise, run) * Mathf.Rad2Deg;
        float len = Mathf.Sqrt(run * run + rise * rise);
        float stairZ = -13.85f;
        float midX = (StairX0 + StairX1) / 2f;
        float midY = (CabinFloor + floorY) / 2f;
        // A negative rotation about z lifts the -x end, matching stairs that rise toward StairX1.
        var euler = new Vector3(0f, 0f, -angle);
        var rot = Quaternion.Euler(euler);
        Vector3 down = rot * Vector3.down;
        // 9.5 / 0.25 rounds to 38 steps, each 0.25 m high and ≈0.474 m deep. Changing CabinFloor,
        // StairX0/X1 or the floor height changes the count.
        int steps = Mathf.RoundToInt(rise / 0.25f);
        // Each step's height and depth; changing the rise or run changes these values.
        float stepRise = rise / steps;
        float stepRun = run / steps;
        // The only walkable surface is this slanted slope; the step boxes below have no colliders.
        Box("StairSlope", new Vector3(midX, midY + stepRise / 2f, stairZ) + down * 0.06f, new Vector3(len + 0.2f, 0.12f, StairW), wood, layer, true, euler);
        Box("StairSlab", new Vector3(midX, midY, stairZ) + down * 0.45f, new Vector3(len, 0.4f, StairW), outside, 0, false, euler);
        // Step i's top is CabinFloor + i × stepRise, and it is centred half a run in from its lower edge; x
        // decreases as it climbs toward the head at -21.
        for (int i = 1; i <= steps; i++)
        {
            // Steps alternate carpet and wood.
            float top = CabinFloor + i * stepRise;
            float x = StairX0 - (i - 0.5f) * stepRun;
            Box("Step" + i, new Vector3(x, top - 0.16f, stairZ), new Vector3(stepRun, 0.32f, StairW), i % 2 == 0 ? carpet : wood, 0, false);
        }
        // The rail runs along the open side of the stairs at z -12.7, tilted with them.
        float railZ = -12.7f;
        Box("StairRail", new Vector3(midX, midY, railZ) + rot * Vector3.up * 0.55f, new Vector3(len, 1.1f, 0.08f), lobbyTrim, layer, true, euler);
        Box("StairRailTop", new Vector3(midX, midY, railZ) + rot * Vector3.up * 1.12f, new Vector3(len, 0.08f, 0.16f), wood, 0, false, euler);
        // Railing round the stairwell opening
        float holeMidX = (HoleX0 + HoleX1) / 2f;
        float holeMidZ = (ZE + HoleZ) / 2f;
        // Rails guard the opening's back edge (HoleZ) and right edge (HoleX1); the left and front
        // sides are the building walls.
        Box("UpperRailZ", new Vector3(holeMidX, floorY + 0.55f, HoleZ + 0.05f), new Vector3(HoleX1 - HoleX0, 1.1f, 0.08f), lobbyTrim, layer);
        Box("UpperRailX", new Vector3(HoleX1 + 0.05f, floorY + 0.55f, holeMidZ), new Vector3(0.08f, 1.1f, HoleZ - ZE), lobbyTrim, layer);
        Box("UpperRailTopZ", new Vector3(holeMidX, floorY + 1.12f, HoleZ + 0.05f), new Vector3(HoleX1 - HoleX0, 0.08f, 0.16f), wood, 0, false);
        Box("UpperRailTopX", new Vector3(HoleX1 + 0.05f, floorY + 1.12f, holeMidZ), new Vector3(0.16f, 0.08f, HoleZ - ZE), wood, 0, false);

        // Hall 4 front wall with its door
        int upperHall = GroundHalls;
        float ux = HallX(upperHall);
        float wallMidY = (Up + Top) / 2f;
        float wallH = Top - Up;
        // The wall pieces run from each side wall to the 2.6 m door: 21.2 m each when the upper
        // hall is centred at x 0.
        float leftW = ux - 1.3f - -22.5f;
        float rightW = 22.5f - (ux + 1.3f);
        Box("UpperHallWallL", new Vector3(-22.5f + leftW / 2f, wallMidY, ZW), new Vector3(leftW, wallH, WallThickness), lobbyWall, layer);
        Box("UpperHallWallR", new Vector3(22.5f - rightW / 2f, wallMidY, ZW), new Vector3(rightW, wallH, WallThickness), lobbyWall, layer);
        // The door opening spans floorY to floorY + 3.2 (11.1 to 14.3); the wall above fills up to
        // Top.
        Box("UpperDoorTop", new Vector3(ux, (floorY + 3.2f + Top) / 2f, ZW), new Vector3(2.6f, Top - floorY - 3.2f, WallThickness), lobbyWall, layer);
        // The sill fills the 1.2 m between the hall floor (9.9) and the foyer floor (11.1) under
        // the door.
        Box("UpperDoorSill", new Vector3(ux, (Up + floorY) / 2f, ZW), new Vector3(2.6f, floorY - Up, WallThickness), carpet, layer);
        Box("UpperDoorFrame", new Vector3(ux, floorY + 3.2f + 0.1f, -5.3f), new Vector3(3f, 0.2f, 0.06f), lobbyTrim, 0, false);
        Digit(upperHall + 1, new Vector3(ux, floorY + 3.2f + 1.3f, -5.34f), marquee, dark);
        for (int s = -1; s <= 1; s += 2)
            Box("UpperPartition" + s, new Vector3(ux + s * HW / 2f, wallMidY, hallZ), new Vector3(WallThickness, wallH, HD), lobbyWall, layer);
        BuildUpperFoyerDecor(ux, floorY);
    }

    /// <summary>
    /// The configured width is clamped to 6..14 m for both the hall borders and the screens moved
    /// onto the anchors.
    /// </summary>
    private static float ScreenWidth => Mathf.Clamp(Plugin.TheaterScreenWidth.Value, 6f, 14f);

    // One hall: side panels and lamps, raked seating, stage, screen anchor, exit sign and control desk
    private static void BuildHall(int hall, Material dark, Material exitGreen)
    {
        // Builds one hall relative to its HallX/HallY: panels and lamps, a platform at the door,
        // six rows of seats on risers, a stage, a screen border and anchor, an exit sign, a desk
        // with its trigger, and two dimmable lights.
        int layer = _roomLayer;
        float x = HallX(hall);
        // Ground halls get floor 0.4 and top 1.6; the upper hall gets 9.9 and 11.1. top is the
        // height of the foyer floor outside the door.
        float floor = 0.4f + HallY(hall);
        float top = CabinFloor + HallY(hall);
        var panel = Colored(hall, new Color(0.28f, 0.04f, 0.06f));
        var border = Colored(hall, new Color(0.18f, 0.02f, 0.04f));
        var seat = Colored(hall, HallSeatColor(hall));
        var seatBack = Colored(hall, HallSeatColor(hall) * 0.78f);
        var stage = Colored(hall, new Color(0.16f, 0.12f, 0.11f));
        // Hall-bound materials follow that hall's light level; lamps never drop below 15% so they
        // stay visible in a dark hall.
        var lamp = Colored(hall, new Color(1f, 0.85f, 0.55f), 0.15f);
        float midZ = 5f;
        for (int s = -1; s <= 1; s += 2)
        {
            Box($"H{hall}Panel{s}", new Vector3(x + s * 7.25f, floor + 2.8f, midZ), new Vector3(0.1f, 5.2f, 19.6f), panel, 0, false);
            for (int i = 0; i < 3; i++)
                Box($"H{hall}Lamp{s}{i}", new Vector3(x + s * 7.15f, floor + 5.2f, -1f + i * 5.5f), new Vector3(0.1f, 0.5f, 0.3f), lamp, 0, false);
        }
        // The platform fills z -5 to -2.2 from the hall floor up to the foyer level, so the door
        // opens level onto it.
        Box($"H{hall}Platform", new Vector3(x, (floor + top) / 2f, -3.6f), new Vector3(14.6f, top - floor, 2.8f), stage, layer);
        for (int row = 0; row < 6; row++)
        {
            // Rows run from z 9 (row 0, on the floor) back to z -1 (row 5, raised 5/6 of the 1.2 m
            // step). Each raised row stands on a riser filling down to the floor, so the seating
            // climbs toward the door.
            float rz = 9f - row * 2f;
            float ry = floor + row * ((top - floor) / 6f);
            if (row > 0)
                Box($"H{hall}Riser{row}", new Vector3(x, (floor + ry) / 2f, rz - 0.2f), new Vector3(14.6f, ry - floor, 2f), stage, layer);
            for (int i = 0; i < 8; i++)
            {
                // Two blocks of four seats 1.3 m apart, from -5.4 to -1.5 and from 1.5 to 5.4,
                // leaving a 3 m centre aisle.
                float sx = x + (i < 4 ? -5.4f + i * 1.3f : 1.5f + (i - 4) * 1.3f);
                Box($"H{hall}Seat{row}_{i}", new Vector3(sx, ry + 0.25f, rz), new Vector3(1.05f, 0.5f, 0.85f), seat, layer);
                Box($"H{hall}Back{row}_{i}", new Vector3(sx, ry + 0.85f, rz - 0.38f), new Vector3(1.05f, 0.9f, 0.15f), seatBack, layer);
            }
        }
        Box($"H{hall}Stage", new Vector3(x, floor + 0.3f, 13.6f), new Vector3(14.6f, 0.6f, 2.8f), stage, layer);
        float sw = ScreenWidth;
        // The screen is 16:9 and its centre sits at the larger of 0.9 m plus half its height, or
        // vertically centred in H with 0.5 m added. Example: width 10 gives height 5.625 and
        // centre floor + 3.71.
        float sh = sw * 9f / 16f;
        float sy = floor + Mathf.Max(0.9f + sh / 2f, (H - sh) / 2f + 0.5f);
        Box($"H{hall}ScreenBorder", new Vector3(x, sy, 14.95f), new Vector3(sw + 0.5f, sh + 0.4f, 0.1f), border, 0, false);
        // The anchor sits 0.15 m in front of the border and stays unrotated relative to the room,
        // so a screen placed on it faces the seats.
        var anchor = new GameObject("ScreenAnchor" + (hall + 1));
        anchor.transform.SetParent(_room!.transform, false);
        anchor.transform.localPosition = new Vector3(x, sy, 14.8f);
        anchor.transform.localRotation = Quaternion.identity;
        _anchors[hall] = anchor.transform;
        // The exit sign hangs above the door, on the hall side of the front wall.
        Box($"H{hall}ExitSign", new Vector3(x, top + 3.6f, -4.77f), new Vector3(1.4f, 0.45f, 0.06f), exitGreen, 0, false);
        // The desk stands on the platform at foyer level, 3.4 m right of the door.
        var desk = new Vector3(x + 3.4f, top, -3.4f);
        Box($"H{hall}Desk", desk + new Vector3(0f, 0.5f, 0f), new Vector3(2.2f, 1f, 0.9f), dark, layer);
        Box($"H{hall}DeskTop", desk + new Vector3(0f, 1.05f, 0f), new Vector3(2.3f, 0.1f, 1f), stage, 0, false);
        Box($"H{hall}DeskScreen", desk + new Vector3(0f, 1.45f, -0.25f), new Vector3(1.2f, 0.7f, 0.08f), exitGreen, 0, false, new Vector3(-15f, 0f, 0f));
        // Stored in world space 1 m above the desk base, for DeskKeyFallback's distance check.
        _deskPos[hall] = _room.transform.TransformPoint(desk + new Vector3(0f, 1f, 0f));
        // The callback captures this copy and opens the menu for this hall when the trigger is
        // used.
        int h = hall;
        CinemaTriggers.Make(_room.transform, desk + new Vector3(0f, 1.2f, 0f), new Vector3(2.4f, 1f, 1.2f), $"Hall {hall + 1} controls : [E]", () => CinemaMenu.Instance?.Open(h));
        // Both lights belong to the hall, so they are registered for dimming and start at its
        // current level.
        AddLight(new Vector3(x, floor + H - 0.6f, midZ + 3f), 650f, 20f, new Color(1f, 0.85f, 0.7f), hall);
        AddLight(new Vector3(x, floor + H - 0.6f, -2f), 450f, 14f, new Color(1f, 0.85f, 0.7f), hall);
    }

    private static Color HallSeatColor(int hall)
    {
        // Hall 0 gets red through the default branch, and any other index also falls back to red.
        switch (hall)
        {
            case 1: return new Color(0.12f, 0.22f, 0.55f);
            case 2: return new Color(0.12f, 0.4f, 0.18f);
            case 3: return new Color(0.38f, 0.12f, 0.5f);
            default: return new Color(0.55f, 0.08f, 0.1f);
        }
    }

    // A seven-segment hall number over a door
    private static void Digit(int n, Vector3 center, Material lit, Material plate)
    {
        // Index n picks the lit segments, clamped to 0..9; the halls use 1 to 4.
        string[] patterns = { "abcdef", "bc", "abged", "abgcd", "fgbc", "afgcd", "afgedc", "abc", "abcdefg", "abcdfg" };
        string segs = patterns[Mathf.Clamp(n, 0, 9)];
        // A segment is drawn only when its letter is in the chosen pattern.
        void Seg(char c, Vector3 pos, Vector3 size)
        {
            if (segs.IndexOf(c) >= 0) Box($"Digit{n}{c}", center + pos, size, lit, 0, false);
        }
        // The plate sits 0.03 m behind the segments on the lobby side.
        Box("DigitPlate" + n, center + new Vector3(0f, 0f, 0.03f), new Vector3(1.2f, 1.7f, 0.04f), plate, 0, false);
        Seg('a', new Vector3(0f, 0.6f, 0f), new Vector3(0.7f, 0.14f, 0.05f));
        Seg('g', new Vector3(0f, 0f, 0f), new Vector3(0.7f, 0.14f, 0.05f));
        Seg('d', new Vector3(0f, -0.6f, 0f), new Vector3(0.7f, 0.14f, 0.05f));
        Seg('f', new Vector3(-0.35f, 0.3f, 0f), new Vector3(0.14f, 0.6f, 0.05f));
        Seg('b', new Vector3(0.35f, 0.3f, 0f), new Vector3(0.14f, 0.6f, 0.05f));
        Seg('e', new Vector3(-0.35f, -0.3f, 0f), new Vector3(0.14f, 0.6f, 0.05f));
        Seg('c', new Vector3(0.35f, -0.3f, 0f), new Vector3(0.14f, 0.6f, 0.05f));
    }

    /// <summary>
    /// The tip is shown after a 4 s delay.
    /// </summary>
    private static IEnumerator TipLater(string text)
    {
        yield return new WaitForSeconds(4f);
        CinemaScreen.Tip(MoonName, text, false);
    }

    /// <summary>
    /// Returns the player, pauses playing hall screens from the host, moves screens back, closes
    /// the menu and the popcorn corner, then destroys the root and every tracked asset. Poster
    /// textures and light levels are kept.
    /// </summary>
    private static void DestroyRoom()
    {
        var p = GameNetworkManager.Instance?.localPlayerController;
        // This runs before the root is destroyed, because LocalPlayerInRoom needs _room to measure
        // the player's position.
        if (p != null && !p.isPlayerDead && LocalPlayerInRoom) ReturnToShip(p);
        var nm = NetworkManager.Singleton;
        // Without a listening network manager, this peer counts as host.
        bool isHost = nm == null || !nm.IsListening || nm.IsServer;
        for (int i = 0; i < Halls; i++)
        {
            var screen = CinemaScreen.Get(i);
            if (screen == null) continue;
            // Screen 0 is left playing when the ship screen option is on; other playing screens
            // get a pause request, sent only from the host.
            bool shipScreen = i == 0 && Plugin.ShipScreen.Value;
            if (isHost && screen.IsPlaying && !shipScreen) CinemaNet.Request(CinemaAction.Pause, "", 0d, i);
            screen.MoveBackToShip();
        }
        // Closing the menu and clearing the popcorn corner before the root goes keeps them from
        // pointing at destroyed objects.
        CinemaMenu.Instance?.Close();
        CinemaPopcorn.ClearCorner();
        Object.Destroy(_room);
        _room = null;
        // Clearing the anchors leaves no references to destroyed transforms.
        Array.Clear(_anchors, 0, _anchors.Length);
        // Materials and volume assets are not children of the root, so they are destroyed here
        // explicitly.
        foreach (var asset in RoomAssets)
            if (asset != null) Object.Destroy(asset);
        RoomAssets.Clear();
        // The dim lists, material cache and poster materials refer to destroyed assets, so they
        // are emptied.
        DimMats.Clear();
        _matCache.Clear();
        PosterMats.Clear();
        DimLights.Clear();
    }

    /// <summary>
    /// Sends the local player back to the ship if they are inside the building; the building itself
    /// is left standing.
    /// </summary>
    public static void OnShipLeaving()
    {
        var p = GameNetworkManager.Instance?.localPlayerController;
        if (p != null && !p.isPlayerDead && LocalPlayerInRoom) ReturnToShip(p);
    }

    /// <summary>
    /// Index -1 (the lobby) and any out-of-range value read as full brightness, so lights and
    /// materials outside the halls stay at full lumen and colour.
    /// </summary>
    public static float LightLevelOf(int hall)
    {
        if (hall < 0 || hall >= Halls) return 1f;
        return LightLevels[hall];
    }

    /// <summary>
    /// Colored ties a material to a hall with an optional minimum level; Lobby makes one that is
    /// never dimmed.
    /// </summary>
    private static Material Colored(int hall, Color c, float minLevel = 0f) => Dimmable(c, minLevel, hall);

    private static Material Lobby(Color c) => Dimmable(c, 0f, -1);

    /// <summary>Flat material; with a hall it follows that hall's light level.</summary>
    public static Material Dimmable(Color c, float minLevel = 0f, int hall = -1)
    {
        // Every material made here goes into RoomAssets, so DestroyRoom frees it.
        var mat = CinemaScreen.CreateFlatMaterial(c);
        RoomAssets.Add(mat);
        if (hall >= 0)
        {
            DimMats.Add(new Dimmed { Mat = mat, Base = c, Min = minLevel, Hall = hall });
            // The current level is applied at once, so a hall built while dimmed starts dim.
            ApplyLevel(mat, c, minLevel, LightLevelOf(hall));
        }
        return mat;
    }

    /// <summary>
    /// Scales RGB by the larger of level and min and keeps alpha. Example: level 0.02 and min 0.15
    /// scale by 0.15. Both unlit and base colour properties are set when the shader has them.
    /// </summary>
    private static void ApplyLevel(Material m, Color baseColor, float min, float level)
    {
        float k = Mathf.Max(level, min);
        var c = new Color(baseColor.r * k, baseColor.g * k, baseColor.b * k, baseColor.a);
        if (m.HasProperty("_UnlitColor")) m.SetColor("_UnlitColor", c);
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
    }

    /// <summary>
    /// Destroyed materials and lights are dropped first, then only entries of this hall are
    /// updated.
    /// </summary>
    private static void ApplyAll(int hall)
    {
        DimMats.RemoveAll(d => d.Mat == null);
        foreach (var d in DimMats)
            if (d.Hall == hall) ApplyLevel(d.Mat, d.Base, d.Min, LightLevelOf(hall));
        DimLights.RemoveAll(l => l.light == null);
        foreach (var (light, lumen, lightHall) in DimLights)
            if (lightHall == hall) light.SetIntensity(lumen * LightLevelOf(hall), LightUnit.Lumen);
    }

    /// <summary>
    /// RegisterNet and UnregisterNet manage the same message name; unregistering also resets every
    /// hall to full light.
    /// </summary>
    public static void RegisterNet(CustomMessagingManager mm)
    {
        mm.RegisterNamedMessageHandler(LightsMsg, OnLights);
    }

    public static void UnregisterNet(CustomMessagingManager mm)
    {
        mm?.UnregisterNamedMessageHandler(LightsMsg);
        for (int i = 0; i < Halls; i++) LightLevels[i] = 1f;
    }

    /// <summary>Sets a hall's light level: directly on the host (and sent to everyone), else asked of the host.</summary>
    public static void RequestLights(int hall, float level)
    {
        // Invalid halls are ignored, and the level is clamped to MinLights..1 before use or
        // sending.
        if (hall < 0 || hall >= Halls) return;
        level = Mathf.Clamp(level, MinLights, 1f);
        var nm = NetworkManager.Singleton;
        // The host, or a session with no network, applies the change directly and sends the result
        // to all clients.
        if (nm == null || !nm.IsListening || nm.IsServer)
        {
            SetLights(hall, level);
            BroadcastLights(hall);
            return;
        }
        // A client sends one byte for the hall and a float for the level (5 bytes in an 8-byte
        // buffer) to the server, reliably and in order.
        using var writer = new FastBufferWriter(8, Allocator.Temp);
        writer.WriteValueSafe((byte)hall);
        writer.WriteValueSafe(level);
        nm.CustomMessagingManager.SendNamedMessage(LightsMsg, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
    }

    /// <summary>Host only: sends a hall's light level to one client or to all clients.</summary>
    public static void BroadcastLights(int hall, ulong? onlyTo = null)
    {
        // Only a listening server sends; clients and offline sessions return.
        var nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsListening || !nm.IsServer) return;
        // With no target given, every connected client except the server itself receives the
        // message; with an empty list, nothing is sent.
        ulong[] targets = onlyTo.HasValue ? new[] { onlyTo.Value } : nm.ConnectedClientsIds.Where(id => id != NetworkManager.ServerClientId).ToArray();
        if (targets.Length == 0) return;
        using var writer = new FastBufferWriter(8, Allocator.Temp);
        writer.WriteValueSafe((byte)hall);
        writer.WriteValueSafe(LightLevelOf(hall));
        nm.CustomMessagingManager.SendNamedMessage(LightsMsg, targets, writer, NetworkDelivery.ReliableSequenced);
    }

    /// <summary>
    /// Runs on both sides. A client applies what the host sent; the server applies a client's
    /// request and re-sends it to all clients, including the one that asked.
    /// </summary>
    private static void OnLights(ulong sender, FastBufferReader reader)
    {
        reader.ReadValueSafe(out byte hall);
        reader.ReadValueSafe(out float level);
        // Hall indexes beyond the last hall are ignored.
        if (hall >= Halls) return;
        SetLights(hall, level);
        if (NetworkManager.Singleton.IsServer) BroadcastLights(hall);
    }

    private static void SetLights(int hall, float level)
    {
        // The value is clamped again, so a level received over the network stays within
        // MinLights..1.
        LightLevels[hall] = Mathf.Clamp(level, MinLights, 1f);
        ApplyAll(hall);
    }

    /// <summary>
    /// Places a unit cube under _room at the given local position, scale and optional rotation, on
    /// the given layer. Shadows are off, and the collider is removed unless asked for.
    /// </summary>
    private static void Box(string name, Vector3 localPos, Vector3 size, Material mat, int layer, bool collider = true, Vector3? euler = null)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        go.layer = layer;
        go.transform.SetParent(_room!.transform, false);
        go.transform.localPosition = localPos;
        go.transform.localScale = size;
        // A rotation is applied only when one is passed; the default is the parent's orientation.
        if (euler.HasValue) go.transform.localEulerAngles = euler.Value;
        var r = go.GetComponent<Renderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = ShadowCastingMode.Off;
        if (!collider) Object.Destroy(go.GetComponent<Collider>());
    }

    // E near a hall's control desk opens its menu when no game trigger is hovered
    private static void DeskKeyFallback(PlayerControllerB p)
    {
        // Does nothing while a menu or the terminal is open or a game trigger is hovered, so the E
        // key never serves two uses.
        if (CinemaMenu.IsOpen || p.inTerminalMenu || p.quickMenuManager.isMenuOpen || p.hoveringOverTrigger != null) return;
        var keyboard = Keyboard.current;
        if (keyboard == null || !keyboard.eKey.wasPressedThisFrame) return;
        for (int i = 0; i < Halls; i++)
        {
            // Opens the first desk within 2.2 m of the player, comparing squared distances.
            if ((p.transform.position - _deskPos[i]).sqrMagnitude < 2.2f * 2.2f)
            {
                CinemaMenu.Instance?.Open(i);
                return;
            }
        }
    }

    // Local volume inside the building: no fog, little bloom, fixed exposure
    private static void AddInteriorVolume()
    {
        // Failure to build the volume is logged and leaves the building without it.
        try
        {
            var go = new GameObject("InteriorVolume");
            // The layer is copied from an existing Volume, or 0 when none is found.
            var existing = Object.FindObjectsOfType<Volume>().FirstOrDefault();
            go.layer = existing != null ? existing.gameObject.layer : 0;
            go.transform.SetParent(_room!.transform, false);
            // The trigger box is 45 × 19.4 × 30 m centred at y 9.7, covering both storeys from
            // floor 0 to 19.4.
            go.transform.localPosition = new Vector3(0f, 9.7f, 0f);
            var box = go.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(BW, 19.4f, D);
            var volume = go.AddComponent<Volume>();
            volume.isGlobal = false;
            // Priority 1000 makes this local volume win over others where they overlap; blending
            // fades it in over 1.5 m at the edges.
            volume.priority = 1000f;
            volume.blendDistance = 1.5f;
            volume.weight = 1f;
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            var fog = profile.Add<Fog>(true);
            fog.enabled.Override(false);
            fog.enableVolumetricFog.Override(false);
            // Bloom is almost off, and fog is turned off inside; exposure is fixed at the
            // configured value.
            profile.Add<Bloom>(true).intensity.Override(0.05f);
            var exposure = profile.Add<Exposure>(true);
            exposure.mode.Override(ExposureMode.Fixed);
            exposure.fixedExposure.Override(Plugin.TheaterExposure.Value);
            volume.sharedProfile = profile;
            // The profile and its components are created at run time, so they go into RoomAssets
            // for cleanup.
            RoomAssets.AddRange(profile.components);
            RoomAssets.Add(profile);
            Plugin.Log.LogInfo($"Theater interior volume on layer {go.layer} (exposure {Plugin.TheaterExposure.Value})");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Theater interior volume failed: " + e);
        }
    }

    /// <summary>
    /// Adds an HD point light under _room; failures are logged and leave an empty object behind.
    /// </summary>
    private static void AddLight(Vector3 localPos, float lumen, float range, Color color, int hall)
    {
        var go = new GameObject("Light");
        go.transform.SetParent(_room!.transform, false);
        go.transform.localPosition = localPos;
        try
        {
            var data = go.AddHDLight(HDLightTypeAndShape.Point);
            data.SetRange(range);
            data.SetColor(color, -1f);
            // Hall lights are recorded before their intensity is set, so later level changes find
            // them; lobby lights (hall -1) are not recorded.
            if (hall >= 0) DimLights.Add((data, lumen, hall));
            // The intensity is the full lumen times the hall's current level; for hall -1 the
            // factor is 1.
            data.SetIntensity(lumen * LightLevelOf(hall), LightUnit.Lumen);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Could not add theater light: " + e.Message);
        }
    }
}

// The example host's part of the game: the ship's scene with its terminal, moons, items, players
// and managers, as the game builds them before a round starts.
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Ship.Build makes every object and asset of the scene in code and returns the StartOfRound that
/// Program keeps.
/// </summary>
static class Ship
{
    /// <summary>
    /// Each entry gives the terminal word, the planet name, the scene name and the route cost. Its
    /// index becomes the level ID and the reroute target of its confirm node, and only the first
    /// three appear in the moons catalogue.
    /// </summary>
    static readonly (string name, string planet, string scene, int cost)[] Moons =
    {
        ("experimentation", "41 Experimentation", "Level1Experimentation", 0),
        ("assurance", "220 Assurance", "Level2Assurance", 0),
        ("vow", "56 Vow", "Level3Vow", 0),
        ("company", "71 Gordion", "CompanyBuilding", 0),
    };

    static Transform Child(Transform parent, string name, Vector3 local)
    {
        var t = new GameObject(name).transform;
        // With worldPositionStays false and localPosition set afterwards, the child sits at local,
        // measured from its parent.
        t.SetParent(parent, false);
        t.localPosition = local;
        return t;
    }

    public static StartOfRound Build(ulong localClientId)
    {
        var environment = new GameObject("Environment").transform;
        // The ship stands at the origin, so its children's local positions are also their world
        // positions.
        var ship = Child(environment, "HangarShip", Vector3.zero);

        var room = Child(ship, "ShipInnerRoomBounds", new Vector3(0f, 1.5f, 0f));
        var bounds = room.gameObject.AddComponent<BoxCollider>();
        // Centred at height 1.5 with a size of 6 by 3 by 14, the room spans x -3 to 3, y 0 to 3
        // and z -7 to 7. It is a trigger, so it blocks nothing, and Program.Goto tests positions
        // against it.
        bounds.size = new Vector3(6f, 3f, 14f);
        bounds.isTrigger = true;

        var mapScreen = Child(ship, "MapScreen", new Vector3(2.5f, 1.5f, 3f)).gameObject.AddComponent<ManualCameraRenderer>();
        // The 512 by 512 render texture feeds both the base colour map and the emissive map of the
        // map screen's material.
        var monitor = new RenderTexture(512, 512, 0) { name = "MapTexture" };
        mapScreen.onScreenMat = new Material(Shader.Find("HDRP/Lit")) { name = "MapScreenMat" };
        mapScreen.onScreenMat.SetTexture("_BaseColorMap", monitor);
        mapScreen.onScreenMat.SetTexture("_EmissiveColorMap", monitor);

        var levels = Moons.Select((m, i) =>
        {
            var level = ScriptableObject.CreateInstance<SelectableLevel>();
            level.name = m.scene;
            level.PlanetName = m.planet;
            level.sceneName = m.scene;
            // levelID equals the array index, which the confirm nodes also use to name their moon.
            level.levelID = i;
            level.riskLevel = "B";
            return level;
        }).ToArray();

        var sor = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        sor.levels = levels;
        sor.currentLevel = levels[0];
        sor.elevatorTransform = ship;
        sor.shipInnerRoomBounds = bounds;
        sor.outsideShipSpawnPosition = Child(ship, "OutsideShipSpawn", new Vector3(0f, 0.2f, 9f));
        sor.middleOfShipNode = Child(ship, "MiddleOfShip", new Vector3(0f, 0.2f, 0f));
        // Slot i stands at x -1 when i is even and 1 when odd, and at z -1 for slots 0 and 1 and 1
        // for slots 2 and 3; slot 3 is at (1, 0.2, 1).
        sor.playerSpawnPositions = Enumerable.Range(0, 4)
            .Select(i => Child(ship, "PlayerSpawn" + i, new Vector3(i % 2 == 0 ? -1f : 1f, 0.2f, i < 2 ? -1f : 1f))).ToArray();
        sor.mapScreen = mapScreen;

        sor.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        var axle = ScriptableObject.CreateInstance<Item>();
        axle.itemName = "Large axle";
        axle.twoHanded = true;
        var flashlight = ScriptableObject.CreateInstance<Item>();
        flashlight.itemName = "Flashlight";
        flashlight.grabAnim = "HoldFlashlight";
        flashlight.grabSFX = new AudioClip { name = "Grab" };
        flashlight.dropSFX = new AudioClip { name = "Drop" };
        sor.allItemsList.itemsList.AddRange(new[] { axle, flashlight });

        // There is one player per spawn, and the local one is the slot at localClientId, so that
        // id must be 0 to 3. Its camera becomes the active one, and it is registered as the
        // manager's local player.
        sor.allPlayerScripts = Enumerable.Range(0, 4).Select(i => MakePlayer(i, sor.playerSpawnPositions[i].position)).ToArray();
        var local = sor.allPlayerScripts[localClientId];
        local.isPlayerControlled = true;
        sor.activeCamera = local.gameplayCamera;
        GameNetworkManager.Instance.localPlayerController = local;

        BuildTerminal(ship, levels);

        new GameObject("HUDManager").AddComponent<HUDManager>();
        new GameObject("RoundManager").AddComponent<RoundManager>().spawnedScrapContainer = Child(environment, "ScrapContainer", Vector3.zero);
        var time = new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
        time.sunDirect = Child(time.transform, "SunDirect", Vector3.zero).gameObject.AddComponent<Light>();
        time.sunDirect.type = LightType.Directional;
        time.sunIndirect = Child(time.transform, "SunIndirect", Vector3.zero).gameObject.AddComponent<Light>();
        time.sunIndirect.type = LightType.Directional;
        var sounds = new GameObject("SoundManager").AddComponent<SoundManager>();
        sounds.ambienceAudio = sounds.gameObject.AddComponent<AudioSource>();
        sounds.ambienceAudioNonDiagetic = Child(sounds.transform, "NonDiagetic", Vector3.zero).gameObject.AddComponent<AudioSource>();
        new GameObject("SkyAndFogGlobalVolume").AddComponent<Volume>();
        return sor;
    }

    static PlayerControllerB MakePlayer(int slot, Vector3 at)
    {
        var p = new GameObject("Player" + slot).AddComponent<PlayerControllerB>();
        // The player's client id equals its slot, which Program.Frame relies on when it marks
        // connected players.
        p.playerClientId = (ulong)slot;
        p.transform.position = at;
        p.quickMenuManager = p.gameObject.AddComponent<QuickMenuManager>();
        p.thisPlayerModel = Child(p.transform, "ScavengerModel", Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
        p.thisPlayerModel.gameObject.layer = LayerMask.NameToLayer("Player");
        // The head point is 1.6 up and the camera 0.1 ahead of it at the same height; the head
        // costume container sits on the head point.
        p.playerGlobalHead = Child(p.transform, "PlayerHead", new Vector3(0f, 1.6f, 0f));
        p.headCostumeContainer = Child(p.playerGlobalHead, "HeadCostumeContainer", Vector3.zero);
        p.gameplayCamera = Child(p.transform, "MainCamera", new Vector3(0f, 1.6f, 0.1f)).gameObject.AddComponent<Camera>();
        return p;
    }

    static TerminalKeyword Keyword(string word, bool verb = false)
    {
        var k = ScriptableObject.CreateInstance<TerminalKeyword>();
        k.name = k.word = word;
        k.isVerb = verb;
        return k;
    }

    /// <summary>
    /// A node defaults to cost 0 and reroute -1; the ask nodes pass -2 and the confirm nodes pass
    /// the moon's index.
    /// </summary>
    static TerminalNode Node(string text, int cost = 0, int reroute = -1)
    {
        var n = ScriptableObject.CreateInstance<TerminalNode>();
        n.displayText = text;
        n.itemCost = cost;
        n.buyRerouteToMoon = reroute;
        return n;
    }

    static void BuildTerminal(Transform ship, SelectableLevel[] levels)
    {
        // The terminal and its trigger share one object at (-2.5, 1.2, 4). The hover tip is what
        // Program.Interact matches, for example with "interact terminal".
        var go = Child(ship, "Terminal", new Vector3(-2.5f, 1.2f, 4f)).gameObject;
        var terminal = go.AddComponent<Terminal>();
        var trigger = go.AddComponent<InteractTrigger>();
        trigger.hoverTip = "Access terminal : [E]";
        trigger.hoverIcon = Sprite.Create(new Texture2D(16, 16), new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f));
        trigger.onInteract = new InteractEvent();

        var moons = Keyword("moons");
        // The catalogue names each of the first three moons by the second word of its planet name,
        // so "41 Experimentation" is listed as "Experimentation".
        moons.specialKeywordResult = Node("Welcome to the exomoons catalogue.\nTo route the autopilot to a moon, use the word ROUTE.\nTo learn about any moon, use the word INFO.\n____________________________\n\n"
            + "* The Company building   //   Buying at [companyBuyingPercent].\n\n"
            + string.Concat(levels.Take(3).Select(l => $"* {l.PlanetName.Split(' ')[1]} [planetTime]\n")) + "\n");
        var route = Keyword("route", true);
        var info = Keyword("info", true);
        var confirm = Keyword("confirm");
        var deny = Keyword("deny");
        var denied = Node("You have cancelled the order.\n\n");
        // The Select is lazy: the appends to route and info run once, when nouns.ToArray() builds
        // the keyword list. Enumerating nouns again would append each moon again.
        var nouns = Moons.Select((m, i) =>
        {
            var noun = Keyword(m.name);
            noun.defaultVerb = route;
            // Every moon gets its own ask node. Confirm leads to a routing node with the moon's
            // cost and index, and deny leads to the one shared cancel node.
            var ask = Node($"The cost to route to {levels[i].PlanetName} is [totalCost]. It is currently [currentPlanetTime] on this moon.\n\nPlease CONFIRM or DENY.\n\n", m.cost, -2);
            ask.terminalOptions = new[]
            {
                new CompatibleNoun(confirm, Node($"Routing autopilot to {levels[i].PlanetName}.\nYour new balance is [playerCredits].\n\n", m.cost, i)),
                new CompatibleNoun(deny, denied),
            };
            route.compatibleNouns = route.compatibleNouns.Append(new CompatibleNoun(noun, ask)).ToArray();
            info.compatibleNouns = info.compatibleNouns.Append(new CompatibleNoun(noun, Node($"{levels[i].PlanetName}\n----------------------\n\n{levels[i].riskLevel} risk.\n\n"))).ToArray();
            return noun;
        });
        terminal.terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
        terminal.terminalNodes.allKeywords = new[] { moons, route, info, confirm, deny }.Concat(nouns.ToArray()).ToArray();
        // The catalogue list holds the same first three levels as the catalogue text, without the
        // company.
        terminal.moonsCatalogueList = levels.Take(3).ToArray();
    }
}

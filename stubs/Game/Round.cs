// Stand-in for the host game's round: the network manager object, StartOfRound with its levels,
// landing (the moon's scene loads, then the ship is down) and leaving (back in orbit soon after,
// the moon's scene gone), and the managers whose fields the plugin reads. The methods that the
// plugin's Harmony patches hook are not inlined.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.SceneManagement;

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;

    void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public enum LevelWeatherType { None = -1 }
public class RandomWeatherWithVariables { }
public class SpawnableEnemyWithRarity { }
public class SpawnableItemWithRarity { }

public class SelectableLevel : ScriptableObject
{
    public string PlanetName, sceneName, riskLevel, LevelDescription;
    public int levelID;
    public bool planetHasTime = true, spawnEnemiesAndScrap = true, overrideWeather;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    public RandomWeatherWithVariables[] randomWeathers = new RandomWeatherWithVariables[0];
    public List<SpawnableEnemyWithRarity> Enemies = new(), OutsideEnemies = new(), DaytimeEnemies = new();
    public int maxEnemyPowerCount, maxOutsideEnemyPowerCount, maxDaytimeEnemyPowerCount;
    public List<SpawnableItemWithRarity> spawnableScrap = new();
    public int minScrap, maxScrap;
}

public class ManualCameraRenderer : MonoBehaviour
{
    public Material onScreenMat;
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public SelectableLevel[] levels = new SelectableLevel[0];
    public SelectableLevel currentLevel;
    public bool inShipPhase = true, shipHasLanded, shipIsLeaving;
    public Transform elevatorTransform, outsideShipSpawnPosition, middleOfShipNode;
    public Transform[] playerSpawnPositions;
    public Collider shipInnerRoomBounds;
    public ManualCameraRenderer mapScreen;
    public AllItemsList allItemsList;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public int collidersAndRoomMaskAndDefault = 1 << 0 | 1 << 8 | 1 << 11;
    public Camera activeCamera;
    Scene _moonScene;

    void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    public void ChangeLevel(int levelID) => currentLevel = levels[levelID];

    /// <summary>The lever in orbit: the routed moon's scene loads and the ship lands on it.</summary>
    public bool StartGame()
    {
        if (!inShipPhase || currentLevel == null) return false;
        inShipPhase = false;
        _moonScene = SceneManager.CreateScene(currentLevel.sceneName);
        BuildScenery(_moonScene);
        StartCoroutine(Land());
        return true;
    }

    IEnumerator Land()
    {
        yield return new WaitForSeconds(1.5f);
        shipHasLanded = true;
    }

    // A little of a moon: ground to stand on, a lamp, and the wind.
    static void BuildScenery(Scene scene)
    {
        var ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
        ground.name = "MoonGround";
        ground.transform.position = new Vector3(0f, -0.6f, 0f);
        ground.transform.localScale = new Vector3(300f, 1f, 300f);
        var lamp = new GameObject("MoonLamp");
        lamp.AddComponent<Light>().type = LightType.Point;
        lamp.transform.position = new Vector3(10f, 4f, 10f);
        var wind = new GameObject("MoonWind");
        var audio = wind.AddComponent<AudioSource>();
        audio.loop = true;
        audio.volume = 0.8f;
        foreach (var go in new[] { ground, lamp, wind }) SceneManager.MoveGameObjectToScene(go, scene);
    }

    /// <summary>The lever on a moon: the ship takes off and is back in orbit soon after.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave()
    {
        if (inShipPhase || shipIsLeaving) return;
        shipIsLeaving = true;
        StartCoroutine(Leave());
    }

    IEnumerator Leave()
    {
        yield return new WaitForSeconds(2f);
        shipHasLanded = false;
        if (_moonScene.IsValid()) SceneManager.UnloadScene(_moonScene);
        shipIsLeaving = false;
        inShipPhase = true;
    }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }
    void Awake() => Instance = this;

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        System.Console.WriteLine($"TIP {headerText}: {bodyText.Replace("\n", " ")}");
    }
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance { get; private set; }
    public Transform spawnedScrapContainer;
    void Awake() => Instance = this;
}

public class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance { get; private set; }
    public Light sunDirect, sunIndirect;
    void Awake() => Instance = this;
}

public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance { get; private set; }
    public AudioSource ambienceAudio, ambienceAudioNonDiagetic;
    void Awake() => Instance = this;
}

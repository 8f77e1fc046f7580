using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace CinemaMod
{
// The ground around the docked ship: one piece of green field with a black
// road from the ship to the building, hills, trees and rocks, and a fence
// around it all. The moon's own scenery is hidden meanwhile.
static class CinemaTerrain
{
    // The tarmac goes from the ship to the doors.
    private const float RoadStart = 2f;   // in front of the ship door
    private const float RoadEnd = 51f;    // just short of the building
    private const float RoadWidth = 4f;

    // The size of the field.
    private const float Size = 360f;      // metres, world units
    /// <summary>
    /// Size / Step must be a whole number for the grid to reach the far edge: 360 / 3 = 120 cells.
    /// </summary>
    private const float Step = 3f;        // one grid cell
    private const int Seed = 4711;

    public static readonly Vector3 BuildingLocal = new Vector3(0f, 0f, 72f);

    private static GameObject _root;
    private static readonly List<Object> Assets = new List<Object>();          // destroyed on leaving
    private static readonly List<Behaviour> HiddenBehaviours = new List<Behaviour>();
    private static readonly List<Renderer> HiddenRenderers = new List<Renderer>();
    private static readonly List<Collider> HiddenColliders = new List<Collider>();
    private static readonly List<(AudioSource source, float volume)> WindSources = new List<(AudioSource source, float volume)>(); // the moon's looping sounds
    private static float _windFactor = 1f;   // 1 = on the moon, 0 = inside the building
    private static float _builtDoorY;   // the door level we planted the ground at
    /// <summary>
    /// One-shot flag for CorrectAfterLanding, reset on every Build.
    /// </summary>
    private static bool _corrected;
    private static float _builtTime;
    private static readonly List<Collider> SolidColliders = new List<Collider>(); // the ground's, off while the ship lands

    /// <summary>
    /// Unity's null check, so a root destroyed elsewhere also counts as not built.
    /// </summary>
    public static bool Built { get { return _root != null; } }
    public static Transform Root { get { return _root == null ? null : _root.transform; } }

    // Fades the moon's looping sounds out inside the building and mutes the ambience there.
    public static void UpdateAmbience(bool inside)
    {
        if (_root == null) return;
        // A rate of 1.5 per second takes the fade from full to silent in about 0.67 s.
        _windFactor = Mathf.MoveTowards(_windFactor, inside ? 0f : 1f, Time.deltaTime * 1.5f);
        foreach (var (source, volume) in WindSources)
            if (source != null) source.volume = volume * _windFactor;
        var sounds = SoundManager.Instance;
        if (sounds != null)
        {
            // Muting leaves the ambience's own volume untouched, so Destroy only has to unmute.
            if (sounds.ambienceAudio != null) sounds.ambienceAudio.mute = inside;
            if (sounds.ambienceAudioNonDiagetic != null) sounds.ambienceAudioNonDiagetic.mute = inside;
        }
    }

    public static bool MoonSceneLoaded(SelectableLevel level)
    {
        if (level == null) return false;
        var scene = SceneManager.GetSceneByName(level.sceneName);
        return scene.IsValid() && scene.isLoaded;
    }

    /// <summary>
    /// Builds the ground the ship lands on. false = anything went wrong and
    /// we stay on the old rules, so we never cost anyone the game.
    /// </summary>
    public static bool Build(SelectableLevel level)
    {
        try
        {
            var start = StartOfRound.Instance;
            var elevator = start.elevatorTransform;

            var doorSpot = start.outsideShipSpawnPosition != null
                ? start.outsideShipSpawnPosition.position
                : elevator.position;
            var roomSpot = start.middleOfShipNode != null
                ? start.middleOfShipNode.position
                : elevator.position;

            // outward: from the centre of the ship out to the door
            var outward = Vector3.ProjectOnPlane(doorSpot - roomSpot, Vector3.up);
            // Door and ship centre on the same vertical line would give a zero vector. The
            // elevator's forward is used instead.
            if (outward.sqrMagnitude < 0.01f) outward = elevator.forward;
            outward.Normalize();

            // Down to the floor under the door, but never let a rooftop count as the floor.
            var floorY = doorSpot.y;
            // The ray starts 1 m above the door and reaches 3 m below it. Hits on the ship's own
            // colliders are skipped, and the lowest remaining hit is taken as the floor.
            foreach (var hit in Physics.RaycastAll(doorSpot + Vector3.up, Vector3.down, 4f, ~0, QueryTriggerInteraction.Ignore))
                if (elevator == null || !hit.collider.transform.IsChildOf(elevator))
                    floorY = Mathf.Min(floorY, hit.point.y);
            if (doorSpot.y - floorY > 3f) floorY = doorSpot.y;

            var cinemaVolume = Object.FindObjectOfType<Volume>();
            // Layer 0 when no Volume is found.
            var cinemaLayer = cinemaVolume != null ? cinemaVolume.gameObject.layer : 0;

            HideMoonScenery(level);

            _root = new GameObject("CinemaTerrain");
            // New GameObjects go into the active scene. This puts the root in the ship's scene
            // instead.
            if (elevator != null) SceneManager.MoveGameObjectToScene(_root, elevator.gameObject.scene);
            // Local +z points from the ship out of the door. Every local z in this class (road 2
            // to 51, building at 72, fence corners) is measured along that line from the floor
            // under the door.
            _root.transform.SetPositionAndRotation(
                new Vector3(doorSpot.x, floorY, doorSpot.z),
                Quaternion.LookRotation(outward, Vector3.up));
            // The door height is kept, not the floor height, because CorrectAfterLanding compares
            // door against door.
            _builtDoorY = doorSpot.y;
            _corrected = false;

            // Falls back to layer 0 where no "Room" layer exists.
            var layer = LayerMask.NameToLayer("Room");
            if (layer < 0) layer = 0;

            BuildGround(layer);
            BuildRoad(layer);
            BuildScenery(layer);
            BuildFreddy(layer);
            BuildEdges(layer);
            CinemaNight.Build(_root.transform, cinemaLayer);
            _builtTime = Time.realtimeSinceStartup;
            // If the ship is not down yet, the solid colliders start off.
            SetSolid(start.shipHasLanded); // docked late: open ground until the ship is down

            Plugin.Log.LogInfo($"Theater terrain built at {_root.transform.position}, facing {outward}");
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("Theater terrain failed, falling back to the old placement: " + ex);
            // Undoes whatever was built before the exception and brings the hidden moon back.
            Destroy();
            return false;
        }
    }

    /// <summary>
    /// When the ship lands the door might be a few centimetres off where we
    /// guessed. We meet it there, once.
    /// </summary>
    public static void CorrectAfterLanding()
    {
        if (_root == null || _corrected) return;
        // Set before anything else, so a second call does nothing even when no correction was
        // needed.
        _corrected = true;

        var start = StartOfRound.Instance;
        if (start.outsideShipSpawnPosition != null)
        {
            var error = start.outsideShipSpawnPosition.position.y - _builtDoorY;
            // Differences under 5 cm are left alone.
            if (Mathf.Abs(error) >= 0.05f)
            {
                _root.transform.position += new Vector3(0f, error, 0f);
                // Moves the colliders with the root now, not at the next physics step.
                Physics.SyncTransforms();
                Plugin.Log.LogInfo($"Theater terrain moved {error:0.00} m to meet the landed ship");
            }
        }

        SetSolid(true);
    }

    // Cheap safeguards, called once a second:
    // solid again once the ship is down (a late join finds it already down),
    // and back to the door if someone goes through the ground anyway.
    public static void EnsureSolid()
    {
        if (_root == null) return;
        var start = StartOfRound.Instance;
        var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

        // The player counts as fallen through when more than 25 m below the root. That margin is
        // well below the lowest the rolling ground can dip near the flat zone.
        if (player != null && !player.isPlayerDead && start != null && start.outsideShipSpawnPosition != null
            && player.transform.position.y < _root.transform.position.y - 25f)
        {
            Plugin.Log.LogWarning("Fell through the Theater ground, back to the ship door");
            SetSolid(true);
            player.TeleportPlayer(start.outsideShipSpawnPosition.position, false, 0f, false, true);
            return;
        }

        // Nothing is waiting to be switched back on.
        if (SolidColliders.Count == 0) return;
        var outside = player != null && !player.isInHangarShipRoom && !player.isPlayerDead;
        // The first reason that holds wins: landed, then the local player outside the ship, then
        // 25 s since Build.
        var reason = start != null && start.shipHasLanded ? "ship landed"
            : outside ? "player left the ship"
            : (Time.realtimeSinceStartup - _builtTime) > 25f ? "timeout" : null;
        if (reason == null) return;
        Plugin.Log.LogInfo($"Theater ground solid again ({reason}), {SolidColliders.Count} colliders");
        SetSolid(true);
    }

    // While the ship is landing, the ground's solid colliders are switched
    // off; they come back once it is down.
    private static void SetSolid(bool solid)
    {
        if (_root == null) return;
        if (!solid)
        {
            // Only colliders that are enabled and not triggers are recorded. Ones already off
            // before the landing therefore stay off when solidity returns.
            SolidColliders.Clear();
            foreach (var collider in _root.GetComponentsInChildren<Collider>(true))
            {
                if (!collider.enabled || collider.isTrigger) continue;
                collider.enabled = false;
                SolidColliders.Add(collider);
            }
            Plugin.Log.LogInfo($"Theater ground not solid while the ship lands ({SolidColliders.Count} colliders)");
            return;
        }
        foreach (var collider in SolidColliders)
            if (collider != null) collider.enabled = true;
        // Emptying the list is what makes EnsureSolid stop at its count check.
        SolidColliders.Clear();
        Physics.SyncTransforms();
    }

    public static void Destroy()
    {
        // Can be called when nothing was built; every step checks for that.
        CinemaNight.Destroy();
        if (_root != null) Object.Destroy(_root);
        _root = null;
        SolidColliders.Clear();

        // Meshes and materials made in code are not destroyed with the GameObjects that use them,
        // so they are tracked here.
        foreach (var asset in Assets)
            if (asset != null) Object.Destroy(asset);
        Assets.Clear();

        foreach (var behaviour in HiddenBehaviours)
            if (behaviour != null) behaviour.enabled = true;
        foreach (var renderer in HiddenRenderers)
            if (renderer != null) renderer.enabled = true;
        foreach (var collider in HiddenColliders)
            if (collider != null) collider.enabled = true;
        HiddenBehaviours.Clear();
        HiddenRenderers.Clear();
        HiddenColliders.Clear();

        // Puts back the volumes recorded when the moon was hidden.
        foreach (var (source, volume) in WindSources)
            if (source != null) source.volume = volume;
        WindSources.Clear();
        _windFactor = 1f;
        var sounds = SoundManager.Instance;
        if (sounds != null)
        {
            if (sounds.ambienceAudio != null) sounds.ambienceAudio.mute = false;
            if (sounds.ambienceAudioNonDiagetic != null) sounds.ambienceAudioNonDiagetic.mute = false;
        }
    }

    // ---- the moon goes away -------------------------------------------------

    /// <summary>
    /// Turn the moon off while we stand in its ship. Renderers and the solid
    /// colliders go; of the triggers only those on the interactable and scan
    /// node layers.
    /// </summary>
    private static void HideMoonScenery(SelectableLevel level)
    {
        var scene = SceneManager.GetSceneByName(level.sceneName);
        // With the scene not loaded, nothing is hidden and nothing is recorded.
        if (!scene.IsValid() || !scene.isLoaded) return;

        var renderersHidden = 0;
        var collidersHidden = 0;
        var interactive = LayerMask.NameToLayer("InteractableObject");
        var scanNodes = LayerMask.NameToLayer("ScanNode");
        foreach (var root in scene.GetRootGameObjects())
        {
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // Only enabled components are recorded, so Destroy never switches on something
                // that was already off.
                if (!renderer.enabled) continue;
                renderer.enabled = false;
                HiddenRenderers.Add(renderer);
                renderersHidden++;
            }
            foreach (var collider in root.GetComponentsInChildren<Collider>(true))
            {
                if (!collider.enabled) continue;
                // Triggers on other layers stay on. Interactable and scan node triggers go, so the
                // hidden moon's objects cannot be used or scanned.
                if (collider.isTrigger && collider.gameObject.layer != interactive && collider.gameObject.layer != scanNodes) continue;
                collider.enabled = false;
                HiddenColliders.Add(collider);
                collidersHidden++;
            }
            foreach (var terrain in root.GetComponentsInChildren<Terrain>(true))
            {
                if (!terrain.enabled) continue;
                terrain.enabled = false;
                HiddenBehaviours.Add(terrain);
            }
            foreach (var light in root.GetComponentsInChildren<Light>(true))
            {
                // Directional lights are left on.
                if (!light.enabled || light.type == LightType.Directional) continue;
                light.enabled = false;
                HiddenBehaviours.Add(light);
            }
            // Volumes, local fog and particles go only when the NightSky setting is on.
            if (Plugin.NightSky.Value)
            {
                foreach (var volume in root.GetComponentsInChildren<Volume>(true))
                {
                    if (!volume.enabled) continue;
                    volume.enabled = false;
                    HiddenBehaviours.Add(volume);
                }
                foreach (var fog in root.GetComponentsInChildren<LocalVolumetricFog>(true))
                {
                    if (!fog.enabled) continue;
                    fog.enabled = false;
                    HiddenBehaviours.Add(fog);
                }
                // Particles are stopped and cleared, but not recorded. Destroy does not restart
                // them.
                foreach (var particles in root.GetComponentsInChildren<ParticleSystem>(true))
                    if (particles.isPlaying) particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            foreach (var audioSource in root.GetComponentsInChildren<AudioSource>(true))
            {
                if (!audioSource.enabled) continue;
                // Looping sources keep playing at their recorded volume, which UpdateAmbience
                // scales. Non-looping ones are switched off.
                if (audioSource.loop) WindSources.Add((audioSource, audioSource.volume)); // the on-moon wind, toned down inside
                else
                {
                    // the non-looping sounds just go
                    audioSource.enabled = false;
                    HiddenBehaviours.Add(audioSource);
                }
            }
        }
        Plugin.Log.LogInfo($"Theater: hid {renderersHidden} renderers and {collidersHidden} colliders of the {level.sceneName} scene");
    }

    // ---- the ground ---------------------------------------------------------

    // The ground is flat in a round field around the ship and in the lawn strip
    // from the ship to the building. This is the distance beyond that flat zone.
    private static float OutsideFlat(float x, float z)
    {
        // Three distances. a is measured from a circle of radius 34 centred 10 m behind the root.
        // c is measured from the rectangle |x| <= 34, -10 <= z <= 100. The min gives their union,
        // zero anywhere inside. Example: (50, 0) gives a = 16.99 and c = 16, so the result is 16.
        var a = new Vector2(x, z + 10f).magnitude - 34f;     // the round field around the ship
        var e = Mathf.Max(Mathf.Abs(x) - 34f, 0f);            // beside the lawn strip
        var b = Mathf.Max(Mathf.Max(-10f - z, z - 100f), 0f);  // the lawn belt between ship and building
        var c = Mathf.Sqrt(e * e + b * b);                     // corner of the lawn, rounded
        return Mathf.Max(0f, Mathf.Min(a, c));
    }

    // Height at a world point. Smooth on purpose: the same point gives the same
    // height everywhere, so the triangles line up and the ground is one piece.
    public static float HeightAt(float x, float z)
    {
        var far = OutsideFlat(x, z);
        // Inside the flat zone the ground sits at the root's height, the floor under the door.
        if (far <= 0f) return 0f;

        // Rise over the first 70 metres past the zone.
        var k = Mathf.Clamp01(far / 70f);
        // Smoothstep of k. At far = 35, k = 0.5 and range = 17 m. From far >= 70 on, range stays
        // at 34 m.
        var range = k * k * (3f - 2f * k) * 34f;          // hills reach 34 metres
        var big = Mathf.PerlinNoise((x + 1000f) * 0.025f, (z + 1000f) * 0.025f) * 2f - 1f;
        var small = Mathf.PerlinNoise((x + 500f) * 0.08f, (z - 300f) * 0.08f) * 2f - 1f;
        // The rolling fades in over the first 12 metres, so the edge of the
        // flat zone stays smooth.
        var ramp = Mathf.Clamp01(far / 12f);
        // The ground can dip below the root. At far = 12, range is about 2.65, but big = -1 and
        // small = -1 give about -3.3 m. The 25 m fall check below leaves room for that.
        return range + ramp * (big * (3f + 10f * k) + small * 1.2f);
    }

    private static void BuildGround(int layer)
    {
        // 360 / 3 + 1 = 121 vertices per side, 14641 in all, and 28800 triangles.
        var n = Mathf.RoundToInt(Size / Step) + 1;
        var verts = new Vector3[n * n];
        var uvs = new Vector2[n * n];
        var half = Size / 2f;
        for (var iz = 0; iz < n; iz++)
            for (var ix = 0; ix < n; ix++)
            {
                var x = -half + ix * Step;
                // The grid spans x -180 to 180 and z -140 to 220.
                var z = -half + iz * Step + 40f;    // grid shifted forward, towards the building
                // Sunk 2 cm. In the flat zone the road box, which spans -0.01 to 0.05, shows 7 cm
                // above the grass.
                verts[iz * n + ix] = new Vector3(x, HeightAt(x, z) - 0.02f, z);
                uvs[iz * n + ix] = new Vector2(x, z) * 0.1f;   // one tile per 10 metres
            }

        var tris = new int[(n - 1) * (n - 1) * 6];
        var t = 0;
        for (var iz = 0; iz < n - 1; iz++)
            for (var ix = 0; ix < n - 1; ix++)
            {
                var i = iz * n + ix; var j = i + 1; var k = i + n; var l = k + 1;
                // With i at (ix, iz), k one row further in z and j one column further in x, the
                // winding is clockwise seen from above. The faces point up.
                tris[t++] = i; tris[t++] = k; tris[t++] = j;
                tris[t++] = j; tris[t++] = k; tris[t++] = l;
            }

        var mesh = new Mesh { name = "TheaterGround", indexFormat = IndexFormat.UInt32 };
        mesh.vertices = verts;
        mesh.uv = uvs;
        mesh.triangles = tris;
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        Assets.Add(mesh);

        var go = new GameObject("Ground") { layer = layer };
        go.transform.SetParent(_root.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = Lit(new Color(0.24f, 0.33f, 0.17f), 0.05f);
        // The collider uses the same mesh, so you walk on exactly what is drawn.
        go.AddComponent<MeshCollider>().sharedMesh = mesh;
        TryTag(go, "Grass");
    }

    // ---- the road -----------------------------------------------------------

    private static void BuildRoad(int layer)
    {
        var tarmacMat = Lit(new Color(0.11f, 0.11f, 0.12f), 0.25f);
        var lineMat = Lit(new Color(0.95f, 0.78f, 0.2f), 0.3f);
        var kerbMat = Lit(new Color(0.55f, 0.55f, 0.52f), 0.1f);
        var poleMat = Lit(new Color(0.15f, 0.15f, 0.16f), 0.4f);
        var glowMat = CinemaScreen.CreateFlatMaterial(new Color(1f, 0.9f, 0.65f));
        Assets.Add(glowMat);

        // length = 49, mid = 26.5.
        var length = RoadEnd - RoadStart;
        var mid = (RoadStart + RoadEnd) / 2f;

        // tarmac: a hair above the ground so it never fights the terrain
        TryTag(Box("Road", new Vector3(0f, 0.02f, mid), new Vector3(RoadWidth, 0.06f, length), tarmacMat, layer), "Concrete");

        // kerbs either side
        Box("CurbL", new Vector3(-RoadWidth / 2f - 0.15f, 0.06f, mid), new Vector3(0.3f, 0.14f, length), kerbMat, layer);
        Box("CurbR", new Vector3(RoadWidth / 2f + 0.15f, 0.06f, mid), new Vector3(0.3f, 0.14f, length), kerbMat, layer);

        // centre dashes: yellow line every 4 metres
        for (var z = RoadStart + 1.5f; z < RoadEnd; z += 4f)
            Box("Line", new Vector3(0f, 0.055f, z), new Vector3(0.18f, 0.01f, 2f), lineMat, 0, false);

        // lamp posts along the road, alternating sides
        var side = 0;
        // Lamps at z 8, 19, 30 and 41, at x = ±2.9 alternately.
        for (var z = RoadStart + 6f; z < RoadEnd; z += 11f)
        {
            var x = (side % 2 == 0 ? 1f : -1f) * (RoadWidth / 2f + 0.9f);
            Box("LampPole", new Vector3(x, 2.4f, z), new Vector3(0.18f, 4.8f, 0.18f), poleMat, layer);
            // The arm and head reach back over the road, towards x = 0.
            Box("LampArm", new Vector3(x - Mathf.Sign(x) * 0.55f, 4.75f, z), new Vector3(1.2f, 0.12f, 0.15f), poleMat, 0, false);
            Box("LampHead", new Vector3(x - Mathf.Sign(x) * 1.05f, 4.62f, z), new Vector3(0.45f, 0.14f, 0.3f), glowMat, 0, false);

            var go = new GameObject("StreetLight");
            go.transform.SetParent(_root.transform, false);
            go.transform.localPosition = new Vector3(x - Mathf.Sign(x) * 1.05f, 4.4f, z);
            try
            {
                var lamp = go.AddHDLight(HDLightTypeAndShape.Point);
                lamp.SetIntensity(1400f, LightUnit.Lumen);
                lamp.SetRange(16f);
                lamp.SetColor(new Color(1f, 0.85f, 0.6f));
                lamp.EnableShadows(false);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Street light: " + ex.Message); }

            side++;
        }

        // a yellow sign beside the road, at the point where you step out of the ship
        var sign = Lit(new Color(0.95f, 0.72f, 0.15f), 0.4f);
        Box("SignPostL", new Vector3(-4.9f, 1.2f, 5f), new Vector3(0.15f, 2.4f, 0.15f), poleMat, layer);
        Box("SignPostR", new Vector3(-2.7f, 1.2f, 5f), new Vector3(0.15f, 2.4f, 0.15f), poleMat, layer);
        Box("SignBoard", new Vector3(-3.8f, 2.3f, 5f), new Vector3(2.6f, 0.9f, 0.1f), sign, 0, false);
    }

    // ---- scenery ------------------------------------------------------------

    private static void BuildScenery(int layer)
    {
        // Fixed seed: every build places the same trees and rocks relative to the root.
        var rng = new System.Random(Seed);
        float R(float min, float max) => (float)(min + rng.NextDouble() * (max - min));

        var rock = Lit(new Color(0.36f, 0.35f, 0.33f), 0.1f);
        var rockDark = Lit(new Color(0.26f, 0.25f, 0.24f), 0.1f);
        var trunk = Lit(new Color(0.28f, 0.18f, 0.1f), 0.05f);
        var leaf = Lit(new Color(0.13f, 0.3f, 0.12f), 0.05f);
        var leafLight = Lit(new Color(0.18f, 0.36f, 0.14f), 0.05f);

        var rocks = 0;
        var trees = 0;
        var tries = 0;
        // Capped at 3000 tries. Tries that land too close to the flat zone or go unused still
        // count, so the totals can end short of 70 and 55.
        while ((rocks < 70 || trees < 55) && tries++ < 3000)
        {
            var x = R(-150f, 150f);
            var z = R(-120f, 200f);
            var far = OutsideFlat(x, z);
            if (far < 4f) continue;   // the theatre's own ground is bare and level
            var h = HeightAt(x, z);

            // Trees only within 60 m of the flat zone, and only on 60% of eligible tries.
            if (trees < 55 && far < 60f && rng.NextDouble() < 0.6)
            {
                var height = R(3.5f, 7f);
                Box("Trunk", new Vector3(x, h + height * 0.3f, z), new Vector3(0.45f, height * 0.6f, 0.45f), trunk, layer);
                var m = rng.NextDouble() < 0.5 ? leaf : leafLight;
                var crown = R(2.2f, 3.4f);
                Box("Leaves", new Vector3(x, h + height * 0.65f, z), new Vector3(crown, height * 0.45f, crown), m, 0, false, new Vector3(0f, R(0f, 90f), 0f));
                Box("LeavesTop", new Vector3(x, h + height * 0.95f, z), new Vector3(crown * 0.6f, height * 0.3f, crown * 0.6f), m, 0, false, new Vector3(0f, R(0f, 90f), 0f));
                trees++;
                continue;
            }

            // Once 70 rocks stand, the remaining tries only look for trees.
            if (rocks >= 70) continue;
            // Rocks more than 30 m out may be up to 5 m, nearer ones up to 2.2 m.
            var size = R(0.8f, far > 30f ? 5f : 2.2f);
            Box("Rock",
                new Vector3(x, h + size * 0.2f, z),
                new Vector3(size * R(0.8f, 1.6f), size * R(0.5f, 1f), size * R(0.8f, 1.5f)),
                rng.NextDouble() < 0.5 ? rock : rockDark, layer,
                collider: true, euler: new Vector3(R(-15f, 15f), R(0f, 360f), R(-15f, 15f)));
            rocks++;
        }
    }

    // ---- the boundary fence -------------------------------------------------

    /// <summary>
    /// One fence around the whole field, so you cannot run off into the dark.
    /// Tall invisible walls just outside it keep everyone in.
    /// </summary>
    private static void BuildEdges(int layer)
    {
        // Smaller than the ground mesh, so the fence never stands at its edge.
        var corners = new[]
        {
            new Vector2(-150f, -110f), new Vector2(150f, -110f),
            new Vector2(150f, 190f), new Vector2(-150f, 190f),
        };

        // One mesh for the whole ring instead of hundreds of primitives: every
        // post and rail is a box, so they all share a unit cube mesh and differ
        // only in transform. Combining them keeps one mesh + one material.
        var probe = GameObject.CreatePrimitive(PrimitiveType.Cube);
        var cube = probe.GetComponent<MeshFilter>().sharedMesh;
        // Only the GameObject is destroyed. Its built-in cube mesh stays usable for combining.
        Object.Destroy(probe);

        var parts = new List<CombineInstance>();
        void Part(Vector3 pos, Quaternion rot, Vector3 scale)
            => parts.Add(new CombineInstance { mesh = cube, transform = Matrix4x4.TRS(pos, rot, scale) });

        var rails = new[] { 0.5f, 1.4f, 2.4f };
        for (var c = 0; c < 4; c++)
        {
            var a = corners[c];
            var b = corners[(c + 1) % 4];
            // Each side is 300 m long, so 75 steps of exactly 4 m. The corner posts are added
            // twice, once per side.
            var steps = Mathf.CeilToInt((b - a).magnitude / 4f);
            var last = Vector3.zero;
            for (var i = 0; i <= steps; i++)
            {
                var p = Vector2.Lerp(a, b, i / (float)steps);
                var top = new Vector3(p.x, HeightAt(p.x, p.y), p.y);
                // The post is centred 1.3 m up and is 2.9 m tall, so it runs from 0.15 m below
                // ground to 2.75 m above.
                Part(top + new Vector3(0f, 1.3f, 0f), Quaternion.identity,
                    new Vector3(0.12f, 2.9f, 0.12f));
                if (i > 0)
                {
                    var seg = top - last;
                    // Rails follow the slope from the last post to this one.
                    var rot = Quaternion.LookRotation(seg, Vector3.up);
                    foreach (var r in rails)
                        Part((last + top) / 2f + new Vector3(0f, r, 0f), rot,
                            new Vector3(0.05f, 0.05f, seg.magnitude));
                }
                last = top;
            }

            var ab = b - a;
            var obj = new GameObject("FenceWall") { layer = layer };
            obj.transform.SetParent(_root.transform, false);
            // pushed a little outwards, away from the middle of the field
            var outward = new Vector2(a.x + b.x, a.y + b.y - 80f).normalized;
            obj.transform.localPosition = new Vector3(
                (a.x + b.x) / 2f + outward.x * 0.6f, 40f, (a.y + b.y) / 2f + outward.y * 0.6f);
            // The sides are axis-aligned, so the long axis follows whichever of x or z changes.
            // The extra 2 m closes the corners.
            obj.AddComponent<BoxCollider>().size = Mathf.Abs(ab.x) > Mathf.Abs(ab.y)
                ? new Vector3(ab.magnitude + 2f, 140f, 1f)
                : new Vector3(1f, 140f, ab.magnitude + 2f);
        }

        var mesh = new Mesh { name = "TheaterFence", indexFormat = IndexFormat.UInt32 };
        mesh.CombineMeshes(parts.ToArray(), true, true);
        mesh.RecalculateBounds();
        Assets.Add(mesh);

        // The visible fence has no collider. Only the invisible walls stop anyone.
        var go = new GameObject("Fence") { layer = layer };
        go.transform.SetParent(_root.transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = Lit(new Color(0.42f, 0.43f, 0.45f), 0.55f);
    }

    // ---- helpers ------------------------------------------------------------

    private static GameObject Box(string name, Vector3 localPos, Vector3 size, Material mat, int layer, bool collider = true, Vector3? euler = null)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        go.layer = layer;
        go.transform.SetParent(_root.transform, false);
        go.transform.localPosition = localPos;
        go.transform.localScale = size;
        if (euler.HasValue) go.transform.localEulerAngles = euler.Value;
        go.GetComponent<Renderer>().sharedMaterial = mat;
        // Object.Destroy takes effect at the end of the frame, so the collider exists until then.
        if (!collider) Object.Destroy(go.GetComponent<Collider>());
        return go;
    }

    /// <summary>
    /// Freddy the hill bear, built from primitives on the rise beside the
    /// lawn and facing the road. One box collider for the whole figure; the
    /// parts themselves have none.
    /// </summary>
    private static void BuildFreddy(int layer)
    {
        try
        {
            // the lowest of the nearby ground points, so his feet never float
            var topOfHill = HeightAt(-52f, 48f);
            // Nine samples 1.5 m apart; the lowest one is used.
            for (var dz = -1; dz <= 1; dz++)
                for (var dx = -1; dx <= 1; dx++)
                    topOfHill = Mathf.Min(topOfHill, HeightAt(-52f + dx * 1.5f, 48f + dz * 1.5f));

            var freddy = new GameObject("HillBear");
            freddy.transform.SetParent(_root.transform, false);
            // At (-52, 48), OutsideFlat is 18 m, on the rise beside the lawn. He is sunk 0.25 m
            // further.
            freddy.transform.localPosition = new Vector3(-52f, topOfHill - 0.25f, 48f);   // local: off to one side of the lawn
            // He faces the road point at z = 30.
            var toRoad = new Vector3(0f, 0f, 30f) - new Vector3(-52f, 0f, 48f);   // towards the road
            freddy.transform.localRotation = Quaternion.LookRotation(toRoad.normalized, Vector3.up);
            // Scale 2.4 applies to the collider too: 1.1 × 2.4 × 0.7 becomes about 2.6 × 5.8 × 1.7
            // m.
            freddy.transform.localScale = Vector3.one * 2.4f;

            var body = freddy.AddComponent<BoxCollider>();
            body.center = new Vector3(0f, 1.2f, 0f);
            body.size = new Vector3(1.1f, 2.4f, 0.7f);
            freddy.layer = layer;

            void Part(PrimitiveType type, Vector3 pos, Vector3 size, Material m, Vector3? euler = null)
            {
                var piece = GameObject.CreatePrimitive(type);
                Object.Destroy(piece.GetComponent<Collider>());
                piece.layer = layer;
                piece.transform.SetParent(freddy.transform, false);
                piece.transform.localPosition = pos;
                piece.transform.localScale = size;
                if (euler.HasValue) piece.transform.localEulerAngles = euler.Value;
                piece.GetComponent<Renderer>().sharedMaterial = m;
            }

            var brown = Lit(new Color(0.42f, 0.22f, 0.1f), 0.15f);
            var muzzle = Lit(new Color(0.72f, 0.47f, 0.25f), 0.15f);
            var black = Lit(new Color(0.03f, 0.03f, 0.03f), 0.4f);
            var bootBrown = Lit(new Color(0.2f, 0.12f, 0.06f), 0.3f);
            var cream = Lit(new Color(0.85f, 0.8f, 0.55f), 0.3f);
            var shoeRubber = Lit(new Color(0.12f, 0.12f, 0.13f), 0.6f);
            var shoePaint = Lit(new Color(0.6f, 0.6f, 0.62f), 0.7f);

            // unlit eye materials, so his eyes show in the dark
            var glassWarm = CinemaScreen.CreateFlatMaterial(new Color(1f, 0.97f, 0.85f));
            Assets.Add(glassWarm);
            var glassCool = CinemaScreen.CreateFlatMaterial(new Color(0.25f, 0.6f, 1f));
            Assets.Add(glassCool);
            var sphere = PrimitiveType.Sphere;
            var cylinder = PrimitiveType.Cylinder;
            var cube = PrimitiveType.Cube;

            // two legs: shin, knee, ankle, a rounded foot and three toes
            for (var side = -1; side <= 1; side += 2)
            {
                var legX = side * 0.2f;
                Part(cylinder, new Vector3(legX, 0.78f, 0f), new Vector3(0.27f, 0.20f, 0.27f), brown); // shin
                Part(sphere, new Vector3(legX, 0.56f, 0f),   new Vector3(0.24f, 0.12f, 0.24f), brown);
                Part(cylinder, new Vector3(legX, 0.34f, 0f),   new Vector3(0.24f, 0.20f, 0.24f), brown); // ankle
                // rounded foot: a flattened sphere plus a toe bump
                Part(sphere, new Vector3(legX, 0.09f, 0.08f), new Vector3(0.32f, 0.18f, 0.45f), brown);
                for (var p = -1; p <= 1; p++)
                    Part(sphere, new Vector3(legX + p * 0.09f, 0.08f, 0.29f), new Vector3(0.11f, 0.11f, 0.10f), brown);
            }

            // torso + belly patch
            Part(sphere, new Vector3(0f, 1.00f, 0f), new Vector3(0.62f, 0.32f, 0.42f), brown);
            Part(sphere, new Vector3(0f, 1.42f, 0f), new Vector3(0.78f, 0.82f, 0.56f), brown);
            Part(sphere, new Vector3(0f, 1.36f, 0.16f), new Vector3(0.50f, 0.62f, 0.30f), muzzle);

            // bow tie: two tilted wings and a knot
            Part(cube, new Vector3(-0.09f, 1.80f, 0.24f), new Vector3(0.16f, 0.12f, 0.05f), black,
                euler: new Vector3(0f, 0f, 15f));
            Part(cube, new Vector3(0.09f, 1.80f, 0.24f), new Vector3(0.16f, 0.12f, 0.05f), black,
                euler: new Vector3(0f, 0f, -15f));
            Part(sphere, new Vector3(0f, 1.80f, 0.26f), new Vector3(0.07f, 0.07f, 0.05f), black);

            // left arm, hanging down
            Part(sphere, new Vector3(-0.42f, 1.68f, 0f), new Vector3(0.26f, 0.26f, 0.26f), brown);   // shoulder
            Part(cylinder, new Vector3(-0.48f, 1.48f, 0.02f), new Vector3(0.20f, 0.17f, 0.20f), brown, new Vector3(0, 0, -12));
            Part(cylinder, new Vector3(-0.53f, 1.16f, 0.06f), new Vector3(0.18f, 0.16f, 0.18f), brown, new Vector3(-10, 0, -5));
            Part(sphere, new Vector3(-0.55f, 0.95f, 0.10f), new Vector3(0.20f, 0.22f, 0.16f), brown);

            // right arm, bent forward, holding a stick with a ball on top
            Part(sphere, new Vector3(0.42f, 1.68f, 0f), new Vector3(0.26f, 0.26f, 0.26f), brown);
            Part(cylinder, new Vector3(0.5f, 1.5f, 0.04f), new Vector3(0.20f, 0.17f, 0.20f), brown, new Vector3(0, 0, 12));
            Part(cylinder, new Vector3(0.55f, 1.40f, 0.24f), new Vector3(0.18f, 0.17f, 0.18f), brown, new Vector3(70, 0, 0));
            Part(sphere, new Vector3(0.55f, 1.42f, 0.44f), new Vector3(0.20f, 0.20f, 0.20f), brown);
            Part(cylinder, new Vector3(0.55f, 1.58f, 0.46f), new Vector3(0.06f, 0.13f, 0.06f), shoeRubber);
            Part(sphere, new Vector3(0.55f, 1.73f, 0.46f), new Vector3(0.1f, 0.1f, 0.1f), shoePaint);

            // head, muzzle and chin
            Part(sphere, new Vector3(0f, 2.08f, 0.02f), new Vector3(0.62f, 0.52f, 0.52f), brown);
            Part(sphere, new Vector3(0f, 1.98f, 0.2f), new Vector3(0.42f, 0.24f, 0.3f), muzzle);
            Part(sphere, new Vector3(0f, 1.84f, 0.1f), new Vector3(0.46f, 0.15f, 0.36f), muzzle);

            // teeth, with one gap
            for (var tooth = -2; tooth <= 2; tooth++)
            {
                // Tooth index 1 is skipped, which leaves the gap.
                if (tooth == 1) continue;
                Part(cube, new Vector3(tooth * 0.055f, 1.905f, 0.33f), new Vector3(0.045f, 0.05f, 0.03f), cream);
            }

            // nose
            Part(sphere, new Vector3(0f, 2.07f, 0.35f), new Vector3(0.12f, 0.07f, 0.07f), black);

            // whisker dots either side of the muzzle
            for (var row = 0; row < 3; row++)
                for (var side = -1; side <= 1; side += 2)
                    Part(sphere, new Vector3(side * (0.08f + row * 0.04f), 1.98f - row * 0.02f, 0.33f - row * 0.02f), new Vector3(0.02f, 0.02f, 0.02f), black);

            for (var side = -1; side <= 1; side += 2)
            {
                // eyes with a glint, and brows
                Part(sphere, new Vector3(side * 0.12f, 2.16f, 0.24f), new Vector3(0.11f, 0.09f, 0.06f), glassWarm);
                Part(sphere, new Vector3(side * 0.115f, 2.155f, 0.27f), new Vector3(0.04f, 0.045f, 0.02f), glassCool);
                Part(cube, new Vector3(side * 0.12f, 2.25f, 0.24f), new Vector3(0.14f, 0.025f, 0.03f), black, euler: new Vector3(0f, 0f, side * -12)); // brows
            }

            // ears, with a lighter inner patch
            for (var side = -1; side <= 1; side += 2)
            {
                Part(sphere, new Vector3(side * 0.27f, 2.33f, 0f), new Vector3(0.17f, 0.17f, 0.07f), brown);
                Part(sphere, new Vector3(side * 0.27f, 2.33f, 0.03f), new Vector3(0.10f, 0.10f, 0.03f), muzzle);
            }

            // hat: brim, crown and band
            Part(cylinder, new Vector3(0f, 2.33f, 0f), new Vector3(0.34f, 0.012f, 0.34f), black);
            Part(cylinder, new Vector3(0f, 2.45f, 0f), new Vector3(0.22f, 0.12f, 0.22f), black);
            Part(cylinder, new Vector3(0f, 2.37f, 0f), new Vector3(0.225f, 0.025f, 0.225f), bootBrown);

            // his own glow: a soft blue point light in front of his face
            var glow = new GameObject("BearGlow");
            glow.transform.SetParent(freddy.transform, false);
            glow.transform.localPosition = new Vector3(0f, 2.15f, 0.8f);
            try
            {
                var lamp = glow.AddHDLight(HDLightTypeAndShape.Point);
                lamp.SetIntensity(250f, LightUnit.Lumen);
                lamp.SetRange(9f);
                lamp.SetColor(new Color(0.6f, 0.75f, 1f));
                lamp.EnableShadows(false);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Bear light: " + ex.Message); }
        }
        catch (Exception ex) { Plugin.Log.LogWarning("Hill bear failed: " + ex.Message); }
    }

    private static Material Lit(Color c, float smoothness)
    {
        var shader = Shader.Find("HDRP/Lit");
        Material mat;
        // Without the HDRP/Lit shader the flat material is used, and the smoothness is dropped.
        if (shader == null)
        {
            mat = CinemaScreen.CreateFlatMaterial(c);
        }
        else
        {
            mat = new Material(shader);
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", c);
            if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", smoothness);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
            mat.color = c;
            // Validation failures are ignored, and the material is used as set.
            try { HDMaterial.ValidateMaterial(mat); } catch { }
        }
        Assets.Add(mat);
        return mat;
    }

    // The tag picks the footstep sound. An unknown tag throws; that is only
    // cosmetic, so it is ignored.
    private static void TryTag(GameObject go, string tag)
    {
        // Setting a tag that is not defined throws.
        try { go.tag = tag; } catch { /* the tag is not there - cosmetic, ignore */ }
    }
}
}

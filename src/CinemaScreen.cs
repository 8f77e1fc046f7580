using System;
using System.Collections;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.Video;

namespace CinemaMod;

public class CinemaScreen : MonoBehaviour
{
    public static CinemaScreen Instance { get; private set; }

    public const int HallCount = 4;
    public static readonly CinemaScreen[] Halls = new CinemaScreen[HallCount];
    /// <summary>
    /// Out-of-range halls, and halls not created yet, give null.
    /// </summary>
    public static CinemaScreen Get(int hall) => hall is >= 0 and < HallCount ? Halls[hall] : null;

    private static int _creating;
    public int Hall { get; private set; }

    // A file arrived in the Cinema folder
    public static void FileArrived(string file)
    {
        foreach (var h in Halls)
            if (h != null) h.OnFileArrived(file);
    }

    public static bool AnyHallWants(string file) =>
        Halls.Any(h => h != null && string.Equals(h.CurrentFile, file, StringComparison.OrdinalIgnoreCase));

    public static readonly string[] Extensions = { ".mp4", ".webm", ".mov", ".m4v" };

    private static string[] _videoCache = Array.Empty<string>();
    private static float _videoCacheTime = -100f;

    // Sorted file names in the Cinema folder. Cached so browsing the list doesn't hit
    // the disk every frame.
    public static string[] ListVideos(bool forceRefresh = false)
    {
        // The cache lasts 3 s. A call 1 s after the last read returns the same array without
        // touching the disk.
        if (!forceRefresh && Time.unscaledTime - _videoCacheTime < 3f) return _videoCache;
        _videoCacheTime = Time.unscaledTime;
        try
        {
            var dir = Plugin.VideoDir;
            _videoCache = !Directory.Exists(dir)
                ? Array.Empty<string>()
                : Directory.GetFiles(dir)
                    .Where(f => Extensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    .Select(Path.GetFileName)
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
        }
        catch (Exception e)
        {
            // The previous list is kept when the folder can't be read.
            Plugin.Log.LogWarning($"Could not read the Cinema folder: {e.Message}");
        }
        return _videoCache;
    }

    // Full path of a video in the Cinema folder (or one received from the host).
    // Links are passed through as they are.
    public static string FindLocalFile(string fileName)
    {
        // Links bypass the folder lookup and are returned unchanged.
        if (CinemaLinks.IsUrl(fileName)) return fileName;
        var name = ListVideos().FirstOrDefault(f => string.Equals(f, fileName, StringComparison.OrdinalIgnoreCase));
        if (name != null) return Path.Combine(Plugin.VideoDir, name);
        // A file the folder doesn't have may still have come from the host.
        return CinemaTransfer.FindReceived(fileName);
    }

    public bool IsPlaying { get; private set; }
    public string CurrentFile { get; private set; } = "";

    private VideoPlayer _player;
    private AudioSource _audio;
    private RenderTexture _texture;
    private Material _material;
    private Transform _surface;
    private Transform _surfaceBack;
    private float _aspect = 16f / 9f;

    // Where playback should be: position was latest at this server time
    private double _anchorPosition;
    private double _anchorServerTime;
    private float _nextDriftCheck;
    private bool _preparing;

    /// <summary>
    /// Hall 0 shows in the ship only while ShipScreen is on. The other halls show only once moved
    /// into a theater.
    /// </summary>
    public bool Hidden => !InTheater && (Hall != 0 || !Plugin.ShipScreen.Value);

    // Texture slots to fill when the material has no render texture to swap, best first.
    private static readonly string[] TextureProps = { "_UnlitColorMap", "_BaseColorMap", "_MainTex" };

    // Default position of earlier configs; a saved position still on it counts as unset.
    private static readonly Vector3 OldDefaultPosition = new Vector3(1.5f, 2.6f, -14.9f);

    internal static Material CreateScreenMaterial(Texture tex)
    {
        var mode = Plugin.MaterialMode.Value;
        Material mat = null;
        // With MaterialMode "Unlit" the map copy is skipped entirely.
        if (mode != "Unlit")
        {
            var src = StartOfRound.Instance != null && StartOfRound.Instance.mapScreen != null
                ? StartOfRound.Instance.mapScreen.onScreenMat : null;
            if (src != null)
            {
                // A copy of the map monitor material with its render texture swapped for
                // the video, made opaque and without emission.
                mat = new Material(src) { name = "CinemaScreen (map copy)" };

                int n = 0;
                foreach (var p in mat.GetTexturePropertyNames())
                {
                    // The emission map is never given the video. It is cleared below so the
                    // picture is not self-lit.
                    if (p == "_EmissiveColorMap") continue;
                    if (mat.GetTexture(p) is RenderTexture) { mat.SetTexture(p, tex); n++; }
                }
                if (mat.HasProperty("_EmissiveColorMap")) mat.SetTexture("_EmissiveColorMap", null);
                if (mat.HasProperty("_EmissiveColor")) mat.SetColor("_EmissiveColor", Color.black);

                Plugin.Log.LogInfo($"Cinema screen: monitor material queue {mat.renderQueue}, surface {(mat.HasProperty("_SurfaceType") ? mat.GetFloat("_SurfaceType") : -1)}");
                if (mat.HasProperty("_SurfaceType")) mat.SetFloat("_SurfaceType", 0);
                if (mat.HasProperty("_BlendMode")) mat.SetFloat("_BlendMode", 0);
                if (mat.HasProperty("_ZWrite")) mat.SetFloat("_ZWrite", 1);
                if (mat.HasProperty("_TransparentZWrite")) mat.SetFloat("_TransparentZWrite", 1);
                if (mat.HasProperty("_ZTestTransparent")) mat.SetFloat("_ZTestTransparent", (float)CompareFunction.LessEqual);
                if (mat.HasProperty("_ZTestDepthEqualForOpaque")) mat.SetFloat("_ZTestDepthEqualForOpaque", (float)CompareFunction.Equal);
                if (mat.HasProperty("_RenderQueueType")) mat.SetFloat("_RenderQueueType", 1f); // opaque
                mat.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
                mat.DisableKeyword("_ENABLE_FOG_ON_TRANSPARENT");

                try { HDMaterial.ValidateMaterial(mat); }
                catch (Exception e) { Plugin.Log.LogWarning("ValidateMaterial: " + e.Message); }
                // 2000 is the opaque geometry queue. It is set after validation, which may
                // recompute the queue from the surface settings.
                mat.renderQueue = 2000;
                // The map material had no render texture to swap, so the standard colour slots get
                // the video instead.
                if (n == 0)
                {
                    foreach (var p in TextureProps)
                    {
                        if (!mat.HasProperty(p)) continue;
                        mat.SetTexture(p, tex);
                        n++;
                    }
                }
                Plugin.Log.LogInfo($"Cinema screen: copied map monitor material ({src.shader?.name}), swapped {n} texture slot(s): {string.Join(",", mat.GetTexturePropertyNames())}");
                // No slot could take the video, so the unlit material below is used.
                if (n == 0) mat = null;
            }
            else Plugin.Log.LogWarning("Cinema screen: map monitor material not found");
        }
        if (mat == null)
        {
            var shader = Shader.Find("HDRP/Unlit");
            if (shader == null)
            {
                Plugin.Log.LogError("Cinema screen: HDRP/Unlit shader not found, the picture may not show.");
                shader = Shader.Find("Standard");
            }
            mat = new Material(shader) { name = "CinemaScreen (unlit)" };
            foreach (var p in TextureProps)
                if (mat.HasProperty(p)) mat.SetTexture(p, tex);
            if (mat.HasProperty("_UnlitColor")) mat.SetColor("_UnlitColor", Color.white);
            try { HDMaterial.ValidateMaterial(mat); }
            catch (Exception e) { Plugin.Log.LogWarning("HDMaterial.ValidateMaterial failed: " + e.Message); }
            Plugin.Log.LogInfo($"Cinema screen: using {shader?.name}");
        }
        return mat;
    }

    // ---------- build ----------

    public static void Create()
    {
        // Instance is set by hall 0's Awake, so this builds all halls once per session.
        if (Instance != null) return;

        // Parented to the ship so it moves with it; the elevator when the ship isn't found.
        var ship = GameObject.Find("Environment/HangarShip");
        var anchor = ship != null ? ship.transform : StartOfRound.Instance?.elevatorTransform;
        if (anchor == null)
        {
            Plugin.Log.LogError("Could not find the ship, cinema screen not created.");
            return;
        }

        // One screen per hall. Hall 0 gets the menu; the others stay hidden
        // until they are moved into a theater.
        for (int i = 0; i < HallCount; i++)
        {
            var go = new GameObject("CinemaScreen" + (i + 1));
            go.transform.SetParent(anchor, false);
            // Must be set before AddComponent, because Awake runs inside AddComponent and reads
            // this value to take its hall number.
            _creating = i;
            go.AddComponent<CinemaScreen>();
            if (i == 0) CinemaMenu.Ensure(go);
        }
    }

    private void Awake()
    {
        // Hall comes from the static set in Create, so a CinemaScreen added any other way takes
        // whatever index was last set.
        Hall = _creating;
        Halls[Hall] = this;
        if (Hall == 0) Instance = this;
        PlaceInShip();

        // Screen frame: a thin dark slab behind the picture
        var frame = GameObject.CreatePrimitive(PrimitiveType.Cube);
        frame.name = "Frame";
        // No collider, so the screen neither blocks players nor stops the placement raycast.
        Destroy(frame.GetComponent<Collider>());
        frame.transform.SetParent(transform, false);
        // The frame spans z 0.02 to 0.10, behind the front picture at 0 and in front of the
        // flipped back picture at 0.12.
        frame.transform.localPosition = new Vector3(0f, 0f, 0.06f);
        var frameRenderer = frame.GetComponent<Renderer>();
        if (frameRenderer.material.HasProperty("_BaseColor"))
            frameRenderer.material.SetColor("_BaseColor", new Color(0.03f, 0.03f, 0.03f));
        frameRenderer.material.color = new Color(0.03f, 0.03f, 0.03f); // also the builtin fallback

        // Picture plane
        var plane = GameObject.CreatePrimitive(PrimitiveType.Quad);
        plane.name = "Picture";
        Destroy(plane.GetComponent<Collider>());
        plane.transform.SetParent(transform, false);
        _surface = plane.transform;

        _texture = new RenderTexture(1280, 720, 0);
        _texture.Create();
        // A new render texture holds undefined pixels, so it starts black until the first frame
        // arrives.
        ClearTexture();

        _material = CreateScreenMaterial(_texture);
        plane.GetComponent<Renderer>().sharedMaterial = _material;
        plane.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        // A second plane at the back so the picture doesn't vanish when viewed
        // from behind.
        var planeBack = GameObject.CreatePrimitive(PrimitiveType.Quad);
        planeBack.name = "PictureBack";
        Destroy(planeBack.GetComponent<Collider>());
        planeBack.transform.SetParent(transform, false);
        planeBack.transform.localPosition = new Vector3(0f, 0f, 0.12f);
        planeBack.transform.localEulerAngles = new Vector3(0f, 180f, 0f);
        planeBack.GetComponent<Renderer>().sharedMaterial = _material;
        planeBack.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _surfaceBack = planeBack.transform;

        SetAspect(16f / 9f);

        // AudioSource
        _audio = gameObject.AddComponent<AudioSource>();
        _audio.playOnAwake = false;
        // Fully 3D sound. With linear rolloff it is silent at maxDistance.
        _audio.spatialBlend = 1f;
        _audio.rolloffMode = AudioRolloffMode.Linear;
        _audio.minDistance = 2f;
        _audio.maxDistance = Plugin.AudioRange.Value;
        _audio.volume = Plugin.Volume.Value;

        // VideoPlayer rendering into the texture, sound through the AudioSource
        _player = gameObject.AddComponent<VideoPlayer>();
        _player.playOnAwake = false;
        _player.isLooping = false;
        _player.source = VideoSource.Url;
        _player.renderMode = VideoRenderMode.RenderTexture;
        _player.targetTexture = _texture;
        _player.aspectRatio = VideoAspectRatio.FitInside; // no crop
        _player.audioOutputMode = VideoAudioOutputMode.AudioSource;
        // The track count is set before the track is enabled and routed to the AudioSource.
        _player.controlledAudioTrackCount = 1;
        _player.EnableAudioTrack(0, true);
        _player.SetTargetAudioSource(0, _audio);
        _player.prepareCompleted += OnPrepared;
        _player.started += vp =>
            Plugin.Log.LogInfo($"Video started: {vp.url} {vp.width}x{vp.height}, texture {_texture.width}x{_texture.height}");
        _player.errorReceived += (vp, msg) =>
        {
            _preparing = false;
            Plugin.Log.LogError($"Video error: {msg}");
            Tip("Cinema", CinemaLinks.IsUrl(CurrentFile)
                ? "Can't play that link."
                : $"Can't play \"{CurrentFile}\". Convert it to an H.264 .mp4.", true);
        };
        _player.loopPointReached += _ =>
        {
            // Natural end: the server stops, so everyone sees the screen go black
            if (NetworkManager.Singleton == null || NetworkManager.Singleton.IsServer)
                CinemaNet.ServerSetState(Hall, "", false, 0);
        };
    }

    // ---------- placement ----------

    // Put the screen into a theater: parented to the anchor, at the given width,
    // heard from further away.
    public void MoveTo(Transform anchor, float width)
    {
        transform.SetParent(anchor, false);
        transform.localPosition = Vector3.zero;
        transform.localRotation = Quaternion.identity;
        _widthOverride = width;
        // Theaters use a fixed 45 m. Update reapplies this every frame, so a changed AudioRange
        // applies only in the ship.
        _audio.maxDistance = 45f;
        SetAspect(_aspect);
    }

    // Back to the ship (or the elevator when the ship isn't found), at the saved placement.
    public void MoveBackToShip()
    {
        var ship = GameObject.Find("Environment/HangarShip");
        var anchor = ship != null ? ship.transform : StartOfRound.Instance?.elevatorTransform;
        transform.SetParent(anchor, false);
        PlaceInShip();
        _widthOverride = 0f;
        SetAspect(_aspect);
    }

    private float _widthOverride;

    // Put the screen where the saved placement says. With no saved placement: against
    // the ship's inner wall on the side facing the outside spawn, looking into the room.
    private void PlaceInShip()
    {
        // A saved position within 0.1 m of the old default (squared distance 0.01) is treated as
        // unset and replaced by automatic placement.
        if ((Plugin.ScreenPosition.Value - OldDefaultPosition).sqrMagnitude > 0.01f)
        {
            transform.localPosition = Plugin.ScreenPosition.Value;
            transform.localEulerAngles = Plugin.ScreenRotation.Value;
            return;
        }

        try
        {
            var sr = StartOfRound.Instance;
            var b = sr.shipInnerRoomBounds.bounds;
            // Direction from the room's centre towards the outside spawn
            var inward = Vector3.ProjectOnPlane(sr.outsideShipSpawnPosition.position - b.center, Vector3.up).normalized;
            // Half the room's extent along the inward direction. With extents (3, _, 7) and inward
            // (0, 0, 1), half is 7, so the screen sits 6.75 m from the centre.
            float half = Mathf.Abs(Vector3.Dot(b.extents, new Vector3(Mathf.Abs(inward.x), 0f, Mathf.Abs(inward.z))));
            // Just inside the wall on the far side
            var pos = b.center - inward * (half - 0.25f);
            pos.y = b.min.y + 2f; // eye height, just above the floor
            transform.position = pos;
            // Forward points at the wall, so the quad's front (its -Z side) faces into the room.
            transform.rotation = Quaternion.LookRotation(-inward, Vector3.up);
            Plugin.Log.LogInfo($"Cinema screen auto-placed in the ship at {transform.localPosition}");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Auto placement failed: {e.Message}");
            transform.localPosition = Plugin.ScreenPosition.Value;
            transform.localEulerAngles = Plugin.ScreenRotation.Value;
        }
    }

    // Plain unlit material in a single colour.
    public static Material CreateFlatMaterial(Color c)
    {
        var mat = new Material(Shader.Find("HDRP/Unlit") ?? Shader.Find("HDRP/Lit"));
        if (mat.HasProperty("_UnlitColor")) mat.SetColor("_UnlitColor", c);
        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", c);
        mat.color = c; // also the Standard fallback's albedo
        try { HDMaterial.ValidateMaterial(mat); } catch { }
        return mat;
    }

    private void SetAspect(float aspect)
    {
        _aspect = aspect;
        float w = _widthOverride > 0 ? _widthOverride : Plugin.ScreenWidth.Value;
        // For example, width 3 at 16:9 gives height 1.6875. The 0.1 floor keeps a zero or negative
        // aspect from blowing up the height.
        float h = w / Mathf.Max(0.1f, aspect);
        _surface.localScale = new Vector3(w, h, 1f);
        _surfaceBack.localScale = new Vector3(w, h, 1f);
        // The frame overhangs by 0.1 m on each side, so a 3 m picture has a 3.2 m frame.
        transform.Find("Frame").localScale = new Vector3(w + 0.2f, h + 0.2f, 0.08f);
    }

    private void ClearTexture()
    {
        var prev = RenderTexture.active;
        RenderTexture.active = _texture;
        GL.Clear(true, true, Color.black);
        RenderTexture.active = prev;
    }

    // ---------- playback ----------

    // Called by the network layer with the shared state. Anchor times use the shared
    // server clock, so every screen lands on the same frame.
    public void ApplyState(string file, bool playing, double position, double serverTime)
    {
        bool fileChanged = !string.Equals(file, CurrentFile, StringComparison.OrdinalIgnoreCase);
        CurrentFile = file ?? "";
        IsPlaying = playing;
        _anchorPosition = position;
        _anchorServerTime = serverTime;

        // An empty file means stopped: the player halts and the screen goes black.
        if (string.IsNullOrEmpty(CurrentFile))
        {
            _preparing = false;
            _player.Stop();
            ClearTexture();
            return;
        }

        // Same file still preparing: OnPrepared syncs to the new anchor.
        if (!fileChanged && _preparing) return;

        // (Re)prepare when the file changed or the player isn't prepared yet.
        if (fileChanged || !_player.isPrepared)
        {
            var local = FindLocalFile(CurrentFile);
            if (local == null)
            {
                _preparing = false;
                _player.Stop();
                ClearTexture();
                // Only a connected client that is not the server asks the host for the file. The
                // server and offline play go straight to the missing-file tip.
                bool client = NetworkManager.Singleton != null && !NetworkManager.Singleton.IsServer;
                if (client && CinemaTransfer.HostCatalog.ContainsKey(CurrentFile))
                {
                    if (!CinemaTransfer.MayDownload(CurrentFile))
                    {
                        // One offer dialog at a time: not a second one per hall that
                        // wants the same file
                        if (CinemaTransfer.PendingOffer != CurrentFile)
                            Tip("Cinema", CinemaTransfer.Offer(CurrentFile));
                    }
                    else
                    {
                        if (!CinemaTransfer.IsDownloading(CurrentFile))
                            Tip("Cinema", $"You don't have \"{CurrentFile}\" yet. Getting it from the host...");
                        CinemaTransfer.StartDownload(CurrentFile);
                    }
                }
                else Tip("Cinema", $"You don't have \"{CurrentFile}\" in your Cinema folder.", true);
                return;
            }

            _player.Stop();
            _player.url = new System.Uri(local).AbsoluteUri;
            // Set before Prepare so that a state arriving meanwhile takes the early return above
            // instead of preparing again.
            _preparing = true; // OnPrepared calls SyncPlayer
            _player.Prepare();
        }
        else
        {
            SyncPlayer();
        }
    }

    // A file arrived (or a download finished): retry the screen if it was waiting on it.
    public void OnFileArrived(string file)
    {
        // Screens showing another file ignore the arrival.
        if (string.Equals(file, CurrentFile, StringComparison.OrdinalIgnoreCase))
            ApplyState(CurrentFile, IsPlaying, _anchorPosition, _anchorServerTime);
    }

    private void OnPrepared(VideoPlayer vp)
    {
        _preparing = false;
        // Match texture size + aspect to the source
        if (vp.width > 0 && vp.height > 0)
        {
            if (_texture.width != (int)vp.width || _texture.height != (int)vp.height)
            {
                // A created RenderTexture cannot change size, so it is released, resized and
                // created again. The player keeps the same texture object.
                _texture.Release();
                _texture.width = (int)vp.width;
                _texture.height = (int)vp.height;
                _texture.Create();
            }
            SetAspect((float)vp.width / vp.height);
        }
        SyncPlayer();
    }

    // Hidden, or muted for longer than HallLingerSeconds: the player is paused.
    private bool Dormant
    {
        get
        {
            if (Hidden) return true;
            // Being heard again resets the linger timer.
            if (!CinemaMoon.MuteFor(Hall)) { _leftHallTime = -1f; return false; }
            if (_leftHallTime < 0) _leftHallTime = Time.unscaledTime;
            // A hall must stay muted for over 2 s before it pauses, so brief mutes don't interrupt
            // playback.
            return Time.unscaledTime - _leftHallTime > HallLingerSeconds;
        }
    }
    private bool _wasHidden, _wasDormant;

    private const float HallLingerSeconds = 2f;
    private float _leftHallTime = -1f; // when this hall became muted, -1 while heard

    private void UpdateHidden()
    {
        bool hidden = Hidden;
        if (hidden != _wasHidden)
        {
            // Renderers are toggled only on a change. When hiding, the volume drops to zero at
            // once instead of fading.
            _wasHidden = hidden;
            foreach (var r in GetComponentsInChildren<Renderer>(true)) r.enabled = !hidden;
            if (hidden) _audio.volume = 0f;
        }
        bool dormant = Dormant;
        if (dormant != _wasDormant)
        {
            _wasDormant = dormant;
            if (dormant) { if (_player.isPlaying) _player.Pause(); }
            else SyncPlayer();
        }
    }

    private void SyncPlayer()
    {
        if (!_player.isPrepared) return;
        // _wasDormant is the value last seen by UpdateHidden, so this follows the same linger
        // rule.
        if (_wasDormant || Hidden)
        {
            if (_player.isPlaying) _player.Pause();
            return;
        }

        double expect = ExpectedPosition;
        // Seeks are clamped to 0.1 s before the end, so a late state cannot seek past the clip.
        if (_player.length > 0) expect = Math.Min(expect, _player.length - 0.1);
        // Drift under 0.5 s is left alone to avoid a visible seek on every state message.
        if (Math.Abs(_player.time - expect) > 0.5)
            _player.time = Math.Max(0, expect);

        if (IsPlaying && !_player.isPlaying) _player.Play();
        else if (!IsPlaying && _player.isPlaying) _player.Pause();
        if (!IsPlaying) _player.Pause();
    }

    /// <summary>
    /// While playing, elapsed server time is added. For example, anchor 10 s at server time 100 and
    /// now 103.5 gives 13.5 s.
    /// </summary>
    public double ExpectedPosition => IsPlaying ? _anchorPosition + (Now - _anchorServerTime) : _anchorPosition;

    // Server time when online (shared clock), local clock when offline
    public static double Now =>
        NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening
            ? NetworkManager.Singleton.ServerTime.Time
            : Time.realtimeSinceStartupAsDouble;

    private void Update()
    {
        // Shared subsystems tick once per frame, driven by hall 0 alone.
        if (Hall == 0)
        {
            CinemaTransfer.Tick();
            CinemaLinks.Tick();
            CinemaMoon.Tick();
            CinemaGlasses.Tick();
        }
        UpdateHidden();

        // Fade the sound in and out; silent while hidden or muted for this hall
        float target = (Hidden || CinemaMoon.MuteFor(Hall)) ? 0f : Plugin.Volume.Value;
        // A rate of 2 per second fades from 0 to full volume 1 in 0.5 s.
        _audio.volume = Mathf.MoveTowards(_audio.volume, target, Time.deltaTime * 2f);
        _audio.maxDistance = _widthOverride > 0 ? 45f : Plugin.AudioRange.Value;

        if (Time.unscaledTime < _nextDriftCheck) return;
        // Unscaled time, so the 2 s interval holds when the game's time scale changes.
        _nextDriftCheck = Time.unscaledTime + 2f;
        if (IsPlaying && _player.isPrepared && _player.isPlaying)
        {
            double expect = ExpectedPosition;
            if (_player.length > 0) expect = Math.Min(expect, _player.length - 0.1);
            // The periodic check allows 1 s of drift, looser than on a state change, so small
            // clock jitter never causes repeated seeks.
            if (Math.Abs(_player.time - expect) > 1.0)
                _player.time = Math.Max(0, expect);
        }
    }

    // Moved into a theater with its own width.
    public bool InTheater => _widthOverride > 0;

    public void BeginPlacement() => StartCoroutine(PlacementRoutine());

    private IEnumerator PlacementRoutine()
    {
        var player = GameNetworkManager.Instance?.localPlayerController;
        if (player == null) yield break;
        while (player.inTerminalMenu) yield return null;
        Tip("Cinema", "Look at the spot for the screen. Placing it in 4 seconds...");
        yield return new WaitForSeconds(4f);
        MoveInFrontOfLocalPlayer();
        Tip("Cinema", "Screen placed. Saved to your config.");
    }

    // Where the camera looks, up to 10m away: put the picture ~15cm short of what
    // it hits (at least 1m out), 3m out when there's nothing. Saved to the config.
    public void MoveInFrontOfLocalPlayer()
    {
        var player = GameNetworkManager.Instance?.localPlayerController;
        if (player == null) return;
        var cam = player.gameplayCamera.transform;
        var forward = Vector3.ProjectOnPlane(cam.forward, Vector3.up).normalized;
        // Looking straight up or down leaves no horizontal direction, so the body's forward is
        // used.
        if (forward.sqrMagnitude < 0.01f) forward = player.transform.forward;

        float dist = 3f;
        if (Physics.Raycast(cam.position, forward, out var hit, 10f, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            dist = Mathf.Max(1f, hit.distance - 0.15f);

        transform.position = cam.position + forward * dist;
        transform.rotation = Quaternion.LookRotation(forward, Vector3.up);

        // Saved relative to the current parent, matching how PlaceInShip reads it back.
        Plugin.ScreenPosition.Value = transform.localPosition;
        Plugin.ScreenRotation.Value = transform.localEulerAngles;
    }

    internal static void Tip(string header, string body, bool warning = false)
    {
        if (HUDManager.Instance != null)
            HUDManager.Instance.DisplayTip(header, body, warning, false, "LC_Tip1");
    }

    private void OnDestroy()
    {
        // A slot is cleared only if this screen still owns it.
        if (Halls[Hall] == this) Halls[Hall] = null;
        if (Instance == this)
        {
            Instance = null;
            CinemaLinks.Cancel();
            CinemaNet.Unregister();
        }
        // The render texture's GPU memory is released with the screen.
        if (_texture != null) _texture.Release();
    }
}

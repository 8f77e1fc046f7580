/*
 * Tracks which players wear 3D glasses as a 64-bit mask, one bit per player slot, which the host
 * owns and pushes to clients. A player toggles through the table trigger or the E-key fallback.
 * ToggleLocal applies the change directly on the host or offline; otherwise it sends a request
 * that the host's OnMessage passes to HostSet. HostSet updates the mask, broadcasts the whole mask
 * to the other connected clients and calls Apply, which attaches or destroys a built glasses model
 * on each player's head to match. Tick reruns Apply every 60 frames, and DrawTint overlays a
 * red/cyan screen tint for the local wearer.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace CinemaMod
{
    internal static class CinemaGlasses
    {
        /// <summary>
        /// Named-message channel used by both message kinds. Kind 0 is a client's request (byte,
        /// int slot, bool on) and kind 1 is the host's full mask (byte, ulong).
        /// </summary>
        private const string Msg = "example.cinemamod.glasses";

        // bit per player slot: set while that player wears the glasses
        private static ulong _wearing;
        /// <summary>
        /// Table-top display pair. Its position also anchors the distance check in KeyFallback.
        /// </summary>
        private static GameObject _rackPair;
        /// <summary>
        /// Created lazily in BuildGlasses and shared by every pair built afterwards.
        /// </summary>
        private static Material _white, _red, _cyan;
        private static InteractTrigger _rackTrigger;
        /// <summary>
        /// Glasses instance attached to each player slot, indexed like the bits of _wearing; null
        /// means no pair is attached.
        /// </summary>
        private static readonly GameObject[] Worn = new GameObject[64];

        public static bool LocalWearing
        {
            get
            {
                PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
                // Example: local slot 3 tests bit 1UL << 3 = 8. Without a local player this
                // reports false.
                return local != null && (_wearing & (1UL << (int)local.playerClientId)) != 0;
            }
        }

        public static void Register(CustomMessagingManager mm)
        {
            mm.RegisterNamedMessageHandler(Msg, OnMessage);
        }

        public static void Unregister(CustomMessagingManager mm)
        {
            // Clears the mask and destroys every attached pair, so a later session starts with
            // nobody wearing glasses. The table pair and trigger are left as they are.
            mm?.UnregisterNamedMessageHandler(Msg);
            _wearing = 0;
            for (int i = 0; i < Worn.Length; i++)
            {
                if (Worn[i] != null)
                    Object.Destroy(Worn[i]);
                Worn[i] = null;
            }
        }

        public static void ToggleLocal()
        {
            PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
            if (local == null)
                return;
            int idx = (int)local.playerClientId;
            // The wanted state is the opposite of the current bit.
            bool on = (_wearing & (1UL << idx)) == 0;
            NetworkManager nm = NetworkManager.Singleton;
            // Offline, or when this peer is the host, the change is applied directly without
            // networking.
            if (nm == null || !nm.IsListening || nm.IsServer)
            {
                HostSet(idx, on);
                return;
            }
            // A client does not change its own bit. It asks the host and sees the result only when
            // the host's kind-1 broadcast comes back. The 6-byte payload fits the 16-byte buffer.
            using (var writer = new FastBufferWriter(16, Allocator.Temp))
            {
                byte kind = 0;
                writer.WriteValueSafe(kind);
                writer.WriteValueSafe(idx);
                writer.WriteValueSafe(on);
                nm.CustomMessagingManager.SendNamedMessage(Msg, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        private static void HostSet(int idx, bool on)
        {
            if (on)
                _wearing |= 1UL << idx;
            else
                _wearing &= ~(1UL << idx);
            // Broadcasts first so clients get the new mask, then Apply updates the models on this
            // peer.
            Broadcast();
            Apply();
        }

        /// <summary>
        /// Sends the whole mask rather than a change, so any receiver ends up fully in sync. With
        /// onlyTo set, only that client receives it; otherwise every connected client except the
        /// host does. Non-host peers send nothing.
        /// </summary>
        public static void Broadcast(ulong? onlyTo = null)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening || !nm.IsServer)
                return;
            ulong[] targets = onlyTo.HasValue
                ? new[] { onlyTo.Value }
                : nm.ConnectedClientsIds.Where(id => id != NetworkManager.ServerClientId).ToArray();
            if (targets.Length == 0)
                return;
            using (var writer = new FastBufferWriter(16, Allocator.Temp))
            {
                byte kind = 1;
                writer.WriteValueSafe(kind);
                writer.WriteValueSafe(_wearing);
                nm.CustomMessagingManager.SendNamedMessage(Msg, targets, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        private static void OnMessage(ulong sender, FastBufferReader reader)
        {
            // The host acts on a kind-0 request only for slots 0 to 63; other peers ignore it. Any
            // other kind replaces the local mask with the received value and reapplies it.
            reader.ReadValueSafe(out byte kind);
            if (kind == 0)
            {
                reader.ReadValueSafe(out int idx);
                reader.ReadValueSafe(out bool on);
                if (NetworkManager.Singleton.IsServer && idx >= 0 && idx < 64)
                {
                    HostSet(idx, on);
                    return;
                }
            }
            else
            {
                reader.ReadValueSafe(out _wearing);
                Apply();
            }
        }

        private static void Apply()
        {
            // With no round loaded there are no players to dress, so the mask is kept but nothing
            // is shown yet.
            PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null)
                return;
            NetworkManager nm = NetworkManager.Singleton;
            bool isServer = nm != null && nm.IsServer;
            bool changed = false;
            // Stops at 64 because the mask holds only 64 bits.
            for (int i = 0; i < players.Length && i < 64; i++)
            {
                // the host drops the flag of slots whose player has left
                if (isServer && (_wearing & (1UL << i)) != 0 && players[i] != null &&
                    !players[i].isPlayerControlled && !players[i].isPlayerDead)
                {
                    _wearing &= ~(1UL << i);
                    changed = true;
                }
                // A slot shows glasses only when its bit is set and the player is controlled or
                // dead. This also hides glasses on clients whose mask still lists a player who has
                // left.
                bool wear = (_wearing & (1UL << i)) != 0 && players[i] != null &&
                    (players[i].isPlayerControlled || players[i].isPlayerDead);
                // A pair is built only when missing and destroyed only when present, so the
                // periodic Apply does not rebuild existing pairs.
                if (wear && Worn[i] == null)
                {
                    Worn[i] = PutOn(players[i]);
                }
                else if (!wear && Worn[i] != null)
                {
                    Object.Destroy(Worn[i]);
                    Worn[i] = null;
                }
            }
            // Host-side clean-ups are broadcast so clients drop the stale bit as well.
            if (changed)
                Broadcast();
            UpdateRackLabel();
        }

        private static GameObject PutOn(PlayerControllerB p)
        {
            // Prefers the costume container and falls back to the global head. With neither, no
            // pair is made, and Apply tries again on its next run.
            Transform head = p.headCostumeContainer != null ? p.headCostumeContainer : p.playerGlobalHead;
            if (head == null)
                return null;
            GameObject glasses = BuildGlasses("3DGlasses");
            // Parents the pair while keeping its world position, then places it relative to the
            // player's facing: offset x runs along the player's right, y straight up, and z along
            // the forward direction. After that the pair follows the head as a child.
            glasses.transform.SetParent(head, true);
            Vector3 forward = p.transform.forward;
            Vector3 offset = Plugin.GlassesOffset.Value;
            glasses.transform.position = head.position + forward * offset.z + Vector3.up * offset.y + p.transform.right * offset.x;
            glasses.transform.rotation = Quaternion.LookRotation(forward, Vector3.up);
            glasses.transform.localScale *= Plugin.GlassesScale.Value;
            // Every child moves to the player model's layer, so the glasses share the model's
            // layer-based rendering rules. Without a model they keep the new object's default
            // layer.
            int layer = p.thisPlayerModel != null ? p.thisPlayerModel.gameObject.layer : glasses.layer;
            foreach (Transform t in glasses.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = layer;
            return glasses;
        }

        private static GameObject BuildGlasses(string name)
        {
            // Assembles a pair from collider-less cubes sized in local metres. Top and bottom bars
            // and two side posts form the frame, a bridge sits between the lenses, the left lens
            // is red and the right cyan, and two temples run back along -z. Callers set the scale.
            GameObject root = new GameObject(name);

            void Part(Vector3 pos, Vector3 size, Material m)
            {
                GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Object.Destroy(cube.GetComponent<Collider>());
                cube.transform.SetParent(root.transform, false);
                cube.transform.localPosition = pos;
                cube.transform.localScale = size;
                cube.GetComponent<Renderer>().sharedMaterial = m;
                cube.GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.Off;
            }

            // The three materials are made once, on the first build, and reused for every pair.
            if (_white == null)
            {
                _white = CinemaScreen.CreateFlatMaterial(new Color(0.92f, 0.92f, 0.9f));
                _red = CinemaScreen.CreateFlatMaterial(new Color(0.85f, 0.08f, 0.1f));
                _cyan = CinemaScreen.CreateFlatMaterial(new Color(0.05f, 0.6f, 0.85f));
            }
            Material frame = _white;
            Material left = _red;
            Material right = _cyan;
            // frame
            Part(new Vector3(0f, 0.022f, 0f), new Vector3(0.15f, 0.012f, 0.004f), frame);
            Part(new Vector3(0f, -0.022f, 0f), new Vector3(0.15f, 0.012f, 0.004f), frame);
            Part(new Vector3(-0.071f, 0f, 0f), new Vector3(0.008f, 0.056f, 0.004f), frame);
            Part(new Vector3(0.071f, 0f, 0f), new Vector3(0.008f, 0.056f, 0.004f), frame);
            Part(new Vector3(0f, 0.004f, 0f), new Vector3(0.022f, 0.036f, 0.004f), frame);
            // lenses
            Part(new Vector3(-0.039f, 0f, 0.001f), new Vector3(0.056f, 0.032f, 0.002f), left);
            Part(new Vector3(0.039f, 0f, 0.001f), new Vector3(0.056f, 0.032f, 0.002f), right);
            // temples
            Part(new Vector3(-0.074f, 0.012f, -0.06f), new Vector3(0.004f, 0.012f, 0.12f), frame);
            Part(new Vector3(0.074f, 0.012f, -0.06f), new Vector3(0.004f, 0.012f, 0.12f), frame);
            return root;
        }

        public static void Tick()
        {
            // Limits Apply to one run every 60 frames. This periodic run is what notices players
            // leaving or a head becoming available.
            if (Time.frameCount % 60 == 0)
                Apply();
        }

        public static void PlaceOnTable(Transform room, Vector3 tableTopLocal, float yaw = 180f)
        {
            // The display pair is built at twice normal size and rests just above the table top.
            _rackPair = BuildGlasses("TableGlasses");
            _rackPair.transform.SetParent(room, false);
            _rackPair.transform.localPosition = tableTopLocal + new Vector3(0f, 0.03f, 0f);
            _rackPair.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            _rackPair.transform.localScale = Vector3.one * 2f;
            // If any trigger setup step throws, only a warning is logged. The display pair stays,
            // and KeyFallback still works near it.
            try
            {
                GameObject trigger = GameObject.CreatePrimitive(PrimitiveType.Cube);
                trigger.name = "GlassesTrigger";
                Object.Destroy(trigger.GetComponent<Renderer>());
                trigger.GetComponent<Collider>().isTrigger = true;
                trigger.transform.SetParent(room, false);
                trigger.transform.localPosition = tableTopLocal + new Vector3(0f, 0.15f, 0f);
                trigger.transform.localScale = new Vector3(0.8f, 0.35f, 0.6f);
                int layer = LayerMask.NameToLayer("InteractableObject");
                if (layer >= 0)
                    trigger.layer = layer;
                trigger.tag = "InteractTrigger";
                _rackTrigger = trigger.AddComponent<InteractTrigger>();
                // Hover icons come from the terminal's trigger, or else from any other trigger in
                // the scene.
                InteractTrigger template = Object.FindObjectOfType<Terminal>()?.GetComponent<InteractTrigger>()
                    ?? Object.FindObjectsOfType<InteractTrigger>().FirstOrDefault(t => t != _rackTrigger);
                if (template != null)
                {
                    _rackTrigger.hoverIcon = template.hoverIcon;
                    _rackTrigger.disabledHoverIcon = template.disabledHoverIcon;
                }
                _rackTrigger.interactable = true;
                _rackTrigger.oneHandedItemAllowed = true;
                _rackTrigger.twoHandedItemAllowed = true;
                _rackTrigger.holdInteraction = false;
                _rackTrigger.interactCooldown = false;
                // Every event field gets an instance of its own; only onInteract has a listener.
                _rackTrigger.onInteract = new InteractEvent();
                _rackTrigger.onInteract.AddListener(_ => ToggleLocal());
                _rackTrigger.onInteractEarly = new InteractEvent();
                _rackTrigger.onStopInteract = new InteractEvent();
                _rackTrigger.onCancelAnimation = new InteractEvent();
                _rackTrigger.holdingInteractEvent = new InteractEventFloat();
                UpdateRackLabel();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("3D glasses table trigger failed (use 'cinema glasses'): " + e.Message);
            }
        }

        /// <summary>
        /// Lets E toggle the glasses within 1.6 m of the table pair, compared as a squared distance
        /// (2.56). Does nothing when there is no table pair, a menu or the terminal is open, or the
        /// player hovers over any trigger, so the interact trigger and this fallback do not both
        /// handle one press.
        /// </summary>
        public static void KeyFallback(PlayerControllerB p)
        {
            if (_rackPair == null || CinemaMenu.IsOpen || p.inTerminalMenu || p.quickMenuManager.isMenuOpen || p.hoveringOverTrigger != null)
                return;
            if ((p.transform.position - _rackPair.transform.position).sqrMagnitude > 1.6f * 1.6f)
                return;
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null && keyboard.eKey.wasPressedThisFrame)
                ToggleLocal();
        }

        private static void UpdateRackLabel()
        {
            if (_rackTrigger != null)
                _rackTrigger.hoverTip = LocalWearing ? "Take off 3D glasses : [E]" : "Wear 3D glasses : [E]";
        }

        /// <summary>
        /// Tints the left half of the screen red and the right half cyan at 10% alpha while the
        /// local player wears glasses and the option is on. These GUI calls draw only during OnGUI.
        /// The previous GUI color is restored so later GUI drawing is not tinted.
        /// </summary>
        public static void DrawTint()
        {
            if (!LocalWearing || !Plugin.GlassesTint.Value)
                return;
            PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
            // Dead players and players at the terminal get no tint.
            if (local == null || local.isPlayerDead || local.inTerminalMenu)
                return;
            Color previous = GUI.color;
            GUI.color = new Color(1f, 0f, 0f, 0.1f);
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width / 2f, Screen.height), Texture2D.whiteTexture);
            GUI.color = new Color(0f, 0.8f, 1f, 0.1f);
            GUI.DrawTexture(new Rect(Screen.width / 2f, 0f, Screen.width / 2f, Screen.height), Texture2D.whiteTexture);
            GUI.color = previous;
        }
    }
}

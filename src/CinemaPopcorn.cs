/*
 * Builds a popcorn stand from primitive boxes, lets players take a bucket there, and plays a
 * thrown-kernel effect on every peer. BuildCorner places the props, an E trigger and the bucket
 * spawn point, and records the machine position that Tick's nearby-E fallback checks. ThrowFrom
 * spawns kernels locally and passes origin, direction and a random seed to Send. A client sends
 * these to the server. The server's OnMessage spawns the kernels and relays them to the other
 * clients, and each receiver rebuilds the same scatter from the seed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace CinemaMod
{
    // Built from primitives only (no asset bundle). Pressing E near the counter stocks a bucket on the
    // counter. Each throw spawns a few kernels that fly off in the throw direction, bounce and are
    // removed after a few seconds.
    internal static class CinemaPopcorn
    {
        const string Msg = "example.cinemamod.popcorn";
        const float Lifetime = 4f;
        const int MaxKernels = 150;

        /// <summary>
        /// Kernels still tracked against MaxKernels; destroyed entries compare equal to null in
        /// Unity and are pruned before each new throw.
        /// </summary>
        static readonly List<GameObject> _alive = new();
        /// <summary>
        /// World position of the machine, set by BuildCorner and measured against by Tick;
        /// ClearCorner leaves it as is and only clears _hasMachine.
        /// </summary>
        static Vector3 _machinePos;
        static bool _hasMachine;
        /// <summary>
        /// Unscaled time before which ThrowFrom ignores throws.
        /// </summary>
        static float _nextThrow;
        static Material _kernelMat, _kernelMat2;

        public static void Register(CustomMessagingManager mm) => mm.RegisterNamedMessageHandler(Msg, OnMessage);
        public static void Unregister(CustomMessagingManager mm) => mm?.UnregisterNamedMessageHandler(Msg);

        public static void BuildCorner(Transform room, Vector3 floorLocal,
            Action<string, Vector3, Vector3, Material, int, bool> box, int roomLayer)
        {
            // All five colours are built through CinemaMoon.Dimmable with the same second argument
            // of 0.
            Material red = CinemaMoon.Dimmable(new Color(0.75f, 0.06f, 0.06f), 0f);
            Material white = CinemaMoon.Dimmable(new Color(0.95f, 0.93f, 0.88f), 0f);
            Material glass = CinemaMoon.Dimmable(new Color(0.55f, 0.65f, 0.7f), 0f);
            Material cornCol = CinemaMoon.Dimmable(new Color(1f, 0.88f, 0.45f), 0f);
            Material yellow = CinemaMoon.Dimmable(new Color(1f, 0.78f, 0.15f), 0f);

            // Stand.
            box("PopcornCounter", floorLocal + new Vector3(0.6f, 0.5f, 0f), new Vector3(2.4f, 1f, 0.9f), red, roomLayer, true);
            // The counter body is 1 high and centred at 0.5, so it spans 0 to 1; this top is 0.06
            // thick at 1.03, spanning 1.00 to 1.06, which is where the machine base and buckets
            // start.
            box("PopcornCounterTop", floorLocal + new Vector3(0.6f, 1.03f, 0f), new Vector3(2.5f, 0.06f, 1f), white, 0, false);

            // Popcorn machine.
            Vector3 m = floorLocal + new Vector3(0, 1.06f, 0);
            box("MachineBase", m + new Vector3(0, 0.15f, 0), new Vector3(0.8f, 0.30f, 0.60f), red, 0, false);
            box("MachineGlassBack", m + new Vector3(0, 0.65f, 0.28f), new Vector3(0.8f, 0.70f, 0.04f), glass, 0, false);
            box("MachineGlassL", m + new Vector3(-0.38f, 0.65f, 0f), new Vector3(0.04f, 0.70f, 0.6f), glass, 0, false);
            box("MachineGlassR", m + new Vector3(0.38f, 0.65f, 0f), new Vector3(0.04f, 0.70f, 0.6f), glass, 0, false);
            box("MachinePopcorn", m + new Vector3(0, 0.45f, 0f), new Vector3(0.72f, 0.30f, 0.52f), cornCol, 0, false);
            box("MachineKettle", m + new Vector3(0, 0.85f, 0f), new Vector3(0.22f, 0.15f, 0.22f), white, 0, false);
            box("MachineRoof", m + new Vector3(0, 1.05f, 0), new Vector3(0.90f, 0.1f, 0.7f), red, 0, false);
            box("MachineSign", m + new Vector3(0, 1.30f, 0), new Vector3(0.9f, 0.4f, 0.06f), yellow, 0, false);

            // Bucket props on the counter.
            for (int i = 0; i < 3; i++)
            {
                // The three buckets sit at x = 1.1, 1.42 and 1.74, right of the machine, with
                // colours red, white, red.
                Vector3 b = floorLocal + new Vector3(1.1f + i * 0.32f, 1.06f, 0.1f);
                box("Bucket" + i, b + new Vector3(0, 0.13f, 0), new Vector3(0.22f, 0.26f, 0.22f), i % 2 == 0 ? red : white, 0, false);
                // The corn block is centred at 0.29 with height 0.08, spanning 0.25 to 0.33, so it
                // pokes just above the 0.26-high bucket body.
                box("BucketCorn" + i, b + new Vector3(0, 0.29f, 0), new Vector3(0.2f, 0.08f, 0.2f), cornCol, 0, false);
            }

            _machinePos = room.TransformPoint(floorLocal + new Vector3(0, 1f, 0));
            _hasMachine = true;
            // The trigger is centred 1.7 above the floor with a 1 by 1.4 by 0.9 box, roughly
            // enclosing the machine; its return value is not kept.
            CinemaTriggers.Make(room, floorLocal + new Vector3(0f, 1.7f, 0f), new Vector3(1f, 1.4f, 0.9f),
                "Get popcorn : [E]", GetBucket);
            // This point lies in front of the buckets, 0.06 above the counter top, and is
            // presumably where CinemaItem places requested buckets.
            CinemaItem.SetSpawnPoint(room.TransformPoint(floorLocal + new Vector3(1.3f, 1.12f, -0.25f)));
        }

        public static void ClearCorner() => _hasMachine = false;

        static void GetBucket()
        {
            CinemaItem.RequestBucket();
            CinemaScreen.Tip("Popcorn", "A popcorn bucket is on the counter. Pick it up and press [LMB] to throw!");
        }

        public static void ThrowFrom(PlayerControllerB p)
        {
            // Unscaled time keeps the 0.25 s cooldown independent of the game's time scale.
            if (Time.unscaledTime < _nextThrow) return;
            _nextThrow = Time.unscaledTime + 0.25f;
            Transform cam = p.gameplayCamera.transform;
            // Starting half a unit ahead and slightly below the camera keeps kernels from
            // appearing inside the player's view.
            Vector3 origin = cam.position + cam.forward * 0.5f - cam.up * 0.1f;
            Vector3 dir = cam.forward;
            // Only these three values travel over the network, and the receiver recreates sizes,
            // spread and spin from the seed.
            int seed = UnityEngine.Random.Range(int.MinValue, int.MaxValue);
            Spawn(origin, dir, seed);
            Send(origin, dir, seed);
        }

        // Fallback: pressing E close to the machine also hands out a bucket.
        public static void Tick(PlayerControllerB p)
        {
            Keyboard kb = Keyboard.current;
            // No bucket is handed out while dead, at the terminal, or with the quick menu or
            // CinemaMenu open.
            if (kb == null || p == null || p.isPlayerDead || p.inTerminalMenu || p.quickMenuManager.isMenuOpen || CinemaMenu.IsOpen) return;
            // Skipping when hoveringOverTrigger is set avoids a second GetBucket when the E
            // trigger already handles the press; 2.2 * 2.2 = 4.84 compares squared distance
            // without a square root.
            if (_hasMachine && kb.eKey.wasPressedThisFrame && p.hoveringOverTrigger == null &&
                (p.transform.position - _machinePos).sqrMagnitude < 2.2f * 2.2f)
                GetBucket();
        }

        // ---- effect ----
        static void Spawn(Vector3 origin, Vector3 dir, int seed)
        {
            // Both kernel materials are made once and shared through sharedMaterial, so kernels
            // don't get per-renderer copies.
            if (_kernelMat == null)
            {
                _kernelMat = CinemaScreen.CreateFlatMaterial(new Color(1f, 0.95f, 0.8f));
                _kernelMat2 = CinemaScreen.CreateFlatMaterial(new Color(1f, 0.85f, 0.4f));
            }
            _alive.RemoveAll(g => g == null);
            // The cap is checked once per throw, so a throw starting at 149 kernels still adds all
            // five, reaching 154.
            if (_alive.Count >= MaxKernels) return;
            System.Random rng = new System.Random(seed);
            // Maps NextDouble's [0, 1) to [-1, 1).
            float R() => (float)rng.NextDouble() * 2f - 1f;
            int igLayer = LayerMask.NameToLayer("Ignore Raycast");
            for (int i = 0; i < 5; i++)
            {
                // Five kernels per throw: i = 0, 2, 4 are spheres and i = 1, 3 are cubes; below, i
                // = 0 and 3 take the darker material.
                GameObject kn = GameObject.CreatePrimitive(i % 2 == 0 ? PrimitiveType.Sphere : PrimitiveType.Cube);
                kn.name = "Popcorn";
                // NameToLayer returns -1 when the layer does not exist, in which case the default
                // layer stays.
                if (igLayer >= 0) kn.layer = igLayer;
                // Scale ranges from 0.04 to just under 0.065.
                float s = 0.04f + (float)rng.NextDouble() * 0.025f;
                kn.transform.localScale = Vector3.one * s;
                kn.transform.position = origin + new Vector3(R(), R(), R()) * 0.05f;
                kn.transform.rotation = Quaternion.Euler(R() * 180f, R() * 180f, R() * 180f);
                kn.GetComponent<Renderer>().sharedMaterial = i % 3 == 0 ? _kernelMat2 : _kernelMat;
                kn.GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.Off;
                Rigidbody rb = kn.AddComponent<Rigidbody>();
                rb.mass = 0.01f;
                rb.drag = 0.4f;
                // At 6 to 8 m/s these tiny bodies could pass through thin colliders between
                // physics steps without continuous detection.
                rb.collisionDetectionMode = CollisionDetectionMode.Continuous;
                Vector3 spread = new Vector3(R(), R(), R()) * 0.12f;
                // Each spread component lies within ±0.12 before normalising; for dir = forward
                // and zero spread, speed 7 gives 7 forward plus 1.2 up.
                rb.velocity = (dir + spread).normalized * (6f + (float)rng.NextDouble() * 2f) + Vector3.up * 1.2f;
                rb.angularVelocity = new Vector3(R(), R(), R()) * 10f;
                // Destroy with a delay removes each kernel after Lifetime (4 s) regardless of the
                // cap.
                UnityEngine.Object.Destroy(kn, Lifetime);
                _alive.Add(kn);
            }
        }

        // ---- networking ----
        static void Send(Vector3 origin, Vector3 dir, int seed)
        {
            NetworkManager nm = NetworkManager.Singleton;
            // Offline or before networking starts, the throw stays local.
            if (nm == null || !nm.IsListening) return;
            using FastBufferWriter w = new FastBufferWriter(64, Allocator.Temp);
            w.WriteValueSafe(origin);
            w.WriteValueSafe(dir);
            w.WriteValueSafe(seed);
            // The server has already spawned locally, so it relays straight to all clients; the
            // except argument 0ul matches no extra client beyond the server id that Relay already
            // filters out.
            if (nm.IsServer) Relay(w, 0ul);
            else nm.CustomMessagingManager.SendNamedMessage(Msg, NetworkManager.ServerClientId, w);
        }

        static void Relay(FastBufferWriter w, ulong except)
        {
            NetworkManager nm = NetworkManager.Singleton;
            // Both the server and the original sender are excluded, since both have already
            // spawned these kernels.
            var ids = nm.ConnectedClientsIds.Where(id => id != NetworkManager.ServerClientId && id != except).ToArray();
            if (ids.Length == 0) return;
            // Relayed throws use unreliable delivery, so a lost packet just drops that effect on
            // that client.
            nm.CustomMessagingManager.SendNamedMessage(Msg, ids, w, NetworkDelivery.Unreliable);
        }

        static void OnMessage(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out Vector3 origin);
            r.ReadValueSafe(out Vector3 dir);
            r.ReadValueSafe(out int seed);
            Spawn(origin, dir, seed);
            // On clients the sender is the server and they only spawn. The server re-relays only
            // throws that came from a client, and it rebuilds a writer with the same three values
            // for this.
            if (NetworkManager.Singleton.IsServer && sender != NetworkManager.ServerClientId)
            {
                using FastBufferWriter w = new FastBufferWriter(64, Allocator.Temp);
                w.WriteValueSafe(origin); w.WriteValueSafe(dir); w.WriteValueSafe(seed);
                Relay(w, sender);
            }
        }
    }
}

/*
 * Builds a popcorn bucket item at runtime and lets any peer ask the host to spawn one.
 * CreatePrefab builds the model, collider, audio, network identity and Item data once under an
 * inactive holder and registers the result as a network prefab. RegisterItem then adds the Item to
 * the round's item list and borrows sounds from an existing item. RequestBucket spawns directly on
 * the host, or else sends an empty named message that the host answers with HostSpawn. HostSpawn
 * applies a cooldown and a bucket cap, then spawns near the point given to SetSpawnPoint.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CinemaMod
{
    internal static class CinemaItem
    {
        private const string Msg = "example.cinemamod.bucket";

        public static Item BucketItem;
        public static GameObject BucketPrefab;
        private static GameObject _prefabHolder;
        private static Vector3 _spawnPoint;
        /// <summary>
        /// Unscaled time of the last spawn, shared by all requests for the 0.5 s cooldown.
        /// </summary>
        private static float _lastSpawn;

        public static void CreatePrefab()
        {
            // Runs once; later calls keep the first prefab.
            if (BucketPrefab != null)
                return;

            // inactive holder keeps the prefab from running in the scene
            _prefabHolder = new GameObject("CinemaModPrefabs");
            _prefabHolder.SetActive(false);
            // The holder is hidden from the hierarchy, never saved, and kept across scene loads,
            // so the prefab outlives each scene.
            _prefabHolder.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(_prefabHolder);

            GameObject bucket = new GameObject("PopcornBucket");
            bucket.transform.SetParent(_prefabHolder.transform, false);
            bucket.layer = Layer("Props");
            bucket.tag = "PhysicsProp";

            Material red = CinemaScreen.CreateFlatMaterial(new Color(0.8f, 0.06f, 0.06f));
            Material white = CinemaScreen.CreateFlatMaterial(new Color(0.96f, 0.95f, 0.9f));
            Material corn = CinemaScreen.CreateFlatMaterial(new Color(1f, 0.88f, 0.45f));

            MeshRenderer body = Part(bucket, "Body", Vector3.zero, new Vector3(0.2f, 0.26f, 0.2f), white);
            Part(bucket, "StripeF", new Vector3(0f, 0f, 0.101f), new Vector3(0.07f, 0.26f, 0.002f), red);
            Part(bucket, "StripeB", new Vector3(0f, 0f, -0.101f), new Vector3(0.07f, 0.26f, 0.002f), red);
            Part(bucket, "StripeL", new Vector3(-0.101f, 0f, 0f), new Vector3(0.002f, 0.26f, 0.07f), red);
            Part(bucket, "StripeR", new Vector3(0.101f, 0f, 0f), new Vector3(0.002f, 0.26f, 0.07f), red);
            Part(bucket, "Corn", new Vector3(0f, 0.15f, 0f), new Vector3(0.21f, 0.06f, 0.21f), corn);
            Part(bucket, "Corn2", new Vector3(0.02f, 0.19f, -0.01f), new Vector3(0.14f, 0.05f, 0.14f), corn);

            BoxCollider collider = bucket.AddComponent<BoxCollider>();
            collider.center = new Vector3(0f, 0.03f, 0f);
            collider.size = new Vector3(0.24f, 0.36f, 0.24f);
            // Set as a trigger, so it takes no part in physical collisions.
            collider.isTrigger = true;

            AudioSource audio = bucket.AddComponent<AudioSource>();
            audio.playOnAwake = false;
            // Fully 3D sound that fades linearly to silence at 15 m.
            audio.spatialBlend = 1f;
            audio.rolloffMode = AudioRolloffMode.Linear;
            audio.maxDistance = 15f;

            // stable network id derived from a fixed name, same on every client
            NetworkObject networkObject = bucket.AddComponent<NetworkObject>();
            // Polynomial hash of the name with base 31, wrapping in uint, so every peer computes
            // the same value. The value is written into the NetworkObject's GlobalObjectIdHash
            // field by reflection; if that field is not found, the ?. skips the write.
            uint hash = 0;
            string hashSource = "example.cinemamod.PopcornBucket";
            foreach (char ch in hashSource)
                hash = hash * 31u + ch;
            AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash")?.SetValue(networkObject, hash);

            BucketItem = ScriptableObject.CreateInstance<Item>();
            BucketItem.name = "PopcornBucketItem";
            BucketItem.itemName = "Popcorn";
            BucketItem.isScrap = false;
            BucketItem.creditsWorth = 0;
            BucketItem.weight = 1.01f;
            BucketItem.canBeGrabbedBeforeGameStart = true;
            BucketItem.twoHanded = false;
            BucketItem.twoHandedAnimation = false;
            BucketItem.holdButtonUse = false;
            BucketItem.requiresBattery = false;
            BucketItem.isConductiveMetal = false;
            BucketItem.itemSpawnsOnGround = true;
            BucketItem.syncUseFunction = false;
            BucketItem.syncDiscardFunction = false;
            // Placeholder animation; RegisterItem swaps in a donor item's animation when it finds
            // one.
            BucketItem.grabAnim = "HoldLung";
            BucketItem.toolTips = new[] { "Throw popcorn : [LMB]" };
            BucketItem.verticalOffset = 0.13f;
            BucketItem.restingRotation = Vector3.zero;
            BucketItem.rotationOffset = Vector3.zero;
            BucketItem.positionOffset = new Vector3(0f, 0.05f, 0.05f);
            BucketItem.itemIcon = MakeIcon();
            // The Item and the PopcornBucket refer to each other: the Item spawns this prefab, and
            // the component takes its settings from the Item.
            BucketItem.spawnPrefab = bucket;

            PopcornBucket grabbable = bucket.AddComponent<PopcornBucket>();
            grabbable.itemProperties = BucketItem;
            grabbable.grabbable = true;
            grabbable.grabbableToEnemies = false;
            grabbable.mainObjectRenderer = body;

            // Registering the prefab under the same hash on every peer lets clients match the
            // host's spawns of it.
            NetworkManager.Singleton.AddNetworkPrefab(bucket);
            BucketPrefab = bucket;
            Plugin.Log.LogInfo(string.Format("Popcorn bucket item registered (hash {0})", hash));
        }

        public static void RegisterItem(StartOfRound sor)
        {
            // CreatePrefab must have run first; otherwise nothing is added.
            if (BucketItem == null || sor.allItemsList == null)
                return;
            List<Item> items = sor.allItemsList.itemsList;
            // The Contains check keeps repeated calls from adding duplicates.
            if (!items.Contains(BucketItem))
                items.Add(BucketItem);

            // borrow grab/drop sounds from an existing one-handed item
            Item donor = items.FirstOrDefault(i => i != null && i != BucketItem && !i.twoHanded && i.grabSFX != null && i.dropSFX != null);
            // Takes the first one-handed item that has both grab and drop sounds. The pocket sound
            // falls back to the grab sound. The animation is replaced only while it is still the
            // placeholder.
            if (donor != null)
            {
                BucketItem.grabSFX = donor.grabSFX;
                BucketItem.dropSFX = donor.dropSFX;
                BucketItem.pocketSFX = donor.pocketSFX != null ? donor.pocketSFX : donor.grabSFX;
                if (!string.IsNullOrEmpty(donor.grabAnim) && BucketItem.grabAnim == "HoldLung")
                    BucketItem.grabAnim = donor.grabAnim;
            }
        }

        public static void SetSpawnPoint(Vector3 world)
        {
            _spawnPoint = world;
        }

        public static void Register(CustomMessagingManager mm)
        {
            // The payload is ignored: any message on this name starts a spawn attempt, and
            // HostSpawn acts on it only on the host.
            mm.RegisterNamedMessageHandler(Msg, (sender, reader) => HostSpawn());
        }

        public static void Unregister(CustomMessagingManager mm)
        {
            mm?.UnregisterNamedMessageHandler(Msg);
        }

        public static void RequestBucket()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening)
                return;
            if (nm.IsServer)
            {
                HostSpawn();
                return;
            }
            // Nothing is written, because the message name alone is the request.
            using (var writer = new FastBufferWriter(4, Allocator.Temp))
            {
                nm.CustomMessagingManager.SendNamedMessage(Msg, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        private static void HostSpawn()
        {
            // Returns on clients and when no prefab exists.
            if (BucketPrefab == null || !NetworkManager.Singleton.IsServer)
                return;
            // Requests less than 0.5 s after the last spawn are dropped, whoever sent them.
            if (Time.unscaledTime - _lastSpawn < 0.5f)
                return;
            _lastSpawn = Time.unscaledTime;

            PopcornBucket[] buckets = Object.FindObjectsOfType<PopcornBucket>();
            // At 12 or more buckets, one that is unheld, outside the ship room and without a
            // holder is despawned to make room. If no bucket qualifies, a tip is shown and nothing
            // spawns. Example: with 12 buckets and one lying outside the ship, that one disappears
            // and a new one appears, so the count stays at 12.
            if (buckets.Length >= 12)
            {
                PopcornBucket spare = buckets.FirstOrDefault(b => !b.isHeld && !b.isInShipRoom && b.playerHeldBy == null);
                if (spare == null)
                {
                    CinemaScreen.Tip("Popcorn", "There are already enough buckets around!", false);
                    return;
                }
                spare.GetComponent<NetworkObject>().Despawn(true);
            }

            Transform parent = RoundManager.Instance != null && RoundManager.Instance.spawnedScrapContainer != null
                ? RoundManager.Instance.spawnedScrapContainer
                : null;
            // The new bucket is raised 0.2 above the spawn point with a random spread of ±0.15 on
            // x and ±0.1 on z, so repeated spawns do not land in exactly the same spot.
            Vector3 position = _spawnPoint + new Vector3(UnityEngine.Random.Range(-0.15f, 0.15f), 0.2f, UnityEngine.Random.Range(-0.1f, 0.1f));
            GameObject spawned = Object.Instantiate(BucketPrefab, position, Quaternion.identity, parent);
            PopcornBucket item = spawned.GetComponent<PopcornBucket>();
            // The fall start and target are both set to the spawn position.
            item.fallTime = 0f;
            item.startFallingPosition = position;
            item.targetFloorPosition = position;
            // Spawn(false) means the object is not destroyed with the scene.
            spawned.GetComponent<NetworkObject>().Spawn(false);
        }

        private static int Layer(string name)
        {
            int layer = LayerMask.NameToLayer(name);
            // Unknown layer names fall back to layer 0.
            return layer >= 0 ? layer : 0;
        }

        private static MeshRenderer Part(GameObject parent, string name, Vector3 pos, Vector3 size, Material m)
        {
            GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // DestroyImmediate removes the cube's collider at once rather than at frame end, so
            // the BoxCollider added later is the prefab's only collider.
            Object.DestroyImmediate(cube.GetComponent<Collider>());
            cube.name = name;
            cube.layer = parent.layer;
            cube.transform.SetParent(parent.transform, false);
            cube.transform.localPosition = pos;
            cube.transform.localScale = size;
            MeshRenderer renderer = cube.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = m;
            return renderer;
        }

        private static Sprite MakeIcon()
        {
            // Fills a 64x64 icon pixel by pixel, with y = 0 as the bottom row.
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point
            };
            Color clear = new Color(0f, 0f, 0f, 0f);
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Pixels that match neither shape stay transparent. The dome is the ellipse
                    // (x-32)² + 3(y-44)² < 300, so at y = 44 it spans x = 15 to 49 and its top row
                    // is y = 53.
                    Color color = clear;
                    // The bucket widens with height: its half-width is 14 at y = 8 and 18.2 at y =
                    // 43, and its red and white stripes alternate every 6 pixels.
                    float halfWidth = 14f + (y - 8) * 0.12f;
                    if (y >= 8 && y < 44 && Mathf.Abs(x - 32) < halfWidth)
                    {
                        // striped bucket
                        color = (int)((x - 32 + halfWidth) / 6f) % 2 == 0 ? new Color(0.85f, 0.1f, 0.1f) : Color.white;
                    }
                    else if (y >= 44 && y < 58 && (x - 32) * (x - 32) + (y - 44) * (y - 44) * 3 < 300)
                    {
                        // popcorn dome
                        color = new Color(1f, 0.9f, 0.5f);
                    }
                    tex.SetPixel(x, y, color);
                }
            }
            // Apply uploads the SetPixel changes to the texture before the sprite is made from it.
            tex.Apply();
            return Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
        }
    }
}

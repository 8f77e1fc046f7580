/*
 * Builds a night setting around the theater. It switches off directional lights except its own and
 * adds a top-priority global HDRP volume that disables fog and fixes exposure. It then places a
 * moonlight and a fill light and creates a star dome with a moon. Build runs the steps once inside
 * try/catch, and only when NightSky is enabled. Tick must then run every frame to keep the dome
 * centred on the active camera and to switch back off any sun that was re-enabled. Destroy frees
 * every created object and asset and restores each sun's original enabled flag.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;

namespace CinemaMod
{
    /// <summary>
    /// Ночь за стенами зала.
    /// </summary>
    internal static class CinemaNight
    {
        /// <summary>
        /// Runtime-created profiles, volume components, meshes and materials are kept here because
        /// destroying the GameObjects does not free them.
        /// </summary>
        static readonly List<Object> Assets = new List<Object>();
        //  выключенные солнца -> восстановить при сносе.
        static readonly List<(Light light, bool was)> Suns = new List<(Light, bool)>();
        static GameObject _sky;
        static GameObject _volume;
        /// <summary>
        /// Dome radius in world units, used by Tick to shrink the dome to fit the far clip plane.
        /// </summary>
        static float _radius;

        /// <summary>
        /// Direction is in terrainRoot's local space; the sky is rotated to the same root, so the
        /// drawn moon and the moonlight share one direction.
        /// </summary>
        static readonly Vector3 MoonDirLocal = new Vector3(0.22f, 0.42f, 1f).normalized;

        public static void Build(Transform terrainRoot, int volumeLayer)
        {
            // With the option off nothing is built, and Tick returns at once because _sky stays
            // null.
            if (!Plugin.NightSky.Value) return;
            // A failure partway leaves earlier steps in place, and Destroy still undoes whatever
            // was recorded.
            try
            {
                SwitchOffSuns();
                BuildVolume(terrainRoot, volumeLayer);
                BuildMoonlight(terrainRoot);
                BuildSky(terrainRoot);
                Plugin.Log.LogInfo("Theater night sky built");
            }
            catch (System.Exception ex) { Plugin.Log.LogWarning($"Theater night sky failed: {ex}"); }
        }

        public static void Destroy()
        {
            if (_sky != null) Object.Destroy(_sky);
            if (_volume != null) Object.Destroy(_volume);
            _volume = null; _sky = null;
            foreach (Object o in Assets)
                if (o != null) Object.Destroy(o);
            Assets.Clear();
            // Each light gets back the flag it had when first switched off, not simply true.
            foreach (var (light, was) in Suns)
                if (light != null) light.enabled = was;
            Suns.Clear();
        }

        /// <summary>Каждый кадр: купол следует за камерой, выключенные солнца остаются выключенными.</summary>
        public static void Tick()
        {
            if (_sky == null) return;
            // Prefers the game's active camera and falls back to Camera.main.
            Camera cam = StartOfRound.Instance is StartOfRound sr && sr.activeCamera != null ? sr.activeCamera : Camera.main;
            if (cam == null) return;
            _sky.transform.position = cam.transform.position;

            // Shrinks the dome inside the far plane: with far 100 and radius 175, scale = 100 *
            // 0.9 / 175 ≈ 0.51, while with far 1000 the scale is capped at 1.
            float scale = Mathf.Min(1f, cam.farClipPlane * 0.9f / _radius);
            _sky.transform.localScale = Vector3.one * scale;

            // Any recorded sun that something re-enabled is switched off again each frame.
            foreach ((Light l, _) in Suns)
                if (l != null && l.enabled) l.enabled = false;
        }

        // ---------- свет ----------

        static void SwitchOffSuns()
        {
            void Off(Light l)
            {
                // Duplicates are skipped, so a light found both through TimeOfDay and the scene
                // search keeps its first recorded state.
                if (l == null || Suns.Exists(x => x.light == l)) return;
                Suns.Add((l, l.enabled));
                l.enabled = false;
            }
            if (TimeOfDay.Instance is TimeOfDay tod)
            {
                Off(tod.sunDirect);
                Off(tod.sunIndirect);
            }
            // The two lights created by this class are excluded by name, so a repeated Build does
            // not switch off its own lights.
            foreach (var l in Object.FindObjectsOfType<Light>())
                if (l.type == LightType.Directional && l.gameObject.name != "CinemaMoonlight" && l.gameObject.name != "CinemaSkyFill")
                    Off(l);
        }

        static void BuildVolume(Transform root, int layer)
        {
            // Placed on the given layer so that cameras whose volume layer mask includes that
            // layer pick up the volume.
            _volume = new GameObject("CinemaNightVolume"){ layer = layer };
            _volume.transform.SetParent(root, false);
            Volume v = _volume.AddComponent<Volume>();
            v.isGlobal = true;
            // Priority 999 with full weight lets this profile win over other global volumes for
            // the settings it overrides.
            v.priority = 999;
            v.weight = 1f;
            VolumeProfile p = ScriptableObject.CreateInstance<VolumeProfile>();
            Fog fog = p.Add<Fog>(true);
            fog.enabled.Override(false);
            fog.enableVolumetricFog.Override(false);
            // фиксированная выдержка
            Exposure exp = p.Add<Exposure>(true);
            exp.mode.Override(ExposureMode.Fixed);
            exp.fixedExposure.Override(Plugin.TheaterExposure.Value);
            IndirectLightingController gi = p.Add<IndirectLightingController>(true);
            // Indirect diffuse and reflection lighting are cut to 3% and 5%.
            gi.indirectDiffuseLightingMultiplier.Override(0.03f);
            gi.reflectionLightingMultiplier.Override(0.05f);
            Bloom bloom = p.Add<Bloom>(true);
            bloom.intensity.Override(0.15f);
            v.sharedProfile = p;
            // The profile and its components are runtime ScriptableObjects, so they are tracked
            // for explicit destruction.
            Assets.Add(p);
            Assets.AddRange(p.components);
        }

        static void BuildMoonlight(Transform root)
        {
            const float lux = 0.9f;
            // Intensity scales with the fixed exposure, doubling for each +1 EV: exposure 2 and
            // brightness 1 give 0.9 * 4 * 1 = 3.6 lux. Brightness is floored at 0.1.
            float fixedLux = lux * Mathf.Pow(2f, Plugin.TheaterExposure.Value)
                                 * Mathf.Max(0.1f, Plugin.NightBrightness.Value);

            Vector3 moon = root.TransformDirection(MoonDirLocal);

            GameObject goMoon = new GameObject("CinemaMoonlight");
            goMoon.transform.SetParent(root, true);
            // LookRotation(-moon) aims the light from the moon toward the ground.
            goMoon.transform.rotation = Quaternion.LookRotation(-moon);
            HDAdditionalLightData hdMoon = goMoon.AddHDLight(HDLightTypeAndShape.Directional);
            hdMoon.SetIntensity(fixedLux, LightUnit.Lux);
            hdMoon.SetColor(new Color(0.72f, 0.8f, 1f));
            hdMoon.EnableShadows(true);

            GameObject goFill = new GameObject("CinemaSkyFill");
            goFill.transform.SetParent(root, true);
            // The fill light points mostly downward, tilted toward the moon side, at 30% of the
            // moon's intensity and without shadows.
            goFill.transform.rotation = Quaternion.LookRotation(Vector3.down + moon * 0.6f);
            HDAdditionalLightData hdFill = goFill.AddHDLight(HDLightTypeAndShape.Directional);
            hdFill.SetIntensity(fixedLux * 0.3f, LightUnit.Lux);
            hdFill.SetColor(new Color(0.45f, 0.55f, 0.85f));
            hdFill.EnableShadows(false);
        }

        // ---------- геометрия ----------

        static Material Flat(Color c)
        {
            Material m = CinemaScreen.CreateFlatMaterial(c);
            Assets.Add(m);
            return m;
        }

        static GameObject MeshObject(string name, Mesh mesh, Material mat)
        {
            GameObject go = new GameObject(name);
            // Parented under _sky so it follows the camera; _sky must exist before this is called.
            go.transform.SetParent(_sky.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            // Sky geometry neither casts nor receives shadows, so the moonlight throws no shadows
            // onto the dome.
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            Assets.Add(mesh);
            return go;
        }

        static void BuildSky(Transform root)
        {
            _radius = 175f;
            _sky = new GameObject("CinemaNightSky");
            Transform elev = StartOfRound.Instance?.elevatorTransform;
            if (elev != null) SceneManager.MoveGameObjectToScene(_sky, elev.gameObject.scene);
            // Aligning with the terrain root makes local directions such as MoonDirLocal match the
            // moonlight.
            _sky.transform.rotation = root.rotation;

            // купол: сфера с вывернутыми треугольниками, видна изнутри
            GameObject ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The primitive's mesh is copied, so flipping the triangles leaves the built-in shared
            // sphere untouched.
            Mesh dome = Object.Instantiate(ball.GetComponent<MeshFilter>().sharedMesh);
            Object.Destroy(ball);
            int[] t = dome.triangles;
            // Swapping two indices of each triangle reverses its winding, so the faces point
            // inward and are visible from inside.
            for (int i = 0; i < t.Length; i += 3) { int s = t[i]; t[i] = t[i + 1]; t[i + 1] = s; }
            dome.triangles = t;
            dome.RecalculateNormals();
            // The built-in sphere has diameter 1, so scaling by 2 * radius gives a dome of radius
            // 175.
            MeshObject("Dome", dome, Flat(new Color(0.006f, 0.009f, 0.024f)))
                .transform.localScale = Vector3.one * _radius * 2;

            // A band just inside the dome, from slightly below the horizon (height -0.06) up to
            // 0.1.
            Mesh horizon = Ring(_radius * 0.99f, -0.06f, 0.1f, 64);
            MeshObject("HorizonGlow", horizon, Flat(new Color(0.020f, 0.028f, 0.060f)));

            // A fixed seed yields the same sky on every build.
            System.Random rng = new System.Random(1977);
            // Key is the tint index; each group becomes one mesh with one material.
            var groups = new Dictionary<int, List<(Vector3 dir, float size)>>();

            void AddStar(int g, Vector3 d, float size)
            {
                if (!groups.TryGetValue(g, out List<(Vector3, float)> list))
                    groups[g] = list = new List<(Vector3, float)>();
                list.Add((d, size));
            }

            Vector3 RandomDir(float minY)
            {
                Vector3 d;
                // Rejection sampling inside the unit ball gives uniform directions. Near-zero
                // vectors are dropped before normalizing, and so are directions below minY.
                do d = new Vector3((float)rng.NextDouble() * 2 - 1, (float)rng.NextDouble() * 2 - 1, (float)rng.NextDouble() * 2 - 1);
                while (d.sqrMagnitude > 1 || d.sqrMagnitude < 0.01f || d.normalized.y < minY);
                return d.normalized;
            }

            for (int i = 0; i < 900; i++)
            {
                double k = rng.NextDouble();
                // Split is 55% tint 0, 20% tint 1, 15% tint 2 and 10% tint 3; group 3 stars get
                // the fixed larger size.
                int g = k < 0.55 ? 0 : k < 0.75 ? 1 : k < 0.9 ? 2 : 3;
                // Sizes are fractions of the distance, from 0.0016 to 0.0038.
                float size = g == 3 ? 0.0045f : (float)(0.0016 + rng.NextDouble() * 0.0022);
                AddStar(g, RandomDir(-0.03f), size);
            }

            // полоса Млечного Пути
            Vector3 glow = new Vector3(0.35f, 0.5f, -0.79f).normalized;
            // g1 and g2 span the plane perpendicular to glow; the band follows the great circle in
            // that plane.
            Vector3 g1 = Vector3.Cross(glow, Vector3.up).normalized;
            Vector3 g2 = Vector3.Cross(glow, g1);
            for (int i = 0; i < 1400; i++)
            {
                float a = (float)(rng.NextDouble() * Mathf.PI * 2);
                // The sum of three uniforms minus 1.5 is bell-shaped in [-1.5, 1.5]; scaled by
                // 0.16 it offsets points up to 0.24 off the band, densest at its centre line.
                float w = (float)((rng.NextDouble() + rng.NextDouble() + rng.NextDouble() - 1.5) * 0.16);
                Vector3 d = (g1 * Mathf.Cos(a) + g2 * Mathf.Sin(a) + glow * w).normalized;
                // Points below the horizon are dropped, so group 4 gets fewer than 1400 stars.
                if (d.y >= -0.03f) AddStar(4, d, (float)(0.001 + rng.NextDouble() * 0.0012));
            }

            // Indexed by group key 0 to 4; entry 4 is the dim tint for the band.
            Color[] tints =
            {
                new Color(0.85f, 0.87f, 0.92f), new Color(0.65f, 0.75f, 1f),
                new Color(1f, 0.88f, 0.7f), Color.white, new Color(0.42f, 0.45f, 0.55f),
            };
            foreach (var kv in groups)
                MeshObject("Stars" + kv.Key, StarMesh(kv.Value, _radius * 0.97f), Flat(tints[kv.Key]));

            for (int i = 0; i < 60; i++)
            {
                float a = i / 60f * Mathf.PI * 2;
                Vector3 d = (g1 * Mathf.Cos(a) + g2 * Mathf.Sin(a)).normalized;
                // Only the upper half of 60 evenly spaced points along the band gets a glow disc.
                if (d.y >= 0) AddGlow(d, 0.06f, _radius * 0.975f, new Color(0.03f, 0.035f, 0.06f));
            }

            // луна с ореолом и морями
            Vector3 moon = MoonDirLocal;
            // Layers sit at 0.955, 0.950, 0.940 and, for the seas, 0.939 of the radius, so each
            // smaller disc lies in front of the larger one behind it.
            AddDisc("MoonHalo2", moon, _radius * 0.955f, _radius * 0.095f, new Color(0.03f, 0.036f, 0.055f));
            AddDisc("MoonHalo1", moon, _radius * 0.950f, _radius * 0.060f, new Color(0.07f, 0.080f, 0.110f));
            AddDisc("Moon", moon, _radius * 0.940f, _radius * 0.038f, new Color(0.97f, 0.96f, 0.9f));

            // r1 and r2 are tangent axes across the moon's face.
            Vector3 r1 = Vector3.Cross(Vector3.up, moon).normalized;
            Vector3 r2 = Vector3.Cross(moon, r1);
            var seas = new (float a, float b, float r)[]
            {
                (-0.35f, 0.30f, 0.32f), (0.20f, 0.40f, 0.22f), (0.30f, -0.10f, 0.28f),
                (-0.15f, -0.40f, 0.20f), (0.05f, 0.05f, 0.15f),
            };
            float cr = _radius * 0.038f;
            foreach (var (a, b, r) in seas)
            {
                // Offsets (a, b) are in moon radii: (0.05, 0.05, 0.15) puts a sea near the centre
                // with 15% of the moon's radius.
                Vector3 pos = moon * _radius * 0.939f + (r1 * a + r2 * b) * cr;
                AddDisc("MoonSea", pos.normalized, pos.magnitude, cr * r, new Color(0.8f, 0.8f, 0.76f));
            }
        }

        static void AddGlow(Vector3 dir, float angular, float dist, Color c)
        {
            AddDisc("MilkyGlow", dir, dist, dist * angular, c);
        }

        static void AddDisc(string name, Vector3 dir, float dist, float radius, Color color)
        {
            // The reference axis switches to forward near vertical to avoid a zero cross product.
            Vector3 t = Vector3.Cross(Mathf.Abs(dir.y) > 0.99f ? Vector3.forward : Vector3.up, dir).normalized;
            Vector3 b = Vector3.Cross(dir, t);
            Vector3 center = dir * dist;

            Vector3[] v = new Vector3[41];
            int[] tri = new int[120];
            v[0] = center;
            for (int i = 0; i < 40; i++)
            {
                float a = i / 40f * Mathf.PI * 2;
                v[i + 1] = center + (t * Mathf.Cos(a) + b * Mathf.Sin(a)) * radius;
            }
            // Fan of 40 triangles around vertex 0. With this winding the computed normal points
            // back toward the dome's centre, and the modulo closes the last triangle onto vertex
            // 1.
            for (int i = 0; i < 40; i++) { tri[i * 3] = 0; tri[i * 3 + 1] = (i + 1) % 40 + 1; tri[i * 3 + 2] = i + 1; }

            Mesh m = new Mesh { vertices = v, triangles = tri };
            m.RecalculateNormals();
            m.RecalculateBounds();
            MeshObject(name, m, Flat(color));
        }

        /// <summary>Все звёзды одного цвета — одним мешем из квадратов.</summary>
        static Mesh StarMesh(List<(Vector3 dir, float size)> stars, float dist)
        {
            var verts = new List<Vector3>(stars.Count * 4);
            var tris = new List<int>(stars.Count * 6);
            foreach (var (d, s) in stars)
            {
                Vector3 t = Vector3.Cross(Mathf.Abs(d.y) > 0.99f ? Vector3.forward : Vector3.up, d).normalized;
                Vector3 b = Vector3.Cross(d, t);
                Vector3 c = d * dist;
                // Half-size of each square: for a group-3 star, 175 * 0.97 * 0.0045 ≈ 0.76.
                float h = dist * s;
                int start = verts.Count;
                verts.Add(c - t * h - b * h);
                verts.Add(c - t * h + b * h);
                verts.Add(c + t * h + b * h);
                verts.Add(c + t * h - b * h);
                tris.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
            // 32-bit indices lift the 65,535-vertex limit of the default 16-bit format.
            Mesh m = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            m.SetVertices(verts);
            m.SetTriangles(tris, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        /// <summary>Кольцо на сфере радиуса r между высотами y0 и y1.</summary>
        static Mesh Ring(float r, float y0, float y1, int seg)
        {
            Vector3[] v = new Vector3[seg * 2];
            int[] t = new int[seg * 6];
            // Horizontal radius of each height on a unit sphere; y0 and y1 must stay within [-1,
            // 1].
            float h0 = Mathf.Sqrt(1 - y0 * y0);
            float h1 = Mathf.Sqrt(1 - y1 * y1);
            for (int i = 0; i < seg; i++)
            {
                float a = (float)i / seg * Mathf.PI * 2;
                Vector3 dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                v[i * 2] = (dir * h0 + Vector3.up * y0) * r;
                v[i * 2 + 1] = (dir * h1 + Vector3.up * y1) * r;
            }
            for (int i = 0; i < seg; i++)
            {
                // Quad i joins the bottom and top vertices of column i with those of the next
                // column, and the modulo wraps the last column back to the first.
                int a = i * 2, b = i * 2 + 1, c = (i + 1) % seg * 2, d = (i + 1) % seg * 2 + 1;
                t[i * 6] = a; t[i * 6 + 1] = d; t[i * 6 + 2] = b;
                t[i * 6 + 3] = a; t[i * 6 + 4] = c; t[i * 6 + 5] = d;
            }
            Mesh m = new Mesh { vertices = v, triangles = t };
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
    }
}

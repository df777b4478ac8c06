/*
 * Builds and holds the static art and sound assets: 64×64 icon sprites painted into pixel arrays,
 * materials copied from game prefabs or created from a found shader, audio clips picked by name
 * from every loaded clip, and meshes lofted from cross-sections. Initialize runs the three build
 * steps, and the accessors below only return what those steps stored. Meshes share one layout:
 * rings of four vertices per cross-section, joined by StitchLoftedTubeOffset. When IsHeadless is
 * true, shader properties, particle textures and the audio search are skipped, so clips stay null
 * there.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace UllrSkiAndSnowboard.Assets
{
    /// <summary>
    /// Ullr visual and audio vault. All custom meshes, icons, and materials live here,
    /// including materials and audio harvested from native Valheim prefabs.
    /// </summary>
    public static class ProceduralAssets
    {
        /// <summary>
        /// Set by HarvestMaterialsAndAudio; while one is null, its public accessor builds a new
        /// fallback material on every read instead of caching it.
        /// </summary>
        private static Material _darkWoodMat;
        private static Material _silverEdgeMat;
        private static Material _frostRuneMat;
        private static Material _snowDeckMat;
        private static Material _leatherMat;
        private static Material _trailRibbonMat;
        private static Material _snowParticleMat;

        /// <summary>
        /// Each clip stays null if no loaded clip name matches, or in headless mode, so callers
        /// must allow for null.
        /// </summary>
        private static AudioClip _snowStepClip;
        private static AudioClip _frostChimeClip;
        private static AudioClip _crashClip;
        private static AudioClip _jumpPopClip;

        /// <summary>
        /// Null until Initialize has run BuildMeshes.
        /// </summary>
        private static Mesh _skiMesh;
        private static Mesh _skiRuneMesh;
        private static Mesh _poleMesh;
        private static Mesh _snowboardMesh;
        private static Mesh _snowboardRuneMesh;
        private static Mesh _rampDeckMesh;
        private static Mesh _rampRailMesh;

        /// <summary>
        /// Each icon is a 64×64 sprite at 64 pixels per unit, assigned once by BuildIcons.
        /// </summary>
        public static Sprite SkisIcon { get; private set; }
        public static Sprite SnowboardIcon { get; private set; }
        public static Sprite FrostWardIcon { get; private set; }
        public static Sprite RampIcon { get; private set; }
        public static Sprite GateIcon { get; private set; }
        public static Sprite RopeTowIcon { get; private set; }

        /// <summary>
        /// True when Unity has no graphics device; used throughout to skip texture, shader property
        /// and audio work.
        /// </summary>
        public static bool IsHeadless => SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

        /// <summary>
        /// The three steps read none of each other's results; an exception in an earlier step stops
        /// the later ones from running.
        /// </summary>
        public static void Initialize()
        {
            BuildIcons();
            HarvestMaterialsAndAudio();
            BuildMeshes();
        }

        // -----------------------------------------------------------------------
        // Material & audio accessors
        // -----------------------------------------------------------------------

        public static Material DarkWoodMat => _darkWoodMat ?? CreateFallbackMaterial(new Color(0.24f, 0.16f, 0.1f), 0f, 0.35f, Color.black);
        /// <summary>
        /// The fallback colors roughly match the ones HarvestMaterialsAndAudio passes, so an
        /// accessor read before Initialize still gives a similar look.
        /// </summary>
        public static Material SilverEdgeMat => _silverEdgeMat ?? CreateFallbackMaterial(new Color(0.78f, 0.86f, 0.94f), 0.85f, 0.78f, new Color(0.05f, 0.14f, 0.22f));
        public static Material FrostRuneMat => _frostRuneMat ?? CreateFallbackMaterial(new Color(0.35f, 0.92f, 1f), 0.2f, 0.9f, new Color(0.22f, 0.88f, 1f) * 2.4f);
        public static Material SnowDeckMat => _snowDeckMat ?? CreateFallbackMaterial(new Color(0.84f, 0.93f, 0.99f), 0.05f, 0.65f, new Color(0.04f, 0.1f, 0.16f));
        public static Material LeatherMat => _leatherMat ?? CreateFallbackMaterial(new Color(0.34f, 0.2f, 0.11f), 0.05f, 0.25f, Color.black);
        /// <summary>
        /// Chains through FrostRuneMat, so an uninitialized read may end in FrostRuneMat's own
        /// fallback.
        /// </summary>
        public static Material TrailRibbonMat => _trailRibbonMat ?? FrostRuneMat;
        public static Material SnowParticleMat => _snowParticleMat ?? SnowDeckMat;

        /// <summary>
        /// These pass the stored clips through unchanged, including null.
        /// </summary>
        public static AudioClip SnowStepClip => _snowStepClip;
        public static AudioClip FrostChimeClip => _frostChimeClip;
        public static AudioClip CrashClip => _crashClip;
        public static AudioClip JumpPopClip => _jumpPopClip;

        public static Mesh SkiMesh => _skiMesh;
        public static Mesh SkiRuneMesh => _skiRuneMesh;
        public static Mesh PoleMesh => _poleMesh;
        public static Mesh SnowboardMesh => _snowboardMesh;
        public static Mesh SnowboardRuneMesh => _snowboardRuneMesh;
        public static Mesh RampDeckMesh => _rampDeckMesh;
        public static Mesh RampRailMesh => _rampRailMesh;

        /// <summary>
        /// Returns a new copy of FrostRuneMat on each call, so tinting one banner leaves the shared
        /// rune material and other banners untouched; the caller owns the result.
        /// </summary>
        public static Material CreateGateBannerMaterial(Color baseColor, Color emissionColor)
        {
            Material mat = new Material(FrostRuneMat);
            mat.name = "UllrGateBannerMat";
            if (!IsHeadless)
            {
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", baseColor);
                if (mat.HasProperty("_EmissionColor"))
                {
                    mat.EnableKeyword("_EMISSION");
                    mat.SetColor("_EmissionColor", emissionColor);
                }
            }
            return mat;
        }

        /// <summary>
        /// Fills every material field, and then the audio clips when a graphics device exists.
        /// </summary>
        private static void HarvestMaterialsAndAudio()
        {
            // Resolved once and handed to each clone as the shader for its fallback, so the shader
            // search is not repeated five times.
            Shader safeShader = FindSafeShader();

            // Each prefab list is tried in order and the first usable MeshRenderer material is
            // copied; outside headless mode the color, metallic, gloss and emission arguments then
            // overwrite its values.
            _darkWoodMat = CloneMaterialFromPrefab(new[] { "ShieldWood", "Club", "wood_beam" }, "UllrDarkWood", safeShader, new Color(0.25f, 0.16f, 0.1f), 0.05f, 0.35f, Color.black);
            _leatherMat = CloneMaterialFromPrefab(new[] { "ArmorLeatherChest", "HelmetLeather", "ShieldWood" }, "UllrLeather", safeShader, new Color(0.36f, 0.21f, 0.11f), 0.05f, 0.25f, Color.black);
            _silverEdgeMat = CloneMaterialFromPrefab(new[] { "Silver", "SwordSilver", "Frostner", "Iron" }, "UllrSilverEdge", safeShader, new Color(0.8f, 0.89f, 0.97f), 0.82f, 0.8f, new Color(0.06f, 0.18f, 0.28f));
            _frostRuneMat = CloneMaterialFromPrefab(new[] { "Crystal", "DragonTear", "Frostner" }, "UllrFrostRune", safeShader, new Color(0.38f, 0.94f, 1f), 0.15f, 0.92f, new Color(0.25f, 0.95f, 1f) * 2.5f);
            _snowDeckMat = CloneMaterialFromPrefab(new[] { "Snowball", "FreezeGland", "Stone" }, "UllrSnowDeck", safeShader, new Color(0.86f, 0.94f, 1f), 0.05f, 0.68f, new Color(0.06f, 0.14f, 0.22f));

            // Shader.Find returns null for an unknown name, so each ?? moves on to the next
            // candidate, ending at the general shader.
            Shader particleShader = Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Sprites/Default") ?? safeShader;
            _trailRibbonMat = new Material(particleShader);
            _trailRibbonMat.name = "UllrFrostTrail";
            _snowParticleMat = new Material(particleShader);
            _snowParticleMat.name = "UllrSnowSpray";

            // Both particle materials get a soft round sprite texture and a translucent tint, so
            // particles draw as faded dots rather than squares.
            if (!IsHeadless)
            {
                Texture2D trailTex = CreateSoftRadialTexture(32, new Color(0.75f, 0.95f, 1f, 0.9f));
                if (_trailRibbonMat.HasProperty("_MainTex")) _trailRibbonMat.SetTexture("_MainTex", trailTex);
                if (_trailRibbonMat.HasProperty("_Color")) _trailRibbonMat.SetColor("_Color", new Color(0.45f, 0.92f, 1f, 0.65f));

                Texture2D sprayTex = CreateSoftRadialTexture(32, new Color(0.95f, 0.98f, 1f, 0.95f));
                if (_snowParticleMat.HasProperty("_MainTex")) _snowParticleMat.SetTexture("_MainTex", sprayTex);
                if (_snowParticleMat.HasProperty("_Color")) _snowParticleMat.SetColor("_Color", new Color(0.92f, 0.97f, 1f, 0.85f));

                HarvestAudioClips();
            }
        }

        /// <summary>
        /// Returns the first built-in shader found by name; failing that, the shader on the first
        /// Renderer of the "Wood" prefab; failing that, Unity's internal error shader.
        /// </summary>
        private static Shader FindSafeShader()
        {
            string[] candidates = new[] { "Custom/Piece", "Standard", "Universal Render Pipeline/Lit", "Legacy Shaders/Diffuse", "Sprites/Default" };
            foreach (string shaderName in candidates)
            {
                Shader s = Shader.Find(shaderName);
                if (s != null) return s;
            }

            // The ?. keeps this from throwing when Jotunn's PrefabManager has not been created
            // yet.
            GameObject woodPrefab = PrefabManager.Instance?.GetPrefab("Wood");
            if (woodPrefab != null)
            {
                Renderer rend = woodPrefab.GetComponentInChildren<Renderer>(true);
                if (rend != null && rend.sharedMaterial != null && rend.sharedMaterial.shader != null)
                    return rend.sharedMaterial.shader;
            }
            return Shader.Find("Hidden/InternalErrorShader");
        }

        /// <summary>
        /// Copies the material of the first listed prefab that has a MeshRenderer with a shaded
        /// material, or creates a fallback, then names it and applies the given look.
        /// </summary>
        private static Material CloneMaterialFromPrefab(string[] prefabNames, string matName, Shader fallbackShader, Color color, float metallic, float glossiness, Color emission)
        {
            Material mat = null;
            if (PrefabManager.Instance != null)
            {
                foreach (string pName in prefabNames)
                {
                    GameObject prefab = PrefabManager.Instance.GetPrefab(pName);
                    if (prefab == null) continue;

                    MeshRenderer rend = prefab.GetComponentInChildren<MeshRenderer>(true);
                    if (rend != null && rend.sharedMaterial != null && rend.sharedMaterial.shader != null)
                    {
                        // A copy, so the later SetColor and SetFloat calls change only this
                        // material and not the prefab's shared one.
                        mat = new Material(rend.sharedMaterial);
                        break;
                    }
                }
            }

            if (mat == null) mat = CreateFallbackMaterial(color, metallic, glossiness, emission, fallbackShader);

            mat.name = matName;
            if (!IsHeadless)
            {
                // Strong emission replaces the copied texture with plain white so the color reads
                // evenly. With the arguments above, frost rune (max 2.5), silver edge (0.28) and
                // snow deck (0.22) pass 0.2, while wood and leather have black emission and keep
                // their prefab texture.
                if (emission.maxColorComponent > 0.2f && mat.HasProperty("_MainTex"))
                    mat.SetTexture("_MainTex", Texture2D.whiteTexture);
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", color);
                if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", metallic);
                if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", glossiness);
                // The _EMISSION keyword must be enabled for the standard shaders to use
                // _EmissionColor at all; black emission skips it.
                if (emission.maxColorComponent > 0.001f && mat.HasProperty("_EmissionColor"))
                {
                    mat.EnableKeyword("_EMISSION");
                    mat.SetColor("_EmissionColor", emission);
                }
            }
            return mat;
        }

        /// <summary>
        /// With no shader given, FindSafeShader is searched again on each call, which happens on
        /// every accessor read before Initialize.
        /// </summary>
        private static Material CreateFallbackMaterial(Color color, float metallic, float glossiness, Color emission, Shader shader = null)
        {
            Material mat = new Material(shader ?? FindSafeShader());
            if (!IsHeadless)
            {
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", color);
                if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", metallic);
                if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", glossiness);
                if (emission.maxColorComponent > 0.001f && mat.HasProperty("_EmissionColor"))
                {
                    mat.EnableKeyword("_EMISSION");
                    mat.SetColor("_EmissionColor", emission);
                }
            }
            return mat;
        }

        /// <summary>
        /// Scans every AudioClip Unity has loaded, not just those in the scene, and keeps the first
        /// match for each slot in the order the array returns them.
        /// </summary>
        private static void HarvestAudioClips()
        {
            try
            {
                AudioClip[] clips = Resources.FindObjectsOfTypeAll<AudioClip>();
                foreach (AudioClip clip in clips)
                {
                    if (clip == null || string.IsNullOrEmpty(clip.name)) continue;
                    string name = clip.name.ToLowerInvariant();

                    // The else-if chain gives each clip at most one slot. Once the step clip is
                    // set, a second "footstep_snow" clip fails the first test and, since it
                    // contains "snow", fills the crash slot if that is still empty.
                    if (_snowStepClip == null && name.Contains("footstep") && name.Contains("snow"))
                        _snowStepClip = clip;
                    else if (_frostChimeClip == null && (name.Contains("frost") || name.Contains("crystal") || name.Contains("ice")) && !name.Contains("loop"))
                        _frostChimeClip = clip;
                    else if (_crashClip == null && (name.Contains("snow") || name.Contains("body") || name.Contains("wood_break")))
                        _crashClip = clip;
                    else if (_jumpPopClip == null && name.Contains("jump"))
                        _jumpPopClip = clip;
                }
            }
            catch (Exception e)
            {
                // Clips found before the exception are kept; the others stay null.
                UllrPlugin.Log?.LogWarning("Audio harvest warning: " + e.Message);
            }
        }

        /// <summary>
        /// Builds a square texture whose alpha falls off with distance from the center: alpha =
        /// tint.a × (1 − r)², with r = 1 at the middle of each edge. For size 32, half = 15.5 and a
        /// center pixel has r ≈ 0.046 and alpha ≈ 0.91 × tint.a, while corners (r ≈ 1.41) are fully
        /// clear.
        /// </summary>
        private static Texture2D CreateSoftRadialTexture(int size, Color tint)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            // Clamp stops the edge texels from wrapping into the opposite side under bilinear
            // filtering.
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;

            float half = (size - 1) * 0.5f;
            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - half) / half;
                    float dy = (y - half) / half;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    float alpha = Mathf.Clamp01(1f - r);
                    alpha *= alpha;
                    pixels[y * size + x] = new Color(tint.r, tint.g, tint.b, tint.a * alpha);
                }
            }
            tex.SetPixels(pixels);
            // Uploads without generating mipmaps and keeps the pixel data readable on the CPU.
            tex.Apply(false, false);
            return tex;
        }

        // -----------------------------------------------------------------------
        // Procedural mesh assets
        // -----------------------------------------------------------------------

        private static void BuildMeshes()
        {
            // All sizes are fixed constants in Unity units, with the length along Z and up along
            // Y.
            _skiMesh = BuildSkiBodyMesh();
            // The ski rune strip is 1.5 long and sits at y 0.024, just above the ski's 0.02 top
            // surface in the flat middle. Its ends curl up from |z| 0.62 to 0.75, rising by 0.14.
            _skiRuneMesh = BuildRibbonRuneStripMesh(1.5f, 0.036f, 0.024f, 0.62f, 0.14f);
            _poleMesh = BuildSkiPoleMesh();

            _snowboardMesh = BuildSnowboardBodyMesh();
            // Same builder for the board: half-length 0.67, curl from 0.54, y 0.026 against a
            // 0.022-thick deck.
            _snowboardRuneMesh = BuildRibbonRuneStripMesh(1.34f, 0.085f, 0.026f, 0.54f, 0.10f);

            _rampDeckMesh = BuildJumpRampDeckMesh();
            _rampRailMesh = BuildJumpRampRailsMesh();
        }

        private static Mesh BuildSkiBodyMesh()
        {
            // 20 segments give 21 cross-sections, each of four vertices in the order bottom-left,
            // bottom-right, top-right, top-left, which StitchLoftedTubeOffset relies on.
            int segments = 20;
            float startZ = -0.9f;
            float endZ = 1.02f;
            float height = 0.02f;

            List<Vector3> verts = new List<Vector3>();
            List<int> tris = new List<int>();
            List<Vector2> uvs = new List<Vector2>();

            for (int i = 0; i <= segments; i++)
            {
                float t = (float)i / segments;
                float z = Mathf.Lerp(startZ, endZ, t);

                float w;
                float yOffset;
                float yExtra;

                // The half-width has three zones. The nose narrows to 0.012 at t = 1, and the tail
                // narrows to 0.028 at t = 0. The middle curves in to 0.043 near t = 0.47. At t =
                // 0.85 the nose zone gives 0.058 − 0.046 × 0.028 ≈ 0.0567.
                if (t > 0.82f)
                {
                    float nose = (t - 0.82f) / 0.18f;
                    w = Mathf.Lerp(0.058f, 0.012f, nose * nose);
                }
                else if (t < 0.12f)
                {
                    float tail = (0.12f - t) / 0.12f;
                    w = Mathf.Lerp(0.052f, 0.028f, tail * tail);
                }
                else
                {
                    float flex = Mathf.Sin(((t - 0.12f) / 0.7f) * Mathf.PI);
                    w = Mathf.Lerp(0.055f, 0.043f, flex);
                }

                // Height follows a separate split: the tip rises as nose² × 0.17 (0.17 at t = 1),
                // the tail kicks up to 0.075 at t = 0, and the middle arches at most 0.008.
                yOffset = 0f;
                if (t > 0.76f)
                {
                    float nose = (t - 0.76f) / 0.24f;
                    yOffset = nose * nose * 0.17f;
                }
                else if (t < 0.14f)
                {
                    float tail = (0.14f - t) / 0.14f;
                    yOffset = tail * tail * 0.075f;
                }
                else
                {
                    yOffset = Mathf.Sin(((t - 0.14f) / 0.62f) * Mathf.PI) * 0.008f;
                }

                // Thickness is 0.02 until t = 0.85, then thins to 0.011 at t = 1.
                yExtra = height * (t > 0.85f ? Mathf.Lerp(1f, 0.55f, (t - 0.85f) / 0.15f) : 1f);

                verts.Add(new Vector3(-w, yOffset, z));
                verts.Add(new Vector3(w, yOffset, z));
                // The top edge is 8% narrower than the bottom, which bevels the sides.
                verts.Add(new Vector3(w * 0.92f, yOffset + yExtra, z));
                verts.Add(new Vector3(-w * 0.92f, yOffset + yExtra, z));

                // U runs across the width and V from 0 to 1 along the length, so a texture
                // stretches once over the ski.
                uvs.Add(new Vector2(0f, t));
                uvs.Add(new Vector2(1f, t));
                uvs.Add(new Vector2(1f, t));
                uvs.Add(new Vector2(0f, t));
            }

            // Expects exactly segments + 1 rings of four vertices, starting at index 0.
            StitchLoftedTube(verts, tris, segments);

            Mesh mesh = new Mesh();
            mesh.name = "UllrMythicSkiMesh";
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Mesh BuildSnowboardBodyMesh()
        {
            // Symmetric about the middle: distanceFromCenter is 0 at t = 0.5 and 1 at both ends,
            // so nose and tail share one profile.
            int segments = 22;
            float startZ = -0.83f;
            float endZ = 0.83f;
            float height = 0.022f;

            List<Vector3> verts = new List<Vector3>();
            List<int> tris = new List<int>();
            List<Vector2> uvs = new List<Vector2>();

            for (int i = 0; i <= segments; i++)
            {
                float t = (float)i / segments;
                float z = Mathf.Lerp(startZ, endZ, t);

                float distanceFromCenter = Mathf.Abs(t - 0.5f) * 2f;
                float width;

                // Half-width is 0.132 at the waist and widens to 0.152 at distance 0.74. It then
                // narrows to 0.055 at the ends. Both branches give 0.152 at 0.74, so the outline
                // has no step.
                if (distanceFromCenter > 0.74f)
                {
                    float nose = (distanceFromCenter - 0.74f) / 0.26f;
                    width = Mathf.Lerp(0.152f, 0.055f, nose * nose);
                }
                else
                {
                    float waistNarrow = 1f - (distanceFromCenter / 0.74f);
                    width = Mathf.Lerp(0.152f, 0.132f, waistNarrow);
                }

                float yOffset = 0f;
                // Both ends lift quadratically from distance 0.68, reaching 0.115 at the tips.
                if (distanceFromCenter > 0.68f)
                {
                    float nose = (distanceFromCenter - 0.68f) / 0.32f;
                    yOffset = nose * nose * 0.115f;
                }

                verts.Add(new Vector3(-width, yOffset, z));
                verts.Add(new Vector3(width, yOffset, z));
                verts.Add(new Vector3(width * 0.95f, yOffset + height, z));
                verts.Add(new Vector3(-width * 0.95f, yOffset + height, z));

                uvs.Add(new Vector2(0f, t));
                uvs.Add(new Vector2(1f, t));
                uvs.Add(new Vector2(1f, t));
                uvs.Add(new Vector2(0f, t));
            }

            StitchLoftedTube(verts, tris, segments);

            Mesh mesh = new Mesh();
            mesh.name = "ModerDrakkarBoardMesh";
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// The strip runs along Z and is a single-sided two-vertex-wide ribbon, so it has no
        /// thickness and no end caps.
        /// </summary>
        private static Mesh BuildRibbonRuneStripMesh(float length, float width, float yOffset, float tipCurlStart, float tipHeight)
        {
            // Each of the 19 cross-sections adds a left and a right vertex, so row i starts at
            // index 2i.
            int segments = 18;
            float half = length * 0.5f;
            float halfWidth = width * 0.5f;

            List<Vector3> verts = new List<Vector3>();
            List<int> tris = new List<int>();
            List<Vector2> uvs = new List<Vector2>();

            for (int i = 0; i <= segments; i++)
            {
                float t = (float)i / segments;
                float z = Mathf.Lerp(-half, half, t);
                float absZ = Mathf.Abs(z);

                float localYOffset = yOffset;
                if (absZ > tipCurlStart)
                {
                    // pull goes from 0 at the curl start to 1 at the strip end; the 0.05 floor
                    // keeps the division finite when tipCurlStart reaches or passes the
                    // half-length.
                    float pull = (absZ - tipCurlStart) / Mathf.Max(0.05f, half - tipCurlStart);
                    localYOffset += (pull * pull) * tipHeight;
                }

                // |sin(7πt)| makes seven bumps along the strip, scaling the width between 0.65 and
                // 1.0 of halfWidth.
                float sinePulse = 0.65f + 0.35f * Mathf.Abs(Mathf.Sin(t * Mathf.PI * 7f));
                // The cubic term narrows the ends to 0.55 of the middle width. At t = 0 the pulse
                // is 0.65, so the ski strip's half-width there is 0.018 × 0.65 × 0.55 ≈ 0.0064.
                float taper = halfWidth * sinePulse * (1f - 0.45f * Mathf.Pow(Mathf.Abs(t - 0.5f) * 2f, 3f));

                verts.Add(new Vector3(-taper, localYOffset, z));
                verts.Add(new Vector3(taper, localYOffset, z));

                // V repeats the texture six times along the strip.
                uvs.Add(new Vector2(0f, t * 6f));
                uvs.Add(new Vector2(1f, t * 6f));

                // Two triangles join row i to row i + 1; with this winding, the normals from
                // RecalculateNormals point up (+Y).
                if (i < segments)
                {
                    int vIdx = i * 2;
                    tris.Add(vIdx);
                    tris.Add(vIdx + 2);
                    tris.Add(vIdx + 1);

                    tris.Add(vIdx + 1);
                    tris.Add(vIdx + 2);
                    tris.Add(vIdx + 3);
                }
            }

            Mesh mesh = new Mesh();
            mesh.name = "UllrRuneInlayMesh";
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Mesh BuildSkiPoleMesh()
        {
            // Three open cylinders share one mesh: the shaft, the basket band near the foot, and
            // the grip around the top.
            List<Vector3> verts = new List<Vector3>();
            List<int> tris = new List<int>();
            List<Vector2> uvs = new List<Vector2>();

            // The shaft runs from y 0.08 down to −1.18 and narrows from radius 0.013 to 0.008.
            AddCylinder(verts, tris, uvs,
                new Vector3(0f, 0.08f, 0f),
                new Vector3(0f, -1.18f, 0f),
                0.013f, 0.008f, 6);

            // The basket is a short band of radius 0.055, 0.025 tall, 0.15 above the pole tip.
            AddCylinder(verts, tris, uvs,
                new Vector3(0f, -1.03f, 0f),
                new Vector3(0f, -1.055f, 0f),
                0.055f, 0.055f, 8);

            // The grip is thicker than the shaft and overlaps its top, from y 0.12 to −0.06.
            AddCylinder(verts, tris, uvs,
                new Vector3(0f, 0.12f, 0f),
                new Vector3(0f, -0.06f, 0f),
                0.020f, 0.018f, 6);

            Mesh mesh = new Mesh();
            mesh.name = "SkadiSkiPoleMesh";
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Mesh BuildJumpRampDeckMesh()
        {
            // Fifteen rectangular cross-sections run from z −2.7 to 2.7 with a flat bottom at
            // −0.35, so the top height sets the slope.
            int segments = 14;
            float width = 1.8f;
            float startZ = -2.7f;
            float endZ = 2.7f;
            float bottomY = -0.35f;

            List<Vector3> verts = new List<Vector3>();
            List<int> tris = new List<int>();
            List<Vector2> uvs = new List<Vector2>();

            for (int i = 0; i <= segments; i++)
            {
                float t = (float)i / segments;
                float z = Mathf.Lerp(startZ, endZ, t);

                // For t < 0.08 the lip rises from −0.18 to 0. After that, topY = 0.28c + 1.47c²,
                // reaching 1.75 at t = 1. For example, t = 0.5 gives c ≈ 0.457 and topY ≈ 0.128 +
                // 0.306 ≈ 0.434.
                float curveFactor = Mathf.Clamp01((t - 0.08f) / 0.92f);
                float topY;
                if (t < 0.08f) topY = Mathf.Lerp(-0.18f, 0f, t / 0.08f);
                else topY = (0.28f * curveFactor) + (1.47f * curveFactor * curveFactor);

                verts.Add(new Vector3(-width, bottomY, z));
                verts.Add(new Vector3(width, bottomY, z));
                verts.Add(new Vector3(width, topY, z));
                verts.Add(new Vector3(-width, topY, z));

                uvs.Add(new Vector2(0f, t * 2f));
                uvs.Add(new Vector2(1f, t * 2f));
                uvs.Add(new Vector2(1f, t * 2f));
                uvs.Add(new Vector2(0f, t * 2f));
            }

            StitchLoftedTube(verts, tris, segments);

            Mesh mesh = new Mesh();
            mesh.name = "UllrJumpRampDeck";
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Builds two rails into one mesh; each rail's vertices start at baseVertex so stitching
        /// indexes into its own block.
        /// </summary>
        private static Mesh BuildJumpRampRailsMesh()
        {
            // Each rail adds 15 rings of four vertices, so the second rail's block starts at index
            // 60.
            int segments = 14;
            List<Vector3> verts = new List<Vector3>();
            List<int> tris = new List<int>();
            List<Vector2> uvs = new List<Vector2>();

            // Centers at ±1.82 with half-width 0.06 put each rail from 1.76 to 1.88 out from the
            // middle, overlapping the deck edge at 1.8.
            float[] xOffsets = new[] { -1.82f, 1.82f };

            for (int r = 0; r < 2; r++)
            {
                int baseVertex = verts.Count;
                float x = xOffsets[r];
                float halfWidth = 0.06f;

                for (int i = 0; i <= segments; i++)
                {
                    float t = (float)i / segments;
                    float z = Mathf.Lerp(-2.5f, 2.7f, t);

                    // Uses the same curve as the deck, but spread over z −2.5 to 2.7. It is held
                    // at 0 below t = 0.08, then lifted 0.02 and given a 0.09 tall box.
                    float curveFactor = Mathf.Clamp01((t - 0.08f) / 0.92f);
                    float topY;
                    if (t < 0.08f) topY = 0f;
                    else topY = (0.28f * curveFactor) + (1.47f * curveFactor * curveFactor);
                    topY += 0.02f;

                    verts.Add(new Vector3(x - halfWidth, topY, z));
                    verts.Add(new Vector3(x + halfWidth, topY, z));
                    verts.Add(new Vector3(x + halfWidth, topY + 0.09f, z));
                    verts.Add(new Vector3(x - halfWidth, topY + 0.09f, z));

                    uvs.Add(new Vector2(0f, t));
                    uvs.Add(new Vector2(1f, t));
                    uvs.Add(new Vector2(1f, t));
                    uvs.Add(new Vector2(0f, t));
                }
                // Must be called right after each rail's vertices are added, while baseVertex still
                // marks that rail's first vertex.
                StitchLoftedTubeOffset(verts, tris, segments, baseVertex);
            }

            Mesh mesh = new Mesh();
            mesh.name = "UllrJumpRampRails";
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Stitches a single lofted block that starts at vertex 0.
        /// </summary>
        private static void StitchLoftedTube(List<Vector3> verts, List<int> tris, int segments)
        {
            StitchLoftedTubeOffset(verts, tris, segments, 0);
        }

        /// <summary>
        /// Ring i starts at vOffset + 4i. For each segment, four quads join the bottom (0–1), right
        /// (1–2), top (3–2) and left (0–3) edges to the next ring; at vOffset 0, the first bottom
        /// quad is 0, 1, 5, 4. The two caps close the first and last ring with opposite winding, so
        /// each faces out of its end.
        /// </summary>
        private static void StitchLoftedTubeOffset(List<Vector3> verts, List<int> tris, int segments, int vOffset)
        {
            for (int i = 0; i < segments; i++)
            {
                int r = vOffset + i * 4;
                int nextR = vOffset + (i + 1) * 4;

                AddQuad(tris, r + 0, r + 1, nextR + 1, nextR + 0);
                AddQuad(tris, r + 1, r + 2, nextR + 2, nextR + 1);
                AddQuad(tris, r + 3, nextR + 3, nextR + 2, r + 2);
                AddQuad(tris, r + 0, nextR + 0, nextR + 3, r + 3);
            }

            AddQuad(tris, vOffset + 0, vOffset + 3, vOffset + 2, vOffset + 1);
            int lastV = vOffset + segments * 4;
            AddQuad(tris, lastV + 0, lastV + 1, lastV + 2, lastV + 3);
        }

        /// <summary>
        /// Adds one open tapered tube from p0 to p1, with no end caps, appending to the shared
        /// lists.
        /// </summary>
        private static void AddCylinder(List<Vector3> verts, List<int> tris, List<Vector2> uvs, Vector3 p0, Vector3 p1, float r0, float r1, int sides)
        {
            int startIdx = verts.Count;
            Vector3 axis = (p1 - p0).normalized;
            // The helper axis switches to right when the axis is nearly vertical, so the cross
            // product never collapses to zero; the pole's vertical cylinders all take that branch.
            Vector3 u = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 w = Vector3.Cross(axis, u).normalized;

            for (int r = 0; r <= 1; r++)
            {
                Vector3 center = r == 0 ? p0 : p1;
                float radius = r == 0 ? r0 : r1;
                // Each ring has sides + 1 vertices, with the last one repeating the first
                // position, so U can run from 0 to 1 without wrapping at the seam.
                for (int s = 0; s <= sides; s++)
                {
                    float theta = (float)s / sides * Mathf.PI * 2f;
                    Vector3 offset = (u * Mathf.Cos(theta) + w * Mathf.Sin(theta)) * radius;
                    verts.Add(center + offset);
                    uvs.Add(new Vector2((float)s / sides, r));
                }
            }

            // The second ring starts one full ring after startIdx.
            int row = sides + 1;
            for (int s = 0; s < sides; s++)
            {
                int c0 = startIdx + s;
                int c1 = startIdx + s + 1;
                int n0 = startIdx + row + s;
                int n1 = startIdx + row + s + 1;
                AddQuad(tris, c0, n0, n1, c1);
            }
        }

        /// <summary>
        /// Splits a quad into triangles (v0, v1, v2) and (v0, v2, v3); the four indices must go
        /// around the quad in one direction, or the faces flip.
        /// </summary>
        private static void AddQuad(List<int> tris, int v0, int v1, int v2, int v3)
        {
            tris.Add(v0); tris.Add(v1); tris.Add(v2);
            tris.Add(v0); tris.Add(v2); tris.Add(v3);
        }

        private static void BuildIcons()
        {
            // Each icon shares CreateIconSprite's round badge background and differs only in the
            // painter delegate.
            SkisIcon = CreateIconSprite("UllrSkisIcon", DrawSkisIcon);
            SnowboardIcon = CreateIconSprite("ModerSnowboardIcon", DrawSnowboardIcon);
            FrostWardIcon = CreateIconSprite("UllrFrostWardIcon", DrawFrostWardIcon);
            RampIcon = CreateIconSprite("UllrRampIcon", DrawRampIcon);
            GateIcon = CreateIconSprite("UllrGateIcon", DrawGateIcon);
            RopeTowIcon = CreateIconSprite("UllrRopeTowIcon", DrawRopeTowIcon);
        }

        /// <summary>
        /// Paints the shared badge into a pixel array, lets the painter draw over it, then uploads
        /// the result and wraps it in a centered sprite.
        /// </summary>
        private static Sprite CreateIconSprite(string name, Action<Color[], int> painter)
        {
            const int size = 64;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.name = name;
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;

            Color[] px = new Color[size * size];
            Color bg = new Color(0.08f, 0.14f, 0.22f, 0.92f);
            Color ring = new Color(0.32f, 0.82f, 0.98f, 0.95f);
            float center = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - center;
                    float dy = y - center;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    float nr = r / center;
                    // nr is the distance from the center as a fraction of the radius: beyond 0.96
                    // the pixel is clear, from 0.88 to 0.96 it is the ring, and inside it is the
                    // gradient.
                    if (nr > 0.96f)
                    {
                        px[y * size + x] = new Color(0f, 0f, 0f, 0f);
                        continue;
                    }

                    if (nr > 0.88f)
                    {
                        px[y * size + x] = ring;
                    }
                    else
                    {
                        // nr is at most 0.88 here, so the clamp never engages and the fill darkens
                        // steadily toward the ring.
                        float fade = Mathf.Clamp01(nr);
                        px[y * size + x] = Color.Lerp(bg, new Color(0.03f, 0.06f, 0.1f, 0.92f), fade);
                    }
                }
            }

            // The painter must finish before SetPixels, which copies the array into the texture.
            painter(px, size);
            tex.SetPixels(px);
            tex.Apply(false, false);
            // Pixels-per-unit equal to size makes the sprite one world unit across.
            return Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), size);
        }

        /// <summary>
        /// Draws a round-capped segment by testing each pixel in its clipped bounding box against
        /// the nearest point on a–b. Coverage is full up to radius − 0.4 and falls to zero at
        /// radius + 0.6. With radius 2.8, distance 3.0 gives alpha 0.4 × col.a.
        /// </summary>
        private static void DrawLine(Color[] px, int size, Vector2 a, Vector2 b, float radius, Color col)
        {
            int minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.x, b.x) - radius - 1f));
            int maxX = Mathf.Min(size - 1, Mathf.CeilToInt(Mathf.Max(a.x, b.x) + radius + 1f));
            int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.y, b.y) - radius - 1f));
            int maxY = Mathf.Min(size - 1, Mathf.CeilToInt(Mathf.Max(a.y, b.y) + radius + 1f));
            Vector2 ab = b - a;
            // The floor keeps the division finite when a equals b, which then draws a dot.
            float abLenSq = Mathf.Max(0.0001f, ab.sqrMagnitude);

            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    Vector2 p = new Vector2(x, y);
                    float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / abLenSq);
                    Vector2 nearest = a + ab * t;
                    float dist = Vector2.Distance(p, nearest);
                    if (dist <= radius + 0.8f)
                    {
                        float alpha = Mathf.Clamp01((radius + 0.6f) - dist) * col.a;
                        BlendPixel(px, size, x, y, new Color(col.r, col.g, col.b, alpha));
                    }
                }
            }
        }

        /// <summary>
        /// Standard "over" blend of unpremultiplied colors. Red at alpha 0.5 over opaque black
        /// gives alpha 1 and color (0.5, 0, 0). The early return avoids dividing by a near-zero
        /// output alpha.
        /// </summary>
        private static void BlendPixel(Color[] px, int size, int x, int y, Color src)
        {
            Color dst = px[y * size + x];
            float outA = src.a + dst.a * (1f - src.a);
            if (outA <= 0.001f) return;
            Color outRgb = (src * src.a + dst * dst.a * (1f - src.a)) / outA;
            outRgb.a = outA;
            px[y * size + x] = outRgb;
        }

        /// <summary>
        /// Each ski is a wide wood line with a thin cyan line drawn over it. The two lighter lines
        /// crossing them are drawn last, so they sit on top.
        /// </summary>
        private static void DrawSkisIcon(Color[] px, int s)
        {
            Color wood = new Color(0.58f, 0.38f, 0.2f, 1f);
            Color silver = new Color(0.35f, 0.95f, 1f, 1f);
            Color rune = new Color(0.86f, 0.93f, 1f, 1f);
            DrawLine(px, s, new Vector2(14f, 14f), new Vector2(46f, 50f), 2.8f, wood);
            DrawLine(px, s, new Vector2(14f, 14f), new Vector2(46f, 50f), 1.1f, silver);
            DrawLine(px, s, new Vector2(20f, 11f), new Vector2(52f, 47f), 2.8f, wood);
            DrawLine(px, s, new Vector2(20f, 11f), new Vector2(52f, 47f), 1.1f, silver);
            DrawLine(px, s, new Vector2(49f, 13f), new Vector2(15f, 49f), 1.3f, rune);
            DrawLine(px, s, new Vector2(53f, 17f), new Vector2(19f, 53f), 1.3f, rune);
        }

        /// <summary>
        /// The wider light line is drawn first so the narrower deck over it leaves a border about
        /// 1.5 pixels wide. The silver line and two short marks go on top.
        /// </summary>
        private static void DrawSnowboardIcon(Color[] px, int s)
        {
            Color deck = new Color(0.24f, 0.34f, 0.48f, 1f);
            Color rune = new Color(0.84f, 0.93f, 1f, 1f);
            Color silver = new Color(0.3f, 0.96f, 1f, 1f);
            DrawLine(px, s, new Vector2(15f, 15f), new Vector2(49f, 49f), 6.5f, rune);
            DrawLine(px, s, new Vector2(16f, 16f), new Vector2(48f, 48f), 5f, deck);
            DrawLine(px, s, new Vector2(18f, 18f), new Vector2(46f, 46f), 1.6f, silver);
            DrawLine(px, s, new Vector2(23f, 29f), new Vector2(29f, 23f), 2f, rune);
            DrawLine(px, s, new Vector2(35f, 41f), new Vector2(41f, 35f), 2f, rune);
        }

        /// <summary>
        /// Six spokes 60° apart, each 20 pixels long, each with two 6-pixel branches at 12 pixels
        /// out, angled ±0.55 radians.
        /// </summary>
        private static void DrawFrostWardIcon(Color[] px, int s)
        {
            Color glow = new Color(0.42f, 0.95f, 1f, 1f);
            Color center = new Color(0.90f, 0.99f, 1f, 1f);
            Vector2 c = new Vector2(32f, 32f);
            for (int i = 0; i < 6; i++)
            {
                float ang = i * Mathf.PI / 3f;
                Vector2 dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                Vector2 tip = c + dir * 20f;
                DrawLine(px, s, c, tip, 1.8f, glow);
                Vector2 hook = c + dir * 12f;
                Vector2 side = new Vector2(Mathf.Cos(ang + 0.55f), Mathf.Sin(ang + 0.55f)) * 6f;
                Vector2 sideB = new Vector2(Mathf.Cos(ang - 0.55f), Mathf.Sin(ang - 0.55f)) * 6f;
                DrawLine(px, s, hook, hook + side, 1.3f, center);
                DrawLine(px, s, hook, hook + sideB, 1.3f, center);
            }
        }

        /// <summary>
        /// A wood base and upright form the frame, a light two-segment line traces the ramp
        /// profile, and a thin cyan line runs over it.
        /// </summary>
        private static void DrawRampIcon(Color[] px, int s)
        {
            Color wood = new Color(0.58f, 0.38f, 0.2f, 1f);
            Color upper = new Color(0.88f, 0.96f, 1f, 1f);
            Color run = new Color(0.32f, 0.95f, 1f, 1f);
            DrawLine(px, s, new Vector2(12f, 18f), new Vector2(50f, 18f), 2.5f, wood);
            DrawLine(px, s, new Vector2(50f, 18f), new Vector2(50f, 44f), 2.5f, wood);
            DrawLine(px, s, new Vector2(12f, 18f), new Vector2(34f, 24f), 3f, upper);
            DrawLine(px, s, new Vector2(34f, 24f), new Vector2(50f, 44f), 3f, upper);
            DrawLine(px, s, new Vector2(14f, 21f), new Vector2(49f, 46f), 1.3f, run);
        }

        /// <summary>
        /// Two posts with a thick banner bar near their tops; texture rows count upward, so y 43 is
        /// near the top.
        /// </summary>
        private static void DrawGateIcon(Color[] px, int s)
        {
            Color frame = new Color(0.82f, 0.9f, 0.98f, 1f);
            Color banner = new Color(0.25f, 0.94f, 0.88f, 1f);
            DrawLine(px, s, new Vector2(18f, 13f), new Vector2(18f, 51f), 2.4f, frame);
            DrawLine(px, s, new Vector2(46f, 13f), new Vector2(46f, 51f), 2.4f, frame);
            DrawLine(px, s, new Vector2(18f, 43f), new Vector2(46f, 43f), 4.2f, banner);
        }

        /// <summary>
        /// Two posts at different heights joined by a sloping rope, with a short line hanging from
        /// the rope.
        /// </summary>
        private static void DrawRopeTowIcon(Color[] px, int s)
        {
            Color post = new Color(0.62f, 0.42f, 0.22f, 1f);
            Color rope = new Color(0.36f, 0.96f, 1f, 1f);
            DrawLine(px, s, new Vector2(14f, 14f), new Vector2(14f, 34f), 2.3f, post);
            DrawLine(px, s, new Vector2(50f, 28f), new Vector2(50f, 50f), 2.3f, post);
            DrawLine(px, s, new Vector2(14f, 32f), new Vector2(50f, 48f), 2f, rope);
            DrawLine(px, s, new Vector2(28f, 38f), new Vector2(28f, 25f), 1.5f, rope);
        }
    }
}

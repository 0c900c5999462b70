/*
 * Builds the icon textures for resources, buildings, research skills, Mimo faces and map tools by
 * assembling small 3D models in an off-screen studio and photographing each one into a 96×96
 * texture. Initialize stores the theme and, unless a finished cache for the same theme already
 * exists, starts the RenderAll coroutine. RenderAll creates a camera and a light limited to one
 * layer, then for each subject builds its model, renders it, reads the pixels back and destroys
 * the model. The textures live in a static dictionary shared by every instance and keyed by
 * resource ids, building ids or the constants declared here; Get looks them up and ResearchIcon
 * maps a research to one of those keys. Most Build methods place primitives through Part with
 * theme materials or Colored ones, while imported prefabs are rescaled and centred from their
 * renderer bounds.
 */
#nullable enable
using System.Collections;
using System.Collections.Generic;
using PribeVio.Simulation.Data;
using UnityEngine;
using UnityEngine.Rendering;
namespace PribeVio.Game
{
    /// <summary>Icônes des ressources et du HUD, photographiées au démarrage dans un studio hors champ.</summary>
    public sealed class IconFactory : MonoBehaviour
    {
        /// <summary>
        /// Keys for icons that have no resource or building id of their own; ResearchIcon returns
        /// several of them, and RenderAll registers a model under each one.
        /// </summary>
        public const string MimoFace = "mimo";
        public const string MimoPair = "evtador";
        public const string PathTool = "outil-chemin";
        public const string RazeTool = "outil-raser";
        public const string Knowledge = "savoir";
        public const string StoneToolsSkill = "savoir-faire-outils";
        public const string TalesSkill = "savoir-faire-contes";
        public const string WheelSkill = "savoir-faire-roue";
        public const string OxenSkill = "savoir-faire-boeufs";
        public const string KnowledgeTree = "arbre-savoir";

        /// <summary>
        /// One key per hat colour, built once when the class is first used; its length follows
        /// MimoView.HatColorCount, RenderAll renders a face for each entry, and MimoFaceFor indexes
        /// into it.
        /// </summary>
        static readonly string[] MimoFaceKeys = FaceKeys();

        static string[] FaceKeys()
        {
            var keys = new string[MimoView.HatColorCount];
            // Each key is the face key, then "-chapeau-", then the index, e.g. index 2 gives
            // "mimo-chapeau-2", so none of them equals the plain face key.
            for (int i = 0; i < keys.Length; i++)
                keys[i] = MimoFace + "-chapeau-" + i;
            return keys;
        }
        /// <summary>
        /// Studio origin, 500 units below the world origin; every studio object is parented under a
        /// transform placed here.
        /// </summary>
        static readonly Vector3 StudioPosition = new Vector3(0f, -500f, 0f);
        /// <summary>
        /// Single layer used by both the studio light's and the camera's culling masks; SetLayer
        /// moves every subject onto it, so the camera only draws objects on this layer and the
        /// light only lights them.
        /// </summary>
        const int Layer = 31;
        /// <summary>
        /// Edge length in pixels of the render target and of every icon texture.
        /// </summary>
        const int Size = 96;
        /// <summary>
        /// Height in studio units that BuildMimoHead scales a Mimo model to when its scale argument
        /// is 1.
        /// </summary>
        const float MimoIconHeight = 0.85f;
        /// <summary>
        /// Height above the subject root where BuildMimoHead puts the top of a full-size Mimo;
        /// smaller ones are lowered by (1 − scale) × 0.12, e.g. 0.71 − 0.024 = 0.686 at scale 0.8.
        /// </summary>
        const float MimoIconTop = 0.71f;
        /// <summary>
        /// Cache shared by every IconFactory instance and kept across Initialize calls while the
        /// theme stays the same; entries are added one at a time as RenderAll runs, so Get can
        /// already return some icons before IsReady is true.
        /// </summary>
        static readonly Dictionary<string, Texture2D> Icons = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Theme the cached icons were rendered with; Initialize compares it by reference to decide
        /// whether the cache must be emptied.
        /// </summary>
        static VillageTheme _iconsTheme;
        /// <summary>
        /// Set only at the very end of RenderAll; lets a later Initialize with the same theme skip
        /// rendering entirely.
        /// </summary>
        static bool _complete;
        /// <summary>
        /// Theme of this instance, assigned by Initialize before the coroutine starts; every Build
        /// method and Colored read it.
        /// </summary>
        VillageTheme _theme = null!;

        /// <summary>
        /// Fixed skin and clothing colours: the Face pair dresses the main, female-template Mimo
        /// and the Pair pair dresses the smaller second Mimo of the pair icon.
        /// </summary>
        static readonly Color FaceSkin = new Color(0.96f, 0.84f, 0.72f);
        static readonly Color PairSkin = new Color(0.79f, 0.89f, 0.96f);
        static readonly Color FaceClothes = new Color(0.55f, 0.75f, 0.6f);
        static readonly Color PairClothes = new Color(0.93f, 0.75f, 0.45f);
        /// <summary>
        /// Shader property id of the base colour, used both to tint new materials in Colored and to
        /// override colours through a property block in BuildMimoHead.
        /// </summary>
        static readonly int BaseColor = Shader.PropertyToID("_BaseColor");

    /// <summary>Clé d'icône dédiée au chapeau choisi par un Mimo (aperçu du panneau).</summary>
    public static string MimoFaceFor(int hatColorIndex) =>
        hatColorIndex >= 0 && hatColorIndex < MimoFaceKeys.Length ? MimoFaceKeys[hatColorIndex] : MimoFace;

        /// <summary>Icône d'une recherche selon sa compétence.</summary>
        public static string ResearchIcon(ResearchDef research)
        {
            // Checks run in order: an age-advancing research shows the bronze icon whatever its
            // skill, then the five known skills map to fixed keys, and only after that do the
            // research's unlocks or upgraded buildings decide.
            if (research.AdvancesAge) return "bronze";
            if (research.Skill == ResearchSkill.StoneTools) return StoneToolsSkill;
            if (research.Skill == ResearchSkill.Tales) return TalesSkill;
            if (research.Skill == ResearchSkill.MutualAid) return MimoPair;
            if (research.Skill == ResearchSkill.Wheel) return WheelSkill;
            if (research.Skill == ResearchSkill.Oxen) return OxenSkill;
            // When the first unlock has a herd with products, the icon is that herd's first
            // product resource, e.g. a herd whose first product is milk yields "milk"; otherwise
            // the unlock's own id is used, then the first upgraded building id, and Knowledge when
            // both lists are empty.
            if (research.Unlocks.Length > 0 && research.Unlocks[0].Herd != null
                && research.Unlocks[0].Herd.Products.Length > 0)
                return research.Unlocks[0].Herd.Products[0].ResourceId;
            if (research.Unlocks.Length > 0) return research.Unlocks[0].Id;
            return research.UpgradedBuildings.Length == 0 ? Knowledge : research.UpgradedBuildings[0].Id;
        }

        /// <summary>
        /// False until RenderAll finishes or Initialize finds a complete cache for the same theme;
        /// nothing on this instance sets it back to false.
        /// </summary>
        public bool IsReady { get; private set; }

        public void Initialize(VillageTheme theme)
        {
            _theme = theme;
            // A different theme empties the shared cache, including icons another instance
            // rendered, and clears the completion flag, so every icon is rendered again with the
            // new theme's materials.
            if (_iconsTheme != theme)
            {
                Icons.Clear();
                _complete = false;
                _iconsTheme = theme;
            }
            // A complete cache for this theme makes the instance ready at once without starting
            // the coroutine.
            if (_complete)
            {
                IsReady = true;
                return;
            }
            // Otherwise rendering starts; keys already in the cache are skipped inside RenderAll,
            // so only missing icons are rendered.
            StartCoroutine(RenderAll());
        }

        /// <summary>
        /// Returns null both for unknown keys and for keys not rendered yet, so callers must cope
        /// with a missing texture while IsReady is false.
        /// </summary>
        public Texture2D? Get(string key) => Icons.TryGetValue(key, out var icon) ? icon : null;

        IEnumerator RenderAll()
        {
            // Light, camera and every subject model are parented here, so destroying this one
            // object at the end removes the whole studio.
            var studio = new GameObject("Studio d'icônes").transform;
            studio.position = StudioPosition;

            var lightGo = new GameObject("Lumière du studio");
            lightGo.transform.SetParent(studio, false);
            lightGo.transform.rotation = Quaternion.Euler(40f, -30f, 0f);
            // Directional light without shadows whose culling mask matches the camera's, so it
            // lights the subjects and none of the objects on other layers.
            var light = lightGo.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = 1.2f;
            light.cullingMask = 1 << Layer;
            light.shadows = LightShadows.None;

            // Shared target with a 24-bit depth buffer and no multisampling; each subject is
            // rendered into it in turn and copied out before the next one is built.
            var target = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32) { antiAliasing = 1 };
            var cameraGo = new GameObject("Caméra du studio");
            cameraGo.transform.SetParent(studio, false);
            var camera = cameraGo.AddComponent<Camera>();
            camera.orthographic = true;
            camera.clearFlags = CameraClearFlags.SolidColor;
            // Transparent clear colour keeps the icon background at alpha 0, which is what IsEmpty
            // relies on to spot a blank capture.
            camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
            camera.cullingMask = 1 << Layer;
            camera.allowHDR = false;
            camera.allowMSAA = false;
            camera.targetTexture = target;
            // Kept disabled until a subject is in place, so the camera only renders during the
            // frames spent capturing.
            camera.enabled = false;

            // Each entry pairs a cache key with the method that builds its model and the
            // orthographic half-height used to frame it; e.g. 0.30 fits a 0.60-unit-tall slice of
            // the studio into the 96 pixels. Order only matters when keys repeat, because the
            // first entry with a key wins.
            var subjects = new List<(string key, System.Action<Transform> build, float size)>
            {
                ("wood", BuildWood, 0.32f),
                ("stone", BuildStone, 0.30f),
                ("berries", BuildBerries, 0.28f),
                ("mushrooms", BuildMushroom, 0.28f),
                ("roots", BuildRoots, 0.28f),
                ("meat", BuildMeat, 0.32f),
                ("planks", BuildPlanks, 0.32f),
                ("vegetables", BuildVegetables, 0.30f),
                ("milk", BuildMilk, 0.30f),
                ("wool", BuildWool, 0.30f),
                ("cut_stone", BuildCutStone, 0.30f),
                ("stone_path", BuildStonePath, 0.34f),
                ("stonecutter", BuildStonecutter, 0.36f),
                (MimoFace, BuildMimoFace, 0.30f),
                ("well", BuildWell, 0.36f),
                (MimoPair, BuildMimoPair, 0.30f),
                (PathTool, BuildPathTool, 0.34f),
                (RazeTool, BuildBulldozer, 0.345f),
                (Knowledge, BuildKnowledge, 0.30f),
                (KnowledgeTree, BuildKnowledgeTree, 0.34f),
                (StoneToolsSkill, BuildStoneAxe, 0.32f),
                (TalesSkill, BuildTalesBook, 0.32f),
                (WheelSkill, m => BuildCart(m, false), 0.34f),
                (OxenSkill, m => BuildCart(m, true), 0.34f),
                ("clay", BuildClay, 0.28f),
                ("pottery", BuildPottery, 0.30f),
                ("smoked_meat", BuildSmokedMeat, 0.32f),
                ("ore", BuildOre, 0.30f),
                ("bronze", BuildBronze, 0.30f),
                ("cloth", BuildCloth, 0.30f),
                ("brick", BuildBricks, 0.30f),
                ("charcoal", BuildCharcoal, 0.30f),
                ("bronze_tools", BuildBronzeTools, 0.32f),
                ("sand", BuildSand, 0.28f),
                ("glass", BuildGlass, 0.30f),
                ("wheat", BuildWheat, 0.32f),
                ("flour", BuildFlour, 0.30f),
                ("bread", BuildBread, 0.30f),
                ("flax", BuildFlax, 0.32f),
                ("rope", BuildRope, 0.30f),
            };
            // Adds one face per hat colour under the keys from FaceKeys; hat is declared inside
            // the loop so each lambda keeps its own colour.
            for (int i = 0; i < MimoFaceKeys.Length; i++)
            {
                var hat = MimoView.HatColorAt(i);
                subjects.Add((MimoFaceKeys[i], m => BuildMimoFaceWithHat(m, hat), 0.30f));
            }
            // Fallback models for these buildings, added only when the theme has no building
            // library or Find returns nothing for the id; an id that Find returns with a null
            // Model gets an icon from neither this loop nor the next.
            foreach (var id in new[] { "stone_circle", "storyteller_circle", "smelter", "clay_pit", "wattle_house",
                         "sand_pit", "launch_pad", "trading_post", "observatory" })
            {
                if (_theme.Buildings == null || _theme.Buildings.Find(id) == null)
                {
                    var buildingId = id;
                    subjects.Add((id, m => BuildSimpleBuilding(m, buildingId), 0.36f));
                }
            }
            // Every theme entry with a model gets an icon under its building id; if that id
            // already appeared earlier in the list, the cache check below keeps the earlier
            // subject.
            if (_theme.Buildings != null)
                foreach (var entry in _theme.Buildings.Entries)
                {
                    var model = entry.Model;
                    if (model != null)
                        subjects.Add((entry.BuildingId, m => BuildBuilding(m, model), 0.36f));
                }

            foreach (var (key, build, size) in subjects)
            {
                // Already cached keys are not rendered again: this drops duplicate keys in the
                // list and icons kept from an earlier run with the same theme.
                if (Icons.ContainsKey(key))
                    continue;
                var model = new GameObject(key).transform;
                model.SetParent(studio, false);
                build(model);
                // The layer is applied after building so every child the builder created,
                // instantiated prefabs included, becomes visible to the studio camera and light.
                SetLayer(model, Layer);

                // Orthographic size is half the view height in world units, so a smaller value
                // makes the subject fill more of the icon.
                camera.orthographicSize = size;
                // La zone visible est décalée vers le bas : la tête du Mimo (~0,71 m) ne
                // dépasse ainsi jamais du bord supérieur, même avec le chapeau positionné.
                camera.transform.localPosition =
                    new Vector3(0f, 0.42f + 1.6f * Mathf.Tan(18f * Mathf.Deg2Rad), -1.6f);
                // The camera sits 1.6 units back and is raised by 1.6 × tan 18° ≈ 0.52, so its 18°
                // downward view passes through height 0.42 above the subject root, where
                // FacingCamera and the building framers centre their models; with size 0.30 the
                // frame reaches about 0.30 / cos 18° ≈ 0.315 above and below that point on the
                // root's plane.
                camera.transform.localRotation = Quaternion.Euler(18f, 0f, 0f);
                camera.enabled = true;

                // A new texture per key, without mipmaps; clamp wrapping stops the icon's edges
                // from sampling the opposite side when it is drawn scaled.
                var icon = new Texture2D(Size, Size, TextureFormat.RGBA32, false, false)
                {
                    name = key,
                    wrapMode = TextureWrapMode.Clamp,
                };
                // Premier rendu exploitable : une prise sans contenu (GPU pas encore prêt)
                // produirait une icône invisible, donc on réessaie sur quelques images.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    // Waiting for the end of the frame lets the enabled camera render into the
                    // target first; each retry costs one more frame.
                    yield return new WaitForEndOfFrame();
                    // The active render texture is swapped in for ReadPixels and restored right
                    // after, so other rendering keeps its previous target.
                    var previous = RenderTexture.active;
                    RenderTexture.active = target;
                    // ReadPixels copies the active target into the texture's CPU copy and Apply
                    // uploads it to the GPU, without rebuilding mipmaps.
                    icon.ReadPixels(new Rect(0f, 0f, Size, Size), 0, 0);
                    icon.Apply(false);
                    RenderTexture.active = previous;

                    // After three blank captures the loop simply ends and the last, transparent
                    // capture is cached anyway.
                    if (!IsEmpty(icon))
                        break;
                }
                Icons[key] = icon;

                // The camera is switched off and the model destroyed once captured, leaving the
                // studio empty before the next subject is built.
                camera.enabled = false;
                Destroy(model.gameObject);
            }

            // Destroying the studio removes the light, camera and root; the render target is not a
            // GameObject, so it is released and destroyed on its own.
            Destroy(studio.gameObject);
            target.Release();
            Destroy(target);
            // Completion is flagged only after every subject, so a run that never reaches this
            // point leaves _complete false and the next Initialize renders just the missing keys.
            _complete = true;
            IsReady = true;
        }

        static bool IsEmpty(Texture2D icon)
        {
            // Reads the whole texture back and treats it as blank when no pixel has alpha above 10
            // out of 255; any visible part of a model on the transparent background is enough to
            // pass.
            var pixels = icon.GetPixels32();
            for (int i = 0; i < pixels.Length; i++)
                if (pixels[i].a > 10)
                    return false;
            return true;
        }

        void BuildWood(Transform m)
        {
            // Two logs: cylinders laid on their side by the 90° roll, crossed at ±20° of yaw and
            // stacked 0.18 apart.
            Part(m, PrimitiveType.Cylinder, _theme.TreeTrunk, new Vector3(0f, 0.32f, 0f),
                new Vector3(0.16f, 0.26f, 0.16f), Quaternion.Euler(0f, 20f, 90f));
            Part(m, PrimitiveType.Cylinder, _theme.TreeTrunk, new Vector3(0f, 0.50f, 0.02f),
                new Vector3(0.16f, 0.26f, 0.16f), Quaternion.Euler(0f, -20f, 90f));
        }

        void BuildStone(Transform m)
        {
            // Two tilted theme-stone cubes, the smaller one resting on top of the larger.
            Part(m, PrimitiveType.Cube, _theme.Stone, new Vector3(-0.08f, 0.33f, 0f),
                new Vector3(0.30f, 0.24f, 0.26f), Quaternion.Euler(8f, 25f, 6f));
            Part(m, PrimitiveType.Cube, _theme.Stone, new Vector3(0.10f, 0.50f, 0f),
                new Vector3(0.20f, 0.18f, 0.20f), Quaternion.Euler(-10f, 40f, -12f));
        }

        void BuildBerries(Transform m)
        {
            // A flattened leaf ellipsoid above three berry spheres set in a triangle, using the
            // theme's leaf and berry materials.
            Part(m, PrimitiveType.Sphere, _theme.TreeLeaves, new Vector3(0.05f, 0.56f, 0.06f),
                new Vector3(0.22f, 0.12f, 0.14f), Quaternion.Euler(0f, 0f, 30f));
            Part(m, PrimitiveType.Sphere, _theme.Berries, new Vector3(-0.10f, 0.35f, 0f), Vector3.one * 0.20f);
            Part(m, PrimitiveType.Sphere, _theme.Berries, new Vector3(0.10f, 0.35f, 0f), Vector3.one * 0.20f);
            Part(m, PrimitiveType.Sphere, _theme.Berries, new Vector3(0f, 0.49f, -0.02f), Vector3.one * 0.20f);
        }

        void BuildMushroom(Transform m)
        {
            // A short stem cylinder under a wide, flattened cap sphere centred 0.16 higher.
            Part(m, PrimitiveType.Cylinder, _theme.MushroomStem, new Vector3(0f, 0.30f, 0f),
                new Vector3(0.14f, 0.12f, 0.14f));
            Part(m, PrimitiveType.Sphere, _theme.MushroomCap, new Vector3(0f, 0.46f, 0f),
                new Vector3(0.44f, 0.24f, 0.44f));
        }

        void BuildRoots(Transform m)
        {
            // Two capsules leaning apart at +25° and −20°, topped by a small brushwood tuft.
            Part(m, PrimitiveType.Capsule, _theme.Roots, new Vector3(-0.07f, 0.38f, 0f),
                new Vector3(0.14f, 0.16f, 0.14f), Quaternion.Euler(0f, 0f, 25f));
            Part(m, PrimitiveType.Capsule, _theme.Roots, new Vector3(0.08f, 0.38f, 0f),
                new Vector3(0.14f, 0.16f, 0.14f), Quaternion.Euler(0f, 0f, -20f));
            Part(m, PrimitiveType.Sphere, _theme.Brushwood, new Vector3(0f, 0.60f, 0f),
                new Vector3(0.20f, 0.12f, 0.12f));
        }

        void BuildMeat(Transform m)
        {
            // An ellipsoid of game meat with a short bone, made from the mushroom-stem material,
            // sticking out at 55°.
            Part(m, PrimitiveType.Sphere, _theme.Game, new Vector3(-0.04f, 0.42f, 0f),
                new Vector3(0.38f, 0.30f, 0.30f), Quaternion.Euler(0f, 0f, 20f));
            Part(m, PrimitiveType.Cylinder, _theme.MushroomStem, new Vector3(0.17f, 0.32f, 0f),
                new Vector3(0.07f, 0.10f, 0.07f), Quaternion.Euler(0f, 0f, 55f));
        }

        void BuildPlanks(Transform m)
        {
            // Colored hands back the same cached material for both planks, which differ only by
            // mirrored yaw and roll.
            var wood = Colored(new Color(0.86f, 0.66f, 0.42f));
            Part(m, PrimitiveType.Cube, wood, new Vector3(0f, 0.34f, 0f), new Vector3(0.50f, 0.07f, 0.16f),
                Quaternion.Euler(0f, 15f, 8f));
            Part(m, PrimitiveType.Cube, wood, new Vector3(0f, 0.46f, 0f), new Vector3(0.50f, 0.07f, 0.16f),
                Quaternion.Euler(0f, -15f, -8f));
        }

        void BuildVegetables(Transform m)
        {
            var leaves = Colored(new Color(0.26f, 0.52f, 0.2f));
            var tomato = Colored(new Color(0.9f, 0.22f, 0.16f));
            var stem = Colored(new Color(0.3f, 0.62f, 0.22f));
            // A long leaf capsule lying almost flat behind two tomatoes, each with a thin stem
            // disc on top.
            Part(m, PrimitiveType.Capsule, leaves, new Vector3(0.02f, 0.42f, 0.1f),
                new Vector3(0.15f, 0.25f, 0.15f), Quaternion.Euler(0f, 0f, 68f));
            Part(m, PrimitiveType.Cylinder, stem, new Vector3(-0.22f, 0.33f, 0.1f),
                new Vector3(0.06f, 0.04f, 0.06f), Quaternion.Euler(0f, 0f, 68f));
            Part(m, PrimitiveType.Sphere, tomato, new Vector3(-0.11f, 0.36f, -0.10f),
                new Vector3(0.22f, 0.19f, 0.22f));
            Part(m, PrimitiveType.Cylinder, stem, new Vector3(-0.11f, 0.455f, -0.10f),
                new Vector3(0.09f, 0.01f, 0.09f));
            Part(m, PrimitiveType.Sphere, tomato, new Vector3(0.13f, 0.34f, -0.12f),
                new Vector3(0.19f, 0.16f, 0.19f));
            Part(m, PrimitiveType.Cylinder, stem, new Vector3(0.13f, 0.42f, -0.12f),
                new Vector3(0.08f, 0.01f, 0.08f));
        }

        void BuildCart(Transform m, bool loaded)
        {
            // Loaded from Resources by path; when the prefab is missing, the wheel and oxen icons
            // both fall back to the knowledge gem.
            var prefab = Resources.Load<GameObject>("Models/Charrette/charrette");
            if (prefab == null)
            {
                BuildKnowledge(m);
                return;
            }
            var model = Object.Instantiate(prefab, m, false).transform;
            // A 215° yaw is applied on top of the prefab's own rotation, keeping its imported
            // orientation.
            model.rotation = Quaternion.Euler(0f, 215f, 0f) * model.localRotation;
            foreach (var renderer in model.GetComponentsInChildren<Renderer>())
            {
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                // Every material slot is replaced by a flat Colored material whose colour comes
                // from the slot's material name: the six characters after "cart_" are parsed as an
                // HTML colour, e.g. "cart_8B5A2B" gives that RGB; names without a valid code keep
                // the default brown.
                var shared = renderer.sharedMaterials;
                for (int i = 0; i < shared.Length; i++)
                {
                    var name = shared[i] != null ? shared[i].name : string.Empty;
                    var color = new Color(0.6f, 0.45f, 0.3f);
                    int token = name.IndexOf("cart_", System.StringComparison.Ordinal);
                    // The length check guarantees six characters after the five-character "cart_"
                    // token before Substring is called.
                    if (token >= 0 && name.Length >= token + 5 + 6
                        && ColorUtility.TryParseHtmlString("#" + name.Substring(token + 5, 6), out var parsed))
                        color = parsed;
                    shared[i] = Colored(color);
                }
                // The array is assigned back as a whole, since sharedMaterials returns a copy and
                // editing it alone changes nothing on the renderer.
                renderer.sharedMaterials = shared;
            }
            var cart = WorldBounds(model);
            // Normalises the cart so its largest side becomes 0.66, e.g. a 2-unit-long cart is
            // scaled by 0.33; the bounds are measured again because scaling moved their centre.
            model.localScale *= 0.66f / Mathf.Max(cart.size.x, cart.size.y, cart.size.z);
            cart = WorldBounds(model);
            // Shifts the cart so the centre of its bounds lands 0.4 above the subject root.
            model.position += m.position + new Vector3(0f, 0.4f, 0f) - cart.center;

            if (!loaded)
                return;
            // The two crates sit on the cart's top: its world top height minus the root's height
            // turns it into a height relative to m.
            cart = WorldBounds(model);
            var wood = Colored(new Color(0.72f, 0.54f, 0.32f));
            Part(m, PrimitiveType.Cube, wood, new Vector3(-0.06f, cart.max.y - m.position.y + 0.02f, 0f),
                new Vector3(0.16f, 0.14f, 0.16f), Quaternion.Euler(0f, 30f, 0f));
            Part(m, PrimitiveType.Cube, wood, new Vector3(0.10f, cart.max.y - m.position.y + 0.00f, -0.04f),
                new Vector3(0.13f, 0.12f, 0.13f), Quaternion.Euler(0f, 10f, 0f));
        }

        void BuildMilk(Transform m)
        {
            var bucket = Colored(new Color(0.62f, 0.45f, 0.30f));
            var milk = Colored(new Color(0.98f, 0.98f, 0.95f));
            // A wooden bucket cylinder with a thin milk disc placed at its rim height.
            Part(m, PrimitiveType.Cylinder, bucket, new Vector3(0f, 0.38f, 0f), new Vector3(0.30f, 0.16f, 0.30f));
            Part(m, PrimitiveType.Cylinder, milk, new Vector3(0f, 0.545f, 0f), new Vector3(0.26f, 0.01f, 0.26f));
        }

        void BuildWell(Transform m)
        {
            const float s = 0.75f;
            const float y = 0.08f;
            var raise = new Vector3(0f, y, 0f);
            // Every offset and size is scaled by s = 0.75 and lifted by 0.08, e.g. the rim
            // cylinder's centre ends at 0.08 + 0.75 × 0.18 = 0.215.
            Part(m, PrimitiveType.Cylinder, _theme.Stone, raise + s * new Vector3(0, 0.18f, 0), s * new Vector3(0.62f, 0.18f, 0.62f));
            Part(m, PrimitiveType.Cylinder, _theme.Water, raise + s * new Vector3(0, 0.365f, 0), s * new Vector3(0.48f, 0.01f, 0.48f));
            Part(m, PrimitiveType.Cube, _theme.TreeTrunk, raise + s * new Vector3(-0.30f, 0.50f, 0), s * new Vector3(0.06f, 0.65f, 0.06f));
            Part(m, PrimitiveType.Cube, _theme.TreeTrunk, raise + s * new Vector3(0.30f, 0.50f, 0), s * new Vector3(0.06f, 0.65f, 0.06f));
            Part(m, PrimitiveType.Cylinder, _theme.TreeTrunk, raise + s * new Vector3(0f, 0.70f, 0), s * new Vector3(0.05f, 0.30f, 0.05f), Quaternion.Euler(0f, 0f, 90f));
            Part(m, PrimitiveType.Cube, _theme.Roof, raise + s * new Vector3(-0.17f, 0.90f, 0f), s * new Vector3(0.40f, 0.04f, 0.70f), Quaternion.Euler(0f, 0f, 35f));
            Part(m, PrimitiveType.Cube, _theme.Roof, raise + s * new Vector3(0.17f, 0.90f, 0f), s * new Vector3(0.40f, 0.04f, 0.70f), Quaternion.Euler(0f, 0f, -35f));
        }

        void BuildCutStone(Transform m)
        {
            // Two cut blocks side by side with a third turned 20° on top.
            Part(m, PrimitiveType.Cube, _theme.Stone, new Vector3(-0.11f, 0.33f, 0f), new Vector3(0.20f, 0.12f, 0.20f));
            Part(m, PrimitiveType.Cube, _theme.Stone, new Vector3(0.11f, 0.33f, 0f), new Vector3(0.20f, 0.12f, 0.20f));
            Part(m, PrimitiveType.Cube, _theme.Stone, new Vector3(0f, 0.46f, 0f), new Vector3(0.20f, 0.12f, 0.20f), Quaternion.Euler(0f, 20f, 0f));
        }

        void BuildStonePath(Transform m)
        {
            // Drawn on a camera-facing plane: the grass disc lies at z 0.02 and the stones at
            // −0.01, on the camera side, because the plane's negative z points toward the lens.
            var face = FacingCamera(m);
            var flat = Quaternion.Euler(90f, 0f, 0f);
            Part(face, PrimitiveType.Cylinder, _theme.Grass, new Vector3(0f, 0f, 0.02f), new Vector3(0.66f, 0.01f, 0.66f), flat);
            // Four rows of two stones 0.15 apart, odd rows pushed 0.03 right to stagger them; e.g.
            // row 1, column 0 lands at x = −0.075 + 0.03 = −0.045, y = (1 − 1.5) × 0.14 = −0.07.
            for (int row = 0; row < 4; row++)
                for (int column = 0; column < 2; column++)
                    Part(face, PrimitiveType.Cube, _theme.Stone, new Vector3((column - 0.5f) * 0.15f + (row % 2) * 0.03f, (row - 1.5f) * 0.14f, -0.01f),
                        new Vector3(0.13f, 0.12f, 0.02f));
        }

        void BuildStonecutter(Transform m)
        {
            var wood = _theme.TreeTrunk;
            var stone = _theme.Stone;
            // A wooden top on two legs carrying a large and a small stone block, with a thin
            // cylinder tilted −35° above them.
            Part(m, PrimitiveType.Cube, wood, new Vector3(0f, 0.22f, 0f), new Vector3(0.50f, 0.06f, 0.30f));
            Part(m, PrimitiveType.Cube, wood, new Vector3(-0.20f, 0.10f, 0f), new Vector3(0.05f, 0.20f, 0.25f));
            Part(m, PrimitiveType.Cube, wood, new Vector3(0.20f, 0.10f, 0f), new Vector3(0.05f, 0.20f, 0.25f));
            Part(m, PrimitiveType.Cube, stone, new Vector3(-0.05f, 0.36f, 0f), new Vector3(0.24f, 0.20f, 0.20f), Quaternion.Euler(0f, 15f, 0f));
            Part(m, PrimitiveType.Cube, stone, new Vector3(0.17f, 0.30f, 0.02f), new Vector3(0.10f, 0.08f, 0.10f));
            Part(m, PrimitiveType.Cylinder, wood, new Vector3(0.12f, 0.52f, 0f), new Vector3(0.03f, 0.12f, 0.03f), Quaternion.Euler(0f, 0f, -35f));
        }

        void BuildWool(Transform m)
        {
            var woolMaterial = Colored(new Color(0.97f, 0.94f, 0.86f));
            // One large ellipsoid surrounded by four smaller puffs, all sharing a single cached
            // cream material.
            Part(m, PrimitiveType.Sphere, woolMaterial, new Vector3(0f, 0.42f, 0f), new Vector3(0.36f, 0.30f, 0.30f));
            Part(m, PrimitiveType.Sphere, woolMaterial, new Vector3(-0.15f, 0.36f, -0.04f), Vector3.one * 0.20f);
            Part(m, PrimitiveType.Sphere, woolMaterial, new Vector3(0.15f, 0.38f, -0.04f), Vector3.one * 0.20f);
            Part(m, PrimitiveType.Sphere, woolMaterial, new Vector3(-0.06f, 0.56f, -0.03f), Vector3.one * 0.18f);
            Part(m, PrimitiveType.Sphere, woolMaterial, new Vector3(0.09f, 0.55f, -0.05f), Vector3.one * 0.16f);
        }

        void BuildKnowledge(Transform m)
        {
            // Two crossed rhombi form the main star, then two thinner lighter ones at ±45° and a
            // flattened sphere sit 0.02–0.03 toward the camera so they stay in front of it.
            var face = FacingCamera(m);
            var gem = Colored(new Color(1f, 0.80f, 0.30f));
            var shine = Colored(new Color(1f, 0.93f, 0.62f));
            Diamond(face, gem, new Vector3(0f, 0f, 0f), 0.20f, 0.62f, 0f);
            Diamond(face, gem, new Vector3(0f, 0f, 0f), 0.20f, 0.46f, 90f);
            Diamond(face, shine, new Vector3(0f, 0f, -0.02f), 0.08f, 0.30f, 45f);
            Diamond(face, shine, new Vector3(0f, 0f, -0.02f), 0.08f, 0.30f, -45f);
            Part(face, PrimitiveType.Sphere, shine, new Vector3(0f, 0f, -0.03f), new Vector3(0.12f, 0.12f, 0.04f));
        }

        void BuildKnowledgeTree(Transform m)
        {
            // Trunk and leaf ball with five gold spheres; the front three sit near z −0.2, close
            // to the camera-side surface of the foliage.
            Part(m, PrimitiveType.Cylinder, _theme.TreeTrunk, new Vector3(0f, 0.22f, 0f),
                new Vector3(0.10f, 0.18f, 0.10f));
            Part(m, PrimitiveType.Sphere, _theme.TreeLeaves, new Vector3(0f, 0.5f, 0f),
                new Vector3(0.50f, 0.42f, 0.42f));
            var gold = Colored(new Color(1f, 0.82f, 0.30f));
            Part(m, PrimitiveType.Sphere, gold, new Vector3(-0.15f, 0.56f, -0.2f), Vector3.one * 0.08f);
            Part(m, PrimitiveType.Sphere, gold, new Vector3(0.12f, 0.62f, -0.2f), Vector3.one * 0.07f);
            Part(m, PrimitiveType.Sphere, gold, new Vector3(0.02f, 0.44f, -0.22f), Vector3.one * 0.06f);
            Part(m, PrimitiveType.Sphere, gold, new Vector3(0.27f, 0.36f, -0.05f), Vector3.one * 0.05f);
            Part(m, PrimitiveType.Sphere, gold, new Vector3(-0.27f, 0.74f, -0.05f), Vector3.one * 0.05f);
        }

        static void Diamond(Transform face, Material material, Vector3 position, float width, float length, float angle)
        {
            // A cube scaled 0.7071 and turned 45° has a diagonal of 0.7071 × √2 ≈ 1, so inside a
            // branch scaled by width and length it becomes a rhombus exactly width wide and length
            // tall, rotated by angle.
            var branch = new GameObject("Branche").transform;
            branch.SetParent(face, false);
            branch.localPosition = position;
            branch.localRotation = Quaternion.Euler(0f, 0f, angle);
            branch.localScale = new Vector3(width, length, 0.04f);
            Part(branch, PrimitiveType.Cube, material, Vector3.zero,
                Vector3.one * 0.7071f, Quaternion.Euler(0f, 0f, 45f));
        }

        void BuildStoneAxe(Transform m)
        {
            var wood = _theme.TreeTrunk;
            var head = _theme.Stone;
            const float angle = -30f;
            // Handle, stone head and binding all share the −30° roll, so the axe leans as one
            // piece.
            Part(m, PrimitiveType.Cylinder, wood, new Vector3(0f, 0.40f, 0f), new Vector3(0.05f, 0.28f, 0.05f), Quaternion.Euler(0f, 0f, angle));
            Part(m, PrimitiveType.Cube, head, new Vector3(0.10f, 0.60f, 0f), new Vector3(0.22f, 0.14f, 0.08f), Quaternion.Euler(0f, 0f, angle));
            Part(m, PrimitiveType.Cube, Colored(new Color(0.55f, 0.4f, 0.25f)), new Vector3(0.09f, 0.57f, 0f), new Vector3(0.08f, 0.17f, 0.10f), Quaternion.Euler(0f, 0f, angle));
        }

        void BuildTalesBook(Transform m)
        {
            var cover = Colored(new Color(0.55f, 0.3f, 0.2f));
            var page = Colored(new Color(0.98f, 0.94f, 0.82f));
            // Two covers and two slightly smaller page slabs tilted ±14° into a V, with a gold
            // sphere floating above.
            Part(m, PrimitiveType.Cube, cover, new Vector3(-0.14f, 0.32f, 0f), new Vector3(0.30f, 0.03f, 0.40f), Quaternion.Euler(0f, 0f, -14f));
            Part(m, PrimitiveType.Cube, cover, new Vector3(0.14f, 0.32f, 0f), new Vector3(0.30f, 0.03f, 0.40f), Quaternion.Euler(0f, 0f, 14f));
            Part(m, PrimitiveType.Cube, page, new Vector3(-0.13f, 0.35f, 0f), new Vector3(0.27f, 0.03f, 0.36f), Quaternion.Euler(0f, 0f, -14f));
            Part(m, PrimitiveType.Cube, page, new Vector3(0.13f, 0.35f, 0f), new Vector3(0.27f, 0.03f, 0.36f), Quaternion.Euler(0f, 0f, 14f));
            Part(m, PrimitiveType.Sphere, Colored(new Color(1f, 0.82f, 0.35f)), new Vector3(0f, 0.60f, 0f), Vector3.one * 0.10f);
        }

        void BuildClay(Transform m)
        {
            // Takes both colours from SimpleBuildingModels constants, the wet lump sitting on top
            // of the main one.
            var red = Colored(SimpleBuildingModels.Clay);
            Part(m, PrimitiveType.Sphere, red, new Vector3(-0.04f, 0.34f, 0f), new Vector3(0.42f, 0.26f, 0.34f));
            Part(m, PrimitiveType.Sphere, Colored(SimpleBuildingModels.WetClay), new Vector3(0.08f, 0.50f, -0.02f), new Vector3(0.24f, 0.16f, 0.20f));
        }

        void BuildFlax(Transform m)
        {
            var leaf = Colored(new Color(0.36f, 0.60f, 0.32f));
            var flower = Colored(new Color(0.45f, 0.6f, 0.95f));
            // Three stalks, i = −1, 0 and 1, each rotated about its own base point so it leans
            // outward; e.g. for i = 1 the −12° lean moves the stalk centre from (0.03, 0.34) to
            // about (0.076, 0.335).
            for (int i = -1; i <= 1; i++)
            {
                var lean = Quaternion.Euler(0f, 0f, -i * 12f);
                var baseAt = new Vector3(i * 0.03f, 0.12f, 0f);
                Part(m, PrimitiveType.Cube, leaf, baseAt + lean * new Vector3(0f, 0.22f, 0f), new Vector3(0.035f, 0.44f, 0.035f), lean);
                Part(m, PrimitiveType.Sphere, flower, baseAt + lean * new Vector3(0f, 0.46f, 0f), new Vector3(0.12f, 0.06f, 0.12f), lean);
            }
            // A flat tie band across the stalks at height 0.30.
            Part(m, PrimitiveType.Cube, Colored(new Color(0.85f, 0.75f, 0.55f)), new Vector3(0f, 0.30f, 0f), new Vector3(0.14f, 0.04f, 0.08f));
        }

        void BuildRope(Transform m)
        {
            var rope = Colored(new Color(0.82f, 0.68f, 0.42f));
            var darker = Colored(new Color(0.66f, 0.52f, 0.3f));
            // Three stacked coils, each 0.03 narrower than the one below, the middle one darker;
            // e.g. the top coil is 0.40 wide at height 0.38.
            for (int i = 0; i < 3; i++)
                Part(m, PrimitiveType.Cylinder, i == 1 ? darker : rope,
                    new Vector3(0f, 0.22f + i * 0.08f, 0f), new Vector3(0.46f - i * 0.03f, 0.04f, 0.46f - i * 0.03f));
            // A dark core disc through the coils and a short loose end hanging at the side.
            Part(m, PrimitiveType.Cylinder, Colored(new Color(0.42f, 0.30f, 0.16f)),
                new Vector3(0f, 0.33f, 0f), new Vector3(0.20f, 0.06f, 0.20f));
            Part(m, PrimitiveType.Cube, rope, new Vector3(0.22f, 0.17f, -0.1f), new Vector3(0.05f, 0.18f, 0.05f), Quaternion.Euler(0f, 0f, 25f));
        }

        void BuildWheat(Transform m)
        {
            var stem = Colored(new Color(0.93f, 0.76f, 0.3f));
            var ear = Colored(new Color(0.86f, 0.6f, 0.2f));
            for (int i = -1; i <= 1; i++)
            {
                // Same layout as the flax, with a steeper 14° lean and elongated ears at the tips
                // instead of flat flowers.
                var lean = Quaternion.Euler(0f, 0f, -i * 14f);
                var baseAt = new Vector3(i * 0.03f, 0.12f, 0f);
                Part(m, PrimitiveType.Cube, stem, baseAt + lean * new Vector3(0f, 0.22f, 0f), new Vector3(0.04f, 0.44f, 0.04f), lean);
                Part(m, PrimitiveType.Sphere, ear, baseAt + lean * new Vector3(0f, 0.50f, 0f), new Vector3(0.09f, 0.20f, 0.09f), lean);
            }
            Part(m, PrimitiveType.Cube, Colored(new Color(0.55f, 0.38f, 0.22f)), new Vector3(0f, 0.30f, 0f), new Vector3(0.14f, 0.04f, 0.08f));
        }

        void BuildFlour(Transform m)
        {
            var sack = Colored(new Color(0.88f, 0.82f, 0.68f));
            // A sack ellipsoid with a tied neck on top and a small flat flour heap beside it.
            Part(m, PrimitiveType.Sphere, sack, new Vector3(0f, 0.34f, 0f), new Vector3(0.40f, 0.42f, 0.36f));
            Part(m, PrimitiveType.Cylinder, sack, new Vector3(0f, 0.58f, 0f), new Vector3(0.12f, 0.05f, 0.12f));
            Part(m, PrimitiveType.Sphere, Colored(new Color(0.98f, 0.97f, 0.94f)), new Vector3(0.18f, 0.16f, -0.12f), new Vector3(0.18f, 0.06f, 0.14f));
        }

        void BuildBread(Transform m)
        {
            // A loaf ellipsoid with two pale score marks on its top, both yawed 30°.
            Part(m, PrimitiveType.Sphere, Colored(new Color(0.78f, 0.5f, 0.22f)), new Vector3(0f, 0.32f, 0f), new Vector3(0.50f, 0.26f, 0.32f));
            var score = Colored(new Color(0.95f, 0.8f, 0.52f));
            Part(m, PrimitiveType.Cube, score, new Vector3(-0.08f, 0.44f, -0.02f), new Vector3(0.04f, 0.02f, 0.20f), Quaternion.Euler(0f, 30f, 0f));
            Part(m, PrimitiveType.Cube, score, new Vector3(0.08f, 0.44f, -0.02f), new Vector3(0.04f, 0.02f, 0.20f), Quaternion.Euler(0f, 30f, 0f));
        }

        void BuildSand(Transform m)
        {
            // A heap of sand with a smaller wet patch on top, both coloured from
            // SimpleBuildingModels constants.
            Part(m, PrimitiveType.Sphere, Colored(SimpleBuildingModels.Sand), new Vector3(0f, 0.30f, 0f), new Vector3(0.50f, 0.24f, 0.42f));
            Part(m, PrimitiveType.Sphere, Colored(SimpleBuildingModels.WetSand), new Vector3(0.10f, 0.42f, -0.04f), new Vector3(0.20f, 0.10f, 0.18f));
        }

        void BuildGlass(Transform m)
        {
            var glassMat = Colored(new Color(0.55f, 0.8f, 0.82f));
            // A pale pane behind a cylindrical jar with a narrow neck on top.
            Part(m, PrimitiveType.Cube, Colored(new Color(0.7f, 0.88f, 0.9f)), new Vector3(-0.12f, 0.40f, 0.06f),
                new Vector3(0.30f, 0.36f, 0.03f), Quaternion.Euler(0f, 20f, 0f));
            Part(m, PrimitiveType.Cylinder, glassMat, new Vector3(0.10f, 0.33f, -0.04f), new Vector3(0.20f, 0.14f, 0.20f));
            Part(m, PrimitiveType.Cylinder, glassMat, new Vector3(0.10f, 0.53f, -0.04f), new Vector3(0.08f, 0.08f, 0.08f));
        }

        void BuildPottery(Transform m)
        {
            var clayMat = Colored(SimpleBuildingModels.Terracotta);
            // A round pot with a neck cylinder and a thin decorative band just wider than the
            // body.
            Part(m, PrimitiveType.Sphere, clayMat, new Vector3(0f, 0.38f, 0f), new Vector3(0.38f, 0.40f, 0.38f));
            Part(m, PrimitiveType.Cylinder, clayMat, new Vector3(0f, 0.62f, 0f), new Vector3(0.18f, 0.06f, 0.18f));
            Part(m, PrimitiveType.Cylinder, Colored(new Color(0.95f, 0.85f, 0.65f)), new Vector3(0f, 0.42f, 0f), new Vector3(0.39f, 0.02f, 0.39f));
        }

        void BuildSmokedMeat(Transform m)
        {
            // Same meat-and-bone layout as BuildMeat, lowered by 0.06 and darker, with two grey
            // smoke puffs above.
            var meat = Colored(new Color(0.45f, 0.24f, 0.14f));
            Part(m, PrimitiveType.Sphere, meat, new Vector3(-0.04f, 0.36f, 0f), new Vector3(0.38f, 0.28f, 0.28f), Quaternion.Euler(0f, 0f, 20f));
            Part(m, PrimitiveType.Cylinder, _theme.MushroomStem, new Vector3(0.17f, 0.27f, 0f), new Vector3(0.07f, 0.10f, 0.07f), Quaternion.Euler(0f, 0f, 55f));
            var smoke = Colored(new Color(0.85f, 0.85f, 0.85f));
            Part(m, PrimitiveType.Sphere, smoke, new Vector3(-0.08f, 0.60f, 0f), Vector3.one * 0.12f);
            Part(m, PrimitiveType.Sphere, smoke, new Vector3(0.02f, 0.68f, 0f), Vector3.one * 0.09f);
        }

        void BuildOre(Transform m)
        {
            // A tilted ore cube with copper and tin spheres on its camera side at z around −0.17.
            Part(m, PrimitiveType.Cube, Colored(SimpleBuildingModels.Ore), new Vector3(0f, 0.40f, 0f),
                new Vector3(0.36f, 0.30f, 0.30f), Quaternion.Euler(10f, 30f, 8f));
            Part(m, PrimitiveType.Sphere, Colored(SimpleBuildingModels.Copper), new Vector3(-0.08f, 0.45f, -0.18f), Vector3.one * 0.09f);
            Part(m, PrimitiveType.Sphere, Colored(SimpleBuildingModels.Copper), new Vector3(0.10f, 0.34f, -0.17f), Vector3.one * 0.07f);
            Part(m, PrimitiveType.Sphere, Colored(SimpleBuildingModels.Tin), new Vector3(0.04f, 0.53f, -0.15f), Vector3.one * 0.07f);
        }

        void BuildBronze(Transform m)
        {
            var bar = Colored(SimpleBuildingModels.Bronze);
            // Two bronze bars stacked with opposite yaws.
            Part(m, PrimitiveType.Cube, bar, new Vector3(0f, 0.33f, 0f), new Vector3(0.44f, 0.12f, 0.20f), Quaternion.Euler(0f, 15f, 0f));
            Part(m, PrimitiveType.Cube, bar, new Vector3(0.02f, 0.46f, 0f), new Vector3(0.36f, 0.12f, 0.18f), Quaternion.Euler(0f, -12f, 0f));
        }

        void BuildBricks(Transform m)
        {
            var brick = Colored(new Color(0.72f, 0.3f, 0.2f));
            // Two bricks side by side and a third laid across the joint, all sharing one size.
            var unit = new Vector3(0.30f, 0.12f, 0.15f);
            Part(m, PrimitiveType.Cube, brick, new Vector3(-0.16f, 0.27f, 0f), unit);
            Part(m, PrimitiveType.Cube, brick, new Vector3(0.16f, 0.27f, 0f), unit);
            Part(m, PrimitiveType.Cube, brick, new Vector3(0f, 0.40f, 0f), unit, Quaternion.Euler(0f, 8f, 0f));
        }

        void BuildBronzeTools(Transform m)
        {
            var handle = Colored(new Color(0.55f, 0.38f, 0.22f));
            var metal = Colored(new Color(0.82f, 0.56f, 0.26f));
            // Two tools: one lying flat at 35° yaw with its metal blade, one standing at −35° roll
            // with its head at the top.
            Part(m, PrimitiveType.Cube, handle, new Vector3(0.05f, 0.25f, 0.05f),
                new Vector3(0.07f, 0.07f, 0.55f), Quaternion.Euler(0f, 35f, 0f));
            Part(m, PrimitiveType.Cube, metal, new Vector3(0.17f, 0.25f, 0.20f),
                new Vector3(0.30f, 0.06f, 0.06f), Quaternion.Euler(0f, 35f, 0f));
            const float angle = -35f;
            Part(m, PrimitiveType.Cube, handle, new Vector3(-0.05f, 0.33f, 0f),
                new Vector3(0.08f, 0.50f, 0.08f), Quaternion.Euler(0f, 0f, angle));
            Part(m, PrimitiveType.Cube, metal, new Vector3(-0.17f, 0.53f, 0f),
                new Vector3(0.24f, 0.11f, 0.10f), Quaternion.Euler(0f, 0f, angle));
        }

        void BuildCharcoal(Transform m)
        {
            var black = Colored(new Color(0.16f, 0.15f, 0.15f));
            var dark = Colored(new Color(0.3f, 0.29f, 0.28f));
            // Three tilted lumps alternating two dark shades so their edges stay readable.
            Part(m, PrimitiveType.Cube, black, new Vector3(-0.15f, 0.28f, 0f), new Vector3(0.26f, 0.16f, 0.20f), Quaternion.Euler(8f, 25f, 6f));
            Part(m, PrimitiveType.Cube, dark, new Vector3(0.15f, 0.27f, 0.02f), new Vector3(0.22f, 0.14f, 0.18f), Quaternion.Euler(-6f, -20f, 10f));
            Part(m, PrimitiveType.Cube, black, new Vector3(0f, 0.42f, 0f), new Vector3(0.24f, 0.15f, 0.18f), Quaternion.Euler(12f, 40f, -8f));
        }

        void BuildCloth(Transform m)
        {
            Part(m, PrimitiveType.Cube, Colored(SimpleBuildingModels.Banner), new Vector3(0f, 0.33f, 0f), new Vector3(0.46f, 0.10f, 0.30f), Quaternion.Euler(0f, 12f, 0f));
            Part(m, PrimitiveType.Cube, Colored(new Color(0.96f, 0.9f, 0.78f)), new Vector3(0.02f, 0.44f, 0f), new Vector3(0.40f, 0.10f, 0.28f), Quaternion.Euler(0f, -10f, 0f));
            // A thin stripe at z −0.141, just in front of the upper cloth whose front face is at
            // 0.28 / 2 = 0.14.
            Part(m, PrimitiveType.Cube, Colored(new Color(0.85f, 0.45f, 0.4f)), new Vector3(0.02f, 0.44f, -0.141f), new Vector3(0.40f, 0.025f, 0.01f), Quaternion.Euler(0f, -10f, 0f));
        }

        void BuildSimpleBuilding(Transform m, string buildingId)
        {
            // The fallback model is built under an inner root so its rotation and scale can change
            // without touching m; it is normalised to a largest side of 0.62 and centred 0.42
            // above m, the same framing as BuildBuilding.
            var building = new GameObject("Bâtiment").transform;
            building.SetParent(m, false);
            // Colored is passed as the material factory, so fallback buildings share this
            // instance's colour cache.
            SimpleBuildingModels.Build(buildingId, building, _theme, Colored, 1f, 1f);
            building.localRotation = Quaternion.Euler(0f, 215f, 0f);
            var bounds = WorldBounds(building);
            building.localScale *= 0.62f / Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
            bounds = WorldBounds(building);
            building.position += m.position + new Vector3(0f, 0.42f, 0f) - bounds.center;
        }

        static Transform FacingCamera(Transform m)
        {
            // Creates a plane root at the framing height 0.42, pitched by the camera's 18°, so
            // geometry laid out in its local x/y faces the lens and its negative z points toward
            // it.
            var face = new GameObject("Face caméra").transform;
            face.SetParent(m, false);
            face.localPosition = new Vector3(0f, 0.42f, 0f);
            face.localRotation = Quaternion.Euler(18f, 0f, 0f);
            return face;
        }

        void BuildPathTool(Transform m)
        {
            var face = FacingCamera(m);
            var flat = Quaternion.Euler(90f, 0f, 0f);
            var dirt = Colored(new Color(0.74f, 0.55f, 0.34f));
            Part(face, PrimitiveType.Cylinder, _theme.Grass, new Vector3(0f, 0f, 0.02f), new Vector3(0.66f, 0.01f, 0.66f), flat);
            // Fourteen dirt discs along t = i / 13 from 0 to 1 trace one narrowing S-curve, rising
            // from −0.29 to 0.22 while shrinking from radius 0.20 to 0.06; e.g. i = 3 gives t ≈
            // 0.23 and x ≈ 0.11 × 0.99 × 0.91 ≈ 0.099.
            for (int i = 0; i < 14; i++)
            {
                float t = i / 13f;
                float x = 0.11f * Mathf.Sin(t * Mathf.PI * 2f) * (1f - 0.4f * t);
                float y = Mathf.Lerp(-0.29f, 0.22f, t);
                float radius = Mathf.Lerp(0.20f, 0.06f, t);
                Part(face, PrimitiveType.Cylinder, dirt, new Vector3(x, y, -0.005f),
                    new Vector3(radius, 0.01f, radius * 0.7f), flat);
            }
            // A small tree on each side of the path, set just in front of the grass disc.
            Part(face, PrimitiveType.Cube, _theme.TreeTrunk, new Vector3(-0.21f, 0.02f, -0.02f), new Vector3(0.03f, 0.08f, 0.02f));
            Part(face, PrimitiveType.Sphere, _theme.TreeLeaves, new Vector3(-0.21f, 0.10f, -0.03f), new Vector3(0.14f, 0.14f, 0.04f));
            Part(face, PrimitiveType.Cube, _theme.TreeTrunk, new Vector3(0.22f, -0.10f, -0.02f), new Vector3(0.03f, 0.08f, 0.02f));
            Part(face, PrimitiveType.Sphere, _theme.TreeLeaves, new Vector3(0.22f, -0.02f, -0.03f), new Vector3(0.14f, 0.14f, 0.04f));
        }

        void BuildBulldozer(Transform m)
        {
            var yellow = Colored(new Color(0.99f, 0.78f, 0.20f));
            var orange = Colored(new Color(0.9f, 0.55f, 0.12f));
            var black = Colored(new Color(0.25f, 0.23f, 0.22f));
            var steel = Colored(new Color(0.70f, 0.72f, 0.74f));
            var glass = Colored(new Color(0.62f, 0.86f, 0.96f));
            var lamp = Colored(new Color(1f, 0.5f, 0.15f));
            // Built under an extra root on the camera-facing plane and yawed 30°; in its local
            // axes x runs toward the blade and z across the two tracks.
            var model = new GameObject("Bulldozer").transform;
            model.SetParent(FacingCamera(m), false);
            model.localPosition = new Vector3(-0.02f, 0f, 0f);
            model.localRotation = Quaternion.Euler(0f, 30f, 0f);
            var flat = Quaternion.Euler(90f, 0f, 0f);
            var sideways = Quaternion.Euler(0f, 0f, 90f);
            // Chenilles et galets.
            Part(model, PrimitiveType.Capsule, black, new Vector3(-0.04f, -0.17f, 0.12f), new Vector3(0.13f, 0.24f, 0.10f), sideways);
            Part(model, PrimitiveType.Capsule, black, new Vector3(-0.04f, -0.17f, -0.12f), new Vector3(0.13f, 0.24f, 0.10f), sideways);
            Part(model, PrimitiveType.Cylinder, steel, new Vector3(-0.20f, -0.17f, -0.175f), new Vector3(0.10f, 0.01f, 0.10f), flat);
            Part(model, PrimitiveType.Cylinder, steel, new Vector3(0.12f, -0.17f, -0.175f), new Vector3(0.10f, 0.01f, 0.10f), flat);
            Part(model, PrimitiveType.Cylinder, steel, new Vector3(-0.08f, -0.19f, -0.175f), new Vector3(0.06f, 0.01f, 0.06f), flat);
            Part(model, PrimitiveType.Cylinder, steel, new Vector3(0.02f, -0.19f, -0.175f), new Vector3(0.06f, 0.01f, 0.06f), flat);
            // Châssis et capot.
            Part(model, PrimitiveType.Cube, yellow, new Vector3(-0.06f, -0.04f, 0f), new Vector3(0.36f, 0.10f, 0.26f));
            Part(model, PrimitiveType.Cube, orange, new Vector3(-0.06f, -0.085f, 0f), new Vector3(0.362f, 0.02f, 0.262f));
            Part(model, PrimitiveType.Cube, yellow, new Vector3(0.06f, 0.04f, 0f), new Vector3(0.18f, 0.10f, 0.20f));
            Part(model, PrimitiveType.Cube, black, new Vector3(0.151f, 0.04f, 0f), new Vector3(0.01f, 0.06f, 0.14f));
            Part(model, PrimitiveType.Cylinder, black, new Vector3(0.08f, 0.12f, 0.05f), new Vector3(0.025f, 0.05f, 0.025f));
            // Cabine vitrée et gyrophare ambré.
            Part(model, PrimitiveType.Cube, yellow, new Vector3(-0.14f, 0.10f, 0f), new Vector3(0.16f, 0.18f, 0.20f));
            Part(model, PrimitiveType.Cube, glass, new Vector3(-0.059f, 0.12f, 0f), new Vector3(0.01f, 0.10f, 0.15f));
            Part(model, PrimitiveType.Cube, glass, new Vector3(-0.14f, 0.12f, -0.101f), new Vector3(0.12f, 0.10f, 0.01f));
            Part(model, PrimitiveType.Cube, black, new Vector3(-0.14f, 0.20f, 0f), new Vector3(0.20f, 0.025f, 0.24f));
            Part(model, PrimitiveType.Sphere, lamp, new Vector3(-0.14f, 0.225f, 0f), Vector3.one * 0.045f);
            // Bras incliné porteur de la lame.
            Part(model, PrimitiveType.Cube, steel, new Vector3(0.17f, -0.10f, 0.115f), new Vector3(0.16f, 0.03f, 0.03f), Quaternion.Euler(0f, 0f, -10f));
            Part(model, PrimitiveType.Cube, steel, new Vector3(0.17f, -0.10f, -0.115f), new Vector3(0.16f, 0.03f, 0.03f), Quaternion.Euler(0f, 0f, -10f));
            Part(model, PrimitiveType.Cube, steel, new Vector3(0.28f, -0.17f, 0f), new Vector3(0.04f, 0.08f, 0.36f), Quaternion.Euler(0f, 0f, 20f));
            Part(model, PrimitiveType.Cube, steel, new Vector3(0.262f, -0.10f, 0f), new Vector3(0.04f, 0.08f, 0.36f));
            Part(model, PrimitiveType.Cube, steel, new Vector3(0.275f, -0.03f, 0f), new Vector3(0.04f, 0.08f, 0.36f), Quaternion.Euler(0f, 0f, -20f));
            Part(model, PrimitiveType.Cube, black, new Vector3(0.297f, -0.212f, 0f), new Vector3(0.03f, 0.02f, 0.362f));
        }

        /// <summary>
        /// Per-instance cache keyed by exact colour value, so every call with the same RGBA reuses
        /// one material for all icons this instance renders.
        /// </summary>
        readonly Dictionary<Color, Material> _colored = new Dictionary<Color, Material>();

        Material Colored(Color color)
        {
            // Copies the theme's Workplace material and overrides only its base colour; the name
            // carries the hex colour, e.g. pure red gives "Icône FF0000".
            if (!_colored.TryGetValue(color, out var material))
            {
                material = new Material(_theme.Workplace) { name = "Icône " + ColorUtility.ToHtmlStringRGB(color) };
                material.SetColor(BaseColor, color);
                _colored.Add(color, material);
            }
            return material;
        }

        void BuildMimoPair(Transform m)
        {
            // Without an imported Mimo model the pair falls back to the single primitive face.
            if (_theme.MimoModel == null)
            {
                BuildMimoFace(m);
                return;
            }
            // The male-hat Mimo is drawn at 0.8 scale, 0.30 farther from the camera and 0.17 to
            // the right of the full-size front figure, so it shows behind and beside it.
            BuildMimoHead(m, _theme.MimoHatMale.GetColor(BaseColor), PairSkin, PairClothes, new Vector3(0.10f, 0f, 0.30f), 0.80f);
            BuildMimoHead(m, _theme.MimoHatFemale.GetColor(BaseColor), FaceSkin, FaceClothes, new Vector3(-0.07f, 0f, 0f), 1.00f);
        }

        /// <summary>Face fixe : le gabarit féminin, comme depuis l'origine de l'icône.</summary>
        void BuildMimoFaceWithHat(Transform m, Color hat)
        {
            // The fallback ignores the requested colour: without a model BuildMimoFace uses the
            // theme's female hat material.
            if (_theme.MimoModel == null)
            {
                BuildMimoFace(m);
                return;
            }
            BuildMimoHead(m, hat, FaceSkin, FaceClothes, Vector3.zero, 1.00f);
        }

        void BuildMimoFace(Transform m)
        {
            // With a model this uses the theme's female hat colour; without one it builds a
            // primitive figure: a body sphere, two small side ellipsoids, a tilted capsule hat and
            // two small dark spheres on the camera side.
            if (_theme.MimoModel != null)
            {
                BuildMimoHead(m, _theme.MimoHatFemale.GetColor(BaseColor), FaceSkin, FaceClothes, Vector3.zero, 1.00f);
                return;
            }
            Part(m, PrimitiveType.Sphere, _theme.MimoBody, new Vector3(0f, 0.38f, 0f), new Vector3(0.42f, 0.38f, 0.40f));
            Part(m, PrimitiveType.Sphere, _theme.MimoBody, new Vector3(0.22f, 0.45f, 0f), new Vector3(0.14f, 0.08f, 0.07f), Quaternion.Euler(0f, 0f, 30f));
            Part(m, PrimitiveType.Sphere, _theme.MimoBody, new Vector3(-0.22f, 0.45f, 0f), new Vector3(0.14f, 0.08f, 0.07f), Quaternion.Euler(0f, 0f, -30f));
            Part(m, PrimitiveType.Capsule, _theme.MimoHatFemale, new Vector3(0f, 0.62f, 0.02f), new Vector3(0.20f, 0.18f, 0.20f), Quaternion.Euler(-15f, 0f, 0f));
            Part(m, PrimitiveType.Sphere, _theme.TreeTrunk, new Vector3(-0.08f, 0.40f, -0.19f), Vector3.one * 0.05f);
            Part(m, PrimitiveType.Sphere, _theme.TreeTrunk, new Vector3(0.08f, 0.40f, -0.19f), Vector3.one * 0.05f);
        }

        /// <summary>Modèle de Mimo : la coiffe prend la couleur de chapeau demandée.</summary>
        /// <param name="hat">Chapeau sous forme de couleur pleine.</param>
        /// <param name="offset">Décalage depuis le centre de la zone photographiée.</param>
        /// <param name="scale">Taille relative ; 1 = le gabarit féminin visé par l'icône d'origine.</param>
        void BuildMimoHead(Transform m, Color hat, Color skin, Color clothes, Vector3 offset, float scale)
        {
            // The model is instantiated under m and turned 180° about the vertical axis on top of
            // its own rotation.
            var model = Object.Instantiate(_theme.MimoModel, m, false).transform;
            model.rotation = Quaternion.Euler(0f, 180f, 0f) * model.localRotation;
            // One property block is reused for every slot and cleared each time, so colours only
            // override _BaseColor on this renderer and never modify the shared materials.
            var block = new MaterialPropertyBlock();
            foreach (var renderer in model.GetComponentsInChildren<Renderer>())
            {
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                var mesh = renderer as SkinnedMeshRenderer;
                // Off-screen updating makes the skinned renderer's bounds follow the posed mesh,
                // which WorldBounds reads below.
                if (mesh != null)
                    mesh.updateWhenOffscreen = true;
                var materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    var name = materials[i] != null ? materials[i].name : string.Empty;
                    Color color;
                    // Slots are matched by name in the order Skin, Clothes, Hat; a name containing
                    // none of them keeps its material untouched.
                    if (name.Contains("Skin"))
                        color = skin;
                    else if (name.Contains("Clothes"))
                        color = clothes;
                    else if (name.Contains("Hat"))
                        color = hat;
                    else
                        continue;
                    block.Clear();
                    block.SetColor(BaseColor, color);
                    renderer.SetPropertyBlock(block, i);
                }
            }
            var bounds = WorldBounds(model);
            // Scales the model so its height equals scale × 0.85, e.g. 0.68 at scale 0.8; the
            // 0.001 floor avoids dividing by zero for a flat model.
            model.localScale *= scale * MimoIconHeight / Mathf.Max(0.001f, bounds.size.y);
            bounds = WorldBounds(model);
            // Aligns the top centre of the bounds with the target point: offset plus MimoIconTop
            // lowered for smaller scales, so the top of each figure sits at a fixed height
            // whatever the model's own size.
            model.position += m.position + offset
                + new Vector3(0f, MimoIconTop - (1f - scale) * 0.12f, 0f)
                - new Vector3(bounds.center.x, bounds.max.y, bounds.center.z);
        }

        static void BuildBuilding(Transform m, GameObject prefab)
        {
            var model = Object.Instantiate(prefab, m, false).transform;
            // Same framing as BuildSimpleBuilding for an imported prefab: 215° yaw over its own
            // rotation, shadows off, largest side scaled to 0.62 and bounds centred 0.42 above m.
            model.rotation = Quaternion.Euler(0f, 215f, 0f) * model.localRotation;
            foreach (var renderer in model.GetComponentsInChildren<Renderer>())
                renderer.shadowCastingMode = ShadowCastingMode.Off;
            var bounds = WorldBounds(model);
            model.localScale *= 0.62f / Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
            bounds = WorldBounds(model);
            model.position += m.position + new Vector3(0f, 0.42f, 0f) - bounds.center;
        }

        static Bounds WorldBounds(Transform model)
        {
            // Expects at least one Renderer under model, since the bounds start from the first one
            // and grow to enclose the rest in world space.
            var renderers = model.GetComponentsInChildren<Renderer>();
            var bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
                bounds.Encapsulate(renderers[i].bounds);
            return bounds;
        }

        static void Part(Transform parent, PrimitiveType type, Material material, Vector3 position, Vector3 scale,
            Quaternion? rotation = null)
        {
            // Thin wrapper over PrimitiveMeshes.Spawn that passes every argument through,
            // including a null rotation.
            PrimitiveMeshes.Spawn(parent, type, material, position, scale, rotation);
        }

        static void SetLayer(Transform root, int layer)
        {
            // Walks the hierarchy depth-first, because the camera and light masks test each
            // object's own layer and children do not inherit their parent's.
            root.gameObject.layer = layer;
            for (int i = 0; i < root.childCount; i++)
                SetLayer(root.GetChild(i), layer);
        }
    }
}

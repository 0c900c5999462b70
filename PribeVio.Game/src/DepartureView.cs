/*
 * Turns a departure event from the simulation into a short scene that exists only in the
 * rendering. Each departing mimo is detached from the village view and given a bundle on a stick.
 * It then walks straight away from the village centre until it has covered a set distance or hits
 * the map edge or void, shrinks away, and is destroyed. OnEvent filters events and calls Begin,
 * which calls Leave for the subject and, for hunger departures, for each household member. Update
 * advances every Leaver each frame, LateUpdate can steer the camera after the first one, and OnGUI
 * draws cursing bubbles and a banner. Initialize must run first, since it supplies the game, the
 * mimo view and the bundle materials.
 */
using System.Collections.Generic;
using PribeVio.Simulation;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.World;
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>
    /// Un mimo qui renonce : il prend son baluchon et s'en va droit devant lui (il traverse la
    /// prairie et quitte la carte). On nous le fait suivre une seconde avant qu'il ne disparaisse
    /// à l'horizon, et il grommelle un peu.
    /// </summary>
    public sealed class DepartureView : MonoBehaviour
    {
        /// <summary>
        /// World units per second of unfrozen frame time. Both Walked and the position advance by
        /// this times dt, so covering WalkDistance takes 12 / 0.9 ≈ 13.3 seconds.
        /// </summary>
        private const float WalkSpeed = 0.9f;
        /// <summary>
        /// Animator walk value handed to MimoView.Walk; Update passes 0 instead while the game is
        /// frozen.
        /// </summary>
        private const float Pace = 2f; // amble
        /// <summary>
        /// Once Walked reaches this, the leaver stops moving and starts fading. Staggered household
        /// members start with a negative Walked, so they walk the same distance but later.
        /// </summary>
        private const float WalkDistance = 12f; // puis il se fond dans l'herbe
        /// <summary>
        /// Fade grows by dt / FadeSeconds, so shrinking from full size to nothing takes 1.2 seconds
        /// of unfrozen time.
        /// </summary>
        private const float FadeSeconds = 1.2f;
        private const float BannerExtraSeconds = 3f;

        /// <summary>
        /// Upper bound in GUI units. DrawBanner shrinks it to Width - 32 on narrow screens.
        /// </summary>
        private const float BannerWidth = 540f;

        // Les « Grawlix » : les jurons d'un mimo qui s'en va, façon BD. Un pâté de symboles
        // au-dessus de sa tête (#$%&@!?*) qui change sans arrêt.
        private const float GrawlixSeconds = 0.35f;

        /// <summary>
        /// Camera distance that LateUpdate eases toward while following.
        /// </summary>
        private const float FollowDistance = 12f;
        /// <summary>
        /// Pool for NewGrawlix; the last of the four drawn characters is always overwritten with
        /// '!'.
        /// </summary>
        private const string Symbols = "#$%&@!*?";

        /// <summary>
        /// Every leaver still walking or fading. Update walks it backwards so it can remove entries
        /// in place.
        /// </summary>
        private readonly List<Leaver> _leavers = new List<Leaver>();
        /// <summary>
        /// Scratch list refilled by Begin; it is cleared on each event so one household never
        /// carries over into the next.
        /// </summary>
        private readonly List<int> _household = new List<int>();

        private GameBootstrap _game;
        /// <summary>
        /// View that Leave takes walkers from with TryDetach, and that Begin reads households from.
        /// </summary>
        private MimoView _evtador;
        /// <summary>
        /// Built once in Initialize and shared by every bundle.
        /// </summary>
        private Material _cloth;
        private Material _knot;

        /// <summary>
        /// Banner text and its end time in unscaled seconds; a null title means no banner has been
        /// started yet.
        /// </summary>
        private string _title;
        private string _reason;
        private float _bannerUntil;
        /// <summary>
        /// Leaver that the banner button follows; null when the subject could not be detached.
        /// </summary>
        private Leaver _first;
        private bool _follow;
        /// <summary>
        /// Camera target as this component last left it. A different value later means the player
        /// moved the camera.
        /// </summary>
        private Vector3 _lastCameraTarget;

        /// <summary>
        /// Built lazily by CreateStyles from inside OnGUI, because GUI.skin is only usable there.
        /// </summary>
        private GUIStyle _titleStyle;
        private GUIStyle _textStyle;
        private GUIStyle _buttonStyle;
        private GUIStyle _grawlixStyle;

        /// <summary>
        /// Call once before any event arrives: OnEvent dereferences _game, and Begin dereferences
        /// _evtador. The subscription here is undone in OnDestroy.
        /// </summary>
        public void Initialize(GameBootstrap game, MimoView evtador)
        {
            _game = game;
            _evtador = evtador;
            // Both colours start from a copy of the theme's mimo body material, so they keep its
            // shader and only the colour changes.
            _cloth = Tinted(game.Theme.MimoBody, new Color(0.82f, 0.28f, 0.25f), "Baluchon");
            _knot = Tinted(game.Theme.MimoBody, new Color(0.95f, 0.88f, 0.7f), "Nœud du baluchon");
            _game.EventRaised += OnEvent;
        }

        /// <summary>
        /// Sets _BaseColor when the shader exposes it and falls back to Material.color otherwise.
        /// HideFlags.DontSave keeps the copy out of saved scenes.
        /// </summary>
        private static Material Tinted(Material template, Color color, string name)
        {
            // Par instance : teinter le gabarit changerait tous les evtador du village.
            Material material = new Material(template);
            material.name = name;
            material.hideFlags = HideFlags.DontSave;
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            else material.color = color;
            return material;
        }

        private void OnDestroy()
        {
            // Leavers that have not finished fading are destroyed here; Update only destroys a
            // walker once its Fade reaches 1.
            if (_game != null) _game.EventRaised -= OnEvent;
            for (int i = 0; i < _leavers.Count; i++)
            {
                if (_leavers[i].Walker.Root != null) Destroy(_leavers[i].Walker.Root.gameObject);
            }
        }

        private void OnEvent(SimulationEvent e)
        {
            // During catch-up or showcase nothing is detached and no banner is set, so the mimo is
            // simply gone from the village view.
            if (_game.IsCatchingUp || _game.IsShowcase) return;

            // Only these three types start a scene; every other event type is ignored.
            switch (e.Type)
            {
                case SimulationEventType.MimoDeparted:
                    Begin(e, e.SubjectName + " quitte le village !",
                        "Malheureux depuis trop longtemps, il part chercher mieux ailleurs.");
                    break;
                case SimulationEventType.LeftOutOfBoredom:
                    Begin(e, e.SubjectName + " quitte le village !",
                        "Sans travail, il s'ennuyait depuis trop longtemps.");
                    break;
                case SimulationEventType.LeftOutOfHunger:
                    // With Count 3 the title reads "Le foyer de X quitte le village (3 evtador)
                    // !"; with Count 1 it falls back to the single-mimo title.
                    Begin(e, e.Count > 1
                            ? string.Format("Le foyer de {0} quitte le village ({1} evtador) !", e.SubjectName, e.Count)
                            : e.SubjectName + " quitte le village !",
                        "Il avait faim depuis trop longtemps : il part chercher à manger ailleurs.");
                    break;
            }
        }

        /// <summary>
        /// Each call replaces the banner text and _first, so a second departure during an earlier
        /// one takes over the banner and the button target while earlier leavers keep walking.
        /// Following is reset, so the camera stays put until the button is pressed again.
        /// </summary>
        private void Begin(SimulationEvent e, string title, string reason)
        {
            _household.Clear();
            // Only hunger departures take the household along. _household is then walked with
            // indices starting at 1 so the members trail the subject.
            if (e.Type == SimulationEventType.LeftOutOfHunger) _evtador.CollectHousehold(e.SubjectId, _household);

            // May be null if the subject could not be detached. DrawBanner then hides the button,
            // and LateUpdate does nothing.
            Leaver first = Leave(e.SubjectId, 0);
            // Index i + 1 staggers the starts: the member at i = 1 starts at Walked = -1.8 and
            // stands walking in place for 2 seconds.
            for (int i = 0; i < _household.Count; i++) Leave(_household[i], i + 1);

            _title = title;
            _reason = reason;
            _first = first;
            _follow = false;
            // Counted in unscaled time, so the banner keeps counting down while the game is
            // paused: 13.333334 + 1.2 + 3 ≈ 17.5 seconds.
            _bannerUntil = Time.unscaledTime + 13.333334f + FadeSeconds + BannerExtraSeconds;
        }

        /// <summary>Sortant par les pattes.</summary>
        private Leaver Leave(int mimoId, int index)
        {
            MimoView.Walker walker;
            // A walker that cannot be detached yields null and leaves no state behind.
            if (!_evtador.TryDetach(mimoId, out walker)) return null;

            // Il quitte le village : on l'extrait du terrain pour traverser les toits des maisons.
            walker.Root.SetParent(transform, true);

            // Points from the village footprint centre to the walker on the ground plane, so each
            // leaver heads radially outward.
            Village village = _game.Village;
            Vector3 away = village.Center != null
                ? walker.Flat - WorldSpace.FlatFootprintCenter(village.Center, 0f)
                : Vector3.zero;
            away.y = 0f;
            // Fallback when the walker stands within 0.1 units of the centre or the village has no
            // centre. Ids are spread by 137.5° each: id 1 heads at 137.5°, id 2 at 275°.
            if (away.sqrMagnitude < 0.01f)
            {
                float angle = mimoId * 137.5f * Mathf.Deg2Rad; // les membres d'un foyer s'éparpillent
                away = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            }

            // Walked starts at -0.9 per index step. Seed offsets the bundle wobble and bubble
            // pulse so leavers do not move in lockstep.
            Leaver leaver = new Leaver
            {
                Walker = walker,
                Direction = away.normalized,
                Walked = -WalkSpeed * index,
                Seed = mimoId * 0.37f
            };
            leaver.Bundle = CreateBundle(walker);
            NewGrawlix(leaver);
            _leavers.Add(leaver);
            // Started even while Walked is negative, so leavers who are waiting walk in place.
            MimoView.Walk(walker.Animator, Pace);
            return leaver;
        }

        /// <summary>Le paquetage minimal : un baluchon rouge au bout d'un bâton, porté sur l'épaule.</summary>
        private Transform CreateBundle(MimoView.Walker walker)
        {
            // Parented with local coordinates, so the offsets below are relative to the walker
            // root.
            Transform bundle = new GameObject("Baluchon").transform;
            bundle.SetParent(walker.Root, false);
            // Local positions are multiplied by the root scale. Dividing here keeps the bundle at
            // 72% of true height: Height 1.3 with scale 0.65 gives 2 local units, placed at 1.44,
            // which is 0.936 in world units.
            float height = walker.Height / walker.Root.localScale.y;
            bundle.localPosition = new Vector3(0.13f, height * 0.72f, 0f);
            // Update wobbles the bundle around this same -35° base.
            bundle.localRotation = Quaternion.Euler(-35f, 0f, 0f);

            // Le bâton, puis le tas de toile posé dessus, rustique et un peu froissé.
            Part(bundle, PrimitiveType.Cylinder, _game.Theme.TreeTrunk,
                new Vector3(0f, 0f, -0.25f), new Vector3(0.035f, 0.035f, 0.75f));
            // Cloth ball at the far end of the stick, with the knot sitting just above it.
            Part(bundle, PrimitiveType.Sphere, _cloth,
                new Vector3(0f, -0.08f, -0.62f), new Vector3(0.30f, 0.28f, 0.30f));
            Part(bundle, PrimitiveType.Sphere, _knot,
                new Vector3(0f, 0.06f, -0.60f), new Vector3(0.10f, 0.10f, 0.10f));
            return bundle;
        }

        /// <summary>
        /// Spawns one primitive under the bundle and turns off its shadow.
        /// </summary>
        private static void Part(Transform parent, PrimitiveType type, Material material,
            Vector3 position, Vector3 scale)
        {
            MeshRenderer renderer = PrimitiveMeshes.Spawn(parent, type, material, position, scale)
                .GetComponent<MeshRenderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// <summary>La BD : des symboles tirés au hasard, le dernier toujours un point d'exclamation.</summary>
        private static void NewGrawlix(Leaver leaver)
        {
            // Random.Range with int bounds excludes the upper bound, so each of the 8 symbols can
            // be drawn. Only the first three stay random.
            char[] chars = new char[4];
            for (int i = 0; i < chars.Length; i++) chars[i] = Symbols[Random.Range(0, Symbols.Length)];
            chars[chars.Length - 1] = '!';
            leaver.Grawlix = new string(chars);
            // Scheduled in unscaled time; Update only redraws the symbols while the game is not
            // frozen.
            leaver.NextGrawlix = Time.unscaledTime + GrawlixSeconds;
        }

        private void Update()
        {
            if (_leavers.Count == 0) return;

            // Paused, speed zero or below, or a menu open. dt then becomes 0, so walking, fading
            // and turning all stop, and the animation pace is set to 0.
            bool frozen = _game.IsPaused || _game.Speed <= 0f || _game.IsMenuOpen;
            float dt = frozen ? 0f : Time.deltaTime;
            Village village = _game.Village;
            WorldMap map = village.Map;

            // Iterating backwards keeps RemoveAt from skipping the next leaver.
            for (int i = _leavers.Count - 1; i >= 0; i--)
            {
                Leaver leaver = _leavers[i];
                MimoView.Walker walker = leaver.Walker;
                // Root destroyed from elsewhere: the entry is dropped without touching _follow.
                if (walker.Root == null)
                {
                    _leavers.RemoveAt(i);
                    continue;
                }

                MimoView.Walk(walker.Animator, frozen ? 0f : Pace);

                // Walked grows even while negative; the leaver only moves once it passes 0.
                leaver.Walked += WalkSpeed * dt;
                if (leaver.Walked > 0f)
                {
                    // Candidate step, which KeepOutOfBuildings may adjust before the tile test.
                    Vector3 next = walker.Flat + leaver.Direction * WalkSpeed * dt;
                    next = MimoView.KeepOutOfBuildings(village, next);
                    // One world unit per tile: flooring x and z gives the tile index.
                    GridPos tile = new GridPos(Mathf.FloorToInt(next.x), Mathf.FloorToInt(next.z));
                    // Leaving the map or reaching the void stops the walk, and the leaver fades where
                    // it stands.
                    bool blocked = !map.InBounds(tile)
                        || map.GetTerrain(tile) == PribeVio.Simulation.World.Terrain.Void;

                    // The leaver fades in place without moving. Fade keeps rising every unfrozen
                    // frame until it reaches 1.
                    if (blocked || leaver.Walked >= WalkDistance)
                    {
                        leaver.Fade += dt / FadeSeconds; // il s'efface dans le paysage
                    }
                    else
                    {
                        walker.Flat = next; // c'est le rendu, pas la simulation
                    }

                    // Keeps turning toward Direction at a rate of 6 × dt, including while fading.
                    walker.Facing = Quaternion.Slerp(walker.Facing,
                        Quaternion.LookRotation(leaver.Direction), 6f * dt);
                }

                // Flat coordinates become world placement through Bend and Tilt every frame,
                // including for leavers still waiting.
                walker.Root.SetPositionAndRotation(WorldSpace.Bend(walker.Flat),
                    WorldSpace.Tilt(walker.Flat) * walker.Facing);
                // Children are drawn at 0.65 scale.
                float childScale = walker.IsChild ? 0.65f : 1f;
                // Scale is childScale × (1 − smoothstep(Fade)). With Fade 0.5, Smooth gives 0.5,
                // so an adult is at 0.5 and a child at 0.325.
                walker.Root.localScale = Vector3.one * childScale * (1f - Smooth(Mathf.Clamp01(leaver.Fade)));

                if (leaver.Bundle != null)
                {
                    // Sways ±6° around the -35° base, driven by Time.time rather than dt.
                    leaver.Bundle.localRotation = Quaternion.Euler(-35f + Mathf.Sin(Time.time * 9f + leaver.Seed) * 6f,
                        0f, 0f);
                }

                if (Time.unscaledTime >= leaver.NextGrawlix && !frozen) NewGrawlix(leaver);

                // Removal happens last so this frame's transform writes are done. Clearing _follow
                // stops LateUpdate from chasing a destroyed walker.
                if (leaver.Fade >= 1f)
                {
                    Destroy(walker.Root.gameObject);
                    _leavers.RemoveAt(i);
                    if (leaver == _first) _follow = false;
                }
            }
        }

        /// <summary>
        /// Runs after Update, so the camera chases the position set this frame.
        /// </summary>
        private void LateUpdate()
        {
            if (!_follow || _first == null || _first.Walker.Root == null) return;
            CameraController controller = _game.CameraRig;
            // Following assumes only this method moves the target between frames. A gap of more
            // than 0.5 units (0.25 squared) from _lastCameraTarget counts as player input.
            if (controller == null) return;

            // Le joueur a repris sa caméra : on lui rend la main.
            if ((controller.Target - _lastCameraTarget).sqrMagnitude > 0.25f)
            {
                _follow = false;
                return;
            }

            // Unscaled time, so the camera still eases while the game is paused. 1 − exp(−3dt)
            // makes the easing independent of frame rate: about 0.049 per frame at 60 fps.
            float dt = Time.unscaledDeltaTime;
            Vector3 target = Vector3.Lerp(controller.Target, _first.Walker.Flat,
                1f - Mathf.Exp(-dt * 3f));
            target.y = 0f;
            // Distance eases toward 12 at a slower rate; yaw is passed through unchanged.
            float distance = Mathf.Lerp(controller.Distance, FollowDistance, 1f - Mathf.Exp(-dt * 2f));
            controller.Restore(target, controller.Yaw, distance);
            // Reads back the controller's target rather than the local value, so next frame
            // compares against what the controller actually holds.
            _lastCameraTarget = controller.Target;
        }

        /// <summary>
        /// Smoothstep: 0→0, 0.5→0.5, 1→1, with zero slope at both ends so the shrink starts and
        /// ends gently.
        /// </summary>
        private static float Smooth(float t)
        {
            return t * t * (3f - 2f * t);
        }

        private void OnGUI()
        {
            // Nothing is drawn while a full-screen view or the menu is open.
            if (_game == null || _game.IsFullScreenOpen || _game.IsMenuOpen) return;

            // Pas de bannière derrière le puzzle ou la crèche : ils la recouvriraient.
            bool banner = _title != null && Time.unscaledTime < _bannerUntil;
            // Nothing to draw when no one is leaving and the banner has expired.
            if (_leavers.Count == 0 && !banner) return;

            // Lower depth values draw on top, so -15 sits above ordinary views.
            GUI.depth = -15; // au-dessus de la vue, sous la bande du haut
            // All rects below are in UiBlocker's GUI space; DrawGrawlixes converts screen points
            // with UiBlocker.ScreenToGui to match.
            GUI.matrix = UiBlocker.Matrix;
            CreateStyles();
            DrawGrawlixes();
            if (banner) DrawBanner();
        }

        /// <summary>Les pâtés de symboles au-dessus de chaque mimo en fuite.</summary>
        private void DrawGrawlixes()
        {
            Camera camera = Camera.main;
            // Without a main camera no bubble can be placed, but the banner is still drawn.
            if (camera == null) return;

            for (int i = 0; i < _leavers.Count; i++)
            {
                Leaver leaver = _leavers[i];
                Transform root = leaver.Walker.Root;
                // Skips leavers still waiting to move, destroyed roots, and anything more than
                // half faded.
                if (root == null || leaver.Walked < 0f || leaver.Fade > 0.5f) continue; // pas encore à l'écran

                // Along root.up, 0.35 above the head, so the bubble follows the tilt of the bent
                // world.
                Vector3 anchor = root.position + root.up * (leaver.Walker.Height + 0.35f);
                Vector3 screen = camera.WorldToScreenPoint(anchor);
                // Points behind the camera project with z ≤ 0 and would appear mirrored.
                if (screen.z <= 0f) continue;

                Vector2 gui = UiBlocker.ScreenToGui(screen);
                // Size pulses by ±5% around 78 × 40.
                float pulse = 1f + Mathf.Sin(Time.unscaledTime * 10f + leaver.Seed) * 0.05f;
                float width = 78f * pulse;
                float height = 40f * pulse;
                // Centred horizontally on the anchor and raised 10 units above it.
                Rect rect = new Rect(gui.x - width * 0.5f, gui.y - height - 10f, width, height);

                // La bulle de BD : un disque crème bordé de sombre, et sa petite queue.
                Color previous = GUI.color;
                // The dark disc is drawn 2 units larger, then the cream disc on top leaves a
                // border. Each tail is a small disc under the bubble's lower edge.
                GUI.color = new Color(0.25f, 0.08f, 0.05f, 0.9f);
                GUI.DrawTexture(new Rect(rect.x - 2f, rect.y - 2f, rect.width + 4f, rect.height + 4f), UiTextures.Disc);
                GUI.DrawTexture(new Rect(gui.x - 7f, rect.yMax - 4f, 12f, 12f), UiTextures.Disc);
                GUI.color = new Color(1f, 0.98f, 0.94f, 0.97f);
                GUI.DrawTexture(rect, UiTextures.Disc);
                GUI.DrawTexture(new Rect(gui.x - 5f, rect.yMax - 2f, 8f, 8f), UiTextures.Disc);
                // Restores the colour so later GUI is not tinted.
                GUI.color = previous;

                GUI.Label(rect, leaver.Grawlix, _grawlixStyle);
            }
        }

        /// <summary>La bannière : qui s'en va et pourquoi, avec un bouton pour aller le voir.</summary>
        private void DrawBanner()
        {
            // Right-aligned with a 16-unit margin, and never wider than the screen minus 32.
            float width = Mathf.Min(BannerWidth, UiBlocker.Width - 32f);
            bool canLook = _first != null && _first.Walker.Root != null;
            // Reserves 150 units for the button when there is someone to look at, otherwise 24 for
            // padding.
            float textWidth = width - (canLook ? 150f : 24f);
            float textHeight = _textStyle.CalcHeight(new GUIContent(_reason), textWidth);
            // Height is 44 plus the reason text, at least 78. For example, 40 units of text gives
            // 84.
            Rect banner = new Rect(UiBlocker.Width - width - 16f, 78f, width,
                Mathf.Max(78f, 44f + textHeight));
            UiBlocker.Register(banner);

            Color previous = GUI.color;
            GUI.color = new Color(0.55f, 0.18f, 0.12f, 0.95f);
            // A rust frame 3 units wide is drawn under the cream fill.
            GUI.DrawTexture(new Rect(banner.x - 3f, banner.y - 3f, banner.width + 6f, banner.height + 6f), Texture2D.whiteTexture);
            GUI.color = new Color(0.98f, 0.92f, 0.86f, 0.97f);
            GUI.DrawTexture(banner, Texture2D.whiteTexture);
            GUI.color = previous;

            GUI.Label(new Rect(banner.x + 14f, banner.y + 8f, textWidth, 28f), _title, _titleStyle);
            GUI.Label(new Rect(banner.x + 14f, banner.y + 36f, textWidth, textHeight + 4f), _reason, _textStyle);

            // The button only appears while the first leaver's walker exists. Clicking turns
            // following on, and the label switches to "Je regarde".
            if (canLook && GUI.Button(new Rect(banner.xMax - 128f, banner.center.y - 21f, 116f, 42f),
                _follow ? "Je regarde" : "Aller voir", _buttonStyle))
            {
                _follow = true;
                CameraController controller = _game.CameraRig;
                // Snapshotting the current target stops the first LateUpdate from mistaking it for
                // a player move.
                if (controller != null) _lastCameraTarget = controller.Target;
            }
        }

        private void CreateStyles()
        {
            // Built once; every later call returns at once.
            if (_titleStyle != null) return;

            Color crimson = new Color(0.35f, 0.1f, 0.06f);
            // The title neither wraps nor spills: a long name is clipped at the text width.
            _titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 19, fontStyle = FontStyle.Bold, wordWrap = false, clipping = TextClipping.Clip };
            _titleStyle.normal.textColor = crimson;
            _textStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, wordWrap = true };
            _textStyle.normal.textColor = new Color(0.2f, 0.14f, 0.1f);
            _buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 16, fontStyle = FontStyle.Bold };
            _grawlixStyle = new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            _grawlixStyle.normal.textColor = new Color(0.78f, 0.12f, 0.08f);
        }

        /// <summary>
        /// Per-leaver state.
        /// </summary>
        private sealed class Leaver
        {
            public MimoView.Walker Walker;
            public Vector3 Direction;
            /// <summary>
            /// Distance walked so far. It is negative while waiting for a staggered start, and
            /// movement stops at WalkDistance.
            /// </summary>
            public float Walked;
            /// <summary>
            /// 0 while visible, then rises past 1; anything from 1 up means destroy.
            /// </summary>
            public float Fade;
            public Transform Bundle;
            public string Grawlix;
            /// <summary>
            /// Unscaled time of the next symbol change.
            /// </summary>
            public float NextGrawlix;
            public float Seed;
        }
    }
}

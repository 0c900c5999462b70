/*
 * Mirrors the village's hidden gifts as small golden boxes, decides when new gifts get hidden, and
 * lets the player find and open them. Initialize must run before the first Update, because Update
 * and the rest use _game and _wheel without a null check. Each frame, Update adds to the per-slot
 * daily play time and checks the hiding rules every few seconds. It then runs Sync, which creates
 * and removes boxes to match Village.HiddenGifts, and Animate, which makes one box at a time
 * glint. OnGUI draws the reminder and an optional compass, and TryPick turns a tap near a box into
 * opening the gift wheel.
 */
using System;
using System.Collections.Generic;
using PribeVio.Simulation;
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>
    /// Les cadeaux cachés (semaine, longue session) et le rappel
    /// « un cadeau t'attend » avec sa boussole. Le cadeau est choisi
    /// côté simulation (GiftPlan), ici on le montre, on le fait briller tour à tour,
    /// on le cherche avec une boussole.
    /// </summary>
    public sealed class GiftView : MonoBehaviour
    {
        /// <summary>
        /// The shader property id is looked up once and reused to tint the three cloned materials.
        /// </summary>
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        private static readonly Color Gold = new Color(0.86f, 0.64f, 0.2f);
        private static readonly Color Ribbon = new Color(0.8f, 0.12f, 0.18f);
        /// <summary>
        /// Measured in GUI units and multiplied by UiBlocker.Scale in TryPick, so at scale 2 a tap
        /// counts within 92 pixels.
        /// </summary>
        private const float PickRadius = 46f;
        /// <summary>
        /// Compared against unscaled time, so the check keeps its pace when Time.timeScale changes.
        /// </summary>
        private const float CheckSeconds = 3f;
        /// <summary>
        /// Camera distance that counts as one unit of glint growth; at 21 units away the glint is
        /// drawn three times larger.
        /// </summary>
        private const float GlintNearDistance = 7f;
        private const float GlintSeconds = 0.7f;
        private GameBootstrap _game;
        private GiftWheelView _wheel;
        /// <summary>
        /// Keyed by gift id; Sync keeps it matched to Village.HiddenGifts, and TryPick and Animate
        /// only see gifts that already have a box here.
        /// </summary>
        private readonly Dictionary<int, Box> _boxes = new Dictionary<int, Box>();
        /// <summary>
        /// Scratch list reused by Sync, because keys cannot be removed from _boxes while it is
        /// being enumerated.
        /// </summary>
        private readonly List<int> _gone = new List<int>();
        private Material _gold;
        private Material _ribbon;
        private Material _spark;
        private float _nextCheck;
        private float _nextGlint;
        /// <summary>
        /// Starts at -1 so the first glint goes to the smallest id above -1; Animate wraps to the
        /// lowest id when none is larger.
        /// </summary>
        private int _lastGlintId = -1;

        /// <summary>
        /// A gap between two frames longer than this is dropped entirely rather than capped.
        /// </summary>
        const float PauseSeconds = 60f;
        const float StoreSeconds = 30f;
        /// <summary>
        /// One PlayerPrefs entry per save slot, holding "day;seconds" for the most recent day
        /// played.
        /// </summary>
        const string PlayedKeyPrefix = "gifts.played.";
        /// <summary>
        /// The village, day string and slot together identify the counting session; a change in any
        /// one of them starts a new session in CountSession.
        /// </summary>
        Village _sessionVillage;
        string _sessionId, _sessionSlot;
        double _sessionSeconds;
        float _nextStore;
        GUIStyle _reminder;
        static readonly Color ReminderBack = new Color(0.98f, 0.9f, 0.62f, 1f);
        static readonly Color ReminderEdge = new Color(0.78f, 0.56f, 0.16f, 1f);
        const float CompassSize = 120f;
        /// <summary>
        /// Static and built lazily on first use, so every GiftView instance shares one needle
        /// texture.
        /// </summary>
        static Texture2D _needle;
        /// <summary>
        /// Toggled by the reminder button and forced closed whenever no gift is hidden.
        /// </summary>
        bool _compassOpen;
        GUIStyle _compassText;

        private sealed class Box
        {
            public Transform Root;
            public Transform Glint;
            /// <summary>
            /// -1 means idle; otherwise it holds the seconds since the glint started, and Animate
            /// lets at most one box start a glint at a time.
            /// </summary>
            public float GlintAge = -1f;
        }

        public void Initialize(GameBootstrap game, GiftWheelView wheel)
        {
            _game = game;
            _wheel = wheel;
            // Each material is a clone of the theme's Workplace material, so tinting it leaves the
            // shared theme material unchanged.
            _gold = new Material(game.Theme.Workplace) { name = "Cadeau doré" };
            _gold.SetColor(BaseColor, Gold);
            _ribbon = new Material(game.Theme.Workplace) { name = "Ruban du cadeau" };
            _ribbon.SetColor(BaseColor, Ribbon);
            _spark = new Material(game.Theme.Workplace) { name = "Étincelle du cadeau" };
            _spark.SetColor(BaseColor, new Color(2.4f, 2.2f, 1.5f));
            // The first rule check waits CheckSeconds after initialization rather than running on
            // the first frame.
            _nextCheck = Time.unscaledTime + CheckSeconds;
        }

        /// <summary>Essai local : cache des cadeaux maintenant (bouton du panneau Test).</summary>
        public int HideForTest(int count)
        {
            if (_game.IsShowcase) return 0;
            // The batch id comes from the current UTC ticks, so two test presses never share an
            // id; the count is limited by the plan's MaxHidden.
            int hidden = _game.Village.HideGifts("essai-" + DateTime.UtcNow.Ticks, count, GiftRules.Plan.MaxHidden);
            if (hidden > 0) Announce(hidden);
            return hidden;
        }

        private void Update()
        {
            // In showcase mode nothing is counted, hidden, synced or animated.
            if (_game.IsShowcase) return;
            CountSession();
            if (Time.unscaledTime >= _nextCheck)
            {
                _nextCheck = Time.unscaledTime + CheckSeconds;
                CheckRules();
            }
            // Sync runs before Animate, so a box created this frame can be chosen for a glint in
            // the same frame.
            Sync();
            Animate();
        }

        /// <summary>Cache les cadeaux dus (semaine, longue session) quand le joueur est libre.</summary>
        void CheckRules()
        {
            var village = _game.Village;
            // Hiding is postponed while a menu, catch-up, the wheel or the tutorial is active; the
            // check comes back every CheckSeconds until the player is free.
            if (_game.IsMenuOpen || _game.IsCatchingUp || _wheel.IsOpen || village.Tutorial.IsActive) return;
            int hidden = GiftRules.Plan.HideDue(village, DateTime.Now);
            if (hidden > 0) Announce(hidden);
            var plan = GiftRules.Plan;
            // Whole hours played are floored, so 7500 seconds gives 2.08 and then 2. The message
            // uses at least LongSessionHours so it never states fewer hours than the rule
            // requires.
            int hours = Mathf.FloorToInt((float)(_sessionSeconds / 3600d));
            // The day string in _sessionId serves as the session key, and the play time is passed
            // as fractional hours.
            if (plan.HideForLongSession(village, _sessionId, _sessionSeconds / 3600d, DateTime.Now) > 0)
            {
                _game.Announce("Merci de jouer depuis " + Mathf.Max(hours, plan.LongSessionHours) +
                    " heures aujourd'hui ! Un cadeau doré s'est " +
                    "caché dans le village : cherche une étincelle au pied des arbres ou des rochers, et touche-le. " +
                    "Le rappel en haut à droite ouvre une boussole qui le montre.");
            }
        }

        /// <summary>
        /// Le temps de jeu du jour et les cadeaux. Le temps est compté en temps paisible
        /// (plus de 60 secondes entre deux images : la veille, l'arrêt ou un saut ne comptent
        /// pas), et plusieurs joueurs du même appareil n'additionnent pas leur temps.
        /// </summary>
        void CountSession()
        {
            var village = _game.Village;
            // The local date is formatted with the invariant culture, so the key never depends on
            // the device's locale; after midnight the day string changes and a new session begins.
            string day = DateTime.Now.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
            string slot = _game.Slot != null ? _game.Slot.Id : null;
            // On the first frame _sessionVillage is null, so this branch always runs once. The old
            // session is stored before the fields switch, and the frame's time is not counted.
            if (village != _sessionVillage || day != _sessionId || slot != _sessionSlot)
            {
                StorePlayed();
                _sessionVillage = village;
                _sessionSlot = slot;
                _sessionId = day;
                _sessionSeconds = ReadPlayed(slot, day);
                return;
            }
            float step = Time.unscaledDeltaTime;
            // For example, a device suspended for two hours adds nothing, while a normal
            // 0.016-second frame is added in full.
            if (step <= PauseSeconds) _sessionSeconds += step;
            // _nextStore starts at zero, so the first counted frame writes to PlayerPrefs straight
            // away, and later frames write every StoreSeconds.
            if (Time.unscaledTime >= _nextStore)
            {
                _nextStore = Time.unscaledTime + StoreSeconds;
                StorePlayed();
            }
        }

        static double ReadPlayed(string slot, string day)
        {
            // Without a slot, play time is neither read nor kept, so each session starts from
            // zero.
            if (string.IsNullOrEmpty(slot)) return 0;
            string text = PlayerPrefs.GetString(PlayedKeyPrefix + slot, string.Empty);
            int sep = text.IndexOf(';');
            // A missing separator, an empty day, or a day other than today all give 0, so a new
            // day always starts from zero.
            if (sep <= 0 || text.Substring(0, sep) != day) return 0;
            double seconds;
            return double.TryParse(text.Substring(sep + 1),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out seconds)
                ? Math.Max(0, seconds) : 0;
        }

        void StorePlayed()
        {
            // Nothing is written until CountSession has set both a slot and a day.
            if (string.IsNullOrEmpty(_sessionSlot) || string.IsNullOrEmpty(_sessionId)) return;
            PlayerPrefs.SetString(PlayedKeyPrefix + _sessionSlot,
                _sessionId + ";" + _sessionSeconds.ToString("0", System.Globalization.CultureInfo.InvariantCulture));
        }

        void OnApplicationPause(bool paused)
        {
            // Only going into pause flushes the play time to disk; resuming needs nothing.
            if (!paused) return;
            StorePlayed();
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Le rappel « un cadeau caché dans le village », discret et joli en haut à droite.
        /// Il reste tant qu'un cadeau est caché ; quand on touche le rappel, une petite
        /// boussole dorée montre le chemin du cadeau caché le plus proche.
        /// </summary>
        void OnGUI()
        {
            // The null check covers OnGUI being called before Initialize. The reminder hides
            // whenever another menu, full-screen view or the wheel is open.
            if (_game == null || _game.IsShowcase || _game.IsMenuOpen || _game.IsFullScreenOpen || _wheel.IsOpen) return;
            int hidden = _game.Village.HiddenGifts.Count;
            if (hidden == 0) { _compassOpen = false; return; }
            // Everything below is laid out in UiBlocker's scaled GUI coordinates.
            GUI.matrix = UiBlocker.Matrix;
            GUI.depth = -12;
            // The style is built here rather than in Initialize because Unity only allows GUI.skin
            // inside OnGUI.
            if (_reminder == null)
            {
                _reminder = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 15,
                    alignment = TextAnchor.MiddleCenter,
                    richText = true,
                    wordWrap = true
                };
                _reminder.normal.textColor = new Color(0.36f, 0.22f, 0.05f);
                _reminder.hover.textColor = _reminder.normal.textColor;
                _reminder.active.textColor = _reminder.normal.textColor;
            }
            string line = hidden == 1 ? "Un cadeau t'attend !" : hidden + " cadeaux t'attendent !";
            string text = "<b>" + line + "</b>\n<size=13>" +
                (_compassOpen ? "Touche ici pour fermer la boussole" : "Touche ici : la boussole te guide") + "</size>";
            // The box is at most 290 wide but keeps a 10-unit margin on narrow screens, and sits
            // 12 units from the right edge and 90 from the top.
            float width = Mathf.Min(290f, UiBlocker.Width - 20f);
            var rect = new Rect(UiBlocker.Width - width - 12f, 90f, width, 44f);
            // The registered area includes the 2-unit frame drawn just below.
            UiBlocker.Register(new Rect(rect.x - 2f, rect.y - 2f, rect.width + 4f, rect.height + 4f));
            Color previous = GUI.color;
            GUI.color = ReminderEdge;
            GUI.DrawTexture(new Rect(rect.x - 2f, rect.y - 2f, rect.width + 4f, rect.height + 4f), Texture2D.whiteTexture);
            GUI.color = ReminderBack;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = previous;
            // Clicking the button toggles the compass, which is drawn 12 units below the reminder.
            if (GUI.Button(rect, text, _reminder)) _compassOpen = !_compassOpen;
            if (_compassOpen) DrawCompass(new Vector2(rect.center.x, rect.yMax + 12f));
        }

        /// <summary>Aiguille du compas : rouge vers le cadeau, bleue vers l'autre côté, rehaussée de bois.</summary>
        static Texture2D NeedleTexture(int width, int height)
        {
            // Each pixel maps to u and v in -1 to 1, and the needle is the diamond where |u| + |v|
            // < 1. dist is how many pixels the point lies inside that edge; in a 32-wide texture
            // the center is about 15.5 pixels in.
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                name = "Aiguille de la boussole",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            var red = new Color(0.86f, 0.16f, 0.16f);
            var redEdge = new Color(0.62f, 0.08f, 0.1f);
            var blue = new Color(0.42f, 0.56f, 0.78f);
            var blueEdge = new Color(0.27f, 0.38f, 0.58f);
            var wood = new Color(0.25f, 0.15f, 0.08f);
            var pixels = new Color[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    float u = (x + 0.5f) / width * 2f - 1f;
                    float v = (y + 0.5f) / height * 2f - 1f;
                    float dist = (1f - Mathf.Abs(v) - Mathf.Abs(u)) * width * 0.5f;
                    if (dist <= 0f) { pixels[y * width + x] = Color.clear; continue; }
                    // The upper half is red and the lower half blue, and the right side of each
                    // uses the darker edge shade, giving a two-tone bevel.
                    var paint = v >= 0f ? (u < 0f ? red : redEdge) : (u < 0f ? blue : blueEdge);
                    // Within one pixel of the edge the colour stays wood, then blends fully to
                    // paint by two pixels in. Alpha fades to zero over the outermost pixel to
                    // soften the outline.
                    var color = Color.Lerp(wood, paint, Mathf.Clamp01(dist - 1f));
                    color.a = Mathf.Clamp01(dist);
                    pixels[y * width + x] = color;
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            return tex;
        }

        void DrawCompass(Vector2 top)
        {
            var cam = Camera.main;
            var rig = _game.CameraRig;
            if (cam == null || rig == null) return;
            var gifts = _game.Village.HiddenGifts;
            // The nearest gift is measured on the ground plane from the camera rig's target, not
            // from the camera itself.
            var look = new Vector2(rig.Target.x, rig.Target.z);
            HiddenGift nearest = null;
            float nearestDistance = float.MaxValue;
            for (int i = 0; i < gifts.Count; i++)
            {
                var pos = WorldSpace.FlatTileCenter(gifts[i].Tile);
                float dist = Vector2.Distance(look, new Vector2(pos.x, pos.z));
                if (dist < nearestDistance) { nearestDistance = dist; nearest = gifts[i]; }
            }
            if (nearest == null) return;
            var rect = new Rect(top.x - CompassSize * 0.5f, top.y, CompassSize, CompassSize);
            // The gift's screen point is taken 0.2 above its tile, and the compass center is
            // converted from GUI to screen pixels so both points are in the same space.
            var screenCenter = cam.WorldToScreenPoint(WorldSpace.TileCenter(nearest.Tile, 0.2f));
            var guiCenter = UiBlocker.GuiToScreen(rect.center);
            // If the gift is in front of the camera, the needle points from the compass toward it.
            // If it is behind, the projected point is mirrored, so the needle uses the opposite of
            // its offset from the screen center.
            var towards = screenCenter.z > 0f
                ? new Vector2(screenCenter.x - guiCenter.x, screenCenter.y - guiCenter.y)
                : -new Vector2(screenCenter.x - Screen.width * 0.5f, screenCenter.y - Screen.height * 0.5f);
            // The angle runs clockwise from straight up. An offset under one pixel leaves the
            // needle pointing up.
            float angle = towards.sqrMagnitude < 1f ? 0f : Mathf.Atan2(towards.x, towards.y) * Mathf.Rad2Deg;
            var label = new Rect(top.x - 80f, rect.yMax + 6f, 160f, 26f);
            // The registered area covers both the dial and the distance label under it.
            UiBlocker.Register(new Rect(rect.x - 3f, rect.y - 3f, rect.width + 6f, label.yMax - rect.y + 6f));
            Color previous = GUI.color;
            GUI.color = ReminderEdge;
            GUI.DrawTexture(new Rect(rect.x - 3f, rect.y - 3f, rect.width + 6f, rect.height + 6f), UiTextures.Disc);
            GUI.color = ReminderBack;
            GUI.DrawTexture(rect, UiTextures.Disc);
            GUI.color = ReminderEdge;
            for (int k = 0; k < 4; k++)
            {
                float a = k * Mathf.PI * 0.5f;
                // Four ticks sit 51 units from the center; using minus cosine puts k = 0 at the
                // top, then right, bottom and left.
                var tick = new Vector2(rect.center.x + Mathf.Sin(a) * 51f, rect.center.y - Mathf.Cos(a) * 51f);
                GUI.DrawTexture(new Rect(tick.x - 4f, tick.y - 4f, 8f, 8f), UiTextures.Disc);
            }
            if (_needle == null) _needle = NeedleTexture(32, 128);
            var prevMatrix = GUI.matrix;
            var pivot = new Vector3(rect.center.x, rect.center.y, 0f);
            // The needle is rotated about the dial center by moving it to the origin, rotating,
            // and moving it back. This is combined after the scaled UI matrix, which is restored
            // right after drawing.
            GUI.matrix = prevMatrix * Matrix4x4.Translate(pivot) * Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, angle)) * Matrix4x4.Translate(-pivot);
            GUI.color = Color.white;
            const float size = 94f;
            GUI.DrawTexture(new Rect(rect.center.x - 11f, rect.center.y - size * 0.5f, 22f, size), _needle);
            GUI.matrix = prevMatrix;
            GUI.color = ReminderEdge;
            GUI.DrawTexture(new Rect(rect.center.x - 8f, rect.center.y - 8f, 16f, 16f), UiTextures.Disc);
            GUI.color = new Color(0.95f, 0.85f, 0.55f);
            GUI.DrawTexture(new Rect(rect.center.x - 5f, rect.center.y - 5f, 10f, 10f), UiTextures.Disc);
            if (_compassText == null)
            {
                _compassText = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 14,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter
                };
                _compassText.normal.textColor = new Color(0.36f, 0.22f, 0.05f);
            }
            GUI.color = ReminderEdge;
            GUI.DrawTexture(new Rect(label.x - 2f, label.y - 2f, label.width + 4f, label.height + 4f), Texture2D.whiteTexture);
            GUI.color = ReminderBack;
            GUI.DrawTexture(label, Texture2D.whiteTexture);
            GUI.color = previous;
            // The flat distance is rounded for the label, and anything under 3 shows the "right
            // here" text.
            int steps = Mathf.RoundToInt(nearestDistance);
            GUI.Label(label, steps < 3 ? "Il est là, tout près !" : "à " + steps + " cases", _compassText);
        }

        void Announce(int hidden)
        {
            // A single gift gets the weekly-gift wording; any larger count gets the plural text
            // pointing to the nearest gift.
            _game.Announce(hidden == 1
                ? "Le cadeau de la semaine s'est caché dans le village ! Cherche une étincelle au pied " +
                  "des arbres ou des rochers, et touche-le. Le rappel en haut à droite ouvre une boussole " +
                  "qui le montre."
                : hidden + " cadeaux dorés se sont cachés dans le village ! Cherche les étincelles au pied " +
                  "des arbres ou des rochers. Le rappel en haut à droite ouvre une boussole qui montre le plus proche.");
        }

        /// <summary>Touche proche d'un cadeau : ouvre la roulette. True si un cadeau a été touché.</summary>
        public bool TryPick(Vector2 screenPosition)
        {
            var cam = Camera.main;
            // A tap does nothing while the wheel is open, so a second gift cannot be picked over
            // it.
            if (cam == null || _game.IsShowcase || _wheel.IsOpen) return false;
            float best = PickRadius * UiBlocker.Scale; // les yeux grossissent, le doigt ne rétrécit pas
            HiddenGift pick = null;
            var gifts = _game.Village.HiddenGifts;
            for (int i = 0; i < gifts.Count; i++)
            {
                if (!_boxes.TryGetValue(gifts[i].Id, out var box)) continue;
                // Each box is tested at a point 0.15 above its root along its tilted up axis.
                var screen = cam.WorldToScreenPoint(box.Root.position + box.Root.up * 0.15f);
                if (screen.z <= 0f) continue; // derrière la caméra
                float distance = Vector2.Distance(screen, screenPosition);
                // best starts at the pick radius, so only a box closer than every earlier one and
                // inside the radius is chosen.
                if (distance < best) { best = distance; pick = gifts[i]; }
            }
            if (pick == null) return false;
            // Returning true tells the caller the tap was used up by a gift.
            _wheel.Open(pick);
            return true;
        }

        private void Sync()
        {
            var gifts = _game.Village.HiddenGifts;
            // Boxes are placed again every frame, so they follow any change that WorldSpace.Bend
            // and Tilt return for the tile.
            for (int i = 0; i < gifts.Count; i++)
            {
                var gift = gifts[i];
                if (!_boxes.TryGetValue(gift.Id, out var box))
                {
                    box = CreateBox(gift.Id);
                    _boxes.Add(gift.Id, box);
                }
                Place(box, gift);
            }
            // Les cadeaux ouverts disparaissent de la vue.
            _gone.Clear();
            foreach (var pair in _boxes)
            {
                bool present = false;
                for (int i = 0; i < gifts.Count && !present; i++) present = gifts[i].Id == pair.Key;
                if (!present) _gone.Add(pair.Key);
            }
            // Each box whose gift left the list is destroyed along with all its parts, then
            // dropped from the dictionary.
            for (int i = 0; i < _gone.Count; i++)
            {
                Destroy(_boxes[_gone[i]].Root.gameObject);
                _boxes.Remove(_gone[i]);
            }
        }

        private static void Place(Box box, HiddenGift gift)
        {
            // Each id gets its own direction 0.18 from the tile center. For id 1, cos 2.4 ≈ -0.74
            // and sin 2.4 ≈ 0.68, giving an offset of about (-0.13, 0.12).
            float jitter = gift.Id * 2.39996f;
            Vector3 pos = WorldSpace.FlatTileCenter(gift.Tile) + new Vector3(
                Mathf.Cos(jitter) * 0.18f, 0f, Mathf.Sin(jitter) * 0.18f);
            // The box is sunk 0.04 into the ground before bending, and its yaw is the id times 47
            // modulo 360, so id 8 faces 16 degrees.
            box.Root.position = WorldSpace.Bend(pos - new Vector3(0f, 0.04f, 0f));
            box.Root.rotation = WorldSpace.Tilt(pos)
                * Quaternion.Euler(0f, gift.Id * 47f % 360f, 0f);
        }

        /// <summary>Le cadeau caché : une boîte dorée au ruban rouge + une étincelle qui brille. Petit.</summary>
        private Box CreateBox(int id)
        {
            // The root is parented to this view, so boxes live and die with it.
            var root = new GameObject("Cadeau caché " + id).transform;
            root.SetParent(transform, false);
            Part(root, PrimitiveType.Cube, _gold, new Vector3(0f, 0.12f, 0f), new Vector3(0.28f, 0.24f, 0.28f)); // la boîte
            Part(root, PrimitiveType.Cube, _gold, new Vector3(0f, 0.255f, 0f), new Vector3(0.31f, 0.06f, 0.31f)); // le couvercle
            Part(root, PrimitiveType.Cube, _ribbon, new Vector3(0f, 0.145f, 0f), new Vector3(0.06f, 0.3f, 0.32f));
            Part(root, PrimitiveType.Cube, _ribbon, new Vector3(0f, 0.145f, 0f), new Vector3(0.32f, 0.3f, 0.06f));
            Part(root, PrimitiveType.Sphere, _ribbon, new Vector3(-0.05f, 0.31f, 0f), new Vector3(0.1f, 0.06f, 0.07f), Quaternion.Euler(0f, 0f, 25f)); // noeud
            Part(root, PrimitiveType.Sphere, _ribbon, new Vector3(0.05f, 0.31f, 0f), new Vector3(0.1f, 0.06f, 0.07f), Quaternion.Euler(0f, 0f, -25f));
            root.localScale = Vector3.one * 0.85f;
            // L'étincelle, au-dessus, cachée d'abord.
            var glint = new GameObject("Étincelle").transform;
            glint.SetParent(root, false);
            // This starting height is replaced by Animate with 0.42 plus the lift as soon as the
            // glint runs.
            glint.localPosition = new Vector3(0f, 0.5f, 0f);
            Part(glint, PrimitiveType.Cube, _spark, Vector3.zero, new Vector3(0.75f, 0.08f, 0.02f));
            Part(glint, PrimitiveType.Cube, _spark, Vector3.zero, new Vector3(0.08f, 0.75f, 0.02f));
            Part(glint, PrimitiveType.Cube, _spark, Vector3.zero, new Vector3(0.34f, 0.06f, 0.02f), Quaternion.Euler(0f, 0f, 45f));
            Part(glint, PrimitiveType.Cube, _spark, Vector3.zero, new Vector3(0.34f, 0.06f, 0.02f), Quaternion.Euler(0f, 0f, -45f));
            Part(glint, PrimitiveType.Sphere, _game.Theme.GoldHeart, Vector3.zero, new Vector3(0.16f, 0.16f, 0.04f));
            // The glint starts hidden; Animate turns it on only while it plays.
            glint.gameObject.SetActive(false);
            return new Box { Root = root, Glint = glint };
        }

        /// <summary>L'étincelle palpite, à intervalles choisis : un cadeau, puis un autre.</summary>
        private void Animate()
        {
            // Glints follow scaled time and Time.deltaTime, unlike the unscaled session timers, so
            // they freeze when the game's time scale is zero.
            var cam = Camera.main;
            float now = Time.time;
            bool running = false;
            foreach (var box in _boxes.Values) running |= box.GlintAge >= 0f;
            // A new glint starts only when none is running and the random pause has passed;
            // _nextGlint starts at zero, so the first box glints right away.
            if (!running && now >= _nextGlint && _boxes.Count > 0)
            {
                // Le suivant par numéro ; si on a dépassé le plus grand, on reprend au premier.
                Box pick = null;
                int pickId = int.MaxValue;
                int lowest = int.MaxValue;
                Box lowestBox = null;
                foreach (var pair in _boxes)
                {
                    if (pair.Key > _lastGlintId && pair.Key < pickId) { pickId = pair.Key; pick = pair.Value; }
                    if (pair.Key < lowest) { lowest = pair.Key; lowestBox = pair.Value; }
                }
                // With ids 3, 7 and 12 and a last glint of 7, the next pick is 12. After 12
                // nothing is larger, so it wraps to 3.
                if (pick == null) { pick = lowestBox; pickId = lowest; }
                _lastGlintId = pickId;
                pick.GlintAge = 0f;
                pick.Glint.gameObject.SetActive(true);
            }
            foreach (var box in _boxes.Values)
            {
                if (box.GlintAge < 0f) continue;
                box.GlintAge += Time.deltaTime;
                float t = box.GlintAge / GlintSeconds;
                if (t >= 1f)
                {
                    box.GlintAge = -1f;
                    box.Glint.gameObject.SetActive(false);
                    // After each glint ends, the next one waits a random 1.3 to 2.8 seconds.
                    _nextGlint = now + UnityEngine.Random.Range(1.3f, 2.8f);
                    continue;
                }
                // The pulse rises from 0 to 1 at mid-glint and back to 0. It is squared for a
                // sharper flash, and 0.05 keeps the glint from vanishing completely.
                float pulse = Mathf.Sin(t * Mathf.PI);
                // At 21 units the distance ratio is 3, giving three times the scale and a final
                // lift of 0.12 + 0.5 = 0.62. The clamp keeps the ratio between 1 and 9.
                float up = cam != null ? Mathf.Clamp(Vector3.Distance(cam.transform.position, box.Root.position) / GlintNearDistance, 1f, 9f) : 1f;
                float lift = (0.12f + 0.25f * (up - 1f)) * t;
                // The glint faces the camera and turns a quarter circle over its lifetime.
                if (cam != null) box.Glint.rotation = Quaternion.LookRotation(
                    box.Glint.position - cam.transform.position, cam.transform.up) * Quaternion.Euler(0f, 0f, t * 90f);
                box.Glint.localPosition = new Vector3(0f, 0.42f + lift, 0f);
                box.Glint.localScale = Vector3.one * ((pulse * pulse + 0.05f) * up);
            }
        }

        private static void Part(Transform parent, PrimitiveType type, Material material, Vector3 position,
                                 Vector3 scale, Quaternion? rotation = null)
        {
            var meshRenderer = PrimitiveMeshes.Spawn(parent, type, material, position, scale,
                    rotation).GetComponent<MeshRenderer>();
            // Spheres, and parts without a material, never cast shadows; cubes with a material do.
            meshRenderer.shadowCastingMode = type == PrimitiveType.Sphere || material == null
                ? UnityEngine.Rendering.ShadowCastingMode.Off
                : UnityEngine.Rendering.ShadowCastingMode.On;
            // The check relies on the glint object's exact name, so renaming it in CreateBox would
            // make its parts cast and receive shadows.
            if (parent.name == "Étincelle")
            {
                // Ni ombre portée, ni ombre reçue.
                meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                meshRenderer.receiveShadows = false;
            }
        }
    }
}

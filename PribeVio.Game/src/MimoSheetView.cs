/*
 * Draws the card of one selected mimo in the lower right corner of the screen. Initialize wires
 * the view to the game and the mimo renderer and subscribes to Popups.Opened. TryPick projects
 * every villager to the screen, and Open stores the nearest one within the radius. OnGUI then
 * draws the card each frame while a mimo is set and the menu is closed. The selection is cleared
 * by another popup opening, by the mimo leaving the village, or by the close button.
 */
using System.Collections.Generic;
using System.Text;
using PribeVio.Simulation;
using PribeVio.Simulation.Data;
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>The card of one mimo, opened by tapping it in the village: what it is doing, its mood and
    /// what raises or lowers it, its energy, work, home, family, friends and rhythm.</summary>
    public sealed class MimoSheetView : MonoBehaviour
    {
        private GameBootstrap _game;
        private MimoView _mimoView;
        private Camera _camera;
        private Mimo _mimo;

        /// <summary>The mimo whose card is open, or null.</summary>
        public Mimo Current => _mimo;
        /// <summary>
        /// Reset to the top on each Open.
        /// </summary>
        private Vector2 _scroll;
        /// <summary>
        /// Set on each OnGUI; when true, DrawFactors narrows its columns by the scrollbar's width.
        /// </summary>
        private bool _scrolls;

        /// <summary>
        /// Must run before OnGUI or TryPick, which use these fields unchecked. Camera.main is read
        /// only here, and with no main camera at that moment TryPick always returns false.
        /// </summary>
        public void Initialize(GameBootstrap game, MimoView mimoView)
        {
            _game = game;
            _mimoView = mimoView;
            _camera = Camera.main;
            Popups.Opened += OnPopupOpened;
        }

        private void OnDestroy() => Popups.Opened -= OnPopupOpened;

        /// <summary>Opening another panel closes this one.</summary>
        private void OnPopupOpened(object window)
        {
            // When the opened window is this view itself, the card stays open.
            if (!ReferenceEquals(window, this)) _mimo = null;
        }

        public void Open(Mimo mimo)
        {
            Popups.Open(this);
            _mimo = mimo;
            _scroll = Vector2.zero;
        }

        public void Close() => _mimo = null;

        /// <summary>A screen tap near a mimo opens its card.</summary>
        public bool TryPick(Vector2 screenPosition) => TryPick(screenPosition, PickRadius);

        /// <summary>Opens the card of the mimo closest to the tap within the radius.</summary>
        public bool TryPick(Vector2 screenPosition, float radius)
        {
            if (_camera == null) return false;
            // The ring shrinks to each closer hit, so the nearest mimo within the radius wins; on
            // a tie, the first one in Evtador order stays. With radius 34 and a scale of 2, mimos
            // 50 and 30 pixels away both qualify, and the one at 30 is picked.
            var ring = radius * UiBlocker.Scale;
            Mimo picked = null;
            foreach (var mimo in _game.Village.Evtador)
            {
                // Mimos the renderer gives no position for, or that lie behind the camera, are
                // never picked.
                if (!TryGetScreenPosition(mimo, out var screen)) continue;
                var distance = Vector2.Distance(screen, screenPosition);
                if (distance < ring)
                {
                    ring = distance;
                    picked = mimo;
                }
            }
            if (picked == null) return false;
            Open(picked);
            return true;
        }

        private bool TryGetScreenPosition(Mimo mimo, out Vector2 screen)
        {
            screen = default;
            if (!_mimoView.TryGetPosition(mimo.Id, out var world)) return false;
            // The projected point is lifted 0.35 units along the surface normal at the mimo's
            // tile.
            var lift = WorldSpace.Normal(WorldSpace.FlatTileCenter(mimo.Tile));
            var point = _camera.WorldToScreenPoint(world + lift * 0.35f);
            // A z of zero or less means the point is behind the camera. The result is in Unity
            // screen space with its origin at the bottom left, which is the space the tap position
            // must use.
            if (point.z <= 0f) return false;
            screen = point;
            return true;
        }

        private static readonly Color Sand = new Color(0.95f, 0.89f, 0.74f, 0.97f);
        private static readonly Color SandEdge = new Color(0.66f, 0.55f, 0.38f, 1f);
        private static readonly Color Ink = new Color(0.13f, 0.1f, 0.07f);
        private static readonly Color Soft = new Color(0.42f, 0.33f, 0.22f);
        private static readonly Color Good = new Color(0.22f, 0.52f, 0.24f);
        private static readonly Color Bad = new Color(0.72f, 0.24f, 0.18f);
        private static readonly Color Gold = new Color(1f, 0.82f, 0.35f);

        /// <summary>
        /// Built once by CreateStyles on the first OnGUI, since GUI.skin is only usable there; a
        /// null _name means they are not built yet.
        /// </summary>
        private GUIStyle _name, _line, _small, _heading, _factor, _button;
        /// <summary>
        /// These lists and the builder are reused every frame instead of allocated. _people and
        /// _text are shared by several helpers. Each helper clears or refills them and is done with
        /// them before the next one runs, so those helpers must not call one another.
        /// </summary>
        private readonly List<MoodFactor> _boosts = new List<MoodFactor>();
        private readonly DragScroll _drag = new DragScroll();
        private readonly List<MoodFactor> _drags = new List<MoodFactor>();
        private readonly List<Friendship> _friends = new List<Friendship>();
        private readonly List<Mimo> _people = new List<Mimo>();
        private readonly List<MimoTraits> _traits = new List<MimoTraits>();
        private readonly StringBuilder _text = new StringBuilder();
        private void OnGUI()
        {
            // With the menu open, the card hides but keeps its mimo.
            if (_mimo == null || _game.IsMenuOpen) return;
            // A mimo gone from Evtador closes the card instead of drawing stale data.
            if (!IsInVillage(_mimo))
            {
                _mimo = null;
                return;
            }

            // A lower depth draws above GUI code that has a higher one.
            GUI.depth = -20;
            // From here on, every rect is in the units of UiBlocker.Matrix.
            GUI.matrix = UiBlocker.Matrix;
            CreateStyles();
            DrawMarker();

            var w = UiBlocker.Width;
            var h = UiBlocker.Height - BuildController.ReservedHeight - 8f;
            // Card height is the last measured content height plus 16 of vertical padding and 44
            // for the button row. It is capped at the space above the build bar minus 82. With
            // content of 320 and h of 400, height is 380 and the body is capped at 318, so the
            // card scrolls. The 0.5 slack keeps rounding from toggling the scrollbar.
            var height = _contentHeight + 16f + 44f;
            var body = Mathf.Min(height, h - 82f);
            var needsScroll = height > body + 0.5f;
            _scrolls = needsScroll;
            var rect = new Rect(w - PanelW - 10f, h - body, PanelW, body);
            UiBlocker.Register(rect);
            Fill(new Rect(rect.x - 2f, rect.y - 2f, rect.width + 4f, rect.height + 4f), SandEdge);
            Fill(rect, Sand);

            var village = _game.Village;
            var sheet = MimoQueries.GetSheet(village, _mimo);

            // The content of the sheet, in order; the whole of it scrolls vertically when it does not fit.
            var content = new Rect(rect.x + 12f, rect.y + 8f, rect.width - 24f, rect.height - 16f);
            // Moves 22 units left when the scrollbar shows, so the two do not overlap. The close
            // press is read here, before any content, but applied only at the end, so the rest of
            // the frame still has a mimo to draw.
            var close = new Rect(rect.xMax - 40f - (needsScroll ? 22f : 0f), rect.y + 6f, 32f, 32f);
            var closeWasFirst = Popups.CloseButtonFirst(close);

            GUILayout.BeginArea(content);
            if (needsScroll)
            {
                // Drag scrolling is applied before BeginScrollView, so this frame already uses the
                // dragged position. The 36 units left below hold the button row.
                _scroll = _drag.Apply(new Rect(0f, 0f, content.width, content.height - 36f), _scroll);
                _scroll = GUILayout.BeginScrollView(_scroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar,
                                                    GUILayout.Height(content.height - 36f));
            }

            GUILayout.Label(sheet.Name, _name);
            GUILayout.Label(Identity(sheet), _small);
            var doing = MimoQueries.GetDoing(village, _mimo, out var place, out var resource);
            GUILayout.Label("<b>En ce moment</b> : " + GameTexts.Doing(doing, place, resource), _line);
            // Children never show this warning. Days left are the departure threshold minus the
            // hungry days, with a floor of 1: with a threshold of 3, 2 hungry days give 1, and 4
            // give -1, which is shown as 1.
            if (_mimo.HungryDays > 0 && _mimo.IsAdult)
            {
                var daysBeforeLeaving = Mathf.Max(1, village.Settings.HungryDaysBeforeDeparture - _mimo.HungryDays);
                // The content color is saved and restored so that only this label turns red.
                var before = GUI.contentColor;
                GUI.contentColor = Bad;
                GUILayout.Label($"A faim depuis {_mimo.HungryDays} {(_mimo.HungryDays > 1 ? "nuits" : "nuit")} : partira avec son " +
                                $"foyer dans {daysBeforeLeaving} {(daysBeforeLeaving > 1 ? "jours" : "jour")}", _factor);
                GUI.contentColor = before;
            }

            DrawMood(sheet);
            DrawEnergy(village);
            GUILayout.Space(4);

            // Recomputed every frame, so the lists follow live changes while the card is open.
            MimoQueries.GetMoodBoosts(village, _mimo, _boosts);
            MimoQueries.GetMoodDrags(village, _mimo, _drags);
            GUILayout.BeginHorizontal();
            DrawFactors("Ce qui lui fait du bien", _boosts, true);
            DrawFactors("Ce qui lui pèse", _drags, false);
            GUILayout.EndHorizontal();
            GUILayout.Space(4);

            GUILayout.Label(Work(sheet), _line);
            GUILayout.Label(sheet.Home != null
                                ? "<b>Maison</b> : " + GameTexts.Name(sheet.Home.Def.Id) + (_mimo.HasWarmHome ? ", bien chaude l'hiver" : "")
                                : "<b>Maison</b> : aucune", _line);
            GUILayout.Label(Family(sheet), _line);
            GUILayout.Label(Friends(), _line);
            GUILayout.Label(Rhythm(village), _line);

            {
                // A 1x1 rect at the end of the content; its bottom on the Repaint pass (Layout only hands out a dummy rect) gives the
                // next frame's height, which is why _contentHeight starts at an estimate.
                var endRect = GUILayoutUtility.GetRect(1f, 1f);
                if (Event.current.type == EventType.Repaint) _contentHeight = endRect.yMax;
            }
            // Closed only when it was opened above, which keeps the layout groups matched.
            if (needsScroll) GUILayout.EndScrollView();

            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Voir", _button, GUILayout.Height(30f)))
                _game.CameraRig?.LookAt(WorldSpace.FlatTileCenter(_mimo.Tile));
            GUILayout.EndHorizontal();

            GUILayout.EndArea();
            Popups.DrawCloseOnTop(close);
            if (closeWasFirst) _mimo = null;
        }

        /// <summary>
        /// Compares references, not ids, so only this very object counts; the search is linear and
        /// runs each frame.
        /// </summary>
        private bool IsInVillage(Mimo mimo)
        {
            foreach (var candidate in _game.Village.Evtador)
                if (ReferenceEquals(candidate, mimo)) return true;
            return false;
        }

        /// <summary>Its pace, its schedule and its appetite in words, then its tiredness, schooling and tools.</summary>
        private string Rhythm(Village village)
        {
            var settings = village.Settings;
            var walk = village.WalkFactor(_mimo);
            var offset = village.ScheduleOffsetHours(_mimo);
            var hunger = village.EatBelow(_mimo) - settings.EatBelowSatiety;
            // Each trait is put into words only past a dead band. A walk factor of 1.05 or more is
            // fast and 0.95 or less is slow. A schedule offset of 0.15 hours either way makes an
            // early or late riser. An eat threshold 0.02 above or below the village default means
            // a quick or small appetite. For example, a walk factor of 1.1 reads as marche vite.
            var pace = walk >= 1.05f ? "marche vite" : walk <= 0.95f ? "marche lentement" : "marche d'un bon pas";
            var clock = offset <= -0.15f ? "lève-tôt" : offset >= 0.15f ? "couche-tard" : "toujours à l'heure";
            var appetite = hunger >= 0.02f ? "a vite faim"
                         : hunger <= -0.02f ? "petit appétit" : "mange à heures fixes";

            // Thresholds are shown as whole percents, so 0.3 reads as 30.
            int tiredPercent = Mathf.RoundToInt(settings.TiredBelowEnergy * 100f), restedPercent = Mathf.RoundToInt(settings.RestedFromEnergy * 100f);
            // Tiredness comes first. Otherwise the run of low-energy days is told, and nothing is
            // added when there is none. A TiredWalkSpeedFactor of 0.8 is shown as 20 % slower.
            var tiredExplained = _mimo.IsTired
                ? $" <color=#9a3412><b>Fatigué</b> : il marche {Mathf.RoundToInt((1f - settings.TiredWalkSpeedFactor) * 100f)} % moins vite et ralentit son " +
                  $"bâtiment ; une journée sans passer sous {restedPercent} % d'énergie le remettra d'aplomb.</color>"
                : _mimo.LowEnergyDays > 0
                    ? $" Épuisé (sous {tiredPercent} % d'énergie) {_mimo.LowEnergyDays} jour{(_mimo.LowEnergyDays > 1 ? "s" : "")} d'affilée : fatigué au-delà de " +
                      $"{settings.TiredAfterLowEnergyDays}."
                    : string.Empty;
            // School days appear only for an uneducated child who has started school.
            var schooled = village.IsEducated(_mimo) ? " Instruit : il fait travailler son bâtiment plus vite."
                         : !_mimo.IsAdult && _mimo.SchoolDays > 0 ? $" À l'école : {_mimo.SchoolDays} jour{(_mimo.SchoolDays > 1 ? "s" : "")} sur {settings.SchoolDaysToEducate}."
                         : string.Empty;
            tiredExplained += schooled;
            var day = village.Clock.Day;
            var tooled = _mimo.HasToolsOn(day) ? $" Il a des outils de bronze encore {_mimo.ToolsUntilDay - day} jour{(_mimo.ToolsUntilDay - day > 1 ? "s" : "")} : il travaille plus vite." : string.Empty;

            return $"<b>Son rythme</b> : {pace}, {clock}, {appetite}.{tiredExplained}{tooled}";
        }

        private string Identity(MimoSheet sheet)
        {
            _text.Clear();
            // A child shows its age and its days to adulthood, each singular or plural. Traits
            // follow after a middle dot, separated by commas, and then the art name when GameTexts
            // returns one.
            if (sheet.Stage == LifeStage.Child)
                _text.Append("Petit mimo").Append(", ").Append(sheet.AgeDays).Append(sheet.AgeDays > 1 ? " jours" : " jour")
                     .Append(" (adulte dans ").Append(sheet.DaysUntilAdult).Append(sheet.DaysUntilAdult > 1 ? " jours)" : " jour)");
            else
                _text.Append("Adulte, ").Append(sheet.AgeDays).Append(" jours");

            MimoQueries.GetTraits(_mimo, _traits);
            for (var i = 0; i < _traits.Count; i++) _text.Append(i == 0 ? " · " : ", ").Append(GameTexts.Trait(_traits[i]));

            var art = GameTexts.ArtName(sheet.Art);
            if (art != null) _text.Append(" · ").Append(art);
            return _text.ToString();
        }

        private void DrawMood(MimoSheet sheet)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("<b>Humeur</b>", _line, GUILayout.Width(66f));
            var bar = GUILayoutUtility.GetRect(130f, 20f, GUILayout.Width(130f));
            bar = new Rect(bar.x, bar.y + 5f, bar.width, 12f);
            Fill(bar, new Color(0f, 0f, 0f, 0.15f));
            // Happiness is clamped to 0..1. At 0.75, the fill is 97.5 of the 130 units wide,
            // colored three quarters of the way from Bad to Good, and the label reads 75 %.
            var fill = Mathf.Clamp01(sheet.Happiness);
            Fill(new Rect(bar.x, bar.y, bar.width * fill, bar.height), Color.Lerp(Bad, Good, fill));
            var trend = sheet.Trend switch { MoodTrend.Rising => "  en hausse", MoodTrend.Falling => "  en baisse", _ => "" };
            GUILayout.Label($" {Mathf.RoundToInt(fill * 100f)} %{trend}", _line);
            GUILayout.EndHorizontal();
        }

        /// <summary>The energy bar, with the tiredness threshold drawn in.</summary>
        private void DrawEnergy(Village village)
        {
            var settings = village.Settings;
            GUILayout.BeginHorizontal();
            GUILayout.Label("<b>Énergie</b>", _line, GUILayout.Width(66f));
            var bar = GUILayoutUtility.GetRect(130f, 20f, GUILayout.Width(130f));
            bar = new Rect(bar.x, bar.y + 5f, bar.width, 12f);
            Fill(bar, new Color(0f, 0f, 0f, 0.15f));
            var fill = Mathf.Clamp01(_mimo.Energy);
            Fill(new Rect(bar.x, bar.y, bar.width * fill, bar.height), Color.Lerp(Bad, Good, fill));
            // Two marks: the level below which it tires, and the level it must come back to.
            Fill(new Rect(bar.x + bar.width * settings.TiredBelowEnergy - 1f, bar.y - 2f, 2f, bar.height + 4f), Ink);
            // The rested mark is drawn at 45 % alpha to set it apart from the tired mark. Each
            // mark is 2 units wide, centered on its level, and overhangs the bar by 2 above and
            // below.
            Fill(new Rect(bar.x + bar.width * settings.RestedFromEnergy - 1f, bar.y - 2f, 2f, bar.height + 4f), new Color(Ink.r, Ink.g, Ink.b, 0.45f));
            var resting = _mimo.Activity == MimoActivity.Sleeping ? "  dort" : "";
            GUILayout.Label($" {Mathf.RoundToInt(fill * 100f)} %{resting}", _line);
            GUILayout.EndHorizontal();
        }

        private void DrawFactors(string title, List<MoodFactor> factors, bool boosts)
        {
            // Half the inner panel width: (330 - 24) / 2 = 153, or 143 when the scrollbar takes
            // 20.
            var width = (PanelW - 24f - (_scrolls ? 20f : 0f)) * 0.5f;
            GUILayout.BeginVertical(GUILayout.Width(width));
            GUILayout.Label(title, _heading, GUILayout.Width(width - 6f));
            if (factors.Count == 0) GUILayout.Label(boosts ? "pas grand-chose" : "rien, tout va bien", _small);
            var previous = GUI.contentColor;
            GUI.contentColor = boosts ? Good : Bad;
            // At most MoodLines factors are listed, each as its contribution or shortfall times
            // 100, rounded.
            for (var i = 0; i < factors.Count && i < MimoSheetView.MoodLines; i++)
            {
                var factor = factors[i];
                var points = Mathf.RoundToInt((boosts ? factor.Contribution : factor.Shortfall) * 100f);
                var text = boosts ? GameTexts.MoodBoost(factor.Kind) : GameTexts.MoodDrag(factor.Kind);
                if (boosts && factor.Kind == MoodFactorKind.Home && _mimo.HasWarmHome) text = "Sa maison, bien chaude";
                GUILayout.Label($"{text} {(boosts ? "+" : "−")}{points}", _factor);
            }
            GUI.contentColor = previous;
            GUILayout.EndVertical();
        }

        private static string Work(MimoSheet sheet)
        {
            // Stage is checked first, so a child never shows a workplace.
            if (sheet.Stage == LifeStage.Child) return "<b>Travail</b> : l'âge de jouer";
            if (sheet.Workplace == null) return "<b>Travail</b> : sans emploi";
            var building = GameTexts.Name(sheet.Workplace.Def.Id);
            return sheet.IsBuilder ? "<b>Travail</b> : bâtisseur (" + building + ")" : "<b>Travail</b> : " + building;
        }

        private string Family(MimoSheet sheet)
        {
            var village = _game.Village;
            _text.Clear().Append("<b>Foyer</b> : ");
            MimoQueries.GetPartners(_mimo, _people);
            // Partners are appended before _people is refilled with the children; the children's
            // part is left out when there are none.
            if (_people.Count == 0) _text.Append("seul");
            else AppendNames(_text.Append("avec "), _people);

            MimoQueries.GetChildrenRaised(village, _mimo, _people);
            if (_people.Count > 0) AppendNames(_text.Append(" ; enfants : "), _people);
            return _text.ToString();
        }

        private string Friends()
        {
            _text.Clear().Append("<b>Amis</b> : ");
            // Asks for at most FriendsShown friends; an ellipsis marks that the mimo has more
            // friends than are listed.
            MimoQueries.GetClosestFriends(_game.Village, _mimo, _friends, FriendsShown);
            if (_friends.Count == 0) return _text.Append("pas encore").ToString();
            for (var i = 0; i < _friends.Count; i++) _text.Append(i == 0 ? "" : ", ").Append(_friends[i].Friend.Name);
            if (_mimo.FriendCount > _friends.Count) _text.Append("…");
            return _text.ToString();
        }

        private static void AppendNames(StringBuilder text, List<Mimo> evtador)
        {
            for (var i = 0; i < evtador.Count; i++) text.Append(i == 0 ? "" : ", ").Append(evtador[i].Name);
        }

        /// <summary>The heart above the mimo whose card is open.</summary>
        private void DrawMarker()
        {
            if (!TryGetScreenPosition(_mimo, out var screen)) return;
            // Bobs 3 units up and down on unscaled time, so it keeps moving even when the time
            // scale is zero. It sits PickRadius above the projected point.
            var bob = Mathf.Sin(Time.unscaledTime * 3f) * 3f;
            var gui = UiBlocker.ScreenToGui(screen) + new Vector2(0f, bob - PickRadius);
            var previous = GUI.color;
            GUI.color = Gold;
            GUI.DrawTexture(new Rect(gui.x - 11f, gui.y - 11f, 22f, 22f), UiTextures.Heart(true));
            GUI.color = previous;
        }

        private static void Fill(Rect rect, Color color)
        {
            var previous = GUI.color;
            GUI.color = color;
            // A white texture tinted by GUI.color gives a flat rect of that color. The previous
            // color is restored so later draws are untouched.
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = previous;
        }

        private void CreateStyles()
        {
            if (_name != null) return;
            _name = new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold };
            _name.normal.textColor = Ink;
            _line = new GUIStyle(GUI.skin.label) { fontSize = 14, richText = true, wordWrap = true, margin = new RectOffset(0, 0, 1, 1) };
            _line.normal.textColor = Ink;
            // These styles copy _line, so they keep its rich text, wrapping and margins.
            _small = new GUIStyle(_line) { fontSize = 13 };
            _small.normal.textColor = Soft;
            _heading = new GUIStyle(_line) { fontSize = 13, fontStyle = FontStyle.Bold, wordWrap = true };
            _heading.normal.textColor = Ink;
            _factor = new GUIStyle(_line) { fontSize = 13 };
            _factor.normal.textColor = Color.white;
            _button = new GUIStyle(GUI.skin.button) { fontSize = 14 };
        }

        /// <summary>
        /// PickRadius sets both the default tap radius and the marker's height above the mimo.
        /// </summary>
        private const float PanelW = 330f, PanelH = 372f, PickRadius = 34f;
        public const float TightPickRadius = 14f;
        private const int MoodLines = 3, FriendsShown = 3;
        /// <summary>
        /// An estimate used until the first repaint measures the real content.
        /// </summary>
        private float _contentHeight = 320f;
    }
}

/*
 * Turns simulation events into a short banner. Initialize subscribes to the game's events, and
 * OnDestroy unsubscribes. OnEvent turns a festival or a season start into a title and text and
 * stamps the unscaled time. OnGUI then draws that banner for six seconds, fading in over 0.3 s and
 * out over the last 0.8 s. Events during catch-up or the showcase are dropped, and drawing is
 * skipped while a menu, the welcome screen or a full-screen view is open.
 */
using PribeVio.Simulation;
using PribeVio.Simulation.World;
using UnityEngine;

namespace PribeVio.Game
{
    // Shows a short banner near the top of the screen when a festival is held
    // or a new season begins, with the state of the winter reserves.
    public sealed class BannerView : MonoBehaviour
    {
        private static readonly Color Sand = new Color(0.95f, 0.89f, 0.74f, 0.97f);
        private static readonly Color SandEdge = new Color(0.66f, 0.55f, 0.38f, 1f);
        private static readonly Color Ink = new Color(0.13f, 0.1f, 0.07f);
        private GameBootstrap _game;
        /// <summary>
        /// Together with a null title, this start value keeps the banner hidden until the first
        /// Show.
        /// </summary>
        private float _shownAt = -100f;
        private string _title, _text;
        private GUIStyle _titleStyle, _textStyle;

        private const float Width = 560f;
        // A banner asks only a glance of the player and then fades away.
        private const float ShowSeconds = 6f, FadeSeconds = 0.8f;
        // Translucent, so the ground shows through.
        private const float BannerFillAlpha = 0.25f;
        private const float BannerEdgeAlpha = 0.35f;

        public void Initialize(GameBootstrap game)
        {
            _game = game;
            // Each call adds another handler, so Initialize is meant to run once.
            _game.EventRaised += OnEvent;
        }

        private void OnDestroy()
        {
            if (_game != null) _game.EventRaised -= OnEvent;
        }

        private void OnEvent(SimulationEvent e)
        {
            if (_game.IsCatchingUp || _game.IsShowcase) return;
            Village village = _game.Village;
            switch (e.Type)
            {
                case SimulationEventType.FestivalStarted:
                    // For festivals, Count holds the number of dancers; for season starts, it
                    // holds the season.
                    Show("Fête de l'Arbre de vie !", string.Format("{0} evtador viennent danser la ronde autour de l'Arbre.", e.Count));
                    break;
                case SimulationEventType.SeasonStarted:
                    Show(SeasonTitle((Season)e.Count), SeasonText(village));
                    break;
            }
        }

        private void Show(string title, string text)
        {
            _title = title;
            _text = text;
            _shownAt = Time.unscaledTime;
        }

        private static string SeasonTitle(Season season)
        {
            switch (season)
            {
                case Season.Spring: return "Le printemps commence";
                case Season.Summer: return "L'été commence";
                case Season.Autumn: return "L'automne commence";
                // The default branch covers Winter and any other value.
                default: return "L'hiver commence";
            }
        }

        private static string SeasonText(Village village)
        {
            int horizon = village.WinterDaysAhead;
            // In winter the sentence reports WinterDaysAhead; otherwise it reports
            // DaysUntilWinter. The reserve sentence follows either way.
            string stage = village.IsWinter
                ? string.Format("{0} jours d'hiver à passer.", horizon)
                : string.Format("L'hiver dans {0} jours.", village.DaysUntilWinter);
            return stage + " " + ReserveSentence(village);
        }

        private static string ReserveSentence(Village village)
        {
            float food = village.WinterFoodDays;
            int horizon = village.WinterDaysAhead;
            // Food has three tiers against the horizon: with 20 days ahead, 20 or more covers it,
            // 15 asks to keep storing, and 8 is urgent. Wood has two tiers, and {0:0} rounds to
            // whole days.
            string foodPart = food >= horizon
                ? "La nourriture couvre tout l'hiver."
                : food >= horizon * 0.5f
                    ? string.Format("La nourriture couvre {0:0} jours d'hiver sur {1} : continue de stocker.", food, horizon)
                    : string.Format("La nourriture ne couvre que {0:0} jours d'hiver sur {1} : il faut en stocker !", food, horizon);
            float wood = village.WinterWoodNights;
            string woodPart = wood >= horizon
                ? " Le bois de chauffage aussi."
                : string.Format(" Le bois chauffe les maisons {0:0} nuits sur {1} : il en faut plus.", wood, horizon);
            return foodPart + woodPart;
        }

        private void OnGUI()
        {
            if (_game == null || _game.IsMenuOpen || _game.IsShowcase || WelcomeView.IsShowing || _game.IsFullScreenOpen) return;
            // A lower depth draws over GUI with a higher depth.
            GUI.depth = -5;
            GUI.matrix = UiBlocker.Matrix;
            CreateStyles();

            float width = UiBlocker.Width;
            float top = 74f;
            float age = Time.unscaledTime - _shownAt;
            // Styles are built before this age check, since CreateStyles needs GUI.skin inside
            // OnGUI.
            if (_title == null || age > ShowSeconds) return;
            // Fades in over the first 0.3 s and out over the last 0.8 s. Age 0.15 gives 0.5, and
            // so does age 5.6.
            float alpha = age > ShowSeconds - FadeSeconds ? (ShowSeconds - age) / FadeSeconds : Mathf.Clamp01(age / 0.3f);

            // The height comes from wrapping the text inside 32 px of padding. The banner is
            // centred on UiBlocker's width, 104 px from the top.
            float height = _textStyle.CalcHeight(new GUIContent(_text), Width - 32f);
            Rect rect = new Rect((width - Width) * 0.5f, top + 30f, Width, 44f + height);
            Color previous = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, alpha);
            // The border rect is 2 px larger on each side and is drawn first, so the fill covers
            // all but its rim.
            Fill(new Rect(rect.x - 2f, rect.y - 2f, rect.width + 4f, rect.height + 4f), new Color(SandEdge.r, SandEdge.g, SandEdge.b, BannerEdgeAlpha));
            Fill(rect, new Color(Sand.r, Sand.g, Sand.b, BannerFillAlpha));
            GUI.Label(new Rect(rect.x + 16f, rect.y + 6f, rect.width - 32f, 30f), _title, _titleStyle);
            GUI.Label(new Rect(rect.x + 16f, rect.y + 36f, rect.width - 32f, height), _text, _textStyle);
            GUI.color = previous;
        }

        private void CreateStyles()
        {
            if (_titleStyle != null) return;
            _titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            _titleStyle.normal.textColor = Ink;
            _textStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, wordWrap = true, alignment = TextAnchor.UpperCenter };
            _textStyle.normal.textColor = Ink;
        }

        private static void Fill(Rect rect, Color color)
        {
            Color previous = GUI.color;
            // Multiplying by the current GUI.color alpha lets the banner fade apply to the fills
            // too.
            GUI.color = new Color(color.r, color.g, color.b, color.a * previous.a);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = previous;
        }
    }
}

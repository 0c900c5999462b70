/*
 * Draws the season popup with explanatory texts, a per-season food table and a heating row. Each
 * OnGUI pass first refreshes the cached estimates at most once a second. It then measures every
 * text to size a centred, scrollable panel, and draws the sections top to bottom, each draw method
 * returning the y where the next begins. Opening this popup goes through Popups, and any other
 * popup opening closes this one. Styles are built lazily on the first draw, because they copy
 * GUI.skin, which is only usable inside OnGUI.
 */
using System.Collections.Generic;
using System.Globalization;
using PribeVio.Simulation;
using PribeVio.Simulation.Data;
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>
    /// The season popup : what the ring around the minimap means, what winter does to the
    /// village, and what each food the village has and its heating wood come to in each season.
    /// </summary>
    public sealed class SeasonsView : MonoBehaviour
    {
        private const float Width = 760f;
        private const float RowHeight = 26f;
        private const float NameWidth = 170f;
        private const float SeasonWidth = 92f;
        private const float ReserveWidth = 110f;

        /// <summary>
        /// Set by Initialize, which must run before the first OnGUI, since OnGUI reads the village
        /// and menu state from it without a null check.
        /// </summary>
        private GameBootstrap _game;
        private IconFactory _icons;
        private readonly DragScroll _drag = new DragScroll();
        private Vector2 _scroll;
        /// <summary>
        /// Unscaled time before which Estimate skips its rebuild; Open resets it to zero so a
        /// freshly opened popup shows current numbers at once.
        /// </summary>
        private float _nextEstimate;
        /// <summary>
        /// Rebuilt by Estimate; _estimates is indexed in step with this list, one four-season array
        /// per food.
        /// </summary>
        private readonly List<ResourceDef> _foods = new List<ResourceDef>();
        /// <summary>
        /// Only ever grows, so arrays are reused between rebuilds; entries past _foods.Count are
        /// stale and never read.
        /// </summary>
        private readonly List<float[]> _estimates = new List<float[]>();
        /// <summary>
        /// Estimated nutrition per day for each season, indexed by the Season value; the total row
        /// doubles it into meals.
        /// </summary>
        private readonly float[] _nutrition = new float[4];

        private GUIStyle _title;
        private GUIStyle _heading;
        private GUIStyle _text;
        private GUIStyle _cell;
        private GUIStyle _button;
        private static readonly Color Sand = new Color(0.95f, 0.89f, 0.74f, 0.97f);
        private static readonly Color SandEdge = new Color(0.66f, 0.55f, 0.38f, 1f);
        private static readonly Color Ink = new Color(0.13f, 0.10f, 0.07f);
        private static readonly Color Soft = new Color(0.42f, 0.33f, 0.22f);
        private static readonly Color CurrentSeason = new Color(1f, 0.82f, 0.35f, 0.35f);

        private const string Wood = "wood";
        private const float Meals = 2f; // a mimo eats twice a day

        public bool IsOpen { get; private set; }

        public void Initialize(GameBootstrap game, IconFactory icons)
        {
            _game = game;
            _icons = icons;
            // Subscribed here and removed in OnDestroy, so a destroyed view no longer receives
            // popup events.
            Popups.Opened += OnPopupOpened;
        }

        private void OnDestroy() => Popups.Opened -= OnPopupOpened;

        private void OnPopupOpened(object window)
        {
            // Popups.Open(this) also reaches this handler, so only another window's opening closes
            // the view.
            if (window != (object)this)
                IsOpen = false;
        }

        public void Open()
        {
            // Skipping the call when already open avoids announcing the same popup again on
            // repeated Open calls.
            if (!IsOpen)
                Popups.Open(this);
            IsOpen = true;
            _nextEstimate = 0f;
        }

        public void Close() => IsOpen = false;

        private void OnGUI()
        {
            // Hidden behind the menu and full-screen views without changing IsOpen, so it
            // reappears when they close.
            if (!IsOpen || _game.IsMenuOpen || _game.IsFullScreenOpen)
                return;

            GUI.depth = -20;
            GUI.matrix = UiBlocker.Matrix;
            // Must come before the height maths below, which measures text with _text.
            CreateStyles();
            Village village = _game.Village;
            // Must run before contentHeight is computed, because the table height depends on
            // _foods.Count.
            Estimate(village);
            float width = UiBlocker.Width;
            float height = UiBlocker.Height;
            const float top = 82f;
            float bottom = height - BuildController.ReservedHeight - 8f;
            float w = Mathf.Min(Width, width - 20f);
            float viewWidth = w - 48f;
            string ringText = RingText(village);
            string winterText = WinterText(village);
            string reserveText = ReserveText(village);
            string heatingText = HeatingText(village);
            // Mirrors the vertical steps of DrawSection, DrawTable and DrawHeating: three
            // sections, a table with a header row, one row per food and a total row plus its
            // footer, then the heating block. Any change to those draw methods must be matched
            // here, or the scroll area clips content or leaves empty space.
            float contentHeight =
                8f + Section(ringText, viewWidth) + Section(winterText, viewWidth) +
                Section(reserveText, viewWidth) +
                34f + (_foods.Count + 2) * RowHeight + 66f +
                34f + RowHeight + 4f + _text.CalcHeight(new GUIContent(heatingText), viewWidth) + 10f;
            // 54 covers the title strip and margins around the scroll view, which starts 50 below
            // the panel top and is 58 shorter. The panel is capped to the free space between the
            // top bar and the build bar.
            float h = Mathf.Min(54f + contentHeight, bottom - top);
            // Centred horizontally and vertically in the free band, but never above top. For
            // example, a 1280-wide screen gives w = 760 and x = 260.
            Rect rect = new Rect((width - w) * 0.5f, Mathf.Max(top, (top + bottom - h) * 0.5f), w, h);
            UiBlocker.Register(rect);
            Fill(new Rect(rect.x - 2f, rect.y - 2f, rect.width + 4f, rect.height + 4f), SandEdge);
            Fill(rect, Sand);

            GUI.Label(new Rect(rect.x + 16f, rect.y + 8f, 400f, 32f), "Les saisons et l'hiver", _title);
            if (Popups.CloseButton(new Rect(rect.xMax - 46f, rect.y + 8f, 34f, 34f)))
                IsOpen = false;

            Rect view = new Rect(rect.x + 16f, rect.y + 50f, rect.width - 24f, rect.height - 58f);
            // Dragging and the scrollbar are only enabled when the measured content is taller than
            // the view.
            bool scroll = contentHeight > view.height;
            if (scroll)
                _scroll = _drag.Apply(view, _scroll);
            // 20 is taken off the content width while scrolling to leave room for the vertical
            // scrollbar.
            _scroll = GUI.BeginScrollView(view, _scroll, new Rect(0f, 0f, view.width - (scroll ? 20f : 0f), contentHeight), false, scroll);

            float y = 0f;
            y = DrawSection(y, viewWidth, "L'anneau des saisons, autour de la mini-carte", ringText);
            y = DrawSection(y, viewWidth, "L'hiver pour les evtador", winterText);
            y = DrawSection(y, viewWidth, "Le flocon de la barre du haut : les réserves de l'hiver", reserveText);
            y = DrawTable(y, viewWidth, village);
            DrawHeating(y, viewWidth, village, heatingText);
            GUI.EndScrollView();
        }

        /// <summary>
        /// Same height that DrawSection advances by, used only for the size estimate in OnGUI.
        /// </summary>
        private float Section(string text, float width) => RowHeight + _text.CalcHeight(new GUIContent(text), width) + 10f;

        private float DrawSection(float y, float width, string heading, string text)
        {
            GUI.Label(new Rect(0f, y, width, 24f), heading, _heading);
            float textHeight = _text.CalcHeight(new GUIContent(text), width);
            GUI.Label(new Rect(0f, y + RowHeight, width, textHeight), text, _text);
            return y + RowHeight + textHeight + 10f;
        }

        // --- Texts --------------------------------------------------------------------

        private static readonly string[] SeasonColorNames = { "vert", "jaune", "orange", "bleu pâle" };

        private static string RingText(Village village)
        {
            SimulationSettings s = village.Settings;
            string colors = SeasonColorNames[0] + " le printemps, " + SeasonColorNames[1] + " l'été, " +
                            SeasonColorNames[2] + " l'automne et " + SeasonColorNames[3] + " l'hiver";
            // DayOfSeason counts from zero, hence the +1 for display.
            string where = "Nous sommes au " + GameTexts.SeasonName(village.Season).ToLowerInvariant() + ", jour " +
                           (village.DayOfSeason + 1) + " sur " + s.SeasonLengthDays;
            // In winter it counts the days remaining; otherwise it counts down to winter.
            string left = village.IsWinter
                ? " : encore " + village.DaysLeftInSeason + " jours d'hiver."
                : " : l'hiver arrive dans " + village.DaysUntilWinter + " jours.";
            return "L'anneau autour de la mini-carte, c'est l'année : " + colors + ", " +
                   s.SeasonLengthDays + " jours chacune. La petite flèche " +
                   "avance d'un tour par an, et le soleil et les deux lunes tournent autour de la carte au fil de la journée. " +
                   where + left;
        }

        private static string WinterText(Village village)
        {
            return "L'hiver, la nature donne peu : les champs ne poussent pas, les baies et les champignons " +
                   "ne repoussent qu'un peu, les bêtes se cachent dans les bois et n'ont presque plus de petits. " +
                   "Les evtador mangent pourtant autant : sans réserves, ils ont faim, deviennent tristes et finissent " +
                   "par partir chercher à manger ailleurs. Sans maison, ils ont aussi froid la nuit. Les maisons se " +
                   "chauffent au bois, ou au charbon de bois vendu au marché : sans l'un ni l'autre, on y a froid " +
                   "comme dehors. Pour s'y préparer : des entrepôts remplis à l'automne, des légumes des champs, de " +
                   "la viande fumée, des enclos (le lait et la viande viennent toute l'année), une maison pour chacun " +
                   "et du bois de côté.";
        }

        private static string ReserveText(Village village)
        {
            // Food days and wood nights are compared against the days of winter still ahead;
            // reaching that count switches each phrase to "covers all winter".
            float foodDays = village.WinterFoodDays;
            float woodNights = village.WinterWoodNights;
            int need = village.WinterDaysAhead;
            // Floored so the percent only shows 100 once readiness fully reaches 1, e.g. 0.876
            // shows 87.
            int percent = Mathf.FloorToInt(village.WinterReadiness * 100f);
            string foodPart = foodDays >= need ? "la nourriture couvre tout l'hiver" : "la nourriture couvre " + foodDays.ToString("0") + " jours sur " + need;
            string woodPart = woodNights >= need ? "le bois de chauffage aussi" : "le bois chauffe " + woodNights.ToString("0") + " nuits sur " + need;
            return "Le pourcentage sous le flocon, c'est la part de l'hiver que tiendra le village : avec la nourriture rangée dans ses " +
                   "stockages, plus ce que ses récolteurs, ses chasseurs et ses enclos rapporteront encore l'hiver " +
                   "(le tableau ci-dessous), et avec le bois de ses stockages et le charbon de ses marchés pour chauffer " +
                   "les maisons ; le plus juste des deux compte. 100 % : tout l'hiver est couvert. " +
                   "Le flocon passe du rouge au vert à mesure que les réserves montent. La colonne « Réserve hiv. » montre ce qui " +
                   "est déjà mis de côté pour l'hiver (réglé dans « Stockage »). Aujourd'hui : <b>" + percent + " %</b>, " +
                   foodPart + ", " + woodPart + ".";
        }

        private float DrawTable(float y, float width, Village village)
        {
            GUI.Label(new Rect(0f, y, width, 24f), "Ce que ta nourriture rapporte par jour, saison par saison (estimation)", _heading);
            y += 30f;
            int current = (int)village.Season;
            // Highlights the current season's column across the header, every food row and the
            // total row.
            Fill(new Rect(NameWidth + current * SeasonWidth, y, SeasonWidth, (_foods.Count + 2) * RowHeight), CurrentSeason);

            for (int season = 0; season < 4; season++)
                GUI.Label(new Rect(NameWidth + season * SeasonWidth, y, SeasonWidth, RowHeight), "<b>" + GameTexts.SeasonName((Season)season) + "</b>", _cell);
            // The reserve column sits right after the four season columns.
            float reserveX = NameWidth + 4 * SeasonWidth;
            GUI.Label(new Rect(reserveX, y, ReserveWidth, RowHeight), "<b>Réserve hiv.</b>", _cell);
            y += RowHeight;
            float reserveTotal = 0f;
            for (int i = 0; i < _foods.Count; i++)
            {
                Texture2D icon = _icons.Get(_foods[i].Id);
                if (icon != null)
                    GUI.DrawTexture(new Rect(0f, y + 2f, 22f, 22f), icon);
                GUI.Label(new Rect(28f, y, NameWidth - 28f, RowHeight), GameTexts.Name(_foods[i].Id), _text);
                for (int season = 0; season < 4; season++)
                    GUI.Label(new Rect(NameWidth + season * SeasonWidth, y, SeasonWidth, RowHeight), Number(_estimates[i][season]), _cell);
                // Summed across the rows so the total row can show the whole reserve.
                float reserved = village.WinterReserve(_foods[i]);
                reserveTotal += reserved;
                GUI.Label(new Rect(reserveX, y, ReserveWidth, RowHeight), Reserve(reserved), _cell);
                y += RowHeight;
            }

            GUI.Label(new Rect(0f, y, NameWidth, RowHeight), "<b>Repas en tout</b>", _text);
            for (int season = 0; season < 4; season++)
                GUI.Label(new Rect(NameWidth + season * SeasonWidth, y, SeasonWidth, RowHeight), "<b>" + Number(_nutrition[season] * Meals) + "</b>", _cell);
            // A total under 0.5 would round to nothing, so a dash is shown instead, matching
            // Reserve.
            GUI.Label(new Rect(reserveX, y, ReserveWidth, RowHeight), reserveTotal >= 0.5f ? "<b>" + Reserve(reserveTotal) + "</b>" : "–", _cell);
            y += RowHeight;

            // The daily need: per-hour satiety decay × 24 × two meals × evtador. For example, 10
            // evtador at 0.05 per hour gives 10 × 0.05 × 24 × 2 = 24 meals.
            float mealsPerDay = village.Evtador.Count * village.Settings.SatietyDecayPerHour * 24f * Meals;
            GUI.Label(new Rect(0f, y + 4f, width, 36f),
                "Le village en mange environ <b>" + Number(mealsPerDay) + " repas</b> par jour (" + village.Evtador.Count + " evtador). Ce qui manque " +
                "l'hiver doit " + "venir des réserves. Les chiffres suivent tes récolteurs, chasseurs et fermiers d'aujourd'hui.", _text);
            // 66 leaves room for the two-line need text; OnGUI's height sum counts the same
            // amount.
            return y + 66f;
        }

        private void DrawHeating(float y, float width, Village village, string text)
        {
            GUI.Label(new Rect(0f, y, width, 24f), "Le bois pour chauffer les maisons, par nuit", _heading);
            y += 30f;
            int current = (int)village.Season;
            Fill(new Rect(NameWidth + current * SeasonWidth, y, SeasonWidth, RowHeight), CurrentSeason);
            Texture2D icon = _icons.Get(Wood);
            if (icon != null)
                GUI.DrawTexture(new Rect(0f, y + 2f, 22f, 22f), icon);
            GUI.Label(new Rect(28f, y, NameWidth - 28f, RowHeight), GameTexts.Name(Wood) + " brûlé", _text);
            float perNight = village.HeatingWoodPerNight;
            for (int season = 0; season < 4; season++)
            {
                // Heating only happens in winter, so only that column shows wood per night and the
                // others show 0.
                bool winterColumn = season == 3;
                GUI.Label(new Rect(NameWidth + season * SeasonWidth, y, SeasonWidth, RowHeight),
                    winterColumn ? "<b>" + Number(perNight) + "</b>" : "0", _cell);
            }
            // Shows the wood set aside for winter, read the same way as the food reserves.
            GUI.Label(new Rect(NameWidth + 4 * SeasonWidth, y, ReserveWidth, RowHeight),
                Reserve(village.WinterReserve(village.Definitions.Resource(Wood))), _cell);
            y += 30f;
            GUI.Label(new Rect(0f, y, width, _text.CalcHeight(new GUIContent(text), width)), text, _text);
        }

        private static string HeatingText(Village village)
        {
            float perNight = village.HeatingWoodPerNight;
            float perPerson = village.Settings.HeatingWoodPerMimo;
            string rule = "Chaque nuit d'hiver, chaque maison habitée brûle " + Number(perPerson) +
                          " bois par habitant (moins pour un mimo habillé ou dans une maison de torchis). " +
                          "Elle prend d'abord le charbon de bois d'un marché, sur un étal qui en vend : 1 charbon " +
                          "chauffe comme " + Number(village.Settings.CharcoalHeatingWood) +
                          " bois. Puis du bois, au marché, sinon à l'entrepôt le plus proche. Le charbon des " +
                          "entrepôts reste aux fours. Sans chauffage, la maison n'est pas chauffée : ses habitants " +
                          "ont froid, comme dehors.";
            // No wood burned per night means no inhabited house, so the stock figures are skipped.
            if (perNight <= 0f)
                return rule + " Aujourd'hui, personne n'habite de maison : rien à chauffer.";
            int need = village.WinterDaysAhead;
            float stockedWood = village.AvailableInStorages(village.Definitions.Resource(Wood));
            // Whatever heating stock is not plain wood in storages is counted as market charcoal,
            // in wood terms. For example, 50 heating wood with 30 in storages leaves 20.
            float stockedCharcoal = village.StockedHeatingWood - village.StockedInStorages(village.Definitions.Resource(Wood));
            // Converts that wood equivalent back into charcoal pieces, guarding against a zero
            // rate. For example, 20 at 4 wood per charcoal gives 5.
            float marketCharcoal = village.Settings.CharcoalHeatingWood > 0f
                ? stockedCharcoal / village.Settings.CharcoalHeatingWood
                : 0f;
            float heatedNights = village.WinterWoodNights;
            // Three tiers: the full winter covered, at least half of it, or less than half.
            string color = heatedNights >= need ? "#2e7d32" : heatedNights >= need * 0.5f ? "#c77a00" : "#c0392b";
            string verdict = heatedNights >= need
                ? (village.IsWinter ? "de quoi finir l'hiver." : "de quoi passer tout l'hiver.")
                : "de quoi chauffer " + Mathf.FloorToInt(heatedNights) + " nuits sur " + need + " : coupe encore du bois.";
            return rule + " Le village en brûlera <b>" + Number(perNight) + "</b> par nuit, soit <b>" + Number(perNight * need) + "</b> pour " +
                   (village.IsWinter ? "la fin de l'hiver" : "tout l'hiver") +
                   ". Tes stockages en ont " + Mathf.FloorToInt(stockedWood) +
                   (marketCharcoal >= 1f ? ", et tes marchés " + Mathf.FloorToInt(marketCharcoal) + " charbon" + (marketCharcoal >= 2f ? "s" : "") : "") +
                   " : <color=" + color + ">" + verdict + "</color>";
        }

        // --- The numbers ----------------------------------------------------------------

        private void Estimate(Village village)
        {
            // Rebuilt once a second rather than every frame.
            if (Time.unscaledTime < _nextEstimate)
                return;
            // Unscaled time keeps the refresh running while the game's time scale is zero.
            _nextEstimate = Time.unscaledTime + 1f;

            _foods.Clear();
            foreach (ResourceDef resource in village.Definitions.FoodResources)
                if (HudView.IsProducible(village, resource))
                    _foods.Add(resource);
            while (_estimates.Count < _foods.Count)
                _estimates.Add(new float[4]);
            for (int i = 0; i < _foods.Count; i++)
                for (int season = 0; season < 4; season++)
                    _estimates[i][season] = village.EstimatedFoodPerDay(_foods[i], (Season)season);
            for (int season = 0; season < 4; season++)
                _nutrition[season] = village.EstimatedNutritionPerDay((Season)season);
        }

        /// <summary>
        /// Below 0.5 shows a dash instead of a rounded zero; otherwise it shows the whole amount,
        /// e.g. 12.4 shows 12.
        /// </summary>
        private static string Reserve(float amount) =>
            amount >= 0.5f ? "<color=#3d6f9e>" + amount.ToString("0") + "</color>" : "–";

        /// <summary>
        /// Formats with at most one decimal and a French decimal comma, e.g. 12.5 shows "12,5" and
        /// 3 shows "3".
        /// </summary>
        private static string Number(float value) =>
            value.ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ',');

        private static void Fill(Rect rect, Color color)
        {
            // GUI.color is global, so it is restored after tinting to keep later labels in their
            // own colours.
            Color previous = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = previous;
        }

        private void CreateStyles()
        {
            // Built once on the first OnGUI call; after that the non-null _title skips the rest.
            if (_title != null)
                return;
            _title = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold };
            _title.normal.textColor = _title.hover.textColor = Ink;
            _heading = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold };
            _heading.normal.textColor = _heading.hover.textColor = Ink;
            _text = new GUIStyle(GUI.skin.label) { fontSize = 14, wordWrap = true, richText = true };
            _text.normal.textColor = _text.hover.textColor = Soft;
            _cell = new GUIStyle(GUI.skin.label) { fontSize = 14, alignment = TextAnchor.MiddleCenter, richText = true };
            _cell.normal.textColor = _cell.hover.textColor = Ink;
            _button = new GUIStyle(GUI.skin.button) { fontSize = 14 };
        }
    }
}

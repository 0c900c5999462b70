/*
 * Draws, with Unity's immediate-mode GUI, a 24-hour strip of the village day, the work and rest
 * spans, a slider for the village's night shortening and a fatigue summary. Initialize must run
 * first: it stores the GameBootstrap and listens to Popups.Opened, so any other window opening
 * closes this one. Toggle opens the panel through Popups.Open. Each OnGUI pass reads
 * Village.Settings afresh and writes back only NightShortening, snapped to half hours, so every
 * hour shown follows whatever the settings derive from that value.
 */
using System.Collections.Generic;
using PribeVio.Simulation;
using UnityEngine;

namespace PribeVio.Game
{
    // « Organiser la journée » window: the timeline of the day the evtador
    // follow, their work hours, and the « Nuit raccourcie » time bonus.
    //
    // The rule itself is in Village.Settings (SimulationSettings): the
    // evtador sleep less, so they work longer.
    public sealed class WorkdayView : MonoBehaviour
    {
        /// <summary>
        /// Fixed panel width; the 540-wide scroll content fits inside it along with a vertical
        /// scroll bar.
        /// </summary>
        const float Width = 560f;
        /// <summary>
        /// Full height of the content; when the screen has less room the panel is cut shorter and
        /// this height is scrolled instead.
        /// </summary>
        const float Height = 450f;

        static readonly Color Sand = new Color(0.95f, 0.89f, 0.74f, 0.97f);
        static readonly Color SandEdge = new Color(0.66f, 0.55f, 0.38f, 1f);
        static readonly Color Ink = new Color(0.13f, 0.1f, 0.07f);
        static readonly Color Soft = new Color(0.42f, 0.33f, 0.22f);
        static readonly Color WorkColor = new Color(0.93f, 0.7f, 0.3f);
        static readonly Color RestColor = new Color(0.36f, 0.42f, 0.7f);
        static readonly Color EveningColor = new Color(0.85f, 0.55f, 0.45f);
        static readonly Color FreeColor = new Color(0.62f, 0.78f, 0.55f);

        GameBootstrap _game;
        /// <summary>
        /// Null until the first OnGUI pass, when CreateStyles builds them from GUI.skin.
        /// </summary>
        GUIStyle _title, _text, _small, _hour;
        readonly DragScroll _drag = new DragScroll();
        Vector2 _scroll;

        public bool IsOpen { get; private set; }

        public void Initialize(GameBootstrap game)
        {
            _game = game;
            // One panel at a time: another window opening closes this one.
            Popups.Opened += OnPopupOpened;
        }

        void OnDestroy() => Popups.Opened -= OnPopupOpened;

        void OnPopupOpened(object window)
        {
            // Toggle's Popups.Open also raises this event for this window, so the reference check
            // stops the panel from closing itself.
            if (!ReferenceEquals(window, this)) IsOpen = false;
        }

        public void Toggle()
        {
            if (IsOpen) { IsOpen = false; return; }
            // Announces this window first so any other open panel closes; IsOpen is set only
            // afterwards.
            Popups.Open(this);
            IsOpen = true;
        }

        void OnGUI()
        {
            // Nothing is drawn while a menu or full-screen view covers the screen, or before a
            // village exists; IsOpen is left unchanged, so the panel comes back once they close.
            if (!IsOpen || _game.IsMenuOpen || _game.IsFullScreenOpen || _game.Village == null) return;
            GUI.depth = -20;
            // Every rect below is laid out in UiBlocker's Width and Height units rather than raw
            // screen pixels.
            GUI.matrix = UiBlocker.Matrix;
            CreateStyles();

            Village village = _game.Village;
            SimulationSettings s = village.Settings;
            float screenWidth = UiBlocker.Width;
            float top = 76f;
            // Room between the panel's top at 76 and the strip reserved by BuildController,
            // keeping an 8-unit gap.
            float availableHeight = UiBlocker.Height - BuildController.ReservedHeight - 8f - top;
            // A panel taller than the room left on screen is cut to fit,
            // with a scroll bar.
            Rect panel = new Rect(screenWidth - Width - 12f, top, Width,
                Mathf.Min(Height, availableHeight));
            UiBlocker.Register(panel);

            Fill(new Rect(panel.x - 2f, panel.y - 2f, panel.width + 4f, panel.height + 4f), SandEdge);
            Fill(panel, Sand);

            // The 0.5 tolerance keeps float rounding from adding a scroll bar when the panel is
            // cut to almost exactly its full height.
            bool scroll = Height > panel.height + 0.5f;
            Rect view = panel;
            if (scroll)
            {
                // The drag is applied before BeginScrollView, so a drag over the panel moves the
                // same offset that the scroll view then uses.
                _scroll = _drag.Apply(panel, _scroll);
                _scroll = GUI.BeginScrollView(panel, _scroll, new Rect(0, 0, 540f, Height));
                // Inside a scroll view coordinates start at 0,0, so the layout rect is rebased;
                // without scrolling it stays the panel's own screen rect.
                view = new Rect(0, 0, 540f, Height);
            }
            float x = view.x + 18f;
            float y = view.y + 10f;

            GUI.Label(new Rect(x, y, 300f, 32f), "La journée des evtador", _title);
            if (Popups.CloseButton(new Rect(view.xMax - 44f, view.y + 8f, 34f, 34f)))
                IsOpen = false;
            // The button is always drawn but only acts when a season report exists; this panel
            // closes before the report opens.
            if (GUI.Button(new Rect(view.xMax - 140f, view.y + 8f, 88f, 34f), "Bilan")
                && _game.SeasonReport != null)
            {
                IsOpen = false;
                _game.SeasonReport.Open();
            }

            y += 40f;
            GUI.Label(new Rect(x, y, view.width - 36f, 40f),
                "Plus de travail, moins de repos : les evtador produisent plus, mais dorment"
                + " moins et se fatiguent. Le ciel ne change pas.", _small);

            y += 46f;
            Rect strip = new Rect(x, y, view.width - 36f, 26f);
            DrawDay(strip, s);

            y += 50f;
            float workHours = s.WorkEndHour - s.WorkStartHour;
            // Sleep is the time outside dawn to dusk: with dawn at 6 and dusk at 21 it is 24 - 15
            // = 9 h.
            float sleepHours = 24f - (s.DuskHour - s.DawnHour);
            GUI.Label(new Rect(x, y, 250f, 24f),
                "<b>Travail</b> " + Hour(s.WorkStartHour) + " – " + Hour(s.WorkEndHour)
                + " (" + Duration(workHours) + ")", _text);
            GUI.Label(new Rect(x + 262f, y, 250f, 24f),
                "<b>Repos</b> " + Hour(s.DuskHour) + " – " + Hour(s.DawnHour)
                + " (" + Duration(sleepHours) + ")", _text);

            y += 38f;
            GUI.Label(new Rect(x, y + 2f, 80f, 24f), "Repos", _small);
            GUI.Label(new Rect(view.xMax - 18f - 70f, y + 2f, 70f, 24f), "Travail", _small);
            // The slider allows 0 to 4 hours of shortening.
            float value = GUI.HorizontalSlider(
                new Rect(x + 70f, y + 8f, view.width - 36f - 150f, 24f),
                village.NightShortening, 0f, 4f);

            // Snaps to half hours: it's a clock, not a number line.
            value = Mathf.Round(value * 2f) * 0.5f;
            // The value is written back only when it really changes, not reassigned on every GUI
            // pass.
            if (!Mathf.Approximately(value, village.NightShortening))
                village.NightShortening = value;

            y += 40f;
            // With no shortening the text shows the base hours rather than the current ones.
            GUI.Label(new Rect(x, y, view.width - 36f, 40f),
                village.NightShortening > 0f
                    ? "Nuit raccourcie de " + Duration(village.NightShortening) + " : "
                      + Duration(village.NightShortening) + " de travail en plus chaque jour."
                    : "Journée normale du village : " + Duration(s.BaseWorkEndHour - s.BaseWorkStartHour)
                      + " de travail, " + Duration(24f - (s.BaseDuskHour - s.BaseDawnHour)) + " de sommeil.",
                _small);

            y += 46f;
            // The fatigue section takes whatever height is left in the view below this point.
            DrawFatigue(new Rect(x, y, view.width - 36f, view.yMax - y - 10f), village);

            if (scroll) GUI.EndScrollView();
        }

        // The quiet consequence of a short night, for the player and the
        // evtador alike: a dark symbol above the head of the evtador who haven't
        // rested enough for too long, and a slower pace for them and their
        // work.
        void DrawFatigue(Rect area, Village village)
        {
            SimulationSettings s = village.Settings;

            Fill(new Rect(area.x, area.y, area.width, 1f), SandEdge);
            float y = area.y + 8f;

            // The symbol a mimo wears above his head while he's tired, to
            // recognise at a glance.
            GUI.DrawTexture(new Rect(area.x, y + 2f, 22f, 22f), UiTextures.Tired);
            GUI.Label(new Rect(area.x + 30f, y, area.width - 30f, 26f),
                "<b>La fatigue</b>", _text);

            y += 28f;
            // Settings fractions are shown as whole percents, so 0.3 becomes 30.
            int below = Mathf.RoundToInt(s.TiredBelowEnergy * 100f);
            int rested = Mathf.RoundToInt(s.RestedFromEnergy * 100f);
            // A walk-speed factor of 0.8 reads as walking 20 % slower.
            int slow = Mathf.RoundToInt((1f - s.TiredWalkSpeedFactor) * 100f);
            int pace = Mathf.RoundToInt(s.TiredWorkSlowdown * 100f);
            int days = s.TiredAfterLowEnergyDays;
            GUI.Label(new Rect(area.x, y, area.width, 76f),
                $"Un mimo dont l'énergie passe sous {below} % plus de {days} jour"
                + $"{(days > 1 ? "s" : "")} d'affilée est fatigué (ce symbole "
                + $"au-dessus de sa tête) : il marche {slow} % moins vite, et son bâtiment produit moins vite, jusqu'à {pace} % de moins "
                + $"si tous ses travailleurs sont fatigués. Une journée sans passer sous {rested} % le remet d'aplomb.", _small);

            y += 78f;
            float lowest = s.LowestEnergyAtHome();
            // Three cases from the lowest evening energy at home: at or above the tired threshold,
            // no fatigue; between 0 and the threshold, tired eventually; 0 or below, exhausted.
            string outlook = lowest >= s.TiredBelowEnergy
                ? $"Avec cette journée, un mimo qui dort chez lui garde au moins {Mathf.RoundToInt(lowest * 100f)} % d'énergie : pas de fatigue."
                : lowest > 0f
                    ? $"<color=#9a3412>Avec cette journée, un mimo qui dort chez lui descend à {Mathf.RoundToInt(lowest * 100f)} % d'énergie le soir : il finira fatigué.</color>"
                    : "<color=#9a3412>Avec cette journée, la nuit ne suffit plus à se reposer : les evtador s'épuisent et finiront fatigués.</color>";
            int tiredNow = 0;
            IReadOnlyList<Mimo> evtador = village.Evtador;
            for (int i = 0; i < evtador.Count; i++)
                if (evtador[i].IsTired) tiredNow++;
            // Picks the wording for zero, one or several tired evtador.
            string now = tiredNow switch
            {
                0 => "Personne n'est fatigué en ce moment.",
                1 => "1 mimo est fatigué en ce moment.",
                _ => $"{tiredNow} evtador sont fatigués en ce moment.",
            };
            GUI.Label(new Rect(area.x, y, area.width, 56f), outlook + " " + now, _small);
        }

        void DrawDay(Rect strip, SimulationSettings settings)
        {
            Fill(new Rect(strip.x - 1f, strip.y - 1f, strip.width + 2f, strip.height + 2f), SandEdge);
            // Width of one hour on the strip; each quarter-hour cell is a quarter of it, giving 96
            // cells.
            float pixels = strip.width / 24f;
            for (int q = 0; q < 96; q++)
            {
                // Colours at the middle of each quarter of an hour, from the
                // very rule the simulation uses (SimulationSettings.IsNight).
                float hour = q / 4f + 0.125f;
                // Night is tested first, so rest colour wins wherever it overlaps work hours;
                // outside work, hours after WorkEndHour are evening and the rest are free time.
                Color color = settings.IsNight(hour) ? RestColor
                    : hour >= settings.WorkStartHour && hour < settings.WorkEndHour ? WorkColor
                    : hour >= settings.WorkEndHour ? EveningColor : FreeColor;
                // The extra 0.5 of width overlaps the next cell so fractional positions leave no
                // visible seams.
                Fill(new Rect(strip.x + q * pixels / 4f, strip.y, pixels / 4f + 0.5f, strip.height), color);
            }
            // Labels at 0, 6, 12, 18 and 24 h, each centred on its tick by a 40-wide rect shifted
            // left by 20.
            for (int h = 0; h <= 24; h += 6)
                GUI.Label(new Rect(strip.x + h * pixels - 20f, strip.yMax + 1f, 40f, 18f), h + " h", _hour);
        }

        static string Hour(float hour)
        {
            // Wraps into the range 0 to 24, negatives included: -1 becomes 23, and 25.5 becomes
            // 1.5, shown as "1 h 30".
            hour = (hour % 24f + 24f) % 24f;
            int h = (int)hour;
            int m = Mathf.RoundToInt((hour - h) * 60f);
            return m == 0 ? h + " h" : $"{h} h {m:00}";
        }

        static string Duration(float hours)
        {
            // Unlike Hour, no wrapping: 2.5 becomes "2 h 30" and a whole 3 becomes "3 h".
            int h = (int)hours;
            int m = Mathf.RoundToInt((hours - h) * 60f);
            return m == 0 ? h + " h" : $"{h} h {m:00}";
        }

        static void Fill(Rect rect, Color color)
        {
            // GUI.color is restored so the fill tint doesn't leak into labels drawn later.
            Color previous = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = previous;
        }

        void CreateStyles()
        {
            // Styles are built only once, on the first GUI pass, since GUI.skin is only usable
            // inside OnGUI.
            if (_title != null) return;
            _title = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold };
            _title.normal.textColor = _title.hover.textColor = Ink;
            _text = new GUIStyle(GUI.skin.label) { fontSize = 16, richText = true };
            _text.normal.textColor = _text.hover.textColor = Ink;
            _small = new GUIStyle(GUI.skin.label) { fontSize = 14, richText = true, wordWrap = true };
            _small.normal.textColor = _small.hover.textColor = Soft;
            _hour = new GUIStyle(GUI.skin.label) { fontSize = 11, alignment = TextAnchor.UpperCenter };
            _hour.normal.textColor = _hour.hover.textColor = Soft;
        }
    }
}

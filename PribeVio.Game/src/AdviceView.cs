/*
 * Draws Nopa's advice panel and the round menu button that opens it, using Unity's immediate-mode
 * GUI. Initialize stores the game and icon sources and subscribes to Popups.Opened so that another
 * window can close this one, and OnDestroy unsubscribes. DrawButton paints the button with a
 * badge. The badge comes from a cached alert count and from a per-slot "seen" round kept in
 * PlayerPrefs. Open takes a snapshot of advice and alerts, marks the round as seen and sets
 * IsOpen. OnGUI then lists the alerts first and up to three undismissed advices, and their buttons
 * route to other game windows through Act.
 */
using System.Collections.Generic;
using UnityEngine;
using PribeVio.Simulation;

namespace PribeVio.Game
{
    /// <summary>Nopa, l'ane : un bilan au debut et au milieu de chaque saison. Accrocher a un
    /// GameObject de la scene.</summary>
    public sealed class AdviceView : MonoBehaviour
    {
        /// <summary>
        /// Set by Open. It is cleared by the close button, by Act, by another popup opening, or by
        /// OnGUI when IsShown turns false.
        /// </summary>
        public bool IsOpen { get; private set; }

        /// <summary>
        /// Must run before DrawButton or OnGUI, which read _game and _icons without checks.
        /// OnDestroy undoes the subscription made here.
        /// </summary>
        public void Initialize(GameBootstrap game, IconFactory icons)
        {
            _game = game;
            _icons = icons;
            Popups.Opened += OnPopupOpened;
        }

        private void OnDestroy()
        {
            Popups.Opened -= OnPopupOpened;
        }

        // Un autre panneau s'ouvre : on referme celui-ci.
        private void OnPopupOpened(object window)
        {
            // Compares references: a notification about this very panel leaves it open, and any
            // other window closes it.
            if (window != (object)this)
            {
                IsOpen = false;
            }
        }

        /// <summary>Visible seulement une fois le tutoriel termine et si l'option est allumee.</summary>
        public bool IsShown => GameSettings.AdviceEnabled && _game?.Village != null
                               && !_game.Village.Tutorial.IsActive;

        /// <summary>
        /// The panel is centred: with a UiBlocker.Width of 1920 it starts at x = (1920 - 760) / 2 =
        /// 580.
        /// </summary>
        private const float Width = 760f;
        /// <summary>
        /// With its gap, each row takes RowHeight + 10 = 102 units. The same step is used in the
        /// height estimate and in both draw loops.
        /// </summary>
        private const float RowHeight = 92f;

        /// <summary>
        /// Filled by Village.Advise in Open. OnGUI shows at most the first three entries whose kind
        /// is not dismissed.
        /// </summary>
        private readonly List<Advice> _advices = new();

        // Ce qu'on montrait : le compte de la pastille et le panneau ne parlent pas tout le temps ensemble.
        private readonly List<Advice> _shownAlerts = new();

        // Alertes d'aujourd'hui, recalculees quand on ouvre : le menu les montre a la pastille. SeenRound ne
        // s'y applique pas, sans quoi la pastille tomberait avant l'ouverture.
        private readonly List<Advice> _alerts = new();

        // Conseils fermes a la main : re-montres au prochain bilan.
        private readonly HashSet<AdviceKind> _dismissed = new();
        /// <summary>
        /// The round for which _dismissed is valid. Starting at -1 makes the first OnGUI clear and
        /// record the current round, unless that round is itself -1.
        /// </summary>
        private int _dismissedRound = -1;

        // Cache de WinterAlerts : recalcule au plus une fois par periode de 60 ticks.
        private long _alertsTick = -1L;

        private GameBootstrap _game;
        private IconFactory _icons;
        /// <summary>
        /// Scroll offset of the rows. It is reset to the top on each Open and moved by the drag
        /// helper and by the scroll view.
        /// </summary>
        private Vector2 _scroll;

        /// <summary>
        /// Applied before BeginScrollView, so drag input moves _scroll in the same frame.
        /// </summary>
        private readonly DragScroll _drag = new();

        // ----- pastille -----

        private string SeenKey => "conseils.vu."
                                 + (_game.Slot != null ? _game.Slot.Id : "village");

        /// <summary>
        /// The last AdviceRoundDay the player opened, stored per save slot under SeenKey; the
        /// "village" suffix is used when no slot is set. It reads -1 when nothing was stored, so
        /// any round above -1 counts as unread.
        /// </summary>
        private int SeenRound
        {
            get => PlayerPrefs.GetInt(SeenKey, -1);
            set => PlayerPrefs.SetInt(SeenKey, value);
        }

        /// <summary>Alertes d'aujourd'hui, recalculees au plus une fois par periode : elles dependent d'un mimo en
        /// attente ou de la reserve, pas seulement de la saison.</summary>
        private int AlertCount
        {
            get
            {
                Village village = _game.Village;
                // Integer division groups ticks into 60-tick periods: ticks 120 to 179 all give 2.
                // The list is rebuilt once when the period moves to 2, and again after Open sets
                // _alertsTick to -1.
                long tick = village.Clock.Tick / 60L;
                if (tick != _alertsTick)
                {
                    _alertsTick = tick;
                    // Fills _alerts in place. The badge reads this count, while the panel rows use
                    // the separate _shownAlerts snapshot.
                    village.WinterAlerts(_alerts);
                }

                return _alerts.Count;
            }
        }

        /// <summary>Rond du menu avec la tete de Nopa. La pastille montre "!" tant qu'une alerte est en cours, et
        /// "?" quand un bilan n'a pas encore ete lu.</summary>
        public void DrawButton(Rect rect)
        {
            CreateStyles();
            Village village = _game.Village;
            Texture2D head = _icons.Get("mimo");

            // Drawn first with no style so the whole rect is clickable; the ring and head are
            // painted over it afterwards.
            if (GUI.Button(rect, GUIContent.none, GUIStyle.none))
            {
                Open();
            }

            var previous = GUI.color;
            GUI.color = new Color(0.9f, 0.7f, 0.25f);
            GUI.DrawTexture(rect, UiTextures.Disc);               // anneau or
            GUI.color = new Color(0.98f, 0.93f, 0.8f);
            // Inset by 3 on each side, so the gold disc behind shows as a 3-unit ring.
            GUI.DrawTexture(new Rect(rect.x + 3f, rect.y + 3f, rect.width - 6f, rect.height - 6f),
                            UiTextures.Disc);
            GUI.color = previous;
            // The head square is 14 smaller than the short side and centred: a 64 by 48 rect gives
            // a 34-unit head.
            float size = Mathf.Min(rect.width, rect.height) - 14f;
            Rect inner = new Rect(rect.center.x - size * 0.5f, rect.center.y - size * 0.5f, size, size);
            if (head != null)
            {
                GUI.DrawTexture(inner, head, ScaleMode.ScaleToFit);
            }

            // "!" wins over "?": pending alerts show "!" even when the round is unread. "?"
            // appears when the current round day is above SeenRound, and otherwise there is no
            // badge.
            string badge = AlertCount > 0 ? "!" : village.AdviceRoundDay > SeenRound ? "?" : null;
            if (badge != null)
            {
                // A 24-unit disc at the top-right corner, raised 4 and sticking out 4 past the
                // right edge.
                Rect tag = new Rect(rect.xMax - 20f, rect.y - 4f, 24f, 24f);
                var old = GUI.color;
                GUI.color = AlertCount > 0 ? Grave : new Color(0.82f, 0.25f, 0.18f);
                GUI.DrawTexture(tag, UiTextures.Disc);
                GUI.color = old;
                GUI.Label(tag, badge, _badge);
            }
        }

        public void Open()
        {
            // Popups.Open is called only when the panel goes from closed to open. Calling Open
            // while already open just refreshes the content.
            if (!IsOpen)
            {
                Popups.Open(this);
            }

            IsOpen = true;
            _scroll = Vector2.zero;
            // Forces the next AlertCount read to rebuild _alerts instead of waiting for the next
            // 60-tick period.
            _alertsTick = -1L;

            Village village = _game.Village;
            // OnGUI never calls Advise, so the rows stay as they are taken here until the next
            // Open.
            village.Advise(_advices, 6);

            // Les alertes propres a l'instant s'ajoutent en tete ; on retient ce qui est montre plutot que le seul
            // compte : un conseil fixe et une alerte peuvent parler de la meme chose.
            _shownAlerts.Clear();
            village.WinterAlerts(_shownAlerts);

            // Marks this round as read so the "?" badge goes away. PlayerPrefs.Save writes it to
            // disk at once rather than when the application quits.
            SeenRound = village.AdviceRoundDay;
            PlayerPrefs.Save();
        }

        private void OnGUI()
        {
            // While the game menu is up this returns without clearing IsOpen, so the panel comes
            // back once the menu closes.
            if (!IsOpen || _game.IsMenuOpen || _game.Village == null)
            {
                return;
            }

            if (!IsShown)
            {
                // The tutorial is running, the option is off or there is no village: the panel
                // closes instead of just hiding, and stays closed until Open is called again.
                IsOpen = false;
                return;
            }
            // A lower GUI.depth draws above OnGUI scripts that have a higher depth.
            GUI.depth = -20;
            GUI.matrix = UiBlocker.Matrix;
            CreateStyles();
            Village village = _game.Village;

            // Un nouveau bilan remet les conseils fermes a la main a "montrer".
            int roundDay = village.AdviceRoundDay;
            // Dismissals hold for one round only: a new AdviceRoundDay empties the set.
            if (roundDay != _dismissedRound)
            {
                _dismissed.Clear();
                _dismissedRound = roundDay;
            }
            int alerts = _shownAlerts.Count;
            bool winter = village.IsWinter;

            const float top = 82f;  // sous l'en-tete du jeu
            float bottomLimit = UiBlocker.Height - BuildController.ReservedHeight - 8f;
            int shown = 0;
            // Counts the advice rows that the second draw loop below will draw. Both loops use the
            // same filter and the same cap of three, and must stay alike or the scroll content
            // height will be wrong.
            for (int i = 0; i < _advices.Count && shown < 3; i++)
            {
                if (!_dismissed.Contains(_advices[i].Kind))
                {
                    shown++;
                }
            }
            // At least one row is kept for the "all tidied" message. Example: 2 advice rows and 1
            // new alert give rows = 3.
            int rows = Mathf.Max(1, shown + (alerts > 0 ? CountNewAlerts() : 0));
            // 96 for the header, plus 102 per row, plus 40 for the footer: 3 rows give 442. The
            // result is cut to the space between top and bottomLimit, and beyond that the rows
            // scroll.
            float height = Mathf.Min(bottomLimit - top, 96f + rows * (RowHeight + 10f) + 40f);
            Rect panel = new Rect((UiBlocker.Width - Width) * 0.5f, top + 6f, Width, height);
            UiBlocker.Register(panel);
            // The 3-unit border is a larger fill drawn under the paper fill.
            Fill(new Rect(panel.x - 3f, panel.y - 3f, panel.width + 6f, panel.height + 6f),
                 winter ? WinterEdge : Edge);
            Fill(panel, winter ? WinterPaper : Paper);

            float left = panel.x + 18f;
            float y = panel.y + 12f;
            float inner = panel.width - 36f;

            Texture2D head = _icons.Get("mimo");
            if (head != null)
            {
                GUI.DrawTexture(new Rect(left, y, 56f, 56f), head, ScaleMode.ScaleToFit);
            }
            GUI.Label(new Rect(left + 66f, y, inner - 120f, 32f), Title(village), _title);
            GUI.Label(new Rect(left + 66f, y + 32f, inner - 120f, 22f), Subtitle(village), _sub);

            // The close button only clears IsOpen; drawing carries on for this frame.
            if (Popups.CloseButton(new Rect(panel.xMax - 50f, y, 34f, 34f)))
            {
                IsOpen = false;
            }

            y += 70f;
            // Leaves 36 at the bottom for the footer label placed at yMax - 30.
            Rect area = new Rect(left, y, inner, panel.yMax - y - 36f);
            float contentHeight = rows * (RowHeight + 10f);
            _scroll = _drag.Apply(area, _scroll);
            // The content width is 20 narrower to leave room for the vertical scrollbar, and the
            // rows use that same width.
            _scroll = GUI.BeginScrollView(area, _scroll, new Rect(0f, 0f, area.width - 20f, contentHeight));

            float rowY = 0f;
            // Le coup de sifflet d'abord : ce qui demande d'agir aujourd'hui.
            for (int i = 0; i < _shownAlerts.Count; i++)
            {
                // An alert is skipped when any entry in _advices has the same kind, even if that
                // advice is dismissed or past the first three. CountNewAlerts applies the same
                // test for the height.
                if (!Contains(_advices, _shownAlerts[i].Kind))
                {
                    DrawAdvice(new Rect(0f, rowY, area.width - 20f, RowHeight), _shownAlerts[i], village);
                    rowY += RowHeight + 10f;
                }
            }
            shown = 0;
            for (int i = 0; i < _advices.Count && shown < 3; i++)
            {
                if (!_dismissed.Contains(_advices[i].Kind))
                {
                    DrawAdvice(new Rect(0f, rowY, area.width - 20f, RowHeight), _advices[i], village);
                    rowY += RowHeight + 10f;
                    shown++;
                }
            }
            // rowY still at 0 means neither loop drew a row.
            if (rowY <= 0f)
            {
                GUI.Label(new Rect(0f, 0f, area.width - 20f, RowHeight),
                          "Tout est rangé pour ce bilan. Nopa reviendra au prochain.", _rowText);
            }
            GUI.EndScrollView();

            GUI.Label(new Rect(left, panel.yMax - 30f, inner, 22f),
                $"Prochain bilan : jour {village.NextAdviceDay + 1}" +
                (winter ? " · Nopa allume la pastille si un mimo a faim, froid, ou veut partir." : ""),
                _foot);
        }

        /// <summary>Alertes encore montrees, hors conseils reperes en double.</summary>
        private int CountNewAlerts()
        {
            int count = 0;
            for (int i = 0; i < _shownAlerts.Count; i++)
            {
                if (!Contains(_advices, _shownAlerts[i].Kind))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Scans by kind only; other fields such as Resource or BuildingId are not compared, so two
        /// different Overflow entries count as a match.
        /// </summary>
        private static bool Contains(List<Advice> list, AdviceKind kind)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Kind == kind)
                {
                    return true;
                }
            }

            return false;
        }

        private void DrawAdvice(Rect rect, Advice advice, Village village)
        {
            Fill(rect, Row);
            // AllWell is always green. Otherwise severity 2 or more is grave, exactly 1 is
            // attention, and anything else, including 0 or negatives, is info.
            Color stripe = advice.Kind == AdviceKind.AllWell ? Good
                : advice.Severity >= 2 ? Grave : advice.Severity == 1 ? Attention : Info;
            Fill(new Rect(rect.x, rect.y, 7f, rect.height), stripe);

            Texture2D icon = _icons.Get(IconKey(advice));
            if (icon != null)
            {
                GUI.DrawTexture(new Rect(rect.x + 16f, rect.y + (rect.height - 52f) * 0.5f, 52f, 52f),
                                icon, ScaleMode.ScaleToFit);
            }

            float textLeft = rect.x + 80f;
            // Leaves 80 on the left for the stripe and icon, and 170 on the right for the buttons,
            // which start at xMax - 160 and are 150 wide.
            float textWidth = rect.width - 80f - 170f;
            GUI.Label(new Rect(textLeft, rect.y + 6f, textWidth, 26f), AdviceTitle(advice, village), _rowTitle);
            GUI.Label(new Rect(textLeft, rect.y + 32f, textWidth, rect.height - 36f),
                      AdviceText(advice, village), _rowText);

            string action = ActionLabel(advice);
            float actionX = rect.xMax - 160f;
            // There is no button when ActionLabel returns null. Act runs on the frame of the
            // click.
            if (action != null && GUI.Button(new Rect(actionX, rect.y + 10f, 150f, 34f), action, _button))
            {
                Act(advice);
            }

            // Une felicitation n'a pas besoin d'etre rangee a la main.
            if (advice.Kind != AdviceKind.AllWell)
            {
                // Sits below the action button (10 + 34 + a 6 gap = 50), or at 28 when there is
                // none. Dismissal is by kind, so every advice of that kind is hidden until the
                // next round.
                if (GUI.Button(new Rect(actionX, rect.y + (action != null ? 50f : 28f), 150f, 32f), "Compris", _plain))
                {
                    _dismissed.Add(advice.Kind);
                }
            }
        }

        // Une icone par sujet ; un mimo pour tout le reste.
        private static string IconKey(Advice advice)
        {
            // Overflow uses the resource's own Id as the icon key and falls back to "warehouse"
            // when the advice has no resource. DrawAdvice skips the icon whenever Get returns
            // null.
            return advice.Kind switch
            {
                AdviceKind.WinterFood or AdviceKind.Hungry => "berries",
                AdviceKind.WinterWood or AdviceKind.Cold => "wood",
                AdviceKind.WorkersShort => "hut_double",
                AdviceKind.JobsOpen => "evtador",
                AdviceKind.Overflow => advice.Resource == null ? "warehouse" : advice.Resource.Id,
                AdviceKind.WaitingForCarriers => "warehouse",
                AdviceKind.NoResearch or AdviceKind.NextAge => "arbre-savoir",
                _ => "mimo",
            };
        }

        // ----- textes -----

        private static string Title(Village village) => village.Season switch
        {
            Season.Spring when village.IsMidSeasonAdvice => "Faire grandir le village",
            Season.Spring => "Relancer le village",
            Season.Summer when village.IsMidSeasonAdvice => "Commencer les réserves",
            Season.Summer => "Faire grandir le village",
            Season.Autumn when village.IsMidSeasonAdvice => "Préparer l'hiver",
            Season.Autumn => "Récolter et ranger",
            _ when village.IsMidSeasonAdvice => "Tenir jusqu'au printemps",
            _ => "Passer l'hiver",
        };

        private static string Subtitle(Village village)
        {
            // The default arm covers any season other than the three named ones.
            string when = village.Season switch
            {
                Season.Spring => village.IsMidSeasonAdvice ? "Bilan de mi-printemps" : "Bilan du début du printemps",
                Season.Summer => village.IsMidSeasonAdvice ? "Bilan de mi-été" : "Bilan du début de l'été",
                Season.Autumn => village.IsMidSeasonAdvice ? "Bilan de mi-automne" : "Bilan du début de l'automne",
                _ => village.IsMidSeasonAdvice ? "Bilan de mi-hiver" : "Bilan du début de l'hiver",
            };
            // Winter shows the days left in the season, autumn shows the days until winter, and
            // other seasons get only the round label. The "s" is added only above 1: a
            // DaysLeftInSeason of 3 gives "encore 3 jours" and 1 gives "encore 1 jour".
            if (village.IsWinter)
            {
                return $"{when} · encore {village.DaysLeftInSeason} jour{(village.DaysLeftInSeason > 1 ? "s" : "")} d'hiver à tenir";
            }

            return village.Season == Season.Autumn
                ? $"{when} · l'hiver arrive dans {village.DaysUntilWinter} jour{(village.DaysUntilWinter > 1 ? "s" : "")}"
                : when;
        }

        private static string Names(Advice advice)
        {
            // Count can exceed the names carried: with Count 5 and three names A, B, C the result
            // is "A, B, C…".
            var names = new string[advice.Evtador.Count];
            for (int i = 0; i < names.Length; i++)
            {
                names[i] = advice.Evtador[i].Name;
            }

            string list = string.Join(", ", names);
            return advice.Count > names.Length ? list + "…" : list;
        }

        /// <summary>
        /// Singular wording is chosen for a Count of 1 or less, so a Count of 0 also reads as one.
        /// NextAge casts Value to int to look up the age name.
        /// </summary>
        private static string AdviceTitle(Advice advice, Village village) => advice.Kind switch
        {
            AdviceKind.WinterFood => village.IsWinter
                ? "La nourriture ne tiendra pas jusqu'au printemps"
                : "La nourriture ne couvre pas l'hiver",
            AdviceKind.WinterWood => village.IsWinter
                ? "Le chauffage ne tiendra pas jusqu'au printemps"
                : "Le bois ne chauffera pas tout l'hiver",
            AdviceKind.WorkersShort => $"Il manque {advice.Count} travailleurs",
            AdviceKind.JobsOpen => $"{advice.Count} postes vides",
            AdviceKind.Overflow => advice.Resource == null
                ? "Une production est arrêtée"
                : GameTexts.Name(advice.Resource.Id) + " : plus de place",
            AdviceKind.WaitingForCarriers => advice.Count <= 1
                ? "Une production attend les porteurs"
                : $"{advice.Count} productions attendent les porteurs",
            AdviceKind.NoResearch => "Aucune recherche en cours",
            AdviceKind.NextAge => "Vers " + GameTexts.AgeName((int)advice.Value),
            AdviceKind.Elders => village.IsWinter
                ? $"{advice.Count} aînés vont rejoindre l'Arbre cet hiver"
                : $"{advice.Count} aînés vont rejoindre l'Arbre cette saison",
            AdviceKind.Lonely => $"{advice.Count} evtador sans ami",
            AdviceKind.Bored => advice.Count <= 1 ? "Un mimo s'ennuie et pourrait partir"
                : $"{advice.Count} evtador s'ennuient et pourraient partir",
            AdviceKind.Unhappy => advice.Count <= 1 ? "Un mimo malheureux pourrait partir"
                : $"{advice.Count} evtador malheureux pourraient partir",
            AdviceKind.Hungry => advice.Count <= 1 ? "Un mimo a faim" : $"{advice.Count} evtador ont faim",
            AdviceKind.Cold => advice.Count <= 1 ? "Une maison n'a pas été chauffée"
                : $"{advice.Count} maisons n'ont pas été chauffées",
            _ => "Tout va bien",
        };

        /// <summary>
        /// The :0 format prints Value and Target rounded with no decimals: a Value of 12.6 with a
        /// Target of 30 reads "13 jours sur les 30".
        /// </summary>
        private static string AdviceText(Advice advice, Village village) => advice.Kind switch
        {
            AdviceKind.WinterFood =>
                $"Les réserves nourrissent le village {advice.Value:0} jours sur les {advice.Target:0} à venir, en comptant la maigre récolte d'hiver. " +
                (village.IsWinter ? "Garde les chasseurs et les éleveurs au travail."
                                  : "Range encore des légumes, de la viande fumée, du lait."),
            AdviceKind.WinterWood =>
                $"Le bois et le charbon chauffent les maisons {advice.Value:0} nuits sur {advice.Target:0}, avec ce que les bûcherons coupent encore. " +
                "Ajoute un bûcheron, ou du charbon au marché.",
            AdviceKind.WorkersShort =>
                $"Toutes les maisons sont pleines ({advice.Value:0} evtador pour {advice.Target:0} places) : le village ne peut plus grandir. " +
                "Une maison de plus, c'est de la place pour des bébés et des migrants.",
            AdviceKind.JobsOpen =>
                "Des evtador arriveront : il reste de la place dans les maisons. En attendant, choisis les emplois qui comptent le plus (« Les emplois »).",
            AdviceKind.Overflow =>
                "Le bâtiment est plein et aucun stockage n'a de place" +
                (advice.Evtador.Count > 0 ? " ; " + Names(advice) + " attendent" : "") +
                ". Mets cette production en pause, ou fais un entrepôt de plus.",
            AdviceKind.WaitingForCarriers =>
                "Un dépôt a de la place, mais personne ne vient vider ces bâtiments : il manque des employés d'entrepôt.",
            AdviceKind.NoResearch => "Le savoir s'accumule sans servir : lance une recherche dans l'arbre du savoir.",
            AdviceKind.NextAge =>
                $"Il manque encore {advice.Count} condition{(advice.Count > 1 ? "s" : "")} sur {advice.Target:0} : l'arbre du savoir les montre.",
            AdviceKind.Elders =>
                $"{Names(advice)} arrivent au bout de leur vie. Ce n'est pas une perte évitable, mais prépare la relève : leurs postes se videront.",
            AdviceKind.Lonely =>
                $"{Names(advice)}. Une veillée autour du feu de camp ou une fête les rapprocherait.",
            AdviceKind.Bored =>
                $"{Names(advice)} : sans emploi depuis trop longtemps. Donne-leur un poste avant qu'ils ne partent.",
            AdviceKind.Unhappy =>
                $"{Names(advice)} : regarde leur fiche, elle dit ce qui leur manque (nourriture, maison, chaleur, amis).",
            AdviceKind.Hungry =>
                $"{Names(advice)} : il n'y a plus de repas pour eux. Rapproche la nourriture, ou remets des chasseurs.",
            AdviceKind.Cold =>
                "Ses habitants ont froid : il n'y avait plus assez de bois ni de charbon. Les bûcherons et les marchés d'abord.",
            _ => "Rien d'important pour ce bilan. Continue ainsi !",
        };

        /// <summary>
        /// Must match the cases in Act, since a label here stands for something Act does for that
        /// kind. Overflow, WaitingForCarriers and Cold get a button only when they carry a building
        /// id of 0 or more. Any other kind not listed returns null, so it gets no button.
        /// </summary>
        private static string ActionLabel(Advice advice) => advice.Kind switch
        {
            AdviceKind.WinterFood or AdviceKind.WinterWood => "Les saisons",
            AdviceKind.WorkersShort or AdviceKind.JobsOpen or AdviceKind.Elders
                or AdviceKind.Bored => "Les emplois",
            AdviceKind.Overflow or AdviceKind.WaitingForCarriers or AdviceKind.Cold =>
                advice.BuildingId >= 0 ? "Voir le bâtiment" : null,
            AdviceKind.NoResearch or AdviceKind.NextAge => "L'arbre du savoir",
            _ => null,
        };

        private void Act(Advice advice)
        {
            // Closes the panel before routing, whatever the branch, even when the target window is
            // null and nothing opens.
            IsOpen = false;
            switch (advice.Kind)
            {
                case AdviceKind.WinterFood:
                case AdviceKind.WinterWood:
                    _game.Seasons?.Open();
                    break;

                case AdviceKind.WorkersShort:
                case AdviceKind.JobsOpen:
                case AdviceKind.Elders:
                case AdviceKind.Bored:
                    _game.Jobs?.Open();
                    break;

                case AdviceKind.NoResearch:
                case AdviceKind.NextAge:
                    _game.Research?.Open(null);
                    break;

                default:
                    // Reached for Overflow, WaitingForCarriers and Cold. If the id is below 0 or
                    // TryGetBuilding fails, nothing opens.
                    if (advice.BuildingId >= 0 && _game.Village.TryGetBuilding(advice.BuildingId, out Building building))
                    {
                        // The BuildController is looked up each time on the GameBootstrap's own
                        // GameObject; when it is absent, no inspection happens.
                        BuildController controller = _game.GetComponent<BuildController>();
                        controller?.Inspect(building);
                    }
                    break;
            }
        }

        // ----- style -----

        private static readonly Color Paper = new(0.95f, 0.90f, 0.77f, 0.98f);
        /// <summary>
        /// The winter colours replace Paper and Edge while IsWinter. Grave also tints the "!"
        /// badge, and Info tints the subtitle and footer text.
        /// </summary>
        private static readonly Color WinterPaper = new(0.93f, 0.95f, 0.97f, 0.98f);
        private static readonly Color Edge = new(0.66f, 0.55f, 0.38f, 1f);
        private static readonly Color WinterEdge = new(0.24f, 0.37f, 0.6f, 1f);
        private static readonly Color Ink = new(0.13f, 0.10f, 0.07f);
        private static readonly Color Row = new(1f, 0.98f, 0.9400f, 1f);
        private static readonly Color Grave = new(0.75f, 0.22f, 0.17f, 1f);
        private static readonly Color Attention = new(0.78f, 0.48f, 0f, 1f);
        private static readonly Color Info = new(0.42f, 0.33f, 0.22f, 1f);
        private static readonly Color Good = new(0.25f, 0.55f, 0.25f, 1f);

        /// <summary>
        /// Built once by CreateStyles; _title doubles as the flag that they exist.
        /// </summary>
        private GUIStyle _title, _sub, _rowTitle, _rowText, _button, _plain, _badge, _foot;

        private static void Fill(Rect rect, Color color)
        {
            // Tints the white texture to a solid colour, then restores GUI.color so later draws
            // keep their own tint.
            Color old = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = old;
        }

        private void CreateStyles()
        {
            // Built lazily because GUI.skin can only be read from inside OnGUI. DrawButton calls
            // this too, since it may run before this panel's own OnGUI.
            if (_title != null)
            {
                return;
            }

            _title = new GUIStyle(GUI.skin.label) { fontSize = 24, fontStyle = FontStyle.Bold };
            _sub = new GUIStyle(GUI.skin.label) { fontSize = 14 };
            _rowTitle = new GUIStyle(GUI.skin.label) { fontSize = 17, fontStyle = FontStyle.Bold, wordWrap = true };
            _rowText = new GUIStyle(GUI.skin.label) { fontSize = 14, wordWrap = true, alignment = TextAnchor.UpperLeft };
            _foot = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = true };
            foreach (GUIStyle style in new[] { _title, _sub, _rowTitle, _rowText, _foot })
            {
                // Hover shares the normal ink colour, so labels don't change colour under the
                // mouse.
                style.normal.textColor = style.hover.textColor = Ink;
            }
            // Set after the loop, overriding Ink for the subtitle and footer only.
            _sub.normal.textColor = Info;
            _foot.normal.textColor = Info;

            _button = new GUIStyle(GUI.skin.button) { fontSize = 14, fontStyle = FontStyle.Bold };
            _plain = new GUIStyle(GUI.skin.button) { fontSize = 14 };
            _badge = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            _badge.normal.textColor = Color.white;
        }
    }
}

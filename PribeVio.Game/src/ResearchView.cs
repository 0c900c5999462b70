/*
 * Lays out every research once, when the view is initialised, on a fixed grid in unzoomed units:
 * one horizontal band per age, one column per town theme, and each age's seal as a full-width bar
 * under its band. Each OnGUI pass then draws the header, the zoomed and scrolled tree, the legend,
 * the detail card for the selected research and the knowledge ring, and it also handles mouse
 * clicks, drags and the wheel. Update reads two-finger pinches from EnhancedTouch and shares
 * _scroll, _zoom, _treeArea and the press flags with the OnGUI input code. The buttons in the
 * detail card call into Village to start a research or advance the age. Initialize must run before
 * Open or OnGUI, because both rely on _game and on the grid that Layout builds.
 */
using System.Collections.Generic;
using PribeVio.Simulation;
using PribeVio.Simulation.Data;
using UnityEngine;
using UnityEngine.InputSystem.EnhancedTouch;

namespace PribeVio.Game
{
    /// <summary>
    /// La grande fenêtre de recherche : l'arbre de tous les savoirs, une bande
    /// par âge et une colonne par genre de ville. La case choisie montre à
    /// droite son coût, ce qu'elle demande et ce qu'elle ouvre, avec le bouton
    /// qui la lance. Les sceaux, qui font passer à l'âge suivant, ferment
    /// chaque bande sur toute sa largeur.
    /// </summary>
    public sealed class ResearchView : MonoBehaviour
    {
        /// <summary>
        /// Upper bound on the detail column's width. OnGUI also caps it at 42 % of the panel, so on
        /// a 600-wide panel the column is 252 wide.
        /// </summary>
        private const float DetailWidth = 300f;
        /// <summary>
        /// Node size and spacing are in layout units. Every drawn size is multiplied by _zoom
        /// through Zoomed, so at zoom 0.5 a node is drawn 115 wide.
        /// </summary>
        private const float NodeWidth = 230f;
        private const float NodeHeight = 96f;
        private const float NodeGap = 18f;
        /// <summary>
        /// Vertical spacing constant for levels.
        /// </summary>
        private const float LevelGap = 60f;
        /// <summary>
        /// Icon side in layout units. DrawNode scales it by the zoom, NameWidth subtracts it from
        /// the name's space, and the header draws it at half size.
        /// </summary>
        private const float IconSize = 60f;
        private const float NameFont = 20f;
        private const float LineFont = 17f;
        private const float Margin = 16f;
        /// <summary>
        /// Height reserved at the top of the panel for the title, the knowledge line and the
        /// progress bar. The tree area starts right below it.
        /// </summary>
        private const float HeaderHeight = 48f;
        // Écart au-delà duquel un geste est un déplacement et non un clic.
        private const float DragThreshold = 10f;
        // Bornes du zoom. Sous 0,4 une case fait moins de 100 px à l'écran,
        // trop petit pour toucher.
        private const float MinZoom = 0.4f;
        /// <summary>
        /// Upper bound of the zoom range. SetZoom clamps every change to it, and so does the value
        /// loaded in Initialize.
        /// </summary>
        private const float MaxZoom = 1.8f;
        /// <summary>
        /// Extra scroll allowed past each edge of the content, in screen pixels and not scaled by
        /// zoom. It lets the edge nodes be pulled slightly away from the frame.
        /// </summary>
        private const float Slack = 120f;
        /// <summary>
        /// PlayerPrefs key under which the zoom is kept. Initialize reads it once, and SetZoom
        /// writes it on every change.
        /// </summary>
        private const string ZoomPref = "arbre.loupe";

        // --- Palette ---------------------------------------------------------
        private static readonly Color Sand = new Color(0.95f, 0.89f, 0.74f, 0.98f);
        /// <summary>
        /// Edge colour shared by affordable nodes, cards and the legend's "Possible" swatch.
        /// </summary>
        private static readonly Color SandEdge = new Color(0.66f, 0.55f, 0.38f, 1f);
        private static readonly Color TreeBack = new Color(1f, 0.98f, 0.92f, 0.55f);
        private static readonly Color Ink = new Color(0.13f, 0.10f, 0.07f);
        private static readonly Color Soft = new Color(0.42f, 0.33f, 0.22f);
        /// <summary>
        /// The fill/edge pairs below match the node states in DrawNode. DrawLegend reuses them in
        /// the same order, so a colour changed here changes both places.
        /// </summary>
        private static readonly Color DoneFill = new Color(0.82f, 0.92f, 0.76f, 1f);
        private static readonly Color DoneEdge = new Color(0.25f, 0.55f, 0.25f, 1f);
        /// <summary>
        /// Fill of the research in progress. Its frame pulses around Gold in DrawNode.
        /// </summary>
        private static readonly Color CurrentFill = new Color(1f, 0.93f, 0.70f, 1f);
        /// <summary>
        /// Frame of the running node and the halo drawn behind every seal.
        /// </summary>
        private static readonly Color Gold = new Color(0.95f, 0.70f, 0.20f, 1f);
        private static readonly Color OpenFill = new Color(1f, 0.98f, 0.93f, 1f);
        // Une case dont les recherches d'avant sont faites mais à qui il manque
        // du savoir ou des matériaux : grisée.
        private static readonly Color ShortFill = new Color(0.86f, 0.85f, 0.83f, 1f);
        private static readonly Color ShortEdge = new Color(0.6f, 0.58f, 0.55f, 1f);
        // ... et, plus sombre encore, celle qui dépend d'une autre recherche
        // pas encore faite.
        private static readonly Color LockedFill = new Color(0.72f, 0.7f, 0.67f, 1f);
        private static readonly Color LockedEdge = new Color(0.5f, 0.48f, 0.45f, 1f);
        /// <summary>
        /// Outline of the selected node, and the colour of links to requirements that are not yet
        /// done.
        /// </summary>
        private static readonly Color Selected = new Color(0.36f, 0.22f, 0.08f, 1f);
        /// <summary>
        /// Link colour constant.
        /// </summary>
        private static readonly Color Link = new Color(0.55f, 0.45f, 0.30f, 0.55f);
        /// <summary>
        /// Colour of a link whose required research is already done.
        /// </summary>
        private static readonly Color LinkDone = new Color(0.25f, 0.55f, 0.25f, 0.75f);
        private static readonly Color Bar = new Color(0.9f, 0.62f, 0.15f, 1f);
        private static readonly Color BarBack = new Color(0.42f, 0.33f, 0.22f, 0.25f);
        private static readonly Color MainButton = new Color(0.35f, 0.60f, 0.30f);
        /// <summary>
        /// Indexed by band number and clamped to the last entry, so every age past the third reuses
        /// the third colour.
        /// </summary>
        private static readonly Color[] AgeBand = { new Color(0.94f, 0.89f, 0.77f), new Color(0.95f, 0.84f, 0.77f), new Color(0.85f, 0.87f, 0.94f) };
        /// <summary>
        /// Ribbon colour per band, clamped the same way as AgeBand. DrawBands also reuses it at 35
        /// % alpha for the thin stripe on top of each band.
        /// </summary>
        private static readonly Color[] AgeRibbon = { new Color(0.6f, 0.48f, 0.25f), new Color(0.65f, 0.29f, 0.16f), new Color(0.24f, 0.31f, 0.54f) };
        /// <summary>
        /// Theme colours are picked by index modulo the array length, so a sixth theme reuses the
        /// first colour.
        /// </summary>
        private static readonly Color[] ThemeColors =
            { new Color(0.75f, 0.44f, 0.23f), new Color(0.37f, 0.6f, 0.23f), new Color(0.48f, 0.42f, 0.35f), new Color(0.25f, 0.45f, 0.66f), new Color(0.69f, 0.31f, 0.54f) };
        /// <summary>
        /// The order must match the switches in DrawLegend: entries 0 to 4 map to the done,
        /// current, open, short and locked colours. The last entry is drawn with the knowledge
        /// icon, the same mark DrawNode puts on the suggested node.
        /// </summary>
        private static readonly string[] LegendTexts = { "Faite", "En cours",
            "Possible", "Manque du savoir ou des matériaux",
            "Manque une recherche avant", "Conseillée" };

        // Le panneau qui explique le coût, ligne par ligne.
        private static readonly Color CostEnough = new Color(0.86f, 0.94f, 0.82f, 1f);
        /// <summary>
        /// Row background and left bar for a cost or requirement that is not yet met. CostEnough
        /// and DoneEdge mark the met case.
        /// </summary>
        private static readonly Color CostShort = new Color(0.98f, 0.88f, 0.86f, 1f);
        private static readonly Color CostShortEdge = new Color(0.75f, 0.22f, 0.17f, 1f);
        private static readonly Color CardBack = new Color(1f, 0.97f, 0.9f, 1f);

        /// <summary>
        /// Set by Initialize and read on every frame. The view cannot draw before Initialize has
        /// run.
        /// </summary>
        private GameBootstrap _game;
        private IconFactory _icons;
        /// <summary>
        /// One rectangle per research, in unzoomed layout units, indexed by ResearchDef.Index. It
        /// is filled by Layout and read by drawing, hit testing and focusing.
        /// </summary>
        private Rect[] _nodes;
        /// <summary>
        /// Total size of the laid-out tree in layout units. ClampScroll multiplies it by the zoom
        /// to get the scrollable size.
        /// </summary>
        private Vector2 _content;
        private float _zoom = 1f;
        /// <summary>
        /// Screen-pixel offset of the zoomed content inside the tree area. It goes negative when
        /// ClampScroll centres a narrow tree or when the tree is pulled into the slack.
        /// </summary>
        private Vector2 _scroll;
        /// <summary>
        /// Tree rectangle from the last OnGUI pass. Update and ZoomAt run outside that pass and use
        /// it to test finger positions and to anchor the zoom.
        /// </summary>
        private Rect _treeArea;
        /// <summary>
        /// Lets a finger drag scroll the detail card's scroll view. Its result is fed into
        /// _detailScroll before the scroll view begins.
        /// </summary>
        private readonly DragScroll _detailDrag = new DragScroll();
        /// <summary>
        /// Reused buffer that DrawAgeRequirements asks the village to fill, so no new list is built
        /// each frame.
        /// </summary>
        private readonly List<AgeRequirement> _age = new List<AgeRequirement>();
        private readonly KnowledgeRing _ring = new KnowledgeRing();
        /// <summary>
        /// The research shown in the detail card, outlined in the tree and used to choose which
        /// links are drawn. Null means nothing is selected.
        /// </summary>
        private ResearchDef _selected;
        /// <summary>
        /// Set by Open and by clicks on requirement rows. DrawTree consumes it on the next pass to
        /// centre the tree on _selected.
        /// </summary>
        private bool _focusPending;
        /// <summary>
        /// True between a mouse-down inside the tree and the matching mouse-up. The drag and click
        /// branches only act while it is set.
        /// </summary>
        private bool _pressed;
        /// <summary>
        /// Becomes true once the pointer has moved more than DragThreshold from _pressAt. A
        /// mouse-up while it is set does not select anything.
        /// </summary>
        private bool _dragging;
        // Deux doigts rapprochés ou écartés règlent la taille des cases ; leur
        // milieu, s'il bouge, déplace l'arbre.
        private bool _pinching;
        /// <summary>
        /// Pointer position and scroll at mouse-down. A drag is applied as an offset from this
        /// snapshot, so small event deltas never accumulate rounding error.
        /// </summary>
        private Vector2 _pressAt;
        private Vector2 _pressScroll;
        private Vector2 _detailScroll;
        /// <summary>
        /// Message from the last failed start attempt, shown at the bottom of the detail card.
        /// Opening the view or selecting another node clears it.
        /// </summary>
        private string _note;

        // L'arbre par âges : une bande par âge, les savoirs de chaque genre de
        // ville dans sa colonne, assez large pour en mettre au plus 5 l'un sous
        // l'autre. _themeOf porte le genre de chaque savoir (-1 pour un sceau) ;
        // l'âge vient du stade (Stage) de ResearchDef.
        private const int RowsPerColumn = 5;
        private const float RibbonWidth = 220f;
        private const float ColumnGap = 30f;
        private const float RowGap = 20f;
        private const float BandPad = 16f;
        private const float BandGap = 10f;
        private const float GateHeight = 64f;
        private const float ColumnsHeader = 90f;
        /// <summary>
        /// Indexed by position in the research list inside Layout and Count, but by
        /// ResearchDef.Index in ThemeIndexOf and drawing. The two numbers must agree for each
        /// research.
        /// </summary>
        private int[] _themeOf = new int[0];
        // L'âge de chaque savoir, calculé comme pour les colonnes.
        private int[] _ageOf = new int[0];
        private string[] _themeNames = new string[0];
        /// <summary>
        /// Left edge and width of each theme column, in layout units. The column headers and the
        /// empty-band note read them.
        /// </summary>
        private float[] _columnX = new float[0];
        private float[] _columnWidth = new float[0];
        // Le rectangle de chaque âge, et s'il contient au moins une case :
        // sinon une note dit ce qui l'ouvre.
        private readonly List<Rect> _bands = new List<Rect>();
        private readonly List<bool> _bandFilled = new List<bool>();

        // La taille du nom de chaque case, refaite quand le zoom change.
        private readonly Dictionary<int, int> _nameFonts = new Dictionary<int, int>();
        /// <summary>
        /// Zoom for which _nameFonts was computed. The starting value of -1 never matches a clamped
        /// zoom, so the first pass always fits the names.
        /// </summary>
        private float _fittedZoom = -1f;

        private GUIStyle _title;
        private GUIStyle _header;
        private GUIStyle _nodeName;
        private GUIStyle _nodeLine;
        private GUIStyle _detailTitle;
        private GUIStyle _text;
        private GUIStyle _small;
        private GUIStyle _button;
        private GUIStyle _mainButton;
        private GUIStyle _ribbon;
        private GUIStyle _columnTitle;
        private GUIStyle _bandNote;
        private GUIStyle _costText;
        private GUIStyle _costHave;

        /// <summary>
        /// Set by Open and cleared by Toggle, Close, the close button, a successful age advance and
        /// other popups opening. OnGUI and Update do nothing while it is false.
        /// </summary>
        public bool IsOpen { get; private set; }
        /// <summary>
        /// Refreshed on each OnGUI pass. It always covers the whole GUI area while the view is
        /// drawn.
        /// </summary>
        public Rect PanelRect { get; private set; }

        /// <summary>
        /// Must be called once before the view is opened. It subscribes to other popups opening,
        /// restores the saved zoom and builds the grid from the definitions' research list.
        /// </summary>
        public void Initialize(GameBootstrap game, IconFactory icons)
        {
            _game = game;
            _icons = icons;
            // OnDestroy removes this handler, so a destroyed view stops receiving popup
            // notifications.
            Popups.Opened += OnPopupOpened;
            // A saved zoom outside the current bounds is clamped. A stored 3.0 comes back as 1.8.
            _zoom = Mathf.Clamp(PlayerPrefs.GetFloat(ZoomPref, 1f), MinZoom, MaxZoom);
            Layout(game.Village.Definitions.Researches);
        }

        /// <summary>
        /// Touch support is switched on and off with the component. That keeps Update's
        /// activeTouches query live only while the view is enabled.
        /// </summary>
        private void OnEnable()
        {
            // Le geste de deux doigts ne se lit que côté EnhancedTouch.
            EnhancedTouchSupport.Enable();
        }

        private void OnDisable()
        {
            EnhancedTouchSupport.Disable();
        }

        private void OnDestroy()
        {
            Popups.Opened -= OnPopupOpened;
        }

        /// <summary>
        /// Any other popup opening hides this view. The notification carrying this view itself is
        /// ignored, so opening it does not close it.
        /// </summary>
        private void OnPopupOpened(object window)
        {
            if (window != (object)this) IsOpen = false;
        }

        /// <summary>
        /// Ouvre l'arbre pour dire où en est le savoir : la recherche en cours,
        /// ou à défaut celle à faire en premier. L'arbre se centre sur elle.
        /// </summary>
        public void Open(ResearchDef focus = null)
        {
            // The view focuses on the first non-null research in this chain: the explicit focus,
            // then the running research, then the suggested one, then the next age seal, and
            // finally the definitions' age research.
            Village v = _game.Village;
            _selected = focus ?? v.CurrentResearch ?? v.SuggestedResearch ?? v.NextAgeResearch ?? v.Definitions.AgeResearch;
            _focusPending = true;
            _note = null;
            // Popups.Open is only called on the transition from closed to open. Calling Open again
            // while the view is open just changes the focus.
            if (!IsOpen) Popups.Open(this);
            IsOpen = true;
        }

        /// <summary>
        /// Closes the view when it is open. When it is closed, it opens with the default focus
        /// chain.
        /// </summary>
        public void Toggle()
        {
            if (IsOpen) { IsOpen = false; return; }
            Open();
        }

        public void Close()
        {
            IsOpen = false;
        }

        /// <summary>Range les cases : une bande par âge, les savoirs dans la
        /// colonne de leur genre de ville.</summary>
        private void Layout(IReadOnlyList<ResearchDef> researches)
        {
            // The grid is built once, from the definitions as they stand at Initialize, and is
            // never rebuilt later.
            GameDefinitions d = _game.Village.Definitions;
            BuildController build = _game.GetComponent<BuildController>();
            // Without a BuildController there is a single column with an empty name, and ThemeOf
            // puts every research except seals in column 0.
            int themeCount = build != null ? build.ThemeCount : 1;
            _themeNames = new string[themeCount];
            for (int t = 0; t < themeCount; t++) _themeNames[t] = build != null ? build.ThemeName(t) : string.Empty;
            // Un âge de plus que de sceaux : le dernier âge n'en a pas.
            int ages = 1;
            while (d.AgeResearchFrom(ages) != null) ages++;
            // The number of ages is one more than the number of seals. The loop just above stops
            // at the first missing AgeResearchFrom: with seals for ages 1 and 2 and none for 3,
            // ages ends at 3.
            _themeOf = new int[researches.Count];
            _ageOf = new int[researches.Count];
            for (int i = 0; i < researches.Count; i++)
            {
                _themeOf[i] = ThemeOf(researches[i], build);
                _ageOf[i] = AgeOf(researches[i], d);
            }

            // Une colonne assez large pour le genre de ville le mieux fourni.
            int[] columns = new int[themeCount];
            // Each column gets enough sub-columns that its busiest age needs at most RowsPerColumn
            // rows. With 7 researches in the busiest age, the column gets ceil(7/5) = 2
            // sub-columns, and a theme with no research still gets 1.
            for (int t = 0; t < themeCount; t++)
            {
                int most = 0;
                for (int age = 1; age <= ages; age++) most = Mathf.Max(most, Count(researches, t, age));
                columns[t] = Mathf.Max(1, Mathf.CeilToInt(most / (float)RowsPerColumn));
            }
            _columnX = new float[themeCount];
            _columnWidth = new float[themeCount];
            // Columns start to the right of the age ribbon, after the band padding.
            float x = RibbonWidth + BandPad;
            for (int t = 0; t < themeCount; t++)
            {
                _columnX[t] = x;
                // Two sub-columns give 2·230 + 18 = 478 layout units. The next column starts
                // ColumnGap further right.
                _columnWidth[t] = columns[t] * NodeWidth + (columns[t] - 1) * NodeGap;
                x += _columnWidth[t] + ColumnGap;
            }
            // The last loop step added one ColumnGap too many, so it is removed here to get the
            // right edge of the last column.
            float width = x - ColumnGap;

            // Every research gets a rectangle here: theme researches in the cell loop, and seals
            // as the gate bar of their age.
            _nodes = new Rect[researches.Count];
            _bands.Clear();
            _bandFilled.Clear();
            List<ResearchDef> cell = new List<ResearchDef>();
            // The first band starts below the strip kept for the column headers, which
            // DrawColumnHeaders paints over the top of the tree.
            float band = ColumnsHeader + BandPad;
            for (int age = 1; age <= ages; age++)
            {
                // The band's row count is the tallest column in this age. Because the sub-columns
                // were sized for the busiest age, it never exceeds RowsPerColumn: 7 researches in
                // 2 sub-columns need 4 rows. An age with no research still gets 1 row.
                int rows = 1;
                int existing = 0;
                for (int t = 0; t < themeCount; t++)
                {
                    int n = Count(researches, t, age);
                    existing += n;
                    rows = Mathf.Max(rows, Mathf.CeilToInt(n / (float)columns[t]));
                }
                float top = band;
                for (int t = 0; t < themeCount; t++)
                {
                    cell.Clear();
                    for (int i = 0; i < researches.Count; i++)
                        if (_themeOf[i] == t && _ageOf[i] == age) cell.Add(researches[i]);
                    // Within a cell, lower stages come first, and ties keep definition order by
                    // Index.
                    cell.Sort((a, b) => a.Stage == b.Stage ? a.Index.CompareTo(b.Index) : a.Stage.CompareTo(b.Stage));
                    for (int i = 0; i < cell.Count; i++)
                        _nodes[cell[i].Index] = new Rect(_columnX[t] + i % columns[t] * (NodeWidth + NodeGap), top + BandPad + i / columns[t] * (NodeHeight + RowGap), NodeWidth, NodeHeight);
                }
                // Band height is padding, plus each row with its gap, minus the gap after the last
                // row, plus padding. For 4 rows that is 16 + 4·116 − 20 + 16 = 476.
                float height = BandPad + rows * (NodeHeight + RowGap) - RowGap + BandPad;
                // Le sceau qui ferme l'âge vient en dessous, sur toute la
                // largeur des colonnes : il n'appartient à aucun genre de ville.
                float gateY = top + height - BandPad;
                // The seal for this age is placed below the band's rows. The last age has none, so
                // its band ends with the rows.
                ResearchDef gate = d.AgeResearchFrom(age);
                if (gate != null)
                {
                    gateY += RowGap;
                    // The seal bar stretches from the first column to the right edge of the last
                    // column. DrawTree checks for widths above 1.5 nodes to route links to and
                    // from it.
                    _nodes[gate.Index] = new Rect(_columnX[0], gateY, width - _columnX[0], GateHeight);
                    gateY += GateHeight;
                }
                // Height is measured again so it includes the seal bar when there is one.
                height = gateY - top + BandPad;
                _bands.Add(new Rect(0f, top, width + BandPad, height));
                // Only theme researches count toward "filled". A band that holds nothing but its
                // seal still gets the explanatory note.
                _bandFilled.Add(existing > 0);
                band = top + height + BandGap;
            }
            // Total content size. Its width is the last column's edge plus padding, and its height
            // is the last band's bottom plus padding, with the trailing BandGap removed.
            _content = new Vector2(width + BandPad, band - BandGap + BandPad);
        }

        /// <summary>La colonne d'un savoir : son genre de ville, ou -1 pour un
        /// sceau ou un savoir inconnu.</summary>
        public int ThemeIndexOf(ResearchDef research)
        {
            // A research whose Index lies beyond the arrays built by Layout reports -1, the same
            // value as a seal.
            return research.Index < _themeOf.Length ? _themeOf[research.Index] : -1;
        }

        /// <summary>L'âge où l'arbre situe la case : sa bande.</summary>
        public int AgeOf(ResearchDef research)
        {
            // Researches not seen by Layout are placed in the first age.
            return research.Index < _ageOf.Length ? _ageOf[research.Index] : 1;
        }

        /// <summary>Le nom de chaque genre de ville.</summary>
        public IReadOnlyList<string> ThemeNames => _themeNames;

        /// <summary>La couleur d'un genre de ville.</summary>
        public static Color ThemeColor(int theme)
        {
            return ThemeColors[((theme % ThemeColors.Length) + ThemeColors.Length) % ThemeColors.Length];
        }

        /// <summary>Le nombre d'âges de l'arbre.</summary>
        public int AgeCount => _bands.Count;

        /// <summary>
        /// Reads _themeOf and _ageOf, so it is only valid after Layout has filled both for the same
        /// list. Each call scans the whole list.
        /// </summary>
        private int Count(IReadOnlyList<ResearchDef> researches, int theme, int age)
        {
            int n = 0;
            for (int i = 0; i < researches.Count; i++) if (_themeOf[i] == theme && _ageOf[i] == age) n++;
            return n;
        }

        /// <summary>Le genre de ville d'un savoir : celui d'un bâtiment qu'il
        /// débloque ou agrandit s'il l'a, les sceaux à part, sinon selon son
        /// savoir-faire.</summary>
        private int ThemeOf(ResearchDef research, BuildController build)
        {
            // Seals get no column, so Layout places them separately as full-width bars.
            if (research.AdvancesAge) return -1;
            if (build == null) return 0;
            // The first unlocked building that has a theme decides the column. Upgraded buildings
            // are only checked when no unlocked building gives one.
            for (int i = 0; i < research.Unlocks.Length; i++)
            {
                int theme = ThemeOfBuilding(research.Unlocks[i], build);
                if (theme >= 0) return theme;
            }
            for (int i = 0; i < research.UpgradedBuildings.Length; i++)
            {
                int theme = ThemeOfBuilding(research.UpgradedBuildings[i], build);
                if (theme >= 0) return theme;
            }
            // Researches without a themed building fall back on their skill. A name missing from
            // _themeNames resolves to column 0 through Theme.
            return research.Skill switch
            {
                ResearchSkill.StoneTools => Theme("Industrie"),
                ResearchSkill.Tales => Theme("Confort"),
                _ => Theme("Village")
            };
        }

        private int ThemeOfBuilding(BuildingDef def, BuildController build)
        {
            // Buildings without a theme of their own that grow crops, keep herds or are farms go
            // to the "Alimentation" column.
            int theme = build.ThemeOf(def.Id);
            if (theme < 0 && (def.Crop != null || def.Herd != null || def.Farm != null)) theme = Theme("Alimentation");
            return theme;
        }

        private int Theme(string name)
        {
            // A theme name not found among the column names yields 0, so the research lands in the
            // first column instead of failing.
            int i = System.Array.IndexOf(_themeNames, name);
            return i < 0 ? 0 : i;
        }

        /// <summary>L'âge d'une case : un sceau appartient à l'âge qu'il ferme ;
        /// les autres à l'âge qui suit le dernier sceau d'un stade plus bas que
        /// le leur.</summary>
        private static int AgeOf(ResearchDef research, GameDefinitions defs)
        {
            // A seal sits in the age it closes. A seal leading to age 3 belongs to band 2.
            if (research.AdvancesAge) return research.TargetAge - 1;
            int age = 1;
            // A research moves past every seal whose stage is strictly lower than its own. With
            // seals at stages 2 and 5, stage 4 gives age 2 and stage 6 gives age 3. A research at
            // the same stage as a seal stays in that seal's age.
            for (int a = 1; defs.AgeResearchFrom(a) != null; a++)
                if (defs.AgeResearchFrom(a).Stage < research.Stage) age = a + 1;
            return age;
        }

        private void DrawBands(Vector2 origin, float z)
        {
            // Here age is the band's 0-based index. Titles and seal lookups add or keep the offset
            // to match the 1-based ages.
            for (int age = 0; age < _bands.Count; age++)
            {
                Rect rect = Zoomed(_bands[age], origin);
                // Bands past the palette reuse its last colour.
                int tone = Mathf.Min(age, AgeBand.Length - 1);
                Fill(rect, AgeBand[tone]);
                // A thin stripe on top of each band, at least 1 pixel thick at any zoom, separates
                // it from the band above.
                Fill(new Rect(rect.x, rect.y, rect.width, Mathf.Max(1f, 2f * z)), new Color(AgeRibbon[tone].r, AgeRibbon[tone].g, AgeRibbon[tone].b, 0.35f));
                const float left = 16f;
                // The ribbon is placed in layout units and zoomed like the nodes, so it scrolls
                // and scales with its band.
                Rect label = Zoomed(new Rect(left, _bands[age].y + 16f, RibbonWidth - 24f, 70f), origin);
                // When the tree is scrolled right, the ribbon stays pinned 4 pixels from the left
                // edge so the age name stays readable.
                label.x = Mathf.Max(label.x, 4f);
                // Le titre tient dans son ruban : la police baisse jusqu'à ce
                // que chaque mot tienne sur une ligne, plutôt que de le couper.
                string name = GameTexts.AgeTitle(age + 1);
                float titleWidth = label.width - 10f;
                // The title starts at 22 points scaled by zoom, never below 14. The loop below may
                // then go down to 10.
                _ribbon.fontSize = Mathf.Max(14, Mathf.RoundToInt(22f * z));
                string[] words = name.Split(' ');
                int w = 0;
                // Each time a word is too wide, the size drops one point and the check restarts
                // from the first word, so at the end every word fits at the final size. The loop
                // also stops at 10 points even if a word is still too wide.
                while (_ribbon.fontSize > 10 && w < words.Length)
                {
                    if (_ribbon.CalcSize(new GUIContent(words[w])).x > titleWidth)
                    {
                        _ribbon.fontSize--;
                        w = 0;
                    }
                    else w++;
                }
                // The ribbon grows taller when the wrapped title needs more than its default 70
                // units.
                label.height = Mathf.Max(label.height, _ribbon.CalcHeight(new GUIContent(name), titleWidth) + 8f);
                Fill(label, AgeRibbon[tone]);
                GUI.Label(new Rect(label.x + 6f, label.y, titleWidth, label.height), name, _ribbon);
                // An empty band gets a note where its nodes would be. The check on _columnX keeps
                // it from indexing a missing column.
                if (!_bandFilled[age] && _columnX.Length > 0)
                {
                    _bandNote.fontSize = Mathf.Max(13, Mathf.RoundToInt(NodeGap * z));
                    // For band index age, AgeResearchFrom(age) is the seal that closes the
                    // previous age, which is the research that opens this one. Band 0 has no such
                    // seal and gets the short text.
                    GUI.Label(Zoomed(new Rect(_columnX[0], _bands[age].y + BandPad, _bands[age].width - _columnX[0], NodeHeight), origin),
                        age > 0 ? "À découvrir après « " + GameTexts.ResearchName(_game.Village.Definitions.AgeResearchFrom(age)) + " »." : "À découvrir.", _bandNote);
                }
            }
        }

        /// <summary>
        /// Header boxes are drawn at a fixed y inside the tree group, so they stay at the top while
        /// the tree scrolls vertically. Their x follows origin, so they move with horizontal
        /// scrolling, and drawing them last covers the nodes beneath.
        /// </summary>
        private void DrawColumnHeaders(Rect area, Vector2 origin, float z)
        {
            // Header height scales with zoom but never drops below 22 pixels. The sand strip
            // behind it spans the whole width of the area.
            float height = Mathf.Max(22f, 34f * z);
            Fill(new Rect(0f, 0f, area.width, height + 6f), Sand);
            for (int t = 0; t < _columnX.Length; t++)
            {
                Rect box = new Rect(origin.x + _columnX[t] * z, 3f, _columnWidth[t] * z, height);
                Fill(box, ThemeColors[t % ThemeColors.Length]);
                // The font scales with zoom but is computed as if the zoom were at least 0.7. The
                // loop below then shrinks it until the theme name fits its box, stopping at 9.
                int size = Mathf.Max(10, Mathf.RoundToInt(19f * Mathf.Max(z, 0.7f)));
                _columnTitle.fontSize = size;
                while (_columnTitle.fontSize > 9 && _columnTitle.CalcSize(new GUIContent(_themeNames[t])).x > box.width - 6f) _columnTitle.fontSize--;
                GUI.Label(box, _themeNames[t], _columnTitle);
            }
        }

        private void OnGUI()
        {
            // Nothing is drawn or handled while the view is closed or while the game menu is open
            // on top of it.
            if (!IsOpen || _game.IsMenuOpen) return;
            GUI.depth = -30;
            // UiBlocker's matrix maps GUI coordinates to the screen. Every rectangle below, and
            // the positions from Update via ScreenToGui, use that same space.
            GUI.matrix = UiBlocker.Matrix;
            // Styles need GUI.skin, which is only available inside OnGUI. They are built on the
            // first pass and kept afterwards.
            CreateStyles();

            float panelWidth = UiBlocker.Width;
            float panelHeight = UiBlocker.Height;
            Rect panel = new Rect(0, 0, panelWidth, panelHeight);
            PanelRect = panel;
            // The full screen is registered as UI, so input under the open tree does not reach the
            // world behind it.
            UiBlocker.Register(UiBlocker.FullScreen);
            Fill(UiBlocker.FullScreen, Sand);

            Village village = _game.Village;
            DrawHeader(panel, village);

            // The detail column takes at most DetailWidth, or 42 % of a narrow panel. The tree
            // gets the rest, minus ColumnGap.
            float detailWidth = Mathf.Min(DetailWidth, panel.width * 0.42f);
            Rect treeAll = new Rect(panel.x + 10f, panel.y + HeaderHeight, panel.width - detailWidth - ColumnGap, panel.height - HeaderHeight - 10f);
            // The knowledge ring card sits at the bottom of the right column. The detail card
            // above it gets the remaining height.
            Rect ring = new Rect(treeAll.xMax + 10f, treeAll.yMax - 76f - 8f, detailWidth, 84f);
            Rect detail = new Rect(treeAll.xMax + 10f, treeAll.y, detailWidth, treeAll.height - ring.height - 8f);
            // The legend is measured first without drawing, so the tree can be shortened to leave
            // room for however many lines the legend wraps into.
            float legend = DrawLegend(treeAll, false);
            Rect tree = new Rect(treeAll.x, treeAll.y, treeAll.width, treeAll.height - legend - 4f);
            DrawTree(tree, village);
            // The legend is drawn after the tree, so it lies on top of the strip the tree left
            // free.
            DrawLegend(treeAll, true);
            DrawDetail(detail, village);
            Card(ring);
            // The ring is drawn inside the card with an 8-unit side margin and a fixed height of
            // 76.
            _ring.Draw(new Rect(ring.x + 8f, ring.y + 4f, ring.width - 16f, 76f), village, _icons.Get("savoir"), Ink, Soft);
        }

        private void DrawHeader(Rect panel, Village village)
        {
            float left = panel.x + 16f;
            float y = panel.y + 8f;
            const float labelY = 2f;
            GUI.Label(new Rect(left, y, 260f, 32f), "L'arbre du savoir", _title);

            Texture2D ring = _icons.Get("savoir");
            // The knowledge readout starts one node-width to the right of the title's left edge.
            float visuals = left + NodeWidth;
            if (ring != null)
                GUI.DrawTexture(new Rect(visuals, y, IconSize / 2f, IconSize / 2f), ring);
            // The village's stored knowledge is floored, while today's and yesterday's gains are
            // rounded.
            string line = string.Format("<b>{0}</b>  <size=13>+{1} aujourd'hui · ", Mathf.FloorToInt(village.Knowledge), Mathf.RoundToInt(village.KnowledgeToday))
                + string.Format("+{0} hier</size>", Mathf.RoundToInt(village.KnowledgeYesterday));
            GUI.Label(new Rect(visuals + 34f, y + labelY, 280f, 28f), line, _text);

            // La recherche qui tourne, et pour combien de temps encore.
            ResearchDef current = village.CurrentResearch;
            // The running research's label and bar end before the space kept for the close button
            // at the right.
            float end = panel.xMax - 106f;
            if (current != null)
            {
                float progressLeft = visuals + 320f;
                // On a narrow panel the bar keeps a minimum width of 80, even if it then runs into
                // the close button's area.
                float width = Mathf.Max(80f, end - 14f - progressLeft);
                GUI.Label(new Rect(progressLeft, y - labelY, width, 20f),
                    "En cours : <b>" + GameTexts.ResearchName(current) + "</b>, encore " + GameTexts.Duration(village.ResearchTicksLeft), _small);
                ProgressBar(new Rect(progressLeft, y + 20f, width, 8f), village.ResearchProgress);
            }

            // The close button only clears IsOpen. The view is not disabled.
            if (Popups.CloseButton(new Rect(panel.xMax - 46f, y - 2f, 34f, 34f))) IsOpen = false;
        }

        private void DrawTree(Rect area, Village village)
        {
            Fill(area, TreeBack);
            _treeArea = area;
            IReadOnlyList<ResearchDef> researches = village.Definitions.Researches;

            // À l'ouverture l'arbre se centre sur la case choisie.
            if (_focusPending && _selected != null)
            {
                _focusPending = false;
                Rect wanted = _nodes[_selected.Index];
                _scroll = wanted.center * _zoom - area.size * 0.5f;
            }
            // Input is handled before clamping and drawing, so a drag or click affects the same
            // frame that is drawn.
            HandleTreeInput(area, researches);
            ClampScroll();

            // Les tailles des noms valent pour Layout comme pour Repaint : les
            // deux passes posent les mêmes cases.
            if (Event.current.type == EventType.Layout || Event.current.type == EventType.Repaint)
                FitNames(researches);

            // Inside the group, coordinates are relative to the tree area and drawing is clipped
            // to it. The origin below turns the scroll into an offset.
            GUI.BeginGroup(area);
            Vector2 origin = -_scroll;
            float z = _zoom;
            DrawBands(origin, z);
            // Link thickness scales with zoom but never goes below 2 pixels.
            float bar = Mathf.Max(2f, 4f * z);
            // Links are drawn only when something is selected, and only those touching it: its own
            // requirements and the researches that require it.
            for (int i = 0; _selected != null && i < researches.Count; i++)
            {
                ResearchDef research = researches[i];
                Rect node = Zoomed(_nodes[research.Index], origin);
                for (int j = 0; j < research.Required.Length; j++)
                {
                    ResearchDef required = research.Required[j];
                    if (research != _selected && required != _selected) continue;
                    Rect other = Zoomed(_nodes[required.Index], origin);
                    // A link from a done requirement is green. Any other link uses the selection
                    // colour.
                    Color link = village.IsResearched(required) ? LinkDone : Selected;
                    // A rectangle wider than 1.5 nodes is a seal bar. Its link leaves or enters it
                    // directly above or below the other node instead of at the bar's centre, which
                    // could be far off.
                    float up = other.width > NodeWidth * z * 1.5f ? node.center.x : other.center.x;
                    float down = node.width > NodeWidth * z * 1.5f ? up : node.center.x;
                    // When the node lies below the requirement, the horizontal segment runs
                    // halfway through the gap. Otherwise it runs half a row-gap below the
                    // requirement.
                    float split = node.y > other.yMax ? (other.yMax + node.y) * 0.5f : other.yMax + RowGap * z * 0.5f;
                    // Each link has three pieces: straight down from the requirement to the split
                    // line, across to the node's x, then vertically to the node's top.
                    Fill(new Rect(up - bar * 0.5f, other.yMax, bar, split - other.yMax), link);
                    Fill(new Rect(Mathf.Min(up, down) - bar * 0.5f, split - bar * 0.5f, Mathf.Abs(down - up) + bar, bar), link);
                    float top = Mathf.Min(split, node.y);
                    Fill(new Rect(down - bar * 0.5f, top, bar, Mathf.Max(split, node.y) - top), link);
                }
            }
            // La case à faire : celle que « Rechercher » lancerait.
            ResearchDef suggested = village.CurrentResearch == null ? village.SuggestedResearch : null;
            for (int i = 0; i < researches.Count; i++)
            {
                ResearchDef research = researches[i];
                Rect rect = Zoomed(_nodes[research.Index], origin);
                // Seals get a gold rectangle larger than the node on every side. It is drawn
                // before the node, so only a halo shows.
                if (research.AdvancesAge)
                {
                    float outline = Mathf.Max(5f, 9f * z);
                    Fill(new Rect(rect.x - outline, rect.y - outline, rect.width + outline * 2f, rect.height + outline * 2f), Gold);
                }
                DrawNode(rect, research, village, research == suggested);
                int theme = research.Index < _themeOf.Length ? _themeOf[research.Index] : -1;
                // The theme stripe is drawn over the node's left edge after the node itself.
                // Seals, with theme -1, get none.
                if (theme >= 0) Fill(new Rect(rect.x, rect.y, Mathf.Max(3f, 7f * z), rect.height), ThemeColors[theme % ThemeColors.Length]);
            }
            DrawColumnHeaders(area, origin, z);
            GUI.EndGroup();
        }

        /// <summary>Règle le zoom en gardant un point de l'arbre à sa place à
        /// l'écran.</summary>
        private void ZoomAt(float zoom, Vector2 guiPoint)
        {
            Vector2 local = guiPoint - _treeArea.position;
            // The layout point under the pointer. With local (100, 0), scroll (0, 0) and zoom 1 it
            // is (100, 0). After zooming to 2, the scroll becomes (100, 0), so that point is still
            // drawn at local 100.
            Vector2 world = (local + _scroll) / _zoom;
            SetZoom(zoom);
            _scroll = world * _zoom - local;
            // Clamping may still move the anchor point when the zoom change reaches an edge of the
            // content.
            ClampScroll();
        }

        private void SetZoom(float zoom)
        {
            _zoom = Mathf.Clamp(zoom, MinZoom, MaxZoom);
            // Every zoom step is written to PlayerPrefs, so the next session opens at the same
            // zoom.
            PlayerPrefs.SetFloat(ZoomPref, _zoom);
        }

        /// <summary>Garde l'arbre dans la fenêtre, à un peu de marge près ;
        /// plus étroit qu'elle, il y est centré en largeur.</summary>
        private void ClampScroll()
        {
            Vector2 size = _content * _zoom;
            // A tree narrower than the area is centred and cannot be dragged sideways. With an
            // 800-wide area and 600 of content, the scroll x is −100.
            if (size.x <= _treeArea.width) _scroll.x = -(_treeArea.width - size.x) * 0.5f;
            else _scroll.x = Mathf.Clamp(_scroll.x, -Slack, size.x - _treeArea.width + Slack);
            // Vertically the tree is never centred. It can move from −Slack down to the overflow
            // plus Slack, so a short tree can still shift by Slack each way.
            _scroll.y = Mathf.Clamp(_scroll.y, -Slack, Mathf.Max(0f, size.y - _treeArea.height) + Slack);
        }

        private Rect Zoomed(Rect node, Vector2 origin)
        {
            // Converts a layout rectangle to group coordinates: scale position and size by the
            // zoom, then offset by the scroll origin.
            return new Rect(origin + node.position * _zoom, node.size * _zoom);
        }

        /// <summary>Deux doigts sur l'arbre le zooment et le déplacent comme
        /// une carte.</summary>
        private void Update()
        {
            // EnhancedTouch is enabled in OnEnable. Without it this list is not updated.
            var touches = UnityEngine.InputSystem.EnhancedTouch.Touch.activeTouches;
            // _pinching is only cleared once every finger is lifted. If one finger of a pinch
            // stays down, the mouse-up it produces does not become a click.
            if (!IsOpen || touches.Count < 2)
            {
                if (touches.Count == 0) _pinching = false;
                return;
            }
            var first = touches[0];
            var second = touches[1];
            if (!_pinching)
            {
                // A pinch only starts when both fingers began inside the tree. A gesture that
                // started on the detail card or the header leaves the tree alone.
                if (!_treeArea.Contains(UiBlocker.ScreenToGui(first.startScreenPosition))
                    || !_treeArea.Contains(UiBlocker.ScreenToGui(second.startScreenPosition))) return;
                _pinching = true;
                // Starting a pinch cancels any pending one-finger press or drag, so the tree does
                // not jump when the second finger lands.
                _pressed = false;
                _dragging = false;
            }
            // The previous positions are rebuilt from this frame's delta, so no state has to be
            // kept between frames.
            Vector2 firstBefore = first.screenPosition - first.delta;
            Vector2 secondBefore = second.screenPosition - second.delta;
            float previousSpread = Vector2.Distance(firstBefore, secondBefore);
            float spread = Vector2.Distance(first.screenPosition, second.screenPosition);
            Vector2 centre = UiBlocker.ScreenToGui((first.screenPosition + second.screenPosition) * 0.5f);
            Vector2 previous = UiBlocker.ScreenToGui((firstBefore + secondBefore) * 0.5f);
            // Zoom scales with the change in spread between the two fingers: going from 100 to 150
            // pixels multiplies the zoom by 1.5 around their midpoint. Spreads of 1 pixel or less
            // are skipped to avoid dividing by almost zero.
            if (previousSpread > 1f && spread > 1f) ZoomAt(_zoom * spread / previousSpread, centre);
            // Le milieu des deux doigts glisse aussi l'arbre.
            _scroll -= centre - previous;
            ClampScroll();
        }

        private void HandleTreeInput(Rect area, IReadOnlyList<ResearchDef> researches)
        {
            Event e = Event.current;
            switch (e.type)
            {
                case EventType.MouseDown:
                    // Mouse events synthesised during a two-finger gesture do not start a press.
                    if (!area.Contains(e.mousePosition) || _pinching) break;
                    _pressed = true;
                    _dragging = false;
                    _pressAt = e.mousePosition;
                    _pressScroll = _scroll;
                    // Events inside the tree are consumed, so other OnGUI code does not also react
                    // to them.
                    e.Use();
                    break;
                case EventType.MouseDrag:
                    if (!_pressed) break;
                    // Movement under DragThreshold pixels still counts as a click, so a slightly
                    // shaky tap can select a node.
                    if (!_dragging && (e.mousePosition - _pressAt).magnitude > DragThreshold) _dragging = true;
                    // Le doigt tire l'arbre : les cases bougent sous la main.
                    if (_dragging) _scroll = _pressScroll - (e.mousePosition - _pressAt);
                    e.Use();
                    break;
                case EventType.MouseUp:
                    if (!_pressed) break;
                    _pressed = false;
                    // A release only selects when the press never became a drag and no pinch is
                    // running, and when the pointer is still inside the tree.
                    if (!_dragging && !_pinching && area.Contains(e.mousePosition))
                    {
                        // Converts the pointer back to layout units, the inverse of Zoomed, so it
                        // can be tested against the unzoomed node rectangles.
                        Vector2 world = (e.mousePosition - area.position + _scroll) / _zoom;
                        // If several rectangles contain the point, the last one in list order
                        // wins. Selecting also clears the note and scrolls the detail card back to
                        // the top.
                        for (int i = 0; i < researches.Count; i++)
                            if (_nodes[researches[i].Index].Contains(world))
                            {
                                _selected = researches[i];
                                _note = null;
                                _detailScroll = Vector2.zero;
                            }
                    }
                    _dragging = false;
                    e.Use();
                    break;
                case EventType.ScrollWheel:
                    if (!area.Contains(e.mousePosition)) break;
                    // The wheel zooms around the pointer in steps of 10 %: scrolling up multiplies
                    // by 1.1, scrolling down divides by 1.1.
                    ZoomAt(_zoom * (e.delta.y < 0f ? 1.1f : 1f / 1.1f), e.mousePosition);
                    e.Use();
                    break;
            }
        }

        /// <summary>Une taille par case pour tenir sur deux lignes et ne pas
        /// déborder en largeur, refaite quand le zoom change.</summary>
        private void FitNames(IReadOnlyList<ResearchDef> researches)
        {
            // Names are only refitted when the zoom changes. The view keeps the sizes from the
            // last fit.
            if (Mathf.Approximately(_fittedZoom, _zoom)) return;
            _fittedZoom = _zoom;
            _nameFonts.Clear();
            float width = NameWidth(NodeWidth * _zoom);
            // At zoom 1, sizes start at 20 and may shrink down to 13. Neither bound goes below 6
            // at small zooms.
            int startSize = Mathf.Max(6, Mathf.RoundToInt(NameFont * _zoom));
            int floorSize = Mathf.Max(6, Mathf.RoundToInt(NameFont * _zoom * 0.65f));
            for (int i = 0; i < researches.Count; i++)
            {
                string text = GameTexts.ResearchName(researches[i]);
                string[] words = text.Split(' ');
                int size = startSize;
                while (size > floorSize)
                {
                    _nodeName.fontSize = size;
                    // "Fits" means the wrapped height stays within 2.6 times the font size, which
                    // is about two lines.
                    bool fits = _nodeName.CalcHeight(new GUIContent(text), width) <= size * 2.6f;
                    // Un mot trop long pour la largeur serait coupé : on baisse
                    // jusqu'à ce qu'il tienne à lui seul.
                    for (int w = 0; fits && w < words.Length; w++)
                        fits = _nodeName.CalcSize(new GUIContent(words[w])).x <= width;
                    if (fits) break;
                    size--;
                }
                // If nothing fits before the floor, the floor size is stored anyway, and the name
                // may take more than two lines or clip.
                _nameFonts[researches[i].Index] = size;
            }
        }

        /// <summary>La largeur sur laquelle le nom de la case se met au
        /// carré : ce qui reste de la case après l'icône et une marge. C'est
        /// celle où FitNames choisit la taille, donc celle que DrawNode passe
        /// au CalcHeight qui pose le nom.</summary>
        private float NameWidth(float nodeWidth)
        {
            // Subtracts the icon and its padding, plus a right margin kept clear for the suggested
            // mark, all scaled by zoom. At zoom 1 a 230-wide node leaves 230 − 74 − 22 = 134 for
            // the name.
            return nodeWidth - (6f + IconSize + 8f) * _zoom - 22f * _zoom;
        }

        private void DrawNode(Rect rect, ResearchDef research, Village village, bool suggested)
        {
            float zoom = _zoom;
            bool done = village.IsResearched(research);
            bool live = village.CurrentResearch == research;
            // "Open" means every prerequisite is done and the research is neither done nor
            // running.
            bool open = !done && !live && village.HasPrerequisites(research);
            // To be affordable, an open research needs enough knowledge and no missing material. A
            // research that is not open is never affordable.
            bool affordable = open && village.Knowledge >= village.ResearchKnowledgeCost(research)
                && village.MissingResearchResource(research, out _) == null;
            // Les recherches d'avant sont faites, mais il manque du savoir ou
            // des matériaux.
            bool short_ = open && !affordable;
            // The first matching state sets the colours: done, then running, then affordable, then
            // short of resources, then locked. This is the same order as the legend.
            Color back = done ? DoneFill : live ? CurrentFill : affordable ? OpenFill : short_ ? ShortFill : LockedFill;
            Color frame = done ? DoneEdge : live ? Gold : affordable ? SandEdge : short_ ? ShortEdge : LockedEdge;
            // The running node's frame pulses between a quarter and a half of the way from gold to
            // white, about once every two seconds.
            if (live) frame = Color.Lerp(Gold, Color.white, 0.25f + 0.25f * Mathf.Sin(Time.unscaledTime * 3f));
            // The selected node has the thickest outline. Outlines scale with zoom but are
            // computed as if the zoom were at least 0.7.
            float outline = (research == _selected ? 3.5f : live ? 3f : 2f) * Mathf.Max(0.7f, zoom);
            // The outline is a larger rectangle drawn behind the fill, so only a border of the
            // given width shows.
            Fill(new Rect(rect.x - outline, rect.y - outline, rect.width + outline * 2f, rect.height + outline * 2f), research == _selected ? Selected : frame);
            Fill(rect, back);

            // The GUI tint is saved so the fading below applies only to this node's icon and text.
            // It is restored after the second line.
            Color tint = GUI.color;
            // Nodes short of resources are faded to 75 %, and locked ones to 60 %. Done, running
            // and affordable nodes keep full opacity.
            if (short_) GUI.color = new Color(1f, 1f, 1f, 0.75f);
            else if (!affordable && !done && !live) GUI.color = new Color(1f, 1f, 1f, 0.6f);

            float icon = IconSize * zoom;
            Texture2D texture = _icons.Get(IconFactory.ResearchIcon(research));
            if (texture != null)
                GUI.DrawTexture(new Rect(rect.x + 6f * zoom, rect.center.y - icon * 0.5f, icon, icon), texture);

            string name = GameTexts.ResearchName(research);
            float nameLeft = rect.x + (6f + IconSize + 8f) * zoom;
            float nameWidth = NameWidth(rect.width);
            // La taille choisie par FitNames, à défaut celle du zoom.
            _nodeName.fontSize = _nameFonts.TryGetValue(research.Index, out int fitted) ? fitted : Mathf.RoundToInt(NameFont * zoom);
            float nameHeight = _nodeName.CalcHeight(new GUIContent(name), nameWidth);
            _nodeLine.fontSize = Mathf.Max(6, Mathf.RoundToInt(LineFont * zoom));
            float lineHeight = _nodeLine.lineHeight + 2f;
            // The name and the second line are centred together vertically in the node, whatever
            // height the wrapped name takes.
            float nameTop = rect.center.y - (nameHeight + lineHeight) * 0.5f;
            GUI.Label(new Rect(nameLeft, nameTop, nameWidth, nameHeight), name, _nodeName);
            float lineX = nameLeft;
            float lineY = nameTop + nameHeight;

            string second;
            if (done) second = "<color=#2e7d32><b>Faite</b></color>";
            else if (live) second = string.Format("En cours · {0} %", Mathf.FloorToInt(village.ResearchProgress * 100f));
            else
            {
                float cost = village.ResearchKnowledgeCost(research);
                // The cost is shown in red when the village cannot pay it in knowledge. Material
                // shortfalls only show through the node's colour.
                second = (village.Knowledge >= cost ? string.Format("{0:0}", cost) : string.Format("<color=#c0392b>{0:0}</color>", cost))
                    + " · " + GameTexts.Duration(village.ResearchDurationTicks(research));
                // Le même signe devant le coût que dans la fiche : le joueur
                // lit « cette recherche coûte ce savoir ».
                Texture2D mark = _icons.Get("savoir");
                if (mark != null)
                {
                    float size = LineFont * zoom;
                    GUI.DrawTexture(new Rect(lineX, lineY + (lineHeight - size) * 0.5f, size, size), mark);
                    // The second line's text moves right past the knowledge icon when that icon
                    // exists.
                    lineX += size + 3f * zoom;
                }
            }
            // The second line's label runs up to 4 zoomed units short of the node's right edge.
            GUI.Label(new Rect(lineX, lineY, rect.xMax - 4f * zoom - lineX, lineHeight), second, _nodeLine);
            GUI.color = tint;

            // La case en cours montre sa part faite en bas.
            if (live) ProgressBar(new Rect(nameLeft, rect.yMax - 10f * zoom, rect.xMax - 8f * zoom - nameLeft, 5f * zoom), village.ResearchProgress);

            if (suggested)
            {
                Texture2D mark = _icons.Get("savoir");
                // The suggested mark pulses by ±8 % about every 1.6 seconds and sits in the node's
                // top-right corner.
                float pulse = 1f + 0.08f * Mathf.Sin(Time.unscaledTime * 4f);
                float size = 28f * zoom * pulse;
                if (mark != null) GUI.DrawTexture(new Rect(rect.xMax - size - 1f, rect.y + 1f, size, size), mark);
            }
        }

        private float DrawLegend(Rect area, bool draw)
        {
            // The legend is laid out in two passes with the same code: OnGUI first asks only for
            // the height, then draws. Both passes place items identically.
            float x = area.x + 4f;
            int line = 1;
            Vector2[] laid = new Vector2[LegendTexts.Length];
            for (int i = 0; i < LegendTexts.Length; i++)
            {
                // Each item needs its 16-unit swatch, a 5-unit gap, the text width and 14 units
                // before the next item.
                float needed = 21f + _small.CalcSize(new GUIContent(LegendTexts[i])).x + 14f;
                // An item moves to a new line when it would overflow, unless it is the first item
                // on its line. A single item wider than the area overflows instead of looping.
                if (x + needed > area.xMax && x > area.x + 4f)
                {
                    line++;
                    x = area.x + 4f;
                }
                // Stores each item's x and its 0-based line. Line heights are 22 units from the
                // top of the legend.
                laid[i] = new Vector2(x, line - 1);
                x += needed;
            }
            // Height is 22 per line plus 4. Three lines give 70.
            float height = line * 22f + 4f;
            if (!draw) return height;
            float top = area.yMax - height;
            Fill(new Rect(area.x, top, area.width, height), TreeBack);
            for (int i = 0; i < LegendTexts.Length; i++)
            {
                float y = top + 2f + laid[i].y * 22f;
                Rect swatch = new Rect(laid[i].x, y + 3f, 16f, 16f);
                // The last item, "Conseillée", shows the knowledge icon instead of a swatch, since
                // that is the mark DrawNode puts on the suggested node.
                if (i == LegendTexts.Length - 1)
                {
                    Texture2D mark = _icons.Get("savoir");
                    if (mark != null) GUI.DrawTexture(swatch, mark);
                }
                else
                {
                    Color back = i switch
                    {
                        0 => DoneFill,
                        1 => CurrentFill,
                        2 => OpenFill,
                        3 => ShortFill,
                        _ => LockedFill
                    };
                    Color frame = i switch
                    {
                        0 => DoneEdge,
                        1 => Gold,
                        2 => SandEdge,
                        3 => ShortEdge,
                        _ => LockedEdge
                    };
                    Fill(new Rect(swatch.x - 1.5f, swatch.y - 1.5f, swatch.width + 3f, swatch.height + 3f), frame);
                    Fill(swatch, back);
                }
                GUI.Label(new Rect(swatch.xMax + 5f, y, DetailWidth, 22f), LegendTexts[i], _small);
            }
            return height;
        }

        /// <summary>
        /// Adds one layout row for a requirement: green with "Faite" when it is done, red with "À
        /// faire" otherwise.
        /// </summary>
        private void RequiredRow(ResearchDef required, bool researched)
        {
            Rect row = GUILayoutUtility.GetRect(10f, 40f, GUILayout.ExpandWidth(true));
            Fill(row, researched ? CostEnough : CostShort);
            Fill(new Rect(row.x, row.y, 5f, row.height), researched ? DoneEdge : CostShortEdge);
            Texture2D icon = _icons.Get(IconFactory.ResearchIcon(required));
            if (icon != null)
                GUI.DrawTexture(new Rect(row.x + 10f, row.y + 5f, 30f, 30f), icon, ScaleMode.ScaleToFit);
            GUI.Label(new Rect(row.x + 48f, row.y, row.width - 140f, row.height), "<b>" + GameTexts.ResearchName(required) + "</b>", _costText);
            GUI.Label(new Rect(row.xMax - 92f, row.y, 86f, row.height),
                researched ? "<color=#2e7d32><b>Faite</b></color>" : "<color=#c0392b><b>À faire</b></color>", _costHave);
            // An invisible button covers the whole row. Clicking it selects that requirement and
            // centres the tree on it on the next pass.
            if (GUI.Button(row, GUIContent.none, GUIStyle.none))
            {
                _selected = required;
                _focusPending = true;
            }
            GUILayout.Space(4f);
        }

        private void CostRow(Texture icon, string what, float have, float need)
        {
            // A 0.001 tolerance keeps a float just under the need from showing as short. A have of
            // 49.9995 against a need of 50 counts as enough.
            bool enough = have + 0.001f >= need;
            Rect row = GUILayoutUtility.GetRect(10f, 40f, GUILayout.ExpandWidth(true));
            Fill(row, enough ? CostEnough : CostShort);
            Fill(new Rect(row.x, row.y, 5f, row.height), enough ? DoneEdge : CostShortEdge);
            if (icon != null)
                GUI.DrawTexture(new Rect(row.x + 10f, row.y + 5f, 30f, 30f), icon, ScaleMode.ScaleToFit);
            GUI.Label(new Rect(row.x + 48f, row.y, row.width - 140f, row.height), what, _costText);
            // Ce qu'on a et ce qu'il faut, côte à côte.
            string colour = enough ? "#2e7d32" : "#c0392b";
            // The amount on hand is floored and the need is shown without decimals, so 49.9995
            // shows as "49 / 50" even though the row is green.
            GUI.Label(new Rect(row.xMax - 92f, row.y, 86f, row.height), string.Format("<color={0}><b>{1}</b> / {2:0}</color>", colour, Mathf.FloorToInt(have), need), _costHave);
            GUILayout.Space(4f);
        }

        /// <summary>
        /// The card is drawn as a layout area that scrolls, for text of varying length, with a
        /// fixed button below it. The button's case depends on whether the research is a seal at
        /// the village's current age, can be started, or is done.
        /// </summary>
        private void DrawDetail(Rect area, Village village)
        {
            ResearchDef research = _selected;

            Card(area);
            if (research == null)
            {
                GUI.Label(new Rect(area.x + 10f, area.y + 10f, area.width - 20f, 60f), "Touche une recherche pour la voir.", _text);
                return;
            }

            bool done = village.IsResearched(research);
            bool live = village.CurrentResearch == research;
            // Only read when the research is neither done nor running. Then it both enables the
            // button and explains the block.
            ResearchResult why = village.CanStartResearch(research);
            // The card switches to the age-advance form only for a done seal whose target is
            // exactly the next age.
            bool atGate = research.AdvancesAge && done && village.Age == research.TargetAge - 1;
            bool advancing = atGate && village.CanAdvanceAge;

            float buttonHeight = 40f;
            // The body stops above the button area, so long text scrolls instead of covering the
            // button.
            Rect body = new Rect(area.x + 10f, area.y + 8f, area.width - 20f, area.height - 16f - buttonHeight - 8f);
            GUILayout.BeginArea(body);
            // The drag helper runs before the scroll view begins, so a finger swipe inside the
            // body moves the scroll view too.
            _detailScroll = _detailDrag.Apply(new Rect(0f, 0f, body.width, body.height), _detailScroll);
            _detailScroll = GUILayout.BeginScrollView(_detailScroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar);
            GUILayout.BeginHorizontal();
            Texture2D icon = _icons.Get(IconFactory.ResearchIcon(research));
            if (icon != null)
                GUILayout.Label(icon, GUILayout.Width(56f), GUILayout.Height(56f));
            GUILayout.BeginVertical();
            GUILayout.Label(GameTexts.ResearchName(research), _detailTitle);
            // Seals show their target age, key researches the age they lead to, and other
            // researches "Au choix".
            GUILayout.Label(research.AdvancesAge ? "Vers " + GameTexts.AgeName(research.TargetAge) : research.IsKey ? "Clé pour " + GameTexts.AgeName(research.KeyAge) : "Au choix", _small);
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();

            if (done) GUILayout.Label("<color=#2e7d32><b>Recherche faite</b></color>", _text);
            else if (live)
            {
                GUILayout.Label(string.Format("<b>En cours</b> : {0} %, encore ", Mathf.FloorToInt(village.ResearchProgress * 100f)) + GameTexts.Duration(village.ResearchTicksLeft) + " (même quand le jeu est fermé).", _text);
                ProgressBar(GUILayoutUtility.GetRect(10f, 10f, GUILayout.ExpandWidth(true)), village.ResearchProgress);
            }
            else
            {
                // Ce qui bloque en premier, avant les ressources : c'est souvent
                // un autre savoir.
                if (research.Required.Length > 0)
                {
                    // Each requirement gets its own coloured row, and the row can be clicked to
                    // jump to that research.
                    GUILayout.Label("<b>Il faut d'abord</b>", _text);
                    for (int i = 0; i < research.Required.Length; i++)
                        RequiredRow(research.Required[i], village.IsResearched(research.Required[i]));
                }
                GUILayout.Label("<b>Pour la lancer</b>", _text);
                // Le même signe que sur la case, le même coût que celui lancé.
                float cost = village.ResearchKnowledgeCost(research);
                // The knowledge row uses the same computed cost as the node and the start call,
                // not the base cost.
                CostRow(_icons.Get("savoir"), string.Format("<b>{0:0}</b> points", cost), village.Knowledge, cost);
                for (int i = 0; i < research.Cost.Length; i++)
                {
                    // Each material row compares the need against what the storages currently
                    // hold.
                    ResourceDef resource = village.Definitions.Resource(research.Cost[i].ResourceId);
                    float need = research.Cost[i].Amount;
                    CostRow(_icons.Get(resource.Id), string.Format("<b>{0:0}</b> {1}", need, GameTexts.Unit(resource.Id, Mathf.RoundToInt(need))),
                        village.AvailableInStorages(resource), need);
                }
                // Shown only when the computed cost is above the base cost, so a research at base
                // cost gets no extra line.
                if (cost > research.KnowledgeCost)
                    GUILayout.Label(string.Format("Savoir : base {0:0}, +10 % par recherche faite.", research.KnowledgeCost), _small);
                GUILayout.Label(research.Cost.Length > 0
                    ? "À droite : ce que tu as. Au lancement, les points sont dépensés et les matériaux offerts à l'Arbre."
                    : "À droite : ce que tu as. Au lancement, les points sont dépensés.", _small);
                GUILayout.Label("<b>Durée</b>  " + GameTexts.Duration(village.ResearchDurationTicks(research)) + " de jeu, même quand le jeu est fermé.", _text);
            }

            // The unlock text is shown in every state, including done and running.
            string unlocks = GameTexts.ResearchUnlocks(research, village.Settings);
            if (unlocks != null) GUILayout.Label(unlocks, _text);
            if (research.Unlocks.Length > 0)
            {
                // Only the first unlocked building's description is shown.
                string description = GameTexts.Description(research.Unlocks[0].Id);
                if (description != null) GUILayout.Label(description, _small);
            }
            // When the research is done or running, the clickable requirement rows are not drawn,
            // so requirements are listed here as plain text instead.
            if (research.Required.Length > 0 && (done || live))
            {
                string[] names = new string[research.Required.Length];
                for (int i = 0; i < names.Length; i++)
                {
                    bool researched = village.IsResearched(research.Required[i]);
                    names[i] = researched ? "<color=#2e7d32>" + GameTexts.ResearchName(research.Required[i]) + " (faite)</color>"
                        : "<color=#c0392b>" + GameTexts.ResearchName(research.Required[i]) + "</color>";
                }
                GUILayout.Label("<b>Demande</b>  " + string.Join(", ", names), _text);
            }
            if (atGate)
                DrawAgeRequirements(village);
            // Ok doubles as "could start", so any other result is a blocking reason worth
            // showing.
            if (!done && !live && why != ResearchResult.Ok)
                GUILayout.Label("<color=#c0392b>" + GameTexts.ResearchBlocked(village, research, why) + "</color>", _text);
            // A note from a failed start stays until another node is selected or the view reopens.
            if (_note != null)
                GUILayout.Label(_note, _small);
            GUILayout.EndScrollView();
            GUILayout.EndArea();

            // The button is anchored to the bottom of the card, outside the scrolling area.
            float bottom = area.yMax - 8f - buttonHeight;
            Rect buttonRect = new Rect(area.x + 10f, bottom, area.width - 20f, buttonHeight);

            // Un sceau fait ouvre le passage à l'âge suivant ; sinon le bouton
            // lance la recherche.
            Color normal = GUI.backgroundColor;
            // In the age-advance case the button is disabled until the village meets every
            // requirement listed above it.
            if (atGate)
            {
                GUI.enabled = advancing;
                GUI.backgroundColor = advancing ? MainButton : normal;
                // TryAdvanceAge is only called when the button was clicked this frame. On success
                // the game is saved and the view closes.
                if (GUI.Button(buttonRect, "Passer à " + GameTexts.AgeName(village.Age + 1), advancing ? _mainButton : _button) && village.TryAdvanceAge())
                {
                    _game.SaveNow();
                    IsOpen = false;
                }
            }
            else if (!done && !live)
            {
                // The start button is enabled only when the village reports that it could start
                // the research. Otherwise it is drawn in the plain style and ignores clicks.
                bool possible = why == ResearchResult.Ok;
                GUI.enabled = possible;
                GUI.backgroundColor = possible ? MainButton : normal;
                if (GUI.Button(buttonRect, "Rechercher", possible ? _mainButton : _button))
                {
                    // Whether this is the tutorial's first research is decided before the start
                    // call, from the tutorial state at click time.
                    bool first = village.Tutorial.IsActive && research.Id == "preservation";
                    // A refused start keeps the view open and shows why through the note.
                    ResearchResult result = village.TryStartResearch(research);
                    if (result == ResearchResult.Ok)
                    {
                        _game.SaveNow();
                        // The explanation dialog only appears after a successful start, when the
                        // game has already been saved.
                        if (first) ExplainFirstResearch(research);
                    }
                    else _note = GameTexts.ResearchBlocked(village, research, result);
                }
            }
            // GUI state is restored whatever branch ran, so later GUI code is drawn enabled and
            // untinted.
            GUI.enabled = true;
            GUI.backgroundColor = normal;
        }

        /// <summary>Première recherche du jeu : le joueur doit comprendre que
        /// cela a un coût pour progresser, et que le temps va défiler sans lui
        /// — on propose d'aller direct à la fin.</summary>
        private void ExplainFirstResearch(ResearchDef research)
        {
            Village village = _game.Village;
            List<string> costs = new List<string>();
            // Material amounts are rounded to whole units. A research with no materials gives an
            // empty list, and the text then says "aucune.".
            foreach (ResourceAmount cost in research.Cost) costs.Add(GameTexts.Amount(cost.ResourceId, Mathf.RoundToInt(cost.Amount)));
            string prices = string.Join(" et ", costs);
            // When the game has no dialog, nothing is shown. The single option closes this view
            // and skips time to the end of the research.
            _game.Dialog?.Show("Ta première recherche",
                "« " + GameTexts.ResearchName(research) + " » est lancée !\n\n"
                + "Une recherche coûte des <b>points de savoir</b>, que les lucioles de l'Arbre de vie t'offrent régulièrement, même jeu fermé. Elle demande souvent aussi des <b>ressources</b>, offertes à l'Arbre : ici "
                + (string.IsNullOrEmpty(prices) ? "aucune." : prices + ", déjà prises dans tes stockages.")
                + "\n\nElle dure d'habitude " + GameTexts.Duration(village.ResearchDurationTicks(research))
                + " de jeu : pour cette fois, nous accélérons le temps jusqu'à sa fin. Ensuite, tu pourras poser ton entrepôt.",
                new[] { DialogView.Option("Accélérer le temps", () => { Close(); _game.SkipToResearchEnd(); }, true) });
        }

        /// <summary>Le test du passage d'âge, condition par condition, vert
        /// quand elle est tenue : le joueur ne cherche plus ce qui manque.</summary>
        private void DrawAgeRequirements(Village village)
        {
            // The reused list is refilled each frame from the village, so the ticks always match
            // its current state.
            village.AgeRequirements(_age);
            GUILayout.Label("<b>Pour passer à " + GameTexts.AgeName(village.Age + 1) + "</b>", _text);
            for (int i = 0; i < _age.Count; i++)
            {
                GUILayout.BeginHorizontal();
                // A fixed 18×18 slot keeps the texts aligned whether the row shows a check or a
                // disc.
                Rect tick = GUILayoutUtility.GetRect(18f, 18f, GUILayout.Width(18f), GUILayout.Height(18f));
                // The tint is saved and restored around each row, so the green or red applies only
                // to that row's mark.
                Color old = GUI.color;
                if (_age[i].IsMet)
                {
                    GUI.color = new Color(0.18f, 0.49f, 0.2f);
                    GUI.DrawTexture(new Rect(tick.x, tick.y + 2f, 16f, 16f), UiTextures.Check);
                }
                else
                {
                    GUI.color = new Color(0.75f, 0.22f, 0.17f);
                    GUI.DrawTexture(new Rect(tick.x + 5f, tick.y + 7f, 7f, 7f), UiTextures.Disc);
                }
                GUI.color = old;
                GUILayout.Label(GameTexts.AgeRequirement(_age[i]), _text);
                GUILayout.EndHorizontal();
            }
        }

        private static void ProgressBar(Rect rect, float progress)
        {
            Fill(rect, BarBack);
            // Progress is clamped, so values below 0 show an empty bar and values above 1 a full
            // one.
            Fill(new Rect(rect.x, rect.y, rect.width * Mathf.Clamp01(progress), rect.height), Bar);
        }

        private static Texture2D Solid(Color color)
        {
            // One-pixel textures marked DontSave are used as button backgrounds. CreateStyles
            // makes them once, since it returns early after the first pass.
            Texture2D texture = new Texture2D(1, 1) { hideFlags = HideFlags.DontSave };
            texture.SetPixel(0, 0, color);
            texture.Apply();
            return texture;
        }

        /// <summary>Un fond clair bordé de sable.</summary>
        private static void Card(Rect rect)
        {
            // The border is the sand edge showing 2 units around the light inner fill.
            Fill(rect, SandEdge);
            Fill(new Rect(rect.x + 2f, rect.y + 2f, rect.width - 4f, rect.height - 4f), CardBack);
        }

        /// <summary>Remplit un rectangle d'une couleur, teintée par
        /// GUI.color.</summary>
        private static void Fill(Rect rect, Color color)
        {
            Color old = GUI.color;
            // The colour is multiplied by the current tint, so fills inside a faded node fade with
            // it.
            GUI.color = color * old;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = old;
        }

        private void CreateStyles()
        {
            // Styles are built once, on the first OnGUI pass. Later passes only change the font
            // sizes of the zoom-dependent styles.
            if (_title != null) return;
            _title = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold };
            _title.normal.textColor = Ink;
            _header = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold };
            _header.normal.textColor = Soft;
            // Un cran plus grand que la ligne du dessous : le nom de la case
            // se lit en premier.
            _nodeName = new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold, wordWrap = true, richText = true, padding = new RectOffset(0, 0, 0, 0) };
            _nodeName.normal.textColor = Ink;
            _nodeLine = new GUIStyle(GUI.skin.label) { fontSize = 17, clipping = TextClipping.Clip, richText = true, padding = new RectOffset(0, 0, 0, 0) };
            _nodeLine.normal.textColor = Soft;
            _detailTitle = new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold, wordWrap = true };
            _detailTitle.normal.textColor = Ink;
            _text = new GUIStyle(GUI.skin.label) { fontSize = 15, wordWrap = true, richText = true };
            _text.normal.textColor = Ink;
            _small = new GUIStyle(GUI.skin.label) { fontSize = 14, wordWrap = true, richText = true };
            _small.normal.textColor = Soft;
            _button = new GUIStyle(GUI.skin.button) { fontSize = 15 };
            // Only the styles listed here get the normal colour copied to every state. The ribbon,
            // column and note styles set their own states below.
            SetTextSpread(_title, _header, _nodeName, _nodeLine, _detailTitle, _text, _small);
            _mainButton = new GUIStyle(GUI.skin.button) { fontSize = 16, fontStyle = FontStyle.Bold };
            _mainButton.normal.background = Solid(new Color(0.33f, 0.58f, 0.28f));
            _mainButton.hover.background = Solid(new Color(0.40f, 0.66f, 0.34f));
            _mainButton.active.background = Solid(new Color(0.26f, 0.48f, 0.22f));
            _mainButton.normal.textColor = _mainButton.hover.textColor = _mainButton.active.textColor = Color.white;
            _costText = new GUIStyle(GUI.skin.label) { fontSize = 17, richText = true, alignment = TextAnchor.MiddleLeft, wordWrap = true };
            _costHave = new GUIStyle(GUI.skin.label) { fontSize = 16, richText = true, alignment = TextAnchor.MiddleRight };
            _costText.normal.textColor = _costText.hover.textColor = Ink;
            _costHave.normal.textColor = _costHave.hover.textColor = Ink;
            _ribbon = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, wordWrap = true, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(0, 0, 0, 0) };
            _columnTitle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, clipping = TextClipping.Clip };
            _bandNote = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Italic, wordWrap = true, alignment = TextAnchor.MiddleLeft };
            // Ribbon and column titles are white in the normal, hover and active states, since
            // they sit on the coloured bars.
            foreach (GUIStyle style in new[] { _ribbon, _columnTitle })
                style.normal.textColor = style.hover.textColor = style.active.textColor = Color.white;
            _bandNote.normal.textColor = _bandNote.hover.textColor = new Color(0.24f, 0.31f, 0.54f);
        }

        /// <summary>La couleur de l'état Normal vaut aussi au survol, au clic
        /// et au focus : sinon le texte changerait de teinte sous la
        /// souris.</summary>
        private static void SetTextSpread(params GUIStyle[] styles)
        {
            // Hover, active and focused take the normal colour, so the text keeps one colour
            // whatever the pointer does.
            foreach (GUIStyle style in styles)
                style.hover.textColor = style.active.textColor = style.focused.textColor = style.normal.textColor;
        }
    }
}

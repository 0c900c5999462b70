/*
 * Runs a modal, paged dialogue in which a villager speaks to the player: the welcome opened by
 * Open, and short tips raised by simulation events. Opening saves the game speed, camera distance
 * and bottom bar state, pauses the game, builds an off-world studio that renders the speaker into
 * a portrait texture, and shows page 0. Show sets up the camera, popups and Festival preview that
 * each page's Focus and flags ask for. OnGUI veils the screen around the highlighted zone and
 * draws the page as a top-right panel, wide card or bottom sheet whose buttons call Show or Close.
 * Close restores what opening saved and runs any follow-up action.
 */
using PribeVio.Simulation;
using System.Collections;
using System.Text;
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>
    /// The evtador' introduction to a new player: a dimmed studio where the first
    /// mimo tells its name, shows off the Festival and the Tree of Life, then
    /// walks the player through the mini-map, the book and the buildings.
    /// Talking pauses the game and never changes the village's clock.
    /// </summary>
    public sealed class WelcomeView : MonoBehaviour
    {
        /// <summary>
        /// Which part of the screen or world a page points at. Show uses it to choose the camera
        /// move and the popup to open, Highlight uses it to choose the glowing zone, and
        /// SpeaksFromBelow uses it to choose the panel layout.
        /// </summary>
        private enum Focus
        {
            None,
            Tree,
            Time,
            Resources,
            Food,
            Evtador,
            Villagers,
            BuildBar,
            MiniMap,
            Journal,
            Crates
        }

        /// <summary>
        /// One page of a dialogue. It is a struct, so code that changes a page must write the copy
        /// back into the array, as Typeset does.
        /// </summary>
        private struct Page
        {
            public string Title;
            public string Text;
            public Focus Focus;
            /// <summary>
            /// When set, Show switches the speaker's Animator to ActionDance; otherwise it sets
            /// ActionIdle.
            /// </summary>
            public bool Dance;
            /// <summary>
            /// When set, Show starts the round-dance and hearts preview, and any page without it
            /// stops that preview.
            /// </summary>
            public bool Festival;
            /// <summary>
            /// Adds the right-handed / left-handed choice under the text. CreatePages sets it only
            /// on mobile platforms.
            /// </summary>
            public bool AskHand;
            /// <summary>The player gives their name on this page.</summary>
            public bool AskName;
        }

        /// <summary>
        /// Width of the top-right panel on screens that are not low.
        /// </summary>
        private const float Width = 460f;

        /// <summary>The panel's width when there is room enough for it.</summary>
        private const float WideWidth = 640f;

        /// <summary>
        /// The portrait sizes in the top-right panel. The wide card and the bottom sheet use the
        /// Small sizes instead.
        /// </summary>
        private const float PortraitWidth = 150f;
        private const float PortraitHeight = 190f;
        private const float ButtonHeight = 44f;
        /// <summary>
        /// The only layer the studio light and the studio camera see. SetLayer moves the whole
        /// studio onto it, so the portrait shows nothing from the village.
        /// </summary>
        private const int Layer = 30;
        /// <summary>The Animator's Action parameter and its Dance value.</summary>
        private const int ActionIdle = 0;
        private const int ActionDance = 5;
        /// <summary>
        /// Camera distance used for Tree and Crates pages.
        /// </summary>
        private const float CloseUpDistance = 13f;

        /// <summary>How close the villagers are walked up for the "Your evtador" page.</summary>
        private const float EvtadorDistance = 8f;
        /// <summary>
        /// The widest a bottom sheet gets. Sheets shown at the middle right are capped at
        /// SideWidth.
        /// </summary>
        private const float BottomWidth = 900f;
        private const float SmallPortraitWidth = 96f;
        private const float SmallPortraitHeight = 120f;
        private const float SmallButtonHeight = 36f;
        private const float SmallButtonWidth = 150f;
        private const float NarrowButtonWidth = 124f;
        /// <summary>
        /// Length of the Festival preview, and the delay before the hearts appear in it.
        /// </summary>
        private const float FestivalSeconds = 10f;
        private const float HeartsAfter = 3f;
        /// <summary>
        /// The widest a middle-right sheet gets. MinSideWidth is the smallest it is squeezed to
        /// beside a popup before DrawBelow gives up and uses the bottom.
        /// </summary>
        private const float SideWidth = 640f;
        private const float MinSideWidth = 520f;
        /// <summary>
        /// Places the studio 800 units below the world origin.
        /// </summary>
        private static readonly Vector3 StudioPosition = new Vector3(0f, -800f, 0f);
        /// <summary>
        /// Cached shader and Animator ids, so the strings are not hashed on every call.
        /// </summary>
        private static readonly int ActionParameter = Animator.StringToHash("Action");
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        private static readonly Color PanelFill = new Color(0.98f, 0.95f, 0.88f, 0.96f);
        private static readonly Color PanelEdge = new Color(0.66f, 0.55f, 0.38f, 1f);
        private static readonly Color FrameFill = new Color(0.78f, 0.9f, 0.96f, 1f);
        private static readonly Color Ink = new Color(0.13f, 0.10f, 0.07f);
        private static readonly Color Title = new Color(0.60f, 0.36f, 0.08f);
        private static readonly Color Veil = new Color(0.05f, 0.04f, 0.08f, 0.62f);
        private static readonly Color Glow = new Color(1f, 0.85f, 0.45f);
        private static readonly Color Skin = new Color(0.97f, 0.79f, 0.84f);
        private static readonly Color Clothes = new Color(0.47f, 0.7f, 0.45f);
        /// <summary>
        /// Indexed by the day numbers 0 to 6 passed to IsFestivalDay, so index 0 is read as lundi.
        /// </summary>
        private static readonly string[] DayNames =
            { "lundi", "mardi", "mercredi", "jeudi", "vendredi", "samedi", "dimanche" };

        /// <summary>
        /// True from Open or OpenTip until Close or OnDestroy. OnEvent checks it so that a tip
        /// never opens over another dialogue.
        /// </summary>
        public static bool IsShowing { get; private set; }

        /// <summary>
        /// Sibling views found in Initialize. Any of them can be null, and every use below checks
        /// for that first.
        /// </summary>
        private GameBootstrap _game;
        private HudView _hud;
        private ProductionView _production;
        private MimoView _mimoView;
        private FestivalView _festival;
        private Page[] _pages;
        /// <summary>
        /// Index of the page being shown. -1 means nothing is shown, and OnGUI then draws nothing.
        /// </summary>
        private int _page = -1;
        /// <summary>
        /// Game speed, camera distance and bottom bar state from before opening. Close puts them
        /// back.
        /// </summary>
        private float _speedBefore;
        private float _distanceBefore;
        private bool _bottomHiddenBefore;
        /// <summary>
        /// Root of the studio. It stays null, as do _animator and _portrait, when the theme has no
        /// model, and the drawing code then leaves out the portrait.
        /// </summary>
        private Transform _studio;
        private Animator _animator;
        private RenderTexture _portrait;
        /// <summary>
        /// GUI styles, built lazily by CreateStyles. _panel being non-null marks that all of them
        /// exist.
        /// </summary>
        private GUIStyle _panel;
        private GUIStyle _frame;
        private GUIStyle _titleStyle;
        private GUIStyle _nameStyle;
        private GUIStyle _textStyle;
        private GUIStyle _smallText;
        private GUIStyle _button;
        private GUIStyle _main;
        private GUIStyle _field;
        private GUIStyle _glow;
        /// <summary>Called once a tip has been read, to go on with the tutorial.</summary>
        private System.Action _afterTip;
        /// <summary>
        /// True while a tip is shown rather than the welcome. It changes the last button's label to
        /// "Compris !".
        /// </summary>
        private bool _isTip;

        /// <summary>Height of the button row with only the hand choice above it.</summary>
        private const float HandRowHeight = 44f;
        /// <summary>
        /// Height of the line that asks the hand question.
        /// </summary>
        private const float HandLabelHeight = 30f;

        /// <summary>Height of the line where the name is asked.</summary>
        private const float NameRowHeight = 48f;

        /// <summary>What the player is typing as their name.</summary>
        private string _nameInput;

        /// <summary>Cached height of the tallest wide column, and the width it was measured for.</summary>
        private float _wideHeight = -1f;
        /// <summary>
        /// Cached height for the width stored in _wideHeightFor. A negative value means nothing has
        /// been measured yet.
        /// </summary>
        private float _wideHeightFor = -1f;

        /// <summary>The height a wide column for these pages needs.</summary>
        private float WideColumnHeight(float content)
        {
            // Only low screens share a height between pages. Returning 0 lets DrawRightWide size
            // each card from its own column alone.
            if (!UiBlocker.IsLow)
            {
                return 0f;
            }

            // The cache is keyed on the text width only, so it is measured again whenever the card
            // width changes.
            if (Mathf.Approximately(_wideHeightFor, content) && _wideHeight >= 0f)
            {
                return _wideHeight;
            }

            _wideHeightFor = content;
            _wideHeight = 0f;
            // Measures every page that would be drawn as a wide card, using the same formula as
            // DrawRightWide's column, and keeps the tallest. Sheet pages are skipped. For example,
            // a page that asks both the name and the hand adds 58 and 84 to 22 + title + 6 + text
            // + 12 + 44.
            for (int i = 0; i < _pages.Length; i++)
            {
                Page page = _pages[i];
                if (page.Focus == Focus.Resources || SpeaksFromBelow(page.Focus))
                {
                    continue;
                }

                float height = 22f + _titleStyle.CalcHeight(new GUIContent(page.Title), content)
                    + 6f + _textStyle.CalcHeight(new GUIContent(page.Text), content)
                    + 12f + (page.AskName ? 58f : 0f)
                    + (page.AskHand ? 84f : 0f) + ButtonHeight;
                _wideHeight = Mathf.Max(_wideHeight, height);
            }

            // Caps the height so the card still fits on screen, at the screen height minus 126.
            _wideHeight = Mathf.Min(_wideHeight, UiBlocker.Height - 64f - 22f - 8f - 32f);
            return _wideHeight;
        }

        /// <summary>
        /// How much room the sheet at the bottom takes, reset every frame.
        /// Nothing when no sheet is up.
        /// </summary>
        public static float BottomReserve { get; private set; }

        /// <summary>
        /// Must run before Open or any event. It subscribes to the game's events, and OnDestroy
        /// unsubscribes.
        /// </summary>
        public void Initialize(GameBootstrap game)
        {
            _game = game;
            _game.EventRaised += OnEvent;
            _hud = GetComponent<HudView>();
            _production = GetComponent<ProductionView>();
            _mimoView = GetComponent<MimoView>();
            _festival = GetComponent<FestivalView>();
        }

        /// <summary>
        /// Shows the children tip at the first Festival of a save, and the
        /// tutorial's tips when it reaches the homes and the knowledge steps.
        /// </summary>
        private void OnEvent(SimulationEvent simulationEvent)
        {
            // No tip opens while the game catches up on time away, in a showcase, over another
            // dialogue, or without a save slot, because the seen flag is stored per slot id.
            if (simulationEvent.Type == SimulationEventType.FestivalStarted
                && !_game.IsCatchingUp && !_game.IsShowcase && !IsShowing
                && _game.Slot != null)
            {
                string seenKey = "tip.fete." + _game.Slot.Id;
                // The flag is written before the tip opens, so this tip shows once per save. The
                // method returns for every FestivalStarted event, whether or not the tip was
                // shown.
                if (PlayerPrefs.GetInt(seenKey, 0) == 0)
                {
                    PlayerPrefs.SetInt(seenKey, 1);
                    OpenTip(ChildrenTip(), null);
                }
                return;
            }

            if (simulationEvent.Type != SimulationEventType.TutorialStepDone
                || _game.IsCatchingUp || _game.IsShowcase || IsShowing)
            {
                return;
            }

            // After a step is done, the current step is read, and a tip opens only while that step
            // is still not done.
            Tutorial tutorial = _game.Village.Tutorial;
            if (!tutorial.IsActive)
            {
                return;
            }

            TutorialStep step = tutorial.CurrentStep;
            if (step == TutorialStep.DoubleHuts && !tutorial.IsDone(step))
            {
                OpenTip(HomesTip(), null);
                return;
            }

            if (step == TutorialStep.Warehouse && !tutorial.IsDone(step))
            {
                // Once the knowledge tip is read, OpenPreservation opens the knowledge tree.
                OpenTip(KnowledgeTip(), OpenPreservation);
            }
        }

        /// <summary>
        /// Pauses the game and walks the player through a short lesson, from the
        /// same studio as the welcome. <paramref name="afterClose"/> runs once the
        /// last page has been read, and never when the player skips the rest.
        /// </summary>
        private void OpenTip(Page[] pages, System.Action afterClose)
        {
            // Same setup as Open, but the caller's pages are used and the name field is not
            // loaded. _page is reset to -1 first so that Show(0) does not try to save a name from
            // an earlier page.
            _isTip = true;
            _afterTip = afterClose;
            _page = -1;
            _pages = Typeset(pages);
            // A speed of 0 is saved as 1, so Close never leaves the game paused just because it
            // was paused at opening.
            _speedBefore = _game.Speed > 0f ? _game.Speed : 1f;
            _game.Speed = 0f;
            IsShowing = true;
            _distanceBefore = _game.CameraRig != null ? _game.CameraRig.Distance : 0f;
            _bottomHiddenBefore = BottomBar.IsHidden;
            CreateStudio();
            Show(0);
        }

        /// <summary>
        /// A one-page tip shown with the camera on the villagers.
        /// </summary>
        private Page[] HomesTip()
        {
            return new[]
            {
                new Page
                {
                    Title = "Vivre ensemble",
                    Text = "Petite maison : 1 mimo. Maison double : 2 evtador, souvent un couple. Grande hutte : jusqu'à 6, une famille entière. Sous le même toit, les evtador deviennent amis et forment des foyers.",
                    Focus = Focus.Villagers
                }
            };
        }

        /// <summary>
        /// The children tutorial: explains how the Tree of Life gives children a
        /// gift after a Festival and why the village has to keep a spare home for them.
        /// </summary>
        private Page[] ChildrenTip()
        {
            return new[]
            {
                new Page
                {
                    Title = "Le cadeau de l'Arbre",
                    Text = "À chaque fête, les foyers heureux envoient leurs cœurs dorés à l'Arbre de vie, qui offre alors des enfants. Il en donne plus volontiers quand le village a des foyers, et surtout quand il reste des places libres dans les maisons : un enfant vit chez ses parents sans prendre de place, mais une fois grand, il lui faudra la sienne. Garde toujours plus de places que d'adultes et d'enfants (en haut : adultes / places, puis + les enfants).",
                    Focus = Focus.Tree,
                    Dance = true
                }
            };
        }

        /// <summary>
        /// The knowledge tutorial: explains the small golden lights that watch over
        /// the Tree of Life, then walks the player through the tree itself and the
        /// very first research, which opens the Preservation building.
        /// </summary>
        private Page[] KnowledgeTip()
        {
            return new[]
            {
                new Page
                {
                    Title = "Les lucioles du savoir",
                    Text = "Tu vois ces petites lumières dorées autour de l'Arbre de vie ? Ce sont les lucioles du savoir. Au fil du temps, elles rassemblent des points de savoir : un toutes les minutes et demie quand tu joues, et même un peu quand tu n'es pas là. Leur compte est en haut, dans la bulle dorée de l'arbre.",
                    Focus = Focus.Tree
                },
                new Page
                {
                    Title = "L'arbre du savoir",
                    Text = "Ces points servent à lancer des recherches : elles font avancer les connaissances des evtador, ouvrent de nouveaux bâtiments et, recherche après recherche, font passer le village d'un âge à l'autre. Une recherche à la fois : elle coûte des points de savoir, parfois quelques matériaux offerts à l'Arbre, et dure quelques jours, même jeu fermé. Pour ouvrir l'arbre du savoir, touche l'Arbre de vie ou l'arbre en haut : la bulle dorée dit tes points de savoir.",
                    Focus = Focus.Tree
                },
                new Page
                {
                    Title = "Un entrepôt pour tout ranger",
                    Text = "Notre premier besoin : un entrepôt, pour garder la nourriture de l'hiver et nos matériaux. Il se débloque par la recherche « Stockage & Conservation », qui ne coûte que 5 bois et 5 pierres et dure 3 heures. Je t'ouvre l'arbre du savoir : touche « Rechercher ». Une fois la recherche finie, construis l'entrepôt (onglet « Village » de la barre de construction) : le premier est offert. Son employé rangera ce que produisent les cabanes."
                    ,
                    Focus = Focus.Tree
                }
            };
        }

        /// <summary>
        /// Opens the knowledge tree on Storage & Preservation, so the player can start
        /// the recommended first research as soon as the evtador have explained it.
        /// </summary>
        private void OpenPreservation()
        {
            Village village = _game.Village;
            // Reads the warehouse definition by its id. The research id is passed only while it
            // exists and is not yet researched; otherwise Open receives null.
            Simulation.Data.BuildingDef warehouse = village.Definitions.Building("warehouse");
            // Nothing happens when the game has no research view.
            if (_game.Research != null)
            {
                _game.Research.Open(warehouse.UnlockResearch != null
                    && !village.IsResearched(warehouse.UnlockResearch)
                        ? warehouse.UnlockResearch
                        : null);
            }
        }

        public void Open()
        {
            // Loads the stored name into the text field, then builds and typesets the pages with
            // the current player and villager names.
            _isTip = false;
            _afterTip = null;
            _nameInput = PlayerProfile.Name;
            _page = -1;
            _pages = Typeset(CreatePages());
            _speedBefore = _game.Speed > 0f ? _game.Speed : 1f;
            _game.Speed = 0f;
            IsShowing = true;
            _distanceBefore = _game.CameraRig != null ? _game.CameraRig.Distance : 0f;
            _bottomHiddenBefore = BottomBar.IsHidden;
            CreateStudio();
            Show(0);
        }

        private void Close()
        {
            // The name typed on the last page is only sent once this page closes.
            if (_page >= 0 && _pages != null && _page < _pages.Length && _pages[_page].AskName)
            {
                ApplyName();
            }

            // _page is cleared first, so OnGUI stops drawing and stops using input from this frame
            // on.
            _page = -1;
            IsShowing = false;
            ClosePopups();
            StopFestival();
            // Puts back the bottom bar state from before opening, which Show may have changed on
            // each page.
            if (BottomBar.IsHidden != _bottomHiddenBefore)
            {
                BottomBar.SetHidden(_bottomHiddenBefore);
            }

            // The saved speed is put back only while the game is still paused, so a speed set
            // during the dialogue is kept.
            if (_game.Speed <= 0f)
            {
                _game.Speed = _speedBefore;
            }

            DestroyStudio();
            CameraController rig = _game.CameraRig;
            // Recenters on the village centre at the saved distance, undoing the close-ups made by
            // Show.
            if (_game.Village.Center != null && rig != null)
            {
                rig.Restore(
                    WorldSpace.FlatFootprintCenter(_game.Village.Center),
                    rig.Yaw,
                    _distanceBefore);
            }

            // The callback is taken and both fields are cleared before it runs, so the callback
            // can open another tip without its own state being wiped. It runs whenever Close runs,
            // including through the Skip button.
            System.Action after = _afterTip;
            _afterTip = null;
            _isTip = false;
            after?.Invoke();
        }

        private void OnDestroy()
        {
            // If the component goes away mid-dialogue, the bottom bar and studio are put back,
            // though not the speed or the camera.
            if (IsShowing && BottomBar.IsHidden != _bottomHiddenBefore)
            {
                BottomBar.SetHidden(_bottomHiddenBefore);
            }

            IsShowing = false;
            DestroyStudio();
            if (_game != null)
            {
                _game.EventRaised -= OnEvent;
            }
        }

        private void Show(int page)
        {
            // Moving on from the page that asked for the name saves the name after
            // all, so a player who scrolls away on purpose is still remembered.
            if (_page >= 0 && _page < _pages.Length && _pages[_page].AskName)
            {
                ApplyName();
            }

            _page = page;
            Page current = _pages[page];
            if (_animator != null)
            {
                // Dance pages play the Dance action and every other page returns to idle.
                _animator.SetInteger(ActionParameter, current.Dance ? ActionDance : ActionIdle);
            }

            // Sheet pages hide the bottom bar. Otherwise the bar keeps its state from before
            // opening, except on the BuildBar page, which always shows it so it can be
            // highlighted. For example, with the bar hidden before opening, the Tree page hides
            // it, BuildBar shows it and MiniMap hides it again.
            bool hideBottomBar = SpeaksFromBelow(current.Focus) || (_bottomHiddenBefore && current.Focus != Focus.BuildBar);
            if (BottomBar.IsHidden != hideBottomBar)
            {
                BottomBar.SetHidden(hideBottomBar);
            }

            if (current.Festival)
            {
                // A preview that is already running is not restarted, so going back to this page
                // keeps the dance going.
                if (_mimoView != null && !_mimoView.IsPreviewing)
                {
                    _mimoView.PreviewRonde(FestivalSeconds);
                }

                if (_festival != null)
                {
                    _festival.Preview(FestivalSeconds, HeartsAfter);
                }
            }
            else
            {
                StopFestival();
            }

            // Closes whatever popup the previous page opened, then opens only the one this page
            // points at.
            ClosePopups();
            Village village = _game.Village;
            if (current.Focus == Focus.Resources && _production != null)
            {
                _production.Open(false);
            }
            else if (current.Focus == Focus.Food && _hud != null)
            {
                _hud.ShowFoodDetail(true);
            }
            else if (current.Focus == Focus.Evtador && _hud != null)
            {
                _hud.ShowMimoPanel(true);
            }

            CameraController rig = _game.CameraRig;
            if (rig == null)
            {
                // Without a camera rig, pages change but the view never moves.
                return;
            }

            if (current.Focus == Focus.Tree)
            {
                // Each close-up keeps the current yaw, then moves the view so the target appears
                // in the free area left of the panel.
                rig.Restore(WorldSpace.FlatFootprintCenter(village.Center), rig.Yaw, CloseUpDistance);
                CenterLeftOfPanel(rig);
                return;
            }

            if (current.Focus == Focus.Crates)
            {
                rig.Restore(WorldSpace.FlatFootprintCenter(FirstCrate(village)), rig.Yaw, CloseUpDistance);
                CenterLeftOfPanel(rig);
                return;
            }

            if (current.Focus == Focus.Villagers)
            {
                rig.Restore(EvtadorCenter(village), rig.Yaw, EvtadorDistance);
                CenterLeftOfPanel(rig);
                return;
            }

            // Every other focus zooms back out to the distance from before opening if a close-up
            // brought it nearer. A view already farther away is left alone.
            if (rig.Distance < _distanceBefore)
            {
                rig.Restore(rig.Target, rig.Yaw, _distanceBefore);
            }
        }

        private void StopFestival()
        {
            if (_mimoView != null)
            {
                _mimoView.StopPreview();
            }

            if (_festival != null)
            {
                _festival.StopPreview();
            }
        }

        /// <summary>
        /// Shifts the view so its target stands in the middle of the part of the
        /// screen the panel leaves free, on its left.
        /// </summary>
        private static void CenterLeftOfPanel(CameraController rig)
        {
            Camera camera = Camera.main;
            if (camera == null)
            {
                return;
            }

            // Uses the same panel width that DrawRightWide or DrawRight would take, in UI units.
            // Scale turns it into screen pixels.
            float panelWidth = UiBlocker.IsLow ? Mathf.Min(WideWidth, UiBlocker.Width - 32f) : Width;
            // The panel covers the area to the right of this line.
            float at = UiBlocker.SafeArea.xMax - (panelWidth + 32f) * UiBlocker.Scale;
            // A ray through the middle of the free strip, halfway between the left edge and the
            // panel, at mid-height.
            Ray ray = camera.ScreenPointToRay(new Vector3(at * 0.5f, Screen.height * 0.5f, 0f));
            // A ray that does not point down enough never meets the ground, so the view is left as
            // it is.
            if (ray.direction.y > -0.01f)
            {
                return;
            }

            // Where the ray meets the plane y = 0: at t = -origin.y / direction.y along the ray.
            Vector3 on = ray.origin + ray.direction * (-ray.origin.y / ray.direction.y);
            Vector3 target = rig.Target;
            // Mirrors that point through the target. If the strip's middle shows ground 3 units
            // left of the target, the camera looks 3 units right of it, so the target slides
            // toward the strip's middle.
            rig.LookAt(target + (target - on));
        }

        private void ClosePopups()
        {
            if (_production != null)
            {
                _production.Close();
                // Hands the space back that DrawBelow reserved at the bottom for the production
                // window.
                _production.ReserveBottom = 0f;
            }

            if (_hud != null)
            {
                _hud.ShowFoodDetail(false);
                _hud.ShowMimoPanel(false);
            }
        }

        /// <summary>The middle of the village's villagers on the ground.</summary>
        private static Vector3 EvtadorCenter(Village village)
        {
            // Averages the tile centres of all villagers. With none, it falls back to the centre
            // of the village's Center building.
            System.Collections.Generic.IReadOnlyList<Mimo> evtador = village.Evtador;
            if (evtador.Count == 0)
            {
                return WorldSpace.FlatFootprintCenter(village.Center);
            }

            Vector3 sum = Vector3.zero;
            for (int i = 0; i < evtador.Count; i++)
            {
                sum += WorldSpace.FlatTileCenter(evtador[i].Tile);
            }

            return sum / evtador.Count;
        }

        /// <summary>Whether the page speaks from a sheet instead of the panel at the top right.</summary>
        private static bool SpeaksFromBelow(Focus focus)
        {
            return focus == Focus.Time || focus == Focus.Resources
                || focus == Focus.Food || focus == Focus.Evtador;
        }

        /// <summary>
        /// The first starter crate in the building list, or the village centre when there is none.
        /// </summary>
        private static Building FirstCrate(Village village)
        {
            System.Collections.Generic.IReadOnlyList<Building> buildings = village.Buildings;
            for (int i = 0; i < buildings.Count; i++)
            {
                if (buildings[i].Def.IsStarterCrate)
                {
                    return buildings[i];
                }
            }

            return village.Center;
        }

        /// <summary>
        /// Runs each page's text, not its title, through GameTexts.Typo. The copy must be written
        /// back because Page is a struct. The array is changed in place and returned.
        /// </summary>
        private static Page[] Typeset(Page[] pages)
        {
            for (int i = 0; i < pages.Length; i++)
            {
                Page page = pages[i];
                page.Text = GameTexts.Typo(page.Text);
                pages[i] = page;
            }

            return pages;
        }

        private Page[] CreatePages()
        {
            Village village = _game.Village;
            // The player's and speaker's names are built into the strings here, which is why
            // ApplyName rebuilds all pages after a new name.
            string player = PlayerProfile.HasName ? PlayerProfile.Name : "mon ami";
            string mimo = village.Evtador.Count > 0 ? village.Evtador[0].Name : "Mimo";
            // The number of villagers from the settings, not the number living now.
            int count = village.Settings.StartingEvtador;

            return new[]
            {
                new Page
                {
                    Title = "Faisons connaissance",
                    Text = "Bonjour ! Je m'appelle " + mimo + ". Et toi, comment t'appelles-tu ?",
                    AskName = true,
                    AskHand = Application.isMobilePlatform
                },
                new Page
                {
                    Title = "Bienvenue !",
                    Text = "Bonjour " + player + " ! Je m'appelle " + mimo + ".\n\nNous sommes les evtador : un petit peuple tout rond et tout doux, qui aime la paix, les amis et les fêtes."
                },
                new Page
                {
                    Title = "D'où je viens",
                    Text = "Je viens d'une autre contrée, bien loin d'ici. Avec mes compagnons, nous avons longtemps marché, à la recherche d'une vie heureuse… auprès de toi, " + player + "."
                },
                new Page
                {
                    Title = "Notre Arbre de vie",
                    Text = "Les evtador sont bienveillants : on s'entraide, on partage, et on adore faire la fête autour de notre grand Arbre de vie, aux formes rondes et douces.",
                    Focus = Focus.Tree,
                    Dance = true
                },
                new Page
                {
                    Title = "Les enfants de l'Arbre",
                    Text = "Quand nous sommes heureux et que nous faisons la fête autour de lui, l'Arbre de vie nous donne parfois un enfant. C'est notre plus grande joie !",
                    Focus = Focus.Tree,
                    Dance = true,
                    Festival = true
                },
                new Page
                {
                    Title = "Ton rôle",
                    Text = "Ton rôle, " + player + ", est de nous aider à bâtir un village où nous serons heureux : des maisons, de quoi manger, de l'eau… et beaucoup de fêtes !"
                },
                new Page
                {
                    Title = "Le temps",
                    Text = "En haut à droite : le jour et l'heure. La semaine est sous la saison, près de la mini-carte : ses cœurs sont nos jours de fête, " + FestivalWhen(village) + ", quand nous dansons autour de l'Arbre de vie. Le cœur du jour se remplit jusqu'à la fête. Juste à côté de l'heure, la vitesse" + (GameSettings.CompactTopBar ? " : touche-la pour choisir pause, x1 ou x3." : " : pause, x1 et x3."),
                    Focus = Focus.Time
                },
                new Page
                {
                    Title = "Les ressources",
                    Text = "En haut à gauche, les ressources du village : le bois et la pierre. Touche-les : la fenêtre « Production » montre chaque matériau, ce qui est récolté et utilisé chaque jour, et où c'est rangé.",
                    Focus = Focus.Resources
                },
                new Page
                {
                    Title = "La nourriture",
                    Text = "Toute la nourriture tient dans une seule case. Touche-la : la fenêtre « Production alimentaire » montre chaque aliment, son stock, ce qu'on en récolte et ce qu'on en mange par jour.",
                    Focus = Focus.Food
                },
                new Page
                {
                    Title = "Les evtador",
                    Text = "Ici, c'est nous ! Notre nombre, puis après le « / » les places dans les maisons. Les jauges montrent notre humeur, notre satiété (le ventre plein) et notre énergie. Touche-nous pour tout savoir sur le village.",
                    Focus = Focus.Evtador
                },
                new Page
                {
                    Title = "Nous voici !",
                    Text = "Nous sommes " + count + " evtador à être arrivés. Nous voici, autour de l'Arbre de vie : nous n'avons encore ni maison, ni travail.",
                    Focus = Focus.Villagers,
                    Dance = true
                },
                new Page
                {
                    Title = "Construire",
                    Text = (GameSettings.BuildBar == BuildBarStyle.Classic ? "En bas, tout ce que tu peux construire, rangé par onglets. " : GameSettings.BuildBar == BuildBarStyle.Column ? "Touche « Construire » : à gauche, tout ce que tu peux construire, rangé par catégories. " : "Touche « Construire », en bas : tout ce que tu peux construire, rangé par onglets. ") + "Fais glisser un bâtiment sur la carte, là où tu veux le poser, puis valide avec la coche verte. Les bâtiments grisés se débloquent plus tard.",
                    Focus = Focus.BuildBar
                },
                new Page
                {
                    Title = "La mini-carte",
                    Text = "Touche-la pour aller voir un coin du village ; le petit arbre, dans son coin, te ramène à l'Arbre de vie. Sur la carte, fais glisser pour te déplacer, " + (Application.isMobilePlatform ? "et pince pour t'approcher." : "et la molette t'approche.") + " Dessous, la saison et la semaine.",
                    Focus = Focus.MiniMap
                },
                new Page
                {
                    Title = "Le journal",
                    Text = "Le livre raconte la vie du village et te prévient quand quelque chose ne va pas. L'engrenage met le jeu en pause, et sauvegarde.",
                    Focus = Focus.Journal
                },
                new Page
                {
                    Title = "Des caisses pour bien commencer",
                    Text = "Pour démarrer, nous avons apporté des caisses de ressources, posées près de l'Arbre : " + CrateContents(village) + ". De quoi bâtir et manger les premiers jours !",
                    Focus = Focus.Crates
                },
                new Page
                {
                    Title = "Les commandes",
                    Text = Controls()
                },
                new Page
                {
                    Title = "C'est parti !",
                    Text = "Je t'ai préparé la liste des premiers pas, à gauche de l'écran. Suis-la étape par étape : tu peux la replier quand tu veux.",
                    Dance = true
                }
            };
        }

        /// <summary>
        /// Touch controls on mobile platforms, mouse and keyboard otherwise.
        /// </summary>
        private static string Controls()
        {
            if (Application.isMobilePlatform)
            {
                return "Fais glisser un doigt pour te déplacer. Pince avec deux doigts pour t'approcher ou t'éloigner, et tourne-les pour faire pivoter la vue. Touche un bâtiment ou un mimo pour tout savoir sur lui. Le bouton retour met le jeu en pause. Pour poser un bâtiment, fais-le glisser du doigt : il se tient juste au-dessus du doigt, et la vue le suit si tu le pousses au bord de l'écran.";
            }

            return "Glisse avec le clic gauche pour te déplacer (ou ZQSD, WASD, les flèches). Clic droit maintenu : tourner et incliner la vue (ou E et R pour tourner, T et G pour incliner). La molette t'approche ou t'éloigne. Clique sur un bâtiment ou un mimo pour tout savoir sur lui. Échap met le jeu en pause.";
        }

        /// <summary>
        /// Counts the festival days first, so the join before the last day is known in the second
        /// pass. With days 0, 2 and 5 it writes "le lundi, le mercredi et le samedi", then the
        /// hours. With no festival day only the ", de … à …" part remains.
        /// </summary>
        private static string FestivalWhen(Village village)
        {
            SimulationSettings settings = village.Settings;
            StringBuilder days = new StringBuilder();
            int count = 0;
            for (int day = 0; day < 7; day++)
            {
                if (settings.IsFestivalDay(day))
                {
                    count++;
                }
            }

            int said = 0;
            for (int day = 0; day < 7; day++)
            {
                if (!settings.IsFestivalDay(day))
                {
                    continue;
                }

                days.Append(said == 0 ? "le " : (said == count - 1 ? " et le " : ", le "));
                days.Append(DayNames[day]);
                said++;
            }

            return days.Append(", de " + Hour(settings.FestivalStartHour)
                + " à " + Hour(settings.FestivalEndHour)).ToString();
        }

        /// <summary>An hour of the day, said out loud (9 h, 21 h, 13 h 30).</summary>
        private static string Hour(float hour)
        {
            // The fractional part gives the minutes: 13.5 gives 30, so "13 h 30". A whole 9 gives
            // "9 h".
            int minutes = Mathf.RoundToInt(hour % 1f * 60f);
            return minutes == 0 ? (int)hour + " h" : string.Format("{0} h {1:00}", (int)hour, minutes);
        }

        /// <summary>
        /// Lists every item of every crate as one sentence. The total count is taken first so the
        /// last item is joined with " et " and the others with ", ". Three items overall read "A, B
        /// et C".
        /// </summary>
        private static string CrateContents(Village village)
        {
            StringBuilder text = new StringBuilder();
            Simulation.Data.ResourceAmount[][] crates = village.Settings.StarterCrates;
            int total = 0;
            for (int i = 0; i < crates.Length; i++)
            {
                total += crates[i].Length;
            }

            int written = 0;
            for (int crate = 0; crate < crates.Length; crate++)
            {
                for (int i = 0; i < crates[crate].Length; i++)
                {
                    Simulation.Data.ResourceAmount item = crates[crate][i];
                    if (written > 0)
                    {
                        text.Append(written == total - 1 ? " et " : ", ");
                    }

                    // Amounts are shown rounded to whole numbers, and the lowercased resource name
                    // gets a plural ending when needed.
                    text.Append(string.Format("{0:0} ", item.Amount))
                        .Append(Plural(GameTexts.Name(item.ResourceId).ToLowerInvariant(), item.Amount));
                    written++;
                }
            }

            return text.ToString();
        }

        private static string Plural(string name, float amount)
        {
            // Amounts below 2 stay singular, and names already ending in s or x are left
            // unchanged. So "pierre" with 10 becomes "pierres", while "bois" stays "bois".
            if (amount < 2f || name.EndsWith("s") || name.EndsWith("x"))
            {
                return name;
            }

            return name + "s";
        }

        private void OnGUI()
        {
            if (Event.current.type == EventType.Layout)
            {
                // The reserve is cleared at the start of each frame's Layout pass. Only a bottom
                // sheet drawn in this frame sets it again, and a closed dialogue leaves it at 0.
                BottomReserve = 0f;
            }

            if (_page < 0)
            {
                return;
            }

            // A low depth draws this GUI over other OnGUI views. The full-screen block keeps other
            // UI from taking input.
            GUI.depth = -150;
            GUI.matrix = UiBlocker.Matrix;
            CreateStyles();
            float width = UiBlocker.Width;
            float height = UiBlocker.Height;
            UiBlocker.Register(UiBlocker.FullScreen);
            Page page = _pages[_page];
            Rect zone, popup;
            Highlight(page.Focus, width, height, out zone, out popup);
            DrawVeil(UiBlocker.FullScreen, zone, popup);
            // The resources page always uses the bottom sheet, while time, food and villager pages
            // first try the middle right beside their popup.
            if (page.Focus == Focus.Resources)
            {
                DrawBelow(page, width, height, false, popup);
            }
            else if (SpeaksFromBelow(page.Focus))
            {
                DrawBelow(page, width, height, true, popup);
            }
            else
            {
                DrawRight(page, width);
            }

            // The pages are modal: no click, drag or scroll goes on to the game.
            EventType type = Event.current.type;
            // _page is checked again because a button above may have called Close in this event.
            // Once closed, mouse events are left to the game.
            if (_page >= 0
                && (type == EventType.MouseDown || type == EventType.MouseDrag
                    || type == EventType.ScrollWheel || type == EventType.MouseUp))
            {
                Event.current.Use();
            }
        }

        /// <summary>
        /// Draws the page as a panel at the top right, with the mimo's portrait,
        /// or as the wide card when the screen is low or the panel doesn't fit.
        /// </summary>
        private void DrawRight(Page page, float width)
        {
            // Sums the panel's rows. Example with text 100 high and no name or hand rows: 16 + 190
            // + 18 + 100 + 18 + 44 + 20 = 406, which fits only when 86 + 406 is at most the screen
            // height minus 8.
            float box = Mathf.Min(Width, width - 32f);
            float textWidth = box - 40f;
            float textHeight = _textStyle.CalcHeight(new GUIContent(page.Text), textWidth);
            float handHeight = page.AskHand ? HandRowHeight + 44f : 0f;
            float nameHeight = page.AskName ? NameRowHeight + 14f : 0f;
            float panelHeight = 16f + PortraitHeight + 18f + textHeight + 18f + nameHeight + handHeight + ButtonHeight + 20f;
            float top = 86f;
            if (UiBlocker.IsLow || top + panelHeight > UiBlocker.Height - 8f)
            {
                DrawRightWide(page, width);
                return;
            }

            Rect panel = new Rect(width - box - 16f, top, box, panelHeight);
            GUI.Box(panel, GUIContent.none, _panel);
            Rect portraitFrame = new Rect(panel.x + 20f, panel.y + 20f, PortraitWidth, PortraitHeight);
            GUI.Box(portraitFrame, GUIContent.none, _frame);
            if (_portrait != null)
            {
                GUI.DrawTexture(new Rect(portraitFrame.x + 4f, portraitFrame.y + 4f, portraitFrame.width - 8f, portraitFrame.height - 8f), _portrait, ScaleMode.ScaleAndCrop);
            }

            float textLeft = portraitFrame.xMax + 16f;
            float columnWidth = panel.xMax - 20f - textLeft;
            string speaker = _game.Village.Evtador.Count > 0 ? _game.Village.Evtador[0].Name : "Mimo";
            GUI.Label(new Rect(textLeft, portraitFrame.y + HandLabelHeight, columnWidth, 24f), speaker, _nameStyle);
            GUI.Label(new Rect(textLeft, portraitFrame.y + 56f, columnWidth, 80f), page.Title, _titleStyle);
            GUI.Label(new Rect(textLeft, portraitFrame.yMax - 22f, columnWidth, 20f), string.Format("{0} / {1}", _page + 1, _pages.Length), _nameStyle);
            float y = portraitFrame.yMax + 14f;
            GUI.Label(new Rect(panel.x + 20f, y, textWidth, textHeight), page.Text, _textStyle);
            y += textHeight + 18f;
            if (page.AskName)
            {
                GUI.SetNextControlName("WelcomeName");
                // The field accepts at most 20 characters. The typed text is kept in _nameInput
                // and saved only by ApplyName.
                _nameInput = GUI.TextField(new Rect(panel.x + 20f, y, textWidth, NameRowHeight), _nameInput ?? string.Empty, 20, _field);
                y += NameRowHeight + 14f;
            }

            if (page.AskHand)
            {
                GUI.Label(new Rect(panel.x + 20f, y, textWidth, HandLabelHeight), "Es-tu droitier ou gaucher ?", _textStyle);
                y += HandLabelHeight;
                DrawHandChoice(new Rect(panel.x + 20f, y, textWidth, ButtonHeight));
                y += HandRowHeight + 14f;
            }

            DrawButtons(new Rect(panel.x + 20f, y, textWidth, ButtonHeight), false);
        }

        /// <summary>
        /// The same page as a wider card, the text in a column beside the portrait,
        /// all of the same height so the buttons don't move from page to page.
        /// </summary>
        private void DrawRightWide(Page page, float width)
        {
            float height = UiBlocker.Height;
            // The text column gets what is left beside the small portrait. A 640 card gives 640 -
            // 20 - 96 - 16 - 20 = 488.
            float cardWidth = Mathf.Min(WideWidth, width - 32f);
            Vector2 portraitSize = new Vector2(SmallPortraitWidth, SmallPortraitHeight);
            float textWidth = cardWidth - 20f - portraitSize.x - 16f - 20f;
            float titleHeight = _titleStyle.CalcHeight(new GUIContent(page.Title), textWidth);
            float textHeight = _textStyle.CalcHeight(new GUIContent(page.Text), textWidth);
            float handHeight = page.AskHand ? 84f : 0f;
            float nameHeight = page.AskName ? 58f : 0f;
            float columnHeight = 22f + titleHeight + 6f + textHeight
                + 12f + nameHeight + handHeight + ButtonHeight;
            // The shared height from WideColumnHeight is taken when it is taller, so on low
            // screens every card has the same height.
            float panelHeight = 16f + Mathf.Max(portraitSize.y, Mathf.Max(columnHeight, WideColumnHeight(textWidth))) + 16f;
            // Starts at 86 from the top but moves up, down to 8, when the card would run past the
            // bottom.
            float top = Mathf.Max(8f, Mathf.Min(86f, height - panelHeight - 8f));
            Rect panel = new Rect(width - cardWidth - 16f, top, cardWidth, panelHeight);
            GUI.Box(panel, GUIContent.none, _panel);

            Rect portraitFrame = new Rect(panel.x + 20f, panel.y + 16f, portraitSize.x, portraitSize.y);
            GUI.Box(portraitFrame, GUIContent.none, _frame);
            if (_portrait != null)
            {
                GUI.DrawTexture(new Rect(portraitFrame.x + 4f, portraitFrame.y + 4f, portraitFrame.width - 8f, portraitFrame.height - 8f), _portrait, ScaleMode.ScaleAndCrop);
            }

            float left = portraitFrame.xMax + 16f;
            float columnY = panel.y + 16f;
            string speaker = _game.Village.Evtador.Count > 0 ? _game.Village.Evtador[0].Name : "Mimo";
            GUI.Label(new Rect(left, columnY, textWidth, 22f), string.Format("{0} · {1} / {2}", speaker, _page + 1, _pages.Length), _nameStyle);
            columnY += 22f;
            GUI.Label(new Rect(left, columnY, textWidth, titleHeight), page.Title, _titleStyle);
            columnY += titleHeight + 6f;
            GUI.Label(new Rect(left, columnY, textWidth, textHeight), page.Text, _textStyle);
            columnY += textHeight + 12f;
            if (page.AskName)
            {
                GUI.SetNextControlName("WelcomeName");
                _nameInput = GUI.TextField(new Rect(left, columnY, textWidth, NameRowHeight), _nameInput ?? string.Empty, 20, _field);
                columnY += NameRowHeight + 10f;
            }

            if (page.AskHand)
            {
                GUI.Label(new Rect(left, columnY, textWidth, HandLabelHeight), "Es-tu droitier ou gaucher ?", _textStyle);
                columnY += HandLabelHeight;
                DrawHandChoice(new Rect(left, columnY, textWidth, ButtonHeight));
                columnY += 54f;
            }

            // Buttons sit at the card's bottom unless the column runs lower. This keeps them in
            // place across pages of one height.
            DrawButtons(new Rect(left, Mathf.Max(columnY, panel.yMax - 16f - ButtonHeight), textWidth, ButtonHeight), false);
        }

        /// <summary>
        /// Draws the page as a sheet: at the middle right beside the highlighted
        /// element when there is room for it, else at the bottom of the screen.
        /// </summary>
        private void DrawBelow(Page page, float width, float height, bool middleRight, Rect popup)
        {
            // On low screens, when fewer than MinSideWidth units remain right of the popup, the
            // sheet moves to the bottom.
            if (middleRight && popup.width > 0f && UiBlocker.IsLow
                && width - popup.xMax - 40f < MinSideWidth)
            {
                middleRight = false;
            }

            float box = Mathf.Min(middleRight ? SideWidth : BottomWidth, width - 32f);
            float margin = 40f;
            if (middleRight && popup.width > 0f)
            {
                // Room right of the popup. When smaller than the sheet, the sheet shrinks to that
                // room, but never below MinSideWidth, and its right margin drops to 16.
                float room = width - popup.xMax - 24f - 16f;
                if (room < box)
                {
                    box = Mathf.Max(room, MinSideWidth);
                    margin = 16f;
                }
            }

            // Sheets narrower than SideWidth get narrower buttons. A full 900 sheet gives text
            // width 900 - 132 - 16 - 150 - 20 = 582.
            float buttonWidth = box < SideWidth ? NarrowButtonWidth : SmallButtonWidth;
            float portraitLeft = 20f;
            float textLeft = portraitLeft + SmallPortraitWidth + 16f;
            float textWidth = box - textLeft - 16f - buttonWidth - 20f;
            float textHeight = _smallText.CalcHeight(new GUIContent(page.Text), textWidth);
            // Three stacked buttons with two 6-unit gaps take 120 units, so the sheet is at least
            // that tall.
            float buttons = SmallButtonHeight * 3f + 12f;
            float panelHeight = 16f + Mathf.Max(SmallPortraitHeight, Mathf.Max(buttons, 30f + textHeight)) + 16f;
            // Middle-right sheets are centred vertically; bottom sheets are centred horizontally,
            // 10 units above the bottom.
            Rect panel = middleRight
                ? new Rect(width - box - margin, (height - panelHeight) * 0.5f, box, panelHeight)
                : new Rect((width - box) * 0.5f, height - panelHeight - 10f, box, panelHeight);

            // The production window slides up above the sheet at the bottom.
            if (!middleRight && _production != null)
            {
                _production.ReserveBottom = panelHeight + 10f;
            }

            if (!middleRight)
            {
                BottomReserve = panelHeight + 10f;
            }

            GUI.Box(panel, GUIContent.none, _panel);
            Rect portraitFrame = new Rect(panel.x + portraitLeft, panel.y + 16f, SmallPortraitWidth, SmallPortraitHeight);
            GUI.Box(portraitFrame, GUIContent.none, _frame);
            if (_portrait != null)
            {
                GUI.DrawTexture(new Rect(portraitFrame.x + 3f, portraitFrame.y + 3f, portraitFrame.width - 6f, portraitFrame.height - 6f), _portrait, ScaleMode.ScaleAndCrop);
            }

            float textX = panel.x + textLeft;
            // The title is measured so the speaker and page count can follow it on the same line.
            float titleWidth = _titleStyle.CalcSize(new GUIContent(page.Title)).x;
            GUI.Label(new Rect(textX, panel.y + 12f, titleWidth + 4f, HandLabelHeight), page.Title, _titleStyle);
            GUI.Label(new Rect(textX + titleWidth + 14f, panel.y + 20f, textWidth - titleWidth - 14f, 22f), string.Format("{0}  ·  {1} / {2}", SpeakerName(), _page + 1, _pages.Length), _nameStyle);
            GUI.Label(new Rect(textX, panel.y + 46f, textWidth, textHeight), page.Text, _smallText);
            // The buttons stand one below the other, on the right of the sheet.
            DrawButtons(new Rect(panel.xMax - 20f - buttonWidth, panel.y + 16f, buttonWidth, buttons), true);
        }

        /// <summary>Saves the typed name, once, and tells the tutorial about it.</summary>
        private void ApplyName()
        {
            // Normalize returning null means the input is rejected. An unchanged name is not saved
            // again.
            string normalized = PlayerProfile.Normalize(_nameInput ?? string.Empty);
            if (normalized == null || normalized == PlayerProfile.Name)
            {
                return;
            }

            PlayerProfile.SetName(normalized);
            StartCoroutine(SyncName());
            // Rebuilds the pages so later pages greet the new name. The page count and _page stay
            // the same.
            _pages = Typeset(CreatePages());
        }

        private IEnumerator SyncName()
        {
            // Waits for the profile sync, ignoring its result, then starts a full cloud sync.
            yield return PlayerProfile.Sync(_ => { });
            CloudSync.Instance.SyncAll();
        }

        private void DrawHandChoice(Rect area)
        {
            float half = (area.width - 10f) * 0.5f;

            // The current choice is drawn with the main style. Only a click on the other button
            // changes the setting and saves it.
            bool left = GameSettings.LeftHanded;
            if (GUI.Button(new Rect(area.x, area.y, half, area.height), "Droitier", left ? _button : _main) && left)
            {
                GameSettings.LeftHanded = false;
                GameSettings.Save();
            }

            if (GUI.Button(new Rect(area.xMax - half, area.y, half, area.height), "Gaucher", left ? _main : _button) && !left)
            {
                GameSettings.LeftHanded = true;
                GameSettings.Save();
            }
        }

        private string SpeakerName()
        {
            return _game.Village.Evtador.Count > 0 ? _game.Village.Evtador[0].Name : "Mimo";
        }

        /// <summary>Skip, Back and the main button, side by side or one below the other.</summary>
        private void DrawButtons(Rect area, bool stacked)
        {
            // On the last page Skip is hidden and the main button closes. On the first page Back
            // is hidden. Their places stay reserved either way.
            bool last = _page == _pages.Length - 1;
            Rect skip;
            Rect back;
            Rect main;
            if (stacked)
            {
                // Stacked: main at the top, then Back, then Skip, 36 high with 6-unit gaps,
                // filling the 120 units DrawBelow set aside.
                float h = SmallButtonHeight;
                main = new Rect(area.x, area.y, area.width, h);
                back = new Rect(area.x, area.y + h + 6f, area.width, h);
                skip = new Rect(area.x, area.y + (h + 6f) * 2f, area.width, h);
            }
            else
            {
                float gap = 10f;
                // Side by side, Skip and Back each take 28% of the width without the gaps, and
                // main takes the rest. A 420-wide area gives 112, 112 and 176.
                float buttonWidth = (area.width - gap * 2f) * 0.28f;
                skip = new Rect(area.x, area.y, buttonWidth, area.height);
                back = new Rect(skip.xMax + gap, area.y, buttonWidth, area.height);
                main = new Rect(back.xMax + gap, area.y, area.xMax - back.xMax - gap, area.height);
            }

            if (!last && GUI.Button(skip, "Passer", _button))
            {
                Close();
                // Each button returns right after changing the page or closing, so no other button
                // is handled in the same event.
                return;
            }

            if (_page > 0 && GUI.Button(back, "Retour", _button))
            {
                Show(_page - 1);
                return;
            }

            if (GUI.Button(main, last ? (_isTip ? "Compris !" : "C'est parti !") : "Suivant", _main))
            {
                if (last)
                {
                    Close();
                    return;
                }

                Show(_page + 1);
            }
        }

        private void Highlight(Focus focus, float width, float height, out Rect zone, out Rect popup)
        {
            // The popup is empty except on the resources and food pages while the production
            // window is open, and on the villager page, which takes the HUD's open panel.
            popup = Rect.zero;
            switch (focus)
            {
                case Focus.Time:
                    zone = _hud != null ? _hud.TimeZone : Rect.zero;
                    return;
                case Focus.Resources:
                    zone = _hud != null ? _hud.ResourcesZone : Rect.zero;
                    if (_production != null && _production.IsOpen)
                    {
                        popup = _production.PanelRect;
                    }
                    return;
                case Focus.Food:
                    zone = _hud != null ? _hud.FoodZone : Rect.zero;
                    if (_production != null && _production.IsOpen)
                    {
                        popup = _production.PanelRect;
                    }
                    return;
                case Focus.Evtador:
                    zone = _hud != null ? _hud.MimoZone : Rect.zero;
                    popup = _hud != null ? _hud.OpenPanel : Rect.zero;
                    return;
                case Focus.BuildBar:
                    zone = BottomBar.Middle(width, height);
                    return;
                case Focus.MiniMap:
                    zone = BottomBar.Left(width, height);
                    return;
                case Focus.Journal:
                    zone = BottomBar.Right(width, height);
                    return;
                // Pages without a zone get a light veil over the whole screen in DrawVeil.
                default:
                    zone = Rect.zero;
                    return;
            }
        }

        private void DrawVeil(Rect screen, Rect zone, Rect popup)
        {
            if (zone.width <= 0f)
            {
                // With nothing to highlight, a lighter veil at alpha 0.18 is drawn over
                // everything.
                Fill(screen, new Color(Veil.r, Veil.g, Veil.b, 0.18f));
                return;
            }

            zone = Grow(zone);
            Rect hole = zone;
            // The hole is the bounding rectangle of the grown zone and popup together, so the gap
            // between them stays unveiled too.
            if (popup.width > 0f)
            {
                popup = Grow(popup);
                hole = Rect.MinMaxRect(
                    Mathf.Min(zone.xMin, popup.xMin), Mathf.Min(zone.yMin, popup.yMin),
                    Mathf.Max(zone.xMax, popup.xMax), Mathf.Max(zone.yMax, popup.yMax));
            }

            // Four bands above, below, left and right of the hole veil the rest of the screen.
            Fill(Rect.MinMaxRect(screen.xMin, screen.yMin, screen.xMax, hole.yMin), Veil);
            Fill(Rect.MinMaxRect(screen.xMin, hole.yMax, screen.xMax, screen.yMax), Veil);
            Fill(Rect.MinMaxRect(screen.xMin, hole.yMin, hole.xMin, hole.yMax), Veil);
            Fill(Rect.MinMaxRect(hole.xMax, hole.yMin, screen.xMax, hole.yMax), Veil);
            Color keep = GUI.color;
            // The glow's alpha swings between 0.2 and 1 on unscaled time, so it keeps pulsing
            // while the game speed is 0.
            GUI.color = new Color(1f, 1f, 1f, 0.6f + 0.4f * Mathf.Sin(Time.unscaledTime * 4f));
            GUI.Box(zone, GUIContent.none, _glow);

            // On the time page, the week's festival hearts glow too.
            if (_hud != null && _pages[_page].Focus == Focus.Time)
            {
                for (int i = 0; i < _hud.FestivalHearts.Count; i++)
                {
                    Rect heart = _hud.FestivalHearts[i];
                    GUI.Box(new Rect(heart.x - 5f, heart.y - 5f, heart.width + 10f, heart.height + 10f), GUIContent.none, _glow);
                }
            }

            if (popup.width > 0f)
            {
                GUI.Box(popup, GUIContent.none, _glow);
            }

            GUI.color = keep;
        }

        /// <summary>
        /// Widens a rectangle by 6 units on every side.
        /// </summary>
        private static Rect Grow(Rect rect)
        {
            return new Rect(rect.x - 6f, rect.y - 6f, rect.width + 12f, rect.height + 12f);
        }

        /// <summary>
        /// Tints the white texture to paint a flat colour, then restores the GUI colour.
        /// </summary>
        private static void Fill(Rect rect, Color color)
        {
            Color keep = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = keep;
        }

        private void CreateStudio()
        {
            VillageTheme theme = _game.Theme;
            // Without a theme model there is no studio, animator or portrait. The pages are still
            // drawn, only without the portrait.
            if (theme == null || theme.MimoModel == null)
            {
                return;
            }

            _studio = new GameObject("Studio de l'accueil").transform;
            _studio.position = StudioPosition;

            GameObject lightObject = new GameObject("Lumière");
            lightObject.transform.SetParent(_studio, false);
            lightObject.transform.rotation = Quaternion.Euler(30f, -25f, 0f);
            Light sun = lightObject.AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.intensity = 1.1f;
            // Light and camera see only the studio layer, so the studio does not light the village
            // and the village does not show in the portrait.
            sun.cullingMask = 1 << Layer;
            sun.shadows = LightShadows.None;

            GameObject character = Instantiate(theme.MimoModel, _studio, false);
            character.name = "Mimo";
            // Turned round to face the camera.
            character.transform.localRotation = Quaternion.AngleAxis(180f, Vector3.up) * character.transform.localRotation;
            // Uses the model's own Animator when it has one, otherwise adds one, then gives it the
            // theme's controller.
            if (!character.TryGetComponent(out _animator))
            {
                _animator = character.AddComponent<Animator>();
            }

            _animator.runtimeAnimatorController = theme.MimoAnimator;
            // AlwaysAnimate keeps the model moving although no main camera sees it.
            _animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // The hat takes the first villager's colour, or Glow when there are none.
            Color hat = _game.Village.Evtador.Count > 0 ? MimoView.HatColorFor(_game.Village.Evtador[0]) : Glow;
            Paint(character, hat);
            Bounds bounds = WorldBounds(character.transform);

            // The portrait texture has a 24-bit depth buffer and 2x antialiasing. It is cleared to
            // a transparent colour, so the frame's fill shows behind the model.
            _portrait = new RenderTexture(300, 380, 24, RenderTextureFormat.ARGB32) { antiAliasing = 2 };
            GameObject cameraObject = new GameObject("Caméra");
            cameraObject.transform.SetParent(_studio, false);
            Camera camera = cameraObject.AddComponent<Camera>();
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
            camera.cullingMask = 1 << Layer;
            camera.allowHDR = false;
            camera.targetTexture = _portrait;
            camera.fieldOfView = 30f;
            float height = bounds.size.y;
            Vector3 look = bounds.center + new Vector3(0f, height * 0.05f, 0f);
            // Places the camera so half the view's height is 0.52 times the model's height. A
            // 2-unit model at 30° field of view sits 1.04 / tan 15° ≈ 3.88 units away.
            float distance = height * 0.52f / Mathf.Tan(Mathf.Deg2Rad * camera.fieldOfView * 0.5f);
            camera.transform.position = look + new Vector3(0f, height * 0.15f, -distance);
            camera.transform.LookAt(look);
            camera.nearClipPlane = 0.01f;
            camera.farClipPlane = distance * 3f;
            // Moves the studio and every child, including light and camera, onto the studio layer.
            SetLayer(_studio, Layer);
        }

        /// <summary>
        /// Can be called with nothing created. The texture is released before it is destroyed.
        /// </summary>
        private void DestroyStudio()
        {
            if (_studio != null)
            {
                Destroy(_studio.gameObject);
            }

            _studio = null;
            _animator = null;
            if (_portrait != null)
            {
                _portrait.Release();
                Destroy(_portrait);
            }

            _portrait = null;
        }

        private static void Paint(GameObject character, Color hat)
        {
            // Colours go through a property block per material index, so the shared materials are
            // not changed.
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            foreach (Renderer renderer in character.GetComponentsInChildren<Renderer>())
            {
                // Shadows are turned off, and skinned meshes update while off screen so their
                // bounds follow the animation.
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                if (renderer is SkinnedMeshRenderer skinned)
                {
                    skinned.updateWhenOffscreen = true;
                }

                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    string name = materials[i] != null ? materials[i].name : string.Empty;
                    Color color;
                    // Material names are matched by substring in the order Skin, Clothes, Hat.
                    // Other materials keep their colours.
                    if (name.Contains("Skin"))
                    {
                        color = Skin;
                    }
                    else if (name.Contains("Clothes"))
                    {
                        color = Clothes;
                    }
                    else if (name.Contains("Hat"))
                    {
                        color = hat;
                    }
                    else
                    {
                        continue;
                    }

                    // The block is cleared each time so it carries only the colour for this slot.
                    block.Clear();
                    block.SetColor(BaseColor, color);
                    renderer.SetPropertyBlock(block, i);
                }
            }
        }

        /// <summary>
        /// The union of all renderer bounds. A model with no renderers gets a unit box at its root.
        /// </summary>
        private static Bounds WorldBounds(Transform root)
        {
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0)
            {
                return new Bounds(root.position, Vector3.one);
            }

            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++)
            {
                bounds.Encapsulate(renderers[i].bounds);
            }

            return bounds;
        }

        /// <summary>
        /// Sets the layer on the root and, recursively, on every descendant.
        /// </summary>
        private static void SetLayer(Transform root, int layer)
        {
            root.gameObject.layer = layer;
            for (int i = 0; i < root.childCount; i++)
            {
                SetLayer(root.GetChild(i), layer);
            }
        }

        private void CreateStyles()
        {
            // The styles are built once, inside OnGUI, because they copy GUI.skin.
            if (_panel != null)
            {
                return;
            }

            RectOffset border = new RectOffset(20, 20, 20, 20);
            _panel = new GUIStyle { border = border };
            _panel.normal.background = UiTextures.RoundedRect(PanelFill, PanelEdge);
            _frame = new GUIStyle { border = border };
            _frame.normal.background = UiTextures.RoundedRect(FrameFill, PanelEdge);
            _glow = new GUIStyle { border = border };
            _glow.normal.background = UiTextures.RoundedRect(new Color(1f, 1f, 1f, 0f), Glow);
            _titleStyle = new GUIStyle(GUI.skin.label) { font = MenuStyles.TitleFont, fontSize = 24, wordWrap = true };
            _titleStyle.normal.textColor = _titleStyle.hover.textColor = Title;
            _nameStyle = new GUIStyle(GUI.skin.label) { font = MenuStyles.BoldFont, fontSize = 16 };
            _nameStyle.normal.textColor = _nameStyle.hover.textColor = PanelEdge;
            _textStyle = new GUIStyle(GUI.skin.label) { font = MenuStyles.TextFont, fontSize = 19, wordWrap = true };
            _textStyle.normal.textColor = _textStyle.hover.textColor = Ink;
            _smallText = new GUIStyle(_textStyle) { fontSize = 17 };
            _button = new GUIStyle(GUI.skin.button) { font = MenuStyles.BoldFont, fontSize = 17, border = border };
            _button.normal.background = UiTextures.RoundedRect(new Color(1f, 1f, 1f, 0.7f), PanelEdge);
            _button.hover.background = UiTextures.RoundedRect(new Color(1f, 1f, 1f, 0.95f), PanelEdge);
            _button.active.background = UiTextures.RoundedRect(new Color(0.9f, 0.85f, 0.75f, 1f), PanelEdge);
            _button.normal.textColor = _button.hover.textColor = _button.active.textColor = Ink;
            _field = new GUIStyle(GUI.skin.textField)
            {
                font = MenuStyles.TextFont,
                fontSize = 22,
                border = border,
                padding = new RectOffset(16, 16, 8, 8),
                alignment = TextAnchor.MiddleLeft
            };
            // The field's background and text colour are the same in every state.
            _field.normal.background = _field.focused.background = _field.hover.background =
                UiTextures.RoundedRect(new Color(1f, 1f, 1f, 0.95f), new Color(1f, 0.85f, 0.45f, 1f));
            _field.normal.textColor = _field.focused.textColor = _field.hover.textColor = Ink;
            // The main button copies _button's font and border but is larger and filled orange
            // with white text.
            _main = new GUIStyle(_button) { fontSize = 19 };
            _main.normal.background = UiTextures.RoundedRect(new Color(0.95f, 0.66f, 0.28f, 1f), PanelEdge);
            _main.hover.background = UiTextures.RoundedRect(new Color(1, 0.74f, 0.36f, 1f), PanelEdge);
            _main.active.background = UiTextures.RoundedRect(new Color(0.85f, 0.56f, 0.2f, 1f), PanelEdge);
            _main.normal.textColor = _main.hover.textColor = _main.active.textColor = Color.white;
        }
    }
}

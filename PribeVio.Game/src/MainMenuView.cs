/*
 * Draws the whole title screen with IMGUI and drives the camera behind it while the menu is open.
 * The game calls Initialize once, then Open each time the menu appears. After that, Update moves
 * the camera rig each frame and OnGUI lays out, on every event, the title, the left button column,
 * the right page panel, the footer and the player's face. The player window can be drawn last as a
 * modal overlay, and the waiting screen replaces everything while a village is being woken.
 * Network and save work runs in coroutines that share the _status message and the _syncing and
 * _busy flags, which grey out conflicting buttons until each routine finishes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using PribeVio.Simulation;
using PribeVio.Simulation.Save;
using PribeVio.Simulation.World;
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>
    /// Écran titre : identité, menu, création de village, chargement, options et crédits.
    /// Tout l'affichage passe par l'API IMGUI : la disposition est recalculée à chaque appel d'OnGUI.
    /// </summary>
    public sealed class MainMenuView : MonoBehaviour
    {
        /// <summary>
        /// Chooses what the right-hand panel shows. News is the default and is also where a
        /// selected menu button falls back when clicked again; Options replaces the whole layout
        /// with a full-screen panel.
        /// </summary>
        public enum Page
        {
            News,
            WhatsNew,
            NewVillage,
            Load,
            Options,
            Credits
        }

        /// <summary>
        /// DrawOptionsPanel casts a loop index to this enum, so the order must match
        /// OptionsTabNames.
        /// </summary>
        private enum OptionsTab
        {
            Game,
            Controls,
            Display,
            Audio
        }

        /// <summary>
        /// Indexed by the OptionsTab value, and its length drives the tab loop and the tab height
        /// division.
        /// </summary>
        private static readonly string[] OptionsTabNames = { "Jeu", "Commandes", "Affichage", "Audio" };

        /// <summary>
        /// Labels for GameSettings.DetailLevel, so index 0 to 2 maps directly to the stored level
        /// through Choice3.
        /// </summary>
        private static readonly string[] DetailNames =
        {
            "Économe", "Normal", "Élevé"
        };

        /// <summary>
        /// The chosen index is cast to BuildBarStyle, so the order here must follow that enum's
        /// values.
        /// </summary>
        private static readonly string[] BuildBarNames =
        {
            "Classique", "Repliable", "Colonne"
        };

        private static readonly Color Cream = MenuStyles.Cream;

        private static readonly Color Sun = MenuStyles.Sun;

        private static readonly Color Outline = MenuStyles.Outline;

        private static readonly Color Soft = MenuStyles.Soft;

        /// <summary>
        /// Text colour for status messages that report a failure, and for the account deletion
        /// warning.
        /// </summary>
        private static readonly Color Warning = new Color(1f, 0.62f, 0.55f);

        private const string GameTitle = "PribeVio";

        /// <summary>
        /// Left edge of the button column, right gap of the page panel and left edge of the footer
        /// line.
        /// </summary>
        private const float Margin = 48f;

        /// <summary>
        /// Width of the left button column; FieldWidth also uses it as the widest a text field may
        /// be.
        /// </summary>
        private const float ButtonWidth = 300f;

        /// <summary>
        /// Nominal button height before FitButtons shrinks it for short screens.
        /// </summary>
        private const float ButtonHeight = 54f;

        private const float ButtonGap = 12f;

        /// <summary>Écran bas : marque resserrée, boutons tenus.</summary>
        private const float LowScreenHeight = 640f;

        /// <summary>
        /// Matches the title font size in CreateStyles and is used only to place the tagline below
        /// the letters.
        /// </summary>
        private const float TitleSize = 84f;

        /// <summary>
        /// Character cap passed to the village name text field.
        /// </summary>
        private const int MaxVillageNameLength = 24;

        /// <summary>
        /// Degrees of yaw per second of unscaled time when the menu orbits a played village.
        /// </summary>
        private const float OrbitSpeed = 2f;

        /// <summary>
        /// Amplitude and period of the showcase sway: yaw goes 215 ± 14 degrees over a full 80
        /// second cycle.
        /// </summary>
        private const float SwayDegrees = 14f;

        private const float SwayPeriod = 80f;

        /// <summary>
        /// Fixed camera pitch applied every frame during the showcase.
        /// </summary>
        private const float ShowcasePitch = 12f;

        /// <summary>
        /// Subtracted from a scroll area's width to get _contentWidth: a 544 px wide body leaves
        /// 484 px for content.
        /// </summary>
        private const float ScrollbarGutter = 60f;

        /// <summary>
        /// How long WakeRoutine keeps preparing a village before it decides whether to ask the
        /// player to wait.
        /// </summary>
        private const float MeasureSeconds = 1f;

        /// <summary>
        /// Least time the waiting screen stays up; the progress bar is also capped by elapsed time
        /// over this value.
        /// </summary>
        private const float MinWaitSeconds = 3f;

        /// <summary>
        /// Seconds each tip stays on the waiting screen before the next one.
        /// </summary>
        private const float TipSeconds = 6f;

        /// <summary>
        /// Resources path of the waiting screen background; a grey texture is used when it cannot
        /// be loaded.
        /// </summary>
        private const string WaitingImage = "EcranAttente";

        /// <summary>
        /// When set, OnGUI draws only the title, and DrawTitle stops the letter bobbing.
        /// </summary>
        public static bool PosterMode;

        /// <summary>Couleurs des lettres, sur le contour sombre du titre.</summary>
        private static readonly Color[] LetterColors =
        {
            new Color(1f, 0.6f, 0.55f),
            new Color(1f, 0.83f, 0.43f),
            new Color(0.6f, 0.87f, 0.52f),
            new Color(0.52f, 0.75f, 1f),
            new Color(0.79f, 0.64f, 1f)
        };

        /// <summary>
        /// Biomes, BiomeNames and BiomeHints are parallel arrays indexed by _biome, so they must
        /// keep the same length and order.
        /// </summary>
        private static readonly BiomeType[] Biomes = { BiomeType.Plain, BiomeType.Forest, BiomeType.Mountain };

        private static readonly string[] BiomeNames =
            { "Plaine", "Forêt", "Montagne" };

        private static readonly string[] BiomeHints =
        {
            "Douce et fertile : idéale pour un premier village.",
            "Du bois et des cueillettes à foison, un peu moins de place pour bâtir.",
            "De la pierre en abondance, des terres plus rudes."
        };

        /// <summary>
        /// PickVillageName draws one of these at random for the new village field.
        /// </summary>
        private static readonly string[] VillageNameIdeas =
        {
            "Clairbois", "Pré-Doux", "Rivebelle", "Les Noisetiers", "Douce-Colline", "Val-Câlin",
            "Fleurimont", "Bois-Joli", "Petit-Ruisseau", "Les Myrtilles", "Mimoville", "Sous-les-Chênes",
            "Pommeraie", "Brise-Légère", "Nid-de-Mousse", "Mousserelle"
        };

        /// <summary>
        /// Shown as bullet lines in the Controls options tab.
        /// </summary>
        private static readonly string[] Controls =
        {
            "Glisser un doigt (ou le clic gauche) : déplacer la vue",
            "Pincer à deux doigts (ou la molette) : zoomer",
            "Tourner à deux doigts (ou le clic droit glissé de gauche à droite, E et R) : faire pivoter la vue",
            "Clic droit glissé de haut en bas, T et G (ou Page précédente et suivante) : incliner la vue",
            "ZQSD, WASD ou les flèches : se déplacer",
            "Toucher un bâtiment : sa fiche ; toucher un mimo : son nom",
            "Échap, le bouton retour d'Android ou l'engrenage en haut à droite : pause"
        };

        /// <summary>
        /// Set in Initialize; Update and OnGUI dereference it without a null check, so Initialize
        /// must run before the first frame that draws the menu.
        /// </summary>
        private GameBootstrap _game;

        /// <summary>
        /// May be null; IsUpdateShown checks it before reading its state.
        /// </summary>
        private GameUpdater _updater;

        private Page _page;

        /// <summary>Décalage horizontal du village vu derrière le menu, en part de la largeur d'écran.</summary>
        private float _freeCenter;

        /// <summary>Largeur du contenu de l'ascenseur, à jour pendant la mise en page.</summary>
        private float _contentWidth;

        /// <summary>
        /// Shared by every scrolling page; each page change resets it to zero so a new page starts
        /// at its top.
        /// </summary>
        private Vector2 _scroll;

        /// <summary>
        /// Turns touch or mouse drags into scrolling for the main scroll area before the scroll
        /// view reads _scroll.
        /// </summary>
        private readonly DragScroll _drag = new DragScroll();

        /// <summary>
        /// Message shown above the current page, the options content or the player page; null or
        /// empty hides it, and most page changes clear it.
        /// </summary>
        private string _status;

        private bool _statusIsWarning;

        /// <summary>
        /// True while a name sync, a code link or an account deletion runs; it disables name, link
        /// and launch buttons and stops SyncName from starting twice.
        /// </summary>
        private bool _syncing;

        /// <summary>
        /// True while a village is being opened, resolved, deleted or woken; it disables village
        /// buttons so a second operation cannot start.
        /// </summary>
        private bool _busy;

        private DialogView _dialog;

        /// <summary>
        /// Shared by the player page and the Game options tab, so an edit made in one shows in the
        /// other.
        /// </summary>
        private string _nameField = string.Empty;

        private string _codeField = string.Empty;

        /// <summary>
        /// Text of the new village field, refilled with a suggestion each time the New village page
        /// is opened.
        /// </summary>
        private string _villageName;

        /// <summary>
        /// Index into Biomes, BiomeNames and BiomeHints; starts at 0 (plain).
        /// </summary>
        private int _biome;

        /// <summary>
        /// Null until RefreshSlots first runs; OnCloudChanged only refreshes it once the Load page
        /// has built it.
        /// </summary>
        private List<SaveSlot> _slots;

        /// <summary>
        /// Keyed by slot Id and filled by RefreshSlots; a null value marks a save whose summary
        /// could not be read.
        /// </summary>
        private readonly Dictionary<string, SaveSummary> _summaries = new Dictionary<string, SaveSummary>();

        /// <summary>
        /// Whether each slot is online, cached by RefreshSlots so CloudText does not ask CloudSync
        /// on every frame.
        /// </summary>
        private readonly Dictionary<string, bool> _online = new Dictionary<string, bool>();

        /// <summary>
        /// Id of the slot whose delete button currently reads "Sûr ?"; a second click on that same
        /// button deletes it.
        /// </summary>
        private string _confirmDelete;

        /// <summary>
        /// Slot behind the Continuer button, chosen by RefreshContinue; null hides the button.
        /// </summary>
        private SaveSlot _continueSlot;

        private string _continueText;

        /// <summary>
        /// Loaded from Resources the first time the What's new page is drawn.
        /// </summary>
        private MarkdownPage _news;

        /// <summary>
        /// Loaded lazily when the Credits page is opened from Open or from the Credits button.
        /// </summary>
        private MarkdownPage _credits;

        /// <summary>
        /// Parsed once by LoadPresentation; an empty list is kept when the asset is missing, so it
        /// is not retried.
        /// </summary>
        private List<(string icon, string title, string text)> _presentation;

        /// <summary>
        /// While non-null, OnGUI draws only the waiting screen; WakeRoutine sets and clears it.
        /// </summary>
        private Texture2D _waitingShot;

        private SaveSlot _waitingSlot;

        private float _waitingSince;

        private GUIStyle _waitingTitle;

        private GUIStyle _waitingTip;

        private bool IsAccountModal => _accountOpen;

        private Font _titleFont;

        private Font _textFont;

        private Font _boldFont;

        private Texture2D _veil;

        /// <summary>
        /// Width of each title letter, measured once with the title style so the centring needs no
        /// per-frame measuring.
        /// </summary>
        private float[] _letterWidths;

        private GUIStyle _title, _tagline, _button, _selectedButton;

        private GUIStyle _smallButton, _smallSelected, _panel, _row, _pageTitle, _heading, _text, _bullet, _hint, _field;

        private GUIStyle _footer, _footerRight, _buttonText, _statusText, _faceName, _hintCenter, _link;

        /// <summary>
        /// Per-frame button height and gap, written by FitButtons just before DrawButtons reads
        /// them.
        /// </summary>
        private float _buttonHeight = ButtonHeight;

        private float _buttonGap = ButtonGap;

        /// <summary>
        /// While true, the player window is drawn over the menu and takes every input event.
        /// </summary>
        private bool _accountOpen;

        private Vector2 _accountScroll;

        private readonly DragScroll _accountDrag = new DragScroll();

        /// <summary>
        /// Non-null while the camera preview runs; StopCamera stops and destroys it.
        /// </summary>
        private WebCamTexture _webcam;

        /// <summary>
        /// Whether the chosen camera faces the player; passed to PlayerPhoto.FrameFor with every
        /// frame.
        /// </summary>
        private bool _webcamFront;

        /// <summary>
        /// Set while StartCamera waits for permission; it keeps a second tap from opening another
        /// camera and makes the window show the camera page.
        /// </summary>
        private bool _startingCamera;

        /// <summary>
        /// When non-null, the camera page shows this message with only a back button.
        /// </summary>
        private string _cameraProblem;

        /// <summary>
        /// The captured snapshot; while set, the camera page shows the zoom and tilt adjustment
        /// instead of the preview.
        /// </summary>
        private PlayerPhoto.Snapshot _taken;

        private Texture2D _takenTexture;

        /// <summary>
        /// 240 × 300 pixel buffer reused for every render of the snapshot and for the final encode.
        /// </summary>
        private Color32[] _takenPixels;

        private float _zoom = 1f;

        private float _tilt;

        /// <summary>
        /// -1 never equals a real zoom or tilt, so the first repaint after a capture always renders
        /// the preview.
        /// </summary>
        private float _renderedZoom = -1f;

        private float _renderedTilt = -1f;

        private readonly GUIStyle _sliderTrack = new GUIStyle();

        private GUIStyle _sliderThumb;

        private GUIStyle _badge;

        /// <summary>
        /// Static, so the mask texture is built once and shared by every instance of this view.
        /// </summary>
        private static Texture2D _ovalMask;

        private GUIStyle _accountPanel;

        private GUIStyle _accountButton;

        /// <summary>
        /// Shows the face grid in the player window instead of the main player page.
        /// </summary>
        private bool _choosingFace;

        private Vector2 _faceScroll;

        private readonly DragScroll _faceDrag = new DragScroll();

        /// <summary>
        /// Rebuilt on every DrawFaceChoice call, since a photo can appear or disappear between
        /// frames.
        /// </summary>
        private readonly List<string> _faces = new List<string>();

        /// <summary>
        /// Face at the top right: 78 px, or 58 px on short screens, with the hat's reach added
        /// above it; on a 1280 px wide screen the full-size face starts at x = 1180.
        /// </summary>
        private void DrawAccountFace(float width, bool low)
        {
            float size = low ? 58f : 78f;
            // Part of the hat height, computed for 80% of the face size, that rises above the face
            // rectangle.
            float hatReach = PlayerPhoto.HatHeight(size * 0.8f) * 0.7f;
            Rect face = new Rect(width - 22f - size, (low ? 10f : 14f) + hatReach, size, size);
            // Avant le dessin : le clic mord ainsi sur la pointe du chapeau et fait ouvrir la page.
            if (GUI.Button(new Rect(face.x - 6f, face.y - hatReach, face.width + 12f, face.height + hatReach + 24f),
                GUIContent.none, GUIStyle.none)) OpenAccount();

            // The invisible button above has already taken input; everything below only paints.
            if (Event.current.type != EventType.Repaint) return;

            DrawFace(face, null, true);

            // Shows a prompt instead of a name until the player has one.
            string name = PlayerProfile.HasName ? PlayerProfile.Name : "Ton nom ?";
            ShadowLabel(new Rect(face.center.x - 80f, face.yMax + 2f, 160f, 22f), name, _faceName);

            // Un point quand il n'y a pas de nom : la page donne envie d'en choisir un.
            if (!PlayerProfile.HasName)
            {
                // Small red disc with "!" at the face's top-right corner, restored to the previous
                // GUI colour after drawing.
                Rect badge = new Rect(face.xMax - 20f, face.y - 2f, 24f, 24f);
                Color was = GUI.color;
                GUI.color = new Color(0.9f, 0.3f, 0.25f);
                GUI.DrawTexture(badge, UiTextures.Disc);
                GUI.color = was;
                GUI.Label(badge, "!", _badge);
            }
        }

        /// <summary>Visage du joueur sur un disque crème (PlayerPhoto.DrawFace).</summary>
        private void DrawFace(Rect face, string avatar = null, bool tilt = true)
        {
            // Cream disc behind the face; GUI.color is restored so later draws are not tinted.
            Color was = GUI.color;
            GUI.color = new Color(1f, 0.96f, 0.86f, 0.92f);
            GUI.DrawTexture(face, UiTextures.Disc);
            GUI.color = was;
            PlayerPhoto.DrawFace(face, _game.GetComponent<IconFactory>(), avatar, tilt);
        }

        /// <summary>
        /// Starts the player window on its main page with the name field copied from the profile;
        /// it clears _status, so a caller that wants a message must show it after this call.
        /// </summary>
        private void OpenAccount()
        {
            _accountOpen = true;
            _accountScroll = Vector2.zero;
            _nameField = PlayerProfile.Name;
            _status = null;
            _choosingFace = false;
        }

        /// <summary>
        /// Stops the camera and releases the snapshot texture so nothing keeps capturing or holding
        /// memory once the window is gone.
        /// </summary>
        private void CloseAccount()
        {
            StopCamera();
            DropTaken();
            _choosingFace = false;
            _accountOpen = false;
            _status = null;
        }

        /// <summary>
        /// Dims the whole screen, then centres a panel of up to 780 × 560 (500 on short screens)
        /// with a 16 px side and 12 px top margin: on 1280 × 720 it sits at (250, 80).
        /// </summary>
        private void DrawAccountWindow(float width, float height)
        {
            Color was = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, MenuStyles.Opacity(0.45f));
            GUI.DrawTexture(UiBlocker.FullScreen, Texture2D.whiteTexture);
            GUI.color = was;

            bool low = height < LowScreenHeight;
            float panelWidth = Mathf.Min(780f, width - 32f);
            float panelHeight = Mathf.Min(low ? 500f : 560f, height - 24f);
            Rect panel = new Rect((width - panelWidth) * 0.5f, (height - panelHeight) * 0.5f, panelWidth, panelHeight);
            // The panel style is created on first use and kept.
            GUI.Box(panel, GUIContent.none, _accountPanel ?? (_accountPanel = MenuStyles.Panel(0.96f)));

            Rect body = new Rect(panel.x + 24f, panel.y + 16f, panel.width - 48f, panel.height - 32f);
            // Title follows the state: camera or snapshot, face grid, or the main player page.
            GUI.Label(new Rect(body.x, body.y, body.width - 60f, 40f),
                _webcam != null || _taken != null ? "Ta photo" : _choosingFace ? "Choisis ton visage" : "Ton joueur", _pageTitle);
            // Returns at once after closing so nothing further is drawn for a window that is gone.
            if (Popups.CloseButton(new Rect(body.xMax - 40f, body.y, 40f, 40f)))
            {
                CloseAccount();
                return;
            }

            Rect content = new Rect(body.x, body.y + 52f, body.width, body.height - 52f);
            // Camera states take precedence over the face grid, and the grid over the main page; a
            // camera problem or a snapshot keeps the camera page up.
            if (_webcam != null || _startingCamera || _cameraProblem != null || _taken != null) DrawCameraPage(content);
            else if (_choosingFace) DrawFaceChoice(content);
            else DrawAccountPage(content, low);
        }

        /// <summary>
        /// Left column holds the face and up to three buttons, the right column scrolls. The face
        /// gets what the buttons leave, divided by 1.3 for hat room: a 476 px body with 46 px
        /// buttons gives (476 − 162 − 10) / 1.3 ≈ 234, capped at 230 − 30 = 200.
        /// </summary>
        private void DrawAccountPage(Rect body, bool low)
        {
            float buttons = low ? 200f : 230f;
            float buttonHeight = low ? 40f : 46f;
            // A private copy of the small button style, so its font size can follow the screen
            // height without changing _smallButton.
            if (_accountButton == null) _accountButton = new GUIStyle(_smallButton);
            _accountButton.fontSize = low ? 15 : 17;

            float size = Mathf.Min(buttons - 30f, (body.height - 3f * (buttonHeight + 8f) - 10f) / 1.3f);
            // The face starts 0.3 of its size down to leave room for the hat drawn above it.
            Rect face = new Rect(body.x + (buttons - size) * 0.5f, body.y + size * 0.3f, size, size);
            if (Event.current.type == EventType.Repaint) DrawFace(face, null, true);

            float y = face.yMax + 10f;
            bool hasPhoto = PlayerPhoto.Texture != null;
            // Starting the coroutine sets _startingCamera at once, which switches the window to
            // the camera page on the next event.
            if (GUI.Button(new Rect(body.x, y, buttons, buttonHeight), hasPhoto ? "Nouvelle photo" : "Prendre ma photo", _accountButton)) StartCoroutine(StartCamera());
            y += buttonHeight + 8f;
            if (GUI.Button(new Rect(body.x, y, buttons, buttonHeight), "Choisir un visage", _accountButton))
            {
                _choosingFace = true;
                _faceScroll = Vector2.zero;
            }
            y += buttonHeight + 8f;
            // The third button only exists when a photo is stored; removal is followed by a sync.
            if (hasPhoto && GUI.Button(new Rect(body.x, y, buttons, buttonHeight), "Enlever la photo", _accountButton))
            {
                PlayerPhoto.Remove();
                StartCoroutine(PlayerPhoto.Sync());
            }

            Rect right = new Rect(body.x + buttons + 24f, body.y, body.width - buttons - 24f, body.height);
            // Drag scrolling is applied before the area opens so dragging the right column moves
            // its scroll view.
            _accountScroll = _accountDrag.Apply(right, _accountScroll);
            GUILayout.BeginArea(right);
            _accountScroll = GUILayout.BeginScrollView(_accountScroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar);
            // Also feeds FieldWidth and DrawHatColors, which size themselves from _contentWidth.
            _contentWidth = right.width - 30f;
            GUILayout.BeginVertical(GUILayout.Width(_contentWidth));
            if (!string.IsNullOrEmpty(_status))
            {
                _statusText.normal.textColor = _statusIsWarning ? Warning : Sun;
                GUILayout.Label(_status, _statusText);
            }

            if (!PlayerProfile.HasName)
                GUILayout.Label("Les evtador aimeraient savoir comment t'appeler. Ce nom sera visible des autres joueurs, pour les échanges entre villages.", _text);

            GUILayout.Label("Ton nom", _heading);
            GUILayout.BeginHorizontal();
            _nameField = GUILayout.TextField(_nameField, PlayerProfile.MaxLength, _field, GUILayout.Width(FieldWidth(150f)), GUILayout.Height(46f));
            // Normalize yields null for a name that is not acceptable, which keeps the button
            // disabled.
            string draft = PlayerProfile.Normalize(_nameField);
            // The button is also off when the normalized name is already the current one or a sync
            // is running.
            GUI.enabled = draft != null && draft != PlayerProfile.Name && !_syncing;
            if (GUILayout.Button(_syncing ? "Un instant…" : PlayerProfile.HasName ? "Changer" : "C'est moi !", _smallButton, GUILayout.Width(150f), GUILayout.Height(46f)))
            {
                // The name is set locally first, then checked by the server with a visible
                // progress message.
                PlayerProfile.SetName(draft);
                SyncName(false);
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.Label(string.Format("{0} à {1} caractères : lettres, chiffres, espaces et - _ . '", PlayerProfile.MinLength, PlayerProfile.MaxLength), _hint);

            DrawHatColors();

            if (PlayerProfile.HasName)
            {
                GUILayout.Space(10f);
                GUILayout.Label(PlayerProfile.Code.Length > 0 ? "Ton code joueur : " + PlayerProfile.Code : "Ton code joueur : pas encore reçu", _heading);
                GUILayout.Label("Tape-le sur un autre appareil pour y retrouver ton joueur, ta photo et tous tes villages.", _hint);
            }

            GUILayout.Space(10f);
            GUILayout.Label(PlayerProfile.HasName ? "Relier cet appareil à un autre joueur" : "Déjà joueur sur un autre appareil ?", _heading);
            if (!PlayerProfile.HasName)
                GUILayout.Label("Tape ton code joueur (il est dans la fenêtre du joueur de l'autre appareil).", _hint);

            DrawLinkRow();
            GUILayout.EndVertical();
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        /// <summary>Couleur du chapeau : une pastille par couleur, cerclée de crème à l'actuelle.</summary>
        private void DrawHatColors()
        {
            GUILayout.Space(8f);
            GUILayout.Label("Couleur du chapeau", _heading);
            int count = MimoView.HatColorCount;
            int columns = Mathf.Max(1, Mathf.FloorToInt((_contentWidth + 8f) / 44f));
            int chosen = PlayerPhoto.HatColorIndex();
            for (int first = 0; first < count; first += columns)
            {
                // Reserves a 44 px layout row so the following content sits below the swatches.
                Rect row = GUILayoutUtility.GetRect(_contentWidth, 44f);
                for (int i = first; i < Mathf.Min(count, first + columns); i++)
                {
                    Rect swatch = new Rect(row.x + (i - first) * 44f, row.y, 36f, 36f);
                    // Painting happens only on Repaint; the invisible button below still handles
                    // input on every event.
                    if (Event.current.type == EventType.Repaint)
                    {
                        Color was = GUI.color;
                        if (i == chosen)
                        {
                            GUI.color = Cream;
                            GUI.DrawTexture(new Rect(swatch.x - 4f, swatch.y - 4f, swatch.width + 8f, swatch.height + 8f), UiTextures.Disc);
                        }
                        GUI.color = MimoView.HatColorAt(i);
                        GUI.DrawTexture(swatch, UiTextures.Disc);
                        GUI.color = was;
                    }
                    // A click on the current colour, or one that ends a drag, changes nothing, so
                    // scrolling never picks a colour.
                    if (GUI.Button(swatch, GUIContent.none, GUIStyle.none) && i != chosen && !_accountDrag.IsDragging)
                    {
                        PlayerPhoto.SetHatColor(i);
                        StartCoroutine(PlayerPhoto.Sync());
                    }
                }
            }
        }

        /// <summary>
        /// Faces are the photo when there is one, one "mimo:" entry per hat colour, then the avatar
        /// keys. Cells are 84 px on a 96 px pitch, with +12 because the last cell has no gap: 732
        /// px gives floor(720 / 96) = 7 columns, 660 px wide, centred with 24 px on each side.
        /// </summary>
        private void DrawFaceChoice(Rect body)
        {
            _faces.Clear();
            if (PlayerPhoto.Texture != null) _faces.Add("photo");
            for (int i = 0; i < MimoView.HatColorCount; i++) _faces.Add("mimo:" + i);
            _faces.AddRange(AvatarFaces.Keys);

            float buttonStrip = 56f;
            Rect area = new Rect(body.x, body.y, body.width, body.height - buttonStrip);
            int columns = Mathf.Max(1, Mathf.FloorToInt((area.width - 24f + 12f) / 96f));
            // Integer ceiling division for the row count: 20 faces in 7 columns give 26 / 7 = 3
            // rows, so 288 px.
            float height = (_faces.Count + columns - 1) / columns * 96f;
            float left = (area.width - 24f - (columns * 96f - 12f)) * 0.5f;
            _faceScroll = _faceDrag.Apply(area, _faceScroll);
            _faceScroll = GUI.BeginScrollView(area, _faceScroll, new Rect(0f, 0f, area.width - 24f, height), false, false, GUIStyle.none, GUI.skin.verticalScrollbar);
            string current = PlayerPhoto.Avatar;
            for (int i = 0; i < _faces.Count; i++)
            {
                Rect cell = new Rect(left + (i % columns) * 96f, (i / columns) * 96f, 84f, 84f);
                // A cell counts as chosen when it matches the face part of the stored avatar, so
                // hat colour does not affect the highlight.
                bool chosen = _faces[i] == PlayerPhoto.FaceOf(current);
                if (Event.current.type == EventType.Repaint)
                {
                    if (chosen)
                    {
                        Color was = GUI.color;
                        GUI.color = Sun;
                        GUI.DrawTexture(new Rect(cell.x - 5f, cell.y - 5f, cell.width + 10f, cell.height + 10f), UiTextures.Disc);
                        GUI.color = was;
                    }

                    DrawFace(cell, _faces[i], false);
                }

                // Clic seulement sans glissé : la grille glisse, on feuillette les visages comme la liste des villages.
                if (GUI.Button(cell, GUIContent.none, GUIStyle.none) && !_faceDrag.IsDragging)
                {
                    // Mimo faces are stored as they are; any other face gets the current hat
                    // colour attached before saving, then the grid closes.
                    PlayerPhoto.SetAvatar(PlayerPhoto.MimoIndexOf(_faces[i]) >= 0 ? _faces[i] : PlayerPhoto.WithHat(_faces[i], PlayerPhoto.HatColorIndex()));
                    StartCoroutine(PlayerPhoto.Sync());
                    _choosingFace = false;
                }
            }

            GUI.EndScrollView();
            if (GUI.Button(new Rect(body.center.x - 130f, body.yMax - 50f, 260f, 46f), "Retour", _smallButton)) _choosingFace = false;
        }

        /// <summary>
        /// The frame is the body height less the button strip and 46 px for the hint, with a 0.8
        /// width ratio: 476 px gives a 374 px frame, 299 px wide. With a snapshot the frame also
        /// gives up headroom for a hat.
        /// </summary>
        private void DrawCameraPage(Rect body)
        {
            float buttonStrip = 56f;
            float frame = body.height - buttonStrip - 30f - 16f;
            float hatHeadroom = 0f;
            if (_taken != null)
            {
                hatHeadroom = PlayerPhoto.HatHeight(frame * 0.8f) * 0.75f;
                frame -= hatHeadroom;
            }
            float width = frame * 0.8f;
            Rect oval = new Rect(body.center.x - width * 0.5f, body.y + hatHeadroom, width, frame);
            float rowY = body.yMax - buttonStrip;
            // Two buttons of up to 260 px each, 16 px apart around the centre.
            float buttonWidth = Mathf.Min(260f, (body.width - 16f) * 0.5f);
            Rect leftButton = new Rect(body.center.x - buttonWidth - 8f, rowY, buttonWidth, 50f);
            Rect rightButton = new Rect(body.center.x + 8f, rowY, buttonWidth, 50f);

            bool dessin = Event.current.type == EventType.Repaint;

            if (_cameraProblem != null)
            {
                GUI.Label(new Rect(body.x, body.y + 20f, body.width, 120f), _cameraProblem, _text);
                if (GUI.Button(rightButton, "Retour", _smallButton)) CancelCamera();
                return;
            }

            if (_taken != null)
            {
                DrawTakenPage(body, leftButton, rightButton);
                return;
            }

            // A width of 16 px or less is treated as no frame yet, so the waiting label shows
            // instead of the preview.
            if (_webcam == null || _webcam.width <= 16)
            {
                GUI.Label(new Rect(body.x, oval.center.y - 20f, body.width, 40f), "La caméra s'allume…", _hintCenter);
                if (GUI.Button(rightButton, "Annuler", _smallButton)) CancelCamera();
                return;
            }

            // The preview is 1.5 times the oval width at the same height, which matches the 192 ×
            // 160 mask's 1.2 ratio when stretched over it.
            Rect view = new Rect(oval.x - width * 0.25f, oval.y, width * 1.5f, frame);
            PlayerPhoto.Framing framing = PlayerPhoto.FrameFor(_webcam, view.size, _webcamFront);

            if (dessin)
            {
                PlayerPhoto.DrawCamera(_webcam, view, framing);
                GUI.DrawTexture(view, OvalMask, ScaleMode.StretchToFill);
            }

            GUI.Label(new Rect(body.x, oval.yMax + 4f, body.width, 26f), "Place ton visage dans l'ovale", _hintCenter);
            if (GUI.Button(leftButton, "Annuler", _smallButton)) CancelCamera();
            // The capture keeps the middle two thirds of the view's width, exactly the oval,
            // resets zoom and tilt, forces a new preview render and stops the camera.
            if (GUI.Button(rightButton, "Prendre la photo", _smallSelected))
            {
                PlayerPhoto.Framing framed = PlayerPhoto.FrameFor(_webcam, view.size, _webcamFront);
                _taken = PlayerPhoto.Take(_webcam, Crop(framed, 2f / 3f));
                _zoom = 1f;
                _tilt = 0f;
                _renderedZoom = -1f;
                StopCamera();
            }
        }

        /// <summary>Rogne le cadrage autour de son centre, sur l'axe de la largeur de l'image affichée.</summary>
        private static PlayerPhoto.Framing Crop(PlayerPhoto.Framing framing, float widthShare)
        {
            // Rounding the angle to quarter turns: 270 gives 3 and -90 gives -1, both odd, so both
            // crop along the columns.
            bool alongColumns = Mathf.RoundToInt(framing.Angle / 90f) % 2 != 0;
            Rect uv = framing.Uv;
            Vector2 quad = framing.Quad;
            if (!alongColumns)
            {
                float w = uv.width * widthShare;
                uv = new Rect(uv.x + (uv.width - w) * 0.5f, uv.y, w, uv.height);
                quad = new Vector2(quad.x * widthShare, quad.y);
            }
            else
            {
                float h = uv.height * widthShare;
                uv = new Rect(uv.x, uv.y + (uv.height - h) * 0.5f, uv.width, h);
                quad = new Vector2(quad.x, quad.y * widthShare);
            }
            framing.Uv = uv;
            framing.Quad = quad;
            return framing;
        }

        /// <summary>
        /// Clears any old problem or message, asks for camera permission, then opens the first
        /// front-facing device, or the first device when none faces the player.
        /// </summary>
        private IEnumerator StartCamera()
        {
            // Un second appel le temps de l'autorisation ne doit pas ouvrir une deuxième caméra.
            if (_startingCamera) yield break;
            _startingCamera = true;
            _cameraProblem = null;
            _status = null;
            yield return Application.RequestUserAuthorization(UserAuthorization.WebCam);
            bool allowed = Application.HasUserAuthorization(UserAuthorization.WebCam);
            // Cleared before the checks so a refusal or a missing device shows its message instead
            // of the waiting label.
            _startingCamera = false;
            if (!allowed)
            {
                _cameraProblem = "Sans la caméra, pas de photo. Tu peux l'autoriser dans les réglages de l'appareil, puis réessayer.";
                yield break;
            }

            WebCamDevice[] devices = WebCamTexture.devices;
            if (devices.Length == 0)
            {
                _cameraProblem = "Pas de caméra trouvée sur cet appareil.";
                yield break;
            }

            // Caméra de face de préférence : le joueur se regarde l'écran.
            int pick = 0;
            for (int i = 0; i < devices.Length; i++)
                if (devices[i].isFrontFacing)
                {
                    pick = i;
                    break;
                }

            _webcamFront = devices[pick].isFrontFacing;
            // Asks for 640 × 480 at 30 fps; DrawCameraPage waits until the texture reports a real
            // width.
            _webcam = new WebCamTexture(devices[pick].name, 640, 480, 30);
            _webcam.Play();
        }

        /// <summary>
        /// Clears preview, snapshot and problem together, which returns the window to the main
        /// player page.
        /// </summary>
        private void CancelCamera()
        {
            StopCamera();
            DropTaken();
            _cameraProblem = null;
        }

        /// <summary>
        /// Also clears the starting flag, so the window leaves the camera page even while
        /// permission is pending.
        /// </summary>
        private void StopCamera()
        {
            _startingCamera = false;
            if (_webcam == null) return;
            _webcam.Stop();
            Destroy(_webcam);
            _webcam = null;
        }

        /// <summary>
        /// The buffer and texture are created on first use. The snapshot is re-rendered only on
        /// Repaint and only when zoom or tilt differ from the last render, so a dragged slider
        /// costs one render per paint.
        /// </summary>
        private void DrawTakenPage(Rect body, Rect left, Rect right)
        {
            if (_takenPixels == null) _takenPixels = new Color32[240 * 300];
            if (_takenTexture == null)
            {
                _takenTexture = new Texture2D(240, 300, TextureFormat.RGBA32, false)
                { hideFlags = HideFlags.DontSave, wrapMode = TextureWrapMode.Clamp };
            }
            if (Event.current.type == EventType.Repaint && (_zoom != _renderedZoom || _tilt != _renderedTilt))
            {
                PlayerPhoto.Render(_taken, _zoom, _tilt, _takenPixels);
                _takenTexture.SetPixels32(_takenPixels);
                _takenTexture.Apply(false);
                _renderedZoom = _zoom;
                _renderedTilt = _tilt;
            }

            float buttonStrip = 56f;
            // Portrait width is the smaller of 42% of the body and the frame over 1.75, with a 0.8
            // ratio: a 732 × 476 body gives a 408 px frame, 233 px wide and 291 px tall, centred
            // at 27% of the width below the hat headroom.
            float frame = body.height - buttonStrip - 12f;
            float width = Mathf.Min(body.width * 0.42f, frame / 1.75f);
            float height = width / 0.8f;
            float hatHeadroom = PlayerPhoto.HatHeight(width) * 0.75f;
            Rect portrait = new Rect(body.x + body.width * 0.27f - width * 0.5f, body.y + hatHeadroom + (frame - hatHeadroom - height) * 0.5f, width, height);
            if (Event.current.type == EventType.Repaint) PlayerPhoto.DrawPortrait(portrait, _takenTexture);

            // Les curseurs à côté de l'aperçu.
            float panelX = body.x + body.width * 0.55f;
            float panelWidth = body.xMax - panelX;
            float controlsY = body.y + frame * 0.5f - 110f;
            GUI.Label(new Rect(panelX, controlsY, panelWidth, 30f), "Ça te plaît ?", _heading);
            controlsY += 44f;
            // Zoom runs from 1 to 2.5 and tilt from -20 to 20; both feed the render check above.
            _zoom = Slider(new Rect(panelX, controlsY, panelWidth, 70f), "Zoom", _zoom, 1f, 2.5f);
            controlsY += 80f;
            _tilt = Slider(new Rect(panelX, controlsY, panelWidth, 70f), "Pencher", _tilt, -20f, 20f);
            // Drops the snapshot and opens the camera again for a new try.
            if (GUI.Button(left, "Reprendre", _smallButton))
            {
                DropTaken();
                StartCoroutine(StartCamera());
            }
            // Renders once more with the final values, since the buffer may predate the last
            // slider move, then stores the encoded pixels and syncs. Without a snapshot or camera,
            // the window returns to the main page.
            if (GUI.Button(right, "Garder", _smallSelected))
            {
                PlayerPhoto.Render(_taken, _zoom, _tilt, _takenPixels);
                PlayerPhoto.Keep(PlayerPhoto.Encode(_takenPixels));
                DropTaken();
                StartCoroutine(PlayerPhoto.Sync());
            }
        }

        /// <summary>
        /// Draws the label and a 6 px pale line, then a slider whose track style is empty, so only
        /// that line and the orange thumb are visible.
        /// </summary>
        private float Slider(Rect rect, string label, float value, float min, float max)
        {
            if (_sliderThumb == null)
            {
                _sliderThumb = new GUIStyle { fixedWidth = 34f, fixedHeight = 34f };
                Texture2D orange = UiTextures.RoundedRect(Sun, new Color(0.55f, 0.36f, 0.12f));
                _sliderThumb.normal.background = _sliderThumb.hover.background = _sliderThumb.active.background = orange;
                _sliderThumb.border = new RectOffset(20, 20, 20, 20);
            }

            GUI.Label(new Rect(rect.x, rect.y, rect.width, 28f), label, _text);
            Rect track = new Rect(rect.x, rect.y + 32f, rect.width - 10f, 34f);
            if (Event.current.type == EventType.Repaint)
            {
                Color was = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, 0.35f);
                GUI.DrawTexture(new Rect(track.x + 6f, track.center.y - 3f, track.width - 12f, 6f), Texture2D.whiteTexture);
                GUI.color = was;
            }

            return GUI.HorizontalSlider(track, value, min, max, _sliderTrack, _sliderThumb);
        }

        /// <summary>
        /// Destroys the preview texture but keeps the pixel buffer for the next capture.
        /// </summary>
        private void DropTaken()
        {
            _taken = null;
            if (_takenTexture != null) Destroy(_takenTexture);
            _takenTexture = null;
        }

        /// <summary>Masque de l'ovale : créé à la première demande puis gardé.</summary>
        private static Texture2D OvalMask
        {
            get
            {
                if (_ovalMask != null) return _ovalMask;

                _ovalMask = new Texture2D(192, 160, TextureFormat.RGBA32, false) { hideFlags = HideFlags.DontSave, wrapMode = TextureWrapMode.Clamp };
                Color[] pixels = new Color[192 * 160];
                for (int y = 0; y < 160; y++)
                {
                    for (int x = 0; x < 192; x++)
                    {
                        float nx = ((x + 0.5f) / 192f - 0.5f) * 2f * 1.5f;
                        float ny = ((y + 0.5f) / 160f - 0.5f) * 2f;
                        float ellipse = Mathf.Sqrt(nx * nx + ny * ny);
                        // Contour net, dedans visible et dehors assombri.
                        float edge = Mathf.Clamp01(1f - Mathf.Abs(ellipse - 1f) * 60f);
                        float inside = Mathf.Clamp01((ellipse - 1f) * 80f);
                        Color dark = new Color(0.08f, 0.05f, 0.1f, MenuStyles.Opacity(0.75f) * inside);
                        // Blends the darkened surround towards the gold outline by the edge
                        // weight.
                        pixels[y * 192 + x] = Color.Lerp(dark, new Color(1f, 0.85f, 0.45f, 1f), edge);
                    }
                }

                _ovalMask.SetPixels(pixels);
                _ovalMask.Apply(false);
                return _ovalMask;
            }
        }

        /// <summary>
        /// Caps the options scroll area's width so text lines stay readable on wide screens.
        /// </summary>
        private const float OptionsContentMaxWidth = 760f;

        private const float OptionsTabWidth = 210f;

        private const float ChoiceWidth = 210f;

        private const float CardPadding = 18f;

        /// <summary>
        /// Kept across visits, so reopening Options shows the last tab used.
        /// </summary>
        private OptionsTab _optionsTab;

        private GUIStyle _card, _optionsPanel;

        /// <summary>
        /// Full-screen options layout: title and back button, a column of tabs, a divider, an
        /// optional status, then the scrolling content of the chosen tab. Leaving saves the
        /// settings.
        /// </summary>
        private void DrawOptionsPanel(Rect area)
        {
            // Comme tous les panneaux du jeu, mais translucide : la partie tourne derrière.
            if (_optionsPanel == null) _optionsPanel = MenuStyles.Panel(0.7f);
            GUI.Box(area, GUIContent.none, _optionsPanel);

            Rect body = new Rect(area.x + 28f, area.y + 20f, area.width - 56f, area.height - 40f);
            GUI.Label(new Rect(body.x, body.y, body.width - 170f, 40f), "Options", _pageTitle);
            if (GUI.Button(new Rect(body.xMax - 150f, body.y, 150f, 46f), "Retour", _smallButton))
            {
                _page = Page.News;
                _scroll = Vector2.zero;
                _status = null;
                GameSettings.Save();
                return;
            }

            float tabTop = body.y + 66f;
            // Tabs share the height below the title, at most 54 px: on a 720 px screen (720 − 40 −
            // 98 − 12 × 4) / 4 ≈ 136, so 54 is used.
            float tabHeight = Mathf.Min(ButtonHeight, (body.yMax - tabTop) / OptionsTabNames.Length - 12f);
            float tabY = tabTop;
            for (int i = 0; i < OptionsTabNames.Length; i++)
            {
                OptionsTab tab = (OptionsTab)i;
                bool selected = tab == _optionsTab;
                // Clicking the tab already shown does nothing, so its scroll position is kept.
                if (GUI.Button(new Rect(body.x, tabY, OptionsTabWidth, tabHeight), OptionsTabNames[i], selected ? _selectedButton : _button) && !selected)
                {
                    _optionsTab = tab;
                    _scroll = Vector2.zero;
                }

                tabY += tabHeight + 12f;
            }

            // Draws a faint vertical divider between the tabs and the content, restoring the
            // previous GUI colour afterwards.
            Color bar = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, 0.18f);
            GUI.DrawTexture(new Rect(body.x + OptionsTabWidth + 16f, tabTop, 2f, body.yMax - tabTop), Texture2D.whiteTexture);
            GUI.color = bar;

            float rightX = body.x + OptionsTabWidth + 34f;
            float rightY = tabTop;
            // The status takes its measured height above the content, which starts lower to make
            // room.
            if (!string.IsNullOrEmpty(_status))
            {
                _statusText.normal.textColor = _statusIsWarning ? Warning : Sun;
                float height = _statusText.CalcHeight(new GUIContent(_status), body.xMax - rightX);
                GUI.Label(new Rect(rightX, rightY, body.xMax - rightX, height), _status, _statusText);
                rightY += height + 8f;
            }

            BeginScroll(new Rect(rightX, rightY, Mathf.Min(body.xMax - rightX, OptionsContentMaxWidth), body.yMax - rightY));
            // Takes another 36 px off for the card padding (18 px each side) that BeginSection
            // adds.
            _contentWidth -= 36f;
            switch (_optionsTab)
            {
                case OptionsTab.Game: DrawGameOptions(); break;
                case OptionsTab.Controls: DrawControlsOptions(); break;
                case OptionsTab.Display: DrawDisplayOptions(); break;
                default: DrawAudioOptions(); break;
            }

            EndScroll();
            // Sauvegarde au relâchement : un curseur tiré n'écrit pas à chaque trame.
            if (Event.current.type == EventType.MouseUp) GameSettings.Save();
        }

        /// <summary>
        /// Name, player code with the link row, language and account deletion, as cards.
        /// </summary>
        private void DrawGameOptions()
        {
            BeginSection("Ton nom");
            GUILayout.BeginHorizontal();
            // An emptied field is refilled from the profile on the next call, so this tab never
            // shows a blank name.
            if (_nameField.Length == 0) _nameField = PlayerProfile.Name;
            _nameField = GUILayout.TextField(_nameField, PlayerProfile.MaxLength, _field, GUILayout.Width(FieldWidth(150f)), GUILayout.Height(46f));
            string draft = PlayerProfile.Normalize(_nameField);
            // The button is enabled only for an acceptable, changed name while no sync runs.
            GUI.enabled = draft != null && draft != PlayerProfile.Name && !_syncing;
            if (GUILayout.Button("Changer", _smallButton, GUILayout.Width(150f), GUILayout.Height(46f)))
            {
                PlayerProfile.SetName(draft);
                SyncName(false);
            }
            GUI.enabled = true;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            // The hint follows the server confirmation state, not the field's contents.
            GUILayout.Label(PlayerProfile.IsSynced ? "Nom confirmé par le serveur." : "Nom pas encore vérifié par le serveur.", _hint);
            EndSection();

            BeginSection(PlayerProfile.Code.Length > 0 ? "Ton code joueur : " + PlayerProfile.Code : "Ton code joueur : pas encore reçu du serveur");
            GUILayout.Label("Tape-le sur un autre appareil pour y retrouver ton joueur et tous tes villages : ils sont gardés en ligne. Un village ne se joue que sur un appareil à la fois.", _hint);
            GUILayout.Space(8f);
            GUILayout.Label("Relier cet appareil à un autre joueur", _text);
            DrawLinkRow();
            EndSection();

            BeginSection("Langue");
            GUILayout.Label("Français (l'anglais viendra ensuite).", _text);
            EndSection();

            DrawDeleteAccount();
        }

        /// <summary>
        /// Two-step confirmation for account deletion; false shows the first button.
        /// </summary>
        private bool _confirmAccountDelete;

        /// <summary>
        /// Every button is disabled while a name sync, a village operation or a cloud sync runs, so
        /// the account cannot be deleted in the middle of one.
        /// </summary>
        private void DrawDeleteAccount()
        {
            BeginSection("Supprimer mon compte");
            GUILayout.Label("Efface ton joueur du serveur, avec tous tes villages, tes journaux, tes cadeaux et tes échanges, sur tous tes appareils, puis vide cet appareil. Tes réglages restent. On ne peut pas revenir en arrière.", _hint);
            GUILayout.Space(8f);
            GUI.enabled = !_syncing && !_busy && !CloudSync.Instance.IsSyncing;
            if (!_confirmAccountDelete)
            {
                if (GUILayout.Button("Supprimer mon compte", _smallButton, GUILayout.Width(Mathf.Min(ButtonWidth, _contentWidth)), GUILayout.Height(46f)))
                    _confirmAccountDelete = true;
            }
            else
            {
                // _text is shared by many labels, so its colour is changed only for this line and
                // then restored.
                Color was = _text.normal.textColor;
                _text.normal.textColor = Warning;
                GUILayout.Label("Vraiment ? Tous tes villages seront effacés, ici et en ligne, pour toujours.", _text);
                _text.normal.textColor = was;
                GUILayout.BeginHorizontal();
                // Leaves room for the 150 px cancel button and 12 px gap: 400 px of content gives
                // 230 px here.
                if (GUILayout.Button("Oui, tout supprimer", _smallButton, GUILayout.Width(Mathf.Min(260f, _contentWidth - 170f)), GUILayout.Height(46f)))
                    StartCoroutine(DeleteAccountRoutine());
                GUILayout.Space(12f);
                if (GUILayout.Button("Annuler", _smallButton, GUILayout.Width(150f), GUILayout.Height(46f)))
                    _confirmAccountDelete = false;
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
            GUI.enabled = true;
            EndSection();
        }

        /// <summary>
        /// Runs the deletion and shows its message as a warning unless it succeeded. On success the
        /// name and code fields, the scroll position and the page are reset.
        /// </summary>
        private IEnumerator DeleteAccountRoutine()
        {
            _syncing = true;
            ShowStatus("Suppression du compte…", false);
            string message = null;
            bool deleted = false;
            yield return PlayerProfile.DeleteAccount((m, ok) =>
            {
                message = m;
                deleted = ok;
            });
            // The flags are cleared before the result is checked, so buttons come back whether or
            // not the deletion worked.
            _syncing = false;
            _confirmAccountDelete = false;
            ShowStatus(message, !deleted);
            if (!deleted) yield break;

            _nameField = string.Empty;
            _codeField = string.Empty;
            _scroll = Vector2.zero;
            _page = Page.News;
            // After deletion the device has no player. The player page opens at once, and the
            // village list is rebuilt from the emptied device. OpenAccount clears the status, so
            // the message is shown again in the player page.
            OpenAccount();
            // Shown again after OpenAccount has cleared it; the warning flag is false because the
            // deletion succeeded.
            ShowStatus(message, false);
            RefreshSlots();
        }

        /// <summary>
        /// Each two-way choice is written back only when it differs from the stored value, so
        /// unchanged settings never call their setters.
        /// </summary>
        private void DrawControlsOptions()
        {
            BeginSection("Ta main");
            bool left = Choice(GameSettings.LeftHanded, "Droitier", "Gaucher");
            if (left != GameSettings.LeftHanded) GameSettings.LeftHanded = left;
            GUILayout.Label("Sur tablette, les conseils de la pose d'un bâtiment se mettent hors de ta main.", _hint);
            EndSection();

            BeginSection("Les conseils de Nopa");
            bool adviceOff = Choice(!GameSettings.AdviceEnabled, "Activés", "Désactivés");
            // The choice is inverted so the first label means enabled: with advice on, Choice gets
            // false and "Activés" is highlighted; clicking "Désactivés" returns true, equal to the
            // stored value, so advice is switched off.
            if (adviceOff == GameSettings.AdviceEnabled) GameSettings.AdviceEnabled = !adviceOff;
            GUILayout.Label("Deux bilans par saison, au début et au milieu, avec trois conseils pour faire avancer le village ; l'hiver, une pastille sur Nopa si un mimo a faim, froid, ou veut partir.", _hint);
            EndSection();

            BeginSection("La frontière des bâtisseurs sur la mini-carte");
            // Same inversion for the map frontier: the first label, "Affichée", means the frontier
            // is drawn.
            bool frontierHidden = Choice(!GameSettings.BuilderFrontierOnMap, "Affichée", "Masquée");
            if (frontierHidden == GameSettings.BuilderFrontierOnMap) GameSettings.BuilderFrontierOnMap = !frontierHidden;
            GUILayout.Label("Une ligne dorée autour de la zone où les bâtisseurs peuvent aller ; au-delà, la carte est voilée.", _hint);
            EndSection();

            BeginSection("Les commandes");
            for (int i = 0; i < Controls.Length; i++) GUILayout.Label("•  " + Controls[i], _bullet);
            GUILayout.Label("Changer les commandes : plus tard.", _hint);
            EndSection();
        }

        /// <summary>
        /// Display settings; the boolean choices map their second label to true, such as "Compacte"
        /// for a compact top bar.
        /// </summary>
        private void DrawDisplayOptions()
        {
            BeginSection("Barre du haut");
            bool chosenCompact = Choice(GameSettings.CompactTopBar, "Complète", "Compacte");
            if (chosenCompact != GameSettings.CompactTopBar) GameSettings.CompactTopBar = chosenCompact;
            GUILayout.Label("Compacte : la vitesse en un seul bouton qui déroule ses trois choix, le jour et l'heure sur une ligne. Choisie d'office sur un téléphone.", _hint);
            EndSection();

            BeginSection("Barre de construction");
            // The stored enum is handled as an int so Choice3 can use it as a button index.
            int chosenBar = Choice3((int)GameSettings.BuildBar, BuildBarNames);
            if (chosenBar != (int)GameSettings.BuildBar) GameSettings.BuildBar = (BuildBarStyle)chosenBar;
            GUILayout.Label("Classique : toujours dépliée en bas. Repliable : repliée sous un bouton « Construire », elle se replie après chaque bâtiment posé (choisie d'office sur un téléphone). Colonne : les catégories en icônes à gauche, leurs bâtiments s'ouvrent à côté.", _hint);
            EndSection();

            BeginSection("Étiquettes des bâtiments");
            bool chosenLabels = Choice(GameSettings.AllBuildingLabels, "Essentielles", "Toutes");
            if (chosenLabels != GameSettings.AllBuildingLabels) GameSettings.AllBuildingLabels = chosenLabels;
            GUILayout.Label("Essentielles : de près, les postes seulement s'il en reste un libre, le stock seulement s'il est plein, les chantiers et la flèche « UP » ; de loin, seulement les alertes et les pauses. Le bâtiment dont la fiche est ouverte garde tout. Toutes : tout, partout.", _hint);
            EndSection();

            BeginSection("Lumière");
            bool chosenLight = Choice(GameSettings.ConstantDaylight, "Jour et nuit", "Toujours le jour");
            if (chosenLight != GameSettings.ConstantDaylight) GameSettings.ConstantDaylight = chosenLight;
            GUILayout.Label("Toujours le jour : le village garde la même lumière à toute heure. Les evtador dorment toujours la nuit.", _hint);
            EndSection();

            BeginSection("Détails au loin");
            int chosenDetail = Choice3(GameSettings.DetailLevel, DetailNames);
            if (chosenDetail != GameSettings.DetailLevel) GameSettings.DetailLevel = chosenDetail;
            GUILayout.Label("Quand tu t'éloignes, les arbres, les rochers et les animaux passent en formes simples, et les herbes disparaissent. Plus le réglage est élevé, plus ils gardent leurs détails de loin ; « Économe » ménage les petites tablettes.", _hint);
            EndSection();

            BeginSection("Neige");
            // The checkbox row is capped at 480 px so the clickable area does not stretch across a
            // wide panel.
            Rect snowRect = GUILayoutUtility.GetRect(_contentWidth, 40f);
            bool snow = Checkbox.Draw(new Rect(snowRect.x, snowRect.y, Mathf.Min(snowRect.width, 480f), snowRect.height),
                GameSettings.ShowSnowfall, "Afficher la neige tomber", _text);
            if (snow != GameSettings.ShowSnowfall) GameSettings.ShowSnowfall = snow;
            GUILayout.Label("Décochée, les flocons ne tombent plus l'hiver ; la neige au sol reste.", _hint);
            EndSection();
        }

        /// <summary>
        /// Volumes are written straight to the settings on every call; saving waits for the mouse
        /// release handled in DrawOptionsPanel.
        /// </summary>
        private void DrawAudioOptions()
        {
            BeginSection("Volume");
            GameSettings.MusicVolume = VolumeSlider("Musique", GameSettings.MusicVolume);
            GameSettings.EffectsVolume = VolumeSlider("Bruitages", GameSettings.EffectsVolume);
            GUILayout.Label("Clics, chantiers, coups de hache et de pioche, oiseaux, grillons, vent et feu de camp.", _hint);
            EndSection();
        }

        /// <summary>Titre d'un groupe de réglages, dans une carte à bord.</summary>
        private void BeginSection(string title)
        {
            if (_card == null)
            {
                int corner = 20;
                _card = new GUIStyle { border = new RectOffset(corner, corner, corner, corner), padding = new RectOffset(18, 18, 8, 14) };
                _card.normal.background = UiTextures.RoundedRect(new Color(1f, 1f, 1f, 0.07f), new Color(1f, 1f, 1f, 0.22f));
            }

            GUILayout.BeginVertical(_card);
            GUILayout.Label(title, _heading);
        }

        private static void EndSection()
        {
            GUILayout.EndVertical();
            GUILayout.Space(12f);
        }

        /// <summary>Choix parmi plusieurs boutons sur une ligne.</summary>
        private int Choice3(int chosen, string[] labels)
        {
            float cell = Mathf.Min(170f, (_contentWidth - 8f * labels.Length) / labels.Length);
            GUILayout.BeginHorizontal();
            for (int i = 0; i < labels.Length; i++)
                if (GUILayout.Button(labels[i], i == chosen ? _smallSelected : _smallButton, GUILayout.Width(cell), GUILayout.Height(44f)))
                    chosen = i;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            return chosen;
        }

        /// <summary>Deux choix sur une ligne : « second » est vrai pour le second.</summary>
        private bool Choice(bool second, string firstLabel, string secondLabel)
        {
            float cell = Mathf.Min(ChoiceWidth, (_contentWidth - 12f) * 0.5f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(firstLabel, second ? _smallButton : _smallSelected, GUILayout.Width(cell), GUILayout.Height(44f))) second = false;
            if (GUILayout.Button(secondLabel, second ? _smallSelected : _smallButton, GUILayout.Width(cell), GUILayout.Height(44f))) second = true;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            return second;
        }

        /// <summary>Un curseur de volume, en pourcentage.</summary>
        private float VolumeSlider(string label, float value)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, _text, GUILayout.Width(110f));
            value = GUILayout.HorizontalSlider(value, 0f, 1f, GUILayout.Width(Mathf.Min(360f, _contentWidth - 186f)), GUILayout.Height(30f));
            GUILayout.Label(string.Format("{0} %", Mathf.RoundToInt(value * 100f)), _text, GUILayout.Width(64f));
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            return value;
        }

        /// <summary>Reçoit le jeu : sera appelé après son Awake, donc après les réglages lus.</summary>
        public void Initialize(GameBootstrap game)
        {
            _game = game;
            _updater = GetComponent<GameUpdater>();
            _dialog = GetComponent<DialogView>();
            CloudSync.Instance.Changed += OnCloudChanged;
            _titleFont = MenuStyles.TitleFont;
            _textFont = MenuStyles.TextFont;
            _boldFont = MenuStyles.BoldFont;
            _villageName = PickVillageName();
            _biome = 0;
        }

        /// <summary>
        /// Prepares the menu each time it is shown: opens the requested page with its data loaded
        /// and resets scroll, confirmation and status. It also starts the name, village and photo
        /// syncs, shows any pending session message once, and refreshes the rules.
        /// </summary>
        public void Open(Page page = Page.News)
        {
            _page = page;
            // A player without a name gets a default one before anything else reads the profile.
            if (!PlayerProfile.HasName) PlayerProfile.SetName(PlayerProfile.DefaultName());
            if (_page == Page.Load) RefreshSlots();
            else if (_page == Page.Credits && _credits == null) _credits = MarkdownPage.Load("Credits");

            _scroll = Vector2.zero;
            _confirmDelete = null;
            _status = null;
            RefreshContinue();

            // Quiet sync only when the name is not confirmed or no player code has been received.
            if (PlayerProfile.HasName && (!PlayerProfile.IsSynced || PlayerProfile.Code.Length == 0)) SyncName(true);
            CloudSync.Instance.SyncAll();
            PlayerPhoto.Icons = _game.GetComponent<IconFactory>();
            StartCoroutine(PlayerPhoto.Sync());

            // The title falls back to the game name; the pending message is cleared even without a
            // dialog component, so it never reappears on a later open.
            if (GameSession.PendingMessage != null && _dialog != null)
                _dialog.Show(GameSession.PendingMessageTitle ?? GameTitle, GameSession.PendingMessage, Array.Empty<DialogView.Choice>());
            GameSession.PendingMessageTitle = null;
            GameSession.PendingMessage = null;

            // Droits à jour à chaque ouverture du menu.
            StartCoroutine(GameRules.RefreshOnce());
            StartCoroutine(GiftRules.RefreshOnce());
        }

        /// <summary>
        /// Goes through CloudSync.Existing with a null check instead of CloudSync.Instance when
        /// removing the handler.
        /// </summary>
        private void OnDestroy()
        {
            CloudSync cloud = CloudSync.Existing;
            if (cloud != null) cloud.Changed -= OnCloudChanged;
        }

        /// <summary>
        /// Refreshes the slot list only if the Load page has built it, and always updates the
        /// Continue button.
        /// </summary>
        private void OnCloudChanged()
        {
            if (_slots != null) RefreshSlots();
            RefreshContinue();
        }

        /// <summary>
        /// While the menu is open, a played village slowly orbits at 2 degrees per second, keeping
        /// its target and distance.
        /// </summary>
        private void Update()
        {
            if (!_game.IsMenuOpen) return;

            CameraController rig = _game.CameraRig;
            if (rig == null) return;

            if (!_game.IsShowcase)
            {
                rig.Restore(rig.Target, rig.Yaw + OrbitSpeed * Time.unscaledDeltaTime, rig.Distance);
                return;
            }

            // Balancement doux de l'axe autour du village.
            float yaw = 215f + SwayDegrees * Mathf.Sin(Time.unscaledTime * 2f * Mathf.PI / SwayPeriod);

            // Le pivot se décale pour que le village se voie dans l'espace libre entre les boutons et la page.
            Camera cam = rig.GetComponent<Camera>();
            // Half the visible width at the pivot's distance. The pivot moves along the camera's
            // right axis by _freeCenter times the full width: at 1280 px, _freeCenter ≈ -0.083
            // moves the pivot right, so the village appears left of centre, between the buttons
            // and the page.
            float half = rig.Distance * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * cam.aspect;
            Quaternion facing = Quaternion.Euler(0f, yaw, 0f);
            Vector3 center = WorldSpace.FlatFootprintCenter(_game.Village.Center, 0f);
            rig.Pitch = ShowcasePitch;
            rig.Restore(center - facing * Vector3.right * (_freeCenter * 2f * half), yaw, rig.Distance);
        }

        /// <summary>
        /// Draws on every event while the menu is open, in UiBlocker's scaled coordinates, at depth
        /// -100. Poster mode shows only the title; the waiting screen, when active, replaces
        /// everything else.
        /// </summary>
        private void OnGUI()
        {
            if (!_game.IsMenuOpen) return;

            if (PosterMode)
            {
                GUI.depth = -100;
                GUI.matrix = UiBlocker.Matrix;
                CreateStyles();
                DrawTitle(UiBlocker.Width, UiBlocker.Height < LowScreenHeight);
                return;
            }

            GUI.depth = -100;
            GUI.matrix = UiBlocker.Matrix;
            CreateStyles();
            float width = UiBlocker.Width;
            float height = UiBlocker.Height;

            // The menu covers the full screen, so the whole screen is registered with UiBlocker.
            UiBlocker.Register(UiBlocker.FullScreen);

            if (_waitingShot != null)
            {
                DrawWaiting(width, height);
                return;
            }

            // Très peu de brouillard : le village et le ciel colorés doivent d'abord s'imposer.
            GUI.DrawTexture(UiBlocker.FullScreen, _veil);

            // La fenêtre du joueur, ouverte, prend les clics : le menu dessous ne reçoit que la mise en page et le dessin.
            EventType eventType = Event.current.type;
            // While the player window is open, every event except Layout and Repaint becomes
            // Ignore for the menu beneath, so its buttons never react. Layout still passes, so
            // GUILayout groups match between the layout and repaint passes.
            bool accountModal = _accountOpen && eventType != EventType.Layout && eventType != EventType.Repaint;
            if (accountModal) Event.current.type = EventType.Ignore;

            // Options fill the screen with no title or button column; _freeCenter returns to 0 so
            // the camera is centred. The player window is not drawn on this page, and the event
            // type is restored before returning.
            if (_page == Page.Options)
            {
                DrawOptionsPanel(new Rect(12f, 12f, width - 24f, height - 24f));
                _freeCenter = 0f;
                if (accountModal) Event.current.type = eventType;
                return;
            }

            bool low = height < LowScreenHeight;
            float titleBottom = DrawTitle(width, low);
            // Short screens put the buttons just under the tagline; taller ones use a fixed 196 px
            // top.
            float top = low ? titleBottom + 8f : 196f;
            float bottom = low ? 36f : Margin;
            FitButtons(height - top - bottom);
            DrawButtons(new Rect(Margin, top, ButtonWidth, height - top - bottom));

            // The page takes 40% of the width, clamped to 440–600 px: 512 px at 1280.
            float pageWidth = Mathf.Clamp(width * 0.4f, 440f, 600f);
            float pageX = width - Margin - pageWidth;
            DrawPage(new Rect(pageX, top, pageWidth, height - top - bottom));
            // Centre of the gap between buttons and page relative to screen centre: at 1280, (348
            // + 720) / 2 = 534, and (534 − 640) / 1280 ≈ -0.083.
            _freeCenter = ((Margin + ButtonWidth + pageX) * 0.5f - width * 0.5f) / width;

            DrawFooter(width, height);
            DrawAccountFace(width, low);

            if (accountModal) Event.current.type = eventType;
            // Drawn last, after the event type is restored, so the window is on top and receives
            // the input the menu ignored.
            if (_accountOpen) DrawAccountWindow(width, height);
        }

        /// <summary>Titre lettre par lettre, avec ombre, contour et léger balancement ; rend le bas de la ligne d'accroche.</summary>
        private float DrawTitle(float width, bool low)
        {
            if (_letterWidths == null)
            {
                _letterWidths = new float[GameTitle.Length];
                for (int i = 0; i < GameTitle.Length; i++) _letterWidths[i] = _title.CalcSize(new GUIContent(GameTitle[i].ToString())).x;
            }

            float total = 0f;
            foreach (float w in _letterWidths) total += w;

            float scale = Mathf.Min(1f, (width - 96f) / total);
            if (low) scale = Mathf.Min(scale, 0.72f);

            // Recentré après réduction.
            Matrix4x4 baseMatrix = GUI.matrix;
            if (scale < 1f) GUI.matrix = baseMatrix * Matrix4x4.TRS(new Vector3(width * 0.5f * (1f - scale), 0f, 0f), Quaternion.identity, new Vector3(scale, scale, 1f));

            // Centres the unscaled title; the scale matrix keeps that centre in place.
            float left = (width - total) * 0.5f;
            float size = low ? 20f : 26f;
            float time = Time.unscaledTime;

            Color was = GUI.contentColor;
            for (int i = 0; i < GameTitle.Length; i++)
            {
                char letter = GameTitle[i];
                float adjust = _letterWidths[i];
                if (letter != ' ')
                {
                    GUIContent content = new GUIContent(letter.ToString());
                    // Each letter bobs 5 px on a sine shifted 0.45 rad per letter, so the wave
                    // runs along the word.
                    float bob = PosterMode ? 0f : Mathf.Sin(time * 1.8f - i * 0.45f) * 5f;
                    // The cell is 20 px wider than the letter so the offset outline copies are not
                    // clipped.
                    Rect cell = new Rect(left, size + bob, adjust + 20f, 114f);

                    // Ombre désaxée, puis contour par les huit sens.
                    GUI.contentColor = new Color(0f, 0f, 0f, 0.35f);
                    GUI.Label(new Rect(cell.x + 2f, cell.y + 8f, cell.width, cell.height), content, _title);

                    GUI.contentColor = Outline;
                    // Eight copies 4 px away at 45 degree steps form the dark outline under the
                    // coloured letter.
                    for (int s = 0; s < 8; s++)
                    {
                        float a = s * Mathf.PI * 0.25f;
                        GUI.Label(new Rect(cell.x + Mathf.Cos(a) * 4f, cell.y + Mathf.Sin(a) * 4f, cell.width, cell.height), content, _title);
                    }

                    // Colours cycle through the five entries by letter index.
                    GUI.contentColor = LetterColors[i % LetterColors.Length];
                    GUI.Label(cell, content, _title);
                }

                left += adjust;
            }

            GUI.contentColor = was;

            GUI.matrix = baseMatrix;

            // The tagline sits below the letter band, scaled on short screens only: 26 + 84 + 22 =
            // 132 px normally, (20 + 84 + 22) × 0.72 ≈ 91 px on a short screen.
            float taglineY = low ? (size + TitleSize + 22f) * scale : size + TitleSize + 22f;
            ShadowLabel(new Rect(0f, taglineY, width, 30f), "Un petit monde tout doux, au rythme des evtador", _tagline);
            return taglineY + 30f;
        }

        /// <summary>Réduit hauteur et espaces des boutons pour qu'ils tiennent dans les écrans bas.</summary>
        private void FitButtons(float available)
        {
            int launch = (_continueSlot != null ? 1 : 0) + (IsUpdateShown() ? 1 : 0);
            int buttons = launch + 5;
            int gaps = launch + 4;
            float extra = launch * 22f + 8f;
            float fit = Mathf.Min(1f, (available - extra) / (buttons * ButtonHeight + gaps * ButtonGap));
            _buttonHeight = Mathf.Max(40f, ButtonHeight * fit);
            _buttonGap = Mathf.Max(4f, ButtonGap * fit);
        }

        /// <summary>
        /// The banner is shown only while an update is available, downloading or has failed.
        /// </summary>
        private bool IsUpdateShown()
        {
            if (_updater == null) return false;
            GameUpdater.UpdateState state = _updater.State;
            return state == GameUpdater.UpdateState.Available || state == GameUpdater.UpdateState.Downloading || state == GameUpdater.UpdateState.Failed;
        }

        /// <summary>
        /// Launch and page buttons need a named player and no running sync or village operation;
        /// Quit is disabled only while syncing and saves before quitting.
        /// </summary>
        private void DrawButtons(Rect area)
        {
            float y = area.y;
            y = DrawUpdate(area, y);

            GUI.enabled = PlayerProfile.HasName && !_syncing && !_busy;
            if (_continueSlot != null)
            {
                Rect resume = new Rect(area.x, y, area.width, _buttonHeight + 22f);
                // An empty button supplies the background and click, with the title and the
                // village line drawn over it as labels.
                if (GUI.Button(resume, GUIContent.none, _button)) OpenVillage(_continueSlot);
                GUI.Label(new Rect(resume.x + 22f, resume.y + 6f, resume.width - 30f, 34f), "Continuer", _buttonText);
                GUI.Label(new Rect(resume.x + 24f, resume.y + 40f, resume.width - 30f, 26f), _continueText, _hint);
                y += resume.height + _buttonGap;
            }

            // A fresh name suggestion each time the page is opened, not when it is toggled closed.
            if (MenuButton(ref y, area, "Nouveau village", Page.NewVillage)) _villageName = PickVillageName();
            if (MenuButton(ref y, area, "Charger", Page.Load)) RefreshSlots();
            MenuButton(ref y, area, "Options", Page.Options);
            if (MenuButton(ref y, area, "Crédits", Page.Credits) && _credits == null) _credits = MarkdownPage.Load("Credits");

            GUI.enabled = !_syncing;
            y += 8f;
            if (GUI.Button(new Rect(area.x, y, area.width, _buttonHeight), "Quitter", _button))
            {
                _game.SaveNow();
                Application.Quit();
            }
            GUI.enabled = true;
        }

        /// <summary>Le bandeau « mise à jour », seulement quand il y a quelque chose ; rend le haut du bouton suivant.</summary>
        private float DrawUpdate(Rect area, float y)
        {
            if (!IsUpdateShown()) return y;

            GameUpdater.UpdateState state = _updater.State;
            Rect button = new Rect(area.x, y, area.width, _buttonHeight + 22f);
            GUI.enabled = state != GameUpdater.UpdateState.Downloading;
            if (GUI.Button(button, GUIContent.none, _selectedButton)) _updater.Install();
            GUI.enabled = true;

            string title = state == GameUpdater.UpdateState.Downloading ? "Téléchargement…" : "Mettre à jour";
            string detail;
            switch (state)
            {
                case GameUpdater.UpdateState.Failed:
                    detail = _updater.Problem;
                    break;
                case GameUpdater.UpdateState.Downloading:
                    detail = string.Format("{0} %, le jeu va redémarrer", Mathf.RoundToInt(_updater.Progress * 100f));
                    break;
                default:
                    detail = "La version " + _updater.LatestVersion + " est prête";
                    break;
            }

            GUI.Label(new Rect(button.x + 22f, button.y + 6f, button.width - 30f, 34f), title, _buttonText);
            GUI.Label(new Rect(button.x + 24f, button.y + 40f, button.width - 30f, 26f), detail, _hint);
            return y + button.height + _buttonGap;
        }

        /// <summary>
        /// Always moves y down a row. Clicking the selected page toggles back to News; returns true
        /// only when a different page was opened.
        /// </summary>
        private bool MenuButton(ref float y, Rect area, string label, Page page)
        {
            bool isSelected = _page == page;
            bool clicked = GUI.Button(new Rect(area.x, y, area.width, _buttonHeight), label, isSelected ? _selectedButton : _button);
            y += _buttonHeight + _buttonGap;

            if (!clicked) return false;

            _page = isSelected ? Page.News : page;
            _scroll = Vector2.zero;
            _confirmDelete = null;
            _status = null;
            return !isSelected;
        }

        /// <summary>Panneau de la page courante, à droite.</summary>
        private void DrawPage(Rect area)
        {
            GUI.Box(area, GUIContent.none, _panel);

            Rect body = new Rect(area.x + 28f, area.y + 20f, area.width - 56f, area.height - 40f);

            string title;
            switch (_page)
            {
                case Page.WhatsNew: title = "Quoi de neuf ?"; break;
                case Page.NewVillage: title = "Fonder un village"; break;
                case Page.Load: title = "Tes villages"; break;
                case Page.Credits: title = "Crédits"; break;
                default: title = "Bienvenue !"; break;
            }
            GUI.Label(new Rect(body.x, body.y, body.width, 40f), title, _pageTitle);
            float top = body.y + 48f;

            if (!string.IsNullOrEmpty(_status))
            {
                _statusText.normal.textColor = _statusIsWarning ? Warning : Sun;
                float height = _statusText.CalcHeight(new GUIContent(_status), body.width);
                GUI.Label(new Rect(body.x, top, body.width, height), _status, _statusText);
                top += height + 8f;
            }

            Rect content = new Rect(body.x, top, body.width, body.yMax - top);
            if (_page == Page.News || _page == Page.WhatsNew)
            {
                // News and What's new give up 40 px at the bottom for a link that switches between
                // the two.
                content.height -= 40f;
                string link = _page == Page.News ? "Quoi de neuf ?" : "Retour à la présentation";
                if (GUI.Button(new Rect(content.x, content.yMax + 8f, content.width, 32f), link, _link))
                {
                    _page = _page != Page.News ? Page.News : Page.WhatsNew;
                    _scroll = Vector2.zero;
                }
            }

            switch (_page)
            {
                case Page.WhatsNew:
                    if (_news == null) _news = MarkdownPage.Load("Nouveautes");
                    DrawMarkdown(content, _news);
                    break;
                case Page.NewVillage:
                    DrawNewVillage(content);
                    break;
                case Page.Load:
                    DrawLoad(content);
                    break;
                case Page.Credits:
                    // _credits is filled by Open or the Credits button before this page shows;
                    // DrawMarkdown also tolerates null.
                    DrawMarkdown(content, _credits);
                    break;
                default:
                    DrawPresentation(content);
                    break;
            }
        }

        /// <summary>
        /// A null page leaves an empty scroll area.
        /// </summary>
        private void DrawMarkdown(Rect body, MarkdownPage page)
        {
            BeginScroll(body);
            page?.Draw(_heading, _heading, _text, _bullet);
            EndScroll();
        }

        /// <summary>
        /// Each entry is a 58 px icon beside a bold title and wrapped text.
        /// </summary>
        private void DrawPresentation(Rect body)
        {
            if (_presentation == null) _presentation = LoadPresentation();
            IconFactory icons = _game.GetComponent<IconFactory>();

            BeginScroll(body);
            for (int i = 0; i < _presentation.Count; i++)
            {
                (string icon, string title, string text) = _presentation[i];
                GUILayout.BeginHorizontal();
                Rect iconRect = GUILayoutUtility.GetRect(58f, 58f, GUILayout.Width(58f), GUILayout.Height(58f));
                // GetRect reserves the icon's space on every event to keep the layout passes
                // matching; drawing waits for Repaint.
                if (Event.current.type == EventType.Repaint) DrawPresentationIcon(iconRect, icon, icons);
                GUILayout.Space(10f);
                GUILayout.BeginVertical();
                GUILayout.Label(title, _heading);
                GUILayout.Label(text, _text);
                GUILayout.EndVertical();
                GUILayout.EndHorizontal();
                GUILayout.Space(8f);
            }

            EndScroll();
        }

        /// <summary>Icône d'une entrée de la page de présentation : flocon et cœur sont propres à cet écran,
        /// les autres viennent d'IconFactory.</summary>
        private static void DrawPresentationIcon(Rect rect, string key, IconFactory icons)
        {
            Color was = GUI.color;
            if (key == "flocon")
            {
                GUI.color = new Color(0.75f, 0.9f, 1f);
                GUI.DrawTexture(rect, UiTextures.Snowflake, ScaleMode.ScaleToFit);
            }
            else if (key == "coeur")
            {
                GUI.color = new Color(1f, 0.55f, 0.7f);
                GUI.DrawTexture(rect, UiTextures.Heart(true), ScaleMode.ScaleToFit);
            }
            else
            {
                // No icon is drawn when the factory, the key or the looked-up texture is missing.
                Texture2D icon = icons != null && key != null ? icons.Get(key) : null;
                if (icon != null) GUI.DrawTexture(rect, icon, ScaleMode.ScaleToFit);
            }
            GUI.color = was;
        }

        /// <summary>
        /// Parses the Presentation asset after stripping HTML comments across lines. Each "## icon
        /// | title" heading starts an entry; the icon part is optional, and later non-empty lines
        /// are joined with spaces. "## flocon | L'hiver" then "Il fait" and "froid." gives
        /// ("flocon", "L'hiver", "Il fait froid."). Lines before the first heading are dropped, and
        /// a missing asset gives an empty list.
        /// </summary>
        private static List<(string icon, string title, string text)> LoadPresentation()
        {
            var entries = new List<(string icon, string title, string text)>();
            TextAsset asset = Resources.Load<TextAsset>("Presentation");
            if (asset == null) return entries;

            string text = Regex.Replace(asset.text, "<!--.*?-->", string.Empty, RegexOptions.Singleline);
            string icon = null, title = null;
            var body = new StringBuilder();
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.StartsWith("## ", StringComparison.Ordinal))
                {
                    // The previous entry is stored when the next heading arrives; the last one is
                    // stored after the loop.
                    if (title != null) entries.Add((icon, title, body.ToString().Trim()));
                    string heading = line.Substring(3);
                    int bar = heading.IndexOf('|');
                    icon = bar >= 0 ? heading.Substring(0, bar).Trim() : null;
                    title = (bar >= 0 ? heading.Substring(bar + 1) : heading).Trim();
                    body.Clear();
                }
                else if (line.Length > 0 && title != null)
                    body.Append(body.Length > 0 ? " " : string.Empty).Append(line);
            }

            if (title != null) entries.Add((icon, title, body.ToString().Trim()));
            return entries;
        }

        /// <summary>
        /// The code field takes at most six characters, filtered on each edit; NormalizeCode yields
        /// null for an incomplete or invalid code, which disables the button.
        /// </summary>
        private void DrawLinkRow()
        {
            GUILayout.BeginHorizontal();
            _codeField = PlayerProfile.FilterCodeInput(GUILayout.TextField(_codeField, 6, _field, GUILayout.Width(FieldWidth(150f)), GUILayout.Height(46f)));
            string code = PlayerProfile.NormalizeCode(_codeField);
            GUI.enabled = code != null && !_syncing;
            if (GUILayout.Button("Relier", _smallButton, GUILayout.Width(150f), GUILayout.Height(46f)))
                StartCoroutine(LinkRoutine(code));
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.Label("2 lettres puis 4 chiffres, par exemple KB4821.", _hint);
        }

        /// <summary>
        /// Links this device to the player with that code; on success it clears the code field,
        /// reloads the name and syncs the villages.
        /// </summary>
        private IEnumerator LinkRoutine(string code)
        {
            _syncing = true;
            ShowStatus("Recherche de ton joueur…", false);
            string message = null;
            bool linked = false;
            yield return PlayerProfile.Link(code, (m, ok) =>
            {
                message = m;
                linked = ok;
            });
            // The flag is cleared before the result is checked, so the buttons come back either
            // way.
            _syncing = false;
            ShowStatus(message, !linked);
            if (!linked) yield break;

            _codeField = string.Empty;
            _nameField = PlayerProfile.Name;
            CloudSync.Instance.SyncAll();
        }

        /// <summary>
        /// Pages shorter than 360 px tighten spacing and use 46 px buttons. The suggestion button
        /// is at least 150 px, or its text plus 8 px, and the field takes the rest up to 360 px.
        /// </summary>
        private void DrawNewVillage(Rect body)
        {
            bool compact = body.height < 360f;
            float buttonHeight = compact ? 46f : ButtonHeight;
            float y = body.y;
            GUI.Label(new Rect(body.x, y, body.width, 28f), "Nom du village", _heading);
            y += 34f;

            GUIContent another = new GUIContent("Une autre idée");
            float ideaWidth = Mathf.Max(150f, _smallButton.CalcSize(another).x + 8f);
            float fieldWidth = Mathf.Min(360f, body.width - ideaWidth - 12f);
            _villageName = GUI.TextField(new Rect(body.x, y, fieldWidth, 46f), _villageName, MaxVillageNameLength, _field);
            if (GUI.Button(new Rect(body.x + fieldWidth + 12f, y, ideaWidth, 46f), another, _smallButton)) _villageName = PickVillageName();
            y += compact ? 54f : 66f;

            GUI.Label(new Rect(body.x, y, body.width, 28f), "Paysage", _heading);
            y += compact ? 32f : 36f;
            // Three equal biome buttons with 12 px gaps: 456 px gives 144 px each.
            float cell = (body.width - 24f) / 3f;
            for (int i = 0; i < Biomes.Length; i++)
                if (GUI.Button(new Rect(body.x + i * (cell + 12f), y, cell, 46f), BiomeNames[i], i == _biome ? _smallSelected : _smallButton))
                    _biome = i;
            y += 54f;

            GUI.Label(new Rect(body.x, y, body.width, 26f), BiomeHints[_biome], _hint);
            y += compact ? 32f : 50f;

            string name = _villageName.Trim();
            // A name made only of spaces disables founding; the trimmed name is what the village
            // receives.
            GUI.enabled = name.Length > 0;
            // Clamped so the found button stays inside the panel on short pages.
            y = Mathf.Min(y, body.yMax - buttonHeight);
            if (GUI.Button(new Rect(body.x, y, 280f, buttonHeight), "Fonder le village", _selectedButton))
                _game.StartNewVillage(name, Biomes[_biome], Environment.TickCount);
            GUI.enabled = true;

            // The note about the current village appears only when it fits below the button.
            if (_game.Slot != null && y + buttonHeight + 36f <= body.yMax)
                GUI.Label(new Rect(body.x, y + buttonHeight + 10f, body.width, 26f), _game.Village.Name + " reste sauvegardé : tu le retrouveras dans « Charger ».", _hint);
        }

        /// <summary>
        /// Lists saves with cached summaries and cloud state. A sync or cloud problem note above
        /// the list shrinks it; with no saves, one message replaces the list.
        /// </summary>
        private void DrawLoad(Rect body)
        {
            if (_slots == null) RefreshSlots();

            CloudSync cloud = CloudSync.Instance;
            string note = cloud.IsSyncing ? "Synchronisation avec le serveur…" : cloud.Problem;
            if (note != null)
            {
                float height = _hint.CalcHeight(new GUIContent(note), body.width);
                GUI.Label(new Rect(body.x, body.y, body.width, height), note, _hint);
                body = new Rect(body.x, body.y + height + 8f, body.width, body.height - height - 8f);
            }

            if (_slots.Count == 0)
            {
                GUI.Label(body, cloud.IsSyncing ? "Recherche de tes villages en ligne…" : "Aucun village pour l'instant : fonde le premier avec « Nouveau village » !", _text);
                return;
            }

            SaveSlot toDelete = null;
            BeginScroll(body);
            for (int i = 0; i < _slots.Count; i++)
            {
                SaveSlot slot = _slots[i];
                _summaries.TryGetValue(slot.Id, out SaveSummary summary);
                bool current = _game.Slot != null && _game.Slot.Id == slot.Id;

                GUILayout.BeginVertical(_row);
                string name = summary != null && !string.IsNullOrEmpty(summary.VillageName) ? summary.VillageName : slot.Id;
                GUILayout.Label(current ? name + "  <i>(en cours)</i>" : name, _heading);
                // Day is shown plus one; an unreadable summary shows a notice instead of numbers.
                GUILayout.Label(summary == null
                    ? "Sauvegarde illisible"
                    : summary.Population == 0
                        ? string.Format("Village vide, au jour {0} · {1}", summary.Day + 1, Ago(slot.LastWriteUtc))
                        : string.Format("Jour {0} · {1} evtador · {2}", summary.Day + 1, summary.Population, Ago(slot.LastWriteUtc)), _hint);
                GUILayout.Label(CloudText(slot, current), _hint);
                GUILayout.Space(4f);

                GUILayout.BeginHorizontal();
                // Play needs a readable save with at least one inhabitant, and no village
                // operation running.
                GUI.enabled = !_busy && summary != null && summary.Population > 0;
                if (GUILayout.Button(current ? "Reprendre" : "Jouer", _smallButton, GUILayout.Width(130f), GUILayout.Height(46f)))
                    OpenVillage(slot);
                // The current village cannot be deleted; other rows need two clicks, and clicking
                // another row's button moves the confirmation there.
                GUI.enabled = !_busy && !current;
                bool confirming = _confirmDelete == slot.Id;
                if (GUILayout.Button(confirming ? "Sûr ?" : "Supprimer", _smallButton, GUILayout.Width(120f), GUILayout.Height(46f)))
                {
                    if (confirming) toDelete = slot;
                    else _confirmDelete = slot.Id;
                }
                GUI.enabled = true;
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GUILayout.EndVertical();
                GUILayout.Space(10f);
            }

            EndScroll();

            // Started once the list has been drawn, since the coroutine runs up to its first yield
            // immediately.
            if (toDelete != null)
            {
                _confirmDelete = null;
                StartCoroutine(DeleteRoutine(toDelete));
            }
        }

        /// <summary>
        /// Without an account saves stay local. The current slot skips the lock check, since this
        /// device holds it; a slot missing from the cached map counts as not online.
        /// </summary>
        private string CloudText(SaveSlot slot, bool current)
        {
            if (!PlayerProfile.HasAccount) return "Sur cet appareil seulement";

            string lockedBy = current ? null : CloudSync.Instance.LockedBy(slot.Id);
            if (lockedBy != null) return "Ouvert en ce moment sur " + lockedBy;

            if (!_online.TryGetValue(slot.Id, out bool online) || !online) return "Pas encore en ligne";
            return "En ligne, à jour";
        }

        /// <summary>
        /// The current village is loaded again directly without asking the cloud; others go through
        /// OpenRoutine unless a village operation is already running.
        /// </summary>
        private void OpenVillage(SaveSlot slot)
        {
            if (_game.Slot != null && slot.Id == _game.Slot.Id)
            {
                _game.LoadVillage(slot);
                return;
            }

            if (_busy) return;
            StartCoroutine(OpenRoutine(slot));
        }

        private IEnumerator OpenRoutine(SaveSlot slot)
        {
            _busy = true;
            // The opening message only appears when the cloud is involved.
            if (PlayerProfile.HasAccount) ShowStatus("Ouverture du village…", false);
            CloudSync.OpenResult result = null;
            yield return CloudSync.Instance.Open(slot, r => result = r);
            _busy = false;
            _status = null;
            HandleOpen(result);
        }

        /// <summary>
        /// Locked shows who holds the village and since when, with a retry; Conflict lets the
        /// player keep either version or cancel; Refused shows the server's message. Any other
        /// outcome goes on to waking.
        /// </summary>
        private void HandleOpen(CloudSync.OpenResult result)
        {
            SaveSlot slot = result.Slot;
            switch (result.Outcome)
            {
                case CloudSync.Outcome.Locked:
                    // Local time formatted as hours and minutes: 14:05 shows as " depuis 14 h 05".
                    string since = result.LockedSinceUtc.HasValue
                        ? " depuis " + result.LockedSinceUtc.Value.ToLocalTime().ToString("H' h 'mm", CultureInfo.InvariantCulture)
                        : string.Empty;
                    _dialog.Show("Village déjà ouvert",
                        VillageLabel(slot) + " est ouvert sur " + result.LockedBy + since + ". Un village ne se joue que sur un appareil à la fois : reviens à l'écran titre sur cet appareil-là, puis réessaie ici.\n\nS'il s'est éteint sans fermer le village, celui-ci se libère tout seul quelques minutes après sa dernière sauvegarde.",
                        new[]
                        {
                            DialogView.Option("Réessayer", () => OpenVillage(slot), true),
                            DialogView.Option("Retour", null, false)
                        });
                    return;
                case CloudSync.Outcome.Conflict:
                    _dialog.Show("Deux versions de ce village",
                        VillageLabel(slot) + " a avancé sur cet appareil et sur un autre. Laquelle garder ? L'autre sera remplacée.\n\nSur cet appareil : " + Describe(result.Local) + "\nEn ligne : " + Describe(result.Remote),
                        new[]
                        {
                            DialogView.Option("Garder celle de cet appareil", () => Resolve(slot, true), false),
                            DialogView.Option("Prendre celle en ligne", () => Resolve(slot, false), false),
                            DialogView.Option("Annuler", () => CloudSync.Instance.Cancel(slot), false)
                        });
                    return;
                case CloudSync.Outcome.Refused:
                    _dialog.Show("Impossible d'ouvrir ce village", result.Message, Array.Empty<DialogView.Choice>());
                    return;
                default:
                    StartCoroutine(WakeRoutine(slot));
                    return;
            }
        }

        /// <summary>Calcule la vie du village pendant l'absence avant de l'ouvrir ; si c'est long, propose
        /// d'attendre (écran d'attente) ou de reprendre le village tel qu'il a été laissé.</summary>
        private IEnumerator WakeRoutine(SaveSlot slot)
        {
            if (!VillageWaking.IsReady(slot))
            {
                _busy = true;
                ShowStatus("Le village se réveille…", false);
                float until = Time.realtimeSinceStartup + MeasureSeconds;
                VillageWaking.Progress progress = default;
                // Keeps going past MeasureSeconds while no progress is available yet, and stops
                // early if the save disappears or the village becomes ready.
                while (slot.Exists && !VillageWaking.IsReady(slot)
                       && (Time.realtimeSinceStartup < until || !VillageWaking.TryGetProgress(slot, out progress)))
                {
                    _game.PrepareVillage(slot);
                    yield return null;
                }

                _status = null;
                // A village that became ready during the measure, or whose progress cannot be
                // read, goes straight to loading without a question.
                if (slot.Exists && !VillageWaking.IsReady(slot) && VillageWaking.TryGetProgress(slot, out progress))
                {
                    int choice = 0;
                    SaveSummary summary = slot.ReadSummary();
                    string label = summary != null ? "« " + summary.VillageName + " »" : "Ton village";
                    _dialog.Show("Ton village t'attend",
                        GameTexts.Typo(label + " n'a pas été joué depuis " + DescribeAway(progress.AwaySeconds) + ". Pendant ce temps, ses evtador ont vécu " + AbsenceReport.DescribeDuration(progress.Ticks) + ".\n\nTu peux attendre que leur vie soit calculée (environ " + DescribeSeconds(progress.SecondsLeft) + "), ou reprendre où tu en étais : le village repart alors tel que tu l'as laissé."),
                        new[]
                        {
                            DialogView.Option("Attendre", () => choice = 1, true),
                            DialogView.Option("Reprendre où j'en étais", () => choice = 2, false)
                        });
                    while (choice == 0 && _dialog.IsOpen) yield return null;

                    if (choice == 0)
                    {
                        _busy = false;
                        yield break;
                    }

                    if (choice == 2)
                    {
                        // The village loads as it was saved, with the absence skipped.
                        GameSession.SkipAbsence = true;
                        _busy = false;
                        _game.LoadVillage(slot);
                        yield break;
                    }

                    _waitingShot = Resources.Load<Texture2D>(WaitingImage);
                    if (_waitingShot == null)
                    {
                        Debug.LogWarning("Image de l'écran d'attente introuvable (Resources/EcranAttente) : un fond uni la remplace.");
                        _waitingShot = Texture2D.grayTexture;
                    }
                    _waitingSlot = slot;
                    _waitingSince = Time.realtimeSinceStartup;
                    // From here OnGUI draws the waiting screen, since _waitingShot is set.
                    _game.FallAsleep();
                    while (slot.Exists && (!VillageWaking.IsReady(slot) || Time.realtimeSinceStartup - _waitingSince < MinWaitSeconds))
                    {
                        _game.PrepareVillage(slot);
                        yield return null;
                    }
                    // Clearing these returns OnGUI to the normal menu before loading.
                    _waitingShot = null;
                    _waitingSlot = null;
                }

                _busy = false;
            }

            _game.LoadVillage(slot);
        }

        /// <summary>
        /// Full-screen background with a progress panel near the bottom. The fraction is capped by
        /// elapsed time over three seconds, so progress at 0.9 after 1.5 s shows 50 %.
        /// </summary>
        private void DrawWaiting(float width, float height)
        {
            GUI.DrawTexture(UiBlocker.FullScreen, _waitingShot, ScaleMode.ScaleAndCrop);
            if (_waitingTitle == null) _waitingTitle = new GUIStyle(_pageTitle) { alignment = TextAnchor.MiddleCenter };
            if (_waitingTip == null) _waitingTip = new GUIStyle(_text) { alignment = TextAnchor.MiddleCenter, wordWrap = true };

            float fraction = VillageWaking.IsReady(_waitingSlot) ? 1f
                : VillageWaking.TryGetProgress(_waitingSlot, out VillageWaking.Progress progress) ? progress.Fraction : 0f;
            fraction = Mathf.Min(fraction, (Time.realtimeSinceStartup - _waitingSince) / MinWaitSeconds);

            float panelWidth = Mathf.Min(820f, width - 48f);
            Rect panel = new Rect((width - panelWidth) * 0.5f, height - 230f, panelWidth, 200f);
            GUI.Box(panel, GUIContent.none, _panel);
            GUI.Label(new Rect(panel.x, panel.y + 14f, panel.width, 40f), string.Format("Le village se réveille… {0} %", Mathf.RoundToInt(fraction * 100f)), _waitingTitle);

            Rect bar = new Rect(panel.x + 40f, panel.y + 64f, panel.width - 80f, 18f);
            GUI.DrawTexture(bar, Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0f, new Color(1f, 1f, 1f, 0.25f), 0f, 9f);
            // The fill is at least as wide as the bar is tall so its rounded ends always show.
            if (fraction > 0f)
                GUI.DrawTexture(new Rect(bar.x, bar.y, Mathf.Max(bar.height, bar.width * fraction), bar.height), Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0f, Sun, 0f, 9f);

            // Tips rotate every six seconds and wrap around: after 13 s the third tip (index 2)
            // shows.
            int tip = (int)((Time.realtimeSinceStartup - _waitingSince) / TipSeconds) % GameTips.All.Length;
            GUI.Label(new Rect(panel.x + 36f, panel.y + 96f, panel.width - 72f, 90f), "Astuce : " + GameTips.All[tip], _waitingTip);
        }

        /// <summary>
        /// Truncates to the largest whole unit: 7300 s is 121 minutes, so "2 heures". Anything
        /// under two minutes, including zero, reads "une minute".
        /// </summary>
        private static string DescribeAway(double seconds)
        {
            int minutes = (int)(seconds / 60d);
            if (minutes < 60) return minutes > 1 ? string.Format("{0} minutes", minutes) : "une minute";
            int hours = minutes / 60;
            if (hours < 24) return hours != 1 ? string.Format("{0} heures", hours) : "une heure";
            int days = hours / 24;
            return days != 1 ? string.Format("{0} jours", days) : "un jour";
        }

        /// <summary>
        /// Rounds up, at least one second; from 60 s on, minutes rounded up: 61 s gives "2 minutes"
        /// and 0.2 s gives "1 seconde".
        /// </summary>
        private static string DescribeSeconds(float seconds)
        {
            int whole = Mathf.Max(1, Mathf.CeilToInt(seconds));
            if (whole < 60) return whole != 1 ? string.Format("{0} secondes", whole) : "1 seconde";
            int minutes = Mathf.CeilToInt(whole / 60f);
            return minutes != 1 ? string.Format("{0} minutes", minutes) : "1 minute";
        }

        private void Resolve(SaveSlot slot, bool keepLocal)
        {
            StartCoroutine(ResolveRoutine(slot, keepLocal));
        }

        /// <summary>
        /// The result goes back through HandleOpen, so a resolution can end in another dialog or in
        /// waking the village.
        /// </summary>
        private IEnumerator ResolveRoutine(SaveSlot slot, bool keepLocal)
        {
            _busy = true;
            CloudSync.OpenResult result = null;
            yield return CloudSync.Instance.Resolve(slot, keepLocal, r => result = r);
            _busy = false;
            HandleOpen(result);
        }

        /// <summary>
        /// A failure is shown in a dialog; the list and the Continue button are refreshed either
        /// way.
        /// </summary>
        private IEnumerator DeleteRoutine(SaveSlot slot)
        {
            _busy = true;
            string problem = null;
            yield return CloudSync.Instance.Delete(slot, p => problem = p);
            _busy = false;
            if (problem != null) _dialog.Show("Impossible de supprimer ce village", problem, Array.Empty<DialogView.Choice>());
            RefreshSlots();
            RefreshContinue();
        }

        /// <summary>
        /// Uses the cached summary when present, otherwise reads the save.
        /// </summary>
        private string VillageLabel(SaveSlot slot)
        {
            _summaries.TryGetValue(slot.Id, out SaveSummary summary);
            if (summary == null) summary = slot.ReadSummary();
            if (summary == null || string.IsNullOrEmpty(summary.VillageName)) return "Ce village";
            return "« " + summary.VillageName + " »";
        }

        private static string Describe(SaveSummary summary)
        {
            if (summary == null) return "illisible";
            string saved = summary.SavedAtUtc.HasValue ? ", sauvegardée " + Ago(summary.SavedAtUtc.Value) : string.Empty;
            return string.Format("jour {0}, {1} evtador{2}", summary.Day + 1, summary.Population, saved);
        }

        /// <summary>
        /// The player line and the version line share one rectangle, one aligned left and one
        /// right. The rules version appears only once it is above zero.
        /// </summary>
        private void DrawFooter(float width, float height)
        {
            float bottom = height < LowScreenHeight ? 32f : 38f;
            Rect line = new Rect(Margin, height - bottom, width - 96f, 26f);
            if (PlayerProfile.HasName)
            {
                string offline = PlayerProfile.IsSynced ? "" : "  (hors ligne)";
                string code = PlayerProfile.Code.Length > 0 ? " · code " + PlayerProfile.Code : "";
                ShadowLabel(line, "Joueur : " + PlayerProfile.Name + code + offline, _footer);
            }

            string rules = GameRules.Version > 0 ? string.Format(" · règles v{0}", GameRules.Version) : "";
            ShadowLabel(line, string.Format("Version {0} · sauvegardes v{1}{2}", Application.version, 64, rules), _footerRight);
        }

        /// <summary>
        /// Three dark copies offset by a pixel or so, then the label in its own colour on top.
        /// </summary>
        private static void ShadowLabel(Rect rect, string text, GUIStyle style)
        {
            Color was = GUI.contentColor;
            GUI.contentColor = new Color(0.08f, 0.05f, 0.1f, MenuStyles.Opacity(0.55f));
            GUI.Label(new Rect(rect.x + 1.5f, rect.y + 1.5f, rect.width, rect.height), text, style);
            GUI.Label(new Rect(rect.x - 1f, rect.y + 1f, rect.width, rect.height), text, style);
            GUI.Label(new Rect(rect.x + 1f, rect.y - 1f, rect.width, rect.height), text, style);
            GUI.contentColor = was;
            GUI.Label(rect, text, style);
        }

        /// <summary>
        /// Ignored while a sync runs; the flag is set before the coroutine starts so buttons are
        /// disabled on the same frame.
        /// </summary>
        private void SyncName(bool quiet)
        {
            if (_syncing) return;
            _syncing = true;
            if (!quiet) ShowStatus("Vérification de ton nom…", false);
            StartCoroutine(SyncRoutine(quiet));
        }

        private IEnumerator SyncRoutine(bool quiet)
        {
            string message = null;
            yield return PlayerProfile.Sync(m => message = m);
            _syncing = false;
            // The field is reloaded from the profile after the sync, so it shows the stored name
            // rather than the typed one.
            _nameField = PlayerProfile.Name;
            CloudSync.Instance.SyncAll();
            StartCoroutine(PlayerPhoto.Sync());
            // A server message is a warning while the name is still unconfirmed; a quiet sync
            // without a message clears the status.
            if (message != null) ShowStatus(message, !PlayerProfile.IsSynced);
            else if (!quiet) ShowStatus("Bienvenue, " + PlayerProfile.Name + " !", false);
            else _status = null;
        }

        private void ShowStatus(string text, bool warning)
        {
            _status = text;
            _statusIsWarning = warning;
        }

        /// <summary>
        /// Continue offers the loaded village unless it is lost, otherwise the last save with
        /// inhabitants. The loaded village's line uses live data; another slot's line comes from
        /// its summary and is prepared once here, the same call WakeRoutine repeats.
        /// </summary>
        private void RefreshContinue()
        {
            _continueSlot = _game.Slot != null && !_game.Village.IsLost ? _game.Slot : LastLivedInSlot();
            _continueText = null;
            if (_continueSlot == null) return;

            if (_game.Slot != null && _continueSlot.Id == _game.Slot.Id)
            {
                Village village = _game.Village;
                _continueText = string.Format("{0} · jour {1} · {2} evtador", village.Name, village.Clock.Day + 1, village.Population);
                return;
            }

            SaveSummary summary = _continueSlot.ReadSummary();
            _continueText = summary == null ? null : string.Format("{0} · jour {1} · {2} evtador", summary.VillageName, summary.Day + 1, summary.Population);
            _game.PrepareVillage(_continueSlot);
        }

        /// <summary>
        /// The most recent save when it has inhabitants, else the first listed save that has some,
        /// or null.
        /// </summary>
        private static SaveSlot LastLivedInSlot()
        {
            SaveSlot last = SaveFiles.Last();
            SaveSummary summary = last?.ReadSummary();
            if (summary != null && summary.Population > 0) return last;

            List<SaveSlot> slots = SaveFiles.List();
            for (int i = 0; i < slots.Count; i++)
            {
                SaveSummary other = slots[i].ReadSummary();
                if (other != null && other.Population > 0) return slots[i];
            }

            return null;
        }

        /// <summary>
        /// Reads every summary and online state once, so the Load page draws from the cached
        /// dictionaries instead of reading files on each event.
        /// </summary>
        private void RefreshSlots()
        {
            _slots = SaveFiles.List();
            _summaries.Clear();
            _online.Clear();
            for (int i = 0; i < _slots.Count; i++)
            {
                _summaries[_slots[i].Id] = _slots[i].ReadSummary();
                _online[_slots[i].Id] = CloudSync.IsOnline(_slots[i]);
            }
        }

        /// <summary>
        /// Uniform over all suggestions, since the upper bound is exclusive; the same name can come
        /// twice in a row.
        /// </summary>
        private string PickVillageName()
        {
            return VillageNameIdeas[UnityEngine.Random.Range(0, VillageNameIdeas.Length)];
        }

        /// <summary>
        /// Spans under two minutes, including future times, read "à l'instant"; 45 minutes gives
        /// "il y a 45 min", 30 hours "hier" and 3.5 days "il y a 3 jours".
        /// </summary>
        private static string Ago(DateTime utc)
        {
            TimeSpan span = DateTime.UtcNow - utc;
            if (span.TotalMinutes < 2d) return "à l'instant";
            if (span.TotalHours < 1d) return string.Format("il y a {0} min", (int)span.TotalMinutes);
            if (span.TotalDays < 1d) return string.Format("il y a {0} h", (int)span.TotalHours);
            if (span.TotalDays < 2d) return "hier";
            return string.Format("il y a {0} jours", (int)span.TotalDays);
        }

        /// <summary>
        /// Applies drag scrolling, opens a fixed area with a vertical scroll view, and sets
        /// _contentWidth for the helpers drawn inside; every call must be closed by EndScroll.
        /// </summary>
        private void BeginScroll(Rect body)
        {
            _scroll = _drag.Apply(body, _scroll);
            GUILayout.BeginArea(body);
            _scroll = GUILayout.BeginScrollView(_scroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar);
            _contentWidth = body.width - ScrollbarGutter;
            GUILayout.BeginVertical(GUILayout.Width(_contentWidth));
        }

        private static void EndScroll()
        {
            GUILayout.EndVertical();
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        /// <summary>
        /// At most 300 px, leaving the button width plus 8 px: 484 px of content gives 300, 380 px
        /// gives 222.
        /// </summary>
        private float FieldWidth(float buttonWidth)
        {
            return Mathf.Min(ButtonWidth, _contentWidth - buttonWidth - 8f);
        }

        /// <summary>
        /// Builds every style once, guarded by _title. It reads GUI.skin, so it must run from
        /// OnGUI, and it uses the fonts set in Initialize.
        /// </summary>
        private void CreateStyles()
        {
            if (_title != null) return;

            // A light vertical gradient over the scene, translucent enough for the village and sky
            // to show through.
            _veil = UiTextures.VerticalGradient(new Color(0.12f, 0.09f, 0.22f, 0.3f), new Color(0.16f, 0.1f, 0.06f, 0.12f));

            _title = new GUIStyle(GUI.skin.label) { font = _titleFont, fontSize = 84, padding = new RectOffset(0, 0, 0, 0) };
            _title.normal.textColor = Color.white;

            _tagline = new GUIStyle(GUI.skin.label) { font = _textFont, fontSize = 20, alignment = TextAnchor.MiddleCenter };
            _tagline.normal.textColor = Soft;

            RectOffset corner = new RectOffset(20, 20, 20, 20);
            _button = MenuStyles.Button();
            _selectedButton = MenuStyles.SelectedButton();
            _smallButton = new GUIStyle(_button) { fontSize = 18, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(10, 10, 4, 4) };
            _smallSelected = new GUIStyle(_selectedButton) { fontSize = 18, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(10, 10, 4, 4) };

            _panel = MenuStyles.Panel(0.42f);

            _row = new GUIStyle { border = corner, padding = new RectOffset(18, 12, 10, 10) };
            _row.normal.background = UiTextures.RoundedRect(new Color(1f, 1f, 1f, 0.08f), new Color(1f, 1f, 1f, 0.2f));

            _pageTitle = MenuStyles.PageTitle();

            _heading = new GUIStyle(GUI.skin.label) { font = _boldFont, fontSize = 21, richText = true, margin = new RectOffset(0, 0, 8, 4) };
            _heading.normal.textColor = Cream;

            _text = new GUIStyle(GUI.skin.label) { font = _textFont, fontSize = 18, wordWrap = true, richText = true };
            _text.normal.textColor = Cream;

            _bullet = new GUIStyle(_text) { padding = new RectOffset(14, 0, 2, 2) };

            _hint = new GUIStyle(_text) { fontSize = 16 };
            _hint.normal.textColor = Soft;

            _statusText = new GUIStyle(_text) { font = _boldFont };

            _field = new GUIStyle(GUI.skin.textField) { font = _textFont, fontSize = 22, border = corner, padding = new RectOffset(16, 16, 8, 8), alignment = TextAnchor.MiddleLeft };
            Texture2D fieldBackground = UiTextures.RoundedRect(new Color(1f, 1f, 1f, 0.9f), new Color(1f, 0.85f, 0.45f, 1f));
            _field.normal.background = fieldBackground;
            _field.hover.background = fieldBackground;
            _field.focused.background = fieldBackground;
            _field.normal.textColor = Outline;
            _field.hover.textColor = Outline;
            _field.focused.textColor = Outline;

            _footer = new GUIStyle(GUI.skin.label) { font = _textFont, fontSize = 15, alignment = TextAnchor.MiddleLeft };
            _footer.normal.textColor = Soft;
            _footerRight = new GUIStyle(_footer) { alignment = TextAnchor.MiddleRight };

            _buttonText = new GUIStyle(GUI.skin.label) { font = _boldFont, fontSize = 24, alignment = TextAnchor.MiddleLeft };
            _buttonText.normal.textColor = Cream;

            _faceName = new GUIStyle(_footer) { font = _boldFont, fontSize = 16, alignment = TextAnchor.MiddleCenter };
            _faceName.normal.textColor = Cream;

            _hintCenter = new GUIStyle(_hint) { alignment = TextAnchor.MiddleCenter };

            _badge = new GUIStyle(GUI.skin.label) { font = _boldFont, fontSize = 17, alignment = TextAnchor.MiddleCenter };
            _badge.normal.textColor = Color.white;

            _link = new GUIStyle(GUI.skin.label) { font = _boldFont, fontSize = 19, alignment = TextAnchor.MiddleCenter };
            _link.normal.textColor = Sun;
            _link.hover.textColor = Cream;
            _link.active.textColor = Cream;
        }
    }
}

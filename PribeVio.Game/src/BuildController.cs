/*
 * Drives the build menu's map-side behaviour each frame. Update first handles deferred requests
 * (plot painting, switching the inspected building). While a farm's plot tool is open it hands
 * control to that tool alone; otherwise it runs bar dragging, ghost dragging and tap routing, then
 * renders the outlines. A press on the bar becomes either a list scroll or a placement drag once
 * it passes DragStartDistance; on release it either opens the info card or leaves a ghost for
 * later taps. Touch and mouse both go through ReadPointer, and touch aims the footprint above the
 * finger. Popups.Opened is subscribed in Initialize, removed in OnDestroy, and clears inspection
 * state when another window opens.
 */
using System;
using System.Collections.Generic;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.World;
using UnityEngine;
using UnityEngine.InputSystem.EnhancedTouch;
using PribeVio.Simulation;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;

namespace PribeVio.Game
{
    /// <summary>
    /// The build menu: pick a building, drag it where it should go, tap to place it.
    /// </summary>
    public sealed partial class BuildController : MonoBehaviour
    {
        private const float TapMaxDistance = 20f;
        private const float TapMaxDuration = 0.4f;
        private const float TabHeight = 30f;
        private const float ItemWidth = 88f;
        private const float SlotSize = 56f;
        private const float ToolColumnWidth = 64f;
        private const float HandleSeam = 4.5f;

        /// <summary>Space reserved at the bottom of the screen for the build bar.</summary>
        public static float ReservedHeight
        {
            get { return BottomBar.ReservedHeight; }
        }

        /// <summary>True while the finger is holding a building to place it.</summary>
        public static bool IsDraggingGhost { get; private set; }

        /// <summary>True while a chosen building has a ghost on the map.</summary>
        public static bool IsPlacing { get; private set; }

        /// <summary>True while a building is chosen, a path tool is open or an area is being cleared.</summary>
        public static bool IsToolOpen { get; private set; }

        private int _tab;

        /// <summary>
        /// _listScroll stays between 0 and _listMaxScroll. _listScrollAtPress holds the value at
        /// press time, so a horizontal drag scrolls relative to where the press began, and a drag
        /// that turns into placement can put the list back.
        /// </summary>
        private float _listScroll;
        private float _listMaxScroll;
        private float _listScrollAtPress;
        private bool _listPressed;
        private bool _listDragging;
        private GUIStyle _chevronStyle;

        public int ThemeCount => _tabs.Length;

        /// <summary>The name of the drawer theme at the given index.</summary>
        public string ThemeName(int index) { return _tabs[index].Name; }

        /// <summary>
        /// The drawer theme that holds a given building, or `-1` when no theme holds it.
        /// </summary>
        public int ThemeOf(string buildingId)
        {
            // Returns the first theme whose sub-tabs list the id. If an id is listed under themes
            // 1 and 3, the result is 1.
            for (int i = 0; i < _tabs.Length; i++)
            foreach (SubTab sub in _tabs[i].SubTabs)
            if (Array.IndexOf(sub.BuildingIds, buildingId) >= 0) return i;
            return -1;
        }

        public Building Inspected
        {
            get { return _inspected; }
        }

        /// <summary>
        /// The same colour is set for normal, hover and active, so the text does not change colour
        /// under the pointer or while pressed.
        /// </summary>
        private static GUIStyle Plain(int size, FontStyle style, Color color)
        {
            GUIStyle plain = new GUIStyle { fontSize = size, fontStyle = style, alignment = TextAnchor.MiddleCenter, richText = true };
            plain.normal.textColor = plain.hover.textColor = plain.active.textColor = color;
            return plain;
        }

        /// <summary>
        /// These are set by Initialize. Update calls _selection and _workerTrails without a null
        /// check, so Initialize must run before the first frame.
        /// </summary>
        private GameBootstrap _game;
        private IconFactory _icons;
        private Camera _camera;
        private Transform _ghost;
        private MeshRenderer _ghostRenderer;
        private RangeOutline _builderRanges;
        private BlockedTiles _blockedTiles;
        private DoorMarkers _doors;

        /// <summary>
        /// When _mimoSheet is null, Update skips tap picking on it and falls through to tile taps.
        /// </summary>
        private MimoSheetView _mimoSheet;
        private Mimo _mimoToOpen;

        /// <summary>
        /// _drawingInspect marks that the inspection panel is being drawn. OnPopupOpened then only
        /// sets _closeAfterInspect instead of clearing state in the middle of the draw.
        /// </summary>
        private bool _drawingInspect;
        private bool _closeAfterInspect;
        private ZoneTool _zoneTool;
        private double _sceneStart;

        /// <summary>
        /// _ghostOrigin is the footprint's lowest corner tile. It only means something while
        /// _hasGhost is true, which is reset whenever a new building is chosen.
        /// </summary>
        private BuildingDef _selected;
        private GridPos _ghostOrigin;
        private bool _hasGhost;

        private Building _inspected;
        private BuildingDef _info;
        private Mimo _crossShownFor;
        private bool _mousePressed;
        private Vector2 _mousePressPosition;
        private float _mousePressTime;
        private bool _dragging;
        /// <summary>
        /// Set once a ghost drag actually moves the footprint, or when a bar press is released.
        /// Update reads it to keep the end of such a gesture from also counting as a map tap.
        /// </summary>
        private bool _draggedThisGesture;

        /// <summary>
        /// The grab point relative to the ghost origin. With the origin at (10,5) and a grab at
        /// (12,7) it is (2,2), and mouse drags keep the footprint under that same point.
        /// </summary>
        private GridPos _dragOffset;

        private PathTool _pathTool;
        private PathDrawer _pathDrawer;
        private bool _demolishing;
        private string _demolishNote;
        private AreaClearer _clearer;
        private Vector2 _clearScroll;

        private GUIStyle _button;
        private GUIStyle _selectedButton;
        private GUIStyle _label;
        private GUIStyle _itemName;
        private GUIStyle _itemResearch;
        private GUIStyle _subTabStyle;
        private GUIStyle _subTabChosen;
        private GUIStyle _tabStyle;
        private GUIStyle _tabChosen;
        private GUIStyle _toolStyle;
        private GUIStyle _toolChosen;
        private GUIStyle _itemLit;
        private GUIStyle _toolText;
        private const float LowConfirmSize = 50f;
        private static Texture2D _rotateArrow;
        private const float ConfirmButtonSize = 38f;

        private GUIStyle _sheetTitle;
        private GUIStyle _sheetText;
        private GUIStyle _sheetSmall;
        private GUIStyle _sheetButton;
        private GUIStyle _sheetChosen;
        private Vector2 _sheetScroll;
        private GUIStyle _sheetIcon;
        private GUIStyle _sheetIconChosen;
        private GUIStyle _sheetPlus;
        private GUIStyle _sheetCount;

        private GUIStyle _sheetDanger;
        private GUIStyle _nameLink;
        private GUIStyle _workerName;
        private Building _confirmRaze;
        private string _inspectNote;
        private SelectionOutline _selection;
        private WorkerTrails _workerTrails;
        /// <summary>
        /// A non-null _plotFarm means the plot tool is open. Update then runs only UpdatePlotTool
        /// and returns early.
        /// </summary>
        private Building _plotFarm;

        private string _plotNote;
        private bool _plotPainting;
        /// <summary>
        /// The last tile tried during a stroke, so a finger resting on one tile does not retry it
        /// each frame.
        /// </summary>
        private GridPos _lastPlotTile;
        private RangeOutline _plotCandidates;
        private float _plotCandidatesTime;
        private string _plotBlocker;

        /// <summary>
        /// A building to inspect on the next Update. It is dropped if it has been demolished in
        /// between.
        /// </summary>
        private Building _switchTo;
        private Building _sheetMeasuredFor;
        private float _sheetMeasured;
        private const float SheetChrome = 62f;
        private GiftView _gifts;
        private RangeOutline _festivalGround;
        /// <summary>
        /// Edge panning needs _edgeArmed, which is set only once the pointer is outside every edge
        /// band, and _edgeHeld, the time spent inside a band since then.
        /// </summary>
        private bool _edgeArmed;
        private float _edgeHeld;
        private const float EdgeHoldSeconds = 0.4f;
        /// <summary>
        /// How far above the finger the footprint is aimed, so the finger doesn't cover the ghost.
        /// </summary>
        private const float FingerOffset = 40f;

        /// <summary>
        /// How far a press must move before it turns into a drag.
        /// </summary>
        private const float DragStartDistance = 12f;
        /// <summary>
        /// The bar item under the current press, with the press position. _dragFromBar turns on
        /// once that press has become a placement drag.
        /// </summary>
        private BuildingDef _pressed;
        private Vector2 _pressedAt;
        private bool _dragFromBar;
        private GameObject _ghostModel;
        private string _ghostModelId;
        private Facing _ghostModelFacing;
        /// <summary>
        /// StartPlacing resets the facing to South each time a new building is chosen.
        /// </summary>
        private Facing _facing;
        private bool _facingByHand;
        private GridPos _autoFacedOrigin;
        private Renderer[] _ghostModelRenderers;
        private bool _ghostModelValid;
        private Material _ghostWhite;
        private Material _ghostRose;

        private const int SiteSnapDistance = 3;

        /// <summary>
        /// A deferred request to open the plot tool. Update checks again that the farm still stands
        /// and has a plot definition.
        /// </summary>
        private Building _plotsRequested;

        private const int StorageTypesPerRow = 5;
        private Building _typeSlotFor;
        private Vector2 _infoScroll;
        private float _infoMeasured;
        private BuildingDef _infoMeasuredFor;
        private string _guideId;
        private bool _guidePath;
        private Building _guideBuilding;

        private GUIStyle _guideStyle;
        private bool _ringFocused;
        private const float RingFocusDistance = 1.6f;

        private Building _keptBuilding;
        private GridPos _keptCorner;
        private GridPos _keptAnchor;
        private bool _keptCornerValid;

        private const float DrawerItemHeight = 92f;

        public void SetMimoSheet(MimoSheetView sheet) { _mimoSheet = sheet; }

        /// <summary>
        /// Popups.Opened is reached through the type rather than an instance, so without this the
        /// handler stays subscribed after the component is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            Popups.Opened -= OnPopupOpened;
        }

        private void OnPopupOpened(object window)
        {
            // Opening this controller itself changes nothing; any other window closes the
            // inspection, the info card and the drawer tab.
            if (window == this) return;
            if (_drawingInspect) { _closeAfterInspect = true; return; }
            _inspected = null;
            _info = null;
            _confirmRaze = null;
            _inspectNote = null;
            _drawerTab = -1;
        }

        public void SetZoneTool(ZoneTool zoneTool) { _zoneTool = zoneTool; }

        public void Initialize(GameBootstrap game, IconFactory icons)
        {
            _game = game;
            _icons = icons;
            // The camera is read once here. Ghost aiming uses this reference, not Camera.main on
            // each frame.
            _camera = Camera.main;
            _sceneStart = Time.realtimeSinceStartupAsDouble;
            Popups.Opened += OnPopupOpened;
            // The bar's items are built here from the definitions, so the bar is empty until
            // Initialize has run.
            FillTabs(game.Village.Definitions.Buildings);
            // Any bar style other than Classic hides BottomBar.
            if (GameSettings.BuildBar != BuildBarStyle.Classic && !BottomBar.IsHidden) BottomBar.SetHidden(true);

            // One cube ghost is created and kept hidden, without shadows, until a building is
            // being placed.
            GameObject ghost = PrimitiveMeshes.Spawn(transform, PrimitiveType.Cube, game.Theme.GhostValid, Vector3.zero, Vector3.one);
            ghost.name = "Fantôme de placement";
            _ghost = ghost.transform;
            _ghostRenderer = ghost.GetComponent<MeshRenderer>();
            _ghostRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ghost.SetActive(false);
            _pathDrawer = new PathDrawer(game.Village, game.Theme);
            _builderRanges = new RangeOutline(game.Village.Map, game.Theme.PathCandidate);
            _blockedTiles = new BlockedTiles(game.Village, game.Theme.PathCandidate);
            _doors = new DoorMarkers(game.Village, game.Theme.PathCandidate, game.Theme.PathAnchor);
            _festivalGround = new RangeOutline(game.Village.Map, Tinted(game.Theme.GhostInvalid, new Color(1f, 0.55f, 0.55f, 0.45f)));
            _clearer = new AreaClearer(game.Village, game.Theme);
            _selection = new SelectionOutline(game.Village.Map, Tinted(game.Theme.Workplace, new Color(1f, 0.86f, 0.15f, 1f)), Tinted(game.Theme.Workplace, new Color(1f, 0.93f, 0.55f, 1f)));
            _workerTrails = new WorkerTrails(game.Village, Tinted(game.Theme.Workplace, new Color(1f, 0.5f, 0.08f, 1f)), Tinted(game.Theme.Workplace, new Color(0.25f, 0.13f, 0.05f, 1f)), Tinted(game.Theme.Workplace, new Color(0.30f, 0.9f, 0.3f, 1f)), Tinted(game.Theme.Workplace, new Color(0.95f, 0.22f, 0.18f, 1f)));
            _plotCandidates = new RangeOutline(game.Village.Map, game.Theme.PathCandidate);
        }

        /// <summary>
        /// For each id listed in a sub-tab, every definition with that id is added; path
        /// definitions are added even when they are not player-buildable. An id listed in two
        /// sub-tabs appears in both. Player-buildable definitions that no sub-tab lists go into the
        /// sub-tab named Divers. That sub-tab must exist whenever such a definition exists, or the
        /// final loop dereferences null.
        /// </summary>
        private void FillTabs(IReadOnlyList<BuildingDef> buildings)
        {
            HashSet<string> placed = new HashSet<string>();
            SubTab divers = null;
            foreach (Tab tab in _tabs)
            foreach (SubTab sub in tab.SubTabs)
            {
                // If several sub-tabs are named Divers, the last one seen receives the leftovers.
                if (sub.Name == "Divers") divers = sub;
                foreach (string id in sub.BuildingIds)
                for (int i = 0; i < buildings.Count; i++)
                {
                    bool isPath = buildings[i].PathKind != PathKind.None;
                    if (buildings[i].Id != id) continue;
                    if (!buildings[i].IsPlayerBuildable && !isPath) continue;
                    sub.Items.Add(new Item { Def = buildings[i] });
                    placed.Add(id);
                }
            }
            for (int i = 0; i < buildings.Count; i++)
            if (buildings[i].IsPlayerBuildable && !placed.Contains(buildings[i].Id))
            divers.Items.Add(new Item { Def = buildings[i] });
        }

        public void SetGifts(GiftView gifts) { _gifts = gifts; }

        private void Update()
        {
            // While the zone tool is active, the whole controller idles, including its outline
            // rendering.
            if (_zoneTool != null && _zoneTool.IsActive) return;

            if (_plotsRequested != null)
            {
                Building request = _plotsRequested;
                _plotsRequested = null;
                if (!request.IsDemolished && Village.PlotDef(request) != null) BeginPlots(request);
            }

            if (_switchTo != null)
            {
                Building switchTo = _switchTo;
                _switchTo = null;
                if (!switchTo.IsDemolished) Inspect(switchTo);
            }

            if (_plotFarm != null)
            {
                UpdatePlotTool();
                return;
            }

            // DragFromBar runs first. DragGhost's canGrab excludes _dragFromBar, so a bar drag is
            // not also grabbed as a ghost drag. A bar release sets _draggedThisGesture before the
            // tap test below reads it.
            DragFromBar();
            DragGhost();

            Vector2 tapPosition = Vector2.zero;
            // A gesture that moved the ghost or ended a bar press never counts as a tap, even if
            // it was short.
            bool tapped = !_draggedThisGesture && TryGetTap(out tapPosition);

            bool inBuildMode = _demolishing || _pathTool != PathTool.None || _selected != null;
            // Taps go to the first target that accepts them: a gift, then a Mimo, then the map
            // tile. Gifts and Mimos are skipped while a build tool is open.
            if (tapped && !inBuildMode && _gifts != null && _gifts.TryPick(tapPosition))
            {
                _inspected = null; _crossShownFor = null;
            }
            else if (tapped && !inBuildMode && _mimoSheet != null && _mimoSheet.TryPick(tapPosition, IsOnBuilding(tapPosition) ? 14f : 34f))
            {
                _inspected = null; _crossShownFor = null;
            }
            else if (tapped && TryScreenToTile(tapPosition, out GridPos tile))
            {
                if (_demolishing)
                {
                    _clearer.OnTileTapped(tile);
                    _demolishNote = null;
                }
                else if (_pathTool != PathTool.None)
                {
                    // A tap within one tile (Chebyshev distance) of the guide corner is moved onto
                    // that corner, unless it is the anchor tile itself. With the corner at (5,5),
                    // a tap on (6,4) becomes (5,5).
                    if (_pathDrawer.HasGuide && tile != _pathDrawer.GuideCorner
                        && tile.ChebyshevDistance(_pathDrawer.GuideCorner) <= 1)
                    {
                        if (!_pathDrawer.HasAnchor || tile != _pathDrawer.Anchor) tile = _pathDrawer.GuideCorner;
                    }
                    // When the path drawer rejects the tap, the path tool closes.
                    if (!_pathDrawer.OnTileTapped(tile)) SetPathTool(PathTool.None);
                }
                else
                {
                    FoldBuildBar();
                    OnTileTapped(tile);
                }
            }

            if (_pathTool != PathTool.None) _pathDrawer.Render();
            if (_demolishing) _clearer.Render();
            UpdateGhost();
            DrawBuilderRanges();
            DrawFestivalGround();
            // The selection outline and worker trails show only for a plain inspection, with no
            // building chosen, no path tool and no clearing.
            _selection.Render(_selected == null && _pathTool == PathTool.None && !_demolishing ? _inspected : null);
            // While a harvester that has a work radius is being placed, its work zone is previewed
            // around the ghost.
            if (_selected != null && _hasGhost && _selected.WorkRadius > 0 && _selected.HarvestNodeIds.Length > 0)
                _selection.RenderZonePreview(_ghostOrigin, GhostWidth, GhostHeight, _selected.WorkRadius);
            _workerTrails.Render(_selected == null && _pathTool == PathTool.None && !_demolishing ? _inspected : null);
            // These flags are recomputed at the end of every Update that gets this far. Plot mode
            // returns earlier and sets only IsDraggingGhost.
            IsPlacing = _selected != null && _hasGhost;
            IsToolOpen = _selected != null || _pathTool != PathTool.None || _demolishing;
        }

        private void BeginPlots(Building farm)
        {
            _plotFarm = farm;
            _plotNote = null;
            _plotPainting = false;
            // The cache key is set to int.MinValue so that the next RenderPlotCandidates call
            // rebuilds the lit tiles. The inspection is cleared so its sheet closes while plots
            // are painted.
            _plotCandidatesKey = int.MinValue;
            _plotBlocker = null;
            _inspected = null;
            _confirmRaze = null;
            _inspectNote = null;
        }

        private void EndPlots()
        {
            Building farm = _plotFarm;
            _plotFarm = null;
            _plotPainting = false;
            IsDraggingGhost = false;
            // When the tool closes, the farm is inspected again, so the player returns to its
            // sheet.
            if (farm != null && !farm.IsDemolished) _inspected = farm;
        }

        private void UpdatePlotTool()
        {
            Village village = _game.Village;
            // The tool closes by itself when the farm is gone, a menu opens or the farm has no
            // plot definition.
            if (_plotFarm.IsDemolished || _game.IsMenuOpen || Village.PlotDef(_plotFarm) == null)
            {
                EndPlots();
                return;
            }

            ReadPointer(out bool began, out bool pressed, out Vector2 position);
            // A stroke starts only if its first tile accepts a plot. Otherwise _plotNote holds the
            // reason text and nothing is painted until the next press.
            if (began && !UiBlocker.Contains(position) && TryScreenToTile(position, out GridPos first))
            {
                PlacementResult result = village.CanAddPlot(_plotFarm, first, out ResourceDef r);
                _plotPainting = result == PlacementResult.Ok;
                _plotNote = _plotPainting ? null : GameTexts.Placement(result, r, village.Settings);
                // A sentinel tile, so the first tile of the stroke is not skipped as already
                // tried.
                _lastPlotTile = new GridPos(int.MinValue, int.MinValue);
            }

            if (_plotPainting)
            {
                if (!pressed)
                {
                    _plotPainting = false;
                }
                else if (TryScreenToTile(position, out GridPos tile) && tile != _lastPlotTile)
                {
                    _lastPlotTile = tile;
                    // Tiles that fail CanAddPlot mid-stroke are skipped silently; only the first
                    // tile of a stroke produces a note.
                    if (village.CanAddPlot(_plotFarm, tile, out _) == PlacementResult.Ok) village.TryAddPlot(_plotFarm, tile, out _);
                }
            }

            // Reaching MaxPlots closes the tool only after the finger lifts, so a stroke in
            // progress is not cut off.
            if (!_plotPainting && _plotFarm.PlotCount >= _plotFarm.Def.Farm.MaxPlots)
            {
                EndPlots();
                return;
            }

            IsDraggingGhost = _plotPainting;
            RenderPlotCandidates();
            _selection.Render(_plotFarm);
        }

        private void RenderPlotCandidates()
        {
            Village village = _game.Village;
            // The key changes when the map or the plot count changes; MapVersion 4 with 3 plots
            // gives 127. The tiles are also rebuilt at least once a second regardless.
            int key = village.MapVersion * 31 + _plotFarm.PlotCount;
            if (key != _plotCandidatesKey || Time.unscaledTime - _plotCandidatesTime > 1f)
            {
                _plotCandidatesKey = key;
                _plotCandidatesTime = Time.unscaledTime;
                _plotCandidates.Clear();
                PlacementResult reason;
                ResourceDef blocker;
                reason = village.FindPlotTiles(_plotFarm, _plotTiles, out blocker);
                for (int i = 0; i < _plotTiles.Count; i++) _plotCandidates.AddTile(_plotTiles[i]);
                // _plotBlocker carries text only when FindPlotTiles reports a reason other than
                // Ok; DrawPlotPanel shows it in bold in place of the default hint.
                _plotBlocker = reason == PlacementResult.Ok ? null : GameTexts.NoPlotTile(_plotFarm, reason, blocker, village.Settings);
            }
            _plotCandidates.Render();
        }

        private void DrawPlotPanel(float width, float bottom)
        {
            Building farm = _plotFarm;
            bool fields = farm.FarmKind == FarmKind.Crops;
            string hint = _plotNote;
            if (hint == null)
            {
                hint = _plotBlocker != null ? "<b>" + _plotBlocker + "</b>" : null;
                if (hint == null) hint = fields ? "Touche une case éclairée, contre la ferme ou contre un de ses champs, ou glisse le doigt pour en poser plusieurs." : "Touche une case éclairée, contre la ferme ou contre un de ses enclos, ou glisse le doigt pour en poser plusieurs.";
            }

            GUIStyle style = ToolText();
            // The panel is at least 150 tall; otherwise it takes the hint's height at 270 wide
            // plus 110 for the title, cost line and button.
            float height = Mathf.Max(150f, style.CalcHeight(new GUIContent(hint), 270f) + 110f);
            Rect rect = ToolPanel(width, bottom, height);
            // Registering the panel makes UiBlocker.Contains cover it, and UpdatePlotTool checks
            // that before starting a stroke.
            UiBlocker.Register(rect);
            DrawToolBackground(rect);

            GUILayout.BeginArea(new Rect(rect.x + 10f, rect.y + 6f, rect.width - 20f, rect.height - 12f));
            GUILayout.Label(string.Format("<b>{0} de la ferme</b>  {1}/{2}", fields ? "Champs" : "Enclos", farm.PlotCount, farm.Def.Farm.MaxPlots), style);
            GUILayout.Label(hint, style);
            BuildingDef plot = Village.PlotDef(farm);
            if (plot != null) GUILayout.Label("Chaque case : " + GameTexts.Cost(plot, _game.Village), style);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Terminé", _sheetButton, GUILayout.Height(32f))) EndPlots();
            GUILayout.EndArea();
        }

        /// <summary>
        /// Returns the WaterRange of the first definition that has a positive one, or 0 if none
        /// does, so definition order decides.
        /// </summary>
        private int WellRange()
        {
            IReadOnlyList<BuildingDef> defs = _game.Village.Definitions.Buildings;
            for (int i = 0; i < defs.Count; i++)
                if (defs[i].WaterRange > 0) return defs[i].WaterRange;
            return 0;
        }

        /// <summary>
        /// The festival ground outline is rebuilt from the village every frame while a building is
        /// selected.
        /// </summary>
        private void DrawFestivalGround()
        {
            if (_selected == null) return;
            _festivalGround.Clear();
            _festivalGround.AddFestivalGround(_game.Village);
            _festivalGround.Render();
        }

        /// <summary>
        /// An inspected hauler base shows its hauler range. An inspected builder base shows its
        /// builder range, except the village center when it is not a builder anchor. Otherwise
        /// blocked tiles and doors show only while a ghost is placed or a path is being drawn.
        /// </summary>
        private void DrawBuilderRanges()
        {
            Village village = _game.Village;
            if (_selected == null && _inspected != null && _inspected.Def.IsHaulerBase && !_inspected.IsDemolished)
            {
                _builderRanges.Clear();
                _builderRanges.Add(_inspected.Origin, _inspected.Width, _inspected.Height, village.Settings.HaulerRange);
                _builderRanges.Render();
                return;
            }

            if (_selected == null && _inspected != null && _inspected.Def.IsBuilderBase && !_inspected.IsDemolished
                && (_inspected != village.Center || village.IsBuilderAnchor(_inspected)))
            {
                _builderRanges.Clear();
                _builderRanges.Add(_inspected.Origin, _inspected.Width, _inspected.Height, village.Settings.BuilderRange);
                _builderRanges.Render();
                return;
            }

            bool roading = _pathTool != PathTool.None;
            if (!roading && (_selected == null || !_hasGhost)) return;

            // A builder base's own footprint is passed in while it is being placed; other cases
            // pass an empty footprint.
            if (!roading && _selected.IsBuilderBase)
                _blockedTiles.Render(false, _ghostOrigin, GhostWidth, GhostHeight);
            else
                _blockedTiles.Render(roading, default(GridPos), 0, 0);
            _doors.RenderDoors();
            if (!roading) _doors.RenderGhostDoor(_selected.Id, _ghostOrigin, _facing);
        }

        /// <summary>
        /// A drag starts only on a press that begins on the ghost or its one-tile margin, and only
        /// while no bar drag is under way.
        /// </summary>
        private void DragGhost()
        {
            bool canGrab = _selected != null && _hasGhost && !_dragFromBar;
            ReadPointer(out bool began, out bool pressed, out Vector2 position);
            if (began)
            {
                _draggedThisGesture = false;
                if (canGrab && !UiBlocker.Contains(position) && TryScreenToTile(position, out GridPos grabbed)
                    && IsOnGhost(grabbed))
                {
                    _dragging = true;
                    _edgeArmed = false;
                    _dragOffset = new GridPos(grabbed.X - _ghostOrigin.X, grabbed.Y - _ghostOrigin.Y);
                }
            }

            if (_dragging && pressed && canGrab)
            {
                EdgePan(position);
                // Touch ignores _dragOffset and centres the footprint above the finger; the mouse
                // keeps the grab offset.
                var snapped = IsTouch() ? TryFingerOrigin(position, out GridPos next) : TryMouseOrigin(position, out next);
                if (snapped)
                {
                    next = SnapToSite(next);
                    // _draggedThisGesture is set only when the origin actually changes, so
                    // pressing and releasing on the ghost without moving still counts as a tap.
                    if (next != _ghostOrigin) { _ghostOrigin = next; _draggedThisGesture = true; }
                }
            }
            else if (_dragging)
            {
                _dragging = false;
            }
            IsDraggingGhost = _dragging || _dragFromBar;
        }

        private static bool IsTouch() { return Touch.activeTouches.Count > 0; }

        private void EdgePan(Vector2 position)
        {
            float w = Screen.width, h = Screen.height;
            // The bands cover 10% of the width on each side, 24% of the height at the top (screen
            // y grows upward) and 14% at the bottom.
            float side = w * 0.10f, bottom = h * 0.24f, top = h * 0.14f;
            Vector2 dir = Vector2.zero;
            // Strength grows from 0 at the band's inner edge to 1 at the screen edge. With side =
            // 100 and x = 25, dir.x is -(1 - 0.25) = -0.75.
            if (position.x < side) dir.x = -(1f - position.x / side);
            else if (position.x > w - side) dir.x = (position.x - (w - side)) / side;
            if (position.y > h - bottom) dir.y = (position.y - (h - bottom)) / bottom;
            else if (position.y < top) dir.y = -(1f - position.y / top);

            // _edgeArmed is false at the start of each drag, so a drag that begins inside a band
            // pans only after the pointer has left every band once and then rested in one for
            // EdgeHoldSeconds.
            if (dir == Vector2.zero) { _edgeArmed = true; _edgeHeld = 0f; return; }
            _edgeHeld += Time.unscaledDeltaTime;
            if (!_edgeArmed || _edgeHeld < EdgeHoldSeconds || _game.CameraRig == null) return;
            _game.CameraRig.PanScreen(dir, Time.unscaledDeltaTime);
        }

        /// <summary>Turns the mouse tile into an origin, keeping the offset at which the footprint was picked up.</summary>
        private bool TryMouseOrigin(Vector2 position, out GridPos origin)
        {
            origin = default(GridPos);
            if (!TryScreenToTile(position, out GridPos tile)) return false;
            // A tile (14,9) with an offset of (2,2) gives the origin (12,7).
            origin = tile.Offset(-_dragOffset.X, -_dragOffset.Y);
            return true;
        }

        /// <summary>
        /// Aims the footprint a little above the finger, centred on that point.
        /// </summary>
        private bool TryFingerOrigin(Vector2 position, out GridPos origin)
        {
            origin = default(GridPos);
            // The lift is scaled by UiBlocker.Scale, so it stays the same size relative to the UI
            // on any screen.
            Vector2 lifted = position + new Vector2(0f, FingerOffset * UiBlocker.Scale);
            if (!WorldSpace.TryUnbend(_camera.ScreenPointToRay(lifted), out Vector3 point)) return false;
            // The origin is the aimed point minus half the footprint, rounded. With a width of 3
            // and x = 10.4, 10.4 - 1.5 = 8.9 rounds to 9.
            origin = new GridPos(
            Mathf.RoundToInt(point.x - GhostWidth * 0.5f),
            Mathf.RoundToInt(point.z - GhostHeight * 0.5f));
            // Off the map this returns false, though origin has already been written.
            return _game.Village.Map.InBounds(origin);
        }

        /// <summary>
        /// Reads the first finger on a touch screen, else the left mouse button.
        /// </summary>
        private static void ReadPointer(out bool began, out bool pressed, out Vector2 position)
        {
            ReadOnlyArray<Touch> touches = Touch.activeTouches;
            if (touches.Count > 0)
            {
                Touch main = touches[0];
                // With two or more fingers down, began and pressed are both false, so a pinch
                // never grabs or places; position still comes from the first finger.
                began = touches.Count == 1 && main.phase == UnityEngine.InputSystem.TouchPhase.Began;
                pressed = touches.Count == 1 && !main.ended;
                position = main.screenPosition;
                return;
            }
            // Without a mouse device, nothing is pressed and the position is zero.
            var mouse = Mouse.current;
            began = mouse != null && mouse.leftButton.wasPressedThisFrame;
            pressed = mouse != null && mouse.leftButton.isPressed;
            position = mouse != null ? mouse.position.ReadValue() : Vector2.zero;
        }

        private void DragFromBar()
        {
            if (_pressed == null && !_listPressed) return;
            ReadPointer(out bool began, out bool pressed, out Vector2 finger);

            if (pressed)
            {
                Vector2 offset = finger - _pressedAt;
                if (!_dragFromBar && !_listDragging && offset.magnitude > DragStartDistance * UiBlocker.Scale)
                {
                    // A press becomes a list scroll only if the list can scroll and the motion is
                    // more than three times as horizontal as vertical. An offset of (30, 8)
                    // scrolls, since 30 > 24.
                    if (_listMaxScroll > 0f && Mathf.Abs(offset.x) > Mathf.Abs(offset.y) * 3f)
                        _listDragging = true;
                    else if (_pressed != null && _game.Village.IsUnlocked(_pressed))
                    {
                        _dragFromBar = true;
                        _edgeArmed = false;
                        StartPlacing(_pressed);
                    }
                }
                // A list scroll turns into a placement drag once the finger leaves the UI, and the
                // list goes back to where it was at the press.
                if (_listDragging && _pressed != null && !UiBlocker.Contains(finger) && _game.Village.IsUnlocked(_pressed))
                {
                    _listDragging = false;
                    _listScroll = _listScrollAtPress;
                    _dragFromBar = true;
                    _edgeArmed = false;
                    StartPlacing(_pressed);
                }

                if (_listDragging)
                {
                    // Dividing by Scale turns screen pixels into GUI units. Dragging left moves
                    // the list forward.
                    _listScroll = Mathf.Clamp(_listScrollAtPress - offset.x / UiBlocker.Scale, 0f, _listMaxScroll);
                    return;
                }
                else if (_dragFromBar)
                {
                    EdgePan(finger);
                    GridPos tile = default(GridPos), origin = default(GridPos);
                    if (IsTouch()) _hasGhost = !UiBlocker.Contains(finger) && TryFingerOrigin(finger, out origin);
                    else
                    {
                        _hasGhost = !UiBlocker.Contains(finger) && TryScreenToTile(finger, out tile);
                        // On the mouse the footprint is centred on the cursor tile with integer
                        // halving; a width of 3 shifts the origin by 1.
                        origin = tile.Offset(-GhostWidth / 2, -GhostHeight / 2);
                    }
                    if (_hasGhost) _ghostOrigin = SnapToSite(origin);
                }
                IsDraggingGhost = _dragFromBar;
                return;
            }

            // Releasing a bar drag with no ghost on the map cancels the choice. A press that never
            // became a drag toggles the building's info card.
            if (_dragFromBar)
            {
                if (!_hasGhost) _selected = null;
            }
            else if (!_listDragging && _pressed != null) ShowInfo(_pressed);

            _pressed = null;
            _listPressed = false;
            _listDragging = false;
            _dragFromBar = false;
            IsDraggingGhost = false;
            // A released press on the bar is not a tap on the map.
            _draggedThisGesture = true;
        }

        private void StartPlacing(BuildingDef def)
        {
            FoldBuildBar();
            // Path definitions open the path tool instead of a ghost.
            if (def.PathKind != PathKind.None)
            {
                StartPathTool(def.PathKind);
                return;
            }
            // Choosing a building ends clearing and the path tool, and closes any inspection or
            // info card.
            _demolishing = false;
            if (_pathTool != PathTool.None) SetPathTool(PathTool.None);
            _selected = def;
            _facing = Facing.South;
            _inspected = null;
            _info = null;
            _hasGhost = false;
            Popups.Open(this);
        }

        private void ShowInfo(BuildingDef def)
        {
            // A locked definition clears the card instead of showing it. Calling again with the
            // shown definition toggles the card off.
            if (def != null && !_game.Village.IsUnlocked(def)) { _info = null; return; }
            _info = _info == def ? null : def;
            if (_info == null) return;
            Popups.Open(this);
            _inspected = null;
            _selected = null;
            _hasGhost = false;
        }

        private bool IsOnGhost(GridPos tile)
        {
            // The test includes a one-tile margin around the footprint. With the origin at x = 10
            // and width 2, x from 9 to 12 counts as on the ghost.
            return tile.X >= _ghostOrigin.X - 1 && tile.X <= _ghostOrigin.X + GhostWidth
            && tile.Y >= _ghostOrigin.Y - 1 && tile.Y <= _ghostOrigin.Y + GhostHeight;
        }

        private void ConfirmClear()
        {
            ClearSummary summary = _clearer.Apply();
            string words = GameTexts.ClearSummary(summary);
            _demolishNote = words != null ? "Rasé : " + words + "." : "Il n'y avait rien à raser.";

            // Each building that could not be razed adds its own line to the note.
            for (int i = 0; i < summary.Refused.Count; i++)
                _demolishNote += "\n" + GameTexts.Name(summary.Refused[i].Def.Id) + " reste : aucun stockage n'a la place pour son contenu.";
        }
    }
}

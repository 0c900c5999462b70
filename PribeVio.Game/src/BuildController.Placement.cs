/*
 * Turns the player's taps and build-bar choices into one of four exclusive modes (placing a ghost,
 * drawing a path, demolishing, or inspecting a building), and draws the matching panel in IMGUI.
 * Entering any mode clears the fields of the others, so _selected, _pathTool, _demolishing and
 * _inspected never drive two panels at once. Placement runs Select, then PlaceGhostNear for a
 * first spot, then OnTileTapped to move the ghost (snapped to a reserved site), then UpdateGhost
 * to reface, rebuild and recolour it against CanPlace, and finally Confirm to hand the spot to the
 * village's TryPlace. OnGUI picks a single panel by a fixed priority.
 */
using System;
using System.Collections.Generic;
using PribeVio.Simulation;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;

namespace PribeVio.Game
{
    /// <summary>
    ///     The player's building interface, drawn in immediate mode GUI : the build bar, the ghost of a
    ///     building being placed on the tile grid, and the sheets opened by a tap on a building or a tile.
    /// </summary>
    public sealed partial class BuildController : MonoBehaviour
    {
        /// <summary>
        /// Maps a demolish outcome to the line shown to the player. Only the Ok case reads target,
        /// so the other results need no building, and any result not listed falls to the "no longer
        /// exists" text.
        /// </summary>
        private static string DemolishMessage(DemolishResult result, Building target)
        {
            switch (result)
            {
            case DemolishResult.Ok:    return string.Format("Rasé : {0}. Son contenu est parti dans les stockages proches.", GameTexts.Name(target.Def.Id));
            case DemolishResult.NotEnoughStorage:  return "Aucun stockage de ces ressources n'a assez de place pour reprendre son contenu : construis d'abord un entrepôt.";
            case DemolishResult.StarterCrate:return "Une caisse de départ disparaît d'elle-même une fois vide.";
            case DemolishResult.VillageCenter: return "Le centre du village et son Arbre de vie ne se rasent pas.";
            default:                     return "Ce bâtiment n'existe plus.";
            }
        }

        /// <summary>
        /// Entering demolish mode first drops the path tool, the placement ghost and the inspected
        /// sheet. SetPathTool runs before the flag is set because SetPathTool itself clears
        /// _demolishing. The note and the clearer are reset on both entering and leaving.
        /// </summary>
        private void SetDemolishing(bool on)
        {
            if (on)
            {
                if (_pathTool != PathTool.None) { SetPathTool(PathTool.None); }
                _selected  = null;
                _hasGhost  = false;
                _inspected = null;
            }

            _demolishing  = on;
            _demolishNote = null;
            _clearer.Begin();
        }

        /// <summary>
        /// _pathTool is forced to None first because SetPathTool toggles. Without that line,
        /// starting a path while already drawing would switch the tool off instead of keeping Draw.
        /// </summary>
        private void StartPathTool(PathKind kind)
        {
            _pathDrawer.Kind = kind;
            _pathTool        = PathTool.None;
            SetPathTool(PathTool.Draw);
            Popups.Open(this);
            FoldBuildBar();
            FocusFestivalRing();
            _keptCornerValid = false;
        }

        /// <summary>
        /// Choosing the active tool again turns it off: Draw while Draw gives None. Any choice
        /// clears demolish, placement and inspection, and the drawer only restarts when a tool
        /// remains active.
        /// </summary>
        private void SetPathTool(PathTool tool)
        {
            _demolishing = false;
            _pathTool    = _pathTool == tool ? PathTool.None : tool;
            _selected    = null;
            _hasGhost   = false;
            _inspected  = null;
            if (_pathTool != PathTool.None) { _pathDrawer.Begin(); }
        }

        /// <summary>The building the player tapped — ignored while placing, drawing a path or demolishing.</summary>
        public void Inspect(Building building)
        {
            // Taps on buildings are ignored while another mode owns the screen, so a building
            // under the ghost or a path never opens its sheet.
            if (building == null || _selected != null || _pathTool != PathTool.None || _demolishing) { return; }

            Popups.Open(this);
            _inspected = building;
            _crossShownFor = null;
            _confirmRaze = null;
            _inspectNote = null;
            _mimoSheet?.Close();
        }

        private void OnTileTapped(GridPos tile)
        {
            // While placing, a tap centres the ghost on the tapped tile. For a 3×2 footprint
            // tapped at (10,10), the integer halves are 1 and 1, so the origin is (9,9) before
            // SnapToSite. The early return keeps the tap from also inspecting.
            if (_selected != null) { _ghostOrigin = SnapToSite(tile.Offset(-GhostWidth / 2, -GhostHeight / 2)); _hasGhost = true; return; }

            // A building opens its sheet; otherwise a resource node under the tap shows its label.
            bool found = _game.Village.TryGetBuilding(_game.Village.Map.GetBuildingId(tile), out Building building);
            // The popup only opens for a building. A resource node is looked for only when no
            // building stands on the tile.
            if (found) { Popups.Open(this); }
            ResourceNode node = found ? null : NodeAt(tile);
            if (node != null) { StorageLabels.ShowNode(node); }
            else { StorageLabels.HideNode(); }
            // A tap on empty ground clears the inspected building and every per-sheet state below.
            _inspected     = found ? building : null;
            _crossShownFor = null;
            _confirmRaze   = null;
            _inspectNote     = null;
            _mimoSheet?.Close();
        }

        /// <summary>The resource node under a tap, or a mobile one on a neighbouring tile.</summary>
        private ResourceNode NodeAt(GridPos tile)
        {
            // The tapped tile wins if it holds any node that is not removed, whatever its kind.
            WorldMap map = _game.Village.Map;
            ResourceNode node = map.InBounds(tile) ? map.GetNode(tile) : null;
            if (node != null && !node.IsRemoved)
            {
                return node;
            }

            // Otherwise the 3×3 block around the tap is scanned row by row from the lower-left
            // corner, and the first mobile node found wins. Tiles outside the map are skipped.
            for (int dy = -1; dy <= 1; dy++)
            {
                for (int dx = -1; dx <= 1; dx++)
                {
                    GridPos near = tile.Offset(dx, dy);
                    ResourceNode nearby = map.InBounds(near) ? map.GetNode(near) : null;
                    if (nearby != null && !nearby.IsRemoved && nearby.Def.IsMobile) { return nearby; }
                }
            }

            return null;
        }

        // the footprint of the selected building for its current facing
        private int GhostWidth  { get { Village.Footprint(_selected, _facing, out int width, out _); return width; } }
        /// <summary>
        /// Both values follow _facing, so they must be read before _facing changes if the old
        /// footprint is wanted.
        /// </summary>
        private int GhostHeight { get { Village.Footprint(_selected, _facing, out _, out int height); return height; } }

        /// <summary>
        ///     Turns the ghost one quarter turn about its own middle, not about its corner origin.
        /// </summary>
        private void Rotate()
        {
            // turning by hand : leave the automatic facing
            float centerX = _ghostOrigin.X + GhostWidth  * 0.5f;
            // The middle is taken with the old facing. GhostWidth and GhostHeight change once
            // _facing is updated below.
            float centerY = _ghostOrigin.Y + GhostHeight * 0.5f;
            // Masking with 3 wraps the fourth turn back to the first facing.
            _facing       = (Facing)(((int)_facing + 1) & 3);
            _facingByHand = true;
            // Example: a 3×1 ghost at (4,4) has its middle at (5.5,4.5). If the turn makes the
            // footprint 1×3, the new origin is (5,3), and the ghost turns in place instead of
            // swinging around its corner.
            _ghostOrigin  = new GridPos(Mathf.RoundToInt(centerX - GhostWidth * 0.5f), Mathf.RoundToInt(centerY - GhostHeight * 0.5f));
        }

        /// <summary>Faces the ghost the way the village finds best for its spot.</summary>
        private void FaceTowardCenter()
        {
            if (_selected == null) { return; }

            // The origin is recorded with the facing so that UpdateGhost only asks the village
            // again once the ghost has moved.
            _facing = _game.Village.BestFacing(_selected.Id, _ghostOrigin);
            _autoFacedOrigin = _ghostOrigin;
        }

        private void UpdateGhost()
        {
            // The ghost box and the model are only toggled when their state differs, to avoid
            // redundant SetActive calls.
            bool shown = _selected != null && _hasGhost;
            if (_ghost.gameObject.activeSelf != shown) { _ghost.gameObject.SetActive(shown); }
            if (_ghostModel != null && _ghostModel.activeSelf != shown) { _ghostModel.SetActive(shown); }
            if (!shown) { return; }

            // the ghost moved : face it again
            if (!_facingByHand && _ghostOrigin != _autoFacedOrigin) { FaceTowardCenter(); }

            // another building or another facing : the model follows
            if (_ghostModelId != _selected.Id || _ghostModelFacing != _facing) { CreateGhostModel(); }

            // Validity is checked against the village's own rule, and only the Ok result counts as
            // valid; any other result paints the ghost invalid.
            bool ok = _game.Village.CanPlace(_selected.Id, _ghostOrigin, _facing, out _) == PlacementResult.Ok;
            _ghostRenderer.sharedMaterial = ok ? _game.Theme.GhostValid : _game.Theme.GhostInvalid;

            Vector3 center = new Vector3(_ghostOrigin.X + GhostWidth * 0.5f, 0f,
                                         _ghostOrigin.Y + GhostHeight * 0.5f);
            if (_ghostModel == null)
            {
                // no model to stand on : the mass stands clear of the ground instead
                Vector3 raised = center + new Vector3(0f, 0.3f, 0f);
                _ghost.SetPositionAndRotation(WorldSpace.Bend(raised), WorldSpace.Tilt(raised));
                _ghost.localScale = new Vector3(GhostWidth, 0.6f, GhostHeight);
                return;
            }

            // With a model, the box shrinks to a 0.06 slab lifted by half its height, marking the
            // footprint under the model.
            Vector3 lifted = center + new Vector3(0f, 0.03f, 0f);
            _ghost.SetPositionAndRotation(WorldSpace.Bend(lifted), WorldSpace.Tilt(lifted));
            _ghost.localScale = new Vector3(GhostWidth, 0.06f, GhostHeight);

            // le modèle est posé, pas estampé : il prend la pente sous ses pieds
            _ghostModel.transform.SetPositionAndRotation(WorldSpace.Bend(center + new Vector3(0f, 0.06f, 0f)), WorldSpace.Tilt(center));
            // Repainting rewrites every material slot, so it only happens when validity flips.
            if (ok != _ghostModelValid) { PaintGhostModel(ok); }
        }

        private void CreateGhostModel()
        {
            // Changing the building or the facing replaces the old preview instead of keeping two.
            if (_ghostModel != null) { Destroy(_ghostModel); }

            // Id and facing are stored before creation, so a building without a preview is not
            // retried on every update; UpdateGhost compares against these values.
            _ghostModelId     = _selected.Id;
            _ghostModelFacing = _facing;
            _ghostModel       = BuildingView.CreatePreview(_game.Theme, _selected, _facing);
            if (_ghostModel == null) { return; }   // s'affichera alors comme la place elle-même

            // Keeps the world position while parenting, so the placement code later sets world
            // coordinates directly.
            _ghostModel.transform.SetParent(transform, true);

            // The preview loses its colliders, so it takes no part in physics queries, and its
            // animators are stopped so it stays still.
            foreach (Collider collider in _ghostModel.GetComponentsInChildren<Collider>())
            {
                Destroy(collider);
            }

            foreach (Animator animator in _ghostModel.GetComponentsInChildren<Animator>())
            {
                animator.enabled = false;
            }

            _ghostModelRenderers = _ghostModel.GetComponentsInChildren<Renderer>();
            foreach (Renderer renderer in _ghostModelRenderers)
            {
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            // The white and rose materials are created once, on the first preview, and reused by
            // every later ghost model.
            if (_ghostWhite == null)
            {
                _ghostWhite = Tinted(_game.Theme.House, new Color(0.97f, 0.97f, 0.97f, 1f));
                _ghostRose  = Tinted(_game.Theme.House, new Color(1f, 0.62f, 0.62f, 1f));
            }

            // A new model starts white and records valid. UpdateGhost then repaints it rose if the
            // spot is invalid.
            PaintGhostModel(true);
        }

        private void PaintGhostModel(bool valid)
        {
            _ghostModelValid = valid;
            Material material = valid ? _ghostWhite : _ghostRose;
            foreach (Renderer renderer in _ghostModelRenderers)
            {
                // sharedMaterials hands back a copied array, so the edited array must be assigned
                // back for the slots to change.
                Material[] slots = renderer.sharedMaterials;
                for (int i = 0; i < slots.Length; i++) { slots[i] = material; }
                renderer.sharedMaterials = slots;
            }
        }

        private static Material Tinted(Material source, Color color)
        {
            // Works on a copy, so the theme's house material is left untouched. Base textures are
            // cleared so that the tint colour alone shows.
            Material material = new Material(source);
            if (material.HasProperty("_BaseMap")) { material.SetTexture("_BaseMap", null); }
            if (material.HasProperty("_MainTex")) { material.SetTexture("_MainTex", null); }
            // Both render-pipeline property names are tried, and whichever the shader has takes
            // the colour.
            if (material.HasProperty("_BaseColor")) { material.SetColor("_BaseColor", color); }
            if (material.HasProperty("_Color"))     { material.SetColor("_Color", color); }
            return material;
        }

        private void Select(BuildingDef def)
        {
            // A locked building is refused, unless it is the current selection, so the player can
            // still deselect it.
            if (def != null && def != _selected && !_game.Village.IsUnlocked(def)) { return; }

            // a way is sketched, not stood up : its sheet has nothing to show
            if (def != null && def.PathKind != PathKind.None) { _info = null; StartPathTool(def.PathKind); return; }

            _demolishing = false;
            if (_pathTool != PathTool.None) { SetPathTool(PathTool.None); }
            // Choosing the selected building again deselects it. A fresh choice always starts
            // facing South with automatic facing on.
            _selected = _selected == def ? null : def;
            _facing       = Facing.South;
            _facingByHand = false;
            _inspected    = null;
            _hasGhost    = false;
            if (_selected != null)
            {
                Popups.Open(this);
                FoldBuildBar();
                PlaceGhostNear(ScreenCenterTile());
            }
        }

        /// <summary>First valid spot around an aimed tile, so the ghost starts somewhere buildable when it can.</summary>
        private void PlaceGhostNear(GridPos tile)
        {
            // A building with a reserved site starts in that site. During the tutorial the search
            // starts from the village centre's entry tile rather than from the aimed tile.
            if (_selected.ReservedSite.HasValue)
            {
                Village village = _game.Village;
                GridPos from = village.Tutorial.IsActive && village.Center != null ? village.Center.EntryTile : tile;
                if (village.TryFindReservedSite(_selected.Id, from, out GridPos origin, out Facing facing))
                {
                    _facing = facing;
                }
                else
                {
                    ReservedSite site = village.NearestFreeSite(_selected.ReservedSite.Value, from);
                    // With no free site either, the ghost is centred on the aimed tile, using the
                    // footprint of the current facing.
                    origin = site != null ? site.Origin : tile.Offset(-GhostWidth / 2, -GhostHeight / 2);
                    _facing = village.BestFacing(_selected.Id, origin);
                }

                _ghostOrigin = origin;
                // Marking this origin as already faced stops UpdateGhost from overriding the
                // facing the site search chose.
                _autoFacedOrigin = origin;
                _hasGhost = true;
                _game.CameraRig?.LookAt(WorldSpace.FlatTileCenter(origin, 0f));
                return;
            }

            // Other buildings take the first spot the village finds around the aimed tile. If none
            // is found, they fall back to centring on it, which may be invalid and show rose.
            if (_game.Village.TryFindPlacement(_selected.Id, tile, 10, out GridPos foundOrigin))
            {
                _ghostOrigin = foundOrigin;
            }
            else
            {
                _ghostOrigin = tile.Offset(-GhostWidth / 2, -GhostHeight / 2);
            }

            FaceTowardCenter();

            _hasGhost = true;
        }

        /// <summary>Keeps the footprint inside a nearby site the village reserved for this building.</summary>
        private GridPos SnapToSite(GridPos origin)
        {
            // Snapping only concerns buildings with a reserved site. Everything else keeps the
            // origin it was given.
            if (_selected == null || !_selected.ReservedSite.HasValue) { return origin; }

            Village village = _game.Village;
            GridPos center = new GridPos(origin.X + GhostWidth / 2, origin.Y + GhostHeight / 2);
            ReservedSite site = village.NearestFreeSite(_selected.ReservedSite.Value, center);
            // The nearest free site is measured from the footprint's middle. A site farther than
            // SiteSnapDistance on either axis leaves the ghost free.
            if (site == null || site.Center.ChebyshevDistance(center) > SiteSnapDistance) { return origin; }

            // Clamps the footprint inside the site's square. With a site at (20,20) of size 4 and
            // a 2×2 ghost at (23,19), x is clamped to 20..22 giving 22, and y gives 20.
            int x = Mathf.Clamp(origin.X, site.Origin.X, site.Origin.X + site.Size - GhostWidth);
            int y = Mathf.Clamp(origin.Y, site.Origin.Y, site.Origin.Y + site.Size - GhostHeight);
            return new GridPos(x, y);
        }

        /// <summary>Where the player is looking at, so a construction starts where they watch.</summary>
        private GridPos ScreenCenterTile()
        {
            if (TryScreenToTile(new Vector2(Screen.width * 0.5f, Screen.height * 0.5f), out GridPos tile)) { return tile; }
            // When the centre ray misses the ground or leaves the map, placement starts at the
            // village centre's entry tile.
            return _game.Village.Center.EntryTile;
        }

        private void Confirm()
        {
            if (_selected == null || !_hasGhost) { return; }
            // The definition is kept because _selected is cleared on success but the tutorial
            // check still needs it.
            BuildingDef done = _selected;
            // On any failure nothing changes, and the ghost stays for the player to move.
            if (_game.Village.TryPlace(_selected.Id, _ghostOrigin, _facing, out _) == PlacementResult.Ok)
            {
                _selected = null;
                _hasGhost = false;

                // While the tutorial still asks for this building, pick it again.
                if (TutorialWantsMore(done)) { Select(done); }
                else { FoldBuildBar(); }   // placed : the bar shrinks until the next construction
            }
        }

        /// <summary>True while the tutorial step still asks for more of this building and it is unlocked.</summary>
        private bool TutorialWantsMore(BuildingDef def)
        {
            Tutorial tutorial = _game.Village.Tutorial;
            // Only the building named by the current tutorial step is reselected.
            if (!tutorial.IsActive || Tutorial.BuildingOf(tutorial.CurrentStep) != def.Id) { return false; }

            int placed = 0;
            IReadOnlyList<Building> all = _game.Village.Buildings;
            // Counts every placed building of this id, including the one just placed, against the
            // step's required number.
            for (int i = 0; i < all.Count; i++) { if (all[i].Def.Id == def.Id) { placed++; } }

            return placed < tutorial.ToPlace(tutorial.CurrentStep) && _game.Village.IsUnlocked(def);
        }

        /// <summary>True when the screen position is over a building that is not ground.</summary>
        private bool IsOnBuilding(Vector2 screenPosition)
        {
            if (!TryScreenToTile(screenPosition, out GridPos tile)) { return false; }

            Village village = _game.Village;
            // Buildings flagged as ground do not count as standing under the pointer.
            return village.TryGetBuilding(village.Map.GetBuildingId(tile), out Building building)
                && !building.Def.IsGround;
        }

        private bool TryGetTap(out Vector2 screenPosition)
        {
            screenPosition = Vector2.zero;

            // Any active touch decides the result, so the mouse is not read on that frame.
            ReadOnlyArray<Touch> touches = Touch.activeTouches;

            if (touches.Count > 0)
            {
                // Two or more fingers never make a tap.
                if (touches.Count != 1) { return false; }

                Touch touch = touches[0];
                // A tap must have ended, must not have started over the UI, and must not have
                // begun before this scene started.
                if (!touch.ended || UiBlocker.Contains(touch.startScreenPosition) || touch.startTime < _sceneStart) { return false; }

                // Quick means released within TapMaxDuration. Stayed means it moved no farther
                // than TapMaxDistance from where it began.
                bool isQuick = Time.realtimeSinceStartupAsDouble - touch.startTime <= TapMaxDuration;
                bool hasStayed = Vector2.Distance(touch.startScreenPosition, touch.screenPosition) <= TapMaxDistance;
                screenPosition = touch.screenPosition;
                return isQuick && hasStayed;
            }

            Mouse mouse = Mouse.current;
            if (mouse == null) { return false; }

            // A press over the UI is recorded but disarmed, so its release is not a tap either.
            if (mouse.leftButton.wasPressedThisFrame)
            {
                _mousePressPosition = mouse.position.ReadValue();
                _mousePressTime = Time.unscaledTime;
                _mousePressed = !UiBlocker.Contains(_mousePressPosition);
            }

            if (!mouse.leftButton.wasReleasedThisFrame || !_mousePressed) { return false; }

            // The press is consumed, so one release yields at most one tap.
            _mousePressed = false;
            screenPosition = mouse.position.ReadValue();
            // Unscaled time keeps the tap duration independent of the game's time scale.
            return Time.unscaledTime - _mousePressTime <= TapMaxDuration && Vector2.Distance(_mousePressPosition, screenPosition) <= TapMaxDistance;
        }

        private bool TryScreenToTile(Vector2 screenPosition, out GridPos tile)
        {
            tile = default;
            // The ray is unbent back onto the flat grid before conversion. A miss leaves tile at
            // its default value.
            if (!WorldSpace.TryUnbend(_camera.ScreenPointToRay(screenPosition), out Vector3 hit)) { return false; }

            // One tile spans one world unit, so flooring the hit's x and z gives the tile.
            tile = new GridPos(Mathf.FloorToInt(hit.x), Mathf.FloorToInt(hit.z));
            // tile stays set even when it lies outside the map and false is returned.
            return _game.Village.Map.InBounds(tile);
        }

        private void OnGUI()
        {
            if (_game.IsFullScreenOpen) { return; }

            // Drawn above the other GUI.
            GUI.depth = -20;
            // Same design scale on every screen : everything below keeps its numbers.
            GUI.matrix = UiBlocker.Matrix;

            // GUI.skin can only be read inside OnGUI, so the styles are built here on the first
            // pass and reused afterwards.
            if (_button == null)
            {
                _button = new GUIStyle(GUI.skin.button) { fontSize = 14, wordWrap = true, richText = true };
                _selectedButton = new GUIStyle(_button) { fontStyle = FontStyle.Bold };
                _selectedButton.normal.textColor = new Color(0.55f, 1f, 0.6f);
                _label = new GUIStyle(GUI.skin.label) { fontSize = 15, richText = true, wordWrap = true };
                _itemName = Plain(11, FontStyle.Bold, Cream);
                _itemName.wordWrap = true;
                _itemName.alignment = TextAnchor.UpperCenter;
                _itemResearch = Plain(10, FontStyle.Bold, Gold);
                _itemResearch.wordWrap = true;
                _tabStyle = Plain(14, FontStyle.Bold, Cream);
                _tabChosen = Plain(14, FontStyle.Bold, Gold);
                _subTabStyle = Plain(12, FontStyle.Normal, new Color(Cream.r, Cream.g, Cream.b, 0.85f));
                _subTabChosen = Plain(12, FontStyle.Bold, Gold);
                _chevronStyle = Plain(26, FontStyle.Bold, Cream);
                _chevronStyle.alignment = TextAnchor.MiddleCenter;
                _toolStyle = Plain(13, FontStyle.Bold, Cream);
                _toolStyle.wordWrap = true;
                _toolChosen = Plain(13, FontStyle.Bold, Gold);
                _toolChosen.wordWrap = true;
                // A selected building lights its thumbnail in a warm pan.
                const int border = 20;
                _itemLit = new GUIStyle { border = new RectOffset(border, border, border, border) };
                _itemLit.normal.background = UiTextures.RoundedRect(new Color(1f, 0.8f, 0.35f, 0.22f),
                                                                    new Color(1f, 0.85f, 0.45f, 0.6f));
            }

            float width = UiBlocker.Width;
            float height = UiBlocker.Height;
            DrawBuildBar(width, height);

            // Panels sit on this line above the reserved bottom strip.
            float bottom = height - ReservedHeight - 8f;

            // Only one panel is drawn, and the order below is its priority.
            if (_demolishing)
            {
                DrawDemolishPanel(width, bottom);
            }
            else if (_pathTool != PathTool.None)
            {
                DrawPathPanel(width, bottom);
            }
            else if (_selected != null)
            {
                DrawPlacementPanel(width, bottom);
            }
            else if (_plotFarm != null && !_plotFarm.IsDemolished)
            {
                CreateSheetStyles();
                DrawPlotPanel(width, bottom);
            }
            else if (_inspected != null && !_inspected.IsDemolished)
            {
                // A click can close the sheet inside the GUI pass : the Layout and Repaint
                // events then disagree and GUILayout throws. The close is delayed one frame instead.
                _drawingInspect = true;
                try { DrawInspectPanel(width, bottom); }
                finally { _drawingInspect = false; }
                // The deferred close and the Mimo sheet are handled only after the inspect panel
                // has finished drawing both GUI events.
                if (_closeAfterInspect) { _closeAfterInspect = false; OnPopupOpened(null); }
                if (_mimoToOpen != null) { Mimo mimo = _mimoToOpen; _mimoToOpen = null; OpenMimoSheet(mimo); }
            }
            else if (_info != null && _game.Village.IsUnlocked(_info))
            {
                DrawInfoPanel(width, bottom);
            }
        }

        /// <summary>The sheet of a building : icon, size, cost, use and research, scrolled by drags when it is too tall.</summary>
        private void DrawInfoPanel(float width, float bottom)
        {
            // Before the sheet is first measured, its height is estimated from a fixed base plus
            // the wrapped text heights.
            CreateSheetStyles();
            BuildingDef def = _info;
            Village village = _game.Village;

            _infoLines.Clear();
            DescribeUse(def, _infoLines);

            string description = GameTexts.Description(def.Id);
            float textWidth = 306f;

            float natural = 190f;   // title, then margins around the sheet
            if (description != null)
            {
                natural += _sheetText.CalcHeight(new GUIContent(description), textWidth) + 4f;
            }
            for (int i = 0; i < _infoLines.Count; i++)
            {
                natural += _sheetSmall.CalcHeight(new GUIContent(_infoLines[i]), textWidth) + 2f;
            }

            bool unlocked = village.IsUnlocked(def);
            if (!unlocked) { natural += 24f; }   // the research line
            // Once a repaint has measured this definition, the real height replaces the estimate,
            // padded by the 16 of the content insets and FingerOffset.
            if (_infoMeasuredFor == def) { natural = _infoMeasured + 16f + FingerOffset; }

            // capped above the build bar
            float cap = bottom - ItemWidth;
            // A half-pixel tolerance keeps rounding from adding a scrollbar to a sheet that fits.
            bool scrolls = natural > cap + 0.5f;
            float panelHeight = Mathf.Min(natural, cap);

            // The sheet is 330 wide, anchored 10 from the right edge and grown upward from bottom.
            Rect panel = new Rect(width - 330f - 10f, bottom - panelHeight, 330f, panelHeight);
            // Registering the rect lets UiBlocker reject taps that land on the sheet.
            UiBlocker.Register(panel);

            FillRect(new Rect(panel.x - 2f, panel.y - 2f, panel.width + 4f, panel.height + 4f), SandEdge);
            FillRect(panel, Sand);

            Rect content = new Rect(panel.x + DragStartDistance, panel.y + 8f, textWidth, panel.height - 16f);
            // The cross goes first, so its own GUI pass wins the tap
            Rect cross = new Rect(panel.xMax - FingerOffset - (scrolls ? 22f : 0f), panel.y + 6f, 32f, 32f);
            bool crossTapped = Popups.CloseButtonFirst(cross);

            GUILayout.BeginArea(content);

            // A scroll only when the cap hides part of the sheet : a sheet that fits shows no bar at all.
            if (scrolls)
            {
                // Drags on the content scroll it before the scroll view reads the position.
                _infoScroll = _infoDrag.Apply(new Rect(0f, 0f, content.width, content.height - FingerOffset), _infoScroll);
                _infoScroll = GUILayout.BeginScrollView(_infoScroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar, GUILayout.Height(content.height - FingerOffset));
            }

            GUILayout.BeginHorizontal();
            Texture2D icon = _icons.Get(def.Id);
            if (icon != null)
            {
                GUILayout.Label(icon, GUILayout.Width(FingerOffset), GUILayout.Height(FingerOffset));
            }

            GUILayout.BeginVertical();
            GUILayout.Label(GameTexts.Name(def.Id), _sheetTitle);
            GUILayout.Label(def.StockCellCount > 0 ? string.Format("{0} × {1} cases, dont {2} de stock", def.Width, def.Height, def.StockCellCount) : string.Format("{0} × {1} cases", def.Width, def.Height), _sheetSmall);
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();

            if (description != null) { GUILayout.Label(description, _sheetText); }

            GUILayout.Label(village.IsFreeToBuild(def) ? "<b>Coût</b>  offert (le premier ; ensuite " + GameTexts.Cost(def, village) + ")" : "<b>Coût</b>  " + GameTexts.Cost(def, village), _sheetText);
            GUILayout.Label("Chantier : " + Hours(def.ConstructionMinutes) + " de travail des bâtisseurs.", _sheetSmall);
            for (int i = 0; i < _infoLines.Count; i++)
            {
                GUILayout.Label(_infoLines[i], _sheetSmall);
            }

            if (!unlocked)
            {
                string path = GameTexts.ToResearch(village, def);
                if (path == null)
                {
                    GUILayout.Label("<color=#c0392b><b>Après les premiers pas</b></color>", _sheetText);
                }
                else if (GUILayout.Button("<color=#c0392b><b>" + path + "</b></color>  <size=12>(voir l'arbre)</size>", _sheetText))
                {
                    _game.Research.Open(def.UnlockResearch);
                }
            }

            GUILayout.Label("Fais glisser sa vignette sur le terrain pour le poser où tu veux.", _sheetSmall);

            // the sheet's real height, for the cap above
            Rect measured = GUILayoutUtility.GetRect(1f, 1f);
            if (Event.current.type == EventType.Repaint) { _infoMeasured = measured.yMax; _infoMeasuredFor = def; }

            if (scrolls) { GUILayout.EndScrollView(); }

            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            // Construire is drawn but disabled while the building is locked; enabled is reset
            // right after so later controls are not greyed.
            GUI.enabled = unlocked;
            if (GUILayout.Button("Construire", _sheetButton, GUILayout.Height(TabHeight)))
            {
                StartPlacing(def);
                // The ghost starts around the screen centre, just as it does after a build-bar
                // choice.
                PlaceGhostNear(ScreenCenterTile());
            }

            GUI.enabled = true;
            if (unlocked && def.Id == _guideId && Event.current.type == EventType.Repaint)
            {
                DrawGuide(GUILayoutUtility.GetLastRect());   // the tour stops on the button
            }

            GUILayout.EndHorizontal();

            GUILayout.EndArea();
            // Drawing the cross after the area puts it above the sheet visually, while its tap was
            // already read first.
            Popups.DrawCloseOnTop(cross);

            // _info is cleared only after the area is closed, so this pass ends with the same
            // controls it laid out.
            if (crossTapped) { _info = null; }
        }
    }
}

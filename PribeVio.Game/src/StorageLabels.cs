/*
 * Draws screen-space labels over each non-ground building of the village during OnGUI Repaint
 * events: missing-material text or a progress bar for sites, stock totals or per-type cells,
 * worker slots with hat icons, a pause badge, a pulsing alert and an upgrade arrow. Stock text
 * boxes and slot groups record a padded GUI rectangle with their building in _hitRects. Update
 * reads that list from the last painted frame, and a short tap or click whose press and release
 * both land in one rectangle asks the BuildController to inspect that building. Demolition bars
 * come from world positions that BuildingView publishes, and a static node label set by ShowNode
 * fades out after a few seconds. Labels under the top bar or a UI panel are skipped, and far from
 * the camera most labels stay only on the inspected building unless the all-labels setting is on.
 */
using System;
using System.Collections.Generic;
using PribeVio.Simulation;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.World;
using UnityEngine;

namespace PribeVio.Game
{
    // Étiquettes au-dessus des bâtiments : stock, chantier, cases de travail,
    // pause et alertes. Un tap ou un clic sur l'une d'elles inspecte le
    // bâtiment correspondant.
    public sealed class StorageLabels : MonoBehaviour
    {
        /// <summary>
        /// Tint for the total of a full storage that is not a starter crate, and for a per-type
        /// count that has reached its per-type capacity.
        /// </summary>
        private static readonly Color FullColor = new Color(1f, 0.55f, 0.5f);
        // Barre de travaux (fond et remplissage).
        private static readonly Color BarBack = new Color(0.1f, 0.08f, 0.06f, 0.65f);
        /// <summary>
        /// BarFill colours construction progress; RazeFill colours the demolition countdown drawn
        /// by DrawRazing.
        /// </summary>
        private static readonly Color BarFill = new Color(1f, 0.8f, 0.35f, 1f);
        private static readonly Color RazeFill = new Color(0.95f, 0.5f, 0.4f, 1f);
        // Cases de travail
        private static readonly Color SlotBack = new Color(0.16f, 0.12f, 0.09f, 0.95f);
        /// <summary>
        /// TemporarySlot fills a slot held by a temporary worker; DrainingCell backs a type cell
        /// whose slot is draining.
        /// </summary>
        private static readonly Color TemporarySlot = new Color(1f, 0.82f, 0.18f, 0.97f);
        private static readonly Color DrainingCell = new Color(0.85f, 0.22f, 0.18f, 0.9f);
        private static readonly Color HatOutline = new Color(0.16f, 0.12f, 0.09f, 0.9f);
        private static readonly Color SlotEdge = new Color(0.85f, 0.68f, 0.35f, 1f);
        private static readonly Color PauseBack = new Color(0.78f, 0.52f, 0.2f, 0.95f);

        /// <summary>
        /// World heights above the footprint centre passed to WorldSpace.FootprintCenter; starter
        /// crates anchor their label lower.
        /// </summary>
        private const float LabelHeight = 1.4f;
        private const float CrateLabelHeight = 0.9f;
        /// <summary>
        /// A type cell is TypeSquare high, with the icon in a TypeSquare-wide column and the count
        /// in TypeCount; 24 + 30 gives the 54 px cell width used in DrawTypes.
        /// </summary>
        private const float TypeSquare = 24f;
        private const float TypeCount = 30f;
        private const float TypeGap = 4f;
        private const float BarWidth = 70f;
        private const float BarHeight = 8f;
        /// <summary>
        /// SlotSize + SlotGap = 25, the row and column pitch written out as 25f in DrawSlots and
        /// SlotsTop; PerRow is shared by slots and type cells.
        /// </summary>
        private const float SlotSize = 22f;
        private const float SlotGap = 3f;
        private const int PerRow = 3;

        private const float PauseSize = 28f;
        // Flèche d'élévation : 30 px.
        private const float UpgradeSize = 30f;
        // Icône d'alerte : 30 px.
        private const float AlertSize = 30f;

        /// <summary>
        /// Static, so the texture is built once on first use and shared by every instance.
        /// </summary>
        private static Texture2D _alert;

        // Étiquette de pickup : flotte au-dessus d'un nœud de ressource que le
        // joueur vient de toucher, puis disparaît d'elle-même. Pure présentation :
        // rien ici ne lit ni n'altère l'état du monde.
        private const float NodeLabelSeconds = 3f;
        /// <summary>
        /// The label fades out over the final 0.7 s of its 3 s life. The fields are static, so
        /// ShowNode and HideNode work without an instance reference.
        /// </summary>
        private const float NodeLabelFadeSeconds = 0.7f;
        private static ResourceNode _shownNode;
        private static float _shownAt;
        private GUIStyle _nodeStyle;

        // Au-delà de cette distance de caméra, seuls les bâtiments sélectionnés
        // gardent leurs étiquettes.
        private const float FarDistance = 34f;

        /// <summary>
        /// Rebuilt on each Repaint; Update tests taps against the rectangles of the last painted
        /// frame.
        /// </summary>
        private readonly List<(Rect, Building)> _hitRects = new List<(Rect, Building)>();
        /// <summary>
        /// Reused buffer of slot indices, cleared at the start of each DrawTypes call.
        /// </summary>
        private readonly List<int> _shownTypes = new List<int>();
        private GameBootstrap _game;
        private Camera _camera;
        private IconFactory _icons;
        private MimoView _evtador;
        private BuildingView _buildingView;
        private GUIStyle _style;
        private GUIStyle _mark;
        private GUIStyle _count;
        private BuildController _build;
        /// <summary>
        /// Press position and unscaled time, kept across frames until the release is seen in
        /// TryGetTap.
        /// </summary>
        private Vector2 _mouseDown;
        private float _mouseDownTime;

        // Bas de la barre du haut : une étiquette qui la chevauche est masquée.
        private const float TopBarBottom = 78f;

        /// <summary>
        /// Caches Camera.main and sibling components. Until this runs _camera is null, so OnGUI
        /// draws nothing. IconFactory, MimoView and BuildingView may be absent, and each use of
        /// them falls back on null.
        /// </summary>
        public void Initialize(GameBootstrap game)
        {
            _game = game;
            _camera = UnityEngine.Camera.main;
            _icons = GetComponent<IconFactory>();
            _evtador = GetComponent<MimoView>();
            _buildingView = GetComponent<BuildingView>();
        }

        private void Update()
        {
            // With no recorded label there is nothing to hit, so input is not even read.
            if (_hitRects.Count == 0 || !TryGetTap(out Vector2 start, out Vector2 end)) return;
            // A gesture that starts or ends over a panel belongs to that panel and must not also
            // inspect a building behind it.
            if (UiBlocker.ContainsPanel(start) || UiBlocker.ContainsPanel(end)) return;
            Vector2 guiStart = UiBlocker.ScreenToGui(start);
            Vector2 guiEnd = UiBlocker.ScreenToGui(end);
            for (int i = 0; i < _hitRects.Count; i++)
            {
                // Press and release must both fall in the same rectangle, so a drag from one label
                // to another does nothing. The first match in draw order wins.
                if (!_hitRects[i].Item1.Contains(guiStart) || !_hitRects[i].Item1.Contains(guiEnd)) continue;
                // Looked up lazily and cached; if no BuildController exists, the tap is ignored.
                if (_build == null) _build = FindAnyObjectByType<BuildController>();
                _build?.Inspect(_hitRects[i].Item2);
                return;
            }
        }

        /// <summary>
        /// A tap is a press and release at most 0.5 s and 24 px apart. Touch input takes
        /// precedence: when any touch is active, only a single touch ending this frame can count,
        /// and a multi-touch gives false. Example: mouse pressed at (100,100) and released at
        /// (110,115) after 0.3 s gives a distance of about 18 px, so it is a tap.
        /// </summary>
        private bool TryGetTap(out Vector2 start, out Vector2 end)
        {
            start = end = default;
            var touches = UnityEngine.InputSystem.EnhancedTouch.Touch.activeTouches;
            if (touches.Count > 0)
            {
                if (touches.Count != 1 || !touches[0].ended) return false;
                var touch = touches[0];
                start = touch.startScreenPosition;
                end = touch.screenPosition;
                // Uses the realtime clock because the touch start time is measured on that clock,
                // not on scaled game time.
                return Time.realtimeSinceStartupAsDouble - touch.startTime <= 0.5
                    && Vector2.Distance(start, end) <= 24f;
            }
            var mouse = UnityEngine.InputSystem.Mouse.current;
            if (mouse == null) return false;
            // The press is recorded even on frames that return false, so the later release frame
            // can compare against it.
            if (mouse.leftButton.wasPressedThisFrame)
            {
                _mouseDown = mouse.position.ReadValue();
                _mouseDownTime = Time.unscaledTime;
            }
            if (!mouse.leftButton.wasReleasedThisFrame) return false;
            start = _mouseDown;
            end = mouse.position.ReadValue();
            return Time.unscaledTime - _mouseDownTime <= 0.5f && Vector2.Distance(start, end) <= 24f;
        }

        // Les étiquettes sont des éléments d'affichage sur Camera.main : on ne cherche
        // jamais la caméra par type au moment de dessiner, on utilise la caméra
        // courante cachée à l'initialisation du jeu.
        private void OnGUI()
        {
            // Nothing is drawn before Initialize has cached a camera.
            if (_camera == null) return;

            // Dessin au seul Repaint.
            if (Event.current.type != EventType.Repaint) return;

            // Cleared only on Repaint, so layout and input events never empty the list that Update
            // depends on.
            _hitRects.Clear();
            // Styles are built inside OnGUI on first paint because GUI.skin is only available
            // there.
            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.box)
                {
                    fontSize = 13,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter
                };
                _style.normal.textColor = Color.white;
                _mark = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 16,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter
                };
                _mark.normal.textColor = Color.white;
                _count = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 13,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleLeft
                };
                _count.normal.textColor = Color.white;
            }

            // Shares the scaled GUI space of the other panels, so points from ScreenToGui line up
            // with UiBlocker's panel tests.
            GUI.matrix = UiBlocker.Matrix;

            bool allLabels = GameSettings.AllBuildingLabels;
            if (_build == null) _build = FindAnyObjectByType<BuildController>();
            Building inspected = _build != null ? _build.Inspected : null;
            // De loin, seuls le bâtiment inspecté (ou tous, si l'option est
            // active) gardent leurs étiquettes.
            CameraController rig = _game.CameraRig;
            // With the all-labels option on, distance never hides anything.
            bool far = !allLabels && rig != null && rig.Distance > FarDistance;
            IReadOnlyList<Building> buildings = _game.Village.Buildings;
            for (int i = 0; i < buildings.Count; i++)
            {
                Building building = buildings[i];
                if (building.Def.IsGround) continue;

                Vector3 topScreen = _camera.WorldToScreenPoint(WorldSpace.FootprintCenter(building, LabelHeight));
                // A building whose top point lands on a panel gets no labels at all; z > 0 limits
                // the test to points in front of the camera.
                if (topScreen.z > 0f && UiBlocker.ContainsPanel(topScreen)) continue;

                bool selected = allLabels || building == inspected;
                bool shown = selected || !far;
                if (shown && CanRiseNow(building))
                {
                    if (topScreen.z > 0f) DrawUpgradeArrow(UiBlocker.ScreenToGui(topScreen));
                }

                Storage storage = building.Storage;
                // Pause is reported only once construction is over.
                bool paused = !building.IsUnderConstruction && _game.Village.IsPausedByPlayer(building);
                // The housing alert ignores distance and selection, so a problem stays visible
                // when zoomed out.
                bool housingAlert = (building.IsOutOfRoom || NeedsWell(building) || IsLacking(building)) && !building.IsUnderConstruction;
                // Slots appear for every slotted building with all labels on. Otherwise the
                // building must be shown, not paused, and still have a free slot.
                bool workers = HasJobSlots(building) && (allLabels || (shown && !paused && HasFreeSlot(building)));
                bool progress = building.IsUnderConstruction && shown;
                bool fill = storage != null && !building.IsUnderConstruction && (allLabels || (shown && StockNeedsAttention(building)));
                // Skips the second projection when nothing would be drawn.
                if (!workers && !progress && !fill && !housingAlert && !paused) continue;

                // The stack is anchored at a separate height from the arrow, which uses
                // LabelHeight even for crates.
                float height = building.Def.IsStarterCrate ? CrateLabelHeight : LabelHeight;
                Vector3 screen = _camera.WorldToScreenPoint(WorldSpace.FootprintCenter(building, height));
                if (screen.z <= 0f) continue;

                Vector2 center = UiBlocker.ScreenToGui(screen);

                // stacked means the centre holds a stock element or a progress element, which
                // pushes the slots up.
                bool stacked = fill || progress;
                // The alert icon's bottom edge is 46 px below the centre, so it spans center.y +
                // 16 to center.y + 46.
                if (housingAlert) DrawOutOfRoom(new Vector2(center.x, center.y + 16 + AlertSize));

                // Les cases de travail remontent au-dessus de la pile.
                float aside = stacked ? center.y - 30f : center.y;
                if (workers) DrawSlots(building, new Vector2(center.x, aside));
                if (paused)
                {
                    // Au-dessus des cases de travail si le bâtiment en porte,
                    // sinon juste au-dessus de l'étiquette.
                    float top = workers
                        ? SlotsTop(building, aside) - 6f
                        : aside - 16f;
                    // Example: 4 slots with aside at 200 gives 2 rows, so SlotsTop returns 200 -
                    // 11 - 25 = 164 and the badge's bottom edge sits at 158.
                    DrawPaused(new Vector2(center.x, top));
                }
                if (stacked)
                {
                    // Typed storage shows type cells, a fully delivered site shows its work bar,
                    // and anything else gets a text box: missing materials, a crate total, or
                    // "total / capacity" such as 12.4 of 40 shown as "12 / 40".
                    if (storage != null && storage.IsTyped && !building.IsUnderConstruction)
                        DrawTypes(storage, center, allLabels);
                    else if (building.IsUnderConstruction && building.IsFullyDelivered)
                        DrawBar(center, building.WorkProgress, BarFill);
                    else
                    {
                        string text = building.IsUnderConstruction ? SiteText(building)
                            : building.Def.IsStarterCrate ? $"{storage.Total:0}" : $"{storage.Total:0} / {storage.Capacity:0}";
                        Vector2 size = _style.CalcSize(new GUIContent(text));
                        Rect rect = new Rect(center.x - size.x * 0.5f, center.y - size.y * 0.5f, size.x, size.y);
                        if (!Hidden(rect))
                        {
                            Color previous = GUI.contentColor;
                            // A site has no storage here and is always white.
                            GUI.contentColor = storage != null && storage.IsFull && !building.Def.IsStarterCrate ? FullColor : Color.white;
                            GUI.Box(rect, text, _style);
                            GUI.contentColor = previous;
                            // The tap target extends 8 px beyond the box on every side.
                            Rect hit = new Rect(rect.x - 8, rect.y - 8, rect.width + 16, rect.height + 16);
                            _hitRects.Add((hit, building));
                            // Registers the box with UiBlocker.
                            UiBlocker.RegisterWorldLabel(rect);
                        }
                    }
                }
            }
            // Demolition bars and the node label come after the building loop, so they paint over
            // building labels.
            DrawRazing();
            DrawNodeLabel();
        }

        // Masquée sous la barre du haut ou sous un panneau.
        private static bool Hidden(Rect rect) => rect.yMin < TopBarBottom || UiBlocker.OverlapsPanel(rect);

        /// <summary>
        /// Must follow the top-row position computed in DrawSlots. Example: 7 slots gives 3 rows,
        /// so the top row sits at centerY - 11 - 50.
        /// </summary>
        private static float SlotsTop(Building building, float centerY)
        {
            int rows = (building.Def.JobSlotsAt(building.Level) + PerRow - 1) / PerRow;
            return centerY - 11 - (rows - 1) * 25;
        }

        // Une élévation possible et assez de ressources : la flèche s'affiche.
        private bool CanRiseNow(Building building)
        {
            // Only upgradable housing buildings that are not being built or upgraded qualify; the
            // village then decides whether the upgrade is affordable now.
            if (building.Def.HousingCapacity <= 0 || !building.Def.IsUpgradable
                || building.IsUnderConstruction || building.IsUpgrading) return false;
            return _game.Village.CanUpgradeStorage(building) == StorageUpgradeResult.Ok;
        }

        // Flèche d'élévation qui rebondit doucement au-dessus du label du bâtiment.
        private static void DrawUpgradeArrow(Vector2 bottom)
        {
            // Vertical offset of ±3 px, a full cycle taking about 2.1 s.
            float bob = Mathf.Sin(Time.unscaledTime * 3f) * 3f;
            Rect rect = new Rect(bottom.x - UpgradeSize * 0.5f, bottom.y - UpgradeSize + bob,
                UpgradeSize, UpgradeSize);
            // Tested over the whole bob range plus 3 px each way, so the arrow is not drawn on
            // some frames and hidden on others as it moves.
            if (Hidden(new Rect(rect.x, bottom.y - UpgradeSize - 3f, UpgradeSize, UpgradeSize + 6f))) return;
            GUI.DrawTexture(rect, UiTextures.UpgradeArrow);
        }

        private static void DrawPaused(Vector2 bottom)
        {
            // The badge sits on bottom, with a 1 px edge and the zero-speed icon inset by 2 px.
            Rect rect = new Rect(bottom.x - PauseSize * 0.5f, bottom.y - PauseSize, PauseSize, PauseSize);
            if (Hidden(rect)) return;
            Fill(new Rect(rect.x - 1, rect.y - 1, rect.width + 2, rect.height + 2), SlotEdge);
            Fill(rect, PauseBack);
            GUI.DrawTexture(new Rect(rect.x + 2, rect.y + 2, rect.width - 4, rect.height - 4), UiTextures.Speed(0));
        }

        /// <summary>
        /// Excludes buildings already flagged out of room and all farms.
        /// </summary>
        internal static bool IsLacking(Building building) =>
            building.IsLackingResources && !building.IsOutOfRoom && building.Def.Farm == null;

        // Une ferme à champs, avec des champs, mais sans eau : même alerte.
        internal static bool NeedsWell(Building building) =>
            building.Def.Farm != null && building.FarmKind == FarmKind.Crops
            && building.Fields.Count > 0 && !building.HasWater;

        // Icône d'avertissement à pulsation lente, générée au premier usage.
        private void DrawOutOfRoom(Vector2 bottom)
        {
            // Alpha swings between 0.65 and 1.0.
            if (_alert == null) _alert = AlertTexture(64);
            float pulse = 0.65f + 0.35f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 3f));
            Rect rect = new Rect(bottom.x - AlertSize * 0.5f, bottom.y - AlertSize, AlertSize, AlertSize);
            if (Hidden(rect)) return;
            Color previous = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, pulse);
            GUI.DrawTexture(rect, _alert);
            GUI.color = previous;
        }

        /// <summary>
        /// Builds the warning icon procedurally at size × size, with no mipmaps and clamped edges.
        /// </summary>
        private static Texture2D AlertTexture(int size)
        {
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "Alerte",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            Color border = new Color(1f, 0.78f, 0.1f, 1f);
            Color fill = new Color(1f, 0.97f, 0.82f, 1f);
            Color mark = new Color(0.85f, 0.12f, 0.1f, 1f);
            // Row-major buffer: row y starts at index y * size, and in Unity's SetPixels row 0 is
            // the bottom of the texture.
            var pixels = new Color[size * size];
            // Supersampling 4x4 par pixel pour des contours anti-aliasés.
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                Color accum = Color.clear;
                for (int sy = 0; sy < 4; sy++)
                for (int sx = 0; sx < 4; sx++)
                {
                    // Sample points sit at the centres of a 4×4 grid inside the pixel, in 0..1
                    // texture coordinates.
                    float u = (x + (sx + 0.5f) / 4f) / size;
                    float v = (y + (sy + 0.5f) / 4f) / size;
                    accum += AlertColor(u, v, border, fill, mark);
                }
                // Averaging the 16 samples gives partial coverage along the triangle edges.
                pixels[y * size + x] = accum / 16f;
            }
            texture.SetPixels(pixels);
            // Apply uploads the pixels; without it the texture keeps its initial contents.
            texture.Apply();
            return texture;
        }

        // Triangle à bord or, fond crème et point d'exclamation rouge.
        private static Color AlertColor(float u, float v, Color border, Color fill, Color mark)
        {
            // The base sits at v = 0.06 and the apex at v = 0.96, so the triangle points upward.
            if (v < 0.06f || v > 0.96f) return Color.clear;
            // Demi-largeur rétrécissant linéairement jusqu'au sommet en v=0,96.
            float halfWidth = 0.47f * (0.96f - v) / 0.9f;
            float dx = Mathf.Abs(u - 0.5f);
            if (dx > halfWidth) return Color.clear;
            // Scales the horizontal gap to the slanted side into a perpendicular-like distance.
            float borderThreshold = (halfWidth - dx) * 0.9f; // distance au bord le plus proche
            // Pixels within 0.09 of the base or of a side are border. Example: u = 0.5, v = 0.5
            // gives halfWidth ≈ 0.240 and threshold ≈ 0.216, both over 0.09, so the point is
            // inside, and since v lies in 0.36..0.72 it is part of the exclamation bar.
            if (Mathf.Min(v - 0.06f, borderThreshold) < 0.09f) return border;
            bool exclaim = dx < 0.055f && v > 0.36f && v < 0.72f;
            // The dot is a disc of radius 0.06 (0.06² = 0.0036) centred below the bar at v = 0.24.
            bool dot = (u - 0.5f) * (u - 0.5f) + (v - 0.24f) * (v - 0.24f) < 0.0036f;
            return exclaim || dot ? mark : fill;
        }

        // Le dernier nœud signalé l'emporte.
        public static void ShowNode(ResourceNode node)
        {
            // The timestamp uses unscaled time, so the label lasts the same while the game is
            // paused or sped up.
            _shownNode = node;
            _shownAt = Time.unscaledTime;
        }

        /// <summary>
        /// Clears the label at once.
        /// </summary>
        public static void HideNode() => _shownNode = null;

        private void DrawNodeLabel()
        {
            var node = _shownNode;
            if (node == null) return;
            float age = Time.unscaledTime - _shownAt;
            // Expired or removed nodes clear the static reference, so later frames return early.
            if (age > NodeLabelSeconds || node.IsRemoved)
            {
                _shownNode = null;
                return;
            }

            if (_nodeStyle == null)
            {
                _nodeStyle = new GUIStyle(GUI.skin.box)
                {
                    fontSize = 14,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter,
                    padding = new RectOffset(10, 10, 5, 5)
                };
                _nodeStyle.normal.textColor = Color.white;
            }

            // L'arbre porte son étiquette plus haut ; les nœuds mobiles un peu
            // au-dessus des autres.
            float lift = node.Def.Id == "tree" ? 2.2f
                : node.Def.IsMobile ? 1.1f : 0.9f;
            Vector3 screen = _camera.WorldToScreenPoint(WorldSpace.TileCenter(node.Pos, lift));
            if (screen.z <= 0f) return;
            Vector2 center = UiBlocker.ScreenToGui(screen);
            string text = GameTexts.NodeLabel(node, _game.Village);
            Vector2 size = _nodeStyle.CalcSize(new GUIContent(text));
            // Full opacity until 2.3 s, then a linear fade. Example: at age 2.65, alpha = 0.35 /
            // 0.7 = 0.5 and the box has risen 6 px.
            float alpha = Mathf.Clamp01((NodeLabelSeconds - age) / NodeLabelFadeSeconds);
            Rect rect = new Rect(center.x - size.x * 0.5f, center.y - size.y - (1f - alpha) * 12f, size.x, size.y);
            Color previous = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, alpha);
            GUI.Box(rect, text, _nodeStyle);
            GUI.color = previous;
        }

        /// <summary>
        /// Lent-out workers still occupy a slot, so a slot is free only if workers plus lent stay
        /// under the level's slot count.
        /// </summary>
        private static bool HasFreeSlot(Building building) =>
            building.Workers.Count + building.LentOut.Count < building.Def.JobSlotsAt(building.Level);

        private static bool StockNeedsAttention(Building building)
        {
            Storage storage = building.Storage;
            // Untyped storage needs attention only when full, and never for a starter crate.
            if (!storage.IsTyped) return storage.IsFull && !building.Def.IsStarterCrate;

            for (int i = 0; i < storage.TypeSlotCount; i++)
                if (TypeNeedsAttention(storage, i)) return true;
            return false;
        }

        // Un type en vidange, ou plein jusqu'à sa capacité par type.
        private static bool TypeNeedsAttention(Storage storage, int slot)
        {
            if (storage.IsDraining(slot)) return true;
            ResourceDef type = storage.TypeAt(slot);
            // The 0.001 margin counts a float amount that falls just short of capacity as full; an
            // empty type slot never does.
            return type != null && storage.Get(type) >= storage.CapacityPerType - 0.001f;
        }

        /// <summary>
        /// Sites have no slots until built.
        /// </summary>
        private bool HasJobSlots(Building building) =>
            // Pas de cases au-dessus du centre du village.
            building.Def.JobSlots > 0 && !building.IsUnderConstruction
            && building != _game.Village.Center;

        // Les cases sont dessinées au-dessus du label de bâtiment.
        private void DrawSlots(Building building, Vector2 center)
        {
            // The slot count follows the building's current level.
            int slots = building.Def.JobSlotsAt(building.Level);
            IReadOnlyList<Mimo> workers = building.Workers;
            IReadOnlyList<Mimo> lent = building.LentOut;

            // Trois cases par rangée, centrées ; les rangées suivantes montent
            // au-dessus de la première.
            // For example, with 5 slots there are 3 columns and 2 rows. The bottom row is centred
            // on 3 cells and the top row on 2.
            int columns = Mathf.Min(slots, PerRow);
            int rows = (slots + PerRow - 1) / PerRow;
            float width = columns * SlotSize + (columns - 1) * SlotGap;
            float left = center.x - width * 0.5f;
            float bottom = center.y - 11f;
            float top = bottom - (rows - 1) * 25f;
            Color previous = GUI.color;

            // The hit rectangle covers every row plus a 2 px margin; the tap target then adds 8 px
            // more on each side.
            Rect hit = new Rect(left - 2f, top - 2f, width + 4f, rows * SlotSize + (rows - 1) * SlotGap + 4f);
            if (Hidden(hit)) return;
            // Cible généreuse : les cases sont la porte d'entrée du menu d'embauche.
            _hitRects.Add((new Rect(hit.x - 8, hit.y - 8, hit.width + 16, hit.height + 16), building));
            UiBlocker.RegisterWorldLabel(hit);
            for (int i = 0; i < slots; i++)
            {
                int row = i / PerRow;
                int rowColumns = Mathf.Min(PerRow, slots - row * PerRow);
                float rowLeft = center.x - (rowColumns * SlotSize + (rowColumns - 1) * SlotGap) * 0.5f;
                // Columns step 25 px to the right and each row steps 25 px upward from the bottom
                // row.
                var rect = new Rect(rowLeft + i % PerRow * 25f, bottom - row * 25f, SlotSize, SlotSize);
                // Slots fill with this building's workers first, then lent-out workers; the rest
                // stay empty.
                Mimo mimo = i < workers.Count ? workers[i]
                    : i < workers.Count + lent.Count ? lent[i - workers.Count] : null;

                Fill(new Rect(rect.x - 1, rect.y - 1, rect.width + 2, rect.height + 2), SlotEdge);
                Fill(rect, mimo != null && mimo.IsTemporaryWorker ? TemporarySlot : SlotBack);
                if (mimo != null)
                {
                    // Alpha is forced to 1 so the hat stays opaque whatever alpha the colour
                    // carries.
                    Color hat = _evtador != null ? _evtador.HatColorOf(mimo.Id) : Color.white;
                    hat.a = 1f;
                    Rect head = new Rect(rect.x + 1, rect.y + 1, rect.width - 2, rect.height - 2);
                    // Contour sombre : le chapeau décalé d'un pixel dans les
                    // quatre directions, puis le chapeau coloré par-dessus.
                    GUI.color = HatOutline;
                    GUI.DrawTexture(new Rect(head.x - 1, head.y, head.width, head.height), UiTextures.Hat);
                    GUI.DrawTexture(new Rect(head.x + 1, head.y, head.width, head.height), UiTextures.Hat);
                    GUI.DrawTexture(new Rect(head.x, head.y - 1, head.width, head.height), UiTextures.Hat);
                    GUI.DrawTexture(new Rect(head.x, head.y + 1, head.width, head.height), UiTextures.Hat);
                    GUI.color = hat;
                    GUI.DrawTexture(head, UiTextures.Hat);
                    GUI.color = previous;
                }
            }
        }

        /// <summary>
        /// The bar hangs below center. The fill width clamps the fraction, so values below 0 or
        /// above 1 show as empty or full.
        /// </summary>
        private static void DrawBar(Vector2 center, float fraction, Color fill)
        {
            Rect back = new Rect(center.x - BarWidth * 0.5f, center.y, BarWidth, BarHeight);
            if (Hidden(back)) return;
            Fill(back, BarBack);
            Fill(new Rect(back.x + 1, back.y + 1, (back.width - 2) * Mathf.Clamp01(fraction), back.height - 2), fill);
        }

        private void DrawRazing()
        {
            if (_buildingView == null) return;
            for (int i = 0; i < _buildingView.RazingCount; i++)
            {
                // BuildingView publie la position du label en coordonnées monde : la
                // projection relève du gestionnaire d'étiquettes, qui connaît la caméra,
                // et reste cohérente avec les pastilles des autres bâtiments.
                BuildingView.Razing razing = _buildingView.RazingAt(i);
                Vector3 screen = _camera.WorldToScreenPoint(razing.Label);
                if (screen.z <= 0f) continue;
                // Counts down from 1 over 2.5 s of scaled time; 1 s after the start it is 0.6.
                float fraction = 1f - (Time.time - razing.Start) / 2.5f;
                DrawBar(UiBlocker.ScreenToGui(screen), fraction, RazeFill);
            }
        }

        /// <summary>
        /// Tints the white texture with the colour, then restores GUI.color so later draws are
        /// unaffected.
        /// </summary>
        private static void Fill(Rect rect, Color color)
        {
            Color previous = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = previous;
        }

        // Une case par type : icône (ou initiale) et quantité, en rouge quand le
        // type est plein, fond rouge quand il est en vidange.
        private void DrawTypes(Storage storage, Vector2 center, bool all)
        {
            // With all set every slot is shown; otherwise only draining or full types are shown.
            _shownTypes.Clear();
            for (int i = 0; i < storage.TypeSlotCount; i++)
                if (all || TypeNeedsAttention(storage, i)) _shownTypes.Add(i);

            int count = _shownTypes.Count;
            float cell = 54;
            int rows = (count + PerRow - 1) / PerRow;
            int columns = Mathf.Min(count, PerRow);
            float width = columns * cell + (columns - 1) * TypeGap;
            // Nothing is drawn when no type qualifies or when the block's top edge meets the top
            // bar or a panel.
            if (count == 0 || Hidden(new Rect(center.x - width * 0.5f, center.y - 12, width, rows * TypeSquare + (rows - 1) * TypeGap))) return;

            Color previous = GUI.contentColor;
            for (int i = 0; i < count; i++)
            {
                int slot = _shownTypes[i];
                int row = i / PerRow;
                int rowColumns = Mathf.Min(PerRow, count - row * PerRow);
                float rowLeft = center.x - (rowColumns * cell + (rowColumns - 1) * TypeGap) * 0.5f;
                float left = rowLeft + i % PerRow * (cell + TypeGap);
                // Type rows stack downward 28 px apart (TypeSquare + TypeGap), unlike slot rows,
                // which stack upward.
                float rowTop = center.y - 12 + row * 28;
                ResourceDef type = storage.TypeAt(slot);
                var rect = new Rect(left, rowTop, cell, TypeSquare);
                GUI.Box(rect, GUIContent.none, _style);
                if (storage.IsDraining(slot))
                    Fill(new Rect(rect.x + 1, rect.y + 1, rect.width - 2, rect.height - 2), DrainingCell);
                var iconRect = new Rect(left + 2, rowTop + 2, 20, 20);
                Texture2D icon = type != null && _icons != null ? _icons.Get(type.Id) : null;
                if (icon != null)
                    GUI.DrawTexture(iconRect, icon, ScaleMode.ScaleToFit, true);
                else
                    GUI.Label(iconRect, type == null ? "?" : GameTexts.Name(type.Id).Substring(0, 1), _mark);
                if (type != null)
                {
                    float amount = storage.Get(type);
                    GUI.contentColor = amount >= storage.CapacityPerType - 0.001f ? FullColor : Color.white;
                    GUI.Label(new Rect(left + TypeSquare, rowTop, TypeCount, TypeSquare), amount.ToString("0"), _count);
                    GUI.contentColor = previous;
                }
            }
        }

        /// <summary>
        /// Lists each cost resource still missing at least 0.5, rounded up and pluralised with a
        /// trailing s. It returns an empty string when nothing is missing, and otherwise appends
        /// the waiting suffix.
        /// </summary>
        private static string SiteText(Building building)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var need in building.Def.Cost)
            {
                float missing = building.RequiredAmount(need.ResourceId) - building.DeliveredAmount(need.ResourceId);
                if (missing < 0.5f) continue;
                if (sb.Length > 0) sb.Append(", ");
                // The 0.01 offset keeps float noise from adding a unit: 3.005 missing gives
                // ceil(2.995) = 3, while 3.3 gives 4.
                int amount = Mathf.CeilToInt(missing - 0.01f);
                string name = GameTexts.Name(need.ResourceId).ToLowerInvariant();
                sb.Append(amount).Append(' ').Append(amount > 1 && !name.EndsWith("s") ? name + "s" : name);
            }
            return sb.Length > 0 ? sb.Append(" en attente").ToString() : string.Empty;
        }
    }
}

/*
 * Lets the player paint or erase a rectangle of tiles in a building's work zone. Begin stores the
 * building and its callback. Each frame, Update closes the tool if the building is demolished or a
 * menu is open. Otherwise HandlePointer follows one touch or mouse drag from press to release and
 * then asks the village to paint the rectangle. Render draws the current zone plus a preview of
 * the tiles that would change. OnGUI draws the side panel with mode buttons, the resource summary,
 * reset and finish.
 */
using System.Collections.Generic;
using PribeVio.Simulation;
using PribeVio.Simulation.Core;
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>
    /// Peinture de zone : tant qu'il est actif, le glissement du doigt sur la carte peint (ou efface) un
    /// rectangle de cases pour le bâtiment. "Zone par défaut" rend la zone par défaut ; "Terminé" (ou
    /// démolir, ouvrir un menu) referme l'outil.
    /// </summary>
    public sealed class ZoneTool : MonoBehaviour
    {
        /// <summary>
        /// Panel width in the scaled GUI space set by UiBlocker.Matrix.
        /// </summary>
        private const float Width = 320f;
        /// <summary>
        /// Largest instance count per RenderMeshInstanced call; Draw splits longer lists, e.g. 2500
        /// matrices go out as 1023, 1023 and 454.
        /// </summary>
        private const int Capacity = 1023;

        private GameBootstrap _game;
        private Camera _camera;
        private Mesh _mesh;
        private RenderParams _zoneParams;
        private RenderParams _addParams;
        private RenderParams _eraseParams;
        private System.Action<Building> _onDone;
        private Building _building;
        private bool _erasing;
        private bool _dragging;
        private GridPos _start;
        private GridPos _current;
        private string _note;
        private GUIStyle _title;
        private GUIStyle _text;
        private GUIStyle _small;
        private GUIStyle _button;
        private GUIStyle _selected;

        /// <summary>
        /// True while a drag is being tracked for painting; cleared on release, on a second touch
        /// and by End.
        /// </summary>
        public static bool IsPainting { get; private set; }
        public bool IsActive => _building != null;

        /// <summary>
        /// Must run before Begin, since Update and OnGUI use _game; the three parameter sets differ
        /// only in material (existing zone, tiles to add, tiles to erase) and share one bounds box
        /// covering the whole map.
        /// </summary>
        public void Initialize(GameBootstrap game)
        {
            _game = game;
            _camera = Camera.main;
            _mesh = PrimitiveMeshes.Get(PrimitiveType.Cube);
            var map = game.Village.Map;
            var bounds = new Bounds(WorldSpace.MapCenter(map), new Vector3(map.Width, 10f, map.Height));
            var theme = game.Theme;
            _zoneParams = new RenderParams(theme.GhostValid) { shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off, worldBounds = bounds };
            _addParams = new RenderParams(theme.PathCandidate) { shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off, worldBounds = bounds };
            _eraseParams = new RenderParams(theme.GhostInvalid) { shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off, worldBounds = bounds };
        }

        /// <summary>
        /// Ouvre le mode de peinture pour ce bâtiment jusqu'à "Terminé" ; "onDone" reçoit le bâtiment à la
        /// fermeture.
        /// </summary>
        public void Begin(Building building, System.Action<Building> onDone)
        {
            _building = building;
            _onDone = onDone;
            _erasing = false;
            _dragging = false;
            _note = null;
            // -1 never equals a real count, so the first Render rebuilds the marker cache for the
            // new building.
            _zoneCount = -1;
        }

        /// <summary>
        /// Referme le mode de peinture. "onDone" ne reçoit le bâtiment que s'il n'est pas démoli.
        /// </summary>
        public void End()
        {
            // State is cleared before onDone runs, so a callback that calls Begin again keeps its
            // new building and callback instead of having them wiped.
            var building = _building;
            _building = null;
            _dragging = false;
            IsPainting = false;
            var onDone = _onDone;
            _onDone = null;
            if (building != null && !building.IsDemolished && onDone != null)
                onDone(building);
        }

        private void Update()
        {
            if (_building == null)
                return;
            // End skips onDone for a demolished building, so demolition closes the tool silently.
            if (_building.IsDemolished || _game.IsMenuOpen)
            {
                End();
                return;
            }
            HandlePointer();
            Render();
        }

        private void HandlePointer()
        {
            var active = UnityEngine.InputSystem.EnhancedTouch.Touch.activeTouches;
            bool down, pressedNow;
            Vector2 position, pressPosition;
            // Touch takes precedence over the mouse; a second finger cancels the drag without
            // painting, leaving the gesture to move the view.
            if (active.Count > 0)
            {
                if (active.Count > 1)
                {
                    _dragging = false;
                    IsPainting = false;
                    return;
                }

                var touch = active[0];
                // The UI check below uses the touch's start position, so a finger that lands on
                // the panel never starts a drag even after sliding onto the map.
                down = !touch.ended;
                pressedNow = touch.phase == UnityEngine.InputSystem.TouchPhase.Began;
                position = touch.screenPosition;
                pressPosition = touch.startScreenPosition;
            }
            else
            {
                var mouse = UnityEngine.InputSystem.Mouse.current;
                if (mouse == null)
                    return;
                down = mouse.leftButton.isPressed;
                pressedNow = mouse.leftButton.wasPressedThisFrame;
                position = mouse.position.ReadValue();
                pressPosition = position;
            }

            // A drag starts only on a fresh press outside every rect registered with UiBlocker
            // that also hits an in-bounds tile.
            if (pressedNow && !UiBlocker.Contains(pressPosition) && TryScreenToTile(position, out var pressed))
            {
                _dragging = true;
                _start = pressed;
                _current = pressed;
            }
            if (!_dragging)
                return;
            IsPainting = true;
            // Off the map, _current keeps the last in-bounds tile.
            if (TryScreenToTile(position, out var hovered))
                _current = hovered;
            // The rectangle is applied once, on release, not frame by frame.
            if (down)
                return;

            _dragging = false;
            IsPainting = false;
            // The last argument is true to add and false to erase; when nothing was painted, the
            // note explains why using the check result for the end tile.
            var done = _game.Village.TryPaintZoneRect(_building, _start, _current, !_erasing);
            _note = done > 0 ? null : GameTexts.ZonePaint(_game.Village.CanPaintZone(_building, _current, !_erasing));
            _zoneCount = -1;
        }

        private bool TryScreenToTile(Vector2 screenPosition, out GridPos tile)
        {
            tile = default;
            // The ray meets the ground through WorldSpace.TryUnbend; flooring x and z gives the
            // tile, e.g. ground (3.7, 0, 5.2) becomes (3, 5), and InBounds then decides.
            if (_camera == null || !WorldSpace.TryUnbend(_camera.ScreenPointToRay(screenPosition), out var ground))
                return false;
            tile = new GridPos(Mathf.FloorToInt(ground.x), Mathf.FloorToInt(ground.z));
            return _game.Village.Map.InBounds(tile);
        }

        private void Render()
        {
            var zone = _building.ZoneTiles;
            // Only counts are compared, so every path that edits the zone sets _zoneCount to -1 to
            // force a rebuild.
            if (_zoneCount != zone.Count)
            {
                _zoneCount = zone.Count;
                _zoneMatrices.Clear();
                for (int i = 0; i < zone.Count; i++)
                    _zoneMatrices.Add(Marker(zone[i], 0.05f));
            }
            Draw(_zoneParams, _zoneMatrices);

            if (!_dragging)
                return;
            _previewMatrices.Clear();
            var village = _game.Village;
            int minX = Mathf.Min(_start.X, _current.X), maxX = Mathf.Max(_start.X, _current.X);
            int minY = Mathf.Min(_start.Y, _current.Y), maxY = Mathf.Max(_start.Y, _current.Y);
            // Caps the preview at what can still change, e.g. a maximum of 40 with 35 tiles
            // already zoned allows 5 markers, filled row by row from the lowest corner. Only tiles
            // that return Ok are counted.
            int room = _erasing ? zone.Count : village.MaxZoneSize(_building) - zone.Count;
            for (int y = minY; y <= maxY && _previewMatrices.Count < room; y++)
                for (int x = minX; x <= maxX && _previewMatrices.Count < room; x++)
                {
                    var p = new GridPos(x, y);
                    if (village.CanPaintZone(_building, p, !_erasing) == ZonePaintResult.Ok)
                        _previewMatrices.Add(Marker(p, 0.09f));
                }
            Draw(_erasing ? _eraseParams : _addParams, _previewMatrices);
        }

        private void Draw(RenderParams renderParams, List<Matrix4x4> matrices)
        {
            // Each call draws at most Capacity matrices starting at offset start in the shared
            // list.
            for (int start = 0; start < matrices.Count; start += Capacity)
                Graphics.RenderMeshInstanced(renderParams, _mesh, 0, matrices, Mathf.Min(Capacity, matrices.Count - start), start);
        }

        /// <summary>
        /// Cubes are 0.94 wide to leave a gap between tiles; centring at half the height plus 0.03
        /// puts the base 0.03 above the tile, e.g. height 0.05 gives a centre at 0.055.
        /// </summary>
        private static Matrix4x4 Marker(GridPos p, float height) =>
            Matrix4x4.TRS(WorldSpace.TileCenter(p, height * 0.5f + 0.03f), WorldSpace.Tilt(WorldSpace.FlatTileCenter(p, 0f)), new Vector3(0.94f, height, 0.94f));

        private void OnGUI()
        {
            if (_building == null || _game.IsMenuOpen)
                return;
            // Lower depth draws over other GUI, and drawing uses UiBlocker's scaled coordinates.
            GUI.depth = -20;
            GUI.matrix = UiBlocker.Matrix;
            CreateStyles();
            var village = _game.Village;
            // Fills _summary and returns the zone's tile count.
            int count = village.ZoneSummary(_building, _summary);
            // e.g. three resource rows with a note give 196 + 66 + 36 = 298; the clamp keeps the
            // top at least 82 units below the screen top.
            float height = 196f + _summary.Count * 22f + (_note != null ? 36f : 0f);
            float screenW = UiBlocker.Width, screenH = UiBlocker.Height;
            float bottomY = screenH - BuildController.ReservedHeight - 8f;
            height = Mathf.Min(height, bottomY - 82f);
            var rect = new Rect(screenW - Width - 10f, bottomY - height, Width, height);
            // Registered every frame, so HandlePointer ignores presses on the panel.
            UiBlocker.Register(rect);
            // A rect 2 units larger on each side, drawn first, shows as a border.
            Fill(new Rect(rect.x - 2f, rect.y - 2f, rect.width + 4f, rect.height + 4f), SandEdge);
            Fill(rect, Sand);
            GUILayout.BeginArea(new Rect(rect.x + 12f, rect.y + 8f, rect.width - 24f, rect.height - 16f));
            GUILayout.Label("Zone : " + GameTexts.Name(_building.Def.Id), _title);
            GUILayout.Label("Glisse le doigt sur la carte pour peindre un rectangle ; deux doigts déplacent la vue.", _small);
            GUILayout.BeginHorizontal();
            // The selected style marks the current mode.
            if (GUILayout.Button("Peindre", _erasing ? _button : _selected, GUILayout.Height(32f)))
                _erasing = false;
            if (GUILayout.Button("Effacer", _erasing ? _selected : _button, GUILayout.Height(32f)))
                _erasing = true;
            GUILayout.EndHorizontal();
            GUILayout.Label($"<b>{count}</b> cases sur {village.MaxZoneSize(_building)} au plus", _text);
            for (int i = 0; i < _summary.Count; i++)
            {
                var item = _summary[i];
                GUILayout.Label($"{GameTexts.Name(item.Resource.Id)} : {item.NodeCount} {(item.NodeCount > 1 ? "sources" : "source")}, {item.Amount:0} à récolter", _text);
            }
            if (_note != null)
                GUILayout.Label(_note, _small);
            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Zone par défaut", _button, GUILayout.Height(30f)))
            {
                // Resetting edits the zone, so the cache is invalidated.
                village.ResetZone(_building);
                _note = null;
                _zoneCount = -1;
            }
            if (GUILayout.Button("Terminé", _button, GUILayout.Height(30f)))
                End();
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
        }

        private static void Fill(Rect rect, Color color)
        {
            var previous = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = previous;
        }

        /// <summary>
        /// Built lazily on the first OnGUI call, because GUI.skin is only usable inside OnGUI; a
        /// non-null _title means all styles exist.
        /// </summary>
        private void CreateStyles()
        {
            if (_title != null)
                return;
            var skin = GUI.skin;
            _title = new GUIStyle(skin.label) { fontSize = 18, fontStyle = FontStyle.Bold };
            _title.normal.textColor = Ink;
            _text = new GUIStyle(skin.label) { fontSize = 14, richText = true, wordWrap = true, margin = new RectOffset(0, 0, 1, 1) };
            _text.normal.textColor = Ink;
            _small = new GUIStyle(_text) { fontSize = 12, fontStyle = FontStyle.Italic };
            _small.normal.textColor = new Color(0.42f, 0.33f, 0.22f);
            _button = new GUIStyle(skin.button) { fontSize = 14, fontStyle = FontStyle.Bold };
            SetButton(_button, new Color(0.85f, 0.75f, 0.55f), Ink);
            _selected = new GUIStyle(_button);
            SetButton(_selected, new Color(0.45f, 0.68f, 0.38f), Color.white);
        }

        /// <summary>
        /// Uses a single 1×1 texture of the back colour for normal, hover and active, so the button
        /// looks the same in every state.
        /// </summary>
        private static void SetButton(GUIStyle style, Color back, Color text)
        {
            Texture2D texture = new Texture2D(1, 1) { hideFlags = HideFlags.DontSave };
            texture.SetPixel(0, 0, back);
            texture.Apply();
            style.normal.background = texture;
            style.hover.background = texture;
            style.active.background = texture;
            style.normal.textColor = text;
            style.hover.textColor = text;
            style.active.textColor = text;
        }

        /// <summary>
        /// Reused every frame instead of reallocated; _zoneCount records how many tiles
        /// _zoneMatrices was built from, with -1 meaning stale.
        /// </summary>
        private readonly List<Matrix4x4> _zoneMatrices = new List<Matrix4x4>(512);
        private readonly List<Matrix4x4> _previewMatrices = new List<Matrix4x4>(512);
        private readonly List<ZoneResourceSummary> _summary = new List<ZoneResourceSummary>();
        private int _zoneCount = -1;

        private static readonly Color Sand = new Color(0.95f, 0.89f, 0.74f, 0.97f);
        private static readonly Color SandEdge = new Color(0.66f, 0.55f, 0.38f);
        private static readonly Color Ink = new Color(0.13f, 0.1f, 0.07f);
    }
}

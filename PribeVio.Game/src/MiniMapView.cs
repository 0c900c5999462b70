/*
 * Draws the bottom-left mini map with Unity's immediate-mode GUI: a tile picture of the village
 * inside a two-tone disc, a season ring with a turning index, the sun and both moons on one orbit,
 * a camera marker and a home button. Initialize must run first, because Update and OnGUI use the
 * game and the buffers it sets. Update decides when the tile picture is stale and has it
 * repainted, adding the builders' frontier on request. OnGUI sizes everything from a per-frame
 * scale and turns clicks into camera moves or opening the seasons view.
 */
using PribeVio.Simulation;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.World;
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>
    /// Petite carte en bas à gauche : le village vu du dessus, entouré de l'orbite du soleil et des lunes
    /// et de l'anneau des saisons. Sur demande, la terre constructible y est bordée d'un liseré,
    /// et ce qui est hors de portée s'assombrit.
    /// </summary>
    public sealed class MiniMapView : MonoBehaviour
    {
        /// <summary>
        /// Sizes are in units of a 200-unit reference box. OnGUI multiplies them by _k, the drawn
        /// square's size over BoxSize, so a 150-unit square gives _k = 0.75, an 88.5-unit map and a
        /// 66-unit orbit.
        /// </summary>
        const float BoxSize = 200f;
        const float MapSize = 118f;
        const float OrbitRadius = 88f;

        /// <summary>
        /// The season ring runs from 63 to 73 box units, just outside the map's half-width of 59.
        /// </summary>
        const float SeasonInner = MapSize * 0.5f + 4f;
        const float SeasonOuter = MapSize * 0.5f + 14f;
        const float SeasonGap = 3f;
        const float LabelHeight = 22f;
        /// <summary>
        /// Used twice: as the blend toward VeilColor for out-of-range tiles, and as the lowest
        /// brightness of an unlit moon in DrawBody.
        /// </summary>
        const float VeilStrength = 0.45f;
        /// <summary>
        /// Measured in unscaled time, so the anchor check keeps its pace when Time.timeScale is
        /// changed or zero.
        /// </summary>
        const float FrontierCheckSeconds = 2f;

        static readonly Color32 GrassColor = new Color32(156, 203, 110, 255);
        static readonly Color32 ForestColor = new Color32(94, 154, 76, 255);
        static readonly Color32 RockColor = new Color32(167, 163, 155, 255);
        static readonly Color32 WaterColor = new Color32(110, 193, 228, 255);
        /// <summary>
        /// Void tiles stay fully transparent, and DrawFrontier skips any pixel whose alpha is 0.
        /// </summary>
        static readonly Color32 VoidColor = new Color32(0, 0, 0, 0);
        static readonly Color32 PathColor = new Color32(216, 191, 138, 255);
        static readonly Color32 BuildingColor = new Color32(181, 103, 77, 255);

        // Les bâtiments uniques ressortent en rose.
        static readonly Color32 CenterColor = new Color32(255, 183, 213, 255);

        // Le liseré de la terre constructible.
        static readonly Color32 FrontierColor = new Color32(250, 189, 51, 255);

        // La zone hors de portée s'assombrit vers ce bleu nuit.
        static readonly Color32 VeilColor = new Color32(25, 30, 60, 255);
        static readonly Color SunColor = new Color(1.00f, 0.88f, 0.40f);
        static readonly Color BlueMoonColor = new Color(0.56f, 0.70f, 1.00f);
        static readonly Color RedMoonColor = new Color(1.00f, 0.50f, 0.44f);

        // Printemps, été, automne, hiver : la couleur se lit sur l'anneau de la saison.
        static readonly Color[] SeasonColors =
        {
            new Color(0.50f, 0.85f, 0.42f),
            new Color(1.00f, 0.84f, 0.30f),
            new Color(0.93f, 0.52f, 0.20f),
            new Color(0.78f, 0.90f, 1.00f)
        };

        // Le contour sombre de l'index et des bords de l'anneau.
        static readonly Color CursorEdge = new Color(0.16f, 0.12f, 0.09f);

        GameBootstrap _game;
        CameraController _camera;
        float _k = 1f;
        Texture2D _mapTexture;
        Texture2D _orbitTexture;
        Texture2D _dotTexture;
        Texture2D _seasonTexture;
        Texture2D _arrowTexture;
        GUIStyle _seasonLabel;
        GUIStyle _seasonShadow;
        /// <summary>
        /// One colour per tile, row-major from the bottom row, matching the texture's bottom-to-top
        /// pixel order. Reused on every refresh.
        /// </summary>
        Color32[] _pixels;

        // Les cases à portée des bâtisseurs, remplies à chaque rafraîchissement du liseré.
        bool[] _inRange;

        /// <summary>
        /// Starting at -1 forces a repaint on the first Update, since a building count can never be
        /// -1.
        /// </summary>
        int _mapVersion = -1;
        int _buildingCount = -1;

        // L'état du liseré au dernier tracé, et l'empreinte des ancres qui l'ont produit.
        bool _frontierShown;
        int _anchorKey;
        float _nextFrontierCheck;

        HudView _hud;
        IconFactory _icons;
        const float HomeButtonSize = 34f;

        public void Initialize(GameBootstrap game)
        {
            _game = game;

            var map = game.Village.Map;
            _mapTexture = new Texture2D(map.Width, map.Height, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            // Both buffers match the map size read here, and RefreshMapTexture and DrawFrontier
            // index them by y * Width + x.
            _pixels = new Color32[map.Width * map.Height];
            _inRange = new bool[map.Width * map.Height];

            _orbitTexture = CreateOrbitTexture(256);
            _dotTexture = CreateDotTexture(32);
            _seasonTexture = CreateSeasonTexture(256);
            _arrowTexture = CreateArrowTexture(32);
        }

        void Update()
        {
            var village = _game.Village;

            // Les ancres des bâtisseurs peuvent changer sans toucher la carte : on les vérifie de temps en temps.
            bool frontierOn = GameSettings.BuilderFrontierOnMap;
            bool changed = village.MapVersion != _mapVersion || village.Buildings.Count != _buildingCount
                           || frontierOn != _frontierShown;
            // With the frontier off, the anchor hash is not computed, and turning the frontier
            // back on already counts as a change through _frontierShown. _nextFrontierCheck starts
            // at 0, so the first check runs in the first frame with the frontier on.
            if (frontierOn && Time.unscaledTime >= _nextFrontierCheck)
            {
                _nextFrontierCheck = Time.unscaledTime + FrontierCheckSeconds;
                int key = AnchorKey(village);
                if (key != _anchorKey)
                {
                    _anchorKey = key;
                    changed = true;
                }
            }

            if (changed)
            {
                // The remembered state is stored before the repaint because RefreshMapTexture
                // reads _frontierShown to decide whether to overlay the frontier.
                _mapVersion = village.MapVersion;
                _buildingCount = village.Buildings.Count;
                _frontierShown = frontierOn;
                RefreshMapTexture();
            }
        }

        void OnGUI()
        {
            // While a full-screen view or the bottom-bar column is open, nothing is drawn, no
            // rectangle is registered and clicks are not handled.
            if (_game.IsFullScreenOpen)
            {
                return;
            }

            if (BottomBar.IsColumnOpen)
            {
                return;
            }

            GUI.matrix = UiBlocker.Matrix;
            float width = UiBlocker.Width;
            float height = UiBlocker.Height;

            // La boîte se pose à gauche de la barre du bas.
            Rect box = BottomBar.Left(width, height);
            UiBlocker.Register(box);
            BottomBar.DrawPanel(box);

            // La carte cède de la hauteur et du diamètre à la ligne des saisons posée dessous.
            float size = Mathf.Min(box.height - LabelHeight - 32f - 4f, box.width - 8f);
            _k = size / BoxSize;

            var rect = new Rect(box.center.x - size * 0.5f, box.y + 2f, size, size);
            Vector2 center = rect.center;
            // Drawn in order so the map sits over the season ring and the ring over the orbit
            // disc. All three share the same centre.
            GUI.DrawTexture(rect, _orbitTexture);
            GUI.DrawTexture(rect, _seasonTexture);
            float mapSize = MapSize * _k;
            var mapRect = new Rect(center.x - mapSize * 0.5f, center.y - mapSize * 0.5f, mapSize, mapSize);
            GUI.DrawTexture(mapRect, _mapTexture);
            DrawViewMarker(mapRect);
            DrawSeason(rect);
            DrawHomeButton(new Rect(box.x + 6f, box.y + 6f, HomeButtonSize, HomeButtonSize));
            if (_hud == null)
            {
                TryGetComponent(out _hud);
            }

            if (_hud != null)
            {
                _hud.DrawWeekBelowSeason(new Rect(box.x + 4f, rect.yMax + LabelHeight, box.width - 8f, 30f));
            }

            double hours = _game.SmoothHours;
            // The sun is 20 units wide and the moons 15 and 12, all scaled by _k. The sun is
            // always drawn at full brightness.
            DrawBody(center, Sky.SunAngle(hours), SunColor, 20f * _k, 1f);
            DrawBody(center, Sky.MoonAngle(Moon.Blue, hours), BlueMoonColor, 15f * _k,
                Sky.Illumination(Moon.Blue, hours));
            DrawBody(center, Sky.MoonAngle(Moon.Red, hours), RedMoonColor, 12f * _k,
                Sky.Illumination(Moon.Red, hours));

            Event current = Event.current;
            // GUI y grows downward while map rows grow upward, hence the flip. A click at the top
            // edge gives fy = 1, that is z = map.Height, and a click a quarter of the way across
            // gives x = Width / 4.
            if (current.type == EventType.MouseDown && mapRect.Contains(current.mousePosition))
            {
                // La même conversion que WorldSpace, sur la vue de dessus.
                var map = _game.Village.Map;
                float fx = (current.mousePosition.x - mapRect.x) / mapRect.width;
                float fy = 1f - (current.mousePosition.y - mapRect.y) / mapRect.height;
                if (CameraController != null)
                {
                    CameraController.LookAt(new Vector3(fx * map.Width, 0f, fy * map.Height));
                }

                current.Use();
            }
            else if (current.type == EventType.MouseDown && box.Contains(current.mousePosition)
                     && _game.Seasons != null)
            {
                _game.Seasons.Open();
                current.Use();
            }
        }

        // Le bouton maison, en haut à gauche de la boîte : ramène la vue au centre du village.
        void DrawHomeButton(Rect rect)
        {
            var village = _game.Village;
            // Without a village centre there is nowhere to return to, so no button is drawn or
            // clickable.
            if (village.Center == null)
            {
                return;
            }

            Color previous = GUI.color;
            GUI.color = new Color(0.20f, 0.14f, 0.09f, 0.9f);
            GUI.DrawTexture(rect, UiTextures.Disc);
            GUI.color = previous;
            if (_icons == null)
            {
                TryGetComponent(out _icons);
            }

            Texture2D icon = _icons != null ? _icons.Get("arbre-savoir") : null;
            if (icon != null)
            {
                GUI.DrawTexture(new Rect(rect.x + 4f, rect.y + 3f, rect.width - 8f, rect.height - 8f), icon);
            }

            // With GUIStyle.none the button paints nothing and serves only as the click area over
            // the disc and icon.
            if (GUI.Button(rect, GUIContent.none, GUIStyle.none) && CameraController != null)
            {
                CameraController.LookAt(WorldSpace.FootprintCenter(village.Center, 0f));
            }
        }

        CameraController CameraController
        {
            get
            {
                // Resolved lazily from the main camera and cached. While no main camera carries
                // the component, the lookup repeats on each access and callers get null.
                if (_camera == null)
                {
                    Camera main = Camera.main;
                    if (main != null)
                    {
                        main.TryGetComponent(out _camera);
                    }
                }

                return _camera;
            }
        }

        /// <summary>L'index des saisons, qui tourne avec l'année, et le libellé du jour sous la carte.</summary>
        void DrawSeason(Rect box)
        {
            Village village = _game.Village;
            SimulationSettings settings = village.Settings;
            // Fraction of the year elapsed, smoothed by the hour. With 40 days a year, day 10 at
            // hour 12 gives 10.5 / 40 = 0.2625, and the index turns 94.5°. The modulo keeps later
            // years within 0 to 1.
            double progress = (village.Clock.Day + _game.SmoothHour / 24.0) / settings.DaysPerYear % 1.0;

            // L'index suit le temps, doucement : la transition d'une saison à l'autre se voit.
            Matrix4x4 previous = GUI.matrix;
            Vector2 pivot = box.center;
            // Rotates about the box centre on top of the UI matrix: translate to the pivot,
            // rotate, translate back. In GUI space y points down, so a positive angle turns
            // clockwise, the same way the ring's quarters run from the top. At progress p the
            // index therefore stands over quarter (int)(p * 4).
            GUI.matrix = previous
                         * Matrix4x4.TRS(pivot, Quaternion.Euler(0f, 0f, (float)progress * 360f), Vector3.one)
                         * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one);

            float ringInnerTop = pivot.y - SeasonInner * _k - 2f;

            // L'index, couleur de la saison en cours : un triangle plein, cerclé de sombre.
            Color color = GUI.color;
            GUI.color = CursorEdge;
            // The index is drawn twice from the same triangle: first a 22-unit dark copy, then a
            // 15-unit copy in the current season's colour centred inside it, which leaves a dark
            // rim.
            GUI.DrawTexture(new Rect(pivot.x - 11f * _k, ringInnerTop - 20f * _k, LabelHeight * _k, LabelHeight * _k), _arrowTexture);
            GUI.color = SeasonColors[(int)village.Season];
            GUI.DrawTexture(new Rect(pivot.x - 7.5f * _k, ringInnerTop - 17f * _k, 15f * _k, 15f * _k), _arrowTexture);
            GUI.color = color;
            GUI.matrix = previous;

            // Styles are built on first use inside OnGUI because GUI.skin can only be read there.
            // The shadow copy differs only in its translucent black text.
            if (_seasonLabel == null)
            {
                _seasonLabel = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 14,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter
                };
                _seasonLabel.normal.textColor = Color.white;
                _seasonShadow = new GUIStyle(_seasonLabel);
                _seasonShadow.normal.textColor = new Color(0f, 0f, 0f, 0.7f);
            }

            // DayOfSeason counts from 0, so the first day of a season reads as day 1.
            string text = $"{GameTexts.SeasonName(village.Season)} · jour {village.DayOfSeason + 1} / {settings.SeasonLengthDays}";
            var labelRect = new Rect(box.center.x - 120f, box.yMax, 240f, 20f);
            GUI.Label(new Rect(labelRect.x + 1f, labelRect.y + 1f, labelRect.width, labelRect.height),
                text, _seasonShadow);
            GUI.Label(labelRect, text, _seasonLabel);
        }

        void DrawBody(Vector2 center, float angle, Color color, float size, float illumination)
        {
            // Soleil et lunes suivent la même orbite autour de la carte.
            float radians = angle * Mathf.Deg2Rad;
            // Angle 0 sits right of the centre and 90 straight above it, since the sine is
            // subtracted from a y that grows downward. Every body rides the 88-unit orbit that the
            // orbit texture's ring marks.
            var pos = new Vector2(center.x + Mathf.Cos(radians) * OrbitRadius * _k,
                                  center.y - Mathf.Sin(radians) * OrbitRadius * _k);
            bool above = Sky.IsAboveHorizon(angle);

            // Une lune peu éclairée s'assombrit ; sous l'horizon, l'astre pâlit.
            float strength = Mathf.Lerp(VeilStrength, 1f, illumination);
            Color previous = GUI.color;
            // Mathf.Lerp clamps illumination to 0..1, so an unlit moon keeps 45% of its colour and
            // a full one keeps all of it. Below the horizon, alpha drops to 0.35.
            GUI.color = new Color(color.r * strength, color.g * strength, color.b * strength, above ? 1f : 0.35f);
            GUI.DrawTexture(new Rect(pos.x - size * 0.5f, pos.y - size * 0.5f, size, size), _dotTexture);
            GUI.color = previous;
        }

        /// <summary>Un point blanc sur la carte, là où regarde la caméra.</summary>
        void DrawViewMarker(Rect mapRect)
        {
            if (CameraController == null)
            {
                return;
            }

            var map = _game.Village.Map;
            Vector3 target = CameraController.Target;
            // The inverse of the click conversion in OnGUI: a camera target at x = 0, z = 0 lands
            // on the map's lower-left corner.
            float cx = mapRect.x + target.x / map.Width * mapRect.width;
            float cy = mapRect.y + (1f - target.z / map.Height) * mapRect.height;
            Color previous = GUI.color;
            GUI.color = Color.white;
            GUI.DrawTexture(new Rect(cx - 4f, cy - 4f, 8f, 8f), _dotTexture);
            GUI.color = previous;
        }

        void RefreshMapTexture()
        {
            var village = _game.Village;
            WorldMap map = village.Map;
            for (int y = 0; y < map.Height; y++)
            {
                for (int x = 0; x < map.Width; x++)
                {
                    var pos = new GridPos(x, y);
                    Color32 color;
                    // Buildings take precedence over paths, and paths over terrain. A building the
                    // village cannot resolve gets the ordinary building colour.
                    int buildingId = map.GetBuildingId(pos);
                    if (buildingId != WorldMap.None)
                    {
                        color = village.TryGetBuilding(buildingId, out Building building) && building.Def.IsUnique
                            ? CenterColor
                            : BuildingColor;
                    }
                    else
                    {
                        color = map.HasPath(pos) ? PathColor : TerrainColor(map.GetTerrain(pos));
                    }

                    _pixels[y * map.Width + x] = color;
                }
            }

            if (_frontierShown)
            {
                DrawFrontier();
            }

            // The whole buffer is uploaded each time. Apply(false) skips mipmaps, which this
            // texture does not have, and point filtering keeps each tile a crisp square.
            _mapTexture.SetPixels32(_pixels);
            _mapTexture.Apply(false);
        }

        /// <summary>Une empreinte des bâtiments qui servent d'ancre aux bâtisseurs : elle change quand l'un d'eux change.</summary>
        static int AnchorKey(Village village)
        {
            // Hash of the ids of builder-anchor buildings in list order, with int arithmetic
            // wrapping. Anchors with ids 3 then 5 give 17 * 31 + 3 = 530, then 530 * 31 + 5 =
            // 16435.
            int key = 17;
            var buildings = village.Buildings;
            for (int i = 0; i < buildings.Count; i++)
            {
                if (village.IsBuilderAnchor(buildings[i]))
                {
                    key = key * 31 + buildings[i].Id;
                }
            }

            return key;
        }

        /// <summary>
        /// La terre constructible, dessinée sur la carte : un liseré sur les deux cases au bord intérieur
        /// et la case juste au dehors ; le reste hors de portée est voilé.
        /// </summary>
        void DrawFrontier()
        {
            var village = _game.Village;
            WorldMap map = village.Map;

            BlockedTiles.FillInRange(village, _inRange);

            int width = map.Width;
            for (int y = 0; y < map.Height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int pix = y * width + x;
                    // Void tiles, left transparent by RefreshMapTexture, get neither band nor
                    // veil.
                    if (_pixels[pix].a == 0)
                    {
                        continue;
                    }

                    if (!_inRange[pix])
                    {
                        // An out-of-range tile touching an in-range tile on one of its four sides
                        // becomes the outer line of the band. Any other out-of-range tile is
                        // blended 45% toward the night blue, so grass (156, 203, 110) becomes
                        // about (97, 125, 87).
                        _pixels[pix] = IsInside(map, x + 1, y) || IsInside(map, x - 1, y)
                                       || IsInside(map, x, y + 1) || IsInside(map, x, y - 1)
                            ? FrontierColor
                            : Color32.Lerp(_pixels[pix], VeilColor, VeilStrength);
                        continue;
                    }

                    // An in-range tile one or two steps in a straight line from a non-void
                    // out-of-range tile joins the band, so the band is two tiles inside plus one
                    // outside. Only the four straight directions are tested.
                    if (NearOutside(map, x, y, 1) || NearOutside(map, x, y, 2))
                    {
                        _pixels[pix] = FrontierColor;
                    }
                }
            }
        }

        bool NearOutside(WorldMap map, int x, int y, int d)
        {
            return IsOutside(map, x + d, y) || IsOutside(map, x - d, y)
                   || IsOutside(map, x, y + d) || IsOutside(map, x, y - d);
        }

        bool IsInside(WorldMap map, int x, int y)
        {
            return x >= 0 && y >= 0 && x < map.Width && y < map.Height && _inRange[y * map.Width + x];
        }

        /// <summary>
        /// Off-map and void tiles do not count as outside, so no band is drawn along the map's edge
        /// or against void.
        /// </summary>
        bool IsOutside(WorldMap map, int x, int y)
        {
            if (x < 0 || y < 0 || x >= map.Width || y >= map.Height)
            {
                return false;
            }

            int pix = y * map.Width + x;
            return !_inRange[pix] && map.GetTerrain(new GridPos(x, y)) != Terrain.Void;
        }

        /// <summary>
        /// Any terrain other than forest, rock, water and void is drawn as grass.
        /// </summary>
        static Color32 TerrainColor(Terrain terrain)
        {
            switch (terrain)
            {
                case Terrain.Forest: return ForestColor;
                case Terrain.Rock: return RockColor;
                case Terrain.Water: return WaterColor;
                case Terrain.Void: return VoidColor;
                default: return GrassColor;
            }
        }

        static Texture2D CreateOrbitTexture(int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp
            };

            var pixels = new Color32[size * size];
            // The disc fills the whole texture. The white ring at 0.88 of its radius matches
            // OrbitRadius 88 on a 100-unit half box and is about 2.4 pixels wide.
            float center = (size - 1) * 0.5f;
            float outer = center;
            float ring = center * 0.88f;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - center;
                    float dy = y - center;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    Color color = Color.clear;
                    if (dist <= outer)
                    {
                        // Texture rows run bottom to top, so rows at or above the centre (dy ≥ 0)
                        // form the upper half on screen and get the pale blue. The lower half gets
                        // the dark shade.
                        color = dy >= 0f
                            ? new Color(0.55f, 0.70f, 0.95f, 0.35f)
                            : new Color(0.08f, 0.08f, 0.16f, 0.55f);
                    }

                    if (Mathf.Abs(dist - ring) < 1.2f)
                    {
                        color = new Color(1f, 1f, 1f, 0.6f);
                    }

                    pixels[y * size + x] = color;
                }
            }

            tex.SetPixels32(pixels);
            tex.Apply(false);
            return tex;
        }

        /// <summary>Anneau des saisons : quatre quarts de 90°, séparés d'un fin espace.</summary>
        static Texture2D CreateSeasonTexture(int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp
            };

            var pixels = new Color32[size * size];
            float center = (size - 1) * 0.5f;
            // A 256-pixel texture has its centre at 127.5, so a scale of 1.275 turns the 63 and 73
            // radii into about 80.3 and 93.1 pixels.
            float scale = center / 100f; // les rayons sont donnés pour une boîte de 200
            float inner = SeasonInner * scale;
            float outer = SeasonOuter * scale;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - center;
                    float dy = y - center;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);

                    // Equals 1 inside the band and falls linearly to 0 across a one-pixel edge on
                    // each side, which softens both circles.
                    float band = Mathf.Clamp01(dist - inner + 0.5f) * Mathf.Clamp01(outer - dist + 0.5f);
                    if (band <= 0f)
                    {
                        continue;
                    }

                    // Atan2(dx, dy) measures from straight up toward the right, so angles grow
                    // clockwise on screen from the top. The range 0 to 90° is the upper-right
                    // quarter, colour 0.
                    float angle = Mathf.Atan2(dx, dy) * Mathf.Rad2Deg;
                    if (angle < 0f)
                    {
                        angle += 360f;
                    }

                    float local = angle % 90f;
                    // Pixels within 1.5° of a quarter boundary stay transparent, which makes the
                    // 3° gaps.
                    if (local < SeasonGap * 0.5f || local > 90f - SeasonGap * 0.5f)
                    {
                        continue;
                    }

                    Color color = SeasonColors[(int)(angle / 90f) % SeasonColors.Length];

                    // A 1.5-pixel rim on both circles is pulled 35% toward the dark outline
                    // colour.
                    if (dist < inner + 1.5f || dist > outer - 1.5f)
                    {
                        color = Color.Lerp(color, CursorEdge, 0.35f);
                    }

                    color.a = 0.9f * band;
                    pixels[y * size + x] = color;
                }
            }

            tex.SetPixels32(pixels);
            tex.Apply(false);
            return tex;
        }

        /// <summary>Triangle plein, pointe vers le bas : l'index des saisons, qui tourne avec l'année.</summary>
        static Texture2D CreateArrowTexture(int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp
            };

            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Plus on monte, plus le triangle est large ; les bords s'adoucissent.
                    float half = (y + 0.5f) * 0.5f;
                    // The half-width grows with the row, which counts from the bottom, so the
                    // point is at the bottom. In a 32-pixel texture the top row is nearly full
                    // width, while the bottom row's centre pixels reach only 0.25 alpha.
                    float side = Mathf.Clamp01(half - Mathf.Abs(x + 0.5f - size * 0.5f) + 0.5f);
                    pixels[y * size + x] = new Color(1f, 1f, 1f, side);
                }
            }

            tex.SetPixels32(pixels);
            tex.Apply(false);
            return tex;
        }

        static Texture2D CreateDotTexture(int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp
            };

            var pixels = new Color32[size * size];
            float center = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dist = Mathf.Sqrt((x - center) * (x - center) + (y - center) * (y - center));
                    // Alpha is 1 up to one pixel inside the half-width and fades to 0 over that
                    // last pixel. For 32 pixels that means opaque within 14.5 of the centre and
                    // gone at 15.5.
                    float alpha = Mathf.Clamp01(center - dist);
                    pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
                }
            }

            tex.SetPixels32(pixels);
            tex.Apply(false);
            return tex;
        }
    }
}

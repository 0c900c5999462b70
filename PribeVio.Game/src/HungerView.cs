/*
 * Draws a pulsing food bubble for every villager whose ShowsHungerIcon is set, once per repaint.
 * Villagers sleeping at their home's entry tile are grouped into one bubble above that house's
 * roof with a count badge; all others get a bubble above their head, placed from MimoView
 * positions. Initialize must run before OnGUI, since _game is read without a null check.
 */
using System.Collections.Generic;
using PribeVio.Simulation;
using UnityEngine;

namespace PribeVio.Game
{
    public sealed class HungerView : MonoBehaviour
    {
        private const float HeadHeight = 1.25f;
        private const float RoofHeight = 1.5f;
        private const float BubbleSize = 34f;

        private GameBootstrap _game;
        private MimoView _evtador;
        private IconFactory _icons;
        private Camera _camera;
        private Texture2D _bubble;
        private GUIStyle _count;
        private readonly Dictionary<int, int> _hungryPerHouse = new();
        private readonly List<Building> _houses = new();

        public void Initialize(GameBootstrap game, MimoView evtador, IconFactory icons)
        {
            _game = game;
            _evtador = evtador;
            _icons = icons;
            _camera = Camera.main;
        }

        private void OnGUI()
        {
            // Only Repaint events draw, so layout passes do no work and bubbles are drawn once per
            // frame.
            if (Event.current.type != EventType.Repaint || _camera == null || _game.Village == null)
            {
                return;
            }
            Texture2D food = _icons != null ? _icons.Get("berries") : null;
            if (_bubble == null)
            {
                _bubble = UiTextures.Disc;
            }
            // Built lazily because GUI.skin is only readable inside OnGUI.
            if (_count == null)
            {
                _count = new GUIStyle(GUI.skin.label)
                {
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = 13
                };
            }

            float scale = UiBlocker.Scale;
            // Drawing uses unscaled GUI units; Draw divides screen coordinates by the same scale
            // to match.
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            // The pulse swings between 0.94 and 1.06, so bubbles range from about 32 to 36 units.
            float pulse = 1f + Mathf.Sin(Time.time * 3f) * 0.06f;

            // Rebuilt from scratch each repaint, so counts never carry over between frames.
            _hungryPerHouse.Clear();
            _houses.Clear();
            IReadOnlyList<Mimo> evtador = _game.Village.Evtador;
            for (int i = 0; i < evtador.Count; i++)
            {
                Mimo mimo = evtador[i];
                if (!mimo.ShowsHungerIcon)
                {
                    continue;
                }
                Building home = mimo.Home;
                if (mimo.Activity == MimoActivity.Sleeping && home != null && mimo.HasArrived
                    && mimo.Tile == home.EntryTile)
                {
                    // A house is added to the list only on its first sleeper, keeping first-seen
                    // order; three sleepers in one house give one entry with count 3.
                    if (!_hungryPerHouse.TryGetValue(home.Id, out int count))
                    {
                        _houses.Add(home);
                    }
                    _hungryPerHouse[home.Id] = count + 1;
                    continue;
                }
                if (_evtador.TryGetPosition(mimo.Id, out Vector3 position))
                {
                    Draw(position + Vector3.up * HeadHeight, food, pulse, 0, scale);
                }
            }

            for (int i = 0; i < _houses.Count; i++)
            {
                Building house = _houses[i];
                Draw(WorldSpace.FootprintCenter(house, RoofHeight), food, pulse,
                    _hungryPerHouse[house.Id], scale);
            }
        }

        private void Draw(Vector3 world, Texture2D food, float pulse, int count, float scale)
        {
            Vector3 point = _camera.WorldToScreenPoint(world);
            // A non-positive depth means the point is behind the camera, so nothing is drawn.
            if (point.z <= 0f)
            {
                return;
            }
            // Screen y starts at the bottom while GUI y starts at the top, hence the flip.
            var screen = new Vector2(point.x / scale, (Screen.height - point.y) / scale);
            float size = BubbleSize * pulse;
            var bubble = new Rect(screen.x - size * 0.5f, screen.y - size * 0.5f, size, size);

            Color color = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, 0.92f);
            GUI.DrawTexture(bubble, _bubble);
            // The previous color is restored so later GUI drawing keeps its tint.
            GUI.color = color;
            if (food != null)
            {
                float icon = size * 0.72f;
                GUI.DrawTexture(new Rect(screen.x - icon * 0.5f, screen.y - icon * 0.5f, icon, icon), food);
            }
            // Head bubbles pass 0 and single sleepers pass 1, so neither shows a badge.
            if (count > 1)
            {
                GUI.color = new Color(0.75f, 0.16f, 0.12f, 1f);
                GUI.Label(new Rect(bubble.xMax - 12f, bubble.y - 6f, 22f, 18f), count.ToString(), _count);
                GUI.color = color;
            }
        }
    }
}

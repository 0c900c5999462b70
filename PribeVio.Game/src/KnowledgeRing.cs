/*
 * Shows the fractional part of village knowledge as a filling ring, the whole part as a number
 * inside it, and the time left to the next point beside it. The ring is painted pixel by pixel
 * into a CPU texture. Fill is quantized to 100 steps and the texture is rebuilt only when the step
 * changes. Draw creates its styles from GUI.skin, so it must be called from OnGUI. The ink and
 * soft colours of the first call are kept for good.
 */
using PribeVio.Simulation;
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>Anneau rempli de la connaissance : donne le temps avant le prochain point, et le nombre à l'intérieur.</summary>
    public sealed class KnowledgeRing
    {
        public const float Height = 76f;
        const int TextureSize = 128;
        const int Steps = 100;

        static readonly Color32 Track = new Color32(107, 84, 56, 60);
        static readonly Color32 Filled = new Color32(242, 178, 51, 255);
        static readonly Color32 Clear = new Color32(0, 0, 0, 0);

        Texture2D _texture;
        Color32[] _pixels;
        int _drawnStep = -1;
        GUIStyle _number, _text;

        public void Draw(Rect area, Village village, Texture star, Color ink, Color soft)
        {
            CreateStyles(ink, soft);

            float value = village.Knowledge;
            // Knowledge 7.37 gives a fraction of 0.37 and step 37, with 7 printed in the middle.
            float fraction = Mathf.Clamp01(value - Mathf.Floor(value));
            int step = Mathf.Clamp(Mathf.FloorToInt(fraction * Steps), 0, Steps);
            // A rebuild happens only on a step change, so at most 100 per point.
            if (_texture == null || step != _drawnStep)
                Redraw(step);

            float size = 72f;
            Rect ring = new Rect(area.x, area.y + 2f, size, size);
            GUI.DrawTexture(ring, _texture);
            if (star != null)
                GUI.DrawTexture(new Rect(ring.center.x - 11f, ring.y + 13f, 22f, 22f), star);
            GUI.Label(new Rect(ring.x, ring.y + 34f, ring.width, 24f), $"{Mathf.FloorToInt(value)}", _number);

            // With a fraction of 0.37 and 300 seconds per point, 0.63*300 = 189 s, shown as "3 min
            // 09 s".
            float seconds = Mathf.Max(0f, (1f - fraction) * village.KnowledgeSecondsPerPoint);
            string next = seconds >= 60f
                ? $"{Mathf.FloorToInt(seconds / 60f)} min {Mathf.FloorToInt(seconds % 60f):00} s"
                : $"{Mathf.CeilToInt(seconds)} s";
            GUI.Label(new Rect(ring.xMax + 10f, area.y + 4f, Mathf.Max(40f, area.xMax - ring.xMax - 10f), 68f),
                $"<b>Prochain point dans {next}</b>\n" +
                $"1 point toutes les {GameTexts.Period(village.KnowledgeSecondsPerPoint)} en jeu, " +
                $"{GameTexts.Period(village.Settings.KnowledgeSecondsPerPointAway)} hors jeu.", _text);
        }

        void Redraw(int step)
        {
            if (_texture == null)
            {
                _texture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, false)
                { hideFlags = HideFlags.DontSave, wrapMode = TextureWrapMode.Clamp };
                _pixels = new Color32[TextureSize * TextureSize];
            }
            _drawnStep = step;

            // Step 37 fills 133.2 degrees of the ring.
            float filledAngle = step / (float)Steps * 360f;
            float center = (TextureSize - 1) * 0.5f;
            // Outer radius sits half a pixel inside the texture edge; the inner edge is at 78% of
            // it.
            float radius = center - 0.5f;
            float inner = radius * 0.78f;
            for (int y = 0; y < TextureSize; y++)
            for (int x = 0; x < TextureSize; x++)
            {
                float dx = x - center;
                float dy = y - center;
                float distance = Mathf.Sqrt(dx * dx + dy * dy);
                // Two one-pixel ramps, one at the outer edge and one at the inner edge, multiply
                // into an antialiased ring coverage.
                float coverage = Mathf.Clamp01(radius - distance + 0.5f) * Mathf.Clamp01(distance - inner + 0.5f);
                if (coverage <= 0f)
                {
                    _pixels[y * TextureSize + x] = Clear;
                    continue;
                }
                // The angle is measured from +y toward +x. Texture row 0 is the bottom, so the
                // fill starts at the top and runs clockwise.
                float angle = Mathf.Atan2(dx, dy) * Mathf.Rad2Deg;
                if (angle < 0f)
                    angle += 360f;
                Color32 color = angle <= filledAngle ? Filled : Track;
                // Each pixel's alpha is scaled by its coverage, which softens both edges.
                color.a = (byte)(color.a * coverage);
                _pixels[y * TextureSize + x] = color;
            }
            _texture.SetPixels32(_pixels);
            // Uploads the pixels without updating mipmaps; the texture was created without them.
            _texture.Apply(false);
        }

        void CreateStyles(Color ink, Color soft)
        {
            if (_number != null)
                return;
            _number = new GUIStyle(GUI.skin.label) { fontSize = 17, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            _number.normal.textColor = _number.hover.textColor = ink;
            _text = new GUIStyle(GUI.skin.label) { fontSize = 12, wordWrap = true, richText = true };
            _text.normal.textColor = _text.hover.textColor = soft;
        }
    }
}

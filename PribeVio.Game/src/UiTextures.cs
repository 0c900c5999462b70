using System.Collections.Generic;
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>
    /// Les textures 2D de l'interface, calculées pixel par pixel à partir de la formule
    /// de chaque figure : aucun fichier image. Blanches pour la plupart, elles prennent
    /// la teinte qu'on leur donne au dessin.
    /// </summary>
    public static class UiTextures
    {
        private const int Size = 64;
        private static readonly Texture2D[] _speeds = new Texture2D[4];
        private static readonly Dictionary<(Color, Color), Texture2D> Rounded = new();
        private static readonly Color Clear = new Color(1f, 1f, 1f, 0f);
        private static Texture2D _heartOutline, _heartFilled, _book, _disc, _gear;
        /// <summary>Rayon commun des boutons et panneaux, en pixels d'interface.</summary>
        public const int CornerRadius = 20;
        public static Texture2D Heart(bool filled)
        {
            if (_heartOutline == null)
            {
                // The outline is the full heart minus a copy shrunk to 0.8 of its size, leaving a
                // ring about a fifth of the heart thick.
                _heartOutline = Draw((x, y) => InHeart(x, y) && !InHeart(x, y, 0.8f) ? Color.white : Clear);
                _heartFilled = Draw((x, y) => InHeart(x, y) ? Color.white : Clear);
            }
            return filled ? _heartFilled : _heartOutline;
        }
        public static Texture2D OpenBook => _book != null ? _book : _book = Draw(BookPixel);
        /// <summary>Un disque plein aux bords nets.</summary>
        public static Texture2D Disc => _disc == null
            ? _disc = Draw((x, y) => { float d = Vector2.Distance(new Vector2(x, y), new Vector2(.5f, .5f)) * 2; return new Color(1, 1, 1, Mathf.Clamp01((1 - d) * 20)); })
            : _disc;
        /// <summary>Une roue dentée : un anneau dont le rayon extérieur alterne huit fois.</summary>
        public static Texture2D Gear
        {
            get
            {
                // Drawn once on first use and kept for the whole session, like the other lazily
                // built textures here.
                if (_gear == null) _gear = Draw((u, v) =>
                {
                    float dx = u - .5f, dy = v - .5f, r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Une dent par huitième de tour, pleine au milieu de son huitième.
                    float t = Mathf.Repeat(Mathf.Atan2(dy, dx) / (2 * Mathf.PI) * 8, 1);
                    // Fully opaque in the middle half of each eighth and fading sharply at its
                    // edges, so the teeth have soft sides.
                    float tooth = Mathf.Clamp01((0.25f - Mathf.Abs(t - .5f)) * 12 + 0.5f);
                    float outer = Mathf.Lerp(.34f, .47f, tooth);
                    // The second factor cuts out the inner hole of radius 0.14; multiplying by Size
                    // makes each edge fade over about one pixel.
                    float alpha = Mathf.Clamp01((outer - r) * Size) * Mathf.Clamp01((r - .14f) * Size);
                    return new Color(1, 1, 1, alpha);
                });
                return _gear;
            }
        }

        /// <summary>L'icône de vitesse du jeu : deux barres pour la pause, sinon autant
        /// de chevrons que de crans.</summary>
        public static Texture2D Speed(int arrows)
        {
            // Out-of-range counts are clamped to 0..3, so any value above 3 draws three chevrons
            // and a negative one draws the pause icon.
            arrows = Mathf.Clamp(arrows, 0, _speeds.Length - 1);
            return _speeds[arrows] != null ? _speeds[arrows] : _speeds[arrows] = Draw((u, v) =>
            {
                float d = Mathf.Abs(v - .5f);
                if (arrows == 0)
                {
                    // Deux barres verticales épaisses : la pause.
                    float m = Mathf.Min(Mathf.Abs(u - .36f), Mathf.Abs(u - .64f));
                    return new Color(1, 1, 1, Mathf.Clamp01((0.08f - m) * Size) * Mathf.Clamp01((0.28f - d) * Size));
                }
                // A single chevron gets a width of 0.46, nudged 0.04 to the right; two or three
                // share 0.76, e.g. three get 0.253 each.
                float unit = arrows == 1 ? .46f : .76f / arrows;
                float start = .5f - unit * arrows * .5f + (arrows == 1 ? .04f : 0);
                float x = u - start;
                if (x < 0 || x > unit * arrows) return Clear;
                float t = Mathf.Repeat(x, unit) / unit;
                // Chaque chevron pointe vers la droite.
                float alpha = Mathf.Clamp01((.30f * (1 - t) - d) * Size) * Mathf.Clamp01(x * Size);
                return new Color(1, 1, 1, alpha);
            });
        }
        private static Texture2D _snowflake, _arrowUp, _arrowDown, _upgrade, _tired, _check, _hat;
        /// <summary>Un carré aux coins arrondis, rempli d'une couleur et cerné d'une autre :
        /// la forme commune des boutons de l'interface.</summary>
        public static Texture2D RoundedRect(Color fill, Color edge) =>
            Rounded.TryGetValue((fill, edge), out var cached) ? cached : Rounded[(fill, edge)] =
            Draw((u, v) =>
            {
                // This radius matches CornerRadius and fits the 64-pixel texture, so buttons can
                // be drawn as 9-slices with 20-pixel borders.
                float r = CornerRadius, cell = Size, half = (cell - 2 * r) * .5f;
                float x = Mathf.Abs(u * cell - cell * .5f) - half;
                float y = Mathf.Abs(v * cell - cell * .5f) - half;
                float d = new Vector2(Mathf.Max(x, 0), Mathf.Max(y, 0)).magnitude
                          + Mathf.Min(Mathf.Max(x, y), 0) - r + 1; // <0 dedans, >0 dehors (+1 px de rendu).
                // Pixels within 2.5 of the outer edge take the edge colour, giving a border about
                // 2.5 px wide.
                var color = d > -2.5f ? edge : fill;
                // Keeps the colour's own alpha and fades it to zero over about one pixel outside
                // the shape.
                color.a *= Mathf.Clamp01(0.5f - d);
                return color;
            });
        /// <summary>Un dégradé vertical, de la couleur du haut à celle du bas.</summary>
        public static Texture2D VerticalGradient(Color top, Color bottom) =>
            Draw((u, v) => Color.Lerp(bottom, top, v));
        private static bool InHeart(float u, float v, float scale = 1)
        {
            // La courbe du cœur classique, centrée dans le carré de la texture.
            float x = (u - .5f) * 2.6f / scale, y = (v - .45f) * 2.6f / scale;
            float a = x * x + y * y - 1;
            // The point is inside while (x²+y²−1)³ − x²y³ ≤ 0; dividing by scale shrinks the shape
            // around its centre.
            return a * a * a - x * x * y * y * y <= 0;
        }

        private static Color BookPixel(float u, float v)
        {
            // Un livre ouvert : deux pages bordées d'or, une reliure au milieu et des
            // lignes d'écriture sur chaque page.
            var gold = new Color(0.95f, 0.72f, 0.12f);
            var paper = new Color(1f, 0.93f, 0.55f);
            var writing = new Color(0.78f, 0.6f, 0.22f);
            var reliure = new Color(0.55f, 0.36f, 0.12f);
            float x = Mathf.Abs(u - .5f);
            // Zero at the outer edge and 0.06 at the spine, so the pages dip towards the middle.
            float shrink = 0.06f * (1 - x * 2); // les pages s'abaissent vers la reliure
            float top = .82f - shrink, bottom = .22f - shrink;
            // Outside the pages, with a 0.04 margin above and 0.06 below for the gold edge, the
            // pixel is transparent.
            if (x > .46f || v > top + .04f || v < bottom - .06f) return Clear;
            if (x < .02f) return reliure;
            if (x > .43f || v < bottom || v > top) return gold;
            float t = (top - v) / (top - bottom);
            // Six writing lines on each page, each covering 18% of its band, kept off the top and
            // bottom 15% and off the side margins.
            bool line = x > .08f && x < .37f && t > .15f && t < .85f && Mathf.Repeat(t * 6, 1) < .18f;
            return line ? writing : paper;
        }

        /// <summary>Un flocon : six bras égaux qui partent du centre, chacun garni
        /// d'une branche.</summary>
        public static Texture2D Snowflake => _snowflake != null ? _snowflake : _snowflake = Draw((u, v) =>
        {
            float x = u - .5f, y = v - .5f, r = Mathf.Sqrt(x * x + y * y);
            if (r > .46f) return Clear;
            // Folds the angle into a sixth of a turn centred on zero, so all six arms are drawn by
            // the same code.
            float a = Mathf.Repeat(Mathf.Atan2(y, x) + Mathf.PI / 6, Mathf.PI / 3) - Mathf.PI / 6;
            // Distance à l'axe du bras le plus proche.
            float wing = Mathf.Abs(Mathf.Sin(a)) * r;
            float alpha = Mathf.Clamp01((0.045f - wing) * Size * 0.5f);
            float along = Mathf.Cos(a) * r;
            if (along > .2f && along < .36f) // une branche oblique sur chaque bras
                alpha = Mathf.Max(alpha, Mathf.Clamp01((0.035f - Mathf.Abs(wing - (along - .2f) * .9f)) * Size * 0.5f));
            alpha = Mathf.Max(alpha, Mathf.Clamp01((0.07f - r) * Size * 0.5f)); // le point central
            return new Color(1, 1, 1, alpha);
        });
        /// <summary>Un chevron unique, pointe en haut ou en bas.</summary>
        public static Texture2D Arrow(bool up)
        {
            // A ref to the matching cache field, so both arrows share one build path.
            ref var cache = ref (up ? ref _arrowUp : ref _arrowDown);
            if (cache != null) return cache;
            return cache = Draw((u, v) =>
            {
                // Symétrie : la flèche basse est le miroir exact de la flèche haute.
                float p = up ? v : 1 - v;
                // Half-width shrinks from 0.36 at the base to 0 at the tip, making a filled
                // triangle.
                float halfWidth = Mathf.Lerp(.36f, 0f, Mathf.InverseLerp(.2f, .8f, p));
                float alpha = Mathf.Clamp01((halfWidth - Mathf.Abs(u - .5f)) * Size * 0.5f)
                              * Mathf.Clamp01((p - .2f) * Size) * Mathf.Clamp01((.8f - p) * Size);
                return new Color(1, 1, 1, alpha);
            });
        }
        /// <summary>Une flèche blanche sur un carré vert cerné de sombre : une amélioration est prête.</summary>
        public static Texture2D UpgradeArrow => _upgrade != null ? _upgrade : _upgrade = Draw((u, v) =>
        {
            // Un carré : la plus grande des deux distances au centre.
            float dx = u - .5f, dy = v - .5f, d = Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy));
            if (d > .47f) return Clear;
            if (d > .41f) return new Color(.12f, .35f, .12f, 1); // le cerne sombre
            bool shaft = Mathf.Abs(dx) < .07f && dy > -.3f && dy < .08f;
            bool head = dy >= .02f && dy < .32f && Mathf.Abs(dx) < (.32f - dy) * .95f;
            return shaft || head ? Color.white : new Color(.30f, .68f, .24f, 1);
        });
        /// <summary>Une flèche blanche en diagonale sur un carré ambre cerné de sombre.</summary>
        public static Texture2D Tired => _tired != null ? _tired : _tired = Draw((u, v) =>
        {
            float dx = u - .5f, dy = v - .5f, d = Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy));
            if (d > .47f) return Clear;
            var amber = new Color(.98f, .66f, .18f, 1);
            if (d > .41f) return new Color(.45f, .25f, .08f, 1); // le cerne sombre
            float p = (dx - dy) * .70710677f, q = Mathf.Abs((dx + dy) * .70710677f); // position le long de la diagonale et écart à elle
            // A shaft along the diagonal, followed by a triangular head that narrows towards the
            // upper right corner.
            bool arrow = p > -.34f && p < .1f && q < .05f || p >= .06f && p < .34f && q < (.34f - p) * .62f;
            return arrow ? Color.white : amber;
        });
        /// <summary>Une coche nette, deux branches : la case cochée.</summary>
        public static Texture2D Check => _check != null ? _check : _check = Draw((u, v) =>
            new Color(1, 1, 1, Mathf.Max(Stroke(u, v, .18f, .52f, .42f, .26f), Stroke(u, v, .42f, .26f, .84f, .76f))));
        private static float Stroke(float u, float v, float x0, float y0, float x1, float y1)
        {
            var p = new Vector2(u, v);
            var a = new Vector2(x0, y0);
            var b = new Vector2(x1, y1) - a;
            // Projection onto the segment, clamped to 0..1, so a point beyond either end measures
            // its distance to the nearest endpoint.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, b) / b.sqrMagnitude);
            return Mathf.Clamp01((0.09f - Vector2.Distance(p, a + b * t)) * Size * .5f);
        }
        /// <summary>Un chapeau pointu vu de face : un bord ovale et une calotte qui
        /// s'affine vers le haut.</summary>
        public static Texture2D Hat => _hat != null ? _hat : _hat = Draw((u, v) =>
        {
            float x = u - .5f;
            // Le bord ovale et plat du chapeau...
            float ex = x / .46f, ey = (v - .24f) / .09f;
            bool rim = ex * ex + ey * ey <= 1;
            // ...et la calotte qui s'affine de bas en haut, à bords droits.
            float half = Mathf.Lerp(.25f, .03f, Mathf.InverseLerp(.24f, .94f, v));
            bool crown = v >= .24f && v <= .94f && Mathf.Abs(x) <= half;
            return rim || crown ? Color.white : Clear;
        });
        private static Texture2D Draw(System.Func<float, float, Color> pixel)
        {
            // DontSave keeps these generated textures out of saved scenes; Clamp stops bilinear
            // filtering from blending opposite edges.
            var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
                { hideFlags = HideFlags.DontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var colors = new Color[Size * Size];
            for (int row = 0; row < Size; row++)
                for (int col = 0; col < Size; col++)
                    // La rangée 0 est le bas de la texture : v monte vers le haut.
                    colors[row * Size + col] = pixel((col + .5f) / Size, (row + .5f) / Size);
            texture.SetPixels(colors);
            // Mipmaps are not recalculated; the texture was created without any.
            texture.Apply(false);
            return texture;
        }
    }
}

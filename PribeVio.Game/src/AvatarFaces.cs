/*
 * Draws a fixed set of named face icons into 128 by 128 textures and keeps each one in a static
 * cache after its first request. ShapesFor turns a key into an ordered list of shapes in texture
 * coordinates from 0 to 1, with y growing upward as rows go up. Paint evaluates every shape's
 * signed distance at every pixel centre and blends the shapes in list order, so later shapes cover
 * earlier ones. Distance and its helpers supply the per-shape geometry, and Paint turns the signed
 * distance into an edge a pixel and a half wide. Unknown keys yield null and nothing is cached for
 * them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PribeVio.Game
{
    // La tete de chaque animal, dessinee une fois en texture puis gardee en cache.
    // Les formes sont des distances signees evaluees pixel par pixel : le dessin vient tout seul
    // lisse, sans anticrenelage a regler.
    public static class AvatarFaces
    {
        /// <summary>
        /// Every key here has a case in ShapesFor, so Get returns a texture for each of them.
        /// </summary>
        public static readonly string[] Keys = { "chat", "lapin", "ours", "renard", "grenouille", "poussin", "panda", "soleil", "lune", "fleur", "etoile" };

        private const int Size = 128;
        /// <summary>
        /// Static for the whole process; textures stay in it once painted.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Cache = new Dictionary<string, Texture2D>();

        private static readonly Color Eye = new Color(0.16f, 0.11f, 0.1f);
        /// <summary>
        /// Alpha below 1 lets the cheeks tint the colour beneath them through Paint's blending.
        /// </summary>
        private static readonly Color Blush = new Color(1f, 0.55f, 0.6f, 0.75f);
        private static readonly Color Mouth = new Color(0.4f, 0.18f, 0.15f);

        private enum Kind
        {
            Ellipse,
            Triangle,
            Smile,
            Ring,
            Star
        }

        /// <summary>
        /// A holds the centre or first corner, B the ellipse radii, the second corner or the
        /// smile's half-thickness in x, C the third corner, and Size the smile radius or the star's
        /// outer radius.
        /// </summary>
        private struct Shape
        {
            public Kind Kind;
            public Vector2 A;
            public Vector2 B;
            public Vector2 C;
            public float Size;
            public Color Color;
        }

        // Dessine une fois par cle, puis resservi depuis le cache ; une cle inconnue ne donne rien.
        public static Texture2D Get(string key)
        {
            // On a miss ShapesFor runs, and only a successfully painted texture is stored.
            if (Cache.TryGetValue(key, out Texture2D texture))
            {
                return texture;
            }

            List<Shape> shapes = ShapesFor(key);
            if (shapes == null)
            {
                return null;
            }

            texture = Paint(shapes);
            Cache[key] = texture;
            return texture;
        }

        /// <summary>
        /// E, T and C are short builders so the shape tables below stay at one line per shape:
        /// ellipse centre and radii, triangle corners, and an opaque colour.
        /// </summary>
        private static Shape E(float x, float y, float rx, float ry, Color c)
        {
            return new Shape { Kind = Kind.Ellipse, A = new Vector2(x, y), B = new Vector2(rx, ry), Color = c };
        }

        private static Shape T(float ax, float ay, float bx, float by, float cx, float cy, Color c)
        {
            return new Shape { Kind = Kind.Triangle, A = new Vector2(ax, ay), B = new Vector2(bx, by), C = new Vector2(cx, cy), Color = c };
        }

        /// <summary>
        /// Distance places the arc's circle centre half a radius above A; for Smile(0.5, 0.38,
        /// 0.05, 0.012) the centre is at y 0.405 and the arc bottoms out at 0.355, with width as
        /// the line's half-thickness.
        /// </summary>
        private static Shape Smile(float x, float y, float r, float width)
        {
            return new Shape { Kind = Kind.Smile, A = new Vector2(x, y), Size = r, B = new Vector2(width, 0f), Color = Mouth };
        }

        private static Color C(float r, float g, float b)
        {
            return new Color(r, g, b, 1f);
        }

        // Les yeux, leurs reflets et les joues qu'ont presque tous les animaux de cet ecran : le reste
        // du visage, lui, change tout.
        private static void Face(List<Shape> s, float y, float spread = 0.13f, bool cheeks = true)
        {
            s.Add(E(0.5f - spread, y, 0.045f, 0.055f, Eye));
            s.Add(E(0.5f + spread, y, 0.045f, 0.055f, Eye));
            s.Add(E(0.5f - spread + 0.015f, y + 0.02f, 0.016f, 0.016f, Color.white));
            s.Add(E(0.5f + spread + 0.015f, y + 0.02f, 0.016f, 0.016f, Color.white));
            if (cheeks)
            {
                s.Add(E(0.5f - spread - 0.07f, y - 0.08f, 0.05f, 0.032f, Blush));
                s.Add(E(0.5f + spread + 0.07f, y - 0.08f, 0.05f, 0.032f, Blush));
            }
        }

        private static List<Shape> ShapesFor(string key)
        {
            // Shapes are listed back to front: ears come before the head so the head ellipse
            // covers their base, and face details come last.
            List<Shape> s = new List<Shape>();
            switch (key)
            {
                case "chat":
                {
                    Color fur = C(0.98f, 0.66f, 0.3f);
                    s.Add(T(0.2f, 0.58f, 0.3f, 0.9f, 0.45f, 0.68f, fur));
                    s.Add(T(0.8f, 0.58f, 0.7f, 0.9f, 0.55f, 0.68f, fur));
                    s.Add(T(0.26f, 0.64f, 0.31f, 0.82f, 0.4f, 0.69f, C(1f, 0.75f, 0.78f)));
                    s.Add(T(0.74f, 0.64f, 0.69f, 0.82f, 0.6f, 0.69f, C(1f, 0.75f, 0.78f)));
                    s.Add(E(0.5f, 0.46f, 0.36f, 0.32f, fur));
                    s.Add(E(0.5f, 0.36f, 0.16f, 0.11f, C(1f, 0.92f, 0.82f)));
                    Face(s, 0.5f);
                    s.Add(T(0.47f, 0.42f, 0.53f, 0.42f, 0.5f, 0.38f, C(0.95f, 0.45f, 0.55f)));
                    s.Add(Smile(0.5f, 0.38f, 0.05f, 0.012f));
                    break;
                }
                case "lapin":
                {
                    Color white = C(0.97f, 0.96f, 0.95f);
                    Color pink = C(1f, 0.74f, 0.8f);
                    s.Add(E(0.37f, 0.8f, 0.08f, 0.2f, white));
                    s.Add(E(0.63f, 0.8f, 0.08f, 0.2f, white));
                    s.Add(E(0.37f, 0.8f, 0.04f, 0.14f, pink));
                    s.Add(E(0.63f, 0.8f, 0.04f, 0.14f, pink));
                    s.Add(E(0.5f, 0.42f, 0.33f, 0.3f, white));
                    Face(s, 0.46f);
                    s.Add(E(0.5f, 0.38f, 0.03f, 0.022f, C(0.95f, 0.5f, 0.6f)));
                    s.Add(Smile(0.5f, 0.35f, 0.045f, 0.012f));
                    break;
                }
                case "ours":
                {
                    Color fur = C(0.62f, 0.42f, 0.28f);
                    s.Add(E(0.25f, 0.74f, 0.11f, 0.11f, fur));
                    s.Add(E(0.75f, 0.74f, 0.11f, 0.11f, fur));
                    s.Add(E(0.25f, 0.74f, 0.06f, 0.06f, C(0.85f, 0.65f, 0.5f)));
                    s.Add(E(0.75f, 0.74f, 0.06f, 0.06f, C(0.85f, 0.65f, 0.5f)));
                    s.Add(E(0.5f, 0.46f, 0.36f, 0.33f, fur));
                    s.Add(E(0.5f, 0.35f, 0.15f, 0.11f, C(0.9f, 0.76f, 0.6f)));
                    Face(s, 0.5f);
                    s.Add(E(0.5f, 0.39f, 0.04f, 0.028f, Eye));
                    s.Add(Smile(0.5f, 0.34f, 0.045f, 0.012f));
                    break;
                }
                case "renard":
                {
                    Color fur = C(0.95f, 0.5f, 0.2f);
                    Color cream = C(1f, 0.96f, 0.9f);
                    s.Add(T(0.16f, 0.55f, 0.24f, 0.9f, 0.44f, 0.66f, fur));
                    s.Add(T(0.84f, 0.55f, 0.76f, 0.9f, 0.56f, 0.66f, fur));
                    s.Add(T(0.23f, 0.62f, 0.26f, 0.8f, 0.37f, 0.67f, C(0.35f, 0.22f, 0.18f)));
                    s.Add(T(0.77f, 0.62f, 0.74f, 0.8f, 0.63f, 0.67f, C(0.35f, 0.22f, 0.18f)));
                    s.Add(E(0.5f, 0.5f, 0.36f, 0.26f, fur));
                    // The downward triangle below the head forms the muzzle, and the two cream
                    // triangles after it are drawn over it.
                    s.Add(T(0.16f, 0.48f, 0.84f, 0.48f, 0.5f, 0.14f, fur));
                    s.Add(T(0.22f, 0.44f, 0.5f, 0.44f, 0.5f, 0.16f, cream));
                    s.Add(T(0.78f, 0.44f, 0.5f, 0.44f, 0.5f, 0.16f, cream));
                    Face(s, 0.52f, 0.14f, false);
                    s.Add(E(0.5f, 0.2f, 0.035f, 0.025f, Eye));
                    break;
                }
                case "grenouille":
                {
                    Color green = C(0.45f, 0.78f, 0.38f);
                    s.Add(E(0.3f, 0.7f, 0.13f, 0.13f, green));
                    s.Add(E(0.7f, 0.7f, 0.13f, 0.13f, green));
                    s.Add(E(0.5f, 0.44f, 0.4f, 0.28f, green));
                    s.Add(E(0.3f, 0.71f, 0.07f, 0.075f, Color.white));
                    s.Add(E(0.7f, 0.71f, 0.07f, 0.075f, Color.white));
                    s.Add(E(0.3f, 0.7f, 0.04f, 0.05f, Eye));
                    s.Add(E(0.7f, 0.7f, 0.04f, 0.05f, Eye));
                    s.Add(E(0.28f, 0.42f, 0.06f, 0.035f, Blush));
                    s.Add(E(0.72f, 0.42f, 0.06f, 0.035f, Blush));
                    s.Add(Smile(0.5f, 0.42f, 0.14f, 0.016f));
                    break;
                }
                case "poussin":
                {
                    Color yellow = C(1f, 0.86f, 0.3f);
                    s.Add(T(0.47f, 0.82f, 0.5f, 0.95f, 0.55f, 0.8f, yellow));
                    s.Add(E(0.5f, 0.46f, 0.36f, 0.36f, yellow));
                    Face(s, 0.52f);
                    s.Add(T(0.43f, 0.43f, 0.57f, 0.43f, 0.5f, 0.33f, C(1f, 0.55f, 0.15f)));
                    break;
                }
                case "panda":
                {
                    Color ink = C(0.18f, 0.16f, 0.17f);
                    s.Add(E(0.24f, 0.75f, 0.11f, 0.11f, ink));
                    s.Add(E(0.76f, 0.75f, 0.11f, 0.11f, ink));
                    s.Add(E(0.5f, 0.46f, 0.37f, 0.33f, C(0.98f, 0.98f, 0.97f)));
                    s.Add(E(0.36f, 0.5f, 0.09f, 0.11f, ink));
                    s.Add(E(0.64f, 0.5f, 0.09f, 0.11f, ink));
                    s.Add(E(0.37f, 0.51f, 0.035f, 0.04f, Color.white));
                    s.Add(E(0.63f, 0.51f, 0.035f, 0.04f, Color.white));
                    s.Add(E(0.5f, 0.38f, 0.04f, 0.028f, ink));
                    s.Add(E(0.27f, 0.38f, 0.05f, 0.03f, Blush));
                    s.Add(E(0.73f, 0.38f, 0.05f, 0.03f, Blush));
                    s.Add(Smile(0.5f, 0.34f, 0.045f, 0.012f));
                    break;
                }
                case "soleil":
                {
                    // Dix rayons effiles, un triangle chacun, poses autour du disque.
                    Color sun = C(1f, 0.72f, 0.2f);
                    for (int i = 0; i < 10; i++)
                    {
                        // Rays are 36° apart; each has its tip 0.47 from the centre and a base
                        // 0.14 wide at 0.3 out, which the 0.32 disc added after the loop covers.
                        float a = i * Mathf.PI * 2f / 10f;
                        Vector2 dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                        Vector2 side = new Vector2(-dir.y, dir.x);
                        Vector2 center = new Vector2(0.5f, 0.5f);
                        Vector2 tip = center + dir * 0.47f;
                        Vector2 p = center + dir * 0.3f + side * 0.07f;
                        Vector2 q = center + dir * 0.3f - side * 0.07f;
                        s.Add(T(tip.x, tip.y, p.x, p.y, q.x, q.y, sun));
                    }

                    s.Add(E(0.5f, 0.5f, 0.32f, 0.32f, C(1f, 0.88f, 0.3f)));
                    Face(s, 0.54f);
                    s.Add(Smile(0.5f, 0.46f, 0.08f, 0.014f));
                    break;
                }
                case "lune":
                {
                    s.Add(E(0.5f, 0.5f, 0.4f, 0.4f, C(0.98f, 0.95f, 0.75f)));
                    s.Add(E(0.36f, 0.68f, 0.06f, 0.06f, C(0.92f, 0.88f, 0.66f)));
                    s.Add(E(0.7f, 0.3f, 0.05f, 0.05f, C(0.92f, 0.88f, 0.66f)));
                    // Two smile arcs serve as closed eyes, so Face is not used for this key.
                    s.Add(Smile(0.37f, 0.54f, 0.05f, 0.012f));
                    s.Add(Smile(0.63f, 0.54f, 0.05f, 0.012f));
                    s.Add(E(0.25f, 0.44f, 0.06f, 0.035f, Blush));
                    s.Add(E(0.75f, 0.44f, 0.06f, 0.035f, Blush));
                    s.Add(Smile(0.5f, 0.42f, 0.06f, 0.013f));
                    break;
                }
                case "fleur":
                {
                    Color pink = C(1f, 0.6f, 0.75f);
                    for (int i = 0; i < 8; i++)
                    {
                        // Eight petals 45° apart, each of radius 0.14 centred 0.29 out, so they
                        // reach 0.43 from the centre; the 0.24 disc painted after them covers
                        // their inner overlap.
                        float a = i * Mathf.PI * 2f / 8f;
                        s.Add(E(0.5f + Mathf.Cos(a) * 0.29f, 0.5f + Mathf.Sin(a) * 0.29f, 0.14f, 0.14f, pink));
                    }

                    s.Add(E(0.5f, 0.5f, 0.24f, 0.24f, C(1f, 0.85f, 0.3f)));
                    Face(s, 0.53f, 0.09f, false);
                    s.Add(E(0.33f, 0.45f, 0.04f, 0.025f, Blush));
                    s.Add(E(0.67f, 0.45f, 0.04f, 0.025f, Blush));
                    s.Add(Smile(0.5f, 0.46f, 0.05f, 0.012f));
                    break;
                }
                case "etoile":
                {
                    // Distance points this star straight up; outer radius 0.46 around a centre
                    // slightly below the middle.
                    s.Add(new Shape { Kind = Kind.Star, A = new Vector2(0.5f, 0.47f), Size = 0.46f, Color = C(1f, 0.82f, 0.25f) });
                    Face(s, 0.5f, 0.09f, false);
                    s.Add(E(0.34f, 0.42f, 0.04f, 0.025f, Blush));
                    s.Add(E(0.66f, 0.42f, 0.04f, 0.025f, Blush));
                    s.Add(Smile(0.5f, 0.42f, 0.05f, 0.012f));
                    break;
                }
                default:
                    // Null lets Get tell an unknown key apart from a drawn one.
                    return null;
            }

            return s;
        }

        // Evalue chaque pixel contre chaque forme : la ou la distance signee passe sous le demi-pixel,
        // la couleur passe progressivement : le bord est doux sans aucun lissage a deviner.
        private static Texture2D Paint(List<Shape> shapes)
        {
            // No mipmaps, and clamped wrapping so bilinear sampling at the border does not pull
            // colour from the opposite edge; DontSave keeps this runtime texture out of saved
            // scenes.
            Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.DontSave,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };

            Color[] pixels = new Color[Size * Size];
            float pixel = 1f / Size;
            for (int row = 0; row < Size; row++)
            {
                for (int col = 0; col < Size; col++)
                {
                    // Samples the pixel centre, so column 0 maps to u = 0.5/128.
                    Vector2 uv = new Vector2((col + 0.5f) * pixel, (row + 0.5f) * pixel);
                    Color color = new Color(0f, 0f, 0f, 0f);

                    for (int i = 0; i < shapes.Count; i++)
                    {
                        float distance = Distance(shapes[i], uv);
                        // Coverage ramps across 1.5 pixels: a distance of 0 gives 0.5, 0.75 pixel
                        // inside gives 1 and 0.75 pixel outside gives 0; shapes with no coverage
                        // here are skipped.
                        float alpha = Mathf.Clamp01(0.5f - distance / (pixel * 1.5f));
                        if (alpha <= 0f)
                        {
                            continue;
                        }

                        Color src = shapes[i].Color;
                        float a = src.a * alpha;
                        // Straight-alpha over blending: the new alpha is old + a(1 − old), and
                        // each channel moves toward the source by a divided by that new alpha. On
                        // a transparent pixel with a 0.5 the factor is 1, giving the pure source
                        // colour at half opacity; the Max guard avoids dividing by zero when both
                        // alphas are zero.
                        color = new Color(
                            Mathf.Lerp(color.r, src.r, a / Mathf.Max(0.0001f, color.a * (1f - a) + a)),
                            Mathf.Lerp(color.g, src.g, a / Mathf.Max(0.0001f, color.a * (1f - a) + a)),
                            Mathf.Lerp(color.b, src.b, a / Mathf.Max(0.0001f, color.a * (1f - a) + a)),
                            color.a + a * (1f - color.a));
                    }

                    pixels[row * Size + col] = color;
                }
            }

            texture.SetPixels(pixels);
            // Uploads the pixels without building mipmaps.
            texture.Apply(false);
            return texture;
        }

        // Distance (negative a l'interieur) d'un point a une forme.
        private static float Distance(Shape s, Vector2 p)
        {
            switch (s.Kind)
            {
                case Kind.Ellipse:
                {
                    // The point is scaled into unit-circle space and the excess over 1 is scaled
                    // back by the smaller radius. This is exact for circles, where radius 0.1 and
                    // a point 0.15 away give 0.05, and an approximation for stretched ellipses.
                    Vector2 d = new Vector2((p.x - s.A.x) / s.B.x, (p.y - s.A.y) / s.B.y);
                    return (d.magnitude - 1f) * Mathf.Min(s.B.x, s.B.y);
                }
                case Kind.Triangle:
                    return TriangleDistance(p, s.A, s.B, s.C);
                case Kind.Smile:
                {
                    Vector2 center = new Vector2(s.A.x, s.A.y + s.Size * 0.5f);
                    Vector2 d = p - center;
                    // Only the lower part of the circle is drawn: points above 0.3 radius below
                    // the centre report distance 1, which Paint turns into zero coverage.
                    if (d.y > -s.Size * 0.3f)
                    {
                        return 1f;
                    }

                    // A band around the circle whose half-thickness is B.x.
                    return Mathf.Abs(d.magnitude - s.Size) - s.B.x;
                }
                case Kind.Star:
                {
                    Vector2 d = p - s.A;
                    // Angle measured from straight up and folded into 72° sectors, then normalised
                    // to 0..1, so a is 0 on a point.
                    float a = Mathf.Repeat(Mathf.Atan2(d.y, d.x) - Mathf.PI * 0.5f, Mathf.PI * 2f / 5f) / (Mathf.PI * 2f / 5f);
                    // Radius is the full Size at a point (a near 0 or 1) and 0.48 × Size halfway
                    // between two points, varying linearly in between.
                    float radius = s.Size * Mathf.Lerp(1f, 0.48f, 1f - Mathf.Abs(a * 2f - 1f));
                    // The 0.7 factor shrinks distances, widening Paint's edge ramp by about 1/0.7.
                    return (d.magnitude - radius) * 0.7f;
                }
                default:
                    return 1f;
            }
        }

        private static float TriangleDistance(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            // Unsigned distance to the nearest of the three edges; the cross products below choose
            // its sign.
            float d = Mathf.Min(SegmentDistance(p, a, b), Mathf.Min(SegmentDistance(p, b, c), SegmentDistance(p, c, a)));
            float d1 = Cross(b - a, p - a);
            float d2 = Cross(c - b, p - b);
            float d3 = Cross(a - c, p - c);
            // Mixed signs mean the point is outside, so the distance stays positive; matching
            // signs mean inside, whichever way the corners wind, and the distance is negated.
            bool hasNeg = d1 < 0f || d2 < 0f || d3 < 0f;
            bool hasPos = d1 > 0f || d2 > 0f || d3 > 0f;
            return hasNeg && hasPos ? d : -d;
        }

        private static float Cross(Vector2 u, Vector2 v)
        {
            return u.x * v.y - u.y * v.x;
        }

        private static float SegmentDistance(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            // Projects p onto the segment and clamps to its ends; the Max guard keeps a
            // zero-length segment from dividing by zero.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(0.000001f, ab.sqrMagnitude));
            return (p - (a + ab * t)).magnitude;
        }
    }
}

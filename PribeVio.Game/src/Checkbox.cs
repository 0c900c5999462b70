using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>
    /// A square option box drawn by hand: an ochre edge, a green fill and a
    /// check mark when set, and its label beside it.
    /// </summary>
    public static class Checkbox
    {
        private const float Side = 22f;
        private static readonly Color Edge = new Color(0.66f, 0.55f, 0.38f, 1f);
        private static readonly Color On = new Color(0.30f, 0.62f, 0.32f, 1f);

        /// <summary>Returns <paramref name="value"/>, flipped when the box is clicked.</summary>
        public static bool Draw(Rect rect, bool value, string label, GUIStyle style)
        {
            // The box is centred vertically in the row.
            Rect box = new Rect(rect.x, rect.y + (rect.height - Side) * 0.5f, Side, Side);

            Fill(box, Edge);
            Fill(new Rect(box.x + 2f, box.y + 2f, Side - 4f, Side - 4f), value ? On : Color.white);

            if (value)
                GUI.DrawTexture(new Rect(box.x + 2f, box.y + 2f, Side - 4f, Side - 4f), UiTextures.Check);

            // The label's width subtracts the box and a 10 px gap.
            GUI.Label(new Rect(box.xMax + 10f, rect.y, rect.width - Side - 10f, rect.height), label, style);

            // An invisible button over the whole row makes the label clickable too; it is drawn
            // last so it sits over the box.
            if (GUI.Button(rect, GUIContent.none, GUIStyle.none))
                return !value;

            return value;
        }

        private static void Fill(Rect rect, Color color)
        {
            // GUI.color tints every later draw, so it is restored.
            Color previous = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = previous;
        }
    }
}

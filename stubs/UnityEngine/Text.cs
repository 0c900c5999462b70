// Stand-in for the Unity engine (UnityEngine): fonts and 3D text; no renderer, only what the game calls.
using System;

namespace UnityEngine
{
    public enum TextAlignment { Left = 0, Center = 1, Right = 2 }

    public struct CharacterInfo
    {
        public int advance { get; set; }
    }

    /// <summary>No font files are read here (Resources.Load gives null); glyph advances are estimated at 0.55 em.</summary>
    public sealed class Font : Object
    {
        public Material material { get; set; }

        // Every glyph is available at once: there is no font texture to fill.
        public void RequestCharactersInTexture(string characters, int size) { }

        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size)
        {
            info = new CharacterInfo { advance = (int)MathF.Round(size * 0.55f) };
            return true;
        }
    }

    public sealed class TextMesh : Component
    {
        public string text { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
    }
}

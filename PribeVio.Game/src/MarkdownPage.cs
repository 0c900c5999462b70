/*
 * Parses a Markdown string once into a flat list of typed lines, then replays that list as IMGUI
 * labels. The constructor trims and classifies each line, skips HTML comment blocks, merges blank
 * lines into single gaps and joins consecutive plain lines into one paragraph. Inline turns links,
 * bold and italic into Label rich-text tags before a line is stored. Draw only reads the list, so
 * it can run on every GUI pass.
 */
using System.Text.RegularExpressions;
using UnityEngine;

namespace PribeVio.Game
{
    // Affiche un sous-ensemble de Markdown : titres, intertitres, puces et
    // paragraphes. **gras** et *italique* sont rendus via les balises riches
    // du Label.
    public sealed class MarkdownPage
    {
        enum Kind { Title, Heading, Bullet, Text, Space }

        static readonly Regex Bold = new Regex(@"\*\*(.+?)\*\*");
        /// <summary>
        /// The lookarounds reject a word character or star beside the marker, so snake_case words
        /// such as a_b_c stay unchanged.
        /// </summary>
        static readonly Regex Italic = new Regex(@"(?<![\w*])[*_](.+?)[*_](?![\w*])");
        static readonly Regex Link = new Regex(@"\[([^\]]+)\]\(([^)]+)\)");

        readonly System.Collections.Generic.List<(Kind Kind, string Value)> _lines =
            new System.Collections.Generic.List<(Kind, string)>();

        /// <summary>
        /// When the asset is missing, the page shows an italic error line built from the resource
        /// name instead of failing.
        /// </summary>
        public static MarkdownPage Load(string resource)
        {
            var asset = Resources.Load<TextAsset>(resource);
            return new MarkdownPage(asset != null ? asset.text : "*Fichier introuvable : " + resource + ".md*");
        }

        public MarkdownPage(string markdown)
        {
            bool inComment = false;
            // Removing carriage returns lets Windows line endings split the same way as Unix ones.
            foreach (var raw in markdown.Replace("\r", string.Empty).Split('\n'))
            {
                string line = raw.Trim();
                if (inComment || line.StartsWith("<!--"))
                {
                    // Comment mode lasts until a trimmed line ends with "-->", so a one-line
                    // comment is skipped on its own.
                    inComment = !line.EndsWith("-->");
                    continue;
                }
                // "# " gives a Title, while any other leading '#' run gives a Heading with every
                // hash stripped, e.g. "### Règles" becomes "Règles".
                if (line.Length == 0)
                {
                    // Three blank lines between paragraphs yield one gap, and leading blank lines
                    // yield none.
                    if (_lines.Count > 0 && _lines[_lines.Count - 1].Kind != Kind.Space)
                        _lines.Add((Kind.Space, string.Empty));
                }
                else if (line.StartsWith("# "))
                    _lines.Add((Kind.Title, Inline(line.Substring(2))));
                else if (line.StartsWith("#"))
                    _lines.Add((Kind.Heading, Inline(line.TrimStart('#').Trim())));
                else if (line.StartsWith("- ") || line.StartsWith("* "))
                    _lines.Add((Kind.Bullet, "•  " + Inline(line.Substring(2))));
                else if (_lines.Count > 0 && _lines[_lines.Count - 1].Kind == Kind.Text)
                    _lines[_lines.Count - 1] = (Kind.Text, _lines[_lines.Count - 1].Value + " " + Inline(line));
                else
                    _lines.Add((Kind.Text, Inline(line)));
            }
        }

        static string Inline(string text)
        {
            // Les liens cliquables ne sont pas gérés dans cette affiche : on conserve le label et l'URL.
            text = Link.Replace(text, "$1 ($2)");
            // Bold runs before Italic so that "**" is not read as two single-star italic markers.
            text = Bold.Replace(text, "<b>$1</b>");
            return Italic.Replace(text, "<i>$1</i>");
        }

        public void Draw(GUIStyle title, GUIStyle heading, GUIStyle text, GUIStyle bullet)
        {
            foreach (var line in _lines)
            {
                switch (line.Kind)
                {
                    case Kind.Title:
                        GUILayout.Label(line.Value, title);
                        break;
                    case Kind.Heading:
                        GUILayout.Label(line.Value, heading);
                        break;
                    case Kind.Bullet:
                        GUILayout.Label(line.Value, bullet);
                        break;
                    case Kind.Text:
                        GUILayout.Label(line.Value, text);
                        break;
                    default:
                        // Each Space entry becomes an 8-pixel vertical gap.
                        GUILayout.Space(8f);
                        break;
                }
            }
        }
    }
}

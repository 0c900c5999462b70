/*
 * Once the next age's research is done, this shows a card centred on screen. The card either says
 * the village can advance now or lists the age requirements still unmet, and petals fall around it
 * while it is open. "Plus tard" shrinks it to a tappable banner near the top, and tapping the
 * banner brings the card back. Each OnGUI call reads everything afresh from the Village of the
 * GameBootstrap given to Initialize, so nothing draws before Initialize. OnGUI decides whether to
 * show anything and in which form, then hands off to DrawAnnouncement or DrawBanner. Styles are
 * built lazily, and petal state persists in a fixed array.
 */
using System;
using System.Collections.Generic;
using System.Text;
using PribeVio.Simulation;
using PribeVio.Simulation.Data;
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>
    /// Le signe des saisons : une recherche d'âge ne se termine pas sans que le village
    /// en ait un battement de coeur. Quand elle aboutit, une carte le dit sans ambiguité,
    /// sans attendre que le joueur ouvre la recherche : <em>tes conditions sont réunies,
    /// tu peux avancer quand tu veux</em>. Tant qu'il reste quelque chose à faire, la
    /// carte nomme les conditions qui manquent.
    ///
    /// La carte s'efface d'un geste : un bandeau discret demeure, au même endroit – on
    /// peut la rouvrir, le passage n'a rien de forcé. Des pétales tombent sur l'écran
    /// tant que la carte est ouverte.
    ///
    /// Il n'y a pas de câble ici : tout est lu dans <see cref="Village"/> à chaque image.
    /// La carte attend qu'on lui demande d'avancer.
    /// </summary>
    public sealed class AgeReadyView : MonoBehaviour
    {
        /// <summary>
        /// The card never gets wider than this, and on narrow screens it shrinks to the screen
        /// width minus a 40-unit margin.
        /// </summary>
        private const float CardMaxWidth = 600f;
        /// <summary>
        /// The first half (17 petals) is drawn behind the card and the second half in front of it.
        /// </summary>
        private const int PetalCount = 34;
        private static readonly Color CardBack = new Color(1f, 0.97f, 0.9f, 1f);
        private static readonly Color Shadow = new Color(0f, 0f, 0f, 0.2f);
        private static readonly Color Ink = new Color(0.22f, 0.16f, 0.1f);
        private static readonly Color Soft = new Color(0.45f, 0.33f, 0.2f);
        private static readonly Color Go = new Color(0.3f, 0.62f, 0.3f, 1f);
        private static readonly Color GoEdge = new Color(0.18f, 0.42f, 0.2f, 1f);
        private static readonly Color Look = new Color(0.66f, 0.55f, 0.38f, 1f);
        private static readonly Color LookEdge = new Color(0.48f, 0.38f, 0.24f, 1f);
        // La couleur propre à chaque âge, prise dans les murs du village.
        private static readonly Color[] AgeColors =
        {
            new Color(0.65f, 0.29f, 0.16f), // terracotta — les Jardins de terre
            new Color(0.24f, 0.31f, 0.54f), // bleu nuit — la Cité d'étoiles
        };
        // Les pétales : roses, blancs légèrement bleutés et un peu de jaune d'hiver,
        // les couleurs de fleurs du village.
        private static readonly Color[] PetalColors =
        {
            new Color(1.00f, 0.62f, 0.78f),
            new Color(1.00f, 0.82f, 0.90f),
            new Color(1.00f, 0.98f, 0.95f),
            new Color(1.00f, 0.88f, 0.35f),
            new Color(0.95f, 0.45f, 0.62f),
        };
        private static readonly Color BannerBack = new Color(0.82f, 0.95f, 0.78f, 1f);
        private static readonly Color BannerEdge = new Color(0.25f, 0.55f, 0.30f, 1f);
        private static readonly Color BannerInk = new Color(0.10f, 0.28f, 0.12f);
        /// <summary>
        /// This is shared by every instance and built once, on the first read of PetalTexture.
        /// </summary>
        private static Texture2D _petalTexture;

        /// <summary>
        /// This list is handed to Village.AgeRequirements on every MissingText call and read back
        /// afterwards, so the same list object serves every frame.
        /// </summary>
        private readonly List<AgeRequirement> _requirements = new List<AgeRequirement>();
        private readonly Petal[] _petals = new Petal[PetalCount];
        private GameBootstrap _game;
        /// <summary>
        /// This stays false until the first repaint of the card, which scatters all petals over the
        /// full screen height; after that, petals only respawn above the top.
        /// </summary>
        private bool _petalsPlaced;
        /// <summary>
        /// The fixed seed makes the petals follow the same sequence of random values each run.
        /// </summary>
        private System.Random _random = new System.Random(1111);
        private GUIStyle _card;
        private GUIStyle _frame;
        private GUIStyle _title;
        private GUIStyle _text;
        private GUIStyle _action;
        private GUIStyle _later;
        private GUIStyle _banner;
        /// <summary>
        /// This is set by "Plus tard" and cleared by tapping the banner, or automatically when
        /// readiness switches on.
        /// </summary>
        private bool _collapsed;
        /// <summary>
        /// This holds the readiness seen on the last call that got past the visibility checks, not
        /// on the last frame.
        /// </summary>
        private bool _wasReady;

        public void Initialize(GameBootstrap game)
        {
            _game = game;
        }

        private void OnGUI()
        {
            // Nothing is drawn before Initialize, in the showcase, or while the menu or a
            // full-screen panel is open.
            if (_game == null || _game.IsShowcase || _game.IsMenuOpen || _game.IsFullScreenOpen || _game.Village == null)
            {
                return;
            }

            Village village = _game.Village;
            ResearchDef research = village.NextAgeResearch;
            // The card only exists after the next-age research is researched, and it also hides
            // during the tutorial and while a building is being placed or a build tool is open.
            if (research == null
                || !village.IsResearched(research)
                || village.Tutorial.IsActive
                || BuildController.IsPlacing || BuildController.IsToolOpen)
            {
                return;
            }

            // All coordinates below are in UiBlocker's scaled space (UiBlocker.Width and Height),
            // not raw pixels. A depth of -12 draws this above GUI elements that use a higher
            // depth.
            GUI.matrix = UiBlocker.Matrix;
            GUI.depth = -12;
            CreateStyles();

            // Because _wasReady only updates past the early returns, a change to ready that
            // happens while the card is hidden still reopens it on the next visible frame.
            bool ready = village.CanAdvanceAge;
            if (ready && !_wasReady)
            {
                _collapsed = false; // la recherche vient de finir : on le dit pour de bon
            }

            _wasReady = ready;
            // For example, at age 1 next is 2, which names the age to come and picks AgeColors[0].
            int next = village.Age + 1;

            if (_collapsed)
            {
                DrawBanner(village, research, ready, next);
                return;
            }

            DrawAnnouncement(village, research, ready, next);
        }

        private void DrawAnnouncement(Village village, ResearchDef research, bool ready, int next)
        {
            // For a screen 500 wide, width is 460 and inner is 412, which leaves a 24-unit text
            // margin on each side.
            float width = Mathf.Min(CardMaxWidth, UiBlocker.Width - 40f);
            float inner = width - 48f;
            // Next age 2 gives terracotta and 3 gives night blue; any later age clamps to the last
            // colour.
            Color edge = AgeColors[Mathf.Clamp(next - 2, 0, AgeColors.Length - 1)];
            string ageName = GameTexts.AgeName(next);
            string heading = "La recherche est terminée !";
            string narrative = ready
                ? "« " + GameTexts.ResearchName(research) + " » est trouvée, et tout est prêt : le village peut entrer dans " + ageName + "."
                : "« " + GameTexts.ResearchName(research) + " » est trouvée. Pour passer à " + ageName + ", il manque encore :";
            string missing = ready ? null : MissingText(village);
            string prompt = ready
                ? "Touche ici pour passer à " + ageName + " !"
                : "Touche ici pour voir les conditions";
            // Low screens shrink the fonts, padding, gaps and minimum button height together, so
            // the height computed below matches what gets drawn.
            bool low = UiBlocker.IsLow;
            _title.fontSize = low ? 24 : 32;
            _text.fontSize = low ? 15 : 18;
            _action.fontSize = low ? 18 : 22;
            float pad = low ? 12f : 22f;
            float headingHeight = _title.CalcHeight(new GUIContent(heading), inner);
            float narrativeHeight = _text.CalcHeight(new GUIContent(narrative), inner);
            float missingHeight = missing == null
                ? 0f
                : _text.CalcHeight(new GUIContent(missing), inner - 16f) + 6f;
            float buttonHeight = Mathf.Max(low ? 40f : 54f,
                _action.CalcHeight(new GUIContent(prompt), inner - 20f) + (low ? 10f : 16f));
            float gap = low ? 8f : 16f;
            // The height stacks the top pad, heading, 4, narrative, the optional missing block,
            // gap, button, 4, the 26-unit "Plus tard" row and an 8-unit bottom margin.
            float height = pad + headingHeight + 4f + narrativeHeight + missingHeight
                + gap + buttonHeight + 4f + 26f + 8f;
            // Sous le bandeau des cadeaux cachés, quand il y en a.
            float top = 76f + (_game.Gifts != null && village.HiddenGifts.Count > 0 ? 58f : 0f);
            // La carte tient dans la zone qui reste au-dessus de la barre du bas.
            float bottomLimit = UiBlocker.Height - BottomBar.ReservedHeight - 8f;
            // The card is centred vertically but kept within top and bottomLimit minus height. For
            // example, with Height 800 and bottomLimit 692, a 500-tall card centres at 150, inside
            // [76, 192]. A 700-tall card would centre at 50, but Max makes the range [76, 76], so
            // the top edge wins and the card runs past the bottom bar instead.
            float y = Mathf.Clamp(
                (UiBlocker.Height - height) * 0.5f,
                top,
                Mathf.Max(top, bottomLimit - height));
            Rect card = new Rect((UiBlocker.Width - width) * 0.5f, y, width, height);
            UiBlocker.Register(card);

            // Drawing happens only on Repaint, while layout and input events still run through the
            // buttons. Petals therefore move once per drawn frame.
            bool paint = Event.current.type == EventType.Repaint;
            if (paint)
            {
                MovePetals();
                DrawPetals(0, PetalCount / 2); // derrière la carte
                // _frame is reused with a swapped background: first a shadow offset by (3, 6),
                // then the age-coloured frame, then the cream card inset by 4, which leaves a
                // 4-unit coloured border.
                _frame.normal.background = UiTextures.RoundedRect(Shadow, Shadow);
                _frame.Draw(new Rect(card.x + 3f, card.y + 6f, card.width, card.height), false, false, false, false);
                _frame.normal.background = UiTextures.RoundedRect(edge, edge);
                _frame.Draw(card, false, false, false, false);
                _card.Draw(new Rect(card.x + 4f, card.y + 4f, card.width - 8f, card.height - 8f), false, false, false, false);
            }

            // Remettre à plus tard, dans le coin bas de la carte.
            Rect lateRect = new Rect(card.xMax - 24f - 130f, card.yMax - 8f - 26f, 130f, 26f);
            // This button must be handled before the card-wide button. A click it consumes never
            // reaches the card, and returning here skips both activation and the rest of the
            // drawing.
            if (GUI.Button(lateRect, "Plus tard", _later))
            {
                _collapsed = true;
                return;
            }

            // An invisible button covering the whole card makes a tap anywhere on it count as
            // activation. Its result is acted on only at the end, after the text and front petals
            // are drawn.
            bool activate = GUI.Button(card, GUIContent.none, GUIStyle.none);
            float rowY = card.y + pad;
            // The title colour is reassigned every frame because it follows the age to come.
            _title.normal.textColor = edge;
            GUI.Label(new Rect(card.x + 24f, rowY, inner, headingHeight), heading, _title);
            rowY += headingHeight + 4f;
            GUI.Label(new Rect(card.x + 24f, rowY, inner, narrativeHeight), narrative, _text);
            rowY += narrativeHeight;
            if (missing != null)
            {
                // The list of missing requirements is indented 16 units from the narrative and
                // nudged down 4 units, inside the 6 extra units reserved in missingHeight.
                GUI.Label(new Rect(card.x + 40f, rowY + 4f, inner - 16f, missingHeight), missing, _text);
                rowY += missingHeight;
            }

            rowY += gap;
            Rect go = new Rect(card.x + 24f, rowY, inner, buttonHeight);
            if (paint)
            {
                // Two fills form the button: a darker 2-unit edge, then the inner colour, which is
                // green when ready and brown otherwise.
                Fill(go, ready ? GoEdge : LookEdge);
                Fill(new Rect(go.x + 2f, go.y + 2f, go.width - 4f, go.height - 4f), ready ? Go : Look);
            }

            // This is only a label; its tap comes from the card-wide button.
            GUI.Label(go, prompt, _action);

            if (paint)
            {
                DrawPetals(PetalCount / 2, PetalCount); // devant — une fleur peut se poser sur le texte
            }

            if (!activate)
            {
                return;
            }

            if (ready)
            {
                // The game is saved only when AdvanceAge reports success.
                if (village.Actions.AdvanceAge())
                {
                    _game.SaveNow();
                }
            }
            else
            {
                // If the age isn't ready, tapping the card opens the research panel with a null
                // argument instead.
                _game.Research.Open(null);
            }
        }

        /// <summary>
        /// Ce qu'il reste à faire, conduite par les conditions mêmes de l'âge : ce qui est
        /// rempli n'est pas redit.
        /// </summary>
        private string MissingText(Village village)
        {
            // Only unmet requirements are listed, each prefixed with "· ". A newline goes between
            // entries but not before the first.
            village.AgeRequirements(_requirements);
            var builder = new StringBuilder();
            for (int i = 0; i < _requirements.Count; i++)
            {
                if (!_requirements[i].IsMet)
                {
                    builder.Append(builder.Length > 0 ? "\n" : string.Empty)
                        .Append("· ").Append(GameTexts.AgeRequirement(_requirements[i]));
                }
            }

            return builder.ToString();
        }

        private void DrawBanner(Village village, ResearchDef research, bool ready, int next)
        {
            // The bold and italic markup relies on _banner having richText enabled.
            string text = ready
                ? "« " + GameTexts.ResearchName(research)
                    + " » est terminée : <b>touche ici pour passer à " + GameTexts.AgeName(next) + " !</b>"
                : "« " + GameTexts.ResearchName(research) + " » est terminée. <i>Touche ici pour voir ce qui manque.</i>";
            float width = Mathf.Min(620f, UiBlocker.Width - 40f);
            // The banner sits at 90 units and moves down 54 when the hidden-gifts strip is
            // present.
            float top = 90f + (_game.Gifts != null && village.HiddenGifts.Count > 0 ? 54f : 0f);
            float height = _banner.CalcHeight(new GUIContent(text), width);
            // The banner is kept at least 40 units tall even when the text is a single short line.
            Rect rect = new Rect((UiBlocker.Width - width) * 0.5f, top, width, Mathf.Max(40f, height));
            UiBlocker.Register(rect);

            if (Event.current.type == EventType.Repaint)
            {
                // A 3-unit border comes from filling a slightly larger rect in the edge colour
                // first.
                Fill(new Rect(rect.x - 3f, rect.y - 3f, rect.width + 6f, rect.height + 6f), BannerEdge);
                Fill(rect, BannerBack);
            }

            // The whole banner is a button, and tapping it shows the full card again on the next
            // frame.
            if (GUI.Button(rect, text, _banner))
            {
                _collapsed = false;
            }
        }

        /// <summary>
        /// Les pétales, eux aussi rendus au pixel : chacun porte son oscillation (on
        /// tombe en penchant d'un côté, en oscillant) et sa rotation propres ; un pétale
        /// qui sort par le bas revient par le haut.
        /// </summary>
        private struct Petal
        {
            public Vector2 Position;
            /// <summary>
            /// Downward speed in UI units per second.
            /// </summary>
            public float Fall;
            /// <summary>
            /// Amplitude of the sideways speed.
            /// </summary>
            public float Sway;
            /// <summary>
            /// Offset into the sine so that petals don't sway in step.
            /// </summary>
            public float Phase;
            public float Angle;
            /// <summary>
            /// Rotation speed in degrees per second, which can be negative.
            /// </summary>
            public float Spin;
            /// <summary>
            /// Petal width; the height is 0.64 of this.
            /// </summary>
            public float Size;
            public Color Color;
        }

        private void MovePetals()
        {
            // Petals move across the whole UI area, not just the card.
            Rect screen = UiBlocker.FullScreen;
            if (!_petalsPlaced)
            {
                // The first placement spreads petals over the full height so the screen isn't
                // empty at the start.
                for (int i = 0; i < PetalCount; i++)
                {
                    _petals[i] = NewPetal(screen, screen.y + (float)_random.NextDouble() * screen.height);
                }

                _petalsPlaced = true;
            }

            // Unscaled time keeps the petals falling even when game time is paused. Capping the
            // step at 0.1 s stops a long frame from making them jump.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            float now = Time.unscaledTime;
            for (int i = 0; i < PetalCount; i++)
            {
                Petal petal = _petals[i];
                petal.Position.y += petal.Fall * dt;
                // The sideways velocity is sin(1.3·t + Phase)·Sway, so each petal swings left and
                // right with a period of about 4.8 s.
                petal.Position.x += Mathf.Sin(now * 1.3f + petal.Phase) * petal.Sway * dt;
                petal.Angle += petal.Spin * dt;
                // Once a petal is 20 units below the bottom, it is replaced by a fresh random
                // petal 20 units above the top.
                if (petal.Position.y > screen.yMax + 20f)
                {
                    petal = NewPetal(screen, screen.y - 20f);
                }

                // Petal is a struct, so the modified copy has to be written back into the array.
                _petals[i] = petal;
            }
        }

        private Petal NewPetal(Rect screen, float y)
        {
            // The ranges are: fall 28–62, sway 18–44, phase 0–6.28, angle 0–360°, spin −70 to 70
            // °/s, size 14–24, and a colour picked from the five in PetalColors.
            return new Petal
            {
                Position = new Vector2(screen.x + (float)_random.NextDouble() * screen.width, y),
                Fall = 28f + (float)_random.NextDouble() * 34f,
                Sway = 18f + (float)_random.NextDouble() * 26f,
                Phase = (float)_random.NextDouble() * 6.28f,
                Angle = (float)_random.NextDouble() * 360f,
                Spin = ((float)_random.NextDouble() - 0.5f) * 140f,
                Size = 14f + (float)_random.NextDouble() * 10f,
                Color = PetalColors[_random.Next(PetalColors.Length)],
            };
        }

        private void DrawPetals(int from, int to)
        {
            Texture2D texture = PetalTexture;
            Matrix4x4 baseMatrix = GUI.matrix;
            Color baseColor = GUI.color;
            for (int i = from; i < to; i++)
            {
                Petal petal = _petals[i];
                // Composing onto the current matrix keeps UiBlocker's scaling and rotates the
                // petal about its own position.
                GUI.matrix = baseMatrix * Matrix4x4.TRS(
                    new Vector3(petal.Position.x, petal.Position.y, 0f),
                    Quaternion.Euler(0f, 0f, petal.Angle),
                    Vector3.one);
                GUI.color = petal.Color;
                // The rect is centred on the origin. For example, a size of 20 gives a 20 × 12.8
                // rect starting at (−10, −6.4).
                GUI.DrawTexture(new Rect(-petal.Size * 0.5f, -petal.Size * 0.32f, petal.Size, petal.Size * 0.64f), texture);
            }

            // The matrix and colour are restored so that later GUI calls aren't rotated or tinted.
            GUI.matrix = baseMatrix;
            GUI.color = baseColor;
        }

        /// <summary>
        /// Le pétale, au pixel : une ellipse aux contours estompés, une moitié
        /// resserrée — la rotation lue dans sa forme.
        /// </summary>
        private static Texture2D PetalTexture
        {
            get
            {
                if (_petalTexture != null)
                {
                    return _petalTexture;
                }

                const int size = 48;
                // Clamp wrapping keeps the transparent edge from bleeding across the sides under
                // bilinear filtering.
                _petalTexture = new Texture2D(size, size, TextureFormat.RGBA32, false)
                {
                    hideFlags = HideFlags.HideAndDontSave,
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                };
                var pixels = new Color[size * size];
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        // This maps pixel centres to the range −1 to 1 on both axes.
                        float u = ((x + 0.5f) / size) * 2f - 1f;
                        float v = ((y + 0.5f) / size) * 2f - 1f;
                        // For u > 0 the vertical radius shrinks linearly, down to 0.65 at the
                        // right edge, which narrows one half of the shape.
                        float taper = 1f - 0.35f * Mathf.Max(0f, u); // plus étroit d'un côté
                        float distance = Mathf.Sqrt(u * u + (v / taper) * (v / taper));
                        // Alpha is fully opaque up to a distance of 0.875 and fades to zero at 1;
                        // for example, a distance of 0.95 gives 0.4.
                        float alpha = Mathf.Clamp01((1f - distance) * 8f);
                        // Brightness runs from 1 at the centre to 0.85 at the rim. Because it is
                        // grey, GUI.color alone sets each petal's hue.
                        float veil = Mathf.Lerp(0.85f, 1f, 1f - distance); // le centre plus lumineux
                        pixels[y * size + x] = new Color(veil, veil, veil, alpha);
                    }
                }

                _petalTexture.SetPixels(pixels);
                // The pixel data is uploaded with no mipmap update, since the texture was created
                // without mipmaps.
                _petalTexture.Apply(false);
                return _petalTexture;
            }
        }

        private void CreateStyles()
        {
            // Styles are built once, on the first visible OnGUI call, because GUI.skin can only be
            // read inside OnGUI.
            if (_card != null)
            {
                return;
            }

            // The 20-unit border keeps the rounded corners unstretched when the texture is
            // stretched to the card size.
            const int border = 20; // le coin arrondi rendu au pixel : rien que la couleur de la bordure
            _card = new GUIStyle { border = new RectOffset(border, border, border, border) };
            _card.normal.background = UiTextures.RoundedRect(CardBack, CardBack);
            // _frame gets no background here; DrawAnnouncement assigns one just before each draw.
            _frame = new GUIStyle { border = new RectOffset(border, border, border, border) };
            _title = new GUIStyle(GUI.skin.label)
            {
                font = MenuStyles.TitleFont,
                fontSize = 32,
                alignment = TextAnchor.MiddleCenter,
                wordWrap = true,
            };
            _text = new GUIStyle(GUI.skin.label)
            {
                fontSize = 18,
                alignment = TextAnchor.UpperCenter,
                wordWrap = true,
                richText = true,
            };
            _text.normal.textColor = Ink;
            _action = new GUIStyle(GUI.skin.label)
            {
                font = MenuStyles.BoldFont,
                fontSize = 22,
                alignment = TextAnchor.MiddleCenter,
                wordWrap = true,
            };
            _action.normal.textColor = Color.white;
            _later = new GUIStyle(GUI.skin.label)
            {
                fontSize = 15,
                alignment = TextAnchor.MiddleRight,
                fontStyle = FontStyle.Italic,
            };
            // Setting every state's colour keeps label-based buttons from changing colour when
            // hovered or pressed.
            SetTextColor(_later, Soft);
            _banner = new GUIStyle(GUI.skin.label)
            {
                fontSize = 17,
                padding = new RectOffset(10, 10, 6, 6),
                alignment = TextAnchor.MiddleCenter,
                richText = true,
                wordWrap = true,
            };
            SetTextColor(_banner, BannerInk);
        }

        private static void SetTextColor(GUIStyle style, Color color)
        {
            style.normal.textColor = color;
            style.hover.textColor = color;
            style.active.textColor = color;
            style.focused.textColor = color;
        }

        /// <summary>
        /// This tints the white texture to paint a solid rect, then restores the previous GUI
        /// colour.
        /// </summary>
        private static void Fill(Rect rect, Color color)
        {
            Color previous = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = previous;
        }
    }
}

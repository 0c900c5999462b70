using System.Collections.Generic;
using PribeVio.Simulation;
using Sim = PribeVio.Simulation;
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>
    /// Un petit écran permanent qui liste les chantiers en cours. Chaque ligne montre le nom
    /// du chantier et une barre de progression, ou « matériaux… » tant que tout n'est pas
    /// livré. Cliquer une ligne recadre la caméra sur le chantier et l'inspecte.
    /// </summary>
    public sealed class SitesView : MonoBehaviour
    {
        private const float MinWidth = 230f;
        private const float RowHeight = 24f;
        private const float BarWidth = 72f;

        /// <summary>
        /// Le nombre maximal de lignes affichées. Au-delà, la dernière ligne résume les
        /// chantiers restants. Un espace au sol, qui regroupe tous ses morceaux, compte pour
        /// une seule ligne.
        /// </summary>
        private const int MaxRows = 8;

        private readonly List<Building> _sites = new List<Building>();

        private readonly List<Row> _rows = new List<Row>();

        /// <summary>
        /// Le haut de la liste, en points GUI, ou <see cref="float.MaxValue"/> quand elle
        /// n'est pas affichée.
        /// </summary>
        public static float Top { get; private set; } = float.MaxValue;

        private static readonly Color Back = new Color(0.98f, 0.95f, 0.88f, 0.28f);
        private static readonly Color BarBack = new Color(0.10f, 0.08f, 0.06f, 0.55f);
        private static readonly Color BarFill = new Color(1f, 0.80f, 0.35f, 1f);
        private static readonly Color Ink = new Color(0.13f, 0.10f, 0.07f);

        private GameBootstrap _game;
        private GUIStyle _name;
        private GUIStyle _waiting;

        public void Initialize(GameBootstrap game)
        {
            _game = game;
        }

        /// <summary>
        /// Un chantier achevé ou détruit sort tout seul de <see cref="Sim.Village.Buildings"/> :
        /// la ligne disparaît le tic suivant, sans rien à nettoyer ici.
        /// </summary>
        private void OnGUI()
        {
            // Top goes back to float.MaxValue at each Layout pass, so if the panel returns early
            // below, it still reads as hidden for that frame.
            bool place = Event.current.type == EventType.Layout;
            if (place)
            {
                Top = float.MaxValue;
            }
            if (WelcomeView.IsShowing || _game.IsFullScreenOpen)
            {
                return;
            }

            // The list is rebuilt from the village on every GUI event, so a finished or destroyed
            // site drops out with no bookkeeping here.
            _sites.Clear();
            IReadOnlyList<Building> buildings = _game.Village.Buildings;
            for (int i = 0; i < buildings.Count; i++)
            {
                if (buildings[i].IsConstructionSite)
                {
                    _sites.Add(buildings[i]);
                }
            }
            if (_sites.Count == 0)
            {
                return;
            }
            GroupRows();

            GUI.depth = -5;
            GUI.matrix = UiBlocker.Matrix;
            _name ??= new GUIStyle(GUI.skin.label)
            {
                fontSize = 13,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                clipping = TextClipping.Clip,
                wordWrap = false,
            };
            _name.normal.textColor = Ink;
            _waiting ??= new GUIStyle(_name) { fontSize = 12, fontStyle = FontStyle.Italic, alignment = TextAnchor.MiddleRight };
            _waiting.normal.textColor = new Color(0.30f, 0.24f, 0.17f);

            float height = UiBlocker.Height;
            bool columnOpen = BottomBar.IsColumnOpen;
            // The bottom edge follows the bottom bar. With the column open, it sits 6 points above
            // the screen bottom and the panel moves right to clear the column.
            float bottom = columnOpen
                ? height - 6f
                : (BottomBar.IsColumn ? BottomBar.ColumnButton(UiBlocker.Width, height).y : BottomBar.Left(UiBlocker.Width, height).y) - 8f;
            float left = columnOpen ? 144f : 6f;
            // At most MaxRows rows are drawn. When there are more groups, the last drawn row
            // becomes the summary row.
            int count = Mathf.Min(_rows.Count, MaxRows);
            float textWidth = 0f;
            for (int i = 0; i < count; i++)
            {
                // The widest label sets the panel width, which never drops below MinWidth. The
                // extra 28 points leave room for the bar and the margins.
                textWidth = Mathf.Max(textWidth, _name.CalcSize(new GUIContent(RowName(i))).x);
            }
            float width = Mathf.Max(MinWidth, textWidth + BarWidth + 28f);
            // Grandit vers le haut à partir de son bord inférieur.
            Rect rect = new Rect(left, bottom - count * RowHeight - 8f, width, count * RowHeight + 8f);
            UiBlocker.Register(rect);

            // Top is known from Layout on; drawing shows only on Repaint.
            bool paint = Event.current.type == EventType.Repaint;
            if (place)
            {
                Top = rect.y;
            }
            if (paint) Fill(rect, Back);

            // Rows stack upward: row 0 is the lowest, just above the bottom edge, and each later
            // row sits RowHeight higher.
            float y = bottom - 4f - RowHeight;
            for (int i = 0; i < count; i++)
            {
                Row site = _rows[i];
                bool more = IsMoreRow(i);
                Rect row = new Rect(rect.x, y, width, RowHeight);
                // The invisible button runs on every event type so clicks register. The summary
                // row is not clickable because it stands for several sites.
                if (!more && GUI.Button(row, GUIContent.none, GUIStyle.none))
                {
                    Show(site.Site);
                }
                // Outside Repaint, only the click handling runs; y still has to step so the button
                // rectangles line up with the drawn rows.
                if (!paint)
                {
                    y -= RowHeight;
                    continue;
                }
                GUI.Label(new Rect(rect.x + 8f, y, width - BarWidth - 20f, RowHeight), RowName(i), _name);
                if (!more && !site.Delivered)
                {
                    // Les matériaux n'ont pas tous atteint le chantier : on l'affiche à la
                    // place de la barre.
                    GUI.Label(new Rect(rect.xMax - BarWidth - 8f, y, BarWidth + 4f, RowHeight), "matériaux…", _waiting);
                }
                else if (!more)
                {
                    Rect bar = new Rect(rect.xMax - BarWidth - 8f, y + RowHeight * 0.5f - 4f, BarWidth, 8f);
                    Fill(bar, BarBack);
                    // Progress is clamped to 0..1 so the fill never spills past the bar. The
                    // 1-point inset keeps a dark border around the fill.
                    Fill(new Rect(bar.x + 1f, bar.y + 1f, (bar.width - 2f) * Mathf.Clamp01(site.Progress), bar.height - 2f), BarFill);
                }
                y -= RowHeight;
            }
        }

        /// <summary>
        /// Centre la caméra sur le chantier (ou sur l'espace au sol auquel il appartient) et
        /// l'ouvre dans le contrôleur de construction.
        /// </summary>
        private void Show(Building site)
        {
            // A piece that belongs to a ground space is framed and inspected through that space,
            // not through the single piece.
            Building focus = site.Farm != null ? site.Farm : site;
            _game.CameraRig?.LookAt(WorldSpace.FlatFootprintCenter(focus, 0f));
            _game.GetComponent<BuildController>()?.Inspect(focus);
        }

        private bool IsMoreRow(int i)
        {
            return i == MaxRows - 1 && _rows.Count > MaxRows;
        }

        /// <summary>
        /// Le texte d'une ligne : le nom du chantier, son niveau visé pour une amélioration,
        /// et le nombre de morceaux regroupés. Quand il y a trop de lignes, la dernière
        /// résume toutes les autres.
        /// </summary>
        private string RowName(int i)
        {
            if (IsMoreRow(i))
            {
                // The summary row takes the place of the last visible row, so it counts that row
                // too. Example: 10 groups with MaxRows 8 gives 10 - 8 + 1 = 3 others.
                return "… et " + (_rows.Count - MaxRows + 1) + " autres chantiers";
            }
            Row site = _rows[i];
            string name = GameTexts.Name(site.Site.Def.Id);
            if (site.Site.IsUpgrading)
            {
                name += " → niv. " + site.Site.UpgradeTargetLevel;
            }
            if (site.Count <= 1)
            {
                return name;
            }
            return name + " × " + site.Count;
        }

        /// <summary>
        /// Regroupe en une ligne les morceaux au sol d'un même espace et d'une même sorte ;
        /// les autres chantiers gardent une ligne chacun.
        /// </summary>
        private void GroupRows()
        {
            _rows.Clear();
            for (int i = 0; i < _sites.Count; i++)
            {
                Building site = _sites[i];
                int row = -1;
                // Only ground pieces are merged; every other site keeps its own row even when it
                // shares a def.
                if (site.Def.IsGround)
                {
                    for (int r = 0; r < _rows.Count && row < 0; r++)
                    {
                        // Pieces merge only when both the Farm and the Def are the same reference.
                        // Two ground pieces whose Farm is null also match each other.
                        if (ReferenceEquals(_rows[r].Site.Farm, site.Farm) && ReferenceEquals(_rows[r].Site.Def, site.Def))
                        {
                            row = r;
                        }
                    }
                }
                if (row < 0)
                {
                    // The first piece found stays the row's Site, so clicks and the label use that
                    // piece.
                    _rows.Add(new Row { Site = site, Count = 1, Progress = site.WorkProgress, Delivered = site.IsFullyDelivered });
                    continue;
                }
                Row grouped = _rows[row];
                // This is a running mean of WorkProgress. Example: a row at 0.5 over 1 piece, plus
                // a piece at 1.0, gives (0.5 * 1 + 1.0) / 2 = 0.75.
                grouped.Progress = (grouped.Progress * grouped.Count + site.WorkProgress) / (grouped.Count + 1);
                grouped.Count++;
                // A group counts as delivered only if every one of its pieces is fully delivered.
                grouped.Delivered &= site.IsFullyDelivered;
                // Row is a struct, so the changed copy has to be written back into the list.
                _rows[row] = grouped;
            }
        }

        /// <summary>
        /// Une ligne regroupée : le premier morceau, pour le recadrage et l'inspection, le
        /// nombre de morceaux, la part moyenne de travaux terminée et si tout est livré.
        /// </summary>
        private struct Row
        {
            public Building Site;
            public int Count;
            public float Progress;
            public bool Delivered;
        }

        private static void Fill(Rect rect, Color color)
        {
            Color prev = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = prev;
        }
    }
}

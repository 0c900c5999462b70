/*
 * Draws the build controller's on-screen tool UI: the row of buildings for a tab, the path and
 * demolish buttons, and the floating panel for whichever tool is running (zone clearing, path
 * drawing or placing a building). These methods are immediate-mode GUI code, so they run on every
 * GUI event and read shared state each time: _selected, _pathTool, _demolishing, _clearer,
 * _pathDrawer, _ghostOrigin and _facing. Buttons change that state through SetDemolishing,
 * SetPathTool, Confirm, Select and Rotate. Each tool panel and each round button registers its
 * rect with UiBlocker before it is drawn. Round buttons are built from a disc texture plus thick
 * strokes, or from an arrow texture generated once and cached.
 */
using PribeVio.Simulation;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.World;
using UnityEngine;

namespace PribeVio.Game
{
    public sealed partial class BuildController : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds _row in two passes. Pass 0 takes items already unlocked by research and pass 1
        /// takes the rest, so researched items come first and each group keeps subtab order. The
        /// Contains check keeps only the first occurrence of an item listed in several subtabs.
        /// Example: subtab items A (not researched), B and C (researched) give B, C, A.
        /// </summary>
        private void FillRow(Tab tab)
        {
            // _row is reused between calls, so it is emptied first; without this the rows of
            // earlier tabs would pile up.
            _row.Clear();
            var village = _game.Village;
            for (var pass = 0; pass < 2; pass++)
            {
                for (var i = 0; i < tab.SubTabs.Length; i++)
                {
                    var items = tab.SubTabs[i].Items;
                    for (var j = 0; j < items.Count; j++)
                        if (village.IsUnlockedByResearch(items[j].Def) == (pass == 0)
                            && !_row.Contains(items[j]))
                            _row.Add(items[j]);
                }
            }
        }

        /// <summary>
        /// Draws one of the two tool buttons. A click on Demolish toggles it. A click on the path
        /// tool stops any running path mode, not only Draw; when none is running it starts drawing
        /// with the village's current DrawnPathKind.
        /// </summary>
        private void DrawTool(Tool tool, Rect rect)
        {
            var icon = _icons.Get(tool == Tool.DrawPath ? "outil-chemin" : "outil-raser");
            var lit = IsCurrent(tool);
            if (lit) GUI.Box(rect, GUIContent.none, _itemLit); // l'outil actif, comme le bâtiment de la pose
            if (icon != null)
            {
                // Fits a square icon with a 4 px margin, centred on the smaller side. Example: a
                // 60×50 rect gives a 46 px icon.
                var side = Mathf.Min(rect.width, rect.height) - 4f;
                GUI.DrawTexture(new Rect(rect.center.x - side / 2f, rect.center.y - side / 2f, side, side), icon);
            }
            // The text labels are used only when the icon texture is missing; otherwise the button
            // carries no text and the icon shows through.
            var text = icon == null ? tool == Tool.DrawPath ? "Chemin" : "Raser" : string.Empty;
            // The invisible or styled button is drawn after the icon so it catches the click on
            // top of it; the method stops here when nothing was pressed.
            if (!GUI.Button(rect, text, lit ? _toolChosen : _toolStyle)) return;
            if (tool == Tool.Demolish) SetDemolishing(!_demolishing);
            // Un second appui arrête le chemin.
            else if (_pathTool != PathTool.None) SetPathTool(PathTool.None);
            else StartPathTool(_game.Village.DrawnPathKind);
        }

        /// <summary>
        /// Draws one building cell: a highlight when it is being placed or its sheet is open, then
        /// the icon, then the name, then a research overlay. It also records the press that starts
        /// on it.
        /// </summary>
        private void DrawItem(Item item, Rect rect)
        {
            var def = item.Def;
            var unlocked = _game.Village.IsUnlocked(def);
            if (ReferenceEquals(def, _selected) || ReferenceEquals(def, _info))
                // La pose en cours, ou la fiche à l'écran.
                GUI.Box(rect, GUIContent.none, _itemLit);

            var e = Event.current;
            // A press is taken only when no other item is already held (_pressed is null). Use()
            // consumes the event so later controls in this pass do not react to the same press.
            if (e.type == EventType.MouseDown && rect.Contains(e.mousePosition) && _pressed == null)
            {
                _pressed = def;
                e.Use();
            }

            var texture = _icons.Get(def.Id);
            // Le bâtiment pas encore débloqué s'affiche fondu.
            var tint = GUI.color;
            if (!unlocked) GUI.color = new Color(1f, 1f, 1f, 0.35f);
            // Leaves 26 px at the bottom for the name label. Example: an 80×110 rect gives min(84,
            // 76) = 76 px.
            var side = Mathf.Min(rect.height - 26f, rect.width - 4f);
            if (texture != null)
                GUI.DrawTexture(new Rect(rect.x + (rect.width - side) * 0.5f, rect.y, side, side), texture);
            GUI.Label(new Rect(rect.x - 2f, rect.yMax - 26f, rect.width + 4f, 26f), GameTexts.Name(def.Id), _itemName);
            GUI.color = tint;
            // The overlay appears only when the item is locked and its research is not done yet. A
            // locked item whose research is done is faded without text.
            if (!unlocked && !_game.Village.IsUnlockedByResearch(def))
            {
                var text = "À rechercher :\n" + GameTexts.ResearchName(def.UnlockResearch);
                // The text height is clamped between one label line (26) and the icon area (rect
                // height minus 26), so the overlay never runs over the name.
                var textHeight = Mathf.Clamp(_itemResearch.CalcHeight(new GUIContent(text), rect.width + 4f), 26f,
                    rect.height - 26f);
                var textRect = new Rect(rect.x - 2f, rect.y - 2f, rect.width + 4f, textHeight);
                FillRect(textRect, new Color(0.2f, 0.14f, 0.09f, 0.55f));
                GUI.Label(textRect, text, _itemResearch);
            }
        }

        /// <summary>
        /// A tab counts as unlocked when any of its subtabs is; a tab with no subtabs is not.
        /// </summary>
        private bool IsUnlocked(Tab tab)
        {
            for (var i = 0; i < tab.SubTabs.Length; i++)
                if (IsUnlocked(tab.SubTabs[i])) return true;
            return false;
        }

        private bool IsUnlocked(SubTab sub)
        {
            // Outside an active tutorial, any subtab that has items counts. During the tutorial,
            // at least one of its items must itself be unlocked. An empty subtab is never
            // unlocked.
            if (!_game.Village.Tutorial.IsActive && sub.Items.Count > 0) return true;
            for (var i = 0; i < sub.Items.Count; i++)
                if (_game.Village.IsUnlocked(sub.Items[i].Def)) return true;
            return false;
        }

        /// <summary>
        /// True when the building being placed belongs to any subtab of this tab.
        /// </summary>
        private bool TabHasCurrentTool(Tab tab)
        {
            for (var i = 0; i < tab.SubTabs.Length; i++)
                for (var j = 0; j < tab.SubTabs[i].Items.Count; j++)
                    if (IsCurrent(tab.SubTabs[i].Items[j])) return true;
            return false;
        }

        private bool IsCurrent(Item item) => ReferenceEquals(item.Def, _selected);

        /// <summary>
        /// The path button lights only in Draw mode, while a click on it (see DrawTool) stops any
        /// path mode other than None.
        /// </summary>
        private bool IsCurrent(Tool tool) => tool == Tool.DrawPath
            ? _pathTool == PathTool.Draw : _demolishing;
        /// <summary>Une pose, un tracé ou une démolition est en cours.</summary>
        private bool IsToolActive() => _selected != null || _pathTool != PathTool.None || _demolishing;

        /// <summary>Le panneau de la zone à vider et ses boutons.</summary>
        private void DrawDemolishPanel(float width, float bottom)
        {
            // Before the first corner is touched, _demolishNote replaces the default instructions
            // when it is set.
            const float panelWidth = 320f;
            string text;
            var hasSomethingToRaze = false;
            if (!_clearer.HasAnchor)
                text = _demolishNote ?? "Touche un premier coin de la zone à vider.\n"
                    + "<size=12>Bâtiments, chemins, arbres, buissons et pierres partent ; les gros rochers et l'eau "
                    + "restent. Plus aucun arbre n'y repoussera.</size>";
            else
            {
                // A null summary means the zone holds nothing to raze. That flag disables the Raze
                // button below, and the line about kept objects is added only when Summary.Kept is
                // positive.
                var summary = GameTexts.ClearSummary(_clearer.Summary);
                hasSomethingToRaze = summary != null;
                text = "Touche l'autre coin (encore, pour l'ajuster).\n"
                    + (hasSomethingToRaze ? "<b>Partira :</b> " + summary + "." : "Rien à raser dans cette zone.")
                    + (_clearer.Summary.Kept > 0
                        ? "\n<size=12>Les gros rochers, l'Arbre de vie et les caisses de départ restent.</size>"
                        : "");
            }
            var style = ToolText();
            // The height is the text wrapped at 280 px plus 100 px for the title and buttons. It
            // is capped so the panel top never rises above ItemWidth. Example: text 80, bottom
            // 600, ItemWidth 90 gives min(180, 510) = 180, so the panel spans 420 to 600.
            var height = Mathf.Min(style.CalcHeight(new GUIContent(text), panelWidth - 40f) + 100f,
                bottom - ItemWidth);
            var panel = new Rect(width - panelWidth - 10f, bottom - height, panelWidth, height);
            UiBlocker.Register(panel);
            DrawToolBackground(panel);
            GUILayout.BeginArea(new Rect(panel.x + 10f, panel.y + 6f, panel.width - 20f, panel.height - 12f));
            GUILayout.Label("<b>Raser une zone</b>", style);
            // The drag is applied in area-local coordinates before the scroll view opens, so a
            // finger drag scrolls long text once the height cap has cut it.
            _clearScroll = _clearDrag.Apply(new Rect(0f, 0f, panel.width - 20f, panel.height - 12f), _clearScroll);
            _clearScroll = GUILayout.BeginScrollView(_clearScroll);
            GUILayout.Label(text, style);
            GUILayout.EndScrollView();
            GUILayout.BeginHorizontal();
            if (_clearer.HasAnchor)
            {
                // GUI.enabled is reset right after this button; otherwise the Restart and Finish
                // buttons would be greyed out too.
                GUI.enabled = hasSomethingToRaze;
                if (GUILayout.Button("Raser", _sheetButton, GUILayout.Height(32f))) ConfirmClear();
                GUI.enabled = true;
                if (GUILayout.Button("Recommencer", _sheetButton, GUILayout.Height(32f))) _clearer.Begin();
            }
            if (GUILayout.Button("Terminer", _sheetButton, GUILayout.Height(32f))) SetDemolishing(false);
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
        }

        /// <summary>
        /// Sous le tuto quand le panneau tient entier sous lui ; sinon à droite, en haut sur mobile (sauf pour
        /// les gauchers), en bas ailleurs.
        /// </summary>
        private static Rect ToolPanel(float width, float bottom, float height)
        {
            // A tutorial panel width of zero means no tutorial panel is shown. Example: tutorial
            // yMax 200, height 150, bottom 600 gives 362 ≤ 600, so the panel goes at y 212 with
            // the tutorial's x and width. Otherwise it uses a 290 px column 10 px from the right
            // edge.
            var tutorial = TutorialView.PanelRect;
            if (tutorial.width > 0f && tutorial.yMax + 12f + height <= bottom)
                return new Rect(tutorial.x, tutorial.yMax + 12f, tutorial.width, height);
            var top = Application.isMobilePlatform && !GameSettings.LeftHanded ? ItemWidth : bottom - height;
            return new Rect(width - 300f, top, 290f, height);
        }

        /// <summary>
        /// Built once and cached. Rich text is needed for the &lt;b&gt; and &lt;size&gt; tags, and
        /// word wrap is needed for CalcHeight to measure the wrapped height used by every panel.
        /// </summary>
        private GUIStyle ToolText()
        {
            CreateSheetStyles();
            if (_toolText != null) return _toolText;
            _toolText = new GUIStyle(_label) { richText = true, wordWrap = true };
            _toolText.normal.textColor = _toolText.hover.textColor = Ink;
            return _toolText;
        }

        /// <summary>Le fond sable des panneaux d'outil, bordé d'un liseré.</summary>
        private static void DrawToolBackground(Rect panel)
        {
            // The larger edge colour is drawn first and sand over it, leaving a 2 px border on
            // every side.
            FillRect(new Rect(panel.x - 2f, panel.y - 2f, panel.width + 4f, panel.height + 4f), SandEdge);
            FillRect(panel, Sand);
        }

        /// <summary>Le panneau du chemin qu'on trace.</summary>
        private void DrawPathPanel(float width, float bottom)
        {
            // The message is chosen in priority order: festival ground, then any refusal, then a
            // restart elsewhere, then no start tile yet, then the ongoing instructions.
            var text = _pathDrawer.TappedFestivalGround
                ? GameTexts.Placement(PlacementResult.TooCloseToTree) + ". Touche une case en dehors de la place."
                : _pathDrawer.Refusal != PlacementResult.Ok
                    ? GameTexts.Placement(_pathDrawer.Refusal, _pathDrawer.RefusalMissing, _game.Village.Settings)
                    + ". Les cases grises ne se construisent pas."
                    : _pathDrawer.RestartedElsewhere
                        ? "Nouveau départ ici. Touche une case grise pour tracer, ou la case blanche du départ pour terminer."
                        : !_pathDrawer.HasAnchor
                            ? "Touche la case de départ. Les bâtisseurs construiront chaque case tracée "
                              + "(les arbres et les buissons qui y sont partiront)."
                            : "Touche une case grise pour tracer jusqu'à elle, ailleurs pour repartir d'un autre "
                              + "point, ou la case blanche du départ pour terminer.";
            var style = ToolText();
            // The low layout measures at 290 px plus 74. The other layout measures at 270 px plus
            // DrawerItemHeight, and is never shorter than 140.
            var paperHeight = UiBlocker.IsLow
                ? style.CalcHeight(new GUIContent(text), 290f) + 74f
                : Mathf.Max(140f, style.CalcHeight(new GUIContent(text), 270f) + DrawerItemHeight);
            var panel = ToolPanel(width, bottom, paperHeight);
            UiBlocker.Register(panel);
            DrawToolBackground(panel);
            GUILayout.BeginArea(new Rect(panel.x + 10f, panel.y + 6f, panel.width - 20f, panel.height - 12f));
            // A stone path shows the floored paving budget, with plural endings from 2 upward, and
            // the number of tiles that can still be reached. Example: a budget of 1.7 reads "1
            // pavé libre"; a budget of 2.0 reads "2 pavés libres"; 0 reachable tiles reads "plus
            // aucune case".
            if (_pathDrawer.Kind == PathKind.Stone)
            {
                var reachable = _game.Village.PavableTiles;
                GUILayout.Label(string.Format("<b>Chemin pavé</b>  <size=12>1 pavé la case · {0} pavé",
                        Mathf.FloorToInt(_game.Village.PavingBudget))
                    + (_game.Village.PavingBudget >= 2f ? "s" : "") + " libre"
                    + (_game.Village.PavingBudget >= 2f ? "s" : "") + " : "
                    + (reachable > 0 ? string.Format("{0} case{1} au plus", reachable, reachable > 1 ? "s" : "")
                        : "plus aucune case") + "</size>", style);
            }
            else
                GUILayout.Label("<b>Chemin</b>  <size=12>gratuit</size>", style);
            GUILayout.Label(text, style);
            // The flexible space pushes the Finish button to the bottom of the panel whatever the
            // text height.
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Terminer", _sheetButton, GUILayout.Height(32f)))
                SetPathTool(PathTool.None);
            GUILayout.EndArea();
        }

        /// <summary>
        /// Le texte de la pose : seule la maison des bâtisseurs agrandit la zone portée par la frontière dorée
        /// (ses cases passent en vert). Les autres bâtiments n'ont rien à dire à ce sujet.
        /// </summary>
        private string BuilderGainText()
        {
            // Requires _selected to be non-null. It is called only from the placement sentence,
            // which exists only while a building is selected.
            if (!_selected.IsBuilderBase) return "";
            var gain = _blockedTiles.PreviewGain;
            return gain > 0
                ? string.Format(" Ici, elle ajoute {0} cases à la zone des bâtisseurs (en vert), une fois terminée.",
                    gain)
                : " Ici, elle n'ajoute aucune case à la zone des bâtisseurs : pose-la plus près de la frontière dorée.";
        }

        /// <summary>
        /// Le texte de la pose : ce qu'elle rase sur sa place est perdu, et ça se dit avant de confirmer.
        /// </summary>
        private string ClearedNatureText()
        {
            // Counted at the current ghost origin and facing, so the sentence follows the ghost as
            // it moves or turns. 0 gives an empty string, 1 the singular form, more the plural.
            var cleared = _game.Village.CountClearedByBuilding(_selected, _ghostOrigin, _facing);
            return cleared == 0
                ? ""
                : cleared == 1
                    ? " Sa pose rase l'arbre, le buisson ou la pierre de sa place : ce qu'il porte est perdu."
                    : string.Format(
                        " Sa pose rase les {0} arbres, buissons ou pierres de sa place : ce qu'ils portent est perdu.",
                        cleared);
        }

        /// <summary>
        /// La fiche de la pose et les trois boutons qui la concluent : valider, annuler, tourner.
        /// </summary>
        private void DrawPlacementPanel(float width, float bottom)
        {
            var result = _game.Village.CanPlace(_selected.Id, _ghostOrigin, _facing, out var missing);
            // The reserved-site sentence is used only when placement is Ok and the building has a
            // ReservedSite. Otherwise NotUnlocked gets its own text, Ok gets the drag instructions
            // (shorter in the low layout, without builder gain or cleared-nature notes), and any
            // other result gets the refusal text.
            var sentence = result != PlacementResult.Ok || _selected.ReservedSite == null
                ? result == PlacementResult.NotUnlocked ? GameTexts.NotUnlocked(_game.Village, _selected)
                  : result == PlacementResult.Ok
                      ? UiBlocker.IsLow
                          ? "Glisse-le du doigt (au bord, la vue suit), puis touche la coche verte."
                          : "Fais glisser le bâtiment du doigt, puis touche la coche verte. Sa porte est la flèche "
                            + "dorée ; les flèches orange sont les portes du village, à laisser libres."
                            + BuilderGainText() + ClearedNatureText()
                  : GameTexts.Placement(result, missing, _game.Village.Settings)
                : "Elle s'est posée sur l'emplacement réservé le plus proche : touche la coche verte, ou glisse-la "
                    + "vers un autre emplacement.";
            var style = ToolText();
            var innerWidth = 270f;
            var textHeight = style.CalcHeight(new GUIContent(sentence), innerWidth);
            // 54 px covers the title and padding; 84 px is the minimum. The low layout pins the
            // panel to the bottom right instead of calling ToolPanel.
            var paperHeight = Mathf.Max(84f, textHeight + 54f);
            var low = UiBlocker.IsLow;
            var panel = low
                ? new Rect(width - 300f, bottom - paperHeight, 290f, paperHeight)
                : ToolPanel(width, bottom, paperHeight);
            UiBlocker.Register(panel);
            DrawToolBackground(panel);
            GUILayout.BeginArea(new Rect(panel.x + 10f, panel.y + 6f, panel.width - 20f, panel.height - 12f));
            GUILayout.Label("<b>" + GameTexts.Name(_selected.Id) + "</b>", style);
            GUILayout.Label(sentence, style);
            GUILayout.EndArea();
            // While the ghost is being dragged the sheet stays visible but the three buttons are
            // hidden.
            if (IsDraggingGhost) return;

            Rect confirmRect;
            Rect cancelRect;
            Rect rotateRect;
            if (low)
            {
                // Trois ronds côte à côte en bas, centrés horizontalement sur l'écran.
                const float gap = 14f;
                // Three buttons and two gaps are centred on the screen. Example: width 800 and
                // LowConfirmSize 64 give 220 px in total, with the left edge at 290.
                var left = width * 0.5f - (LowConfirmSize * 3f + gap * 2f) * 0.5f;
                var top = bottom - LowConfirmSize;
                confirmRect = new Rect(left, top, LowConfirmSize, LowConfirmSize);
                cancelRect = new Rect(left + LowConfirmSize + gap, top, LowConfirmSize, LowConfirmSize);
                rotateRect = new Rect(left + (LowConfirmSize + gap) * 2f, top, LowConfirmSize, LowConfirmSize);
            }
            else
            {
                // The anchor sits 0.4 units to the right of the ghost, halfway along its depth and
                // 0.4 units up. It is bent like the world and then projected; a non-positive z
                // means it is behind the camera, so no buttons are drawn.
                var anchor = new Vector3(_ghostOrigin.X + GhostWidth + 0.4f, 0.4f, _ghostOrigin.Y + GhostHeight * 0.5f);
                var camera = _camera != null ? _camera : Camera.main;
                if (camera == null) return;
                var screen = camera.WorldToScreenPoint(WorldSpace.Bend(anchor));
                if (screen.z <= 0f) return;
                var guiPoint = UiBlocker.ScreenToGui(screen);
                // The column is kept on screen horizontally, and its top stays between ItemWidth
                // and bottom − 88. The buttons are stacked confirm, cancel (44 px lower), then
                // rotate (6 px under cancel).
                var x = Mathf.Clamp(guiPoint.x, 10f, width - ConfirmButtonSize - 10f);
                var top = Mathf.Clamp(guiPoint.y - ConfirmButtonSize - 4f, ItemWidth, bottom - 88f);
                confirmRect = new Rect(x, top, ConfirmButtonSize, ConfirmButtonSize);
                cancelRect = new Rect(x, top + 44f, ConfirmButtonSize, ConfirmButtonSize);
                rotateRect = new Rect(x, cancelRect.yMax + 6f, ConfirmButtonSize, ConfirmButtonSize);
            }

            // La coche verte (grise si la pose est refusée), la croix rouge et le rond de rotation.
            var accepted = result == PlacementResult.Ok;
            // A refused placement still reacts to the press with a refusal sound instead of doing
            // nothing.
            if (RoundButton(confirmRect, accepted ? ConfirmGreen : DisabledGrey, true))
            {
                if (accepted) Confirm();
                else SfxPlayer.Play("Refus"); // la pose refusée : un son de refus
            }
            // After cancelling, the method returns so the rotate button is not handled in this
            // same pass.
            if (RoundButton(cancelRect, CancelRed, false)) { Select(_selected); return; }
            if (RotateButton(rotateRect)) Rotate();
        }

        /// <summary>Le rond qui fait pivoter le bâtiment en cours.</summary>
        private static bool RotateButton(Rect rect)
        {
            // The shadow is the disc offset by (2, 3) at 35 % black. The blue disc goes on top,
            // then the arrow inset by 16 % of the width, and an invisible button over the whole
            // rect reports the click.
            UiBlocker.Register(rect);
            var tint = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.35f);
            GUI.DrawTexture(new Rect(rect.x + 2f, rect.y + 3f, rect.width, rect.height), UiTextures.Disc);
            GUI.color = RotateBlue;
            GUI.DrawTexture(rect, UiTextures.Disc);
            GUI.color = tint;
            var inset = rect.width * 0.16f; // l'encre s'arrête aux bords du rond
            GUI.DrawTexture(new Rect(rect.x + inset, rect.y + inset, rect.width - 2f * inset, rect.height - 2f * inset),
                RotateArrow);
            return GUI.Button(rect, GUIContent.none, GUIStyle.none);
        }

        /// <summary>
        /// L'arc de cercle et sa pointe, dessinés au premier appel puis gardés (jamais sauvegardés, hideFlags) :
        /// l'icône du bouton de rotation.
        /// </summary>
        private static Texture2D RotateArrow
        {
            get
            {
                // Generated on first use and kept in the static field for later calls.
                if (_rotateArrow != null) return _rotateArrow;
                var pixels = new Color32[96 * 96];
                // 290° in radians, the same angle at which the ring ends, so the arrowhead sits on
                // the ring's end.
                const float arrowAngle = 5.06145502f; // 290°
                var aim = new Vector2(Mathf.Cos(arrowAngle), Mathf.Sin(arrowAngle));
                var side = new Vector2(-aim.y, aim.x);
                // 0.345 is midway between the ring radii 0.27 and 0.42. The tip lies 0.26 along
                // the perpendicular, and the nock and foot lie 0.2 inward and outward along the
                // radius.
                var tipCenter = aim * 0.345f; // la pointe centrée sur l'anneau
                var tip = tipCenter + side * 0.26f;
                var nock = tipCenter + aim * 0.2f;
                var foot = tipCenter - aim * 0.2f;
                for (var y = 0; y < 96; y++)
                    for (var x = 0; x < 96; x++)
                    {
                        var covered = 0;
                        for (var sy = 0; sy < 2; sy++)
                            for (var sx = 0; sx < 2; sx++)
                            {
                                // Each pixel is tested at four sample points at quarter offsets,
                                // in coordinates from −0.5 to 0.5 around the texture centre.
                                var point = new Vector2((x + 0.25f + sx * 0.5f) / 96f - 0.5f,
                                    (y + 0.25f + sy * 0.5f) / 96f - 0.5f);
                                var radius = point.magnitude;
                                var angle = Mathf.Atan2(point.y, point.x) * Mathf.Rad2Deg;
                                if (angle < 0f) angle += 360f;
                                if ((radius >= 0.27f && radius <= 0.42f && angle >= 50f && angle <= 290f)
                                    || InTriangle(point, tip, nock, foot))
                                    covered++;
                            }
                        // Alpha is the fraction of covered samples: 0, 63, 127, 191 or 255, which
                        // smooths the edges.
                        pixels[y * 96 + x] = new Color32(255, 255, 255, (byte)(covered * 255 / 4));
                    }
                // DontSave keeps the generated texture out of saved scenes; Clamp stops edge
                // pixels from wrapping onto the opposite side when drawn.
                _rotateArrow = new Texture2D(96, 96, TextureFormat.RGBA32, false) { hideFlags = HideFlags.DontSave, wrapMode = TextureWrapMode.Clamp };
                _rotateArrow.SetPixels32(pixels);
                _rotateArrow.Apply();
                return _rotateArrow;
            }
        }

        /// <summary>Le point dans le triangle, quel que soit le sens de ses sommets.</summary>
        private static bool InTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            // The point is inside or on an edge when the three edge cross products never take both
            // signs, which works for either winding order.
            var d1 = Cross(p, a, b);
            var d2 = Cross(p, b, c);
            var d3 = Cross(p, c, a);
            var pastSome = d1 < 0f || d2 < 0f || d3 < 0f;
            var beforeSome = d1 > 0f || d2 > 0f || d3 > 0f;
            return !(pastSome && beforeSome);
        }

        /// <summary>
        /// The 2D cross product of (p − b) and (a − b); its sign tells which side of the line
        /// through a and b the point lies on.
        /// </summary>
        private static float Cross(Vector2 p, Vector2 a, Vector2 b) => (p.x - b.x) * (a.y - b.y) - (a.x - b.x) * (p.y - b.y);

        /// <summary>Un bouton rond coloré, marqué d'une coche ou d'une croix.</summary>
        private static bool RoundButton(Rect rect, Color color, bool check)
        {
            // Uses the same disc, shadow and invisible-button layout as RotateButton. The strokes
            // are sized from the rect width, so the rect is expected to be square.
            UiBlocker.Register(rect);
            var tint = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.35f); // l'ombre portée du rond
            GUI.DrawTexture(new Rect(rect.x + 2f, rect.y + 3f, rect.width, rect.height), UiTextures.Disc);
            GUI.color = color;
            GUI.DrawTexture(rect, UiTextures.Disc);
            GUI.color = tint;
            var center = rect.center;
            var size = rect.width;
            if (check)
            {
                // The two strokes of the tick overlap near the bottom joint, so they meet without
                // a gap.
                Stroke(new Vector2(center.x - size * 0.22f, center.y + size * 0.02f),
                    new Vector2(center.x - size * 0.06f, center.y + size * 0.18f), size * 0.11f);
                Stroke(new Vector2(center.x - size * 0.08f, center.y + size * 0.18f),
                    new Vector2(center.x + size * 0.24f, center.y - size * 0.16f), size * 0.11f);
            }
            else
            {
                Stroke(new Vector2(center.x - size * 0.18f, center.y - size * 0.18f),
                    new Vector2(center.x + size * 0.18f, center.y + size * 0.18f), size * 0.11f);
                Stroke(new Vector2(center.x - size * 0.18f, center.y + size * 0.18f),
                    new Vector2(center.x + size * 0.18f, center.y - size * 0.18f), size * 0.11f);
            }
            return GUI.Button(rect, GUIContent.none, GUIStyle.none);
        }

        /// <summary>Un trait épais entre deux points, par une rotation de la matrice GUI.</summary>
        private static void Stroke(Vector2 from, Vector2 to, float thickness)
        {
            // The GUI matrix is rotated about the start point and a white bar is drawn along the
            // local x axis, extending half a thickness past each end. Example: from (0, 0) to (30,
            // 40) gives 53.13°, length 50 and, with thickness 10, a bar from −5 to 55. The matrix
            // is restored so later GUI calls are not rotated.
            var delta = to - from;
            var degrees = Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg;
            var matrix = GUI.matrix;
            GUI.matrix = matrix * Matrix4x4.TRS(from, Quaternion.Euler(0f, 0f, degrees), Vector3.one);
            GUI.DrawTexture(new Rect(-thickness * 0.5f, -thickness * 0.5f, delta.magnitude + thickness, thickness),
                Texture2D.whiteTexture);
            GUI.matrix = matrix;
        }
    }
}

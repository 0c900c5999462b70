/*
 * Builds the construction bar for a Unity immediate-mode GUI. It writes the description lines for
 * a building definition, drives the tutorial's pulsing highlights, pans the camera toward guided
 * targets, and draws one of two layouts: a bottom bar with tabs, an item row and a tool column, or
 * a side column with a drawer. DrawBuildBar calls UpdateGuide on every GUI call. UpdateGuide
 * clears and recomputes _guideId, _guidePath, _guideBuilding and the path drawer's guide. Those
 * fields then decide where DrawGuide frames appear. DrawRow serves both layouts and keeps the
 * row's scroll and press state in fields from call to call.
 */
namespace PribeVio.Game {
    public sealed partial class BuildController : UnityEngine.MonoBehaviour {
        /// <summary>
        /// Appends rich-text lines (bold tags included) to the caller's list, one section for each
        /// feature the definition has; several sections can apply to one building. Per-day rates
        /// are based on the working day taken from the village settings.
        /// </summary>
        private void DescribeUse(PribeVio.Simulation.Data.BuildingDef def,
            System.Collections.Generic.List<string> lines) {
            var village = _game.Village;
            var settings = village.Settings;
            // Working day in minutes; for example, a start hour of 8 and an end hour of 18 give
            // 600.
            float workMinutes = (settings.WorkEndHour - settings.WorkStartHour) * 60f;
            // The plural suffix is added only when the capacity is above 1, so a capacity of 1
            // gives the singular form.
            if (def.HousingCapacity > 0)
                lines.Add(string.Format("<b>Loge</b> {0} mimo{1}.", def.HousingCapacity,
                    def.HousingCapacity > 1 ? "s" : ""));
            // A farm replaces the plain job-slot line further down: it shows its farmer count and
            // plot rules instead, because the job-slot line sits in the else branch.
            if (def.Farm != null) {
                var crop = def.Farm.Field.Crop;
                var herd = def.Farm.Pen.Herd;
                lines.Add(string.Format("<b>{0} fermiers</b> au plus. Choisis son type dans sa fiche, puis pose jusqu'à {1} ",
                    def.JobSlots, def.Farm.MaxPlots) + "cases contre elle (ou contre une de ses cases) :");
                lines.Add("• <b>Cultures</b> : une case de champ donne " + Number(crop.Yield) + " "
                    + string.Format("{0} après {1} jours de pousse arrosés (un puits à portée).",
                        GameTexts.Name(crop.CropResourceId).ToLowerInvariant(), crop.GrowthDays));
                // Only the first herd product is quoted here, so Products must hold at least one
                // entry or the index throws.
                lines.Add(string.Format("• <b>Élevage</b> : une case d'enclos a {0} bête, qui donne chaque jour ", herd.Animals)
                    + Number(herd.Products[0].PerAnimalPerDay) + " "
                    + GameTexts.Name(herd.Products[0].ResourceId).ToLowerInvariant()
                    + " (ou de la viande, ou de la laine). Elle broute dans son enclos : elle ne mange rien des réserves.");
            } else if (def.JobSlots > 0)
                lines.Add(string.Format("<b>{0} travailleur{1}</b> au plus.", def.JobSlots,
                    def.JobSlots > 1 ? "s" : ""));
            var nodes = village.Definitions.Nodes;
            var shown = new System.Collections.Generic.HashSet<string>();
            // Each harvest node id is matched against every node definition. The shown set keeps
            // one line per resource: the first matching node in HarvestNodeIds order wins. The
            // shown.Add call runs before the minutes check, so a node under 1 minute per unit
            // still claims its resource and gets no line. The same check keeps the division from
            // using zero. For example, 600 work minutes at 20 minutes per unit gives 30.
            for (int i = 0; i < def.HarvestNodeIds.Length; i++)
                for (int n = 0; n < nodes.Count; n++) {
                    var node = nodes[n];
                    if (node.Id != def.HarvestNodeIds[i] || !shown.Add(node.ResourceId) || node.HarvestMinutesPerUnit < 1)
                        continue;
                    lines.Add("<b>Récolte</b> " + GameTexts.Name(node.ResourceId).ToLowerInvariant()
                        + " : jusqu'à " + Number(workMinutes / node.HarvestMinutesPerUnit) + " par jour et par travailleur.");
                }

            // A craft with an input resource is shown as making, and one without an input as
            // extracting; in the second case the needs text stays empty. The daily figure is
            // workMinutes / MinutesPerOutput * OutputAmount, so 600 minutes at 120 per batch with
            // 2 per batch gives 10.
            if (def.Craft != null) {
                var craft = def.Craft;
                string needs = craft.InputResourceId != null
                    ? "avec " + Number(craft.InputAmount) + " " + GameTexts.Name(craft.InputResourceId).ToLowerInvariant() + ", " : "";
                lines.Add("<b>" + (craft.InputResourceId != null ? "Fabrique" : "Extrait") + "</b> "
                    + Number(craft.OutputAmount) + " " + GameTexts.Name(craft.OutputResourceId).ToLowerInvariant() + " " + needs
                    + "en " + Hours(craft.MinutesPerOutput) + " : jusqu'à "
                    + Number(workMinutes / craft.MinutesPerOutput * craft.OutputAmount) + " par jour et par travailleur.");
                // The input stock size comes from the village-wide CraftInputCapacity setting,
                // which is also quoted below as the fuel reserve.
                if (craft.InputResourceId != null)
                    lines.Add("<b>Stock d'entrée</b> " + Number(village.Settings.CraftInputCapacity)
                        + " " + GameTexts.Name(craft.InputResourceId).ToLowerInvariant()
                        + ", que l'artisan va chercher lui-même à l'entrepôt ; on le voit sur sa case, à droite de la porte.");
                if (craft.FuelResourceId != null)
                    lines.Add("<b>Combustible</b> " + Number(craft.FuelAmount) + " "
                        + GameTexts.Name(craft.FuelResourceId).ToLowerInvariant()
                        + " brûlé à chaque fournée ; " + Number(village.Settings.CraftInputCapacity)
                        + " au plus en réserve, apportés eux aussi.");
            }

            // A field definition gets its own yield line and is marked as worked by a nearby farm
            // that has a well.
            if (def.Crop != null) {
                var crop = def.Crop;
                lines.Add("<b>Récolte</b> " + Number(crop.Yield) + " "
                    + GameTexts.Name(crop.CropResourceId).ToLowerInvariant() + " après "
                    + string.Format("{0} de semis et {1} jours de pousse arrosés, du printemps à l'automne.",
                        Hours(crop.SowMinutes), crop.GrowthDays));
                lines.Add("Travaillé par une ferme à portée, qui a un puits.");
            }

            // Each product's daily total is scaled by the animal count, so 0.5 per animal with 4
            // animals shows 2. The products are joined as alternatives, not summed.
            if (def.Herd != null) {
                var herd = def.Herd;
                var parts = new string[herd.Products.Length];
                for (int i = 0; i < parts.Length; i++)
                    parts[i] = Number(herd.Products[i].PerAnimalPerDay * herd.Animals) + " "
                        + GameTexts.Name(herd.Products[i].ResourceId).ToLowerInvariant();
                lines.Add(string.Format("<b>{0} bêtes</b> : par jour, au choix {1}.", herd.Animals,
                    string.Join(", ou ", parts)));
                lines.Add("Elles broutent dans leur enclos, sans rien manger des réserves. "
                    + "Travaillé par une ferme à portée.");
            }

            // Only buildings with a positive water range get the water line, which quotes the
            // range in tiles.
            if (def.WaterRange > 0)
                lines.Add(string.Format("<b>Eau</b> pour tout le village, et pour les fermes à {0} cases au plus.",
                    def.WaterRange));

            // Typed storage lists only resources that resolve in the definitions and are already
            // unlocked; unknown or locked ids are skipped, and if none remain the list text is
            // empty. One tier line follows for each level from 1 to MaxLevel.
            if (def.IsTypedStorage) {
                var known = new System.Collections.Generic.List<string>();
                for (int i = 0; i < def.StoredResourceIds.Length; i++) {
                    PribeVio.Simulation.Data.ResourceDef res;
                    if (village.Definitions.TryGetResource(def.StoredResourceIds[i], out res)
                        && village.IsResourceUnlocked(res))
                        known.Add(GameTexts.Name(res.Id).ToLowerInvariant());
                }
                lines.Add("<b>Range au choix</b> " + string.Join(", ", known)
                    + ", puis ce que tes recherches feront découvrir.");
                for (int level = 1; level <= def.MaxLevel; level++)
                    lines.Add(TierText(def.TierAt(level)));
            } else if (def.IsDepot) {
                var content = new string[def.StoredResourceIds.Length];
                for (int i = 0; i < content.Length; i++)
                    content[i] = GameTexts.Name(def.StoredResourceIds[i]).ToLowerInvariant();
                lines.Add("<b>Range</b> " + string.Join(", ", content) + " : "
                    + Number(def.StorageCapacity) + " de place.");
            }
        }

        /// <summary>
        /// Tiers with at most one type slot read as N cells of one type; others read as capacity
        /// for each of several types. The {0} and {2:0} formats round capacity to a whole number,
        /// so 1 cell with 50 per type reads "1 case : 50 d'un type."
        /// </summary>
        private static string TierText(PribeVio.Simulation.Data.StorageTier tier)
            => tier.TypeSlots <= 1
                ? string.Format("{0} case{1} : {2:0} d'un type.", tier.Cells, tier.Cells > 1 ? "s" : "", tier.CapacityPerType)
                : string.Format("{0} cases : {1:0} de chacun de {2} types.", tier.Cells, tier.CapacityPerType, tier.TypeSlots);

        /// <summary>
        /// Formats with at most one decimal in the invariant culture, then swaps the point for a
        /// decimal comma: 12.5 gives "12,5" and 3.0 gives "3". No grouping is used, so there is at
        /// most one point to replace.
        /// </summary>
        private static string Number(float value)
            => value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');

        /// <summary>
        /// Examples: 45 gives "45 min", 120 gives "2 h", 90 gives "1 h 30", and 65 gives "1 h 05"
        /// because minutes are padded to two digits.
        /// </summary>
        private static string Hours(int minutes) {
            if (minutes < 60) return string.Format("{0} min", minutes);
            int h = minutes / 60, m = minutes % 60;
            return m == 0 ? string.Format("{0} h", h) : string.Format("{0} h {1:00}", h, m);
        }

        /// <summary>
        /// Every guide field is reset before any check, so guidance disappears as soon as the
        /// tutorial ends or the welcome view shows. Only one of item, path tool or building
        /// guidance is set per call.
        /// </summary>
        private void UpdateGuide() {
            _guideId = null;
            _guidePath = false;
            _guideBuilding = null;
            _pathDrawer.HasGuide = false;
            var village = _game.Village;
            var tutorial = village.Tutorial;
            if (!tutorial.IsActive || WelcomeView.IsShowing) return;
            var step = tutorial.CurrentStep;
            // On the path step the draw-path tool is guided only while no path tool is in hand,
            // and the ring corner guidance is always refreshed.
            if (step == PribeVio.Simulation.TutorialStep.Path) {
                _guidePath = _pathTool == PathTool.None;
                UpdateRingGuide();
                return;
            }
            // Placed buildings of the step's type are counted, including those still under
            // construction. While the count is below the step's target, the bar item is guided,
            // unless it is already the selected item, so the glow stops once it is picked.
            string building = PribeVio.Simulation.Tutorial.BuildingOf(step);
            int count = 0;
            var buildings = village.Buildings;
            for (int i = 0; i < buildings.Count; i++)
                if (buildings[i].Def.Id == building) count++;
            if (count < village.Tutorial.ToPlace(step)) {
                _guideId = _selected != null && _selected.Id == building ? null : building;
                return;
            }
            // For steps that do not count buildings, the first finished building of that type with
            // a free job slot at its current level becomes the guided building.
            if (!PribeVio.Simulation.Tutorial.CountsBuildings(step)) {
                for (int i = 0; i < buildings.Count; i++)
                    if (buildings[i].Def.Id == building && !buildings[i].IsUnderConstruction
                        && buildings[i].Workers.Count < buildings[i].Def.JobSlotsAt(buildings[i].Level)) {
                        // _keptBuilding is set only when KeepInView returns true, so a pan that
                        // fails, for example with no camera, is tried again on the next call.
                        _guideBuilding = buildings[i];
                        // Brought into view once per building, and only while no
                        // building is open for inspection.
                        if (!ReferenceEquals(_keptBuilding, _guideBuilding) && _inspected == null
                            && KeepInView(WorldSpace.FootprintCenter(_guideBuilding, 0f)))
                            _keptBuilding = _guideBuilding;
                        // Only the first matching building is guided.
                        break;
                    }
            }
        }

        // On a phone, the ring step of the tutorial is framed once on the
        // festival ring.
        private void FocusFestivalRing() {
            var village = _game.Village;
            PribeVio.Simulation.Core.GridPos a = default, b = default;
            // The _ringFocused latch makes this run at most once per controller, and only when
            // every condition holds and the ring corners are known.
            if (_ringFocused || !GameSettings.IsPhone || !village.Tutorial.IsActive
                || village.Tutorial.CurrentStep != PribeVio.Simulation.TutorialStep.Path
                || !village.FestivalRing(out a, out b) || _game.CameraRig == null) return;
            _ringFocused = true;
            UnityEngine.Vector3 cornerA = WorldSpace.FlatTileCenter(a, 0f), cornerB = WorldSpace.FlatTileCenter(b, 0f);
            // The ring's larger side in world units, plus 1, is scaled by RingFocusDistance and
            // centred on the midpoint of the corners. Corners 6 apart in x and 4 apart in z give 7
            // times RingFocusDistance.
            float extent = UnityEngine.Mathf.Max(UnityEngine.Mathf.Abs(cornerB.x - cornerA.x),
                UnityEngine.Mathf.Abs(cornerB.z - cornerA.z)) + 1f;
            _game.CameraRig.Focus((cornerA + cornerB) * 0.5f, extent * RingFocusDistance);
        }

        // The corner to head for next: the start of the first side not yet laid,
        // or, with a path under way, the end of the open side it lies on.
        private void UpdateRingGuide() {
            var village = _game.Village;
            PribeVio.Simulation.Core.GridPos a = default, b = default;
            if (!village.FestivalRing(out a, out b)) return;
            // The lowest-index side that is not done is chosen; side i runs from corner i to
            // corner i + 1.
            int next = -1;
            for (int i = 0; i < 4 && next < 0; i++)
                if (!village.IsFestivalRingSideDone(i))
                    next = i;
            // When all four sides are done, the path tool is put away; the guide flag stays off
            // because UpdateGuide already cleared it.
            if (next < 0) {
                if (_pathTool != PathTool.None) SetPathTool(PathTool.None);
                return;
            }
            var corner = PribeVio.Simulation.Village.FestivalRingCorner(a, b, next);
            // An anchor strictly on an open side, short of its end, sends the guide to that side's
            // end and stops the search. An anchor exactly at an open side's end points back to
            // that side's start, but the search goes on, so a later side can override it. With the
            // anchor at corner 1 and sides 0 and 1 both open, side 0 first picks corner 0, then
            // side 1 picks corner 2.
            if (_pathDrawer.HasAnchor) {
                var anchor = _pathDrawer.Anchor;
                for (int i = 0; i < 4; i++) {
                    if (village.IsFestivalRingSideDone(i)) continue;
                    var sideStart = PribeVio.Simulation.Village.FestivalRingCorner(a, b, i);
                    var sideEnd = PribeVio.Simulation.Village.FestivalRingCorner(a, b, i + 1);
                    if (anchor != sideEnd && OnSegment(anchor, sideStart, sideEnd)) {
                        corner = sideEnd;
                        break;
                    }
                    if (anchor == sideEnd)
                        corner = sideStart;
                }
            }
            _pathDrawer.GuideCorner = corner;
            _pathDrawer.HasGuide = true;
            // (-1, -1) stands for no anchor, so dropping the anchor still counts as a change
            // below.
            var path = _pathDrawer.HasAnchor ? _pathDrawer.Anchor : new PribeVio.Simulation.Core.GridPos(-1, -1);
            // While the path tool is out, the corner is brought into view again
            // whenever it or the anchor changes.
            if (_pathTool != PathTool.None && (!_keptCornerValid || _keptCorner != corner || _keptAnchor != path))
            {
                _keptCorner = corner;
                _keptAnchor = path;
                _keptCornerValid = KeepInView(WorldSpace.FlatTileCenter(corner, 0f));
            }
        }

        // Pans the camera so a world point lands in the middle of the screen area
        // left free by the panels, unless it already lies inside that area.
        // False when there is no camera, or the middle cannot be mapped onto the ground.
        private bool KeepInView(UnityEngine.Vector3 world) {
            var cam = _camera != null ? _camera : UnityEngine.Camera.main;
            if (cam == null || _game.CameraRig == null) return false;
            // The point goes through WorldSpace.Bend before projection, and the screen middle
            // comes back through TryUnbend, so both directions use the same ground mapping.
            var screen = cam.WorldToScreenPoint(WorldSpace.Bend(world));
            float w = UiBlocker.Width, h = UiBlocker.Height;
            // GUI coordinates with y pointing down. The left edge clears the tutorial panel, or a
            // 138-pixel column when that is open; the top is fixed at 114; the right and bottom
            // edges are inset by FingerOffset, and the bottom also by the bar's reserved height.
            var area = UnityEngine.Rect.MinMaxRect(
                UnityEngine.Mathf.Max(TutorialView.PanelRect.xMax, BottomBar.IsColumnOpen ? 138f : 0f) + FingerOffset,
                114f, w - FingerOffset, h - BottomBar.ReservedHeight - FingerOffset);
            var guiPoint = UiBlocker.ScreenToGui(screen);
            // A point in front of the camera (z > 0), inside the free area and not under a
            // registered panel is left alone, and the call still reports success.
            if (screen.z > 0f && area.Contains(guiPoint) && !UiBlocker.ContainsPanel(screen)) return true;
            var anchor = area.center;
            UnityEngine.Vector3 held;
            // The rig target moves by the ground offset between the point and what lies under the
            // area's centre. With the centre at (10, 0, 5) and the point at (14, 0, 2), the target
            // shifts by (4, 0, -3).
            if (!WorldSpace.TryUnbend(cam.ScreenPointToRay(UiBlocker.GuiToScreen(anchor)), out held)) return false;
            var rig = _game.CameraRig;
            rig.LookAt(rig.Target + new UnityEngine.Vector3(world.x - held.x, 0f, world.z - held.z));
            return true;
        }

        /// <summary>
        /// Inclusive bounding-box test; for a horizontal or vertical side the box is the side
        /// itself.
        /// </summary>
        private static bool OnSegment(PribeVio.Simulation.Core.GridPos p,
            PribeVio.Simulation.Core.GridPos from, PribeVio.Simulation.Core.GridPos to)
            => p.X >= System.Math.Min(from.X, to.X) && p.X <= System.Math.Max(from.X, to.X)
                && p.Y >= System.Math.Min(from.Y, to.Y) && p.Y <= System.Math.Max(from.Y, to.Y);

        /// <summary>
        /// On failure, tab ends at -1 and sub is set to 0, so both out values are always assigned.
        /// </summary>
        private bool FindGuideTab(out int tab, out int sub) {
            // Searched from the last tab back, so the later tab wins when an
            // item is listed in more than one.
            for (tab = _tabs.Length - 1; tab >= 0; tab--)
                for (sub = 0; sub < _tabs[tab].SubTabs.Length; sub++) {
                    var items = _tabs[tab].SubTabs[sub].Items;
                    for (int i = 0; i < items.Count; i++)
                        if (items[i].Def.Id == _guideId) return true;
                }
            sub = 0;
            return false;
        }

        /// <summary>
        /// Draws only on Repaint, so the frame never takes input or layout events. The style is
        /// built once, on first use.
        /// </summary>
        private void DrawGuide(UnityEngine.Rect rect) {
            if (UnityEngine.Event.current.type != UnityEngine.EventType.Repaint) return;
            if (_guideStyle == null) {
                const int Edge = 20;
                _guideStyle = new UnityEngine.GUIStyle {
                    border = new UnityEngine.RectOffset(Edge, Edge, Edge, Edge)
                };
                _guideStyle.normal.background = UiTextures.RoundedRect(
                    new UnityEngine.Color(1f, 0.85f, 0.45f, 0.18f),
                    new UnityEngine.Color(1f, 0.85f, 0.45f, 1f));
            }
            var saved = UnityEngine.GUI.color;
            // Alpha pulses between 0.4 and 1.0, about once every 1.26 seconds, using unscaled time
            // so a paused game still pulses. The box is grown by 4 pixels on each side around the
            // target.
            UnityEngine.GUI.color = new UnityEngine.Color(1f, 1f, 1f,
                0.7f + 0.3f * UnityEngine.Mathf.Sin(UnityEngine.Time.unscaledTime * 5f));
            UnityEngine.GUI.Box(new UnityEngine.Rect(rect.x - 4f, rect.y - 4f, rect.width + 8f, rect.height + 8f),
                UnityEngine.GUIContent.none, _guideStyle);
            UnityEngine.GUI.color = saved;
        }

        /// <summary>
        /// Uses Camera.main, and lifts the point 1.4 above the footprint centre before projecting
        /// it.
        /// </summary>
        private void DrawGuideBuilding() {
            // A building already open needs no pointing at.
            if (_guideBuilding == null || ReferenceEquals(_inspected, _guideBuilding))
                return;
            var cam = UnityEngine.Camera.main;
            if (cam == null) return;
            var screen = cam.WorldToScreenPoint(WorldSpace.FootprintCenter(_guideBuilding, 1.4f));
            // Points behind the camera project with z <= 0 and are not drawn.
            if (screen.z <= 0f) return;
            var pos = UiBlocker.ScreenToGui(screen);
            DrawGuide(new UnityEngine.Rect(pos.x - FingerOffset, pos.y - LowConfirmSize, 80f, ToolColumnWidth));
        }

        // The fold arrow, drawn in the tab colour.
        private static void DrawTabArrow(UnityEngine.Rect rect, bool up) {
            var saved = UnityEngine.GUI.color;
            UnityEngine.GUI.color = Cream;
            UnityEngine.GUI.DrawTexture(rect, UiTextures.Arrow(up));
            UnityEngine.GUI.color = saved;
        }

        private void DrawBuildBar(float width, float height) {
            // The guide state is refreshed before either layout draws, so both layouts read the
            // same values in this call.
            UpdateGuide();
            DrawGuideBuilding();
            bool guiding = _guideId != null || _guidePath;
            if (BottomBar.IsColumn) {
                DrawBuildColumn(width, height, guiding);
                return;
            }
            // The row layout has no drawer, so the drawer index is cleared and the column layout
            // starts closed after a switch.
            _drawerTab = -1;
            var bar = BottomBar.Middle(width, height);

            // Folded away, only a button to open it again is left.
            if (BottomBar.IsHidden) {
                // When folded, a 180-pixel bubble centred on the bar reopens it. The bubble uses
                // the lit style while a tool is active and keeps pulsing if guidance is pending.
                var bubble = new UnityEngine.Rect(bar.center.x - 90f, bar.y, 180f, bar.height);
                UiBlocker.Register(bubble);
                BottomBar.DrawPanel(bubble);
                if (UnityEngine.GUI.Button(bubble, "Construire",
                    IsToolActive() ? _tabChosen : _tabStyle))
                    BottomBar.SetHidden(false);
                DrawTabArrow(new UnityEngine.Rect(bubble.x + 16f, bubble.center.y - 9f, 18f, 18f), true);
                if (guiding) DrawGuide(bubble);
                return;
            }
            UiBlocker.Register(bar);
            BottomBar.DrawPanel(bar);
            // The fold handle sits above the bar. Its panel is drawn inside a clipping group that
            // is HandleSeam taller than the handle, so it overlaps the bar's top edge by that
            // amount and anything below is cut off.
            var handle = new UnityEngine.Rect(bar.center.x - TabHeight, bar.y - TapMaxDistance, 60f, TapMaxDistance);
            UiBlocker.Register(handle);
            UnityEngine.GUI.BeginGroup(new UnityEngine.Rect(handle.x, handle.y, handle.width, handle.height + HandleSeam));
            BottomBar.DrawPanel(new UnityEngine.Rect(0f, 0f, handle.width, handle.height + FingerOffset));
            UnityEngine.GUI.EndGroup();
            bool fold = UnityEngine.GUI.Button(new UnityEngine.Rect(handle.x, handle.y, handle.width, handle.height),
                UnityEngine.GUIContent.none, _tabStyle);
            DrawTabArrow(new UnityEngine.Rect(handle.center.x - 8f, handle.center.y - 7f, 16f, 16f), false);
            // After folding, nothing else in the bar is drawn in this call.
            if (fold) {
                BottomBar.SetHidden(true);
                return;
            }

            // The tools, in a column at the right end of the bar.
            var tools = new UnityEngine.Rect(bar.xMax - ToolColumnWidth - 6f, bar.y + 6f,
                ToolColumnWidth, bar.height - DragStartDistance);
            FillRect(new UnityEngine.Rect(tools.x - 7f, bar.y + 10f, 1f, bar.height - TapMaxDistance),
                new UnityEngine.Color(Cream.r, Cream.g, Cream.b, 0.35f));
            float toolH = (tools.height - 6f) / Tools.Length;
            for (int i = 0; i < Tools.Length; i++) {
                var rect = new UnityEngine.Rect(tools.x, tools.y + i * (toolH + 6f), tools.width, toolH);
                DrawTool(Tools[i], rect);
                if (_guidePath && Tools[i] == Tool.DrawPath) DrawGuide(rect);
            }

            // A guide tab is looked up only when the guided item's details are not already open.
            int guideTab = -1;
            if (_guideId != null && !(_info != null && _info.Id == _guideId))
                if (!FindGuideTab(out guideTab, out _)) guideTab = -1;

            // The bar is narrowed so the tabs and the row stop short of the tool column.
            bar = new UnityEngine.Rect(bar.x, bar.y, bar.width - ToolColumnWidth - 14f, bar.height);

            // Each group has a tab, named at all times; the items of the one in
            // front are listed below, the others wait on a tap.
            float margin = 8f, tabY = bar.y + 4f;
            // Tabs split the width evenly.
            float tabW = (bar.width - margin * 2f) / _tabs.Length;
            for (int i = 0; i < _tabs.Length; i++) {
                var rect = new UnityEngine.Rect(bar.x + margin + i * tabW, tabY, tabW, TabHeight);
                bool chosen = _tab == i;
                // A tab's label is lit when it is in front or holds the tool in hand.
                bool carries = chosen || TabHasCurrentTool(_tabs[i]);
                bool unlocked = IsUnlocked(_tabs[i]);
                // Locked tabs draw their button disabled and at 40 % alpha; enabled and colour are
                // restored for each tab so the next one starts clean.
                UnityEngine.GUI.enabled = unlocked;
                if (UnityEngine.GUI.Button(rect, UnityEngine.GUIContent.none, UnityEngine.GUIStyle.none))
                    _tab = i;
                var icon = _tabs[i].Icon != null ? _icons.Get(_tabs[i].Icon) : null;
                var text = _tabStyle.CalcSize(new UnityEngine.GUIContent(_tabs[i].Name));
                float contentWidth = text.x + (icon != null ? 28f : 0f);
                float x = rect.center.x - contentWidth * 0.5f;
                var saved = UnityEngine.GUI.color;
                if (!UnityEngine.GUI.enabled) UnityEngine.GUI.color = new UnityEngine.Color(1, 1, 1, 0.4f);
                if (icon != null)
                    UnityEngine.GUI.DrawTexture(new UnityEngine.Rect(x, rect.y + 2f, 26f, 26f), icon);
                // The label is placed at the right end of the icon-and-text block, which leaves 28
                // pixels for the icon on its left.
                UnityEngine.GUI.Label(new UnityEngine.Rect(x + contentWidth - text.x, rect.y, text.x, rect.height),
                    _tabs[i].Name, carries ? _tabChosen : _tabStyle);
                if (chosen) FillRect(new UnityEngine.Rect(x, rect.yMax - 2f, contentWidth, 2f), Gold);
                UnityEngine.GUI.color = saved;
                UnityEngine.GUI.enabled = true;
                // The guide tab pulses only while it is not in front; once it is, DrawRow
                // highlights the item itself.
                if (i == guideTab && _tab != guideTab) DrawGuide(rect);
            }

            float listY = tabY + 36f;
            DrawRow(new UnityEngine.Rect(bar.x + 8f, listY, bar.width - 16f, bar.yMax - 4f - listY), guideTab);
        }

        // The items of the tab in front, in one row that slides sideways.
        // Used by both layouts.
        private void DrawRow(UnityEngine.Rect list, int guideTab) {
            FillRow(_tabs[_tab]);
            // Items sit 96 pixels apart, and the last gap is dropped. Five items give 472, so a
            // 400-pixel list can scroll 72.
            float contentWidth = _row.Count * 96f - 8f;
            _listMaxScroll = UnityEngine.Mathf.Max(0f, contentWidth - list.width);
            // Switching tabs resets the scroll to the start.
            if (_listTab != _tab) { _listTab = _tab; _listScroll = 0f; }

            // The guided item is scrolled into view, unless the row is being dragged.
            if (_tab == guideTab && !_listDragging)
                for (int i = 0; i < _row.Count; i++)
                    if (_row[i].Def.Id == _guideId) {
                        float item = i * 96f;
                        // Clamping between item + ItemWidth - width and item moves the scroll only
                        // as far as needed to show the whole item. The clamp that follows keeps
                        // the scroll within the row's real limits.
                        _listScroll = UnityEngine.Mathf.Clamp(_listScroll, item + ItemWidth - list.width, item);
                    }
            _listScroll = UnityEngine.Mathf.Clamp(_listScroll, 0f, _listMaxScroll);
            var listEvent = UnityEngine.Event.current;
            // A press starts only when no item or list press is already in progress. It records
            // the scroll and screen position at the press, and dragging starts off.
            if (listEvent.type == UnityEngine.EventType.MouseDown && list.Contains(listEvent.mousePosition)
                && _pressed == null && !_listPressed) {
                _listPressed = true;
                _listDragging = false;
                _listScrollAtPress = _listScroll;
                _pressedAt = UiBlocker.GuiToScreen(listEvent.mousePosition);
            }
            if (listEvent.type == UnityEngine.EventType.ScrollWheel && list.Contains(listEvent.mousePosition)
                && _listMaxScroll > 0f) {
                // The wheel axis with the larger magnitude is used, scaled by TabHeight, and the
                // event is consumed so nothing else scrolls too.
                _listScroll = UnityEngine.Mathf.Clamp(_listScroll
                    + (UnityEngine.Mathf.Abs(listEvent.delta.x) > UnityEngine.Mathf.Abs(listEvent.delta.y)
                        ? listEvent.delta.x : listEvent.delta.y) * TabHeight, 0f, _listMaxScroll);
                listEvent.Use();
            }
            // The group clips items and makes their positions relative to the list; items fully
            // outside the visible width are skipped.
            UnityEngine.GUI.BeginGroup(list);
            for (int i = 0; i < _row.Count; i++) {
                var rect = new UnityEngine.Rect(i * 96f - _listScroll, 0f, ItemWidth, list.height);
                if (rect.xMax < 0 || rect.x > list.width) continue;
                DrawItem(_row[i], rect);
                // The guided item is highlighted unless its definition is the one already open in
                // the info panel.
                if (_tab == guideTab && _row[i].Def.Id == _guideId && !ReferenceEquals(_info, _row[i].Def))
                    DrawGuide(rect);
            }
            UnityEngine.GUI.EndGroup();

            // The 1-pixel margin keeps the chevrons from showing at leftover fractions of scroll.
            if (_listScroll > 1f)
                DrawChevron(new UnityEngine.Rect(list.x - 2f, list.y, TapMaxDistance, list.height), "‹");
            if (_listScroll < _listMaxScroll - 1f)
                DrawChevron(new UnityEngine.Rect(list.xMax - 18f, list.y, TapMaxDistance, list.height), "›");
        }

        private void FoldBuildBar() {
            // The drawer is closed in every mode; only the Classic style keeps the bar unfolded.
            _drawerTab = -1;
            // In Classic mode the bar is left as it is. Otherwise it is folded away.
            if (GameSettings.BuildBar != BuildBarStyle.Classic && !BottomBar.IsHidden)
                BottomBar.SetHidden(true);
        }

        // The column layout: tabs and tools in a two-wide grid down one column,
        // the items of an open tab in a drawer beside it.
        private void DrawBuildColumn(float width, float height, bool guiding) {
            // When folded, the column shows the same reopen bubble as the bar, at the column
            // button's place.
            if (BottomBar.IsHidden) {
                _drawerTab = -1;
                var bubble = BottomBar.ColumnButton(width, height);
                UiBlocker.Register(bubble);
                BottomBar.DrawPanel(bubble);
                if (UnityEngine.GUI.Button(bubble, "Construire", IsToolActive() ? _tabChosen : _tabStyle))
                    BottomBar.SetHidden(false);
                DrawTabArrow(new UnityEngine.Rect(bubble.x + 16f, bubble.center.y - 9f, 18f, 18f), true);
                if (guiding) DrawGuide(bubble);
                return;
            }

            var bar = BottomBar.Column(width, height);
            UiBlocker.Register(bar);
            BottomBar.DrawPanel(bar);
            // The strip at the top of the column is its fold button.
            var tab = new UnityEngine.Rect(bar.x + 4f, bar.y + 4f, bar.width - 8f, 26f);
            if (UnityEngine.GUI.Button(tab, UnityEngine.GUIContent.none, _tabStyle)) {
                // Folds the column back into its button.
                BottomBar.SetHidden(true);
                _drawerTab = -1;
                return;
            }
            DrawTabArrow(new UnityEngine.Rect(tab.center.x - 8f, tab.center.y - 8f, 16f, 16f), false);
            bar = new UnityEngine.Rect(bar.x, bar.y + TabHeight, bar.width, bar.height - TabHeight);

            // The tab holding the guided building, unless that building's
            // details are already open.
            int guideTab = -1;
            if (_guideId != null && !(_info != null && _info.Id == _guideId))
                if (!FindGuideTab(out guideTab, out _)) guideTab = -1;

            // Tabs and tools share one two-wide grid, the tabs on top and the
            // tools at the bottom.
            var tabRows = (_tabs.Length + 1) / 2;
            const int Gap = 4;
            float cell = UnityEngine.Mathf.Min(60f,
                UnityEngine.Mathf.Min((bar.width - DragStartDistance) * 0.5f,
                    (bar.height - 8f - 10f - Gap * tabRows) / (tabRows + 1)));
            // The two cells and the gap are centred on the column.
            float left = bar.center.x - cell - Gap * 0.5f;
            float tabY = bar.y + 4f;
            var openTabRect = UnityEngine.Rect.zero;
            for (int i = 0; i < _tabs.Length; i++) {
                var rect = new UnityEngine.Rect(left + (i % 2) * (cell + Gap), tabY + (i / 2) * (cell + Gap), cell, cell);
                bool chosen = _drawerTab == i;
                bool unlocked = IsUnlocked(_tabs[i]);
                // Lit while its drawer is open or it holds the tool in hand.
                if (chosen || TabHasCurrentTool(_tabs[i]))
                    UnityEngine.GUI.Box(rect, UnityEngine.GUIContent.none, _itemLit);
                UnityEngine.GUI.enabled = unlocked;
                // A tap toggles this tab's drawer and brings the tab to the front; opening a
                // different drawer also closes the info panel.
                if (UnityEngine.GUI.Button(rect, UnityEngine.GUIContent.none, UnityEngine.GUIStyle.none)) {
                    _drawerTab = chosen ? -1 : i;
                    _tab = i;
                    if (!chosen) _info = null;
                }
                UnityEngine.GUI.enabled = true;
                var saved = UnityEngine.GUI.color;
                if (!unlocked)
                    UnityEngine.GUI.color = new UnityEngine.Color(1f, 1f, 1f, 0.4f);
                var icon = _tabs[i].Icon != null ? _icons.Get(_tabs[i].Icon) : null;
                float size = cell - 8f;
                if (icon != null)
                    UnityEngine.GUI.DrawTexture(new UnityEngine.Rect(rect.center.x - size * 0.5f, rect.center.y - size * 0.5f, size, size), icon);
                else
                    UnityEngine.GUI.Label(rect, _tabs[i].Name, _itemName);
                UnityEngine.GUI.color = saved;
                if (chosen) openTabRect = rect;
                if (i == guideTab && !chosen) DrawGuide(rect);
            }
            tabY += tabRows * (cell + Gap);
            int toolRows = (Tools.Length + 1) / 2;
            // The larger y wins, so the tools sit at the bottom of the column, or 10 pixels below
            // the tabs if the bottom would overlap them. The separator is drawn 5 pixels above the
            // tools.
            tabY = UnityEngine.Mathf.Max(tabY + 10f, bar.yMax - 4f - toolRows * cell - (toolRows - 1) * Gap);
            FillRect(new UnityEngine.Rect(bar.x + 10f, tabY - 5f, bar.width - TapMaxDistance, 1f),
                new UnityEngine.Color(Cream.r, Cream.g, Cream.b, 0.35f));
            for (int i = 0; i < Tools.Length; i++) {
                var rect = new UnityEngine.Rect(left + (i % 2) * (cell + Gap), tabY + (i / 2) * (cell + Gap), cell, cell);
                DrawTool(Tools[i], rect);
                if (_guidePath && Tools[i] == Tool.DrawPath) DrawGuide(rect);
            }

            // Its list slides out from beside the tab that opens it.
            if (_drawerTab < 0 || _drawerTab >= _tabs.Length) return;
            _tab = _drawerTab;
            FillRow(_tabs[_tab]);
            float rowH = 130f;
            float rowX = bar.xMax + 6f;
            // The drawer is as wide as its items need, but no wider than the room left 350 pixels
            // short of the screen's right edge, and at least 296 when the items need that much.
            // Ten items need 984; with a width of 1280 and rowX at 150, it is held to 780.
            float naturalW = UnityEngine.Mathf.Max(ItemWidth, _row.Count * 96f - 8f) + 16f;
            float room = width - 350f - rowX;
            float rowW = UnityEngine.Mathf.Min(naturalW, UnityEngine.Mathf.Max(296f, room));
            // The drawer is centred on its tab, then clamped to stay at least ItemWidth from the
            // top and above the bottom reservation.
            float rowY = UnityEngine.Mathf.Clamp(openTabRect.center.y - rowH * 0.5f,
                ItemWidth, height - BottomBar.ReservedHeight - rowH - 8f);
            var drawer = new UnityEngine.Rect(rowX, rowY, rowW, rowH);
            UiBlocker.Register(drawer);
            // The dark fill is inset 4 pixels and drawn first, so the panel's edges cover it.
            FillRect(new UnityEngine.Rect(drawer.x + 4f, drawer.y + 4f, drawer.width - 8f, drawer.height - 8f),
                new UnityEngine.Color(0.2f, 0.14f, 0.09f, 1f));
            BottomBar.DrawPanel(drawer);
            UnityEngine.GUI.Label(new UnityEngine.Rect(drawer.x + DragStartDistance, drawer.y + 4f, drawer.width - 24f, 24f),
                _tabs[_tab].Name, _tabChosen);
            DrawRow(new UnityEngine.Rect(drawer.x + 8f, drawer.y + TabHeight, drawer.width - 16f, DrawerItemHeight), guideTab);
        }

        private bool HasWarehouse() {
            var placed = _game.Village.Buildings;
            for (int i = 0; i < placed.Count; i++)
                if (placed[i].Def.Id == "warehouse" && !placed[i].IsUnderConstruction) return true;
            return false;
        }

        private void DrawChevron(UnityEngine.Rect rect, string glyph) {
            // A translucent dark backdrop behind the glyph keeps the chevron readable over the
            // items beneath it.
            FillRect(rect, new UnityEngine.Color(0.2f, 0.14f, 0.09f, 0.45f));
            UnityEngine.GUI.Label(rect, glyph, _chevronStyle);
        }
    }
}

/*
 * Draws the parts of a building's inspection sheet with Unity's immediate-mode GUI: stock bars for
 * crafting or storage buildings, the resource picker for a typed storage slot, upgrade costs and
 * construction progress, the knowledge panel, worker slots and clickable name lists. Every method
 * reads the building in `_inspected` and the village in `_game.Village`, and it changes the game
 * only through the village's `Try…`, `AssignWorker` and `UnassignWorker` calls. Name clicks only
 * store the clicked evtador in `_mimoToOpen`. After a click that changes what the sheet lists,
 * `GUIUtility.ExitGUI` ends the rest of the current GUI pass. `CreateSheetStyles` builds the
 * styles once, and it reads `GUI.skin`, so it has to run during a GUI call.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using PribeVio.Simulation;
using PribeVio.Simulation.Data;
using UnityEngine;

namespace PribeVio.Game
{
    public sealed partial class BuildController : MonoBehaviour
    {
        /// <summary>
        /// Has three layouts. A recipe with an input shows the input row (plus fuel), the recipe
        /// line and the output row. A recipe without an input skips the input part. A building with
        /// no recipe lists its plain stock instead. The return at the end of the recipe branch
        /// keeps the plain stock list from being added after the output row.
        /// </summary>
        void DrawProductionStock(float inner)
        {
            Building inspected = _inspected;
            BuildingDef def = inspected.Def;
            Storage storage = inspected.Storage;
            CraftSpec craft = def.Craft;
            if (craft != null && craft.Input != null)
            {
                GUILayout.Label("<b>Entrée</b>", _sheetText);
                DrawStockRow(craft.Input.Id, inspected.InputStock, inspected.InputCapacity, inner);
                // The fuel bar is measured against the same `InputCapacity` as the input, so both
                // bars use one scale.
                if (craft.Fuel != null) DrawStockRow(craft.Fuel.Id, inspected.FuelStock, inspected.InputCapacity, inner);
            }
            if (craft != null)
            {
                // With no fuel this is empty, so the recipe reads "2 x » 1 y · time" without a " +
                // " part.
                string fuel = craft.Fuel != null ? " + " + Number(craft.FuelAmount) + " " + GameTexts.Name(craft.FuelResourceId).ToLowerInvariant() : "";
                string recipe = craft.Input != null
                    ? Number(craft.InputAmount) + " " + GameTexts.Name(craft.InputResourceId).ToLowerInvariant() + fuel + " » "
                      + Number(craft.OutputAmount) + " " + GameTexts.Name(craft.OutputResourceId).ToLowerInvariant()
                      + " · " + Hours(craft.MinutesPerOutput)
                    : Number(craft.OutputAmount) + " " + GameTexts.Name(craft.OutputResourceId).ToLowerInvariant()
                      + " · " + Hours(craft.MinutesPerOutput);
                GUILayout.Label("<b>Recette</b>  " + recipe, _sheetText);
                GUILayout.Label("<b>Sortie</b>", _sheetText);
                DrawStockRow(craft.Output.Id, storage.Get(craft.Output), storage.Capacity, inner);
                GUILayout.Label(craft.Input != null
                    ? "L'artisan va chercher lui-même " + GameTexts.Name(craft.InputResourceId).ToLowerInvariant()
                      + (craft.Fuel != null ? " et " + GameTexts.Name(craft.FuelResourceId).ToLowerInvariant() : "")
                      + " quand son stock d'entrée est vide ; les employés des entrepôts emportent "
                      + GameTexts.Name(craft.OutputResourceId).ToLowerInvariant() + "."
                    : "Les employés de l'entrepôt emportent " + GameTexts.Name(craft.OutputResourceId).ToLowerInvariant() + ".", _sheetSmall);
                return;
            }
            // `{0:0}` rounds both numbers to whole units, for example 12.6/40 shows as "13/40".
            GUILayout.Label(string.Format("<b>Stock</b>  {0:0}/{1:0}", storage.Total, storage.Capacity), _sheetText);
            ResourceDef[] stocked = def.StockResources;
            for (int i = 0; i < stocked.Length; i++) DrawStockRow(stocked[i].Id, storage.Get(stocked[i]), storage.Capacity, inner);
            GUILayout.Label(HasWarehouse()
                ? "Les employés de l'entrepôt viennent la vider."
                : "Les employés d'un entrepôt viendront la vider (le village n'en a pas encore).", _sheetSmall);
        }

        /// <summary>
        /// Takes one 28-pixel row. The icon sits at the left, the bar starts 34 pixels in, and
        /// `ToolColumnWidth` is kept free on the right for the count. A zero capacity gives an
        /// empty bar instead of a division by zero. For example, 30 of 40 fills three quarters.
        /// </summary>
        void DrawStockRow(string resourceId, float amount, float capacity, float inner)
        {
            Rect row = GUILayoutUtility.GetRect(inner, 28f, GUILayout.Width(inner));
            Texture2D icon = _icons.Get(resourceId);
            if (icon != null) GUI.DrawTexture(new Rect(row.x, row.y, 28f, 28f), icon, ScaleMode.ScaleToFit);
            Rect bar = new Rect(row.x + 34f, row.y + 8f, row.width - 34f - ToolColumnWidth, 12f);
            float fill = capacity > 0f ? Mathf.Clamp01(amount / capacity) : 0f;
            FillRect(bar, StockBarBack);
            // The 0.999 threshold lets a bar that float rounding leaves just under full still use
            // the full colour.
            FillRect(new Rect(bar.x, bar.y, bar.width * fill, bar.height), fill >= 0.999f ? StockBarFull : StockBarFill);
            // Adding 0.001 before flooring makes 11.9995 show as 12, not 11. Capacity is rounded
            // by `{1:0}`.
            GUI.Label(new Rect(bar.xMax, row.y, ToolColumnWidth, 28f), string.Format("{0}/{1:0}", Mathf.FloorToInt(amount + 0.001f), capacity), _sheetCount);
            // This layout label goes under the manually drawn row, because `GetRect` already
            // reserved the row's space.
            GUILayout.Label(GameTexts.Name(resourceId), _sheetSmall);
        }

        /// <summary>
        /// Lays out the buttons for one slot of a typed storage, with the × button and the resource
        /// buttons sharing rows of `StorageTypesPerRow`. `refused` collects the first reason a
        /// button is greyed, so one explanation can be shown below.
        /// </summary>
        void DrawTypeChoices(Storage storage, int slot, string[] choices)
        {
            Village village = _game.Village;
            ResourceDef current = storage.TypeAt(slot);
            bool draining = storage.IsDraining(slot);
            // Pendant la vidange, l'emplacement porte déjà son futur type ; il n'est plus proposé ailleurs que dans le bouton qui annule.
            ResourceDef reserved = draining ? storage.NextTypeAt(slot) : current;
            // There are three messages: the slot is empty, the slot is draining (tapping the
            // current resource again stops it), or the slot holds a type.
            GUILayout.Label(current == null ? string.Format("Emplacement {0} : quelle ressource ?", slot + 1)
                : draining ? string.Format("Emplacement {0} : se vide de {1}. Touche ", slot + 1, GameTexts.Name(current.Id).ToLowerInvariant()) + GameTexts.Name(current.Id).ToLowerInvariant() + " pour l'arrêter, ou une autre ressource."
                : string.Format("Emplacement {0} : {1}. Touche une autre ressource pour changer.", slot + 1, GameTexts.Name(current.Id).ToLowerInvariant()), _sheetSmall);
            // Stays `Ok` until `TypeButton` meets the first refused choice.
            StorageTypeResult refused = StorageTypeResult.Ok;
            int shown = 0;
            GUILayout.BeginHorizontal();
            // L'emplacement vide : bouton ×, important en tactile, qui lance la vidange pour changer de type.
            if (current != null)
            {
                shown += 1;
                // Clearing the type passes null and is never marked as chosen. On a click, the
                // picker closes and `ExitGUI` ends this pass, so the rest of the stale layout is
                // not drawn.
                if (TypeButton(new GUIContent("×"), false, village.CanSetStorageType(_inspected, slot, null), ref refused))
                {
                    village.TrySetStorageType(_inspected, slot, null);
                    _typeSlotOpen = -1;
                    GUIUtility.ExitGUI();
                }
            }
            for (int i = 0; i < choices.Length; i++)
            {
                ResourceDef resource = village.Definitions.Resource(choices[i]);
                // Locked resources are hidden, except the slot's current type and its reserved
                // next type, so those stay visible and can still be tapped.
                if (resource != current && resource != reserved && !village.IsResourceUnlocked(resource)) continue;
                // Starts a new row when the current one is full. With 5 per row, the × button and
                // four resources fill the first row, and the fifth resource starts the second.
                if (shown == StorageTypesPerRow)
                {
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal();
                    shown = 0;
                }
                shown += 1;
                Texture2D icon = _icons.Get(resource.Id);
                GUIContent content = icon != null ? new GUIContent(icon, GameTexts.Name(resource.Id)) : new GUIContent(GameTexts.Name(resource.Id));
                // The reserved resource is drawn as chosen. `TypeButton` ignores clicks on it, so
                // tapping it again does nothing.
                if (TypeButton(content, reserved == resource, village.CanSetStorageType(_inspected, slot, resource), ref refused))
                {
                    // If the change is not accepted, the picker stays open so the player can
                    // choose again.
                    if (village.TrySetStorageType(_inspected, slot, resource) == StorageTypeResult.Ok)
                    {
                        _typeSlotOpen = -1;
                        GUIUtility.ExitGUI();
                    }
                }
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            // Explains the draining step only while the old contents are still there and draining
            // has not started yet.
            if (current != null && storage.Get(current) > 0.001f && !storage.IsDraining(slot))
            {
                GUILayout.Label(string.Format("Il contient encore {0:0} {1} : en changeant, ", storage.Get(current), GameTexts.Name(current.Id).ToLowerInvariant())
                    + "l'emplacement se vide d'abord (en rouge), puis prend son nouveau type.", _sheetSmall);
            }
            // Only the `AlreadyStored` refusal gets an explanation here. Other refusal reasons
            // just leave their buttons greyed.
            if (refused == StorageTypeResult.AlreadyStored)
            {
                GUILayout.Label("Les choix grisés sont déjà rangés ailleurs dans cet entrepôt : chaque type n'y est qu'une fois.", _sheetSmall);
            }
        }

        /// <summary>Un bouton du choix des types : grisé s'il ne sera pas retenu, gardant la première raison pour l'écrire sous la ligne.</summary>
        bool TypeButton(GUIContent content, bool chosen, StorageTypeResult result, ref StorageTypeResult refused)
        {
            // Only the first refusal is kept, so the explanation matches the earliest greyed
            // button.
            if (result != StorageTypeResult.Ok && refused == StorageTypeResult.Ok) refused = result;
            GUI.enabled = result == StorageTypeResult.Ok;
            bool clicked = GUILayout.Button(content, chosen ? _sheetIconChosen : _sheetIcon, GUILayout.Height(34f),
                GUILayout.Width(content.image != null ? 48f : 40f));
            GUI.enabled = true;
            // A click on the already chosen button is reported as no click.
            return clicked && !chosen;
        }

        /// <summary>
        /// While an upgrade is running, shows its percentage and deliveries and then stops.
        /// Otherwise it stops at the maximum level, or lists the next level's costs, shows an
        /// "Améliorer" button that works only when the check returns `Ok`, and adds one help line.
        /// </summary>
        void DrawUpgrade()
        {
            Village village = _game.Village;
            BuildingDef def = _inspected.Def;
            if (_inspected.IsUpgrading)
            {
                // Progress is scaled to a rounded percentage, for example 0.456 shows as "46 %".
                GUILayout.Label(string.Format("<b>{0}</b> vers le niveau {1} : ", def.GrowsWhenUpgraded ? "Agrandissement" : "Amélioration", _inspected.UpgradeTargetLevel)
                    + string.Format("{0} %", Mathf.RoundToInt(_inspected.ConstructionProgress * 100f)), _sheetText);
                DrawUpgradeDeliveries();
                return;
            }
            StorageUpgradeResult result = village.CanUpgradeStorage(_inspected);
            if (result == StorageUpgradeResult.MaxLevel)
            {
                GUILayout.Label(string.Format("Niveau maximal ({0}).", def.MaxLevel) + (def.HarvestGrowsWithLevel ? " Chaque récolte rapporte " + HarvestFactorText(_inspected.Level) + "." : string.Empty), _sheetSmall);
                return;
            }
            ResourceAmount[] cost = village.StorageUpgradeCost(_inspected);
            // The header names the next level (`Level + 1`), or the trading post stage for a
            // trading post.
            StringBuilder builder = new StringBuilder(def.IsTradingPost ? "<b>" + GameTexts.TradingPostStage(_inspected.Level + 1) + "</b> : " : string.Format("<b>Niveau {0}</b> : ", _inspected.Level + 1));
            bool first = true;
            for (int i = 0; i < cost.Length; i++)
            {
                if (cost[i].Amount <= 0f) continue;
                // Zero and negative costs are skipped. The amount shown is rounded by `{0:0}`, but
                // the count passed to `Unit` is rounded up: 2.3 shows as "2" with the unit chosen
                // for 3.
                builder.Append(first ? string.Empty : ", ").Append(string.Format("{0:0} {1}", cost[i].Amount, GameTexts.Unit(cost[i].ResourceId, Mathf.CeilToInt(cost[i].Amount))));
                first = false;
            }
            builder.Append('.');
            GUILayout.Label(builder.ToString(), _sheetText);
            GUI.enabled = result == StorageUpgradeResult.Ok;
            // The result is not read here. The next redraw calls `CanUpgradeStorage` again and
            // shows the new state.
            if (GUILayout.Button("Améliorer", _sheetButton, GUILayout.Height(32f))) village.TryUpgradeStorage(_inspected);
            GUI.enabled = true;
            ResearchDef upgradeResearch = def.UpgradeResearch(_inspected.Level + 1);
            // This chain is checked in order and the first true case wins. A missing research
            // comes first, then any other refusal, then what the next level adds. For example, a
            // building with both housing and job slots shows only the housing line.
            GUILayout.Label(result == StorageUpgradeResult.NeedsResearch && upgradeResearch != null ? "Il faut d'abord la recherche « " + GameTexts.ResearchName(upgradeResearch) + " »."
                : result != StorageUpgradeResult.Ok ? GameTexts.StorageUpgrade(result)
                : def.HousingPerLevel > 0 ? string.Format("Niveau {0} : {1} places.", _inspected.Level + 1, def.HousingAt(_inspected.Level + 1))
                : def.JobSlotsPerLevel > 0 ? string.Format("Niveau {0} : {1} postes.", _inspected.Level + 1, def.JobSlotsAt(_inspected.Level + 1))
                : def.HarvestGrowsWithLevel ? string.Format("Niveau {0} : chaque récolte rapporte {1} ", _inspected.Level + 1, HarvestFactorText(_inspected.Level + 1)) + "(aujourd'hui " + HarvestFactorText(_inspected.Level) + ")."
                : def.IsTradingPost ? GameTexts.TradingPostStageHelp(_inspected.Level + 1)
                : def.IsTypedStorage ? string.Format("Niveau {0} : {1}", _inspected.Level + 1, TierText(def.TierAt(_inspected.Level + 1)).ToLowerInvariant())
                : def.Campfire != null ? string.Format("Niveau {0} : {1} places autour du feu, ", _inspected.Level + 1, def.Campfire.SeatsAt(_inspected.Level + 1))
                    + string.Format("{0:0} bois en réserve.", def.Campfire.FuelCapacityAt(_inspected.Level + 1))
                : string.Format("Une case et {0:0} de place en plus (niveau {1}).", def.StorageCapacity, _inspected.Level + 1), _sheetSmall);
        }

        /// <summary>
        /// `Def.Cost` is used only to go through the resource ids. The amounts come from the
        /// building's own `RequiredAmount` and `DeliveredAmount`, and resources it no longer needs
        /// are skipped.
        /// </summary>
        void DrawUpgradeDeliveries()
        {
            Village village = _game.Village;
            ResourceAmount[] total = _inspected.Def.Cost;
            StringBuilder builder = new StringBuilder("Livré : ");
            bool first = true;
            for (int i = 0; i < total.Length; i++)
            {
                float required = _inspected.RequiredAmount(total[i].ResourceId);
                if (required <= 0f) continue;
                float delivered = _inspected.DeliveredAmount(total[i].ResourceId);
                builder.Append(first ? string.Empty : ", ").Append(string.Format("{0:0}/{1:0} {2}", delivered, required, GameTexts.Unit(total[i].ResourceId, Mathf.CeilToInt(required))));
                first = false;
            }
            builder.Append('.');
            builder.Append(_inspected.IsFullyDelivered
                ? string.Format(" Tout est livré : il reste le travail des bâtisseurs ({0} % fait).", Mathf.RoundToInt(_inspected.WorkProgress * 100f))
                : " Les bâtisseurs apportent d'abord les matériaux, un chantier après l'autre, puis construisent.");
            GUILayout.Label(builder.ToString(), _sheetSmall);
            // `queuePosition` is the building's 1-based place among the construction sites, in the
            // order of `village.Buildings`. For sites A, this building and C, it shows "2 sur 3".
            // It stays 0 if the building is not counted as a site.
            int queuePosition = 0, siteCount = 0;
            IReadOnlyList<Building> list = village.Buildings;
            for (int i = 0; i < list.Count; i++)
            {
                if (!list[i].IsConstructionSite) continue;
                siteCount += 1;
                if (list[i] == _inspected) queuePosition = siteCount;
            }
            if (siteCount > 1)
            {
                GUILayout.Label(string.Format("Chantier {0} sur {1} dans la file des bâtisseurs : ils finissent d'abord les chantiers tout livrés, ", queuePosition, siteCount) + "puis livrent les autres, des plus anciens aux plus récents.", _sheetSmall);
            }
            // Checked in order, so only the first cause shows: no builders, then missing
            // materials, then distance from every builders' hut.
            string blocked = village.BuilderCount == 0 ? "Aucun bâtisseur au village : mets des evtador dans une cabane des bâtisseurs."
                : _inspected.IsWaitingForMaterials ? "Des matériaux manquent dans les entrepôts."
                : !village.IsSiteInBuilderRange(_inspected) ? "Trop loin de toute cabane des bâtisseurs." : null;
            if (blocked != null) GUILayout.Label("<color=#c0392b><b>" + blocked + "</b></color>", _sheetSmall);
            else GUILayout.Label(string.Format("{0} bâtisseur{1} au village, 4 au plus sur un même chantier ; ", village.BuilderCount, village.BuilderCount > 1 ? "s" : "") + "chacun ajoute son travail.", _sheetSmall);
        }

        /// <summary>
        /// The factor is 1 + bonus × (level − 1), and levels 1 and below give 1. With a bonus of
        /// 0.25 at level 3 this is 1.5, shown as "1,5 pour 1". The invariant culture followed by
        /// swapping '.' for ',' gives a decimal comma, and "0.##" drops trailing zeros, so 1.0
        /// shows as "1".
        /// </summary>
        string HarvestFactorText(int level)
        {
            return (1f + _game.Village.Settings.UpgradedHarvestBonus * Mathf.Max(0, level - 1)).ToString("0.##", CultureInfo.InvariantCulture).Replace('.', ',') + " pour 1";
        }

        void DrawKnowledge()
        {
            Village village = _game.Village;
            // Knowledge is floored and yesterday's gain is rounded.
            GUILayout.Label(string.Format("<b>Savoir</b>  {0} points  <size=12>(+{1} hier)</size>", Mathf.FloorToInt(village.Knowledge), Mathf.RoundToInt(village.KnowledgeYesterday)), _sheetText);
            ResearchDef research = village.CurrentResearch;
            if (research != null)
            {
                GUILayout.Label("<b>Les evtador cherchent</b> : " + GameTexts.ResearchName(research) + ", encore " + GameTexts.Duration(village.ResearchTicksLeft) + ".", _sheetText);
                // An 8-pixel bar as wide as the sheet. The filled part is `ResearchProgress` times
                // the width.
                Rect bar = GUILayoutUtility.GetRect(10f, 8f, GUILayout.ExpandWidth(true));
                FillRect(bar, new Color(0.42f, 0.33f, 0.22f, 0.25f));
                FillRect(new Rect(bar.x, bar.y, bar.width * village.ResearchProgress, bar.height), new Color(0.9f, 0.62f, 0.15f));
            }
            else if (village.SuggestedResearch != null)
            {
                // Shown only when no research is running. If the suggested research can't start
                // yet, the reason is added.
                ResearchDef suggested = village.SuggestedResearch;
                ResearchResult suggestedResult = village.CanStartResearch(suggested);
                GUILayout.Label(suggestedResult == ResearchResult.Ok
                    ? "Aucune recherche en cours. Conseil : <b>" + GameTexts.ResearchName(suggested) + "</b>, prête à lancer."
                    : "Aucune recherche en cours. Conseil : <b>" + GameTexts.ResearchName(suggested) + "</b>. " + GameTexts.ResearchBlocked(village, suggested, suggestedResult), _sheetSmall);
            }
            if (GUILayout.Button("L'arbre du savoir", _sheetChosen, GUILayout.Height(34f)))
                _game.Research.Open(null);
            // Because of the `&&`, the button exists only when the age can advance. The game is
            // saved only when the advance succeeds.
            if (village.CanAdvanceAge && GUILayout.Button("Passer à " + GameTexts.AgeName(village.Age + 1), _sheetChosen, GUILayout.Height(34f))
                && village.TryAdvanceAge()) _game.SaveNow();
        }

        /// <summary>
        /// The pending raze confirmation is cleared before the attempt, so the prompt goes away
        /// whether or not the demolition works.
        /// </summary>
        void Raze(Building building)
        {
            _confirmRaze = null;
            DemolishResult result = _game.Village.TryDemolish(building);
            // A failed demolition keeps the sheet open with the reason. A success closes it and
            // moves the message to the demolish note, which the raze tool's panel shows.
            _inspectNote = result == DemolishResult.Ok ? null : DemolishMessage(result, building);
            if (result == DemolishResult.Ok) { SetDemolishing(true); _demolishNote = DemolishMessage(result, building); }
        }

        /// <summary>
        /// Lays names out in lines that wrap before a name would go past `width`. A name never
        /// wraps at the start of a line, so a name wider than `width` still gets a line of its own.
        /// The 6 pixels added per name match the right margin of `_nameLink`.
        /// </summary>
        void DrawNameLinks(IReadOnlyList<Mimo> evtador, float width)
        {
            if (evtador.Count == 0) { GUILayout.Label("personne", _sheetSmall); return; }
            float line = 0f;
            GUILayout.BeginHorizontal();
            for (int i = 0; i < evtador.Count; i++)
            {
                GUIContent content = new GUIContent(evtador[i].Name);
                float nameWidth = _nameLink.CalcSize(content).x + 6f;
                if (line > 0f && line + nameWidth > width)
                {
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal();
                    line = 0f;
                }
                // Only stores the clicked evtador. The sheet is opened from `_mimoToOpen`
                // elsewhere.
                if (GUILayout.Button(content, _nameLink)) _mimoToOpen = evtador[i];
                line += nameWidth;
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Does nothing without a mimo sheet. Otherwise it opens that sheet and clears the building
        /// inspection state, so the building sheet, raze prompt, note and remembered × button do
        /// not stay visible behind it.
        /// </summary>
        void OpenMimoSheet(Mimo mimo)
        {
            if (_mimoSheet == null) return;
            _mimoSheet.Open(mimo);
            _inspected = null;
            _confirmRaze = null;
            _inspectNote = null;
            _crossShownFor = null;
        }

        /// <summary>
        /// Tints the plain white texture through `GUI.color`, then restores the previous colour so
        /// later drawing is not tinted.
        /// </summary>
        static void FillRect(Rect rect, Color color)
        {
            Color previous = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = previous;
        }

        /// <summary>
        /// `_sheetTitle` marks whether the styles exist, since every style is created in this one
        /// pass. The order matters: copied styles take the state of their source at copy time.
        /// `_sheetChosen` copies `_sheetButton` and then replaces its textures. The icon styles
        /// copy the two button styles, `_sheetPlus` copies `_sheetIcon`, and `_workerName` keeps
        /// the link colours of `_nameLink`.
        /// </summary>
        void CreateSheetStyles()
        {
            if (_sheetTitle != null) return;
            _sheetTitle = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold, richText = true, wordWrap = true };
            _sheetTitle.normal.textColor = Ink;
            _sheetText = new GUIStyle(GUI.skin.label) { fontSize = 14, richText = true, wordWrap = true, margin = new RectOffset(0, 0, 1, 1) };
            _sheetText.normal.textColor = Ink;
            _sheetSmall = new GUIStyle(_sheetText) { fontSize = 12, fontStyle = FontStyle.Italic };
            _sheetSmall.normal.textColor = new Color(0.42f, 0.33f, 0.22f);
            _sheetButton = new GUIStyle(GUI.skin.button) { fontSize = 14, fontStyle = FontStyle.Bold };
            SetSheetButton(_sheetButton, new Color(0.85f, 0.75f, 0.55f), new Color(0.76f, 0.64f, 0.44f), Ink);
            _sheetChosen = new GUIStyle(_sheetButton);
            SetSheetButton(_sheetChosen, new Color(1f, 0.8f, 0.35f), new Color(0.9f, 0.68f, 0.25f), Ink);
            _sheetIcon = new GUIStyle(_sheetButton) { padding = new RectOffset(4, 4, 3, 3) };
            _sheetIconChosen = new GUIStyle(_sheetChosen) { padding = new RectOffset(4, 4, 3, 3) };
            _sheetPlus = new GUIStyle(_sheetIcon) { fontSize = 24 };
            _sheetCount = new GUIStyle(_sheetText) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleRight, wordWrap = false };
            _sheetDanger = new GUIStyle(_sheetButton);
            SetSheetButton(_sheetDanger, new Color(0.86f, 0.42f, 0.34f), new Color(0.74f, 0.32f, 0.26f), Color.white);
            _nameLink = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, padding = new RectOffset(2, 2, 1, 1), margin = new RectOffset(0, 6, 0, 0) };
            _nameLink.normal.textColor = new Color(0.55f, 0.30f, 0.08f);
            _nameLink.hover.textColor = new Color(0.80f, 0.45f, 0.10f);
            _nameLink.active.textColor = new Color(0.80f, 0.45f, 0.10f);
            _workerName = new GUIStyle(_nameLink) { fontSize = 11, alignment = TextAnchor.MiddleCenter, margin = new RectOffset(0, 0, 0, 0) };
        }

        /// <summary>
        /// Normal and hover share one texture, so hovering does not change the look, and only
        /// pressing shows the darker `pressed` colour. The text colour is the same in all three
        /// states.
        /// </summary>
        static void SetSheetButton(GUIStyle style, Color back, Color pressed, Color text)
        {
            Texture2D backTexture = Solid(back);
            style.normal.background = backTexture;
            style.hover.background = backTexture;
            style.active.background = Solid(pressed);
            style.normal.textColor = text;
            style.hover.textColor = text;
            style.active.textColor = text;
        }

        /// <summary>
        /// Makes a new 1×1 texture on each call. `DontSave` keeps it out of saved scenes. `Apply`
        /// uploads the pixel to the GPU, which is needed before the colour shows.
        /// </summary>
        static Texture2D Solid(Color color)
        {
            Texture2D texture = new Texture2D(1, 1);
            texture.hideFlags = HideFlags.DontSave;
            texture.SetPixel(0, 0, color);
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// Works the same way as `FillRect`: tint, draw white and restore the colour.
        /// </summary>
        static void FillSlot(Rect rect, Color color)
        {
            Color previous = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = previous;
        }

        /// <summary>
        /// The number of slots comes from the current level. Each slot is at most `SlotSize`, and
        /// it shrinks to fit the row with 8-pixel gaps. For example, 3 slots in 200 pixels gives
        /// (200 − 16) / 3 ≈ 61 if `SlotSize` is larger. Own workers fill the first slots, then
        /// lent-out workers, then "+" buttons.
        /// </summary>
        void DrawWorkerSlots(Rect row)
        {
            Village village = _game.Village;
            IReadOnlyList<Mimo> workers = _inspected.Workers;
            IReadOnlyList<Mimo> lent = _inspected.LentOut;
            Texture2D anyFace = _icons.Get("mimo");
            Vector2 mouse = Event.current.mousePosition;
            int slots = _inspected.Def.JobSlotsAt(_inspected.Level);
            // `Mathf.Max(1, slots)` avoids dividing by zero when there are no slots. The loop does
            // not run in that case.
            float slot = Mathf.Min(SlotSize, (row.width - 8f * (slots - 1)) / Mathf.Max(1, slots));
            for (int i = 0; i < slots; i++)
            {
                Rect frame = new Rect(row.x + i * (slot + 8f), row.y, slot, slot);
                // A free slot's "+" button works only while someone is unemployed. The guide is
                // drawn only on the first free slot of the guided building.
                if (i >= workers.Count + lent.Count)
                {
                    GUI.enabled = village.UnemployedCount > 0;
                    if (GUI.Button(frame, "<size=28>+</size>", _button)) village.AssignWorker(_inspected);
                    GUI.enabled = true;
                    if (i == workers.Count + lent.Count && _inspected == _guideBuilding) DrawGuide(frame);
                    continue;
                }
                bool wasLent = i >= workers.Count;
                // Lent workers come after the own workers, so their index is shifted by
                // `workers.Count`.
                Mimo worker = wasLent ? lent[i - workers.Count] : workers[i];
                GUI.Box(frame, "");
                if (worker.IsTemporaryWorker) FillSlot(new Rect(frame.x + 2f, frame.y + 2f, frame.width - 4f, frame.height - 4f), TemporarySlot);
                // Uses the face that matches the worker's hat colour, or the generic face if that
                // icon is missing.
                Texture2D face = _icons.Get(IconFactory.MimoFaceFor(MimoView.HatColorIndexFor(worker))) ?? anyFace;
                if (face != null)
                {
                    Color previous = GUI.color;
                    if (wasLent) GUI.color = new Color(1f, 1f, 1f, 0.55f);
                    GUI.DrawTexture(new Rect(frame.x + 4f, frame.y + 2f, slot - 8f, slot - 8f), face);
                    GUI.color = previous;
                }
                string profession = GameTexts.ArtName(worker.Art);
                // A lent worker shows "(prêté)" instead of a profession. Without a profession
                // name, only the name is shown.
                string label = wasLent ? worker.Name + " (prêté)" : profession == null ? worker.Name : worker.Name + " (" + profession + ")";
                if (GUI.Button(new Rect(frame.x - 6f, frame.yMax, slot + 12f, 18f), label, _workerName)) _mimoToOpen = worker;
                // The × button shows while the pointer is over the slot, or for the worker
                // remembered in `_crossShownFor`.
                if (frame.Contains(mouse) || _crossShownFor == worker)
                {
                    if (GUI.Button(new Rect(frame.xMax - 24f, frame.y - 4f, 26f, 26f), "<b>×</b>", _button))
                    {
                        village.UnassignWorker(worker);
                        _crossShownFor = null;
                        // The worker lists just changed, so this GUI pass is ended instead of
                        // drawing from the old lists.
                        GUIUtility.ExitGUI();
                    }
                }
                // A press on the slot keeps its × button visible even after the pointer leaves,
                // which makes it reachable on touch screens.
                if (Event.current.type == EventType.MouseDown && frame.Contains(mouse)) _crossShownFor = worker;
            }
        }

        string StockText(Storage storage)
        {
            // A starter crate is headed "Reste" without totals. Other storages show rounded
            // total/capacity, for example "Stock 12/40 : Bois 10, Pierre 2".
            StringBuilder builder = new StringBuilder(storage.Building.Def.IsStarterCrate ? "Reste" : string.Format("Stock {0:0}/{1:0}", storage.Total, storage.Capacity));
            // wroteAny is false until the first entry is written. The first entry gets " : " after
            // the header, and later entries get ", ".
            bool wroteAny = false;
            foreach (ResourceDef resource in _game.Village.Definitions.Resources)
            {
                float amount = storage.Get(resource);
                // Amounts under 0.5 would print as "0" with the "0" format, so they are left out.
                // Resources appear in the order of the definitions.
                if (amount < 0.5f) continue;
                builder.Append(wroteAny ? ", " : " : ").Append(GameTexts.Name(resource.Id)).Append(' ').Append(amount.ToString("0"));
                wroteAny = true;
            }
            return builder.ToString();
        }
    }
}

/*
 * Draws the inspection sheet for the building held in `_inspected`, using Unity's immediate-mode
 * GUI. The main method first estimates the sheet's height from which sections the building will
 * show. Once a repaint has measured the real content height for that same building, the
 * measurement replaces the estimate. The height is capped so the sheet fits on screen, and a
 * scroll view is added when capped. Sections are then drawn in a fixed order through the helper
 * methods below, and the helpers `DrawProductionPerDay` and `ProducedNames` refill the shared
 * `_produced` list. Close, pause, raze and zone actions change `_inspected`, `_confirmRaze` and
 * `_inspectNote`, which persist between GUI passes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using PribeVio.Simulation;
using PribeVio.Simulation.Data;

namespace PribeVio.Game
{
	public sealed partial class BuildController : MonoBehaviour
	{
		/// <summary>
		/// Anchors the sheet 330 px in from `width` with a 320 px panel, so its right edge sits 10
		/// px from that edge, and puts its lower edge on `bottom`. `_inspected` must be non-null on
		/// entry, because it is dereferenced at once.
		/// </summary>
		private void DrawInspectPanel(float width, float bottom)
		{
			CreateSheetStyles();
			BuildingDef def = _inspected.Def;
			// Under construction or with closed jobs, a building shows no worker section, even if
			// its def has job slots. Several height allowances below also depend on this flag.
			bool hasJobs = def.JobSlots > 0 && !_inspected.IsUnderConstruction && !_inspected.JobsClosed;
			// The starter crate and the Village Center can never be razed, so they get no raze
			// button.
			bool canRaze = !def.IsStarterCrate && _inspected != _game.Village.Center;
			bool canSpecialize = _game.Village.CanSpecialize(_inspected);
			bool canUpgrade = def.IsUpgradable && !_inspected.IsUnderConstruction;
			// The Center's sheet also shows the village knowledge.
			bool atCenter = _inspected == _game.Village.Center;
			// Fields and herds shown on the building's own sheet.
			bool showsFarming = !_inspected.IsUnderConstruction &&
				(def.Farm != null || def.Crop != null || def.Herd != null);
			bool isCampfire = _inspected.IsCampfire;
			bool isHunt = !_inspected.IsUnderConstruction && def.Id == "hunting_lodge";
			bool showsSeasons = !_inspected.IsUnderConstruction && def.Farm == null &&
				def.HarvestNodeIds.Length > 0 && _game.Village.HarvestVariesWithSeasons(def);
			// Only a storage whose `IsTyped` is true counts here. Because `showsProductionStock`
			// requires this to be null, the typed-storage view and the production-stock view are
			// never drawn together.
			Storage typedStorage =
				_inspected.AnyStorage != null && _inspected.AnyStorage.IsTyped ? _inspected.AnyStorage : null;
			bool showsProductionStock = typedStorage == null && _inspected.Storage != null &&
				def.StockResources.Length > 0;
			bool outsideBuilders = !_game.Village.IsSiteInBuilderRange(_inspected);
			// A rough first-frame height, summing a fixed allowance for each section that will be
			// drawn. For example, a building with jobs that lacks resources and is not paused gets
			// 270 + 60 + 40 = 370 px. The estimate matters only until the next repaint measures
			// the real content.
			float height = (hasJobs ? 270f : 180f) +
				(_inspected.HousingCapacity > 3 ? 28f : 0f) +
				(_inspected.ChildResidents > 0 ? SlotSize : 0f) +
				(_inspectNote != null ? 40f : 0f) +
				(outsideBuilders ? 44f : 0f) +
				(def.IsHaulerBase ? 58f : 0f) +
				(def.IsBuilderBase ? 62f : 0f) +
				(canSpecialize ? 66f : 0f) +
				(canUpgrade ? 64f : 0f) +
				(hasJobs && _inspected.IsLackingResources ? 60f : 0f) +
				(hasJobs ? 40f : 0f) +
				(_inspected.IsOutOfRoom ? 80f : 0f) +
				(hasJobs && _game.Village.IsPausedByPlayer(_inspected) ? 44f : 0f) +
				(atCenter ? 210f : 0f) +
				(showsFarming ? 150f : 0f) +
				(showsSeasons ? 90f : 0f) +
				(isHunt ? 130f : 0f) +
				(isCampfire ? 100f : 0f) +
				(showsProductionStock ? 70f + def.StockResources.Length * 46f +
					(def.Craft != null ? 60f : 0f) : 0f) +
				(typedStorage != null ? typedStorage.TypeSlotCount * 46f + 100f +
					(_typeSlotOpen >= 0 ? 150f : 0f) : 0f);
			// The measurement applies only when it was taken for this same building. After
			// switching buildings, the estimate is used again until a repaint records the new one.
			if (_sheetMeasuredFor == _inspected && _sheetMeasured > 0f)
			{
				height = _sheetMeasured + SheetChrome;
			}
			// Caps the sheet so its top never rises above 88 px. When content is taller than that,
			// the sheet is clamped and scrolls.
			float maxSheet = bottom - 88f;
			bool scrolls = height > maxSheet;
			if (scrolls) height = maxSheet;
			Rect panel = new Rect(width - 330f, bottom - height, 320f, height);
			UiBlocker.Register(panel);
			// Fills a rectangle 2 px larger on every side with `SandEdge`, then covers the panel
			// with `Sand`, which leaves a 2 px border.
			FillRect(new Rect(panel.x - 2f, panel.y - 2f, panel.width + 4f, panel.height + 4f),
				SandEdge);
			FillRect(panel, Sand);
			// Close in the sheet's upper corner, pause just beside it.
			Rect close = new Rect(panel.xMax - 40f - (scrolls ? 22f : 0f), panel.y + 6f, 32f, 32f);
			// The click is read here, before any layout content, but it is acted on only at the
			// end of the method. The button itself is drawn after `EndArea` by `DrawCloseOnTop`.
			bool closed = Popups.CloseButtonFirst(close);
			Rect pauseButton = new Rect(close.x - ConfirmButtonSize, close.y, 32f, 32f);
			// `ProducedResources` fills `_produced` and returns how many resources the building
			// makes. Only a building that makes something gets a pause button.
			bool produces = _game.Village.ProducedResources(_inspected, _produced) > 0;
			bool paused = produces && _game.Village.IsPausedByPlayer(_inspected);
			if (produces && Popups.PauseButtonFirst(pauseButton))
			{
				_game.Village.SetPausedByPlayer(_inspected, !paused);
				// Flipping the local flag makes the icon drawn at the end of this same pass match
				// the new state.
				paused = !paused;
			}
			GUILayout.BeginArea(new Rect(panel.x + 12f, panel.y + 8f, panel.width - 24f,
				panel.height - 16f));
			// The drag region covers exactly the content rectangle of the
			// scroll view.
			if (scrolls)
			{
				// Applies the drag before `BeginScrollView`, so the view draws with this frame's
				// dragged position. The 60 px kept below the scroll view leaves room for the
				// button row.
				_sheetScroll = _sheetDrag.Apply(
					new Rect(0f, 0f, panel.width - 24f, panel.height - 60f), _sheetScroll);
				_sheetScroll = GUILayout.BeginScrollView(_sheetScroll, false, false, GUIStyle.none,
					GUI.skin.verticalScrollbar,
					GUILayout.Height(panel.height - 60f));
			}
			// Content width, reduced by 20 px when a scrollbar takes space.
			float inner = panel.width - 24f - (scrolls ? 20f : 0f);
			// The Center's title shows the village age, while other buildings show their level. If
			// the long form is too wide, the shorter "niv." form is used. The width leaves 80 px
			// for close plus pause, or 42 px for close alone.
			DrawSheetTitle(atCenter
				? GameTexts.Name(def.Id) + "  <size=13>" +
					GameTexts.AgeShortName(_game.Village.Age) + "</size>"
				: GameTexts.Name(def.Id) + "  <size=13>niveau " + _inspected.Level + "</size>",
				atCenter ? null : GameTexts.Name(def.Id) + "  <size=13>niv. " +
					_inspected.Level + "</size>", inner - (produces ? 80f : 42f));
			if (atCenter) DrawKnowledge();
			if (_inspected.IsUnderConstruction)
			{
				GUILayout.Label("En chantier : " +
					Mathf.RoundToInt(_inspected.ConstructionProgress * 100f) + " %", _sheetText);
				DrawUpgradeDeliveries();
			}
			if (outsideBuilders)
			{
				GUILayout.Label("<b>Hors de portée des bâtisseurs</b> : " +
					"il attend une cabane des bâtisseurs terminée à " +
					_game.Village.Settings.BuilderRange + " cases au plus.", _sheetText);
			}
			if (def.HousingCapacity > 0)
			{
				// Names to tap, children told apart (they take no place).
				_adultResidents.Clear();
				_childResidents.Clear();
				IReadOnlyList<Mimo> residents = _inspected.Residents;
				// Splits residents into adults and children. The count against `HousingAt(level)`
				// includes adults only, since children take no place.
				for (int i = 0; i < residents.Count; i++)
				{
					(residents[i].IsAdult ? _adultResidents : _childResidents).Add(residents[i]);
				}
				GUILayout.Label("<b>Habitants</b> (" + _adultResidents.Count + "/" +
					def.HousingAt(_inspected.Level) + ")", _sheetText);
				DrawNameLinks(_adultResidents, inner);
				if (_childResidents.Count > 0)
				{
					GUILayout.Label(_childResidents.Count == 1
						? "<b>Enfant</b> (1, sans prendre de place)"
						: "<b>Enfants</b> (" + _childResidents.Count + ", sans prendre de place)",
						_sheetText);
					DrawNameLinks(_childResidents, inner);
				}
				if (def.IsUpgradable)
				{
					// The amenity itself buys happiness, not only housing.
					int comfortPercent = Mathf.RoundToInt(
						_game.Village.Settings.HappinessComfortPerLevel * 100f *
						(_inspected.Level - 1));
					GUILayout.Label("<b>Confort</b> : niveau " + _inspected.Level + "/" +
						def.MaxLevel +
						(comfortPercent > 0
							? ", +" + comfortPercent +
								" % d'humeur pour ses habitants."
							: ".") +
						" Chaque niveau donne une place de plus et un peu plus " +
						"de confort.", _sheetSmall);
				}
				// In winter every inhabited house burns wood, or a market's
				// charcoal first.
				Village village = _game.Village;
				// Computed even for an empty house, but the heating lines below appear only when
				// it has residents.
				float burnPerNight = village.HeatingWoodFor(_inspected);
				if (residents.Count > 0)
				{
					GUILayout.Label("<b>Chauffage l'hiver</b> : " +
						burnPerNight.ToString("0.#") +
						" bois par nuit (vêtements et torchis compris). Elle brûle " +
						"d'abord le charbon de bois d'un marché (1 charbon pour " +
						village.Settings.CharcoalHeatingWood.ToString("0.#") +
						" bois), puis du bois, au marché ou à l'entrepôt. Le charbon " +
						"des entrepôts reste aux fours.",
						_sheetSmall);
				}
				if (village.Season == Season.Winter && residents.Count > 0)
				{
					// The house counts as heated only if its `HeatedDay` equals the clock's
					// current day.
					GUILayout.Label(_inspected.HeatedDay == village.Clock.Day
						? "<b>Chauffée</b> cette nuit."
						: "<color=#c0392b><b>Pas chauffée</b></color> : il manquait du bois, " +
							"ou du charbon au marché (" + burnPerNight.ToString("0.#") +
							" bois pour cette nuit). Ses habitants ont froid comme dehors.",
						_sheetSmall);
				}
			}
			if (hasJobs) DrawJobs(inner);
			// A production building shows its stock through its recipe. Any other untyped storage
			// gets a one-line stock text, and typed storage has its own view just after.
			if (showsProductionStock)
			{
				// A production building's stock, with what its recipe reads.
				DrawProductionStock(inner);
			}
			else if (_inspected.Storage != null && typedStorage == null)
				GUILayout.Label(StockText(_inspected.Storage), _sheetText);
			if (typedStorage != null) DrawStorageTypes(typedStorage, inner);
			if (!_inspected.IsUnderConstruction &&
				(def.TeachesChildren || def.Amenity != Amenity.None))
			{
				DrawVillageLife(def);
			}
			// The trading post's market, or a pad's own parcel.
			if (!_inspected.IsUnderConstruction && (def.IsTradingPost || def.IsLaunchPad))
			{
				DrawTrade(def, inner);
			}
			// Shown only for typed storage that is not a market, is finished, and when a storage
			// panel exists to open.
			if (typedStorage != null && !def.IsMarket && !_inspected.IsUnderConstruction &&
				_game.StoragePanel != null)
			{
				GUILayout.Label(
					"Les stocks de tous les entrepôts et la réserve d'hiver :", _sheetSmall);
				if (GUILayout.Button("Voir le stockage", _sheetButton,
					GUILayout.Width(inner), GUILayout.Height(32f)))
				{
					_game.StoragePanel.Open();
				}
			}
			if (def.JobSlots > 0 && _inspected.JobsClosed)
			{
				GUILayout.Label("Ses bâtisseurs sont passés à la cabane des " +
					"bâtisseurs.", _sheetText);
			}
			if (def.IsBuilderBase && !_inspected.IsUnderConstruction && !_inspected.JobsClosed)
			{
				GUILayout.Label("<b>Portée</b> : " + _game.Village.Settings.BuilderRange +
					" cases autour (dessinée pendant une construction). " +
					"Ses bâtisseurs construisent et vont chercher les matériaux " +
					"de leurs chantiers ; ce sont les employés des entrepôts qui " +
					"vident les cabanes.", _sheetSmall);
			}
			// What this one warehouse's own carriers do for it.
			if (def.IsHaulerBase)
			{
				Village village = _game.Village;
				// Oxen take precedence over the wheel. For example, a carry capacity of 10 with an
				// ox factor of 3 shows "30", and the "0" format rounds to a whole number.
				bool wheeled = village.HasSkill(ResearchSkill.Wheel);
				GUILayout.Label("<b>Ses employés</b> remplissent cet entrepôt : ils y rapportent " +
					"ce qu'ont produit les cabanes et les ateliers, et prennent dans les autres " +
					"entrepôts de quoi égaliser celui-ci, à " + village.Settings.HaulerRange +
					" cases autour au plus (dessiné sur la carte). Ils n'approvisionnent ni les " +
					"ateliers ni les feux. " +
					(village.HasSkill(ResearchSkill.Oxen)
						? "Avec Les bœufs, ils portent " +
							(village.Settings.CarryCapacity * village.Settings.OxCartCapacityFactor)
								.ToString("0") +
							" à la fois, dans une charrette tirée par des bœufs, et vont plus vite."
						: wheeled
							? "Avec La roue, ils portent " +
								(village.Settings.CarryCapacity * village.Settings.HaulerCapacityFactor)
									.ToString("0") +
								" à la fois, en charrette, et vont plus vite."
							: "Ils portent " +
								village.Settings.CarryCapacity.ToString("0") +
								" à la fois ; la recherche « La roue » leur donnera une charrette."),
					_sheetSmall);
			}
			// These sections draw in the same order as their height allowances were added above.
			if (showsFarming) DrawFarming();
			if (isCampfire) DrawCampfire();
			if (canSpecialize) DrawSpecialty();
			if (showsSeasons) DrawSeasons();
			if (isHunt) DrawHuntingRules();
			if (canUpgrade) DrawUpgrade();
			if (_inspected.IsOutOfRoom && !_inspected.IsUnderConstruction)
			{
				GUILayout.Label(OutOfRoomText(_inspected), _sheetText);
			}
			if (_inspectNote != null) GUILayout.Label(_inspectNote, _sheetSmall);
			// A 1×1 rectangle placed after the last section, so its `yMax` is the content height
			// in scroll or area coordinates. It is stored only on `Repaint`, because rectangles
			// from the `Layout` pass are not final.
			Rect measured = GUILayoutUtility.GetRect(1f, 1f);
			if (Event.current.type == EventType.Repaint)
			{
				_sheetMeasured = measured.yMax;
				_sheetMeasuredFor = _inspected;
			}
			// The scroll view is closed before the flexible space, so the button row stays pinned
			// at the bottom, outside the scrolled region.
			if (scrolls) GUILayout.EndScrollView();
			GUILayout.FlexibleSpace();
			GUILayout.BeginHorizontal();
			// Raze with a confirmation, or at a zoned building a way to redraw its zone.
			if (canRaze && _confirmRaze == _inspected)
			{
				if (GUILayout.Button("Raser pour de bon", _sheetDanger,
					GUILayout.Height(TabHeight))) Raze(_inspected);
				if (GUILayout.Button("Annuler", _sheetButton, GUILayout.Height(TabHeight)))
					_confirmRaze = null;
			}
			else if (canRaze && GUILayout.Button("Raser", _sheetDanger, GUILayout.Height(TabHeight)))
				_confirmRaze = _inspected;
			else if (_zoneTool != null && _inspected.HasZone && !_inspected.IsUnderConstruction &&
				GUILayout.Button("Zone", _sheetButton, GUILayout.Height(TabHeight)))
			{
				// Reached when "Zone" is clicked. The button also appears beside "Raser", since
				// that branch falls through when not clicked, but it is hidden during a raze
				// confirmation. The sheet closes and hands the building to the zone tool, whose
				// callback inspects it again. The open horizontal group and area are ended to
				// balance layout before `ExitGUI` aborts the rest of this pass.
				Popups.DrawCloseOnTop(close);
				_zoneTool.Begin(_inspected, building => _inspected = building);
				_inspected = null;
				_inspectNote = null;
				GUILayout.EndHorizontal();
				GUILayout.EndArea();
				GUIUtility.ExitGUI();
			}
			GUILayout.EndHorizontal();
			GUILayout.EndArea();
			Popups.DrawCloseOnTop(close);
			if (produces) Popups.DrawPauseOnTop(pauseButton, paused);
			// Closing is applied last, and only if `_inspected` is still set after the raze or
			// zone actions above.
			if (closed && _inspected != null)
			{
				_inspected = null;
				_confirmRaze = null;
				_inspectNote = null;
			}
		}

		/// <summary>
		/// Stops word wrap so widths measure a single line, then switches to `shorter` if `text` is
		/// too wide. It then shrinks the font one point at a time, never below 12. A 20 pt title
		/// that is still too wide tries 19, 18 and so on, and at 12 it is drawn even if it
		/// overflows. The shared style's font size is restored afterwards and wrap is turned back
		/// on.
		/// </summary>
		private void DrawSheetTitle(string text, string shorter, float width)
		{
			int fontSize = _sheetTitle.fontSize;
			_sheetTitle.wordWrap = false;
			if (shorter != null && _sheetTitle.CalcSize(new GUIContent(text)).x > width)
				text = shorter;
			while (_sheetTitle.fontSize > 12 &&
				_sheetTitle.CalcSize(new GUIContent(text)).x > width)
			{
				_sheetTitle.fontSize--;
			}
			GUILayout.Label(text, _sheetTitle, GUILayout.Width(width));
			_sheetTitle.fontSize = fontSize;
			_sheetTitle.wordWrap = true;
		}

		/// <summary>
		/// Refills `_produced`, then joins the lowercased names as "a", "a et b" or "a, b et c".
		/// With no products it returns an empty string.
		/// </summary>
		private string ProducedNames()
		{
			_game.Village.ProducedResources(_inspected, _produced);
			string names = "";
			for (int i = 0; i < _produced.Count; i++)
			{
				names += (i == 0 ? "" :
					i == _produced.Count - 1 ? " et " : ", ") +
					GameTexts.Name(_produced[i].Id).ToLowerInvariant();
			}
			return names;
		}

		// Why a resting building lends its workers: winter truce, no site
		// in builder range, or paused.
		private string RestingReason(Village village)
		{
			// Winter truce is checked before builder truce, and any other resting state reads as
			// paused.
			if (village.IsWinterTruce(_inspected)) return "Trêve d'hiver";
			if (village.IsBuilderTruce(_inspected)) return "Aucun chantier à sa portée";
			return "En pause";
		}
		/// <summary>
		/// The shown worker count adds the lent-out workers to present ones, since lent workers
		/// keep their slot. When the building both lends and borrows, only the lent note is shown.
		/// </summary>
		private void DrawJobs(float inner)
		{
			BuildingDef def = _inspected.Def;
			Village village = _game.Village;
			int lent = _inspected.LentOut.Count;
			int borrowed = 0;
			IReadOnlyList<Mimo> workers = _inspected.Workers;
			for (int i = 0; i < workers.Count; i++)
			{
				if (workers[i].IsTemporaryWorker) borrowed++;
			}
			string borrowText = lent > 0
				? " (" + lent + " prêté" + (lent > 1 ? "s" : "") + " ailleurs)"
				: borrowed > 0
					? " (dont " + borrowed + " temporaire" + (borrowed > 1 ? "s" : "") + ")"
					: "";
			GUILayout.Label((def.IsHaulerBase ? "<b>Employés</b> " : "<b>Travailleurs</b> ") +
				(_inspected.Workers.Count + lent) + "/" +
				def.JobSlotsAt(_inspected.Level) + borrowText, _sheetText);
			// Reserves a 76 px strip across the full content width for the worker slots.
			DrawWorkerSlots(GUILayoutUtility.GetRect(inner, 76f, GUILayout.Width(inner)));
			DrawProductionPerDay();
			// How the crafting bench itself is doing: tools beat a solo worker.
			if (Village.UsesTools(def) && village.IsResearched("forge") &&
				_inspected.Workers.Count > 0)
			{
				int equipped = village.EquippedWorkerCount(_inspected);
				// A tools factor of 1.25 gives +25 %. A factor of 1 or less adds no speed text.
				int thanksTo = Mathf.RoundToInt((village.ToolsWorkFactor(_inspected) - 1f) * 100f);
				GUILayout.Label("<b>Outils de bronze</b> : " + equipped + "/" +
					_inspected.Workers.Count + " travailleur" +
					(_inspected.Workers.Count > 1 ? "s" : "") + " équipé" +
					(equipped > 1 ? "s" : "") +
					(thanksTo > 0 ? ", +" + thanksTo + " % de vitesse" : "") +
					". Chaque nuit, un travailleur sans outils en prend un à " +
					"l'entrepôt ou au marché le plus proche.", _sheetSmall);
			}
			if (village.IsResting(_inspected))
			{
				GUILayout.Label("<b>" + RestingReason(village) +
					"</b> : ses travailleurs sont prêtés aux postes libres des autres " +
					"bâtiments, par priorité des emplois (case jaune). " +
					"Il leur garde leur place : ils reviennent dès qu'il reprend.",
					_sheetSmall);
			}
			else if (borrowed > 0)
			{
				GUILayout.Label("<b>Case jaune</b> : un travailleur temporaire, prêté " +
					"par un bâtiment en pause, en trêve d'hiver ou sans chantier ; il y " +
					"retournera dès que celui-ci reprend.", _sheetSmall);
			}
			int idle = _game.Village.UnemployedCount;
			GUILayout.Label(idle > 0
				? "Sans emploi : " + idle
				: "Personne n'est sans emploi : retire d'abord un travailleur ailleurs.", _sheetSmall);
			// `ProducedNames` is called here only when paused, and it lists what this building
			// makes.
			if (_game.Village.IsPausedByPlayer(_inspected))
			{
				GUILayout.Label("<b>En pause</b> : la production de " +
					ProducedNames() + " est arrêtée dans tout le village. " +
					"Relance-la avec le bouton vert en haut de cette fiche, ou au bout " +
					"de sa ligne dans la fenêtre « Production ».", _sheetText);
			}
			if (_inspected.IsWaitingForRegrowth && def.HarvestNodeIds.Length > 0)
			{
				GUILayout.Label("<b>Tout est récolté pour l'instant</b> : la nature repousse " +
					"un peu chaque nuit (moins en hiver). Les travailleurs reprendront demain " +
					"matin ; pour récolter plus, agrandis la zone avec « Zone ».", _sheetText);
			}
			// Explained: a crowd over an empty zone looks like a broken
			// game. The marker and the word sit together so they can be
			// matched — not everyone guesses icons.
			if (_inspected.IsLackingResources && def.HarvestNodeIds.Length > 0)
			{
				GUILayout.Label("<color=#c0392b><b>Plus rien à récolter dans sa zone</b></color> " +
					"(triangle d'alerte) : agrandis la zone avec « Zone », attends que la nature " +
					"repousse, ou reconstruis la cabane ailleurs.", _sheetText);
			}
			// Same care for production: name the missing ingredient.
			CraftSpec craft = def.Craft;
			// The input is named when its stock falls short of the recipe amount by more than a
			// 0.001 tolerance, or when the recipe has no fuel. Otherwise the fuel is named. For
			// example, with an input amount of 2, a stock of 1.9995 counts as enough, so the fuel
			// is blamed. The hint is skipped when the building is out of room.
			if (_inspected.IsLackingResources && !_inspected.IsOutOfRoom && craft != null &&
				craft.Input != null)
			{
				// Out of input names the input; out of fuel names the fuel.
				ResourceDef missing = _inspected.InputStock < craft.InputAmount - 0.001f ||
					craft.Fuel == null ? craft.Input : craft.Fuel;
				string name = GameTexts.Name(missing.Id).ToLowerInvariant();
				// A worksite waiting on the same resource keeps some in the village.
				string whose = village.SitesNeed(missing)
					? " ; un chantier en attend : il en laisse " +
						village.Settings.CraftKeepInputInVillage.ToString("0") + " au village"
					: "";
				GUILayout.Label("<color=#c0392b><b>Il manque : " + name + "</b></color> " +
					"(triangle d'alerte). " +
					"Son artisan va en chercher lui-même dans les entrepôts et les " +
					"cabanes, mais le village n'en a pas assez" + whose +
					". Produis-en davantage.", _sheetText);
			}
		}

		// Beside the workers: what the building made per day, and today so far.
		private void DrawProductionPerDay()
		{
			// Nothing produced means no production line at all. `ProducedNames` then fills
			// `_produced` a second time.
			if (_game.Village.ProducedResources(_inspected, _produced) == 0) return;
			string names = ProducedNames();
			float today = _inspected.ProducedToday;
			if (_inspected.MeasuredDays == 0)
			{
				GUILayout.Label("<b>Production</b> (" + names + ") : pas encore de journée " +
					"complète ; aujourd'hui : " + Number(today) + ".", _sheetText);
				return;
			}
			// The worker count reads as a whole number when within 0.05 of one. For example, 2.03
			// worked days shows as two employees, while 1.5 is shown as an average.
			float average = _inspected.AverageProducedPerDay(out float workedDays);
			int full = Mathf.RoundToInt(workedDays);
			string hands = Mathf.Abs(workedDays - full) < 0.05f
				? full + " employé" + (full > 1 ? "s" : "")
				: Number(workedDays) + " employés en moyenne";
			// One measured day reads as "hier", and more days read as an average over that many
			// days.
			string period = _inspected.MeasuredDays > 1
				? "moyenne des " + _inspected.MeasuredDays + " derniers jours"
				: "hier";
			GUILayout.Label("<b>Production</b> (" + names + ") : <b>" + Number(average) +
				" /jour</b> pour " + hands + " (" + period + ") ; aujourd'hui : " +
				Number(today) + ".", _sheetText);
		}

		/// <summary>
		/// A farm building shows its own farm view. A field or herd with no farm gets a prompt to
		/// raze the tile. Otherwise a button sets `_switchTo` to the owning farm, and the crop
		/// phase or herd follows.
		/// </summary>
		private void DrawFarming()
		{
			Building inspected = _inspected;
			BuildingDef def = inspected.Def;
			if (def.Farm != null)
			{
				DrawFarm();
				return;
			}
			if (inspected.Farm == null)
			{
				GUILayout.Label("<color=#c0392b><b>Aucune ferme ne s'en occupe</b></color> : " +
					"rase cette case.", _sheetText);
				return;
			}
			if (GUILayout.Button("Fiche de la ferme", _sheetButton, GUILayout.Height(TabHeight)))
				_switchTo = inspected.Farm;
			if (def.Crop != null)
			{
				CropSpec spec = def.Crop;
				switch (inspected.CropPhase)
				{
					case CropPhase.Growing:
						GUILayout.Label("<b>Pousse</b> (" +
							GameTexts.Name(inspected.FieldCrop.Id).ToLowerInvariant() + ") : jour " +
							inspected.GrowthDays + "/" + spec.GrowthDays, _sheetText);
						GUILayout.Label(inspected.IsWatered
							? "Arrosé aujourd'hui : il poussera cette nuit."
							: "Pas encore arrosé aujourd'hui.", _sheetSmall);
						break;
					case CropPhase.Ripe:
						// Rounds up so that a partial unit still shows, for example 2.1 becomes 3.
						// The herd line below rounds down, so it shows only whole units ready.
						GUILayout.Label("<b>Mûr</b> : " + Mathf.CeilToInt(inspected.CropStock) +
							" " + GameTexts.Name(inspected.FieldCrop.Id).ToLowerInvariant() +
							" à récolter", _sheetText);
						GUILayout.Label("À ramasser avant le gel.", _sheetSmall);
						break;
					default:
						GUILayout.Label("<b>En jachère</b>", _sheetText);
						// Sowing progress is field work over sow minutes. For example, 30 of 120
						// gives 25 %.
						GUILayout.Label(_game.Village.CanSowNow(spec)
							? "Les fermiers le préparent et le sèment (" +
								Mathf.RoundToInt(inspected.FieldWork * 100f / spec.SowMinutes) + " %)."
							: "Trop tard pour semer : la récolte ne mûrirait pas avant l'hiver.",
							_sheetSmall);
						break;
				}
				return;
			}
			GUILayout.Label("<b>Bêtes</b> " + inspected.Animals + "   <b>À ramasser</b> " +
				Mathf.FloorToInt(inspected.OutputReady), _sheetText);
			GUILayout.Label("Les bêtes broutent dans leur enclos : elles ne mangent rien des " +
				"réserves.", _sheetSmall);
		}


		// Trade: the balloon's assembly, the trade level and market at the
		// trading post, or the parcel on a pad.
		private void DrawTrade(BuildingDef def, float inner)
		{
			Village village = _game.Village;
			// Below level 5 the balloon is still being put together: no market yet.
			if (def.IsTradingPost && _inspected.Level < Village.BalloonReadyLevel)
			{
				GUILayout.Label("<b>La montgolfière se monte</b> : étape " +
					_inspected.Level + "/" + Village.BalloonReadyLevel +
					" (" + GameTexts.TradingPostStage(_inspected.Level).ToLowerInvariant() +
					" faite). Le marché s'ouvre quand elle est prête à l'envol, après " +
					"l'allumage.", _sheetText);
				GUILayout.Label("Chaque étape se lance avec « Améliorer », plus " +
					"bas : les bâtisseurs apportent les matériaux et montent le " +
					"panier, le cordage, la voile, puis allument le brûleur. Les colis " +
					"de tes autres villages s'y posent déjà.", _sheetSmall);
				return;
			}
			if (def.IsTradingPost)
			{
				int level = village.TradeLevel;
				GUILayout.Label(level <= 0
					? "<color=#c0392b><b>Pas de marchand</b></color> : embauche " +
						"quelqu'un pour commercer."
					: "<b>Niveau de commerce " + level + "</b> : " +
						village.MaxOpenOffers(level) + " échanges en attente au plus, " +
						village.TradeLoad(level).ToString("0") + " par montgolfière, retour " +
						village.TradeReturnDays(level) + " jours après l'accord.", _sheetText);
				GUILayout.Label("Propose un troc aux autres villages (des " +
					"villages du serveur, et d'autres joueurs) ou accepte le leur. " +
					"Ce que tu donnes est mis de côté à l'entrepôt ; une fois " +
					"l'accord trouvé, le marchand le porte au panier, brouette après " +
					"brouette, la montgolfière s'envole et revient avec ce que tu as " +
					"reçu, qu'il décharge. « Mes villages » : envoie un colis à un " +
					"autre de tes villages.", _sheetSmall);
				if (_game.MarketPanel != null && GUILayout.Button("Marché inter-villages",
					_sheetButton, GUILayout.Width(inner), GUILayout.Height(32f)))
				{
					_game.MarketPanel.Open();
				}
				return;
			}
			// Scans every shipment. The last one for this pad that is not done is the one shown.
			TradeShipment parcel = null;
			IReadOnlyList<TradeShipment> trades = village.Trades;
			for (int i = 0; i < trades.Count; i++)
			{
				if (trades[i].PadId == _inspected.Id && trades[i].State != TradeState.Done)
					parcel = trades[i];
			}
			// Days left is the remaining ticks divided by 1440, rounded up and never below 0. For
			// example, 2000 ticks left gives 1.39, shown as 2 days.
			GUILayout.Label(parcel == null
				? "<b>Sa montgolfière</b> attend un échange (le comptoir et son marché)."
				: parcel.State == TradeState.Loading
					? "<b>Chargement</b> pour " + parcel.Partner + " : " +
						parcel.GiveAmount.ToString("0") + " " +
						GameTexts.Unit(parcel.Give?.Id ?? "", (int)parcel.GiveAmount) + "."
					: parcel.State == TradeState.Away
						? "<b>En vol</b> vers " + parcel.Partner + " : retour dans " +
							Mathf.CeilToInt(Mathf.Max(0f,
								(parcel.ReturnTick - village.Clock.Tick) / 1440f)) +
							" jour(s), avec " + parcel.WantAmount.ToString("0") + " " +
							GameTexts.Unit(parcel.Want?.Id ?? "", (int)parcel.WantAmount) + "."
						: "<b>De retour</b> : elle se pose.", _sheetText);
		}
	}
}

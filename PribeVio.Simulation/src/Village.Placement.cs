using System;
using System.Collections.Generic;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.Systems;
using PribeVio.Simulation.World;

namespace PribeVio.Simulation;

public sealed partial class Village
{
    public static Village CreateNew(GameDefinitions definitions, SimulationSettings settings, MapSettings mapSettings, SettingsOverrides? rules)
    {
        // An empty rules object is neither checked nor applied. It is still cloned into Rules
        // further down.
        if (rules != null && !rules.IsEmpty)
        {
            var problems = rules.Check(settings, definitions);

            if (problems.Count > 0)
            {
                throw new ArgumentException("Règles du village invalides : " + string.Join(" ", problems), nameof(rules));
            }

            // The rules are applied to a copy, so the caller's settings object is never modified
            // by CreateNew.
            settings = settings.Clone();
            rules.ApplyTo(settings);
        }

        var map = MapGenerator.Generate(definitions, mapSettings);
        // Node sizing and bedrock come before the reserved sites and the minimum-resource pass, so
        // both of those see the final terrain.
        SizeNewNodes(map, settings, mapSettings.Seed);
        PlaceBedrock(definitions, map, settings);
        MapGenerator.PlaceReservedSites(definitions, map, mapSettings.Seed, SiteMinCenterDistance(settings));
        MapGenerator.EnsureMinimums(definitions, map, mapSettings.Seed, mapSettings.ClearingRadius);

        // Each subsystem gets its own stream, numbered 2, 3 and 4, from the same seed. Draws in
        // one therefore never shift the sequence of another, and a given seed replays identically.
        var economyRng = new DeterministicRandom(unchecked((ulong)mapSettings.Seed), 2);
        var populationRng = new DeterministicRandom(unchecked((ulong)mapSettings.Seed), 3);
        var ticksRng = new DeterministicRandom(unchecked((ulong)mapSettings.Seed), 4);
        var village = new Village(
            definitions,
            settings,
            map,
            mapSettings.Seed,
            mapSettings.DominantBiome,
            economyRng,
            populationRng,
            ticksRng,
            GameClock.TicksAt(0, settings.StartHour));

        var centerDef = definitions.Building(settings.CenterBuildingId);
        // Integer halves centre the footprint on map.Center. With an odd size, the extra tile
        // falls on the positive side.
        var origin = map.Center.Offset(-centerDef.Width / 2, -centerDef.Height / 2);

        // The centre must fit the generated clearing. There is no fallback position, so an
        // unsuitable map aborts creation.
        if (village.CheckFootprint(centerDef, origin) != PlacementResult.Ok)
        {
            throw new InvalidOperationException("La clairière centrale ne peut pas accueillir le centre du village.");
        }

        village.Center = village.Build(centerDef, origin, underConstruction: false);


        // Crates are placed only after Center is set, because PlaceStarterCrate searches around
        // Center.EntryTile.
        foreach (var crate in settings.StarterCrates)
        {
            village.PlaceStarterCrate(crate);
        }

        // FounderAge receives the index and the total, so every founder's age depends on its
        // position in the group.
        for (var index = 0; index < settings.StartingEvtador; index++)
        {
            village.AddMimo(village.FounderAge(index, settings.StartingEvtador)).Art = ArtKind.None;
        }

        village.BondNewcomers(settings.StartingEvtador);

        village.Events.Add(new SimulationEvent(
            village.Clock.Tick,
            SimulationEventType.MigrantsArrived,
            subjectId: -1,
            null,
            count: settings.StartingEvtador));

        // Le décompte précise qui vient, alors il faut leurs noms dès la première seconde.
        village.StartSeasonReport();

        // Tout le monde se met au travail: une Mimo encore
        // assise à l'ombre de la tente est une Mimo qui ne construit rien.
        for (var index = 0; index < village._evtador.Count && village.Center.FreeJobs > 0; index++)
        {
            // Stops as soon as the centre has no free jobs left; the remaining Evtador keep no
            // workplace.
            village.ChangeWorkplace(village._evtador[index], village.Center);
        }

        village.Tutorial.IsActive = true;

        if (rules != null)
        {
            // A clone is kept, so later changes by the caller to the same rules object do not
            // reach the village.
            village.Rules = rules.Clone();
        }

        return village;
    }


    public static Village CreateShowcase(
        GameDefinitions definitions,
        SimulationSettings settings,
        MapSettings mapSettings,
        int mimoCount,
        IReadOnlyList<string> buildings,
        float openSideDegrees = 0f)
    {
        // Unlike CreateNew, this writes straight into the settings object the caller passed in.
        // Needs, boredom, arrivals and departures are frozen so the scene never changes on its
        // own.
        settings.EndlessFestival = true;
        settings.SatietyDecayPerHour = 0;
        settings.EnergyDecayPerHour = 0;
        settings.BoredomPerHour = 0;
        settings.ChillPerHour = 0;
        settings.ArrivalChancePerDay = 0;
        // int.MaxValue unhappy days means no Mimo ever leaves.
        settings.UnhappyDaysBeforeDeparture = int.MaxValue;

        var map = MapGenerator.Generate(definitions, mapSettings);
        SizeNewNodes(map, settings, mapSettings.Seed);
        PlaceBedrock(definitions, map, settings);

        var economyRng = new DeterministicRandom(unchecked((ulong)mapSettings.Seed), 2);
        var populationRng = new DeterministicRandom(unchecked((ulong)mapSettings.Seed), 3);
        var ticksRng = new DeterministicRandom(unchecked((ulong)mapSettings.Seed), 4);
        var village = new Village(
            definitions,
            settings,
            map,
            mapSettings.Seed,
            mapSettings.DominantBiome,
            economyRng,
            populationRng,
            ticksRng,
            // La fête suivante commence aussitôt: s'il fallait attendre
            // midi, bal et défilé se passeraient place vide.
            settings.NextFestivalStartTick(0));

        var centerDef = definitions.Building(settings.CenterBuildingId);
        var origin = map.Center.Offset(-centerDef.Width / 2, -centerDef.Height / 2);

        if (village.CheckFootprint(centerDef, origin) != PlacementResult.Ok)
        {
            throw new InvalidOperationException("La clairière centrale ne peut pas accueillir le centre du village.");
        }

        village.Center = village.Build(centerDef, origin, underConstruction: false);

        // Chaque localisation posée sur la place, côté dégagé laissé libre pour les fêtes.
        var offset = Math.Max(settings.RondeMinRadius, mimoCount * settings.RondeSpacing / (2 * MathF.PI))
                   + Math.Max(centerDef.Width, centerDef.Height) * 0.5f + 5f;

        for (var index = 0; index < buildings.Count; index++)
        {
            // Spreads the buildings evenly over a 240° arc that starts 60° past openSideDegrees,
            // so the 120° centred on openSideDegrees stays empty for the festivals. With 4
            // buildings they land at +90°, +150°, +210° and +270°.
            var degrees = openSideDegrees + 60 + 240 * (index + 0.5f) / buildings.Count;
            var angle = degrees * MathF.PI / 180;
            var target = map.Center.Offset(
                (int)MathF.Round(offset * MathF.Cos(angle)),
                (int)MathF.Round(offset * MathF.Sin(angle)));

            // A building with no legal spot within 6 tiles of its target is skipped silently, so
            // the showcase can show fewer buildings than requested.
            if (!village.TryFindPlacement(buildings[index], target, maxRadius: 6, false, out var placed))
            {
                continue;
            }

            village.Build(definitions.Building(buildings[index]), placed, underConstruction: false);
        }

        for (var index = 0; index < mimoCount; index++)
        {
            village.AddMimo(village.DrawNewcomerAge()).Art = ArtKind.None;
        }

        // Couples et amitiés, pour voir les liens se dessiner à chaque Mimo échantillonné.
        village.BondNewcomers(mimoCount);
        // Pairs consecutive Evtador into households until two thirds of the group is used. For
        // example, 9 Evtador give 6, hence the pairs (0,1), (2,3) and (4,5).
        for (var index = 0; index + 1 < mimoCount * 2 / 3; index += 2)
        {
            village.FormHousehold(village._evtador[index], village._evtador[index + 1]);
        }

        // Le cercle se dessine aussitôt: la vitrine montre la place, pas un sol vide.
        FestivalSystem.Tick(village);

        // Chorégraphe: toutes les Evtador en place avant la première seconde, sans
        // soupes ni rondes, rangées sur le cercle sans se marcher dessus.
        foreach (var mimo in village._evtador)
        {
            // NextTile is set first, then Tile and Destination copy it. With the path cleared and
            // progress at zero, no Mimo starts the scene mid-step.
            mimo.NextTile = mimo.DanceTile;
            mimo.Tile = mimo.NextTile;
            mimo.Destination = mimo.NextTile;
            mimo.Path.Clear();
            mimo.PathIndex = 0;
            mimo.StepProgress = 0f;
        }

        return village;
    }

    public PlacementResult CanPlace(string buildingId, GridPos origin)
    {
        return CanPlace(buildingId, origin, out _);
    }

    public PlacementResult CanPlace(string buildingId, GridPos origin, out ResourceDef? missingResource)
    {
        return CanPlace(buildingId, origin, rotated: false, out missingResource);
    }

    /// <summary>
    /// <paramref name="rotated"/> place l'empreinte à l'envers (maison large d'une case et
    /// longue de deux): les cases et le demi-tour de la porte changent, le reste non — un
    /// quatre-portes garde son empreinte quoi qu'on fasse.
    /// </summary>
    public PlacementResult CanPlace(string buildingId, GridPos origin, bool rotated, out ResourceDef? missingResource)
    {
        missingResource = null;

        if (!Definitions.TryGetBuilding(buildingId, out var def))
        {
            return PlacementResult.UnknownBuilding;
        }

        // Starter crates are only ever placed by PlaceStarterCrate, never by the player.
        if (def.IsStarterCrate)
        {
            return PlacementResult.NotBuildable;
        }

        if (!IsUnlockedByLevel(def))
        {
            return PlacementResult.NotUnlocked;
        }

        Footprint(def, rotated, out var width, out var height);
        return CheckBuildRules(def, origin, width, height, out missingResource);
    }

    public PlacementResult CanPlace(string buildingId, GridPos origin, Facing facing, out ResourceDef? missingResource)
    {
        return CanPlace(buildingId, origin, IsTurned(buildingId, facing), out missingResource);
    }

    /// <summary>L'empreinte porte sur le costume: tournée, d'Est en Ouest, la maison est trois cases de large.</summary>
    public static void Footprint(BuildingDef def, Facing facing, out int width, out int height)
    {
        Footprint(def, IsTurned(def, facing), out width, out height);
    }

    private bool IsTurned(string buildingId, Facing facing)
    {
        return Definitions.TryGetBuilding(buildingId, out var def) && IsTurned(def, facing);
    }

    private static bool IsTurned(BuildingDef def, Facing facing)
    {
        // Only non-square buildings turn. A wider-than-tall building turns when facing East or
        // West, and a taller-than-wide one turns when facing North or South.
        var aroundX = facing == Facing.East || facing == Facing.West;
        return CanRotate(def) && aroundX == (def.Width > def.Height);
    }

    /// <summary>
    /// Le pignon de la maison donne vers le village: la porte vient se placer face au centre.
    /// E/W selon l'axe où le centre est le plus loin de la maison, N/S sinon.
    /// </summary>
    public Facing FacingTowardCenter(GridPos origin, int width, int height)
    {
        // Before the centre exists, the map centre stands in as the target.
        var target = Center?.EntryTile ?? Map.Center;
        var towardEast = target.X - (origin.X + width * 0.5f);
        var towardNorth = target.Y - (origin.Y + height * 0.5f);

        // On an exact tie between the axes, North/South wins.
        if (Math.Abs(towardEast) > Math.Abs(towardNorth))
        {
            return towardEast > 0 ? Facing.East : Facing.West;
        }

        return towardNorth > 0 ? Facing.North : Facing.South;
    }

    /// <summary>
    /// Le sens où la porte s'ouvre le mieux: le bâtiment doit d'abord pouvoir se poser,
    /// puis une entrée sur un chemin, ou à côté d'un, l'emporte; à égalité, le sens
    /// tourné vers le centre gagne.
    /// </summary>
    public Facing BestFacing(string buildingId, GridPos origin)
    {
        if (!Definitions.TryGetBuilding(buildingId, out var def))
        {
            return Facing.South;
        }

        // The South footprint is the unturned one, and it only serves to aim toward the centre.
        Footprint(def, Facing.South, out var width, out var height);
        var preferred = FacingTowardCenter(origin, width, height);
        var best = preferred;
        var bestScore = int.MinValue;

        // Casting 0..3 to Facing assumes the enum's first four values are the four directions.
        // `quarter` is also passed as the side index to TryFindEntry.
        for (var quarter = 0; quarter < 4; quarter++)
        {
            var facing = (Facing)quarter;
            // The 100 for a legal placement outweighs any path bonus plus the tie-breaker, so a
            // facing that can be built always beats one that cannot.
            var placeable = CanPlace(buildingId, origin, facing, out _) == PlacementResult.Ok ? 100 : 0;
            Footprint(def, facing, out var w, out var h);

            if (TryFindEntry(origin, w, h, quarter, out var frontDoor, def.StockColumns))
            {
                // Une entrée sur un chemin, ou au moins à côté d'un.
                placeable += HasPathAt(frontDoor) ? OldFloorShare : (TouchesPath(frontDoor) ? 10 : 0);
            }

            // Tout égal, on garde la disposition voulue.
            var score = placeable + (facing == preferred ? 1 : 0);

            // Strict comparison keeps the first facing on an exact tie. The +1 for `preferred`
            // usually decides the tie beforehand.
            if (score > bestScore)
            {
                bestScore = score;
                best = facing;
            }
        }

        return best;
    }

    private bool TouchesPath(GridPos p)
    {
        return HasPathAt(p.Offset(1, 0)) || HasPathAt(p.Offset(-1, 0))
            || HasPathAt(p.Offset(0, 1)) || HasPathAt(p.Offset(0, -1));
    }

    /// <summary>Terrain marqué chemin, ou bâtiment posé qui sert de chemin.</summary>
    public bool HasPathAt(GridPos p)
    {
        return Map.InBounds(p) && (Map.HasPath(p) || TryGetBuilding(Map.GetBuildingId(p), out var building)
            && building!.Def.PathKind != PathKind.None);
    }

    /// <summary>
    /// Vrai si l'empreinte peut se placer à l'envers: dans un carré, retourner ne changerait
    /// rien.
    /// </summary>
    public static bool CanRotate(BuildingDef def)
    {
        return def.Width != def.Height;
    }

    /// <summary>Empreinte posée, largeur et hauteur en cases, avec le retournement s'il est possible et voulu.</summary>
    public static void Footprint(BuildingDef def, bool rotated, out int width, out int height)
    {
        var turned = rotated && CanRotate(def);
        width = turned ? def.Height : def.Width;
        height = turned ? def.Width : def.Height;
    }

    private PlacementResult CheckBuildRules(BuildingDef def, GridPos origin, out ResourceDef? missingResource)
    {
        return CheckBuildRules(def, origin, def.Width, def.Height, out missingResource);
    }

    private PlacementResult CheckBuildRules(BuildingDef def, GridPos origin, int width, int height, out ResourceDef? missingResource)
    {
        missingResource = null;

        // The footprint check comes first, so a blocked or off-map spot reports that before any
        // range or resource reason.
        var footprint = CheckFootprint(def, origin, width, height);

        if (footprint != PlacementResult.Ok)
        {
            return footprint;
        }

        if (IsOnFestivalGround(origin, width, height))
        {
            return PlacementResult.TooCloseToTree;
        }

        // Sol et planchers ne se posent jamais comme un bâtiment sur la carte.
        if (def.IsGround)
        {
            return PlacementResult.NotBuildable;
        }

        // Rock only counts on the four sides touching the footprint, not on its diagonal corners.
        if (def.NeedsRockNearby && !TouchesTerrain(origin, width, height, Terrain.Rock))
        {
            return PlacementResult.NoRockNearby;
        }

        if (def.ReservedSite.HasValue)
        {
            // The footprint must sit on a free reserved site of the matching kind; otherwise it is
            // refused.
            if (FreeSiteHolding(def.ReservedSite.Value, origin, width, height) is null)
            {
                return PlacementResult.NotOnReservedSite;
            }
        }

        // Hors de portée des bâtisseurs, rien ne se construit.
        if (!IsInBuilderRange(origin, width, height))
        {
            return PlacementResult.OutOfBuilderRange;
        }

        // NoResourceNearby is the last check, so missingResource is only set when every other rule
        // passed.
        missingResource = MissingNearbyResource(def, origin, width, height);

        return missingResource is null ? PlacementResult.Ok : PlacementResult.NoResourceNearby;
    }

    private bool TouchesTerrain(GridPos origin, int width, int height, Terrain terrain)
    {
        // Scans the row just above and just below the footprint, then the column just left and
        // just right, corners excluded.
        for (var x = origin.X; x < origin.X + width; x++)
        {
            if (IsTerrain(new GridPos(x, origin.Y - 1), terrain) || IsTerrain(new GridPos(x, origin.Y + height), terrain))
            {
                return true;
            }
        }

        for (var y = origin.Y; y < origin.Y + height; y++)
        {
            if (IsTerrain(new GridPos(origin.X - 1, y), terrain) || IsTerrain(new GridPos(origin.X + width, y), terrain))
            {
                return true;
            }
        }

        return false;
    }

    private bool IsTerrain(GridPos p, Terrain terrain)
    {
        return Map.InBounds(p) && Map.GetTerrain(p) == terrain;
    }

    /// <summary>
    /// L'empreinte touche le disque réservé autour de l'arbre de vie. L'arbre de vie
    /// conserve ainsi son centre et sa forme, sans qu'un axe ou un secteur soit privilégié.
    /// </summary>
    public bool IsOnFestivalGround(GridPos origin, int width, int height)
    {
        // When ReserveFestivalGround is off, the whole disc is open to building.
        return Settings.ReserveFestivalGround && InFestivalDisc(origin, width, height);
    }

    /// <summary>
    /// Carré qui entoure le disque de l'arbre de vie, une case au-delà.
    /// Faux sans centre du village, ou si le disque ne couvre aucune case.
    /// </summary>
    public bool FestivalRing(out GridPos min, out GridPos max)
    {
        min = max = default;

        if (Center is null)
        {
            return false;
        }

        // The scan window spans the rounded-up radius plus 2 on each side of the tent centre, so
        // every tile the disc can touch is visited.
        var half = (int)Math.Ceiling(Settings.LifeTreeClearRadius) + 2;
        var tentCenterX = Center.Origin.X + Center.Def.Width / 2;
        var tentCenterY = Center.Origin.Y + Center.Def.Height / 2;

        // Bornes du vrai arrondi, pas du carré englobant: ses coins restent libres.
        var minX = int.MaxValue;
        var minY = int.MaxValue;
        var maxX = int.MinValue;
        var maxY = int.MinValue;

        for (var y = tentCenterY - half; y <= tentCenterY + half; y++)
        {
            for (var x = tentCenterX - half; x <= tentCenterX + half; x++)
            {
                if (InFestivalDisc(new GridPos(x, y), 1, 1))
                {
                    minX = Math.Min(minX, x);
                    minY = Math.Min(minY, y);
                    maxX = Math.Max(maxX, x);
                    maxY = Math.Max(maxY, y);
                }
            }
        }

        // Aucune case sous le disque: pas de tour à tracer.
        if (minX > maxX)
        {
            return false;
        }

        // The ring is one tile beyond the outermost disc tiles on every side, so it never overlaps
        // the reserved ground.
        min = new GridPos(minX - 1, minY - 1);
        max = new GridPos(maxX + 1, maxY + 1);
        return true;
    }

    /// <summary>
    /// Les quatre coins dans l'ordre: min, (max.X, min.Y), max, (min.X, max.Y);
    /// l'index tourne modulo quatre.
    /// </summary>
    public static GridPos FestivalRingCorner(GridPos min, GridPos max, int index)
    {
        // The double modulo keeps negative indices in 0..3; for example, -1 maps to corner 3.
        return (((index % 4) + 4) % 4) switch
        {
            0 => min,
            1 => new GridPos(max.X, min.Y),
            2 => max,
            _ => new GridPos(min.X, max.Y),
        };
    }

    /// <summary>Vrai si chaque case libre et praticable du côté <paramref name="side"/> (0..3),
    /// d'un coin à l'autre, porte un chemin; vrai aussi sans carré.</summary>
    public bool IsFestivalRingSideDone(int side)
    {
        if (!FestivalRing(out var min, out var max))
        {
            return true;
        }

        var from = FestivalRingCorner(min, max, side);
        var to = FestivalRingCorner(min, max, side + 1);
        var stepX = Math.Sign(to.X - from.X);
        var stepY = Math.Sign(to.Y - from.Y);

        // Two consecutive corners always share one coordinate, so exactly one of stepX and stepY
        // is non-zero and the walk reaches `to`. Side 3 runs from (min.X, max.Y) back to min. The
        // corner tiles are checked by both sides that meet there.
        for (var p = from; ; p = p.Offset(stepX, stepY))
        {
            // Only free, walkable, in-bounds tiles without a path hold the side back. Water,
            // buildings and off-map tiles count as done.
            if (Map.InBounds(p) && !Map.HasPath(p)
                && Map.GetTerrain(p).IsWalkable() && Map.GetBuildingId(p) == -1)
            {
                return false;
            }

            if (p == to)
            {
                return true;
            }
        }
    }

    // Sur le bord du carré qui entoure l'arbre de vie.
    private bool OnFestivalRing(GridPos origin, int width, int height)
    {
        // This only applies while the festival ground is reserved and a ring exists.
        if (!Settings.ReserveFestivalGround || !FestivalRing(out var min, out var max))
        {
            return false;
        }

        for (var y = origin.Y; y < origin.Y + height; y++)
        {
            for (var x = origin.X; x < origin.X + width; x++)
            {
                // Only tiles on the border of the ring square count, not the tiles inside it.
                if (x >= min.X && x <= max.X && y >= min.Y && y <= max.Y
                    && (x == min.X || x == max.X || y == min.Y || y == max.Y))
                {
                    return true;
                }
            }
        }

        return false;
    }

    // Cases qui touchent le disque de l'arbre de vie: c'est lui qu'on n'empiète jamais.
    private bool InFestivalDisc(GridPos origin, int width, int height)
    {
        if (Center is null)
        {
            return false;
        }

        // Distance au plus proche point du rectangle: les coins restent donc libres
        // et les bâtiments ne sont pas repoussés du côté d'un axe.
        var centerX = Center.Origin.X + Center.Def.Width * 0.5f;
        var centerY = Center.Origin.Y + Center.Def.Height * 0.5f;
        // The nearest point of the rectangle to the tree centre is clamped against origin + width,
        // the far edge, not the last tile. The test below is strict, so a tile lying exactly at
        // the radius stays outside the disc.
        var nearestX = Math.Max(origin.X, Math.Min(centerX, origin.X + width));
        var nearestY = Math.Max(origin.Y, Math.Min(centerY, origin.Y + height));
        var distanceX = nearestX - centerX;
        var distanceY = nearestY - centerY;
        var radius = Settings.LifeTreeClearRadius;
        return distanceX * distanceX + distanceY * distanceY < radius * radius;
    }

    /// <summary>
    /// Vrai si le bâtiment ancre la portée des bâtisseurs: le centre tant qu'aucune hutte
    /// n'est achevée, une autre base de bâtisseurs une fois bâtie.
    /// </summary>
    public bool IsBuilderAnchor(Building building)
    {
        if (building == null || building.IsDemolished || !building.Def.IsBuilderBase)
        {
            return false;
        }

        // Le centre ancre lui-même tant qu'aucune hutte n'est debout (IsInBuilderRange).
        if (building == Center)
        {
            // The centre stops anchoring as soon as any other builder base is complete, even if
            // that base is far away.
            return !HasCompletedBuilderHut;
        }

        // Une autre base n'ancre qu'une fois achevée.
        return !building.IsUnderConstruction;
    }

    /// <summary>
    /// Vrai si une base de bâtisseurs autre que le centre est achevée.
    /// </summary>
    public bool HasCompletedBuilderHut
    {
        get
        {
            for (var index = 0; index < _buildings.Count; index++)
            {
                var candidate = _buildings[index];

                // Demolished bases are not excluded here, unlike in IsInBuilderRange.
                if (candidate.Def.IsBuilderBase && candidate != Center && !candidate.IsUnderConstruction)
                {
                    return true;
                }
            }

            return false;
        }
    }

    public bool IsInBuilderRange(GridPos origin, int width, int height)
    {
        var hasHut = HasCompletedBuilderHut;

        for (var index = 0; index < _buildings.Count; index++)
        {
            var builderBase = _buildings[index];

            if (!builderBase.Def.IsBuilderBase || builderBase.IsDemolished)
            {
                continue;
            }

            // Le centre ancre en attendant une hutte achevée; une autre base, une fois bâtie.
            var anchors = builderBase == Center ? !hasHut : !builderBase.IsUnderConstruction;

            if (anchors && Gap(builderBase.Origin, builderBase.Width, builderBase.Height, origin,
                    width, height) <= Settings.BuilderRange)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Vrai sauf pour un chantier qui n'est plus à portée des bâtisseurs.
    /// </summary>
    public bool IsSiteInBuilderRange(Building? site)
    {
        // Null, or a building that is not a construction site, always counts as in range.
        return site == null || !site.IsConstructionSite || IsInBuilderRange(site.Origin, site.Width, site.Height);
    }

    /// <summary>Le nombre de chantiers qui ne sont plus à portée des bâtisseurs.</summary>
    public int SitesOutOfBuilderRange
    {
        get
        {
            var count = 0;

            for (var index = 0; index < _buildings.Count; index++)
            {
                if (_buildings[index].IsConstructionSite && !IsSiteInBuilderRange(_buildings[index]))
                {
                    count++;
                }
            }

            return count;
        }
    }

    /// <summary>Vrai si le chantier est dans la portée de la base donnée (distance Chebyshev).</summary>
    internal bool CanBuilderReach(Building builderBase, Building site)
    {
        return Gap(builderBase.Origin, builderBase.Width, builderBase.Height, site.Origin, site.Width, site.Height)
            <= Settings.BuilderRange;
    }

    /// <summary>Sans base, tout est à portée; sinon la portée des transporteurs, ou celle des
    /// bâtisseurs pour une base qui n'est pas un relais de transport.</summary>
    public bool IsInHaulerRange(Building? haulerBase, Building building)
    {
        // Null short-circuits before haulerBase.Def is read. Only hauler bases use HaulerRange;
        // every other base uses BuilderRange.
        return haulerBase == null || Gap(haulerBase.Origin, haulerBase.Width, haulerBase.Height,
                building.Origin, building.Width, building.Height)
            <= (haulerBase.Def.IsHaulerBase ? Settings.HaulerRange : Settings.BuilderRange);
    }

    /// <summary>Coût de la ligne <paramref name="index"/>, au tarif de l'âge atteint par le village.</summary>
    public float CostAmount(BuildingDef def, int index)
    {
        // From village age 2 on, costs use the second tariff of the definition.
        return def.CostAmount(index, Age >= 2);
    }

    public ResourceDef? MissingNearbyResource(BuildingDef def, GridPos origin, int width, int height)
    {
        if (IsFreeToBuild(def))
        {
            return null;
        }

        var costs = def.Cost;

        for (var costIndex = 0; costIndex < costs.Length; costIndex++)
        {
            // Cost lines of zero or less at the current tariff need no nearby source.
            if (CostAmount(def, costIndex) <= 0)
            {
                continue;
            }

            var resource = Definitions.Resource(costs[costIndex].ResourceId);

            // Returns the first missing resource in cost order, so only one is ever reported.
            if (!HasResourceSourceNear(resource, origin, width, height))
            {
                return resource;
            }
        }

        return null;
    }

    public bool HasResourceSourceNear(ResourceDef resource, GridPos origin, int width, int height)
    {
        for (var index = 0; index < _buildings.Count; index++)
        {
            var building = _buildings[index];

            // Gap is computed before the source test; any building within ResourceSourceRange may
            // count, whatever its kind.
            if (Gap(building.Origin, building.Width, building.Height, origin, width, height) <= Settings.ResourceSourceRange
                && IsResourceSource(building, resource))
            {
                return true;
            }
        }

        return false;
    }

    public bool IsResourceSource(Building building, ResourceDef resource)
    {
        if (building.IsUnderConstruction || building.IsDemolished)
        {
            return false;
        }

        if (building == Center)
        {
            // The centre supplies construction resources only, whatever it actually stores.
            return resource.Category == ResourceCategory.Construction;
        }

        var storage = building.Storage;

        if (building.Def.IsStarterCrate)
        {
            // A crate counts only while it still holds more than Epsilon of that resource, so an
            // emptied crate stops enabling placements.
            return storage != null && storage.Get(resource) > Epsilon;
        }

        if (building.Def.IsDepot)
        {
            // A depot counts as soon as it accepts the resource, even while empty.
            return storage != null && storage.Accepts(resource);
        }

        return Produces(building, resource);
    }

    /// <summary>
    /// La case que la ferme pose selon son genre: champ pour les cultures, enclos pour le
    /// bétail. Rien avant que le genre ne soit choisi.
    /// </summary>
    public static BuildingDef? PlotDef(Building? farm)
    {
        var spec = farm?.Def.Farm;

        if (spec is null)
        {
            return null;
        }

        // FarmKind.None, or any other kind, yields null, which is how CanAddPlot detects an
        // unchosen kind.
        return farm!.FarmKind == FarmKind.Crops
            ? spec.Field
            : farm.FarmKind == FarmKind.Livestock
                ? spec.Pen
                : null;
    }

    /// <summary>
    /// Une case de champ ou d'enclos peut-elle se poser ici: ferme debout au genre choisi et
    /// débloqué, place libre hors du terrain des fêtes et des sites réservés, collée à la ferme
    /// ou à ses cases, à portée des bâtisseurs et des matériaux.
    /// </summary>
    public PlacementResult CanAddPlot(Building? farm, GridPos tile, out ResourceDef? missingResource)
    {
        missingResource = null;

        if (farm is null || farm.IsDemolished || farm.Def.Farm is null)
        {
            return PlacementResult.NotBuildable;
        }

        var plot = PlotDef(farm);

        if (plot is null)
        {
            return PlacementResult.FarmKindNotChosen;
        }

        if (!IsUnlockedByResearch(plot))
        {
            return PlacementResult.NotUnlocked;
        }

        // MaxPlots covers fields and pens together.
        if (farm.PlotCount >= farm.Def.Farm.MaxPlots)
        {
            return PlacementResult.FarmFull;
        }

        var basic = CheckCell(tile);

        if (basic != PlacementResult.Ok)
        {
            return basic;
        }

        if (IsOnFestivalGround(tile, 1, 1))
        {
            return PlacementResult.TooCloseToTree;
        }

        // Any reserved site blocks a plot, not just a matching one.
        if (Map.GetSite(tile) != null)
        {
            return PlacementResult.OnReservedSite;
        }

        if (!TouchesFarm(farm, tile))
        {
            return PlacementResult.NoFarmNearby;
        }

        if (!IsInBuilderRange(tile, 1, 1))
        {
            return PlacementResult.OutOfBuilderRange;
        }

        missingResource = MissingNearbyResource(plot, tile, 1, 1);

        return missingResource is null ? PlacementResult.Ok : PlacementResult.NoResourceNearby;
    }

    public PlacementResult TryAddPlot(Building farm, GridPos tile, out Building? plot)
    {
        plot = null;

        var result = CanAddPlot(farm, tile, out _);

        if (result != PlacementResult.Ok)
        {
            return result;
        }

        // Plots are built already completed and always 1×1, tied to their farm.
        plot = Build(PlotDef(farm)!, tile, underConstruction: false, width: 1, height: 1, farm: farm);
        return PlacementResult.Ok;
    }

    /// <summary>
    /// Cases où la ferme peut s'agrandir, tout autour de la ferme et de ses cases.
    /// Sans aucune, dit pourquoi: matériau manquant, hors de portée des bâtisseurs, ou place prise.
    /// </summary>
    public PlacementResult FindPlotTiles(Building farm, List<GridPos> tiles, out ResourceDef? missing)
    {
        tiles.Clear();
        missing = null;

        // Probing the farm's own origin only serves to catch failures that hold for the whole
        // farm; a tile-dependent result there is ignored.
        var farmCheck = CanAddPlot(farm, farm.Origin, out _);

        if (farmCheck == PlacementResult.NotBuildable || farmCheck == PlacementResult.FarmKindNotChosen
            || farmCheck == PlacementResult.NotUnlocked || farmCheck == PlacementResult.FarmFull)
        {
            return farmCheck;
        }

        var minX = farm.Origin.X;
        var minY = farm.Origin.Y;
        var maxX = minX + farm.Width - 1;
        var maxY = minY + farm.Height - 1;

        // The bounding box grows over every field and pen, so the one-tile margin scanned below
        // covers all possible neighbours.
        for (var index = 0; index < farm.FieldList.Count + farm.PenList.Count; index++)
        {
            var plot = index < farm.FieldList.Count
                ? farm.FieldList[index]
                : farm.PenList[index - farm.FieldList.Count];
            minX = Math.Min(minX, plot.Origin.X);
            minY = Math.Min(minY, plot.Origin.Y);
            maxX = Math.Max(maxX, plot.Origin.X);
            maxY = Math.Max(maxY, plot.Origin.Y);
        }

        var outOfRange = false;

        for (var y = minY - 1; y <= maxY + 1; y++)
        {
            for (var x = minX - 1; x <= maxX + 1; x++)
            {
                var tile = new GridPos(x, y);
                var result = CanAddPlot(farm, tile, out var lacking);

                if (result == PlacementResult.Ok)
                {
                    tiles.Add(tile);
                }
                else if (result == PlacementResult.NoResourceNearby && missing is null)
                {
                    missing = lacking;
                }
                else if (result == PlacementResult.OutOfBuilderRange)
                {
                    outOfRange = true;
                }
            }
        }

        if (tiles.Count > 0)
        {
            return PlacementResult.Ok;
        }

        // The reasons are ranked: a missing resource first, then builder range, and otherwise the
        // space is taken.
        if (missing != null)
        {
            return PlacementResult.NoResourceNearby;
        }

        return outOfRange ? PlacementResult.OutOfBuilderRange : PlacementResult.BlockedByNode;
    }

    /// <summary>La case borde la ferme ou l'une de ses cases, par un côté.</summary>
    public static bool TouchesFarm(Building farm, GridPos tile)
    {
        if (SideBySide(farm.Origin, farm.Width, farm.Height, tile))
        {
            return true;
        }

        var fields = farm.FieldList;

        for (var index = 0; index < fields.Count; index++)
        {
            if (SideBySide(fields[index].Origin, 1, 1, tile))
            {
                return true;
            }
        }

        var pens = farm.PenList;

        for (var index = 0; index < pens.Count; index++)
        {
            if (SideBySide(pens[index].Origin, 1, 1, tile))
            {
                return true;
            }
        }

        return false;
    }

    private static bool SideBySide(GridPos origin, int width, int height, GridPos p)
    {
        var withinColumns = p.X >= origin.X && p.X < origin.X + width;
        var withinRows = p.Y >= origin.Y && p.Y < origin.Y + height;
        return withinColumns && (p.Y == origin.Y - 1 || p.Y == origin.Y + height)
            || withinRows && (p.X == origin.X - 1 || p.X == origin.X + width);
    }

    /// <summary>Choisit cultures ou bétail; on ne change plus de genre une fois des cases posées.</summary>
    public bool TrySetFarmKind(Building? farm, FarmKind kind)
    {
        if (farm is null || farm.IsDemolished || farm.Def.Farm is null || kind == FarmKind.None)
        {
            return false;
        }

        if (!IsUnlockedByResearch(kind == FarmKind.Crops ? farm.Def.Farm.Field : farm.Def.Farm.Pen))
        {
            return false;
        }

        // Picking the current kind again succeeds even once plots exist.
        if (farm.FarmKind == kind)
        {
            return true;
        }

        // The kind is locked once any plot is placed.
        if (farm.PlotCount > 0)
        {
            return false;
        }

        farm.FarmKind = kind;
        // Changing kind drops any specialty chosen for the old kind.
        farm.Specialty = null;
        return true;
    }

    /// <summary>Cases libres entre deux rectangles (distance Chebyshev), zéro s'ils se touchent.</summary>
    public static int Gap(GridPos a, int aWidth, int aHeight, GridPos b, int bWidth, int bHeight)
    {
        // Each axis counts the tiles strictly between the two spans. Columns 0..2 against a
        // rectangle starting at column 5 give 5 − 2 = 3. Neighbours sharing an edge give 1, and
        // overlapping rectangles give 0. The result is the larger of the two axes.
        var gapX = Math.Max(0, Math.Max(b.X - (a.X + aWidth - 1), a.X - (b.X + bWidth - 1)));
        var gapY = Math.Max(0, Math.Max(b.Y - (a.Y + aHeight - 1), a.Y - (b.Y + bHeight - 1)));
        return Math.Max(gapX, gapY);
    }

    internal void RelinkFarms()
    {
        for (var index = 0; index < _buildings.Count; index++)
        {
            var candidate = _buildings[index];

            if (candidate.Def.Farm is null)
            {
                continue;
            }

            // The lists are emptied in the first pass, so the second pass rebuilds them without
            // duplicates.
            candidate.FieldList.Clear();
            candidate.PenList.Clear();

            // L'eau d'abord: une ferme est arrosée si une source d'eau achevée l'a à portée.
            candidate.HasWater = false;

            for (var c = 0; c < _buildings.Count; c++)
            {
                var other = _buildings[c];

                // Only finished buildings give water, each within its own WaterRange measured by
                // Gap.
                if (other.Def.WaterRange > 0 && !other.IsUnderConstruction
                    && Gap(candidate.Origin, candidate.Width, candidate.Height,
                        other.Origin, other.Width, other.Height) <= other.Def.WaterRange)
                {
                    candidate.HasWater = true;
                    break;
                }
            }
        }

        for (var index = 0; index < _buildings.Count; index++)
        {
            var candidate = _buildings[index];

            if (!candidate.Def.IsFarmPlot)
            {
                continue;
            }

            var farm = candidate.Farm;

            if (farm is null || farm.IsDemolished || farm.Def.Farm is null)
            {
                candidate.Farm = null; // la ferme a disparu: la case n'en a plus
            }
            else if (candidate.Def.Crop is not null)
            {
                farm.FieldList.Add(candidate);
            }
            else
            {
                farm.PenList.Add(candidate);
            }
        }
    }

    /// <summary>
    /// Pose une caisse de départ près de l'entrée du centre, remplie de <paramref name="contents"/>.
    /// Sa capacité est leur total plus <paramref name="extraCapacity"/>.
    /// <paramref name="crateId"/> choisit un autre modèle que celui des réglages.
    /// Null si aucune place n'est trouvée.
    /// </summary>
    internal Building? PlaceStarterCrate(IReadOnlyList<ResourceAmount> contents, float extraCapacity = 0f, string? crateId = null)
    {
        var crateDef = Definitions.Building(crateId ?? Settings.StarterCrateBuildingId);

        // This needs Center to be set, so it throws when called before the centre is built.
        if (!TryFindPlacement(crateDef.Id, Center!.EntryTile, maxRadius: 8, false, out var crateOrigin))
        {
            return null;
        }

        // The capacity equals the contents plus extraCapacity, so with no extra the crate starts
        // exactly full.
        var capacity = extraCapacity;

        for (var index = 0; index < contents.Count; index++)
        {
            capacity += contents[index].Amount;
        }

        var crate = Build(crateDef, crateOrigin, underConstruction: false);
        // Storage is attached only after Build, and it is added to _storages so the crate is
        // counted among the village stores.
        crate.Storage = new Storage(crate, Definitions, capacity);
        _storages.Add(crate.Storage);

        for (var index = 0; index < contents.Count; index++)
        {
            crate.Storage.Add(contents[index].ResourceId, contents[index].Amount);
        }

        return crate;
    }


    public PlacementResult TryPlace(string buildingId, GridPos origin, out Building? building)
    {
        return TryPlace(buildingId, origin, rotated: false, out building);
    }

    public PlacementResult TryPlace(string buildingId, GridPos origin, bool rotated, out Building? building)
    {
        return TryPlace(buildingId, origin, rotated, side: -1, out building);
    }
}

/*
 * Hands out season-tinted clones of materials and recolors them every quarter second of unscaled
 * time. It also exposes three 0..1 levels for effects. `Seasonal` creates and caches one clone per
 * material and kind, and records the original `_BaseColor`. `Refresh` turns the season and day
 * into a time on a 0..7 scale, derives LeafDrop, SnowCover and Snowfall from it, then calls
 * `Apply` on every clone. `Apply` reads SnowCover, so the values from the latest `Refresh` drive
 * snow tints. `Initialize` must run first, and `_game.Village` must be non-null whenever `Refresh`
 * or `Apply` runs.
 */
using System.Collections.Generic;
using PribeVio.Simulation;
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>
    ///     Robe du village selon la saison. La saison se joue par la couleur des materiaux,
    ///     interpolee au jour pres pour que les changements de saison soient lisibles :
    ///     verts tendres au printemps, feuilles qui changent et tombent a l'automne,
    ///     neige en hiver. Les couleurs sont appliquees a des clones des materiaux :
    ///     rien n'est modifie sur les materiaux sources.
    /// </summary>
    public sealed class SeasonLook : MonoBehaviour
    {
        /// <summary>
        /// This interval is in unscaled seconds.
        /// </summary>
        private const float RefreshInterval = 0.25f;

        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        private static readonly Color Snow = new(0.93f, 0.95f, 1f);
        private static readonly Color FreshLeaves = new(0.72f, 0.94f, 0.5f);
        private static readonly Color AutumnGround = new(0.78f, 0.72f, 0.42f);

        /// <summary>Progression d'automne (jours depuis le debut de la saison) et ses nuanciers.</summary>
        private static readonly float[] AutumnDays = { 0.3f, 1.3f, 2.7f, 4f, 5f };
        /// <summary>
        /// Each color from index 1 is the leaf color reached at the AutumnDays value of the same
        /// index. `AutumnColor` blends linearly between neighbouring stops.
        /// </summary>
        private static readonly Color[] AutumnColors =
        {
            new(0.83f, 0.9f, 0.5f),
            new(0.97f, 0.86f, 0.3f),
            new(0.97f, 0.57f, 0.18f),
            new(0.8f, 0.3f, 0.15f),
            new(0.56f, 0.32f, 0.18f)
        };

        /// <summary>
        /// The key pairs the material with its kind, so one source used as both Building and Roof
        /// gets two separate clones.
        /// </summary>
        private readonly Dictionary<(Material, SeasonalKind), Material> _clones = new();
        /// <summary>
        /// Keeps the captured original color of each clone, so every `Apply` starts from the source
        /// color instead of the last tint.
        /// </summary>
        private readonly List<Entry> _entries = new();

        private GameBootstrap _game;
        private float _nextRefresh;

        /// <summary>Caducite des feuilles 0..1 (automne finissant, hiver, debut du printemps) ; sert aux effets.</summary>
        public float LeafDrop { get; private set; }

        /// <summary>Couverture neigeuse au sol 0..1 (hiver et debut du printemps) ; sert aux effets.</summary>
        public float SnowCover { get; private set; }

        /// <summary>Intensite des flocons 0..1 ; sert aux effets.</summary>
        public float Snowfall { get; private set; }

        public void Initialize(GameBootstrap game)
        {
            _game = game;
            Refresh();
        }

        /// <summary>Renvoie la robe saisonniere d'un materiau, au rythme du village.</summary>
        public Material Seasonal(Material original, SeasonalKind kind)
        {
            // Null materials, and materials without `_BaseColor`, are returned unchanged and never
            // tracked.
            if (original == null || !original.HasProperty(BaseColor)) return original;
            if (_clones.TryGetValue((original, kind), out var clone)) return clone;

            clone = new Material(original) { name = original.name + " (saison)" };
            _clones.Add((original, kind), clone);
            var entry = new Entry { Material = clone, Original = original.GetColor(BaseColor), Kind = kind };
            _entries.Add(entry);
            // The new clone is colored at once, so it matches the current season before the next
            // refresh.
            Apply(entry);
            return clone;
        }

        /// <summary>
        ///     Tons saisonniers du bati : les toits prennent plus de neige que les murs, les
        ///     materiaux d'exception restent tels quels.
        /// </summary>
        public Material[] SeasonalBuilding(Material[] originals, Material[] exceptions)
        {
            var result = new Material[originals.Length];
            for (var i = 0; i < originals.Length; i++)
            {
                var material = originals[i];
                // Null entries and entries found by reference in `exceptions` are passed through
                // unchanged.
                if (material == null || System.Array.IndexOf(exceptions, material) >= 0)
                {
                    result[i] = material;
                    continue;
                }

                // A name containing "roof" or "toit", in any case, selects Roof. For example,
                // "RoofTiles" counts but "Walls" does not.
                var roof = material.name.IndexOf("roof", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || material.name.IndexOf("toit", System.StringComparison.OrdinalIgnoreCase) >= 0;
                result[i] = Seasonal(material, roof ? SeasonalKind.Roof : SeasonalKind.Building);
            }

            return result;
        }

        private void Update()
        {
            if (Time.unscaledTime < _nextRefresh) return;
            _nextRefresh = Time.unscaledTime + RefreshInterval;
            Refresh();
        }

        private void Refresh()
        {
            var village = _game.Village;
            var settings = village.Settings;
            // The hour is added as a fraction of a day. For example, day 2 at hour 12 gives 2.5.
            var dayOfSeason = village.DayOfSeason + _game.SmoothHour / 24f;
            // Clamping to at least 1 avoids dividing by zero.
            var seasonLength = Mathf.Max(1, settings.SeasonLengthDays);
            var season = village.Season;

            // This rescales any season length to 0..7. For example, length 14 and dayOfSeason 3.5
            // give 1.75. Every threshold below uses this scale.
            var timeInSeason = dayOfSeason * 7f / seasonLength;

            // In spring, leaf drop falls from 1 to 0 over the first 1.5 units. It is full in
            // winter, ramps up from 4.5 to 6.5 in autumn, and is 0 otherwise.
            LeafDrop = season switch
            {
                Season.Spring => 1f - Mathf.InverseLerp(0f, 1.5f, timeInSeason),
                Season.Winter => 1f,
                Season.Autumn => Mathf.InverseLerp(4.5f, 6.5f, timeInSeason),
                _ => 0f
            };

            // Winter snow ramps up over 0..1.5, then thins to 0.15 between 6 and 7. Spring starts
            // at that same 0.15 and clears by 1, so the handover is continuous.
            SnowCover = season switch
            {
                Season.Winter => Mathf.InverseLerp(0f, 1.5f, timeInSeason) *
                                 (1f - 0.85f * Mathf.InverseLerp(6f, 7f, timeInSeason)),
                Season.Spring => 0.15f * (1f - Mathf.InverseLerp(0f, 1f, timeInSeason)),
                _ => 0f
            };

            // During winter before 6, the sine keeps snowfall between 0.1 and 1.0.
            Snowfall = season == Season.Winter && timeInSeason < 6f
                ? 0.55f + 0.45f * Mathf.Sin(village.Clock.Day * 1.7f + dayOfSeason * 2.3f)
                : 0f;

            for (var i = 0; i < _entries.Count; i++) Apply(_entries[i]);
        }

        private void Apply(Entry entry)
        {
            var village = _game.Village;
            var timeInSeason = (village.DayOfSeason + _game.SmoothHour / 24f) * 7f
                               / Mathf.Max(1, village.Settings.SeasonLengthDays);
            var season = village.Season;
            var color = entry.Original;

            switch (entry.Kind)
            {
                // Leaves get no snow. In spring they fade from FreshLeaves back to the original
                // between 0.5 and 2.5.
                case SeasonalKind.Leaves:
                    if (season == Season.Autumn)
                        color = AutumnColor(entry.Original, timeInSeason);
                    else if (season == Season.Spring)
                        color = Color.Lerp(FreshLeaves, entry.Original, Mathf.InverseLerp(0.5f, 2.5f, timeInSeason));
                    break;
                case SeasonalKind.Bark:
                    // Snow weights are bark 0.5, ground 0.9, path 0.6, building 0.25 and roof 0.8.
                    // For example, full cover moves a roof 80% toward Snow.
                    color = Color.Lerp(color, Snow, SnowCover * 0.5f);
                    break;
                case SeasonalKind.Ground:
                    // In autumn the ground shifts up to 35% toward AutumnGround between 1 and 5,
                    // and snow is blended on top of that.
                    if (season == Season.Autumn)
                        color = Color.Lerp(color, AutumnGround, 0.35f * Mathf.InverseLerp(1f, 5f, timeInSeason));
                    color = Color.Lerp(color, Snow, SnowCover * 0.9f);
                    break;
                case SeasonalKind.Path:
                    color = Color.Lerp(color, Snow, SnowCover * 0.6f);
                    break;
                case SeasonalKind.Building:
                    color = Color.Lerp(color, Snow, SnowCover * 0.25f);
                    break;
                case SeasonalKind.Roof:
                    color = Color.Lerp(color, Snow, SnowCover * 0.8f);
                    break;
            }

            // Blending with the opaque colors would change alpha, so the original alpha is
            // restored.
            color.a = entry.Original.a;
            entry.Material.SetColor(BaseColor, color);
        }

        private static Color AutumnColor(Color original, float timeInSeason)
        {
            // Before the first stop the original color is kept. For example, t = 2.0 falls in the
            // segment 1.3..2.7 and gives a halfway blend of colors 1 and 2.
            if (timeInSeason <= AutumnDays[0]) return original;
            for (var i = 1; i < AutumnDays.Length; i++)
            {
                if (timeInSeason > AutumnDays[i]) continue;
                var from = i == 1 ? original : AutumnColors[i - 1];
                return Color.Lerp(from, AutumnColors[i],
                    Mathf.InverseLerp(AutumnDays[i - 1], AutumnDays[i], timeInSeason));
            }

            // Beyond 5, the last color holds.
            return AutumnColors[^1];
        }

        private void OnDestroy()
        {
            // Only the clones are destroyed. The source materials were never modified.
            foreach (var clone in _clones.Values) Destroy(clone);
        }

        private sealed class Entry
        {
            public Material Material;
            public Color Original;
            public SeasonalKind Kind;
        }
    }
}

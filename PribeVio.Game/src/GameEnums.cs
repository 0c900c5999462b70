/*
 * Names the selectable build-bar layouts and the seasonal surface categories.
 */
namespace PribeVio.Game
{
    public enum BuildBarStyle
    {
        Classic,
        Foldable,
        Column,
    }

    public enum SeasonalKind
    {
        Leaves,
        Bark,
        Ground,
        Path,
        Building,
        Roof,
    }
}

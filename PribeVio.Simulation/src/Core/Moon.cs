namespace PribeVio.Simulation.Core
{
    /// Which moon a villager's birthday is on — a Mimo born in blue season is born under the blue
    /// moon, so the village's red/blue pressure decides it. Lives in Core (not Gifts.cs) so
    /// LifeCycle / Socializing / Population can carry the moon without depending on the gift
    /// system. Gifts.cs aliases `Moon = PribeVio.Simulation.Core.Moon` for its public API.
    public enum Moon { Blue, Red }
}

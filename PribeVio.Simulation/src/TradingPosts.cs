using PribeVio.Simulation.Data;

namespace PribeVio.Simulation
{
    public enum TradeKind { Trade, ParcelOut, ParcelIn }
    /// <summary>
    /// Members are in lifecycle order from Offered to Done; Cancelled can end a trade at any point.
    /// </summary>
    public enum TradeState
    {
        Offered,        // while being written: not a word has left home
        Accepting,      // the other side: reading, living with it before answering
        AwaitingPad,    // waiting for a free platform at the trading post
        Loading,        // the balloon is being packed
        Away,           // in the air, for the trip's days
        Landing,        // back down, unloading into the granary
        Done,           // unloaded: the items are at the granary
        Cancelled,      // torn up, or over
    }
    /// <summary>
    /// ReadOnly and UnknownVillage reject the request before any trade state changes.
    /// </summary>
    public enum TradeResult
    {
        Ok, NoTradingPost, TooManyOffers, NotEnough, TooMuch, InvalidAmount,
        SameResource, UnknownTrade, WrongState, ReadOnly, NoLandingPlatform, UnknownVillage,
    }
}

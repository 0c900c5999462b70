/*
 * Holds one harvestable thing on the map: its definition, tile, amount and capacity, per-node
 * regrowth and harvest time, and animal growth and kill state. The Id never changes, while Reset
 * and MarkRemoved let the same object be removed and later reused with a different definition and
 * position.
 */
using System;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;

namespace PribeVio.Simulation.World;

public sealed class ResourceNode
{
    /// <summary>
    /// Set back to 0 by Harvest, MarkRemoved and Reset.
    /// </summary>
    internal int IdleDays;
    internal int UnreachableMapVersion = -1;

    public long MovedTick { get; private set; } = long.MinValue;

    public ResourceNode(int id, NodeDef def, GridPos pos, float amount)
    {
        Id = id;
        // Capacity is at least the starting amount: a definition capacity of 10 with an amount of
        // 15 gives capacity 15.
        Reset(def, pos, amount, Math.Max(def.Capacity, amount), 1f);
    }

    // A spare node that starts out removed and is reused later.
    internal ResourceNode(int id)
    {
        Id = id;
        // Def stays unset until Reset runs, so a spare must be reset before anything reads Def.
        IsRemoved = true;
    }

    public int Id { get; }

    public NodeDef Def { get; private set; } = null!;

    public GridPos Pos { get; private set; }

    public float Amount { get; private set; }

    public float Capacity { get; private set; }

    public float Size { get; private set; }

    /// <summary>
    /// Size is clamped to 0..1, doubled and rounded to 0, 1 or 2: Size 0.7 gives 1.4 and variant 1,
    /// while Size 0.25 gives 0.5, which Math.Round sends to the even value 0.
    /// </summary>
    public int Variant => (int)Math.Round(Math.Clamp(Size, 0f, 1f) * 2f);

    // Per-node nature rules, taken from the definition and overridable per node.
    public float RegrowthPerDay { get; private set; }

    public int HarvestMinutes { get; private set; }

    internal void ApplyNature(float regrowthPerDay, int harvestMinutes)
    {
        RegrowthPerDay = regrowthPerDay;
        // Harvest time is kept at one minute or more.
        HarvestMinutes = Math.Max(1, harvestMinutes);
    }

    public bool IsDepleted => Amount <= 0f && !Def.IsInexhaustible;

    public bool IsRemoved { get; private set; }

    public Mimo? ReservedBy { get; internal set; }

    public int GrowthDaysLeft { get; internal set; }

    public bool IsKilled { get; internal set; }

    public bool IsYoung => GrowthDaysLeft > 0;

    public GridPos PreviousPos { get; private set; }

    internal void MoveTo(GridPos pos, long tick)
    {
        PreviousPos = Pos;
        Pos = pos;
        MovedTick = tick;
    }

    public float Harvest(float requested)
    {
        IdleDays = 0;
        // An inexhaustible node hands over the whole request, floored at zero, and its Amount is
        // not reduced.
        if (Def.IsInexhaustible)
        {
            return Math.Max(0f, requested);
        }

        float taken = Math.Min(requested, Amount);
        Amount -= taken;

        return taken;
    }

    public void Wither()
    {
        Amount = 0f;
    }

    public void Regrow(Season season)
    {
        // Gains RegrowthPerDay times the definition's season factor, capped at Capacity; amount 8,
        // capacity 10 and regrowth 3 at factor 1 give 10.
        Amount = Math.Min(Capacity, Amount + RegrowthPerDay * Def.SeasonFactor(season));
    }

    internal void SetCapacity(float capacity, float size)
    {
        Capacity = capacity;
        Amount = capacity;
        Size = size;
    }

    internal void Restore(float amount, float capacity, float size)
    {
        Amount = amount;
        Capacity = capacity;
        Size = size;
    }

    internal void MarkRemoved()
    {
        // Clears amount, reservation and animal state so a later Reset starts fresh; Def and Pos
        // are left as they were.
        IsRemoved = true;
        Amount = 0f;
        Capacity = 0f;
        Size = 0f;
        ReservedBy = null;
        IdleDays = 0;
        GrowthDaysLeft = 0;
        IsKilled = false;
    }

    internal void Reset(NodeDef def, GridPos pos, float amount, float capacity, float size)
    {
        Def = def;
        Pos = pos;
        Amount = amount;
        Capacity = capacity;
        Size = size;
        RegrowthPerDay = def.RegrowthPerDay;
        HarvestMinutes = Math.Max(1, def.HarvestMinutesPerUnit);
        IsRemoved = false;
        ReservedBy = null;
        UnreachableMapVersion = -1;
        IdleDays = 0;
        GrowthDaysLeft = 0;
        IsKilled = false;
        PreviousPos = pos;
        // long.MinValue marks a node that has not moved since it was placed.
        MovedTick = long.MinValue;
    }
}

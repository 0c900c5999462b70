using System;
using System.Collections.Generic;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.World;

namespace PribeVio.Simulation;

public sealed partial class Village
{
    // Gift streams sit far above the small stream numbers the map and the village use.
    private const ulong GiftStream = 1UL << 20;

    internal int NextGiftId
    {
        get => _nextGiftId;
        set => _nextGiftId = value;
    }

    internal void RestoreGiftsOpened(int opened) => GiftsOpened = opened;

    internal void RestoreHiddenGift(int id, GridPos tile, string triggerId, long tick) =>
        _hiddenGifts.Add(new HiddenGift(id, tile, triggerId, tick));

    internal void RestoreGiftClaim(GiftClaim claim) => _pendingGiftClaims.Add(claim);

    internal void RestoreLastKnowledgeGift(long tick) => _lastKnowledgeGiftTick = tick;

    internal void RestoreGiftClock(DateTime? start) => _giftClockStart = start;

    internal void RestoreLastGiftKey(string key) => _lastGiftKey = key;

    /// <summary>A fresh generator for one gift draw, seeded only by the village seed and the key.</summary>
    private DeterministicRandom GiftRandom(int key) =>
        new DeterministicRandom(unchecked((ulong)Seed), unchecked(GiftStream + (ulong)key));

    /// <summary>
    /// One free land tile GiftMinDistance..GiftMaxDistance from the centre, at least `spacing` from
    /// every other hidden gift, drawn among all such tiles; false when there is none.
    /// </summary>
    private bool TryFindGiftSpot(DeterministicRandom rnd, int ignoreGiftId, int spacing, out GridPos tile)
    {
        var spots = new List<GridPos>();
        GridPos center = Map.Center;
        for (int dy = -GiftMaxDistance; dy <= GiftMaxDistance; dy++)
        {
            for (int dx = -GiftMaxDistance; dx <= GiftMaxDistance; dx++)
            {
                GridPos p = center.Offset(dx, dy);
                if (p.ChebyshevDistance(center) >= GiftMinDistance && IsFreeGiftTile(p) && FarFromGifts(p, ignoreGiftId, spacing))
                {
                    spots.Add(p);
                }
            }
        }

        tile = spots.Count > 0 ? spots[rnd.NextInt(spots.Count)] : default;
        return spots.Count > 0;
    }

    private bool IsFreeGiftTile(GridPos p)
    {
        if (!Map.InBounds(p) || !Map.GetTerrain(p).IsWalkable() || Map.GetNode(p) != null
            || Map.GetBuildingId(p) != -1 || Map.HasPath(p) || Map.GetSite(p) != null)
        {
            return false;
        }

        for (int i = 0; i < _buildings.Count; i++)
        {
            if (_buildings[i].EntryTile == p)
            {
                return false;
            }
        }

        return true;
    }

    private bool FarFromGifts(GridPos p, int ignoreGiftId, int spacing)
    {
        for (int i = 0; i < _hiddenGifts.Count; i++)
        {
            if (_hiddenGifts[i].Id != ignoreGiftId && _hiddenGifts[i].Tile.ChebyshevDistance(p) < spacing)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Gifts under a new footprint move to another spot; a gift with nowhere to go is lost.</summary>
    private void MoveGiftsCoveredBy(GridPos origin, int width, int height)
    {
        for (int i = _hiddenGifts.Count - 1; i >= 0; i--)
        {
            HiddenGift gift = _hiddenGifts[i];
            GridPos t = gift.Tile;
            if (t.X < origin.X || t.Y < origin.Y || t.X >= origin.X + width || t.Y >= origin.Y + height)
            {
                continue;
            }

            if (TryFindGiftSpot(GiftRandom(gift.Id + 200_000), gift.Id, GiftSpacing, out GridPos spot) ||
                TryFindGiftSpot(GiftRandom(gift.Id + 200_000), gift.Id, GiftMinSpacing, out spot))
            {
                gift.Tile = spot;
            }
            else
            {
                _hiddenGifts.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Opens a hidden gift: draws its prize, grants it, counts it and queues the claim for the
    /// server. Null when the gift is no longer hidden or its prize names no known resource.
    /// </summary>
    public GiftClaim OpenGift(HiddenGift gift, GiftWheel wheel)
    {
        if (gift == null || wheel == null || !_hiddenGifts.Contains(gift))
        {
            return null;
        }

        int index = GiftPrizeIndex(gift, wheel);
        GiftPrize prize = wheel.Prizes[index];
        GiftClaim claim;
        if (prize.Kind == GiftPrizeKind.Knowledge)
        {
            AddKnowledge(prize.Amount);
            _lastKnowledgeGiftTick = Clock.Tick;
            _lastGiftKey = KnowledgeGiftKey;
            claim = new GiftClaim("cadeau-" + gift.Id, gift.TriggerId, index, prize.Kind, null, prize.Amount, Clock.Tick, false);
        }
        else
        {
            // Resolved before delivery: the stock it brings would unlock the resource and change the key.
            ResourceDef resource = GiftResource(prize);
            if (resource == null)
            {
                return null;
            }

            bool inCrate = FreeInStorages(resource) < prize.Amount;
            Deliver(resource, prize.Amount);
            _lastGiftKey = resource.Id;
            claim = new GiftClaim("cadeau-" + gift.Id, gift.TriggerId, index, prize.Kind, resource.Id, prize.Amount, Clock.Tick, inCrate);
        }

        GiftsOpened++;
        _hiddenGifts.Remove(gift);
        _pendingGiftClaims.Add(claim);
        return claim;
    }

    /// <summary>The server has the claim: it leaves the pending list.</summary>
    public void MarkGiftClaimSent(string claimId)
    {
        int i = _pendingGiftClaims.FindIndex(c => c.Id == claimId);
        if (i >= 0)
        {
            _pendingGiftClaims.RemoveAt(i);
        }
    }

    /// <summary>The server has the offering: it leaves the pending list.</summary>
    public void MarkOfferingSent(string offeringId)
    {
        int i = _pendingOfferings.FindIndex(o => o.Id == offeringId);
        if (i >= 0)
        {
            _pendingOfferings.RemoveAt(i);
        }
    }
}

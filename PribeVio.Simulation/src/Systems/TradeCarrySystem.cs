/*
 * Moves each Evtador employed at a finished trading post through a small trip cycle held on the
 * Mimo itself: WorkStep, StepTicks, PickupPlace, DepositPlace and WorkTarget. Tick filters who
 * takes part, Step advances one stage per tick, and Choose starts a new trip whenever WorkStep is
 * None. PickUp and Deposit settle the goods and return the Mimo to None through Stop. Shipments
 * keep the shared counts: Picked grows when goods are lifted and Carried when they reach the post.
 * Because of this, several carriers never fetch more than a load needs.
 */
using System;
using System.Collections.Generic;
using PribeVio.Simulation.World;

namespace PribeVio.Simulation.Systems
{
    /// <summary>
    /// Runs the Evtador who keep a trade going: while their post has a shipment
    /// being loaded or a delivery waiting, they fetch goods for the outgoing
    /// load from a store and carry them to the post, and carry delivered goods
    /// from the post into storage. One load per trip, so a crew of several
    /// keeps both batches moving at once.
    /// </summary>
    internal static class TradeCarrySystem
    {
        /// <summary>
        /// Tolerance for float amounts, so that rounding left over after repeated additions is not
        /// read as goods still carried or still owed.
        /// </summary>
        private const float Epsilon = 0.0001f;

        public static void Tick(Village village)
        {
            IReadOnlyList<Mimo> evtador = village.Evtador;
            for (int i = 0; i < evtador.Count; i++)
            {
                Mimo mimo = evtador[i];
                Building post = mimo.Workplace;
                // Only Evtador whose workplace is a finished trading post are driven here.
                if (post == null || !post.Def.IsTradingPost || post.IsUnderConstruction)
                {
                    continue;
                }

                if (mimo.Activity != MimoActivity.Working)
                {
                    // Leaving work ends the trip; any goods stay carried.
                    if (mimo.WorkStep != WorkStep.None)
                    {
                        // Stop clears only the trip state. CarriedResource and CarriedAmount
                        // survive, and the next Choose sends them on their way.
                        Stop(mimo);
                    }

                    continue;
                }

                if (mimo.MealPlace != null)
                {
                    continue;
                }

                Step(village, mimo, post);
            }
        }

        private static void Step(Village village, Mimo mimo, Building post)
        {
            // Stops a trip whose target cannot be walked to. The next tick runs Choose again,
            // which can pick a different place.
            if (mimo.WorkStep != WorkStep.None && mimo.Destination == mimo.WorkTarget && mimo.IsDestinationUnreachable)
            {
                Stop(mimo);
                return;
            }

            switch (mimo.WorkStep)
            {
                case WorkStep.None:
                    // When Choose finds nothing to do, WorkStep stays None and Choose is tried
                    // again on every tick.
                    Choose(village, mimo, post);
                    return;

                case WorkStep.GoingToPickup:
                    if (mimo.IsAt(mimo.PickupPlace))
                    {
                        mimo.WorkStep = WorkStep.PickingUp;
                        mimo.StepTicks = village.Settings.PickupTicks;
                    }

                    return;

                case WorkStep.PickingUp:
                    // The timer is set on the arrival tick and only counted down on later ticks.
                    // With PickupTicks of 3, the pickup happens on the third tick after arrival,
                    // and a value of 0 or 1 gives the next tick.
                    if (--mimo.StepTicks > 0)
                    {
                        return;
                    }

                    PickUp(village, mimo, post);
                    return;

                case WorkStep.GoingToStorage:
                    if (mimo.IsAt(mimo.DepositPlace))
                    {
                        mimo.WorkStep = WorkStep.Depositing;
                        mimo.StepTicks = village.Settings.DepositTicks;
                    }

                    return;

                case WorkStep.Depositing:
                    if (--mimo.StepTicks > 0)
                    {
                        return;
                    }

                    Deposit(village, mimo, post);
                    return;

                default:
                    Stop(mimo);
                    return;
            }
        }

        /// <summary>Decides between delivering a load, fetching one, and having nothing to do.</summary>
        private static void Choose(Village village, Mimo mimo, Building post)
        {
            TradeShipment outgoing = village.CargoAt(post, TradeState.Loading);
            // Goods still in hand from an interrupted trip are finished first. They go to the post
            // if they match the outgoing good, and to a store otherwise.
            bool carrying = mimo.CarriedAmount > Epsilon && mimo.CarriedResource != null;

            if (carrying)
            {
                if (outgoing != null && outgoing.Give == mimo.CarriedResource)
                {
                    Go(mimo, post, WorkStep.GoingToStorage);
                }
                else
                {
                    GoStore(village, mimo);
                }

                return;
            }

            if (outgoing != null && outgoing.Picked < outgoing.GiveAmount - Epsilon)
            {
                // Goods for the outgoing load are fetched from the store nearest the post's entry.
                // When no store exists, the trip goes to the post itself.
                mimo.PickupPlace = village.NearestStorageBuilding(post.EntryTile, null) ?? post;
                Go(mimo, mimo.PickupPlace, WorkStep.GoingToPickup);
                return;
            }

            if (village.CargoToUnload(post) != null)
            {
                // The delivered goods are waiting at the post.
                mimo.PickupPlace = post;
                Go(mimo, post, WorkStep.GoingToPickup);
            }
        }

        private static void PickUp(Village village, Mimo mimo, Building post)
        {
            float load = village.Settings.TradeCarryLoad;
            TradeShipment outgoing = village.CargoAt(post, TradeState.Loading);
            mimo.PickupPlace = null;

            // The batch is chosen again at pickup time, because other carriers may have filled the
            // outgoing share during the walk.
            if (outgoing != null && outgoing.Picked < outgoing.GiveAmount - Epsilon)
            {
                // Takes one load or whatever is still owed, whichever is smaller. For example,
                // GiveAmount 10, Picked 8 and a load of 5 give 2, and Picked becomes 10. Counting
                // at pickup is what keeps the other carriers from fetching the same goods.
                float amount = Math.Min(load, outgoing.GiveAmount - outgoing.Picked);
                outgoing.Picked += amount;
                mimo.CarriedResource = outgoing.Give;
                mimo.CarriedAmount = amount;
                Go(mimo, post, WorkStep.GoingToStorage);
                return;
            }

            TradeShipment unloaded = village.CargoToUnload(post);
            if (unloaded != null)
            {
                float amount = Math.Min(load, unloaded.WantAmount - unloaded.Picked);
                unloaded.Picked += amount;
                mimo.CarriedResource = unloaded.Want;
                mimo.CarriedAmount = amount;
                GoStore(village, mimo);
                return;
            }

            Stop(mimo);
        }

        private static void Deposit(Village village, Mimo mimo, Building post)
        {
            Building place = mimo.DepositPlace;
            if (place == post)
            {
                // The good for the outgoing load is handed over at the post.
                TradeShipment outgoing = village.CargoAt(post, TradeState.Loading);
                // If the loading shipment has gone, or now wants a different good, the goods are
                // not handed over. They fall through to StoreCarried below.
                if (outgoing != null && outgoing.Give == mimo.CarriedResource)
                {
                    outgoing.Carried += mimo.CarriedAmount;
                    mimo.CarriedAmount = 0;
                    mimo.CarriedResource = null;
                }
            }
            else if (place != null && place.Storage != null && mimo.CarriedResource != null)
            {
                // Subtracts what the store accepted, so anything that did not fit stays as
                // CarriedAmount.
                mimo.CarriedAmount -= place.Storage.Add(mimo.CarriedResource, mimo.CarriedAmount);
            }

            if (mimo.CarriedAmount > Epsilon && mimo.CarriedResource != null)
            {
                // Whatever was neither handed over nor stored is passed to StoreCarried. The Mimo
                // therefore always ends a deposit empty-handed.
                village.StoreCarried(mimo.CarriedResource, mimo.CarriedAmount);
            }

            mimo.CarriedAmount = 0;
            mimo.CarriedResource = null;
            Stop(mimo);
        }

        private static void GoStore(Village village, Mimo mimo)
        {
            // Searches from the Mimo's current tile, not from the post, and filters by the good
            // being carried.
            Building store = village.NearestStorageBuilding(mimo.Tile, mimo.CarriedResource);
            if (store == null)
            {
                // No storage to walk to: set the good down in place so the
                // Mimo is free for the next trip.
                village.StoreCarried(mimo.CarriedResource, mimo.CarriedAmount);
                mimo.CarriedAmount = 0;
                mimo.CarriedResource = null;
                Stop(mimo);
                return;
            }

            Go(mimo, store, WorkStep.GoingToStorage);
        }

        private static void Go(Mimo mimo, Building place, WorkStep step)
        {
            if (step == WorkStep.GoingToStorage)
            {
                // Only a storage leg records DepositPlace, which Step's arrival check and Deposit
                // both read.
                mimo.DepositPlace = place;
            }

            mimo.WorkTarget = place.EntryTile;
            mimo.WorkStep = step;
        }

        private static void Stop(Mimo mimo)
        {
            // Leaves the carried goods untouched. Callers that want the Mimo emptied clear them
            // before calling this.
            mimo.PickupPlace = null;
            mimo.DepositPlace = null;
            mimo.WorkStep = WorkStep.None;
            mimo.StepTicks = 0;
        }
    }
}

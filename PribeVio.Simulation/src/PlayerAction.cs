using System;
using PribeVio.Simulation.Core;

namespace PribeVio.Simulation
{
    /// <summary>
    /// A command from the player, as lock-step data: the tick it takes effect, what it is and the
    /// values that identify the things it acts on.
    /// </summary>
    public readonly struct PlayerAction
    {
        /// <summary>The tick the command takes effect.</summary>
        public readonly long Tick;

        /// <summary>What the command is.</summary>
        public readonly PlayerActionKind Kind;

        /// <summary>
        /// The index of the thing being acted on; -1 where the command needs none.
        /// </summary>
        public readonly int Target;

        /// <summary>
        /// A text identifier the command carries; null for commands that carry none.
        /// </summary>
        public readonly string Id;

        /// <summary>
        /// The first grid position the command carries.
        /// </summary>
        public readonly GridPos A;

        /// <summary>
        /// The second grid position the command carries.
        /// </summary>
        public readonly GridPos B;

        /// <summary>
        /// The integer value the command carries.
        /// </summary>
        public readonly int Value;

        /// <summary>
        /// Creates a command taking effect at <paramref name="tick"/>; fields the command does not
        /// carry keep their defaults.
        /// </summary>
        public PlayerAction(long tick, PlayerActionKind kind, int target = -1,
            string id = null, GridPos a = default, GridPos b = default, int value = 0)
        {
            // Every field is set, even those the kind does not carry, so two commands with the
            // same arguments are always equal field for field.
            Tick = tick;
            Kind = kind;
            Target = target;
            Id = id;
            A = a;
            B = b;
            Value = value;
        }

        /// <summary>
        /// The fields a command of the given kind carries.
        /// </summary>
        internal static PlayerActionFields FieldsOf(PlayerActionKind kind)
        {
            // The sets below say which fields each kind carries; callers read only these, and
            // other fields keep their defaults.
            switch (kind)
            {
                case PlayerActionKind.Place: return PlayerActionFields.Id | PlayerActionFields.A | PlayerActionFields.Value;
                case PlayerActionKind.PlacePath: return PlayerActionFields.A | PlayerActionFields.Value;
                case PlayerActionKind.RemovePath: return PlayerActionFields.A;
                case PlayerActionKind.Demolish:
                case PlayerActionKind.AssignWorker:
                case PlayerActionKind.UnassignWorker:
                case PlayerActionKind.ResetZone:
                // These kinds carry only the target index, so Target must not be left at -1.
                case PlayerActionKind.UpgradeStorage: return PlayerActionFields.Target;
                case PlayerActionKind.ClearArea: return PlayerActionFields.A | PlayerActionFields.B;
                case PlayerActionKind.PaintZone: return PlayerActionFields.Target | PlayerActionFields.A | PlayerActionFields.B | PlayerActionFields.Value;
                case PlayerActionKind.AddZoneTile:
                case PlayerActionKind.RemoveZoneTile:
                case PlayerActionKind.AddPlot: return PlayerActionFields.Target | PlayerActionFields.A;
                case PlayerActionKind.SetSpecialty:
                case PlayerActionKind.OpenGift: return PlayerActionFields.Target | PlayerActionFields.Id;
                case PlayerActionKind.SetStorageType: return PlayerActionFields.Target | PlayerActionFields.Id | PlayerActionFields.Value;
                case PlayerActionKind.SetFarmKind: return PlayerActionFields.Target | PlayerActionFields.Value;
                case PlayerActionKind.StartResearch:
                case PlayerActionKind.RaiseJobPriority:
                case PlayerActionKind.LowerJobPriority:
                case PlayerActionKind.AssignWorkerTo:
                case PlayerActionKind.UnassignWorkerFrom: return PlayerActionFields.Id;
                case PlayerActionKind.SetProductionPaused: return PlayerActionFields.Id | PlayerActionFields.Value;
                case PlayerActionKind.SetWinterShare: return PlayerActionFields.Id | PlayerActionFields.A | PlayerActionFields.Value;
                case PlayerActionKind.SetAutoAssign:
                case PlayerActionKind.SetNightShortening: return PlayerActionFields.Value;
                case PlayerActionKind.GainKnowledgeFromTime: return PlayerActionFields.A | PlayerActionFields.Value;
                // This kind carries no fields; it is still given a tick and kind like any other.
                case PlayerActionKind.AdvanceAge: return PlayerActionFields.None;
                case PlayerActionKind.SetFarmCrop:
                case PlayerActionKind.ConfirmTrade: return PlayerActionFields.Target | PlayerActionFields.Id;
                case PlayerActionKind.CreateTradeOffer:
                case PlayerActionKind.SendParcel: return PlayerActionFields.Id;
                case PlayerActionKind.AcceptTradeOffer:
                case PlayerActionKind.ReceiveParcel:
                case PlayerActionKind.ReceiveTeamGift: return PlayerActionFields.Id | PlayerActionFields.Value;
                case PlayerActionKind.CancelTrade: return PlayerActionFields.Target;
                // Any kind not listed throws, so a new kind must be added here before it can be
                // used.
                default: throw new ArgumentOutOfRangeException(nameof(kind), $"Action du joueur inconnue ({(byte)kind}).");
            }
        }

        public override string ToString()
        {
            // The text uses the kind name and tick only; the other fields are left out.
            return $"{Kind} au tick {Tick}";
        }
    }
}

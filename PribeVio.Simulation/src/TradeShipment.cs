using PribeVio.Simulation;
using PribeVio.Simulation.Core;
using PribeVio.Simulation.Data;
using PribeVio.Simulation.Systems;
using PribeVio.Simulation.World;

namespace PribeVio.Simulation
{
	/// <summary>
	/// Un chargement dans les airs entre deux villages selon [[specs/villages-echange|Villages et échange]]:
	/// une offre échangée, une ambassade qui entre ou qui part avec ses cadeaux, un
	/// cadeau offert ou la reprise du cadeau d'une ambassade refoulée. Il vit
	/// posé dans son aire jusqu'à son retrait et, physisme, il les trois à l'écran.
	/// </summary>
	public sealed class TradeShipment
	{
		/// <summary>
		/// Rang du mouvement chez le courtier (invitations, réponses, annonces d'arrivée):
		/// propre au village qui l'a émis, stable dans la sauvegarde. En mode réseau l'état
		/// de prêt d'un envoi peut arriver avant l'envoi même: on en reçoit déjà les champs
		/// quand l'identifiant serveur ne concorde pas encore, et l'envoi ne naît qu'à la
		/// réception du mouvement.
		/// </summary>
		public int Id { get; internal set; }

		/// <summary>L'identifiant que porte le mouvement chez le courtier.</summary>
		public string ClientId => "t" + Id;

		public long ServerId { get; internal set; }

		public bool IsMyOffer { get; internal set; }
		public ResourceDef Give { get; internal set; }
		public float GiveAmount { get; internal set; }
		public ResourceDef Want { get; internal set; }
		public float WantAmount { get; internal set; }
		public TradeState State { get; internal set; }
		public long StateTick { get; internal set; }
		/// <summary>
		/// Le tick d'aller du retour en cours: il ne démarre qu'à l'arrivée du
		/// chargement, pour que la ruée du leurre laisse le temps à la vraie tribu d'entendre
		/// et d'agir (le marchand n'entend que le partenaire du dialogue). 0 tant que le
		/// retour reste à quai.
		/// </summary>
		public long ReturnTick { get; internal set; }
		/// <summary>De quoi l'envoi parle: un échange, un cadeau offert ou une reprise de cadeau.</summary>
		public TradeKind Kind { get; internal set; }
		/// <summary>Un colis (cadeau offert ou reprise de cadeau) plutôt qu'un échange.</summary>
		public bool IsParcel => Kind != TradeKind.Trade;
		/// <summary>Le village l'autre bout: la tribu qui reçoit le cadeau ou dont il est repris.</summary>
		public string Partner { get; internal set; } = string.Empty;
		/// <summary>L'air de chargement qui le porte, -1 tant qu'il n'en est pas posé un.</summary>
		public int PadId { get; internal set; } = -1;
		/// <summary>
		/// Picked and Carried are amounts tracked separately from GiveAmount and WantAmount.
		/// </summary>
		public float Picked { get; internal set; }
		public float Carried { get; internal set; }
		public string Destination { get; internal set; } = string.Empty;
	}
}

namespace PribeVio.Simulation.Data;

/// <summary>Une ligne d'un carnet de la nature : ce qu'y tient un nœud, et ce qu'il y repousse.</summary>
public readonly struct NatureRow
{
    /// <summary>
    /// One node's values in a nature book, as stored without further checks.
    /// </summary>
    public NatureRow(string id, float amount, float regrowthPerDay, int harvestMinutes)
    {
        Id = id;
        Amount = amount;
        RegrowthPerDay = regrowthPerDay;
        HarvestMinutes = harvestMinutes;
    }

    /// <summary>L'identifiant du nœud, "tree.oak".</summary>
    public string Id { get; }

    /// <summary>Ce qu'il tient au plus.</summary>
    public float Amount { get; }

    /// <summary>Ce qu'il en repousse par jour.</summary>
    public float RegrowthPerDay { get; }

    /// <summary>Les minutes d'un coup de hache ou de pioche.</summary>
    public int HarvestMinutes { get; }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using PribeVio.Simulation.Core;

namespace PribeVio.Simulation.Data;

/// <summary>De quoi une case de roue est faite.</summary>
public enum GiftPrizeKind : byte
{
    /// <summary>Du savoir.</summary>
    Knowledge,
    /// <summary>Un tas d'une ressource.</summary>
    Resource,
}

/// <summary>Une case de la roue : ce qu'elle rend, combien, et ce qu'elle vaut auprès du hasard.</summary>
public sealed class GiftPrize
{
    public GiftPrize(GiftPrizeKind kind, string? resourceId, string? fallbackId, float amount, float weight)
    {
        Kind = kind;
        ResourceId = resourceId;
        FallbackId = fallbackId;
        Amount = amount;
        Weight = weight;
    }

    /// <summary>De quoi c'est fait.</summary>
    public GiftPrizeKind Kind { get; }

    /// <summary>La ressource rendue, <c>null</c> pour du savoir.</summary>
    public string? ResourceId { get; }

    /// <summary>La ressource de secours écrite après « / », ou <c>null</c>.</summary>
    public string? FallbackId { get; }

    /// <summary>La quantité tirée d'un coup.</summary>
    public float Amount { get; }

    /// <summary>Le poids de la case dans le tirage — sans unité, relatif aux autres cases.</summary>
    public float Weight { get; }

    /// <summary><paramref name="amount"/> points de savoir.</summary>
    public static GiftPrize Knowledge(float amount, float weight = 1) => new(GiftPrizeKind.Knowledge, null, null, amount, weight);

    /// <summary><paramref name="amount"/> de la ressource <paramref name="resourceId"/>, avec <paramref name="fallbackId"/> en secours.</summary>
    public static GiftPrize Resource(string resourceId, float amount, string? fallbackId = null, float weight = 1) => new(GiftPrizeKind.Resource, resourceId, fallbackId, amount, weight);
}

/// <summary>
/// Une roue de cadeaux : des cases de savoir ou de ressources, chacune avec son poids dans le tirage,
/// lue depuis un texte et réécrite dans le même format.
/// </summary>
public sealed class GiftWheel
{
    private readonly List<GiftPrize> _prizes;

    /// <summary>Le savoir, dans un texte de roue.</summary>
    public const string KnowledgeKey = "savoir";
    /// <summary>Le moins de cases qu'une roue puisse avoir — sinon elle ne tire sur rien.</summary>
    public const int MinPrizes = 2;
    /// <summary>Le plus de cases qu'une roue puisse avoir.</summary>
    public const int MaxPrizes = 16;
    /// <summary>Le plus qu'une case puisse rendre d'un coup.</summary>
    public const float MaxAmount = 10000;
    /// <summary>Le plus de savoir que puisse valoir une case.</summary>
    public const float MaxKnowledge = 10;
    /// <summary>Le plus lourde qu'une case puisse peser.</summary>
    public const float MaxWeight = 100;
    /// <summary>La roue par défaut : une case de savoir et des tas de ressources.</summary>
    public const string DefaultText = "savoir:10 | wood:25 | wood:50 | wood:100 | berries:25 | berries:50 | berries:100 | stone:25 | stone:50 | stone:100 | pottery:10 | bronze:5 | cut_stone:10 | planks:5";

    private GiftWheel(List<GiftPrize> prizes) => _prizes = prizes;

    /// <summary>La roue par défaut, lue depuis <see cref="DefaultText"/> à chaque appel.</summary>
    public static GiftWheel Default
    {
        get
        {
            // DefaultText is parsed without definitions, so only its format is checked. Its
            // resource ids are not checked here.
            TryParse(DefaultText, null, out var wheel, out _);
            return wheel!;
        }
    }

    /// <summary>Les cases, dans leur ordre sur la roue.</summary>
    public IReadOnlyList<GiftPrize> Prizes => _prizes;

    /// <summary>Ce que la roue pèse au total, pour élire une case d'un tirage.</summary>
    public float TotalWeight
    {
        get
        {
            float total = 0;
            for (int i = 0; i < _prizes.Count; i++)
            {
                total += _prizes[i].Weight;
            }
            return total;
        }
    }

    /// <summary>Crée la roue sur ses cases, ou <c>null</c> s'il n'y a pas <see cref="MinPrizes"/> cases.</summary>
    internal static GiftWheel? Of(List<GiftPrize> prizes) => prizes.Count < MinPrizes ? null : new GiftWheel(prizes);

    /// <summary>La même roue sans ses cases de savoir, ou <c>null</c> s'il n'en reste pas <see cref="MinPrizes"/>.</summary>
    public GiftWheel? WithoutKnowledge()
    {
        var prizes = new List<GiftPrize>();
        for (int i = 0; i < _prizes.Count; i++)
        {
            if (_prizes[i].Kind != GiftPrizeKind.Knowledge)
            {
                prizes.Add(_prizes[i]);
            }
        }
        return prizes.Count < MinPrizes ? null : new GiftWheel(prizes);
    }

    /// <summary>Si une case de la roue rend du savoir.</summary>
    public bool HasKnowledge
    {
        get
        {
            for (int i = 0; i < _prizes.Count; i++)
            {
                if (_prizes[i].Kind == GiftPrizeKind.Knowledge)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>La case que donne un tirage — au hasard, une case plus lourde se tire plus souvent.</summary>
    public int Draw(DeterministicRandom random)
    {
        // For example, with weights 1 and 3 (total 4), a NextFloat of 0.5 gives left 2.
        // Subtracting 1 leaves 1, then subtracting 3 leaves -2, so index 1 is drawn.
        float left = random.NextFloat() * TotalWeight;
        for (int i = 0; i < _prizes.Count; i++)
        {
            left -= _prizes[i].Weight;
            if (left < 0)
            {
                return i;
            }
        }
        return _prizes.Count - 1; // les arrondis : la dernière case prend ce qui reste
    }

    /// <summary>Lit le texte des cases, comme <see cref="DefaultText"/>.</summary>
    /// <param name="text">de <see cref="MinPrizes"/> à <see cref="MaxPrizes"/> cases, séparées par "|" ; une case est "ressource:quantité" ou "ressource/secours:quantité",
    /// "savoir:quantité" la case de savoir, "*poids" ce qu'elle pèse (1 par défaut), "12.5" sans "," comme avec</param>
    /// <param name="definitions">les ressources connues — <c>null</c> ne valide que la forme</param>
    /// <param name="error">ce qui ne passe pas</param>
    public static bool TryParse(string text, GameDefinitions? definitions, out GiftWheel? wheel, out string? error)
    {
        wheel = null;
        error = null;
        var prizes = new List<GiftPrize>();
        // A null text is read as empty. Empty entries are skipped, so "wood:1||stone:2" gives two
        // prizes.
        foreach (string line in (text ?? string.Empty).Split('|'))
        {
            string entry = line.Trim();
            if (entry.Length == 0)
            {
                continue;
            }
            if (!TryParsePrize(entry, definitions, out var prize, out error))
            {
                // The prize number counts only the non-empty entries before this one.
                error = $"case {prizes.Count + 1} (« {entry} ») : {error}";
                return false;
            }
            prizes.Add(prize!);
        }
        if (prizes.Count < MinPrizes || prizes.Count > MaxPrizes)
        {
            error = $"la roue a de {MinPrizes} à {MaxPrizes} cases (ici {prizes.Count}).";
            return false;
        }
        wheel = new GiftWheel(prizes);
        return true;
    }

    private static bool TryParsePrize(string text, GameDefinitions? definitions, out GiftPrize? prize, out string? error)
    {
        prize = null;
        error = null;
        float weight = 1;
        // The weight is split off first, after the first '*'. For example, "wood:25*2" is weight 2
        // on "wood:25".
        int weightIndex = text.IndexOf('*');
        if (weightIndex >= 0)
        {
            if (!TryNumber(text.Substring(weightIndex + 1), out weight) || weight <= 0 || weight > MaxWeight)
            {
                error = $"le poids (après « * ») est un nombre de plus de 0 à {MaxWeight:0}.";
                return false;
            }
            text = text.Substring(0, weightIndex).Trim();
        }
        // The amount follows the first ':' of what remains. The range is checked before knowing
        // whether this is knowledge.
        int amountIndex = text.IndexOf(':');
        if (amountIndex < 0 || !TryNumber(text.Substring(amountIndex + 1), out float amount) || amount <= 0 || amount > MaxAmount)
        {
            error = $"la quantité (après « : ») est un nombre de plus de 0 à {MaxAmount:0}.";
            return false;
        }
        string id = text.Substring(0, amountIndex).Trim();
        // The comparison is exact and case-sensitive, on the trimmed id.
        if (id == KnowledgeKey)
        {
            if (amount > MaxKnowledge)
            {
                error = $"le savoir d'une case va de plus de 0 à {MaxKnowledge:0} points.";
                return false;
            }
            prize = GiftPrize.Knowledge(amount, weight);
            return true;
        }
        string name = id;
        string? fallback = null;
        // "a/b" means resource a, with b as the fallback.
        int slash = id.IndexOf('/');
        if (slash >= 0)
        {
            name = id.Substring(0, slash).Trim();
            fallback = id.Substring(slash + 1).Trim();
        }
        if (!IsKnown(name, definitions) || (fallback != null && !IsKnown(fallback, definitions)))
        {
            // Reports the fallback when the main name is fine, and the main name otherwise.
            error = "ressource inconnue : « " + (IsKnown(name, definitions) ? fallback : name) + " ».";
            return false;
        }
        // Un ancien identifiant est remplacé par celui de la ressource qu'il désigne.
        if (definitions != null)
        {
            // Aliases resolve to their ResourceDef, so the stored ids are always current ones.
            name = definitions.Resource(name).Id;
            fallback = fallback == null ? null : definitions.Resource(fallback).Id;
        }
        prize = GiftPrize.Resource(name, amount, fallback, weight);
        return true;
    }

    /// <summary>Une ressource connue, ni vide ni le mot du savoir ; sans définitions, seule la forme compte.</summary>
    private static bool IsKnown(string id, GameDefinitions? definitions) =>
        id.Length > 0 && id != KnowledgeKey && (definitions == null || definitions.TryGetResource(id, out _));

    /// <summary>
    /// A comma becomes a dot, so "12,5" reads as 12.5. NaN and infinities, which TryParse accepts
    /// as text, are rejected.
    /// </summary>
    private static bool TryNumber(string text, out float value) =>
        float.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
        && !float.IsNaN(value) && !float.IsInfinity(value);

    /// <summary>Le texte des cases dans l'ordre, relisible par <see cref="TryParse"/>.</summary>
    public override string ToString()
    {
        var text = new StringBuilder();
        for (int i = 0; i < _prizes.Count; i++)
        {
            GiftPrize prize = _prizes[i];
            if (i > 0)
            {
                text.Append(" | ");
            }
            if (prize.Kind == GiftPrizeKind.Knowledge)
            {
                text.Append(KnowledgeKey);
            }
            else
            {
                text.Append(prize.ResourceId);
                if (prize.FallbackId != null)
                {
                    text.Append('/').Append(prize.FallbackId);
                }
            }
            // Invariant culture writes a dot, which TryNumber reads back.
            text.Append(':').Append(prize.Amount.ToString(CultureInfo.InvariantCulture));
            // The default weight of 1 is left out, matching what TryParsePrize assumes when no '*'
            // is present.
            if (prize.Weight != 1)
            {
                text.Append('*').Append(prize.Weight.ToString(CultureInfo.InvariantCulture));
            }
        }
        return text.ToString();
    }
}

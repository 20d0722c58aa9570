using System;
using System.Numerics;

namespace MellaVel;

/// <summary>A name-free isotropic totalistic CA rule (see SPEC).</summary>
public sealed class LifeRule
{
    /// <summary>512 = 2^9 neighbourhood codes (see SPEC §7.1).</summary>
    public const int TableSize = 512;
    /// <summary>
    /// The states of the history family:
    /// off, on, and five progressively grey dying states.
    /// </summary>
    public const int HistoryStates = 7;
    /// <summary>
    /// The states of the super family.
    /// </summary>
    public const int SuperStates = 26;

    private readonly byte[] _table;
    /// <summary>
    /// Built on first Base access and cached. It shares this rule's table array and drops exactly
    /// as many trailing characters of Canonical as the variant's enum name has.
    /// </summary>
    private LifeRule _base;

    internal LifeRule(string canonical, RuleNeighborhood neighborhood,
                      byte[] table, RuleVariant variant = RuleVariant.None)
    {
        Canonical    = canonical;
        Neighborhood = neighborhood;
        _table       = table;
        Variant      = variant;
    }

    /// <summary>The suffix marking a refinement of the Life-like dynamics,
    /// or <see cref="RuleVariant.None"/> otherwise. Refinements are part of
    /// the rule's identity (<see cref="Canonical"/>) but never of its
    /// dynamics.</summary>
    public RuleVariant Variant { get; }

    /// <summary>The number of cell states: 2, that is, live and dead, for
    /// every rule that is neither of the history nor of the super
    /// family.</summary>
    public int States => Variant switch
    {
        RuleVariant.History => HistoryStates,
        RuleVariant.Super   => SuperStates,
        _                   => 2,
    };

    /// <summary>The rule without its refinement; this rule itself when it
    /// has none.</summary>
    public LifeRule Base => Variant is RuleVariant.None
        ? this
        : _base ??= new LifeRule(Canonical[..^Variant.ToString().Length],
                                 Neighborhood, _table);

    /// <summary>Whether two rules have the same Life-like dynamics, that is,
    /// the same table; the refinement is ignored.</summary>
    public bool SameBase(LifeRule other)
    {
        if (other is null) throw new ArgumentNullException(nameof(other));
        // Compares table contents only, so name and variant never matter. Tables of different
        // length compare unequal.
        return _table.AsSpan().SequenceEqual(other._table);
    }

    /// <summary>
    /// Reduce cell states that are not of this rule's family to the two
    /// Life states by keeping their lowest bit. The in-range mapping is the
    /// identity.
    /// </summary>
    public void ConvertCells(Span<byte> cells)
    {
        // Read once, since States switches on Variant. For a two-state rule, 5 becomes 1 and 4
        // becomes 0. For a history rule, 9 becomes 1.
        int states = States;
        for (int i = 0; i < cells.Length; i++)
            if (cells[i] >= states) cells[i] = (byte)(cells[i] & 1);
    }

    /// <summary>The canonical name, e.g. <c>B3/S23/M</c> or
    /// <c>B3/S23/nbhd:k8/M</c>, followed by the refinement, if any.</summary>
    public string Canonical { get; }

    /// <summary>The neighbourhood this rule's table is indexed by.</summary>
    public RuleNeighborhood Neighborhood { get; }

    /// <summary>The output table.</summary>
    public ReadOnlySpan<byte> Table => _table;

    /// <summary>
    /// Returns the stored array itself, so writes reach this rule and its Base, which share it.
    /// </summary>
    internal byte[] TableArray() => _table;

    /// <summary>B0: dead cells come alive, so the background changes every
    /// generation.</summary>
    public bool HasB0 => _table[0] != 0;

    /// <summary>S8: a live cell with all eight neighbours survives.</summary>
    public bool HasSmax => _table[511] != 0;

    /// <summary>
    /// Whether the all-dead background is alive at a given generation: true
    /// exactly when B0 with S8, or B0 without S8 and an odd generation.
    /// </summary>
    public bool BackgroundAlive(BigInteger generation)
    {
        // Checked before B0, so a negative generation throws for every rule.
        if (generation.Sign < 0)
            throw new ArgumentOutOfRangeException(
                nameof(generation), generation,
                "a generation is never negative");
        if (!HasB0) return false;
        // Without S8 the background flips each generation, so generation 3 is alive and generation
        // 4 is not.
        return HasSmax || !generation.IsEven;
    }

    public override string ToString() => Canonical;
}

using System;
using System.Collections.Generic;

namespace MellaVel;

/// <summary>
/// The seven-state History transition over a Moore counting rule: a cell's next state is
/// the <see cref="History"/> transform of its own state and the counting rule's verdict on
/// the live bits of its neighbourhood.
/// </summary>
/// <remarks>
/// A boundary cell stays a boundary cell, and a boundary cell anywhere in the rule's
/// neighbourhood holds the verdict off. Only History-variant rules without B0 qualify.
/// </remarks>
public sealed class HistoryRule : StateRule
{
    private readonly byte[] _table;
    private readonly int _near;

    private HistoryRule(LifeRule rule)
    {
        Rule = rule;
        // Indexed by the nine-bit window, laid out as neighborBits below.
        _table = rule.TableArray();
        _near = History.NeighborBits(rule.Neighborhood);
    }

    /// <summary>The underlying Moore counting rule this history derives from.</summary>
    public LifeRule Rule { get; }

    public override string Canonical => Rule.Canonical;

    /// <summary>Seven states: off, on, envelope, marked on, marked off, start on, and boundary.</summary>
    public override int States => History.States;

    /// <summary>Validated History over a counting rule; cached.</summary>
    public static HistoryRule For(LifeRule rule)
    {
        if (rule is null) throw new ArgumentNullException(nameof(rule));
        if (rule.Variant != RuleVariant.History)
            throw new ArgumentException($"{rule.Canonical} is not a History rule (spec/history.md)", nameof(rule));
        if (rule.HasB0)
            throw new ArgumentException($"{StateRules.B0Reason(rule.Canonical)} (spec/history.md \"On the unbounded plane\")", nameof(rule));
        lock (Cache)
        {
            // Rules with the same canonical text share one instance, built from the first rule
            // seen.
            if (!Cache.TryGetValue(rule.Canonical, out var hr))
            {
                // Bounded: cleared once it holds 32 rules.
                if (Cache.Count >= 32) Cache.Clear();
                hr = new HistoryRule(rule);
                Cache[rule.Canonical] = hr;
            }
            return hr;
        }
    }

    private static readonly Dictionary<string, HistoryRule> Cache = new();

    /// <summary>Next state at one cell from its nine-cell closure over history states.</summary>
    public override byte NextState(byte nw, byte n, byte ne, byte w, byte c, byte e, byte sw, byte s, byte se)
    {
        if (c == History.Boundary) return History.Boundary;
        // Only bit 0 counts: on, marked on and start on (1, 3, 5) are live; off, envelope, marked
        // off and boundary (0, 2, 4, 6) are not.
        int neighborBits = (nw & 1) << 8 | (n & 1) << 7 | (ne & 1) << 6 | (w & 1) << 5
            | (c & 1) << 4 | (e & 1) << 3 | (sw & 1) << 2 | (s & 1) << 1 | (se & 1);

        // A boundary cell inside the rule's neighbourhood holds the summary off.
        int boundary = ((nw == History.Boundary ? 256 : 0) | (n == History.Boundary ? 128 : 0)
            | (ne == History.Boundary ? 64 : 0) | (w == History.Boundary ? 32 : 0)
            | (e == History.Boundary ? 8 : 0) | (sw == History.Boundary ? 4 : 0)
            | (s == History.Boundary ? 2 : 0) | (se == History.Boundary ? 1 : 0)) & _near;
        // _near ignores boundaries outside the neighbourhood, e.g. corners under von Neumann. The
        // centre is not in the mask, as a boundary centre has already returned.
        int summaryOn = boundary == 0 ? _table[neighborBits] : 0;
        // c is 0–5 here; the index assumes the rule table holds 0 or 1, reaching at most 11.
        return History.Table[2 * c + summaryOn];
    }
}

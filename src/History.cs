using System;

namespace MellaVel;

/// <summary>
/// The seven-state History automaton's state alphabet and transform table.
/// </summary>
/// <remarks>
/// The transform read by <see cref="HistoryRule"/>:
/// <c>Next[2 * state + summary]</c>, summary 0 off / 1 on.
/// </remarks>
public static class History
{
    /// <summary>Seven states: off, on, envelope, marked on, marked off, start on, and boundary.</summary>
    public const int States = 7;

    /// <summary>
    /// HistoryRule reads only bit 0, so odd states count as live neighbours.
    /// </summary>
    public const byte Off = 0;

    public const byte On = 1;

    public const byte Envelope = 2;

    public const byte MarkedOn = 3;

    public const byte MarkedOff = 4;

    /// <summary>
    /// Start on holds only while the summary is on; otherwise it becomes marked off.
    /// </summary>
    public const byte StartOn = 5;

    /// <summary>
    /// Even, so never a live neighbour; it maps to itself under either summary.
    /// </summary>
    public const byte Boundary = 6;

    /// <summary>".ABCDEF" — the state alphabet, one letter per state.</summary>
    public const string Letters = ".ABCDEF";

    /// <summary>Names in state order: off, on, envelope, marked on, marked off, start on, boundary.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> Names { get; } = System.Array.AsReadOnly(new[]
    {
        "off", "on", "envelope", "marked on", "marked off", "start on", "boundary",
    });

    /// <summary>The transform for this state and neighbourhood summary.</summary>
    public static byte NextState(byte state, bool on)
    {
        if (state >= States) throw new ArgumentOutOfRangeException(nameof(state), state, "a History state is 0 to 6");
        // E.g. marked on (3) with summary on reads entry 7, which is 3.
        return Next[2 * state + (on ? 1 : 0)];
    }

    /// <summary>The 14-byte transform: [2 * state + summary].</summary>
    internal static byte[] Table => Next;

    /// <summary>A rule's neighbourhood as bits of the Moore window (nw highest, se lowest), the centre excluded.</summary>
    internal static int NeighborBits(RuleNeighborhood neighborhood) => neighborhood switch
    {
        RuleNeighborhood.VonNeumann => 0b010_101_010,
        RuleNeighborhood.Hexagonal => 0b110_101_011,
        _ => 0b111_101_111,
    };

    // transform(state, summary off / on):
    // off→{off,on}, on→{envelope,on}, envelope→{envelope,on},
    // marked on→{marked off,marked on}, marked off→{marked off,marked on},
    // start on→{marked off,start on}, boundary→{boundary,boundary}.
    private static readonly byte[] Next =
    {
        0, 1,
        2, 1,
        2, 1,
        4, 3,
        4, 3,
        4, 5,
        6, 6,
    };
}

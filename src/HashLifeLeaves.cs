using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace MellaVel;

/// <summary>Base cases and bit surgery for the 8x8 HashLife engine (spec/hashlife.md).</summary>
///
/// <remarks>Leaf bits are row-major, y*8+x.</remarks>
internal static class HashLifeLeaves {
  // Columns 0-3 of every row, and columns 4-7.
  internal const ulong Left4 = 0x0F0F0F0F0F0F0F0F;
  internal const ulong Right4 = 0xF0F0F0F0F0F0F0F0;

  /// <summary>Columns 0-3 of rows 0-3.</summary>
  internal const ulong Square4 = 0x0F0F0F0F;
  /// <summary>
  /// Multiplying a byte by this copies it into all eight rows.
  /// </summary>
  private const ulong RepeatRows = 0x0101010101010101;

  private static readonly Dictionary<string, (ushort[] B1, ushort[] B2)> Tables = [];

  /// <summary>Base-case tables for a rule, one per phase (spec/hashlife.md "Rules with B0").</summary>
  internal static (ushort[] One, ushort[] Two) RuleTables(string canonicalRule) {
    lock (Tables) {
      if (Tables.TryGetValue(canonicalRule, out var cached)) {
        return cached;
      }

      var rule = RuleString.Compile(canonicalRule);
      (ushort[] One, ushort[] Two) tables;
      if (!rule.HasB0) {
        var t = BaseCase(rule.Table);
        tables = (t, t);
      } else {
        PhaseTables(rule.Table, out var zero, out var one);
        var two = BaseCase(one);
        // With Smax both phases step with the phase-1 table.
        tables = rule.HasSmax ? (two, two) : (BaseCase(zero), two);
      }

      // Each entry is up to two 65536-entry tables of 128 KiB; at 16 rules the cache empties and
      // rebuilds on demand.
      if (Tables.Count >= 16) { // bounded by the rules one engine has met; clearing is safe
        Tables.Clear();
      }

      Tables[canonicalRule] = tables;
      return tables;
    }
  }

  /// <summary>The two phase tables of a B0 rule over 9-bit 3x3 windows: phase 0 is the table
  /// XORed with its value at the empty window, phase 1 the reversed table XORed with its value at
  /// the full window.</summary>
  internal static void PhaseTables(ReadOnlySpan<byte> table, out byte[] p0, out byte[] p1) {
    const int size = 1 << 9;
    p0 = new byte[size];
    p1 = new byte[size];
    var bBar = table[0];
    var b = table[size - 1];
    for (var x = 0; x < size; x++) {
      // p0[0] and p1[0] are both 0, so an empty window stays empty in either phase; 511 - x flips
      // every cell of x.
      p0[x] = (byte)(bBar ^ table[x]);
      p1[x] = (byte)(b ^ table[size - 1 - x]);
    }
  }

  /// <summary>16-bit results indexed by a 4x4 window (bit 4y+x): the next state of the window's
  /// centre cell q lands at bit (q&amp;1) + 8(q&gt;&gt;1).</summary>
  internal static ushort[] BaseCase(ReadOnlySpan<byte> rule) {
    var t = new ushort[1 << 16];
    for (var index = 0; index < (1 << 16); index++) {
      var result = 0;
      for (var q = 0; q < 4; q++) {
        // the centre cell q of the window
        var x = 1 + (q & 1);
        var y = 1 + (q >> 1);
        var n = 0;
        for (var dy = -1; dy <= 1; dy++) {
          for (var dx = -1; dx <= 1; dx++) {
            // Neighbour (dx, dy) lands at bit 4 - 3dy - dx: north-west 8, centre 4, south-east 0.
            n |= ((index >> (y + dy) * 4 + (x + dx)) & 1) << (4 - 3 * dy - dx);
          }
        }

        if (rule[n] != 0) {
          // Bits 0, 1, 8 and 9 place the 2x2 result as it sits in a leaf.
          result |= 1 << ((q & 1) + 8 * (q >> 1));
        }
      }

      t[index] = (ushort)result;
    }

    return t;
  }

  /// <summary>The 4x4 window at the low corner of a leaf word, packed four bits per row.</summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private static int Window(ulong b) =>
    (int)((b & 0xF) | ((b >> 4) & 0xF0) | ((b >> 8) & 0xF00) | ((b >> 12) & 0xF000));

  /// <summary>
  /// One generation: the window at (1,1) yields cells (2,2)-(3,3); the four give cells 2-5, the
  /// centre 4x4, in the low corner.
  /// </summary>
  internal static ulong One(ulong b, ushort[] t) =>
    t[Window(b >> 9)] | ((ulong)t[Window(b >> 11)] << 2) |
    ((ulong)t[Window(b >> 25)] << 16) | ((ulong)t[Window(b >> 27)] << 18);

  internal static ulong Two(ulong b, ushort[] t, ushort[] t2) {
    // Nine windows at offsets 0, 2 and 4 give cells 1-6 one generation on, each shifted back to
    // its own place; the border ring stays 0.
    var mid =
      ((ulong)t[Window(b)] << 9) | ((ulong)t[Window(b >> 2)] << 11) | ((ulong)t[Window(b >> 4)] << 13) |
      ((ulong)t[Window(b >> 16)] << 25) | ((ulong)t[Window(b >> 18)] << 27) |
      ((ulong)t[Window(b >> 20)] << 29) | ((ulong)t[Window(b >> 32)] << 41) |
      ((ulong)t[Window(b >> 34)] << 43) | ((ulong)t[Window(b >> 36)] << 45);
    // The second generation, with t2, reads only cells 1-6 of mid.
    return
      t2[Window(mid >> 9)] | ((ulong)t2[Window(mid >> 11)] << 2) |
      ((ulong)t2[Window(mid >> 25)] << 16) | ((ulong)t2[Window(mid >> 27)] << 18);
  }

  // -- node surgery ---------------------------------------------------

  internal static ulong StepCenter(
    ulong na,
    ulong nb,
    ulong nc,
    ulong nd,
    int j,
    ushort[] one,
    ushort[] t,
    ushort[] t2) {
    var north = Beside(na, nb);
    var south = Beside(nc, nd);
    var west = Above(na, nc);
    var east = Above(nb, nd);
    var c = Above(north, south);
    // The nine centres tile cells 2-13 as a 3x3 grid of 4x4 blocks: c00 c10 c20, then c01 c11 c21,
    // then c02 c12 c22.
    var c00 = Center(na);
    var c10 = Center(north);
    var c20 = Center(nb);
    var c01 = Center(west);
    var c11 = Center(c);
    var c21 = Center(east);
    var c02 = Center(nc);
    var c12 = Center(south);
    var c22 = Center(nd);
    var p00 = Compose(c00, c10, c01, c11);
    var p10 = Compose(c10, c20, c11, c21);
    var p01 = Compose(c01, c11, c02, c12);
    var p11 = Compose(c11, c21, c12, c22);
    // The four overlapping squares step to cells 4-11, the centre 8x8: one generation when j is
    // not 1, two when it is.
    return j != 1
      ? Compose(One(p00, one), One(p10, one), One(p01, one), One(p11, one))
      : Compose(Two(p00, t, t2), Two(p10, t, t2), Two(p01, t, t2), Two(p11, t, t2));
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  internal static ulong Center(ulong b) => (b >> 18) & Square4;

  /// <summary>
  /// Each part must be a 4x4 in the low corner, or its bits spill into its neighbours.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  internal static ulong Compose(ulong nw, ulong ne, ulong sw, ulong se) => nw | (ne << 4) | (sw << 32) | (se << 36);

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  internal static ulong Beside(ulong w, ulong e) => ((w >> 4) & Left4) | ((e << 4) & Right4);

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  internal static ulong Above(ulong n, ulong s) => (n >> 32) | (s << 32);

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  internal static ulong Inner(ulong nw, ulong ne, ulong sw, ulong se) =>
    Compose((nw >> 36) & Square4, (ne >> 32) & Square4, (sw >> 4) & Square4, se & Square4);

  /// <summary>Columns c0-c1, rows r0-r1.</summary>
  internal static ulong RectMask(int c0, int c1, int r0, int r1) {
    var cols = (1L << (c1 - c0 + 1)) - 1L << c0;
    var rowCount = r1 - r0 + 1;
    // A full height needs its own case: C# takes a shift count of 64 as 0, so the mask would be
    // empty.
    var rows = (ulong)(rowCount == 8 ? -1L : (1L << (rowCount * 8)) - 1L << (8 * r0));
    // With every column set the product exceeds long, hence unchecked.
    return unchecked((ulong)(cols * (long)RepeatRows)) & rows;
  }

  // -- node transforms ------------------------------------------------

  /// <summary>Mirror each row left/right: nybble swap, then swap within bytes (bits pairwise).</summary>
  internal static ulong MirrorColumns(ulong b) {
    b = ((b >> 4) & Left4) | ((b & Left4) << 4);
    b = ((b >> 2) & 0x3333333333333333) | ((b & 0x3333333333333333) << 2);
    return ((b >> 1) & 0x5555555555555555) | ((b & 0x5555555555555555) << 1);
  }

  /// <summary>Reverse the row order: swap adjacent rows, then row pairs, then halves.</summary>
  internal static ulong MirrorRows(ulong b) {
    b = ((b >> 8) & 0x00FF00FF00FF00FF) | ((b & 0x00FF00FF00FF00FF) << 8);
    b = ((b >> 16) & 0x0000FFFF0000FFFF) | ((b & 0x0000FFFF0000FFFF) << 16);
    return (b >> 32) | (b << 32);
  }

  /// <summary>Transpose bit (r,c) to (c,r) by three delta swaps, over shifts 7, 14 and 28.</summary>
  internal static ulong Transpose(ulong b) {
    var delta = ((b ^ (b >> 7)) & 0x00AA00AA00AA00AA);
    b ^= delta ^ (delta << 7);
    delta = ((b ^ (b >> 14)) & 0x0000CCCC0000CCCC);
    b ^= delta ^ (delta << 14);
    delta = ((b ^ (b >> 28)) & 0x00000000F0F0F0F0);
    return b ^ delta ^ (delta << 28);
  }

  /// <summary>
  /// With row 0 north, cell (0,0) ends at (7,0).
  /// </summary>
  internal static ulong TurnCw(ulong b) => MirrorColumns(Transpose(b));

  internal static ulong TurnCcw(ulong b) => MirrorRows(Transpose(b));

  internal static ulong Crop(ulong nw, ulong ne, ulong sw, ulong se, int ox, int oy) {
    // Shift ox columns in from the east leaves, then oy rows in from the south.
    if (ox == 8) {
      nw = ne;
      sw = se;
    } else if (ox != 0) {
      // For ox 3, nw's columns 3-7 move to 0-4 and ne's columns 0-2 fill 5-7.
      var keep = unchecked(((1UL << (8 - ox)) - 1UL) * RepeatRows);
      nw = ((nw >> ox) & keep) | ((ne << (8 - ox)) & ~keep);
      sw = ((sw >> ox) & keep) | ((se << (8 - ox)) & ~keep);
    }

    // Both cases are needed: a shift of 8 * (8 - oy) or 8 * oy equal to 64 would act as 0.
    if (oy == 0) {
      return nw;
    }

    if (oy == 8) {
      return sw;
    }

    return (nw >> 8 * oy) | (sw << 8 * (8 - oy));
  }

  /// <summary>The outermost live column (edge 0 west, 1 east) or row (edge 2 north, 3 south) of a
  /// leaf with live cells.</summary>
  internal static int Edge(ulong b, int edge) {
    // b must not be 0: the bit searches never end on it.
    var west = edge == 0 || edge == 2;
    if (edge < 2) {
      var columns = (ulong)Columns(b);
      return west ? LowestBit(columns) : HighestBit(columns);
    }

    return (west ? LowestBit(b) : HighestBit(b)) / 8;
  }

  internal static int Columns(ulong b) {
    b |= b >> 32;
    b |= b >> 16;
    b |= b >> 8;
    return (int)(b & 0xFF);
  }

  // -- bit utilities ---------------------------------------------------

  internal static int PopCount(ulong v) {
    v -= (v >> 1) & 0x5555555555555555;
    v = (v & 0x3333333333333333) + ((v >> 2) & 0x3333333333333333);
    v = (v + (v >> 4)) & 0x0F0F0F0F0F0F0F0F;
    // The multiply sums the eight byte counts into the top byte; at most 64, it never overflows.
    return (int)((v * RepeatRows) >> 56);
  }

  internal static int LowestBit(ulong v) {
    var n = 0;
    while ((v & 1) == 0) {
      v >>= 1;
      n++;
    }

    return n;
  }

  internal static int HighestBit(ulong v) {
    var n = 63;
    while (((long)v & (1L << n)) == 0) {
      n--;
    }

    return n;
  }
}

using System;
using System.Collections.Generic;
using System.Numerics;

namespace MellaVel;

/// <summary>Converting a world between the two HashLife engines.</summary>
///
/// <remarks>Both worlds must run a History or Super rule. The conversion walks the source store
/// bottom-up, each distinct node once, and converts the nodes at the base level:
///
/// <code>
///   two to many:    a leaf's bits as a many-state node
///   many to two:    the low bit of each state, as a leaf
///   many to many:   each state through a byte table
/// </code></remarks>
internal static class HashLifeConversion {
  /// <summary>The spec section that the conversion errors cite.</summary>
  private const string Page = "spec/hashlife-multistate.md \"Converting between the engines\"";

  private static void RequireLifeLike(StateRule rule, string whose) {
    if (rule is not HistoryRule && rule is not SuperRule) {
      #pragma warning disable CA1304 // the pinned invariant text is English
      throw new ArgumentException($"{whose}{rule.Canonical} is no History or Super rule: a world converts between Life-like rules only, two states, History and Super ({Page})");
      #pragma warning restore CA1304
    }
  }

  internal static MultiStateHashLife ToMultiState(HashLife universe, StateRule rule, int? maxMemoryMb) {
    var many = StateRules.Check(rule);
    RequireLifeLike(many, "");
    // A many-state world has a background of 0, so a two-state world whose B0 rule has its
    // background alive now has no copy there.
    if (universe.BackgroundAlive) {
      #pragma warning disable CA1304 // the pinned invariant text is English
      throw new ArgumentException($"the universe's background is alive at generation {universe.Generation} (its rule {universe.Rule} has B0): a universe of many states has a background of 0 ({Page})");
      #pragma warning restore CA1304
    }
    var result = new MultiStateHashLife(many, maxMemoryMb ?? universe.MaxMemoryMb);
    var source = universe.Store;
    var target = result.Store;
    // Level 3 is the two-state leaf of 8x8 cells; each becomes a many-state node of the same size,
    // so the root keeps its level.
    var root = Walk(source.Root, source.Level, baseLevel: 3,
      emptyIn: (n, k) => n == source.Empty(k),
      emptyOut: target.Empty,
      convertBase: n => MultiStateMacrocell.BitsNode(target, source.Bits(n)),
      kid: source.Kid, join: target.Join);
    result.Adopt(root, source.Level, universe.Generation);
    return result;
  }

  internal static HashLife ToTwoState(MultiStateHashLife universe, string rule, int? maxMemoryMb) {
    RequireLifeLike(universe.StateRule, "the universe's rule ");
    var result = new HashLife(rule, maxMemoryMb ?? universe.MaxMemoryMb);
    var generation = universe.Generation;
    // The background check in reverse: the cells come from a background of 0, which this rule
    // would not show at this generation.
    if (RuleString.Compile(result.Rule).BackgroundAlive(generation)) {
      #pragma warning disable CA1304 // the pinned invariant text is English
      throw new ArgumentException($"{result.Rule} has B0 and its background is alive at generation {generation}: the world's cells, on a background of 0, can't be its cells ({Page}; spec/hashlife.md \"Rules with B0\")");
      #pragma warning restore CA1304
    }
    var source = universe.Store;
    var target = result.Store;
    // The root is grown to at least level 4 before it converts.
    var root = source.Root;
    var level = source.Level;
    // A root below level 3 would send the walk past the base level without ever reaching its base
    // case.
    for (; level < 4; level++) {
      root = universe.Expand(root, level);
    }
    var converted = Walk(root, level, baseLevel: 3,
      emptyIn: (n, k) => n == source.Empty(k),
      emptyOut: target.Empty,
      convertBase: n => target.Leaf(OddBits(source, n)),
      kid: source.Kid, join: target.Join);
    result.Adopt(converted, level, generation);
    return result;
  }

  internal static MultiStateHashLife ToMultiState(
    MultiStateHashLife universe,
    StateRule rule,
    int? maxMemoryMb) {
    RequireLifeLike(universe.StateRule, "the universe's rule ");
    var target = StateRules.Check(rule);
    RequireLifeLike(target, "");
    var result = new MultiStateHashLife(target, maxMemoryMb ?? universe.MaxMemoryMb);
    // The state map, over every value a byte can hold: a state the target has stays as it is,
    // any other keeps only its low bit.
    var table = new byte[256];
    for (var s = 0; s < 256; s++) {
      // With target.States of 3, state 6 maps to 0 and state 7 to 1.
      table[s] = (byte)(s < target.States ? s : s & 1);
    }
    var source = universe.Store;
    var dest = result.Store;
    var root = Walk(source.Root, source.Level, baseLevel: 1,
      emptyIn: (n, k) => n == source.Empty(k),
      emptyOut: dest.Empty,
      convertBase: n => {
        // A level-1 node packs its 2x2 states one per byte; each byte maps on its own and stays in
        // place.
        var word = source.States(n);
        return dest.Leaf(table[word & 255] | table[word >> 8 & 255] << 8 |
          table[word >> 16 & 255] << 16 | table[word >> 24 & 255] << 24);
      },
      kid: source.Kid, join: dest.Join);
    result.Adopt(root, source.Level, universe.Generation);
    return result;
  }

  /// <summary>Bottom-up: a node at the base level through the conversion, one above it through its
  /// children; an empty node becomes the target's empty node at its level; a node already seen is
  /// reused. The walk keeps its own stack instead of recursing.</summary>
  private static int Walk(
    int root,
    int level,
    int baseLevel,
    Func<int, int, bool> emptyIn,
    Func<int, int> emptyOut,
    Func<int, int> convertBase,
    Func<int, int, int> kid,
    Func<int, int, int, int, int> join) {
    // Maps source node to converted node, so a node shared by several parents converts once.
    var seen = new Dictionary<int, int>();
    var stack = new Stack<(int Node, int Level)>();
    stack.Push((root, level));
    while (stack.Count > 0) {
      // Peek, not Pop: a node stays on the stack until all its children have results, then joins
      // them.
      var (n, k) = stack.Peek();
      // A node pushed by two parents is converted at the first visit and just popped at the
      // second.
      if (seen.ContainsKey(n)) {
        stack.Pop();
      } else if (emptyIn(n, k)) {
        seen[n] = emptyOut(k);
        stack.Pop();
      } else if (k == baseLevel) {
        seen[n] = convertBase(n);
        stack.Pop();
      } else {
        var pending = false;
        for (var q = 0; q < 4; q++) {
          var child = kid(n, q);
          if (!seen.ContainsKey(child)) {
            stack.Push((child, k - 1));
            pending = true;
          }
        }
        if (!pending) {
          seen[n] = join(seen[kid(n, 0)], seen[kid(n, 1)], seen[kid(n, 2)], seen[kid(n, 3)]);
          stack.Pop();
        }
      }
    }
    return seen[root];
  }

  /// <summary>A node's 8x8 cells as a two-state leaf: each of its sixteen grandchildren holds a
  /// 2x2 block of byte states, of which the low bit of each is kept.</summary>
  private static ulong OddBits(MultiStateStore store, int n) {
    var bits = 0UL;
    for (var q = 0; q < 4; q++) {
      var block = store.Kid(n, q);
      var blockLeft = 4 * (q & 1);
      var blockTop = 4 * (q >> 1);
      for (var r = 0; r < 4; r++) {
        var word = store.States(store.Kid(block, r));
        var left = blockLeft + 2 * (r & 1);
        var top = blockTop + 2 * (r >> 1);
        // Bytes 0-3 of a level-1 word are its 2x2 cells in row order, at offsets 0, 1, 8 and 9;
        // for q 3 and r 3 they land at bits 54, 55, 62 and 63.
        bits |= (ulong)(word & 1) << (8 * top + left)
          | (ulong)(word >> 8 & 1) << (8 * top + left + 1)
          | (ulong)(word >> 16 & 1) << (8 * top + left + 8)
          | (ulong)(word >> 24 & 1) << (8 * top + left + 9);
      }
    }

    return bits;
  }
}

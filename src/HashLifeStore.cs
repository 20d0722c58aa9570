using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace MellaVel;

/// <summary>
/// The HashLife node arena: structure sharing (one node per distinct quadrant), memoised
/// stepping and counting, and the mark/sweep collector.
/// </summary>
/// <remarks>
/// <para>
/// A node is an index into a single <c>Nodes</c> array, eight ints wide: the four child
/// indices, the population, the full-advance memo, the stepped memo, and the node's level
/// with the stepped memo's tag and the collector's mark bit. A leaf keeps its 64 cell bits
/// in the first two ints, its two-generation centre in the third, and LeafTag in the
/// fourth; a freed node holds FreeTag there. Nodes are never moved, so indices are stable
/// for a node's life, the store grows in place, and the intern table stores indices with
/// a hash fingerprint.
/// </para>
/// <para>
/// Under a <see cref="Guard"/>, allocation collects instead of growing past
/// <see cref="MaxNodes"/>, aborts when a collection frees too little, and polls
/// <see cref="Cancel"/> every few thousand allocations.
/// </para>
/// </remarks>
internal sealed class HashLifeStore
{
    /// <summary>
    /// Stride is 8, so n &lt;&lt; 3 and n * Stride address the same node; Kid, PopLong and PopBig
    /// use the shift.
    /// </summary>
    internal const int Stride = 8;
    internal const int Nw = 0, Ne = 1, Sw = 2, Se = 3;
    /// <summary>
    /// Pop is -1 until counted and FreeTag when the count lives in _longPop; on a freed node it is
    /// the free-list link. Res and Slow are -1 until memoised.
    /// </summary>
    private const int Pop = 4, Res = 5, Slow = 6, Info = 7;

    /// <summary>
    /// A stepped tag is j + 1, plus OddTag for an odd-phase step. The + 1 keeps a zero tag meaning
    /// "no stepped memo", and j + 1 must stay below 1024 to keep clear of OddTag.
    /// </summary>
    private const int OddTag = 1024;
    internal const int LeafTag = -1;
    private const int FreeTag = -2;
    /// <summary>
    /// Info: level in bits 0–15, stepped tag in bits 16–30, mark in bit 31. A marked node's Info is
    /// negative, which is the whole mark test.
    /// </summary>
    private const int LevelMask = 0xFFFF, TagShift = 16, TagMask = unchecked((int)0x7FFF0000);
    private const int MarkBit = unchecked((int)0x80000000);

    // Node index bits of an intern-table entry; the fingerprint sits above them.
    private const int IdMask = 0x0FFF_FFFF;

    // Allocations between cancellation checks — cheap, not every one.
    private const int CheckEvery = 4096;

    internal const int MaxLevel = 512;
    internal const int BytesPerNode = 40;

    // The largest arena, in nodes.
    internal const int MaxCapacity = 268_435_440;

    // Starting capacity.
    private const int InitialCapacity = 1 << 12;

    /// <summary>
    /// Capacity × Stride ints. At MaxCapacity that is 2,147,483,520, just under int.MaxValue, and
    /// every index stays below 2^28 so IdMask can hold it.
    /// </summary>
    internal int[] Nodes;
    private int _capacity;
    /// <summary>
    /// High-water mark: slots below it are live or on the free list, slots above it were never
    /// written. Sweeps and rehashes scan only this far.
    /// </summary>
    private int _used;

    // Intern table: fingerprinted node indices, -1 empty.
    private int[] _table;
    private int _tableMask;
    /// <summary>
    /// Bumped on every table rebuild, so Leaf and Join can tell when the slot they probed has gone
    /// stale.
    /// </summary>
    private int _tableVersion;

    // Free list threading FreeTag nodes through their Pop slot.
    private int _free = -1;

    /// <summary>
    /// Allocated, unfreed nodes; this count, not the capacity, is compared with MaxNodes.
    /// </summary>
    private int _live;
    /// <summary>
    /// Starts full, so the first cancellation check comes after 4096 allocations.
    /// </summary>
    private int _tick = CheckEvery;
    private int[] _empty = new int[64];
    private int _emptyCount;

    // Work stacks: in-flight results, and the mark walk's.
    private int[] _stack = new int[1 << 10];
    private int _sp;
    private int[] _markStack = new int[1 << 10];

    // Populations past int range.
    private readonly Dictionary<int, long> _longPop = new();

    // Exact counts of nodes above level 31.
    private readonly Dictionary<int, System.Numerics.BigInteger> _bigPop = new();
    private int[] _walk = new int[64];

    // Densities of nodes above level 31, kept until the next collection.
    private readonly Dictionary<int, byte> _bigDensity = new();

    // Extra roots the collector must keep alive — HashLifeSnapshots — held weakly: a
    // snapshot that has been dropped or released is forgotten on the next collection.
    internal readonly List<WeakReference<HashLifeSnapshot>> Snapshots = new();

    // Guard state.
    internal bool Guard;
    internal CancellationToken Cancel;
    internal int MaxNodes;
    /// <summary>
    /// Collections a guard tolerates before aborting; BeginGuard resets the count.
    /// </summary>
    internal int ThrashLimit = int.MaxValue;
    private int _attemptCollections;

    // Observable counters.
    internal int Collections;
    internal int InFlightCollections;
    internal int Aborts;

    // The live rule: even- and odd-step tables, and whether they differ.
    internal ushort[] RuleEven;
    internal ushort[] RuleOdd;
    internal bool Alternates;
    internal int Parity;

    internal HashLifeStore((ushort[] even, ushort[] odd) rule, int maxNodes)
    {
        RuleEven = rule.even;
        RuleOdd = rule.odd;
        // Reference identity, not contents: one array for both phases means a non-alternating
        // rule.
        Alternates = !ReferenceEquals(rule.even, rule.odd);
        MaxNodes = maxNodes;
        _capacity = InitialCapacity;
        Nodes = new int[_capacity * Stride];
        _table = new int[TableSizeFor(_capacity)];
        _tableMask = _table.Length - 1;
        Array.Fill(_table, -1);

        // Levels below the leaf have no node; the empty leaf starts the empty-quadrant cache.
        for (int level = 0; level < 3; level++) _empty[level] = -1;
        _empty[3] = Leaf(0);
        _emptyCount = 4;

        // Level 4, four leaves, is the smallest interior node.
        Root = Empty(4);
        Level = 4;
    }

    /// <summary>The current root node; <see cref="Level"/> is its level.</summary>
    internal int Root;

    internal int Level;

    internal int Live => _live;

    /// <summary>A child quadrant of an interior node.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal int Kid(int n, int quadrant) => Nodes[(n << 3) | quadrant];

    /// <summary>A leaf's 64 packed cell bits.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal ulong Bits(int leaf)
    {
        int b = leaf << 3;
        // The uint casts keep the low half's sign bit from spilling into the high word.
        return ((ulong)(uint)Nodes[b + 1] << 32) | (uint)Nodes[b];
    }

    /// <summary>The all-dead node for square level <paramref name="level"/>, constructing up to it if needed.</summary>
    internal int Empty(int level)
    {
        // Each empty level is four copies of the one below, so each missing level up to the
        // request costs one Join.
        while (_emptyCount <= level)
        {
            if (_emptyCount == _empty.Length) Array.Resize(ref _empty, _empty.Length * 2);
            int child = _empty[_emptyCount - 1];
            _empty[_emptyCount] = Join(child, child, child, child);
            _emptyCount++;
        }
        return _empty[level];
    }

    // --- Hash mixing ---------------------------------------------------------------------

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint Mix(ulong h)
    {
        // A 64→32 xorshift-multiply finisher: the high half of the mixed word.
        h ^= h >> 31;
        h *= 9202493588570546565UL;
        h ^= h >> 27;
        return (uint)(h >> 32);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint HashKids(int nw, int ne, int sw, int se)
        => Mix((uint)nw * 11400714819323198485UL + (uint)ne * 14029467366897019727UL
               + (uint)sw * 1609587929392839161UL + (uint)se * 15485907386658061715UL);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint HashLeaf(int lo, int hi)
        => Mix((uint)lo * 11562461410679940143UL + (uint)hi * 16646288086500911323UL
               + 1UL);

    // Fingerprint: three hash bits placed at bits 28–30, above the node index.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int Fingerprint(uint h) => unchecked((int)h >>> 29 << 28);

    // --- Construction --------------------------------------------------------------------

    /// <summary>Interns the leaf with the given 64 cell bits.</summary>
    internal int Leaf(ulong bits)
    {
        int lo = (int)bits;
        int hi = (int)(bits >> 32);
        uint hash = HashLeaf(lo, hi);
        int[] nodes = Nodes;
        int[] table = _table;
        int mask = _tableMask;
        // The slot comes from the low hash bits and the fingerprint from the top three, so the
        // fingerprint filters on bits the slot does not share.
        int slot = (int)hash & mask;
        int fingerprint = Fingerprint(hash);
        while (true)
        {
            int entry = table[slot];
            // Filled entries are never negative because the fingerprint leaves bit 31 clear, so a
            // negative entry is an empty slot and ends the probe.
            if (entry < 0) break;
            if ((entry & ~IdMask) == fingerprint)
            {
                int nb = (entry & IdMask) * Stride;
                // Testing Se for LeafTag also separates leaves from interior nodes with the same
                // fingerprint.
                if (nodes[nb + Se] == LeafTag && nodes[nb] == lo && nodes[nb + 1] == hi)
                    return entry & IdMask;
            }
            slot = (slot + 1) & mask;
        }

        // Alloc may collect or grow, and either can rebuild the table. Neither adds nodes, so the
        // value is still absent, but its slot must be found again.
        int version = _tableVersion;
        int n = Alloc();
        nodes = Nodes; // Alloc may have grown the arena.
        int b = n * Stride;
        nodes[b] = lo;
        nodes[b + 1] = hi;
        nodes[b + 2] = -1;
        nodes[b + Se] = LeafTag;
        nodes[b + Pop] = -1;
        nodes[b + Res] = -1;
        nodes[b + Slow] = -1;
        // A leaf is level 3: 8 × 8 = 64 cells.
        nodes[b + Info] = 3;
        if (version != _tableVersion) slot = OpenSlot(hash);
        _table[slot] = n | fingerprint;
        return n;
    }

    /// <summary>Interns the interior node with the four given children.</summary>
    internal int Join(int nw, int ne, int sw, int se)
    {
        uint hash = HashKids(nw, ne, sw, se);
        int[] nodes = Nodes;
        int[] table = _table;
        int mask = _tableMask;
        int slot = (int)hash & mask;
        int fingerprint = Fingerprint(hash);
        while (true)
        {
            int entry = table[slot];
            if (entry < 0) break;
            if ((entry & ~IdMask) == fingerprint)
            {
                int eb = (entry & IdMask) * Stride;
                // An interior node's Se is an index ≥ 0, so a leaf's LeafTag or a freed slot's
                // FreeTag never matches.
                if (nodes[eb + Se] == se && nodes[eb] == nw && nodes[eb + 1] == ne && nodes[eb + 2] == sw)
                    return entry & IdMask;
            }

            slot = (slot + 1) & mask;
        }

        int version = _tableVersion;
        int n = Alloc();
        nodes = Nodes; // Alloc may have grown the arena.
        int b = n * Stride;
        nodes[b] = nw;
        nodes[b + 1] = ne;
        nodes[b + 2] = sw;
        nodes[b + 3] = se;
        nodes[b + Pop] = -1;
        nodes[b + Res] = -1;
        nodes[b + Slow] = -1;
        // LevelMask drops nw's tag and mark bits.
        nodes[b + Info] = (nodes[nw * Stride + Info] & LevelMask) + 1;
        if (version != _tableVersion) slot = OpenSlot(hash);
        _table[slot] = n | fingerprint;
        return n;
    }

    /// <summary>
    /// The table is at most half full (see TableSizeFor), so this probe always reaches an empty
    /// slot.
    /// </summary>
    private int OpenSlot(uint h)
    {
        int[] table = _table;
        int mask = _tableMask;
        int slot = (int)h & mask;
        while (table[slot] >= 0) slot = (slot + 1) & mask;
        return slot;
    }

    private int Alloc()
    {
        if (--_tick <= 0)
        {
            _tick = CheckEvery;
            if (Guard && Cancel.IsCancellationRequested) throw new AbortException(canceled: true);
        }

        // Make room only when there is neither a freed nor an unused slot, or when a guard's
        // budget is reached.
        if ((_free < 0 && _used == _capacity) || (Guard && _live >= MaxNodes)) MakeRoom();
        int n;
        // Freed slots are reused first, last freed first.
        if (_free >= 0) { n = _free; _free = Nodes[n * Stride + Pop]; }
        else n = _used++;
        _live++;
        return n;
    }

    /// <summary>
    /// Supplies the next node slot. Under a guard at its budget, collects first, and aborts
    /// when too little was freed or the collections thrash; otherwise grows, capped by the
    /// budget under a guard and by <see cref="MaxCapacity"/> always.
    /// </summary>
    private void MakeRoom()
    {
        // Collect when the budget is reached or when the arena is already as large as the budget
        // allows.
        if (Guard && (_live >= MaxNodes || _capacity >= MaxNodes))
        {
            Collect(inFlight: true);
            InFlightCollections++;
            _attemptCollections++;
            // Abort when survivors fill more than seven eighths of the budget, e.g. over 875,000
            // of 1,000,000.
            if (_live > MaxNodes - (MaxNodes >> 3) || _attemptCollections > ThrashLimit)
            {
                Aborts++;
                throw new AbortException(canceled: false);
            }

            // Reclaimed slots may be none past the live count: Alloc retries here.
            if (_free >= 0 || _used < _capacity) return;
        }

        // At the largest arena the failure is OutOfMemoryException, guarded or not, never
        // AbortException.
        if (_capacity >= MaxCapacity)
            throw new OutOfMemoryException($"the HashLife store is at its largest size ({MaxCapacity} nodes)");

        long grown = (long)_capacity * 2;

        if (Guard)
            grown = Math.Min(grown, Math.Max(MaxNodes, _capacity + 1));

        Grow((int)Math.Min(grown, MaxCapacity));
    }

    private void Grow(int capacity)
    {
        var nodes = new int[capacity * Stride];
        // Only the used prefix holds data; free-list links inside it are copied along.
        Array.Copy(Nodes, nodes, _used * Stride);
        Nodes = nodes;
        _capacity = capacity;
        int size = TableSizeFor(capacity);
        // Doubling always changes the size; growth capped by a guard may not.
        if (size != _table.Length)
        {
            _table = new int[size];
            _tableMask = size - 1;
            Rehash();
        }
    }

    /// <summary>
    /// Smallest power of two at least twice the capacity: 4096 → 8192, 6000 → 16384. The table
    /// stays at most half full.
    /// </summary>
    private static int TableSizeFor(int capacity)
    {
        int size = 1;
        while (size < capacity * 2L) size <<= 1;
        return size;
    }

    private void Rehash()
    {
        int[] nodes = Nodes;
        int[] table = _table;
        int mask = _tableMask;
        Array.Fill(table, -1);
        for (int n = 0; n < _used; n++)
        {
            int b = n * Stride;
            // The Se slot tells free, leaf and interior nodes apart.
            int se = nodes[b + Se];
            if (se == FreeTag) continue;
            uint h = se == LeafTag ? HashLeaf(nodes[b], nodes[b + 1]) : HashKids(nodes[b], nodes[b + 1], nodes[b + 2], se);
            int slot = (int)h & mask;
            while (table[slot] >= 0) slot = (slot + 1) & mask;
            table[slot] = n | Fingerprint(h);
        }
        // A Leaf or Join in progress must probe again.
        _tableVersion++;
    }

    /// <summary>
    /// Switch the store to a new rule in place: only the memoised advances are
    /// rule-dependent, so they are cleared and the arena itself is kept.
    /// </summary>
    internal void UseRule((ushort[] even, ushort[] odd) rule)
    {
        RuleEven = rule.even;
        RuleOdd = rule.odd;
        Alternates = !ReferenceEquals(rule.even, rule.odd);
        // An alternating rule restarts at the even phase.
        Parity = 0;
        int[] nodes = Nodes;
        for (int n = 0; n < _used; n++)
        {
            int b = n * Stride;
            int se = nodes[b + Se];
            if (se == FreeTag) continue;
            if (se == LeafTag)
            {
                // A leaf's two-generation centre depends on the rule; its cell bits and counts do
                // not.
                nodes[b + 2] = -1;
                continue;
            }

            nodes[b + Res] = -1;
            nodes[b + Slow] = -1;
            // The tag goes with the stepped memo.
            nodes[b + Info] &= ~TagMask;
        }
    }

    /// <summary>
    /// Returns its argument so a result can be pushed inline.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal int Push(int n)
    {
        if (_sp == _stack.Length) Array.Resize(ref _stack, _stack.Length * 2);
        _stack[_sp++] = n;
        return n;
    }

    /// <summary>
    /// Depth of the in-flight result stack, whose entries a collection during a step keeps
    /// alive; restoring it drops the transient results pushed since.
    /// </summary>
    internal int StackDepth
    {
        get => _sp;
        set => _sp = value;
    }

    internal void BeginGuard(int thrashLimit)
    {
        Guard = true;
        ThrashLimit = thrashLimit;
        _attemptCollections = 0;
    }

    internal void EndGuard()
    {
        Guard = false;
        _sp = 0; // drop whatever an interrupted step left on the stack
    }

    /// <summary>A leaf's centre two generations on, memoised.</summary>
    private ulong LeafTwo(int leaf)
    {
        int b = leaf * Stride;
        // The centre is stored as an int and must be nonnegative, since -1 marks it unset.
        int frame = Nodes[b + 2];
        if (frame < 0)
        {
            frame = (int)HashLifeLeaves.Two(Bits(leaf), RuleEven, RuleOdd);
            Nodes[b + 2] = frame;
        }
        return (ulong)frame;
    }

    /// <summary>The centre of node <paramref name="n"/> (level <paramref name="k"/>) advanced as far as its level allows, memoised.</summary>
    internal int Full(int n, int k)
    {
        int b = n * Stride;
        int[] nodes = Nodes;
        int result = nodes[b + Res];
        // A memoised result is pushed too, so a collection before the caller uses it cannot free
        // it.
        if (result >= 0) return Push(result);

        // A level-4 node is 16 × 16 cells. Nine leaf-sized windows at half-leaf offsets each go
        // two generations, and their centres compose into four windows that go two more: the 8 × 8
        // centre, four generations on. Only the four corner leaves memoise their step.
        if (k == 4)
        {
            int nwLeaf = nodes[b + Nw];
            int neLeaf = nodes[b + Ne];
            int swLeaf = nodes[b + Sw];
            int seLeaf = nodes[b + Se];
            ulong nwBits = Bits(nwLeaf);
            ulong neBits = Bits(neLeaf);
            ulong swBits = Bits(swLeaf);
            ulong seBits = Bits(seLeaf);
            ulong north = HashLifeLeaves.Beside(nwBits, neBits);
            ulong south = HashLifeLeaves.Beside(swBits, seBits);
            ulong west = HashLifeLeaves.Above(nwBits, swBits);
            ulong east = HashLifeLeaves.Above(neBits, seBits);
            ulong centre = HashLifeLeaves.Above(north, south);
            ushort[] even = RuleEven;
            ushort[] odd = RuleOdd;
            ulong nwTwo = LeafTwo(nwLeaf);
            ulong northTwo = HashLifeLeaves.Two(north, even, odd);
            ulong neTwo = LeafTwo(neLeaf);
            ulong westTwo = HashLifeLeaves.Two(west, even, odd);
            ulong centreTwo = HashLifeLeaves.Two(centre, even, odd);
            ulong eastTwo = HashLifeLeaves.Two(east, even, odd);
            ulong swTwo = LeafTwo(swLeaf);
            ulong southTwo = HashLifeLeaves.Two(south, even, odd);
            ulong seTwo = LeafTwo(seLeaf);
            result = Leaf(HashLifeLeaves.Compose(
                HashLifeLeaves.Two(HashLifeLeaves.Compose(nwTwo, northTwo, westTwo, centreTwo), even, odd),
                HashLifeLeaves.Two(HashLifeLeaves.Compose(northTwo, neTwo, centreTwo, eastTwo), even, odd),
                HashLifeLeaves.Two(HashLifeLeaves.Compose(westTwo, centreTwo, swTwo, southTwo), even, odd),
                HashLifeLeaves.Two(HashLifeLeaves.Compose(centreTwo, eastTwo, southTwo, seTwo), even, odd)));
            Nodes[b + Res] = result;
            return Push(result);
        }

        // Every intermediate is pushed so an in-flight collection keeps it; the stack is cut back
        // once the result is built.
        int sp = _sp;
        int nw = nodes[b + Nw];
        int ne = nodes[b + Ne];
        int sw = nodes[b + Sw];
        int se = nodes[b + Se];
        int nwb = nw * Stride;
        int neb = ne * Stride;
        int swb = sw * Stride;
        int seb = se * Stride;
        // All grandchildren are read before any Alloc can replace the arena, so nodes is still
        // current; later writes go through Nodes.
        int nwNe = nodes[nwb + Ne];
        int nwSw = nodes[nwb + Sw];
        int nwSe = nodes[nwb + Se];
        int neNw = nodes[neb + Nw];
        int neSw = nodes[neb + Sw];
        int neSe = nodes[neb + Se];
        int swNw = nodes[swb + Nw];
        int swNe = nodes[swb + Ne];
        int swSe = nodes[swb + Se];
        int seNw = nodes[seb + Nw];
        int seNe = nodes[seb + Ne];
        int seSw = nodes[seb + Sw];
        // Nine overlapping level-(k−1) nodes advance 2^(k−3) generations, then four combinations
        // advance 2^(k−3) more: 2^(k−2) in all, e.g. 8 at level 5.
        int cl = k - 1;
        int nwFull = Full(nw, cl);
        int northFull = Full(Push(Join(nwNe, neNw, nwSe, neSw)), cl);
        int neFull = Full(ne, cl);
        int westFull = Full(Push(Join(nwSw, nwSe, swNw, swNe)), cl);
        int centreFull = Full(Push(Join(nwSe, neSw, swNe, seNw)), cl);
        int eastFull = Full(Push(Join(neSw, neSe, seNw, seNe)), cl);
        int swFull = Full(sw, cl);
        int southFull = Full(Push(Join(swNe, seNw, swSe, seSw)), cl);
        int seFull = Full(se, cl);
        result = Join(
            Full(Push(Join(nwFull, northFull, westFull, centreFull)), cl),
            Full(Push(Join(northFull, neFull, centreFull, eastFull)), cl),
            Full(Push(Join(westFull, centreFull, swFull, southFull)), cl),
            Full(Push(Join(centreFull, eastFull, southFull, seFull)), cl));
        // Nodes, not nodes: recursion may have replaced the arena.
        Nodes[b + Res] = result;
        _sp = sp;
        return Push(result);
    }

    /// <summary>
    /// The centre of node <paramref name="n"/> (level <paramref name="k"/>) advanced by step
    /// width <paramref name="j"/>, memoised under the step width and the phase.
    /// </summary>
    internal int Stepped(int n, int k, int j)
    {
        int b = n * Stride;
        int[] nodes = Nodes;
        // Phase enters the key only for a single-generation step (j = 0); wider steps share one
        // memo whatever Parity is.
        bool odd = j == 0 && Parity != 0;
        int tag = ((j + 1) | (odd ? OddTag : 0)) << TagShift;
        // A node holds one stepped memo; another j or phase overwrites it.
        if ((nodes[b + Info] & TagMask) == tag)
        {
            int memo = nodes[b + Slow];
            if (memo >= 0) return Push(memo);
        }

        ushort[] rule = odd ? RuleOdd : RuleEven;
        int result;
        if (k == 4)
        {
            result = Leaf(HashLifeLeaves.StepCenter(Bits(nodes[b + Nw]), Bits(nodes[b + Ne]), Bits(nodes[b + Sw]), Bits(nodes[b + Se]), j, rule, RuleEven, RuleOdd));
        }
        else if (k == 5 && j <= 1)
        {
            // At level 5 the sixteen leaves are read as bits and the nine centred windows built
            // with Inner, so no intermediate level-4 node is interned.
            int sp = _sp;
            int nw = nodes[b + Nw];
            int ne = nodes[b + Ne];
            int sw = nodes[b + Sw];
            int se = nodes[b + Se];
            ulong nwNw = Bits(Kid(nw, Nw));
            ulong nwNe = Bits(Kid(nw, Ne));
            ulong nwSw = Bits(Kid(nw, Sw));
            ulong nwSe = Bits(Kid(nw, Se));
            ulong neNw = Bits(Kid(ne, Nw));
            ulong neNe = Bits(Kid(ne, Ne));
            ulong neSw = Bits(Kid(ne, Sw));
            ulong neSe = Bits(Kid(ne, Se));
            ulong swNw = Bits(Kid(sw, Nw));
            ulong swNe = Bits(Kid(sw, Ne));
            ulong swSw = Bits(Kid(sw, Sw));
            ulong swSe = Bits(Kid(sw, Se));
            ulong seNw = Bits(Kid(se, Nw));
            ulong seNe = Bits(Kid(se, Ne));
            ulong seSw = Bits(Kid(se, Sw));
            ulong seSe = Bits(Kid(se, Se));
            ulong nwCentre = HashLifeLeaves.Inner(nwNw, nwNe, nwSw, nwSe);
            ulong north = HashLifeLeaves.Inner(nwNe, neNw, nwSe, neSw);
            ulong neCentre = HashLifeLeaves.Inner(neNw, neNe, neSw, neSe);
            ulong west = HashLifeLeaves.Inner(nwSw, nwSe, swNw, swNe);
            ulong centre = HashLifeLeaves.Inner(nwSe, neSw, swNe, seNw);
            ulong east = HashLifeLeaves.Inner(neSw, neSe, seNw, seNe);
            ulong swCentre = HashLifeLeaves.Inner(swNw, swNe, swSw, swSe);
            ulong south = HashLifeLeaves.Inner(swNe, seNw, swSe, seSw);
            ulong seCentre = HashLifeLeaves.Inner(seNw, seNe, seSw, seSe);
            ushort[] even = RuleEven;
            ushort[] oddRule = RuleOdd;
            int nwStep = Push(Leaf(HashLifeLeaves.StepCenter(nwCentre, north, west, centre, j, rule, even, oddRule)));
            int neStep = Push(Leaf(HashLifeLeaves.StepCenter(north, neCentre, centre, east, j, rule, even, oddRule)));
            int swStep = Push(Leaf(HashLifeLeaves.StepCenter(west, centre, swCentre, south, j, rule, even, oddRule)));
            int seStep = Push(Leaf(HashLifeLeaves.StepCenter(centre, east, south, seCentre, j, rule, even, oddRule)));
            result = Join(nwStep, neStep, swStep, seStep);
            _sp = sp;
        }
        else
        {
            int sp = _sp;
            int nw = nodes[b + Nw];
            int ne = nodes[b + Ne];
            int sw = nodes[b + Sw];
            int se = nodes[b + Se];
            int nwb = nw * Stride;
            int neb = ne * Stride;
            int swb = sw * Stride;
            int seb = se * Stride;
            int nwNw = nodes[nwb + Nw];
            int nwNe = nodes[nwb + Ne];
            int nwSw = nodes[nwb + Sw];
            int nwSe = nodes[nwb + Se];
            int neNw = nodes[neb + Nw];
            int neNe = nodes[neb + Ne];
            int neSw = nodes[neb + Sw];
            int neSe = nodes[neb + Se];
            int swNw = nodes[swb + Nw];
            int swNe = nodes[swb + Ne];
            int swSw = nodes[swb + Sw];
            int swSe = nodes[swb + Se];
            int seNw = nodes[seb + Nw];
            int seNe = nodes[seb + Ne];
            int seSw = nodes[seb + Sw];
            int seSe = nodes[seb + Se];
            // Unlike Full, the nine centred nodes are not advanced, so the only advance is the
            // second stage's 2^j generations.
            int cl = k - 1;
            int nwCentre = Push(CenterOf(nwNw, nwNe, nwSw, nwSe, cl));
            int north = Push(CenterOf(nwNe, neNw, nwSe, neSw, cl));
            int neCentre = Push(CenterOf(neNw, neNe, neSw, neSe, cl));
            int west = Push(CenterOf(nwSw, nwSe, swNw, swNe, cl));
            int centre = Push(CenterOf(nwSe, neSw, swNe, seNw, cl));
            int east = Push(CenterOf(neSw, neSe, seNw, seNe, cl));
            int swCentre = Push(CenterOf(swNw, swNe, swSw, swSe, cl));
            int south = Push(CenterOf(swNe, seNw, swSe, seSw, cl));
            int seCentre = Push(CenterOf(seNw, seNe, seSw, seSe, cl));
            int nwQuad = Push(Join(nwCentre, north, west, centre));
            int neQuad = Push(Join(north, neCentre, centre, east));
            int swQuad = Push(Join(west, centre, swCentre, south));
            int seQuad = Push(Join(centre, east, south, seCentre));
            // Full at level cl advances 2^(cl−2) generations, which here is exactly 2^j.
            if (cl == j + 2)
                result = Join(Full(nwQuad, cl), Full(neQuad, cl), Full(swQuad, cl), Full(seQuad, cl));
            else
                result = Join(Stepped(nwQuad, cl, j), Stepped(neQuad, cl, j), Stepped(swQuad, cl, j), Stepped(seQuad, cl, j));
            _sp = sp;
        }

        nodes = Nodes;
        nodes[b + Slow] = result;
        // The tag records which j and phase Slow belongs to.
        nodes[b + Info] = (nodes[b + Info] & ~TagMask) | tag;
        return Push(result);
    }

    // The node centred on four same-level nodes arranged as a square, at level k − 1.
    private int CenterOf(int nw, int ne, int sw, int se, int k)
    {
        // With level-4 inputs the grandchildren are leaves, so the centre is built from bits.
        if (k == 4) return Leaf(HashLifeLeaves.Inner(Bits(nw), Bits(ne), Bits(sw), Bits(se)));
        int[] nodes = Nodes;
        return Join(nodes[nw * Stride + Se], nodes[ne * Stride + Sw], nodes[sw * Stride + Ne], nodes[se * Stride + Nw]);
    }

    /// <summary>Exact live-cell count of a node at level <paramref name="k"/>, memoised; counts past int range are kept aside.</summary>
    internal long PopLong(int n, int k)
    {
        int[] nodes = Nodes;
        int b = n << 3;
        // Leaves are counted directly, never memoised.
        if (k == 3) return HashLifeLeaves.PopCount(((ulong)(uint)nodes[b + 1] << 32) | (uint)nodes[b]);
        int pop = nodes[b + Pop];
        if (pop >= 0) return pop;
        // If the side table was cleared, the count is recomputed.
        if (pop == FreeTag && _longPop.TryGetValue(n, out var memo)) return memo;
        int cl = k - 1;
        // Through level 31 the sum fits: 2^62 cells is below long.MaxValue, while level 32 would
        // not fit, hence PopBig's cutoff.
        long sum = PopLong(nodes[b + Nw], cl) + PopLong(nodes[b + Ne], cl) + PopLong(nodes[b + Sw], cl) + PopLong(nodes[b + Se], cl);
        if (sum <= int.MaxValue) nodes[b + Pop] = (int)sum;
        else { nodes[b + Pop] = FreeTag; _longPop[n] = sum; }
        return sum;
    }

    /// <summary>
    /// Exact live-cell count of a node as BigInteger. Memoised until the next collection;
    /// cold path, so allocation is fine here.
    /// </summary>
    internal System.Numerics.BigInteger PopBig(int n, int k)
    {
        if (k <= 31) return PopLong(n, k);

        // Empty deep nodes are answered without a walk.
        if (n == Empty(k)) return 0;
        if (_bigPop.TryGetValue(n, out var memo)) return memo;
        int sp = 0;
        Push(ref _walk, ref sp, n, k);
        while (sp > 0)
        {
            int node = _walk[sp - 2];
            int level = _walk[sp - 1];
            // A child shared by several quadrants can be pushed more than once; repeats are
            // skipped here.
            if (_bigPop.ContainsKey(node)) { sp -= 2; continue; }

            int b = node << 3;
            int cl = level - 1;
            bool ready = true;
            if (cl > 31)
            {
                // Children still to count go on the walk first; empty ones add nothing.
                int empty = Empty(cl);
                for (int q = 0; q < 4; q++)
                {
                    int child = Nodes[b + q];
                    if (child == empty || _bigPop.ContainsKey(child)) continue;
                    Push(ref _walk, ref sp, child, cl);
                    ready = false;
                }
            }

            // The node stays on the walk and is summed once its children are counted.
            if (!ready) continue;
            System.Numerics.BigInteger sum = 0;
            for (int q = 0; q < 4; q++)
            {
                int child = Nodes[b + q];
                // Empty children are never memoised in _bigPop, so their lookup misses and they
                // add nothing.
                if (cl <= 31) sum += PopLong(child, cl);
                else if (_bigPop.TryGetValue(child, out var pop)) sum += pop;
            }
            _bigPop[node] = sum;
            sp -= 2;
        }
        return _bigPop[n];
    }

    private static void Push(ref int[] stack, ref int sp, int node, int level)
    {
        if (sp + 2 > stack.Length) Array.Resize(ref stack, stack.Length * 2);
        stack[sp++] = node;
        stack[sp++] = level;
    }

    /// <summary>
    /// Live-cell density of a square node, rounded up: the count over the node's side²,
    /// scaled to 0–255. Deep nodes' densities are memoised until the next collection.
    /// </summary>
    internal byte Density(int n, int s)
    {
        // Side 2^s, so 2^(2s) cells.
        if (s <= 31) return DensityOf(PopLong(n, s), s);
        if (_bigDensity.TryGetValue(n, out byte memo)) return memo;
        var cells = System.Numerics.BigInteger.One << (2 * s);
        byte density = (byte)((255 * PopBig(n, s) + cells - 1) / cells);
        // Keyed by node index; Collect clears it because freed indices are reused.
        _bigDensity[n] = density;
        return density;
    }

    /// <summary>The density scale at one node — the closed form under <see cref="Density"/>.</summary>
    internal static byte DensityOf(long pop, int s)
    {
        int shift = 2 * s;
        // For s ≤ 27, 255·pop ≤ 255·2^54 fits a long. Example: s = 3, pop = 1 gives (255 + 63) >>
        // 6 = 4. Only pop 0 gives density 0.
        if (s <= 27) return (byte)((255 * pop + (1L << shift) - 1) >> shift);
        // Above 27 the product would overflow, so the low drop bits are scaled separately: drop =
        // 2s − 8, e.g. 48 at s = 28.
        int drop = shift - 8;
        long hi = pop >> drop, lo = (long)(255 * (ulong)(pop & ((1L << drop) - 1)));
        long scaled = 255 * hi + (lo >> drop);

        // A remainder below the dropped bits still rounds up.
        bool round = (lo & ((1L << drop) - 1)) != 0;
        // Adding 255 before >> 8 rounds up again; the two round-ups together equal one round-up of
        // 255·pop / 2^(2s).
        return (byte)((scaled + (round ? 1 : 0) + 255) >> 8);
    }

    /// <summary>
    /// Mark/sweep: keeps everything reachable from the root, the empty quadrants, live
    /// snapshots and — in flight — the result stack; frees the rest, rebuilds the intern
    /// table from the survivors, and drops memos that pointed at freed nodes.
    /// </summary>
    internal void Collect(bool inFlight)
    {
        MarkFrom(Root);
        // Levels 0–2 hold -1 rather than nodes, so marking starts at 3.
        for (int level = 3; level < _emptyCount; level++) MarkFrom(_empty[level]);
        // Walks backwards so RemoveAt skips nothing.
        for (int i = Snapshots.Count - 1; i >= 0; i--)
        {
            if (Snapshots[i].TryGetTarget(out var snapshot) && !snapshot.Released) MarkFrom(snapshot.RootNode);
            else Snapshots.RemoveAt(i);
        }
        if (inFlight)
        {
            for (int i = 0; i < _sp; i++) MarkFrom(_stack[i]);
        }

        int[] nodes = Nodes;
        for (int n = 0; n < _used; n++)
        {
            int b = n * Stride;
            // Already-free slots were never marked; freeing them again would link them twice and
            // lower _live twice.
            if (nodes[b + Se] == FreeTag) continue;
            int info = nodes[b + Info];
            if (info < 0)
            {
                nodes[b + Info] = info & ~MarkBit;
            }
            else
            {
                nodes[b + Se] = FreeTag;
                nodes[b + Pop] = _free;
                _free = n;
                _live--;
            }
        }

        int[] table = _table;
        int mask = _tableMask;
        Array.Fill(table, -1);
        for (int n = 0; n < _used; n++)
        {
            int b = n * Stride;
            int se = nodes[b + Se];
            if (se == FreeTag) continue;
            uint h;
            if (se == LeafTag)
            {
                h = HashLeaf(nodes[b], nodes[b + 1]);
            }
            else
            {
                // Marking does not follow memo slots, so a memoised result survives only if
                // reachable otherwise; memos naming freed nodes are dropped here.
                int memo = nodes[b + Res];
                if (memo >= 0 && nodes[memo * Stride + Se] == FreeTag) nodes[b + Res] = -1;
                memo = nodes[b + Slow];
                if (memo >= 0 && nodes[memo * Stride + Se] == FreeTag)
                {
                    nodes[b + Slow] = -1;
                    nodes[b + Info] &= ~TagMask;
                }
                // _longPop is cleared below, so large counts are recomputed.
                if (nodes[b + Pop] == FreeTag) nodes[b + Pop] = -1;
                h = HashKids(nodes[b], nodes[b + 1], nodes[b + 2], se);
            }
            int slot = (int)h & mask;
            while (table[slot] >= 0) slot = (slot + 1) & mask;
            table[slot] = n | Fingerprint(h);
        }
        _tableVersion++;
        // These side tables are keyed by node indices that freed slots will reuse.
        _longPop.Clear();
        _bigPop.Clear();
        _bigDensity.Clear();
        Collections++;
    }

    private void MarkFrom(int start)
    {
        int[] nodes = Nodes;
        int sp = 0;
        _markStack[sp++] = start;
        while (sp > 0)
        {
            int b = _markStack[--sp] * Stride;
            int info = nodes[b + Info];
            // Already marked: shared subtrees are walked once.
            if (info < 0) continue;
            nodes[b + Info] = info | MarkBit;
            // A leaf's first slots are cell bits and its memo, not children.
            if (nodes[b + Se] < 0) continue;
            // Makes room for up to four pushes.
            if (sp + 4 > _markStack.Length) Array.Resize(ref _markStack, _markStack.Length * 2);
            for (int q = 0; q < 4; q++)
            {
                int child = nodes[b + q];
                if (nodes[child * Stride + Info] >= 0) _markStack[sp++] = child;
            }
        }
    }

    /// <summary>Thrown when a guarded computation is canceled or runs out of its node budget.</summary>
    internal sealed class AbortException : Exception
    {
        internal AbortException(bool canceled)
            : base(canceled ? "canceled" : "memory budget exhausted")
        {
            Canceled = canceled;
        }

        internal bool Canceled { get; }
    }
}

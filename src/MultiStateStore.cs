/*
 * Keeps a hash-consed quadtree of byte-valued cells in one flat int array and advances it in
 * HashLife fashion. Leaf and Join intern nodes through an open-addressed table of
 * id-plus-fingerprint entries, taking ids from a free list or from unused capacity. When the
 * guarded budget or the capacity runs out, Alloc either collects garbage, marking from the root,
 * the empty nodes, live snapshots and the work stack, or grows the arrays. Full and Stepped
 * compute future centres recursively, memoise them in each node and push every intermediate onto
 * the work stack so that an in-flight collection keeps it. Population, odd-state counts, densities
 * and the lowest-ranked shown state are derived on demand and cached, either in the node or in
 * dictionaries that each collection clears.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading;

namespace MellaVel;

/// <summary>
/// An interning quadtree store whose leaves hold a 2x2 block of byte-sized cell states.
/// Every node takes <see cref="Stride"/> ints: four child references, the population, the
/// two cached step results and a metadata word with the level, the step tag and the shown
/// state. Unreachable nodes are reclaimed by <see cref="Collect"/>.
/// </summary>
internal sealed class MultiStateStore
{
    /// <summary>Four references, the population, the two cached results and the metadata.</summary>
    internal const int Stride = 8;

    /// <summary>The child reference slots; a leaf keeps its packed 2x2 state block in slot 0.</summary>
    internal const int Nw = 0, Ne = 1, Sw = 2, Se = 3;

    /// <summary>
    /// Pop caches the population: -1 means unknown, -2 means the value sits in the long dictionary,
    /// and on a freed node it holds the next free id. Res is the Full memo, Slow is the Stepped
    /// memo whose step is tagged in Info, and Info is the metadata word.
    /// </summary>
    private const int Pop = 4, Res = 5, Slow = 6, Info = 7;

    /// <summary>
    /// Se value that marks a leaf; real child ids are never negative, so no internal node can match
    /// it.
    /// </summary>
    internal const int LeafTag = -1;
    /// <summary>
    /// Se value of a freed node; sweeps and rehashes skip such slots.
    /// </summary>
    private const int FreeTag = -2;
    /// <summary>
    /// The level sits in bits 0-9.
    /// </summary>
    private const int LevelMask = (1 << 10) - 1;
    /// <summary>
    /// The step tag in bits 10-18 holds j+1 for the cached Stepped result, and 0 means nothing is
    /// cached.
    /// </summary>
    private const int TagShift = 10, TagMask = ((1 << 9) - 1) << TagShift;
    /// <summary>
    /// Bits 19-27 hold the shown state plus one, with 0 meaning not cached; state 255 is stored as
    /// 256, which still fits in nine bits.
    /// </summary>
    private const int ShownShift = 19, ShownMask = ((1 << 9) - 1) << ShownShift;
    /// <summary>
    /// Bit 31, so a marked node's Info reads as negative, which is the test MarkFrom and the sweep
    /// use.
    /// </summary>
    private const int MarkBit = unchecked((int)0x80000000);   // only while a collection runs

    /// <summary>Bits below this are the node id in a table entry; the rest are the fingerprint.</summary>
    private const int IdMask = 0x0FFFFFFF;
    /// <summary>
    /// Fingerprint only fills bits 28-30, so bit 31 of a table entry is always clear, entries stay
    /// non-negative, and -1 can mark an empty slot.
    /// </summary>
    private const int FingerprintMask = ~IdMask;
    /// <summary>
    /// Cancellation is polled once per 4096 allocations rather than on every one.
    /// </summary>
    private const int CheckEvery = 4096;

    /// <summary>Bytes per node: eight ints of node data and about two hash table slots.</summary>
    internal const int BytesPerNode = 40;

    internal const int MaxCapacity = 0x0FFFFFF0;   // every node id fits the id field
    /// <summary>
    /// 4096 nodes to start, with an 8192-slot table.
    /// </summary>
    private const int InitialCapacity = 1 << 12;

    /// <summary>
    /// Head of the free list, or -1 when it is empty.
    /// </summary>
    private int _free = -1;
    /// <summary>
    /// Counts down allocations to the next cancellation check.
    /// </summary>
    private int _tick = CheckEvery;

    /// <summary>
    /// Node n occupies Nodes[n*8] through Nodes[n*8+7]. Grow replaces the array, so a local copy
    /// held across any call that can allocate is stale.
    /// </summary>
    internal int[] Nodes;

    /// <summary>
    /// Linear-probing table of id|fingerprint entries, -1 for empty, sized to a power of two at
    /// least twice the capacity.
    /// </summary>
    private int[] _table;
    private int _tableMask;
    /// <summary>
    /// Bumped whenever the table is rebuilt, so Leaf and Join can tell that a slot found before
    /// Alloc is no longer valid.
    /// </summary>
    private int _tableVersion;

    private int _capacity;
    /// <summary>
    /// Ids below _used have been handed out at least once; _live counts those not currently free.
    /// </summary>
    private int _used;
    private int _live;
    /// <summary>
    /// _empty[k] is the all-dead node of level k; entry 0 is a -1 placeholder, and only the first
    /// _emptyCount entries are built.
    /// </summary>
    private int[] _empty = new int[64];
    private int _emptyCount;
    /// <summary>
    /// The work stack; every node on it below _sp survives an in-flight collection.
    /// </summary>
    private int[] _stack = new int[1024];
    private int _sp;
    /// <summary>
    /// Explicit stack for MarkFrom, which grows it as needed.
    /// </summary>
    private int[] _markStack = new int[1024];

    /// <summary>Populations that no longer fit a node's own population field.</summary>
    private readonly Dictionary<int, long> _longPop = new();

    /// <summary>
    /// Exact populations for levels above 31, keyed by node id; cleared on each collection because
    /// ids are reused.
    /// </summary>
    private readonly Dictionary<int, BigInteger> _bigPop = new();

    /// <summary>Densities of nodes too large for a long population.</summary>
    private readonly Dictionary<int, byte> _bigDensity = new();

    /// <summary>
    /// Odd-state counts for levels 4 to 31; smaller levels are recomputed instead.
    /// </summary>
    private readonly Dictionary<int, long> _oddPop = new();

    /// <summary>
    /// Odd-state counts for levels above 31.
    /// </summary>
    private readonly Dictionary<int, BigInteger> _bigOddPop = new();

    /// <summary>
    /// Stack of (node, level) pairs shared by the iterative walks in PopBig, OddBig and Shown.
    /// </summary>
    private int[] _walk = new int[64];

    /// <summary>Rank of each state value; the lower rank wins when a block is shown, and state 0 ranks last.</summary>
    internal readonly int[] Ranks = new int[256];

    /// <summary>
    /// Source of NextState for the base case of Full; switch it only through UseRule so stale memos
    /// are dropped.
    /// </summary>
    internal StateRule Rule;

    /// <summary>
    /// The node budget that applies while Guard is on; it bounds both collection and growth in
    /// MakeRoom.
    /// </summary>
    internal int MaxNodes;
    internal int Root;
    internal int Level;
    /// <summary>
    /// While Guard is set, Alloc polls Cancel and MakeRoom collects in flight or aborts rather than
    /// growing past MaxNodes.
    /// </summary>
    internal bool Guard;
    /// <summary>
    /// The number of in-flight collections allowed within one guarded run before MakeRoom aborts.
    /// </summary>
    internal int ThrashLimit = int.MaxValue;
    private int _attemptCollections;
    internal CancellationToken Cancel;

    internal int Collections;
    internal int InFlightCollections;
    internal int Aborts;

    /// <summary>Weak references to snapshots whose roots the collector marks from.</summary>
    internal readonly List<WeakReference<HashLifeSnapshot>> Snapshots = new();

    /// <summary>
    /// The order of steps matters: _empty is seeded with the zero leaf before Empty(minLevel)
    /// builds the upper levels from it, and SetOrder([]) then gives states 1-255 ranks 0-254 and
    /// state 0 rank 256.
    /// </summary>
    internal MultiStateStore(StateRule rule, int maxNodes, int minLevel)
    {
        Rule = rule;
        MaxNodes = maxNodes;
        _capacity = InitialCapacity;
        Nodes = new int[_capacity * Stride];
        _table = new int[TableSizeFor(_capacity)];
        _tableMask = _table.Length - 1;
        Array.Fill(_table, -1);
        _empty[0] = -1;
        _empty[1] = Leaf(0);
        _emptyCount = 2;
        Root = Empty(minLevel);
        Level = minLevel;
        SetOrder([]);
    }

    internal int Live => _live;

    /// <summary>
    /// The child id in a quadrant, or for a leaf's Nw slot the packed states.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    internal int Kid(int n, int quadrant) => Nodes[n * Stride + quadrant];

    /// <summary>The packed 2x2 state block of a leaf, one byte per quadrant.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    internal int States(int leaf) => Nodes[leaf * Stride];

    /// <summary>
    /// The level-<paramref name="k"/> node of all-dead states, built on first use.
    /// </summary>
    internal int Empty(int k)
    {
        // Each missing level is joined from four copies of the one below. For example, with two
        // entries built, Empty(3) makes level 2 from four zero leaves and then level 3 from four
        // level-2 nodes. Interning makes repeated calls return the same id.
        while (_emptyCount <= k)
        {
            if (_emptyCount == _empty.Length)
            {
                Array.Resize(ref _empty, _empty.Length * 2);
            }

            int child = _empty[_emptyCount - 1];
            _empty[_emptyCount] = Join(child, child, child, child);
            _emptyCount++;
        }

        return _empty[k];
    }

    /// <summary>
    /// Folds the 64-bit weighted sum and keeps its upper 32 bits; the low bits pick the table slot
    /// and the top three give the fingerprint.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static uint Mix(ulong h)
    {
        h ^= h >> 31;
        h *= 0x7FB5D329728EA185UL;
        h ^= h >> 27;
        return (uint)(h >> 32);
    }

    /// <summary>
    /// Each quadrant gets its own odd multiplier, so the same children in a different arrangement
    /// hash differently.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static uint HashKids(int nw, int ne, int sw, int se) =>
        Mix((uint)nw * 0x9E3779B97F4A7C15UL + (uint)ne * 0xC2B2AE3D27D4EB4FUL
            + (uint)sw * 0x165667B19E3779F1UL + (uint)se * 0xD6E8FEB86659FD93UL);

    /// <summary>
    /// Leaves are hashed from their packed states alone; lookups still tell leaves from internal
    /// nodes by the LeafTag test.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static uint HashLeaf(int states) => Mix((uint)states * 0xA0761D6478BD642FUL + 1UL);

    /// <summary>
    /// Puts the top three hash bits into bits 28-30; for example h = 0xE0000000 gives 7 &lt;&lt; 28
    /// = 0x70000000.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static int Fingerprint(uint h) => (int)(h >>> 29) << 28;

    /// <summary>Looks up or creates the canonical leaf for a 2x2 block of byte states.</summary>
    internal int Leaf(int states)
    {
        // Probes linearly from the slot chosen by the low hash bits until it finds an empty slot.
        // The fingerprint is a cheap filter before the full compare of the tag and the states.
        uint h = HashLeaf(states);
        int[] nodes = Nodes;
        int[] table = _table;
        int mask = _tableMask;
        int slot = (int)h & mask;
        int fingerprint = Fingerprint(h);
        while (true)
        {
            int id = table[slot];
            if (id < 0)
            {
                break;
            }
            if ((id & FingerprintMask) == fingerprint)
            {
                int o = (id & IdMask) * Stride;
                if (nodes[o + Se] == LeafTag && nodes[o] == states)
                {
                    return id & IdMask;
                }
            }
            slot = (slot + 1) & mask;
        }

        // Alloc may collect or grow, either of which rebuilds the table; the version captured here
        // detects that.
        int version = _tableVersion;
        int n = Alloc();
        nodes = Nodes;
        int off = n * Stride;
        nodes[off + Nw] = states;
        // Ne is 0 and Sw/Se are -1 (Se being LeafTag); Info 1 means level 1, with no step tag and
        // no shown state cached.
        nodes[off + Ne] = 0;
        nodes[off + Sw] = -1;
        nodes[off + Se] = -1;
        nodes[off + Pop] = -1;
        nodes[off + Res] = -1;
        nodes[off + Slow] = -1;
        nodes[off + Info] = 1;   // level 1
        if (version != _tableVersion)
        {
            // Alloc collected and/or grew the table, so the slot found above is stale.
            slot = OpenSlot(h);
        }
        _table[slot] = n | fingerprint;
        return n;
    }

    /// <summary>Looks up or creates the canonical internal node; its level is one more than its children's.</summary>
    internal int Join(int nw, int ne, int sw, int se)
    {
        // The caller must keep all four children reachable from the root, a snapshot or the work
        // stack, since Alloc may collect before the new node refers to them.
        uint h = HashKids(nw, ne, sw, se);
        int[] nodes = Nodes;
        int[] table = _table;
        int mask = _tableMask;
        int slot = (int)h & mask;
        int fingerprint = Fingerprint(h);
        while (true)
        {
            int id = table[slot];
            if (id < 0)
            {
                break;
            }
            if ((id & FingerprintMask) == fingerprint)
            {
                int o = (id & IdMask) * Stride;
                // Se is compared first, so leaf entries, whose Se is -1, fail at once.
                if (nodes[o + Se] == se && nodes[o] == nw && nodes[o + 1] == ne && nodes[o + 2] == sw)
                {
                    return id & IdMask;
                }
            }
            slot = (slot + 1) & mask;
        }

        int version = _tableVersion;
        int n = Alloc();
        nodes = Nodes;
        int off = n * Stride;
        nodes[off + Nw] = nw;
        nodes[off + Ne] = ne;
        nodes[off + Sw] = sw;
        nodes[off + Se] = se;
        nodes[off + Pop] = -1;
        nodes[off + Res] = -1;
        nodes[off + Slow] = -1;
        // The level is taken from nw alone, so all four children must share one level.
        nodes[off + Info] = (nodes[nw * Stride + Info] & LevelMask) + 1;
        // Alloc collected and/or grew the table, so the slot found above is stale.
        if (version != _tableVersion)
        {
            slot = OpenSlot(h);
        }
        _table[slot] = n | fingerprint;
        return n;
    }

    /// <summary>
    /// Finds the first empty slot for a hash without comparing keys; it is used only when the node
    /// is known to be absent.
    /// </summary>
    private int OpenSlot(uint h)
    {
        int[] table = _table;
        int mask = _tableMask;
        int slot = (int)h & mask;
        while (table[slot] >= 0)
        {
            slot = (slot + 1) & mask;
        }
        return slot;
    }

    /// <summary>
    /// Hands out one node id, raising _live. The slots of the node must be filled in by the caller.
    /// </summary>
    private int Alloc()
    {
        if (--_tick <= 0)
        {
            _tick = CheckEvery;
            if (Guard && Cancel.IsCancellationRequested)
            {
                throw new HashLifeStore.AbortException(true);
            }
        }

        // Room is needed when there is neither a free id nor unused capacity, or, under guard,
        // when the live count has reached the budget.
        if ((_free < 0 && _used == _capacity) || (Guard && _live >= MaxNodes))
        {
            MakeRoom();
        }

        int n;
        if (_free >= 0)
        {
            // A free node links to the next one through its population slot.
            n = _free;
            _free = Nodes[n * Stride + Pop];
        }
        else
        {
            // No free id, so an id from unused capacity is taken.
            n = _used++;
        }

        _live++;
        return n;
    }

    /// <summary>
    /// Under guard, collects first and grows only if that freed nothing.
    /// </summary>
    private void MakeRoom()
    {
        if (Guard && (_live >= MaxNodes || _capacity >= MaxNodes))
        {
            Collect(inFlight: true);
            InFlightCollections++;
            _attemptCollections++;
            // With MaxNodes 1,000,000, more than 875,000 nodes still live after the collection, or
            // exceeding ThrashLimit collections, aborts the run.
            if (_live > MaxNodes - (MaxNodes >> 3) || _attemptCollections > ThrashLimit)
            {
                Aborts++;
                throw new HashLifeStore.AbortException(false);
            }
            if (_free >= 0 || _used < _capacity)
            {
                return;
            }
        }

        if (_capacity >= MaxCapacity)
        {
            throw new OutOfMemoryException($"the multi-state HashLife store is at its largest size ({MaxCapacity} nodes)");
        }

        // Capacity doubles, but under guard it stops at MaxNodes; for example capacity 4096 with
        // MaxNodes 6000 grows to min(8192, max(6000, 4097)) = 6000.
        long next = (long)_capacity * 2;
        if (Guard)
        {
            next = Math.Min(next, Math.Max(MaxNodes, _capacity + 1));
        }
        Grow((int)Math.Min(next, MaxCapacity));
    }

    /// <summary>
    /// Only the first _used nodes are copied. If the table size comes out the same, the old
    /// entries, the mask and the version all stay valid, so nothing is rehashed.
    /// </summary>
    private void Grow(int capacity)
    {
        var nodes = new int[(long)capacity * Stride];
        Array.Copy(Nodes, nodes, (long)_used * Stride);
        Nodes = nodes;
        _capacity = capacity;
        int tableSize = TableSizeFor(capacity);
        if (tableSize != _table.Length)
        {
            _table = new int[tableSize];
            _tableMask = tableSize - 1;
            Rehash();
        }
    }

    /// <summary>
    /// Gives the smallest power of two at least twice the capacity: 4096 gives 8192, and 5000 or
    /// 6000 both give 16384.
    /// </summary>
    private static int TableSizeFor(int capacity)
    {
        int size = 1;
        while (size < (long)capacity * 2)
        {
            size <<= 1;
        }
        return size;
    }

    /// <summary>
    /// Reinserts every non-free node without touching its memos, then bumps the version so pending
    /// Leaf/Join inserts re-probe.
    /// </summary>
    private void Rehash()
    {
        int[] nodes = Nodes;
        int[] table = _table;
        int mask = _tableMask;
        Array.Fill(table, -1);
        for (int n = 0; n < _used; n++)
        {
            int off = n * Stride;
            int se = nodes[off + Se];
            if (se != FreeTag)
            {
                uint h = se == LeafTag
                    ? HashLeaf(nodes[off + Nw])
                    : HashKids(nodes[off + Nw], nodes[off + Ne], nodes[off + Sw], se);
                int slot = (int)h & mask;
                while (table[slot] >= 0)
                {
                    slot = (slot + 1) & mask;
                }
                table[slot] = n | Fingerprint(h);
            }
        }
        _tableVersion++;
    }

    /// <summary>
    /// Switches to another rule and drops every cached step result the old one filled in.
    /// </summary>
    internal void UseRule(StateRule rule)
    {
        // Populations and shown states depend only on the cells, so only the step memos and their
        // tags are cleared; leaves carry none.
        Rule = rule;
        int[] nodes = Nodes;
        for (int n = 0; n < _used; n++)
        {
            int off = n * Stride;
            int se = nodes[off + Se];
            if (se != FreeTag && se != LeafTag)
            {
                nodes[off + Res] = -1;
                nodes[off + Slow] = -1;
                nodes[off + Info] &= ~TagMask;
            }
        }
    }

    /// <summary>
    /// Returns its argument so calls can be wrapped in place; everything pushed stays a collection
    /// root until _sp drops below it.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    internal int Push(int n)
    {
        if (_sp == _stack.Length)
        {
            Array.Resize(ref _stack, _stack.Length * 2);
        }
        _stack[_sp++] = n;
        return n;
    }

    /// <summary>
    /// Callers can save the depth and restore it to discard intermediates.
    /// </summary>
    internal int StackDepth
    {
        get => _sp;
        set => _sp = value;
    }

    /// <summary>
    /// Resets the per-run count of in-flight collections that ThrashLimit is checked against.
    /// </summary>
    internal void BeginGuard(int thrashLimit)
    {
        Guard = true;
        ThrashLimit = thrashLimit;
        _attemptCollections = 0;
    }

    /// <summary>
    /// Drops whatever is left on the work stack, so those nodes are no longer roots.
    /// </summary>
    internal void EndGuard()
    {
        Guard = false;
        _sp = 0;
    }

    /// <summary>The level k-1 centre of node n advanced 2^(k-2) generations, memoised in the node.</summary>
    internal int Full(int n, int k)
    {
        // Every call, cached or not, leaves _sp exactly one higher, with its result on top.
        int off = n * Stride;
        int[] nodes = Nodes;
        int r = nodes[off + Res];
        if (r >= 0)
        {
            return Push(r);
        }

        int c;
        // The four leaves form a 4x4 grid; by row the grid reads aa ee bb ff / ii mm jj nn / cc gg
        // dd hh / kk oo ll pp. Byte 0 of a leaf is its nw cell, then ne, sw and se.
        if (k == 2)
        {
            int nw = nodes[nodes[off + Nw] * Stride];
            int ne = nodes[nodes[off + Ne] * Stride];
            int sw = nodes[nodes[off + Sw] * Stride];
            int se = nodes[nodes[off + Se] * Stride];
            // An all-zero block maps to the empty leaf without consulting the rule.
            if ((nw | ne | sw | se) == 0)
            {
                c = _empty[1];
            }
            else
            {
                byte aa = (byte)nw, ee = (byte)(nw >> 8), ii = (byte)(nw >> 16), mm = (byte)(nw >> 24);
                byte bb = (byte)ne, ff = (byte)(ne >> 8), jj = (byte)(ne >> 16), nn = (byte)(ne >> 24);
                byte cc = (byte)sw, gg = (byte)(sw >> 8), kk = (byte)(sw >> 16), oo = (byte)(sw >> 24);
                byte dd = (byte)se, hh = (byte)(se >> 8), ll = (byte)(se >> 16), pp = (byte)(se >> 24);
                StateRule rule = Rule;
                // Each call passes the 3x3 neighbourhood in row order with the centre cell fifth;
                // this one is centred on mm, and the next three are centred on jj, gg and dd.
                int northWest = rule.NextState(aa, ee, bb, ii, mm, jj, cc, gg, dd);
                int northEast = rule.NextState(ee, bb, ff, mm, jj, nn, gg, dd, hh);
                int southWest = rule.NextState(ii, mm, jj, cc, gg, dd, kk, oo, ll);
                int southEast = rule.NextState(mm, jj, nn, gg, dd, hh, oo, ll, pp);
                c = Leaf(northWest | (northEast << 8) | (southWest << 16) | (southEast << 24));
            }
            // Nodes is read again here rather than through the local copy because Leaf may have
            // grown the array.
            Nodes[off + Res] = c;
            return Push(c);
        }

        // Saved so the intermediates pushed below can be discarded at the end.
        int sp = _sp;
        int a = nodes[off + Nw];
        int b = nodes[off + Ne];
        int cnode = nodes[off + Sw];
        int d = nodes[off + Se];
        int aOff = a * Stride;
        int bOff = b * Stride;
        int cOff = cnode * Stride;
        int dOff = d * Stride;
        // The grandchildren are read before anything allocates, so the local array is still
        // current.
        int aNe = nodes[aOff + Ne], aSw = nodes[aOff + Sw], aSe = nodes[aOff + Se];
        int bNw = nodes[bOff + Nw], bSw = nodes[bOff + Sw], bSe = nodes[bOff + Se];
        int cNw = nodes[cOff + Nw], cNe = nodes[cOff + Ne], cSe = nodes[cOff + Se];
        int dNw = nodes[dOff + Nw], dNe = nodes[dOff + Ne], dSw = nodes[dOff + Sw];
        int fk = k - 1;
        // Nine overlapping level k-1 nodes are each advanced 2^(k-3) generations, giving a 3x3
        // grid of level k-2 results.
        int t00 = Full(a, fk);
        int t01 = Full(Push(Join(aNe, bNw, aSe, bSw)), fk);
        int t02 = Full(b, fk);
        int t10 = Full(Push(Join(aSw, aSe, cNw, cNe)), fk);
        int t11 = Full(Push(Join(aSe, bSw, cNe, dNw)), fk);
        int t12 = Full(Push(Join(bSw, bSe, dNw, dNe)), fk);
        int t20 = Full(cnode, fk);
        int t21 = Full(Push(Join(cNe, dNw, cSe, dSw)), fk);
        int t22 = Full(d, fk);
        // The grid is regrouped into four level k-1 nodes and advanced another 2^(k-3)
        // generations, for 2^(k-2) in total.
        c = Join(
            Full(Push(Join(t00, t01, t10, t11)), fk),
            Full(Push(Join(t01, t02, t11, t12)), fk),
            Full(Push(Join(t10, t11, t20, t21)), fk),
            Full(Push(Join(t11, t12, t21, t22)), fk));
        // The recursion may have grown the array, so the local copy is refreshed before the write.
        nodes = Nodes;
        nodes[off + Res] = c;
        _sp = sp;
        return Push(c);
    }

    /// <summary>
    /// The level k-1 centre of node n advanced 2^j generations; the result is memoised in the
    /// node together with the step it was made for.
    /// </summary>
    internal int Stepped(int n, int k, int j)
    {
        int off = n * Stride;
        int[] nodes = Nodes;
        // The tag stores j+1 so that 0 can mean no cached step; a memo is used only when both the
        // tag and Slow match.
        int step = (j + 1) << TagShift;
        if ((nodes[off + Info] & TagMask) == step)
        {
            int s = nodes[off + Slow];
            if (s >= 0)
            {
                return Push(s);
            }
        }

        int sp = _sp;
        int a = nodes[off + Nw];
        int b = nodes[off + Ne];
        int cnode = nodes[off + Sw];
        int d = nodes[off + Se];
        int aOff = a * Stride;
        int bOff = b * Stride;
        int cOff = cnode * Stride;
        int dOff = d * Stride;
        int pa = nodes[aOff + Nw], pb = nodes[aOff + Ne], pc = nodes[aOff + Sw], pd = nodes[aOff + Se];
        int qa = nodes[bOff + Nw], qb = nodes[bOff + Ne], qc = nodes[bOff + Sw], qd = nodes[bOff + Se];
        int ra = nodes[cOff + Nw], rb = nodes[cOff + Ne], rc = nodes[cOff + Sw], rd = nodes[cOff + Se];
        int sa = nodes[dOff + Nw], sb = nodes[dOff + Ne], sc = nodes[dOff + Sw], sd = nodes[dOff + Se];
        int fk = k - 1;
        // The nine level k-2 centres involve no time step; they only shift the view by a quarter
        // of the node.
        int nwCentre = Push(CenterOf(pa, pb, pc, pd, fk));
        int north = Push(CenterOf(pb, qa, pd, qc, fk));
        int neCentre = Push(CenterOf(qa, qb, qc, qd, fk));
        int west = Push(CenterOf(pc, pd, ra, rb, fk));
        int centre = Push(CenterOf(pd, qc, rb, sa, fk));
        int east = Push(CenterOf(qc, qd, sa, sb, fk));
        int swCentre = Push(CenterOf(ra, rb, rc, rd, fk));
        int south = Push(CenterOf(rb, sa, rd, sc, fk));
        int seCentre = Push(CenterOf(sa, sb, sc, sd, fk));
        // The centres are regrouped into four overlapping level k-1 nodes, each of which is
        // advanced 2^j generations below.
        int nwQuad = Push(Join(nwCentre, north, west, centre));
        int neQuad = Push(Join(north, neCentre, centre, east));
        int swQuad = Push(Join(west, centre, swCentre, south));
        int seQuad = Push(Join(centre, east, south, seCentre));

        int result;
        // Descends with Stepped until the child level equals j+2, where Full's 2^(fk-2) equals
        // 2^j. For example k=6, j=2: fk=5 recurses, then at level 5 fk=4=j+2 uses Full.
        if (fk == j + 2)
        {
            result = Join(Full(nwQuad, fk), Full(neQuad, fk), Full(swQuad, fk), Full(seQuad, fk));
        }
        else
        {
            result = Join(
                Stepped(nwQuad, fk, j), Stepped(neQuad, fk, j),
                Stepped(swQuad, fk, j), Stepped(seQuad, fk, j));
        }

        // Discards the intermediates before storing the memo and its tag.
        _sp = sp;
        nodes = Nodes;
        nodes[off + Slow] = result;
        nodes[off + Info] = (nodes[off + Info] & ~TagMask) | step;
        return Push(result);
    }

    /// <summary>
    /// The centre of level k from p's south-east, q's south-west, s's north-east and u's
    /// north-west quadrants.
    /// </summary>
    internal int CenterOf(int p, int q, int s, int u, int k)
    {
        // p, q, s and u are the four level k-1 corners of a level k node, and the result is the
        // level k-1 node at its centre.
        int[] nodes = Nodes;
        if (k == 2)
        {
            int nw = nodes[p * Stride];
            int ne = nodes[q * Stride];
            int sw = nodes[s * Stride];
            int se = nodes[u * Stride];
            // Takes p's se byte, q's sw byte, s's ne byte and u's nw byte, packing them as the new
            // nw, ne, sw and se.
            return Leaf((nw >>> 24) | (((ne >> 16) & 0xFF) << 8) | (((sw >> 8) & 0xFF) << 16) | ((se & 0xFF) << 24));
        }
        return Join(nodes[p * Stride + Se], nodes[q * Stride + Sw], nodes[s * Stride + Ne], nodes[u * Stride]);
    }

    /// <summary>
    /// Number of non-zero states in a leaf's 2x2 block of byte states.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    internal static int LeafPopulation(int states) => ((states & 0xFF) != 0 ? 1 : 0) + ((states & 0xFF00) != 0 ? 1 : 0)
                                                    + ((states & 0xFF0000) != 0 ? 1 : 0) + ((states & unchecked((int)0xFF000000)) != 0 ? 1 : 0);

    /// <summary>Population of a level-k node that fits in a long; exact for k up to about 31.</summary>
    internal long PopLong(int n, int k)
    {
        // Recurses to the leaves, caching each sum in Pop or, above int.MaxValue, in _longPop. A
        // level-31 node holds 4^31 = 2^62 cells, which still fits in a long.
        int[] nodes = Nodes;
        int off = n * Stride;
        if (k == 1)
        {
            return LeafPopulation(nodes[off]);
        }
        int stored = nodes[off + Pop];
        if (stored >= 0)
        {
            return stored;
        }
        // -2 with no dictionary entry cannot survive a collection, which resets -2 to -1; the
        // fallback still recomputes.
        if (stored == -2 && _longPop.TryGetValue(n, out long pop))
        {
            return pop;
        }
        int ck = k - 1;
        long total = PopLong(nodes[off], ck) + PopLong(nodes[off + 1], ck) + PopLong(nodes[off + 2], ck) + PopLong(nodes[off + 3], ck);
        if (total <= int.MaxValue)
        {
            nodes[off + Pop] = (int)total;
        }
        else
        {
            nodes[off + Pop] = -2;
            _longPop[n] = total;
        }
        return total;
    }

    /// <summary>
    /// Population of a level-k node--the count of cells in a non-zero state, exact to any
    /// size. Memoised per node above the range of a long.
    /// </summary>
    internal BigInteger PopBig(int n, int k)
    {
        // Level 31 and below are delegated to PopLong; above that, an iterative post-order walk
        // avoids deep recursion.
        if (k <= 31)
        {
            return PopLong(n, k);
        }
        if (n == Empty(k))
        {
            return BigInteger.Zero;
        }
        if (_bigPop.TryGetValue(n, out BigInteger pop))
        {
            return pop;
        }
        // A node is summed only once all its children above level 31 are memoised; empty children
        // are skipped and count as zero.
        int sp = 0;
        Push(ref _walk, ref sp, n, k);
        while (sp > 0)
        {
            int t = _walk[sp - 2], tk = _walk[sp - 1];
            if (_bigPop.ContainsKey(t))
            {
                sp -= 2;
                continue;
            }
            int off = t * Stride;
            int ck = tk - 1;
            bool all = true;
            // Children of level 31 or less need no push, since PopLong handles them directly.
            if (ck > 31)
            {
                int empty = Empty(ck);
                for (int i = 0; i < 4; i++)
                {
                    int c = Nodes[off + i];
                    if (c != empty && !_bigPop.ContainsKey(c))
                    {
                        Push(ref _walk, ref sp, c, ck);
                        all = false;
                    }
                }
            }
            if (!all)
            {
                continue;
            }
            var total = BigInteger.Zero;
            for (int i = 0; i < 4; i++)
            {
                int c = Nodes[off + i];
                total += ck <= 31 ? PopLong(c, ck) : _bigPop.GetValueOrDefault(c, BigInteger.Zero);
            }
            _bigPop[t] = total;
            sp -= 2;
        }
        return _bigPop[n];
    }

    /// <summary>
    /// Pushes a (node, level) pair, doubling the array when two more ints do not fit.
    /// </summary>
    private static void Push(ref int[] stack, ref int sp, int node, int level)
    {
        if (sp + 2 > stack.Length)
        {
            Array.Resize(ref stack, stack.Length * 2);
        }
        stack[sp++] = node;
        stack[sp++] = level;
    }

    /// <summary>Number of odd states in a leaf's 2x2 block.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    internal static int LeafOdd(int states) => (states & 1) + ((states >> 8) & 1) + ((states >> 16) & 1) + ((states >> 24) & 1);

    /// <summary>Odd-state population of a level-k node that fits in a long.</summary>
    internal long OddLong(int n, int k)
    {
        // Recursive like PopLong, but memoised only in _oddPop and only from level 4 up; smaller
        // nodes are cheap to recount.
        if (k == 1)
        {
            return LeafOdd(Nodes[n * Stride]);
        }
        if (n == Empty(k))
        {
            return 0;
        }
        if (k >= 4 && _oddPop.TryGetValue(n, out long pop))
        {
            return pop;
        }
        int off = n * Stride;
        int[] nodes = Nodes;
        int ck = k - 1;
        long total = OddLong(nodes[off], ck) + OddLong(nodes[off + 1], ck) + OddLong(nodes[off + 2], ck) + OddLong(nodes[off + 3], ck);
        if (k >= 4)
        {
            _oddPop[n] = total;
        }
        return total;
    }

    /// <summary>Odd-state population of a level-k node, exact to any size.</summary>
    internal BigInteger OddBig(int n, int k)
    {
        // Mirrors PopBig with odd-state counts: an iterative post-order walk above level 31, with
        // OddLong at or below it.
        if (k <= 31)
        {
            return OddLong(n, k);
        }
        if (n == Empty(k))
        {
            return BigInteger.Zero;
        }
        if (_bigOddPop.TryGetValue(n, out BigInteger pop))
        {
            return pop;
        }
        int sp = 0;
        Push(ref _walk, ref sp, n, k);
        while (sp > 0)
        {
            int t = _walk[sp - 2], tk = _walk[sp - 1];
            if (_bigOddPop.ContainsKey(t))
            {
                sp -= 2;
                continue;
            }
            int off = t * Stride;
            int ck = tk - 1;
            bool all = true;
            if (ck > 31)
            {
                int empty = Empty(ck);
                for (int i = 0; i < 4; i++)
                {
                    int c = Nodes[off + i];
                    if (c != empty && !_bigOddPop.ContainsKey(c))
                    {
                        Push(ref _walk, ref sp, c, ck);
                        all = false;
                    }
                }
            }
            if (!all)
            {
                continue;
            }
            var total = BigInteger.Zero;
            for (int i = 0; i < 4; i++)
            {
                int c = Nodes[off + i];
                total += ck <= 31 ? OddLong(c, ck) : _bigOddPop.GetValueOrDefault(c, BigInteger.Zero);
            }
            _bigOddPop[t] = total;
            sp -= 2;
        }
        return _bigOddPop[n];
    }

    /// <summary>The population density of a level-s node scaled to a byte; memoised for large nodes.</summary>
    internal byte Density(int n, int s)
    {
        // Above level 31 this is the ceiling of 255*pop/4^s. For s=32 a single cell gives (255 +
        // 2^64 - 1) >> 64 = 1, so any live node gets at least 1, and a full node gets 255.
        if (s <= 31)
        {
            return HashLifeStore.DensityOf(PopLong(n, s), s);
        }
        if (_bigDensity.TryGetValue(n, out byte memo))
        {
            return memo;
        }
        var span = BigInteger.One << (2 * s);
        memo = (byte)((255 * PopBig(n, s) + span - 1) >> (2 * s));
        _bigDensity[n] = memo;
        return memo;
    }

    /// <summary>
    /// Sets the rank of every state value: the given states' places in order, then the
    /// remaining non-zero states by their numbers, then state 0. Clears every cached shown state.
    /// </summary>
    internal void SetOrder(byte[] order)
    {
        // For example order [5, 2] gives Ranks[5]=0, Ranks[2]=1, Ranks[1]=2, Ranks[3]=3,
        // Ranks[4]=4, Ranks[6]=5 and so on. Listing 0 has no effect, because its rank is
        // overwritten with 256 below.
        bool[] listed = new bool[256];
        for (int i = 0; i < order.Length; i++)
        {
            Ranks[order[i]] = i;
            listed[order[i]] = true;
        }
        int next = order.Length;
        for (int value = 1; value < 256; value++)
        {
            if (!listed[value])
            {
                Ranks[value] = next++;
            }
        }
        Ranks[0] = 256;   // ranks after every live state, so state 0 shows only where nothing else does
        // Cached shown states depend on the ranks, so all of them, free slots included, are
        // cleared.
        int[] nodes = Nodes;
        for (int n = 0; n < _used; n++)
        {
            nodes[n * Stride + Info] &= ~ShownMask;
        }
    }

    /// <summary>The shown state of a level-k node--its lowest-ranked state, cached in the metadata word plus one.</summary>
    internal int Shown(int n, int k)
    {
        // The cache stores state+1, so a field of 0 means uncomputed even for nodes showing state
        // 0.
        if (k == 1)
        {
            return LeafShown(Nodes[n * Stride]);
        }
        int shown = (Nodes[n * Stride + Info] & ShownMask) >> ShownShift;
        if (shown != 0)
        {
            return shown - 1;
        }
        // Iterative post-order walk over uncached, non-empty children above leaf level; a node
        // pushed twice is skipped once it is cached.
        int sp = 0;
        Push(ref _walk, ref sp, n, k);
        while (sp > 0)
        {
            int t = _walk[sp - 2], tk = _walk[sp - 1];
            int off = t * Stride;
            if ((Nodes[off + Info] & ShownMask) != 0)
            {
                sp -= 2;
                continue;
            }
            int result = 0;
            // An empty node caches state 0 without visiting its children.
            if (t != Empty(tk))
            {
                int ck = tk - 1;
                int empty = ck > 1 ? Empty(ck) : -1;
                bool all = true;
                if (ck > 1)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        int c = Nodes[off + i];
                        if (c != empty && (Nodes[c * Stride + Info] & ShownMask) == 0)
                        {
                            Push(ref _walk, ref sp, c, ck);
                            all = false;
                        }
                    }
                }
                if (!all)
                {
                    continue;
                }
                int[] ranks = Ranks;
                for (int i = 0; i < 4; i++)
                {
                    int c = Nodes[off + i];
                    // Leaf children are scanned directly, empty children count as state 0, and
                    // other children use their cached value.
                    int state = ck == 1 ? LeafShown(Nodes[c * Stride]) : c == empty ? 0 : ((Nodes[c * Stride + Info] & ShownMask) >> ShownShift) - 1;
                    // result starts at 0, whose rank 256 loses to any other state, so 0 is chosen
                    // only when every child shows 0.
                    if (ranks[state] < ranks[result])
                    {
                        result = state;
                    }
                }
            }
            Nodes[off + Info] = (Nodes[off + Info] & ~ShownMask) | ((result + 1) << ShownShift);
            sp -= 2;
        }
        return ((Nodes[n * Stride + Info] & ShownMask) >> ShownShift) - 1;
    }

    /// <summary>
    /// Starting from state 0, rank 256, any non-zero state in the block wins, and an all-zero block
    /// shows 0.
    /// </summary>
    private int LeafShown(int states)
    {
        int[] ranks = Ranks;
        int best = 0;
        for (int i = 0; i < 4; i++)
        {
            int state = (states >> (8 * i)) & 0xFF;
            if (ranks[state] < ranks[best])
            {
                best = state;
            }
        }
        return best;
    }

    /// <summary>
    /// Collects garbage, marking from the root, the empty nodes, every live snapshot and, in
    /// flight, the work stack. Cached results that point at freed nodes are dropped.
    /// </summary>
    internal void Collect(bool inFlight)
    {
        // Marks from the root and each built empty node; _empty[0] is the -1 placeholder and is
        // skipped.
        MarkFrom(Root);
        for (int k = 1; k < _emptyCount; k++)
        {
            MarkFrom(_empty[k]);
        }
        // Iterates backwards so RemoveAt does not shift entries still to be visited; dead or
        // released snapshots are dropped.
        for (int i = Snapshots.Count - 1; i >= 0; i--)
        {
            if (Snapshots[i].TryGetTarget(out HashLifeSnapshot snapshot) && !snapshot.Released)
            {
                MarkFrom(snapshot.RootNode);
            }
            else
            {
                Snapshots.RemoveAt(i);
            }
        }
        // In flight, everything on the work stack is a root, which keeps the intermediates of Full
        // and Stepped alive.
        if (inFlight)
        {
            for (int i = 0; i < _sp; i++)
            {
                MarkFrom(_stack[i]);
            }
        }

        int[] nodes = Nodes;
        // Sweep: marked nodes lose their mark bit, and unmarked nodes are tagged FreeTag and
        // threaded onto the free list through Pop.
        for (int n = 0; n < _used; n++)
        {
            int off = n * Stride;
            if (nodes[off + Se] == FreeTag)
            {
                continue;
            }
            int info = nodes[off + Info];
            if (info < 0)
            {
                nodes[off + Info] = info & ~MarkBit;
            }
            else
            {
                nodes[off + Se] = FreeTag;
                nodes[off + Pop] = _free;   // links the free list
                _free = n;
                _live--;
            }
        }

        // The table is rebuilt from the survivors, because freed entries cannot simply be removed
        // from a linear-probing table.
        int[] table = _table;
        int mask = _tableMask;
        Array.Fill(table, -1);
        for (int n = 0; n < _used; n++)
        {
            int off = n * Stride;
            int se = nodes[off + Se];
            if (se == FreeTag)
            {
                continue;
            }
            uint h;
            if (se == LeafTag)
            {
                h = HashLeaf(nodes[off + Nw]);
            }
            else
            {
                // MarkFrom does not follow memos, so a memo can point at a freed id that may be
                // reused; such memos are dropped, and Slow also loses its tag.
                int memo = nodes[off + Res];
                if (memo >= 0 && nodes[memo * Stride + Se] == FreeTag)
                {
                    nodes[off + Res] = -1;
                }
                memo = nodes[off + Slow];
                if (memo >= 0 && nodes[memo * Stride + Se] == FreeTag)
                {
                    nodes[off + Slow] = -1;
                    nodes[off + Info] &= ~TagMask;
                }
                // The long dictionary is cleared below, so overflowed populations go back to
                // unknown.
                if (nodes[off + Pop] == -2)
                {
                    nodes[off + Pop] = -1;
                }
                h = HashKids(nodes[off + Nw], nodes[off + Ne], nodes[off + Sw], se);
            }
            int slot = (int)h & mask;
            while (table[slot] >= 0)
            {
                slot = (slot + 1) & mask;
            }
            table[slot] = n | Fingerprint(h);
        }
        // Version bump makes Leaf and Join re-probe; the dictionaries are keyed by ids that may
        // now be reused, so they are cleared.
        _tableVersion++;
        _longPop.Clear();
        _bigPop.Clear();
        _bigDensity.Clear();
        _oddPop.Clear();
        _bigOddPop.Clear();
        Collections++;
    }

    /// <summary>
    /// Sets the mark bit on every node reachable from start without recursion, skipping nodes
    /// already marked.
    /// </summary>
    private void MarkFrom(int start)
    {
        int[] nodes = Nodes;
        int sp = 0;
        _markStack[sp++] = start;
        while (sp > 0)
        {
            int n = _markStack[--sp];
            int off = n * Stride;
            int info = nodes[off + Info];
            if (info < 0)
            {
                continue;
            }
            nodes[off + Info] = info | MarkBit;
            // Leaves have a negative Se, and their slots 0 and 1 hold states rather than children.
            if (nodes[off + Se] < 0)
            {
                continue;   // a leaf has no children
            }
            // A node adds at most four entries, so making room for four before the loop is enough.
            if (sp + 4 > _markStack.Length)
            {
                Array.Resize(ref _markStack, _markStack.Length * 2);
            }
            for (int i = 0; i < 4; i++)
            {
                int child = nodes[off + i];
                // Children already marked are not pushed, which keeps the stack small on heavily
                // shared subtrees.
                if (nodes[child * Stride + Info] >= 0)
                {
                    _markStack[sp++] = child;
                }
            }
        }
    }
}

using System;
using System.Threading;

namespace MellaVel;

/// <summary>
/// Larger than Life: a rule family whose neighbourhood has a radius R. Every rule is a
/// (B/S/C/R/M) string, so one grid serves every rule of the family.
///
/// The update is synchronous. A cell's score is the number of live cells (state 1)
/// in its neighbourhood, its own included only when the rule says so. For a Moore
/// neighbourhood the score is four lookups in a summed-area table. Otherwise it is
/// one pair of row prefix sums per neighbourhood row. Births and survivals are
/// intervals; see spec/ltl.md.
/// </summary>
public sealed class LargerThanLife : IIndexedFrameSource, ISimulation, IRegionWorld
{
    private readonly LtlRule _rule;
    private readonly Halo _halo;
    private readonly byte[] _padded;
    private readonly int[] _sums;
    private readonly int[] _halfWidths;
    private byte[] _cells;
    private byte[] _scratch;
    private uint _seed;

    /// <summary>The width, in cells.</summary>
    public int Width { get; }

    /// <summary>The height, in cells.</summary>
    public int Height { get; }

    /// <summary>The rule in force.</summary>
    public LtlRule Rule => _rule;

    /// <summary>The boundary, <see cref="Topology.Boundary"/>.</summary>
    public Boundary Boundary => Topology.Boundary;

    /// <summary>The full edge behaviour.</summary>
    public Topology Topology { get; }

    /// <summary>The current generation, counted from the seeded one.</summary>
    public int Generation { get; private set; }

    /// <summary>The cells, one byte each, 0 dead else the state.</summary>
    public ReadOnlySpan<byte> State => _cells;

    /// <summary>In the rule: a Larger than Life rule in Evans' notation.</summary>
    /// <param name="rule">e.g. "R5,C0,M0,S34..58,B34..45,NM".</param>
    public LargerThanLife(string rule, int width, int height, Topology topology = default) : this(LtlRule.Parse(rule), width, height, topology)
    {
    }

    private Action<uint> _replayInit = static _ => { };

    /// <param name="width">
    /// At least 2 * R + 1 cells, as is the height (spec/ltl.md, "The grid's size").
    /// </param>
    public LargerThanLife(LtlRule rule, int width, int height, Topology topology = default)
    {
        _rule = rule ?? throw new ArgumentNullException(nameof(rule));
        // The grid must hold one whole neighbourhood, 2 * R + 1 cells across; with R = 5 that is
        // at least 11 by 11.
        var span = 2 * rule.Range + 1;
        if (width < span || height < span)
            throw new ArgumentException($"a Larger than Life world of range {rule.Range} is at least {span} cells wide and high (spec/ltl.md)");
        _halo = new Halo(topology, width, height, rule.Range);
        _padded = new byte[_halo.Length];
        // Moore needs a full summed-area table with a zero top row and a zero left column, hence
        // (rows + 1) * (columns + 1). Other neighbourhoods need only per-row prefix sums with a
        // zero left column. For an 11 by 11 halo that is 144 against 132.
        long sumCells = rule.Neighborhood == LtlNeighborhood.Moore
            ? ((long)_halo.Rows + 1) * (_halo.Columns + 1)
            : (long)_halo.Rows * (_halo.Columns + 1);
        // The size is worked out in long so that an oversized world is refused here rather than
        // wrapping to a wrong array length.
        if (sumCells > int.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(width), "the world and its halo hold more cells than one array can");
        _sums = new int[sumCells];
        _halfWidths = rule.HalfWidthSpan.ToArray();
        Width = width;
        Height = height;
        Topology = topology;
        _cells = new byte[width * height];
        _scratch = new byte[width * height];
        // A new world is always seeded, so Reset always has a seeding to replay and a fresh world
        // is reproducible.
        SeedSoup(0.5, 0);
    }

    /// <summary>Random soup over the whole grid, seeded and therefore reproducible.</summary>
    /// <param name="density">The fraction of cells live.</param>
    /// <param name="seed">The soup.</param>
    public void SeedSoup(double density, uint seed)
    {
        Seeding.Soup(_cells, density, seed);
        Generation = 0;
        // The replay keeps this density and lets only the seed vary, so Reset(seed) gives a new
        // soup of the same kind.
        Remember(seed, s =>
        {
            Seeding.Soup(_cells, density, s);
            Generation = 0;
        });
    }

    /// <summary>A round blob of soup, its radius a fraction of the smaller side, so growing rules get room.</summary>
    /// <param name="density">The fraction of cells live.</param>
    /// <param name="seed">The soup within the blob.</param>
    /// <param name="radius">The blob's radius as a fraction of the smaller side.</param>
    public void SeedBlob(double density, uint seed, double radius = 0.25)
    {
        Seeding.Blob(_cells, Width, Height, density, radius, seed);
        Generation = 0;
        Remember(seed, s =>
        {
            Seeding.Blob(_cells, Width, Height, density, radius, s);
            Generation = 0;
        });
    }

    /// <summary>One live cell at the centre.</summary>
    public void SeedSingle()
    {
        Seeding.Single(_cells, Width, Height);
        Generation = 0;
        // The single cell ignores the seed. The current seed is kept so that a later soup or blob
        // replay still sees it.
        Remember(_seed, _ =>
        {
            Seeding.Single(_cells, Width, Height);
            Generation = 0;
        });
    }

    private void Remember(uint seed, Action<uint> replay)
    {
        _seed = seed;
        _replayInit = replay;
    }

    /// <summary>Starts over: the last seed if none is given, the last seeding if that was arbitrary.</summary>
    public void Reset(uint? seed = null)
    {
        // The given seed is stored before the replay, so a later Reset() without a seed repeats
        // it.
        if (seed is { } s) _seed = s;
        _replayInit(_seed);
    }

    /// <summary>Adopts a grid as the seeded one.</summary>
    public void SetState(ReadOnlySpan<byte> cells) => SetState(cells, 0);

    /// <summary>Adopts a grid at an arbitrary stage, its generation counted from that stage.</summary>
    public void SetState(ReadOnlySpan<byte> cells, int generation) => SetState(cells, generation, keepStart: false);

    /// <summary>
    /// Loads an arbitrary world. Unless keepStart is set, a copy of the grid becomes
    /// what <see cref="Reset"/> returns to.
    /// </summary>
    public void SetState(ReadOnlySpan<byte> cells, int generation, bool keepStart)
    {
        if (cells.Length != _cells.Length)
            throw new ArgumentException($"expected {_cells.Length} cells, got {cells.Length}");
        // Every cell is checked before any is copied, so a rejected grid leaves the world
        // unchanged.
        for (var i = 0; i < cells.Length; i++)
            if (cells[i] >= _rule.States)
                throw new ArgumentException($"state {cells[i]} is past this rule's {_rule.States} states");
        cells.CopyTo(_cells);
        Generation = generation;
        if (!keepStart) RememberGrid();
    }

    private void RememberGrid()
    {
        // The grid is copied because _cells is written in place and swapped with _scratch on every
        // step.
        var snapshot = (byte[])_cells.Clone();
        Remember(_seed, _ =>
        {
            Array.Copy(snapshot, _cells, _cells.Length);
            // A reset always returns to generation 0, whatever generation the grid was loaded
            // with.
            Generation = 0;
        });
    }

    /// <param name="value">0 dead, else a state the rule has.</param>
    public void SetCell(int x, int y, byte value)
    {
        // The uint cast also sends negative coordinates to the out-of-range branch.
        if ((uint)x >= Width || (uint)y >= Height)
            throw new ArgumentOutOfRangeException($"cell ({x}, {y}) outside {Width}x{Height}");
        if (value >= _rule.States)
            throw new ArgumentException($"state {value} is past this rule's {_rule.States} states");
        _cells[y * Width + x] = value;
    }

    /// <summary>Empties an inclusive rectangle.</summary>
    public void ClearRect(int x0, int y0, int x1, int y1)
    {
        // Each cell goes through SetCell, so a rectangle that runs off the grid throws partway
        // through, with the earlier cells already cleared. If x1 < x0 or y1 < y0, nothing changes.
        for (var y = y0; y <= y1; y++)
            for (var x = x0; x <= x1; x++)
                SetCell(x, y, 0);
    }

    /// <summary>Scatters soup over an inclusive rectangle.</summary>
    /// <param name="density">the fraction of cells born.</param>
    /// <param name="seed">The soup.</param>
    public void FillRandom(int x0, int y0, int x1, int y1, double density, ulong seed)
        => Patterns.FillRandom(_cells, Width, Height, x0, y0, x1, y1, density, seed);

    /// <summary>Advances an inclusive rectangle by n generations.</summary>
    public void AdvanceSelection(int x0, int y0, int x1, int y1, int n = 1, CancellationToken cancellationToken = default)
        => GridRegion.Advance(this, Width, Height, x0, y0, x1, y1, n, false, cancellationToken);

    /// <summary>Advances the OUTSIDE of an inclusive rectangle by n generations.</summary>
    public void AdvanceOutside(int x0, int y0, int x1, int y1, int n = 1, CancellationToken cancellationToken = default)
        => GridRegion.Advance(this, Width, Height, x0, y0, x1, y1, n, true, cancellationToken);

    byte[] IRegionWorld.Cells => _cells;

    void IRegionWorld.StepOnce(CancellationToken cancellationToken) => StepOnce(cancellationToken);

    /// <summary>Advances by n generations.</summary>
    public void Step(int n = 1)
    {
        for (var i = 0; i < n; i++) StepOnce();
        // StepOnce never touches Generation, so the count is added here once, after all n steps.
        Generation += n;
    }

    /// <summary>An indexed-color frame: with two states 0 dead and 255 alive, else the state itself.</summary>
    public void WriteFrame(byte[] frame)
    {
        if (frame.Length != _cells.Length)
            throw new ArgumentException($"expected {_cells.Length} bytes, got {frame.Length}");
        // With two states, live cells are scaled to 255 so they show up. With more states, each
        // state keeps its own index.
        var stateStep = _rule.States == 2 ? 255 : 1;
        for (var i = 0; i < _cells.Length; i++)
            frame[i] = (byte)(_cells[i] * stateStep);
    }

    public byte[] Frame()
    {
        var frame = new byte[_cells.Length];
        WriteFrame(frame);
        return frame;
    }

    private void StepOnce(CancellationToken cancellationToken = default)
    {
        var src = _padded;
        var cur = _cells;
        var next = _scratch;
        var sums = _sums;
        var halfWidth = _halfWidths;

        // Pack the world into its halo, so that every neighbourhood reads in bounds.
        _halo.Fill(cur, src);

        var r = _rule.Range;
        var c = _halo.Columns;
        var rows = _halo.Rows;
        var stride = c + 1;
        var moore = _rule.Neighborhood == LtlNeighborhood.Moore;
        // Moore row haloRow is written one row down and adds the row above it.
        // Row 0 of the table is never written and keeps its zero from the allocation.
        for (var haloRow = 0; haloRow < rows; haloRow++)     // per halo row, not per cell
        {
            var current = moore ? (haloRow + 1) * stride : haloRow * stride;
            var prior = haloRow * stride;
            var across = 0;             // the live cells so far along this halo row
            sums[current] = 0;
            for (var column = 0; column < c; column++)
            {
                // Only state 1 counts as live. Dying states 2 and up add nothing.
                across += src[haloRow * c + column] == 1 ? 1 : 0;
                sums[current + column + 1] = moore ? sums[prior + column + 1] + across : across;
            }
        }

        var w = Width;
        var h = Height;
        var ext = 2 * r + 1;
        var states = _rule.States;
        var survivalMin = _rule.SurvivalMin;
        var survivalMax = _rule.SurvivalMax;
        var birthMin = _rule.BirthMin;
        var birthMax = _rule.BirthMax;
        var middle = _rule.Middle;
        // The next generation is written only to the scratch buffer, and the buffers are swapped
        // only at the end. A cancel therefore leaves the current world intact.
        for (var dy = 0; dy < h; dy++)
        {
            // Checked once per row, so a cancel lands within one row's walk.
            if (cancellationToken.IsCancellationRequested)
                throw GridRegion.Canceled(cancellationToken, Generation);
            for (var dx = 0; dx < w; dx++)
            {
                int count;
                if (moore)
                {
                    // Four lookups whatever the range: the block (x - r, ... x + r) with its corners.
                    count = sums[(dy + ext) * stride + dx + ext] - sums[dy * stride + dx + ext]
                              - sums[(dy + ext) * stride + dx] + sums[dy * stride + dx];
                }
                else
                {
                    count = 0;
                    for (var off = -r; off <= r; off++)
                    {
                        // A row at offset off counts the columns within span of the centre. With r
                        // = 2, off = 0 and span = 2, that is halo columns dx to dx + 4. Span must
                        // not exceed r, or the reads run into the next row.
                        var span = halfWidth[off + r];
                        var row = (dy + r + off) * stride + dx + r;
                        count += sums[row + span + 1] - sums[row - span];
                    }
                }

                var state = cur[dy * w + dx];
                // The centre was counted in the sum, and only when it is live, so it is taken back
                // out only then.
                if (!middle && state == 1)
                    count -= 1;

                byte nextState;
                if (state == 0)
                    nextState = (byte)(count >= birthMin && count <= birthMax ? 1 : 0);
                else if (state == 1)
                    nextState = count >= survivalMin && count <= survivalMax
                        ? (byte)1
                        : (byte)(states > 2 ? 2 : 0);      // a failed survivor starts dying, or with two states dies at once
                else
                    nextState = (byte)(state + 1 < states ? state + 1 : 0);

                next[dy * w + dx] = nextState;
            }
        }

        // The buffers are swapped, not copied. A State span taken before the step now reads the
        // scratch buffer.
        _cells = next;
        _scratch = cur;
    }
}

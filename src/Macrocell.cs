using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace MellaVel;

public static class Macrocell
{
    internal class NodeLines
    {
        public PatternMetadata Metadata = PatternMetadata.Empty;
        public BigInteger Generation = 0;
        public readonly List<long> Values = new List<long>();
        public readonly List<int> Levels = new List<int>();
        public readonly List<(int, string)> FramesLines = new List<(int, string)>();
        public readonly List<(int, string)> FrameLines = new List<(int, string)>();
    }

    internal sealed class Built : NodeLines
    {
        public int Root;
        public int Level;
        public string Rule = "B3/S23";
    }

    public const string Header = "[M2] (mellavel)";

    public static HashLife Read(byte[] data, int maxMemoryMb = HashLife.DefaultMaxMemoryMb)
    {
        if (data == null) throw new ArgumentNullException(nameof(data));
        return Read(PatternText.Decode(PatternText.Inflate(data)), maxMemoryMb);
    }

    public static HashLife Read(string text, int maxMemoryMb = HashLife.DefaultMaxMemoryMb)
        => Parse(text ?? throw new ArgumentNullException(nameof(text)), maxMemoryMb).hash;

    internal static HashLife ReadWithMetadata(string text, int maxMemoryMb, out PatternMetadata metadata)
    {
        var (hash, built) = Parse(text, maxMemoryMb);
        metadata = built.Metadata;
        return hash;
    }

    // The filled box of one 8x8 leaf, or none when there are no live cells.
    internal static CellBox? BitsBox(ulong bits)
    {
        if (bits == 0) return null;
        int first = -1, last = -1, any = 0;
        for (int r = 0; r < 8; r++)
        {
            // A leaf stores row r in bits 8r to 8r+7, with column c at bit c of that byte. For
            // example, bits = 0x0600 is row 1, columns 1-2, giving the box (1,1)-(2,1).
            int row = (int)((bits >> (8 * r)) & 0xFF);
            if (row == 0) continue;
            if (first < 0) first = r;
            last = r;
            any |= row;
        }
        int left = 0, right = 7;
        while ((any & (1 << left)) == 0) left++;
        while ((any & (1 << right)) == 0) right--;
        return new CellBox(left, first, right, last);
    }

    // The rule, the generation, the metadata and the filled box, all read off
    // the text with no universe behind them: the box comes from the file's
    // tree, not from the cells it draws.
    internal static CellBox? Measure(string text, out string rule, out BigInteger generation,
                                     out PatternMetadata metadata)
    {
        var lines = TextLines.Split(text);
        int header = HeaderLine(lines);
        var nodes = new BoxNodes();
        var built = new NodeLines();   // the generation, plus any frames line to skip
        ReadLines(lines, header, nodes, built);
        rule = nodes.Canonical;
        generation = built.Generation;
        metadata = built.Metadata;
        long root = built.Values[built.Values.Count - 1];
        int level = built.Levels[built.Levels.Count - 1];
        // For levels 3 and up, the value is an index into Boxes. Below level 3 it is the raw
        // packed bits.
        CellBox? box = level >= 3 ? nodes.Boxes[(int)root] : BitsBox((ulong)root);
        // The root is centred: a level-N tree starts 2^(N-1) left of the
        // origin, and one row less above it.
        if (box == null) return null;
        // For example, a level-4 tree gives left = -8 and top = -7.
        BigInteger left = -(BigInteger.One << (level - 1)), top = left + 1;
        var inner = box.Value;
        return new CellBox(left + inner.X0, top + inner.Y0, left + inner.X1, top + inner.Y1);
    }

    /// <summary>The root node, normalised the way a simulated tree's root is:
    ///   a level below 3 becomes a leaf, and a level-3 leaf becomes a
    ///   level-4 node with its cells at the centre.</summary>
    private static (int Root, int Level) NormalizeRoot(HashLifeStore store, long value, int level)
    {
        if (level < 3)
        {
            // A level-1 value holds its 2x2 cells at bits 0, 1, 8 and 9, and a level-2 value holds
            // its 4x4 cells at rows 0-3, columns 0-3. Shifting by 27 (row 3, column 3) or by 18
            // (row 2, column 2) moves either block to the centre of the 8x8 leaf.
            value = store.Leaf((ulong)value << (level == 1 ? 27 : 18));
            level = 3;
        }
        int root = (int)value;
        if (level == 3)
        {
            // The masks pick the four 4x4 quadrants: bits & low is nw, >> 4 is ne, >> 32 is sw,
            // and >> 36 is se. Each quadrant goes into the opposite corner of its own leaf, so the
            // four meet at the centre of the new level-4 node.
            ulong bits = store.Bits(root), low = 0x0F0F0F0Ful;
            int a = store.Leaf(HashLifeLeaves.Compose(0, 0, 0, bits & low));
            int b = store.Leaf(HashLifeLeaves.Compose(0, 0, (bits >> 4) & low, 0));
            int c = store.Leaf(HashLifeLeaves.Compose(0, (bits >> 32) & low, 0, 0));
            int d = store.Leaf(HashLifeLeaves.Compose((bits >> 36) & low, 0, 0, 0));
            root = store.Join(a, b, c, d);
            level = 4;
        }
        return (root, level);
    }

    private static (HashLife hash, Built built) Parse(string text, int maxMemoryMb)
    {
        // The rule is known only after the lines are read, so the universe starts with B3/S23 and
        // takes the parsed rule afterwards.
        var hash = new HashLife("B3/S23", maxMemoryMb);
        var built = Build(hash, text);
        hash.Rule = built.Rule;
        hash.Adopt(built.Root, built.Level, built.Generation);
        return (hash, built);
    }

    // Parses the text into `universe`'s own store.
    internal static Built Build(HashLife universe, string text)
    {
        var lines = TextLines.Split(text);
        int header = HeaderLine(lines);
        var nodes = new StoreNodes(universe.Store);
        var built = new Built();
        ReadLines(lines, header, nodes, built);
        (built.Root, built.Level) = NormalizeRoot(universe.Store,
            built.Values[built.Values.Count - 1], built.Levels[built.Levels.Count - 1]);
        built.Rule = nodes.Canonical;
        return built;
    }

    internal static int HeaderLine(List<string> lines)
    {
        int header = 0;
        while (header < lines.Count && TextLines.Strip(lines[header]).Length == 0) header++;
        if (header == lines.Count || !TextLines.Strip(lines[header]).StartsWith("[M2]", StringComparison.Ordinal))
            throw new FormatException("not a Macrocell file: the first line must start with [M2]");
        return header;
    }

    // What a parse builds from the node lines: boxes to measure, or nodes of
    // a store.
    private interface INodes
    {
        long Leaf(ulong bits);
        long Empty(int level);
        long Join(long nw, long ne, long sw, long se, int level);
        void Rule(string text);
    }

    // The measuring parser: a leaf is its filled box, and a join joins its
    // sons' boxes, each moved to its quadrant.
    private sealed class BoxNodes : INodes
    {
        /// <summary>
        /// Empty returns 0 at every level, so a dead son adds nothing to its parent's box.
        /// </summary>
        public readonly List<CellBox?> Boxes = new List<CellBox?> { null };   // 0 is the dead tree
        public string Canonical = "B3/S23";

        public long Leaf(ulong bits)
        {
            Boxes.Add(BitsBox(bits));
            return Boxes.Count - 1;
        }

        public long Empty(int level) => 0;

        public long Join(long nw, long ne, long sw, long se, int level)
        {
            // Each son fills the quadrant its position names.
            BigInteger half = BigInteger.One << (level - 1);
            CellBox? box = Widen(null, Boxes[(int)nw], 0, 0);
            box = Widen(box, Boxes[(int)ne], half, 0);
            box = Widen(box, Boxes[(int)sw], 0, half);
            box = Widen(box, Boxes[(int)se], half, half);
            Boxes.Add(box);
            return Boxes.Count - 1;
        }

        public void Rule(string text) => Canonical = HashLife.CheckedRule(text);

        private static CellBox? Widen(CellBox? box, CellBox? part, BigInteger dx, BigInteger dy)
        {
            if (part == null) return box;
            var shifted = new CellBox(part.Value.X0 + dx, part.Value.Y0 + dy,
                                      part.Value.X1 + dx, part.Value.Y1 + dy);
            if (box == null) return shifted;
            var whole = box.Value;
            return new CellBox(BigInteger.Min(whole.X0, shifted.X0), BigInteger.Min(whole.Y0, shifted.Y0),
                               BigInteger.Max(whole.X1, shifted.X1), BigInteger.Max(whole.Y1, shifted.Y1));
        }
    }

    // Fills a HashLifeStore in place, one node per line: a join's sons are
    // already built when its line is read.
    private sealed class StoreNodes : INodes
    {
        private readonly HashLifeStore _store;
        public string Canonical = "B3/S23";

        public StoreNodes(HashLifeStore store) { _store = store; }

        public long Leaf(ulong bits) => _store.Leaf(bits);
        public long Empty(int level) => _store.Empty(level);
        public long Join(long nw, long ne, long sw, long se, int level)
            => _store.Join((int)nw, (int)ne, (int)sw, (int)se);
        public void Rule(string text) => Canonical = HashLife.CheckedRule(text);
    }

    private static void ReadLines(List<string> lines, int start, INodes nodes, NodeLines into)
    {
        // Comment lines other than the rule, the generation and the frame
        // lines are metadata.
        var metadata = new MetadataReader();
        BigInteger generation = BigInteger.Zero;
        // values and levels run in parallel: node number k is entry k-1. Leaves and levels 1 and 2
        // take numbers just like joins.
        var values = into.Values;      // a leaf's bits, a node's value
        var levels = into.Levels;      // 3 for leaves, the join's for joins
        for (int i = start + 1; i < lines.Count; i++)
        {
            int number = i + 1;
            string line = TextLines.Strip(lines[i]);
            if (line.Length == 0) continue;
            if (line[0] == '#')
            {
                if (line.StartsWith("#R", StringComparison.Ordinal))
                {
                    // A rule that is refused is reported with its line.
                    try { nodes.Rule(TextLines.Strip(line.Substring(2))); }
                    catch (ArgumentException ex)
                    { throw new FormatException($"line {number}: {ex.Message}", ex); }
                }
                else if (line.StartsWith("#G", StringComparison.Ordinal))
                    // The recorded generation
                    generation = ParseGeneration(TextLines.Strip(line.Substring(2)), number);
                else if (line.StartsWith("#FRAMES", StringComparison.Ordinal))
                    into.FramesLines.Add((number, line));
                else if (line.StartsWith("#FRAME", StringComparison.Ordinal))
                    into.FrameLines.Add((number, line));
                else
                    metadata.HashLine(line);
                continue;
            }
            if (line[0] == '.' || line[0] == '*' || line[0] == '$')
            {
                values.Add(nodes.Leaf(LeafBits(line, number)));
                levels.Add(3);
                continue;
            }
            long[] fields = NodeFields(line, number);
            long level = fields[0];
            if (level == 1)
            {
                // A cell is 0 or 1.
                if (fields[1] > 1 || fields[2] > 1 || fields[3] > 1 || fields[4] > 1)
                    throw new FormatException($"line {number}: HashLife cells are 0 or 1");
                // These are the positions of the top-left 2x2 cells of a leaf, so level 2 can
                // place its sons with shifts of 2, 16 and 18.
                values.Add(fields[1] | (fields[2] << 1) | (fields[3] << 8) | (fields[4] << 9));
                levels.Add(1);
            }
            else if (level == 2)
            {
                long a = Child(values, levels, fields[1], 1, number, nodes);
                long b = Child(values, levels, fields[2], 1, number, nodes);
                long c = Child(values, levels, fields[3], 1, number, nodes);
                long d = Child(values, levels, fields[4], 1, number, nodes);
                values.Add(a | (b << 2) | (c << 16) | (d << 18));
                levels.Add(2);
            }
            else if (level == 3)
            {
                long a = Child(values, levels, fields[1], 2, number, nodes);
                long b = Child(values, levels, fields[2], 2, number, nodes);
                long c = Child(values, levels, fields[3], 2, number, nodes);
                long d = Child(values, levels, fields[4], 2, number, nodes);
                values.Add(nodes.Leaf(HashLifeLeaves.Compose((ulong)a, (ulong)b, (ulong)c, (ulong)d)));
                levels.Add(3);
            }
            else if (level >= 4)
            {
                // The level is refused before the int cast, and a saturated long.MaxValue is
                // refused here too.
                if (level > HashLife.MaxLevel)
                    throw new FormatException($"line {number}: level {level} is past the deepest tree, level 512");
                int deeper = (int)level;
                long a = Child(values, levels, fields[1], deeper - 1, number, nodes);
                long b = Child(values, levels, fields[2], deeper - 1, number, nodes);
                long c = Child(values, levels, fields[3], deeper - 1, number, nodes);
                long d = Child(values, levels, fields[4], deeper - 1, number, nodes);
                values.Add(nodes.Join(a, b, c, d, deeper));
                levels.Add(deeper);
            }
            else
                throw new FormatException($"line {number}: level must be at least 1");
        }
        if (values.Count == 0)
            throw new FormatException("Macrocell file has no nodes");
        into.Generation = generation;
        into.Metadata = metadata.Result();
    }

    // '#G' - the generation as decimal digits, and nothing else.
    internal static BigInteger ParseGeneration(string text, int number)
    {
        if (text.Length == 0)
            throw new FormatException($"line {number}: #G needs a generation in digits");
        for (int i = 0; i < text.Length; i++)
            if (text[i] < '0' || text[i] > '9')
                throw new FormatException($"line {number}: #G needs a generation in digits, got '{text}'");
        // With the digits checked above, the text carries no sign, spaces or separators.
        return BigInteger.Parse(text, NumberStyles.None, CultureInfo.InvariantCulture);
    }

    // The five fields of a node line: its level, then the node numbers of its
    // four quadrants, nw then ne then sw then se.
    internal static long[] NodeFields(string line, int number)
    {
        var fields = new long[5];
        int n = 0;
        int at = 0;
        while (at < line.Length)
        {
            if (TextLines.IsSpace(line[at])) { at++; continue; }
            if (n == 5)
                throw new FormatException($"line {number}: expected a leaf or 'level nw ne sw se'");
            long value = 0;
            for (; at < line.Length && !TextLines.IsSpace(line[at]); at++)
            {
                char c = line[at];
                if (c < '0' || c > '9')
                    throw new FormatException($"line {number}: expected a leaf or 'level nw ne sw se'");
                // A count too large for a long reads as long.MaxValue, which
                // the caller refuses.
                value = value > (long.MaxValue - 9) / 10 ? long.MaxValue : value * 10 + (c - '0');
            }
            fields[n++] = value;
        }
        if (n != 5)
            throw new FormatException($"line {number}: expected a leaf or 'level nw ne sw se'");
        return fields;
    }

    // A node number names any earlier node of the level asked for; 0 is the
    // dead node, plain empty bits below level 3.
    private static long Child(List<long> values, List<int> levels, long index, int level, int number,
                              INodes nodes)
    {
        if (index == 0)
        {
            if (level < 3) return 0;
            return nodes.Empty(level);
        }
        // An index past the nodes so far also catches long.MaxValue from a saturated field, before
        // the int cast.
        if (index > values.Count)
            throw new FormatException($"line {number}: node {index} is not defined yet");
        int found = levels[(int)index - 1];
        // A son of the wrong level is refused rather than placed.
        if (found != level)
            throw new FormatException($"line {number}: node {index} has level {found}, not {level}");
        return values[(int)index - 1];
    }

    // 8 rows of 8 cells: '*' is alive, '.' is dead, and '$' ends a row, the
    // next one starting at the left.
    internal static ulong LeafBits(string line, int number)
    {
        ulong bits = 0;
        int row = 0, column = 0;
        foreach (char c in line)
        {
            if (c == '$')
            {
                row++; column = 0;
                // One trailing '$' after the eighth row is allowed; a ninth '$' is refused.
                if (row > 8) throw new FormatException($"line {number}: a leaf has at most 8 rows");
                continue;
            }
            // Only a cell after eight full rows reaches this check.
            if (row == 8) throw new FormatException($"line {number}: a leaf has at most 8 rows");
            if ((c != '.' && c != '*') || column == 8)
                throw new FormatException($"line {number}: leaf rows hold at most 8 of '.' and '*'");
            if (c == '*') bits |= 1UL << (8 * row + column);
            column++;
        }
        return bits;
    }

    public static string Write(HashLife universe) => Write(universe, null);

    public static string Write(HashLife universe, PatternMetadata? metadata)
    {
        if (universe == null) throw new ArgumentNullException(nameof(universe));
        var text = new StringBuilder();
        text.Append(Header).Append('\n');
        text.Append("#R ").Append(universe.Rule).Append('\n');
        // A pattern at generation 0 writes no #G line.
        BigInteger generation = universe.Generation;
        // A negative generation is not written either.
        if (generation.Sign > 0)
            text.Append("#G ").Append(generation.ToString(CultureInfo.InvariantCulture)).Append('\n');
        foreach (var line in PatternMetadata.Lines(metadata))
            text.Append(line).Append('\n');
        // The nodes of the pattern's own tree alone, children before parents.
        var lines = new List<string>();
        var (root, level) = universe.Minimal();
        WriteTree(universe.Store, root, level, lines, new Dictionary<int, int>());
        foreach (string line in lines) text.Append(line).Append('\n');
        return text.ToString();
    }

    /// <summary>Appends the tree's lines, children before parents, and returns
    /// the root's line number; 0 stands for an empty child.</summary>
    private static int WriteTree(HashLifeStore store, int root, int level, List<string> nodes,
                                 Dictionary<int, int> index)
    {
        if (index.TryGetValue(root, out int number)) return number;
        if (level == 3)
        {
            // Line numbers are 1-based: a line's number is the list's count right after it is
            // added.
            nodes.Add(LeafLine(store.Bits(root)));
            index[root] = nodes.Count;
            return nodes.Count;
        }
        // An explicit stack rather than recursion: trees run up to level 512.
        var pending = new Stack<(int Node, int Level, bool Emit)>();
        pending.Push((root, level, false));
        var line = new StringBuilder();
        while (pending.Count > 0)
        {
            var (node, nodeLevel, emit) = pending.Pop();
            // A node reached twice, either shared inside this tree or written by an earlier call
            // with the same index, is written only once.
            if (index.ContainsKey(node)) continue;
            if (nodeLevel == 3)
            {
                nodes.Add(LeafLine(store.Bits(node)));
                index[node] = nodes.Count;
                continue;
            }
            // An empty son is written as 0 and never visited. The reader maps 0 back to an empty
            // node of that level.
            int empty = store.Empty(nodeLevel - 1);
            if (emit)
            {
                line.Clear();
                line.Append(nodeLevel.ToString(CultureInfo.InvariantCulture));
                for (int q = 0; q < 4; q++)
                {
                    int kid = store.Kid(node, q);
                    line.Append(' ').Append((kid == empty ? 0 : index[kid]).ToString(CultureInfo.InvariantCulture));
                }
                nodes.Add(line.ToString());
                index[node] = nodes.Count;
                continue;
            }
            // The emit entry is pushed under the sons, so every son is written and numbered before
            // the parent's line reads index[kid]. The sons are pushed se first, so nw is popped
            // and written first.
            pending.Push((node, nodeLevel, true));
            for (int q = 3; q >= 0; q--)
            {
                int kid = store.Kid(node, q);
                if (kid != empty) pending.Push((kid, nodeLevel - 1, false));
            }
        }
        return index[root];
    }

    // A leaf line leaves out trailing empty rows and the dead cells right of
    // each row's last live one.
    private static string LeafLine(ulong bits)
    {
        int bottom = -1;
        for (int r = 0; r < 8; r++)
            if (((bits >> (8 * r)) & 0xFF) != 0) bottom = r;
        // An empty leaf is written as "$", which LeafBits reads back as 0.
        if (bottom < 0) return "$";
        var line = new StringBuilder();
        for (int r = 0; r <= bottom; r++)
        {
            // The loop stops once no live cells remain to the right. For example, row bits 0b101
            // give "*.*". An empty row gives no cells, only its '$'.
            for (int row = (int)((bits >> (8 * r)) & 0xFF), c = 0; row >> c != 0; c++)
                line.Append(((row >> c) & 1) != 0 ? '*' : '.');
            line.Append('$');
        }
        return line.ToString();
    }

    // A timeline's step is below 2^4096.
    private static readonly BigInteger StepLimit = BigInteger.One << 4096;

    /// <summary>Reads a written timeline with the normalisation Read uses.</summary>
    public static MacrocellTimeline ReadTimeline(byte[] data,
                                                 int maxMemoryMb = HashLife.DefaultMaxMemoryMb)
    {
        if (data == null) throw new ArgumentNullException(nameof(data));
        return ReadTimeline(PatternText.Decode(PatternText.Inflate(data)), maxMemoryMb);
    }

    public static MacrocellTimeline ReadTimeline(string text, int maxMemoryMb = HashLife.DefaultMaxMemoryMb)
    {
        if (text == null) throw new ArgumentNullException(nameof(text));
        var (hash, built) = Parse(text, maxMemoryMb);
        var frames = TimelineFrames(hash.Store, built);
        if (frames == null)
            throw new FormatException("not a timeline: the file has no #FRAMES line");
        var step = frames.Value.step;
        var entries = frames.Value.entries;
        // The frames are snapshots of this universe, on nodes already in its
        // store.
        var snapshots = new List<HashLifeSnapshot>(entries.Count);
        foreach (var entry in entries)
            snapshots.Add(hash.SnapshotAt(entry.Node, entry.Level, entry.Generation));
        return new MacrocellTimeline(hash, snapshots, step, built.Metadata);
    }

    /// <summary>The timeline's declared step, its frames with their generations
    /// exact, and their nodes normalised.</summary>
    internal static (BigInteger step, List<(int Node, int Level, BigInteger Generation)> entries)? TimelineFrames(
        HashLifeStore store, NodeLines parsed)
    {
        if (parsed.FramesLines.Count == 0) return null;
        if (parsed.FramesLines.Count > 1)
            throw new FormatException($"line {parsed.FramesLines[1].Item1}: a second #FRAMES line");
        var (framesLine, framesText) = parsed.FramesLines[0];
        var head = TextLines.SplitSpace(framesText.Substring("#FRAMES".Length));
        if (head.Count != 3)
            throw new FormatException($"line {framesLine}: expected '#FRAMES count first step'");
        BigInteger count = Number(head[0], framesLine, "the frame count");
        BigInteger first = Number(head[1], framesLine, "the first generation");
        BigInteger step = Step(head[2], framesLine);
        if (count.IsZero)
            throw new FormatException($"line {framesLine}: a timeline has at least one frame");
        // Each #FRAME line names one frame by index, and every frame needs one.
        var nodes = new Dictionary<BigInteger, BigInteger>();
        foreach (var (number, text) in parsed.FrameLines)
        {
            var tokens = TextLines.SplitSpace(text.Substring("#FRAME".Length));
            if (tokens.Count != 2)
                throw new FormatException($"line {number}: expected '#FRAME index node'");
            BigInteger index = Number(tokens[0], number, "a frame index");
            BigInteger node = Number(tokens[1], number, "a frame's node");
            if (index >= count)
                throw new FormatException($"line {number}: frame {index} is past the {count} frames");
            if (nodes.ContainsKey(index))
                throw new FormatException($"line {number}: frame {index} is given twice");
            // Node numbers are 1-based and 0 is refused: a frame names a written line, never the
            // dead node.
            if (node.IsZero || node > parsed.Values.Count)
                throw new FormatException($"line {number}: the file has no node {node}");
            nodes[index] = node;
        }
        if (nodes.Count != count)
        {
            // This finds the lowest frame index with no #FRAME line.
            BigInteger missing = 0;
            while (nodes.ContainsKey(missing)) missing += 1;
            throw new FormatException($"the timeline has no #FRAME line for frame {missing}");
        }
        var entries = new List<(int Node, int Level, BigInteger Generation)>();
        // nodes.Count equals count here, so count fits in an int. Every index from 0 to count-1 is
        // present, because indexes are below count and none repeats.
        for (int k = 0; k < (int)count; k++)
        {
            int n = (int)nodes[k] - 1;
            var (node, storedLevel) = NormalizeRoot(store, parsed.Values[n], parsed.Levels[n]);
            // Frame k sits at first + k*step.
            entries.Add((node, storedLevel, first + k * step));
        }
        return (step, entries);
    }

    // One unsigned decimal of any size, in ASCII digits only.
    internal static BigInteger Number(string text, int number, string what)
    {
        for (int i = 0; i < text.Length; i++)
            if (text[i] < '0' || text[i] > '9')
                throw new FormatException($"line {number}: {what} must be ASCII digits, got '{text}'");
        // An empty token passes the digit loop untouched, so it is refused here.
        if (text.Length == 0)
            throw new FormatException($"line {number}: {what} must be ASCII digits");
        return BigInteger.Parse(text, NumberStyles.None, CultureInfo.InvariantCulture);
    }

    // A step's text: digits, or BASE '^' POWER, at least 1 and below StepLimit.
    internal static BigInteger Step(string text, int number)
    {
        BigInteger result;
        int caret = text.IndexOf('^');
        if (caret >= 0)
        {
            BigInteger b = Number(text.Substring(0, caret), number, "a step's base");
            BigInteger exponent = Number(text.Substring(caret + 1), number, "a step's exponent");
            // A zero exponent or a base of 1 gives 1, a base of 0 gives 0; any
            // other power is refused before Pow when even its lower bound
            // reaches 2^4096.
            if (exponent.IsZero || b.IsOne) result = BigInteger.One;
            else if (b.IsZero) result = BigInteger.Zero;
            else
            {
                // BitLength(b) - 1 is floor(log2 b), so b^e is at least 2^((BitLength(b)-1)*e).
                // For b >= 2 that factor is at least 1, so a passing exponent is below 4096 and
                // fits the int cast. For example, 2^12 gives 1*12 < 4096 and then 4096. Results
                // still at or above 2^4096, such as 3^4095, are caught below.
                if ((BitLength(b) - 1) * exponent >= 4096)
                    throw new FormatException(
                        $"line {number}: the step {text} is not below 2^4096");
                result = BigInteger.Pow(b, (int)exponent);
            }
        }
        else result = Number(text, number, "the step");
        // This refuses a plain 0 and a power with base 0.
        if (result.Sign <= 0 || result >= StepLimit)
            throw new FormatException(
                $"line {number}: the step must be at least 1 and below 2^4096");
        return result;
    }

    private static long BitLength(BigInteger value)
    {
        // The count of significant bits of a non-negative value; the sign
        // byte is skipped.
        long bits = 0;
        // ToByteArray is little-endian two's complement, so a value whose top byte has its high
        // bit set gains a trailing 0 byte. For example, 255 gives [FF, 00]: high becomes 0 and the
        // result is 8 bits. A value of 0 gives 0 bits.
        byte[] bytes = value.ToByteArray();
        int high = bytes.Length - 1;
        while (high > 0 && bytes[high] == 0) high--;   // the sign byte
        for (int mask = bytes[high]; mask != 0; mask >>= 1) bits++;
        return bits + 8L * high;
    }

    // The integer e-th root of n, by Newton's method.
    private static BigInteger RootOf(BigInteger n, int e)
    {
        // The first guess is 2^ceil(bits/e), which is never below the true root, so Newton's steps
        // only fall and stop at the floor. For example, n = 27 and e = 3 give 5 bits, so the guess
        // is 2^2 = 4. The next value is (8 + 27/16)/3 = 3, then (6 + 27/9)/3 = 3, which is
        // returned.
        var guess = BigInteger.One << (int)((BitLength(n) + e - 1) / e);
        while (true)
        {
            var next = ((e - 1) * guess + n / BigInteger.Pow(guess, e - 1)) / e;
            if (next >= guess) return guess;
            guess = next;
        }
    }

    /// <summary>The step read as a power of an integer - n^e with the greatest
    /// e - or (step, 1) when it is no such power; a step of 1 is 2^0.</summary>
    internal static (BigInteger Base, int Power) Power(BigInteger step)
    {
        // A step of 1 is still written as BASE^POWER, "2^0", which Step reads back as 1.
        if (step.IsOne) return (2, 0);
        // A base of at least 2 limits e to log2(step), and the largest e is tried first. For
        // example, 4096 has 13 bits, and e = 12 gives the root 2, so the result is (2, 12).
        for (int e = (int)BitLength(step) - 1; e > 1; e--)
        {
            BigInteger root = RootOf(step, e);
            if (BigInteger.Pow(root, e) == step) return (root, e);
        }
        return (step, 1);
    }

    /// <summary>Writes a timeline - the frames in order, each an owned snapshot
    /// of the universe, evenly spaced in generations.</summary>
    public static string WriteTimeline(HashLife universe,
        IReadOnlyList<HashLifeSnapshot> frames, PatternMetadata? metadata = null)
    {
        if (universe == null) throw new ArgumentNullException(nameof(universe));
        if (frames == null) throw new ArgumentNullException(nameof(frames));
        if (frames.Count == 0)
            throw new ArgumentException("a timeline needs at least one frame", nameof(frames));
        foreach (var frame in frames)
        {
            if (frame == null || frame.Owner != universe)
                throw new ArgumentException("every frame must be a snapshot of the universe being written", nameof(frames));
            if (frame.Released)
                throw new ArgumentException("a released snapshot holds no cells to write", nameof(frames));
        }
        // A single frame takes a step of 1.
        BigInteger step = frames.Count > 1
            ? frames[1].Generation - frames[0].Generation : BigInteger.One;
        for (int k = 1; k < frames.Count; k++)
            if (frames[k].Generation - frames[k - 1].Generation != step)
                throw new ArgumentException("a timeline's frames are evenly spaced in generations", nameof(frames));
        if (step.Sign <= 0 || step >= StepLimit)
            throw new ArgumentException(
                $"a timeline's step is at least 1 and below 2^4096, not {step}", nameof(frames));
        var (baseValue, power) = Power(step);

        var text = new StringBuilder();
        text.Append(Header).Append('\n');
        text.Append("#R ").Append(universe.Rule).Append('\n');
        // #G records the last frame's generation, not the first.
        BigInteger last = frames[frames.Count - 1].Generation;
        if (last.Sign > 0)
            text.Append("#G ").Append(last.ToString(CultureInfo.InvariantCulture)).Append('\n');
        text.Append("#FRAMES ").Append(frames.Count.ToString(CultureInfo.InvariantCulture)).Append(' ')
            .Append(frames[0].Generation.ToString(CultureInfo.InvariantCulture)).Append(' ')
            .Append(baseValue.ToString(CultureInfo.InvariantCulture)).Append('^')
            .Append(power.ToString(CultureInfo.InvariantCulture)).Append('\n');
        // The metadata follows the #FRAMES line.
        foreach (var line in PatternMetadata.Lines(metadata))
            text.Append(line).Append('\n');

        // One shared file, children before parents: each frame's tree shares
        // nodes with the one before it, so a timeline of N mostly-dead frames
        // is close to one frame's nodes plus N small roots.
        var store = universe.Store;
        var lines = new List<string>();
        // One index serves every frame, so a node shared by frames is written once. numbers[k] is
        // the line of frame k's root.
        var index = new Dictionary<int, int>();
        var numbers = new int[frames.Count];
        for (int k = 0; k < frames.Count; k++)
        {
            var (frame, frameLevel) = universe.Minimal(frames[k].RootNode, frames[k].Level);
            numbers[k] = WriteTree(store, frame, frameLevel, lines, index);
        }
        int root = numbers[numbers.Length - 1];
        // A reader takes the last line as the universe's tree: when the last
        // frame's tree is not the last line, a copy of its line ends the file.
        if (root != lines.Count) lines.Add(lines[root - 1]);
        foreach (var line in lines) text.Append(line).Append('\n');
        for (int k = 0; k < numbers.Length; k++)
            text.Append("#FRAME ").Append(k.ToString(CultureInfo.InvariantCulture)).Append(' ')
                .Append(numbers[k].ToString(CultureInfo.InvariantCulture)).Append('\n');
        return text.ToString();
    }
}

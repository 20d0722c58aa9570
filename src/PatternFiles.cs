using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text;

namespace MellaVel;

/// <summary>
/// Reading of the pattern files: Plaintext, RLE, Macrocell, Life 1.05 and Life 1.06, MCell, and PNG and BMP images.
/// </summary>
public static class PatternFiles
{
    /// <summary>The name of each format.</summary>
    public static string FormatName(PatternFormat format) => format switch
    {
        PatternFormat.Rle => "rle",
        PatternFormat.Macrocell => "macrocell",
        PatternFormat.Plaintext => "plaintext",
        PatternFormat.Life105 => "life-1.05",
        PatternFormat.Life106 => "life-1.06",
        PatternFormat.Png => "png",
        PatternFormat.Bmp => "bmp",
        PatternFormat.MCell => "mcell",
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, "unknown pattern format"),
    };

    /// <summary>Decides which of the supported pattern formats <paramref name="data"/> is in.</summary>
    /// <exception cref="FormatException">The bytes are not a supported pattern file.</exception>
    /// <remarks>
    /// Compressed data is inflated first and the format is decided from the inflated bytes.
    /// </remarks>
    public static PatternFormat Detect(byte[] data) => Recognize(data).Format;

    /// <summary>Decides which of the supported pattern formats <paramref name="text"/> is in.</summary>
    /// <exception cref="FormatException">The text is not a supported pattern file.</exception>
    public static PatternFormat Detect(string text) => Recognize(text).Format;

    /// <summary>Reads a pattern as decoded cells over its bounding box.</summary>
    /// <param name="data">A pattern file in one of the supported formats, compressed or not.</param>
    /// <param name="maxCells">
    /// The largest pattern accepted, in cells, measured before it is decoded; <see langword="null"/> lifts this limit,
    /// leaving only what one array holds.
    /// </param>
    /// <param name="trim">
    /// <see langword="false"/> decodes the pattern over the extent its file gives it; <see langword="true"/> trims it to
    /// its live cells.
    /// </param>
    /// <exception cref="FormatException">The file is in none of the supported formats, or is malformed.</exception>
    /// <exception cref="ArgumentException">The pattern would exceed <paramref name="maxCells"/> or what one array holds.</exception>
    public static PatternFile Read(byte[] data, long? maxCells = 67108864L, bool trim = false) => Read(Recognize(data), maxCells, trim);

    /// <summary>Reads a pattern from its file's text; <see cref="Read(byte[], long?, bool)"/> decides the format from it.</summary>
    public static PatternFile Read(string text, long? maxCells = 67108864L, bool trim = false) => Read(Recognize(text), maxCells, trim);

    /// <summary>Measures a pattern without keeping its cells: its width, its height, and where it puts itself.</summary>
    /// <inheritdoc cref="Read(byte[], long?, bool)" path="/exception"/>
    public static PatternExtent Measure(byte[] data) => Measure(Recognize(data));

    /// <summary>Measures a pattern as <see cref="Measure(byte[])"/> does, from its file's text.</summary>
    public static PatternExtent Measure(string text) => Measure(Recognize(text));

    /// <summary>
    /// Reads a pattern into a universe of its own.
    /// </summary>
    /// <param name="data">The file, as in Detect: Plaintext, RLE, Macrocell, Life 1.05, Life 1.06, MCell, or an image.</param>
    /// <param name="maxMemoryMb">The memory the universe is given.</param>
    /// <exception cref="FormatException">As Read.</exception>
    /// <exception cref="ArgumentOutOfRangeException">A cell outside the editing box.</exception>
    /// <remarks>
    /// The universe's rule is the pattern's own, or B3/S23 where the pattern names none.
    /// </remarks>
    public static PatternUniverse ReadUniverse(byte[] data, int maxMemoryMb = HashLife.DefaultMaxMemoryMb) =>
        ReadUniverse(Recognize(data), maxMemoryMb);

    /// <summary>Reads a pattern into its own universe, as ReadUniverse from its file's text.</summary>
    public static PatternUniverse ReadUniverse(string text, int maxMemoryMb = HashLife.DefaultMaxMemoryMb) =>
        ReadUniverse(Recognize(text), maxMemoryMb);

    /// <summary>
    /// Reads a pattern into a universe that already exists, as a snapshot of it.
    /// </summary>
    /// <remarks>
    /// The universe's rule is left as it is; the snapshot carries the pattern's own.
    /// </remarks>
    /// <inheritdoc cref="ReadUniverse(byte[], int)" path="/exception"/>
    public static PatternSnapshot ReadSnapshot(HashLife universe, byte[] data)
    {
        // The universe is checked before the data is examined, so a null universe is reported
        // first.
        if (universe is null) throw new ArgumentNullException(nameof(universe));
        return ReadSnapshot(universe, Recognize(data));
    }

    /// <inheritdoc cref="ReadSnapshot(HashLife, byte[])"/>
    public static PatternSnapshot ReadSnapshot(HashLife universe, string text)
    {
        if (universe is null) throw new ArgumentNullException(nameof(universe));
        return ReadSnapshot(universe, Recognize(text));
    }

    /// <summary>A pattern's file read as far as deciding its format, inflated at most once.</summary>
    private readonly struct Recognized
    {
        public readonly PatternFormat Format;
        /// <summary>
        /// Data is null for text formats, and Text is null for images.
        /// </summary>
        public readonly byte[]? Data; // inflated
        public readonly string? Text; // the inflated bytes decoded as text, or the original text

        public Recognized(PatternFormat format, byte[]? data, string? text)
        {
            Format = format;
            Data = data;
            Text = text;
        }
    }

    private static Recognized Recognize(byte[] data)
    {
        if (data is null) throw new ArgumentNullException(nameof(data));
        // Every later test, and the bytes kept in Recognized, are the inflated ones.
        data = PatternText.Inflate(data);

        // An image is recognised by its own bytes.
        if (PngGrid.HasSignature(data)) return new Recognized(PatternFormat.Png, data, null);
        if (PatternImages.IsBmp(data)) return new Recognized(PatternFormat.Bmp, data, null);

        // Any zero byte in data that is no recognised image marks it as binary, and it is refused
        // before being decoded as text.
        if (Array.IndexOf(data, (byte)0) >= 0) throw new FormatException("not a pattern file: the data is binary and no known image");
        return Recognize(PatternText.Decode(data));
    }

    /// <summary>Decides a file's format from its text rather than its name.</summary>
    private static Recognized Recognize(string text)
    {
        if (text is null) throw new ArgumentNullException(nameof(text));
        var lines = TextLines.Split(text);
        var first = "";
        foreach (var line in lines)
        {
            first = TextLines.Strip(line);
            if (first.Length > 0) break;
        }
        // A file of only blank lines is refused here, so later readers can count on a non-blank
        // first line.
        if (first.Length == 0) throw new FormatException("the pattern file is empty");

        PatternFormat format;
        // Labels are matched ordinally and only as prefixes of the first non-blank line. A '!'
        // first character means Plaintext even without "Name:".
        if (first.StartsWith("[M2]", StringComparison.Ordinal)) format = PatternFormat.Macrocell;
        else if (first.StartsWith("#Life 1.05", StringComparison.Ordinal)) format = PatternFormat.Life105;
        else if (first.StartsWith("#Life 1.06", StringComparison.Ordinal)) format = PatternFormat.Life106;
        else if (first.StartsWith("#MCell", StringComparison.Ordinal)) format = PatternFormat.MCell;
        else if (first[0] == '!') format = PatternFormat.Plaintext;
        else format = Unlabeled(lines);
        return new Recognized(format, null, text);
    }

    /// <summary>How unlabelled files (RLE and Plaintext) are told apart by their text.</summary>
    private static PatternFormat Unlabeled(List<string> lines)
    {
        bool lifeCells = true;      // every character so far is '.', 'O' or '*'
        string? header = null;      // the first line not a '#' comment: an RLE header, if the pattern has one
        foreach (var line in lines)
        {
            var text = TextLines.Strip(line);
            if (text.Length == 0) continue;
            // Only the first line not starting with '#' can be an RLE header. '#' lines still go
            // through the character test below, so any '#' line makes lifeCells false.
            if (header is null && text[0] != '#') header = text;
            foreach (var c in text)
            {
                if (c is '.' or 'O' or '*') continue;
                lifeCells = false;
            }
        }
        // A recognised header decides RLE even when the body would pass as Plaintext. Otherwise
        // any character besides '.', 'O' and '*' also means RLE, so ".O.\n..O\nOOO" is Plaintext
        // with no '!' line.
        if (header is not null && Patterns.IsRleHeader(header)) return PatternFormat.Rle;
        if (!lifeCells) return PatternFormat.Rle;
        // A file of nothing but dots and cells is Plaintext.
        return PatternFormat.Plaintext;
    }

    /// <summary>
    /// Each maximal stretch of 'O' or '*' becomes one run, closed by a '.' or by the end of the
    /// row. ".OO.O" at x gives a run of 2 at x+1 and a run of 1 at x+4. Any other character, a
    /// space included, is refused.
    /// </summary>
    private static void RowRuns(string row, BigInteger x, BigInteger y, int number, bool plaintext, LiveRuns runs)
    {
        int start = -1;
        for (int i = 0; i < row.Length; i++)
        {
            var c = row[i];
            if (c == 'O' || c == '*') { if (start < 0) start = i; }
            else if (c == '.') { if (start >= 0) { runs.Add(new LiveRun(x + start, y, i - start)); start = -1; } }
            else throw new FormatException($"line {number}: '{c}' is not a cell ('.' dead, '{(plaintext ? "O*" : "*O")}' alive)");
        }
        if (start >= 0) runs.Add(new LiveRun(x + start, y, row.Length - start));
    }

    /// <summary>
    /// A Plaintext pattern as runs of live cells, with the width and height of the rectangle it is drawn in;
    /// <paramref name="keep"/> false drops the runs and keeps only their extent.
    /// </summary>
    private static PatternFiles.LiveRuns Plaintext(string text, bool keep)
    {
        var meta = new MetadataReader();
        var found = new PatternFiles.LiveRuns(keep);
        var lines = TextLines.Split(text);
        // This counts every non-comment line, blank ones included, and is the y of the next row;
        // '!' lines do not advance it.
        long y = 0;
        for (int n = 0; n < lines.Count; n++)
        {
            var line = TextLines.Strip(lines[n]);
            if (line.Length > 0 && line[0] == '!')
            {
                var comment = line[1..];
                if (comment.StartsWith("Name:", StringComparison.Ordinal)) meta.Name(comment[5..]);
                else if (comment.StartsWith("Author:", StringComparison.Ordinal)) meta.Author(comment[7..]);
                else meta.Comment(comment);
                continue;
            }
            var row = TextLines.StripEnd(lines[n]);
            RowRuns(row, BigInteger.Zero, y, n + 1, plaintext: true, found);
            y++;
            // Height reaches only the last non-empty row, so trailing blank lines add nothing,
            // while blank lines between rows still count. Width is the longest row once trailing
            // whitespace is removed.
            if (row.Length > 0) { found.Width = Math.Max(found.Width, row.Length); found.Height = y; }
        }
        found.Metadata = meta.Result();
        return found;
    }

    /// <summary>A signed, possibly negative coordinate of a Life file.</summary>
    private static bool TrySigned(string text, out BigInteger value)
    {
        value = BigInteger.Zero;
        bool negative = text.Length > 0 && text[0] == '-';
        int start = negative ? 1 : 0;
        // A lone "-" or an empty word is refused, as is a '+' sign or any character outside '0' to
        // '9'. "-0" reads as 0, and there is no limit on length.
        if (start == text.Length) return false;
        for (int i = start; i < text.Length; i++) if (text[i] is < '0' or > '9') return false;
        value = BigInteger.Parse(text[start..], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture);
        if (negative) value = -value;
        return true;
    }

    /// <summary>A Life file's own "x y" cell or block coordinate.</summary>
    private static (BigInteger X, BigInteger Y) Cell(string text, int number, string what)
    {
        var words = TextLines.SplitSpace(text);
        // Exactly two words are required, so a third word, even a comment, is refused.
        if (words.Count == 2 && TrySigned(words[0], out var x) && TrySigned(words[1], out var y)) return (x, y);
        throw new FormatException($"line {number}: {what} needs two integers 'x y', got '{text}'");
    }

    /// <summary>
    /// A Life 1.05 or 1.06 rule written as its survival and birth digits "S/B", rewritten as "B/S";
    /// anything else is returned unchanged.
    /// </summary>
    internal static string? LifeRule(string value)
    {
        int slash = value.IndexOf('/');
        // Only a value with exactly one slash is read as rule digits; a value with no slash or
        // several is returned unchanged.
        if (slash >= 0 && value.LastIndexOf('/') == slash)
        {
            var survival = new bool[9];
            var birth = new bool[9];
            bool valid = true;
            for (int i = 0; i < value.Length && valid; i++)
            {
                var c = value[i];
                if (i == slash) continue;
                // Digits before the slash are the file's survival counts and end up after "S";
                // those after it become the birth counts after "B". For example "23/3" becomes
                // "B3/S23", and "/3" becomes "B3/S". A 9 or any other character leaves the value
                // unchanged.
                if (c is < '0' or > '8') valid = false;
                else if (i < slash) survival[c - '0'] = true;
                else birth[c - '0'] = true;
            }
            if (valid)
            {
                var b = new StringBuilder("B");
                for (int n = 0; n < 9; n++) if (birth[n]) b.Append((char)('0' + n));
                b.Append("/S");
                for (int n = 0; n < 9; n++) if (survival[n]) b.Append((char)('0' + n));
                return b.ToString();
            }
        }
        return value;
    }

    /// <summary>A Life 1.05 file ("#P x y" blocks of rows of '.' and '*', with '#D', '#C', '#N' and '#R' lines) or a Life 1.06 file (one "x y" cell per line, '#' comments).</summary>
    private static PatternFiles.LiveRuns Life(string text, bool blocks, bool keep)
    {
        var lines = TextLines.Split(text);
        // Recognize has already found a non-blank indicator line, so this scan stops before the
        // end of the list.
        int k = 0; while (TextLines.Strip(lines[k]).Length == 0) k++; // the indicator line itself
        var meta = new MetadataReader();
        var found = new PatternFiles.LiveRuns(keep);
        BigInteger x0 = BigInteger.Zero, y0 = BigInteger.Zero; long row = 0;
        for (int i = k + 1; i < lines.Count; i++)
        {
            int number = i + 1;
            var line = TextLines.Strip(lines[i]);
            if (line.Length > 0 && line[0] == '#')
            {
                // The key is the first two characters. "#N" sets the rule to B3/S23. Unknown keys,
                // and "#P" in a Life 1.06 file, are skipped.
                string key = line.Length >= 2 ? line[..2] : line;
                string value = TextLines.Strip(line.Length >= 2 ? line[2..] : "");
                if (key == "#D" || key == "#C") meta.Comment(value);
                else if (key == "#N") found.Rule = "B3/S23";
                else if (key == "#R" && value.Length > 0) found.Rule = LifeRule(value); // an empty "#R" leaves the rule as it is
                else if (key == "#P" && blocks)
                {
                    var at = Cell(value, number, "#P");
                    x0 = at.X; y0 = at.Y; row = 0;
                }
                continue;
            }
            // In a block every non-comment line advances the row, a blank one included. "#P"
            // restarts the row count, and rows before any "#P" are placed from (0, 0).
            if (blocks) { RowRuns(TextLines.StripEnd(lines[i]), x0, y0 + row, number, plaintext: false, found); row++; }
            else if (line.Length > 0)
            {
                var cell = Cell(line, number, "a cell");
                found.Add(new LiveRun(cell.X, cell.Y, 1));
            }
        }
        found.Metadata = meta.Result();
        return found;
    }

    /// <summary>
    /// Only Plaintext and the two Life formats are read as runs; callers dispatch every other
    /// format before reaching this.
    /// </summary>
    private static PatternFiles.LiveRuns Runs(PatternFiles.Recognized found, bool keep = true) => found.Format switch
    {
        PatternFormat.Plaintext => Plaintext(found.Text!, keep),
        PatternFormat.Life105 => Life(found.Text!, blocks: true, keep),
        PatternFormat.Life106 => Life(found.Text!, blocks: false, keep),
        _ => throw new InvalidOperationException(FormatName(found.Format) + " is not read as runs"),
    };

    /// <summary>
    /// Refuses a pattern holding more cells than <paramref name="maxCells"/> allows, or more than one array holds.
    /// </summary>
    private static void Check(BigInteger width, BigInteger height, long? maxCells)
    {
        // The products are BigInteger and cannot overflow. The caller's limit is tested first, and
        // the int.MaxValue cap holds even when maxCells is null.
        if (maxCells is not null && width * height > maxCells.Value)
            throw new ArgumentException($"the pattern is {width} x {height} cells, past the limit of {maxCells.Value}");
        if (width * height > int.MaxValue)
            throw new ArgumentException($"the pattern is {width} x {height} cells, more than one array holds");
    }

    /// <summary>The 0/1 grid the ordered <paramref name="runs"/> mark out of the <paramref name="width"/> by <paramref name="height"/> window at (<paramref name="x0"/>, <paramref name="y0"/>).</summary>
    private static byte[] Grid(List<LiveRun> runs, BigInteger x0, BigInteger y0, int width, int height)
    {
        // Check has already bounded width * height by int.MaxValue, and the long product keeps the
        // multiplication itself from overflowing. Each run must lie inside the window or AsSpan
        // throws. A run at window column 3, row 2 of a 5-wide grid fills from index 13.
        var cells = new byte[(long)width * height];
        foreach (var run in runs) cells.AsSpan((int)(run.Y - y0) * width + (int)(run.X - x0), (int)run.Length).Fill(1);
        return cells;
    }

    /// <summary>Trims a decoded <paramref name="cells"/> grid to its live cells.</summary>
    private static PatternFile Trimmed(PatternFormat format, byte[] cells, int width, int height)
    {
        // In this loop left starts at width and only shrinks, ending as the smallest column with
        // a live cell, while right ends as the largest. top is taken at the first live cell, while
        // right is still -1. In a 6-wide grid with cells only in columns 2 and 4, w is 4 - 2 + 1 =
        // 3.
        var (left, top, right, bottom) = (width, -1, -1, -1);
        for (int i = 0; i < height; i++)
            for (int j = 0; j < width; j++)
                if (cells[i * width + j] != 0)
                {
                    if (right < 0) top = i;
                    bottom = i; // ends up the last row holding a cell
                    left = Math.Min(left, j);
                    right = Math.Max(right, j);
                }
        if (top < 0) throw new FormatException("the pattern has no live cells");
        var (w, h) = (right - left + 1, bottom - top + 1);
        var small = new byte[w * h];
        for (int i = 0; i < h; i++) Array.Copy(cells, (top + i) * width + left, small, i * w, w);
        return new PatternFile(format, small, w, h, left, top, null, BigInteger.Zero, PatternMetadata.Empty);
    }

    private static PatternFile Read(PatternFiles.Recognized found, long? maxCells, bool trim)
    {
        var format = found.Format;
        if (format is PatternFormat.Png or PatternFormat.Bmp)
        {
            var image = format == PatternFormat.Png
                ? PngGrid.DecodeLive(found.Data!, maxCells, out int imageWidth, out int imageHeight)
                : PatternImages.BmpLive(found.Data!, maxCells, out imageWidth, out imageHeight);
            if (trim) return Trimmed(format, image, imageWidth, imageHeight);
            return new PatternFile(format, image, imageWidth, imageHeight, 0, 0, null, BigInteger.Zero, PatternMetadata.Empty);
        }
        if (format == PatternFormat.Rle) return ReadRle(found.Text!, maxCells, trim);
        // Macrocell is always decoded over its live box; trim has no effect on it.
        if (format == PatternFormat.Macrocell) return ReadMacrocell(found.Text!, maxCells);
        if (format == PatternFormat.MCell) return ReadMCell(found.Text!, maxCells, trim);

        var live = Runs(found);
        // Untrimmed Plaintext keeps the drawn rectangle from (0, 0), with dead leading rows and
        // columns, and an all-dead drawing gives an all-dead grid. Every other case here is cut to
        // the live bounding box: trimmed Plaintext, and both Life formats whatever trim says.
        if (format == PatternFormat.Plaintext && !trim)
        {
            if (live.Width == 0 || live.Height == 0) throw new FormatException("the plaintext pattern has no cells");
            Check(live.Width, live.Height, maxCells);
            var cells = Grid(live.Runs, 0, 0, (int)live.Width, (int)live.Height);
            return new PatternFile(format, cells, (int)live.Width, (int)live.Height, 0, 0, live.Rule, BigInteger.Zero, live.Metadata);
        }
        var box = live.Box ?? throw new FormatException("the pattern has no live cells");
        var (width, height) = (box.X1 - box.X0 + 1, box.Y1 - box.Y0 + 1);
        Check(width, height, maxCells);
        var grid = Grid(live.Runs, box.X0, box.Y0, (int)width, (int)height);
        return new PatternFile(format, grid, (int)width, (int)height, box.X0, box.Y0, live.Rule, BigInteger.Zero, live.Metadata);
    }

    /// <summary>A Run Length Encoded pattern: decoded over its bounded grid where it names one, else over its own extent.</summary>
    private static PatternFile ReadRle(string text, long? maxCells, bool trim)
    {
        var placed = Patterns.Cxrle(text, out var x, out var y, out var generation);
        var world = Patterns.RleBoundedGrid(text);
        if (world is null)
        {
            // No bounded grid: the pattern is decoded over its own extent, or trimmed to its live cells.
            var whole = Patterns.RleDecode(text, maxCells, trim);
            // Trimming moves the grid to the live box, so the box's corner is added to the
            // position to keep cells where the file puts them.
            if (trim)
            {
                var box = Patterns.RleMeasure(text).Live!.Value;
                x += box.X0; y += box.Y0;
            }
            return new PatternFile(PatternFormat.Rle, whole.Cells, whole.Width, whole.Height, x, y, whole.Rule, generation, Patterns.RleMetadata(text));
        }
        var extent = Patterns.RleMeasure(text);
        // Bounded may rewrite x and y to centre the pattern. It throws before any cell is
        // allocated if the live cells reach past the grid.
        Bounded(world, extent, placed, ref x, ref y, out var left, out var top);
        if (trim)
        {
            var whole = Patterns.RleDecode(text, maxCells, trim: true);
            var box = extent.Live!.Value;
            return new PatternFile(PatternFormat.Rle, whole.Cells, whole.Width, whole.Height, x + box.X0, y + box.Y0, whole.Rule, generation, Patterns.RleMetadata(text), world);
        }
        Check(world.Width, world.Height, maxCells);
        var cells = new byte[(long)world.Width * world.Height];
        // The pattern is drawn at its position relative to the grid's top-left corner, which is (x
        // - left, y - top) in the array.
        Patterns.PlaceRle(text, cells, world.Width, x - left, y - top);
        return new PatternFile(PatternFormat.Rle, cells, world.Width, world.Height, left, top, extent.Rule, generation, Patterns.RleMetadata(text), world);
    }

    /// <summary>
    /// Gives the upper left corner (<paramref name="left"/>, <paramref name="top"/>) of <paramref name="world"/>, centres
    /// (<paramref name="x"/>, <paramref name="y"/>) on the pattern's extent unless <paramref name="placed"/> is set, and
    /// refuses a pattern whose live cells reach past the grid.
    /// </summary>
    internal static void Bounded(BoundedGrid world, RleExtent extent, bool placed, ref BigInteger x, ref BigInteger y, out BigInteger left, out BigInteger top)
    {
        // The grid is centred on the origin, and integer division puts the odd cell on the
        // positive side. A width of 5 spans -2..2; a width of 4 spans -2..1.
        left = -(world.Width / 2);
        top = -(world.Height / 2);
        if (!placed)
        {
            // An unplaced pattern is centred on its declared extent, so a width of 3 gives x = -1.
            x = -BigInteger.Divide(extent.Width, 2);
            y = -BigInteger.Divide(extent.Height, 2);
        }
        // Only live cells are tested, so dead margins of the declared extent may reach past the
        // grid.
        if (extent.Live is { } live
            && (x + live.X0 < left || y + live.Y0 < top || x + live.X1 >= left + world.Width || y + live.Y1 >= top + world.Height))
            throw new ArgumentException($"the pattern reaches past its bounded grid ({world.Suffix})");
    }

    private static byte[] MCellCells(MCellHeader header, BigInteger width, BigInteger height, BigInteger dx, BigInteger dy, long? maxCells)
    {
        Check(width, height, maxCells); // the grid extent, before any cell is decoded
        int w = (int)width;
        var cells = new byte[(long)w * (int)height];
        // Cells take the MCell state byte, not just 1. dx and dy shift file coordinates into the
        // array.
        MCell.Runs(header, (x, y, length, state) => cells.AsSpan((int)(y + dy) * w + (int)(x + dx), (int)length).Fill((byte)state));
        return cells;
    }

    private static PatternFile ReadMCell(string text, long? maxCells, bool trim)
    {
        var header = MCell.ReadHeader(text);
        var extent = MCell.Runs(header);
        var board = header.Board;

        var (px, py, left, top) = (BigInteger.Zero, BigInteger.Zero, BigInteger.Zero, BigInteger.Zero);
        if (board is not null) MCell.Placement(board, extent, out px, out py, out left, out top);
        if (trim)
        {
            if (extent.Live is not CellBox box) throw new FormatException("the pattern has no live cells");
            var width = box.X1 - box.X0 + 1;
            var height = box.Y1 - box.Y0 + 1;
            // Shifting by the negated box corner puts the first live cell at column 0 and row 0.
            // The corner is then added back to the reported position.
            var cells = MCellCells(header, width, height, -box.X0, -box.Y0, maxCells);
            return new PatternFile(PatternFormat.MCell, cells, (int)width, (int)height, px + box.X0, py + box.Y0, header.Rule, BigInteger.Zero, header.Metadata, board);
        }
        if (board is not null)
        {
            // On a board the pattern lands at its placement relative to the board's corner, as in
            // a bounded RLE grid.
            var cells = MCellCells(header, board.Width, board.Height, px - left, py - top, maxCells);
            return new PatternFile(PatternFormat.MCell, cells, board.Width, board.Height, left, top, header.Rule, BigInteger.Zero, header.Metadata, board);
        }

        if (extent.Width.IsZero || extent.Height.IsZero) throw new FormatException("the MCell pattern has no cells");
        // Without a board the cells are decoded from (0, 0) in file coordinates and reported at
        // position zero.
        var decoded = MCellCells(header, extent.Width, extent.Height, BigInteger.Zero, BigInteger.Zero, maxCells);
        return new PatternFile(PatternFormat.MCell, decoded, (int)extent.Width, (int)extent.Height, BigInteger.Zero, BigInteger.Zero, header.Rule, BigInteger.Zero, header.Metadata);
    }

    /// <summary>A Macrocell pattern, decoded over the bounding box of its live cells.</summary>
    private static PatternFile ReadMacrocell(string text, long? maxCells)
    {
        var universe = Macrocell.ReadWithMetadata(text, HashLife.DefaultMaxMemoryMb, out var meta);
        if (universe.BoundingBox is not CellBox box) throw new FormatException("the Macrocell pattern has no live cells");
        var (width, height) = (box.X1 - box.X0 + 1, box.Y1 - box.Y0 + 1);
        Check(width, height, maxCells);
        var cells = universe.CellsAnywhere(box.X0, box.Y0, box.X1, box.Y1);
        return new PatternFile(PatternFormat.Macrocell, cells, (int)width, (int)height, box.X0, box.Y0, universe.Rule, universe.Generation, meta);
    }

    private static PatternExtent Measure(PatternFiles.Recognized found)
    {
        var format = found.Format;
        if (format is PatternFormat.Png or PatternFormat.Bmp)
        {
            var (width, height) = format == PatternFormat.Png ? PngGrid.Measure(found.Data!) : PatternImages.BmpMeasure(found.Data!);
            return new PatternExtent(format, width, height, 0, 0, null, BigInteger.Zero, PatternMetadata.Empty);
        }
        if (format == PatternFormat.Rle) return MeasureRle(found.Text!);
        if (format == PatternFormat.MCell) return MeasureMCell(found.Text!);
        if (format == PatternFormat.Macrocell)
        {
            var box = Macrocell.Measure(found.Text!, out var rule, out var generation, out var meta);
            return Boxed(format, box, rule, generation, meta);
        }

        // Plaintext, Life 1.05 and Life 1.06 are measured from their runs.
        var live = Runs(found, keep: false);
        if (format == PatternFormat.Plaintext)
        {
            // If either side is zero, both are reported as zero.
            bool empty = live.Width == 0 || live.Height == 0;
            // Plaintext's own extent is the rectangle (0,0) to (width-1, height-1).
            return new PatternExtent(format, empty ? BigInteger.Zero : live.Width, empty ? BigInteger.Zero : live.Height, 0, 0, null, BigInteger.Zero, live.Metadata);
        }
        return Boxed(format, live.Box, live.Rule, BigInteger.Zero, live.Metadata);
    }

    private static PatternExtent Boxed(PatternFormat format, CellBox? found, string? rule, BigInteger generation, PatternMetadata metadata)
    {
        if (found is not CellBox box) return new PatternExtent(format, BigInteger.Zero, BigInteger.Zero, 0, 0, rule, generation, metadata);
        return new PatternExtent(format, box.X1 - box.X0 + 1, box.Y1 - box.Y0 + 1, box.X0, box.Y0, rule, generation, metadata);
    }

    private static PatternExtent MeasureRle(string text)
    {
        // The declared box at the position its header implies, centred where none is declared; a bounded grid where one is named.
        var placed = Patterns.Cxrle(text, out var x, out var y, out var generation);
        var extent = Patterns.RleMeasure(text);
        var (width, height) = (extent.Width, extent.Height);
        var world = extent.BoundedGrid;
        if (world is not null)
        {
            // With a bounded grid the reported extent is the whole grid at its corner, not the
            // pattern's box. This call also refuses a pattern that reaches past the grid.
            Bounded(world, extent, placed, ref x, ref y, out var left, out var top);
            (x, y) = (left, top);
            (width, height) = (world.Width, world.Height);
        }
        else if (width.IsZero || height.IsZero) (x, y, height, width) = (0, 0, 0, 0);
        return new PatternExtent(PatternFormat.Rle, width, height, x, y, extent.Rule, generation, Patterns.RleMetadata(text), !extent.Extended, world);
    }

    private static PatternExtent MeasureMCell(string text)
    {
        var header = MCell.ReadHeader(text);
        var extent = MCell.Runs(header);
        var board = header.Board;

        if (board is not null)
        {
            MCell.Placement(board, extent, out _, out _, out var left, out var top);
            return new PatternExtent(PatternFormat.MCell, board.Width, board.Height, left, top, header.Rule, BigInteger.Zero, header.Metadata, header.TwoState, board);
        }
        bool empty = extent.Width.IsZero || extent.Height.IsZero;
        return new PatternExtent(PatternFormat.MCell, empty ? BigInteger.Zero : extent.Width, empty ? BigInteger.Zero : extent.Height, 0, 0, header.Rule, BigInteger.Zero, header.Metadata, header.TwoState);
    }

    private static PatternUniverse ReadUniverse(PatternFiles.Recognized found, int maxMemoryMb)
    {
        // The universe starts on B3/S23 only so it can be created. The pattern's own rule replaces
        // it after the nodes are built and before the root is adopted.
        var universe = new HashLife("B3/S23", maxMemoryMb);
        var read = ReadInto(universe, found);
        universe.Rule = read.Rule;
        universe.Adopt(read.Root, read.Level, read.Generation);
        return new PatternUniverse(found.Format, universe, read.Metadata, Snapshots(universe, read), read.Step);
    }

    private static PatternSnapshot ReadSnapshot(HashLife universe, PatternFiles.Recognized found)
    {
        var read = ReadInto(universe, found);
        // The given universe's rule is not touched; the pattern's rule travels in the snapshot
        // instead.
        var snapshot = universe.SnapshotAt(read.Root, read.Level, read.Generation);
        return new PatternSnapshot(found.Format, snapshot, read.Rule, read.Metadata, Snapshots(universe, read), read.Step);
    }

    private static IReadOnlyList<HashLifeSnapshot> Snapshots(HashLife universe, Reading read)
    {
        // Only Macrocell sets Frames. Every other format gives an empty timeline and leaves Step
        // null.
        if (read.Frames is null) return Array.Empty<HashLifeSnapshot>();
        var snapshots = new HashLifeSnapshot[read.Frames.Count];
        for (int i = 0; i < snapshots.Length; i++)
        {
            var (root, level, generation) = read.Frames[i];
            snapshots[i] = universe.SnapshotAt(root, level, generation);
        }
        return snapshots;
    }

    /// <summary>Reads <paramref name="found"/> into <paramref name="universe"/>'s nodes, with its rule, its metadata and any timeline it holds.</summary>
    private static Reading ReadInto(HashLife universe, PatternFiles.Recognized found)
    {
        var format = found.Format;
        var read = new Reading();
        if (format == PatternFormat.Rle)
        {
            (read.Root, read.Level, read.Generation, read.Rule) = Patterns.BuildRle(universe, found.Text!);
            read.Metadata = Patterns.RleMetadata(found.Text!);
            return read;
        }
        if (format == PatternFormat.Macrocell)
        {
            var built = Macrocell.Build(universe, found.Text!);
            var timeline = Macrocell.TimelineFrames(universe.Store, built);
            read.Root = built.Root; read.Level = built.Level; read.Generation = built.Generation;
            read.Rule = built.Rule; read.Metadata = built.Metadata;
            if (timeline is not null) { read.Step = timeline.Value.step; read.Frames = timeline.Value.entries; }
            return read;
        }
        if (format is PatternFormat.Png or PatternFormat.Bmp)
        {
            var image = format == PatternFormat.Png
                ? PngGrid.DecodeLive(found.Data!, maxCells: null, out var width, out var height)
                : PatternImages.BmpLive(found.Data!, maxCells: null, out width, out height);
            (read.Root, read.Level) = universe.Build(() => universe.SetRect(0, 0, image, width, height, HashLifePasteMode.Or));
            return read;
        }
        if (format == PatternFormat.MCell)
        {
            var header = MCell.ReadHeader(found.Text!);
            // A board is refused when loading into a universe, though Read and Measure accept it.
            if (header.Board is not null) throw new FormatException(MCell.BoardRefusal(header.Board));
            read.Rule = HashLife.CheckedRule(header.Rule);
            read.Metadata = header.Metadata;
            var runs = new LiveRuns(keep: true);
            // Each length passes through MCell.Capped, and the state is dropped, so any state is
            // pasted as live.
            MCell.Runs(header, (x, y, length, state) => runs.Add(new LiveRun(x, y, MCell.Capped(length))));
            (read.Root, read.Level) = universe.Build(() => Place(universe, runs));
            return read;
        }

        var live = Runs(found);
        // A file without a rule gets B3/S23, and CheckedRule is applied to whichever rule is used.
        read.Rule = HashLife.CheckedRule(live.Rule ?? "B3/S23");
        read.Metadata = live.Metadata;
        (read.Root, read.Level) = universe.Build(() => Place(universe, live));
        return read;
    }

    /// <summary>Pastes <paramref name="live"/>'s runs into <paramref name="universe"/>, refusing any beyond the editing box.</summary>
    private static void Place(HashLife universe, LiveRuns live)
    {
        var runs = live.Runs;
        if (live.Box is not CellBox box) return;
        // The box is tested while it is still BigInteger, so the long casts below cannot overflow.
        // A pattern with no live cells returns before this point and pastes nothing.
        if (BigInteger.Abs(box.X0) > HashLife.EditLimit || BigInteger.Abs(box.Y0) > HashLife.EditLimit
            || BigInteger.Abs(box.X1) > HashLife.EditLimit || BigInteger.Abs(box.Y1) > HashLife.EditLimit)
            throw new ArgumentOutOfRangeException(null, $"{box} reaches outside the editing box |x|, |y| <= 1,000,000,000 (spec/hashlife.md \"Editing\")");
        var blocks = new Dictionary<long, ulong>();
        // The runs and the paste bounds are both shifted by -1 in y, so they stay aligned with
        // each other.
        foreach (var run in runs) Patterns.AddRun(blocks, (long)run.X, (long)run.Y - 1, run.Length);
        universe.PasteBlocks(blocks, (long)box.X0, (long)box.Y0 - 1, (long)box.X1, (long)box.Y1 - 1, HashLifePasteMode.Or);
    }

    /// <summary>The result of reading one file into a universe.</summary>
    private sealed class Reading
    {
        public int Root, Level;
        public BigInteger Generation;
        public BigInteger? Step;
        public List<(int Root, int Level, BigInteger Generation)>? Frames;
        /// <summary>
        /// These defaults stand where a format sets nothing. Images keep B3/S23, empty metadata,
        /// generation 0 and no timeline.
        /// </summary>
        public string Rule = "B3/S23";
        public PatternMetadata Metadata = PatternMetadata.Empty;
    }

    /// <param name="keep">
    /// Whether the runs themselves are kept; <see cref="Measure(PatternFiles.Recognized)"/> needs only their extent.
    /// </param>
    private sealed class LiveRuns(bool keep)
    {
        private readonly bool _keep = keep;
        public readonly List<LiveRun> Runs = [];
        public long Width, Height;
        public string? Rule;
        public CellBox? Box;
        public PatternMetadata Metadata = PatternMetadata.Empty;

        /// <summary>
        /// Adds a run of live cells, keeping it if asked to, and grows the bounding box over it.
        /// </summary>
        public void Add(LiveRun run)
        {
            // The box grows even when runs are not kept, since the box is all Measure uses. A run
            // at x = 4 of length 3 ends at 6; each run is taken to hold at least one cell.
            if (_keep) Runs.Add(run);
            var end = run.X + run.Length - 1;
            Box = Box is CellBox b
                ? new CellBox(BigInteger.Min(b.X0, run.X), BigInteger.Min(b.Y0, run.Y), BigInteger.Max(b.X1, end), BigInteger.Max(b.Y1, run.Y))
                : new CellBox(run.X, run.Y, end, run.Y);
        }
    }

    /// <summary>A run of <see cref="Length"/> live cells on one row, starting at (<see cref="X"/>, <see cref="Y"/>).</summary>
    internal readonly struct LiveRun(BigInteger x, BigInteger y, long length)
    {
        public readonly BigInteger X = x, Y = y;
        public readonly long Length = length;
    }
}

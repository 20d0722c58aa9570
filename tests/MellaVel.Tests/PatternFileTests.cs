/*
 * Tests that pattern files are read, measured, detected and written back through PatternFiles,
 * MultiStateFiles and HashLife. The same glider is written in five text formats, and each is
 * checked plain and gzipped. Reading must give a width, a height, row-major cells, an origin and
 * metadata, and Measure must report the same extent without the cells. Further cases cover CXRLE
 * placement and trimming, bounded grids, letter states, refused input, loading into universes and
 * snapshots, ToRle round trips, and a many-state file whose rule table follows the body. Gzip and
 * Bits are shared helpers for compressed input and compact cell comparison.
 */
using System.IO.Compression;
using System.Numerics;
using System.Text;
using MellaVel;
using Xunit;

namespace MellaVel.Tests;

public class PatternFileTests
{
    // The same glider in each text format.
    private const string Rle = "#N Glider\n#O Someone\n#C a comment\nx = 3, y = 3, rule = B3/S23\nbo$2bo$3o!\n";
    private const string Mc = "[M2] (mellavel)\n#R B3/S23\n$$$.....*$......*$....***$\n";
    private const string Cells = "!Name: Glider\n.O.\n..O\nOOO\n";
    /// <summary>
    /// "#P 2 -1" places the block's top-left corner, so ReadAndMeasureEachFormat expects X = 2 and
    /// Y = -1 for this format alone.
    /// </summary>
    private const string Life105 = "#Life 1.05\n#D a glider\n#P 2 -1\n.*.\n..*\n***\n";
    /// <summary>
    /// Each line after the header is the x y pair of one live cell, and the five pairs make the
    /// glider.
    /// </summary>
    private const string Life106 = "#Life 1.06\n1 0\n2 1\n0 2\n1 2\n2 2\n";

    // A glider placed at (-5, 7) at generation 3 under B36/S23, its first row dead.
    private const string Placed = "#CXRLE Pos=-5,7 Gen=3\n#N Placed\nx = 5, y = 4, rule = B36/S23\n$bo$2bo$3o!\n";

    // A three-state rule table carried after the body: 1 dies, 2 becomes 1.
    private const string WithTable = "#N Tri\nx = 3, y = 1, rule = Tri\nA.B!\n"
        + "@RULE Tri\n@TABLE\nn_states:3\nneighborhood:vonNeumann\nsymmetries:none\n100000\n200001\n";

    /// <summary>
    /// Returns the UTF-8 bytes of text as a gzip stream, so the byte-array overloads of Detect and
    /// ReadUniverse see compressed input.
    /// </summary>
    private static byte[] Gzip(string text)
    {
        using var memory = new MemoryStream();
        // leaveOpen keeps memory usable after the GZipStream is disposed, and disposing it at the
        // end of this block flushes the gzip trailer before ToArray reads the bytes.
        using (var gzip = new GZipStream(memory, CompressionLevel.Optimal, leaveOpen: true))
        {
            gzip.Write(Encoding.UTF8.GetBytes(text));
        }
        return memory.ToArray();
    }

    /// <summary>
    /// Writes each cell state as one character counted from '0', so {0,1,0} becomes "010"; it is
    /// only used where states stay below 10.
    /// </summary>
    private static string Bits(byte[] cells) => string.Concat(cells.Select(c => (char)('0' + c)));

    // —— 17. Detect and FormatName ————————————————————————————————————————————————

    [Theory]
    [InlineData(Rle, "rle")]
    [InlineData(Mc, "macrocell")]
    [InlineData(Cells, "plaintext")]
    [InlineData(".O.\n..O\nOOO\n", "plaintext")]
    [InlineData(Life105, "life-1.05")]
    [InlineData(Life106, "life-1.06")]
    public void DetectNamesEachTextFormatGzippedOrNot(string text, string name)
    {
        // The string and byte-array overloads must name the same format, so Detect has to look
        // through gzip.
        Assert.Equal(name, PatternFiles.FormatName(PatternFiles.Detect(text)));
        Assert.Equal(name, PatternFiles.FormatName(PatternFiles.Detect(Gzip(text))));
    }

    // —— 18. Read and Measure ————————————————————————————————————————————————————

    [Theory]
    [InlineData(Rle, 0, 0, "Glider", "Someone", "a comment")]
    [InlineData(Mc, 0, 0, null, null, null)]
    [InlineData(Cells, 0, 0, "Glider", null, null)]
    [InlineData(Life105, 2, -1, null, null, "a glider")]
    [InlineData(Life106, 0, 0, null, null, null)]
    public void ReadAndMeasureEachFormat(string text, int x, int y, string? name, string? author, string? comment)
    {
        PatternFile file = PatternFiles.Read(text);
        // Rows ".O.", "..O" and "OOO" read row-major give 010 001 111, whatever format they came
        // from.
        Assert.Equal((3, 3, "010001111"), (file.Width, file.Height, Bits(file.Cells)));
        Assert.Equal((new BigInteger(x), new BigInteger(y)), (file.X, file.Y));
        // Metadata holds the comment lines as an array, and a field is null when the file has no
        // such line.
        Assert.Equal(new PatternMetadata(name, author, comment == null ? null : new[] { comment }), file.Metadata);
        PatternExtent extent = PatternFiles.Measure(text);
        // Measure reports the extent as BigInteger values that must equal Read's size and origin,
        // and every one of these formats is two-state.
        Assert.Equal((new BigInteger(3), new BigInteger(3), file.X, file.Y), (extent.Width, extent.Height, extent.X, extent.Y));
        Assert.True(extent.TwoState);
    }

    [Fact]
    public void CxrlePlacesTheFileAndTrimCutsToTheLiveCells()
    {
        PatternFile whole = PatternFiles.Read(Placed);
        // Pos gives the origin and Gen the generation, while the header's 5 x 4 size is kept
        // untrimmed, empty first row included.
        Assert.Equal((5, 4, -5, 7, 3), (whole.Width, whole.Height, (int)whole.X, (int)whole.Y, (int)whole.Generation));
        Assert.Equal(("B36/S23", new PatternMetadata("Placed")), (whole.Rule, whole.Metadata));
        Assert.Equal("00000" + "01000" + "00100" + "11100", Bits(whole.Cells));

        PatternFile trimmed = PatternFiles.Read(Placed, trim: true);
        // Trimming drops the empty top row and the two empty right columns, so Y goes from 7 to 8
        // while X stays at -5 and the 3 x 3 glider remains.
        Assert.Equal((3, 3, -5, 8, "010001111"), (trimmed.Width, trimmed.Height, (int)trimmed.X, (int)trimmed.Y, Bits(trimmed.Cells)));

        PatternExtent extent = PatternFiles.Measure(Placed);
        // Measure reports the header's untrimmed size, not the live cells' box.
        Assert.Equal((5, 4, -5, 7, 3), ((int)extent.Width, (int)extent.Height, (int)extent.X, (int)extent.Y, (int)extent.Generation));
    }

    [Fact]
    public void ABoundedGridHoldsThePatternAtItsCentre()
    {
        const string text = "x = 3, y = 3, rule = B3/S23:T8,6\nbo$2bo$3o!\n";
        PatternFile file = PatternFiles.Read(text);
        // ":T8,6" makes an 8 x 6 grid centred on the origin, so X = -8 / 2 = -4 and Y = -6 / 2 =
        // -3, and the suffix is kept apart from Rule.
        Assert.Equal((8, 6, -4, -3, ":T8,6", "B3/S23"), (file.Width, file.Height, (int)file.X, (int)file.Y, file.BoundedGrid.Suffix, file.Rule));
        // The glider's corner sits at (-1, -1), three columns and two rows into the grid.
        Assert.Equal(new[] { 2 * 8 + 4, 3 * 8 + 5, 4 * 8 + 3, 4 * 8 + 4, 4 * 8 + 5 },
            Enumerable.Range(0, file.Cells.Length).Where(i => file.Cells[i] == 1));
        PatternExtent extent = PatternFiles.Measure(text);
        Assert.Equal((8, 6, -4, -3, ":T8,6"), ((int)extent.Width, (int)extent.Height, (int)extent.X, (int)extent.Y, extent.BoundedGrid.Suffix));
    }

    [Theory]
    [InlineData("x = 2, y = 1, rule = B3/S23\nBO!", "0,1")]
    [InlineData("x = 2, y = 1, rule = Tri\nBO!", "2,15")]
    [InlineData("x = 3, y = 1\nBOC!", "2,15,3")]
    [InlineData("x = 3, y = 1\n2pAyO!", "25,25,255")]
    public void LettersAreStatesOnlyInAnExtendedFile(string text, string states)
    {
        // Under a B/S rule uppercase B and O read as dead and live; otherwise each letter is a
        // state from A = 1, and a prefix p to y adds 24 for each step, so pA = 24 + 1 = 25 and yO
        // = 240 + 15 = 255.
        Assert.Equal(states, string.Join(",", PatternFiles.Read(text).Cells));
    }

    [Theory]
    [InlineData(" \n\n", 100, false, typeof(FormatException))]
    [InlineData("x = 3, y = 3\nbo$2bz!", 100, false, typeof(FormatException))]
    [InlineData("x = 3, y = 1\n3", 100, false, typeof(FormatException))]
    [InlineData("x = 3, y = 1\n2yP!", 100, false, typeof(FormatException))]
    [InlineData("x = 3, y = 3\n!", 100, true, typeof(FormatException))]
    [InlineData(Rle, 8, false, typeof(ArgumentException))]
    [InlineData("x = 3, y = 3, rule = B3/S23:T2,2\nbo$2bo$3o!\n", 100, false, typeof(ArgumentException))]
    public void ReadRefusesBadFiles(string text, long maxCells, bool trim, Type expected)
    {
        // The cases are a blank file, an unknown tag z, a body cut off before '!', yP = 240 + 16
        // past 255, trimming a pattern with no live cell, 9 cells over a limit of 8, and a 2 x 2
        // grid that cannot hold a 3 x 3 pattern.
        Assert.Throws(expected, () => PatternFiles.Read(text, maxCells, trim));
    }

    // —— 19. ReadUniverse and ReadSnapshot ——————————————————————————————————————————

    [Fact]
    public void ReadUniverseAndSnapshotTakeTheFilesRulePlaceAndGeneration()
    {
        // ReadUniverse takes gzipped bytes, and the universe takes the file's rule and generation;
        // its bounding box (-5, 8) to (-3, 10) is the trimmed glider.
        PatternUniverse read = PatternFiles.ReadUniverse(Gzip(Placed), HashLife.MinMemoryMb);
        HashLife universe = read.Universe;
        Assert.Equal(("B36/S23", 3, 5, "Placed"), (universe.Rule, (int)universe.Generation, (int)universe.Population, read.Metadata.Name));
        Assert.Equal(new CellBox(-5, 8, -3, 10), universe.BoundingBox);

        var other = new HashLife("B3/S23", HashLife.MinMemoryMb);
        // ReadSnapshot leaves other's rule as it was and returns the file's rule beside the
        // snapshot, and Restore then brings in the place and generation.
        PatternSnapshot snapshot = PatternFiles.ReadSnapshot(other, Placed);
        Assert.Equal(("B3/S23", "B36/S23"), (other.Rule, snapshot.Rule));
        other.Restore(snapshot.Snapshot);
        Assert.Equal((new CellBox(-5, 8, -3, 10), 3), (other.BoundingBox, (int)other.Generation));
    }

    [Fact]
    public void ReadUniverseReadsARuleWrittenAsSurvivalSlashBirth()
    {
        // A rule written survival/birth as "23/36" comes out normalised as B36/S23.
        HashLife universe = PatternFiles.ReadUniverse("#N t\nx = 3, y = 3, rule = 23/36\nbo$2bo$3o!\n", HashLife.MinMemoryMb).Universe;
        Assert.Equal(("B36/S23", 5), (universe.Rule, (int)universe.Population));
    }

    [Theory]
    [InlineData("x = 3, y = 3, rule = B3/S23:T8,6\nbo$2bo$3o!\n", typeof(FormatException))]
    [InlineData("x = 1, y = 1, rule = B3/S23\nC!", typeof(FormatException))]
    [InlineData("x = 1, y = 1, rule = Nope\no!", typeof(FormatException))]
    [InlineData("#CXRLE Pos=2000000000,0\nx = 1, y = 1\no!", typeof(ArgumentOutOfRangeException))]
    public void ReadUniverseRefusesWhatTheUnboundedPlaneCannotHold(string text, Type expected)
    {
        // The cases are a bounded grid, a state above 1 under a two-state rule, an unknown rule
        // name, and a position of two billion, which is refused as out of range.
        Assert.Throws(expected, () => PatternFiles.ReadUniverse(text, HashLife.MinMemoryMb));
    }

    [Fact]
    public void ToRleWritesStandardRle()
    {
        var universe = new HashLife("B3/S23", HashLife.MinMemoryMb);
        // An empty universe writes a zero size and a lone '!'.
        Assert.Equal("x = 0, y = 0, rule = B3/S23\n!\n", universe.ToRle());
        // An empty row folds into the count of the '$' before it.
        const string text = "x = 3, y = 4, rule = B3/S23\nbo2$2bo$3o!\n";
        Assert.Equal(text, HashLife.FromRle(text, HashLife.MinMemoryMb).ToRle());

        // A long row wraps at 70 characters, and reads back the same.
        var row = new HashLife("B3/S23", HashLife.MinMemoryMb);
        // Cell i is live when i is even, so the 99-cell row is the longest alternating run and
        // cannot fit on one 70-character line.
        row.SetRect(0, 0, Enumerable.Range(0, 99).Select(i => (byte)(1 - i % 2)).ToArray(), 99, 1);
        string wrapped = row.ToRle();
        Assert.All(wrapped.Split('\n'), line => Assert.True(line.Length <= 70));
        // GetRect is inclusive, so 0 to 98 compares all 99 cells.
        Assert.Equal(row.GetRect(0, 0, 98, 0), HashLife.FromRle(wrapped, HashLife.MinMemoryMb).GetRect(0, 0, 98, 0));
    }

    [Fact]
    public void ToRleKeepsPlaceGenerationAndMetadata()
    {
        HashLife universe = HashLife.FromRle(Placed, HashLife.MinMemoryMb);
        string text = universe.ToRle(new PatternMetadata("Placed", "Me", new[] { "one" }));
        // Pos is written from the live cells' bounding box, so it reads -5,8 although the file
        // said -5,7.
        Assert.StartsWith("#CXRLE Pos=-5,8 Gen=3\n#N Placed\n#O Me\n#C one\nx = 3, y = 3, rule = B36/S23\n", text);
        HashLife copy = HashLife.FromRle(text, HashLife.MinMemoryMb);
        Assert.Equal((universe.BoundingBox, universe.Generation, universe.Rule), (copy.BoundingBox, copy.Generation, copy.Rule));
        Assert.Equal(universe.GetRect(-5, 8, -3, 10), copy.GetRect(-5, 8, -3, 10));
        // A generation alone still needs the line.
        Assert.StartsWith("#CXRLE Pos=0,0 Gen=3\n", HashLife.FromRle("#CXRLE Gen=3\nx = 1, y = 1\no!", HashLife.MinMemoryMb).ToRle());
    }

    // —— 20. Many-state files ————————————————————————————————————————————————————

    [Fact]
    public void AManyStateFileCarriesItsOwnRuleTable()
    {
        MultiStatePatternUniverse read = MultiStateFiles.ReadUniverse(Gzip(WithTable), maxMemoryMb: 16);
        MultiStateHashLife universe = read.Universe;
        // The universe's rule and its three states come from the @RULE section after the body.
        Assert.Equal(("Tri", 3, true, "Tri"), (universe.Rule, universe.StateRule.States, read.RuleNamed, read.Metadata.Name));
        // A is state 1 at x = 0 and B is state 2 at x = 2, with a dead cell between them.
        Assert.Equal(((byte)1, (byte)2), (universe.GetCell(0, 0), universe.GetCell(2, 0)));
        universe.Step(1);
        // With all neighbours dead, table line "100000" turns state 1 into 0 and line "200001"
        // turns state 2 into 1.
        Assert.Equal(((byte)0, (byte)1), (universe.GetCell(0, 0), universe.GetCell(2, 0)));

        PatternExtent extent = MultiStateFiles.Measure(WithTable);
        // Measure on a many-state file gives the table's rule name and TwoState false.
        Assert.Equal((3, 1, "Tri", false), ((int)extent.Width, (int)extent.Height, extent.Rule, extent.TwoState));
        Assert.False(PatternFiles.Measure(WithTable).TwoState);
        // PatternFiles.Read still returns the raw states 1, 0, 2 without running the table.
        Assert.Equal("102", Bits(PatternFiles.Read(WithTable).Cells));

        // The snapshot carries the file's rule and state count, not those of the WireWorld
        // universe it was read against.
        PatternSnapshot snapshot = MultiStateFiles.ReadSnapshot(new MultiStateHashLife("WireWorld", 16), WithTable);
        Assert.Equal(("Tri", 3), (snapshot.Rule, snapshot.Snapshot.States));
    }
}

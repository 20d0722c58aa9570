/*
 * Tests RuleTableCA, a fixed-size grid stepped by a rule table, together with RuleTables' built-in
 * starters. Loop starters must rebuild themselves beside themselves and ant starters must walk as
 * their turns say. Dead and torus boundaries must act differently on the same table. Bad names,
 * sizes, rectangles and edits must be refused and leave the grid as it was. Reset must replay the
 * last initialisation, whether a starter, a blank grid, a soup or a given state. Starter lookup
 * must ignore case, and a table appended to RLE text must be found again. Cells are read row-major
 * as State[y * width + x].
 */
using MellaVel;
using Xunit;

namespace MellaVel.Tests;

public class RuleTableCATests
{
    /// <summary>Every cell takes its west neighbour's state, so a live cell drifts east one cell a step.</summary>
    private const string Drift =
        "@RULE Drift\n@TABLE\nn_states:2\nneighborhood:vonNeumann\nsymmetries:none\n" +
        "var a={0,1}\nvar b={0,1}\nvar c={0,1}\nvar d={0,1}\nvar w={0,1}\na,b,c,d,w,w\n";

    [Theory]
    [InlineData("Langtons-Loops", 40, 30, 151, 11, 15, 10)]
    [InlineData("Byl-Loop", 20, 10, 25, 5, 4, 4)]
    [InlineData("Evoloop", 80, 40, 307, 27, 17, 14)]
    public void LoopStarterBuildsADaughterBesideItself(string name, int width, int height, int steps, int shift, int boxWidth, int boxHeight)
    {
        // A name alone picks both the table and its starter pattern, which the constructor places
        // at the grid's centre.
        var world = new RuleTableCA(name, width, height);
        var (pw, ph, pattern) = RuleTables.StarterPattern(name);
        // For example, the 15 x 10 Langtons-Loops starter on a 40 x 30 grid gives left = 25 / 2 =
        // 12 and top = 20 / 2 = 10.
        int left = (width - pw) / 2, top = (height - ph) / 2;

        world.Step(steps);

        // After one reproduction period the daughter's loop, as in the starter's top-left box,
        // stands shift cells to the right of where the mother started.
        Assert.Equal(steps, world.Generation);
        for (int y = 0; y < boxHeight; y++)
        {
            for (int x = 0; x < boxWidth; x++)
            {
                // Compares the starter's top-left boxWidth x boxHeight cells with the same box in
                // the grid, moved shift columns to the right.
                Assert.Equal(pattern[y * pw + x], world.State[(top + y) * width + left + shift + x]);
            }
        }
    }

    // The ant is state colours + 4 * colour + heading (0 north, 1 east, 2 south, 3 west); it
    // starts heading north on colour 0 at the middle cell, (4, 4) here.
    [Theory]
    [InlineData("Langtons-Ant", 1, 1, 0, 3, 1)] // right on white, flip to black, forward east
    [InlineData("Langtons-Ant", 5, -1, 0, 5, 0)] // four rights round a square, then left on black
    [InlineData("Ant-LLRR", 5, -1, 0, 11, 2)]
    [InlineData("Ant-RLR", 5, -1, 0, 6, 2)]
    public void AntStarterWalksAsItsTurnsSay(string name, int steps, int dx, int dy, int ant, int startColour)
    {
        var world = new RuleTableCA(name, 9, 9);

        world.Step(steps);

        // One Langtons-Ant step turns right on white and moves east, giving state 2 + 4 * 0 + 1 =
        // 3; after five steps the ant is one cell west, heading west, state 2 + 0 + 3 = 5.
        Assert.Equal(ant, world.State[(4 + dy) * 9 + 4 + dx]);
        // The centre cell keeps the colour the ant left on it, black after one step and white
        // again after five.
        Assert.Equal(startColour, world.State[4 * 9 + 4]);
    }

    [Theory]
    [InlineData(Boundary.Dead, new byte[] { 0, 0, 0 })]
    [InlineData(Boundary.Torus, new byte[] { 1, 0, 0 })]
    public void GivenTableRunsOnTheTopology(Boundary boundary, byte[] expected)
    {
        // Under Drift the Dead boundary feeds cell 0 a dead west neighbour and the 1 drops off the
        // east edge, while the torus wraps it round to cell 0.
        var world = new RuleTableCA(RuleTable.Parse(Drift), 3, 1, new byte[] { 0, 0, 1 }, new Topology(boundary));

        world.Step();

        Assert.Equal(expected, world.State.ToArray());
    }

    [Fact]
    public void UnknownStarterNameIsRefused()
    {
        // A near miss of a starter name gives null from StarterOrNull, and ArgumentException from
        // Starter and the name constructor.
        Assert.Null(RuleTables.StarterOrNull("Langtons-Loop"));
        Assert.Throws<ArgumentException>(() => RuleTables.Starter("Langtons-Loop"));
        Assert.Throws<ArgumentException>(() => new RuleTableCA("Langtons-Loop", 40, 30));
    }

    [Theory]
    [InlineData("Langtons-Loops", 14, 10)] // the 15 x 10 pattern is a column too wide
    [InlineData("Langtons-Loops", 15, 9)]
    [InlineData("Drift", 9, 9)] // no starter of that name
    [InlineData("Langtons-Ant", 9, 9)] // a starter's name on another table
    public void StarterThatCannotBePlacedIsRefused(string name, int width, int height)
    {
        // For the other names Drift is renamed, so the table carries a name that either has no
        // starter or belongs to another starter's table.
        RuleTable rule = name == "Langtons-Loops" ? RuleTables.Starter(name) : RuleTable.Parse(Drift.Replace("Drift", name));

        Assert.Throws<ArgumentException>(() => new RuleTableCA(rule, width, height, new Topology(Boundary.Dead)));
    }

    [Theory]
    [InlineData("clear", -1, 0, 2, 2)]
    [InlineData("clear", 0, 0, 9, 8)]
    [InlineData("select", 0, -1, 2, 2)]
    [InlineData("select", 0, 0, 8, 9)]
    [InlineData("outside", 7, 7, 9, 8)]
    [InlineData("outside", 0, 0, 8, 8)] // fits, but leaves nothing outside to advance
    public void RectangleOffTheGridIsRefused(string call, int x0, int y0, int x1, int y1)
    {
        var world = new RuleTableCA("Langtons-Ant", 9, 9);
        byte[] before = world.Frame();

        // Each call must throw before changing anything, as the frame comparison after it checks;
        // AdvanceOutside over 0 to 8 covers the whole 9 x 9 grid and leaves no outside.
        Assert.Throws<ArgumentException>(() =>
        {
            switch (call)
            {
                case "clear": world.ClearRect(x0, y0, x1, y1); break;
                case "select": world.AdvanceSelection(x0, y0, x1, y1); break;
                default: world.AdvanceOutside(x0, y0, x1, y1); break;
            }
        });
        Assert.Equal(before, world.Frame());
    }

    [Fact]
    public void ClearRectClearsTheInclusiveRectangle()
    {
        // The 15 x 10 loop starts at (12, 10); its first two rows begin " 2" and "21".
        var world = new RuleTableCA("Langtons-Loops", 40, 30);

        world.ClearRect(12, 10, 13, 11);

        Assert.Equal(new byte[] { 0, 0, 2 }, world.State.Slice(10 * 40 + 12, 3).ToArray());
        Assert.Equal(new byte[] { 0, 0, 7 }, world.State.Slice(11 * 40 + 12, 3).ToArray());
        Assert.Equal(2, world.State[12 * 40 + 12]);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AdvanceMovesOnlyItsSideOfTheRectangle(bool outside)
    {
        // Two Langton's ants heading north (state 2): the left one inside columns 0 to 3, the
        // right one outside.
        byte[] cells = new byte[81];
        cells[4 * 9 + 1] = 2;
        cells[4 * 9 + 7] = 2;
        var world = new RuleTableCA(RuleTables.Starter("Langtons-Ant"), 9, 9, cells);
        var whole = new RuleTableCA(RuleTables.Starter("Langtons-Ant"), 9, 9, cells);
        // whole is stepped once over the entire grid and gives the expected state for the cells
        // that advance.
        whole.Step();

        if (outside)
        {
            world.AdvanceOutside(0, 0, 3, 8);
        }
        else
        {
            world.AdvanceSelection(0, 0, 3, 8);
        }

        for (int i = 0; i < 81; i++)
        {
            // Columns 0 to 3 are the rectangle, so a cell moves when it lies inside and the
            // selection advances, or outside and the outside advances.
            bool moved = (i % 9 <= 3) != outside;
            Assert.Equal(moved ? whole.State[i] : cells[i], world.State[i]);
        }
    }

    [Fact]
    public void AdvancedSelectionSeesNoCellsOutsideIt()
    {
        // Each cell copies its west neighbour, so the rectangle's left column reads the emptied outside.
        var world = new RuleTableCA(RuleTable.Parse(Drift), 4, 1, new byte[] { 1, 1, 1, 1 }, new Topology(Boundary.Dead));

        world.AdvanceSelection(2, 0, 3, 0);

        // Column 2 reads column 1 as empty and becomes 0, column 3 takes column 2's old 1, and
        // columns 0 and 1 are untouched.
        Assert.Equal(new byte[] { 1, 1, 0, 1 }, world.State.ToArray());
    }

    [Theory]
    [InlineData("starter")]
    [InlineData("blank")]
    [InlineData("soup")]
    [InlineData("state")]
    public void ResetReplaysTheLastInitialisation(string seeding)
    {
        var world = new RuleTableCA("Langtons-Loops", 40, 30);
        switch (seeding)
        {
            case "blank": world.SeedBlank(); break;
            case "soup": world.SeedSoup(5); break;
            // The state case sets cell 0 to 1 through SetState.
            case "state": world.SetState(world.Frame().Select((b, i) => i == 0 ? (byte)1 : b).ToArray()); break;
        }
        byte[] start = world.Frame();
        // An edit after the initialisation is not part of what Reset replays.
        world.SetCell(0, 29, 3);
        Assert.Equal(3, world.State[29 * 40]);
        world.Step(3);

        // Reset must bring back the frame from just after seeding, drop the later edit and the
        // three steps, and set the generation to 0.
        world.Reset();

        Assert.Equal(start, world.Frame());
        Assert.Equal(0, world.Generation);
    }

    [Fact]
    public void SeedStarterReplacesWhatTheGridHeld()
    {
        var world = new RuleTableCA("Langtons-Loops", 40, 30);
        byte[] starter = world.Frame();
        world.SeedSoup(9);
        world.Step(2);

        // SeedStarter puts the starter back over the soup and sets the generation to 0.
        world.SeedStarter();

        Assert.Equal(starter, world.Frame());
        Assert.Equal(0, world.Generation);
    }

    [Fact]
    public void ResetWithASeedDrawsThatSeedsSoup()
    {
        var world = new RuleTableCA("Byl-Loop", 20, 20);
        var other = new RuleTableCA("Byl-Loop", 20, 20);
        world.SeedSoup(1, 0.5);
        byte[] first = world.Frame();
        other.SeedSoup(2, 0.5);

        world.Step();
        // Reset with a seed draws the soup of seed 2 and must match other, which was seeded 2 at
        // the same density.
        world.Reset(2);
        Assert.Equal(other.Frame(), world.Frame());
        Assert.NotEqual(first, world.Frame());

        // The new seed stays stored.
        world.Step();
        world.Reset();
        Assert.Equal(other.Frame(), world.Frame());
    }

    [Fact]
    public void SoupUsesEveryLiveState()
    {
        var world = new RuleTableCA("Langtons-Ant", 20, 20);

        world.SeedSoup(3, 1.0);
        // Density 1.0 fills every cell, and Langtons-Ant has 10 states, so all the live states 1
        // to 9 appear.
        Assert.Equal(Enumerable.Range(1, 9), world.State.ToArray().Distinct().Order().Select(b => (int)b));

        world.SeedSoup(3, 0.0);
        Assert.All(world.State.ToArray(), b => Assert.Equal(0, b));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void SetStateWithKeepStartLeavesResetItsStart(bool keepStart)
    {
        var world = new RuleTableCA("Langtons-Loops", 40, 30);
        byte[] starter = world.Frame();
        byte[] blank = new byte[40 * 30];

        // Generation 7 is taken as given; keepStart decides whether Reset later returns to the
        // starter or to the blank state.
        world.SetState(blank, 7, keepStart);
        Assert.Equal(7, world.Generation);
        Assert.Equal(blank, world.Frame());

        world.Reset();
        Assert.Equal(keepStart ? starter : blank, world.Frame());
    }

    [Theory]
    [InlineData("cell x", typeof(ArgumentOutOfRangeException))]
    [InlineData("cell y", typeof(ArgumentOutOfRangeException))]
    [InlineData("cell state", typeof(ArgumentException))]
    [InlineData("state length", typeof(ArgumentException))]
    [InlineData("state value", typeof(ArgumentException))]
    public void EditOutOfRangeIsRefused(string edit, Type error)
    {
        var world = new RuleTableCA("Langtons-Loops", 40, 30);
        byte[] before = world.Frame();
        byte[] bad = new byte[40 * 30];
        // 8 is one past the highest state of Langtons-Loops' eight states.
        bad[5] = 8;

        Action act = edit switch
        {
            "cell x" => () => world.SetCell(40, 0, 1),
            "cell y" => () => world.SetCell(0, -1, 1),
            "cell state" => () => world.SetCell(0, 0, 8),
            "state length" => () => world.SetState(new byte[40 * 30 - 1]),
            _ => () => world.SetState(bad),
        };

        Assert.Throws(error, act);
        // A refused edit must leave every cell as it was.
        Assert.Equal(before, world.Frame());
    }

    [Fact]
    public void FrameCopiesTheCells()
    {
        var world = new RuleTableCA("Byl-Loop", 10, 10);
        byte[] frame = new byte[100];

        world.WriteFrame(frame);
        Assert.Equal(world.State.ToArray(), frame);
        Assert.Equal(frame, world.Frame());
        // A buffer one cell short of width * height is refused.
        Assert.Throws<ArgumentException>(() => world.WriteFrame(new byte[99]));
    }

    [Theory]
    [InlineData("Langtons-Loops", "Langtons-Loops", 8)]
    [InlineData("BYL-LOOP", "Byl-Loop", 6)]
    [InlineData("evoloop", "Evoloop", 9)]
    [InlineData("langtons-ant", "Langtons-Ant", 10)]
    [InlineData("Ant-llrr", "Ant-LLRR", 20)]
    [InlineData("ant-RLR", "Ant-RLR", 15)]
    public void StarterFindsEachNameInAnyCase(string spelling, string name, int states)
    {
        RuleTable rule = RuleTables.Starter(spelling);
        var (width, height, cells) = RuleTables.StarterPattern(spelling);

        Assert.Contains(name, RuleTables.StarterNames);
        // Lookup ignores case, and every spelling gives the same instance.
        Assert.Same(RuleTables.Starter(name), rule);
        Assert.Equal(name, rule.Name);
        Assert.Equal(states, rule.States);
        Assert.Equal(width * height, cells.Length);
        // Every starter cell must be a valid state of its own table.
        Assert.All(cells, b => Assert.True(b < states));
    }

    [Fact]
    public void AppendedRuleTravelsInTheRleFile()
    {
        string rle = "x = 1, y = 1, rule = Langtons-Ant\r\nB!";
        RuleTable starter = RuleTables.Starter("Langtons-Ant");

        string text = RuleTables.Append(rle, starter);
        RuleTable? rule = RuleTables.Embedded(text);

        // The RLE ends at '!' with no line break, so Append adds one before "@RULE" and ends the
        // text with a newline.
        Assert.StartsWith(rle + "\n@RULE Langtons-Ant\n", text);
        Assert.EndsWith("\n", text);
        Assert.NotNull(rule);
        // The table read back must give the same tree as the built-in one.
        Assert.Equal(starter.TreeText(), rule.TreeText());
        // A copy equal to the built-in table seeds the same starter.
        Assert.Equal(new RuleTableCA("Langtons-Ant", 9, 9).Frame(), new RuleTableCA(rule, 9, 9, new Topology(Boundary.Dead)).Frame());
    }

    [Theory]
    [InlineData("x = 1, y = 1, rule = B3/S23\no!\n")]
    [InlineData("@RULE Drift\nx = 1, y = 1\no!\n")] // a rule before the body does not count
    [InlineData("x = 1, y = 1\no$\n@RULE Drift\n")] // a body with no '!' never ends
    public void EmbeddedFindsNoRuleOutsideTheTail(string text)
    {
        // Embedded looks for a table only after a body that has ended in '!'.
        Assert.Null(RuleTables.Embedded(text));
    }
}

using System.Numerics;

namespace MellaVel
{
    /// <summary>
    /// An .rle file's picture: 1 is a live cell, 0 a dead one, row by row, with the file's rule text and its
    /// bounded-grid reading.
    /// </summary>
    public sealed class RlePattern
    {
        /// <summary>The picture with its rule text as written.</summary>
        public RlePattern(byte[] cells, int width, int height, string rule)
            : this(cells, width, height, rule, null)
        {
        }

        /// <summary>The picture with its rule text as written and its bounded-grid reading, if any.</summary>
        public RlePattern(byte[] cells, int width, int height, string rule, BoundedGrid? boundedGrid)
        {
            // The cell array is kept as passed, not copied. Its length is not checked against
            // Width * Height here.
            Cells = cells;
            Width = width;
            Height = height;
            Rule = rule;
            BoundedGrid = boundedGrid;
        }

        /// <summary>Width times Height bytes, 1 alive.</summary>
        public byte[] Cells { get; }

        /// <summary>The bounding box's width in X.</summary>
        public int Width { get; }

        /// <summary>The bounding box's height in Y.</summary>
        public int Height { get; }

        /// <summary>The file's own rule text.</summary>
        public string Rule { get; }

        /// <summary>The file's bounded-grid reading, or <c>null</c> when there is none.</summary>
        public BoundedGrid? BoundedGrid { get; }
    }

    /// <summary>
    /// An .rle file's extent: its sizes, with Live its bounding box of live cells (null when there are none)
    /// and Population its live count.
    /// </summary>
    public sealed class RleExtent
    {
        /// <summary>The file's sizes as the RLE reader reads them.</summary>
        public RleExtent(BigInteger width, BigInteger height, CellBox? live, BigInteger population, string rule, bool extended)
            : this(width, height, live, population, rule, extended, null)
        {
        }

        /// <summary>The file's sizes plus the bounded-grid reading.</summary>
        public RleExtent(BigInteger width, BigInteger height, CellBox? live, BigInteger population, string rule,
            bool extended, BoundedGrid? boundedGrid)
        {
            // Sizes and population are BigInteger, so values as written are kept without int
            // overflow. Live stays null when no cell is live.
            Width = width;
            Height = height;
            Live = live;
            Population = population;
            Rule = rule;
            Extended = extended;
            BoundedGrid = boundedGrid;
        }

        /// <summary>The width as written, in X.</summary>
        public BigInteger Width { get; }

        /// <summary>The height as written, in Y.</summary>
        public BigInteger Height { get; }

        /// <summary>The live bounding box, or <c>null</c> when there is no live cell.</summary>
        public CellBox? Live { get; }

        /// <summary>The live-cell count.</summary>
        public BigInteger Population { get; }

        /// <summary>The file's own rule text.</summary>
        public string Rule { get; }

        /// <summary>True when extended coordinates are on.</summary>
        public bool Extended { get; }

        /// <summary>The file's bounded-grid reading, or <c>null</c> when there is none.</summary>
        public BoundedGrid? BoundedGrid { get; }
    }
}

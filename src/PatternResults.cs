using System.Collections.Generic;
using System.Numerics;

namespace MellaVel
{
    public sealed class PatternFile
    {
        /// <summary>
        /// Only code in this assembly can build these results. The cells array is stored as passed,
        /// not copied, so later writes to that array show through Cells.
        /// </summary>
        internal PatternFile(PatternFormat format, byte[] cells, int width, int height,
            BigInteger x, BigInteger y, string rule, BigInteger generation,
            PatternMetadata metadata, BoundedGrid boundedGrid = null)
        {
            Format = format;
            Cells = cells;
            Width = width;
            Height = height;
            X = x;
            Y = y;
            Rule = rule;
            Generation = generation;
            Metadata = metadata;
            // BoundedGrid is optional and stays null when the caller leaves it out.
            BoundedGrid = boundedGrid;
        }

        public PatternFormat Format { get; }
        public byte[] Cells { get; }
        public int Width { get; }
        public int Height { get; }
        /// <summary>
        /// The position is a BigInteger, so a pattern can sit outside the int range even though its
        /// grid size is an int.
        /// </summary>
        public BigInteger X { get; }
        public BigInteger Y { get; }
        public string Rule { get; }
        public BigInteger Generation { get; }
        public PatternMetadata Metadata { get; }
        public BoundedGrid BoundedGrid { get; }
    }

    public sealed class PatternUniverse
    {
        internal PatternUniverse(PatternFormat format, HashLife universe,
            PatternMetadata metadata, IReadOnlyList<HashLifeSnapshot> frames,
            BigInteger? step)
        {
            Format = format;
            Universe = universe;
            Metadata = metadata;
            Frames = frames;
            Step = step;
        }

        public PatternFormat Format { get; }
        public HashLife Universe { get; }
        public PatternMetadata Metadata { get; }
        public IReadOnlyList<HashLifeSnapshot> Frames { get; }
        public BigInteger? Step { get; }
    }

    public sealed class PatternSnapshot
    {
        internal PatternSnapshot(PatternFormat format, HashLifeSnapshot snapshot,
            string rule, PatternMetadata metadata, IReadOnlyList<HashLifeSnapshot> frames,
            BigInteger? step)
        {
            Format = format;
            Snapshot = snapshot;
            Rule = rule;
            Metadata = metadata;
            Frames = frames;
            Step = step;
        }

        public PatternFormat Format { get; }
        public HashLifeSnapshot Snapshot { get; }
        public string Rule { get; }
        public PatternMetadata Metadata { get; }
        public IReadOnlyList<HashLifeSnapshot> Frames { get; }
        public BigInteger? Step { get; }
    }

    public sealed class PatternExtent
    {
        /// <summary>
        /// Unlike PatternFile, the sizes here are BigInteger, so an extent can describe a pattern
        /// too large for any int-sized grid.
        /// </summary>
        internal PatternExtent(PatternFormat format, BigInteger width, BigInteger height,
            BigInteger x, BigInteger y, string rule, BigInteger generation,
            PatternMetadata metadata, bool twoState = true, BoundedGrid boundedGrid = null)
        {
            Format = format;
            Width = width;
            Height = height;
            X = x;
            Y = y;
            Rule = rule;
            Generation = generation;
            Metadata = metadata;
            TwoState = twoState;
            // BoundedGrid is optional and stays null when the caller leaves it out.
            BoundedGrid = boundedGrid;
        }

        public PatternFormat Format { get; }
        public BigInteger Width { get; }
        public BigInteger Height { get; }
        public BigInteger X { get; }
        public BigInteger Y { get; }
        public string Rule { get; }
        public BigInteger Generation { get; }
        public PatternMetadata Metadata { get; }
        public bool TwoState { get; }
        public BoundedGrid BoundedGrid { get; }
    }
}

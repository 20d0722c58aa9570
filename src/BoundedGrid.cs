/*
 * Converts between a bounded grid (width, height and a Topology of boundary kind, shift and axis)
 * and its text suffix, in both directions. Parse and TryParse both go through Read. Read reads up
 * to two sides, each a number with an optional '*' and an optional signed shift, then checks which
 * stars and shifts the boundary allows. It builds the grid through the constructor, which repeats
 * the range checks, and turns a TopologyException into a reason string. SplitRule cuts a full rule
 * string at its first ':' and parses the tail.
 */
using System;
using System.Globalization;

namespace MellaVel
{
    /// <summary>
    /// A bounded grid: a width, a height and how the world closes up. The text form
    /// is the tail of a full rule string - <c>:P30,20</c>, <c>:T30+5,20</c>,
    /// <c>:K30*,20</c> or <c>:S24</c> (spec/topology.md).
    /// </summary>
    public sealed class BoundedGrid : IEquatable<BoundedGrid>
    {
        /// <summary>The largest side and shift accepted.</summary>
        public const int MaxSide = 2000000000;

        public BoundedGrid(int width, int height, Topology topology)
        {
            // Zero is tested before the range check, so a zero side gets its own message rather
            // than the generic bound message.
            if (width == 0 || height == 0)
                throw TopologyException.Invalid("a side of 0 (an unbounded strip or tube) is not supported");
            if (width < 0 || height < 0 || width > MaxSide || height > MaxSide
                || topology.Shift > MaxSide || topology.Shift < -MaxSide)
                throw TopologyException.Invalid($"a side or a shift is at most {MaxSide}");
            // Check runs before any property is set. From Read, a TopologyException it throws
            // becomes the parse reason instead of escaping.
            topology.Check(width, height);
            Width = width;
            Height = height;
            Topology = topology;
        }

        public int Width { get; }

        public int Height { get; }

        public Topology Topology { get; }

        /// <summary>The canonical text form - <c>:P</c>, <c>:T</c>, <c>:K</c>, <c>:C</c>
        /// or <c>:S</c> - so the same grid always serializes the same way.</summary>
        public string Suffix
        {
            get
            {
                if (Topology.Boundary == Boundary.Sphere)
                    return ":S" + Width.ToString(CultureInfo.InvariantCulture);
                // Example: Klein, axis X, shift 5, 30 by 20 gives twist "*+5" and suffix
                // ":K30*+5,20". A torus with shift -3 on axis Y gives ":T30,20-3".
                var twist = Topology.Boundary == Boundary.Klein ? "*" : "";
                if (Topology.Shift != 0)
                    twist += (Topology.Shift > 0 ? "+" : "-") + Digits(Math.Abs((long)Topology.Shift));
                var byWidth = Topology.Axis == TopologyAxis.X;
                var letter = Topology.Boundary switch
                {
                    Boundary.Dead => 'P',
                    Boundary.Torus => 'T',
                    Boundary.Klein => 'K',
                    _ => 'C',
                };
                // The twist follows the width when the axis is X and the height otherwise,
                // matching where Read accepts it.
                return ":" + letter + Digits(Width) + (byWidth ? twist : "") + "," + Digits(Height) + (byWidth ? "" : twist);
            }
        }

        public override string ToString()
        {
            return Suffix;
        }

        /// <summary>
        /// Parses a grid suffix; an invalid one throws a <see cref="TopologyException"/>.
        /// </summary>
        public static BoundedGrid Parse(string text)
        {
            if (text == null)
                throw new ArgumentNullException(nameof(text));
            if (!TryParse(text, out var grid, out var reason))
                throw Invalid(text, reason);
            return grid;
        }

        /// <summary>
        /// TryParse-style form: false with a reason where Parse would throw; the grid
        /// is null on failure.
        /// </summary>
        public static bool TryParse(string text, out BoundedGrid? grid, out string? reason)
        {
            grid = null;
            reason = Read(text ?? "", out grid);
            return reason == null;
        }

        /// <summary>
        /// The rule and the grid of one full rule string. Without a grid - no ':' - the
        /// whole text is the rule and the grid is null; otherwise the grid starts at the
        /// first ':' and trailing spaces are dropped.
        /// </summary>
        public static string SplitRule(string text, out BoundedGrid? grid)
        {
            if (text == null)
                throw new ArgumentNullException(nameof(text));
            var colon = text.IndexOf(':');
            if (colon < 0)
            {
                grid = null;
                return text;
            }
            var end = text.Length;
            // Only trailing spaces are dropped. For "B3/S23:T30,20  " this parses ":T30,20" and
            // returns "B3/S23". An invalid tail throws from Parse.
            while (end > colon && RuleString.IsSpace(text[end - 1]))
                end--;
            grid = Parse(text.Substring(colon, end - colon));
            return text.Substring(0, colon);
        }

        private static TopologyException Invalid(string text, string reason)
        {
            return new TopologyException($"invalid bounded grid '{text}': {reason} (spec/topology.md)", reason);
        }

        private static string Digits(long value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        private static string? Read(string text, out BoundedGrid? grid)
        {
            grid = null;
            // Lengths of 0 or 1 are safe here: a lone ":" yields '\0', which falls to the default
            // case below.
            if (text.Length == 0 || text[0] != ':')
                return "a bounded grid starts with ':'";
            var letter = text.Length < 2 ? '\0' : text[1];
            Boundary boundary;
            switch (letter)
            {
                case 'P' or 'p':
                    boundary = Boundary.Dead;
                    break;
                case 'T' or 't':
                    boundary = Boundary.Torus;
                    break;
                case 'K' or 'k':
                    boundary = Boundary.Klein;
                    break;
                case 'C' or 'c':
                    boundary = Boundary.Cross;
                    break;
                case 'S' or 's':
                    boundary = Boundary.Sphere;
                    break;
                default:
                    return "expected P, T, K, C or S after ':'";
            }
            // Sides are read left to right, and each one allows '*' before its shift, not after.
            // In ":K30+5*,20" the '*' is left over and reported as unexpected.
            var pos = 2;
            // sizes: one number covers both sides, or width,height
            var sides = new Side[2];
            var count = 0;
            while (true)
            {
                var fault = Number(text, ref pos, out var size);
                if (fault != null)
                    return fault;
                var side = new Side { Size = size };
                if (pos < text.Length && text[pos] == '*')
                {
                    side.Star = true;
                    pos++;
                }
                if (pos < text.Length && (text[pos] == '+' || text[pos] == '-'))
                {
                    var minus = text[pos] == '-';
                    pos++;
                    fault = Number(text, ref pos, out var amount);
                    if (fault != null)
                        return fault;
                    side.Shift = minus ? -amount : amount;
                }
                sides[count++] = side;
                // At most two sides are read. In ":T30,20,10" the loop stops at the second comma,
                // and the check below reports ",10".
                if (count == 2 || pos >= text.Length || text[pos] != ',')
                    break;
                pos++;
            }
            if (pos < text.Length)
                return "unexpected '" + text.Substring(pos) + "' in the bounded grid";
            if (count == 1)
                sides[1] = new Side { Size = sides[0].Size };
            var width = sides[0];
            var height = sides[1];
            var plain = Topology.Plain(boundary);
            if (plain != null)
            {
                // Topology.Plain gives a name for boundaries that allow no twist or shift, and
                // null for the rest.
                if (width.Star || height.Star || width.Shift != 0 || height.Shift != 0)
                    return plain + " has no shift or twist";
            }
            else if (boundary == Boundary.Torus)
            {
                if (width.Star || height.Star)
                    return "a torus has no twist";
                if (width.Shift != 0 && height.Shift != 0)
                    return "a torus shifts one side only";
            }
            else
            {
                // The remaining boundary needs exactly one starred side. Two stars or none are
                // both rejected.
                if (width.Star == height.Star)
                    return "a Klein bottle twists one side: '*' after its width or its height";
                if ((width.Star ? height.Shift : width.Shift) != 0)
                    return "a Klein bottle shifts only its twisted side";
            }
            // The size and range checks come after the shape checks, so ":P0*" reports the twist
            // and not the zero.
            if (width.Size == 0 || height.Size == 0)
                return "a side of 0 (an unbounded strip or tube) is not supported";
            // Number caps each value at MaxSide + 1, so an oversized input such as 99999999999
            // still fails here instead of overflowing.
            if (Math.Max(Math.Max(width.Size, height.Size), Math.Max(Math.Abs(width.Shift), Math.Abs(height.Shift))) > MaxSide)
                return $"a side or a shift is at most {MaxSide}";
            // Outside Klein, a height shift picks Y and anything else picks X, including no shift
            // at all. For Klein, the starred side picks the axis.
            var axis = boundary != Boundary.Klein ? (height.Shift == 0 ? TopologyAxis.X : TopologyAxis.Y) : (width.Star ? TopologyAxis.X : TopologyAxis.Y);
            var shift = axis == TopologyAxis.X ? width.Shift : height.Shift;
            try
            {
                // The casts are in range because every value has already been checked against
                // MaxSide, which is below int.MaxValue.
                grid = new BoundedGrid((int)width.Size, (int)height.Size, new Topology(boundary, (int)shift, axis));
            }
            catch (TopologyException caught)
            {
                return caught.Reason;
            }
            return null;
        }

        private static string? Number(string text, ref int pos, out long value)
        {
            value = 0;
            var start = pos;
            while (pos < text.Length && text[pos] >= '0' && text[pos] <= '9')
            {
                // Capping at MaxSide + 1 on each digit keeps value * 10 + digit far inside long,
                // however many digits follow.
                value = Math.Min(value * 10 + text[pos] - '0', (long)MaxSide + 1);
                pos++;
            }
            // The message names the character before the missing digits. For ":T,5" that is 'T'.
            // The ':' fallback covers a start at position 0.
            return pos == start ? $"expected a number after '{(pos > 0 ? text[pos - 1] : ':')}'" : null;
        }

        public bool Equals(BoundedGrid? other)
        {
            return other != null && Width == other.Width && Height == other.Height && Topology == other.Topology;
        }

        public override bool Equals(object? obj)
        {
            return Equals(obj as BoundedGrid);
        }

        public override int GetHashCode()
        {
            // The multiplications may wrap around, which only changes the hash. Grids that are
            // equal by Equals still hash alike, as long as Topology's own hash follows its
            // equality.
            return (Width * 397 ^ Height) * 31 + Topology.GetHashCode();
        }

        /// <summary>
        /// Fields are long so that parsed values can exceed int before the range check rejects
        /// them.
        /// </summary>
        private struct Side
        {
            public long Size;

            public bool Star;

            public long Shift;
        }
    }
}

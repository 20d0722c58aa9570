using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;

namespace MellaVel
{
    /// <summary>
    /// A Generations rule - an outer totalistic Life rule B/S plus a decay tail of C states.
    /// Live cells are in state 1. A live cell that the outer rule kills goes into state 2 rather
    /// than straight to 0, counts up through states 2..C-1, and then becomes dead. Dying cells
    /// neither survive nor count as live neighbours. A rule with C = 2 has no decay tail and is
    /// exactly the outer Life rule.
    /// Immutable and stateless; share one instance freely.
    /// </summary>
    public sealed class GenerationsRule : StateRule, IEquatable<GenerationsRule>
    {
        /// <summary>
        /// The fewest states a Generations rule has: dead and alive. C = 2 has no decay tail at
        /// all and is exactly an outer Life rule.
        /// </summary>
        public const int MinStates = 2;

        /// <summary>The most states a Generations rule has.</summary>
        public const int MaxStates = 256;

        private readonly byte[] _table;
        private readonly int _states;
        private readonly string _canonical;

        private GenerationsRule(LifeRule life, int states)
        {
            Life = life;
            _states = states;
            // Equality and hashing use this text, so both notations of one rule compare equal.
            _canonical = life.Canonical + "/C" + states.ToString(CultureInfo.InvariantCulture);
            _table = life.Table.ToArray();
        }

        /// <summary>The canonical text, always <c>B3/S23/C2</c> style - the outer rule, then the state count.</summary>
        public override string Canonical => _canonical;

        /// <summary>
        /// The number of cell states, counting dead: live cells go 1 .. States-1 down the decay tail.
        /// </summary>
        public override int States => _states;

        /// <summary>
        /// The outer B/S rule - the only part that decides whether a cell is alive or dead.
        /// </summary>
        public LifeRule Life { get; }

        /// <summary>Whether dead cells can be born - the outer rule's b0.</summary>
        public bool HasB0 => Life.HasB0;

        // The outer rule's table is indexed by the row-major 3x3 neighbourhood, centre at bit 4;
        // only cells in state 1 count as live.
        public override byte NextState(byte nw, byte n, byte ne, byte w, byte c, byte e, byte sw, byte s, byte se)
        {
            if (c >= 2)
            {
                // A dying cell ignores its neighbours and advances one state per step. At the last
                // state it wraps to dead: with C = 4, state 3 becomes 0.
                return (byte)(c + 1 < _states ? c + 1 : 0);
            }

            // Only state 1 counts as live, so dying neighbours count as dead. Here c is 0 or 1, so
            // c << 4 sets bit 4 (16) only for a live centre. The index stays within 0..511.
            int row = (nw == 1 ? 256 : 0)
                | (n == 1 ? 128 : 0) | (ne == 1 ? 64 : 0) | (w == 1 ? 32 : 0)
                | (c << 4) | (e == 1 ? 8 : 0) | (sw == 1 ? 4 : 0) | (s == 1 ? 2 : 0) | (se == 1 ? 1 : 0);
            if (_table[row] != 0)
            {
                return 1;
            }

            // When the outer rule gives no live result, a dead cell stays dead. A live cell starts
            // decaying in state 2, or dies outright when C = 2 because there is no tail.
            return (byte)(c == 0 || _states == 2 ? 0 : 2);
        }

        /// <summary>
        /// Compiles a rule string the way <see cref="StateRule.Compile"/> does, rejecting anything
        /// invalid with an exception rather than a sentinel.
        /// </summary>
        public static new GenerationsRule Compile(string text)
        {
            if (text is null)
            {
                throw new ArgumentNullException(nameof(text));
            }
            if (!TryCompile(text, out var rule, out var reason))
            {
                throw new ArgumentException($"invalid Generations rule '{text}': {reason} (spec/generations.md)", nameof(text));
            }
            return rule;
        }

        /// <summary>
        /// Compiles a rule string, reporting failure by return value and a reason.
        /// </summary>
        public static new bool TryCompile(string? text, [NotNullWhen(true)] out GenerationsRule? rule, [NotNullWhen(false)] out string? reason)
        {
            // Null is handled like empty text, which fails below with the '/C' reason rather than
            // throwing.
            if (text is null)
            {
                text = "";
            }
            rule = null;
            var bodyStart = 0;
            var bodyEnd = text.Length;
            while (bodyStart < bodyEnd && RuleString.IsSpace(text[bodyStart]))
            {
                bodyStart++;
            }
            while (bodyEnd > bodyStart && RuleString.IsSpace(text[bodyEnd - 1]))
            {
                bodyEnd--;
            }
            var s = text.Substring(bodyStart, bodyEnd - bodyStart);

            // The survivalist form S/B/C - three slash-separated digit runs, survival first.
            if (SurvivalBirthCount(s, out var lifeText, out var countText))
            {
                if (!ParseCount(countText, out var countValue, out reason))
                {
                    return false;
                }
                rule = new GenerationsRule(RuleString.Compile(lifeText), countValue);
                return true;
            }

            // The letter form: B<digits>/S<digits>[/<outer suffix>]/C<digits>.
            var lastSlash = s.LastIndexOf('/');
            // Spaces after the last slash are skipped, so "B3/S23/ C4" parses. Trailing spaces
            // were already trimmed from s.
            var tail = lastSlash >= 0 ? s.Substring(lastSlash + 1) : "";
            var start = 0;
            while (start < tail.Length && RuleString.IsSpace(tail[start]))
            {
                start++;
            }
            tail = tail.Substring(start);
            // A lone "C" fails the length test, so at least one digit must follow it. The C may be
            // either case.
            if (lastSlash < 0 || tail.Length < 2 || tail[0] != 'C' && tail[0] != 'c' || !AsciiDigits(tail, 1))
            {
                reason = "expected '/C' and the number of states at the end";
                return false;
            }

            // Everything before the final slash is the outer rule, including any suffix, and its
            // own reason is passed back unchanged.
            if (!RuleString.TryCompile(s.Substring(0, lastSlash), out var life, out var lifeReason))
            {
                reason = lifeReason;
                return false;
            }
            if (!ParseCount(tail.Substring(1), out var states, out reason))
            {
                return false;
            }
            rule = new GenerationsRule(life, states);
            return true;
        }

        // A survivalist body is <neighbour digits>/<neighbour digits>/<state count>: exactly three
        // parts, the first two neighbour digits 0-8, the third a non-empty run of digits.
        private static bool SurvivalBirthCount(string body, out string? lifeText, out string? count)
        {
            lifeText = count = null;
            var firstSlash = body.IndexOf('/');
            var secondSlash = firstSlash < 0 ? -1 : body.IndexOf('/', firstSlash + 1);
            // The letter form also has exactly two slashes, as in B3/S23/C2. It is rejected below
            // because 'B' is not a neighbour digit, and then falls through to the letter-form
            // parse.
            if (secondSlash < 0 || body.IndexOf('/', secondSlash + 1) >= 0)
            {
                return false;
            }
            var survive = body.Substring(0, firstSlash);
            var birth = body.Substring(firstSlash + 1, secondSlash - firstSlash - 1);
            var tail = body.Substring(secondSlash + 1);
            // An empty survival or birth run is allowed, so "/3/2" is birth on 3 with no survival.
            if (!RuleDigits(survive) || !RuleDigits(birth) || tail.Length == 0 || !AsciiDigits(tail, 0))
            {
                return false;
            }
            // The survivalist order is swapped into B/S text and sorted. So 23/3/2 becomes B3/S23
            // with count "2", matching the letter form's canonical text.
            lifeText = "B" + Sorted(birth) + "/S" + Sorted(survive);
            count = tail;
            return true;
        }

        // The Life-rule neighbour digits only, 0 to 8.
        private static bool RuleDigits(string text)
        {
            foreach (var c in text)
            {
                if (c is < '0' or > '8')
                {
                    return false;
                }
            }
            return true;
        }

        // The state-count digits: ASCII only in either form, so the decimal saturation below is
        // the only thing that decides a too-long run.
        private static bool AsciiDigits(string text, int from)
        {
            for (var i = from; i < text.Length; i++)
            {
                if (text[i] is < '0' or > '9')
                {
                    return false;
                }
            }
            return true;
        }

        // Canonical B and S lists are ascending and duplicate-free.
        private static string Sorted(string digits)
        {
            var seen = new bool[9];
            foreach (var c in digits)
            {
                // Callers pass only digits 0-8 that RuleDigits has checked, so the index stays
                // within 0..8.
                seen[c - '0'] = true;
            }
            var sb = new StringBuilder();
            for (var i = 0; i < 9; i++)
            {
                if (seen[i])
                {
                    sb.Append((char)('0' + i));
                }
            }
            return sb.ToString();
        }

        // Decimal accumulation with saturation: a value can be far past any state count, so the
        // accumulator stops once it has left range rather than overflowing.
        private static bool ParseCount(string digits, out int states, [NotNullWhen(false)] out string? reason)
        {
            states = 0;
            foreach (var c in digits)
            {
                // The loop stops at the first value above MaxStates, so the accumulator never
                // passes 2569 and cannot overflow. Leading zeros are accepted, so "0003" gives 3.
                states = states * 10 + (c - '0');
                if (states > MaxStates)
                {
                    break;
                }
            }
            // Zero, one and any saturated value all fail here with the range message.
            if (states is < MinStates or > MaxStates)
            {
                states = 0;
                reason = $"a Generations rule has {MinStates} to {MaxStates} states";
                return false;
            }
            reason = null;
            return true;
        }

        /// <summary>
        /// Two rules are equal when their canonical forms match - so <c>23/3/2</c> equals
        /// <c>B3/S23/C2</c>, and differing state counts make rules unequal.
        /// </summary>
        public bool Equals(GenerationsRule? other) => other is not null && other._canonical == _canonical;

        public override bool Equals(object? obj) => obj is GenerationsRule rule && Equals(rule);

        /// <summary>
        /// This matches Equals, which compares only the canonical string.
        /// </summary>
        public override int GetHashCode() => _canonical.GetHashCode();
    }
}

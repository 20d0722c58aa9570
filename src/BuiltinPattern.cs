namespace MellaVel
{
    /// <summary>
    /// One pattern from the built-in library: a name, a family, an RLE body, and a
    /// rule already known to fit it.
    /// </summary>
    public sealed class BuiltinPattern
    {
        /// <summary>
        /// Internal, so only this assembly builds library entries.
        /// </summary>
        internal BuiltinPattern(string name, string family, string rule, string rle)
        {
            Name = name;
            Family = family;
            Rule = rule;
            Rle = rle;
        }

        /// <summary>The pattern name.</summary>
        public string Name { get; }

        /// <summary>The family the pattern belongs to.</summary>
        public string Family { get; }

        /// <summary>The rule this pattern fits.</summary>
        public string Rule { get; }

        /// <summary>The bare RLE body, without its header.</summary>
        public string Rle { get; }

        /// <summary>The live cells of the RLE body.</summary>
        public RlePattern Decode()
        {
            // RleDecode takes a full RLE text, so a header line carrying the rule is placed in
            // front of the bare body.
            return Patterns.RleDecode("x = 0, y = 0, rule = " + Rule + "\n" + Rle);
        }
    }
}

/*
 * Turns the text of a rule file into a RuleTable. SplitSections cuts the text into '@' sections,
 * and Parse hands the first of each recognized kind to its own parser. A TABLE goes through
 * ParseTable into a Table of variables and transitions. Compile expands each transition into one
 * Pattern per distinct symmetry variant, then walks the tree levels with Advance and builds
 * hash-consed nodes. A TREE section is read as nodes directly, and both kinds of tree pass through
 * CanonicalTree before RuleTable.Make. Errors are RuleFileException values carrying the 1-based
 * line where one is known, and VariantCache is static state shared under a lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MellaVel;

/// <summary>
/// Parses a .rule file. A file is a sequence of sections. Each section starts with a line
/// holding '@', the section's name and an argument. '#' starts a comment.
/// RULE gives the rule's name and a free-text description. TABLE gives the rule as
/// settings, variables and transitions, compiled to a tree. TREE gives the rule as nodes
/// by level. COLORS and NAMES give a legend per state. ICONS gives per-state XPM images or
/// one style shared by all states. Other sections are ignored, and each section counts once.
/// </summary>
internal static class RuleFileParser
{
    // The 3x3 grid's cells, row by row: NW N NE W C E SW S SE.
    internal const int NW = 0;
    /// <summary>
    /// These indices also address the nine-entry variant array that Patterns builds, so C = 4 is
    /// the centre cell there; Ring and the tree orders are lists of these indices.
    /// </summary>
    internal const int N = 1;
    internal const int NE = 2;
    internal const int W = 3;
    internal const int C = 4;
    internal const int E = 5;
    internal const int SW = 6;
    internal const int S = 7;
    internal const int SE = 8;

    // =======================================================================
    // Parsing.
    // =======================================================================

    private sealed class Section
    {
        public Section(string name, string argument, int line)
        {
            Name = name;
            Argument = argument;
            Line = line;
        }

        public string Name { get; }
        public string Argument { get; }
        public int Line { get; }
        /// <summary>
        /// Holds each body line untrimmed, with its 1-based line number, in file order; comments
        /// are still in the text and each section's parser strips them in its own way.
        /// </summary>
        public List<(int, string)> Lines { get; } = new();
    }

    /// <summary>
    /// The neighbors a transition lists after its center, in this order. Any name not matched,
    /// including "oneDimensional", gets W, E. A transition has this length plus two fields, e.g.
    /// Moore 8 + 2 = 10.
    /// </summary>
    internal static int[] Ring(string neighborhood)
    {
        switch (neighborhood)
        {
            case "vonNeumann":
                return new[] { N, E, S, W };
            case "Moore":
                return new[] { N, NE, E, SE, S, SW, W, NW };
            case "hexagonal":
                return new[] { N, E, SE, S, W, NW };
            default:
                return new[] { W, E };
        }
    }

    /// <summary>
    /// Eight for Moore and hexagonal, four otherwise; this picks TreeOrder8 or TreeOrder4 and so a
    /// root level of 9 or 5. Hexagonal uses the eight-neighbor tree, with NE and SW outside its
    /// ring.
    /// </summary>
    internal static int TreeNeighbors(string neighborhood)
    {
        return neighborhood == "Moore" || neighborhood == "hexagonal" ? 8 : 4;
    }

    // Per neighborhood, the symmetries words a file may give and the spelling each is
    // stored as.
    private static readonly (string Word, string Spelling)[] VonNeumannSymmetries =
    {
        ("none", "none"), ("rotate4", "rotate4"), ("rotate4reflect", "rotate4reflect"),
        ("reflect_horizontal", "reflect_horizontal"), ("reflect", "reflect_horizontal"),
        ("permute", "permute"),
    };

    private static readonly (string Word, string Spelling)[] MooreSymmetries =
    {
        ("none", "none"), ("rotate4", "rotate4"), ("rotate8", "rotate8"),
        ("rotate4reflect", "rotate4reflect"), ("rotate8reflect", "rotate8reflect"),
        ("reflect_horizontal", "reflect_horizontal"), ("reflect", "reflect_horizontal"),
        ("permute", "permute"),
    };

    private static readonly (string Word, string Spelling)[] HexagonalSymmetries =
    {
        ("none", "none"), ("rotate2", "rotate2"), ("rotate3", "rotate3"),
        ("rotate6", "rotate6"), ("rotate6reflect", "rotate6reflect"), ("permute", "permute"),
    };

    /// <summary>
    /// The one-dimensional list maps 'reflect_horizontal' to 'reflect', the reverse of the
    /// two-dimensional lists; the hexagonal list has no reflect word at all, so Settle rejects one
    /// there.
    /// </summary>
    private static readonly (string Word, string Spelling)[] OneDimensionalSymmetries =
    {
        ("none", "none"), ("reflect", "reflect"),
        ("reflect_horizontal", "reflect"), ("permute", "permute"),
    };

    /// <summary>
    /// The spellings the 'neighborhood' setting is matched against, case-blind, and stored as.
    /// </summary>
    internal static readonly string[] NeighborhoodNames =
    {
        "vonNeumann", "Moore", "hexagonal", "oneDimensional",
    };

    /// <summary>
    /// Any name but the first three falls to the one-dimensional list; by the time Settle calls
    /// this, the neighborhood has already been checked against NeighborhoodNames.
    /// </summary>
    private static (string Word, string Spelling)[] SymmetriesOf(string neighborhood)
    {
        switch (neighborhood)
        {
            case "vonNeumann":
                return VonNeumannSymmetries;
            case "Moore":
                return MooreSymmetries;
            case "hexagonal":
                return HexagonalSymmetries;
            default:
                return OneDimensionalSymmetries;
        }
    }

    /// <summary>
    /// Trims by RuleString.IsSpace, so every part of the parser agrees on what a space is; empty or
    /// all-space text gives "".
    /// </summary>
    internal static string Trim(string text)
    {
        var first = 0;
        var last = text.Length;
        while (first < last && RuleString.IsSpace(text[first])) first++;
        while (last > first && RuleString.IsSpace(text[last - 1])) last--;
        return text.Substring(first, last - first);
    }

    // The space-separated words of a line, the spaces between them any kind.
    internal static List<string> Words(string text)
    {
        var result = new List<string>();
        // start is -1 between words, otherwise the index where the current word began; the add
        // after the loop catches a word that runs to the end. Empty or all-space text gives an
        // empty list, so callers that index [0] first check for text.
        var start = -1;
        for (var i = 0; i < text.Length; i++)
        {
            if (RuleString.IsSpace(text[i]))
            {
                if (start >= 0)
                {
                    result.Add(text.Substring(start, i - start));
                    start = -1;
                }
            }
            else if (start < 0)
            {
                start = i;
            }
        }
        if (start >= 0) result.Add(text.Substring(start));
        return result;
    }

    /// <summary>
    /// Lowers ASCII 'A'-'Z' only and leaves every other character as it is, so the result never
    /// depends on the current culture.
    /// </summary>
    private static string Lower(string text)
    {
        var chars = text.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
            if (chars[i] >= 'A' && chars[i] <= 'Z') chars[i] = (char)(chars[i] + 32);
        return new string(chars);
    }

    /// <summary>
    /// ASCII digits only: no sign, no spaces, and the empty string is false.
    /// </summary>
    private static bool IsDigits(string text)
    {
        if (text.Length == 0) return false;
        foreach (var c in text)
            if (c < '0' || c > '9') return false;
        return true;
    }

    /// <summary>
    /// Returns the value, or -1 when the text is not digits or exceeds limit. Leading zeros are
    /// skipped before the length test, so "000255" passes a limit of 255. The test rejects more
    /// digits than the limit has before anything is summed, so a long input cannot overflow: "1000"
    /// against 255 has 4 digits &gt; 3 and fails, and "300" has 3 digits but 300 &gt; 255 and
    /// fails. "000" gives 0.
    /// </summary>
    private static int Number(string text, int limit)
    {
        if (!IsDigits(text)) return -1;
        var start = 0;
        while (start < text.Length && text[start] == '0') start++;
        if (text.Length - start >
            limit.ToString(CultureInfo.InvariantCulture).Length) return -1;
        long value = 0;
        for (var i = start; i < text.Length; i++)
            value = value * 10 + (text[i] - '0');
        return value > limit ? -1 : (int)value;
    }

    /// <summary>
    /// Visible ASCII 0x21 to 0x7E, so no spaces, minus the forbidden characters. An empty name
    /// passes, so callers check the length themselves.
    /// </summary>
    private static bool IsPrintableName(string name, string forbidden)
    {
        foreach (var c in name)
            if (c < 0x21 || c > 0x7E || forbidden.IndexOf(c) >= 0) return false;
        return true;
    }

    private static bool TrySection(string trimmed, out string name, out string argument)
    {
        name = argument = "";
        if (trimmed.Length == 0 || trimmed[0] != '@') return false;
        var end = 1;
        while (end < trimmed.Length && trimmed[end] >= 'A' && trimmed[end] <= 'Z') end++;
        if (end == 1 || (end < trimmed.Length && !RuleString.IsSpace(trimmed[end]))) return false;
        name = trimmed.Substring(1, end - 1);
        argument = Trim(trimmed.Substring(end));
        return true;
    }

    /// <summary>
    /// Drops everything from the first '#', wherever it falls, then trims.
    /// </summary>
    private static string Uncomment(string line)
    {
        var hash = line.IndexOf('#');
        return Trim(hash < 0 ? line : line.Substring(0, hash));
    }

    private static List<Section> SplitSections(string text)
    {
        // Drops a leading byte order mark so a first '@RULE' after it is still recognized.
        if (text.Length > 0 && text[0] == 0xFEFF) text = text.Substring(1);
        // "\r\n" is replaced before lone '\r'; the other way round, each "\r\n" would become two
        // breaks and add blank lines that shift every later line number.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var first = -1;
        for (var i = 0; i < lines.Length; i++)
            if (Trim(lines[i]).Length > 0) { first = i; break; }
        // An empty or all-blank file fails here, with no line to report.
        if (first < 0) throw new RuleFileException("a rule file starts with '@RULE' and the rule's name");
        if (!TrySection(Trim(lines[first]), out var name, out var name_argument) || name != "RULE")
            throw new RuleFileException("a rule file starts with '@RULE' and the rule's name", first + 1);
        var sections = new List<Section>();
        // Starting at the first header means sections is never empty when a body line is appended;
        // blank lines before it are dropped. Line numbers are 1-based over the normalized lines.
        for (var i = first; i < lines.Length; i++)
        {
            if (TrySection(Trim(lines[i]), out var section_name, out var section_argument))
                sections.Add(new Section(section_name, section_argument, i + 1));
            else
                sections[sections.Count - 1].Lines.Add((i + 1, lines[i]));
        }
        return sections;
    }

    private static string RuleName(Section section)
    {
        var argument = section.Argument;
        // The header trimmed its argument, so any space found below is inside the name.
        if (argument.Length == 0) throw new RuleFileException("'@RULE' has no name", section.Line);
        foreach (var c in argument)
            if (RuleString.IsSpace(c)) throw new RuleFileException("a rule's name has no spaces", section.Line);
        if (!IsPrintableName(argument, ",:")) throw new RuleFileException(
            "a rule's name is printable ASCII without ',' or ':'", section.Line);
        return argument;
    }

    /// <summary>
    /// Drops blank leading and trailing lines and joins the rest with '\n' exactly as written,
    /// indentation and any '#' text included; a section with no text gives "".
    /// </summary>
    private static string Description(Section section)
    {
        var first = 0;
        var last = section.Lines.Count;
        while (first < last && Trim(section.Lines[first].Item2).Length == 0) first++;
        while (last > first && Trim(section.Lines[last - 1].Item2).Length == 0) last--;
        var text = new StringBuilder();
        for (var i = first; i < last; i++)
        {
            if (i > first) text.Append('\n');
            text.Append(section.Lines[i].Item2);
        }
        return text.ToString();
    }

    // A TABLE's body: the states, the neighborhood, the symmetries, then the variables
    // and the transitions. The settings may be lettered in any case and given in any
    // order; nothing may repeat. A 'var' or a transition line settles the settings and
    // that needs all of them.
    private static Table ParseTable(Section section)
    {
        var table = new Table();
        // Keyed by the lowercased setting, holding the raw value and its line. Settle reads the
        // symmetries word and its line from here.
        var settings = new Dictionary<string, (string, int)>(StringComparer.Ordinal);

        // Runs once, at the first 'var' or transition line or after the last line. By then the
        // neighborhood has been stored in table, so symmetries given before neighborhood still
        // resolve against it.
        void Settle(int? line)
        {
            foreach (var key in new[] { "n_states", "neighborhood", "symmetries" })
                if (!settings.ContainsKey(key))
                    throw new RuleFileException($"'{key}' is missing", line);
            var (word, setting_line) = settings["symmetries"];
            // What a word means depends on the neighborhood; a word it lacks is an error.
            var spellings = SymmetriesOf(table.Neighborhood);
            // Matched case-blind and stored in its spelling: under Moore, "Reflect" becomes
            // "reflect_horizontal".
            foreach (var (known, spelling) in spellings)
                if (Lower(word) == Lower(known)) { table.Symmetries = spelling; return; }
            var allowed = new StringBuilder();
            for (var i = 0; i < spellings.Length; i++)
            {
                if (i > 0) allowed.Append(", ");
                allowed.Append(spellings[i].Word);
            }
            throw new RuleFileException(
                $"the {table.Neighborhood} neighborhood has no '{word}' symmetries: " +
                $"expected {allowed}", setting_line);
        }

        var body = false;
        foreach (var (line, raw) in section.Lines)
        {
            var text = Uncomment(raw);
            if (text.Length == 0) continue;
            // The keyword is the exact lowercase word "var". It is tested before ':' so a var line
            // holding ':' reaches ParseVariable, which rejects ':' in names.
            if (Words(text)[0] == "var")
            {
                if (!body) { Settle(line); body = true; }
                ParseVariable(text, line, table);
            }
            else if (text.IndexOf(':') >= 0)
            {
                // Any other line with a ':' is a setting, so a transition can never hold ':'.
                var colon = text.IndexOf(':');
                var setting = Trim(text.Substring(0, colon));
                var value = Trim(text.Substring(colon + 1));
                var key = Lower(setting);
                if (key != "n_states" && key != "neighborhood" && key != "symmetries")
                    throw new RuleFileException($"unknown setting '{setting}'", line);
                if (body) throw new RuleFileException($"'{key}' comes before the variables and transitions", line);
                if (settings.ContainsKey(key))
                    throw new RuleFileException($"'{key}' is set twice", line);
                if (key == "n_states")
                {
                    // Non-digits, values past RuleTable.MaxStates, 0 and 1 all end below 2 here.
                    var states = Number(value, RuleTable.MaxStates);
                    if (states < 2)
                        throw new RuleFileException("n_states is a whole number from 2 to 256", line);
                    table.States = states;
                }
                else if (key == "neighborhood")
                {
                    // Case-blind like a setting's key; the name is kept in its usual spelling.
                    string neighborhood = null;
                    // The names differ even case-blind, so at most one matches.
                    foreach (var name in NeighborhoodNames)
                        if (Lower(name) == Lower(value)) neighborhood = name;
                    table.Neighborhood = neighborhood ?? throw new RuleFileException(
                        $"unknown neighborhood '{value}': expected vonNeumann, Moore, hexagonal or oneDimensional", line);
                }
                // The symmetries word is only recorded here; Settle resolves it once the
                // neighborhood is known.
                settings[key] = (value, line);
            }
            else
            {
                if (!body) { Settle(line); body = true; }
                table.Transitions.Add(ParseTransition(text, line, table));
            }
        }

        // A table with no variables or transitions still needs all three settings. Zero
        // transitions is allowed, and Compile then maps every cell to its own state.
        if (!body) Settle(null);
        return table;
    }

    // A field is a state or a variable's name.
    private readonly struct Field
    {
        /// <summary>
        /// State -1 marks a variable, and a null Var marks a state; code tests Var == null to tell
        /// them apart.
        /// </summary>
        public Field(int state) { State = state; Var = null; }
        public Field(string var) { State = -1; Var = var; }
        public int State { get; }
        public string Var { get; }
    }

    private sealed class Transition
    {
        public Transition(Field[] inputs, Field output) { Inputs = inputs; Output = output; }
        public Field[] Inputs { get; }
        public Field Output { get; }
    }

    /// <summary>
    /// Variables maps each name to its sorted distinct states. Transitions stay in file order,
    /// which Compile keeps as the order of priority.
    /// </summary>
    private sealed class Table
    {
        public string Neighborhood = "";
        public string Symmetries = "";
        public int States;
        public readonly Dictionary<string, int[]> Variables = new(StringComparer.Ordinal);
        public readonly List<Transition> Transitions = new();
    }

    // A top-level state or variable, by its name: digits are a state (below n_states),
    // anything else a previously defined variable's.
    private static Field StateOrVariable(string text, int line, Table table)
    {
        if (IsDigits(text))
        {
            // Settle has required n_states to be at least 2, so this limit is at least 1. Variable
            // names that are all digits are refused, so a digit word is never read as a variable.
            var state_limit = table.States - 1;
            var state = Number(text, state_limit);
            if (state < 0)
                throw new RuleFileException($"state {text} is not below n_states {table.States}", line);
            return new Field(state);
        }
        if (!table.Variables.ContainsKey(text))
            throw new RuleFileException($"unknown variable '{text}'", line);
        return new Field(text);
    }

    // 'var name = {states}'; every name one of 0..n_states-1 or a previously defined
    // variable, whose states are merged in. The states are kept sorted.
    private static void ParseVariable(string text, int line, Table table)
    {
        // One exception object, thrown by each of the shape checks below.
        var malformed = new RuleFileException("expected 'var name = {states}'", line);
        // The caller saw "var" as the first word, so what follows it is a space or the end.
        var rest = Trim(text.Substring(3));
        var name_end = 0;
        while (name_end < rest.Length && !RuleString.IsSpace(rest[name_end]) && rest[name_end] != '=') name_end++;
        var name = rest.Substring(0, name_end);
        rest = Trim(rest.Substring(name_end));
        if (name.Length == 0 || rest.Length == 0 || rest[0] != '=') throw malformed;
        rest = Trim(rest.Substring(1));
        // The braces must open and close what is left, so any text after '}' makes the line
        // malformed.
        if (rest.Length < 2 || rest[0] != '{' || rest[rest.Length - 1] != '}') throw malformed;
        var inner = rest.Substring(1, rest.Length - 2);
        if (inner.IndexOf('{') >= 0 || inner.IndexOf('}') >= 0) throw malformed;
        if (IsDigits(name)) throw new RuleFileException("a variable's name can't be a number", line);
        if (!IsPrintableName(name, ",{}=:"))
            throw new RuleFileException(
                "a variable's name is printable ASCII without ',', '{', '}', '=' or ':'",
                line);
        if (table.Variables.ContainsKey(name))
            throw new RuleFileException($"variable '{name}' is defined twice", line);
        if (Trim(inner).Length == 0) throw new RuleFileException($"variable '{name}' has no states", line);
        var states = new SortedSet<int>();
        // An empty piece, as in "{0,,1}" or "{0,1,}", is malformed. A named variable contributes
        // its states as they stand now, and a variable cannot name itself because it is added only
        // at the end; after 'var a = {1,2}', 'var b = {0,a,2}' gives b = {0,1,2}.
        foreach (var piece in inner.Split(','))
        {
            var part = Trim(piece);
            if (part.Length == 0) throw malformed;
            var field = StateOrVariable(part, line, table);
            if (field.Var == null) states.Add(field.State);
            else states.UnionWith(table.Variables[field.Var]);
        }
        var sorted = new int[states.Count];
        states.CopyTo(sorted);
        table.Variables[name] = sorted;
    }

    // One transition: 1 + n_neighbors + 1 fields, the center then the neighborhood in
    // ring order and then the new state (spaces, commas or both between), each a state
    // below n_states or a variable defined above. A single word of exactly that many
    // digits, with at most ten states, is read character by character, every character
    // a field.
    private static Transition ParseTransition(string text, int line, Table table)
    {
        var words = new List<string>();
        // Commas split first and empty pieces are refused, so "0,,1" fails; spaces inside a piece
        // then split it further, so "0 1,2 3" is four words.
        foreach (var piece in text.Split(','))
        {
            var part = Trim(piece);
            if (part.Length == 0) throw new RuleFileException("a transition has an empty field", line);
            words.AddRange(Words(part));
        }
        // vonNeumann 6, Moore 10, hexagonal 8, oneDimensional 4.
        var fields = Ring(table.Neighborhood).Length + 2;
        if (words.Count != fields)
        {
            // The packed form is tried only when the count is wrong: under vonNeumann, "012340"
            // becomes 0,1,2,3,4,0. At most ten states keeps every state one digit, and each digit
            // is still checked against n_states below.
            if (words.Count == 1 && table.States <= 10 && IsDigits(words[0]) && words[0].Length == fields)
            {
                // Each digit is one field.
                var digits = words[0];
                words.Clear();
                foreach (var c in digits) words.Add(c.ToString());
            }
            else
                throw new RuleFileException(
                    $"a {table.Neighborhood} transition has {fields} fields, not {words.Count}",
                    line);
        }
        var parsed = new Field[fields];
        for (var i = 0; i < fields; i++) parsed[i] = StateOrVariable(words[i], line, table);
        var inputs = new Field[fields - 1];
        Array.Copy(parsed, inputs, fields - 1);
        var output = parsed[fields - 1];
        // A one-state variable may be an unbound output; Patterns then writes its single state.
        if (output.Var != null && table.Variables[output.Var].Length != 1)
        {
            // Several outputs and no input to bind them.
            var bound = false;
            foreach (var input in inputs) if (input.Var == output.Var) bound = true;
            if (!bound) throw new RuleFileException(
                $"the output '{output.Var}' has several states and no input binds it", line);
        }
        return new Transition(inputs, output);
    }

    // =======================================================================
    // The compilation: every rotation/reflection/permutation of every transition, one
    // tree over four or eight neighbors.
    // =======================================================================

    internal static readonly int[] TreeOrder8 = { NW, NE, SW, SE, N, W, E, S, C };
    internal static readonly int[] TreeOrder4 = { N, W, E, S, C };

    // The orders a symmetries word gives to the ring's entries; an unknown word leaves
    // the entries as they are (rotation 0, no reflection). Cached by neighborhood and
    // symmetries.
    internal static int[][] VariantOrders(string neighborhood, string symmetries)
    {
        // A symmetries word is one of the known spellings and a neighborhood one of four names, so
        // the joined key is distinct for each pair.
        var key = neighborhood + "/" + symmetries;
        // Returns the cached array itself; callers only read it.
        lock (VariantCache) if (VariantCache.TryGetValue(key, out var cached)) return cached;
        var size = Ring(neighborhood).Length;
        var result = new List<int[]>();
        if (symmetries == "permute")
        {
            var order = new int[size];
            for (var i = 0; i < size; i++) order[i] = i;
            // Starts from the identity and yields every ordering: 24 for vonNeumann, 720 for
            // hexagonal, 40320 for Moore, 2 for oneDimensional.
            do { result.Add((int[])order.Clone()); } while (NextPermutation(order));
        }
        else
        {
            int[] rotations;
            switch (symmetries)
            {
                case "rotate2":
                    // For the six-entry hexagonal ring, three steps make a half turn and 0, 2, 4
                    // make thirds.
                    rotations = new[] { 0, 3 };
                    break;
                case "rotate3":
                    rotations = new[] { 0, 2, 4 };
                    break;
                case "rotate4":
                case "rotate4reflect":
                    // On Moore's eight-entry ring a quarter turn is two steps, giving 0, 2, 4, 6;
                    // vonNeumann's four-entry ring steps by one.
                    rotations = size == 4 ? new[] { 0, 1, 2, 3 } : new[] { 0, 2, 4, 6 };
                    break;
                case "rotate6":
                case "rotate6reflect":
                    rotations = new[] { 0, 1, 2, 3, 4, 5 };
                    break;
                case "rotate8":
                case "rotate8reflect":
                    rotations = new[] { 0, 1, 2, 3, 4, 5, 6, 7 };
                    break;
                default:
                    rotations = new[] { 0 };
                    break;
            }
            foreach (var rotation in rotations)
            {
                var order = new int[size];
                // Ring slot i takes the spec listed at i + rotation. Under vonNeumann with
                // rotation 1, N gets E's spec, E gets S's, S gets W's and W gets N's.
                for (var i = 0; i < size; i++) order[i] = (i + rotation) % size;
                result.Add(order);
            }
            if (symmetries == "rotate4reflect" || symmetries == "rotate6reflect" ||
                symmetries == "rotate8reflect" || symmetries == "reflect_horizontal" ||
                symmetries == "reflect")
            {
                // The count is taken before adding, so only the rotations are reflected, never the
                // reflections: rotate4reflect gives 4 + 4 = 8 orders and rotate8reflect 16.
                var count = result.Count;
                for (var r = 0; r < count; r++)
                {
                    var order = result[r];
                    var reflected = new int[size];
                    if (neighborhood == "oneDimensional")
                    {
                        // The one-dimensional ring is just W and E, so reflecting swaps them.
                        reflected[0] = order[1];
                        reflected[1] = order[0];
                    }
                    else
                    {
                        for (var i = 0; i < size; i++)
                            reflected[i] = order[(size - i) % size];
                    }
                    result.Add(reflected);
                }
            }
        }
        var orders = result.ToArray();
        // Stored outside the first lock, so two callers that miss together may both compute; the
        // later store replaces equal orders.
        lock (VariantCache) VariantCache[key] = orders;
        return orders;
    }

    // Next lexicographic permutation of the array in place; false at the last.
    private static bool NextPermutation(int[] order)
    {
        // Finds the rightmost i with order[i] < order[i+1], swaps it with the rightmost larger
        // entry, then reverses the tail. For [0,2,1]: i = 0, j = 2, the swap gives [1,2,0], and
        // the reversal gives [1,0,2].
        var i = order.Length - 2;
        while (i >= 0 && order[i] >= order[i + 1]) i--;
        if (i < 0) return false;
        var j = order.Length - 1;
        while (order[j] <= order[i]) j--;
        (order[i], order[j]) = (order[j], order[i]);
        Array.Reverse(order, i + 1, order.Length - i - 1);
        return true;
    }

    // The specification for one field: a fixed state, a value set (a variable used once
    // and not the output), or a variable slot (a variable used several times or bound
    // with the output: all copies carry one value).
    private readonly struct Spec : IEquatable<Spec>
    {
        public Spec(int kind, int value, ulong[] mask) { Kind = kind; Value = value; Mask = mask; }
        public int Kind { get; } // -1 wildcard, 0 state, 1 values, 2 variable slot
        /// <summary>
        /// The state for kind 0 and the slot index for kind 2; 0 for the other kinds.
        /// </summary>
        public int Value { get; }
        /// <summary>
        /// One bit per state, 64 to a word; kinds -1 and 0 carry the shared empty NoMask.
        /// </summary>
        public ulong[] Mask { get; }

        /// <summary>
        /// state &gt;&gt; 6 picks the word and state &amp; 63 the bit: state 70 is word 1, bit 6.
        /// </summary>
        public bool Holds(int state) => (Mask[state >> 6] >> (state & 63) & 1) != 0;

        /// <summary>
        /// Masks are ignored for kinds -1 and 0; otherwise they are compared across this mask's
        /// length.
        /// </summary>
        public bool Equals(Spec other)
        {
            if (Kind != other.Kind || Value != other.Value) return false;
            if (Kind == 0 || Kind == -1) return true;
            for (var i = 0; i < Mask.Length; i++)
                if (Mask[i] != other.Mask[i]) return false;
            return true;
        }

        public override bool Equals(object obj) => obj is Spec s && Equals(s);

        public override int GetHashCode()
        {
            var hash = Kind * 31 + Value;
            if (Kind == 1 || Kind == 2)
                foreach (var word in Mask) hash = hash * 31 + word.GetHashCode();
            return hash;
        }
    }

    private sealed class Pattern
    {
        public Pattern(Spec[] specs, int outputKind, int output, int slots)
        {
            Specs = specs;
            OutputKind = outputKind;
            Output = output;
            Slots = slots;
        }

        public Spec[] Specs { get; }   // in tree order
        public int OutputKind { get; } // 0 a state, 2 a variable slot
        /// <summary>
        /// A state when OutputKind is 0, otherwise the index of the slot whose bound value becomes
        /// the output.
        /// </summary>
        public int Output { get; }
        /// <summary>
        /// How many slot values follow the pattern's index in each active-list entry.
        /// </summary>
        public int Slots { get; }
    }

    // The active list holds, for each pattern still matching, its index and then one
    // value per variable slot (-1 while unbound). Advanced one tree level at a time; the
    // patterns keep their order, so the first one that matches decides the output.
    private static int[] Advance(
        int[] active, int depth, int value, Pattern[] patterns)
    {
        var next = new List<int>();
        // Entries vary in length, so j steps by each entry's 1 + Slots rather than by one.
        for (var j = 0; j < active.Length;)
        {
            var pick = active[j];
            var pattern = patterns[pick];
            var length = 1 + pattern.Slots;
            var specification = pattern.Specs[depth];
            bool matches;
            var boundSlot = -1;
            switch (specification.Kind)
            {
                case -1:
                    matches = true;
                    break;
                case 0:
                    matches = value == specification.Value;
                    break;
                case 1:
                    matches = specification.Holds(value);
                    break;
                default: // a variable's slot
                    // A bound slot must see the same value again; an unbound one accepts any state
                    // in its mask and is bound to it.
                    var bound = active[j + 1 + specification.Value];
                    if (bound >= 0) matches = bound == value;
                    else { matches = specification.Holds(value); boundSlot = specification.Value; }
                    break;
            }
            if (matches)
            {
                for (var k = 0; k < length; k++)
                    next.Add(boundSlot >= 0 && k == 1 + boundSlot ? value : active[j + k]);
            }
            j += length;
        }
        return next.ToArray();
    }

    // Hash-consed nodes: structurally identical subtrees share one index.
    private sealed class TreeBuilder
    {
        public readonly List<(int Level, int[] Children)> Nodes = new();
        private readonly Dictionary<int[], int> _index = new(IntArrayComparer.Instance);

        /// <summary>
        /// The level goes in front of the children, so equal children at different levels stay
        /// distinct nodes. The children array is stored by reference, so changing it later would
        /// change the node.
        /// </summary>
        public int Node(int level, int[] children)
        {
            var key = new int[children.Length + 1];
            key[0] = level;
            Array.Copy(children, 0, key, 1, children.Length);
            if (!_index.TryGetValue(key, out var index))
            {
                index = Nodes.Count;
                _index[key] = index;
                Nodes.Add((level, children));
            }
            return index;
        }
    }

    private sealed class IntArrayComparer : IEqualityComparer<int[]>
    {
        public static readonly IntArrayComparer Instance = new();

        public bool Equals(int[] x, int[] y)
        {
            // When either array is null or the lengths differ, they are equal only as the same
            // reference.
            if (x == null || y == null || x.Length != y.Length) return x == y;
            for (var i = 0; i < x.Length; i++)
                if (x[i] != y[i]) return false;
            return true;
        }

        public int GetHashCode(int[] obj)
        {
            var hash = 17;
            foreach (var value in obj) hash = hash * 31 + value;
            return hash;
        }
    }

    // Variant orders by neighborhood and symmetries.
    private static readonly Dictionary<string, int[][]> VariantCache = new();

    /// <summary>
    /// The shared empty mask for wildcard and state specs, which never read it.
    /// </summary>
    private static readonly ulong[] NoMask = Array.Empty<ulong>();

    /// <summary>
    /// One pattern per distinct symmetry variant of each transition, transitions in file order, the
    /// specs arranged in tree order; this list order is the match priority that Compile relies on.
    /// </summary>
    private static List<Pattern> Patterns(Table table, int[] order)
    {
        var orders = VariantOrders(table.Neighborhood, table.Symmetries);
        var ring = Ring(table.Neighborhood);
        var patterns = new List<Pattern>();
        foreach (var transition in table.Transitions)
        {
            // How often each variable appears among the inputs.
            var uses = new Dictionary<string, int>(StringComparer.Ordinal);
            // Only inputs are counted; the output's own appearance is not.
            foreach (var input in transition.Inputs)
                if (input.Var != null) uses[input.Var] = uses.TryGetValue(input.Var, out var n) ? n + 1 : 1;
            var slots = new Dictionary<string, int>(StringComparer.Ordinal);

            Spec SpecOf(Field field)
            {
                if (field.Var == null)
                    return new Spec(0, field.State, NoMask);
                var mask = new ulong[(table.States + 63) / 64];
                foreach (var member in table.Variables[field.Var])
                    mask[member >> 6] |= 1UL << (member & 63);
                // A variable used once and not returned needs no memory of its value, so a plain
                // mask test is enough.
                if (uses[field.Var] <= 1 && field.Var != transition.Output.Var)
                    return new Spec(1, 0, mask);
                // Slots are numbered in first use over the center and then the ring, and the
                // numbering is shared by every variant of this transition.
                if (!slots.TryGetValue(field.Var, out var slot))
                {
                    slot = slots.Count;
                    slots[field.Var] = slot;
                }
                return new Spec(2, slot, mask);
            }

            var center = SpecOf(transition.Inputs[0]);
            var ringSpecs = new Spec[ring.Length];
            for (var i = 0; i < ring.Length; i++) ringSpecs[i] = SpecOf(transition.Inputs[i + 1]);

            int outputKind;
            int output;
            var outputField = transition.Output;
            if (outputField.Var == null) { outputKind = 0; output = outputField.State; }
            else if (slots.TryGetValue(outputField.Var, out var sharedSlot)) { outputKind = 2; output = sharedSlot; }
            else { outputKind = 0; output = table.Variables[outputField.Var][0]; }

            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var ringOrder in orders)
            {
                var distinct = new Spec[ring.Length];
                for (var i = 0; i < ring.Length; i++) distinct[i] = ringSpecs[ringOrder[i]];
                // Identical variants collapse into one: under Moore permute, a transition whose
                // neighbors all share one spec turns its 40320 orders into a single pattern.
                if (!seen.Add(VariantKey(distinct))) continue;
                var variant = new Spec[9];
                // Cells outside the ring stay wildcards: the vonNeumann corners, hexagonal NE and
                // SW, and oneDimensional N and S in the four-neighbor tree.
                for (var i = 0; i < 9; i++) variant[i] = new Spec(-1, 0, NoMask);
                for (var i = 0; i < ring.Length; i++) variant[ring[i]] = distinct[i];
                variant[C] = center;
                var treeOrdered = new Spec[order.Length];
                // The spec at depth d is now the one for cell order[d].
                for (var i = 0; i < order.Length; i++) treeOrdered[i] = variant[order[i]];
                patterns.Add(new Pattern(treeOrdered, outputKind, output, slots.Count));
            }
        }
        return patterns;
    }

    /// <summary>
    /// A text key of kind, value and mask words for each spec; two variants with equal keys have
    /// identical specs.
    /// </summary>
    private static string VariantKey(Spec[] variant)
    {
        var text = new StringBuilder();
        foreach (var spec in variant)
        {
            text.Append(spec.Kind).Append(':').Append(spec.Value);
            if (spec.Kind == 1 || spec.Kind == 2)
                foreach (var word in spec.Mask) text.Append(':').Append(word);
            text.Append(';');
        }
        return text.ToString();
    }

    // The memoized recursion behind the compiled tree: one call per (active list,
    // depth) pair.
    private static (int Neighbors, List<(int, int[])> Nodes, int Root) Compile(Table table)
    {
        var neighbors = TreeNeighbors(table.Neighborhood);
        var order = neighbors == 8 ? TreeOrder8 : TreeOrder4;
        var patterns = Patterns(table, order).ToArray();
        var states = table.States;
        var levels = order.Length;
        var builder = new TreeBuilder();
        // Keyed by depth followed by the active list, so equal states of the match at the same
        // depth build one subtree.
        var memo = new Dictionary<int[], int>(IntArrayComparer.Instance);

        int Build(int[] active, int depth)
        {
            var key = new int[active.Length + 1];
            key[0] = depth;
            Array.Copy(active, 0, key, 1, active.Length);
            if (memo.TryGetValue(key, out var cached)) return cached;
            // The root has the highest level, 9 or 5, and the last depth is level 1.
            var level = levels - depth;
            var children = new int[states];
            for (var value = 0; value < states; value++)
            {
                var next = Advance(active, depth, value, patterns);
                // Both tree orders end with C, so at the last depth value is the center's state
                // and the children are new states.
                if (depth == levels - 1)
                {
                    if (next.Length != 0)
                    {
                        // The first surviving entry is the highest-priority pattern, so an earlier
                        // transition in the file wins.
                        var pattern = patterns[next[0]];
                        children[value] = pattern.OutputKind == 0
                            ? pattern.Output
                            : next[1 + pattern.Output];
                    }
                    else children[value] = value;
                }
                else children[value] = Build(next, depth + 1);
            }
            var index = builder.Node(level, children);
            memo[key] = index;
            return index;
        }

        // The root's active list: every pattern, with an empty slot per variable.
        var root = new List<int>();
        for (var i = 0; i < patterns.Length; i++)
        {
            root.Add(i);
            for (var s = 0; s < patterns[i].Slots; s++) root.Add(-1);
        }
        // The recursion is at most 9 calls deep, one per tree level.
        var rootIndex = Build(root.ToArray(), 0);
        return (neighbors, builder.Nodes, rootIndex);
    }

    // The canonical order: a node's children are earlier nodes and the root is the
    // list's last. Identical subtrees share one node.
    internal static List<(int Level, int[] Children)> CanonicalTree(
        List<(int Level, int[] Children)> nodes, int root)
    {
        var builder = new TreeBuilder();
        var renamed = new Dictionary<int, int>();
        // Post-order: a node is added only after all its children, so every child index is below
        // its parent's.
        int Visit(int index)
        {
            if (renamed.TryGetValue(index, out var done)) return done;
            var (level, children) = nodes[index];
            int[] mapped;
            // At level 1 the entries are output states, not node indices, and are copied as they
            // are.
            if (level == 1)
                mapped = (int[])children.Clone(); // children are states, not nodes
            else
            {
                mapped = new int[children.Length];
                for (var i = 0; i < children.Length; i++) mapped[i] = Visit(children[i]);
            }
            var result = builder.Node(level, mapped);
            renamed[index] = result;
            return result;
        }
        // Only nodes reachable from the root survive, so unused nodes in a TREE section are
        // dropped. The root has the highest level and finishes last, so it is the list's last
        // entry.
        Visit(root);
        return builder.Nodes;
    }

    // =======================================================================
    // The TREE section: 'num_states', 'num_neighbors' (4 or 8) and 'num_nodes'
    // settings, then one node a line, its level and its children (num_states each: in
    // level 1 states below num_states, otherwise earlier nodes of the level below), the
    // last node the root.
    // =======================================================================

    // Returns the states, the neighbor count and the nodes.
    private static (int, int, List<(int Level, int[] Children)>) ParseTree(Section section)
    {
        // Holds the three numbers after they are checked.
        var settings = new Dictionary<string, int>(StringComparer.Ordinal);
        var nodes = new List<(int Level, int[] Children)>();
        var keys = new[] { "num_states", "num_neighbors", "num_nodes" };

        void Settle(int? line)
        {
            foreach (var key in keys)
                if (!settings.ContainsKey(key))
                    throw new RuleFileException($"'{key}' is missing", line);
        }

        var body = false;
        foreach (var (line, raw) in section.Lines)
        {
            var text = Uncomment(raw);
            if (text.Length == 0) continue;
            var equals = text.IndexOf('=');
            // Any line holding '=' is a setting; all other non-blank lines are nodes.
            if (equals >= 0)
            {
                var key = Lower(Trim(text.Substring(0, equals)));
                var value = Trim(text.Substring(equals + 1));
                if (Array.IndexOf(keys, key) < 0)
                    throw new RuleFileException(
                        "expected 'num_states', 'num_neighbors' or 'num_nodes' and '='", line);
                // Once the first node is read all three settings exist, so a setting after it
                // fails here as set twice.
                if (settings.ContainsKey(key))
                    throw new RuleFileException($"'{key}' is set twice", line);
                int number;
                if (key == "num_states")
                {
                    number = Number(value, RuleTable.MaxStates);
                    if (number < 2) throw new RuleFileException("num_states is a whole number from 2 to 256", line);
                }
                else if (key == "num_neighbors")
                {
                    number = Number(value, 8);
                    if (number != 4 && number != 8)
                        throw new RuleFileException("num_neighbors is 4 or 8", line);
                }
                else
                {
                    // num_nodes may go up to 1073741824, and 0 is refused.
                    number = Number(value, 1073741824);
                    if (number < 1) throw new RuleFileException("num_nodes is a positive whole number", line);
                }
                settings[key] = number;
            }
            else
            {
                if (!body) { Settle(line); body = true; }
                var states = settings["num_states"];
                // e.g. num_neighbors 8 gives levels 1 to 9.
                var levels = settings["num_neighbors"] + 1;
                // Reading stops at one node past num_nodes, before that line is parsed.
                if (nodes.Count == settings["num_nodes"])
                    throw new RuleFileException("the tree has more than num_nodes nodes", line);
                var words = Words(text);
                var valid = words.Count == states + 1;
                foreach (var word in words) if (!IsDigits(word)) valid = false;
                if (!valid)
                    throw new RuleFileException(
                        $"a node is its level and {states} children, all whole numbers",
                        line);
                // Past the top level gives -1 and level 0 gives 0; both are refused.
                var level = Number(words[0], levels);
                if (level < 1) throw new RuleFileException($"a node's level is 1 to {levels}", line);
                var children = new int[states];
                for (var i = 0; i < states; i++)
                {
                    var part = words[i + 1];
                    if (level == 1)
                    {
                        var state = Number(part, states - 1);
                        if (state < 0)
                            throw new RuleFileException(
                                $"a level-1 node's children are states below {states}", line);
                        children[i] = state;
                    }
                    else
                    {
                        // Children are 0-based indices of earlier nodes. For the very first node
                        // there are none, so only a level-1 node can open the tree.
                        var child = nodes.Count > 0 ? Number(part, nodes.Count - 1) : -1;
                        if (child < 0 || nodes[child].Level != level - 1)
                            throw new RuleFileException(
                                $"a level-{level} node's children are earlier nodes of level {level - 1}",
                                line);
                        children[i] = child;
                    }
                }
                nodes.Add((level, children));
            }
        }

        if (!body) Settle(null);
        // num_nodes is at least 1, so passing this check leaves at least one node for the root
        // check below.
        if (nodes.Count != settings["num_nodes"])
            throw new RuleFileException(
                $"the tree has {nodes.Count} nodes, not num_nodes {settings["num_nodes"]}");
        var size = settings["num_neighbors"] + 1;
        if (nodes[nodes.Count - 1].Level != size)
            throw new RuleFileException($"the root, the last node, is at level {size}");
        return (settings["num_states"], settings["num_neighbors"], nodes);
    }

    // =======================================================================
    // The legend sections.
    // =======================================================================

    // A '@COLORS' line's color: 'state r g b' for that state, 'r1 g1 b1 r2 g2 b2' a
    // gradient (state -1). The result is in file order.
    private static List<RuleColor> ParseColors(Section section)
    {
        var colors = new List<RuleColor>();
        foreach (var (line, raw) in section.Lines)
        {
            // Only a '#' at the start of the line marks a comment in this section; trailing text
            // is dealt with by the word loop below.
            var text = Trim(raw);
            if (text.Length == 0 || text[0] == '#') continue;
            var numbers = new List<string>();
            // Takes the leading run of digit words; everything from the first other word on is
            // ignored.
            foreach (var word in Words(text))
            {
                if (!IsDigits(word)) break;
                numbers.Add(word);
            }
            if (numbers.Count < 4)
                throw new RuleFileException(
                    "a '@COLORS' line is 'state r g b' or 'r1 g1 b1 r2 g2 b2'", line);
            // Six or more numbers give a gradient from the first six; four or five give a state
            // and the next three. "1 255 0 0" is state 1 with components 255, 0, 0.
            var gradient = numbers.Count >= 6;
            var listed = gradient ? 6 : 3;
            var values = new byte[listed];
            for (var i = 0; i < listed; i++)
            {
                // For a state line the components start after the state, at index 1.
                var part = Number(numbers[(gradient ? 0 : 1) + i], 255);
                if (part < 0) throw new RuleFileException("a color component is 0 to 255", line);
                values[i] = (byte)part;
            }
            if (gradient)
            {
                colors.Add(new RuleColor(
                    -1,
                    (values[0], values[1], values[2]), (values[3], values[4], values[5])));
            }
            else
            {
                // A state past 255 becomes 256, which is past any rule's states.
                var state = Number(numbers[0], 255);
                colors.Add(new RuleColor(
                    state < 0 ? 256 : state,
                    (values[0], values[1], values[2])));
            }
        }
        return colors;
    }

    /// <summary>
    /// Reads 'state name' lines in file order; Parse later drops names for states the rule lacks.
    /// </summary>
    private static List<RuleStateName> ParseNames(Section section)
    {
        var names = new List<RuleStateName>();
        foreach (var (line, raw) in section.Lines)
        {
            var text = Trim(raw);
            if (text.Length == 0 || text[0] == '#') continue;
            var digits = 0;
            while (digits < text.Length && text[digits] >= '0' && text[digits] <= '9') digits++;
            var rest = Trim(text.Substring(digits));
            // The digits must be followed by a space and a non-empty rest, so "1Alive" and a bare
            // "1" fail. The name keeps its inner spaces and any later '#'.
            if (digits == 0 || digits == text.Length || !RuleString.IsSpace(text[digits]) ||
                rest.Length == 0)
                throw new RuleFileException("a '@NAMES' line is a state and its name", line);
            // Past 255 becomes 256, which no rule has, so Parse drops it.
            var state = Number(text.Substring(0, digits), 255);
            names.Add(new RuleStateName(state < 0 ? 256 : state, rest));
        }
        return names;
    }

    private static readonly string[] IconStyles =
    { "circles", "diamonds", "hexagons", "triangles" };

    // One quoted string's contents (a leading '"'; any following text is ignored).
    private static string Quoted(string text, int line)
    {
        // Callers have seen a leading '"'; the search starts after it, and text after the closing
        // quote, such as a comma, is ignored.
        var close = text.IndexOf('"', 1);
        if (close < 0) throw new RuleFileException("a quoted string has no closing '\"'", line);
        return text.Substring(1, close - 1);
    }

    /// <summary>
    /// Gives either one named style or a list of XPM sets, never both. Quoted strings go to the set
    /// opened by the last 'XPM' line.
    /// </summary>
    private static RuleIcons ParseIcons(Section section)
    {
        string style = null;
        var sets = new List<RuleIconSet>();
        var currentLine = -1;
        List<(int Line, string Text)> current = null;

        // Closes the set in progress, if any, and validates it.
        void Finish()
        {
            if (current != null)
            {
                var set = XpmSet(currentLine, current);
                // A set whose width is not 7, 15 or 31 is dropped.
                if (set != null) sets.Add(set);
            }
            current = null;
        }

        foreach (var (line, raw) in section.Lines)
        {
            var text = Trim(raw);
            // Lines starting with '#' or '/' are skipped as comments.
            if (text.Length == 0 || text[0] == '#' || text[0] == '/') continue;
            if (text[0] == '"')
            {
                if (current == null) throw new RuleFileException(
                    "an '@ICONS' line is 'XPM', a quoted string, or circles, diamonds, hexagons or triangles",
                    line);
                current.Add((line, Quoted(text, line)));
            }
            else if (text == "XPM")
            {
                if (style != null) throw new RuleFileException(
                    "'@ICONS' holds one style or XPM sets, not both", line);
                Finish();
                currentLine = line;
                current = new List<(int, string)>();
            }
            else if (Array.IndexOf(IconStyles, Lower(text)) >= 0)
            {
                // A style must come alone, so any earlier style, set or open set makes it an
                // error.
                if (style != null || sets.Count > 0 || current != null)
                    throw new RuleFileException(
                        "'@ICONS' holds one style or XPM sets, not both", line);
                style = Lower(text);
            }
            else throw new RuleFileException(
                "an '@ICONS' line is 'XPM', a quoted string, or circles, diamonds, hexagons or triangles",
                line);
        }

        // Closes the set still open at the end of the section.
        Finish();
        return new RuleIcons(style, sets);
    }

    private static bool IsHex(char c)
    {
        return c >= '0' && c <= '9' || c >= 'a' && c <= 'f' || c >= 'A' && c <= 'F';
    }

    // One XPM set, or null where its width is not 7, 15 or 31: the header string (width,
    // height, colors, characters per pixel), the colors, then the rows, every pixel one
    // of the colors' keys.
    private static RuleIconSet XpmSet(int line, List<(int Line, string Text)> strings)
    {
        if (strings.Count == 0)
            throw new RuleFileException(
                "an XPM set's first string is its width, height, colors and characters per pixel", line);
        var (fieldLine, fieldText) = strings[0];
        var fieldWords = Words(fieldText);
        var fields = new int[4];
        var valid = fieldWords.Count == 4;
        for (var i = 0; valid && i < 4; i++)
        {
            // Each header number is capped at 1048576, and anything else gives -1 and fails.
            fields[i] = Number(fieldWords[i], 1048576);
            valid = fields[i] >= 0;
        }
        if (!valid)
            throw new RuleFileException(
                "an XPM set's first string is its width, height, colors and characters per pixel",
                fieldLine);
        var size = fields[0];
        var height = fields[1];
        var colors = fields[2];
        var pixel = fields[3];
        // Height must be a whole multiple of width, so 7 by 14 is accepted and 7 by 10 is not;
        // keys are one or two characters.
        if (size < 1 || height < size || height % size != 0 || colors < 1 || pixel != 1 && pixel != 2)
            throw new RuleFileException(
                "an XPM set's first string is its width, height, colors and characters per pixel",
                fieldLine);
        // The header, one string per color, then one per pixel row: 7 by 14 with 2 colors needs 1
        // + 2 + 14 = 17 strings.
        var rows = 1 + colors + height;

        var palette = new List<(string, string)>();
        var keys = new HashSet<string>(StringComparer.Ordinal);
        // The loops stop at the strings present, so a short set reports its count only after the
        // strings it has are checked.
        for (var i = 1; i < Math.Min(1 + colors, strings.Count); i++)
        {
            var (colorLine, colorText) = strings[i];
            // The key is the first 'pixel' characters, spaces included, and must be unique within
            // the set.
            var keyText = colorText.Length >= pixel ? colorText.Substring(0, pixel) : colorText;
            var rest = colorText.Length >= pixel ? colorText.Substring(pixel) : "";
            var parts = Words(rest);
            // What follows the key must begin with a space and hold exactly 'c' and a value.
            if (keyText.Length != pixel || keys.Contains(keyText) || rest.Length == 0 ||
                !RuleString.IsSpace(rest[0]) || parts.Count != 2 || parts[0] != "c")
                throw new RuleFileException(
                    "an XPM color is a key, 'c' and #RRGGBB or None", colorLine);
            var value = parts[1];
            string rgb;
            // 'None' has no color.
            if (Lower(value) == "none") rgb = null;
            else if (value.Length == 7 && value[0] == '#' && IsHex(value[1]) &&
                     IsHex(value[2]) && IsHex(value[3]) && IsHex(value[4]) &&
                     IsHex(value[5]) && IsHex(value[6])) rgb = value.ToUpperInvariant();
            else throw new RuleFileException(
                "an XPM color is a key, 'c' and #RRGGBB or None", colorLine);
            keys.Add(keyText);
            palette.Add((keyText, rgb));
        }

        var pixels = new List<string>();
        for (var i = 1 + colors; i < Math.Min(rows, strings.Count); i++)
        {
            var (rowLine, rowText) = strings[i];
            // A row is exactly width × pixel characters, each key in it a known color.
            var covered = rowText.Length == size * pixel;
            for (var at = 0; covered && at < rowText.Length; at += pixel)
                covered = keys.Contains(rowText.Substring(at, pixel));
            if (!covered)
                throw new RuleFileException(
                    $"an XPM row is {size * pixel} characters, a color's key for each of its {size} pixels",
                    rowLine);
            pixels.Add(rowText);
        }

        // Strings past the last row are ignored; too few is an error.
        if (strings.Count < rows)
            throw new RuleFileException(
                $"the XPM set has {strings.Count} strings, not {rows}", line);
        // The width test comes last, so a malformed set throws whatever its width; only a
        // well-formed one of another width is dropped.
        return size == 7 || size == 15 || size == 31 ? new RuleIconSet(size, palette, pixels) : null;
    }

    // The file's recognized sections, each once (a table or a tree, not both); other
    // sections are skipped.
    internal static RuleTable Parse(string text)
    {
        // The first section is always RULE, so the name and description are set before the loop
        // ends.
        var sections = SplitSections(text);
        var name = "";
        string description = "";
        RuleSource? source = null;
        Table table = null;
        (int States, int Neighbors, List<(int Level, int[] Children)> Nodes)? treeSource = null;
        List<RuleColor> colors = null;
        List<RuleStateName> names = null;
        RuleIcons icons = null;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var section in sections)
        {
            // TABLE and TREE share one key, so whichever comes first counts and the other is
            // skipped.
            var key = section.Name == "TABLE" || section.Name == "TREE" ? "FUNCTION" : section.Name;
            // Unknown names are skipped before seen.Add runs, so only recognized sections are
            // recorded.
            if ((section.Name != "RULE" && section.Name != "TABLE" && section.Name != "TREE" &&
                 section.Name != "COLORS" && section.Name != "NAMES" && section.Name != "ICONS") ||
                !seen.Add(key)) continue;
            switch (section.Name)
            {
                case "RULE":
                    name = RuleName(section);
                    description = Description(section);
                    break;
                case "TABLE":
                    source = RuleSource.Table;
                    table = ParseTable(section);
                    break;
                case "TREE":
                    source = RuleSource.Tree;
                    treeSource = ParseTree(section);
                    break;
                case "COLORS":
                    colors = ParseColors(section);
                    break;
                case "NAMES":
                    names = ParseNames(section);
                    break;
                default: // ICONS (the guard above)
                    icons = ParseIcons(section);
                    break;
            }
        }

        string neighborhood = null, symmetries = null;
        List<(int Level, int[] Children)> nodes;
        int states, neighbors;
        if (table != null)
        {
            (neighbors, var built, var builtRoot) = Compile(table);
            nodes = CanonicalTree(built, builtRoot);
            states = table.States;
            neighborhood = table.Neighborhood;
            symmetries = table.Symmetries;
        }
        else if (treeSource != null)
        {
            states = treeSource.Value.States;
            neighbors = treeSource.Value.Neighbors;
            // A TREE's root is its last node, which ParseTree has checked is at the top level.
            nodes = CanonicalTree(treeSource.Value.Nodes, treeSource.Value.Nodes.Count - 1);
        }
        else throw new RuleFileException("no '@TABLE' or '@TREE' section");

        // The legend, limited to the rule's states (gradients kept), in file order.
        var stateColors = new List<RuleColor>();
        // Keeps gradients and states below the rule's count, so the 256 that ParseColors and
        // ParseNames use for large states is always dropped.
        if (colors != null)
            foreach (var color in colors)
                if (color.IsGradient || color.State < states)
                    stateColors.Add(color);
        var stateNames = new List<RuleStateName>();
        if (names != null)
            foreach (var stateName in names)
                if (stateName.State < states)
                    stateNames.Add(stateName);

        // One of the branches above has set source, so Value has a value here. Neighborhood and
        // symmetries stay null for a TREE, and the original text is passed through unchanged.
        return RuleTable.Make(name, states, neighbors, nodes, neighborhood, symmetries, source.Value,
                              description, stateColors, stateNames, icons, text);
    }
}

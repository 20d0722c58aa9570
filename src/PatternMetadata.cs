using System;
using System.Collections.Generic;

namespace MellaVel
{
    /// <summary>
    /// A pattern file's words on itself: a name, an author, and comments that keep their exact text, one
    /// comment a line.
    /// </summary>
    public sealed class PatternMetadata : IEquatable<PatternMetadata>
    {
        /// <summary>Every metadata part; strings keep their exact text, line ends are not representable.</summary>
        /// <param name="name">The pattern's name, or <c>null</c> to skip it.</param>
        /// <param name="author">The pattern's author, or <c>null</c> to skip it.</param>
        /// <param name="comments">The pattern's comments, one per line, or <c>null</c> for none.</param>
        public PatternMetadata(string? name = null, string? author = null, IEnumerable<string>? comments = null)
        {
            Name = name;
            Author = author;
            var lines = new List<string>();
            if (comments != null)
            {
                foreach (string c in comments)
                {
                    // A single null comment fails the whole construction.
                    lines.Add(c ?? throw new ArgumentNullException(nameof(comments), "a comment is null"));
                }
            }
            // The comments are copied, so later changes to the caller's sequence do not show here.
            Comments = lines.AsReadOnly();
        }

        /// <summary>The name, or <c>null</c> when there is none.</summary>
        public string? Name { get; }

        /// <summary>The author, or <c>null</c> when there is none.</summary>
        public string? Author { get; }

        /// <summary>The comments, one per entry.</summary>
        public IReadOnlyList<string> Comments { get; }

        /// <summary>True when name, author and comments are all absent.</summary>
        public bool IsEmpty => Name == null && Author == null && Comments.Count == 0;

        /// <summary>True when other has the same name, author and comments.</summary>
        public bool Equals(PatternMetadata? other)
        {
            // Strings compare by ordinal equality, and comment order matters.
            if (other == null || other.Name != Name || other.Author != Author || other.Comments.Count != Comments.Count)
            {
                return false;
            }
            for (int i = 0; i < Comments.Count; i += 1)
            {
                if (other.Comments[i] != Comments[i]) { return false; }
            }
            return true;
        }

        /// <summary>True when obj is the same metadata.</summary>
        public override bool Equals(object? obj) => Equals(obj as PatternMetadata);

        /// <summary>A code built from name, author and comments.</summary>
        public override int GetHashCode()
        {
            // Built from the same parts, in the same order, as Equals, so equal metadata hashes
            // alike.
            int hash = (Name?.GetHashCode() ?? 0) * 31 + (Author?.GetHashCode() ?? 0);
            foreach (string comment in Comments)
            {
                hash = hash * 31 + comment.GetHashCode();
            }
            return hash;
        }

        /// <summary>A readable form: name, author, comments.</summary>
        public override string ToString()
        {
            return $"PatternMetadata(name: {Name ?? "null"}, author: {Author ?? "null"}, "
                + $"comments: [{string.Join(" | ", Comments)}])";
        }

        /// <summary>
        /// Lines renders the metadata as "#N", "#O" and "#C" lines. A name or author that strips to
        /// nothing is dropped. An empty comment is kept as a bare "#C", so the comment count
        /// survives.
        /// </summary>
        internal static List<string> Lines(PatternMetadata? metadata)
        {
            var result = new List<string>();
            if (metadata == null)
            {
                return result;
            }
            if (metadata.Name != null)
            {
                string value = Value(metadata.Name, "name");
                if (value.Length > 0)
                {
                    result.Add("#N " + value);
                }
            }
            if (metadata.Author != null)
            {
                string value = Value(metadata.Author, "author");
                if (value.Length > 0)
                {
                    result.Add("#O " + value);
                }
            }
            foreach (string comment in metadata.Comments)
            {
                string value = Value(comment, "comment");
                result.Add(value.Length > 0 ? "#C " + value : "#C");
            }
            return result;
        }

        private static string Value(string value, string what)
        {
            for (int i = 0; i < value.Length; i += 1)
            {
                // Line ends are refused before stripping, so even a trailing line end throws
                // rather than being trimmed away.
                if (TextLines.IsBreak(value[i]))
                {
                    throw new ArgumentException($"the metadata's {what} holds a line end: '{value}'");
                }
            }
            return TextLines.Strip(value);
        }

        /// <summary>No name, no author, no comments.</summary>
        public static readonly PatternMetadata Empty = new PatternMetadata();
    }

    /// <summary>
    /// One source's fields as they first turn up, name and author first occurrence winning, comments every one
    /// kept.
    /// </summary>
    internal sealed class MetadataReader
    {
        private string? _name;
        private string? _author;
        private bool _named;
        private bool _authored;
        private readonly List<string> _comments = new List<string>();

        /// <summary>
        /// Only the first call counts, even when its text strips to nothing: that leaves the name
        /// null and ignores every later one.
        /// </summary>
        internal void Name(string value)
        {
            if (_named)
            {
                return;
            }
            _named = true;
            string stripped = TextLines.Strip(value);
            _name = stripped.Length > 0 ? stripped : null;
        }

        internal void Author(string value)
        {
            if (_authored)
            {
                return;
            }
            _authored = true;
            string stripped = TextLines.Strip(value);
            _author = stripped.Length > 0 ? stripped : null;
        }

        internal void Comment(string value)
        {
            _comments.Add(TextLines.Strip(value));
        }

        /// <summary>
        /// Character 1 picks the field, and character 0 is not checked. Lines shorter than two
        /// characters and unknown keys are ignored. Both 'C' and 'c' add a comment.
        /// </summary>
        internal void HashLine(string line)
        {
            if (line.Length < 2) { return; }
            char key = line[1];
            if (key == 'N') { Name(line.Substring(2)); }
            else if (key == 'O') { Author(line.Substring(2)); }
            else if (key == 'C' || key == 'c') { Comment(line.Substring(2)); }
        }

        /// <summary>
        /// Each call returns a new snapshot, because the constructor copies the comment list.
        /// </summary>
        internal PatternMetadata Result() => new PatternMetadata(_name, _author, _comments);
    }
}

/*
 * Provides line and whitespace helpers plus two immutable holders: a header with its family, rule,
 * state count, board, metadata and remaining data text, and an extent with big-integer width and
 * height and an optional live box. The whitespace helpers also count the separators U+001C to
 * U+001F as spaces.
 */
namespace MellaVel;

using System.Collections.Generic;
using System.Numerics;

internal static class TextLines
{
	internal static bool IsSpace(char c) => char.IsWhiteSpace(c) ||
		c is >= '\u001c' and <= '\u001f';

	internal static bool IsBreak(char c) => c is '\n' or '\r' or '\u000b' or
		'\f' or '\u001c' or '\u001d' or '\u001e' or '\u0085' or '\u2028' or
		'\u2029';

	internal static string Rest(string text, int line)
	{
		var index = 0;
		var start = 0;
		var count = 0;

		while (count < line && index < text.Length)
		{
			var c = text[index];
			if (!IsBreak(c))
			{
				index++;
				continue;
			}

			index += c is '\r'
				&& index + 1 < text.Length
				&& text[index + 1] is '\n' ? 2 : 1;
			start = index;
			count++;
		}

		return count == line ? text[start..] : "";
	}

	/// <summary>
	/// A break closes the current line, so "a\n\nb" gives ["a", "", "b"]. A trailing break adds no
	/// empty last line, and an empty text gives an empty list.
	/// </summary>
	internal static List<string> Split(string text)
	{
		List<string> lines = [];
		var start = 0;
		var index = 0;

		while (index < text.Length)
		{
			var c = text[index];
			if (!IsBreak(c))
			{
				index++;
				continue;
			}

			lines.Add(text[start..index]);
			index += c is '\r'
				&& index + 1 < text.Length
				&& text[index + 1] is '\n' ? 2 : 1;
			start = index;
		}

		if (start < text.Length)
			lines.Add(text[start..]);
		return lines;
	}

	internal static string Strip(string text)
	{
		var start = 0;
		var stop = text.Length;
		while (start < stop && IsSpace(text[start]))
			start++;
		while (stop > start && IsSpace(text[stop - 1]))
			stop--;
		// Returns the same string instance when nothing was trimmed, which avoids a copy.
		return start == 0 && stop == text.Length ?
			text : text[start..stop];
	}

	internal static string StripEnd(string text)
	{
		var stop = text.Length;
		while (stop > 0 && IsSpace(text[stop - 1]))
			stop--;
		return stop == text.Length ? text : text[..stop];
	}

	/// <summary>
	/// Runs of space characters separate tokens, and empty tokens are never produced.
	/// </summary>
	internal static List<string> SplitSpace(string text)
	{
		List<string> values = [];
		var index = 0;
		while (index < text.Length)
		{
			if (IsSpace(text[index]))
			{
				index++;
				continue;
			}

			var start = index;
			while (index < text.Length && !IsSpace(text[index]))
				index++;
			values.Add(text[start..index]);
		}

		return values;
	}

	internal static string StripStart(string text)
	{
		var start = 0;
		while (start < text.Length && IsSpace(text[start]))
			start++;
		return start == 0 ? text : text[start..];
	}
}

internal sealed class MCellHeader
{
	internal MCellHeader(
		string family,
		string rule,
		int states,
		BoundedGrid board,
		PatternMetadata metadata,
		string data)
	{
		Family = family;
		Rule = rule;
		States = states;
		Board = board;
		Metadata = metadata;
		Data = data;
	}

	public string Family { get; }
	public string Rule { get; }
	public int States { get; }
	public BoundedGrid Board { get; }
	public PatternMetadata Metadata { get; }
	public string Data { get; }
	/// <summary>
	/// True only when the family is exactly "Life".
	/// </summary>
	public bool TwoState => Family == "Life";
}

internal readonly struct MCellExtent
{
	public MCellExtent(
		BigInteger width,
		BigInteger height,
		CellBox? live)
	{
		Width = width;
		Height = height;
		Live = live;
	}

	public BigInteger Width { get; }
	public BigInteger Height { get; }
	public CellBox? Live { get; }
}

/*
 * Immutable bundle of a HashLife universe, its read-only list of snapshot frames, a big-integer
 * step value and the pattern metadata.
 */
namespace MellaVel;

using System.Collections.Generic;
using System.Numerics;

public sealed class MacrocellTimeline
{
	internal MacrocellTimeline(
		HashLife universe,
		IReadOnlyList<HashLifeSnapshot> frames,
		BigInteger step,
		PatternMetadata metadata)
	{
		Universe = universe;
		Frames = frames;
		Step = step;
		Metadata = metadata;
	}

	public HashLife Universe { get; }
	public IReadOnlyList<HashLifeSnapshot> Frames { get; }
	public BigInteger Step { get; }
	public PatternMetadata Metadata { get; }
}

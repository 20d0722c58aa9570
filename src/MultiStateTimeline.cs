using System.Collections.Generic;
using System.Numerics;

namespace MellaVel;

/**
 * A many-state file's timeline: one universe, its frames as snapshots of that
 * universe, and the step in generations between them.
 */
public sealed class MultiStateTimeline
{
  public MultiStateHashLife Universe { get; }
  /// <summary>
  /// When read by ReadTimeline, frame i sits at the first frame's generation plus i times Step, and
  /// all frames are snapshots of Universe.
  /// </summary>
  public IReadOnlyList<HashLifeSnapshot> Frames { get; }
  public BigInteger Step { get; }
  public PatternMetadata Metadata { get; }

  internal MultiStateTimeline(MultiStateHashLife universe, IReadOnlyList<HashLifeSnapshot> frames,
    BigInteger step, PatternMetadata metadata)
  {
    Universe = universe;
    Frames = frames;
    Step = step;
    Metadata = metadata;
  }
}

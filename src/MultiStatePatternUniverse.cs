using System.Collections.Generic;
using System.Numerics;

namespace MellaVel;

/**
 * One file's pattern and what came with it: the format, the universe, the
 * metadata, any timeline frames with their step, and whether the file named
 * its rule.
 */
public sealed class MultiStatePatternUniverse
{
  public PatternFormat Format { get; }
  public MultiStateHashLife Universe { get; }
  public PatternMetadata Metadata { get; }
  public IReadOnlyList<HashLifeSnapshot> Frames { get; }
  public BigInteger? Step { get; }
  /// <summary>
  /// Whether the file named its own rule, rather than running under a rule supplied from elsewhere.
  /// </summary>
  public bool RuleNamed { get; }

  internal MultiStatePatternUniverse(PatternFormat format, MultiStateHashLife universe,
    PatternMetadata metadata, IReadOnlyList<HashLifeSnapshot> frames, BigInteger? step, bool ruleNamed)
  {
    Format = format;
    Universe = universe;
    Metadata = metadata;
    Frames = frames;
    Step = step;
    RuleNamed = ruleNamed;
  }
}

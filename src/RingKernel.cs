using System;

namespace MellaVel;

/// <summary>
/// A ring kernel on a torus: K(r) = exp(alpha - alpha / (alpha r (1 - r))) for a
/// distance r, in units of the radius, strictly between 0 and 1, and 0 elsewhere,
/// normalised so that the whole kernel sums to one.
/// </summary>
public static class RingKernel
{
    /// <summary>The ring's sharpness, alpha.</summary>
    public const double Alpha = 4;

    /// <summary>
    /// The kernel on a width-by-height grid, indexed kernel[y * width + x] and normalised to
    /// sum one; out-of-band cells and the centre are 0 exactly.
    /// </summary>
    /// <param name="width">The grid's width in cells.</param>
    /// <param name="height">The grid's height in cells.</param>
    /// <param name="radius">The ring's radius in cells.</param>
    public static double[] Build(int width, int height, int radius)
    {
        // The ring's diameter must fit within the smaller side, so that the ring does not overlap
        // its own wrapped image.
        if (radius < 1 || 2 * radius + 1 > Math.Min(width, height))
            throw new ArgumentException($"radius {radius} does not fit a {width}x{height} torus");
        var kernel = new double[width * height];
        double total = 0;
        for (var y = 0; y < height; y++)
        {
            // Distances are taken from cell (0, 0) with wraparound. With a height of 10, row 7 is
            // 3 away.
            var dy = Math.Min(y, height - y);           // the torus's nearest image along an axis
            for (var x = 0; x < width; x++)
            {
                var dx = Math.Min(x, width - x);
                var r = Math.Sqrt(dx * dx + (double)dy * dy) / radius;
                // The support is the open interval (0, 1) only.
                var value = r > 0 && r < 1
                    ? Math.Exp(Alpha - Alpha / (Alpha * r * (1 - r)))
                    : 0d;
                kernel[y * width + x] = value;
                total += value;
            }
        }
        // No cell fell inside the ring, so there is nothing to normalise.
        if (total <= 0)
            throw new ArgumentException($"degenerate kernel for radius {radius}");
        // After this the cells sum to one, up to rounding.
        for (var i = 0; i < kernel.Length; i++) kernel[i] /= total;
        return kernel;
    }
}

/*
 * Models themed jar outlines as half-profiles, with y growing downward, and answers two questions
 * about them: the wall's width at a given height, and the band of centre heights where a disc
 * clears every edge. LiveOverlayJar holds the outlines by theme and sizes tokens by tier. It also
 * turns token numbers into repeatable pseudo-random values for tilt, drop point and an overflow
 * route over the lip to fixed outside slots. JarPile keeps the discs settled since its last Clear
 * and places each new one by scanning integer columns, merging the hull band with the discs it
 * would overlap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SOLLERIA.Core;

/// <summary>
/// Every shown outline runs from the rim centre along the rim and right wall to the bottom centre,
/// so the first and last points give Top and Floor; VesselRange mirrors x through its absolute
/// value.
/// </summary>
public sealed class JarHull
{
    internal JarHull(string theme, (double, double)[] points, double entryY, double entryRatio,
        double gateY, double gateRatio, double lipY, double lipHalf)
    {
        Theme = theme;
        Points = points;
        EntryY = entryY;
        EntryRatio = entryRatio;
        GateY = gateY;
        GateRatio = gateRatio;
        LipY = lipY;
        LipHalf = lipHalf;
        Edges = points.Zip(points.Skip(1), static (a, b) =>
        {
            double dx = b.Item1 - a.Item1;
            double dy = b.Item2 - a.Item2;
            return new Edge(a.Item1, a.Item2, dx, dy, Math.Sqrt(dx * dx + dy * dy));
        }).ToArray();
        HalfWidth = points.Max(static p => p.Item1);
        Top = points[0].Item2;
        Floor = points[^1].Item2;
    }

    public string Theme { get; }
    public IReadOnlyList<(double X, double Y)> Points { get; }
    public double EntryY { get; }
    public double EntryRatio { get; }
    public double GateY { get; }
    public double GateRatio { get; }
    public double LipY { get; }
    public double LipHalf { get; }
    public double HalfWidth { get; }
    public double Top { get; }
    public double Floor { get; }
    internal Edge[] Edges { get; }

    /// <summary>
    /// Interpolates along the first downward-running edge that spans y; pearl at y 45 lies on
    /// (30,40)-(34,50), giving 30 + 4 * 5 / 10 = 32. Heights outside Top..Floor give 0.
    /// </summary>
    public double HalfWidthAt(double y)
    {
        if (y < Top || y > Floor)
        {
            return 0;
        }

        for (int i = 1; i < Points.Count; i++)
        {
            (double ax, double ay) = Points[i - 1];
            (double bx, double by) = Points[i];
            if (by <= ay || y < ay || y > by)
            {
                continue;
            }

            return ax + (bx - ax) * (y - ay) / (by - ay);
        }

        return HalfWidth;
    }

    /// <summary>
    /// Finds the band [low, high] of centre heights where a disc of this radius at |x| stays at
    /// least radius inside every edge, each edge extended to a full line. Pearl, x 0, radius 4: the
    /// rim gives low 31 + 4 = 35 and the floor gives high 101 - 88 / 22 = 97; an empty band means
    /// no fit.
    /// </summary>
    public bool VesselRange(double x, double radius, out double low, out double high)
    {
        x = Math.Abs(x);
        low = double.NegativeInfinity;
        high = double.PositiveInfinity;
        foreach ((double ax, double ay, double dx, double dy, double length) in Edges)
        {
            // The centre's cross product with the edge, dx*(y - ay) - dy*(x - ax), must reach
            // radius * length; moving the x term across leaves dx*(y - ay) >= value.
            double value = radius * length + dy * (x - ax);
            if (dx > 0)
            {
                low = Math.Max(low, ay + value / dx);
            }
            else if (dx < 0)
            {
                // Dividing by a negative dx flips the inequality, giving an upper limit on y.
                high = Math.Min(high, ay + value / dx);
            }
            else if (value > 0)
            {
                // A vertical edge has no y term, so this x clears it at every height or at none.
                return false;
            }
        }

        return low <= high;
    }

    public string ToScriptLiteral()
    {
        var builder = new System.Text.StringBuilder("[");
        for (int i = 0; i < Points.Count; i++)
        {
            if (i > 0)
            {
                builder.Append(", ");
            }

            builder.Append('[').Append(Format(Points[i].X)).Append(", ")
                .Append(Format(Points[i].Y)).Append(']');
        }

        return builder.Append(']').ToString();
    }

    /// <summary>
    /// Invariant culture keeps a decimal point in any locale; at most two decimals remain, so 73.5
    /// prints as 73.5 and 48 as 48.
    /// </summary>
    private static string Format(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    internal readonly record struct Edge(double Ax, double Ay, double Dx, double Dy, double Length);
}

/// <summary>
/// Shared geometry for the dark-mode ball jar: hit-detection, slot placement and the
/// queue overflow path. The scene embeds an equivalent copy of this numeric encoding;
/// these methods are what the tests pin down so the two cannot drift apart.
/// </summary>
public static class LiveOverlayJar
{
    public const double StageWidth = 100;
    public const double StageHeight = 125;
    public const double ArtTop = 12.5;
    public const double ArtBottom = 112.5;
    public const double Wall = 0.5;
    /// <summary>
    /// Discs may overlap: contact counts at 88% of the summed radii, so two 7-wide tokens touch at
    /// 6.16 apart.
    /// </summary>
    public const double ContactRatio = 0.88;

    public const int OutsideSlots = 24;
    /// <summary>
    /// Outer pairs come first, alternating sides; slots 0-11 use these on the upper landing row and
    /// 12-23 reuse them on the lower row.
    /// </summary>
    private static readonly double[] OutsideColumns = { -44, 44, -36, 36, -28, 28, -20, 20, -12, 12, -4, 4 };

    public static IReadOnlyDictionary<string, JarHull> Hulls { get; } = new Dictionary<string, JarHull>(StringComparer.Ordinal)
    {
        ["boat"] = new JarHull("boat", new[] { (0d, 48d), (26d, 48d), (26d, 65d), (24d, 70d), (18d, 73.5), (0d, 74d) },
            entryY: 32, entryRatio: 0.55, gateY: 50, gateRatio: 0.8, lipY: 47, lipHalf: 26),
        ["pearl"] = new JarHull("pearl", new[] { (0d, 31d), (24d, 31d), (30d, 40d), (34d, 50d), (37d, 65d), (37d, 77d), (34d, 88d), (29d, 97d), (22d, 101d), (0d, 101d) },
            entryY: 16, entryRatio: 0.35, gateY: 33, gateRatio: 0.6, lipY: 25, lipHalf: 30),
        ["candy"] = new JarHull("candy", new[] { (0d, 32d), (23d, 32d), (30d, 41d), (35d, 52d), (37d, 66d), (36d, 80d), (33d, 91d), (27d, 100d), (19d, 104.5), (0d, 104.5) },
            entryY: 16, entryRatio: 0.35, gateY: 34, gateRatio: 0.6, lipY: 25, lipHalf: 30),
        ["midnight"] = new JarHull("midnight", new[] { (0d, 32d), (22d, 32d), (29d, 40d), (34d, 51d), (36d, 64d), (35d, 76d), (32d, 84d), (25d, 93d), (17d, 99.5), (0d, 99.5) },
            entryY: 18, entryRatio: 0.30, gateY: 34, gateRatio: 0.55, lipY: 27, lipHalf: 28),
        ["reef"] = new JarHull("reef", new[] { (0d, 29d), (27d, 29d), (32d, 37d), (39d, 49d), (43d, 61d), (42d, 70d), (38d, 81d), (31d, 89d), (23d, 95d), (9d, 99d), (0d, 100d) },
            entryY: 14, entryRatio: 0.35, gateY: 31, gateRatio: 0.6, lipY: 22, lipHalf: 28),
        ["forest"] = new JarHull("forest", new[] { (0d, 40d), (14d, 41d), (22d, 44d), (28d, 50d), (31d, 58d), (32d, 68d), (31.5, 80d), (30.5, 88d), (28d, 93d), (24d, 95d), (0d, 95d) },
            entryY: 26, entryRatio: 0, gateY: 43, gateRatio: 0, lipY: 37, lipHalf: 14),
    };

    public static JarHull HullFor(string theme)
        => theme is not null && Hulls.TryGetValue(theme, out JarHull? hull) ? hull : Hulls["pearl"];

    public static double Diameter(int scale) => scale switch { <= 1 => 7, 2 => 9, 3 => 11.5, _ => 14.5 };

    public static int ClampScale(int scale) => Math.Clamp(scale, 1, 4);

    /// <summary>Deterministic value in [0, 1) driven by an integer seed.</summary>
    public static double Hash(long value)
    {
        // Adds 1, wraps to 32 bits, mixes by two multiply and xor-shift rounds, and divides by
        // 2^32, so equal inputs always give equal results below 1.
        uint x = unchecked((uint)(value + 1) * 2654435761u);
        uint y = unchecked((x ^ (x >> 13)) * 1274126177u);
        return (y ^ (y >> 16)) / 4294967296.0;
    }

    public static double Rotation(long number) => (Hash(number + 419) - 0.5) * 36;

    public static int OutsideSlot(long number) => (int)(number % OutsideSlots);

    public static JarOverflowPath OverflowPath(JarHull hull, long number, int scale, double? diameter = null)
    {
        double scaleRadius = (diameter ?? Diameter(ClampScale(scale))) / 2;
        int slot = OutsideSlot(number);
        // Jitter stays within ±0.9, so no column reaches zero and side is always -1 or +1.
        double column = OutsideColumns[slot % OutsideColumns.Length] + (Hash(slot + 69) - 0.5) * 1.8;
        int side = Math.Sign(column);
        double jump = (Hash(number) - 0.5) * 2 * hull.HalfWidth;
        double throatRoom = Math.Max(0, hull.LipHalf - scaleRadius);
        double throatX = Math.Clamp(jump * 0.5, -throatRoom, throatRoom);
        double throatY = hull.Top - scaleRadius + 1;
        double notchX = side * (hull.LipHalf + scaleRadius + 3);
        double notchY = hull.LipY - scaleRadius * 0.5;
        // Boat shifts entry, throat and notch 10 units right and uses a higher landing band;
        // landing X keeps the shared columns.
        int shiftX = hull.Theme == "boat" ? 10 : 0;
        bool top = slot < OutsideColumns.Length;
        // Row base minus a parabola in column / 44, plus ±0.9 jitter, so outer columns land
        // higher: pearl slot 0 near -44 lands about 111 - 10 = 101, slot 10 near -4 about 110.9,
        // and boat slot 12 near -44 about 88.6 - 4 = 84.6.
        double landingY = (top
            ? shiftX == 0 ? 111 : 83.4
            : shiftX == 0 ? 118 : 88.6) - Math.Pow(column / 44, 2) * (shiftX == 0 ? 10 : 4) + (Hash(slot + 99) - 0.5) * 1.8;

        return new JarOverflowPath(
            Radius: scaleRadius,
            StartX: shiftX + jump * hull.EntryRatio,
            StartY: hull.EntryY,
            LandX: shiftX + throatX,
            LandY: throatY,
            LipX: shiftX + notchX,
            LipY: notchY,
            EndX: column,
            EndY: landingY);
    }
}

/// <summary>
/// Greedy gravity packing of scale discs. Per column the admissible band comes from the
/// analytic vessel hull clipped by every settled disc; the lowest admissible centre whose
/// disc stays inside the air space wins. Centres are pulled towards the drop point so a
/// busy column fills outward instead of developing overhangs.
/// </summary>
public sealed class JarPile
{
    private readonly List<JarPlacement> _settled = new();
    private readonly List<(double U, double L)> _blocks = new();
    /// <summary>
    /// Holds radii that found no column; settled discs only add obstacles until Clear, so such a
    /// radius is refused at once. Matching uses exact double equality.
    /// </summary>
    private readonly HashSet<double> _fullRadii = new();

    public JarPile(JarHull hull) => Hull = hull;

    public JarHull Hull { get; }
    public IReadOnlyList<JarPlacement> Settled => _settled;

    public void Clear()
    {
        _settled.Clear();
        _fullRadii.Clear();
    }

    public JarPlacement? TryPlace(long number, int scale, double? diameter = null)
    {
        scale = LiveOverlayJar.ClampScale(scale);
        double radius = (diameter ?? LiveOverlayJar.Diameter(scale)) / 2;
        if (_fullRadii.Contains(radius))
        {
            return null;
        }

        // Candidates sit on whole-unit columns from -half to half; pearl's half width 37 gives 75.
        double half = Math.Floor(Hull.HalfWidth);
        int steps = (int)(half * 2) + 1;
        double jump = (LiveOverlayJar.Hash(number) - 0.5) * 2 * Hull.HalfWidth;

        bool found = false;
        double bestX = 0, bestY = 0;
        double bestScore = double.NegativeInfinity;
        for (int i = 0; i < steps; i++)
        {
            double x = i - half;
            if (!Hull.VesselRange(x, radius + LiveOverlayJar.Wall, out double lo, out double hi))
            {
                continue;
            }

            _blocks.Clear();
            foreach (JarPlacement d in _settled)
            {
                double contact = (radius + d.Radius) * LiveOverlayJar.ContactRatio;
                double dx = x - d.X;
                if (Math.Abs(dx) >= contact)
                {
                    continue;
                }

                // Centres within halfChord of d.Y vertically would overlap d past the contact ratio.
                double halfChord = Math.Sqrt(contact * contact - dx * dx);
                _blocks.Add((d.Y + halfChord, d.Y - halfChord));
            }
            // Sort by upper edge descending; a block covers every centre at or below it.
            _blocks.Sort(static (a, b) => b.U.CompareTo(a.U));

            double y = hi;
            foreach ((double u, double l) in _blocks)
            {
                // With U descending, once y is at or below a block, every later block lies higher,
                // so none can reach it.
                if (y >= u)
                {
                    break;
                }

                // Only a block containing y lifts it to that block's top edge l.
                if (y > l)
                {
                    y = l;
                }
            }

            // A centre lifted above the hull's low bound means this column is full to the rim for
            // this radius.
            if (y < lo)
            {
                continue;
            }

            // With jump 10, x 0 at y 90 scores 89.6 while x 10 at y 89.7 scores 89.7 and wins;
            // strict > keeps the leftmost of tied columns.
            double score = y - Math.Abs(x - jump) * 0.04; // low first, slight bias to the drop point
            if (score > bestScore)
            {
                bestScore = score;
                bestX = x;
                bestY = y;
                found = true;
            }
        }

        if (!found)
        {
            _fullRadii.Add(radius);
            return null;
        }

        var placement = new JarPlacement(number, scale, bestX, bestY, radius,
            LiveOverlayJar.Rotation(number));
        _settled.Add(placement);
        return placement;
    }
}

using System;

namespace MelleVel.Trails;

internal enum TrailShape { Disc, Ring, Heart, Star, Square }

/// <summary>
/// Anti-aliased shapes blended source-over into the premultiplied BGRA surface.
/// </summary>
internal static unsafe class TrailPaint
{
    /// <summary>
    /// Draws <paramref name="shape"/> of radius <paramref name="r"/> around (cx, cy) in screen
    /// pixels. <paramref name="soft"/> is the width of the edge fade (1 for a crisp edge, larger for a
    /// glow); <paramref name="param"/> is the ring width or the square's corner radius.
    /// </summary>
    public static void Draw(TrailSurface surface, TrailShape shape, double cx, double cy, double r, double soft, uint argb, double alpha, double param = 0)
    {
        double sa = (argb >> 24) / 255.0 * alpha;
        if (sa <= 1.0 / 512 || r <= 0) return;
        soft = Math.Max(1.0, soft);
        double reach = r + soft + (shape == TrailShape.Ring ? param : 0);
        int x0 = Math.Max(surface.OriginX, (int)Math.Floor(cx - reach)), x1 = Math.Min(surface.OriginX + surface.Width, (int)Math.Ceiling(cx + reach) + 1);
        int y0 = Math.Max(surface.OriginY, (int)Math.Floor(cy - reach)), y1 = Math.Min(surface.OriginY + surface.Height, (int)Math.Ceiling(cy + reach) + 1);
        if (x0 >= x1 || y0 >= y1) return;
        double cr = ((argb >> 16) & 0xFF) * sa, cg = ((argb >> 8) & 0xFF) * sa, cb = (argb & 0xFF) * sa;
        byte* scan = (byte*)surface.Scan0;
        for (int y = y0; y < y1; y++)
        {
            double dy = y + 0.5 - cy;
            int from = x0, to = x1, skipFrom = int.MaxValue, skipTo = int.MinValue;
            if (shape is TrailShape.Disc or TrailShape.Ring)
            {
                // Round shapes only visit the row's span, and a ring skips its empty middle.
                double o = reach * reach - dy * dy;
                if (o <= 0) continue;
                double half = Math.Sqrt(o);
                from = Math.Max(x0, (int)Math.Floor(cx - half)); to = Math.Min(x1, (int)Math.Ceiling(cx + half) + 1);
                double inner = r - param - soft;
                if (shape == TrailShape.Ring && inner > 0 && inner * inner > dy * dy)
                {
                    double ih = Math.Sqrt(inner * inner - dy * dy);
                    skipFrom = (int)Math.Ceiling(cx - ih); skipTo = (int)Math.Floor(cx + ih) - 1;
                }
            }
            byte* row = scan + (y - surface.OriginY) * surface.Stride;
            for (int x = from; x < to; x++)
            {
                if (x >= skipFrom && x <= skipTo) { x = skipTo; continue; }
                double d = Distance(shape, x + 0.5 - cx, dy, r, param);
                double cover = 0.5 - d / soft;
                if (cover <= 0) continue;
                if (cover > 1) cover = 1;
                byte* p = row + (x - surface.OriginX) * 4;
                double keep = 1 - sa * cover;
                p[0] = (byte)(cb * cover + p[0] * keep + 0.5);
                p[1] = (byte)(cg * cover + p[1] * keep + 0.5);
                p[2] = (byte)(cr * cover + p[2] * keep + 0.5);
                p[3] = (byte)(255 * sa * cover + p[3] * keep + 0.5);
            }
        }
    }

    /// <summary>Signed distance in pixels from the shape's edge (negative inside).</summary>
    private static double Distance(TrailShape shape, double dx, double dy, double r, double param)
    {
        switch (shape)
        {
            case TrailShape.Ring:
                return Math.Abs(Math.Sqrt(dx * dx + dy * dy) - r) - param / 2;
            case TrailShape.Square:
            {
                double c = Math.Min(param, r), qx = Math.Abs(dx) - (r - c), qy = Math.Abs(dy) - (r - c);
                double ox = Math.Max(qx, 0), oy = Math.Max(qy, 0);
                return Math.Sqrt(ox * ox + oy * oy) + Math.Min(Math.Max(qx, qy), 0) - c;
            }
            case TrailShape.Star:
            {
                // Four-pointed sparkle: |x|^½ + |y|^½ = 1, scaled back to pixels near the edge.
                double u = Math.Abs(dx) / r, v = Math.Abs(dy) / r;
                return (Math.Sqrt(u) + Math.Sqrt(v) - 1) * r * 0.5;
            }
            case TrailShape.Heart:
            {
                // Heart about 2r wide and high, point down; distance in heart units times r.
                double px = Math.Abs(dx) / (r * 1.7), py = -dy / (r * 1.7) + 0.55;
                double d;
                if (px + py > 1)
                    d = Math.Sqrt((px - .25) * (px - .25) + (py - .75) * (py - .75)) - Math.Sqrt(2) / 4;
                else
                {
                    double m = 0.5 * Math.Max(px + py, 0);
                    d = Math.Sqrt(Math.Min(px * px + (py - 1) * (py - 1), (px - m) * (px - m) + (py - m) * (py - m))) * Math.Sign(px - py);
                }
                return d * r * 1.7;
            }
            default:
                return Math.Sqrt(dx * dx + dy * dy) - r;
        }
    }

    /// <summary>Opaque ARGB from hue in degrees (full saturation and value).</summary>
    public static uint Hue(double degrees)
    {
        double h = ((degrees % 360) + 360) % 360 / 60;
        double x = 1 - Math.Abs(h % 2 - 1);
        (double r, double g, double b) = (int)h switch { 0 => (1, x, 0), 1 => (x, 1, 0), 2 => (0, 1, x), 3 => (0, x, 1), 4 => (x, 0, 1), _ => (1.0, 0.0, x) };
        return 0xFF000000u | (uint)(r * 255) << 16 | (uint)(g * 255) << 8 | (uint)(b * 255);
    }
}

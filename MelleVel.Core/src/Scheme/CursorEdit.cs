/*
 * Describes a per-role rotation and mirroring of a cursor image and applies it. CursorEdit
 * normalises the angle, converts points between the source and the edited image with Map and
 * Unmap, moves the hotspot along when the orientation changes, and renders a transformed copy by
 * bilinear, alpha-weighted sampling. CursorEditStore saves one edit per library entry, role and
 * source hash as a small JSON file and reads it back, treating any unreadable record as no edit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using MelleVel.Core.IO;

namespace MelleVel.Core.Scheme
{
    // A rotation and mirror the user sets per pair and role, together with the hotspot position as a
    // fraction (0..1) of the image side.
    public sealed class CursorEdit
    {
        /// <summary>
        /// Throws unless all three numbers are finite and both hotspot fractions lie in 0..1
        /// inclusive. The angle has no range limit because it is normalised below.
        /// </summary>
        public CursorEdit(double angle, bool flipX, bool flipY, double hotspotX, double hotspotY)
        {
            if (!Finite(angle) || !Finite(hotspotX) || !Finite(hotspotY)
                || hotspotX < 0d || hotspotX > 1d || hotspotY < 0d || hotspotY > 1d)
            {
                throw new ArgumentOutOfRangeException(nameof(hotspotX));
            }
            // Normalises into [0, 360). C# % keeps the sign of the dividend, hence the added 360:
            // -90 gives (-90 + 360) % 360 = 270, and 450 gives (90 + 360) % 360 = 90.
            Angle = (angle % 360d + 360d) % 360d;
            FlipX = flipX;
            FlipY = flipY;
            HotspotX = hotspotX;
            HotspotY = hotspotY;
        }

        public double Angle { get; }
        public bool FlipX { get; }
        public bool FlipY { get; }
        public double HotspotX { get; }
        public double HotspotY { get; }

        public static bool Finite(double n) { return !double.IsNaN(n) && !double.IsInfinity(n); }

        // The unedited state: the centre of the original hotspot cell.
        public static CursorEdit Original(GridHotspot hotspot)
        {
            // Uses the centre of the cell. For example, hotspot X 3 on a grid of 8 gives (3 + 0.5)
            // / 8 = 0.4375.
            return new CursorEdit(0d, false, false,
                (hotspot.X + 0.5d) / hotspot.Grid, (hotspot.Y + 0.5d) / hotspot.Grid);
        }

        /// <summary>
        /// Quantises the fractions onto a 1024-cell grid. For example, 0.4375 becomes cell 448.
        /// </summary>
        public GridHotspot Hotspot => new GridHotspot(Cell(HotspotX), Cell(HotspotY), 1024);

        /// <summary>
        /// Returns the original hotspot, on its own grid, when both fractions still equal its cell
        /// centre within 1e-12. Otherwise it returns the 1024-grid Hotspot, so an untouched hotspot
        /// is not re-expressed on a finer grid.
        /// </summary>
        public GridHotspot ResolveHotspot(GridHotspot original)
        {
            return Math.Abs(HotspotX - ((original.X + 0.5d) / original.Grid)) < 1e-12
                && Math.Abs(HotspotY - ((original.Y + 0.5d) / original.Grid)) < 1e-12
                ? original : Hotspot;
        }

        static int Cell(double n)
        {
            // A fraction of exactly 1 would give 1024, one past the last cell, so it is clamped to
            // 1023. Negative values clamp to 0.
            return Math.Max(0, Math.Min(1023,
                (int)Math.Floor(n * 1024d)));
        }

        // Forward transform of a point on the source image (0..1 of its side): where it lands in the
        // edited image.
        public void Map(double x, double y, out double mappedX, out double mappedY)
        {
            double radians = Angle * Math.PI / 180d;
            double cos = Math.Cos(radians);
            double sin = Math.Sin(radians);
            // Dividing by |cos|+|sin| shrinks the rotated square so it fits. At 45 degrees the
            // scale is about 1.414, and the corner (1, 1) maps to (0.5, 1.0), just touching the
            // bottom edge.
            double scale = Math.Abs(cos) + Math.Abs(sin);
            x = (x - 0.5d) * (FlipX ? -1d : 1d);
            y = (y - 0.5d) * (FlipY ? -1d : 1d);
            // Mirroring happens first, about the centre, then rotation. At 90 degrees (scale 1),
            // the right-edge midpoint (1, 0.5) lands at (0.5, 1).
            mappedX = 0.5d + ((cos * x - sin * y) / scale);
            mappedY = 0.5d + ((sin * x + cos * y) / scale);
        }

        // Inverse of Map: which point of the source image is shown at (x,y) of the edited image.
        public void Unmap(double x, double y, out double sourceX, out double sourceY)
        {
            double radians = Angle * Math.PI / 180d;
            double cos = Math.Cos(radians);
            double sin = Math.Sin(radians);
            double scale = Math.Abs(cos) + Math.Abs(sin);
            // Undoes Map in reverse order: multiply back by the scale, rotate by the negative
            // angle, then undo the mirroring.
            x = (x - 0.5d) * scale;
            y = (y - 0.5d) * scale;
            sourceX = 0.5d + ((cos * x + sin * y) * (FlipX ? -1d : 1d));
            sourceY = 0.5d + ((-sin * x + cos * y) * (FlipY ? -1d : 1d));
        }

        // A direction change keeps the hotspot on the same part of the picture.
        public CursorEdit WithOrientation(double angle, bool flipX, bool flipY)
        {
            double sourceX, sourceY;
            // Finds the picture point under the current hotspot, then places that same point in
            // the new orientation.
            Unmap(HotspotX, HotspotY, out sourceX, out sourceY);
            // Only trial's angle and flips matter. The old hotspot fractions are passed because
            // the constructor requires valid values.
            var trial = new CursorEdit(angle, flipX, flipY, HotspotX, HotspotY);
            trial.Map(sourceX, sourceY, out sourceX, out sourceY);
            // Clamping keeps the result within the constructor's 0..1 range. A hotspot in a corner
            // outside the rotated picture unmaps to a source point beyond 0..1, and the new
            // orientation can map it outside the image.
            return new CursorEdit(angle, flipX, flipY, Clamp(sourceX), Clamp(sourceY));
        }

        static double Clamp(double n) { return Math.Max(0d, Math.Min(1d, n)); }

        // The identity edit returns the source itself.
        public RgbaImage Render(RgbaImage source)
        {
            // An exact comparison with 0 is enough, because the constructor normalises 360 and
            // -360 to 0.
            if (Angle == 0 && !FlipX && !FlipY)
            {
                return source;
            }
            int size = source.Width;
            if (size != source.Height)
            {
                throw new ArgumentException("A cursor master must be square.", nameof(source));
            }
            // Each destination pixel pulls its colour from the source point Unmap gives for its centre,
            // scaled by |cos|+|sin| so nothing is clipped.
            var result = new RgbaImage(size, size);
            double radians = Angle * Math.PI / 180d;
            double cos = Math.Cos(radians);
            double sin = Math.Sin(radians);
            double scale = Math.Abs(cos) + Math.Abs(sin);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Fraction of the destination pixel's centre, shifted to the middle and
                    // scaled. For example, x = 0 on a 32-pixel image gives 0.5 / 32 = 0.015625.
                    double px = ((x + 0.5d) / size - 0.5d) * scale;
                    double py = ((y + 0.5d) / size - 0.5d) * scale;
                    double sx = 0.5d + ((cos * px + sin * py) * (FlipX ? -1d : 1d));
                    double sy = 0.5d + ((-sin * px + cos * py) * (FlipY ? -1d : 1d));
                    // Converts to source pixel coordinates, where integer values are pixel
                    // centres. A fraction of 0.5 on 32 pixels gives 15.5, halfway between pixels
                    // 15 and 16.
                    sx = sx * size - 0.5d;
                    sy = sy * size - 0.5d;
                    // Bilinear sampling of the four neighbouring source pixels.
                    int x0 = (int)Math.Floor(sx);
                    int y0 = (int)Math.Floor(sy);
                    double fx = sx - x0;
                    double fy = sy - y0;
                    // Alpha-weighted, so transparent pixels do not darken the rim of a cut-out: colour is
                    // averaged by opacity and alpha is the plain weighted sum.
                    double alphaSum = 0, premultipliedBlueSum = 0, premultipliedGreenSum = 0, premultipliedRedSum = 0;
                    for (int j = 0; j < 2; j++)
                    {
                        for (int i = 0; i < 2; i++)
                        {
                            int tx = x0 + i;
                            int ty = y0 + j;
                            // Neighbours off the image add nothing, so the edges and the area
                            // outside the rotated picture fade to transparent.
                            if (tx < 0 || ty < 0 || tx >= size || ty >= size)
                            {
                                continue;
                            }
                            // Four bytes per pixel, in blue, green, red, alpha order, with rows
                            // stored one after another.
                            int p = (ty * size + tx) * 4;
                            // Bilinear weight. The four weights add up to 1 when all four
                            // neighbours lie on the image.
                            double w = (i == 0 ? 1 - fx : fx) * (j == 0 ? 1 - fy : fy);
                            double weightedAlpha = source.Pixels[p + 3] * w;
                            alphaSum += weightedAlpha;
                            premultipliedBlueSum += source.Pixels[p] * weightedAlpha;
                            premultipliedGreenSum += source.Pixels[p + 1] * weightedAlpha;
                            premultipliedRedSum += source.Pixels[p + 2] * weightedAlpha;
                        }
                    }
                    int o = (y * size + x) * 4;
                    result.Pixels[o + 3] = Byte(alphaSum);
                    if (result.Pixels[o + 3] != 0)   // no opacity: no colour to write
                    {
                        // Dividing by the alpha sum undoes the weighting. With one fully opaque
                        // neighbour of weight 0.25 and the others transparent, alpha becomes
                        // round(63.75) = 64, while the colour is exactly that neighbour's.
                        result.Pixels[o] = Byte(premultipliedBlueSum / alphaSum);
                        result.Pixels[o + 1] = Byte(premultipliedGreenSum / alphaSum);
                        result.Pixels[o + 2] = Byte(premultipliedRedSum / alphaSum);
                    }
                }
            }
            return result;
        }

        static byte Byte(double n)
        {
            // Rounds to the nearest value (ties to even, the Math.Round default) and clamps into
            // 0..255 before the cast.
            return (byte)Math.Max(0d, Math.Min(255d, Math.Round(n)));
        }
    }

    // One small file per (pair id, role, source image hash), so an edit stops applying once the pair's
    // art changes.
    public sealed class CursorEditStore
    {
        readonly IAppPaths _paths;

        public CursorEditStore(IAppPaths paths) { _paths = paths; }

        public string PathFor(Library.LibraryEntry entry, CursorRole role)
        {
            // The hash becomes part of a path, so it must be plain lowercase hex.
            string sha = entry.Cursors[role].Sha256;
            // The length check runs first. \A and \z anchor the whole string, so unlike $, a
            // trailing newline cannot slip through.
            if (sha.Length != Sha256Hex.Length || !Regex.IsMatch(sha, "\\A[0-9a-f]{64}\\z"))
            {
                throw new ArgumentException("Invalid source image hash.");
            }
            // Builds <StateDir>/cursor-edits/<id>/<Role>-<hash>.json. The id uses invariant
            // digits, and the role uses its enum name, not its API key.
            return Path.Combine(_paths.StateDir, "cursor-edits",
                entry.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                role.ToString() + "-" + sha + ".json");
        }

        public CursorEdit Load(Library.LibraryEntry entry, CursorRole role)
        {
            // Every listed failure ends in the catch and yields null. This includes a rejected
            // hash from PathFor, a missing or wrongly typed property from JsonElement, and
            // out-of-range numbers from the constructor.
            try
            {
                string path = PathFor(entry, role);
                var info = new FileInfo(path);
                // A missing, oversized or unreadable record means no edit.
                if (!info.Exists || info.Length > 4096) return null;
                using (JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(path)))
                {
                    JsonElement root = document.RootElement;
                    // Only schema 1, the value Save writes, is read. Any other schema counts as no
                    // edit.
                    if (root.GetProperty("schema").GetInt32() != 1) return null;
                    double angle = root.GetProperty("angle").GetDouble();
                    bool flipX = root.GetProperty("flipX").GetBoolean();
                    bool flipY = root.GetProperty("flipY").GetBoolean();
                    // The constructor re-validates the stored numbers. An out-of-range hotspot
                    // throws ArgumentOutOfRangeException, which is an ArgumentException, so the
                    // catch turns it into null.
                    return new CursorEdit(
                        angle,
                        flipX,
                        flipY,
                        root.GetProperty("hotspotX").GetDouble(),
                        root.GetProperty("hotspotY").GetDouble());
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                || ex is JsonException || ex is ArgumentException || ex is InvalidOperationException
                || ex is KeyNotFoundException || ex is FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// Rebuilds the whole record each time with the same property names and schema that Load
        /// expects.
        /// </summary>
        public void Save(Library.LibraryEntry entry, CursorRole role, CursorEdit edit)
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(stream))
                {
                    writer.WriteStartObject();
                    writer.WriteNumber("schema", 1);
                    writer.WriteNumber("angle", edit.Angle);
                    writer.WriteBoolean("flipX", edit.FlipX);
                    writer.WriteBoolean("flipY", edit.FlipY);
                    writer.WriteNumber("hotspotX", edit.HotspotX);
                    writer.WriteNumber("hotspotY", edit.HotspotY);
                    writer.WriteEndObject();
                }
                // Reached only after the inner using has disposed, and so flushed, the writer. The
                // angle saved is already normalised, so loading gives back the same edit.
                AtomicFile.WriteAllBytes(PathFor(entry, role), stream.ToArray());
            }
        }
    }
}

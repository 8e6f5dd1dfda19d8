using MelleVel.Core.Api;

namespace MelleVel.Core.Library
{
    /// <summary>
    /// One validated role inside a manifest: a 16..1024 px square image, a hotspot inside an
    /// 8..1024 grid, and at most 4 MiB. The values are kept so a local library listing never has to
    /// re-decode a PNG just to show a picker.
    /// </summary>
    public sealed class LibraryCursor
    {
        /// <summary>Creates one validated role entry.</summary>
        public LibraryCursor(CursorRole role, string sha256, long bytes, int width, int height, GridHotspot hotspot)
        {
            Role = role;
            // Sha256 may not be null because FileName builds a path from it; the other values are
            // stored without checks, so callers validate first.
            Sha256 = sha256 ?? throw new System.ArgumentNullException(nameof(sha256));
            Bytes = bytes;
            Width = width;
            Height = height;
            Hotspot = hotspot;
        }

        /// <summary>Which cursor role this image fills.</summary>
        public CursorRole Role { get; }

        /// <summary>Lower-case hex SHA-256 of the exact file bytes.</summary>
        public string Sha256 { get; }

        /// <summary>Exact file length.</summary>
        public long Bytes { get; }

        /// <summary>Square image side in pixels (16..1024).</summary>
        public int Width { get; }

        /// <summary>Square image side in pixels; equals <see cref="Width"/> for every validated entry.</summary>
        public int Height { get; }

        /// <summary>Hotspot inside the declared authoring grid.</summary>
        public GridHotspot Hotspot { get; }

        /// <summary>
        /// The role's own file name (`{cursor_type}-{sha256}.png`), built by <see cref="LibraryPaths.ImageFileName"/>.
        /// </summary>
        public string FileName
            => LibraryPaths.ImageFileName(Role, Sha256);
    }
}

using System;
using System.Collections.Generic;

namespace MelleVel.Core.Api
{
    /// <summary>A validated pair document from <c>/pairs/{id}</c>, built only by <see cref="PairManifestParser"/>.</summary>
    public sealed class PairManifest
    {
        internal PairManifest(long id, string version, string name, string nameEn, CollectionInfo collection,
            string pageUrl, IReadOnlyDictionary<CursorRole, PairCursor> cursors)
        {
            Id = id;
            Version = version;
            Name = name;
            NameEn = nameEn;
            Collection = collection;
            PageUrl = pageUrl;
            Cursors = cursors;
        }

        public long Id { get; }
        public string Version { get; }
        public string Name { get; }
        public string NameEn { get; }

        /// <summary>The pair's collection, or null when it has none.</summary>
        public CollectionInfo Collection { get; }

        /// <summary>A policy-allowed page URL, or null.</summary>
        public string PageUrl { get; }

        /// <summary>At least one cursor, keyed by role.</summary>
        public IReadOnlyDictionary<CursorRole, PairCursor> Cursors { get; }
    }

    /// <summary>One role of a pair document: its image and its hotspot.</summary>
    public sealed class PairCursor
    {
        internal PairCursor(CursorRole role, PairImage image, GridHotspot hotspot)
        {
            Role = role;
            Image = image;
            Hotspot = hotspot;
        }

        public CursorRole Role { get; }
        public PairImage Image { get; }
        public GridHotspot Hotspot { get; }
    }

    /// <summary>A square PNG as the pair document declares it; the download is checked against every field.</summary>
    public sealed class PairImage
    {
        internal PairImage(Uri url, string sha256, long bytes, int width, int height)
        {
            Url = url;
            Sha256 = sha256;
            Bytes = bytes;
            Width = width;
            Height = height;
        }

        public Uri Url { get; }

        /// <summary>Lower-case hex SHA-256 of the exact file bytes.</summary>
        public string Sha256 { get; }

        public long Bytes { get; }
        public int Width { get; }
        public int Height { get; }
    }

    /// <summary>The collection a pair belongs to.</summary>
    public sealed class CollectionInfo
    {
        internal CollectionInfo(long id, string slug, string name)
        {
            Id = id;
            Slug = slug;
            Name = name;
        }

        public long Id { get; }
        public string Slug { get; }
        public string Name { get; }
    }

    /// <summary>A validated collection document from <c>/collections/{id}</c>.</summary>
    public sealed class CollectionDetails
    {
        internal CollectionDetails(long id)
        {
            Id = id;
        }

        public long Id { get; }
    }
}

using System;
using System.Collections.Generic;

namespace MelleVel.Core.Api
{
    /// <summary>The public client document from <c>/client</c>: version support and notices.</summary>
    public sealed class ClientInfo
    {
        internal ClientInfo(Version minimumVersion, Version latestVersion, IReadOnlyList<ClientNotice> notices)
        {
            MinimumVersion = minimumVersion;
            LatestVersion = latestVersion;
            Notices = notices;
        }

        /// <summary>The oldest build the service still supports.</summary>
        public Version MinimumVersion { get; }

        /// <summary>The newest published build.</summary>
        public Version LatestVersion { get; }

        public IReadOnlyList<ClientNotice> Notices { get; }

        /// <summary>True when <paramref name="current"/> is at least <see cref="MinimumVersion"/>.</summary>
        public bool IsSupported(Version current) => Full(current) >= Full(MinimumVersion);

        /// <summary>True when <see cref="LatestVersion"/> is newer than <paramref name="current"/>.</summary>
        public bool IsUpdateAvailable(Version current) => Full(LatestVersion) > Full(current);

        // "1.2" and "1.2.0.0" compare equal, which Version itself does not do.
        private static Version Full(Version v)
            => new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
    }
}

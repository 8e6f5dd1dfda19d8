using System;
using System.Collections.Generic;

namespace MelleVel.Core.Api
{
    /// <summary>The public client document from <c>/client</c>: version support and notices.</summary>
    public sealed class ClientInfo
    {
        /// <summary>The oldest build the service still supports.</summary>
        private readonly Version _minimumVersion;

        internal ClientInfo(Version minimumVersion, Version latestVersion, IReadOnlyList<ClientNotice> notices)
        {
            _minimumVersion = minimumVersion;
            LatestVersion = latestVersion;
            Notices = notices;
        }

        /// <summary>The newest published build.</summary>
        public Version LatestVersion { get; }

        public IReadOnlyList<ClientNotice> Notices { get; }

        /// <summary>True when <paramref name="current"/> is at least the oldest supported build.</summary>
        public bool IsSupported(Version current) => Full(current) >= Full(_minimumVersion);

        /// <summary>True when <see cref="LatestVersion"/> is newer than <paramref name="current"/>.</summary>
        public bool IsUpdateAvailable(Version current) => Full(LatestVersion) > Full(current);

        // "1.2" and "1.2.0.0" compare equal, which Version itself does not do.
        private static Version Full(Version v)
            => new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
    }
}

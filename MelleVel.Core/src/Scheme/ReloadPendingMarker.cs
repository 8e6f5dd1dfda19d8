using System;
using System.IO;
using MelleVel.Core.IO;

namespace MelleVel.Core.Scheme
{
    /// <summary>
    /// A per-user marker recording that the Control Panel's cursor values were changed but
    /// <c>SPI_SETCURSORS</c> has not succeeded since. It belongs in the user's own state directory, not
    /// under the data root: the data root may be removed while cursor values are still pointing into
    /// it, so tying the marker to that data root would strand it under a deleted tree. The marker
    /// stores nothing secret, and <b>existence alone means pending</b> — content is ignored on read —
    /// so a damaged marker can only fail towards a reload.
    /// </summary>
    internal sealed class ReloadPendingMarker
    {
        public const string FileName = "reload-pending";

        private readonly string _path;

        public ReloadPendingMarker(IAppPaths paths)
        {
            // The marker must never surface an exception from a read-only status query.
            try
            {
                // Any recoverable failure here leaves _path null. From then on IsPending reports
                // false and TrySet and Clear do nothing.
                _path = Path.Combine(Path.GetFullPath(paths.StateDir), FileName);
            }
            catch (Exception ex) when (SchemeErrors.IsRecoverable(ex))
            {
                _path = null;
            }
        }

        public bool IsPending
        {
            get
            {
                try
                {
                    // A failed existence check reports not pending instead of throwing from this
                    // status query.
                    return _path != null && File.Exists(_path);
                }
                catch (Exception ex) when (SchemeErrors.IsIo(ex))
                {
                    return false;
                }
            }
        }

        /// <summary>True only when the marker was actually written.</summary>
        public bool TrySet(DateTimeOffset now, string operation)
        {
            if (_path == null)
            {
                return false;
            }
            try
            {
                var body = "Cursor registry values were changed by '" + operation + "' at " +
                           now.ToUniversalTime().ToString("o") + "; SPI_SETCURSORS has not succeeded since.\n";
                // The marker is written atomically, so a reader never sees a half-written file.
                // Since only its existence matters, any complete write counts as pending.
                AtomicFile.WriteAllBytes(_path, System.Text.Encoding.UTF8.GetBytes(body));
                return true;
            }
            catch (Exception ex) when (SchemeErrors.IsIo(ex) || ex is ArgumentException)
            {
                // Registry mutations are already committed; a failed marker write cannot revert them.
                return false;
            }
        }

        /// <summary>Removes the marker. Best-effort: an unremovable marker only re-reports PendingReload.</summary>
        public void Clear()
        {
            try
            {
                if (_path != null && File.Exists(_path))
                {
                    File.Delete(_path);
                }
            }
            catch (Exception ex) when (SchemeErrors.IsIo(ex))
            {
            }
        }
    }
}

/*
 * Checks a built cursor file at each requested size and reports per size. Run loads the file
 * through the verifier, derives the expected frame and hotspot from the actual base size that load
 * reports, and records one report per size. Load turns a null result or a recoverable exception
 * into a CursorFileCheck that carries an error text, so Run never dereferences null. Describe
 * turns a report into a single line of text.
 */
using System;
using System.Collections.Generic;

namespace MelleVel.Core.Scheme
{
    /// <summary>
    /// For each requested size, loads a cursor file through the verifier and checks the result
    /// against the hotspot the builder meant to write.
    ///
    /// It stops at the per-file result and only reports; it does not decide whether the whole
    /// scheme passes.
    /// </summary>
    internal static class CursorFileSelfCheck
    {
        public static IReadOnlyList<FileCheckReport> Run(ICursorFileVerifier verifier, CursorRole role, string path,
                                                         GridHotspot hotspot, CursorBuildOptions options,
                                                         IReadOnlyList<int> sizes)
        {
            var reports = new List<FileCheckReport>(sizes.Count);
            foreach (int size in sizes)
            {
                CursorFileCheck actual = Load(verifier, path, size);
                // The expected hotspot depends on actual.CursorBaseSize, so it can only be
                // computed after the load.
                ExpectedLoad expected = ExpectedCursorHotspot.ForLoad(hotspot, options, size, actual.CursorBaseSize);

                // A size passes only if the file loaded, came back square at exactly the requested
                // size, and the hotspot matches. For example, a 32 px request that loads as 48x48
                // fails even when its hotspot matches.
                bool passed = actual.Loaded
                              && actual.Width == size
                              && actual.Height == size
                              && expected.Matches(actual.HotspotX, actual.HotspotY);

                reports.Add(new FileCheckReport
                {
                    Role = role,
                    RequestedSize = size,
                    ExpectedFrame = expected.FrameSize,
                    ExpectedHotspotX = expected.Hotspot.X,
                    ExpectedHotspotY = expected.Hotspot.Y,
                    Tolerance = expected.Tolerance,
                    Actual = actual,
                    Passed = passed,
                });
            }

            return reports;
        }

        public static string Describe(FileCheckReport report)
        {
            CursorFileCheck actual = report.Actual;
            string prefix = CursorRoles.ApiKey(report.Role) + " at " + report.RequestedSize + " px: ";

            if (!actual.Loaded)
            {
                return prefix + "Windows could not load the file" +
                       (string.IsNullOrEmpty(actual.Error) ? "" : " (" + actual.Error + ")");
            }

            // The checks run in the same order as the pass condition, so the first reason that
            // applies is the one reported.
            if (actual.Width != report.RequestedSize || actual.Height != report.RequestedSize)
            {
                return prefix + "loaded as " + actual.Width + "x" + actual.Height;
            }

            // Reached for both passing and failing hotspots, so the text always shows the actual
            // and expected values with the tolerance.
            return prefix + "hotspot (" + actual.HotspotX + "," + actual.HotspotY + "), expected (" +
                   report.ExpectedHotspotX + "," + report.ExpectedHotspotY + ") ±" + report.Tolerance;
        }

        private static CursorFileCheck Load(ICursorFileVerifier verifier, string path, int size)
        {
            try
            {
                CursorFileCheck result = verifier.Verify(path, size);
                if (result == null)
                {
                    // A substituted result lets Run read its fields without a null check.
                    result = new CursorFileCheck { RequestedSize = size, Error = "the verifier returned no result" };
                }
                return result;
            }
            catch (Exception ex) when (SchemeErrors.IsRecoverable(ex))
            {
                // Only recoverable exceptions are caught here; any other exception propagates out
                // of Run and ends the remaining sizes.
                return new CursorFileCheck { RequestedSize = size, Error = ex.GetType().Name + ": " + ex.Message };
            }
        }
    }
}

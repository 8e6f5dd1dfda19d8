/*
 * Decides whether an apply request can go ahead. It checks the library entry, the art scale, the
 * optional cursor base size and then each requested role. TryValidate stops at the first problem
 * with a message meant for the user. On success it returns each requested role once, in
 * CursorRoles.SchemeOrder order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelleVel.Core.IO;

namespace MelleVel.Core.Scheme
{
    // Checks an apply request against the installed library entry it names.
    internal static class ApplyRequestValidator
    {
        /// <summary>
        /// Only these two roles pass TryValidate. Any other role in a request is refused, even if
        /// the library entry has an image for it.
        /// </summary>
        public static readonly IReadOnlyList<CursorRole> SupportedRoles = new[]
        {
            CursorRole.Arrow,
            CursorRole.Hand,
        };

        /// <summary>
        /// roles stays an empty array on every failure path, and problem is empty only on success.
        /// </summary>
        public static bool TryValidate(ApplyRequest request, out IReadOnlyList<CursorRole> roles, out string problem)
        {
            roles = new CursorRole[0];
            var entry = request.Entry;

            if (!MelleVel.Core.Library.LibraryPaths.IsValidId(entry.Id))
            {
                problem = "The pair id " + entry.Id + " is out of range.";
                return false;
            }
            if (!Api.PairManifestParser.IsValidVersion(entry.Version))
            {
                problem = "The pair version is invalid.";
                return false;
            }
            if (!Settings.AppSettings.IsValidArtScale(request.ArtScale))
            {
                problem = "The art scale must be greater than 0 and at most 1.";
                return false;
            }
            // A request without a base size skips this check.
            if (request.CursorBaseSize.HasValue
                && !Settings.AppSettings.IsValidCursorBaseSize(request.CursorBaseSize.Value))
            {
                problem = "Cursor base size must be 32..256 pixels in steps of 16.";
                return false;
            }
            if (request.Roles.Count == 0)
            {
                problem = "No cursor role was selected.";
                return false;
            }

            // seen catches repeated roles and is later filtered in scheme order to build the
            // result.
            var seen = new HashSet<CursorRole>();
            foreach (CursorRole role in request.Roles)
            {
                if (!SupportedRoles.Contains(role))
                {
                    problem = "The role '" + role + "' cannot be applied by this version.";
                    return false;
                }
                if (!seen.Add(role))
                {
                    problem = "The role '" + role + "' is listed twice.";
                    return false;
                }
                // Each role must resolve to a non-null library cursor. The cursor's own Role must
                // match the key it is stored under, its Sha256 must pass Sha256Hex.IsValid, and
                // its hotspot grid must lie within ApiLimits.MinGrid..MaxGrid.
                if (entry.Cursors == null || !entry.Cursors.TryGetValue(role, out MelleVel.Core.Library.LibraryCursor cursor)
                    || cursor == null)
                {
                    problem = "Pair " + entry.Id + " has no '" + CursorRoles.ApiKey(role) + "' image.";
                    return false;
                }
                if (cursor.Role != role || !Sha256Hex.IsValid(cursor.Sha256))
                {
                    problem = "The library record of the '" + CursorRoles.ApiKey(role) + "' image is invalid.";
                    return false;
                }
                if (cursor.Hotspot.Grid < Api.ApiLimits.MinGrid || cursor.Hotspot.Grid > Api.ApiLimits.MaxGrid)
                {
                    problem = "The '" + CursorRoles.ApiKey(role) + "' hotspot grid " + cursor.Hotspot.Grid + " is out of range.";
                    return false;
                }
            }

            // Caller order would otherwise leak into the journal; applying the scheme order makes two
            // requests for the same roles indistinguishable.
            roles = CursorRoles.SchemeOrder.Where(seen.Contains).ToArray();
            problem = "";
            return true;
        }
    }
}

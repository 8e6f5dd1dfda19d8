using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;

namespace MelleVel.Core.Scheme
{
    /// <summary>
    /// Removes staging folders and unreferenced apply folders. The kept folder
    /// and referenced folders are never removed. Best-effort: a folder that
    /// cannot be removed yet is left for a later run.
    /// </summary>
    internal static class ActiveFolderPruner
    {
        public static IReadOnlyList<string> Prune(SchemeStoragePaths storage, string keepFolderName,
            IEnumerable<string> referencedTexts)
        {
            string[] directories;
            try
            {
                // A missing active directory means nothing to prune; a directory listing error
                // also gives an empty result.
                directories = Directory.Exists(storage.ActiveDir) ? Directory.GetDirectories(storage.ActiveDir) : new string[0];
            }
            catch (Exception ex) when (SchemeErrors.IsIo(ex))
            {
                return new string[0];
            }
            var references = referencedTexts.Where(t => !string.IsNullOrEmpty(t)).ToList();
            var removed = new List<string>();
            // Ordinal order makes the deletion order and the returned list the same from run to
            // run.
            foreach (string directory in directories.OrderBy(d => d, StringComparer.Ordinal))
            {
                string name = Path.GetFileName(directory);
                bool isStaging = SchemeStoragePaths.IsStagingName(name);
                bool isApplyFolder = ApplyIds.IsValid(name);
                if (!isStaging && !isApplyFolder) continue;      // never touch anything unrelated
                // The keep name is compared case-insensitively, so different casing of the same
                // folder name is still kept.
                if (string.Equals(name, keepFolderName, StringComparison.OrdinalIgnoreCase)) continue;
                // A folder is kept if any non-empty referenced text points inside it.
                if (references.Any(text => storage.Matcher.IsInside(text, directory))) continue;   // referenced
                if (TryDelete(directory)) removed.Add(directory);
            }
            return removed;
        }

        private static bool TryDelete(string directory)
        {
            try
            {
                var info = new DirectoryInfo(directory);
                // A reparse point is skipped before Delete(true), so it is neither followed nor
                // removed.
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0) return false;  // treat as opaque; leave it
                // A partial failure may leave some files deleted; the folder then stays until a
                // later run.
                info.Delete(true);
                return true;
            }
            catch (Exception ex) when (SchemeErrors.IsIo(ex))
            {
                return false;
            }
        }
    }
}

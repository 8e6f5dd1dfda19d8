/*
 * Keeps one journal in a fixed file, applied.json under the state directory, and maps loading,
 * saving and deleting it onto the serializer. TryLoad reports Missing, Corrupt or Ok instead of
 * throwing for I/O errors that SchemeErrors.IsIo matches. Save writes through AtomicFile, and
 * Delete treats an already absent file as success.
 */
using System;
using System.IO;
using MelleVel.Core.IO;

namespace MelleVel.Core.Scheme
{
    public sealed class AppliedJournalStore
    {
        public const string FileName = "applied.json";

        readonly string _path;

        public AppliedJournalStore(IAppPaths paths)
        {
            if (paths == null) throw new ArgumentNullException(nameof(paths));
            // Resolved to a full path once, so later calls do not depend on the current directory.
            _path = Path.Combine(Path.GetFullPath(paths.StateDir), FileName);
        }

        public string FilePath => _path;

        // Missing and Corrupt are different results rather than an exception to catch.
        public JournalLoadStatus TryLoad(out AppliedJournal journal, out string problem)
        {
            journal = null;
            problem = "";

            byte[] bytes;
            try
            {
                var file = new FileInfo(_path);
                if (!file.Exists) return JournalLoadStatus.Missing;
                // The size comes from file metadata before any read. An empty file counts as
                // Corrupt rather than Missing, and an oversized one is never read into memory.
                if (file.Length == 0 || file.Length > AppliedJournalSerializer.MaxBytes)
                {
                    problem = "journal file is empty or too large";
                    return JournalLoadStatus.Corrupt;
                }
                bytes = File.ReadAllBytes(_path);
            }
            catch (Exception ex) when (SchemeErrors.IsIo(ex))
            {
                problem = "journal cannot be read: " + ex.Message;
                return JournalLoadStatus.Corrupt;
            }

            if (AppliedJournalSerializer.TryRead(bytes, out journal, out string error))
            {
                return JournalLoadStatus.Ok;
            }
            problem = "journal is invalid: " + error;
            return JournalLoadStatus.Corrupt;
        }

        public void Save(AppliedJournal journal)
        {
            if (journal == null) throw new ArgumentNullException(nameof(journal));
            AtomicFile.WriteAllBytes(_path, AppliedJournalSerializer.Write(journal));
        }

        public bool Delete()
        {
            try
            {
                // Returns true both when the file was removed and when there was no file.
                if (File.Exists(_path)) File.Delete(_path);
                return true;
            }
            catch (Exception ex) when (SchemeErrors.IsIo(ex))
            {
                return false;
            }
        }
    }
}

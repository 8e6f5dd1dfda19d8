namespace MelleVel.Core.IO;

using System;
using System.IO;

/// <summary>
/// Atomic file replacement: content is written to a temp file in the destination directory,
/// flushed, and then swapped in with a rename (<see cref="File.Replace(string,string,string?)"/> /
/// <see cref="File.Move(string,string)"/> both operate on a volume they are guaranteed to share, because the
/// temp file lives next to the destination). A crash at any point leaves either the
/// old file intact or the new file complete — never a truncated mix. Temp files are
/// removed on failure and never used as source documents.
/// </summary>
public static class AtomicFile
{
    private const string TempSuffix = ".tmp";

    /// <summary>Replaces <paramref name="path"/> with <paramref name="content"/> atomically (creating the destination directory on demand).</summary>
    public static void WriteAllBytes(string path, byte[] content)
    {
        _ = path ?? throw new ArgumentNullException(nameof(path));
        _ = content ?? throw new ArgumentNullException(nameof(content));

        var destination = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(destination);
        if (string.IsNullOrEmpty(directory))
        {
            throw new ArgumentException("Path has no directory.", nameof(path));
        }
        // The temp file must be in the destination directory so the final rename stays on one
        // volume.
        Directory.CreateDirectory(directory);

        // Leading '.' plus the ".tmp" suffix is the pattern IsTempFileName recognises; a GUID
        // keeps concurrent writers apart.
        var temp = Path.Combine(directory, "." + Path.GetFileName(destination) + "." +
            System.Guid.NewGuid().ToString("N") + TempSuffix);
        try
        {
            // CreateNew fails rather than overwriting if the random name already exists.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(content, 0, content.Length);
                // Flushed to disk before the swap so a crash cannot leave the destination pointing
                // at unwritten data.
                stream.Flush(flushToDisk: true);
            }
            Swap(temp, destination);
        }
        finally
        {
            // After a successful swap the temp path no longer exists; after a failure this removes
            // it.
            TryDelete(temp);
        }
    }

    /// <summary>True for a leftover temp file produced by <see cref="WriteAllBytes"/>.</summary>
    public static bool IsTempFileName(string fileName)
    {
        return fileName != null &&
               fileName.Length > TempSuffix.Length + 1 &&
               fileName[0] == '.' &&
               fileName.EndsWith(TempSuffix, StringComparison.Ordinal);
    }

    private static void Swap(string temp, string destination)
    {
        if (File.Exists(destination))
        {
            try
            {
                // Replace swaps in one step, so readers always see the old or the new file.
                File.Replace(temp, destination, destinationBackupFileName: null);
                return;
            }
            catch (FileNotFoundException)
            {
                // Destination vanished between check and replace: fall through to Move.
            }
        }
        try
        {
            File.Move(temp, destination);
        }
        catch (IOException) when (File.Exists(destination))
        {
            // A concurrent writer won the race: converge on rename-over.
            File.Replace(temp, destination, destinationBackupFileName: null);
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
            // The leftover temp file stays around; it never counts as a valid document.
        }
        catch (UnauthorizedAccessException)
        {
            // Same as above.
        }
    }
}

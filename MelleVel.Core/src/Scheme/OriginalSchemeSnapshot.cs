/*
 * Records the two registry keys this app edits, Cursors and Cursors\Schemes, each with whether it
 * existed and its values, stamped with the clock's UTC time, and stores the result as indented
 * JSON in the state directory. Capture builds the record from the live registry. WriteOnce
 * serializes it to a temporary file, flushes it to disk and moves it into place without
 * overwriting, so the first successful save is the one that stays. TryLoad caps the file size,
 * parses it, requires schema 1 and a valid timestamp, then reads each section back in the shape
 * that WriteKey produces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using MelleVel.Core.Api;

namespace MelleVel.Core.Scheme;

/// <summary>
/// A copy of the two registry keys this app edits — the rollback target of last resort.
/// Both keys matter: <c>Cursors</c> holds the per-role cursor files and the activation
/// value, and <c>Cursors\\Schemes</c> holds the published schemes.
/// </summary>
public sealed class OriginalSchemeSnapshot
{
    public OriginalSchemeSnapshot(
        DateTimeOffset capturedAt,
        bool cursorsKeyExisted,
        IReadOnlyList<RegValue> cursorValues,
        bool schemesKeyExisted,
        IReadOnlyList<RegValue> schemeValues)
    {
        CapturedAt = capturedAt;
        CursorsKeyExisted = cursorsKeyExisted;
        // A null list throws here, and every value is passed through RegValues.Clone before it is
        // stored, for both lists alike.
        CursorValues = (cursorValues ?? throw new ArgumentNullException(nameof(cursorValues))).Select(v => RegValues.Clone(v)).ToArray();
        SchemesKeyExisted = schemesKeyExisted;
        SchemeValues = (schemeValues ?? throw new ArgumentNullException(nameof(schemeValues))).Select(v => RegValues.Clone(v)).ToArray();
    }

    public DateTimeOffset CapturedAt { get; }
    public bool CursorsKeyExisted { get; }
    public IReadOnlyList<RegValue> CursorValues { get; }
    public bool SchemesKeyExisted { get; }
    public IReadOnlyList<RegValue> SchemeValues { get; }

    /// <summary>Reads the live keys now.</summary>
    public static OriginalSchemeSnapshot Capture(IUserRegistry registry, IClock clock)
    {
        if (registry is null) throw new ArgumentNullException(nameof(registry));
        if (clock is null) throw new ArgumentNullException(nameof(clock));
        // The two keys are read by separate calls, and the timestamp is taken from the injected
        // clock rather than from the system time.
        return new OriginalSchemeSnapshot(
            clock.UtcNow,
            registry.KeyExists("Control Panel\\Cursors"),
            registry.ReadValues("Control Panel\\Cursors"),
            registry.KeyExists("Control Panel\\Cursors\\Schemes"),
            registry.ReadValues("Control Panel\\Cursors\\Schemes"));
    }
}

/// <summary>
/// Persists the snapshot under the app's state directory, write-once: the first save
/// fixes the target and every later attempt is a no-op.
/// </summary>
public sealed class OriginalSchemeSnapshotStore
{
    public const string FileName = "original-scheme.json";
    private const int CurrentSchema = 1;
    /// <summary>
    /// The 1 MiB limit is checked against the file length before any bytes are read, and it is
    /// passed to the parser again; the 512 limit caps the entries in each section's values array.
    /// </summary>
    private const int MaxBytes = 1024 * 1024;
    private const int MaxValuesPerKey = 512;

    private readonly string _path;

    public OriginalSchemeSnapshotStore(IAppPaths paths)
    {
        if (paths is null) throw new ArgumentNullException(nameof(paths));
        // GetFullPath turns a relative StateDir into an absolute path, resolved against the
        // current directory at construction time.
        _path = Path.Combine(Path.GetFullPath(paths.StateDir), FileName);
    }
    public string FilePath => _path;
    public bool Exists => File.Exists(_path);

    /// <summary>
    /// Writes the snapshot once — never overwriting an existing one, so a file already
    /// holding the original configuration stays the rollback target. Returns false when
    /// a snapshot was already there.
    /// </summary>
    public bool WriteOnce(OriginalSchemeSnapshot snapshot)
    {
        if (snapshot is null) throw new ArgumentNullException(nameof(snapshot));
        // This early check is only a fast path; the no-overwrite Move below settles any race with
        // another writer.
        if (File.Exists(_path))
            return false;
        var directory = Path.GetDirectoryName(_path)!;
        Directory.CreateDirectory(directory);
        // The temporary file sits in the target's own directory so the Move stays within one
        // folder, and the random 32-hex-digit suffix keeps concurrent attempts from colliding.
        var temp = Path.Combine(directory, ".original-scheme.json." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            var bytes = Serialize(snapshot);
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                // The bytes are forced to disk before the rename, so the file that appears under
                // the final name is already complete.
                stream.Flush(flushToDisk: true);
            }
            try
            {
                // No overwrite: a concurrent writer that slipped in after the existence
                // check above wins, and this attempt stays a no-op.
                File.Move(temp, _path);
                return true;
            }
            catch (IOException) when (File.Exists(_path))
            {
                return false;
            }
        }
        finally
        {
            // This runs on every path; after a successful Move the temporary file is already gone,
            // so nothing is deleted. Cleanup errors that SchemeErrors.IsIo accepts are swallowed
            // so they cannot replace the real outcome.
            try
            {
                if (File.Exists(temp))
                    File.Delete(temp);
            }
            catch (Exception cleanup) when (SchemeErrors.IsIo(cleanup))
            {
            }
        }
    }

    public bool TryLoad(out OriginalSchemeSnapshot? snapshot, out string? problem)
    {
        snapshot = null;
        byte[] bytes;
        try
        {
            var info = new FileInfo(_path);
            if (!info.Exists)
            {
                problem = "no snapshot has been taken";
                return false;
            }
            // A zero-length file is rejected here with the same message as an oversized one.
            if (info.Length == 0 || info.Length > MaxBytes)
            {
                problem = "snapshot file is empty or too large";
                return false;
            }
            bytes = File.ReadAllBytes(_path);
        }
        catch (Exception ex) when (SchemeErrors.IsIo(ex))
        {
            problem = $"snapshot cannot be read: {ex.Message}";
            return false;
        }

        return TryDeserialize(bytes, out snapshot, out problem);
    }

    private static byte[] Serialize(OriginalSchemeSnapshot snapshot)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteNumber("snapshot_schema", CurrentSchema);
            // The timestamp is converted to UTC before it is written.
            writer.WriteString("captured_at", snapshot.CapturedAt.ToUniversalTime());
            WriteKey(writer, "cursors", "Control Panel\\Cursors", snapshot.CursorsKeyExisted, snapshot.CursorValues);
            WriteKey(writer, "schemes", "Control Panel\\Cursors\\Schemes", snapshot.SchemesKeyExisted, snapshot.SchemeValues);
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    private static void WriteKey(
        Utf8JsonWriter writer,
        string property,
        string subKey,
        bool existed,
        IReadOnlyList<RegValue> values)
    {
        writer.WriteStartObject(property);
        writer.WriteString("key", subKey);
        writer.WriteBoolean("existed", existed);
        writer.WriteStartArray("values");
        foreach (var value in values)
        {
            writer.WriteStartObject();
            // A null name is written as an empty string.
            writer.WriteString("name", value.Name ?? "");
            writer.WritePropertyName("value");
            RegValueJson.Write(writer, value);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    private static bool TryDeserialize(byte[] json, out OriginalSchemeSnapshot? snapshot, out string? problem)
    {
        snapshot = null;
        if (!JsonRead.TryParseDocument(json, MaxBytes, out var document, out problem))
            return false;
        using (document)
        {
            var root = document!.RootElement;
            // A missing schema number and any version other than 1 both give the same problem
            // message.
            if (!JsonRead.TryGetInteger(root, "snapshot_schema", out var schema) || schema != CurrentSchema)
            {
                problem = "unsupported snapshot_schema";
                return false;
            }
            var capturedAt = JsonRead.GetTimestamp(root, "captured_at");
            if (capturedAt is null)
            {
                problem = "invalid captured_at";
                return false;
            }
            if (!TryReadKey(root, "cursors", out var cursorsExisted, out var cursorValues, out problem))
                return false;
            if (!TryReadKey(root, "schemes", out var schemesExisted, out var schemeValues, out problem))
                return false;

            snapshot = new OriginalSchemeSnapshot(capturedAt.Value, cursorsExisted, cursorValues, schemesExisted, schemeValues);
            return true;
        }
    }

    private static bool TryReadKey(
        JsonElement root,
        string property,
        out bool existed,
        out List<RegValue> values,
        out string? problem)
    {
        existed = false;
        values = new List<RegValue>();
        // Every early false return carries this generic message unless a later step replaces it;
        // on success it is cleared to an empty string.
        problem = $"invalid '{property}' section";

        if (!JsonRead.TryGetObject(root, property, out var section))
            return false;
        // existed must be a JSON boolean, so a string such as "true" fails the whole section.
        if (!section.TryGetProperty("existed", out var existedProp)
            || (existedProp.ValueKind != JsonValueKind.True && existedProp.ValueKind != JsonValueKind.False))
        {
            return false;
        }
        existed = existedProp.ValueKind == JsonValueKind.True;

        if (!section.TryGetProperty("values", out var valuesProp) || valuesProp.ValueKind != JsonValueKind.Array)
            return false;
        foreach (var item in valuesProp.EnumerateArray())
        {
            // A non-object entry, or more than 512 entries, fails the whole section instead of
            // truncating it.
            if (item.ValueKind != JsonValueKind.Object || values.Count >= MaxValuesPerKey)
                return false;
            var name = JsonRead.GetString(item, "name");
            if (name is null || name.Length > 32767)
                return false;
            if (!item.TryGetProperty("value", out var valueProp)
                || !RegValueJson.TryRead(valueProp, name, out var value, out _))
            {
                // Only a missing or unreadable value entry gets this more specific message.
                problem = $"invalid value '{property}': unreadable entry";
                return false;
            }
            values.Add(value!);
        }
        problem = "";
        return true;
    }
}

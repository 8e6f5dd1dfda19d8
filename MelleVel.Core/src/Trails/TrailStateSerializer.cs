/*
 * Converts the trail's desired state and the host's status between in-memory values and indented
 * JSON objects. Both writers go through Write, which wraps a body in the root object, and both
 * readers go through Guard, which substitutes a fallback (TrailDesiredState.Off or
 * TrailStatus.NotRunning) whenever reading fails or throws InvalidOperationException. Pause and
 * exit reasons are enum values cast to indexes into PauseNames and ExitNames, so each array must
 * follow its enum's numeric order. The desired-state reader enforces that enabled needs a preset,
 * and the status reader requires pid and started_at only when running is true.
 */
using MelleVel.Core.Api;
using System;
using System.IO;
using System.Text.Json;

namespace MelleVel.Core.Trails
{
    /// <summary>
    /// The JSON shapes of the trail's desired state and status. The desired-state reader refuses
    /// versions it does not know and ignores unknown keys; the status reader falls back to
    /// "not running" on anything it cannot use.
    /// </summary>
    internal static class TrailStateSerializer
    {
        /// <summary>
        /// Shared signature of both Core readers, so Guard can run either one.
        /// </summary>
        private delegate bool Reader<T>(byte[] json, int maxBytes, out T value, out string error);

        /// <summary>
        /// Index i is the JSON name of TrailPauseReason value i, e.g. index 1 is "fullscreen". Slot
        /// 0 is never written and never matched when reading, so a new name must go at the position
        /// of its enum value.
        /// </summary>
        private static readonly string[] PauseNames =
        [
            "", "fullscreen", "presentation", "cursor_hidden", "session_locked",
            "remote_session", "display_off", "battery_saver", "animations_off", "high_contrast", "user",
        ];

        /// <summary>
        /// Same index mapping as PauseNames, for TrailExitReason.
        /// </summary>
        private static readonly string[] ExitNames =
        [
            "", "turned_off", "stop_requested", "policy", "animations_off", "preset_invalid", "effect_unsupported", "error",
        ];

        /// <summary>
        /// Readers accept only exactly these schema numbers; a larger value is refused, not read in
        /// a compatible way.
        /// </summary>
        public const int DesiredSchema = 1;
        public const int StatusSchema = 1;

        /// <summary>
        /// Absent optional values are written as an explicit null rather than omitted; the reader
        /// accepts either.
        /// </summary>
        public static byte[] WriteDesired(TrailDesiredState state) => Write(writer =>
        {
            writer.WriteNumber("trail_schema", DesiredSchema);
            writer.WriteNumber("revision", state.Revision);
            writer.WriteBoolean("enabled", state.Enabled);
            WriteNullableId(writer, "preset", state.PresetId);
            WriteNullableTime(writer, "paused_until", state.PausedUntil);
            WriteNullableTime(writer, "updated_at", state.UpdatedAt);
        });

        /// <summary>
        /// An unknown <c>trail_schema</c> is refused, while unknown keys are ignored.
        /// </summary>
        public static bool TryReadDesired(byte[] json, int maxBytes, out TrailDesiredState state, out string error)
        {
            return Guard(json, maxBytes, TrailDesiredState.Off, TryReadDesiredCore, out state, out error);
        }

        private static bool TryReadDesiredCore(byte[] json, int maxBytes, out TrailDesiredState state, out string error)
        {
            // Off is the result on every failure; Guard resets it to Off again on failure.
            state = TrailDesiredState.Off;
            if (!JsonRead.TryParseDocument(json, maxBytes, out JsonDocument document, out error))
            {
                return false;
            }
            using (document)
            {
                JsonElement root = document.RootElement;
                if (!JsonRead.TryGetInteger(root, "trail_schema", out long schema) || schema != DesiredSchema)
                {
                    error = "unsupported trail_schema";
                    return false;
                }
                // Revision is optional: missing or null becomes 0 when the state is built below,
                // and a negative value is rejected.
                if (!TryGetOptionalInteger(root, "revision", 0, long.MaxValue, out long? revision))
                {
                    error = "revision must be a non-negative integer";
                    return false;
                }
                if (!TryGetBoolean(root, "enabled", out bool enabled))
                {
                    error = "enabled must be a boolean";
                    return false;
                }
                // Preset ids are positive numbers of at most 10 digits.
                if (!TryGetOptionalInteger(root, "preset", 1L, ApiLimits.MaxId, out long? preset))
                {
                    error = "preset must be null or an id of at most 10 digits";
                    return false;
                }
                if (!TryGetOptionalTime(root, "paused_until", out DateTimeOffset? pausedUntil))
                {
                    error = "paused_until must be null or an ISO 8601 time";
                    return false;
                }
                if (!TryGetOptionalTime(root, "updated_at", out DateTimeOffset? updatedAt))
                {
                    error = "updated_at must be null or an ISO 8601 time";
                    return false;
                }
                // Cross-field rule: enabled needs a preset, while a disabled state may still name
                // one.
                if (enabled && preset is null)
                {
                    error = "enabled without a preset";
                    return false;
                }
                state = new TrailDesiredState(enabled, preset, pausedUntil, updatedAt, revision ?? 0);
                error = "";
                return true;
            }
        }

        /// <summary>
        /// pid is written only while running; otherwise it is null whatever status.Pid holds.
        /// </summary>
        public static byte[] WriteStatus(TrailStatus status) => Write(writer =>
        {
            writer.WriteNumber("trail_status_schema", StatusSchema);
            writer.WriteBoolean("running", status.IsRunning);
            // The enum's numeric value is the index into PauseNames; value 0 or an out-of-range
            // value comes out as null.
            WriteNullableName(writer, "paused_reason", PauseNames, (int)status.PausedReason);
            WriteNullableId(writer, "preset", status.PresetId);
            if (status.IsRunning)
            {
                writer.WriteNumber("pid", status.Pid);
            }
            else
            {
                writer.WriteNull("pid");
            }
            WriteNullableTime(writer, "started_at", status.StartedAt);
            WriteNullableTime(writer, "updated_at", status.UpdatedAt);
            WriteNullableName(writer, "exit_reason", ExitNames, (int)status.ExitReason);
        });

        /// <summary>
        /// Lenient by design: a newer schema, an unreadable file or a shape that does not fit
        /// the running flag yields <see cref="TrailStatus.NotRunning"/> with an error message.
        /// </summary>
        public static bool TryReadStatus(byte[] json, int maxBytes, out TrailStatus status, out string error)
        {
            return Guard(json, maxBytes, TrailStatus.NotRunning, TryReadStatusCore, out status, out error);
        }

        private static bool TryReadStatusCore(byte[] json, int maxBytes, out TrailStatus status, out string error)
        {
            status = TrailStatus.NotRunning;
            if (!JsonRead.TryParseDocument(json, maxBytes, out JsonDocument document, out error))
            {
                return false;
            }
            using (document)
            {
                JsonElement root = document.RootElement;
                if (!JsonRead.TryGetInteger(root, "trail_status_schema", out long schema) || schema != StatusSchema)
                {
                    error = "unsupported trail_status_schema";
                    return false;
                }
                // Unlike most fields, running must be present: a missing key fails just like a
                // non-boolean.
                if (!TryGetBoolean(root, "running", out bool running))
                {
                    error = "running must be a boolean";
                    return false;
                }
                if (!TryGetOptionalInteger(root, "preset", 1L, ApiLimits.MaxId, out long? preset))
                {
                    error = "preset must be null or an id of at most 10 digits";
                    return false;
                }
                if (!TryGetOptionalTime(root, "updated_at", out DateTimeOffset? updatedAt))
                {
                    error = "updated_at must be null or an ISO 8601 time";
                    return false;
                }
                // Unknown reasons are tolerated.
                if (!TryGetOptionalName(root, "paused_reason", PauseNames, out int pauseIndex))
                {
                    error = "paused_reason must be null or a string";
                    return false;
                }
                if (!TryGetOptionalName(root, "exit_reason", ExitNames, out int exitIndex))
                {
                    error = "exit_reason must be null or a string";
                    return false;
                }

                // When running is false, any pid or started_at in the file is ignored and the
                // status gets pid 0 and no start time.
                int pid = 0;
                DateTimeOffset? startedAt = null;
                if (running)
                {
                    // The range 1..int.MaxValue lets the cast to int below never overflow.
                    if (!JsonRead.TryGetIntegerInRange(root, "pid", 1, int.MaxValue, out long number))
                    {
                        error = "a running host needs a positive pid";
                        return false;
                    }
                    // started_at must be present and non-null for a running host; a null passes
                    // TryGetOptionalTime and is caught by the second test.
                    if (!TryGetOptionalTime(root, "started_at", out startedAt) || startedAt is null)
                    {
                        error = "a running host needs started_at";
                        return false;
                    }
                    pid = (int)number;
                }

                // Index -1 from an unknown name becomes Unknown: "paused_reason": "thermal" gives
                // Unknown, while a missing or null reason gives index 0, the enum's zero value.
                status = TrailStatus.FromFile(
                    running, pauseIndex >= 0 ? (TrailPauseReason)pauseIndex : TrailPauseReason.Unknown,
                    preset, pid, startedAt, updatedAt,
                    exitIndex >= 0 ? (TrailExitReason)exitIndex : TrailExitReason.Unknown);
                error = "";
                return true;
            }
        }

        /// <summary>
        /// Parser results are <b>untrusted input</b>: an <see cref="InvalidOperationException"/>
        /// from reading an unexpected document shape becomes a soft refusal with the given
        /// fallback instead of a thrown exception.
        /// </summary>
        private static bool Guard<T>(byte[] json, int maxBytes, T fallback, Reader<T> reader,
            out T value, out string error)
        {
            // Only InvalidOperationException is turned into a failure; any other exception still
            // propagates.
            try
            {
                if (reader(json, maxBytes, out value, out error))
                {
                    return true;
                }
            }
            catch (InvalidOperationException ex)
            {
                error = $"unexpected JSON content: {ex.Message}";
            }
            // On any failure the fallback replaces whatever value the reader left behind.
            value = fallback;
            return false;
        }

        private static byte[] Write(Action<Utf8JsonWriter> body)
        {
            using MemoryStream stream = new();
            // The writer is disposed before ToArray so its buffered output is flushed into the
            // stream.
            using (Utf8JsonWriter writer = new(stream, new JsonWriterOptions { Indented = true }))
            {
                writer.WriteStartObject();
                body(writer);
                writer.WriteEndObject();
            }
            return stream.ToArray();
        }

        private static void WriteNullableId(Utf8JsonWriter writer, string name, long? value)
        {
            if (value is { } id)
            {
                writer.WriteNumber(name, id);
            }
            else
            {
                writer.WriteNull(name);
            }
        }

        private static void WriteNullableTime(Utf8JsonWriter writer, string name, DateTimeOffset? value)
        {
            if (value is { } time)
            {
                // Times are converted to UTC before writing, so stored timestamps always carry a
                // zero offset.
                writer.WriteString(name, time.ToUniversalTime());
            }
            else
            {
                writer.WriteNull(name);
            }
        }

        /// <summary>
        /// Reason 0 and reasons without a known name are written as null.
        /// </summary>
        private static void WriteNullableName(Utf8JsonWriter writer, string name, string[] names, int index)
        {
            // Index 0, a negative index or one past the array end all write null.
            if (index > 0 && index < names.Length)
            {
                writer.WriteString(name, names[index]);
            }
            else
            {
                writer.WriteNull(name);
            }
        }

        /// <summary>Only an actual JSON boolean counts ("true" as a string is rejected).</summary>
        private static bool TryGetBoolean(JsonElement parent, string name, out bool value)
        {
            value = false;
            // A missing property fails, which makes every boolean read through this helper
            // required.
            if (!parent.TryGetProperty(name, out JsonElement property))
            {
                return false;
            }
            if (property.ValueKind == JsonValueKind.True)
            {
                value = true;
            }
            else if (property.ValueKind != JsonValueKind.False)
            {
                return false;
            }
            return true;
        }

        private static bool TryGetOptionalInteger(JsonElement parent, string name,
            long min, long max, out long? value)
        {
            value = null;
            // Missing and null both succeed with no value; only a present, non-null value is
            // range-checked.
            if (!parent.TryGetProperty(name, out JsonElement property) || property.ValueKind == JsonValueKind.Null)
            {
                return true;
            }
            if (!JsonRead.TryGetIntegerInRange(parent, name, min, max, out long number))
            {
                return false;
            }
            value = number;
            return true;
        }

        private static bool TryGetOptionalTime(JsonElement parent, string name, out DateTimeOffset? value)
        {
            value = null;
            if (!parent.TryGetProperty(name, out JsonElement property) || property.ValueKind == JsonValueKind.Null)
            {
                return true;
            }
            // Only strings that TryGetDateTimeOffset parses are accepted; a number is rejected.
            // The result is converted to UTC.
            if (property.ValueKind != JsonValueKind.String || !property.TryGetDateTimeOffset(out DateTimeOffset time))
            {
                return false;
            }
            value = time.ToUniversalTime();
            return true;
        }

        /// <summary>
        /// A missing or null value gives index 0, a known name its index, and an unknown name
        /// is tolerated as -1.
        /// </summary>
        private static bool TryGetOptionalName(JsonElement parent, string name, string[] names, out int index)
        {
            index = 0;
            if (!parent.TryGetProperty(name, out JsonElement property) || property.ValueKind == JsonValueKind.Null)
            {
                return true;
            }
            string? text = JsonRead.GetStringValue(property);
            if (text is null)
            {
                // A value that is present but not a string, such as a number, is a failure rather
                // than an unknown name.
                return false;
            }
            // The loop starts at 1, so the empty slot 0 is never matched: the string "" yields -1,
            // not 0.
            index = -1;
            for (int i = 1; i < names.Length; i++)
            {
                if (string.Equals(names[i], text, StringComparison.Ordinal))
                {
                    index = i;
                    break;
                }
            }
            return true;
        }
    }

    /// <summary>The result of a desired-state change: the previous and current state.</summary>
    public sealed class TrailStateUpdate
    {
        /// <summary>
        /// Changed is supplied by the caller; it is not computed by comparing previous and current.
        /// </summary>
        internal TrailStateUpdate(TrailDesiredState previous, TrailDesiredState current, bool changed)
        {
            Previous = previous;
            Current = current;
            Changed = changed;
        }

        public TrailDesiredState Previous { get; }

        public TrailDesiredState Current { get; }

        public bool Changed { get; }
    }
}

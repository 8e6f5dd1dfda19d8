/*
 * Turns an AppliedJournal into indented UTF-8 JSON and back. Write emits every field without
 * checking any of them, while TryRead checks the same fields one after another and stops at the
 * first failure with a short error text and a null journal. The per-field readers check the shape,
 * range and count of each part before anything is constructed, so a returned journal has passed
 * every check. MaxBytes also lets the store reject an oversized file before reading it.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using MelleVel.Core.Api;
using MelleVel.Core.IO;
using MelleVel.Core.Settings;

namespace MelleVel.Core.Scheme
{
    // The persisted form of the journal. Every read is bounded before it is parsed, because the file can be
    // rewritten by another process.
    internal static class AppliedJournalSerializer
    {
        /// <summary>
        /// Written into every journal and required on read. A file with any other journal_schema
        /// value, including a higher one, is refused as a whole.
        /// </summary>
        public const int CurrentSchema = 1;

        /// <summary>
        /// 256 KiB, which is 262144 bytes. Both the store's file-length check and the parse inside
        /// TryRead use this limit.
        /// </summary>
        public const int MaxBytes = 256 * 1024;

        /// <summary>
        /// Caps the number of entries in the values array, so the 33rd entry makes TryReadValues
        /// fail.
        /// </summary>
        const int MaxValues = 32;
        /// <summary>
        /// Upper length in characters for active_folder and for the file of each applied role.
        /// </summary>
        const int MaxPathLength = 1024;

        /// <summary>
        /// Writes the fields under the property names TryRead looks up. No field is checked here,
        /// so whether the output reads back depends on the journal holding values TryRead accepts.
        /// </summary>
        public static byte[] Write(AppliedJournal journal)
        {
            using (var stream = new System.IO.MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
                {
                    writer.WriteStartObject();
                    writer.WriteNumber("journal_schema", CurrentSchema);
                    // Only two states are stored. Any state other than Applied is written as
                    // pending, and TryReadState maps that back to Pending.
                    writer.WriteString("state", journal.State == JournalState.Applied ? "applied" : "pending");
                    writer.WriteString("apply_id", journal.ApplyId);
                    // Converted to UTC, so the stored timestamp carries a zero offset whatever the
                    // machine's time zone.
                    writer.WriteString("applied_at", journal.AppliedAt.ToUniversalTime());

                    // TryRead requires this nested object, with an id from 1 to ApiLimits.MaxId
                    // and a version that PairManifestParser accepts.
                    writer.WriteStartObject("pair");
                    writer.WriteNumber("id", journal.PairId);
                    writer.WriteString("version", journal.PairVersion);
                    writer.WriteString("name", journal.PairName);
                    writer.WriteEndObject();

                    // Roles are stored by API key, the form that CursorRoles.TryFromApiKey parses
                    // back.
                    writer.WriteStartArray("roles");
                    foreach (CursorRole role in journal.Roles)
                    {
                        writer.WriteStringValue(CursorRoles.ApiKey(role));
                    }
                    writer.WriteEndArray();
                    writer.WriteNumber("art_scale", journal.ArtScale);
                    writer.WriteString("active_folder", journal.ActiveFolder);
                    writer.WriteBoolean("schemes_key_existed", journal.SchemesKeyExisted);

                    writer.WriteStartArray("applied_roles");
                    foreach (AppliedRole applied in journal.AppliedRoles)
                    {
                        WriteAppliedRole(writer, applied);
                    }
                    writer.WriteEndArray();

                    writer.WriteStartArray("values");
                    foreach (JournaledValue value in journal.Values)
                    {
                        WriteValue(writer, value);
                    }
                    writer.WriteEndArray();
                    writer.WriteEndObject();
                }
                // ToArray runs only after the inner using block has disposed the writer. Disposing
                // flushes the writer's buffered output into the stream, so reading the stream
                // earlier could give an incomplete document.
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Checks the fields in this order: schema, state, apply_id, applied_at, pair, roles,
        /// art_scale, active_folder, schemes_key_existed, applied_roles, values. The first failure
        /// sets error and returns false with journal left null, so a caller gets a journal only
        /// when every field passed.
        /// </summary>
        public static bool TryRead(byte[] json, out AppliedJournal journal, out string error)
        {
            journal = null;
            // The size limit goes to the parse itself. A byte array from any caller is therefore
            // bounded, not only one that passed the store's file-length check.
            if (!JsonRead.TryParseDocument(json, MaxBytes, out JsonDocument document, out error)) return false;

            // The document is disposed when this block ends, both on success and on every early
            // return below.
            using (document)
            {
                JsonElement root = document.RootElement;
                // Anything other than exactly 1 fails, including a missing or non-integer
                // property. For example, a journal_schema of 2 is refused.
                if (!JsonRead.TryGetInteger(root, "journal_schema", out long schema) || schema != CurrentSchema)
                {
                    error = "unsupported journal_schema";
                    return false;
                }
                if (!TryReadState(JsonRead.GetString(root, "state"), out JournalState state))
                {
                    error = "invalid state";
                    return false;
                }
                string applyId = JsonRead.GetString(root, "apply_id");
                if (!ApplyIds.IsValid(applyId))
                {
                    error = "invalid apply_id";
                    return false;
                }
                DateTimeOffset? appliedAt = JsonRead.GetTimestamp(root, "applied_at");
                if (appliedAt == null)
                {
                    error = "invalid applied_at";
                    return false;
                }

                // The pair name is not part of this check. It is read later through
                // GetDisplayText, limited to ApiLimits.MaxNameLength.
                if (!JsonRead.TryGetObject(root, "pair", out JsonElement pair)
                    || !JsonRead.TryGetIntegerInRange(pair, "id", 1, ApiLimits.MaxId, out long pairId)
                    || !PairManifestParser.IsValidVersion(JsonRead.GetString(pair, "version")))
                {
                    error = "invalid pair";
                    return false;
                }
                if (!TryReadRoles(root, out List<CursorRole> roles))
                {
                    error = "invalid roles";
                    return false;
                }
                if (!TryReadArtScale(root, out double artScale))
                {
                    error = "invalid art_scale";
                    return false;
                }
                string activeFolder = JsonRead.GetString(root, "active_folder");
                // Fails when GetString gives null or when the text is longer than MaxPathLength,
                // for example 1025 characters.
                if (activeFolder == null || activeFolder.Length > MaxPathLength)
                {
                    error = "invalid active_folder";
                    return false;
                }
                if (!TryReadBoolean(root, "schemes_key_existed", out bool schemesKeyExisted))
                {
                    error = "invalid schemes_key_existed";
                    return false;
                }
                // These two readers set their own error text, which is passed straight through.
                if (!TryReadAppliedRoles(root, out List<AppliedRole> appliedRoles, out error)) return false;
                if (!TryReadValues(root, out List<JournaledValue> values, out error)) return false;

                // The version is fetched again here, because the check above only tested it and
                // kept no copy.
                journal = new AppliedJournal(
                    state,
                    applyId,
                    appliedAt.Value,
                    pairId,
                    JsonRead.GetString(pair, "version"),
                    JsonRead.GetDisplayText(pair, "name", ApiLimits.MaxNameLength, false),
                    roles,
                    artScale,
                    activeFolder,
                    schemesKeyExisted,
                    appliedRoles,
                    values);

                // Reset on success, because the helpers called above may have written text into
                // error.
                error = "";
                return true;
            }
        }

        /// <summary>
        /// The property names here must match the ones TryReadAppliedRoles looks up. The timestamp
        /// is stored in UTC, like the journal's own.
        /// </summary>
        static void WriteAppliedRole(Utf8JsonWriter writer, AppliedRole applied)
        {
            writer.WriteStartObject();
            writer.WriteString("role", CursorRoles.ApiKey(applied.Role));
            writer.WriteNumber("pair_id", applied.PairId);
            writer.WriteString("pair_version", applied.PairVersion);
            writer.WriteString("pair_name", applied.PairName);
            writer.WriteNumber("art_scale", applied.ArtScale);
            writer.WriteString("apply_id", applied.ApplyId);
            writer.WriteString("file", applied.File);
            writer.WriteString("applied_at", applied.AppliedAt.ToUniversalTime());
            writer.WriteEndObject();
        }

        /// <summary>
        /// previous is always written, as JSON null when there is no earlier value, because
        /// TryReadValues requires the property to exist. superseded_written is left out when
        /// absent, and the reader then keeps it null.
        /// </summary>
        static void WriteValue(Utf8JsonWriter writer, JournaledValue value)
        {
            writer.WriteStartObject();
            writer.WriteString("key", value.SubKey);
            writer.WriteString("name", value.Name);
            writer.WritePropertyName("previous");
            if (value.Previous == null) writer.WriteNullValue();
            else RegValueJson.Write(writer, value.Previous);
            writer.WritePropertyName("written");
            RegValueJson.Write(writer, value.Written);
            if (value.SupersededWritten != null)
            {
                writer.WritePropertyName("superseded_written");
                RegValueJson.Write(writer, value.SupersededWritten);
            }
            writer.WriteEndObject();
        }

        /// <summary>
        /// Unknown text still sets state to Pending, but the false return makes TryRead reject the
        /// journal. The == comparison is ordinal and case-sensitive, so "Applied" with a capital
        /// fails.
        /// </summary>
        static bool TryReadState(string text, out JournalState state)
        {
            state = text == "applied" ? JournalState.Applied : JournalState.Pending;
            return text == "applied" || text == "pending";
        }

        /// <summary>
        /// Only JSON true or false count. A missing property, the string "true" or the number 1 all
        /// fail, leaving value false.
        /// </summary>
        static bool TryReadBoolean(JsonElement parent, string name, out bool value)
        {
            value = false;
            if (!parent.TryGetProperty(name, out JsonElement element)) return false;
            if (element.ValueKind != JsonValueKind.True && element.ValueKind != JsonValueKind.False) return false;
            value = element.ValueKind == JsonValueKind.True;
            return true;
        }

        /// <summary>
        /// Requires a JSON number that parses as a double and passes AppSettings.IsValidArtScale. A
        /// numeric string such as "0.5" fails on the kind check.
        /// </summary>
        static bool TryReadArtScale(JsonElement parent, out double value)
        {
            value = 0;
            return parent.TryGetProperty("art_scale", out JsonElement element)
                && element.ValueKind == JsonValueKind.Number
                && element.TryGetDouble(out value)
                && AppSettings.IsValidArtScale(value);
        }

        /// <summary>
        /// Returns the roles in file order. An empty array is accepted and gives an empty list.
        /// </summary>
        static bool TryReadRoles(JsonElement root, out List<CursorRole> roles)
        {
            roles = new List<CursorRole>();
            if (!root.TryGetProperty("roles", out JsonElement element) || element.ValueKind != JsonValueKind.Array)
            {
                return false;
            }
            // Every item must be a string naming a known role. One bad item fails the whole list.
            foreach (JsonElement item in element.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.String
                    || !CursorRoles.TryFromApiKey(JsonRead.GetStringValue(item), out CursorRole role))
                {
                    return false;
                }
                if (roles.Contains(role)) return false; // a duplicate is a malformed journal
                roles.Add(role);
            }
            return true;
        }

        /// <summary>
        /// Each entry records where one role's cursor came from: pair, art scale, apply id, file
        /// and time. The number of entries is capped at CursorRoles.SchemeOrder.Count.
        /// </summary>
        static bool TryReadAppliedRoles(JsonElement root, out List<AppliedRole> appliedRoles, out string error)
        {
            appliedRoles = new List<AppliedRole>();
            if (!root.TryGetProperty("applied_roles", out JsonElement element) || element.ValueKind != JsonValueKind.Array)
            {
                error = "invalid applied_roles";
                return false;
            }
            foreach (JsonElement item in element.EnumerateArray())
            {
                // The cap is checked before the item is added. With N entries in SchemeOrder, item
                // N+1 fails.
                if (item.ValueKind != JsonValueKind.Object || appliedRoles.Count >= CursorRoles.SchemeOrder.Count)
                {
                    error = "invalid applied_roles";
                    return false;
                }
                string pairVersion = JsonRead.GetString(item, "pair_version");
                string applyId = JsonRead.GetString(item, "apply_id");
                string file = JsonRead.GetString(item, "file");
                DateTimeOffset? appliedAt = JsonRead.GetTimestamp(item, "applied_at");
                // All fields are fetched first and tested in one condition, so any single bad
                // field gives the same error text. pair_name is not tested here and goes through
                // GetDisplayText instead.
                if (!CursorRoles.TryFromApiKey(JsonRead.GetString(item, "role"), out CursorRole role)
                    || !JsonRead.TryGetIntegerInRange(item, "pair_id", 1, ApiLimits.MaxId, out long pairId)
                    || !PairManifestParser.IsValidVersion(pairVersion)
                    || !TryReadArtScale(item, out double artScale)
                    || !ApplyIds.IsValid(applyId)
                    || file == null || file.Length > MaxPathLength
                    || appliedAt == null)
                {
                    error = "invalid applied_roles";
                    return false;
                }
                appliedRoles.Add(new AppliedRole(
                    role, pairId, pairVersion, JsonRead.GetDisplayText(item, "pair_name", ApiLimits.MaxNameLength, false), artScale,
                    applyId, file, appliedAt.Value));
            }
            error = "";
            return true;
        }

        /// <summary>
        /// Each entry names a registry value by sub-key and name. It carries the previous value
        /// (possibly null), the written value and an optional superseded_written value. The error
        /// text describes the first problem found.
        /// </summary>
        static bool TryReadValues(JsonElement root, out List<JournaledValue> values, out string error)
        {
            values = new List<JournaledValue>();
            if (!root.TryGetProperty("values", out JsonElement element) || element.ValueKind != JsonValueKind.Array)
            {
                error = "values array is missing";
                return false;
            }
            foreach (JsonElement item in element.EnumerateArray())
            {
                // The cap is checked before adding. With 32 entries already accepted, the 33rd
                // fails.
                if (item.ValueKind != JsonValueKind.Object || values.Count >= MaxValues)
                {
                    error = "invalid values array";
                    return false;
                }
                string subKey = JsonRead.GetString(item, "key");
                string name = JsonRead.GetString(item, "name");
                if (subKey == null || name == null || !CursorRegistryPaths.IsWritableTarget(subKey, name))
                {
                    // Anything else would command this process to write an arbitrary registry value.
                    error = "journal names a registry value this app never writes";
                    return false;
                }
                // A linear scan over the entries already accepted, which is at most 32. Targets
                // decides whether two entries name the same registry value.
                foreach (JournaledValue existing in values)
                {
                    if (existing.Targets(subKey, name)) { error = "duplicate journal entry"; return false; }
                }

                // previous must be present even when it is JSON null. A missing property is an
                // error, while null leaves previous as null.
                if (!item.TryGetProperty("previous", out JsonElement previousElement))
                {
                    error = "previous is missing";
                    return false;
                }
                RegValue previous = null;
                if (previousElement.ValueKind != JsonValueKind.Null
                    && !RegValueJson.TryRead(previousElement, name, out previous, out error))
                {
                    return false;
                }
                // Any failure here replaces whatever error RegValueJson.TryRead set with one
                // general message.
                if (!item.TryGetProperty("written", out JsonElement writtenElement)
                    || !RegValueJson.TryRead(writtenElement, name, out RegValue written, out error))
                {
                    error = "written is missing or invalid";
                    return false;
                }
                RegValue supersededWritten = null;
                // An absent superseded_written is accepted. A present one that fails to parse
                // keeps the error RegValueJson set.
                if (item.TryGetProperty("superseded_written", out JsonElement supersededElement)
                    && !RegValueJson.TryRead(supersededElement, name, out supersededWritten, out error))
                {
                    return false;
                }
                // For CursorBaseSize, the written value must be a DWORD from 32 to 256 in steps of
                // 16. For example, 48 passes and 40 fails because 40 % 16 is 8. previous and
                // superseded_written need only be DWORDs, with no range check.
                if (CursorRegistryPaths.SameName(name, "CursorBaseSize")
                    && (written.Kind != RegValueKind.DWord
                        || written.Number < 32
                        || written.Number > 256
                        || written.Number % 16 != 0
                        || (previous != null && previous.Kind != RegValueKind.DWord)
                        || (supersededWritten != null && supersededWritten.Kind != RegValueKind.DWord)))
                {
                    error = "invalid cursor base size journal value";
                    return false;
                }

                values.Add(new JournaledValue(subKey, name, previous, written, supersededWritten));
            }
            error = "";
            return true;
        }
    }
}

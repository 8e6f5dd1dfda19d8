using System;
using System.Globalization;
using System.Linq;

namespace MelleVel.Core.Scheme
{
    // An apply id is a UTC timestamp followed by a suffix of lowercase hex digits and dashes. Validating every
    // character keeps separators, drive colons and dots out of any path built from it.
    internal static class ApplyIds
    {
        const string TimestampFormat = "yyyyMMdd'T'HHmmssfff'Z'";
        /// <summary>
        /// Example: 20240101T120000123Z is 19 characters.
        /// </summary>
        const int TimestampLength = 19; // 8 date + T + 6 time + 3 ms + Z
        const int MaxSuffixLength = 20;

        /// <summary>
        /// Throws if the suffix is empty, longer than 20 or uses characters outside 0-9, a-f and
        /// dash.
        /// </summary>
        public static string Create(DateTimeOffset utcNow, string suffix)
        {
            string id = utcNow.UtcDateTime.ToString(TimestampFormat, CultureInfo.InvariantCulture) + "-" + suffix;
            if (!IsValid(id)) throw new ArgumentException("Apply id suffix must be 1-20 characters of [0-9a-f-].", nameof(suffix));
            return id;
        }

        public static string RandomSuffix()
        {
            // Eight lowercase hex characters, which always satisfy IsValid.
            return System.Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        public static bool IsValid(string id)
        {
            // Total length is 21..40: 19 timestamp characters, a dash, then 1..20 suffix
            // characters.
            if (id == null || id.Length < TimestampLength + 2 || id.Length > TimestampLength + 1 + MaxSuffixLength)
            {
                return false;
            }
            // Checks only digit positions and the T and Z markers, not whether the date is a real
            // one.
            for (int i = 0; i < TimestampLength; i++)
            {
                char c = id[i];
                bool expected;
                switch (i)
                {
                    case 8: expected = c == 'T'; break;
                    case 18: expected = c == 'Z'; break;
                    default: expected = c >= '0' && c <= '9'; break;
                }
                if (!expected) return false;
            }
            if (id[TimestampLength] != '-') return false;
            for (int i = TimestampLength + 1; i < id.Length; i++)
            {
                char c = id[i];
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || c == '-')) return false;
            }
            return true;
        }
    }
}

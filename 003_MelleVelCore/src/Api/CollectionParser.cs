using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace MelleVel.Core.Api
{
    /// <summary>Validates and maps a collection document (<c>{"schema":n,"collection":{"id":…}}</c>).</summary>
    public static class CollectionParser
    {
        public static bool TryParse(
            byte[] utf8Json, ApiEndpointPolicy policy,
            [NotNullWhen(true)] out CollectionDetails? details, out string error)
        {
            if (policy == null)
                throw new ArgumentNullException(nameof(policy));
            details = null;
            if (!JsonRead.TryParseDocument(utf8Json, ApiLimits.MaxJsonBytes, out JsonDocument? document, out error))
                return false;
            using (document)
            {
                JsonElement root = document!.RootElement;
                if (!JsonRead.TryGetIntegerInRange(root, "schema", 1, int.MaxValue, out _))
                {
                    error = "'schema' must be a positive integer";
                    return false;
                }
                if (!JsonRead.TryGetObject(root, "collection", out JsonElement collection))
                {
                    error = "'collection' object is missing";
                    return false;
                }
                if (!JsonRead.TryGetIntegerInRange(collection, "id", 1, ApiLimits.MaxId, out long id))
                {
                    error = "'collection.id' must be a positive integer of at most 10 digits";
                    return false;
                }
                details = new CollectionDetails(id);
                error = "";
                return true;
            }
        }
    }
}

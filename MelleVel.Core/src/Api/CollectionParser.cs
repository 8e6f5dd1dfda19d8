/*
 * Maps a collection document, via JsonRead.TryMapDocument, to a CollectionDetails that carries
 * only the collection's id.
 */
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
            => JsonRead.TryMapDocument(utf8Json, "collection", JsonValueKind.Object, TryMapCollection, out details, out error);

        private static bool TryMapCollection(JsonElement collection, out CollectionDetails? details, out string error)
        {
            details = null;
            // Only an integral JSON number between 1 and ApiLimits.MaxId passes, so 0, 1.5 and "7"
            // as a string all fail.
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

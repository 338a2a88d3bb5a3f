/*
 * Deep-copies an object by serializing it to JSON and back with Newtonsoft.Json, so the copy holds
 * only what the serializer round-trips.
 */
using Newtonsoft.Json;

namespace ComplianceInterfaces
{
    /// <summary>
    /// Cloning service.
    /// </summary>
    public static class CloningService
    {
        public static T Clone<T>(this T source)
        {
            // Don't serialize a null object, simply return the default for that object
            if (ReferenceEquals(source, null))
            {
                return default(T);
            }

            // Replace builds fresh objects and collections instead of filling ones a constructor
            // already made, so list items are not duplicated in the copy.
            var deserializeSettings = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };
            var serializeSettings = new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore };

            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(source,serializeSettings), deserializeSettings);
        }

    }
}

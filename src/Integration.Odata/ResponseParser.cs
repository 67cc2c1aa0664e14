/*
 * Deserializes an OData JSON body with Json.NET and returns only its "value" entries.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Integration.Odata
{
    public class ResponseParser : IResponseParser
    {
        public IEnumerable<IDictionary<string, object>> Parse(Stream stream)
        {
            JsonResponse result;
            using (var sr = new StreamReader(stream))
            using (JsonReader reader = new JsonTextReader(sr))
            {
                var serializer = new JsonSerializer();
                // Untyped values come back as Json.NET primitives, JObject or JArray. If "value"
                // is missing, the result is null.
                result = (JsonResponse)serializer.Deserialize(reader, typeof(JsonResponse));
            }
            return result.Value;
        }
    }
}

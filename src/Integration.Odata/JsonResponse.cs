/*
 * Shape of an OData JSON reply: a metadata URL and a "value" array of entries.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Integration.Odata
{
    [DataContract]
    public class JsonResponse
    {
        /// <summary>
        /// Json.NET honors these DataMember names when deserializing.
        /// </summary>
        [DataMember(Name = "odata.metadata")]
        public string Metadata { get; set; }

        [DataMember(Name = "value")]
        public IEnumerable<Dictionary<string, object>> Value { get; set; }
    }
}

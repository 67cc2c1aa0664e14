/*
 * Reads and writes OData entries through an injected IHttpClient, parsing reads with its own
 * ResponseParser. Writes serialize a dictionary to JSON and POST or PATCH it. Each write returns
 * whether the server replied with the expected status.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Integration.Odata
{
    public class Client : IClient
    {
        private readonly IHttpClient _httpClient;
        private readonly IResponseParser _responseParser;
        /// <summary>
        /// PATCH body that sets only the flag and leaves the entry's other fields as they are.
        /// </summary>
        private const string DeletionMarkBody = "{\"DeletionMark\": true}";

        /// <summary>
        /// Shared by every serialization: dates become ISO 8601 strings and TimeSpan values become
        /// date-time strings.
        /// </summary>
        private static readonly IsoDateTimeConverter DateConverter = new IsoDateTimeConverter();
        private static readonly TimeSpanConverter TimeConverter = new TimeSpanConverter();

        public Client(IHttpClient httpClient)
        {
            _httpClient = httpClient;
            _responseParser = new ResponseParser();
        }

        public IEnumerable<IDictionary<string, object>> FindEntries(string commandText)
        {
            // The parser reads the whole body into a materialized result, so disposing the stream
            // and response here is safe.
            using (var response = _httpClient.Get(commandText))
            {
                IEnumerable<IDictionary<string, object>> result;
                using (var stream = response.GetResponseStream())
                {
                    result = _responseParser.Parse(stream);
                }
                return result;
            }
        }

        public bool AddEntry(string path, IDictionary<string, object> entity)
        {
            var message = JsonConvert.SerializeObject(entity, DateConverter, TimeConverter);

            return _httpClient.Post(path, message);
        }

        public bool UpdateEntry(string path, IDictionary<string, object> entity)
        {
            var message = JsonConvert.SerializeObject(entity, DateConverter, TimeConverter);

            return _httpClient.Patch(path, message);
        }

        public void EntryCallFunction(string path)
        {
            // The body is never read; failure surfaces only as the exception GetResponse throws.
            _httpClient.Get(path).Dispose();
        }

        public void DeleteEntry(string path)
        {
            // The status result of Delete is discarded.
            _httpClient.Delete(path);
        }

        public bool MarkForDeletionEntry(string path)
        {
            return _httpClient.Patch(path, DeletionMarkBody);
        }
    }
}

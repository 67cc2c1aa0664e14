/*
 * Requests "$metadata" through the injected HTTP client and parses the response stream into an
 * XmlSchema with a MetadataParser created in the constructor.
 */
using Integration._1C.Metadata.Xml;
using Integration.Odata;
using System.Xml.Serialization;

namespace Integration._1C.Metadata
{
    public class MetadataLoader : IMetadataLoader
    {
        private readonly IHttpClient _httpClient;
        private readonly MetadataParser _metadataParser;

        public MetadataLoader(IHttpClient httpClient)
        {
            _httpClient = httpClient;
            _metadataParser = new MetadataParser();
        }
        public XmlSchema GetXmlMetadata()
        {
            using (var httpResponse = _httpClient.Get("$metadata"))
            {
                XmlSchema schema;
                using (var stream = httpResponse.GetResponseStream())
                {
                    // Parsing finishes inside both using blocks, so the whole document is read
                    // before the stream and the response are disposed.
                    schema = _metadataParser.ParseXmlMetadata(stream);
                }
                return schema;
            }
        }
    }

}

using Integration._1C.Metadata.Xml;
using Integration.Odata;
using System.Xml.Serialization;

namespace Integration._1C.Metadata
{
    public class MetadataLoader : IMetadataLoader
    {
        private readonly IHttpClient _httpClient;
        private readonly MetadataParser _metadataParser;

        public MetadataLoader(IHttpClient httpclient)
        {
            _httpClient = httpclient;
            _metadataParser = new MetadataParser();
        }
        public XmlSchema GetXmMetadata()
        {
            using (var httpresponce = _httpClient.Get("$metadata"))
            {
                XmlSchema schema;
                using (var stream = httpresponce.GetResponseStream())
                {
                    schema = _metadataParser.ParseXmlMetadata(stream);
                }
                return schema;
            }
        }
    }

}

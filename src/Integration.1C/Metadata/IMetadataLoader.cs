/*
 * Contract for obtaining the service's metadata as an already parsed XML schema.
 */
using Integration._1C.Metadata.Xml;

namespace Integration._1C.Metadata
{
    public interface IMetadataLoader
    {
        Integration._1C.Metadata.Xml.XmlSchema GetXmlMetadata();
    }
}

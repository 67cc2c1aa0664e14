/*
 * Contract for turning a parsed XML metadata document into the core metadata model.
 */
using System;
using Integration.Core;

namespace Integration._1C.Metadata
{
    public interface IMetadataConverter
    {
        IMetadata Convert(Xml.XmlSchema xmlMetadata);
    }
}

/*
 * Reads an OData metadata document with LINQ to XML into an XmlSchema. The schema element is found
 * by position, as the last node of the root's last node, and its children are dispatched by local
 * name only, so XML namespaces are ignored. Entity and complex types become EntityType entries,
 * associations become Association entries, and function imports are taken from the entity
 * container. Required attributes are read through .Value, so a missing one throws
 * NullReferenceException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Integration._1C.Metadata.Xml
{
    public class MetadataParser
    {
        public XmlSchema ParseXmlMetadata(System.IO.Stream stream)
        {
            var xmlMetadata = new XmlSchema();             
            // DTDs are ignored and no resolver is set, so no external entities or DTDs are fetched
            // while loading.
            var readerSettings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null
            };
            XDocument doc;
            using (var reader = XmlReader.Create(stream, readerSettings))
            {
                doc = XDocument.Load(reader);
            }

            // Assumes a fixed layout: the root's last node is an element, and that element's last
            // node is the Schema element, which must carry a Namespace attribute.
            var schemeElement = ((XElement)doc.Root.LastNode).LastNode as XElement;

            xmlMetadata.Namespace = schemeElement.Attribute("Namespace").Value;

            var schemaNodes = schemeElement.Nodes();

            xmlMetadata.EntityTypes = new List<EntityType>();
            xmlMetadata.Associations = new List<Association>();
            xmlMetadata.FunctionImports = new List<FunctionImport>();

            foreach (var node in schemaNodes)
            {
                // Every child node is cast to XElement, so a comment node at this level throws
                // InvalidCastException.
                var element = (XElement)node;
                var localName = element.Name.LocalName;
                switch (localName)
                {
                    case "EntityType":
                        ParseEntityType(element, xmlMetadata);
                        break;
                    case "ComplexType":
                        // Complex types are parsed like entity types and so end up in EntityTypes,
                        // where the converter treats them as entities.
                        ParseEntityType(element, xmlMetadata);
                        break;
                    case "Association":
                        ParseAssociation(element, xmlMetadata);
                        break;
                    case "EntityContainer":
                        // Only FunctionImport children of the container are kept; entity sets and
                        // other container children are ignored.
                        var functionSetNodes = element.Nodes().Where(xnode => ((XElement)xnode).Name.LocalName == "FunctionImport");
                        ParseFunctions(functionSetNodes, xmlMetadata);
                        break;
                }
            }

            return xmlMetadata;
        }

        void ParseFunctions(IEnumerable<XNode> functionsNodes, XmlSchema schema)
        {
            foreach (var xnode in functionsNodes)
            {
                var functionNode = (XElement)xnode;
                ParseFunction(functionNode, schema);
            }
        }

        /// <summary>
        /// Name and IsBindable are required, while imports without a ReturnType are skipped. Only
        /// the first Parameter child is recorded, so AddFunctions finds "bindingParameter" only
        /// when it comes first.
        /// </summary>
        void ParseFunction(XElement element, XmlSchema schema)
        {
            var name = element.Attribute("Name").Value;
            var isBindable = element.Attribute("IsBindable").Value;
            var returnType = element.Attribute("ReturnType");
            if (returnType != null)
            {
                var function = new FunctionImport
                {
                    Name = name,
                    IsBindable = isBindable,
                    Parameters = new List<Parameter>()
                };
                var parametersNodes = element.Nodes();
                var parameterNode = parametersNodes.FirstOrDefault(xnode => ((XElement)xnode).Name.LocalName == "Parameter");
                var parameterElement = (XElement)parameterNode;
                if (parameterElement != null)
                    function.Parameters.Add(
                    new Parameter
                    {
                        Name = parameterElement.Attribute("Name").Value,
                        Type = parameterElement.Attribute("Type").Value
                    });
                schema.FunctionImports.Add(function);
            }
        }

        void ParseEntityType(XElement element, XmlSchema schema)
        {
            var name = element.Attribute("Name").Value;
            var entityType = new EntityType
            {
                Name = name,
                Properties = new List<Property>(),
                NavigationProperties = new List<NavigationProperty>(),
                Keys = new List<string>()
            };

            // Only the first Key element is read; its PropertyRef names go into Keys.
            var keysNode = element.Nodes().FirstOrDefault(xnode => ((XElement)xnode).Name.LocalName == "Key");
            if (keysNode != null)
            {
                var keysRefs = ((XElement)keysNode).Nodes().Where(xnode => ((XElement)xnode).Name.LocalName == "PropertyRef");
                foreach (var refNode in keysRefs)
                {
                    var propertyName = ((XElement)refNode).Attribute("Name").Value;
                    entityType.Keys.Add(propertyName);
                }
            }

            var propertyNodes = element.Nodes().Where(xnode => ((XElement)xnode).Name.LocalName == "Property");

            foreach (var node in propertyNodes)
            {
                var xelement = (XElement)node;
                // Name, Type and Nullable are all required here; a Property without a Nullable
                // attribute throws.
                entityType.Properties.Add(
                    new Property
                    {
                        Name = xelement.Attribute("Name").Value,
                        Type = xelement.Attribute("Type").Value,
                        Nullable = xelement.Attribute("Nullable").Value
                    }
                );
            }

            var navPropertyNodes = element.Nodes().Where(xnode => ((XElement)xnode).Name.LocalName == "NavigationProperty");

            foreach (var node in navPropertyNodes)
            {
                var xelement = (XElement)node;
                entityType.NavigationProperties.Add(
                    new NavigationProperty
                    {
                        Name = xelement.Attribute("Name").Value,
                        Relationship = xelement.Attribute("Relationship").Value
                    }
                );
            }

            schema.EntityTypes.Add(entityType);

        }

        /// <summary>
        /// Takes the first and last child nodes as the two ends; with a single child, Begin and End
        /// describe the same element.
        /// </summary>
        void ParseAssociation(XElement element, XmlSchema schema)
        {
            var name = element.Attribute("Name").Value;
            var end1 = (XElement)element.FirstNode;
            var end2 = (XElement)element.LastNode;

            var association = new Association
            {
                Name = name,
                Begin = new End {
                    Role = end1.Attribute("Role").Value,
                    Type = end1.Attribute("Type").Value,
                },
                End = new End
                {
                    Role = end2.Attribute("Role").Value,
                    Type = end2.Attribute("Type").Value,
                }
            };

            schema.Associations.Add(association);

        }
        /// <summary>
        /// Collects the Name of each Member child and appends the enum to schema.EnumTypes, which
        /// must already be a list.
        /// </summary>
        void ParseEnum(XElement element, XmlSchema schema)
        {
            var name = element.Attribute("Name").Value;

            var enumType = new EnumType { Name = name, Members = new List<Member>() };

            var memberNodes = element.Nodes().Where(xnode => ((XElement)xnode).Name.LocalName == "Member");

            foreach (var node in memberNodes)
            {
                var xelement = (XElement)node;
                enumType.Members.Add(
                    new Member
                    {
                        Name = xelement.Attribute("Name").Value
                    }
                );
            }

            schema.EnumTypes.Add(enumType);
        }

    }

}

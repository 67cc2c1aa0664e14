/*
 * Parsed entity or complex type: its name, its properties, the property names in its key and its
 * navigation properties.
 */
using System.Collections.Generic;

namespace Integration._1C.Metadata.Xml
{
    public class EntityType
    {
        public string Name { get; set; }

        public List<Property> Properties { get; set; }

        public List<string> Keys { get; set; }

        public List<NavigationProperty> NavigationProperties { get; set; }
    }
}

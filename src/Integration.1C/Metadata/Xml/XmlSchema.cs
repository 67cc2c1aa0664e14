/*
 * Root of the parsed metadata: the schema namespace and the lists of entity types, associations,
 * enum types and function imports.
 */
using System.Collections.Generic;

namespace Integration._1C.Metadata.Xml
{
    public class XmlSchema
    {
        public string Namespace { get; set; }

        public List<EntityType> EntityTypes { get; set; }

        public List<Association> Associations { get; set; }

        public List<EnumType> EnumTypes { get; set; }

        public List<FunctionImport> FunctionImports { get; set; }
    }
}

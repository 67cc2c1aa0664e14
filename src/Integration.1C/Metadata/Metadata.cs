/*
 * Keeps the converted metadata as a dictionary from name to Schema and answers lookups over it: by
 * name, by object class, and table parts by parent. Load reads the XML metadata through a loader
 * and converts it into this model. Each list query filters Objects.Values in the dictionary's
 * enumeration order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Integration.Core;
using Integration.Odata;
using Integration._1C.Metadata.Xml;

namespace Integration._1C.Metadata
{
    public class Metadata : IMetadata
    {
        public const string PrimaryColumnName = "Ref_Key";

        public Dictionary<string, Schema> Objects { get; set; }
        
        public ISchema GetSchemaByName(string name)
        {
            if (Objects.TryGetValue(name, out var value))
            {
                return value;
            }

            // An unknown name throws a plain Exception instead of returning null, so callers must
            // catch it or only ask for names that exist.
            throw new Exception("Объект " + name + " не найден");
        }

        public IList<ISchema> AllSchemes()
        {
            // Table parts are left out because they are reached through their parent schema.
            return Objects.Values.Where(v => v.Type != ObjectClass.TablePart).Select(v => (ISchema)v).ToList();
        }

        public IList<ISchema> AllCatalogsAndDocuments()
        {
            return Objects.Values
                .Where(v => v.Type == ObjectClass.Catalog || v.Type == ObjectClass.Document)
                .Select(v => (ISchema)v).ToList();
        }

        public static IMetadata Load(IHttpClient client)
        {
            IMetadataLoader loader = new MetadataLoader(client);
            var metadataSchema = loader.GetXmlMetadata(); 
            IMetadataConverter metadataConverter = new MetadataConverter();
            var metadata = metadataConverter.Convert(metadataSchema);
            return metadata;
        }

        public IList<Tuple<ISchema, IColumn>> GetTableSchemes(string parentSchemaName)
        {
            return Objects.Values
                .Where(v => v.ParentSchema != null && v.ParentSchema.Name == parentSchemaName)
                .Select(v => new Tuple<ISchema, IColumn>(v, v.GetColumn(PrimaryColumnName))).ToList();
        }

        public IList<ISchema> GetRegisterSchemes()
        {
            // Four is only the initial capacity; the list grows as registers are found.
            IList<ISchema> schemes = new List<ISchema>(4);
            foreach (var value in Objects.Values)
            {
                if (value.Type == ObjectClass.InformationRegister || value.Type == ObjectClass.AccountingRegister ||
                    value.Type == ObjectClass.AccumulationRegister)
                {
                    schemes.Add(value);
                }
            }

            return schemes;
        }
    }
}

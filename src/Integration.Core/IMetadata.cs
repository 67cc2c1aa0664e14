/*
 * Looks up schemas by name, lists them, and returns schema-column pairs for a parent schema name.
 */
using System.Collections.Generic;

namespace Integration.Core
{
    public interface IMetadata
    {
        ISchema GetSchemaByName(string name);

        IList<ISchema> AllSchemes();

        IList<ISchema> AllCatalogsAndDocuments();

        IList<System.Tuple<ISchema, IColumn>> GetTableSchemes(string parentSchemaName);
    } 
}

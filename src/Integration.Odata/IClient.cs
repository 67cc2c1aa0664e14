/*
 * Contract for reading OData entries as dictionaries and for adding, updating, deleting, flagging
 * or invoking them by path.
 */
using System.Collections.Generic;
using System.Collections;

namespace Integration.Odata
{
    public interface IClient
    {
		IEnumerable<IDictionary<string, object>> FindEntries(string commandText);
        bool AddEntry(string path, IDictionary<string, object> entity);
        bool UpdateEntry(string path, IDictionary<string, object> toDictionary);
        void EntryCallFunction(string path);
        void DeleteEntry(string path);
        bool MarkForDeletionEntry(string path);
    }
}

/*
 * Turns a response body stream into a sequence of entry dictionaries.
 */
using System.Collections.Generic;
using System.IO;

namespace Integration.Odata
{
    public interface IResponseParser
    {
        IEnumerable<IDictionary<string, object>> Parse(Stream stream);
    }
}

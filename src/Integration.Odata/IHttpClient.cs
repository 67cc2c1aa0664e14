/*
 * Contract for authenticated GET, POST, PATCH and DELETE requests by relative path.
 */
using System.Net;

namespace Integration.Odata
{
    public interface IHttpClient
    {
        HttpWebResponse Get(string path);
        bool Post(string path, string body);
        bool Patch(string path, string body);
        bool Delete(string path);
    }
}

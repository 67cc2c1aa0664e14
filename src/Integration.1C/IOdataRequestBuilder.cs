/*
 * Declares how a core query is turned into the query-string part of an OData request.
 */
namespace Integration._1C
{
    public interface IOdataRequestBuilder
    {
        string BuildQueryString(Core.IQuery query);
    }
}

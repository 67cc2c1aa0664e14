/*
 * A system that data is read from by running a query.
 */
namespace Integration.Core
{
    public interface ISource : ISystem
    {
        IData Extract(IQuery query);
    }
}

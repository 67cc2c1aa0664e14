/*
 * Records source and target id pairs with their schemas and systems, and looks up a target id from
 * a source id.
 */
namespace Integration.Core
{
    public interface ISyncHistory
    {
        void Add(string sourceId, string targetId, ISchema sourceSchema, ISource sourceSystem, ISchema targetSchema,
            ITarget targetSystem);

        string GetTargetId(string sourceId, ISchema sourceSchema, ISystem sourceSystem, ISystem targetSystem);
    }
}

/*
 * Members shared by source and target systems: names, a locality flag, and Prepare for a schema.
 */
namespace Integration.Core
{
    public interface ISystem
    {
        bool IsLocal { get; }

        string Name { get; }

        string DisplayName { get; }

        void Prepare(ISchema schema);
    }
}

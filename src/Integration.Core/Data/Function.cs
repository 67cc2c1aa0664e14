/*
 * Holds a settable name and display name, with no behavior.
 */
namespace Integration.Core
{
    public class Function
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
    }
}

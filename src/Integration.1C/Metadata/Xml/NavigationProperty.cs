/*
 * Name of a navigation property and its Relationship, the qualified association name.
 */
namespace Integration._1C.Metadata.Xml
{
    public class NavigationProperty
    {
        public string Name { get; set; }

        public string Relationship { get; set; }
    }
}

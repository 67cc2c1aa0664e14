/*
 * Name of one parsed enumeration member.
 */
namespace Integration._1C.Metadata.Xml
{
    public class Member
    {
        public string Name { get; set; }
    }
}

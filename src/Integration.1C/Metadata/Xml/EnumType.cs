/*
 * Parsed enumeration type: its name and its member list.
 */
using System.Collections.Generic;

namespace Integration._1C.Metadata.Xml
{
    public class EnumType
    {
        public string Name { get; set; }

        public List<Member> Members { get; set; }
    }
}

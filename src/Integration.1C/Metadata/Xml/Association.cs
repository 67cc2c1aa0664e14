/*
 * One parsed association: its name and two ends, each with a role and a qualified type; the
 * converter reads End's type as the navigation target.
 */
using System;

namespace Integration._1C.Metadata.Xml
{
    public class Association
    {
        public string Name { get; set; }

        public End Begin { get; set; }

        public End End { get; set; }
    }

    public class End
    {
        public string Role { get; set; }
        public string Type { get; set; }
    }
}

/*
 * Name, EDM type text and the raw Nullable attribute string of one property.
 */
using System;

namespace Integration._1C.Metadata.Xml
{
    public class Property
    {
        public string Name { get; set; }

        public string Type { get; set; }

        public string Nullable { get; set; }
    }
}

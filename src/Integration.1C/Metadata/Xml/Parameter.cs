/*
 * Name and qualified type text of one function import parameter.
 */
using System;

namespace Integration._1C.Metadata.Xml
{
    public class Parameter
    {
        public string Name { get; set; }

        public string Type { get; set; }
    }
}

/*
 * Parsed function import; IsBindable keeps the raw attribute text, and the parser stores at most
 * one parameter.
 */
using System.Collections.Generic;

namespace Integration._1C.Metadata.Xml
{
    public class FunctionImport
    {
        public string Name { get; set; }

        public string IsBindable { get; set; }

        public List<Parameter> Parameters { get; set; }
    }
}

/*
 * Defines the object classes, register functions and the Schema model that MetadataConverter fills
 * and MetadataSerializer reads and writes; columns are held in a name-keyed dictionary.
 */
using Integration.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Integration._1C.Metadata
{
    public enum ObjectClass
    {
        Catalog,
        Document,
        InformationRegister,
        AccumulationRegister,
        AccountingRegister,
        ExchangePlan,
        ChartOfAccounts,
        /// <summary>
        /// Never derived from a name prefix; the converter assigns it to a row table once that
        /// table is linked to its owner.
        /// </summary>
        TablePart,
        Undefined
    }

    public class RegisterFunction
    {
        public string Name { get; set; }

        public string DisplayName { get; set; }
    }

    public class Schema : ISchema
    {
        public ObjectClass Type { get; set; }

        public string DisplayName { get; set; }

        public string Name { get; set; }

        public ISchema ParentSchema { get; set; }

        public IDictionary<string, IColumn> ColumnsMap { get; } = new Dictionary<string, IColumn>();

        public bool TryGetColumn(string name, out IColumn column)
        {
            return ColumnsMap.TryGetValue(name, out column);
        }

        /// <summary>
        /// Unlike TryGetColumn, throws an Exception with a Russian message that includes the
        /// DisplayName when the column is missing.
        /// </summary>
        public IColumn GetColumn(string name)
        {
            if (ColumnsMap.TryGetValue(name, out var column))
            {
                return column;
            }
            throw new Exception($"Колонка {name} не найдена в схеме {DisplayName}");
        }

        /// <summary>
        /// Builds a new list on every call, in dictionary enumeration order.
        /// </summary>
        public IList<IColumn> Columns => ColumnsMap.Values.ToList();

        /// <summary>
        /// Throws KeyNotFoundException for schemas without a Ref_Key column.
        /// </summary>
        public IColumn PrimaryColumn => ColumnsMap["Ref_Key"];

        /// <summary>
        /// Catalogs use Description and documents use Number, while anything else uses the first
        /// entry; it throws if that column is missing or the map is empty.
        /// </summary>
        public IColumn DisplayColumn
        {
            get
            {
                if (Type == ObjectClass.Catalog)
                {
                    return ColumnsMap["Description"];
                }
                if(Type == ObjectClass.Document)
                {
                    return ColumnsMap["Number"];
                }
                return ColumnsMap.First().Value;
            }
        }

        public RegisterFunction FromFunction { get; set; }

        /// <summary>
        /// Starts as an empty list, but the setter allows null, which the converter and the
        /// serializer both check for.
        /// </summary>
        public List<RegisterFunction> Functions { get; set; } = new List<RegisterFunction>();
    }
}

/*
 * Turns raw JSON-style rows, each a dictionary from column name to value, into Entity objects for
 * one schema. Convert walks each row and keeps only keys the schema knows. It passes each non-null
 * value through GetTypedObject, which converts it by the column's BaseType. For Multitype columns,
 * a companion "<Name>_Type" key in the same row is first mapped by GetBaseTypeByString into the
 * column's ColumnType.
 */
using System;
using System.Collections.Generic;

namespace Integration.Core
{
    public class DataConverter
    {
        private static object TryParseGuid(object guidValue)
        {
            Guid result;
            if (Guid.TryParse((string)guidValue, out result))
            {
                return result;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Casts or converts a raw value to the CLR type the column's BaseType implies.
        /// SetColumnValue only calls it for non-null values. Integer uses Convert.ToInt32, which
        /// rounds halves to even, so 2.5 becomes 2, and which throws on overflow.
        /// </summary>
        public static object GetTypedObject(BaseType columnType, object jsonValue)
        {
            switch (columnType)
            {
                case BaseType.Boolean:
                    return (bool)jsonValue;
                case BaseType.DateTime:
                    DateTime result;
                    // The first parse reads the value's text. If that fails, the value is cast to
                    // string, stripped of double quotes and parsed again, and that second parse
                    // throws if the text still cannot be read.
                    if (!DateTime.TryParse(jsonValue.ToString(), out result))
                    {
                        var jsonString = (string)jsonValue;
                        result = DateTime.Parse(jsonString.Replace("\"", ""));
                    }
                    // A parsed DateTime.MinValue is returned as null instead of a date.
                    return result == DateTime.MinValue ? null : (object)result;
                case BaseType.Double:
                    return System.Convert.ToDouble(jsonValue);
                case BaseType.Guid:
                    return TryParseGuid(jsonValue);
                case BaseType.Integer:
                    return System.Convert.ToInt32(jsonValue);
                case BaseType.String:
                    return (string)jsonValue;
                case BaseType.Multitype:
                    // The value becomes a Guid when its text parses as one, and otherwise stays as
                    // the string itself.
                    var guidValue = TryParseGuid(jsonValue);
                    if (guidValue == null)
                    {
                        return (string)jsonValue;
                    }
                    return guidValue;
                default:
                    return jsonValue;
            }
        }

        private void SetColumnValue(Entity entity, IColumn column, object value)
        {
            if (value == null)
            {
                entity.Set(column, null);
            }
            else
            {
                entity.Set(column, GetTypedObject(column.Type, value));
            }
        }

        /// <summary>
        /// Unknown keys are dropped, and the "_Type" companion keys are only stored if the schema
        /// also has columns by those names.
        /// </summary>
        public IList<IEntity> Convert(IEnumerable<IDictionary<string, object>> jsonData, ISchema schema)
        {
            var result = new List<IEntity>();
            foreach (var item in jsonData)
            {
                var entity = new Entity(schema);
                foreach (var pair in item)
                {
                    if (schema.TryGetColumn(pair.Key, out var column))
                    {
                        // This assignment changes the schema's own column object. The resolved
                        // type therefore stays on it for later rows and for other code reading the
                        // same schema.
                        if (column.Type == BaseType.Multitype
                            && item.TryGetValue(column.Name + "_Type", out var referenceType))
                        {
                            column.ColumnType = GetBaseTypeByString((string)referenceType);
                        }

                        SetColumnValue(entity, column, pair.Value);
                    }
                }

                result.Add(entity);
            }
            return result;
        }

        private BaseType GetBaseTypeByString(string type)
        {
            switch (type)
            {
                case "Edm.String":
                    return BaseType.String;
                case "Edm.Boolean":
                    return BaseType.Boolean;
                case "Edm.Int64":
                case "Edm.Int16":
                case "Edm.Int32":
                    return BaseType.Integer;
                case "Edm.Double":
                    return BaseType.Double;
                case "Edm.DateTime":
                    return BaseType.DateTime;
                case "Edm.Array":
                    return BaseType.Array;
                default:
                    // Any other string starting with "S" maps to Guid, matching the
                    // "StandardODATA." prefix that DataTransformer.GetColumnTypeValue writes.
                    // Everything else becomes Undefined.
                    return type.StartsWith("S") ? BaseType.Guid : BaseType.Undefined;
            }
        }
    }
}

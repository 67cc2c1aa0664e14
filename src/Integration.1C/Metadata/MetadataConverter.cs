/*
 * Turns a parsed XmlSchema into a Metadata model of Schema and Column objects. Convert runs five
 * passes in a fixed order. The first builds one Schema per entity type whose name prefix maps to a
 * known object class. Associations are then loaded into the instance dictionary, which the
 * reference pass uses to point navigation "_Key" columns at their target schemas. The table-part
 * pass relabels row tables as children of their owners, and the last pass attaches
 * SliceLast/SliceFirst functions. Every later pass only looks up schemas made by the first, and
 * the association dictionary is instance state that each call clears and refills, so one instance
 * should not run two conversions at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Integration.Core;

namespace Integration._1C.Metadata
{
    public class MetadataConverter : IMetadataConverter
    {
        /// <summary>
        /// Receives the first underscore-separated segment of an entity type name; any prefix not
        /// listed yields Undefined, which makes CreateSchema drop that entity type.
        /// </summary>
        private ObjectClass GetObjectClass(string xmlType)
        {
            switch (xmlType)
            {
                case "InformationRegister":
                    return ObjectClass.InformationRegister;

                case "AccumulationRegister":
                    return ObjectClass.AccumulationRegister;

                case "AccountingRegister":
                    return ObjectClass.AccountingRegister;

                case "Document":
                    return ObjectClass.Document;

                case "Catalog":
                    return ObjectClass.Catalog;

                case "ExchangePlan":
                    return ObjectClass.ExchangePlan;

                case "ChartOfAccounts":
                    return ObjectClass.ChartOfAccounts;

                default:
                    return ObjectClass.Undefined;
            }
        }


        /// <summary>
        /// The three integer widths all collapse to Integer; collection, complex or any unlisted
        /// type gives Undefined, and AddBaseObjects then skips that property entirely.
        /// </summary>
        private BaseType GetSimpleType(string xmlType)
        {
            switch (xmlType)
            {
                case "Edm.Guid":
                    return BaseType.Guid;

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

                default:
                    return BaseType.Undefined;
            }
        }

        /// <summary>
        /// Standard attribute names mapped to Russian display names; lookups use the default
        /// ordinal, case-sensitive comparer, so only exact names such as "Owner_Type" match.
        /// </summary>
        private static readonly IDictionary<string, string> LocalizedNames = new Dictionary<string, string>
        {
            {"Description", "Наименование"},
            {"Code", "Код"},
            {"Parent", "Родитель"},
            {"Ref", "Ссылка"},
            {"PredefinedDataName", "ИмяПредопределённыхДанных"},
            {"IsFolder", "ЭтоГруппа"},
            {"DeletionMark", "ПометкаУдаления"},
            {"Predefined", "Предопределённый"},
            {"Number", "Номер"},
            {"Date", "Дата"},
            {"Posted", "Проведён"},
            {"Owner", "Владелец"},
            {"Owner_Type", "ТипВладельца"}
        };

        /// <summary>
        /// Only the exact text "true" means nullable; null, "True" or any other value yields false,
        /// so the column becomes required.
        /// </summary>
        private bool IsNullable(string nullable)
        {
            if (nullable == "true")
                return true;

            return false;
        }

        private string LocalizeDisplayName(string currentDisplayName)
        {
            if (LocalizedNames.TryGetValue(currentDisplayName, out var localizedName))
            {
                return localizedName;
            }

            return currentDisplayName;
        }

        /// <summary>
        /// Drops the class prefix in names[0] and joins the rest with "_". For the listed suffixes
        /// the last segment is also dropped and replaced by a label, e.g.
        /// "AccumulationRegister_Sales_Turnover" splits into three parts, Join takes one part from
        /// index 1 giving "Sales", result "Sales.Обороты"; "Catalog_Goods" takes the default branch
        /// and gives "Goods". With only a prefix and a suffix the joined part is empty, giving e.g.
        /// ".Записи".
        /// </summary>
        private string GetDisplayName(string[] names)
        {
            switch (names.Last())
            {
                case "RecordType":
                    return String.Join("_", names, 1, names.Length - 2) + ".Записи";
                case "Balance":
                    return string.Join("_", names, 1, names.Length - 2) + ".Остатки";
                case "Turnover":
                    return string.Join("_", names, 1, names.Length - 2) + ".Обороты";
                case "BalanceAndTurnover":
                    return string.Join("_", names, 1, names.Length - 2) + ".ОстаткиИОбороты";
                case "RowType":
                    return string.Join("_", names, 1, names.Length - 2) + ".RowType";
                default:
                    return String.Join("_", names, 1, names.Length - 1);
            }
        }

        /// <summary>
        /// Returns null for unknown prefixes and for RowType entities of documents and catalogs;
        /// AddTableReferences later finds each table part under the name without the "_RowType"
        /// suffix instead.
        /// </summary>
        private Schema CreateSchema(string fullName)
        {
            var names = fullName.Split('_');

            var type = GetObjectClass(names[0]);

            if (type == ObjectClass.Undefined)
                return null;
            if ((type == ObjectClass.Document || type == ObjectClass.Catalog) && names.Last() == "RowType")
                return null;
            var schema = new Schema
            {
                Name = fullName,
                DisplayName = GetDisplayName(names),
                Type = type
            };
            // Only register classes get a FromFunction, chosen by the name suffix; the stored
            // names are plural ("Turnovers", "BalanceAndTurnovers") although the suffixes are
            // singular, and other suffixes leave it null.
            RegisterFunction function = null;
            if(type == ObjectClass.AccountingRegister || type == ObjectClass.AccumulationRegister || type == ObjectClass.InformationRegister)
                switch (names.Last())
                {
                    case "Balance":
                        function = new RegisterFunction()
                        {
                            Name = "Balance",
                            DisplayName = "Остатки"
                        };
                        break;
                    case "Turnover":
                        function = new RegisterFunction()
                        {
                            Name = "Turnovers",
                            DisplayName = "Обороты"
                        };
                        break;
                    case "BalanceAndTurnover":
                        function = new RegisterFunction()
                        {
                            Name = "BalanceAndTurnovers",
                            DisplayName = "ОстаткиИОбороты"
                        };
                        break;
                }

            schema.FromFunction = function;

            return schema;
        }

        /// <summary>
        /// First pass: every later pass depends on the schemas it stores in metadata.Objects, keyed
        /// by the full entity type name, which also equals Schema.Name.
        /// </summary>
        private void AddBaseObjects(Metadata metadata, Xml.XmlSchema xmlMetadata)
        {
            var entityTypes = xmlMetadata.EntityTypes;
            foreach (var entityType in entityTypes)
            {
                var originTypeName = entityType.Name;
                var schema = this.CreateSchema(originTypeName);
                if (schema == null)
                    continue;

                foreach (var property in entityType.Properties)
                {
                    var type = GetSimpleType(property.Type);

                    if (type != BaseType.Undefined)
                    {
                        var displayName = property.Name;
                        // A "_Key" suffix keeps only the first segment as display name, e.g.
                        // "Owner_Key" becomes "Owner" and then "Владелец"; "Some_Thing_Key"
                        // becomes just "Some".
                        var namesParts = property.Name.Split('_');
                        if (namesParts.Length > 1)
                        {
                            if (namesParts[namesParts.Length - 1] == "Key")
                            {
                                displayName = namesParts[0];
                            }
                            else if (namesParts[namesParts.Length - 1] == "Type")
                            {
                                if(schema.ColumnsMap.TryGetValue(namesParts[0], out var column))
                                {
                                    (column as Column).Type = BaseType.Multitype;
                                }

                            }
                        }

                        // Add throws if one entity type lists the same property name twice.
                        schema.ColumnsMap.Add(property.Name, new Column()
                        {
                            Type = type,
                            Name = property.Name,
                            DisplayName = LocalizeDisplayName(displayName),
                            IsRequired = !IsNullable(property.Nullable)
                        });
                    }
                }

                // Keys that name a property skipped for having an unknown type are silently
                // ignored.
                foreach(var key in entityType.Keys)
                {
                    if(schema.ColumnsMap.TryGetValue(key, out var column))
                    {
                        (column as Column).IsKey = true;
                    }
                }

                // Indexer assignment, so a repeated entity type name replaces the earlier schema.
                metadata.Objects[originTypeName] = schema;
            }
        }

        /// <summary>
        /// Filled by LoadAssociations and read by AddReferences, so associations must be loaded
        /// before references are resolved.
        /// </summary>
        private readonly Dictionary<string, Xml.Association> _associations 
            = new Dictionary<string, Xml.Association>();

        /// <summary>
        /// For each navigation property the source column is assumed to be Name + "_Key". Text
        /// after the first '.' of Relationship names the association, e.g. "Model.Goods_Owner"
        /// becomes "Goods_Owner", and the same trimming of its End type, e.g.
        /// "Model.Catalog_Partners", gives the target schema key.
        /// </summary>
        private void AddReferences(Metadata metadata, Xml.XmlSchema xmlMetadata)
        {
            foreach (var entityType in xmlMetadata.EntityTypes)
            {
                var originTypeName = entityType.Name;

                if (metadata.Objects.TryGetValue(originTypeName, out var schema))
                {
                    foreach (var navProperty in entityType.NavigationProperties)
                    {
                        var srcPropertyName = navProperty.Name;
                        var propertyName = srcPropertyName + "_Key";
                        var relation = navProperty.Relationship;
                        var associationName = relation.Substring(relation.IndexOf('.') + 1);
                        // The indexer throws KeyNotFoundException when the relationship names an
                        // association that was not loaded.
                        var association = _associations[associationName];
                        var entitySetName = association.End.Type.Substring(association.End.Type.IndexOf('.') + 1);

                        if (metadata.Objects.TryGetValue(entitySetName, out var refSchema))
                        {
                            // GetColumn throws when the "_Key" column is absent, which stops the
                            // whole conversion; a missing target schema is only skipped.
                            if (schema.GetColumn(propertyName) is Column column)
                                column.Reference = refSchema;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clearing first keeps associations from a previous Convert call out of this one; Add
        /// throws on duplicate association names.
        /// </summary>
        private void LoadAssociations(Xml.XmlSchema xmlMetadata)
        {
            _associations.Clear();
            foreach (var association in xmlMetadata.Associations)
            {
                _associations.Add(association.Name, association);
            }
        }

        /// <summary>
        /// Links table parts to their owners. For "Collection(Model.Document_Sale_Goods_RowType)"
        /// the substring starts after the first '.' and drops the final ')' to give
        /// "Document_Sale_Goods_RowType", and removing the suffix gives "Document_Sale_Goods".
        /// Without a '.', IndexOf returns -1 and only the last character is dropped.
        /// </summary>
        private void AddTableReferences(Metadata metadata, Xml.XmlSchema xmlMetadata)
        {
            foreach (var entityType in xmlMetadata.EntityTypes)
            {
                var originTypeName = entityType.Name;
                if (metadata.Objects.TryGetValue(originTypeName, out var schema))
                {
                    var properties = entityType.Properties.Where(p => p.Type.Contains("Collection"));
                    foreach (var property in properties)
                    {
                        var startIndex = property.Type.IndexOf('.');
                        var xmltypeName = property.Type.Substring(startIndex + 1, property.Type.Length - startIndex - 2);
                        var nameParts = xmltypeName.Split('_');
                        var isRowType = nameParts.Last() == "RowType";
                        if (isRowType)
                        {
                            var tableTypeName = string.Join("_", nameParts, 0, nameParts.Length - 1);

                            if (metadata.Objects.TryGetValue(tableTypeName, out var tableSchema))
                            {
                                // Only a row table that has a Ref_Key column becomes a TablePart;
                                // its Ref_Key then references the owner.
                                if (tableSchema.TryGetColumn("Ref_Key", out var refColumn))
                                {
                                    tableSchema.Type = ObjectClass.TablePart;
                                    // Removes the owner name and the separating underscore, so
                                    // "Document_Sale_Goods" under owner "Document_Sale" becomes
                                    // "Goods"; Remove throws if the table name is shorter than
                                    // that.
                                    tableSchema.DisplayName = tableTypeName.Remove(0, originTypeName.Length + 1);
                                    (refColumn as Column).Reference = schema;
                                    tableSchema.ParentSchema = schema;
                                    // Indexer assignment adds a Guid pseudo-column named after the
                                    // table part to the owner, replacing any existing column of
                                    // that name.
                                    schema.ColumnsMap[tableSchema.DisplayName] = new Column
                                    {
                                        Name = tableSchema.DisplayName,
                                        DisplayName = tableSchema.DisplayName,
                                        IsRequired = false,
                                        Type = BaseType.Guid
                                    };
                                }
                            }
                        }
                    }
                }
            }
        }

        public IMetadata Convert(Xml.XmlSchema xmlMetadata)
        {
            var metadata = new Metadata
            {
                Objects = new Dictionary<string, Schema>()
            };

            // Order matters: later passes only find schemas created here, and AddReferences reads
            // the dictionary that LoadAssociations fills.
            AddBaseObjects(metadata, xmlMetadata);
            LoadAssociations(xmlMetadata);
            AddReferences(metadata, xmlMetadata);
            AddTableReferences(metadata, xmlMetadata);
            AddFunctions(metadata, xmlMetadata);

            return metadata;
        }

        /// <summary>
        /// Only SliceLast and SliceFirst with a "bindingParameter" are attached. The parameter type
        /// after its first '.' must be an exact schema key, e.g. "Model.InformationRegister_Prices"
        /// becomes "InformationRegister_Prices"; without a '.', the whole string is used.
        /// </summary>
        void AddFunctions(Metadata metadata, Xml.XmlSchema xmlMetadata)
        {
            var functions = xmlMetadata.FunctionImports;

            foreach (var function in functions)
            {
                if (function.Name == "SliceLast" || function.Name == "SliceFirst")
                {
                    var bindingParameter = function.Parameters.FirstOrDefault(p => p.Name == "bindingParameter");

                    if (bindingParameter != null)
                    {
                        var startIndex = bindingParameter.Type.IndexOf('.');
                        var xmltypeName = bindingParameter.Type.Substring(startIndex + 1, bindingParameter.Type.Length - startIndex - 1);
                        if (metadata.Objects.TryGetValue(xmltypeName, out var schema))
                        {
                            var registerFunction = new RegisterFunction()
                            {
                                Name = function.Name,
                                DisplayName = GetFunctionDisplayName(function.Name)
                            };
                            // Schema starts with an empty list, but the property is settable, so a
                            // null list is handled here.
                            if (schema.Functions == null)
                            {
                                schema.Functions = new List<RegisterFunction>
                                {
                                    registerFunction
                                };
                            }
                            else
                            {
                                schema.Functions.Add(registerFunction);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unknown names are returned unchanged; from AddFunctions only the two slice names arrive
        /// here.
        /// </summary>
        string GetFunctionDisplayName(string functionName)
        {
            switch (functionName)
            {
                case "Balance":
                    return "Остатки";
                case "Turnovers":
                    return "Обороты";
                case "BalanceAndTurnovers":
                    return "ОстаткиИОбороты";
                case "SliceLast":
                    return "СрезПоследних";
                case "SliceFirst":
                    return "СрезПервых";
                default:
                    return functionName;
            }
        }
    }
}

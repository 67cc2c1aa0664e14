/*
 * Builds target-schema entities from source entities and sorts them into insert and update lists.
 * For each source entity, Transform copies column mappings first and then applies the if/then
 * rules, so rule values overwrite mapped ones. It then asks the sync history whether the source id
 * already has a target id. Guid references are translated through the same sync history, using the
 * source column's reference schema. A "<Name>_Type" companion column is written whenever a rule
 * sets a Multitype column.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Integration.Core
{
    public class DataTransformer : IDataTransformer
    {
        private readonly ISyncHistory _syncHistory;

        /// <summary>
        /// Maps each comparison kind to a test of the entity value against the condition value;
        /// both are cast to IComparable, and Contain and NotContain cast them to string.
        /// IsMatchRule handles null values before reaching this table, so the IsNull entry only
        /// sees non-null values and returns false.
        /// </summary>
        private readonly IDictionary<ComparisonType, Func<IComparable, IComparable, bool>> _comparators =
            new Dictionary<ComparisonType, Func<IComparable, IComparable, bool>>
            {
                {ComparisonType.Equal, (o, o1) => o.Equals(o1)},
                {ComparisonType.NotEqual, (o, o1) => !o.Equals(o1)},
                {ComparisonType.Greater, (o, o1) => o.CompareTo(o1) > 0},
                {ComparisonType.GreaterOrEqual, (o, o1) => o.CompareTo(o1) >= 0},
                {ComparisonType.Less, (o, o1) => o.CompareTo(o1) < 0},
                {ComparisonType.LessOrEqual, (o, o1) => o.CompareTo(o1) <= 0},
                {ComparisonType.IsNull, (o, o1) => o == null},
                {ComparisonType.IsNotNull, (o, o1) => o != null},
                {ComparisonType.Contain, (o, o1) => ((string)o).Contains((string)o1)},
                {ComparisonType.NotContain, (o, o1) => !((string)o).Contains((string)o1)}
            };


        public DataTransformer(ISyncHistory syncHistory)
        {
            _syncHistory = syncHistory;
        }

        public ITransformResult Transform(IData sourceData, IIntegrationConfig integrationConfig)
        {
            var result = new TransformResult { Schema = integrationConfig.TargetSchema };

            // With no key columns, this is null.
            var firstKeyColumn = integrationConfig.TargetKeyColumns.FirstOrDefault();

            foreach (var entityFromSource in sourceData.Entities)
            {
                var transformedEntity = new Entity(result.Schema);

                ProcessMappings(entityFromSource, transformedEntity, integrationConfig);
                ApplyRules(entityFromSource, transformedEntity, integrationConfig.Rules, integrationConfig.TargetSchema);

                // An entity whose key columns are not all filled is dropped. That check only
                // applies when there are two or more key columns.
                if (!transformedEntity.IsAllColumnsIsFilled(integrationConfig.TargetKeyColumns))
                {
                    continue;
                }

                var sourceId = entityFromSource.GetId(integrationConfig.SourceKeyColumns);
                var targetId = _syncHistory.GetTargetId(sourceId, integrationConfig.SourceSchema,
                    integrationConfig.Source, integrationConfig.Target);
                // With no recorded target id, the entity is inserted, and SourceIds remembers its
                // source id.
                if (string.IsNullOrEmpty(targetId))
                {
                    result.SourceIds.Add(transformedEntity, sourceId);
                    result.ForInsert.Add(transformedEntity);
                }
                else
                {
                    // Only with a single key column is the known target id written into the
                    // entity, as a string, so the update can find its row.
                    if (integrationConfig.TargetKeyColumns.Count == 1)
                    {
                        transformedEntity.Set(firstKeyColumn, targetId);
                    }

                    result.ForUpdate.Add(transformedEntity);
                }
            }

            return result;
        }

        private void ProcessMappings(IEntity sourceEntity, IEntity targetEntity, IIntegrationConfig integrationConfig)
        {
            foreach (var mapping in integrationConfig.Mappings)
            {
                if (mapping.Type == MappingType.ColumnToColumn)
                {
                    // Columns are copied only when the source column is not Multitype, or when its
                    // resolved type matches the target's type.
                    if (CheckCorrectMultitype(mapping))
                    {
                        // Get throws if the source entity never had this column set.
                        var sourceColumnValue = sourceEntity.Get(mapping.SourceColumn);
                        if (mapping.TargetColumn.Type == BaseType.Guid ||
                            (mapping.TargetColumn.Type == BaseType.Multitype
                             && mapping.TargetColumn.ColumnType == BaseType.Guid))
                        {
                            if (sourceColumnValue != null)
                            {
                                var targetId = _syncHistory.GetTargetId(sourceColumnValue.ToString(), mapping.SourceColumn.ReferenceSchema,
                                    integrationConfig.Source,
                                    integrationConfig.Target);
                                // A reference with no known target id leaves the target column
                                // unset rather than null.
                                if (!string.IsNullOrEmpty(targetId))
                                {
                                    targetEntity.Set(mapping.TargetColumn, Guid.Parse(targetId)); 
                                }
                            }
                            else
                            {
                                targetEntity.Set(mapping.TargetColumn, null);
                            }
                        }
                        else
                        {
                            targetEntity.Set(mapping.TargetColumn, sourceColumnValue);
                        }
                    }
                }

                else if (mapping.Type == MappingType.ConstValue)
                {
                    // Other mapping types are ignored.
                    targetEntity.Set(mapping.TargetColumn, mapping.ConstValue);
                }
            }
        }

        private bool CheckCorrectMultitype(IMapping mapping)
        {
            // For example, a Multitype source resolved to Guid maps onto a Guid target, but is
            // skipped for a String target.
            return mapping.SourceColumn.Type != BaseType.Multitype ||
                   mapping.SourceColumn.ColumnType == mapping.TargetColumn.Type;
        }

        /// <summary>
        /// With a null rules list, nothing is done. Each matching rule sets all of its statements,
        /// so a later matching rule overwrites columns set by earlier ones.
        /// </summary>
        private void ApplyRules(IEntity sourceEntity, Entity targetEntity, IList<IRule> rules, ISchema targetSchema)
        {
            if (rules != null)
            {
                foreach (var rule in rules)
                {
                    if (IsMatchRule(sourceEntity, rule))
                    {
                        foreach (var statement in rule.Then)
                        {
                            targetEntity.Set(statement.Column, statement.Value);
                            if (statement.Column.Type == BaseType.Multitype)
                            {
                                // GetColumn is called on the target schema, using the name the
                                // companion column must have.
                                var typeColumn = targetSchema.GetColumn(statement.Column.Name + "_Type");
                                targetEntity.Set(typeColumn, GetColumnTypeValue(statement.Column));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gives the type string DataConverter.GetBaseTypeByString reads back. Integer is always
        /// written as "Edm.Int32", and unlisted types give an empty string.
        /// </summary>
        private string GetColumnTypeValue(IColumn column)
        {
            switch (column.ColumnType)
            {
                case BaseType.Guid:
                    return "StandardODATA." + column.ReferenceSchema.Name;
                case BaseType.String:
                    return "Edm.String";
                case BaseType.Boolean:
                    return "Edm.Boolean";
                case BaseType.Integer:
                    return "Edm.Int32";
                case BaseType.Double:
                    return "Edm.Double";
                case BaseType.DateTime:
                    return "Edm.DateTime";
                case BaseType.Array:
                    return "Edm.Array";
                default:
                    return "";
                    
            }
        }

        private bool IsMatchRule(IEntity entity, IRule rule)
        {
            // Every condition must hold, and a rule with no conditions always matches.
            foreach (var condition in rule.If)
            {
                var value = entity.Get(condition.Column);
                // A null value satisfies only IsNull. Every other comparison, including NotEqual
                // and NotContain, fails on null.
                if (value == null && condition.ComparisonType == ComparisonType.IsNull)
                {
                    continue;
                }

                if (value != null && condition.ComparisonType == ComparisonType.IsNotNull)
                {
                    continue;
                }

                if (value == null)
                {
                    return false;
                }

                // A comparison type missing from the table throws KeyNotFoundException.
                var comparator = _comparators[condition.ComparisonType];
                if (!comparator.Invoke((IComparable)value, (IComparable)condition.Value))
                {
                    return false;
                }
            }

            return true;
        }
    }
}

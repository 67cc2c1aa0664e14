/*
 * Builds string ids from key column values and checks that composite keys are complete. GetId is
 * what the sync history lookups and EntityComparer rely on, so any change to its format changes
 * which entities match.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Integration.Core
{
    public static class EntityIdExtension
    {
        public static string GetId(this IEntity entity, IList<IColumn> keyColumns)
        {
            // A single key gives its value's text, or "null" when the value is null.
            if (keyColumns.Count == 1)
                return GetColumnValue(entity.Get(keyColumns[0]) ?? "null");
            else
            {
                string[] refArray = keyColumns.Select(c =>
                {
                    object val = entity.Get(c);
                    if (val == null)
                        return "null";
                    return GetColumnValue(val);
                }).ToArray();
                // Several keys are joined with "_". For example, values 1.5, null and "a" give
                // "1.500_null_a", with the decimal separator set by the current culture.
                return string.Join("_", refArray);
            }
        }

        private static string GetColumnValue(object value)
        {
            if (value is double doubleValue)
            {
                // Doubles are fixed to three decimals, so 2 and 2.0004 both give "2.000".
                return doubleValue.ToString("F3");
            }

            return value.ToString();
        }

        public static bool IsAllColumnsIsFilled(this Entity targetEntity, IList<IColumn> columns)
        {
            // With zero or one column, this returns true without checking anything.
            if (columns.Count > 1)
            {
                foreach (var key in columns)
                {
                    if (!targetEntity.TryGet(key, out var targetValue))
                    {
                        return false;
                    }

                    if (targetValue == null)
                    {
                        return false;
                    }

                    // A Guid-typed key holding Guid.Empty counts as unfilled.
                    if (key.Type == BaseType.Guid && (Guid)targetValue == Guid.Empty)
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }
}

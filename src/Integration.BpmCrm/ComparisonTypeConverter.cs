/*
 * Translates filter comparison types between the integration core and the platform's ESQ in both
 * directions, as stateless static lookups. Each of the ten named comparisons maps to the member of
 * the same name, so Contain goes to Contain and back unchanged. A value outside those ten falls
 * back to Equal in either direction, so a round trip does not keep it. BpmSystem calls
 * GetEsqFilterComparisonType when it builds ESQ filters.
 */
using Integration.Core;
using BPMSoft.Core.Entities;
using FilterComparisonType = BPMSoft.Core.Entities.FilterComparisonType;

namespace Integration.BpmCrm {
	public class ComparisonTypeConverter {
		public static FilterComparisonType GetEsqFilterComparisonType(ComparisonType comparisonType) {
			switch (comparisonType) {
				case ComparisonType.Equal:
					return FilterComparisonType.Equal;
				case ComparisonType.NotEqual:
					return FilterComparisonType.NotEqual;
				case ComparisonType.Greater:
					return FilterComparisonType.Greater;
				case ComparisonType.GreaterOrEqual:
					return FilterComparisonType.GreaterOrEqual;
				case ComparisonType.Less:
					return FilterComparisonType.Less;
				case ComparisonType.LessOrEqual:
					return FilterComparisonType.LessOrEqual;
				case ComparisonType.IsNull:
					return FilterComparisonType.IsNull;
				case ComparisonType.IsNotNull:
					return FilterComparisonType.IsNotNull;
				case ComparisonType.Contain:
					return FilterComparisonType.Contain;
				case ComparisonType.NotContain:
					return FilterComparisonType.NotContain;
				// An unmatched core value becomes Equal rather than throwing.
				default:
					return FilterComparisonType.Equal;
			}
		}

		public static ComparisonType GetFilterComparisonTypeFromEsq(FilterComparisonType comparisonType) {
			switch (comparisonType) {
				case FilterComparisonType.Equal:
					return ComparisonType.Equal;
				case FilterComparisonType.NotEqual:
					return ComparisonType.NotEqual;
				case FilterComparisonType.Greater:
					return ComparisonType.Greater;
				case FilterComparisonType.GreaterOrEqual:
					return ComparisonType.GreaterOrEqual;
				case FilterComparisonType.Less:
					return ComparisonType.Less;
				case FilterComparisonType.LessOrEqual:
					return ComparisonType.LessOrEqual;
				case FilterComparisonType.IsNull:
					return ComparisonType.IsNull;
				case FilterComparisonType.IsNotNull:
					return ComparisonType.IsNotNull;
				case FilterComparisonType.Contain:
					return ComparisonType.Contain;
				case FilterComparisonType.NotContain:
					return ComparisonType.NotContain;
				// Likewise, an unmatched ESQ value becomes Equal.
				default:
					return ComparisonType.Equal;
			}
		}
	}
}

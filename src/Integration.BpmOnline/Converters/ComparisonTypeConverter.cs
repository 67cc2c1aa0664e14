using Integration.Core;
using Terrasoft.Core.Entities;

namespace Integration.BpmOnline
{
	/// <summary>
	/// Класс-конвертер из типов сравнений плюшки в типы сравнений БПМ.
	/// </summary>
	public class ComparisonTypeConverter
	{
		/// <summary>
		/// Конвертирует тип сравнения плюшки в соответствующий тип сравнения БПМ.
		/// </summary>
		/// <param name="comparisonType">Тип сравнения плюшки.</param>
		/// <returns>Тип сравнения БПМ.</returns>
		public static FilterComparisonType GetEsqFilterComparisonType(ComparisonType comparisonType)
		{
			// The ten listed values map one-to-one and mirror the reverse switch below, so a round
			// trip returns the same value. A new case added here needs its pair there.
			switch (comparisonType)
			{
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
				case ComparisonType.Equal:
					return FilterComparisonType.Equal;
				case ComparisonType.IsNull:
					return FilterComparisonType.IsNull;
				// The names differ between the two enums: Include pairs with Contain, and
				// Not_Include with NotContain.
				case ComparisonType.Include:
					return FilterComparisonType.Contain;
				case ComparisonType.IsNotNull:
					return FilterComparisonType.IsNotNull;
				case ComparisonType.Not_Include:
					return FilterComparisonType.NotContain;
				// Any value not listed becomes Equal instead of throwing, so an unmapped
				// comparison still builds a filter, but as an equality test.
				default:
					return FilterComparisonType.Equal;
			}
		}

		/// <summary>
		/// Конвертирует тип сравнения БПМ в соответствующий тип сравнения плюшки.
		/// </summary>
		/// <param name="comparisonType">Тип сравнения БПМ.</param>
		/// <returns>Тип сравнения плюшки.</returns>
		public static ComparisonType GetFilterComparisonTypeFromEsq(FilterComparisonType comparisonType)
		{
			switch (comparisonType)
			{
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
				case FilterComparisonType.Equal:
					return ComparisonType.Equal;
				case FilterComparisonType.IsNull:
					return ComparisonType.IsNull;
				case FilterComparisonType.Contain:
					return ComparisonType.Include;
				case FilterComparisonType.IsNotNull:
					return ComparisonType.IsNotNull;
				case FilterComparisonType.NotContain:
					return ComparisonType.Not_Include;
				// Unlisted ESQ comparison types are reported as Equal, so they cannot be told
				// apart from a real Equal.
				default:
					return ComparisonType.Equal;
			}
		}
	}
}

/*
 * Holds one field mapping between Column1C and ColumnBpm, with the column type, an optional
 * constant value and its type, and whether the mapping takes part in deduplication.
 */
namespace Integration.BpmOnline.Settings {
	using Integration.Core;

	public class Mapping {
		#region Properties: Public

		public bool IsActive { get; set; }

		public System.Guid Id { get; set; }
		public string Name { get; set; }
		public string Column1C { get; set; }

		public string ColumnBpm { get; set; }
		public System.Guid Type { get; set; }

		public BaseType ConstValueType { get; set; }

		public object ConstValue { get; set; }
		public bool UseInDeduplication { get; set; }
		public BaseType ColumnType { get; set; }


		/// <summary>
		///		Имя схемы ссылаемой сущности
		/// </summary>
		public string ColumnReference { get; set; }

		#endregion
	}
}

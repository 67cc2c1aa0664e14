/*
 * Describes one field mapping between a 1C column and a BPM column. Type is a Guid selecting the
 * mapping kind, and ConstValue with ConstValueType holds a fixed value to use in place of a source
 * column.
 */
using System;
using Integration.Core;

namespace Integration.BpmCrm.Settings
{
	public class Mapping
	{
		#region Properties: Public

		public bool IsActive { get; set; }

		public Guid Id { get; set; }

		public string Name { get; set; }

		public string Column1C { get; set; }

		public string ColumnBpm { get; set; }

		public Guid Type { get; set; }

		public BaseType ConstValueType { get; set; }

		public object ConstValue { get; set; }

		/// <summary>
		/// Marks the field as part of the key used to match existing records.
		/// </summary>
		public bool UseInDeduplication { get; set; }

		public BaseType ColumnType { get; set; }

		public string ColumnReference { get; set; }

		#endregion
	}
}

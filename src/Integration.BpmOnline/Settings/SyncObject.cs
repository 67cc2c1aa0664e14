/*
 * Describes one object to synchronize: its schemas on both sides, field mappings, rules, identity
 * columns, nested table parts and registers, and the flags that control the run.
 * SyncSettingSerializer fills it through Json.NET, which populates the get-only lists in place.
 */
namespace Integration.BpmOnline.Settings {
	using System;
	using System.Collections.Generic;
	using Newtonsoft.Json;
	using Integration.BpmOnline.Settings.Filters;

	public class SyncObject {

		#region Properties: Public

		public Guid Id { get; set; }
		public string Name { get; set; }
		public bool IsActive { get; set; }
		public string BpmSchema { get; set; }
		public string OneCSchema { get; set; }
		public Guid Direction { get; set; }
		public FilterItem Filters {
			// Parsed from SerializedFilters on every read, so each call returns a new FilterItem
			// and edits to it are not kept. Null or empty text gives null.
			get {
				if (string.IsNullOrEmpty(SerializedFilters)) {
					return null;
				}

				return JsonConvert.DeserializeObject<FilterItem>(SerializedFilters);
			}
		}

		public string SerializedFilters { get; set; }
		public string ParentLinkColumnName { get; set; }
		public int ObjectClass { get; set; }
		public List<Mapping> Mappings { get; } = new List<Mapping>(8);
		public List<Rule> Rules { get; } = new List<Rule>(4);
		public List<string> OneCIdentityColumns { get; } = new List<string>(3);
		public List<SyncObject> TableParts { get; } = new List<SyncObject>(2);

		public List<SyncObject> Registers { get; } = new List<SyncObject>(2);

		public string Function { get; set; }

		public bool IsCallFunction { get; set; }
		public bool UseSignal { get; set; }
		public bool IsOnlySourceRecords { get; set; }
		public bool UseBySection { get; set; }
		/// <summary>
		///		Приоритет - чисто лишь для того чтобы создать граф и разрешить циклические зависимости
		/// </summary>
		public int Priority { get; set; }

		public bool PostDocument { get; set; }

		#endregion
	}
}

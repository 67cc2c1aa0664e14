/*
 * One named rule with an active flag, a list of Condition items, a list of Statement items and a
 * Serialized text form.
 */
namespace Integration.BpmOnline.Settings {
	using System.Collections.Generic;

	public class Rule {

		#region Properties: Public

		public bool IsActive { get; set; }
		public string Name { get; set; }
		public string Serialized { get; set; }
		public List<Condition> Conditions { get; set; }
		public List<Statement> Statements { get; set; }

		#endregion
	}
}

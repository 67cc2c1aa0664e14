/*
 * Reads the web service URL, login and password of one Valmevio1cConnection row into a
 * OneCConnection, and returns null when no row has the given Id.
 */
namespace Integration.BpmOnline.Settings {
	using System;
	using Terrasoft.Core.DB;
	using System.Data;
	using Terrasoft.Core;

	public class OneCConnectionStorage {
		#region Fields: Private
		private readonly UserConnection _userConnection;
		#endregion

		#region Constructor: Public

		public OneCConnectionStorage(UserConnection userConnection) {
			_userConnection = userConnection;
		}

		#endregion

		#region Methods : Public

		public OneCConnection Load(Guid connectionId) {
			
			var connectionSettingsSelect = (Select)new Select(_userConnection)
				.Column("WebServiceUrl")
				.Column("Login")
				.Column("Password")
				.From("Valmevio1cConnection")
				.Where("Id").IsEqual(Column.Parameter(connectionId));
			using (DBExecutor executor = _userConnection.EnsureDBConnection()) {
				using (IDataReader dr = connectionSettingsSelect.ExecuteReader(executor)) {
					if (dr.Read()) {
						var serviceUri = dr.GetString(0);
						var login = dr.GetString(1);
						var password = dr.GetString(2);
						// A slash is always appended, so a stored value X becomes X/, and a value
						// already ending in a slash gets a second one.
						return new OneCConnection { Uri = serviceUri + "/", Login = login, Password = password };
					}
				}
			}
			return null;
		}

		#endregion
	}
}

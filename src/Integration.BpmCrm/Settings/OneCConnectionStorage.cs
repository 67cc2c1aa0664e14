/*
 * Reads a 1C connection's web service URL, login and password from the Smr1cConnection row with
 * the given Id. Load returns null when no row matches.
 */
using System;
using System.Data;
using BPMSoft.Core;
using BPMSoft.Core.DB;

namespace Integration.BpmCrm.Settings
{
	public class OneCConnectionStorage
	{
		#region Fields: Private

		private readonly UserConnection _userConnection;

		#endregion

		#region Constructors: Public

		public OneCConnectionStorage(UserConnection userConnection)
		{
			_userConnection = userConnection;
		}

		#endregion

		#region Methods: Public

		public OneCConnection Load(Guid connectionId)
		{
			var select = (Select)new Select(_userConnection)
				.Column("WebServiceUrl")
				.Column("Login")
				.Column("Password")
				.From("Smr1cConnection")
				.Where("Id").IsEqual(Column.Parameter(connectionId));

			using (var dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (var reader = select.ExecuteReader(dbExecutor))
				{
					if (reader.Read())
					{
						// The columns are read by position, in the order of the Column calls
						// above.
						var uri = reader.GetString(0);
						var login = reader.GetString(1);
						var password = reader.GetString(2);

						return new OneCConnection { Uri = $"{uri}/", Login = login, Password = password };
					}
				}
			}

			return null;
		}

		#endregion
	}
}

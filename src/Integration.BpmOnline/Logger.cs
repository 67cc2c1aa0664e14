/*
 * Writes numbered rows into the Valmevio1cLog table through the platform's Insert query. Each row
 * is tagged with a message or error type and, when a setting id was given, with that id. Clean
 * deletes the rows for that setting, or every row when no id was given.
 */
using Integration.Core;
using System;
using Terrasoft.Core;
using Terrasoft.Core.DB;

namespace Integration.BpmOnline
{
	public class Logger : ILogger
	{
		private readonly UserConnection _userConnection;
		private readonly Guid _settingId;

		/// <summary>
		/// Sequence written into Number. It starts at 0 for each Logger and rises by one only after
		/// an insert has executed, so a failing insert leaves the number for the next row.
		/// </summary>
		private int _currentNumber;

		public Logger(UserConnection userConnection, Guid settingId = default(Guid))
		{
			_userConnection = userConnection;
			_settingId = settingId;
			_currentNumber = 0;
		}

		public void LogInformation(string s)
		{
			Log(s, Constants.Logger.MessageType);
		}

		public void LogError(string s)
		{
			Log(s, Constants.Logger.ErrorType);
		}

		public void Clean()
		{
			var delete = new Delete(_userConnection)
				.From("Valmevio1cLog");
			if (_settingId != Guid.Empty)
			{
				delete = delete.Where("SettingId").IsEqual(Column.Parameter(_settingId)) as Delete;
			}
			delete.Execute();
		}

		private void Log(string message, Guid type)
		{
			var insert = new Insert(_userConnection)
				.Into("Valmevio1cLog")
				.Set("Number", Column.Parameter(_currentNumber))
				.Set("Message", Column.Parameter(message))
				.Set("TypeId", Column.Parameter(type));
			if (_settingId != Guid.Empty)
			{
				insert.Set("SettingId", Column.Parameter(_settingId));
			}
			insert.Execute();
			_currentNumber++;
		}
	}
}

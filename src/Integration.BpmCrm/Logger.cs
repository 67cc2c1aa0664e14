/*
 * Writes log lines as rows of the Smr1cLog table, each tagged with a message or error type and a
 * running number. When a setting id is given, rows are tagged with it, and Clean deletes only that
 * setting's rows; without one, Clean empties the whole table.
 */
using System;
using BPMSoft.Core;
using BPMSoft.Core.DB;
using Integration.Core;

namespace Integration.BpmCrm 
{
    public class Logger : ILogger
    {
        /// <summary>
        /// Counts the rows written by this instance, starting at 0, so numbers are ordered only
        /// within one Logger and restart with each new instance.
        /// </summary>
        private int _currentNumber;
        private readonly UserConnection _userConnection;
        private readonly Guid _settingId;

        public Logger(UserConnection userConnection, Guid settingId = default)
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
            var deleteQuery = new Delete(_userConnection)
                .From("Smr1cLog");
            if (_settingId != Guid.Empty)
            {
                deleteQuery.Where("SettingId").IsEqual(Column.Parameter(_settingId));
            }
            deleteQuery.Execute();
        }

        private void Log(string message, Guid type)
        {
            var insert = new Insert(_userConnection)
                .Into("Smr1cLog")
                .Set("Number", Column.Parameter(_currentNumber))
                .Set("Message", Column.Parameter(message))
                .Set("TypeId", Column.Parameter(type));
            if (_settingId != Guid.Empty)
            {
                insert.Set("SettingId", Column.Parameter(_settingId));
            }
            insert.Execute();
            // The counter moves only after Execute returns, so a failed insert leaves its number
            // to the next message.
            _currentNumber++;
        }
    }
}

/*
 * Holds the fixed names, codes and Guid identifiers that the integration code uses for tables,
 * columns, log entry types, schedules, sync state, mapping kinds and sync direction. The values
 * are grouped into nested static classes so each group reads as one qualified name, such as
 * Logger.ErrorType. Nothing here is computed: string members are compile-time constants, and Guid
 * members are static readonly fields built once when their class is first used.
 */
using System;

namespace Integration.BpmCrm
{
	public static class Constants
	{
		#region Constants: Public

		//1C connector use operation code
		public const string OperationCodeCanUse1Cconnector = "PT1Cconnector.Use";
		public const string LogMessageLicensesNotFoundForCurrentUser = "Not found a license for the current user";
		/// <summary>
		/// Table and column names of the sync history table, which records the local and remote
		/// identifiers of each synchronized record with their schemas and remote storage.
		/// </summary>
		public static class SyncHistory
		{
			public const string IntegrationHistoryTableName = "SmrSyncHistory";

			public const string LocalIdColumnName = "LocalId";

			public const string RemoteIdColumnName = "RemoteId";

			public const string LocalSchemaName = "LocalSchema";

			public const string RemoteSchemaName = "RemoteSchema";

			public const string RemoteStorageIdColumnName = "RemoteStorageId";
		}


		public const string ModifedOnColumnName = "ModifiedOn";

		/// <summary>
		/// Table and column names of the integration log, plus the three Guids used as its entry
		/// type values.
		/// </summary>
		public static class Logger
		{
			public const string TableName = "Smr1cLog";

			public const string NumberColumnName = "Number";

			public const string TypeColumnName = "TypeId";

			public const string MessageColumnName = "Message";

			public const string IntegrationSettingColumnName = "SettingId";

			public static readonly Guid ErrorType = new Guid("DD616A73-A0AA-49E5-B4FA-A976FE836AC2");

			public static readonly Guid MessageType = new Guid("CAFFA82B-383D-4BF9-A8E5-7C708B37FFCF");

			public static readonly Guid WarningType = new Guid("1658ABF8-5026-4903-9FD3-B76BA834EC8E");
		}

		public static class ScheduleType
		{
			public static readonly Guid Daily = new Guid("B52F0024-1E57-487B-82A9-69C9E46FD44E");

			public static readonly Guid Periodicaly = new Guid("21616BE2-7CC4-4275-BC03-DD990BB5546C");
		}

		public static class SyncStatus
		{
			public static readonly Guid Running = new Guid("7AF46453-4A02-4425-B55C-2793307888CD");

			public static readonly Guid NotRunning = new Guid("41C33889-A8B2-4F22-8C1D-B8E9BBDCEA19");
		}

		/// <summary>
		/// Two kinds of field mapping, a source column or a constant value; compare with
		/// Mapping.Type.
		/// </summary>
		public static class FieldMappingType
		{
			public static readonly Guid Column = new Guid("22EA7267-E58B-481F-8011-00F0A73AE507");

			public static readonly Guid Const = new Guid("0C8D8290-4750-49E3-A693-ED022C1BAA89");
		}

		/// <summary>
		/// The two sync directions, from 1C into BPM and from BPM into 1C.
		/// </summary>
		public static class Direction
		{
			public static readonly Guid OneCToBpm = new Guid("122F5D62-7091-4A1A-BBEA-C0988DCDF4ED");

			public static readonly Guid BpmToOneC = new Guid("BFDA1383-70EF-4319-B9F8-F5409F10D9F7");
		}

		#endregion
	}
}

-- The 1C connector's own tables (PostgreSQL), with the columns its storage classes read and write,
-- and the procedure that BpmSystem.Prepare calls.
CREATE TABLE "Smr1cConnection" (
	"Id" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
	"WebServiceUrl" text NOT NULL DEFAULT '',
	"Login" text NOT NULL DEFAULT '',
	"Password" text NOT NULL DEFAULT '',
	"Metadata" bytea,
	"IsMetadataLoaded" boolean NOT NULL DEFAULT false
);

CREATE TABLE "Smr1cSyncSetting" (
	"Id" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
	"Name" text NOT NULL DEFAULT '',
	"ConnectionId" uuid REFERENCES "Smr1cConnection"("Id"),
	"SyncStatusId" uuid,
	"Progress" integer NOT NULL DEFAULT 0,
	"IntegratedObjectsCount" integer NOT NULL DEFAULT 0,
	"IntegratedEntitiesCount" integer NOT NULL DEFAULT 0,
	"ScheduleIsActive" boolean NOT NULL DEFAULT false,
	"ScheduleTypeId" uuid,
	"HoursInterval" integer NOT NULL DEFAULT 0,
	"MinuteInterval" integer NOT NULL DEFAULT 0,
	"StartDailyTime" time,
	"ScheduleUserId" uuid,
	"IntervalStartTime" time,
	"IntervalEndTime" time
);

CREATE TABLE "SmrSyncObject" (
	"Id" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
	"Name" text NOT NULL DEFAULT '',
	"SettingId" uuid REFERENCES "Smr1cSyncSetting"("Id") ON DELETE CASCADE,
	"SyncObjectId" uuid REFERENCES "SmrSyncObject"("Id") ON DELETE CASCADE,
	"BpmSchema" text NOT NULL DEFAULT '',
	"OneCSchema" text NOT NULL DEFAULT '',
	"DirectionId" uuid,
	"IsActive" boolean NOT NULL DEFAULT false,
	"FiltersData" text NOT NULL DEFAULT '',
	"UseSignal" boolean NOT NULL DEFAULT false,
	"Priority" integer NOT NULL DEFAULT 0,
	"UseBySection" boolean NOT NULL DEFAULT false,
	"IsOnlySourceRecords" boolean NOT NULL DEFAULT false,
	"PostDocument" boolean NOT NULL DEFAULT false,
	"MarkForDeletion" boolean NOT NULL DEFAULT false,
	"ParentLinkColumnName" text NOT NULL DEFAULT '',
	"ObjectClass" integer NOT NULL DEFAULT 0,
	"FunctionName" text NOT NULL DEFAULT '',
	"IsCallFunction" boolean NOT NULL DEFAULT false
);

CREATE TABLE "SmrFieldMapping" (
	"Id" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
	"Name" text NOT NULL DEFAULT '',
	"SyncObjectId" uuid REFERENCES "SmrSyncObject"("Id") ON DELETE CASCADE,
	"Column1C" text NOT NULL DEFAULT '',
	"ColumnBpm" text NOT NULL DEFAULT '',
	"TypeId" uuid,
	"IsActive" boolean NOT NULL DEFAULT false,
	"UseInDeduplication" boolean NOT NULL DEFAULT false,
	"ColumnType" integer NOT NULL DEFAULT 0,
	"ColumnReference" text NOT NULL DEFAULT ''
);

CREATE TABLE "SmrFieldMappingValue" (
	"Id" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
	"FieldMappingId" uuid REFERENCES "SmrFieldMapping"("Id") ON DELETE CASCADE,
	"ConstValueType" integer NOT NULL DEFAULT 0,
	"TextValue" text NOT NULL DEFAULT '',
	"IntegerValue" integer NOT NULL DEFAULT 0,
	"FloatValue" numeric NOT NULL DEFAULT 0,
	"LookupValue" uuid,
	"BooleanValue" boolean NOT NULL DEFAULT false,
	"DateTimeValue" timestamp
);

CREATE TABLE "SmrMappingRule" (
	"Id" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
	"Name" text NOT NULL DEFAULT '',
	"SyncObjectId" uuid REFERENCES "SmrSyncObject"("Id") ON DELETE CASCADE,
	"Data" text NOT NULL DEFAULT '',
	"IsActive" boolean NOT NULL DEFAULT false
);

CREATE TABLE "SmrTablePartIdentityColumn" (
	"Id" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
	"Name" text NOT NULL DEFAULT '',
	"SyncObjectId" uuid REFERENCES "SmrSyncObject"("Id") ON DELETE CASCADE,
	"ColumnName" text NOT NULL DEFAULT ''
);

CREATE TABLE "SmrPostProcess" (
	"Id" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
	"Name" text NOT NULL DEFAULT '',
	"SettingId" uuid REFERENCES "Smr1cSyncSetting"("Id") ON DELETE CASCADE,
	"ProcessSchemaName" text NOT NULL DEFAULT '',
	"IsActive" boolean NOT NULL DEFAULT false
);

CREATE TABLE "SmrSyncHistory" (
	"Id" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
	"LocalId" text NOT NULL DEFAULT '',
	"RemoteId" text NOT NULL DEFAULT '',
	"LocalSchema" text NOT NULL DEFAULT '',
	"RemoteSchema" text NOT NULL DEFAULT '',
	"RemoteStorageId" text NOT NULL DEFAULT ''
);

CREATE TABLE "SmrMarkForDeletionEntity" (
	"Id" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
	"LocalId" text NOT NULL DEFAULT '',
	"RemoteId" text NOT NULL DEFAULT '',
	"LocalSchema" text NOT NULL DEFAULT '',
	"RemoteSchema" text NOT NULL DEFAULT '',
	"RemoteStorageId" text NOT NULL DEFAULT ''
);

CREATE TABLE "Smr1cLog" (
	"Id" uuid PRIMARY KEY DEFAULT gen_random_uuid(),
	"CreatedOn" timestamp NOT NULL DEFAULT now(),
	"SettingId" uuid,
	"Number" integer NOT NULL DEFAULT 0,
	"TypeId" uuid,
	"Message" text NOT NULL DEFAULT ''
);

-- Deletes the sync history of a deleted record, so that MarkForDeletionService finds none left.
CREATE FUNCTION "tsp_DeleteConnectorHistory"() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
	DELETE FROM "SmrSyncHistory" WHERE "LocalId" = OLD."Id"::text AND "LocalSchema" = TG_TABLE_NAME;
	RETURN OLD;
END $$;

CREATE PROCEDURE "tsp_CreateDeleteConnectorHistoryTrigger"("SchemaTableName" text) LANGUAGE plpgsql AS $$
BEGIN
	EXECUTE format('DROP TRIGGER IF EXISTS %I ON %I', 'TR' || "SchemaTableName" || 'DeleteHistory', "SchemaTableName");
	EXECUTE format('CREATE TRIGGER %I AFTER DELETE ON %I FOR EACH ROW EXECUTE FUNCTION "tsp_DeleteConnectorHistory"()',
		'TR' || "SchemaTableName" || 'DeleteHistory', "SchemaTableName");
END $$;

/*
 * Replays an entity's non-public save events for records that were written directly with insert or
 * update queries. The constructor looks up Entity's non-public instance methods by name once, and
 * InvokeMethod calls them through reflection, skipping any that were not found. CallHandlers picks
 * the insert or update sequence from the entity's ChangeType. Each sequence runs the before
 * events, saves whatever the handlers changed, then runs the after events. BpmSystem also calls
 * SetRights, UpdateRights and UpdateEntity directly.
 */
using BPMSoft.Core;
using BPMSoft.Core.DB;
using System;
using BPMSoft.Core.Entities;
using System.Reflection;
using Integration.Core;
using Entity = BPMSoft.Core.Entities.Entity;

namespace Integration.BpmCrm
{
    public class CallEntityHandlersService
    {
        private readonly ILogger _logger;
        private readonly Type _entityType;
        private readonly MethodInfo _initEventDispatcher;
        private readonly MethodInfo _onSaving;
        private readonly MethodInfo _onInserting;
        private readonly MethodInfo _onInserted;
        private readonly MethodInfo _onSaved;
        private readonly MethodInfo _onUpdating;
        private readonly MethodInfo _onUpdated;
        private readonly MethodInfo _insertDefRights;
        private readonly MethodInfo _getCopiedModifiedColumnValues;
        private readonly MethodInfo _synchronizeOwnerRecordRightsQuery;

        /// <summary>
        /// The lookups happen once per service. Type.GetMethod returns null for a missing name and
        /// throws AmbiguousMatchException when the name has several matching overloads.
        /// </summary>
        public CallEntityHandlersService(ILogger logger) {
            _logger = logger;
            _entityType = typeof(Entity);
            _initEventDispatcher = GetMethod("InitEventDispatcher");
            _onSaving = GetMethod("OnSaving");
            _onInserting = GetMethod("OnInserting");
            _onInserted = GetMethod("OnInserted");
            _onSaved = GetMethod("OnSaved");
            _onUpdating = GetMethod("OnUpdating");
            _onUpdated = GetMethod("OnUpdated");
            _insertDefRights = GetMethod("InsertDefRights");
            _getCopiedModifiedColumnValues = GetMethod("GetCopiedModifiedColumnValues");
            _synchronizeOwnerRecordRightsQuery = GetMethod("SynchronizeOwnerRecordRightsQuery");
        }

        public void CallHandlers(Entity entity) {
            // A null entity, or any ChangeType other than Inserted or Updated, is ignored.
            if (entity != null) {
                switch (entity.ChangeType) {
                    case EntityChangeType.Inserted: {
                        CallInsertHandlers(entity);
                        break;
                    }

                    case EntityChangeType.Updated: {
                        CallUpdateHandlers(entity);
                        break;
                    }
                }
            }
        }

        private void CallInsertHandlers(Entity entity) {
            try {
                // The state is reset first, so UpdateEntity writes only what the OnSaving and
                // OnInserting handlers change.
                entity.StoringState = StoringObjectState.NotChanged;
                InvokeMethod(_initEventDispatcher, new object[] {}, entity);
                InvokeMethod(_onSaving, new object[] {new EntityBeforeEventArgs()}, entity);
                InvokeMethod(_onInserting, new object[] {new EntityBeforeEventArgs()}, entity);
                UpdateEntity(entity);
                InvokeMethod(_onInserted, new object[] {new EntityAfterEventArgs()}, entity);
                InvokeMethod(_onSaved, new object[] {GetAfterEventArgsForOnSaved(entity)}, entity);
            } catch (Exception ex) {
                _logger.LogInformation($"Warning: insert handler error, entityId = {entity.PrimaryColumnValue}:" + ex);
            }
        }

        private void CallUpdateHandlers(BPMSoft.Core.Entities.Entity entity) {
            try {
                // The order matches inserts, using the updating events instead; after the reset, a
                // save happens only if a handler changes a column.
                entity.StoringState = StoringObjectState.NotChanged;
                InvokeMethod(_initEventDispatcher, new object[] {}, entity);
                InvokeMethod(_onSaving, new object[] {new EntityBeforeEventArgs()}, entity);
                InvokeMethod(_onUpdating, new object[] {new EntityBeforeEventArgs()}, entity);
                UpdateEntity(entity);
                InvokeMethod(_onUpdated, new object[] {new EntityAfterEventArgs()}, entity);
                InvokeMethod(_onSaved, new object[] {GetAfterEventArgsForOnSaved(entity)}, entity);
            } catch (Exception ex) {
                _logger.LogInformation($"Warning: update handler error, entityId = {entity.PrimaryColumnValue}:" + ex);
            }
        }

        private MethodInfo GetMethod(string methodName) {
            return _entityType.GetMethod(methodName, BindingFlags.Instance | BindingFlags.NonPublic);
        }

        private object InvokeMethod(MethodInfo method, object[] args, Entity entity) {
            // A method not found at lookup time leaves a null MethodInfo, so the call is skipped
            // and null is returned.
            return method?.Invoke(entity, args);
        }

        public void SetRights(Entity entity) {
            // Default rights are inserted only when the entity uses them and its schema kind is
            // neither Operation nor Command; the primary key goes to both calls.
            if (entity.UseDefRights && entity.Schema.Kind != EntitySchemaKind.Operation &&
                entity.Schema.Kind != EntitySchemaKind.Command) {
                InvokeMethod(_insertDefRights, new object[] {entity.PrimaryColumnValue}, entity);
                entity.UpdateRecordRightsPosition(entity.PrimaryColumnValue);
            }
        }

        public void UpdateRights(Entity entity) {
            if (entity.UseDefRights) {
                // The single false argument is passed unchanged to the non-public rights method.
                InvokeMethod(_synchronizeOwnerRecordRightsQuery, new object[] {false}, entity);
            }
        }

        public void UpdateEntity(Entity entity) {
            // It writes only when the state is Changed, so a call with nothing changed runs no
            // query.
            if (entity.StoringState == StoringObjectState.Changed) {
                entity.CreateUpdate(false).Execute();
            }
        }

        private EntityAfterEventArgs GetAfterEventArgsForOnSaved(Entity entity) {
            // Modified values are copied before ResetOldColumnValues runs. If the method was not
            // found, ModifiedColumnValues is null.
            var columnValues =
                (EntityColumnValueCollection) InvokeMethod(_getCopiedModifiedColumnValues, new object[] {}, entity);
            entity.ResetOldColumnValues();
            entity.StoringState = StoringObjectState.NotChanged;
            return new EntityAfterEventArgs() {PrimaryColumnValue = entity.PrimaryColumnValue, ModifiedColumnValues = columnValues};
        }
    }
}

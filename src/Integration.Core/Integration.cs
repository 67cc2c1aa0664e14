/*
 * Runs one synchronization from a source to a target. It prepares both schemas, queries the source
 * and transforms the rows into insert and update sets. It then writes them to the target and
 * records each source/target id pair in sync history. Target rows are loaded only when
 * deduplication, change detection or deletion needs them, and updates whose values already match
 * the target are skipped. Table parts are synced one config at a time when the source is not
 * local. When the source is local, they are grouped by target schema and sent as parent entities
 * that carry their detail rows as a list. Errors on single entities are logged and skipped; other
 * errors are logged and rethrown from Run.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Integration.Core
{
    /// <summary>
    /// Holds no per-run state besides its collaborators, so one instance can run several configs in
    /// turn; the runner creates a fresh one per config.
    /// </summary>
    public class Integration
    {
        private readonly ISyncHistory _syncHistory;
        private readonly ILogger _logger;
        private readonly IDataTransformer _dataTransformer;
        private readonly IQueryBuilder _queryBuilder;
        /// <summary>
        /// Applies only to configs whose source schema has a parent. Such configs load target data
        /// for change detection only above this many updates; for example, 500 updates go out
        /// unmerged.
        /// </summary>
        private const int TablePartMergeThreshold = 20000;

        public Integration(ISyncHistory syncHistory, ILogger logger)
        {
            _syncHistory = syncHistory;
            _logger = logger;
            // The transformer receives the same sync history that this class writes to, so it can
            // see id pairs recorded by earlier saves.
            _dataTransformer = new DataTransformer(_syncHistory);
            _queryBuilder = new QueryBuilder();
        }
        
        /// <summary>
        /// Returns the number of entities written, including deduplicated updates and table-part
        /// saves. A null extract skips transform and save and returns 0, but completion is still
        /// logged.
        /// </summary>
        public int Run(IIntegrationConfig config)
        {
            DateTime startTime = DateTime.Now;
            var totalSavedCount = 0;
            _logger.LogInformation(
                $"Sync [{config.Source.DisplayName}:{config.SourceSchema.DisplayName} → {config.Target.DisplayName}:{config.TargetSchema.DisplayName}] started");
            try
            {
                Prepare(config);

                var sourceData = Extract(config);

                if (sourceData != null)
                {
                    ITransformResult transformResult = Transform(sourceData, config);

                    totalSavedCount = Save(transformResult, config);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Error: " + ex.Message + " Stacktrace: " + ex.StackTrace);
                // Rethrowing keeps the original stack trace, and the completion message below is
                // never logged for a failed run.
                throw;
            }

            _logger.LogInformation(
                $"Sync [{config.Source.DisplayName}:{config.SourceSchema.DisplayName} → {config.Target.DisplayName}:{config.TargetSchema.DisplayName}] completed. Time: {(DateTime.Now - startTime).TotalSeconds} sec.");
            return totalSavedCount;
        }

        /// <summary>
        /// Each path in this class calls it on a config before extracting data for that config.
        /// </summary>
        private void Prepare(IIntegrationConfig config)
        {
            _logger.LogInformation("Prepare schemes");
            config.Source.Prepare(config.SourceSchema);
            config.Target.Prepare(config.TargetSchema);
        }

        private IData Extract(IIntegrationConfig config)
        {
            IQuery query = _queryBuilder.BuildSourceQuery(config);
            _logger.LogInformation("Loading started");
            return config.Source.Extract(query);
        }

        private ITransformResult Transform(IData sourceData, IIntegrationConfig config)
        {
            _logger.LogInformation("Transformation started");
            return _dataTransformer.Transform(sourceData, config);
        }

        private IData GetTargetData(IIntegrationConfig config)
        {
            IQuery query = _queryBuilder.BuildTargetQuery(config);
            return config.Target.Extract(query);
        }
        
        /// <summary>
        /// Builds one query covering every config in the list and runs it against the target of the
        /// first config. The list therefore must be non-empty and the configs must share that
        /// target.
        /// </summary>
        private IData GetTargetData(IList<IIntegrationConfig> configs)
        {
            IQuery query = _queryBuilder.BuildTargetQuery(configs);
            return configs[0].Target.Extract(query);
        }

        /// <summary>
        /// Parent entities are saved first, then table parts. A local source sends table parts as
        /// grouped parent updates; any other source syncs each table-part config on its own.
        /// </summary>
        private int Save(ITransformResult transformResult, IIntegrationConfig config)
        {
            int totalSavedCount = SaveEntities(transformResult, config);

            if (config.TablePartConfigs != null && config.TablePartConfigs.Count > 0)
            {
                if (config.Source.IsLocal)
                {
                    totalSavedCount += IntegrateInTableInRemoteSystem(config);
                }
                else
                {
                    totalSavedCount += IntegrateInTableInLocalSystem(config);
                }
            }

            return totalSavedCount;
        }

        private int SaveEntities(ITransformResult transformResult, IIntegrationConfig config)
        {
            _logger.LogInformation("Saving started");

            IData targetData = null;

            int mappingsInDeduplicationCount =
                config.Mappings.Count(m => m.UseInDeduplication);

            // Target rows are fetched when there is more than one update to compare, or when
            // inserts need deduplication. A single update never loads the target; it is sent as
            // is.
            if (transformResult.ForUpdate.Count > 1
                || (transformResult.ForInsert.Count > 0 && mappingsInDeduplicationCount > 0))
            {
                // A config without a parent schema always uses the broad rule above. A table part
                // narrows it to deduplicated inserts, or to update counts above the threshold. For
                // example, a table part with 5 updates and no dedup mappings leaves targetData
                // null.
                if (config.SourceSchema.ParentSchema == null)
                {
                    targetData = GetTargetData(config);
                }
                else
                {
                    if (transformResult.ForInsert.Count > 0 && mappingsInDeduplicationCount > 0)
                    {
                        targetData = GetTargetData(config);
                    }
                    else if (transformResult.ForUpdate.Count > TablePartMergeThreshold)
                    {
                        targetData = GetTargetData(config);
                    }
                }
            }

            int totalSavedCount = InsertEntities(transformResult, config, targetData);
            totalSavedCount += UpdateEntities(transformResult, config, targetData);

            // Deletion needs the full target set, so it is loaded here if the rules above did not
            // load it.
            if (config.IsOnlySourceRecords)
            {
                if (targetData == null)
                {
                    targetData = GetTargetData(config);
                }

                DeleteEntities(transformResult, config, targetData);
            }

            return totalSavedCount;
        }

        /// <summary>
        /// Each table-part config goes through the same prepare, extract, transform and save steps
        /// as a top-level config. Its own table parts are not followed, and nothing is deleted
        /// unless that config sets IsOnlySourceRecords.
        /// </summary>
        private int IntegrateInTableInLocalSystem(IIntegrationConfig parentConfig)
        {
            _logger.LogInformation("Integration table part started");
            int totalSavedCount = 0;
            foreach (var config in parentConfig.TablePartConfigs)
            {
                Prepare(config);
                IData sourceData = Extract(config);
                if (sourceData != null)
                {
                    ITransformResult transformResult = Transform(sourceData, config);
                    totalSavedCount += SaveEntities(transformResult, config);
                }
            }

            return totalSavedCount;
        }
        
        /// <summary>
        /// Builds a lookup of every source entity by its target-key id. Any target entity whose id
        /// is missing from that lookup is deleted. A failed delete is logged and the loop
        /// continues.
        /// </summary>
        private void DeleteEntities(ITransformResult transformResult, IIntegrationConfig config, IData targetData)
        {
            _logger.LogInformation($"Deleting [{transformResult.Schema.Name}] started");

            var sourceEntitiesMap =
                GetEntitiesMap(transformResult.ForUpdate.Concat(transformResult.ForInsert).ToList(), config.TargetKeyColumns);

            foreach (IEntity targetEntity in targetData.Entities)
            {
                string targetId = targetEntity.GetId(config.TargetKeyColumns);
                
                if (!sourceEntitiesMap.ContainsKey(targetId))
                {
                    try
                    {
                        config.Target.Delete(
                            targetEntity,
                            config.TargetKeyColumns,
                            config.UseSignal);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("Error: " + ex.Message + " Stacktrace: " + ex.StackTrace + " \nEntity: " + targetEntity.ToString());
                    }
                }
            }
        }
        
        /// <summary>
        /// A sync-history entry held back until the parent entity carrying its detail has been
        /// updated, then passed to the sync history by UpdateParentEntities.
        /// </summary>
        internal class RecordInSyncHistory
        {
            public string SourceId { get; set; }
            public string TargetId { get; set; }
            public ISource Source { get; set; }
            public ITarget Target { get; set; }
            public ISchema SourceSchema { get; set; }
            public ISchema TargetSchema { get; set; }
        }
        
        /// <summary>
        /// Collects the detail rows gathered for one parent key, together with their pending
        /// history entries.
        /// </summary>
        internal class DetailEntities
        {
            public List<IEntity> Entities { get; set; }
            public IList<RecordInSyncHistory> EntityInSyncHistories { get; set; }
        }
        
        /// <summary>
        /// Pairs a built parent entity with the history entries to record once its update succeeds.
        /// </summary>
        internal class ParentEntity
        {
            public IEntity Entity { get; set; }
            public IList<RecordInSyncHistory> EntityInSyncHistories { get; set; }
        }
        
        /// <summary>
        /// Re-extracts and re-transforms the parent config, then groups table-part configs by
        /// target schema so several configs can feed one table part. Per group, each parent in
        /// ForUpdate gets an empty bucket keyed by its primary value, and matching detail rows from
        /// every config are added to that bucket. A bucket that matches the target rows is skipped;
        /// the others become parent entities sent as updates. Parents only in ForInsert get no
        /// bucket, so detail rows keyed to them are not written.
        /// </summary>
        private int IntegrateInTableInRemoteSystem(IIntegrationConfig config)
        {
            _logger.LogInformation("Integration table part started");
            int totalSavedCount = 0;
            
            var groupedTableParts = config.TablePartConfigs
                .GroupBy(e => e.TargetSchema)
                .ToList();
            
            // No Prepare here, because Run has already prepared this config before calling Save.
            IData sourceData = Extract(config);
            ITransformResult transformResult = Transform(sourceData, config);
            
            foreach (var tableParts in groupedTableParts)
            {
                _logger.LogInformation($"Saving table part [{tableParts.Key.Name}] started");
                
                var parentEntities = new List<ParentEntity>();
                
                var detailsBySourceKey = new Dictionary<object, DetailEntities>();
                foreach (var updateEntity in transformResult.ForUpdate)
                {
                    detailsBySourceKey[updateEntity.Get(updateEntity.Schema.PrimaryColumn)] = 
                        new DetailEntities {Entities = new List<IEntity>(), EntityInSyncHistories = new List<RecordInSyncHistory>()};
                }
                
                // With no parent updates, the whole group is skipped and its table-part configs
                // are not even prepared or extracted.
                if (detailsBySourceKey.Count > 0)
                {
                    foreach (var tablePartConfig in tableParts)
                    {
                        Prepare(tablePartConfig);
                        IData tablePartData = Extract(tablePartConfig);
                        ITransformResult tablePartTransformResult = Transform(tablePartData, tablePartConfig);
                        
                        var allEntities = tablePartTransformResult.ForInsert.Concat(tablePartTransformResult.ForUpdate).ToList();
                        
                        if (allEntities.Count > 0)
                        {
                            // Detail rows are grouped by the value in the table-part schema's
                            // primary column. That value's string form is what gets matched
                            // against the parent keys.
                            var bySourceKeyGroups = allEntities
                                .GroupBy(e => e.Get(tableParts.Key.PrimaryColumn))
                                .ToList();

                            foreach (var bySourceKeyGroup in bySourceKeyGroups)
                            {
                                // The dictionary is keyed by object, so the string from ToString
                                // finds a bucket only when the stored parent key is a string with
                                // the same text.
                                if (detailsBySourceKey.TryGetValue(bySourceKeyGroup.Key.ToString(), out var data))
                                {
                                    var detailEntities = bySourceKeyGroup.ToList();
                                    data.Entities.AddRange(detailEntities);

                                    foreach (var detail in detailEntities)
                                    {
                                        // A detail with no source id from the transformer is still
                                        // added to the parent's list, but gets no history entry.
                                        if (tablePartTransformResult.SourceIds.TryGetValue(detail, out string detailSourceId))
                                        {
                                            data.EntityInSyncHistories.Add(
                                                new RecordInSyncHistory
                                                {
                                                    TargetSchema = tablePartConfig.TargetSchema,
                                                    SourceSchema = tablePartConfig.SourceSchema,
                                                    Source = tablePartConfig.Source,
                                                    Target = tablePartConfig.Target,
                                                    SourceId = detailSourceId,
                                                    TargetId = detail.GetId(tablePartConfig.TargetKeyColumns),
                                                });
                                        }
                                    }
                                }
                            }
                        }
                    }
                    
                    // Target rows are loaded only when there is more than one bucket. With a
                    // single bucket this stays null, so GroupsEquals treats the target as empty. A
                    // bucket of 3 details then counts as changed and is sent, while an empty
                    // bucket is skipped.
                    var groupedTargetData = detailsBySourceKey.Count > 1
                        ? GetTargetData(tableParts.ToList())
                            .Entities.GroupBy(e => e.Get(tableParts.Key.PrimaryColumn)).ToList()
                        : null;
                    
                    // The LineNumber column comes from the table-part schema. The parent column
                    // that holds the detail list is found by the table part's display name.
                    var lineNumberColumn = tableParts.Key.GetColumn("LineNumber");
                    var detailNameColumn = tableParts.Key.ParentSchema.GetColumn(tableParts.Key.DisplayName);
                    
                    foreach (var detailEntitiesPair in detailsBySourceKey)
                    {
                        // Target groups are matched by casting their key to Guid, so target
                        // primary values in this group must be Guid values.
                        var sourceKey = new Guid((string)detailEntitiesPair.Key);
                        var targetTableEntities = detailEntitiesPair.Value;
                        // A matching bucket produces no update and writes no history for its
                        // details.
                        if (GroupsEquals(targetTableEntities.Entities,
                            groupedTargetData?.FirstOrDefault(g => (Guid) g.Key == sourceKey), 
                            tableParts.First().TargetKeyColumns))
                        {
                            continue;
                        }
                        
                        ParentEntity parentEntity = CreateParentEntity(
                            sourceKey,
                            tableParts.Key.ParentSchema,
                            targetTableEntities,
                            detailNameColumn,
                            lineNumberColumn);
                        parentEntities.Add(parentEntity);
                    }

                    // All parents in the group are written with the first config's target, signal
                    // flag and commit function.
                    totalSavedCount += UpdateParentEntities(parentEntities, tableParts.First());
                }
            }

            return totalSavedCount;
        }

        /// <summary>
        /// Two groups are equal when they have the same size and every source detail has a target
        /// detail with the same id. Those pairs must also agree on every column except the first
        /// key column. A null target group equals only an empty source group. Target rows are found
        /// with FirstOrDefault, so two source rows with one id both compare against the same target
        /// row.
        /// </summary>
        private bool GroupsEquals(IList<IEntity> sourceGroup, IGrouping<object, IEntity> targetGroup, IList<IColumn> keyColumns)
        {
            if (targetGroup == null)
            {
                return sourceGroup.Count <= 0;
            }

            var sourceGroupCopy = sourceGroup.ToList();
            var targetGroupCopy = targetGroup.ToList();

            if (sourceGroupCopy.Count != targetGroupCopy.Count)
            {
                return false;
            }

            IColumn keyColumn = keyColumns[0];
            foreach (var sourceDetailEntity in sourceGroupCopy)
            {
                string currentId = sourceDetailEntity.GetId(keyColumns);

                var targetDetailEntity = targetGroupCopy.FirstOrDefault(e => e.GetId(keyColumns) == currentId);
                if (targetDetailEntity != null)
                {
                    if (!EntitiesEquals(sourceDetailEntity, targetDetailEntity, keyColumn))
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            
            return true;
        }
        
        /// <summary>
        /// Line numbers are written onto the details before they are turned into dictionaries, so
        /// the numbers appear in the list stored on the parent. Besides its id, the new parent
        /// carries only the detail list.
        /// </summary>
        private ParentEntity CreateParentEntity(
            Guid id, 
            ISchema schema,
            DetailEntities detailEntities, 
            IColumn detailNameColumn,
            IColumn lineNumberColumn)
        {
            var parentEntity = new Entity(schema);

            SetLineNumbers(detailEntities.Entities, lineNumberColumn);

            parentEntity.Set(schema.PrimaryColumn, id);
            parentEntity.Set(detailNameColumn,
                detailEntities.Entities.Select(e => e.ToDictionary()).ToList());

            return new ParentEntity{ Entity = parentEntity, EntityInSyncHistories = detailEntities.EntityInSyncHistories };
        }
        
        /// <summary>
        /// Numbers the entities from 1 in list order, overwriting any existing value. For example,
        /// three details get 1, 2 and 3.
        /// </summary>
        private void SetLineNumbers(IList<IEntity> byParentGroup, IColumn lineNumberColumn)
        {
            int i = 1;
            foreach (var entity in byParentGroup)
            {
                entity.Set(lineNumberColumn, i);
                i++;
            }
        }
        
        /// <summary>
        /// Parents are updated by the parent schema's primary column alone. History entries are
        /// written only after both the update and the commit function succeed. The count is raised
        /// before history is written, so a history failure is logged while the parent still counts.
        /// </summary>
        private int UpdateParentEntities(IList<ParentEntity> forUpdate, IIntegrationConfig config)
        {
            int savedCount = 0;
            List<IColumn> keyColumns = new List<IColumn> {config.TargetSchema.ParentSchema.PrimaryColumn};
            foreach (var entity in forUpdate)
            {
                try
                {
                    UpdateEntity(entity.Entity, config, keyColumns);

                    savedCount++;

                    foreach (var entitySyncHistory in entity.EntityInSyncHistories)
                    {
                        _syncHistory.Add(entitySyncHistory.SourceId, entitySyncHistory.TargetId,
                            entitySyncHistory.SourceSchema, entitySyncHistory.Source, entitySyncHistory.TargetSchema, entitySyncHistory.Target);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError("Error: " + ex.Message + " Stacktrace: " + ex.StackTrace + " \nEntity: " + entity.Entity.ToString());
                }
            }

            return savedCount;
        }
        
        /// <summary>
        /// Deduplication runs only when target data was loaded and at least one mapping is marked
        /// for it. Otherwise every entity is inserted and ForUpdate stays null, which
        /// RealUpdateEntities accepts.
        /// </summary>
        private DedupResult DeduplicateInsertingEntities(ITransformResult transformResult, IIntegrationConfig config, IData targetData)
        {
            var columnsForDeduplication = config.Mappings
                .Where(m => m.UseInDeduplication)
                .Select(m => m.TargetColumn)
                .ToList();
            
            if (targetData != null && columnsForDeduplication.Count > 0)
            {
                return Deduplicate(transformResult.ForInsert, targetData.Entities, columnsForDeduplication);
            }
            else
            {
                return new DedupResult { ForInsert = transformResult.ForInsert };
            }
        }
        
        /// <summary>
        /// An entity counts and gets a history entry only when the target returns a non-empty id. A
        /// missing source id throws after the insert has been made; the error is logged and the
        /// entity is not counted.
        /// </summary>
        private int RealInsertEntities(IList<IEntity> forInsert, IIntegrationConfig config, IDictionary<IEntity, string> sourceIds)
        {
            int savedCount = 0;
            foreach (var entity in forInsert)
            {
                try
                {
                    string targetId = config.Target.Insert(entity, config.TargetKeyColumns, config.UseSignal);
                    if (!string.IsNullOrEmpty(targetId))
                    {
                        string sourceId = sourceIds[entity];
                        _syncHistory.Add(sourceId, targetId, config.SourceSchema, config.Source, config.TargetSchema, config.Target);
                        savedCount++;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError("Error: " + ex.Message + " Stacktrace: " + ex.StackTrace + " \nEntity: " + entity.ToString());
                }
            }

            return savedCount;
        }
        
        /// <summary>
        /// Handles inserts that Deduplicate matched to existing rows. The target id is read from
        /// the entity after its primary value has been copied from the match.
        /// </summary>
        private int RealUpdateEntities(IList<IEntity> forUpdate, IIntegrationConfig config, IDictionary<IEntity, string> sourceIds)
        {
            int savedCount = 0;
            
            if (forUpdate != null)
            {
                _logger.LogInformation($"Found duplicates: {forUpdate.Count}");
                foreach (var entity in forUpdate)
                {
                    try
                    {
                        UpdateEntity(entity, config, config.TargetKeyColumns);
                        string targetId = entity.GetId(config.TargetKeyColumns);
                        string sourceId = sourceIds[entity];
                        _syncHistory.Add(sourceId, targetId, config.SourceSchema, config.Source, config.TargetSchema, config.Target);
                        savedCount++;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("Error: " + ex.Message + " Stacktrace: " + ex.StackTrace + " \nEntity: " + entity.ToString());
                    }
                }
            }

            return savedCount;
        }
        
        private int InsertEntities(ITransformResult transformResult, IIntegrationConfig config, IData targetData)
        {
            int totalSavedCount = 0;

            _logger.LogInformation($"Inserting [{transformResult.Schema.Name}] started");
            if (transformResult.ForInsert.Count > 0)
            {
                var dedupResult = DeduplicateInsertingEntities(transformResult, config, targetData);

                totalSavedCount += RealInsertEntities(dedupResult.ForInsert, config, transformResult.SourceIds);
                totalSavedCount += RealUpdateEntities(dedupResult.ForUpdate, config, transformResult.SourceIds);
            }

            return totalSavedCount;
        }

        /// <summary>
        /// Each new entity is compared against every target row, and the first match wins. Its
        /// primary value is copied onto the entity, so the update below targets the existing row.
        /// New entities are not compared with each other, so two identical new rows are both
        /// inserted.
        /// </summary>
        private DedupResult Deduplicate(IList<IEntity> forInsert, IList<IEntity> targetData, List<IColumn> columnsForDeduplication)
        {
            var result = new DedupResult
            {
                ForInsert = new List<IEntity>(8),
                ForUpdate = new List<IEntity>(8)
            };

            foreach (IEntity entity in forInsert)
            {
                var duplicate = targetData
                    .FirstOrDefault(e => EntitiesEquals(entity, e, columnsForDeduplication));
                if (duplicate == null)
                {
                    result.ForInsert.Add(entity);
                }
                else
                {
                    entity.Set(entity.Schema.PrimaryColumn, duplicate.Get(entity.Schema.PrimaryColumn));

                    result.ForUpdate.Add(entity);
                }
            }

            return result;
        }

        /// <summary>
        /// With target data, Merge keeps only updates that exist in the target and differ from it.
        /// Without target data, every update is sent. These updates write no sync history.
        /// </summary>
        private int UpdateEntities(ITransformResult transformResult, IIntegrationConfig config, IData targetData)
        {
            int totalSavedCount = 0;
            
            _logger.LogInformation($"Updating [{transformResult.Schema.Name}] started");
            
            if (transformResult.ForUpdate.Count > 0)
            {
                IList<IEntity> entitiesForUpdate;
                if (targetData != null)
                {
                    entitiesForUpdate = Merge(transformResult.ForUpdate, targetData.Entities, config.TargetKeyColumns);
                }
                else
                {
                    entitiesForUpdate = transformResult.ForUpdate;
                }
                
                foreach (var entity in entitiesForUpdate)
                {
                    try
                    {
                        UpdateEntity(entity, config, config.TargetKeyColumns);
                        totalSavedCount++;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("Error: " + ex.Message + " Stacktrace: " + ex.StackTrace + " \nEntity: " + entity.ToString());
                    }
                }
            }

            return totalSavedCount;
        }
        
        /// <summary>
        /// The commit function runs only after Update returns; if Update throws, the function is
        /// not called.
        /// </summary>
        private void UpdateEntity(IEntity entity, IIntegrationConfig config, IList<IColumn> keyColumns)
        {
            config.Target.Update(entity, keyColumns, config.UseSignal);
            config.Target.CallFunction(entity, keyColumns, config.CommitFunction);
        }

        /// <summary>
        /// Indexes the target rows by id, then keeps updates whose row exists and differs outside
        /// the first key column. For example, updates A, B and C against a target holding an
        /// identical A and a changed B give [B]; C is dropped because it is not in the target.
        /// </summary>
        private IList<IEntity> Merge(IList<IEntity> updateEntities, IList<IEntity> existsEntities, IList<IColumn> keyColumns)
        {
            var existedMap = GetEntitiesMap(existsEntities, keyColumns);

            var entitiesForUpdate = new List<IEntity>(128);

            var keyColumn = keyColumns[0];
            foreach (var updateEntity in updateEntities)
            {
                string updateId = updateEntity.GetId(keyColumns);

                if (existedMap.TryGetValue(updateId, out var existedEntity))
                {
                    if (!EntitiesEquals(updateEntity, existedEntity, keyColumn))
                    {
                        entitiesForUpdate.Add(updateEntity);
                    }
                }
            }

            return entitiesForUpdate;
        }
        
        /// <summary>
        /// When several entities share an id, the first one is kept and later ones are ignored.
        /// </summary>
        private Dictionary<string, IEntity> GetEntitiesMap(IList<IEntity> entities, IList<IColumn> keyColumns)
        {
            var existedMap = new Dictionary<string, IEntity>(1024);
            
            foreach (var entity in entities)
            {
                string id = entity.GetId(keyColumns);
                if (!existedMap.ContainsKey(id))
                {
                    existedMap.Add(id, entity);
                }
            }
            
            return existedMap;
        }

        /// <summary>
        /// Every listed column must match. An empty list would match any pair, but the caller
        /// passes at least one column.
        /// </summary>
        private bool EntitiesEquals(IEntity a, IEntity b, IList<IColumn> dedupColumns)
        {
            foreach (var dedupColumn in dedupColumns)
            {
                bool isEqual = EqualsByColumn(a, b, dedupColumn);
                if (!isEqual)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Only columns present on a are checked, skipping the key column by name, so columns found
        /// only on b are ignored and the check is not symmetric.
        /// </summary>
        private bool EntitiesEquals(IEntity a, IEntity b, IColumn keyColumn)
        {
            foreach (var columnValue in a)
            {
                var column = columnValue.Key;
                
                if (column.Name != keyColumn.Name)
                {
                    bool isEqual = EqualsByColumn(a, b, column);
                    if (!isEqual)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// A Multitype column is compared by its ColumnType. A value missing from either entity
        /// makes the pair unequal. The cases below return early when they can; anything left
        /// unresolved falls through to object.Equals.
        /// </summary>
        private bool EqualsByColumn(IEntity a, IEntity b, IColumn column)
        {
            bool isEqual = true;

            object aValue;
            object bValue;

            BaseType baseType = column.Type == BaseType.Multitype ? column.ColumnType : column.Type;

            if (a.TryGet(column, out aValue) && b.TryGet(column, out bValue))
            {
                if (baseType == BaseType.String)
                {
                    // Null and empty strings count as equal, and other strings are compared after
                    // trimming, so "ab " equals "ab".
                    if (string.IsNullOrEmpty((string) aValue) && string.IsNullOrEmpty((string) bValue))
                    {
                        return true;
                    }
                    else if (aValue != null && bValue != null &&
                             ((string) aValue).Trim() == ((string) bValue).Trim())
                    {
                        return true;
                    }
                }
                else if (baseType == BaseType.Guid)
                {
                    // Only a null a against an empty or default Guid b is treated as equal here.
                    // The reversed pair falls through to object.Equals and counts as unequal.
                    if (aValue == null && bValue != null && (string.IsNullOrEmpty(bValue.ToString())
                        || (Guid) bValue == System.Guid.Empty))
                    {
                        return true;
                    }
                }
                else if (baseType == BaseType.Double)
                {
                    if (Math.Abs(Convert.ToDouble(aValue) - Convert.ToDouble(bValue)) <= 0.006)
                    {
                        return true;
                    }
                }
                else if (baseType == BaseType.DateTime)
                {
                    if (aValue == null && bValue == null)
                    {
                        return true;
                    }
                    else if (aValue == null || bValue == null)
                    {
                        return false;
                    }
                    else if (aValue is TimeSpan span)
                    {
                        return span == ((DateTime) bValue).TimeOfDay;
                    }
                    else if (bValue is TimeSpan timeSpan)
                    {
                        return ((DateTime) aValue).TimeOfDay == timeSpan;
                    }
                    else
                    {
                        // Only the date part is compared, so 10:00 and 18:30 on the same day are
                        // equal. A TimeSpan against a DateTime compares the time of day instead.
                        return ((DateTime) aValue).Date == ((DateTime) bValue).Date;
                    }
                }

                // Boxed values of different types, such as an int and a long, compare unequal here
                // even when their numbers match.
                if (!object.Equals(aValue, bValue))
                {
                    isEqual = false;
                }
            }
            else
            {
                isEqual = false;
            }

            return isEqual;
        }
    }

}

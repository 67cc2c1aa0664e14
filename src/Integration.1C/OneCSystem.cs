/*
 * Connects the integration to a 1C OData service as both source and target. Reads build a query
 * string, fetch entries and convert them to entities. For table parts, the rows are first
 * unwrapped from their parent records. Insert, Update and Delete address records through
 * EntityPathGenerator. Document posting is deferred: CallFunction only records post paths, and
 * Commit sends them. Web errors are logged with the response body rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Integration.Core;
using Integration.Odata;
using Integration._1C.Metadata;
using Newtonsoft.Json.Linq;

namespace Integration._1C
{
    public class OneCSystem : ISource, ISystem, ITarget
    {
        private readonly IClient _odataClient;

        private readonly ILogger _logger;

        private readonly DataConverter _dataConverter;

        private readonly IOdataRequestBuilder _odataRequestBuilder;

        /// <summary>
        /// Filled by PostDocument and read by Commit. As a set, it sends one post call per document
        /// even if posting is requested several times.
        /// </summary>
        private readonly HashSet<string> _commitPostPaths;

        public bool IsLocal => false;

        public string Name { get; }

        public string DisplayName => "1C";

        public OneCSystem(string name, IClient odataClient, ILogger logger)
        {
            Name = name;
            _odataClient = odataClient;
            _logger = logger;
            _odataRequestBuilder = new OdataRequestBuilder();
            _dataConverter = new DataConverter();
            _commitPostPaths = new HashSet<string>();
        }

        public void Prepare(ISchema schema)
        {
        }

        /// <summary>
        /// On a WebException the error is logged and null is returned, so callers must handle a
        /// null result.
        /// </summary>
        public IData Extract(IQuery query)
        {
            try
            {
                var requestString = _odataRequestBuilder.BuildQueryString(query);
                var odataData = _odataClient.FindEntries(requestString);
                IList<IEntity> entities;
                var schema = (Schema) query.Schema;
                if (schema.Type == ObjectClass.TablePart)
                {
                    // The response holds parent records, and each one carries the table-part rows
                    // under the schema's DisplayName.
                    entities = _dataConverter.Convert(GetTablePartData(odataData, schema), schema);
                }
                else
                {
                    entities = _dataConverter.Convert(odataData, schema);
                }

                return new Data(schema) {Entities = entities};
            }
            catch (WebException e)
            {
                HandleWebException(e);
                return null;
            }
        }

        /// <summary>
        /// Empty or null parent records, and parents without the property, are skipped. The rows of
        /// all parents are flattened into one list.
        /// </summary>
        private IList<Dictionary<string, object>> GetTablePartData(IEnumerable<IDictionary<string, object>> jsonData, ISchema schema)
        {
            var data = new List<Dictionary<string, object>>();
            foreach (var j in jsonData)
            {
                if (j == null || j.Count <= 0)
                {
                    continue;
                }

                if (j.TryGetValue(schema.DisplayName, out var value))
                {
                    // The value must be a Newtonsoft JArray, the form a JSON array takes here; any
                    // other type makes the cast throw.
                    var rows = (JArray)value;
                    data.AddRange(rows.ToObject<List<Dictionary<string, object>>>());
				}
            }

            return data;
        }

        public void Delete(IEntity entity, IList<IColumn> keyColumns, bool useSignal)
        {
            try
            {
                var entityPath = EntityPathGenerator.GenerateEntityPath(entity, keyColumns);
	            _odataClient.DeleteEntry(entityPath);
            }
            catch (WebException e)
            {
                HandleWebException(e, entity);
            }
        }

        public string Insert(IEntity entity, IList<IColumn> keyColumns, bool useSignal = false)
        {
            var schema = (Schema) entity.Schema;
            string key;
            // Information and accounting registers are keyed by their existing key column values.
            // Every other type, accumulation registers included, gets a fresh Guid written into
            // its primary column before sending, so the returned key matches the stored record.
            if (schema.Type == ObjectClass.InformationRegister || schema.Type == ObjectClass.AccountingRegister)
            {
                key = entity.GetId(keyColumns);
	        }
            else
            {
                var id = Guid.NewGuid();
                entity.Set(entity.Schema.PrimaryColumn, id);
                key = id.ToString();
            }
            try
            {
                var entityPath = entity.Schema.Name + "?$format=json";
	            _odataClient.AddEntry(entityPath, entity.ToDictionary());
            }
            catch (WebException e)
            {
                HandleWebException(e, entity);
                // Null tells the caller that the insert failed; the error has already been logged.
                return null;
            }

            return key;
        }

        public void Update(IEntity entity, IList<IColumn> keyColumns, bool useSignal = false)
        {
            try
            {
	            var entityPath = EntityPathGenerator.GenerateEntityPath(entity, keyColumns);
	            _odataClient.UpdateEntry(entityPath, entity.ToDictionary());
            }
            catch (WebException e)
            {
                HandleWebException(e, entity);
            }
        }

        public void CallFunction(IEntity entity, IList<IColumn> keyColumns, Function function)
        {
            // Only the exact, case-sensitive name PostDocument does anything; other functions are
            // ignored.
            if (function != null && function.Name.Equals("PostDocument"))
                PostDocument(entity, keyColumns);
        }

        public void Commit()
        {
            // Each path is called separately, so one failed post is logged and the rest still run.
            foreach (var path in _commitPostPaths)
            {
                try
                {
                    _odataClient.EntryCallFunction(path);
                }
                catch (WebException e)
                {
                    HandleWebException(e);
                }
            }
        }

        private void PostDocument(IEntity entity, IList<IColumn> keyColumns)
        {
            var schema = (Schema) entity.Schema;
            // Posting applies only to documents; any other type returns without queuing anything.
            if (schema.Type != ObjectClass.Document)
                return;
            var path = EntityPathGenerator.GenerateDocumentPostEntityPath(entity, keyColumns);
            _commitPostPaths.Add(path);
        }

        /// <summary>
        /// Reads the error response body when there is one. When an entity is given, its ToString
        /// form is appended to help trace which record failed.
        /// </summary>
        private void HandleWebException(WebException e, IEntity entity = null)
        {
            if (e.Response != null)
            {
                var text = "";
                var stream = e.Response.GetResponseStream();
                if (stream != null)
                    using (var sr = new StreamReader(stream))
                    {
                        text = sr.ReadToEnd();
                    }

                var debugText = "";
                if (entity != null)
                    debugText = "\nEntity: " + entity;

                _logger.LogError("Error: " + e.Message + " Body: " + text + debugText);
            }
            else
            {
                _logger.LogError("Error: " + e.Message);
            }
        }
    }
}

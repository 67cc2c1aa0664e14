/*
 * Persists 1C metadata per connection and keeps an in-memory cache keyed by connection Id. Store
 * serializes the metadata with MetadataSerializer into the Metadata column of the Smr1cConnection
 * row, sets IsMetadataLoaded on that row, and then updates the cache. Load returns the cached
 * object or reads and deserializes the column. The cache lives as long as this instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using BPMSoft.Common;
using BPMSoft.Core;
using BPMSoft.Core.DB;
using Integration.Core;
using Integration._1C.Metadata.Serialize;

namespace Integration.BpmCrm.Settings
{
	public class MetadataStorage
	{
		#region Fields: Private

		private readonly UserConnection _userConnection;
		private readonly IDictionary<Guid, IMetadata> _metadataCache = new Dictionary<Guid, IMetadata>();

		#endregion

		#region Constructors: Public

		public MetadataStorage(UserConnection userConnection)
		{
			_userConnection = userConnection;
		}

		#endregion

		#region Methods: Public

		public void Store(IMetadata metadata, Guid connectionId)
		{
			// The database write comes first, so a failed write leaves the cache unchanged.
			StoreInDb(metadata, connectionId);

			_metadataCache[connectionId] = metadata;
		}

		public IMetadata Load(Guid connectionId)
		{
			if (_metadataCache.TryGetValue(connectionId, out var metadata))
			{
				return metadata;
			}

			// Returns null when no row matches, and the null is cached too. Later Load calls for
			// that Id then return null without querying again, until Store replaces it.
			metadata = LoadFromDb(connectionId);

			_metadataCache.Add(connectionId, metadata);

			return metadata;
		}

		#endregion

		#region Methods: Private

		private void StoreInDb(IMetadata metadata, Guid connectionId)
		{
			using (var stream = new MemoryStream())
			{
				var serializer = new MetadataSerializer();

				// The cast accepts only 1C metadata; any other IMetadata implementation throws
				// InvalidCastException here.
				serializer.Write((_1C.Metadata.Metadata)metadata, stream);

				var metadataBytes = stream.ToArray();

				// Updates the row with the matching Id; if no row matches, nothing is written and
				// no error is raised.
				var update = (Update)new Update(_userConnection, "Smr1cConnection")
					.Set("Metadata", Column.Parameter(metadataBytes))
					.Set("IsMetadataLoaded", Column.Parameter(true))
					.Where("Id").IsEqual(Column.Parameter(connectionId));

				update.Execute();
			}
		}

		private IMetadata LoadFromDb(Guid connectionId)
		{
			var select = (Select)new Select(_userConnection)
				.Column("Metadata")
				.From("Smr1cConnection")
				.Where("Id").IsEqual(Column.Parameter(connectionId));

			using (var dbExecutor = _userConnection.EnsureDBConnection())
			{
				using (var reader = select.ExecuteReader(dbExecutor))
				{
					if (reader.Read())
					{
						var stream = DBUtilities.GetStreamValue(reader, "Metadata");
						var serializer = new MetadataSerializer();
						return serializer.Read(stream);
					}
				}
			}

			return null;
		}

		#endregion
	}
}

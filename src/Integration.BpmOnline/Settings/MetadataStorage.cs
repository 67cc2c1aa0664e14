/*
 * Saves and loads serialized connection metadata in the Metadata column of the
 * Valmevio1cConnection row with the given Id, and caches it per instance by connection Id. Store
 * writes to the database first and then replaces the cache entry. Load returns a cached entry when
 * one exists, and otherwise reads the database once and caches the result.
 */
namespace Integration.BpmOnline.Settings {
	using System;
	using System.Collections.Generic;
	using System.Data.SqlClient;
	using System.IO;
	using Integration.Core;
	using Integration._1C.Metadata;
	using Integration._1C.Metadata.Serialize;
	using Terrasoft.Core.DB;
	using Terrasoft.Core;

	public class MetadataStorage {
		#region Fields: Private

		private readonly UserConnection _userConnection;
		private readonly IDictionary<Guid, IMetadata> _metadataCache = new Dictionary<Guid, IMetadata>();
		#endregion

		#region Constructor: Public

		public MetadataStorage(UserConnection userConnection) {
			_userConnection = userConnection;
		}

		#endregion

		#region Methods : Public

		public void Store(IMetadata metadata, Guid connectionId) {
			StoreInDb(metadata, connectionId);
			_metadataCache[connectionId] = metadata;
		}

		public IMetadata Load(Guid connectionId) {
			if (_metadataCache.TryGetValue(connectionId,out IMetadata metadata)) {
				return metadata;
			}
			metadata = LoadFromDb(connectionId);
			// A missing row yields null, and that null is cached as well, so later calls for the
			// same Id return null without querying until Store is called.
			_metadataCache.Add(connectionId, metadata);
			return metadata;
		}

		#endregion

		#region Methods : Private

		private void StoreInDb(IMetadata metadata, Guid connectionId) {
			using (var stream = new MemoryStream()) {
				// The cast requires the concrete Metadata type, and any other IMetadata
				// implementation throws InvalidCastException here.
				new MetadataSerializer().Write((Metadata)metadata, stream);
				var byteArr = stream.ToArray();
				var updateSetting = (Update)new Update(_userConnection, "Valmevio1cConnection")
					.Set("Metadata", Column.Parameter(byteArr))
					.Set("IsMetadataLoaded", Column.Parameter(true))
					.Where("Id").IsEqual(Column.Parameter(connectionId));
				updateSetting.Execute();
			}
		}

		private IMetadata LoadFromDb(Guid connectionId) {
			var selectMetadata = (Select) new Select(_userConnection)
				.Column("Metadata")
				.From("Valmevio1cConnection")
				.Where("Id").IsEqual(Column.Parameter(connectionId));
			using (DBExecutor executor = _userConnection.EnsureDBConnection()) {
				using (var idr = (SqlDataReader)selectMetadata.ExecuteReader(executor)) {
					if (idr.Read()) {
						var stream = idr.GetStream(0);
						return new MetadataSerializer().Read(stream);
					}
				}
			} 
			return null;
		}

		#endregion
	}
}

/*
 * Saves and loads Metadata as JSON through flat Plain* classes. Links between schemas (parent,
 * column reference) are written as schema names and restored on read by looking those names up as
 * keys in Objects, so names must match the keys used by the converter.
 */
using Integration.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace Integration._1C.Metadata.Serialize
{
    public class PlainMetadata
    {
        public Dictionary<string, PlainSchema> Objects { get; set; }
    }

    public class PlainSchema
    {
        public ObjectClass Type { get; set; }

        public string DisplayName { get; set; }

        public string Name { get; set; }

        public IDictionary<string, PlainColumn> Columns { get; set; }

        public IList<PlainFunction> Functions { get; set; }

        public PlainFunction FromFunction { get; set; }

        /// <summary>
        /// Name of the parent schema, or null when there is none.
        /// </summary>
        public string ParentSchema { get; set; }
    }

    public class PlainColumn
    {
        public BaseType Type { get; set; }

        /// <summary>
        /// Name of the referenced schema, or null when the column references nothing.
        /// </summary>
        public string ReferenceSchemaName { get; set; }

        public string Name { get; set; }

        public string DisplayName { get; set; }

        public bool IsRequired { get; set; }

        public bool IsKey { get; set; }
    }

    public class PlainFunction
    {
        public string Name { get; set; }

        public string DisplayName { get; set; }
    }

    public class MetadataSerializer
    {
        /// <summary>
        /// Reads the whole stream as text, and disposing the StreamReader also closes the stream
        /// passed in.
        /// </summary>
        public Metadata Read(Stream stream)
        {
            using (var reader = new StreamReader(stream))
            {
                var text = reader.ReadToEnd();
                var plainMetadata = JsonConvert.DeserializeObject<PlainMetadata>(text);
                return ConvertFromPlain(plainMetadata);
            }
        }


        /// <summary>
        /// The StreamWriter is flushed but not disposed, so the caller's stream stays open with its
        /// position after the written JSON.
        /// </summary>
        public void Write(Metadata metadata, Stream stream)
        {
            var plainMetadata = GetPlainMetadata(metadata);
            var text = Newtonsoft.Json.JsonConvert.SerializeObject(plainMetadata);
            var streamWriter = new StreamWriter(stream);
            streamWriter.Write(text);
            streamWriter.Flush();
        }

        /// <summary>
        /// Two passes: every schema is created empty first, so parent and column-reference lookups
        /// in the second pass resolve no matter what order the entries come in. A name that is not
        /// a key throws KeyNotFoundException.
        /// </summary>
        Metadata ConvertFromPlain(PlainMetadata plainMetadata)
        {
            Metadata metadata = new Metadata
            {
                Objects = new Dictionary<string, Schema>()
            };

            foreach (var pair in plainMetadata.Objects)
            {
                metadata.Objects.Add(pair.Key, new Schema
                {
                    Name = pair.Value.Name,
                    DisplayName = pair.Value.DisplayName,
                    Type = pair.Value.Type
                });
            }

            foreach (var pair in plainMetadata.Objects)
            {
                var plainSchema = pair.Value;

                var schema = metadata.Objects[pair.Key];

                if (!string.IsNullOrEmpty(plainSchema.ParentSchema))
                {
                    var parentSchema = metadata.Objects[plainSchema.ParentSchema];
                    schema.ParentSchema = parentSchema;
                }

                if(plainSchema.FromFunction != null)
                {
                    schema.FromFunction = new RegisterFunction {
                        Name = plainSchema.FromFunction.Name,
                        DisplayName = plainSchema.FromFunction.DisplayName
                    };
                }

                // Columns and Functions must be present in the JSON; GetPlainMetadata always
                // writes both, even when they are empty.
                foreach (var columnPair in plainSchema.Columns)
                {
                    var column = new Column
                    {
                        Name = columnPair.Value.Name,
                        DisplayName = columnPair.Value.DisplayName,
                        IsRequired = columnPair.Value.IsRequired,
                        IsKey = columnPair.Value.IsKey,
                        Type = columnPair.Value.Type
                    };

                    if (!string.IsNullOrEmpty(columnPair.Value.ReferenceSchemaName))
                    {
                        var referenceSchema = metadata.Objects[columnPair.Value.ReferenceSchemaName];
                        column.Reference = referenceSchema;
                    }

                    schema.ColumnsMap.Add(columnPair.Key, column);
                }

                foreach (var plainFunction in plainSchema.Functions)
                {
                    var function = new RegisterFunction
                    {
                        Name = plainFunction.Name,
                        DisplayName = plainFunction.DisplayName
                    };

                    // Relies on Schema creating an empty Functions list.
                    schema.Functions.Add(function);
                }
            }

            return metadata;
        }


        /// <summary>
        /// Flattens every schema; a null Functions list is written as an empty list, so it reads
        /// back as empty rather than null.
        /// </summary>
        PlainMetadata GetPlainMetadata(Metadata metadata)
        {
            PlainMetadata plainMetadata = new PlainMetadata
            {
                Objects = new Dictionary<string, PlainSchema>()
            };

            foreach (var pair in metadata.Objects)
            {
                var plainSchema = new PlainSchema
                {
                    Type = pair.Value.Type,
                    Name = pair.Value.Name,
                    DisplayName = pair.Value.DisplayName,
                    ParentSchema = pair.Value.ParentSchema?.Name,
                    Columns = new Dictionary<string, PlainColumn>(),
                    Functions = new List<PlainFunction>()
                };

                if(pair.Value.FromFunction != null)
                {
                    plainSchema.FromFunction = new PlainFunction
                    {
                        DisplayName = pair.Value.FromFunction.DisplayName,
                        Name = pair.Value.FromFunction.Name
                    };
                }

                foreach (var columnPair in pair.Value.ColumnsMap)
                {
                    plainSchema.Columns.Add(columnPair.Key, new PlainColumn
                    {
                        Name = columnPair.Value.Name,
                        DisplayName = columnPair.Value.DisplayName,
                        IsRequired = columnPair.Value.IsRequired,
                        IsKey = columnPair.Value.IsKey,
                        Type = columnPair.Value.Type,
                        ReferenceSchemaName = columnPair.Value.ReferenceSchema?.Name
                    });
                }

                if(pair.Value.Functions != null)
                foreach(var function in pair.Value.Functions)
                {
                    plainSchema.Functions.Add(new PlainFunction { Name = function.Name, DisplayName = function.DisplayName });
                }

                plainMetadata.Objects.Add(pair.Key, plainSchema);
            }

            return plainMetadata;
        }
    }
}

/*
 * A write-only Json.NET converter that serializes TimeSpan and TimeSpan? values as date-time
 * strings on the first day of year 1.
 */
using System;
using Newtonsoft.Json;

namespace Integration.Odata
{
    public class TimeSpanConverter : JsonConverter
    {
        private const string DefaultDateTimeFormat = @"yyyy'-'MM'-'dd'T'HH':'mm':'ss.FFFFFFFK";

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var timeToWrite = string.Empty;

            if (value is TimeSpan span)
            {
                // A span of 01:30:00.5 gives "0001-01-01T01:30:00.5". K adds nothing because the
                // kind is Unspecified. A span of a day or more moves the date forward, and a
                // negative span throws.
                var dateValue = DateTime.MinValue.Date.Add(span);
                timeToWrite = dateValue.ToString(DefaultDateTimeFormat);
            }

            writer.WriteValue(timeToWrite);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Reading is not supported; Client uses this converter only for serialization.
            throw new NotSupportedException();
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(TimeSpan) || objectType == typeof(TimeSpan?);
        }
    }
}

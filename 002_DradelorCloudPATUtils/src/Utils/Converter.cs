/*
 * Holds shared Json.NET serializer settings and three converters that carry long, double and bool
 * values as JSON strings. Each converter's ReadJson returns null for a JSON null, parses the
 * string it reads, and throws when parsing fails; WriteJson writes null as null and otherwise
 * writes the value's text as a quoted string. A static Singleton on each converter lets callers
 * reuse one instance.
 */
using Dradelor.CloudPAT.Utils.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Globalization;

namespace Dradelor.CloudPAT.Utils.Utils
{
    static class Converter
    {
        /// <summary>
        /// Metadata properties such as $id are treated as ordinary data, date-looking strings stay
        /// strings unless the target type is a date, and dates without an offset are read as UTC.
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            Converters = {
            new IsoDateTimeConverter { DateTimeStyles = DateTimeStyles.AssumeUniversal }
        },
        };
    }

    class ParseStringToLongConverter : JsonConverter
    {
        /// <summary>
        /// Nullable long is accepted too, which is why a JSON null can come back as null.
        /// </summary>
        public override bool CanConvert(Type t) => t == typeof(long) || t == typeof(long?);

        public override object ReadJson(JsonReader reader, Type t, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            var value = serializer.Deserialize<string>(reader);
            long l;
            // Int64.TryParse with default styles accepts a sign and surrounding whitespace, so
            // "-7" gives -7, while "4.2", "" or "1e3" fall through to the exception.
            if (Int64.TryParse(value, out l))
            {
                return l;
            }
            throw new Exception("Cannot unmarshal type long");
        }

        public override void WriteJson(JsonWriter writer, object untypedValue, JsonSerializer serializer)
        {
            if (untypedValue == null)
            {
                serializer.Serialize(writer, null);
                return;
            }
            var value = (long)untypedValue;
            // The number is written quoted, e.g. 42 becomes "42", matching what ReadJson expects.
            serializer.Serialize(writer, value.ToString());
            return;
        }

        /// <summary>
        /// One shared instance; the converter keeps no state between calls.
        /// </summary>
        public static readonly ParseStringToLongConverter Singleton = new ParseStringToLongConverter();
    }

    class ParseStringToDoubleConverter : JsonConverter
    {
        public override bool CanConvert(Type t) => t == typeof(double) || t == typeof(double?);

        public override object ReadJson(JsonReader reader, Type t, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            var value = serializer.Deserialize<string>(reader);
            double d;
            // JSON numbers use a dot as decimal separator whatever the server's culture.
            if (Double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out d))
            {
                // AllowThousands lets "1,234.5" parse to 1234.5, and Float allows exponents such
                // as "1.5e3".
                return d;
            }
            throw new Exception("Cannot unmarshal type double");
        }

        public override void WriteJson(JsonWriter writer, object untypedValue, JsonSerializer serializer)
        {
            if (untypedValue == null)
            {
                serializer.Serialize(writer, null);
                return;
            }
            var value = (double)untypedValue;
            // Written with default formatting and a dot as decimal separator, as ReadJson reads it.
            serializer.Serialize(writer, value.ToString(CultureInfo.InvariantCulture));
            return;
        }

        public static readonly ParseStringToDoubleConverter Singleton = new ParseStringToDoubleConverter();
    }

    class ParseStringToBoolConverter : JsonConverter
    {
        public override bool CanConvert(Type t) => t == typeof(bool) || t == typeof(bool?);

        public override object ReadJson(JsonReader reader, Type t, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            var str = serializer.Deserialize<string>(reader);
            bool b;
            // Boolean.TryParse accepts "true" or "false" in any case with surrounding whitespace;
            // "1" or "yes" throw.
            if (Boolean.TryParse(str, out b))
            {
                return b;
            }
            throw new Exception("Cannot unmarshal type bool");
        }

        public override void WriteJson(JsonWriter writer, object untypedValue, JsonSerializer serializer)
        {
            if (untypedValue == null)
            {
                serializer.Serialize(writer, null);
                return;
            }
            var b = (bool)untypedValue;
            // Always written in lowercase, a form ReadJson parses back.
            var value = b ? "true" : "false";
            serializer.Serialize(writer, value);
            return;
        }

        public static readonly ParseStringToBoolConverter Singleton = new ParseStringToBoolConverter();
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Text;
using MongoDB.Driver;

namespace NationalInstruments.Skyline.DataStore.Providers.Mongo
{
    /// <summary>
    /// Utility class containing methods to build a continuation token from different MongoDB primitive types and to convert them back to filters.
    /// </summary>
    public static class ContinuationToken
    {
        /// <summary>
        /// Token information separator
        /// </summary>
        public const char Separator = '_';

        /// <summary>
        /// Builds a continuation token when only an identifier is needed to sort the returned documents
        /// </summary>
        /// <param name="id">The document identifier</param>
        /// <returns>The continuation token</returns>
        public static string BuildToken(string id)
        {
            return Base64(id);
        }

        /// <summary>
        /// Builds a continuation token with identifier and another field to sort the documents.
        /// </summary>
        /// <param name="value">Original value of the document's property used to sort.</param>
        /// <param name="id">The document identifier</param>
        /// <returns>The continuation token</returns>
        public static string BuildToken(object value, string id)
        {
            // The token layout is "value_id" before encoding, e.g. a value of 2.5 and an id of
            // "abc" give "2.5_abc"; a null value gives "_abc".
            return Base64($"{EncodeValue(value)}{Separator}{id}");
        }

        // Decodes a token used with a string identifier

        /// <summary>
        /// Decodes a token used with a string identifier
        /// </summary>
        public static FilterDefinition<T> DecodeToken<T>(string token, Expression<Func<T, string>> fieldSelector, bool descending = false)
        {
            if (descending)
            {
                // With a descending sort the next page holds the strictly smaller values, so the
                // id from the last page is excluded.
                return Builders<T>.Filter.Lt(fieldSelector, FromBase64(token));
            }

            // The whole token is the id, since BuildToken(string) adds no separator.
            return Builders<T>.Filter.Gt(fieldSelector, FromBase64(token));
        }

        // Decodes a token used with a secondary indexed field of type DateTime

        /// <summary>
        /// Given a token, this method decodes the containing value and id to be used on a query filter by first sorting by the assigned field and then by the document identifier
        /// </summary>
        /// <typeparam name="TDoc">Type of the document being used (i.e EventEntry, ChannelValueEntry, etc.)</typeparam>
        /// <param name="token">The token being sent by the client</param>
        /// <param name="fieldSelector">Expression describing how to retrieve the field value from the document instance.</param>
        /// <param name="tiebreakerSelector">Expression describing how to retrieve the identifier value from the document instance. This field is used to decide the order when the value on the main indexed field is the same in two different documents.</param>
        /// <param name="descending">Indicates whether the filter needs to be in descending mode</param>
        /// <returns>FilterDefinition to be used by Mongo to apply the required offset to reading through continuity</returns>
        public static FilterDefinition<TDoc> DecodeToken<TDoc>(
            string token,
            Expression<Func<TDoc, DateTime>> fieldSelector,
            Expression<Func<TDoc, string>> tiebreakerSelector,
            bool descending = false)
        {
            var segments = GetSegments(token);
            var valueString = segments.Item1;
            var id = segments.Item2;

            // An empty value means a null was encoded, and a DateTime field has no null case to
            // page through.
            if (string.IsNullOrEmpty(valueString))
            {
                throw new ArgumentException("Invalid continuation token.", nameof(token));
            }

            // Ties on the sort field are always broken by ascending id, even when the main sort is
            // descending.
            var tiebreakerFilter = Builders<TDoc>.Filter.Gt(tiebreakerSelector, id);
            var value = Iso8601StringToDateTime(valueString);
            var filter = descending ? Builders<TDoc>.Filter.Lt(fieldSelector, value) : Builders<TDoc>.Filter.Gt(fieldSelector, value);
            // Resume strictly past the last value, or at the same value with a larger id; e.g. a
            // last value of 5 and id "b" match value 6, or value 5 with id "c".
            return filter | (Builders<TDoc>.Filter.Eq(fieldSelector, value) & tiebreakerFilter);
        }

        // Decodes a token used with a secondary indexed field of type double

        /// <summary>
        /// Given a token, this method decodes the containing value and id to be used on a query filter by first sorting by the assigned field and then by the document identifier
        /// </summary>
        /// <typeparam name="TDoc">Type of the document being used (i.e EventEntry, ChannelValueEntry, etc.)</typeparam>
        /// <param name="token">The token being sent by the client</param>
        /// <param name="fieldSelector">Expression describing how to retrieve the field value from the document instance.</param>
        /// <param name="tiebreakerSelector">Expression describing how to retrieve the identifier value from the document instance. This field is used to decide the order when the value on the main indexed field is the same in two different documents.</param>
        /// <param name="descending">Indicates whether the filter needs to be in descending mode</param>
        /// <returns>FilterDefinition to be used by Mongo to apply the required offset to reading through continuity</returns>
        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public static FilterDefinition<TDoc> DecodeToken<TDoc>(
            string token,
            Expression<Func<TDoc, double>> fieldSelector,
            Expression<Func<TDoc, string>> tiebreakerSelector,
            bool descending = false)
        {
            var segments = GetSegments(token);
            var valueString = segments.Item1;
            var id = segments.Item2;

            if (string.IsNullOrEmpty(valueString))
            {
                throw new ArgumentException("Invalid continuation token.", nameof(token));
            }

            var tiebreakerFilter = Builders<TDoc>.Filter.Gt(tiebreakerSelector, id);
            // Parsing uses the current culture, as ToString does in EncodeValue, so a token read
            // under another culture may fail to parse or yield another number.
            var value = double.Parse(valueString);
            var filter = descending ? Builders<TDoc>.Filter.Lt(fieldSelector, value) : Builders<TDoc>.Filter.Gt(fieldSelector, value);
            return filter | (Builders<TDoc>.Filter.Eq(fieldSelector, value) & tiebreakerFilter);
        }

        // Decodes a token used with a secondary indexed field of type string

        /// <summary>
        /// Given a token, this method decodes the containing value and id to be used on a query filter by first sorting by the assigned field and then by the document identifier
        /// </summary>
        /// <typeparam name="TDoc">Type of the document being used (i.e EventEntry, ChannelValueEntry, etc.)</typeparam>
        /// <param name="token">The token being sent by the client</param>
        /// <param name="fieldSelector">Expression describing how to retrieve the field value from the document instance.</param>
        /// <param name="tiebreakerSelector">Expression describing how to retrieve the identifier value from the document instance. This field is used to decide the order when the value on the main indexed field is the same in two different documents.</param>
        /// <param name="descending">Indicates whether the filter needs to be in descending mode</param>
        /// <returns>FilterDefinition to be used by Mongo to apply the required offset to reading through continuity</returns>
        public static FilterDefinition<TDoc> DecodeToken<TDoc>(
            string token,
            Expression<Func<TDoc, string>> fieldSelector,
            Expression<Func<TDoc, string>> tiebreakerSelector,
            bool descending = false)
        {
            var segments = GetSegments(token);
            var valueString = segments.Item1;
            var id = segments.Item2;
            var tiebreakerFilter = Builders<TDoc>.Filter.Gt(tiebreakerSelector, id);

            // An empty value stands for a null field, since EncodeValue writes null as an empty
            // string.
            if (string.IsNullOrEmpty(valueString)) // If the field being used is null in the token, we run a different filter
            {
                // The ascending filter assumes nulls sort before all non-null values, so the page
                // continues with every non-null value and then with the remaining nulls.
                if (!descending)
                {
                    // Since it's field that it can be null, we sort documents that are not null and the ones that are, we sort using the tiebreakder
                    return Builders<TDoc>.Filter.Ne(fieldSelector, null)
                        | (Builders<TDoc>.Filter.Eq(fieldSelector, null) & tiebreakerFilter);
                }

                // Descending puts nulls last, so after a null only nulls with a larger id remain.
                return Builders<TDoc>.Filter.Eq(fieldSelector, null) & tiebreakerFilter;
            }

            // Strings are stored in the token unchanged, so no parsing is needed. Descending puts
            // nulls last, so they follow every smaller value; MongoDB's $lt on a string skips them.
            var filter = descending ? Builders<TDoc>.Filter.Lt(fieldSelector, valueString) | Builders<TDoc>.Filter.Eq(fieldSelector, null) : Builders<TDoc>.Filter.Gt(fieldSelector, valueString);
            return filter | (Builders<TDoc>.Filter.Eq(fieldSelector, valueString) & tiebreakerFilter);
        }

        //// Generic methods

        private static Tuple<string, string> GetSegments(string token)
        {
            string decodedToken = FromBase64(token);
            // The last separator is used because a string value may itself contain '_'; an id
            // containing '_' would therefore be split in the wrong place.
            int separatorIndex = decodedToken.LastIndexOf(Separator);

            if (separatorIndex < 0)
            {
                throw new ArgumentException("Invalid continuation token.", nameof(token));
            }

            // Item1 is the value and Item2 the id; a token made by BuildToken(string) with no '_'
            // in its id is rejected above.
            return new Tuple<string, string>(decodedToken.Substring(0, separatorIndex), decodedToken.Substring(separatorIndex + 1)); // Value, Id
        }

        [SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        private static string EncodeValue(object value)
        {
            // Null becomes an empty value, which the decoders read as a null field or as an
            // invalid token.
            if (value == null)
            {
                return string.Empty;
            }

            var encodingMethods = new Dictionary<Type, Func<string>>
            {
                { typeof(double), () => value.ToString() },
                { typeof(string), () => value as string },
                { typeof(DateTime), () => (value as DateTime?)?.ToString("o") },
            };

            // Only double, string and DateTime are supported; any other type, including int,
            // throws KeyNotFoundException.
            return encodingMethods[value.GetType()]();
        }

        private static bool IsNullable(Type type) => Nullable.GetUnderlyingType(type) != null;

        private static string Base64(string text)
        {
            // Base64 keeps the separator and any non-ASCII characters out of the wire format; the
            // result can contain '+', '/' and '='.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        private static string FromBase64(string base64)
        {
            // Throws FormatException when the token is not valid base64.
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }

        private static string Truncate(string str, int maxLength)
        {
            if (string.IsNullOrEmpty(str))
            {
                return str;
            }

            return str.Substring(0, Math.Min(str.Length, maxLength));
        }

        private static DateTime Iso8601StringToDateTime(string dateTimeString)
        {
            // RoundtripKind keeps the Kind written by the "o" format, so a UTC time comes back as
            // UTC instead of being shifted to local time.
            var isValid = DateTime.TryParse(dateTimeString, null, System.Globalization.DateTimeStyles.RoundtripKind, out var value);

            if (!isValid)
            {
                throw new ArgumentException("DateTime was not a valid ISO8601 string.", nameof(dateTimeString));
            }

            return value;
        }

    }
}

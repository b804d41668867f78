/*
 * Wraps the MongoDB driver with small helpers: turning a BsonDocument into a typed object, parsing
 * ObjectId strings leniently, building regex filters for prefix, suffix and substring matches, and
 * rendering filter, sort and projection definitions as JSON text. BsonExtensions only exposes
 * these as extension methods and forwards every call to BsonUtils, which holds the logic. Every
 * regex helper runs its input through EscapePattern first, so the user's text is matched
 * literally.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;

namespace Prinetia.Mongo
{
    public static class BsonExtensions
    {
        public static T Cast<T>(this BsonDocument document) => BsonUtils.Cast<T>(document);
        public static ObjectId ToObjectId(this string value) => BsonUtils.ToObjectId(value);
        public static bool IsObjectIdEmpty(this string value) => BsonUtils.IsObjectIdEmpty(value);
        public static FilterDefinition<T> StartWith<T>(this FilterDefinitionBuilder<T> builder, FieldDefinition<T> field, string value) => BsonUtils.StartWith(builder, field, value);
        public static FilterDefinition<T> StartWith<T>(this FilterDefinitionBuilder<T> builder, Expression<Func<T, object>> field, string value) => BsonUtils.StartWith(builder, field, value);

        public static FilterDefinition<T> EndWith<T>(this FilterDefinitionBuilder<T> builder, FieldDefinition<T> field, string value) => BsonUtils.EndWith(builder, field, value);
        public static FilterDefinition<T> EndWith<T>(this FilterDefinitionBuilder<T> builder, Expression<Func<T, object>> field, string value) => BsonUtils.EndWith(builder, field, value);

        public static FilterDefinition<T> Contains<T>(this FilterDefinitionBuilder<T> builder, FieldDefinition<T> field, string value) => BsonUtils.Contains(builder, field, value);
        public static FilterDefinition<T> Contains<T>(this FilterDefinitionBuilder<T> builder, Expression<Func<T, object>> field, string value) => BsonUtils.Contains(builder, field, value);

        public static string RenderToJsonString<T>(this FilterDefinition<T> filter) => BsonUtils.RenderToJsonString(filter);
        public static string RenderToJsonString<T>(this SortDefinition<T> sort) => BsonUtils.RenderToJsonString(sort);
        public static string RenderToJsonString<T>(this ProjectionDefinition<T> projection) => BsonUtils.RenderToJsonString(projection);
    }
    /// <summary>
    /// Holds the real logic; internal so callers reach it only through the BsonExtensions methods.
    /// </summary>
    internal static class BsonUtils
    {
        /// <summary>
        /// A null document yields default(T), which is null for classes and zero values for
        /// structs; otherwise it deserializes through the global BsonSerializer and its registered
        /// class maps.
        /// </summary>
        internal static T Cast<T>(BsonDocument document) => document is null ? default! : BsonSerializer.Deserialize<T>(document);
        /// <summary>
        /// Any string that does not parse gives ObjectId.Empty instead of throwing, so callers must
        /// check the result.
        /// </summary>
        internal static ObjectId ToObjectId(string value) => ObjectId.TryParse(value, out ObjectId result) ? result : ObjectId.Empty;
        /// <summary>
        /// True both for text that fails to parse and for text that parses to ObjectId.Empty, and
        /// callers cannot tell these apart; this goes through the ToObjectId extension and back
        /// into this class.
        /// </summary>
        internal static bool IsObjectIdEmpty(string value) => value.ToObjectId() == ObjectId.Empty;

        /// <summary>
        /// Anchors the escaped value at the start; for example "a.b" becomes ^a\.b, which matches
        /// "a.bc" but not "axb"; no regex options are set, so the match is case-sensitive.
        /// </summary>
        internal static FilterDefinition<T> StartWith<T>(FilterDefinitionBuilder<T> builder,FieldDefinition<T> field, string value) => builder.Regex(field, new BsonRegularExpression($"^{EscapePattern(value)}"));
        internal static FilterDefinition<T> StartWith<T>(FilterDefinitionBuilder<T> builder, Expression<Func<T, object>> field, string value) => builder.Regex(field, new BsonRegularExpression($"^{EscapePattern(value)}"));

        /// <summary>
        /// Anchors at the end instead, so "a.b" becomes a\.b$.
        /// </summary>
        internal static FilterDefinition<T> EndWith<T>(FilterDefinitionBuilder<T> builder, FieldDefinition<T> field, string value) => builder.Regex(field, new BsonRegularExpression($"{EscapePattern(value)}$"));
        internal static FilterDefinition<T> EndWith<T>(FilterDefinitionBuilder<T> builder, Expression<Func<T, object>> field, string value) => builder.Regex(field, new BsonRegularExpression($"{EscapePattern(value)}$"));

        /// <summary>
        /// Has no anchors, so the value may appear anywhere in the field; a null or empty value
        /// matches any string field.
        /// </summary>
        internal static FilterDefinition<T> Contains<T>(FilterDefinitionBuilder<T> builder, FieldDefinition<T> field, string value) => builder.Regex(field, new BsonRegularExpression($"{EscapePattern(value)}"));
        internal static FilterDefinition<T> Contains<T>(FilterDefinitionBuilder<T> builder, Expression<Func<T, object>> field, string value) => builder.Regex(field, new BsonRegularExpression($"{EscapePattern(value)}"));

        /// <summary>
        /// Null is treated as empty text, so the anchored forms become ^ or $ and match every
        /// string value.
        /// </summary>
        private static string EscapePattern(string value) => Regex.Escape(value ?? string.Empty);


        /// <summary>
        /// Resolves the serializer for T from the global registry, renders the definition to a
        /// BsonDocument and returns ToJson text; the sort and projection overloads below follow the
        /// same steps.
        /// </summary>
        internal static string RenderToJsonString<T>(FilterDefinition<T> filter)
        {
            // A null definition gives an empty string rather than throwing, so callers that only
            // log the text need no null check.
            if (filter is null) return string.Empty;

            var registry = BsonSerializer.SerializerRegistry;
            var serializer = registry.GetSerializer<T>();

            var args = new RenderArgs<T>
            {
                DocumentSerializer = serializer,
                SerializerRegistry = registry
            };
            var render = filter.Render(args);
            return render.ToJson();
        }
        internal static string RenderToJsonString<T>(SortDefinition<T> sort)
        {
            if (sort is null) return string.Empty;

            var registry = BsonSerializer.SerializerRegistry;
            var serializer = registry.GetSerializer<T>();

            var args = new RenderArgs<T>
            {
                DocumentSerializer = serializer,
                SerializerRegistry = registry
            };
            var render = sort.Render(args);
            return render.ToJson();
        }
        internal static string RenderToJsonString<T>(ProjectionDefinition<T> projection)
        {
            if (projection is null) return string.Empty;

            var registry = BsonSerializer.SerializerRegistry;
            var serializer = registry.GetSerializer<T>();

            var args = new RenderArgs<T>
            {
                DocumentSerializer = serializer,
                SerializerRegistry = registry
            };
            var render = projection.Render(args);
            return render.ToJson();
        }
    }
}

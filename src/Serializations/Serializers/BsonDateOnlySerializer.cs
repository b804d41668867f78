/*
 * Stores DateOnly values as BSON strings in yyyy-MM-dd form and parses them back with the same
 * exact pattern.
 */
using Prinetia.Helpers.Extensions;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;

namespace Prinetia.Mongo.Serializations.Serializers;

internal sealed class BsonDateOnlySerializer : SerializerBase<DateOnly>
{
    public override void Serialize(BsonSerializationContext context, BsonSerializationArgs args, DateOnly value)
    {
        context.Writer.WriteString(value.ToString("yyyy-MM-dd"));
    }

    public override DateOnly Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
    {
        // ReadString is called unconditionally, so the stored value must be a BSON string.
        return ConvertUtils.GetDateOnlyExact(context.Reader.ReadString(), "yyyy-MM-dd", default);
    }
}

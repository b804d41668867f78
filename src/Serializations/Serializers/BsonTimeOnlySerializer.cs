/*
 * Stores TimeOnly values as BSON strings and parses them back with the same exact pattern.
 */
using Prinetia.Helpers.Extensions;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;

namespace Prinetia.Mongo.Serializations.Serializers;

internal sealed class BsonTimeOnlySerializer : SerializerBase<TimeOnly>
{
    public override void Serialize(BsonSerializationContext context, BsonSerializationArgs args, TimeOnly value)
    {
        // Writing uses the 24-hour HH:mm:ss pattern, so fractional seconds are not stored.
        context.Writer.WriteString(value.ToString("HH:mm:ss"));
    }

    public override TimeOnly Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
    {
        // ReadString is called unconditionally, so the stored value must be a BSON string.
        return ConvertUtils.GetTimeOnlyExact(context.Reader.ReadString(), "HH:mm:ss", default);
    }
}

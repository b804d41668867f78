/*
 * Writes DateTime as a yyyy-MM-dd HH:mm:ss string, which drops fractional seconds and the Kind. On
 * read it accepts that string or a native BSON date.
 */
using Prinetia.Helpers.Extensions;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;

namespace Prinetia.Mongo.Serializations.Serializers;

internal sealed class BsonDateTimeSerializer : StructSerializerBase<DateTime>
{
    public override void Serialize(BsonSerializationContext context, BsonSerializationArgs args, DateTime value)
    {
        context.Writer.WriteString(value.ToString("yyyy-MM-dd HH:mm:ss"));
    }

    public override DateTime Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
    {
        // A stored native BSON DateTime is read by the driver's standard DateTimeSerializer
        // instead of being parsed as text.
        if (context.Reader.CurrentBsonType == BsonType.DateTime)
            return new DateTimeSerializer().Deserialize(context, args);

        return ConvertUtils.GetDateTimeExact(context.Reader.ReadString(), "yyyy-MM-dd HH:mm:ss", default);
    }
}

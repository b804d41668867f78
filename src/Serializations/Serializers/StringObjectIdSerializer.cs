/*
 * Maps a string property to BSON. It always writes a string but accepts either a stored ObjectId
 * or a string on read.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;

namespace Prinetia.Mongo.Serializations.Serializers;

public sealed class StringObjectIdSerializer : SerializerBase<string>
{
    public override void Serialize(BsonSerializationContext context, BsonSerializationArgs args, string value)
    {
        context.Writer.WriteString(value);
    }

    public override string Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args)
    {
        // An ObjectId is turned into its 24-character hex text, so both stored forms come back as
        // a .NET string.
        if (context.Reader.CurrentBsonType == BsonType.ObjectId)
            return context.Reader.ReadObjectId().ToString();
        return context.Reader.ReadString();
    }
}

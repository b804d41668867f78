/*
 * Mongo entity that adds a single long counter to MongoEntity's fields.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace Prinetia.Mongo.Entities;
[BsonIgnoreExtraElements]
public sealed class CodeGenerate : MongoEntity
{
    public long Count { get; set; }
}

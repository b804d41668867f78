/*
 * Base document type for every repository and service entity: audit names and dates, Code, Status
 * and a string Id. BsonIgnoreExtraElements lets stored fields with no matching property be skipped
 * on read, and the nullable strings are left out of the document when unset.
 */
using Prinetia.Mongo.Serializations.Serializers;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson.Serialization.IdGenerators;

namespace Prinetia.Mongo.Entities;

[BsonIgnoreExtraElements]
public class MongoEntity
{
    [BsonIgnoreIfNull]
    [BsonIgnoreIfDefault]
    public virtual string Name { get; set; }

    [BsonIgnoreIfNull]
    [BsonIgnoreIfDefault]
    public virtual string Description { get; set; }

    [BsonIgnoreIfNull]
    [BsonIgnoreIfDefault]
    public string CreatedBy { get; set; }
    public DateTime CreatedDate { get; set; }

    [BsonIgnoreIfNull]
    [BsonIgnoreIfDefault]
    public string LastModifiedBy { get; set; }
    public DateTime LastModified { get; set; }

    /// <summary>
    /// Id starts as an empty string, which StringObjectIdGenerator treats as empty, so an id is
    /// generated for it when a document is inserted.
    /// </summary>
    [BsonId(IdGenerator = typeof(StringObjectIdGenerator))]
    [BsonSerializer(SerializerType = typeof(StringObjectIdSerializer))]
    public string Id { get; set; } = string.Empty;
    public virtual string Code { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}

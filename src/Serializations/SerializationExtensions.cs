/*
 * Registers the custom DateOnly, TimeOnly and DateTime BSON serializers globally, then registers a
 * convention pack that renames members.
 */
using MongoDB.Bson.Serialization.Conventions;
using Prinetia.Mongo.Serializations.Serializers;
using Prinetia.Mongo.Serializations.Conventions;
using MongoDB.Bson.Serialization;

namespace Prinetia.Mongo.Serializations;

internal static class SerializationExtensions
{
    internal static void ConfigureBson(this IServiceCollection services)
    {
        // Each registration has its own try, so an exception from one still lets the later
        // serializers and the convention register.
        try
        {
            BsonSerializer.TryRegisterSerializer(new BsonDateOnlySerializer());
        }
        catch
        {

        }

        try
        {
            BsonSerializer.TryRegisterSerializer(new BsonTimeOnlySerializer());
        }
        catch
        {

        }

        try
        {
            BsonSerializer.TryRegisterSerializer(new BsonDateTimeSerializer());
        }
        catch
        {

        }

        ConventionPack pack =
        [
           new SnakeCaseConvention()
        ];

        // The filter _ => true applies the pack to every type.
        ConventionRegistry.Register("snake_case", pack, _ => true);
    }
}

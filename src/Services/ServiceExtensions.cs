/*
 * Registers the open generic MongoService types for both IMongoService interfaces as scoped, so
 * one instance exists per scope and closed type.
 */
using Prinetia.Mongo.Abstractions;
using MongoDB.Driver;

namespace Prinetia.Mongo.Services;

internal static class ServiceExtensions
{
    internal static void ConfigureMongoServices(this IServiceCollection services)
    {
        services.AddScoped(typeof(IMongoService<>), typeof(MongoService<>));
        services.AddScoped(typeof(IMongoService<,>), typeof(MongoService<,>));
    }
}

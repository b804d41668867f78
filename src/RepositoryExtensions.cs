/*
 * Maps the open generic repository interface to its implementation as scoped, one instance per
 * scope per entity type.
 */
using Prinetia.Mongo.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace Prinetia.Mongo
{
    static class RepositoryExtensions
    {
        internal static void ConfigureRepositories(this IServiceCollection services)
        {
            services.AddScoped(typeof(IMongoRepository<>), typeof(MongoRepository<>));
        }
    }
}

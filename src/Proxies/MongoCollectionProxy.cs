using Prinetia.Mongo.Abstractions;
using MongoDB.Driver;

namespace Prinetia.Mongo.Proxies;

/// <summary>
/// Hands out the collection of the factory's database that holds a type, named by the type's name
/// in snake_case (CodeGenerate is kept in code_generate).
/// </summary>
internal static class MongoCollectionProxy<TDocument>
{
    internal static async Task<IMongoCollection<T>> Create<T>(IMongoFactory factory)
        => (await factory.CreateDatabase()).GetCollection<T>(typeof(T).Name.ToRegular());
}

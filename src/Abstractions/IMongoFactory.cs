/*
 * Asynchronous factory contract that supplies a MongoDB client, database and typed collections.
 */
using Prinetia.Mongo.Entities;
using MongoDB.Driver;

namespace Prinetia.Mongo.Abstractions;

public interface IMongoFactory
{
    Task<IMongoClient> CreateClient();
    Task<IMongoDatabase> CreateDatabase();
    Task<IMongoCollection<T>> CreateCollection<T>();
}

/*
 * Supplies the app with one MongoClient, configured from two keyed string services that hold the
 * connection string and the database name. The client is built lazily with a large connection
 * pool, secondary-preferred reads and every registered IEventSubscriber attached. CreateDatabase
 * goes through CreateClient, and CreateCollection passes this factory to MongoCollectionProxy, so
 * they all share that client. Dispose releases it only if it was ever built.
 */
using Prinetia.Mongo.Abstractions;
using Prinetia.Mongo.Proxies;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using MongoDB.Driver;
using MongoDB.Driver.Core.Configuration;
using MongoDB.Driver.Core.Events;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Prinetia.Mongo
{
    internal sealed class MongoFactory : IMongoFactory, IDisposable
    {
        private readonly IServiceProvider _provider;
        /// <summary>
        /// Lazy's default mode is thread-safe, so concurrent first calls still build only one
        /// client.
        /// </summary>
        private readonly Lazy<MongoClient> _client;
        private readonly string _connection_string;
        private readonly string _database;
        public MongoFactory(IServiceProvider provider)
        {
            _provider = provider;
            // GetRequiredKeyedService throws if the key is not registered, so a missing setting
            // fails when the factory is constructed.
            _connection_string = provider.GetRequiredKeyedService<string>("mongo__connection_string");
            _database = provider.GetRequiredKeyedService<string>("mongo__database");
            _client = new Lazy<MongoClient>(() => GetMongoClient(_provider));
        }

        public async Task<IMongoClient> CreateClient()
        {
            // One MongoClient, with its connection pool, is built on the first call and shared after.
            return _client.Value;
        }

        public void Dispose()
        {
            // Checking IsValueCreated avoids building a client just to dispose it.
            if (_client.IsValueCreated) _client.Value.Dispose();
        }

        public  async Task<IMongoCollection<T>> CreateCollection<T>()
        {
            return await MongoCollectionProxy<T>.Create<T>(this);
        }

        public async Task<IMongoDatabase> CreateDatabase()
        {
            IMongoClient client = await CreateClient();
            IMongoDatabase database = client.GetDatabase(_database);
            return database;
        }

        private MongoClient GetMongoClient(IServiceProvider provider)
        {
            IEnumerable<IEventSubscriber> subscribers = provider.GetServices<IEventSubscriber>();
            MongoClientSettings settings = MongoClientSettings.FromConnectionString(_connection_string);
            // Up to 512 pooled connections per server for the client created here.
            settings.MaxConnectionPoolSize = 512;
            // Reads go to a secondary when one is available and to the primary otherwise.
            settings.ReadPreference = ReadPreference.SecondaryPreferred;
            // Runs when the driver builds the cluster, attaching each subscriber resolved above to
            // the driver's events.
            settings.ClusterConfigurator = builder =>
            {
                foreach (IEventSubscriber subscriber in subscribers)
                {
                    builder.Subscribe(subscriber);
                }
            };
            return new MongoClient(settings);
        }
    }
}

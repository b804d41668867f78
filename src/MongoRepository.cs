/*
 * Exposes a MongoDB collection of entities of type T through async operations for reading,
 * counting, updating, upserting, deleting, bulk writing and creating indexes. Every public
 * operation first awaits GetCollection, which asks the IMongoFactory resolved in the constructor
 * for the collection, and then makes one driver call, or a loop of calls in the chunked bulk
 * helpers. Most operations come in pairs that take either a lambda expression or a driver
 * FilterDefinition and are otherwise identical. Sorted, paged and positional reads go through the
 * private CreateFluent helpers, which build the find and apply the optional sort before callers
 * add skip and limit.
 */
using Prinetia.Mongo.Abstractions;
using Prinetia.Mongo.Entities;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Driver;
using System.Linq.Expressions;

namespace Prinetia.Mongo
{
    public class MongoRepository<T> : IMongoRepository<T> where T : MongoEntity
    {
        /// <summary>
        /// The only state the repository holds, and every operation reaches the database through
        /// it; it is set once and never replaced.
        /// </summary>
        private readonly IMongoFactory factory;

        /// <summary>
        /// GetRequiredService throws when no IMongoFactory is registered, so a missing registration
        /// fails here at construction rather than on the first query.
        /// </summary>
        public MongoRepository(IServiceProvider provider)
        {
            factory = provider.GetRequiredService<IMongoFactory>();
        }

        /// <summary>
        /// Called afresh by every operation, so whatever the factory does to produce the collection
        /// runs once per call.
        /// </summary>
        public async Task<IMongoCollection<T>> GetCollection() 
            => await factory.CreateCollection<T>();

        /// <summary>
        /// Drains the distinct-values cursor completely into a list, so every distinct value of the
        /// field among matching documents is held in memory at once.
        /// </summary>
        public async Task<List<TField>> Distinct<TField>(FieldDefinition<T, TField> field, FilterDefinition<T> filter, CancellationToken cancellation = default) 
            => await (await (await GetCollection()).DistinctAsync(field, filter, cancellationToken: cancellation)).ToListAsync(cancellation);

        public async Task<List<TField>> Distinct<TField>(FieldDefinition<T, TField> field, Expression<Func<T, bool>> filter, CancellationToken cancellation = default) 
            => await (await (await GetCollection()).DistinctAsync(field, filter, cancellationToken: cancellation)).ToListAsync(cancellation);


        /// <summary>
        /// Without a sort the order of the returned documents is whatever the server yields, and
        /// every match is loaded into the list.
        /// </summary>
        public async Task<List<T>> GetByExpression(Expression<Func<T, bool>> filter, SortDefinition<T> sort = null, CancellationToken cancellation = default)
        {
            var response = await CreateFluent(filter, sort);
            var results = await response.ToListAsync(cancellation);
            return results;
        }

        public async Task<List<T>> GetByExpression(FilterDefinition<T> filter, SortDefinition<T> sort = null, CancellationToken cancellation = default)
        {
            var response = await CreateFluent(filter, sort);
            var results = await response.ToListAsync(cancellation);
            return results;
        }

        /// <summary>
        /// Pages are 1-based: page 3 with quantity 20 skips 40 and returns documents 41 to 60,
        /// while page 0 or 1 both skip 0 because of the Math.Max clamp. Stable pages need a sort
        /// that orders documents uniquely.
        /// </summary>
        public async Task<List<T>> GetPagingByExpression(int page, int quantity, Expression<Func<T, bool>> filter, SortDefinition<T> sort = null, CancellationToken cancellation = default)
        {
            var skip = Math.Max(0, page - 1) * quantity;
            var response = await CreateFluent(filter, sort);
            var results = await response.Skip(skip).Limit(quantity).ToListAsync(cancellation);
            return results;
        }
        public async Task<List<T>> GetPagingByExpression(int page, int quantity, FilterDefinition<T> filter, SortDefinition<T> sort = null, CancellationToken cancellation = default)
        {
            var skip = Math.Max(0, page - 1) * quantity;
            var response = await CreateFluent(filter, sort);
            var results = await response.Skip(skip).Limit(quantity).ToListAsync(cancellation);
            return results;
        }

        /// <summary>
        /// Position is 1-based: position 1 skips 0 and returns the first match, position 3 skips 2
        /// and returns the third. Returns the default of T, null for this class constraint, when
        /// fewer documents match than the position asks for.
        /// </summary>
        public async Task<T> GetSingleByExpression(Expression<Func<T, bool>> filter, SortDefinition<T> sort = null, int position = 1, CancellationToken cancellation = default)
        {
            var response = await CreateFluent(filter, sort);
            var result = await response.Skip(position - 1).Limit(1).FirstOrDefaultAsync(cancellation);
            return result;
        }

        public async Task<T> GetSingleByExpression(FilterDefinition<T> filter, SortDefinition<T> sort = null, int position = 1, CancellationToken cancellation = default)
        {
            var response = await CreateFluent(filter, sort);
            var result = await response.Skip(position - 1).Limit(1).FirstOrDefaultAsync(cancellation);
            return result;
        }

        /// <summary>
        /// Uses the collection's estimated count from metadata, so it takes no filter and can
        /// differ from an exact count of the documents.
        /// </summary>
        public async Task<long> Count(CancellationToken cancellation = default)
            => await (await GetCollection()).EstimatedDocumentCountAsync(cancellationToken: cancellation);

        /// <summary>
        /// The cast turns the expression into a FilterDefinition, which this CountAsync overload
        /// takes.
        /// </summary>
        public async Task<long> Count(Expression<Func<T,bool>> filter, CancellationToken cancellation = default)
            => await (await GetCollection()).CountAsync((FilterDefinition<T>)filter, cancellationToken: cancellation);

        public async Task<long> Count(FilterDefinition<T> filter, CancellationToken cancellation = default)
            => await (await GetCollection()).CountAsync(filter, cancellationToken: cancellation);


        /// <summary>
        /// Changes at most the first matching document; the update result is discarded, so callers
        /// cannot tell whether anything matched or changed.
        /// </summary>
        public async Task UpdateOne(Expression<Func<T, bool>> filter, UpdateDefinition<T> update,CancellationToken cancellation = default)
            => await (await GetCollection()).UpdateOneAsync(filter, update, cancellationToken: cancellation);

        public async Task UpdateOne(FilterDefinition<T> filter, UpdateDefinition<T> update, CancellationToken cancellation = default)
            => await (await GetCollection()).UpdateOneAsync(filter, update, cancellationToken: cancellation);


        /// <summary>
        /// With IsUpsert, a filter that matches nothing makes the server insert a new document
        /// built from the filter's equality fields plus the update.
        /// </summary>
        public async Task UpsertOne(Expression<Func<T, bool>> filter, UpdateDefinition<T> update, CancellationToken cancellation = default)
            => await (await GetCollection()).UpdateOneAsync(filter, update, new UpdateOptions { IsUpsert = true }, cancellation);

        public async Task UpsertOne(FilterDefinition<T> filter, UpdateDefinition<T> update, CancellationToken cancellation = default)
            => await (await GetCollection()).UpdateOneAsync(filter, update, new UpdateOptions { IsUpsert = true }, cancellation);


        /// <summary>
        /// ReturnDocument.After yields the document as it is after the update, Before as it was;
        /// either way the result is null when nothing matches, because no upsert is requested.
        /// </summary>
        public async Task<T> FindOneUpdate(Expression<Func<T, bool>> filter, UpdateDefinition<T> update, ReturnDocument @return = ReturnDocument.After, CancellationToken cancellation = default)
        {
            var collection = await GetCollection();
            var options = new FindOneAndUpdateOptions<T, T> { ReturnDocument = @return };
            return await collection.FindOneAndUpdateAsync(filter, update, options, cancellation);
        }

        public async Task<T> FindOneUpdate(FilterDefinition<T> filter, UpdateDefinition<T> update, ReturnDocument @return = ReturnDocument.After, CancellationToken cancellation = default)
        {
            var collection = await GetCollection();
            var options = new FindOneAndUpdateOptions<T, T> { ReturnDocument = @return };
            return await collection.FindOneAndUpdateAsync(filter, update, options, cancellation);
        }

        /// <summary>
        /// When no document matches, one is inserted; with ReturnDocument.Before the result is then
        /// null, since no earlier document existed, while After returns the inserted one.
        /// </summary>
        public async Task<T> FindOneUpsert(Expression<Func<T, bool>> filter, UpdateDefinition<T> update, ReturnDocument @return = ReturnDocument.After, CancellationToken cancellation = default)
        {
            var collection = await GetCollection();
            var options = new FindOneAndUpdateOptions<T, T> { IsUpsert = true, ReturnDocument = @return };
            return await collection.FindOneAndUpdateAsync(filter, update, options, cancellation);
        }

        public async Task<T> FindOneUpsert(FilterDefinition<T> filter, UpdateDefinition<T> update, ReturnDocument @return = ReturnDocument.After, CancellationToken cancellation = default)
        {
            var collection = await GetCollection();
            var options = new FindOneAndUpdateOptions<T, T> { IsUpsert = true, ReturnDocument = @return };
            return await collection.FindOneAndUpdateAsync(filter, update, options, cancellation);
        }


        /// <summary>
        /// Removes the first matching document and returns it as it was before deletion, or null
        /// when nothing matches.
        /// </summary>
        public async Task<T> FindOneDelete(Expression<Func<T, bool>> filter, CancellationToken cancellation = default)
            => await (await GetCollection()).FindOneAndDeleteAsync(filter, cancellationToken: cancellation);

        public async Task<T> FindOneDelete(FilterDefinition<T> filter, CancellationToken cancellation = default)
            => await (await GetCollection()).FindOneAndDeleteAsync(filter, cancellationToken: cancellation);


        public async Task UpdateMany(Expression<Func<T, bool>> filter, UpdateDefinition<T> update, CancellationToken cancellation = default)
            => await (await GetCollection()).UpdateManyAsync(filter, update, cancellationToken: cancellation);

        public async Task UpdateMany(FilterDefinition<T> filter, UpdateDefinition<T> update, CancellationToken cancellation = default)
            => await (await GetCollection()).UpdateManyAsync(filter, update, cancellationToken: cancellation);


        /// <summary>
        /// Updates every matching document; when none match, the upsert inserts exactly one new
        /// document.
        /// </summary>
        public async Task UpsertMany(Expression<Func<T, bool>> filter, UpdateDefinition<T> update, CancellationToken cancellation = default)
            => await (await GetCollection()).UpdateManyAsync(filter, update, new UpdateOptions { IsUpsert = true }, cancellation);

        public async Task UpsertMany(FilterDefinition<T> filter, UpdateDefinition<T> update, CancellationToken cancellation = default)
            => await (await GetCollection()).UpdateManyAsync(filter, update, new UpdateOptions { IsUpsert = true }, cancellation);


        

        public async Task InsertOne(T entity, CancellationToken cancellation = default)
            => await (await GetCollection()).InsertOneAsync(entity, cancellationToken: cancellation);

        public async Task InsertMany(List<T> entities, CancellationToken cancellation = default)
            => await (await GetCollection()).InsertManyAsync(entities, cancellationToken: cancellation);


        /// <summary>
        /// Matches on the entity's own Id, so an entity whose Id is not stored replaces nothing and
        /// raises no error, since no upsert is requested.
        /// </summary>
        public async Task ReplaceOne(T entity, CancellationToken cancellation = default)
        {
            var collection = await GetCollection();
            var filter = Builders<T>.Filter.Eq(x => x.Id, entity.Id);
            await collection.ReplaceOneAsync(filter, entity, cancellationToken: cancellation);
        }

        /// <summary>
        /// Replaces the first document whose Code equals the given code; the server does not let a
        /// replacement change the stored _id, so the entity's Id must agree with the matched
        /// document.
        /// </summary>
        public async Task ReplaceOne(string code, T entity, CancellationToken cancellation = default)
        {
            var collection = await GetCollection();
            var filter = Builders<T>.Filter.Eq(x => x.Code, code);
            await collection.ReplaceOneAsync(filter, entity, cancellationToken: cancellation);
        }


        /// <summary>
        /// The write models are sent as one call with default bulk options, under which the driver
        /// runs them in order.
        /// </summary>
        public async Task BulkWrite(List<WriteModel<T>> requests, CancellationToken cancellation = default)
            => await (await GetCollection()).BulkWriteAsync(requests, cancellationToken: cancellation);

        /// <summary>
        /// Splits requests into chunks of size and sends each chunk as its own bulk write, awaiting
        /// one before building the next: 250 requests with size 100 give writes of 100, 100 and 50.
        /// An empty list sends nothing, and a size of zero or less makes Chunk throw. A failing
        /// chunk stops the loop, and chunks already sent stay written.
        /// </summary>
        public async Task BulkUpsert<TModel>(List<TModel> requests, Func<TModel, Expression<Func<T, bool>>> filter, Func<TModel, UpdateDefinition<T>> mapper, int size, CancellationToken cancellation = default)
        {
            var collection = await GetCollection();
            var chunks = requests.Chunk(size);
            foreach (TModel[] items in chunks)
            {
                // For each element the mapper is invoked before the filter, and each element
                // becomes one upserting single-document update.
                var writes = items
                    .Select(element => new { element, update = mapper.Invoke(element) })
                    .Select(v => new UpdateOneModel<T>(filter.Invoke(v.element), v.update) { IsUpsert = true } )
                    .ToList();

                await collection.BulkWriteAsync(writes, cancellationToken: cancellation);
            }
        }

        /// <summary>
        /// Same chunking as BulkUpsert, but IsUpsert is false, so an element whose filter matches
        /// nothing writes nothing.
        /// </summary>
        public async Task BulkUpdateOne<TModel>(List<TModel> requests, Func<TModel, Expression<Func<T, bool>>> filter, Func<TModel, UpdateDefinition<T>> mapper, int size, CancellationToken cancellation = default)
        {
            var collection = await GetCollection();
            var chunks = requests.Chunk(size);
            foreach (TModel[] items in chunks)
            {
                var writes = items
                    .Select(element => new { element, update = mapper.Invoke(element) })
                    .Select(v => new UpdateOneModel<T>(filter.Invoke(v.element), v.update) { IsUpsert = false })
                    .ToList();

                await collection.BulkWriteAsync(writes, cancellationToken: cancellation);
            }
        }

        /// <summary>
        /// Each element becomes a multi-document update, so a single request can change every
        /// document its filter matches; nothing is inserted when there is no match.
        /// </summary>
        public async Task BulkUpdateMany<TModel>(List<TModel> requests, Func<TModel, Expression<Func<T, bool>>> filter, Func<TModel, UpdateDefinition<T>> mapper, int size, CancellationToken cancellation = default)
        {
            var collection = await GetCollection();
            var chunks = requests.Chunk(size);
            foreach (TModel[] items in chunks)
            {
                var writes = items
                    .Select(element => new { element, update = mapper.Invoke(element) })
                    .Select(v => new UpdateManyModel<T>(filter.Invoke(v.element), v.update) { IsUpsert = false })
                    .ToList();

                await collection.BulkWriteAsync(writes, cancellationToken: cancellation);
            }
        }

        /// <summary>
        /// Removes at most the first matching document; the delete result, including the deleted
        /// count, is discarded.
        /// </summary>
        public async Task DeleteOne(Expression<Func<T, bool>> filter, CancellationToken cancellation = default)
            => await (await GetCollection()).DeleteOneAsync(filter, cancellation);

        public async Task DeleteOne(FilterDefinition<T> filter, CancellationToken cancellation = default)
            => await (await GetCollection()).DeleteOneAsync(filter, cancellation);


        /// <summary>
        /// Removes every matching document; a filter that matches everything empties the collection
        /// but keeps it and its indexes.
        /// </summary>
        public async Task DeleteMany(Expression<Func<T, bool>> filter, CancellationToken cancellation = default)
            => await (await GetCollection()).DeleteManyAsync(filter, cancellation);

        public async Task DeleteMany(FilterDefinition<T> filter, CancellationToken cancellation = default)
            => await (await GetCollection()).DeleteManyAsync(filter, cancellation);


        /// <summary>
        /// The spare flag feeds Sparse, so a sparse index only holds entries for documents that
        /// contain the indexed fields.
        /// </summary>
        public async Task CreateIndex(string name, IndexKeysDefinition<T> definition, bool spare = false, CancellationToken cancellation = default)
        {
            var collection = await GetCollection();
            var options = new CreateIndexOptions { Name = name, Sparse = spare };
            // The null argument means no extra index-creation options beyond those in the model.
            await collection.Indexes.CreateOneAsync(new CreateIndexModel<T>(definition, options), null, cancellation);
        }

        /// <summary>
        /// Every index built by this overload is non-sparse, and all of them are sent to the server
        /// in a single request.
        /// </summary>
        public async Task CreateIndexes(List<(string name, IndexKeysDefinition<T> definition)> definitions, CancellationToken cancellation = default)
        {
            var collection = await GetCollection();
            var models = new List<CreateIndexModel<T>>();
            foreach ((string name, IndexKeysDefinition<T> definition) in definitions)
            {
                var options = new CreateIndexOptions { Name = name, Sparse = false };
                models.Add(new CreateIndexModel<T>(definition, options));
            }
            await collection.Indexes.CreateManyAsync(models, cancellation);
        }

        /// <summary>
        /// Like the two-field overload, but each tuple chooses its own Sparse value through spare.
        /// </summary>
        public async Task CreateIndexes(List<(string name, IndexKeysDefinition<T> definition, bool spare )> definitions, CancellationToken cancellation = default)
        {
            var collection = await GetCollection();
            var models = new List<CreateIndexModel<T>>();
            foreach ((string name, IndexKeysDefinition<T> definition, bool spare) in definitions)
            {
                var options = new CreateIndexOptions { Name = name, Sparse = spare };
                models.Add(new CreateIndexModel<T>(definition, options));
            }
            await collection.Indexes.CreateManyAsync(models, cancellation);
        }


        /// <summary>
        /// AllowDiskUse lets the server spill large sorts to temporary files instead of failing at
        /// its in-memory sort limit. The returned find has not run yet; callers add skip, limit and
        /// the terminal call.
        /// </summary>
        private async Task<IFindFluent<T, T>> CreateFluent(Expression<Func<T, bool>> filter, SortDefinition<T> sort)
        {
            var collection = await GetCollection();
            var response = collection.Find(filter, new FindOptions { AllowDiskUse = true });
            // With a null sort no ordering is applied and the server's natural order decides
            // paging and position.
            if (sort != null)
            {
                response.Sort(sort);
            }
            return response;
        }

        /// <summary>
        /// Identical to the expression overload, for callers that build filters with the driver's
        /// builders.
        /// </summary>
        private async Task<IFindFluent<T, T>> CreateFluent(FilterDefinition<T> filter, SortDefinition<T> sort)
        {
            var collection = await GetCollection();
            var response = collection.Find(filter, new FindOptions { AllowDiskUse = true });
            if (sort != null)
            {
                response.Sort(sort);
            }
            return response;
        }

        

    }

}

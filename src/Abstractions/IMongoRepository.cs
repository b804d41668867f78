/*
 * Declares the data-access contract for one collection of MongoEntity-derived documents: reads,
 * counts, updates and upserts, find-and-modify calls, inserts, replaces, bulk writes, deletes and
 * index creation. Most operations come in pairs, one taking a LINQ predicate and one a driver
 * FilterDefinition, so callers can use whichever form they already hold. Every call is
 * asynchronous, most accept an optional cancellation token, and GetCollection hands back the
 * underlying driver collection for anything the contract lacks.
 */
using System.Linq.Expressions;
using Prinetia.Helpers;
using Prinetia.Helpers.Extensions;
using Prinetia.Mongo.Entities;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;

namespace Prinetia.Mongo.Abstractions;

public interface IMongoRepository<T> where T : MongoEntity
{
    /// <summary>
    /// Returns the raw driver collection as a task, in the same asynchronous shape as
    /// IMongoFactory.CreateCollection.
    /// </summary>
    Task<IMongoCollection<T>> GetCollection();
    /// <summary>
    /// Returns the distinct values of one field among matching documents; TField fixes the element
    /// type of the returned list. The field comes first and the filter second here.
    /// </summary>
    Task<List<TField>> Distinct<TField>(FieldDefinition<T, TField> field, FilterDefinition<T> filter, CancellationToken cancellation = default);
    Task<List<TField>> Distinct<TField>(FieldDefinition<T, TField> field, Expression<Func<T, bool>> filter, CancellationToken cancellation = default);
    /// <summary>
    /// The sort argument defaults to null, so an unsorted read is expressed by leaving it out.
    /// </summary>
    Task<List<T>> GetByExpression(Expression<Func<T, bool>> filter, SortDefinition<T> sort = default, CancellationToken cancellation = default);
    Task<List<T>> GetByExpression(FilterDefinition<T> filter, SortDefinition<T> sort = default, CancellationToken cancellation = default);
    /// <summary>
    /// page and quantity have no defaults, and the signature sets no range or numbering base for
    /// them, so those rules come from the implementing class.
    /// </summary>
    Task<List<T>> GetPagingByExpression(int page, int quantity, Expression<Func<T, bool>> filter, SortDefinition<T> sort = default, CancellationToken cancellation = default);
    Task<List<T>> GetPagingByExpression(int page, int quantity, FilterDefinition<T> filter, SortDefinition<T> sort = default, CancellationToken cancellation = default);
    /// <summary>
    /// Returns one document picked by sort order and a position that defaults to 1.
    /// </summary>
    Task<T> GetSingleByExpression(Expression<Func<T, bool>> filter, SortDefinition<T> sort = default, int position = 1, CancellationToken cancellation = default);
    Task<T> GetSingleByExpression(FilterDefinition<T> filter, SortDefinition<T> sort = default, int position = 1, CancellationToken cancellation = default);
    /// <summary>
    /// The overload without a filter takes only a token; the other two narrow the count by
    /// predicate or FilterDefinition.
    /// </summary>
    Task<long> Count(CancellationToken cancellation = default);
    Task<long> Count(Expression<Func<T, bool>> filter, CancellationToken cancellation = default);
    Task<long> Count(FilterDefinition<T> filter, CancellationToken cancellation = default);
    Task UpdateOne(Expression<Func<T, bool>> filter, UpdateDefinition<T> update, CancellationToken cancellation = default);
    Task UpdateOne(FilterDefinition<T> filter, UpdateDefinition<T> update, CancellationToken cancellation = default);
    Task UpsertOne(Expression<Func<T, bool>> filter, UpdateDefinition<T> update, CancellationToken cancellation = default);
    Task UpsertOne(FilterDefinition<T> filter, UpdateDefinition<T> update, CancellationToken cancellation = default);
    /// <summary>
    /// ReturnDocument is the driver enum. The After default returns the document as it stands after
    /// the update, and Before returns it as it was before.
    /// </summary>
    Task<T> FindOneUpdate(Expression<Func<T, bool>> filter, UpdateDefinition<T> update, ReturnDocument @return = ReturnDocument.After, CancellationToken cancellation = default);
    Task<T> FindOneUpdate(FilterDefinition<T> filter, UpdateDefinition<T> update, ReturnDocument @return = ReturnDocument.After, CancellationToken cancellation = default);
    Task<T> FindOneUpsert(Expression<Func<T, bool>> filter, UpdateDefinition<T> update, ReturnDocument @return = ReturnDocument.After, CancellationToken cancellation = default);
    Task<T> FindOneUpsert(FilterDefinition<T> filter, UpdateDefinition<T> update, ReturnDocument @return = ReturnDocument.After, CancellationToken cancellation = default);
    Task<T> FindOneDelete(Expression<Func<T, bool>> filter, CancellationToken cancellation = default);
    Task<T> FindOneDelete(FilterDefinition<T> filter, CancellationToken cancellation = default);
    Task UpdateMany(Expression<Func<T, bool>> filter, UpdateDefinition<T> update, CancellationToken cancellation = default);
    Task UpdateMany(FilterDefinition<T> filter, UpdateDefinition<T> update, CancellationToken cancellation = default);
    Task UpsertMany(Expression<Func<T, bool>> filter, UpdateDefinition<T> update, CancellationToken cancellation = default);
    Task UpsertMany(FilterDefinition<T> filter, UpdateDefinition<T> update, CancellationToken cancellation = default);
    Task InsertOne(T entity, CancellationToken cancellation = default);
    Task InsertMany(List<T> entities, CancellationToken cancellation = default);
    Task ReplaceOne(T entity, CancellationToken cancellation = default);
    Task ReplaceOne(string code, T entity, CancellationToken cancellation = default);
    Task BulkWrite(List<WriteModel<T>> requests, CancellationToken cancellation = default);
    /// <summary>
    /// Each generic bulk method takes arbitrary TModel items plus two delegates, one turning an
    /// item into a filter predicate and one into an update definition, along with an int size.
    /// </summary>
    Task BulkUpsert<TModel>(List<TModel> requests, Func<TModel, Expression<Func<T, bool>>> filter, Func<TModel, UpdateDefinition<T>> mapper, int size, CancellationToken cancellation = default);
    Task BulkUpdateOne<TModel>(List<TModel> requests, Func<TModel, Expression<Func<T, bool>>> filter, Func<TModel, UpdateDefinition<T>> mapper, int size, CancellationToken cancellation = default);
    Task BulkUpdateMany<TModel>(List<TModel> requests, Func<TModel, Expression<Func<T, bool>>> filter, Func<TModel, UpdateDefinition<T>> mapper, int size, CancellationToken cancellation = default);
    Task DeleteOne(Expression<Func<T, bool>> filter, CancellationToken cancellation = default);
    Task DeleteOne(FilterDefinition<T> filter, CancellationToken cancellation = default);
    Task DeleteMany(Expression<Func<T, bool>> filter, CancellationToken cancellation = default);
    Task DeleteMany(FilterDefinition<T> filter, CancellationToken cancellation = default);
    /// <summary>
    /// spare is a bool that defaults to false. The CreateIndexes overloads take the same name and
    /// keys, and optionally spare, as one tuple per index.
    /// </summary>
    Task CreateIndex(string name, IndexKeysDefinition<T> definition, bool spare = false, CancellationToken cancellation = default);
    Task CreateIndexes(List<(string name, IndexKeysDefinition<T> definition)> definitions, CancellationToken cancellation = default);
    Task CreateIndexes(List<(string name, IndexKeysDefinition<T> definition, bool spare)> definitions, CancellationToken cancellation = default);
}

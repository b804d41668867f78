/*
 * Defines the service layer for MongoEntity types. It works with LINQ predicates and the
 * ISortExpression and IUpdateExpression builders declared here, not with driver SortDefinition and
 * UpdateDefinition objects. Callers get empty builders from CreateSortExpression and
 * CreateUpdateExpression, chain calls on them, and pass them to the query, update and bulk
 * methods. The two-parameter IMongoService adds reads that return TView, a subtype of the entity,
 * while filters and sorts stay typed on TEntity.
 */
using System.Linq.Expressions;
using Prinetia.Helpers;
using Prinetia.Mongo.Entities;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Prinetia.Mongo.Abstractions;

public interface IMongoService<TEntity> where TEntity : MongoEntity
{
    ISortExpression<TEntity> CreateSortExpression();
    IUpdateExpression<TEntity> CreateUpdateExpression();
    /// <summary>
    /// Turns one string into a predicate over TEntity that can be passed to any of the
    /// expression-taking methods below.
    /// </summary>
    Expression<Func<TEntity, bool>> GetFilterExpression(string value);
    Task<TEntity> GetByIdOrCode(string value, CancellationToken cancellation = default);
    Task<List<TEntity>> GetByExpression(Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity> sort = default, CancellationToken cancellation = default);
    /// <summary>
    /// SearchPagingByExpression takes a text argument in addition to the predicate, while
    /// GetPagingByExpression pages on the predicate alone. Both wrap the page in PageableResponse
    /// and do not return a bare list.
    /// </summary>
    Task<PageableResponse<TEntity>> SearchPagingByExpression(int page, int quantity, string text, Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity> sort = default, CancellationToken cancellation = default);
    Task<PageableResponse<TEntity>> GetPagingByExpression(int page, int quantity, Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity> sort = default, CancellationToken cancellation = default);
    Task<TEntity> GetSingleByExpression(Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity> sort = default, int position = 1, CancellationToken cancellation = default);
    /// <summary>
    /// This Count overload takes a code string in place of a predicate.
    /// </summary>
    Task<long> Count(string code, CancellationToken cancellation = default);
    Task<long> Count(Expression<Func<TEntity, bool>> filter, CancellationToken cancellation = default);
    /// <summary>
    /// Distinct names the field with a lambda, not a driver FieldDefinition. TResponse is the type
    /// that lambda returns. The order is filter then field, the reverse of the repository's
    /// Distinct.
    /// </summary>
    Task<List<TResponse>> Distinct<TResponse>(Expression<Func<TEntity, bool>> filter, Expression<Func<TEntity, TResponse>> field, CancellationToken cancellation = default);
    /// <summary>
    /// CreateAsync and UpdateAsync have no default for the cancellation token, so every call must
    /// pass one, unlike the other methods here.
    /// </summary>
    Task<TEntity> CreateAsync(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken cancellation);
    Task<TEntity> UpdateAsync(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken cancellation);
    Task InsertOne(TEntity entity, CancellationToken cancellation = default);
    Task InsertMany(List<TEntity> entities, CancellationToken cancellation = default);
    Task<TEntity> FindOneBeforeUpdate(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken cancellation = default);
    Task<TEntity> FindOneAfterUpdate(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken cancellation = default);
    Task<TEntity> FindOneBeforeUpsert(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken cancellation = default);
    Task<TEntity> FindOneAfterUpsert(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken cancellation = default);
    Task<TEntity> FindOneDelete(Expression<Func<TEntity, bool>> filter, CancellationToken cancellation = default);
    Task ReplaceOne(TEntity value, CancellationToken cancellation = default);
    /// <summary>
    /// The bulk methods have the same shape as the repository's, except that the mapper returns an
    /// IUpdateExpression and not a driver UpdateDefinition.
    /// </summary>
    Task BulkUpsert<TModel>(List<TModel> requests, Func<TModel, Expression<Func<TEntity, bool>>> filter, Func<TModel, IUpdateExpression<TEntity>> mapper, int size, CancellationToken cancellation = default);
    Task BulkUpdateOne<TModel>(List<TModel> requests, Func<TModel, Expression<Func<TEntity, bool>>> filter, Func<TModel, IUpdateExpression<TEntity>> mapper, int size, CancellationToken cancellation = default);
    Task BulkUpdateMany<TModel>(List<TModel> requests, Func<TModel, Expression<Func<TEntity, bool>>> filter, Func<TModel, IUpdateExpression<TEntity>> mapper, int size, CancellationToken cancellation = default);
    Task DeleteOne(Expression<Func<TEntity, bool>> filter, CancellationToken cancellation = default);
    Task DeleteMany(Expression<Func<TEntity, bool>> filter, CancellationToken cancellation = default);
    Task UpdateOne(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken cancellation = default);
    Task UpdateMany(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken cancellation = default);
    Task<TEntity> Published(string code, CancellationToken cancellation = default);
    Task<TEntity> Unpublished(string code, CancellationToken cancellation = default);
    Task CreateIndexes(CancellationToken cancellation = default);
    Task<string> GenerateCode(TEntity value, int increment = 1, CancellationToken cancellation = default);
}

/// <summary>
/// TView must derive from TEntity, so a view can be used wherever an entity is expected. Filters
/// and sorts are still written against TEntity.
/// </summary>
public interface IMongoService<TEntity, TView> : IMongoService<TEntity> where TEntity : MongoEntity where TView : TEntity
{
    Task<TView> GetViewByIdOrCode(string value, CancellationToken cancellation = default);
    Task<List<TView>> GetViewByExpression(Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity> sort = default, CancellationToken cancellation = default);
    /// <summary>
    /// GetViewByExpression returns a finished list, but this method returns an IAsyncEnumerable, so
    /// callers can consume views one at a time with await foreach.
    /// </summary>
    IAsyncEnumerable<TView> GetAsyncViewByExpression(Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity> sort = default, CancellationToken cancellation = default);
    Task<PageableResponse<TView>> SearchViewPagingByExpression(int page, int quantity, string text, Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity> sort = default, CancellationToken cancellation = default);
    Task<PageableResponse<TView>> GetViewPagingByExpression(int page, int quantity, Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity> sort = default, CancellationToken cancellation = default);
    Task<TView> GetSingleViewByExpression(Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity> sort = default, int position = 1, CancellationToken cancellation = default);
}

/// <summary>
/// Each call returns the builder itself, so sort keys can be chained, for example Ascending(x =&gt;
/// x.Status).Descending(x =&gt; x.CreatedDate). The field lambdas return object, so value-type
/// members appear wrapped in a conversion node inside the expression.
/// </summary>
public interface ISortExpression<T> where T : MongoEntity
{
    ISortExpression<T> Ascending(Expression<Func<T, object>> field);
    ISortExpression<T> Descending(Expression<Func<T, object>> field);
}
/// <summary>
/// Update calls also return the builder for chaining. Field lambdas keep their TField type, so the
/// compiler checks each value against its field. AddToSet and RemoveFromSet take a single element
/// for a field of type IEnumerable&lt;TField&gt;.
/// </summary>
public interface IUpdateExpression<T> where T : MongoEntity
{
    IUpdateExpression<T> Set<TField>(Expression<Func<T, TField>> field, TField value);
    IUpdateExpression<T> SetOnInsert<TField>(Expression<Func<T, TField>> field, TField value);
    IUpdateExpression<T> Inc<TField>(Expression<Func<T, TField>> field, TField value);
    IUpdateExpression<T> AddToSet<TField>(Expression<Func<T, IEnumerable<TField>>> field, TField value);
    IUpdateExpression<T> RemoveFromSet<TField>(Expression<Func<T, IEnumerable<TField>>> field, TField value);
}

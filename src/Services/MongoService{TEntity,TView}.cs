using Prinetia.Mongo.Abstractions;
using Prinetia.Mongo.Entities;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace Prinetia.Mongo.Services;

/// <summary>
/// Provides base CRUD and query operations for MongoDB entities.
/// </summary>
/// <typeparam name="TEntity">Entity type.</typeparam>
/// <typeparam name="TView">Return view type.</typeparam>
public class MongoService<TEntity, TView> : MongoService<TEntity>, IMongoService<TEntity, TView>, IMongoService<TEntity>
    where TEntity : MongoEntity
    where TView : TEntity
{
    /// <summary>
    /// Initializes a new instance of the <see cref="MongoService{TEntity, TView}"/> class.
    /// </summary>
    /// <param name="provider">Service provider.</param>
    public MongoService(IServiceProvider provider)
        : base(provider) { }

    /// <summary>
    /// Gets a view by id or code.
    /// </summary>
    /// <param name="value">The id or code value to look up.</param>
    /// <param name="cancellation">Cancellation token.</param>
    /// <returns>Matching view item or <c>null</c>.</returns>
    public async Task<TView?> GetViewByIdOrCode(string? value, CancellationToken cancellation = default)
    {
        // A null or empty value returns null without querying the database.
        if (string.IsNullOrEmpty(value))
        {
            return default;
        }

        // A sort is always needed here. Without a default order, a lookup that matches more than
        // one document would return an arbitrary one.
        if (CreateSortExpression() is not MongoSortExpression<TEntity> sort)
        {
            throw new CaughtException(EXCEPTION_SORT_CODE, EXCEPTION_SORT_MESSAGE);
        }

        // The string is passed to GetFilterExpression, which builds the id-or-code filter. The
        // first match after sorting is returned, or null if nothing matches.
        var entities = await CreateEntityAggregate(GetFilterExpression(value), sort.GetSortDefinition());
        return await ConvertToViewAggregate(entities).FirstOrDefaultAsync(cancellation);
    }

    /// <summary>
    /// Gets all matching views by filter expression.
    /// </summary>
    /// <param name="filter">Filter expression.</param>
    /// <param name="sort">Optional sort expression.</param>
    /// <param name="cancellation">Cancellation token.</param>
    /// <returns>List of view items.</returns>
    public async Task<List<TView>> GetViewByExpression(Expression<Func<TEntity, bool>>? filter, ISortExpression<TEntity>? sort = default, CancellationToken cancellation = default)
    {
        // When no sort is given, the default from CreateSortExpression is used. Any sort that is
        // not a MongoSortExpression is rejected, because only that type can supply a driver sort
        // definition.
        sort ??= CreateSortExpression();
        if (sort is not MongoSortExpression<TEntity> mongoSort)
        {
            throw new CaughtException(EXCEPTION_SORT_CODE, EXCEPTION_SORT_MESSAGE);
        }

        var entities = await CreateEntityAggregate(filter, mongoSort.GetSortDefinition());

        return await ConvertToViewAggregate(entities).ToListAsync(cancellation);
    }

    /// <summary>
    /// Gets matching views as cursor-based async enumerable.
    /// </summary>
    /// <param name="filter">Filter expression.</param>
    /// <param name="sort">Optional sort expression.</param>
    /// <param name="cancellation">Cancellation token.</param>
    /// <returns>Async enumerable view items.</returns>
    public async IAsyncEnumerable<TView> GetAsyncViewByExpression(Expression<Func<TEntity, bool>>? filter, ISortExpression<TEntity>? sort = default, [EnumeratorCancellation] CancellationToken cancellation = default)
    {
        sort ??= CreateSortExpression();
        if (sort is not MongoSortExpression<TEntity> mongoSort)
        {
            throw new CaughtException(EXCEPTION_SORT_CODE, EXCEPTION_SORT_MESSAGE);
        }

        var entities = await CreateEntityAggregate(filter, mongoSort.GetSortDefinition());
        // The cursor reads results batch by batch rather than loading the whole set into memory.
        // The using statement disposes it even if the consumer stops enumerating early.
        using var cursor = await ConvertToViewAggregate(entities).ToCursorAsync(cancellation);
        while (await cursor.MoveNextAsync(cancellation))
        {
            foreach (var item in cursor.Current)
            {
                yield return item;
            }
        }
    }

    /// <summary>
    /// Gets a paginated search result for view items by filter and text.
    /// </summary>
    /// <param name="page">Current page.</param>
    /// <param name="quantity">Page size.</param>
    /// <param name="text">Search text.</param>
    /// <param name="filter">Additional filter expression.</param>
    /// <param name="sort">Sort expression.</param>
    /// <param name="cancellation">Cancellation token.</param>
    /// <returns>Paginated response.</returns>
    public async Task<PageableResponse<TView>> SearchViewPagingByExpression(int page, int quantity, string? text, Expression<Func<TEntity, bool>>? filter, ISortExpression<TEntity>? sort = default, CancellationToken cancellation = default)
    {
        // The search text is cleaned before it is tested for emptiness. Text made only of spaces
        // or removable marks therefore adds no code filter.
        text = (text ?? string.Empty).RemoveDiacritics(true).NormalizeString().Trim();
        sort ??= CreateSortExpression();
        if (sort is not MongoSortExpression<TEntity> mongoSort)
        {
            throw new CaughtException(EXCEPTION_SORT_CODE, EXCEPTION_SORT_MESSAGE);
        }
        if (!string.IsNullOrEmpty(text))
        {
            // This prefix match uses the cleaned text, so the stored Code values must be in the
            // same accent-free, normalized form or they will not match. The caller's filter and
            // this prefix are both applied.
            filter = filter.And(x => x.Code.StartsWith(text));
        }
        var entities = await CreateEntityAggregate(filter, mongoSort.GetSortDefinition());
        // The count runs on the filtered, sorted pipeline before skip and limit, so Count is the
        // total number of matches, not the page size. An empty match yields no count document, so
        // the result is null and Count becomes 0.
        var count = await entities.Count().FirstOrDefaultAsync(cancellation);
        var response = new PageableResponse<TView>();
        response.Count = count?.Count ?? 0;
        // Page is 1-based; Math.Max clamps page 0 or below to the first page. A non-positive
        // quantity falls back to 10 for both the skip and the limit. Example: page 3, quantity 20
        // skips 40 and takes 20.
        quantity = quantity > 0 ? quantity : 10;
        response.Models = await ConvertToViewAggregate(entities.Skip(Math.Max(0, page - 1) * quantity).Limit(quantity)).ToListAsync(cancellation);
        return response;
    }

    /// <summary>
    /// Gets a paginated result for view items by filter.
    /// </summary>
    /// <param name="page">Current page.</param>
    /// <param name="quantity">Page size.</param>
    /// <param name="filter">Filter expression.</param>
    /// <param name="sort">Sort expression.</param>
    /// <param name="cancellation">Cancellation token.</param>
    /// <returns>Paginated response.</returns>
    public async Task<PageableResponse<TView>> GetViewPagingByExpression(int page, int quantity, Expression<Func<TEntity, bool>>? filter, ISortExpression<TEntity>? sort = default, CancellationToken cancellation = default)
    {
        sort ??= CreateSortExpression();
        if (sort is not MongoSortExpression<TEntity> mongoSort)
        {
            throw new CaughtException(EXCEPTION_SORT_CODE, EXCEPTION_SORT_MESSAGE);
        }

        var entities = await CreateEntityAggregate(filter, mongoSort.GetSortDefinition());
        var count = await entities.Count().FirstOrDefaultAsync(cancellation);
        var response = new PageableResponse<TView>();
        response.Count = count?.Count ?? 0;
        quantity = quantity > 0 ? quantity : 10;
        response.Models = await ConvertToViewAggregate(entities.Skip(Math.Max(0, page - 1) * quantity).Limit(quantity)).ToListAsync(cancellation);
        return response;
    }

    /// <summary>
    /// Gets a single view item by filter and optional sort expression.
    /// </summary>
    /// <param name="filter">Filter expression.</param>
    /// <param name="sort">Optional sort expression.</param>
    /// <param name="position">Position index.</param>
    /// <param name="cancellation">Cancellation token.</param>
    /// <returns>Matching view item or <c>null</c>.</returns>
    public async Task<TView?> GetSingleViewByExpression(Expression<Func<TEntity, bool>>? filter, ISortExpression<TEntity>? sort = default, int position = 1, CancellationToken cancellation = default)
    {
        sort ??= CreateSortExpression();
        if (sort is not MongoSortExpression<TEntity> mongoSort)
        {
            throw new CaughtException(EXCEPTION_SORT_CODE, EXCEPTION_SORT_MESSAGE);
        }

        var entities = await CreateEntityAggregate(filter, mongoSort.GetSortDefinition());
        // Position is 1-based: position 1 skips nothing and position 2 returns the second match in
        // sort order. The value is used as given, with no clamping.
        entities = entities.Skip(position - 1);

        return await ConvertToViewAggregate(entities).FirstOrDefaultAsync(cancellation);
    }

    /// <summary>
    /// Builds an aggregate for entity query with optional filter and sort.
    /// </summary>
    /// <param name="filter">Optional filter.</param>
    /// <param name="sort">Optional sort.</param>
    /// <returns>Configured aggregate pipeline.</returns>
    protected virtual async Task<IAggregateFluent<TEntity>> CreateEntityAggregate(FilterDefinition<TEntity>? filter = default, SortDefinition<TEntity>? sort = default)
    {
        // AllowDiskUse lets the server spill large sort stages to disk instead of failing when
        // they exceed its in-memory limit.
        IAggregateFluent<TEntity> aggregate = (await GetCollection()).Aggregate(new AggregateOptions { AllowDiskUse = true });
        if (filter is not null)
        {
            // Match runs before Sort, so only the filtered documents are sorted.
            aggregate = aggregate.Match(filter);
        }
        if (sort is not null)
        {
            aggregate = aggregate.Sort(sort);
        }
        return aggregate;
    }

    /// <summary>
    /// Converts an entity aggregate pipeline into a view aggregate pipeline.
    /// </summary>
    /// <param name="mappings">Source entity aggregate.</param>
    /// <returns>View aggregate pipeline.</returns>
    protected virtual IAggregateFluent<TView> ConvertToViewAggregate(IAggregateFluent<TEntity> mappings)
    {
        // As only reinterprets the result type and adds no projection stage. TView derives from
        // TEntity, so each stored document is deserialized directly as TView; a subclass must
        // override this method for the view to need a different shape.
        return mappings.As<TView>();
    }
}

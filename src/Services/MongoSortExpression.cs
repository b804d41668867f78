/*
 * Builds a Mongo sort definition fluently. Each Ascending or Descending call appends a key after
 * the earlier ones, so call order sets sort priority.
 */
using System.Linq.Expressions;
using Prinetia.Mongo.Abstractions;
using Prinetia.Mongo.Entities;
using MongoDB.Driver;

namespace Prinetia.Mongo.Services;

internal class MongoSortExpression<T> : ISortExpression<T> where T : MongoEntity
{
	/// <summary>
	/// Stays null until the first key is added.
	/// </summary>
	private SortDefinition<T>? _definition;

	public ISortExpression<T> Ascending(Expression<Func<T, object>> field)
    {
        if (_definition is null)
        {
            _definition = Builders<T>.Sort.Ascending(field);
            return this;
        }

        _definition = _definition.Ascending(field);
        return this;
    }

    public ISortExpression<T> Descending(Expression<Func<T, object>> field)
	{
        if (_definition is null)
        {
            _definition = Builders<T>.Sort.Descending(field);
            return this;
        }

        _definition = _definition.Descending(field);
        return this;
    }

    public SortDefinition<T> GetSortDefinition()
    {
        // Returns null if neither Ascending nor Descending was ever called.
        return _definition;
    }
}

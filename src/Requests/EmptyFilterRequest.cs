/*
 * Base filter request whose default ToExpression matches every entity; derived requests combine
 * their own predicates with this one.
 */
using System.Linq.Expressions;
using Prinetia.Mongo.Entities;

namespace Prinetia.Mongo.Requests;

public class EmptyFilterRequest<TEntity> where TEntity : MongoEntity
{
    public string? Text { get; set; }

    public virtual async Task<Expression<Func<TEntity, bool>>> ToExpression(IServiceProvider provider)
    {
        await Task.CompletedTask;
        return x => true;
    }
}

/*
 * Narrows the base filter by lifecycle status: the predicate from the base request is combined
 * with one chosen from Status.
 */
using System.Linq.Expressions;
using Prinetia.Helpers.Extensions;
using Prinetia.Mongo.Entities;

namespace Prinetia.Mongo.Requests;

public class DefaultFilterRequest<TEntity> : EmptyFilterRequest<TEntity> where TEntity : MongoEntity
{
    public string Status { get; set; } = null;

    public override async Task<Expression<Func<TEntity, bool>>> ToExpression(IServiceProvider provider)
    {
        var expression = await base.ToExpression(provider);

        // Status is matched exactly and case-sensitively; null or any other value picks an
        // always-true predicate that adds no restriction.
        return expression.And(Status switch
        {
            "active" => x => x.Status == "ACTIVE",
            "inactive" => x => x.Status == "INACTIVE",
            "terminate" => x => x.Status == "TERMINATED",
            "none-active" => x => x.Status != "ACTIVE",
            _ => x => true,
        });
    }
}

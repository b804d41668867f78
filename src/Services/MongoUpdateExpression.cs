/*
 * Accumulates a Mongo update definition through chained calls, starting from audit fields.
 * Creation date and user are written only when an upsert inserts, while last-modified date and
 * user are written on every update. Each method replaces the stored definition with an extended
 * one and returns this.
 */
using System.Linq.Expressions;
using System.Security.Claims;
using Prinetia.Mongo.Abstractions;
using Prinetia.Mongo.Entities;
using Microsoft.AspNetCore.Http;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Prinetia.Mongo.Services;

internal sealed class MongoUpdateExpression<T> : IUpdateExpression<T> where T : MongoEntity
{
    private readonly IHttpContextAccessor _accessor;
    private UpdateDefinition<T> _definition;

    public MongoUpdateExpression(IServiceProvider provider)
    {
        _accessor = provider.GetRequiredService<IHttpContextAccessor>();

        // GetUser reads _accessor, so _accessor must be assigned before this chain. DateTime.Now
        // is local time taken once, when the instance is built.
        _definition = Builders<T>.Update.SetOnInsert(x => x.CreatedDate, DateTime.Now)
            .SetOnInsert(x => x.CreatedBy, GetUser())
            .Set(x => x.LastModified, DateTime.Now)
            .Set(x => x.LastModifiedBy, GetUser());
    }

    public IUpdateExpression<T> Set<TField>(Expression<Func<T, TField>> field, TField value)
    {
        _definition = _definition.Set(field, value);
        return this;
    }

    public IUpdateExpression<T> SetOnInsert<TField>(Expression<Func<T, TField>> field, TField value)
    {
        _definition = _definition.SetOnInsert(field, value);
        return this;
    }

    public IUpdateExpression<T> Inc<TField>(Expression<Func<T, TField>> field, TField value)
    {
        _definition = _definition.Inc(field, value);
        return this;
    }

    public IUpdateExpression<T> AddToSet<TField>(Expression<Func<T, IEnumerable<TField>>> field, TField value)
    {
        _definition = _definition.AddToSet(field, value);
        return this;
    }

    public IUpdateExpression<T> RemoveFromSet<TField>(Expression<Func<T, IEnumerable<TField>>> field, TField value)
    {
        // Maps to Mongo's $pull, which removes every array element equal to value.
        _definition = _definition.Pull(field, value);
        return this;
    }

    public UpdateDefinition<T> GetUpdateDefinition()
    {
        return _definition;
    }

    public MongoUpdateExpression<T> AutoID()
    {
        // A fresh ObjectId is stored as text and applies only when an upsert inserts a new
        // document.
        _definition = _definition.SetOnInsert(x => x.Id, ObjectId.GenerateNewId().ToString());
        return this;
    }

    private string GetUser()
    {
        // With no current request or no preferred_username claim, the user recorded is an empty
        // string.
        return _accessor.HttpContext?.User.FindFirstValue("preferred_username") ?? string.Empty;
    }
}

/*
 * By default an action request returns the service's newly created update expression untouched;
 * subclasses override ToExpression to add fields.
 */
using Prinetia.Mongo.Abstractions;
using Prinetia.Mongo.Entities;

namespace Prinetia.Mongo.Requests;

public class EmptyActionRequest<T> where T : MongoEntity
{
    public virtual IUpdateExpression<T> ToExpression(IMongoService<T> service)
    {
        return service.CreateUpdateExpression();
    }
}

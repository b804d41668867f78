using FluentValidation;
using Prinetia.Mongo.Entities;

namespace Prinetia.Mongo.Requests;

public class EmptyFilterRequestRecordValidation<T> : AbstractValidator<EmptyFilterRequest<T>> where T : MongoEntity
{
    public EmptyFilterRequestRecordValidation()
    {
        // Requests with a null or empty Text fail validation with an empty message; FluentValidation
        // refuses an empty literal message, so it comes from a function.
        RuleFor(x => x.Text).NotEmpty().WithMessage(_ => string.Empty);
    }
}

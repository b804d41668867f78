using FluentValidation;
using Prinetia.Mongo.Entities;

namespace Prinetia.Mongo.Requests;

public class EmptyFilterRequestRecordValidation<T> : AbstractValidator<EmptyFilterRequest<T>> where T : MongoEntity
{
    public EmptyFilterRequestRecordValidation()
    {
        // Requests with a null or empty Text fail validation with an empty message.
        RuleFor(x => x.Text).NotEmpty().WithMessage("");
    }
}

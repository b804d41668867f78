/*
 * Declares the example entity and its view type. Also declares the action request that turns a
 * create or update body into a Mongo update setting Name and Description, and the validation that
 * requires a name.
 */
using FluentValidation;
using Prinetia.Mongo.Abstractions;
using Prinetia.Mongo.Entities;
using Prinetia.Mongo.Requests;

namespace Prinetia.Mongo.Example;

public class Product : MongoEntity
{
}

public class ProductView : Product
{
}

public class ProductAction : EmptyActionRequest<Product>
{
    public string? Name { get; set; }
    public string? Description { get; set; }

    /// <summary>
    /// Builds on the base update so that whatever EmptyActionRequest sets is kept, then chains the
    /// two field sets onto it.
    /// </summary>
    public override IUpdateExpression<Product> ToExpression(IMongoService<Product> service)
        => base.ToExpression(service).Set(x => x.Name, Name).Set(x => x.Description, Description);
}

public class ProductActionValidation : AbstractValidator<ProductAction>
{
    public ProductActionValidation()
    {
        // Both rule sets share the rule, so it runs only when a caller validates with create or
        // update.
        RuleSet("create,update", () => RuleFor(x => x.Name).NotEmpty().WithMessage("Tên sản phẩm không được để trống"));
    }
}

/*
 * Serves Product records on two routes through MongoController: products with the default status
 * filter, and product-views with ProductView as the view type and an empty filter.
 */
using Microsoft.AspNetCore.Mvc;
using Prinetia.Controllers;
using Prinetia.Mongo.Requests;

namespace Prinetia.Mongo.Example.Controllers;

[Route("products")]
public class ProductsController(IServiceProvider provider)
    : MongoController<Product, DefaultFilterRequest<Product>, ProductAction>(provider);

[Route("product-views")]
public class ProductViewsController(IServiceProvider provider)
    : MongoController<Product, ProductView, EmptyFilterRequest<Product>, ProductAction>(provider);

using FluentValidation;
using Prinetia.Mongo;
using Prinetia.Mongo.Abstractions;
using Prinetia.Mongo.Example;
using Prinetia.Mongo.Requests;

var builder = WebApplication.CreateBuilder(args);

builder.ConfigureMongo();
builder.Services.AddControllers();
// The "mongo" check is ConfigureMongo's, and only when mongo:check is true; /health stands either way.
builder.Services.AddHealthChecks();
builder.Services.AddScoped<IValidator<EmptyFilterRequest<Product>>, EmptyFilterRequestRecordValidation<Product>>();
builder.Services.AddScoped<IValidator<ProductAction>, ProductActionValidation>();
builder.Services.AddSwaggerGen(options => options.EnableAnnotations());

var app = builder.Build();

app.UseSwagger();
app.MapControllers();
app.MapHealthChecks("/health");

using (var scope = app.Services.CreateScope())
{
    try
    {
        await scope.ServiceProvider.GetRequiredService<IMongoService<Product>>().CreateIndexes();
    }
    catch (Exception exception)
    {
        // The app still starts while the server is down; /health tells it.
        app.Logger.LogWarning(exception, "The indexes of Product were not created");
    }
}

app.Run();

public partial class Program;

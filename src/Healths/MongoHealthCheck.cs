/*
 * Health check that reports Mongo as healthy when listing collection names succeeds and the first
 * name can be read. Reading that first name forces a real round-trip to the server.
 */
using Prinetia.Mongo.Abstractions;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using MongoDB.Driver;

namespace Prinetia.Mongo.Healths;

internal sealed class MongoHealthCheck(IMongoFactory factory) : IHealthCheck
{
    private readonly IMongoFactory _factory = factory;
    public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
    {
        try
        {
            using var cursor = await (await _factory.CreateDatabase()).ListCollectionNamesAsync(null, cancellationToken);
            await cursor.FirstOrDefaultAsync(cancellationToken);
            return HealthCheckResult.Healthy();
        }
        catch (Exception ex)
        {
            // Any exception becomes a result with the registration's configured FailureStatus and
            // the exception attached, so the check does not throw.
            return new HealthCheckResult(context.Registration.FailureStatus, null, ex);
        }
    }
}

/*
 * Exposes Mongo setup as a WebApplicationBuilder extension that hands all of the work to
 * MongoUtils.ConfigureMongo.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Prinetia.Mongo
{
    public static class MongoExtensions
    {
        public static WebApplicationBuilder ConfigureMongo(this WebApplicationBuilder builder) => MongoUtils.ConfigureMongo(builder);
    }
}

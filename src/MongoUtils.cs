/*
 * Sets up MongoDB support on an ASP.NET Core builder. It registers BSON setup, a generic
 * repository, the Mongo services, the HTTP context accessor, string settings read from
 * configuration under keys with fallbacks, and a singleton IMongoFactory. A health check is added
 * only when the check setting passes IsTrue.
 */
using Prinetia.Helpers;
using Prinetia.Mongo.Healths;
using Prinetia.Mongo.Services;
using Prinetia.Mongo.Serializations;
using Prinetia.Mongo.Abstractions;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Reflection;

namespace Prinetia.Mongo
{
    static class MongoUtils
    {
        internal static WebApplicationBuilder ConfigureMongo(WebApplicationBuilder builder)
        {
            builder.Services.ConfigureBson();
            builder.Services.ConfigureRepositories();
            builder.Services.ConfigureMongoServices();
            // The services and update expressions read the current user from the HTTP context.
            builder.Services.AddHttpContextAccessor();
            // These settings are plain strings resolved by key; if mongo:connection_string is
            // missing, a local server on MongoDB's default port is used.
            builder.Services.AddKeyedSingleton("mongo__connection_string", builder.Configuration.GetValue<string>("mongo:connection_string") ?? "mongodb://localhost:27017");
            builder.Services.AddKeyedSingleton("mongo__database", builder.Configuration.GetValue<string>("mongo:database") ?? "dev");

            // A missing setting becomes the string True, so the health check is on unless
            // configured otherwise.
            var check = builder.Configuration.GetValue<string>("mongo:check") ?? "True";
            builder.Services.AddKeyedSingleton("mongo__check", check);

            builder.Services.AddSingleton<IMongoFactory, MongoFactory>();

            if (check.IsTrue())
            {
                builder.Services.ConfigureHealthCheck();
            }

            return builder;
        }

        /// <summary>
        /// Gives the single T attribute and true, or null and false; GetCustomAttribute throws if T
        /// is applied more than once.
        /// </summary>
        internal static bool TryGetAttribute<T>(this MemberInfo info, out T? value) where T : Attribute
        {
            value = info.GetCustomAttribute<T>();
            return value is not null;
        }

        private static void ConfigureHealthCheck(this IServiceCollection services)
        {
            // A check that runs longer than ten seconds is counted as failed.
            var timeout = TimeSpan.FromSeconds(10);

            services.AddHealthChecks()
                .AddCheck<MongoHealthCheck>("mongo", timeout: timeout);
        }
    }
}

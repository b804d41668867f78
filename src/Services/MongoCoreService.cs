/*
 * Base class for Mongo services that fills audit fields on entities before they are written. The
 * user name comes from the preferred_username claim of the current HTTP request.
 */
using Prinetia.Mongo.Entities;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using System.Security.Claims;

namespace Prinetia.Mongo.Services
{
    public class MongoCoreService
    {
        #region PROTECTED / PRIVATE CONTEXT

        private readonly IHttpContextAccessor _accessor;

        protected MongoCoreService(IServiceProvider provider)
        {
            _accessor = provider.GetRequiredService<IHttpContextAccessor>();
        }

        #endregion

        #region PROTECTED CONTEXT

        protected virtual void PrepareInsertModel<T>(T entity) where T : MongoEntity
        {
            entity.CreatedBy = GetUser();
            // The two separate DateTime.Now calls use local time, so CreatedDate and LastModified
            // can differ slightly.
            entity.CreatedDate = DateTime.Now;
            entity.LastModified = DateTime.Now;
        }

        protected virtual void PrepareReplaceModel<T>(T entity) where T : MongoEntity
        {
            entity.LastModifiedBy = GetUser();
            entity.LastModified = DateTime.Now;
        }

        protected virtual string GetUser()
        {
            try
            {
                // Outside a request HttpContext is null, so an empty user name is stored; any
                // exception also yields empty.
                return _accessor.HttpContext?.User.FindFirstValue("preferred_username") ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        #endregion
    }
}

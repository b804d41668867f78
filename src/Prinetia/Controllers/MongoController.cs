/*
 * Exposes a generic set of HTTP POST endpoints for listing, paging, reading, creating, updating,
 * deleting, publishing and unpublishing MongoDB entities of type T, delegating storage to a
 * per-entity IMongoService<T>. Write endpoints run in a fixed order: a CanUpdateAsync gate where
 * relevant, optional FluentValidation with a rule set named after the operation, building the
 * update from the request, the service call, then the per-operation hook followed by
 * PostExecuteAsync. Derived controllers customise behaviour by overriding the virtual hooks, the
 * sort and the update-definition builders.
 */
using FluentValidation;
using FluentValidation.Results;
using Prinetia.Mongo.Abstractions;
using Prinetia.Mongo.Entities;
using Prinetia.Mongo.Requests;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace Prinetia.Controllers;

/// <summary>
/// T must be a MongoEntity, and TFilter and TAction must derive from the matching empty request
/// types, whose ToExpression methods turn request bodies into filter and update expressions.
/// </summary>
public abstract class MongoController<T, TFilter, TAction>
    : ControllerBase where T : MongoEntity where TFilter : EmptyFilterRequest<T> where TAction : EmptyActionRequest<T> 
{
    /// <summary>
    /// Kept for per-request lookups: optional validators are resolved through it, and it is passed
    /// to the filter's ToExpression.
    /// </summary>
    private IServiceProvider _provider;
    /// <summary>
    /// Resolved once in the constructor and shared by every endpoint and hook.
    /// </summary>
    private readonly IMongoService<T> _service;

    protected MongoController(IServiceProvider provider)
    {
        _provider = provider;
        // GetRequiredService throws if no IMongoService<T> is registered, so a missing
        // registration fails when the controller is constructed, not during a call.
        _service = _provider.GetRequiredService<IMongoService<T>>();
    }

    [HttpPost]
    [SwaggerResponse(200)]
    [SwaggerResponse(400, null, typeof(MessageResponse))]
    [SwaggerResponse(500)]
    [SwaggerOperation("Danh sách tất cả bản ghi")]
    public virtual async Task<ActionResult<IEnumerable<T>>> GetSelectizeAsync(CancellationToken cancellation)
    {
        // Returns only records whose Status is "ACTIVE", sorted ascending by Name, with no paging.
        var sort = _service.CreateSortExpression().Ascending(x => x.Name);
        Expression<Func<T, bool>> filter = x => x.Status == "ACTIVE";
        var data = await _service.GetByExpression(filter, sort, cancellation);
        return Ok(data);
    }

    [HttpPost("{page:int}/{quantity:int}")]
    [SwaggerResponse(200)]
    [SwaggerResponse(400, null, typeof(MessageResponse))]
    [SwaggerResponse(500)]
    [SwaggerOperation("Tìm kiếm bản ghi theo phân trang")]
    public virtual async Task<ActionResult<PageableResponse<T>>> GetByPageAndQuantityAsync(int page, int quantity, [FromBody] TFilter filter, CancellationToken cancellation)
    {
        // GetService returns null when no validator is registered for TFilter, in which case
        // validation is skipped.
        var validator = _provider.GetService<IValidator<TFilter>>();

        if (validator is not null)
        {
            var result = await validator.ValidateAsync(filter, cancellation);
            if (!result.IsValid) return ToBadRequest(result);

        }

        var expression = await filter.ToExpression(_provider);
        // The query string is passed in for overrides; the default GetSort ignores it.
        var sort = GetSort(Request.Query);
        // A null search Text is sent to the service as an empty string.
        var data = await _service.SearchPagingByExpression(page, quantity, filter.Text ?? string.Empty, expression, sort, cancellation);
        return Ok(data);
    }

    [HttpPost("{idOrCode}")]
    [SwaggerResponse(200)]
    [SwaggerResponse(400, null, typeof(MessageResponse))]
    [SwaggerResponse(500)]
    [SwaggerOperation("Tìm kiếm bản ghi theo mã")]
    public virtual async Task<ActionResult<T>> GetByCodeAsync(string idOrCode, CancellationToken cancellation)
    {
        var data = await _service.GetByIdOrCode(idOrCode, cancellation);
        if (data is null) return NotFound(new MessageResponse { Message = $"Không tìm thấy bản ghi với mã {idOrCode}" });

        return Ok(data);
    }

    [HttpPost("create")]
    [SwaggerResponse(200)]
    [SwaggerResponse(400, null, typeof(MessageResponse))]
    [SwaggerResponse(500)]
    [SwaggerOperation("Thêm mới bản ghi")]
    public virtual async Task<ActionResult<T>> CreateAsync([FromBody] TAction request, CancellationToken cancellation)
    {

        var validator = _provider.GetService<IValidator<TAction>>();

        if (validator is not null)
        {
            // With IncludeRuleSets, FluentValidation runs only the rules in the "create" set.
            var response = await validator.ValidateAsync(request, options => options.IncludeRuleSets("create"), cancellation);
            if (!response.IsValid) return ToBadRequest(response);
        }

        // The filter compares Id with a freshly generated ObjectId string.
        Expression<Func<T, bool>> filter = x => x.Id == ObjectId.GenerateNewId().ToString();
        // GetAction builds the update from the request first, then PrepareActionDefinition adds
        // the Status value on top of it.
        var definition = await PrepareActionDefinition(request, await GetAction(request));

        var entity = await _service.CreateAsync(filter, definition, cancellation);
        // Hooks run only after the service call has returned the stored entity, and
        // PostExecuteAsync receives the request as its value.
        await PostCreateAsync(entity, cancellation);
        await PostExecuteAsync("create", entity.Code, request);

        return Ok(entity);
    }

    [HttpPost("update/{idOrCode}")]
    [SwaggerResponse(200)]
    [SwaggerResponse(400, null, typeof(MessageResponse))]
    [SwaggerResponse(500)]
    [SwaggerOperation("Cập nhật bản ghi")]
    public virtual async Task<IActionResult> UpdateAsync([FromRoute] string idOrCode, [FromBody] TAction request, CancellationToken cancellation)
    {
        // The gate runs before validation, so a refused update returns 400 without validating the
        // body.
        if (!await CanUpdateAsync(idOrCode, cancellation))
            return BadRequest(new MessageResponse { Message = $"Không thể cập nhật bản ghi với mã {idOrCode}" });

        var validator = _provider.GetService<IValidator<TAction>>();
        if (validator is not null)
        {
            var response = await validator.ValidateAsync(request, options => options.IncludeRuleSets("update"), cancellation);
            if (!response.IsValid) return ToBadRequest(response);
        }

        var filter = _service.GetFilterExpression(idOrCode);
        var definition = await PrepareActionDefinition(request, await GetAction(request));
        // A null result means no record matched idOrCode and becomes a 404.
        var entity = await _service.UpdateAsync(filter, definition, cancellation);

        if (entity is null) return NotFound(new MessageResponse { Message = $"Không tìm thấy bản ghi với mã {idOrCode}" });

        await PostUpdateAsync(entity, cancellation);
        await PostExecuteAsync("update", entity.Code, request);
     
        // Unlike the other write endpoints, a successful update returns 200 with no body.
        return Ok();
    }

    [HttpPost("delete/{idOrCode}")]
    [SwaggerResponse(200)]
    [SwaggerResponse(400, null, typeof(MessageResponse))]
    [SwaggerResponse(500)]
    [SwaggerOperation("Xóa bản ghi")]
    public virtual async Task<ActionResult<T>> DeleteAsync([FromRoute] string idOrCode, CancellationToken cancellation)
    {

        // Deletion reuses the CanUpdateAsync gate and its "cannot update" message, so an override
        // that blocks updates also blocks deletion, publishing and unpublishing.
        if (!await CanUpdateAsync(idOrCode, cancellation))
            return BadRequest(new MessageResponse { Message = $"Không thể cập nhật bản ghi với mã {idOrCode}" });

        var filter = _service.GetFilterExpression(idOrCode);
        // Returns the removed entity; null means nothing matched idOrCode.
        var entity = await _service.FindOneDelete(filter, cancellation);
        if (entity is null) return NotFound(new MessageResponse { Message = $"Không tìm thấy bản ghi với mã {idOrCode}" });

        await PostDeleteAsync(entity, cancellation);
        await PostExecuteAsync("delete", entity.Code);

        return Ok(new MessageResponse { Message = "Xóa bản ghi thành công" });
    }

    [HttpPost("published/{idOrCode}")]
    [SwaggerResponse(200)]
    [SwaggerResponse(400, null, typeof(MessageResponse))]
    [SwaggerResponse(500)]
    [SwaggerOperation("Xuất bản bản ghi")]
    public virtual async Task<ActionResult<T>> PublishedAsync(string idOrCode, CancellationToken cancellation)
    {
        if (!await CanUpdateAsync(idOrCode, cancellation))
            return BadRequest(new MessageResponse { Message = $"Không thể cập nhật bản ghi với mã {idOrCode}" });

        var entity = await _service.Published(idOrCode, cancellation);
        if (entity is null) return NotFound(new MessageResponse { Message = $"Không tìm thấy bản ghi với mã {idOrCode}" });

        // Publishing fires PostUpdateAsync, so an override of that hook also runs on publish and
        // unpublish.
        await PostUpdateAsync(entity, cancellation);
        await PostExecuteAsync("published", entity.Code);

        return Ok(entity);
    }

    [HttpPost("unpublished/{idOrCode}")]
    [SwaggerResponse(200)]
    [SwaggerResponse(400, null, typeof(MessageResponse))]
    [SwaggerResponse(500)]
    [SwaggerOperation("Hủy xuất bản bản ghi")]
    public virtual async Task<ActionResult<T>> UnpublishedAsync(string idOrCode, CancellationToken cancellation)
    {

        if (!await CanUpdateAsync(idOrCode, cancellation))
            return BadRequest(new MessageResponse { Message = $"Không thể cập nhật bản ghi với mã {idOrCode}" });

        var entity = await _service.Unpublished(idOrCode, cancellation);
        if (entity is null) return NotFound(new MessageResponse { Message = $"Không tìm thấy bản ghi với mã {idOrCode}" });

        await PostUpdateAsync(entity, cancellation);
        await PostExecuteAsync("unpublished", entity.Code);

        return Ok(entity);
    }

    /// <summary>
    /// Hooks default to no-ops; overrides see the entity as returned by the service.
    /// </summary>
    protected virtual Task PostCreateAsync(T entity, CancellationToken cancellation) => Task.CompletedTask;
    protected virtual Task PostUpdateAsync(T entity, CancellationToken cancellation) => Task.CompletedTask;
    protected virtual Task PostDeleteAsync(T entity, CancellationToken cancellation) => Task.CompletedTask;
    protected virtual Task PostExecuteAsync(string command, string code, object? value = null) => Task.CompletedTask;

    /// <summary>
    /// Defaults to allowing every update, delete, publish and unpublish.
    /// </summary>
    protected virtual Task<bool> CanUpdateAsync(string idOrCode, CancellationToken cancellation) => Task.FromResult(true);

    /// <summary>
    /// Adds SetOnInsert of Status "ACTIVE" to the definition built from the request; overrides
    /// should keep calling the base to retain it.
    /// </summary>
    protected virtual async Task<IUpdateExpression<T>> PrepareActionDefinition(TAction model, IUpdateExpression<T> definition)
    {
        await Task.CompletedTask;
        return definition
            .SetOnInsert(x => x.Status, "ACTIVE");
    }

    /// <summary>
    /// Delegates to the request's own ToExpression, which receives the service.
    /// </summary>
    protected virtual Task<IUpdateExpression<T>> GetAction(TAction value) => Task.FromResult(value.ToExpression(_service));

    /// <summary>
    /// The default order is Code ascending, with CreatedDate descending breaking ties.
    /// </summary>
    protected virtual ISortExpression<T> GetSort(IQueryCollection queries)
    {
        return _service.CreateSortExpression()
            .Ascending(x => x.Code)
            .Descending(x => x.CreatedDate);
    }

    /// <summary>
    /// Joins all validation messages with ", ", so errors "A" and "B" become "A, B", and wraps them
    /// with a fixed "400.00" code and a general message.
    /// </summary>
    protected BadRequestObjectResult ToBadRequest(ValidationResult result)
    {
        var errorMessages = string.Join(", ", result.Errors.Select(v => v.ErrorMessage));
        var response = new
        {
            Code = "400.00",
            Message = "Dữ liệu không hợp lệ. Vui lòng kiểm tra lại",
            Errors = errorMessages
        };
        return new BadRequestObjectResult(response);
    }
}

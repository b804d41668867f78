using Prinetia.Mongo.Abstractions;
using Prinetia.Mongo.Entities;
using Prinetia.Mongo.Requests;
using FluentValidation;
using FluentValidation.Results;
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

namespace Prinetia.Controllers
{
    /// <summary>
    /// Lược đồ cơ bản cho phép thao tác một giao diện hoàn chỉnh
    /// <br>TEntity: CSDL</br>
    /// <br>TView: Khung nhìn xem</br>
    /// <br>TFilter: Bộ lọc tìm kiếm</br>
    /// <br>Thao tác: GetSelectizeAsync, GetByPageAndQuantityAsync, GetByCodeAsync, DeleteAsync, PublishedAsync, UnpublishedAsync</br>
    /// <br>TAction: Doing hành động</br>
    /// <br>Thao tác: CreateAsync, UpdateAsync.</br>
    /// </summary>
    public abstract class MongoController<TEntity, TView, TFilter, TAction>(IServiceProvider provider) : ControllerBase
        where TEntity : MongoEntity
        where TView : TEntity
        where TFilter : EmptyFilterRequest<TEntity>
        where TAction : EmptyActionRequest<TEntity>
    {
        private readonly IServiceProvider _provider = provider;
        /// <summary>
        /// The service is resolved once when the controller is constructed, so a missing
        /// registration fails at activation rather than on first use.
        /// </summary>
        private readonly IMongoService<TEntity, TView> _service = provider.GetRequiredService<IMongoService<TEntity, TView>>();
        #region Query
        /// <summary>
        /// Lấy tất cả danh sách theo [bản ghi] phục vụ tìm kiếm hoặc thiết lập lớp dữ liệu giao diện
        /// </summary>
        [HttpPost]
        [SwaggerResponse(200)]
        [SwaggerResponse(400, Type = typeof(MessageResponse))]
        [SwaggerResponse(500)]
        [SwaggerOperation("Danh sách tất cả bản ghi")]
        public virtual async Task<ActionResult<IEnumerable<TEntity>>> GetSelectizeAsync(CancellationToken cancellation)
        {
            // Lists every record whose Status is exactly "ACTIVE", ordered by Name, with no paging
            // or request filter.
            ISortExpression<TEntity> sort = _service.CreateSortExpression().Ascending(x => x.Name);
            Expression<Func<TEntity, bool>> filter = x => x.Status == "ACTIVE";
            List<TEntity> results = await _service.GetByExpression(filter, sort, cancellation);
            return Ok(results);
        }
        /// <summary>
        /// Tìm kiếm [tập bản ghi] theo phân trang trả về view
        /// </summary>
        /// <param name="page">Trang hiện tại</param>
        /// <param name="quantity">Số lượng muốn lấy</param>
        /// <param name="filter">bản ghi yêu cầu tìm kiếm</param>
        [HttpPost("{page:int}/{quantity:int}")]
        [SwaggerResponse(200)]
        [SwaggerResponse(400, Type = typeof(MessageResponse))]
        [SwaggerResponse(500)]
        [SwaggerOperation("Tìm kiếm bản ghi theo phân trang")]
        public virtual async Task<ActionResult<PageableResponse<TView>>> GetByPageAndQuantityAsync(int page, int quantity, [FromBody] TFilter filter, CancellationToken cancellation)
        {
            // Validation is optional: when no validator for TFilter is registered, the filter goes
            // straight to the search.
            IValidator<TFilter>? itemValidator = _provider.GetService<IValidator<TFilter>>();
            if (itemValidator is not null)
            {
                ValidationResult itemValidation = await itemValidator.ValidateAsync(filter, cancellation);
                if (!itemValidation.IsValid)
                {
                    return ToBadRequest(itemValidation);
                }
            }
            // Sorting is taken from GetSort, which by default ignores the query string and sorts
            // by Code ascending, then CreatedDate descending.
            ISortExpression<TEntity> sort = GetSort(Request.Query);
            // The filter may yield a null expression, which is passed to the service as is.
            Expression<Func<TEntity, bool>>? expression = await filter.ToExpression(_provider);
            // A null Text is sent as an empty string, so the service always receives a non-null
            // search text.
            PageableResponse<TView> response = await _service.SearchViewPagingByExpression(page, quantity, filter.Text ?? string.Empty, expression, sort, cancellation);
            return Ok(response);
        }
        /// <summary>
        /// Tìm kiếm [bản ghi] theo mã trường [Id] hoặc [Code]
        /// </summary>
        /// <param name="idOrCode">mã trường [Id] hoặc [Code]</param>
        [HttpPost("{idOrCode}")]
        [SwaggerResponse(200)]
        [SwaggerResponse(400, Type = typeof(MessageResponse))]
        [SwaggerResponse(500)]
        [SwaggerOperation("Tìm kiếm bản ghi theo mã")]
        public virtual async Task<ActionResult<TView>> GetByCodeAsync(string idOrCode, CancellationToken cancellation)
        {
            // The route value may be either the Id or the Code; the service decides which field to
            // match.
            TView? result = await _service.GetViewByIdOrCode(idOrCode, cancellation);
            if (result is null)
            {
                return NotFound(new MessageResponse { Message = $"Không tìm thấy bản ghi với mã {idOrCode}" });
            }
            return Ok(result);
        }
        #endregion
        #region  Command
        /// <summary>
        /// Thêm mới một [bản ghi]
        /// </summary>
        /// <param name="request">bản ghi cần thêm mới</param>
        [HttpPost("create")]
        [SwaggerResponse(200)]
        [SwaggerResponse(400, Type = typeof(MessageResponse))]
        [SwaggerResponse(500)]
        [SwaggerOperation("Thêm mới bản ghi")]
        public virtual async Task<ActionResult<TEntity>> CreateAsync([FromBody] TAction request, CancellationToken cancellation)
        {
            // Only the "create" rule set runs, so rules placed in other rule sets are not applied
            // when creating.
            IValidator<TAction>? validator = _provider.GetService<IValidator<TAction>>();
            if (validator is not null)
            {
                ValidationResult validation = await validator.ValidateAsync(request, options => options.IncludeRuleSets("create"), cancellation);
                if (!validation.IsValid)
                {
                    return ToBadRequest(validation);
                }
            }
            // The filter matches a freshly generated ObjectId, which should not match any stored
            // Id, so the service can insert a new document through this filter.
            Expression<Func<TEntity, bool>> filter = x => x.Id == ObjectId.GenerateNewId().ToString();
            // GetAction builds the update from the request first, then PrepareActionDefinition
            // adds defaults such as the insert-only Status.
            IUpdateExpression<TEntity> definition = await PrepareActionDefinition(request, await GetAction(request));
            TEntity entity = await _service.CreateAsync(filter, definition, cancellation);
            // Hooks run only after the write succeeded; an exception in a hook still leaves the
            // record created.
            await PostCreateAsync(entity, cancellation);
            await PostExecuteAsync("create", entity.Code, request);
            return Ok(entity);
        }
        /// <summary>
        /// Cập nhật thông tin [bản ghi]
        /// </summary>
        /// <param name="idOrCode">mã trường [Id] hoặc [Code]</param>
        /// <param name="request">thông tin cần cập nhật</param>
        [HttpPost("update/{idOrCode}")]
        [SwaggerResponse(200)]
        [SwaggerResponse(400, Type = typeof(MessageResponse))]
        [SwaggerResponse(500)]
        [SwaggerOperation("Cập nhật bản ghi")]
        public virtual async Task<IActionResult> UpdateAsync([FromRoute] string idOrCode, [FromBody] TAction request, CancellationToken cancellation)
        {
            // The permission check runs before validation, so a refused record returns 400 without
            // validation errors.
            if (!await CanUpdateAsync(idOrCode, cancellation))
            {
                return BadRequest(new MessageResponse { Message = $"Không thể cập nhật bản ghi với mã {idOrCode}" });
            }
            IValidator<TAction>? validator = _provider.GetService<IValidator<TAction>>();
            if (validator is not null)
            {
                // Only the "update" rule set runs here, separate from the "create" rules.
                ValidationResult result = await validator.ValidateAsync(request, options => options.IncludeRuleSets("update"), cancellation);
                if (!result.IsValid)
                {
                    return ToBadRequest(result);
                }
            }
            Expression<Func<TEntity, bool>> filter = _service.GetFilterExpression(idOrCode);
            IUpdateExpression<TEntity> definition = await PrepareActionDefinition(request, await GetAction(request));
            TEntity entity = await _service.UpdateAsync(filter, definition, cancellation);
            // A null result means no record matched the Id or Code, which is reported as 404.
            if (entity is null)
            {
                return NotFound(new MessageResponse { Message = $"Không tìm thấy bản ghi với mã {idOrCode}" });
            }
            await PostUpdateAsync(entity, cancellation);
            await PostExecuteAsync("update", entity.Code, request);
            // Unlike create, a successful update returns an empty 200 body.
            return Ok();
        }
        /// <summary>
        /// Xóa [bản ghi]
        /// </summary>
        /// <param name="idOrCode">mã trường [Id] hoặc [Code]</param>
        [HttpPost("delete/{idOrCode}")]
        [SwaggerResponse(200)]
        [SwaggerResponse(400, Type = typeof(MessageResponse))]
        [SwaggerResponse(500)]
        [SwaggerOperation("Xóa bản ghi")]
        public virtual async Task<ActionResult<TEntity>> DeleteAsync([FromRoute] string idOrCode, CancellationToken cancellation)
        {
            // Delete reuses the update permission check and its message.
            if (!await CanUpdateAsync(idOrCode, cancellation))
            {
                return BadRequest(new MessageResponse { Message = $"Không thể cập nhật bản ghi với mã {idOrCode}" });
            }
            Expression<Func<TEntity, bool>> filter = _service.GetFilterExpression(idOrCode);
            TEntity? result = await _service.FindOneDelete(filter, cancellation);
            if (result is null)
            {
                return NotFound(new MessageResponse { Message = $"Không tìm thấy bản ghi với mã {idOrCode}" });
            }
            await PostDeleteAsync(result, cancellation);
            // No request body exists for delete, so PostExecuteAsync receives no value.
            await PostExecuteAsync("delete", result.Code);
            return Ok(new MessageResponse { Message = "Xóa bản ghi thành công" });
        }
        /// <summary>
        /// Xuất bản [bản ghi]
        /// </summary>
        /// <param name="idOrCode">mã trường [Id] hoặc [Code]</param>
        [HttpPost("published/{idOrCode}")]
        [SwaggerResponse(200)]
        [SwaggerResponse(400, Type = typeof(MessageResponse))]
        [SwaggerResponse(500)]
        [SwaggerOperation("Xuất bản bản ghi")]
        public virtual async Task<ActionResult<TEntity>> PublishedAsync(string idOrCode, CancellationToken cancellation)
        {
            if (!await CanUpdateAsync(idOrCode, cancellation))
            {
                return BadRequest(new MessageResponse { Message = $"Không thể cập nhật bản ghi với mã {idOrCode}" });
            }
            // Publishing is treated as an update, so PostUpdateAsync fires afterwards.
            TEntity? result = await _service.Published(idOrCode, cancellation);
            if (result is null)
            {
                return NotFound(new MessageResponse { Message = $"Không tìm thấy bản ghi với mã {idOrCode}" });
            }
            await PostUpdateAsync(result, cancellation);
            await PostExecuteAsync("published", result.Code);
            return Ok(result);
        }
        /// <summary>
        /// Huy xuất bản [bản ghi]
        /// </summary>
        /// <param name="idOrCode">mã trường [Id] hoặc [Code]</param>
        [HttpPost("unpublished/{idOrCode}")]
        [SwaggerResponse(200)]
        [SwaggerResponse(400, Type = typeof(MessageResponse))]
        [SwaggerResponse(500)]
        [SwaggerOperation("Hủy xuất bản bản ghi")]
        public virtual async Task<ActionResult<TEntity>> UnpublishedAsync(string idOrCode, CancellationToken cancellation)
        {
            if (!await CanUpdateAsync(idOrCode, cancellation))
            {
                return BadRequest(new MessageResponse { Message = $"Không thể cập nhật bản ghi với mã {idOrCode}" });
            }
            TEntity? result = await _service.Unpublished(idOrCode, cancellation);
            if (result is null)
            {
                return NotFound(new MessageResponse { Message = $"Không tìm thấy bản ghi với mã {idOrCode}" });
            }
            await PostUpdateAsync(result, cancellation);
            await PostExecuteAsync("unpublished", result.Code);
            return Ok(result);
        }
        #endregion
        #region Post Action

        /// <summary>
        /// Được kích hoạt sau khi thêm mới [bản ghi]
        /// </summary>
        protected virtual Task PostCreateAsync(TEntity entity, CancellationToken cancellation) => Task.CompletedTask;
        /// <summary>
        /// Được kích hoạt sau khi cập nhật [bản ghi]
        /// </summary>
        protected virtual Task PostUpdateAsync(TEntity entity, CancellationToken cancellation) => Task.CompletedTask;
        /// <summary>
        /// Được kích hoạt sau khi xóa [bản ghi]
        /// </summary>
        protected virtual Task PostDeleteAsync(TEntity entity, CancellationToken cancellation) => Task.CompletedTask;
        /// <summary>
        /// Được kích hoạt sau khi thực hiện bất kỳ lệnh nào
        /// </summary>
        protected virtual Task PostExecuteAsync(string command, string code, object? value = null) => Task.CompletedTask;
        /// <summary>
        /// Hàm kiểm tra bản ghi có được phép cập nhật, xóa, xuất bản hoặc hủy xuất bản hay không
        /// </summary>
        protected virtual Task<bool> CanUpdateAsync(string idOrCode, CancellationToken cancellation) => Task.FromResult(true);
        /// <summary>
        /// Thiết lập block [bản ghi] trước khi thêm mới hoặc [cập nhật]
        /// </summary>
        protected virtual async Task<IUpdateExpression<TEntity>> PrepareActionDefinition(TAction model, IUpdateExpression<TEntity> definition)
        {
            await Task.CompletedTask;
            // Status is set to "ACTIVE" only when the write inserts a document; updates keep the
            // existing Status. Overrides should call the base or set Status themselves.
            return definition.SetOnInsert(x => x.Status, "ACTIVE");
        }

        /// <summary>
        /// The request converts itself into an update definition using the service.
        /// </summary>
        protected virtual Task<IUpdateExpression<TEntity>> GetAction(TAction value) => Task.FromResult(value.ToExpression(_service));
        /// <summary>
        ///  Thiết lập lớp <see cref="ISortExpression{TEntity}"/> trước khi tìm kiếm.
        /// </summary>
        protected virtual ISortExpression<TEntity> GetSort(IQueryCollection queries) => _service.CreateSortExpression()
            .Ascending(x => x.Code)
            .Descending(x => x.CreatedDate);
        #endregion

        #region Helper Method
        protected BadRequestObjectResult ToBadRequest(ValidationResult result)
        {
            // All validation messages are joined into one string, for example "Name is required,
            // Code is too long".
            string message = string.Join(", ", result.Errors.Select(v => v.ErrorMessage));
            return new BadRequestObjectResult(new { 
                Code = "400.00",
                Message = "Dữ liệu không hợp lệ. Vui lòng kiểm tra lại",
                Errors = message
            });
        }
        #endregion
    }
}

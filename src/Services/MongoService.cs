/*
 * Generic service over a Mongo repository for one entity type. It turns the caller's sort and
 * update builders into driver definitions and forwards reads, writes, bulk operations and deletes
 * to the repository resolved from the service provider. A builder of any other implementation is
 * rejected with a CaughtException whose code and message come from overridable properties.
 * InsertOne, InsertMany and CreateAsync fill an empty Code by drawing a counter from a shared
 * CodeGenerate collection through an upsert with an increment, formatting it, and retrying while
 * Count finds that code already stored. Subclasses shape codes through Tag, PrefixCode and Coding,
 * and index creation is a separate call the caller must make.
 */
using Prinetia.Mongo.Abstractions;
using Prinetia.Mongo.Entities;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using MongoDB.Driver;
using System.Linq.Expressions;

namespace Prinetia.Mongo.Services
{
    public class MongoService<TEntity> : MongoCoreService, IMongoService<TEntity>
        where TEntity : MongoEntity
    {
        /// <summary>
        /// Kept so update builders can be created with it and so GenerateCode can resolve the
        /// CodeGenerate repository on each call.
        /// </summary>
        private readonly IServiceProvider _provider;
        private readonly IMongoRepository<TEntity> _repository;
        public MongoService(IServiceProvider provider) : base(provider)
        {
            // GetRequiredService throws when no repository is registered for TEntity, so
            // construction fails instead of failing at the first query.
            _repository = provider.GetRequiredService<IMongoRepository<TEntity>>();
            _provider = provider;
        }
        /// <summary>
        /// These four properties default to empty strings; subclasses override them so a rejected
        /// builder produces a meaningful CaughtException code and message.
        /// </summary>
        protected virtual string EXCEPTION_UPDATE_MESSAGE
        {
            get { return ""; }
        }
        protected virtual string EXCEPTION_SORT_MESSAGE
        {
            get { return ""; }
        }
        protected virtual string EXCEPTION_SORT_CODE
        {
            get { return ""; }
        }
        protected virtual string EXCEPTION_UPDATE_CODE
        {
            get { return ""; }
        }

        /// <summary>
        /// Every sort-taking method accepts only this builder type, so callers should obtain sort
        /// builders here rather than implement ISortExpression themselves.
        /// </summary>
        public ISortExpression<TEntity> CreateSortExpression()
        {
            return new MongoSortExpression<TEntity>();
        }

        /// <summary>
        /// Every update-taking method accepts only the builder type returned here; any other
        /// IUpdateExpression implementation throws.
        /// </summary>
        public IUpdateExpression<TEntity> CreateUpdateExpression()
        {
            return new MongoUpdateExpression<TEntity>(_provider);
        }

        /// <summary>
        /// A null or empty value returns default without querying; otherwise the Code-or-Id filter
        /// is used with no sort and position 1.
        /// </summary>
        public async Task<TEntity> GetByIdOrCode(string value, CancellationToken cancellation = default)
        {
            if (string.IsNullOrEmpty(value))
                return default;

            return await _repository.GetSingleByExpression(GetFilterExpression(value), null, 1, cancellation);
        }

        public async Task<List<TEntity>> GetByExpression(Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity>? sort = null, CancellationToken cancellation = default)
        {
            // A null sort is replaced by a fresh builder, so the type check passes and the
            // repository still receives a sort definition.
            sort ??= CreateSortExpression();
            if (sort is not MongoSortExpression<TEntity> sorting)
                throw new CaughtException(EXCEPTION_SORT_CODE, EXCEPTION_SORT_MESSAGE);
            return await _repository.GetByExpression(filter, sorting.GetSortDefinition(), cancellation);
        }

        public Task<PageableResponse<TEntity>> SearchPagingByExpression(int page, int quantity, string text, Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity> sort = null, CancellationToken cancellation = default)
        {
            // The search text is normalized before use: diacritics removed, normalized and
            // trimmed. If only whitespace was given, the result is empty and the caller's filter
            // is left unchanged.
            text = text.Or(string.Empty).RemoveDiacritics(true).NormalizeString().Trim();
            if (!string.IsNullOrEmpty(text))
                filter = filter.And(x => x.Code.StartsWith(text));
            return GetPagingByExpression(page, quantity, filter, sort, cancellation);
        }

        public async Task<PageableResponse<TEntity>> GetPagingByExpression(int page, int quantity, Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity> sort = null, CancellationToken cancellation = default)
        {
            sort ??= CreateSortExpression();
            if (sort is not MongoSortExpression<TEntity> sorting)
                throw new CaughtException(EXCEPTION_SORT_CODE, EXCEPTION_SORT_MESSAGE);
            // Count and the page are fetched by two sequential queries on the same filter, so
            // Count is the total number of matches, not the page size. A quantity of zero or less
            // becomes 10, so quantity 0 returns up to 10 models.
            return new PageableResponse<TEntity>()
            {
                Count = await _repository.Count(filter, cancellation),
                Models = await _repository.GetPagingByExpression(page, quantity > 0 ? quantity : 10, filter, sorting.GetSortDefinition(), cancellation),
            };
        }

        public async Task<TEntity> GetSingleByExpression(Expression<Func<TEntity, bool>> filter, ISortExpression<TEntity> sort = null, int position = 1, CancellationToken cancellation = default)
        {
            sort ??= CreateSortExpression();
            if (sort is not MongoSortExpression<TEntity> sorting)
                throw new CaughtException(EXCEPTION_SORT_CODE, EXCEPTION_SORT_MESSAGE);
            // The position is passed through unchanged; GetByIdOrCode supplies 1.
            return await _repository.GetSingleByExpression(filter, sorting.GetSortDefinition(), position, cancellation);
        }

        public async Task<List<TResponse>> Distinct<TResponse>(Expression<Func<TEntity, bool>> filter, Expression<Func<TEntity, TResponse>> field, CancellationToken cancellation = default)
        {
            // The field lambda is wrapped in ExpressionFieldDefinition so the driver renders it as
            // the field whose distinct values are read.
            return await _repository.Distinct(new ExpressionFieldDefinition<TEntity, TResponse>(field), filter, cancellation);
        }
        public async Task<long> Count(string code, CancellationToken cancellation = default)
        {
            // Uses the same Code-or-Id filter as GetByIdOrCode, so a value that also matches a
            // document's Id counts that document.
            return await _repository.Count(GetFilterExpression(code), cancellation);
        }
        public async Task<long> Count(Expression<Func<TEntity, bool>> filter, CancellationToken cancellation = default)
        {
            return await _repository.Count(filter, cancellation);
        }

        public async Task InsertOne(TEntity entity, CancellationToken cancellation = default)
        {
            // PrepareInsertModel runs before the Code check, so any code it sets is kept and no
            // code is generated.
            this.PrepareInsertModel(entity);
            if (string.IsNullOrEmpty(entity.Code))
            {
                string code;
                // Each attempt calls GenerateCode, which increments the stored counter, so a
                // rejected candidate still consumes a counter value. The candidate is cleared and
                // retried only when Count reports exactly one match.
                do
                {
                    code = await GenerateCode(entity, 1, cancellation);
                    if (await Count(code, cancellation) == 1)
                        code = string.Empty;
                }
                while (string.IsNullOrEmpty(code));
                entity.Code = code;
            }
            // A Code supplied by the caller is inserted without a uniqueness check here.
            await _repository.InsertOne(entity, cancellation);
        }

        public async Task InsertMany(List<TEntity> entities, CancellationToken cancellation = default)
        {
            // Up to three entities are prepared at once. The increment in GenerateCode is applied
            // in a single upsert, so concurrent tasks draw different counter values. The whole
            // list is inserted in one call, only after every task has finished.
            var parallelOptions = new ParallelOptions() { MaxDegreeOfParallelism = 3 };
            await Parallel.ForEachAsync(entities, parallelOptions, async (entity, _) =>
            {
                this.PrepareInsertModel(entity);
                if (string.IsNullOrEmpty(entity.Code))
                {
                    string code;
                    do
                    {
                        // The outer cancellation token is used here; the per-item token passed to
                        // the lambda is ignored.
                        code = await GenerateCode(entity, 1, cancellation);
                        if (await Count(code, cancellation) == 1)
                            code = string.Empty;
                    }
                    while (string.IsNullOrEmpty(code));
                    entity.Code = code;
                }
            });
            await _repository.InsertMany(entities, cancellation);
        }

        /// <summary>
        /// ReturnDocument.Before yields the document as it was before the change; the After
        /// variants below yield it as changed.
        /// </summary>
        public async Task<TEntity> FindOneBeforeUpdate(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken cancellation = default)
        {
            if (update is not MongoUpdateExpression<TEntity> updating)
                throw new CaughtException(EXCEPTION_UPDATE_CODE, EXCEPTION_UPDATE_MESSAGE);
            return await _repository.FindOneUpdate(filter, updating.GetUpdateDefinition(), ReturnDocument.Before, cancellation);
        }

        public async Task<TEntity> FindOneAfterUpdate(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken cancellation = default)
        {
            if (update is not MongoUpdateExpression<TEntity> updating)
                throw new CaughtException(EXCEPTION_UPDATE_CODE, EXCEPTION_UPDATE_MESSAGE);
            return await _repository.FindOneUpdate(filter, updating.GetUpdateDefinition(), ReturnDocument.After, cancellation);
        }

        /// <summary>
        /// With ReturnDocument.Before, an upsert that inserts a new document has no prior version
        /// to return, so the result is null in that case.
        /// </summary>
        public async Task<TEntity> FindOneBeforeUpsert(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken cancellation = default)
        {
            if (update is not MongoUpdateExpression<TEntity> updating)
                throw new CaughtException(EXCEPTION_UPDATE_CODE, EXCEPTION_UPDATE_MESSAGE);
            return await _repository.FindOneUpsert(filter, updating.GetUpdateDefinition(), ReturnDocument.Before, cancellation);
        }

        public async Task<TEntity> FindOneAfterUpsert(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken cancellation = default)
        {
            if (update is not MongoUpdateExpression<TEntity> updating)
                throw new CaughtException(EXCEPTION_UPDATE_CODE, EXCEPTION_UPDATE_MESSAGE);
            return await _repository.FindOneUpsert(filter, updating.GetUpdateDefinition(), ReturnDocument.After, cancellation);
        }

        public async Task ReplaceOne(TEntity value, CancellationToken cancellation = default)
        {
            // PrepareReplaceModel runs on the value before the whole document is handed to the
            // repository for replacement.
            this.PrepareReplaceModel(value);
            await _repository.ReplaceOne(value, cancellation);
        }

        public async Task<TEntity> FindOneDelete(Expression<Func<TEntity, bool>> filter, CancellationToken cancellation = default)
        {
            return await _repository.FindOneDelete(filter, cancellation);
        }

        public async Task BulkUpsert<TModel>(List<TModel> requests, Func<TModel, Expression<Func<TEntity, bool>>> filter, Func<TModel, IUpdateExpression<TEntity>> mapper, int size, CancellationToken cancellation = default)
        {
            // The mapper runs per request inside the repository's callback, so a wrong builder
            // type throws partway through the bulk operation. AutoID is applied only on this
            // upsert path, not in BulkUpdateOne or BulkUpdateMany.
            await _repository.BulkUpsert(requests, filter, value =>
            {
                if (mapper(value) is not MongoUpdateExpression<TEntity> expression)
                    throw new CaughtException(EXCEPTION_UPDATE_CODE, EXCEPTION_UPDATE_MESSAGE);
                return expression.AutoID().GetUpdateDefinition();
            }, size, cancellation);

        }

        public async Task BulkUpdateOne<TModel>(List<TModel> requests, Func<TModel, Expression<Func<TEntity, bool>>> filter, Func<TModel, IUpdateExpression<TEntity>> mapper, int size, CancellationToken cancellation = default)
        {
            await _repository.BulkUpdateOne(requests, filter, value =>
            {
                // Unlike BulkUpsert, the update definition is used without AutoID.
                if (mapper(value) is not MongoUpdateExpression<TEntity> expression)
                    throw new CaughtException(EXCEPTION_UPDATE_CODE, EXCEPTION_UPDATE_MESSAGE);
                return expression.GetUpdateDefinition();
            }, size, cancellation);
        }

        public async Task BulkUpdateMany<TModel>(List<TModel> requests, Func<TModel, Expression<Func<TEntity, bool>>> filter, Func<TModel, IUpdateExpression<TEntity>> mapper, int size, CancellationToken cancellation = default)
        {
            await _repository.BulkUpdateMany(requests, filter, value =>
            {
                if (mapper(value) is not MongoUpdateExpression<TEntity> expression)
                    throw new CaughtException(EXCEPTION_UPDATE_CODE, EXCEPTION_UPDATE_MESSAGE);
                return expression.GetUpdateDefinition();
            }, size, cancellation);
        }

        /// <summary>
        /// DeleteOne goes through the repository's FindOneDelete and discards the returned
        /// document, while ForceDeleteOne calls the repository's DeleteOne. DeleteMany and
        /// ForceDeleteMany both call DeleteMany.
        /// </summary>
        public async Task DeleteOne(Expression<Func<TEntity, bool>> filter, CancellationToken cancellation = default)
        {
            await _repository.FindOneDelete(filter, cancellation);
        }

        public async Task DeleteMany(Expression<Func<TEntity, bool>> filter, CancellationToken cancellation = default)
        {
            await _repository.DeleteMany(filter, cancellation);
        }

        public async Task UpdateOne(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken cancellation = default)
        {
            if (update is not MongoUpdateExpression<TEntity> expression)
                throw new CaughtException(EXCEPTION_UPDATE_CODE, EXCEPTION_UPDATE_MESSAGE);
            // AutoID is applied to the builder before its definition is taken, as in UpdateMany
            // and BulkUpsert.
            await _repository.UpdateOne(filter, expression.AutoID().GetUpdateDefinition(), cancellation);
        }

        public async Task UpdateMany(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken cancellation = default)
        {
            if (update is not MongoUpdateExpression<TEntity> expression)
                throw new CaughtException(EXCEPTION_UPDATE_CODE, EXCEPTION_UPDATE_MESSAGE);
            await _repository.UpdateMany(filter, expression.AutoID().GetUpdateDefinition(), cancellation);
        }

        public async Task<TEntity> Published(string code, CancellationToken cancellation = default)
        {
            var filter = GetFilterExpression(code);
            // Sets Status to ACTIVE on the first document matching Code or Id and returns it after
            // the change; when nothing matches, FindOneUpdate with ReturnDocument.After has no
            // document to return.
            var update = CreateUpdateExpression().Set(x => x.Status, "ACTIVE") as MongoUpdateExpression<TEntity>;
            return await _repository.FindOneUpdate(filter, update!.GetUpdateDefinition(), ReturnDocument.After, cancellation);
        }

        public async Task<TEntity> Unpublished(string code, CancellationToken cancellation = default)
        {
            var filter = GetFilterExpression(code);
            // Mirror of Published, setting Status to INACTIVE.
            var update = CreateUpdateExpression().Set(x => x.Status, "INACTIVE") as MongoUpdateExpression<TEntity>;
            return await _repository.FindOneUpdate(filter, update!.GetUpdateDefinition(), ReturnDocument.After, cancellation);
        }

        /// <summary>
        /// Creates seven indexes, each with every key descending. Names are the entity type name
        /// passed through ToRegular, then a suffix naming the key fields, all lowercased. The
        /// method is virtual so subclasses can add or replace indexes.
        /// </summary>
        public virtual async Task CreateIndexes(CancellationToken cancellation = default)
        {
            await _repository.CreateIndex(
                $"{typeof(TEntity).Name.ToRegular()}_name".ToLower(),
                Builders<TEntity>.IndexKeys.Descending(x => x.Name),
                false, cancellation
            );
            await _repository.CreateIndex(
                $"{typeof(TEntity).Name.ToRegular()}_name_created".ToLower(),
                Builders<TEntity>.IndexKeys.Descending(x => x.Name).Descending(x => x.CreatedDate),
                false, cancellation
            );
            await _repository.CreateIndex(
                $"{typeof(TEntity).Name.ToRegular()}_code".ToLower(),
                Builders<TEntity>.IndexKeys.Descending(x => x.Code),
                false, cancellation
            );
            await _repository.CreateIndex(
                $"{typeof(TEntity).Name.ToRegular()}_code_created".ToLower(),
                Builders<TEntity>.IndexKeys.Descending(x => x.Code).Descending(x => x.CreatedDate),
                false, cancellation
            );
            await _repository.CreateIndex(
                $"{typeof(TEntity).Name.ToRegular()}_code_name".ToLower(),
                Builders<TEntity>.IndexKeys.Descending(x => x.Code).Descending(x => x.Name),
                false, cancellation
            );
            await _repository.CreateIndex(
                $"{typeof(TEntity).Name.ToRegular()}_code_name_created".ToLower(),
                Builders<TEntity>.IndexKeys.Descending(x => x.Code).Descending(x => x.Name).Descending(x => x.CreatedDate),
                false, cancellation
            );
            await _repository.CreateIndex(
                $"{typeof(TEntity).Name.ToRegular()}_created".ToLower(),
                Builders<TEntity>.IndexKeys.Descending(x => x.CreatedDate),
                false, cancellation
            );
        }

        /// <summary>
        /// Generate the code base on Type of TEntity
        /// </summary>
        public virtual async Task<string> GenerateCode(TEntity value, int increment = 1, CancellationToken cancellation = default)
        {
            // By default the prefix is the local year and month, so the counter below restarts for
            // each new month.
            var prefix = await PrefixCode(value);
            // The counter key joins Tag and prefix, so each entity type and month has its own
            // counter document.
            var code = $"{Tag()}-{prefix}";
            var filter = Builders<CodeGenerate>.Filter.Where(x => x.Code == code);
            // SetOnInsert fields are written only when the counter document is created; Inc adds
            // the increment on every call. With ReturnDocument.After, the first call for a new key
            // returns Count 1, and the next returns 2.
            var update = Builders<CodeGenerate>.Update
                .SetOnInsert(x => x.Code, code)
                .SetOnInsert(x => x.CreatedDate, DateTime.Now)
                .Set(x => x.LastModified, DateTime.Now)
                .Inc(x => x.Count, (long)increment);
            // Resolved on each call from the stored provider, so every entity type shares the
            // CodeGenerate collection, keyed by Code.
            var repository = _provider.GetRequiredService<IMongoRepository<CodeGenerate>>();
            var generate = await repository.FindOneUpsert(filter, update, ReturnDocument.After, cancellation);
            // Coding receives the bare prefix, not the tagged key, so by default the tag does not
            // appear in the final code.
            return await Coding(prefix, generate, value);
        }

        public virtual Expression<Func<TEntity, bool>> GetFilterExpression(string value)
        {
            // Matches by Code; the Id alternative is added only when IsObjectIdEmpty reports false
            // for the value.
            var filter = (Expression<Func<TEntity, bool>>)(x => x.Code.Equals(value));
            if (!value.IsObjectIdEmpty())
                filter = filter.Or(x => x.Id == value);
            return filter;
        }

        public async Task<TEntity> CreateAsync(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken cancellation)
        {
            // The upsert runs first, and a code is generated only afterwards. A Code equal to the
            // empty ObjectId string is treated the same as a missing one.
            var value = await FindOneAfterUpsert(filter, update, cancellation);
            if (string.IsNullOrEmpty(value.Code) || ObjectId.Empty.ToString().Equals(value.Code))
            {
                string code;
                do
                {
                    code = await GenerateCode(value, 1, cancellation);
                    if (await Count(code, cancellation) == 1)
                        code = string.Empty;
                }
                while (string.IsNullOrEmpty(code));
                value.Code = code;
            }
            // ReplaceOne writes the whole document a second time, storing the new code and passing
            // it through PrepareReplaceModel.
            await ReplaceOne(value, cancellation);
            return value;
        }

        public async Task<TEntity?> UpdateAsync(Expression<Func<TEntity, bool>> filter, IUpdateExpression<TEntity> update, CancellationToken cancellation)
        {
            // FindOneAfterUpdate yields null when nothing matched; only then is no replacement
            // written.
            var value = await FindOneAfterUpdate(filter, update, cancellation);
            if (value == null)
                return null;
            // The updated document is written back whole so PrepareReplaceModel runs on it after
            // the partial update.
            await ReplaceOne(value, cancellation);
            return value;
        }

        /// <summary>
        /// Gives subclasses the raw driver collection for queries the service does not wrap.
        /// </summary>
        protected Task<IMongoCollection<TEntity>> GetCollection()
        {
            return _repository.GetCollection();
        }

        public async Task ForceDeleteOne(Expression<Func<TEntity, bool>> filter, CancellationToken cancellation = default)
        {
            await _repository.DeleteOne(filter, cancellation);
        }

        public async Task ForceDeleteMany(Expression<Func<TEntity, bool>> filter, CancellationToken cancellation = default)
        {
            await _repository.DeleteMany(filter, cancellation);
        }

        protected virtual Task<string> PrefixCode(TEntity value)
        {
            // Uses local time, so the prefix and the counter it selects follow the server clock.
            return Task.FromResult(DateTime.Now.ToString("yyyyMM"));
        }

        protected virtual Task<string> Coding(string prefix, CodeGenerate model, TEntity value)
        {
            // The count is padded to at least five digits and followed by three random uppercase
            // letters or digits. With prefix P and count 42, the result is P00042 plus the suffix.
            // Counts above 99999 simply get more digits.
            return Task.FromResult($"{prefix}{model.Count:D5}{RandomUtils.RandomString(3, StringGroup.Uppercase | StringGroup.Numeric).ToUpper()}");
        }

        protected virtual string Tag()
        {
            // The tag is the entity type name passed through ToRegular, then uppercased.
            return StringUtils.ToRegular(typeof(TEntity).Name).ToUpper();
        }
    }
}

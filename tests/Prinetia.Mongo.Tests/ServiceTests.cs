/*
 * Resolves the services that ConfigureMongo registers from the example host and runs them against
 * the shared mongod fixture. It covers inserts and generated codes, replace and find-one updates,
 * single and bulk writes, deletes, reads and paging, index creation, and the refusal of builders
 * the service did not make. The test host gets an extra singleton IEventSubscriber, so the bulk
 * tests can count the update commands the driver sends, clearing the queue before each count. Each
 * instance takes all its services from one scope and disposes the scope before the app.
 */
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Core.Events;
using Prinetia.Helpers;
using Prinetia.Mongo.Abstractions;
using Prinetia.Mongo.Entities;
using Prinetia.Mongo.Example;
using Prinetia.Mongo.Services;

namespace Prinetia.Mongo.Tests;

/// <summary>
/// A second entity type, so code counters and indexes can be checked apart from Product.
/// </summary>
public class Gadget : MongoEntity;

/// <summary>
/// The services and the repository that ConfigureMongo registers, resolved from the example's host,
/// against stubs/mongod.
/// </summary>
[Collection("mongod")]
public sealed class ServiceTests : IDisposable
{
    private readonly CommandNames _commands = new();
    private readonly IServiceScope _scope;
    private readonly IDisposable _app;
    private readonly IMongoService<Product, ProductView> _service;

    public ServiceTests(Mongod mongod)
    {
        var app = new ExampleApp(mongod.ConnectionString)
            .WithWebHostBuilder(builder => builder.ConfigureTestServices(services => services.AddSingleton<IEventSubscriber>(_commands)));
        _app = app;
        _scope = app.Services.CreateScope();
        // The two-type service, whose View read methods return ProductView.
        _service = Get<IMongoService<Product, ProductView>>();
    }

    public void Dispose()
    {
        _scope.Dispose();
        _app.Dispose();
    }

    private T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// Made by the service itself, because the service refuses sort builders from anywhere else.
    /// </summary>
    private ISortExpression<Product> ByName => _service.CreateSortExpression().Ascending(x => x.Name);

    /// <summary>
    /// InsertMany fills in Id, Code and stamps on the objects passed in, which is why the same list
    /// is returned and read afterwards.
    /// </summary>
    private async Task<List<Product>> Insert(params string[] names)
    {
        var products = names.Select(name => new Product { Name = name, Description = "d" }).ToList();
        await _service.InsertMany(products);
        return products;
    }

    /// <summary>
    /// Counts the commands that the driver starts, through the IEventSubscriber that MongoFactory hands on.
    /// </summary>
    private sealed class CommandNames : IEventSubscriber
    {
        public readonly ConcurrentQueue<string> Started = new();

        /// <summary>
        /// Only CommandStartedEvent gets a handler: the cast gives null for any other TEvent, and
        /// returning false tells the driver there is none.
        /// </summary>
        public bool TryGetEventHandler<TEvent>(out Action<TEvent> handler)
        {
            Action<CommandStartedEvent> started = e => Started.Enqueue(e.CommandName);
            handler = (started as Action<TEvent>)!;
            return handler is not null;
        }
    }

    /// <summary>
    /// A sort or update builder that the service did not make.
    /// </summary>
    public class Foreign : DispatchProxy
    {
        /// <summary>
        /// Returns itself from every call, so chained builder calls go on working while nothing is
        /// ever built.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => this;
    }

    [Fact]
    public async Task Inserts_give_each_record_a_distinct_code_and_stamps()
    {
        var one = new Product { Name = "A" };
        await _service.InsertOne(one);
        var many = await Insert("B", "C", "D", "E", "F", "G", "H", "I", "J");

        List<Product> all = [one, .. many];
        var prefix = DateTime.Now.ToString("yyyyMM");
        // InsertOne and InsertMany draw from one counter, so the ten inserts take 1 to 10, checked
        // after sorting.
        Assert.All(all, x => Assert.Matches($"^{prefix}\\d{{5}}[A-Z0-9]{{3}}$", x.Code));
        Assert.Equal(Enumerable.Range(1, 10), all.Select(x => int.Parse(x.Code[6..11])).Order());
        // Every record gets today's creation and modification stamps and a non-empty id.
        Assert.All(all, x => Assert.Equal((DateTime.Now.Date, DateTime.Now.Date, false), (x.CreatedDate.Date, x.LastModified.Date, x.Id.IsObjectIdEmpty())));
        Assert.Equal(10, await _service.Count(x => x.CreatedDate >= DateTime.Now.Date));
    }

    private sealed class PastMonthService(IServiceProvider provider) : MongoService<Product>(provider)
    {
        /// <summary>
        /// Fixes the prefix to a past month, whose counter is separate from the current month's.
        /// </summary>
        protected override Task<string> PrefixCode(Product value) => Task.FromResult("202401");
    }

    [Fact]
    public async Task Generated_codes_count_by_the_increment_per_type_and_month()
    {
        // With an increment of 5, a fresh counter yields 00005, and the next default call yields
        // 00006, so the counter moves by the increment and the code shows the new value.
        Assert.Equal("00005", (await _service.GenerateCode(new Product(), 5))[6..11]);
        Assert.Equal("00006", (await _service.GenerateCode(new Product()))[6..11]);
        // Gadget's counter starts on its own at 00001.
        Assert.Equal("00001", (await Get<IMongoService<Gadget>>().GenerateCode(new Gadget()))[6..11]);
        // The fixed prefix has its own counter too, so it also starts at 00001.
        Assert.StartsWith("20240100001", await new PastMonthService(_scope.ServiceProvider).GenerateCode(new Product()));
    }

    [Fact]
    public async Task Replace_and_find_one_updates_return_the_state_they_name()
    {
        var product = (await Insert("A"))[0];
        product.Name = "A2";
        product.LastModified = new DateTime(2000, 1, 1);
        // ReplaceOne stamps LastModified with now, so the year-2000 value does not survive, and it
        // keeps the code.
        await _service.ReplaceOne(product);
        var replaced = await _service.GetByIdOrCode(product.Id);
        Assert.Equal(("A2", DateTime.Now.Date, product.Code), (replaced.Name, replaced.LastModified.Date, replaced.Code));

        // FindOneBeforeUpsert returns null when nothing matched, yet still inserts NEW1;
        // FindOneAfterUpsert returns the new record with the filter's code, the set name and a
        // creation stamp.
        Assert.Null(await _service.FindOneBeforeUpsert(x => x.Code == "NEW1", _service.CreateUpdateExpression().Set(x => x.Name, "N1")));
        var upserted = await _service.FindOneAfterUpsert(x => x.Code == "NEW2", _service.CreateUpdateExpression().Set(x => x.Name, "N2"));
        Assert.Equal(("NEW2", "N2", DateTime.Now.Date), (upserted.Code, upserted.Name, upserted.CreatedDate.Date));
        Assert.Equal("N1", (await _service.GetByIdOrCode("NEW1")).Name);
        // The before form returns the old name N2, and the after form returns the new name N4.
        Assert.Equal("N2", (await _service.FindOneBeforeUpdate(x => x.Code == "NEW2", _service.CreateUpdateExpression().Set(x => x.Name, "N3"))).Name);
        Assert.Equal("N4", (await _service.FindOneAfterUpdate(x => x.Code == "NEW2", _service.CreateUpdateExpression().Set(x => x.Name, "N4"))).Name);
        // After-update with no match returns null.
        Assert.Null(await _service.FindOneAfterUpdate(x => x.Code == "NONE", _service.CreateUpdateExpression().Set(x => x.Name, "N5")));
    }

    [Fact]
    public async Task Update_one_changes_one_record_and_update_many_every_match()
    {
        await Insert("A", "B", "C");

        // UpdateOne changes just one of the three matches, while UpdateMany changes all of them.
        await _service.UpdateOne(x => x.Description == "d", _service.CreateUpdateExpression().Set(x => x.Name, "U"));
        await _service.UpdateMany(x => x.Description == "d", _service.CreateUpdateExpression().Set(x => x.Description, "e"));

        Assert.Equal(1, await _service.Count(x => x.Name == "U"));
        Assert.Equal(3, await _service.Count(x => x.Description == "e"));
    }

    [Fact]
    public async Task Bulk_writes_go_out_in_batches_of_size()
    {
        var codes = Enumerable.Range(0, 250).Select(i => $"B{i:D3}").ToList();
        IUpdateExpression<Product> Describe(string text) => _service.CreateUpdateExpression().Set(x => x.Description, text);

        // 250 upserts in batches of 100 go out as three update commands (100, 100, 50). Each
        // inserts a record whose code comes from the filter and whose name is set to the same
        // code, giving 250 distinct ids.
        _commands.Started.Clear();
        await _service.BulkUpsert(codes, code => x => x.Code == code, code => _service.CreateUpdateExpression().Set(x => x.Name, code), 100);
        Assert.Equal(3, _commands.Started.Count(x => x == "update"));
        Assert.Equal(250, await _service.Count(x => x.Name == x.Code));
        Assert.Equal(250, (await _service.Distinct(x => true, x => x.Id)).Count);

        _commands.Started.Clear();
        // Four items in batches of 3 make two commands; NONE matches nothing and inserts nothing,
        // so three records change.
        await _service.BulkUpdateOne(["B000", "B001", "B002", "NONE"], code => x => x.Code == code, _ => Describe("one"), 3);
        Assert.Equal(2, _commands.Started.Count(x => x == "update"));
        Assert.Equal(3, await _service.Count(x => x.Description == "one"));

        // B0 and B1 each prefix 100 codes, B000 to B099 and B100 to B199, giving 200 changes and
        // no new records.
        await _service.BulkUpdateMany(["B0", "B1"], prefix => x => x.Code.StartsWith(prefix), _ => Describe("many"), 1);
        Assert.Equal(200, await _service.Count(x => x.Description == "many"));
        Assert.Equal(250, await _service.Count(x => true));
    }

    [Fact]
    public async Task Deletes_remove_what_they_match()
    {
        await Insert("A", "B", "C", "D", "E", "F");
        var service = (MongoService<Product>)Get<IMongoService<Product>>();

        // DeleteOne and ForceDeleteOne each remove one match, A and B here, as C and D remain
        // later; the count drops from six to four.
        await service.DeleteOne(x => x.Description == "d");
        await service.ForceDeleteOne(x => x.Description == "d");
        Assert.Equal(4, await service.Count(x => true));
        await service.DeleteMany(x => x.Name == "E" || x.Name == "F");
        Assert.Equal(["C", "D"], (await service.GetByExpression(x => true, ByName)).Select(x => x.Name));
        await service.ForceDeleteMany(x => x.Description == "d");
        Assert.Equal(0, await service.Count(x => true));
    }

    [Fact]
    public async Task Builders_that_the_service_did_not_make_throw_caught_exceptions()
    {
        await Insert("A");
        // Proxies stand in for foreign sort and update builders; each service method that is given
        // one throws CaughtException.
        var sort = DispatchProxy.Create<ISortExpression<Product>, Foreign>();
        var update = DispatchProxy.Create<IUpdateExpression<Product>, Foreign>();

        await Assert.ThrowsAsync<CaughtException>(() => _service.GetPagingByExpression(1, 10, x => true, sort));
        await Assert.ThrowsAsync<CaughtException>(() => _service.GetViewByExpression(x => true, sort));
        await Assert.ThrowsAsync<CaughtException>(() => _service.UpdateMany(x => true, update));
        await Assert.ThrowsAsync<CaughtException>(() => _service.FindOneAfterUpsert(x => true, update));
        await Assert.ThrowsAsync<CaughtException>(() => _service.BulkUpsert(["A"], code => x => x.Name == code, _ => update, 10));
    }

    [Fact]
    public async Task Reads_sort_pick_page_count_and_stream()
    {
        var products = await Insert("C", "A", "B");
        var repository = Get<IMongoRepository<Product>>();

        Assert.Equal(["A", "B", "C"], (await _service.GetByExpression(x => true, ByName)).Select(x => x.Name));
        // The last argument is a position counted from 1: 2 picks B, the second in name order.
        Assert.Equal("B", (await _service.GetSingleByExpression(x => true, ByName, 2)).Name);
        // Page 0 gives the first page; Count is the total of the two matches.
        var firstPage = await _service.GetPagingByExpression(0, 2, x => x.Name != "A", ByName);
        Assert.Equal(2, firstPage.Count);
        Assert.Equal(["B", "C"], firstPage.Models.Select(x => x.Name));
        // A quantity of 0 does not give an empty page; all three records come back.
        Assert.Equal(3, (await _service.GetPagingByExpression(1, 0, x => true)).Models.Count);
        // Count with a text counts the records having that code.
        Assert.Equal((1, 0), (await _service.Count(products[0].Code), await _service.Count("NONE")));
        Assert.Equal(["d"], await _service.Distinct(x => true, x => x.Description));
        Assert.Equal(3, await repository.Count());
        // The repository also pages from 1: page 2 of size 2, in name order, holds only C, and it
        // returns a plain list.
        Assert.Equal(["C"], (await repository.GetPagingByExpression(2, 2, Builders<Product>.Filter.Empty, Builders<Product>.Sort.Ascending(x => x.Name))).Select(x => x.Name));

        var streamed = new List<string>();
        await foreach (var view in _service.GetAsyncViewByExpression(x => x.Name != "B", ByName))
            streamed.Add(view.Name);
        Assert.Equal(["A", "C"], streamed);
        Assert.Equal("B", (await _service.GetSingleViewByExpression(x => true, ByName, 2)).Name);
        Assert.Equal(products[1].Id, (await _service.GetViewByIdOrCode(products[1].Code)).Id);
        // Page 2 at the default size lies past the three records, so the total is still 3 but the
        // page is empty.
        var secondPage = await _service.GetViewPagingByExpression(2, 0, x => true, ByName);
        Assert.Equal((3, 0), (secondPage.Count, secondPage.Models.Count));
    }

    [Fact]
    public async Task Indexes_are_created_with_their_names_and_sparse_flags()
    {
        var gadgets = Get<IMongoRepository<Gadget>>();
        var keys = Builders<Gadget>.IndexKeys;

        // CreateIndexes makes the standard indexes named gadget_*, from the type's snake_case
        // name. The repository then adds named ones, where the third tuple value is the sparse
        // flag; a tuple without it gives a non-sparse index.
        await Get<IMongoService<Gadget>>().CreateIndexes();
        await gadgets.CreateIndex("by_status", keys.Ascending(x => x.Status), true);
        await gadgets.CreateIndexes([("by_name", keys.Ascending(x => x.Name), true), ("by_description", keys.Ascending(x => x.Description), false)]);
        await gadgets.CreateIndexes([("by_code", keys.Ascending(x => x.Code))]);

        var indexes = await (await (await gadgets.GetCollection()).Indexes.ListAsync()).ToListAsync();
        // Maps each index name to its sparse option, false when absent.
        var sparse = indexes.ToDictionary(x => x["name"].AsString, x => x.GetValue("sparse", false).AsBoolean);
        Assert.Equal(
            ["_id_", "gadget_name", "gadget_name_created", "gadget_code", "gadget_code_created", "gadget_code_name", "gadget_code_name_created", "gadget_created", "by_status", "by_name", "by_description", "by_code"],
            sparse.Keys);
        Assert.Equal(["by_status", "by_name"], sparse.Where(x => x.Value).Select(x => x.Key));
        // This standard compound index is descending on each of its keys.
        Assert.Equal("{ \"code\" : -1, \"name\" : -1, \"created_date\" : -1 }", indexes.Single(x => x["name"] == "gadget_code_name_created")["key"].ToJson());
    }
}

/*
 * Drives the example app over HTTP against the shared mongod fixture. It covers health set-up,
 * creation with monthly codes, lookup by id or code, listing, paged search, update, delete,
 * publish and unpublish, the view controller and the Swagger document. xUnit makes a class
 * instance per test, so each test gets its own ExampleApp and client, disposed afterwards; the
 * "mongod" collection keeps these tests from running in parallel with the other server tests. The
 * expected code numbers and counts assume each test starts with no records.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Options;
using Prinetia.Helpers;
using Prinetia.Mongo.Abstractions;
using Prinetia.Mongo.Example;

namespace Prinetia.Mongo.Tests;

/// <summary>
/// The example web app's endpoints, against stubs/mongod.
/// </summary>
[Collection("mongod")]
public sealed class ControllerTests : IDisposable
{
    /// <summary>
    /// Must match the message ProductActionValidation gives for an empty name.
    /// </summary>
    private const string NameRequired = "Tên sản phẩm không được để trống";
    private readonly Mongod _mongod;
    private readonly ExampleApp _app;
    private readonly HttpClient _client;

    public ControllerTests(Mongod mongod)
    {
        _mongod = mongod;
        _app = new ExampleApp(mongod.ConnectionString);
        _client = _app.CreateClient();
    }

    public void Dispose() => _app.Dispose();

    /// <summary>
    /// Every call here is a POST; a missing body is sent as {} rather than as JSON null.
    /// </summary>
    private Task<HttpResponseMessage> Post(string path, object? body = null) => _client.PostAsJsonAsync(path, body ?? new { });

    /// <summary>
    /// Fails on any status but 200 before reading, so callers never deserialize an error body.
    /// </summary>
    private async Task<T> Read<T>(string path, object? body = null)
    {
        var response = await Post(path, body);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }

    /// <summary>
    /// Only the name is sent; the code, status, id and stamps come back from the server.
    /// </summary>
    private Task<Product> Create(string name, string route = "products") => Read<Product>($"{route}/create", new { name });

    /// <summary>
    /// Creates one at a time, in order, so the counters in the codes follow the order of the names.
    /// </summary>
    private async Task<List<Product>> CreateMany(params string[] names)
    {
        var products = new List<Product>();
        foreach (var name in names)
            products.Add(await Create(name));
        return products;
    }

    /// <summary>
    /// Reads one string property of the JSON answer, so the errors field must be a single string,
    /// not an array, for the check to pass.
    /// </summary>
    private static async Task AssertAnswer(HttpResponseMessage response, HttpStatusCode status, string field, string text)
    {
        Assert.Equal(status, response.StatusCode);
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        Assert.Equal(text, json.RootElement.GetProperty(field).GetString());
    }

    /// <summary>
    /// The not-found text ends with the id or code exactly as it appeared in the path.
    /// </summary>
    private static Task AssertNotFound(HttpResponseMessage response, string idOrCode)
        => AssertAnswer(response, HttpStatusCode.NotFound, "message", $"Không tìm thấy bản ghi với mã {idOrCode}");

    /// <summary>
    /// Names of the registered health checks, read from the options rather than by running them.
    /// </summary>
    private static IEnumerable<string> HealthChecks(ExampleApp app)
        => app.Services.GetRequiredService<IOptions<HealthCheckServiceOptions>>().Value.Registrations.Select(x => x.Name);

    [Fact]
    public async Task Set_up_answers_health_from_the_server_and_the_check_setting()
    {
        Assert.Equal("Healthy", await _client.GetStringAsync("/health"));
        Assert.Contains("mongo", HealthChecks(_app));
        // Two scopes get the same client instance, so the factory shares one client across scopes.
        using (var first = _app.Services.CreateScope())
        using (var second = _app.Services.CreateScope())
            Assert.Same(await first.ServiceProvider.GetRequiredService<IMongoFactory>().CreateClient(),
                await second.ServiceProvider.GetRequiredService<IMongoFactory>().CreateClient());

        // The port has no server behind it, and the 300 ms selection timeout makes the mongo check
        // fail fast, so /health answers 503 with Unhealthy.
        using var closed = new ExampleApp($"mongodb://localhost:{Mongod.FreePort()}/?serverSelectionTimeoutMS=300");
        var response = await closed.CreateClient().GetAsync("/health");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
        Assert.Equal("Unhealthy", await response.Content.ReadAsStringAsync());

        // With check set to "false", no check named mongo is registered.
        using var withoutCheck = new ExampleApp(_mongod.ConnectionString, check: "false");
        Assert.DoesNotContain("mongo", HealthChecks(withoutCheck));
    }

    [Fact]
    public async Task Create_gives_each_record_a_monthly_code_an_active_status_and_stamps()
    {
        var products = await CreateMany("Bút", "Áo");

        // A code is today's yyyyMM, a five-digit counter starting at 00001, then three random
        // upper-case letters or digits; the second product gets the prefix, then 00002, then three
        // such characters.
        var prefix = DateTime.Now.ToString("yyyyMM");
        Assert.Matches($"^{prefix}00001[A-Z0-9]{{3}}$", products[0].Code);
        Assert.Matches($"^{prefix}00002[A-Z0-9]{{3}}$", products[1].Code);
        // New records are ACTIVE and stamped with today's date.
        Assert.All(products, x => Assert.Equal(("ACTIVE", DateTime.Now.Date), (x.Status, x.CreatedDate.Date)));
        Assert.Equal(products[1].Id, (await Read<Product>($"products/{products[1].Code}")).Id);
        // An empty name is refused with 400, and the validator's message is under errors.
        await AssertAnswer(await Post("products/create", new { name = "" }), HttpStatusCode.BadRequest, "errors", NameRequired);
    }

    [Fact]
    public async Task Get_one_finds_a_record_by_id_or_by_code()
    {
        var products = await CreateMany("A", "B");

        Assert.Equal(products[0].Code, (await Read<Product>($"products/{products[0].Id}")).Code);
        Assert.Equal(products[1].Id, (await Read<Product>($"products/{products[1].Code}")).Id);
        // Get one is a POST to products/{idOrCode}; an unknown value answers 404.
        await AssertNotFound(await Post("products/unknown"), "unknown");
    }

    [Fact]
    public async Task Selection_list_holds_the_active_records_sorted_by_name()
    {
        var products = await CreateMany("C", "A", "B");
        // Unpublishing B, the third created, makes it INACTIVE.
        await Read<Product>($"products/unpublished/{products[2].Code}");

        var list = await Read<List<Product>>("products");

        // The list keeps only the active A and C and sorts them by name, though they were created
        // as C, A, B.
        Assert.Equal(["A", "C"], list.Select(x => x.Name));
    }

    [Fact]
    public async Task Search_filters_by_status_and_code_prefix_sorts_by_code_and_counts_the_total()
    {
        var products = await CreateMany("A", "B", "C");
        await Read<Product>($"products/unpublished/{products[1].Code}");

        // With status active and a page size of 1, page 1 holds A and page 2 holds C; Count is the
        // total match of 2, not the page size, and pages count from 1.
        var first = await Read<PageableResponse<Product>>("products/1/1", new { status = "active" });
        var second = await Read<PageableResponse<Product>>("products/2/1", new { status = "active" });
        // none-active finds only the unpublished B.
        var inactive = await Read<PageableResponse<Product>>("products/1/10", new { status = "none-active" });
        // The text is the first 11 characters of C's code, the month prefix plus counter, so it
        // matches C alone; the spaces around it do not stop the match.
        var byText = await Read<PageableResponse<Product>>("products/1/10", new { text = $"  {products[2].Code[..11]} " });

        Assert.Equal((2, products[0].Code), (first.Count, first.Models.Single().Code));
        Assert.Equal((2, products[2].Code), (second.Count, second.Models.Single().Code));
        Assert.Equal(products[1].Code, inactive.Models.Single().Code);
        Assert.Equal((1, products[2].Code), (byText.Count, byText.Models.Single().Code));
        // The view route validates with the empty filter's validator, which refuses an empty text
        // with 400 and an empty errors string.
        await AssertAnswer(await Post("product-views/1/10", new { text = "" }), HttpStatusCode.BadRequest, "errors", "");
    }

    [Fact]
    public async Task Update_changes_the_fields_and_keeps_the_code_and_creation_stamps()
    {
        var products = await CreateMany("A", "B");

        var response = await Post($"products/update/{products[0].Code}", new { name = "A2", description = "mới" });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // Update answers 200 with an empty body, unlike publish and unpublish, which return the
        // record.
        Assert.Empty(await response.Content.ReadAsStringAsync());
        var updated = await Read<Product>($"products/{products[0].Id}");
        // Code and CreatedDate survive the update; only name and description change, and the other
        // record is untouched.
        Assert.Equal(("A2", "mới", products[0].Code, products[0].CreatedDate), (updated.Name, updated.Description, updated.Code, updated.CreatedDate));
        Assert.Equal("B", (await Read<Product>($"products/{products[1].Id}")).Name);
        await AssertNotFound(await Post("products/update/unknown", new { name = "X" }), "unknown");
        await AssertAnswer(await Post($"products/update/{products[0].Code}", new { name = "" }), HttpStatusCode.BadRequest, "errors", NameRequired);
    }

    [Fact]
    public async Task Delete_removes_the_record_once()
    {
        var products = await CreateMany("A", "B");

        // Delete by id answers a success message; deleting the same id again is 404, and only B is
        // left in the list.
        await AssertAnswer(await Post($"products/delete/{products[0].Id}"), HttpStatusCode.OK, "message", "Xóa bản ghi thành công");
        await AssertNotFound(await Post($"products/delete/{products[0].Id}"), products[0].Id);
        Assert.Equal([products[1].Code], (await Read<List<Product>>("products")).Select(x => x.Code));
    }

    [Fact]
    public async Task Publish_and_unpublish_set_the_status_and_return_the_record()
    {
        var products = await CreateMany("A", "B");

        // Unpublish by code and publish by id both return the updated record with its new status.
        var unpublished = await Read<Product>($"products/unpublished/{products[0].Code}");
        Assert.Equal((products[0].Id, "INACTIVE"), (unpublished.Id, unpublished.Status));
        Assert.Equal("ACTIVE", (await Read<Product>($"products/{products[1].Code}")).Status);
        var published = await Read<Product>($"products/published/{products[0].Id}");
        Assert.Equal((products[0].Code, "ACTIVE"), (published.Code, published.Status));
        await AssertNotFound(await Post("products/published/unknown"), "unknown");
        await AssertNotFound(await Post("products/unpublished/unknown"), "unknown");
    }

    [Fact]
    public async Task View_controller_runs_every_endpoint_and_reads_views()
    {
        var views = new List<ProductView>();
        // Twelve views named P01 to P12, so their counters run from 00001 to 00012.
        for (var i = 1; i <= 12; i++)
            views.Add(await Read<ProductView>("product-views/create", new { name = $"P{i:D2}" }));

        Assert.Equal(views[3].Id, (await Read<ProductView>($"product-views/{views[3].Code}")).Id);
        await AssertNotFound(await Post("product-views/unknown"), "unknown");
        // The six-character prefix is the month, so all 12 match; with quantity 0, page 2 is
        // expected to hold the 11th and 12th, which points to a default size of 10.
        var page = await Read<PageableResponse<ProductView>>("product-views/2/0", new { text = views[0].Code[..6] });
        Assert.Equal(12, page.Count);
        Assert.Equal([views[10].Code, views[11].Code], page.Models.Select(x => x.Code));
        // Eleven characters cover the counter, so only the fifth view matches.
        var found = await Read<PageableResponse<ProductView>>("product-views/1/5", new { text = views[4].Code[..11] });
        Assert.Equal((1, views[4].Code), (found.Count, found.Models.Single().Code));
        Assert.Equal(HttpStatusCode.OK, (await Post($"product-views/update/{views[0].Code}", new { name = "Mới" })).StatusCode);
        Assert.Equal("INACTIVE", (await Read<ProductView>($"product-views/unpublished/{views[1].Code}")).Status);
        Assert.Equal("ACTIVE", (await Read<ProductView>($"product-views/published/{views[1].Code}")).Status);
        await AssertAnswer(await Post($"product-views/delete/{views[2].Code}"), HttpStatusCode.OK, "message", "Xóa bản ghi thành công");
        var list = await Read<List<ProductView>>("product-views");
        // After P01 is renamed and P03 deleted, the name-sorted list starts with the renamed
        // record, then P02 and P04, since M sorts before P.
        Assert.Equal(["Mới", "P02", "P04"], list.Select(x => x.Name).Take(3));
        // A name of a single space fails too, because NotEmpty treats white space as empty.
        await AssertAnswer(await Post("product-views/create", new { name = " " }), HttpStatusCode.BadRequest, "errors", NameRequired);
    }

    [Fact]
    public async Task Swagger_shows_the_controllers_annotations()
    {
        // Summaries come from the annotations that Program enables.
        using var json = JsonDocument.Parse(await _client.GetStringAsync("/swagger/v1/swagger.json"));
        var paths = json.RootElement.GetProperty("paths");

        Assert.Equal("Danh sách tất cả bản ghi", paths.GetProperty("/products").GetProperty("post").GetProperty("summary").GetString());
        Assert.Equal("Tìm kiếm bản ghi theo phân trang", paths.GetProperty("/product-views/{page}/{quantity}").GetProperty("post").GetProperty("summary").GetString());
        // Delete declares a 400 response typed MessageResponse.
        Assert.Contains("MessageResponse", paths.GetProperty("/products/delete/{idOrCode}").GetProperty("post").GetProperty("responses").GetProperty("400").ToString());
    }
}

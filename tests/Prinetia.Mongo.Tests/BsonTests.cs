/*
 * Checks how entities are stored in BSON once ConfigureMongo has run, with no server: snake_case
 * element names, dates and times written as text, and lenient reading of native values and
 * unreadable text. It also covers the object id helpers, regex filters that escape their value,
 * and the status filter of DefaultFilterRequest.
 */
using Microsoft.AspNetCore.Builder;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Prinetia.Mongo.Entities;
using Prinetia.Mongo.Requests;

namespace Prinetia.Mongo.Tests;

/// <summary>
/// The storage format and the BSON helpers, after ConfigureMongo's BSON set-up, with no server.
/// </summary>
public class BsonTests
{
    /// <summary>
    /// Adds a DateOnly and a TimeOnly field to MongoEntity, so their text formats can be checked
    /// alongside the base DateTime fields.
    /// </summary>
    public class Sample : MongoEntity
    {
        public DateOnly Day { get; set; }
        public TimeOnly At { get; set; }
    }

    /// <summary>
    /// The static constructor runs ConfigureMongo once, before any test, so its BSON conventions
    /// and serializers are in place; the builder itself is never used.
    /// </summary>
    static BsonTests() => WebApplication.CreateBuilder().ConfigureMongo();

    [Fact]
    public void Entities_are_written_in_snake_case_with_dates_as_text_and_read_back()
    {
        var id = ObjectId.GenerateNewId().ToString();
        var sample = new Sample { Id = id, Name = "A", CreatedDate = new DateTime(2024, 3, 5, 14, 7, 9), Day = new DateOnly(2024, 3, 5), At = new TimeOnly(14, 7, 9, 500) };

        var document = sample.ToBsonDocument();

        // The expected order puts MongoEntity's elements first and Sample's day and at last, with
        // Id written as _id.
        Assert.Equal(["name", "created_date", "last_modified", "_id", "code", "status", "day", "at"], document.Names.ToArray());
        Assert.Equal(id, document["_id"].AsString);
        // DateTime is stored as "yyyy-MM-dd HH:mm:ss" text, and DateOnly as "yyyy-MM-dd".
        Assert.Equal("2024-03-05 14:07:09", document["created_date"].AsString);
        Assert.Equal("2024-03-05", document["day"].AsString);
        // TimeOnly is stored to the second, so the 500 ms of At are dropped from the text.
        Assert.Equal("14:07:09", document["at"].AsString);
        var back = BsonSerializer.Deserialize<Sample>(document);
        // The round trip restores the id and the dates; At comes back as 14:07:09 because the half
        // second was never written.
        Assert.Equal((id, sample.CreatedDate, sample.Day, new TimeOnly(14, 7, 9)), (back.Id, back.CreatedDate, back.Day, back.At));
    }

    [Fact]
    public void Native_dates_object_ids_and_unreadable_text_are_read()
    {
        var id = ObjectId.GenerateNewId();
        var document = new BsonDocument
        {
            { "_id", id },
            { "created_date", new BsonDateTime(new DateTime(2024, 3, 5, 14, 7, 9, DateTimeKind.Utc)) },
            { "last_modified", "05/03/2024" },
            { "day", "2024-13-40" },
            { "at", "14:07:09" },
        };

        // Cast reads a native BSON date and an ObjectId _id as well as text.
        var sample = document.Cast<Sample>();

        Assert.Equal(id.ToString(), sample.Id);
        // The stored UTC instant is expected back at the same clock time.
        Assert.Equal(new DateTime(2024, 3, 5, 14, 7, 9), sample.CreatedDate);
        // Text that does not fit the format, like 05/03/2024 or the impossible 2024-13-40, reads
        // as the default value instead of failing.
        Assert.Equal(default, sample.LastModified);
        Assert.Equal(default, sample.Day);
        Assert.Equal(new TimeOnly(14, 7, 9), sample.At);
        // A null document casts to null.
        Assert.Null(((BsonDocument)null!).Cast<Sample>());
    }

    [Fact]
    public void Object_id_helpers_tell_valid_ids_from_empty_ones()
    {
        var id = ObjectId.GenerateNewId();
        Assert.Equal(id, id.ToString().ToObjectId());
        // Text that is not a valid id becomes ObjectId.Empty, and IsObjectIdEmpty holds for it
        // just as for the empty id's own string.
        Assert.Equal(ObjectId.Empty, "not-an-id".ToObjectId());
        Assert.False(id.ToString().IsObjectIdEmpty());
        Assert.True("not-an-id".IsObjectIdEmpty());
        Assert.True(ObjectId.Empty.ToString().IsObjectIdEmpty());
    }

    [Fact]
    public void Text_filters_escape_the_value_and_definitions_render_to_json()
    {
        var filter = Builders<Sample>.Filter;
        // The value is regex-escaped, so "." and "*" match literally; StartWith anchors with ^,
        // EndWith with $ and Contains with neither, and EndWith also accepts the field name as
        // text.
        Assert.Equal("{ \"code\" : { \"$regularExpression\" : { \"pattern\" : \"^a\\\\.b\\\\*\", \"options\" : \"\" } } }", filter.StartWith(x => x.Code, "a.b*").RenderToJsonString());
        Assert.Equal("{ \"name\" : { \"$regularExpression\" : { \"pattern\" : \"a\\\\.b$\", \"options\" : \"\" } } }", filter.EndWith("name", "a.b").RenderToJsonString());
        Assert.Equal("{ \"name\" : { \"$regularExpression\" : { \"pattern\" : \"\\\\(a\\\\)\", \"options\" : \"\" } } }", filter.Contains(x => x.Name, "(a)").RenderToJsonString());
        Assert.Equal("{ \"code\" : 1, \"created_date\" : -1 }", Builders<Sample>.Sort.Ascending(x => x.Code).Descending(x => x.CreatedDate).RenderToJsonString());
        Assert.Equal("{ \"name\" : 1 }", Builders<Sample>.Projection.Include(x => x.Name).RenderToJsonString());
        // A null definition renders to an empty string.
        Assert.Equal(string.Empty, ((FilterDefinition<Sample>)null!).RenderToJsonString());
    }

    /// <summary>
    /// Only the exact lower-case words give a filter; "Active" and null give the empty filter, and
    /// none-active matches every status but ACTIVE.
    /// </summary>
    [Theory]
    [InlineData("active", "{ \"status\" : \"ACTIVE\" }")]
    [InlineData("inactive", "{ \"status\" : \"INACTIVE\" }")]
    [InlineData("terminate", "{ \"status\" : \"TERMINATED\" }")]
    [InlineData("none-active", "{ \"status\" : { \"$ne\" : \"ACTIVE\" } }")]
    [InlineData("Active", "{ }")]
    [InlineData(null, "{ }")]
    public async Task Default_filter_request_turns_its_status_into_a_filter(string? status, string expected)
    {
        var request = new DefaultFilterRequest<Sample> { Status = status! };

        // A null service is passed, so building the status filter must not touch it.
        var expression = await request.ToExpression(null!);

        Assert.Equal(expected, Builders<Sample>.Filter.Where(expression).RenderToJsonString());
    }
}

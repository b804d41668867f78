/*
 * Member-map convention that sets each mapped member's stored element name to ToRegular applied to
 * its member name.
 */
using Prinetia.Helpers.Extensions;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Conventions;

namespace Prinetia.Mongo.Serializations.Conventions;

internal sealed class SnakeCaseConvention : ConventionBase, IMemberMapConvention
{
    public void Apply(BsonMemberMap memberMap)
    {
        memberMap.SetElementName(memberMap.MemberName.ToRegular());
    }
}

/*
 * Tests that the header parser yields lowercased keys in header order, the scheme first with a
 * null value, quoted values keeping inner commas, and no entries for a null header.
 */
using System.Linq;
using BestHTTP.Extensions;
using Xunit;

public class WWWAuthenticateHeaderParserTests
{
    [Fact]
    public void ParsesSchemeThenQuotedAndPlainValues()
    {
        WWWAuthenticateHeaderParser parser = new WWWAuthenticateHeaderParser("Digest Realm=\"a b, c\", qop=auth , nonce=\"xyz\"");

        Assert.Equal(new[] { "digest", "realm", "qop", "nonce" }, parser.Values.Select(pair => pair.Key));
        // The space before the comma after auth is not part of the expected value.
        Assert.Equal(new[] { null, "a b, c", "auth", "xyz" }, parser.Values.Select(pair => pair.Value));
    }

    [Fact]
    public void NullHeaderHasNoEntries()
    {
        Assert.Empty(new WWWAuthenticateHeaderParser(null).Values);
    }
}

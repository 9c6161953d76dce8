/*
 * Checks that destination rules split into IP CIDRs, exact domains and domain suffixes, and that a
 * bad rule reports its position.
 */
using VelreFen.Core;
using Xunit;

namespace VelreFen.Core.Tests;

public sealed class DestinationRoutesTests
{
    [Fact]
    public void RulesAreParsedIntoCidrsDomainsAndSuffixes()
    {
        var routes = DestinationRoutes.Parse([
            "# game servers", "", "10.0.0.0/8", "192.0.2.7  # one host", "2001:db8::1", "10.0.0.0/8",
            "Api.Example.COM.", "*.Game.example", "bücher.example",
        ]);

        // Bare addresses get /32 or /128 and duplicates collapse. Comments and blank lines are
        // skipped, domains are lowercased and lose the trailing dot, non-ASCII labels become
        // punycode, and "*." turns into a leading-dot suffix.
        Assert.Equal(["10.0.0.0/8", "192.0.2.7/32", "2001:db8::1/128"], routes.IpCidrs.Order());
        Assert.Equal(["api.example.com", "xn--bcher-kva.example"], routes.Domains.Order());
        Assert.Equal([".game.example"], routes.DomainSuffixes);
        Assert.False(routes.IsEmpty);
    }

    [Theory]
    [InlineData("10.1", 3)]
    [InlineData("10.0.0.0/33", 3)]
    public void InvalidRuleIsRefusedWithItsPosition(string rule, int position)
    {
        // Positions count from one and include the comment line, so the third entry is position 3.
        var error = Assert.Throws<InvalidDataException>(() =>
            DestinationRoutes.Parse(["# first", "example.com", rule, "example.org"]));
        Assert.Equal($"Invalid destination rule at position {position}.", error.Message);
    }
}

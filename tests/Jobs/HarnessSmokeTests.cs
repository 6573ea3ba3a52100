using Xunit;
using ZENVEVAN.Core.Interfaces;

namespace ZenveVan.Tests.Jobs;

[Collection(StandInCollection.Name)]
public class HarnessSmokeTests(StandInFixture server)
{
    [Fact]
    public async Task SignedInUserHasNoBallots()
    {
        var (host, _) = await server.SignedInAsync();
        using (host)
            Assert.Equal(0, await host.Get<IBallotService>().GetBalanceAsync(host.Get<IAuthenticationService>().UserId!));
    }
}

namespace OnPremiseConnector.Tests
{
  using System;
  using System.Linq;
  using System.Threading.Tasks;
  using Xunit;

  public class RelayJobTests
  {
    [Fact]
    public async Task Get_is_relayed_to_web_target()
    {
      await using var target = await TargetServer.StartAsync();
      await using var session = await Session.StartAsync();
      session.Connection.RegisterOnPremiseTarget("web", target.Uri, false);
      await session.Connection.ConnectAsyncWithLogin(false);

      var response = await session.RelayAsync("GET", "web/a/b?q=1", null, ("X-Test", "t1"));

      Assert.Equal(200, (int)response.StatusCode);
      Assert.Equal("GET /a/b?q=1 x-test=t1 relayed= length=0 body=", await response.Content.ReadAsStringAsync());
      Assert.Single(session.State.Acknowledgments);
    }
  }
}

namespace OnPremiseConnector.Tests
{
  using System;
  using System.Linq;
  using System.Net.Http;
  using System.Text;
  using System.Threading;
  using System.Threading.Tasks;
  using Microsoft.AspNetCore.Builder;
  using Newtonsoft.Json.Linq;
  using RelayServer;
  using Xunit;
  using ZACommandWrapper.Connectivity;

  public class LifecycleTests
  {
    /// <summary>
    /// Polls until the condition holds, for at most the given seconds.
    /// </summary>
    private static async Task<bool> EventuallyAsync(Func<bool> condition, int seconds)
    {
      for (var i = 0; i < seconds * 10 && !condition(); i++)
      {
        await Task.Delay(100);
      }

      return condition();
    }

    /// <summary>
    /// Reconnect waits of one second, so a new login follows a close soon.
    /// </summary>
    private static async Task ShortReconnectWaitAsync(Session session)
    {
      // Sent as a CONFIG relay call with an empty url, the same way the relay job tests set
      // connection lifetimes. The 200 status is asserted so a failed call stops the test right
      // here.
      var config = Encoding.UTF8.GetBytes("{\"ReconnectMinWaitTime\":\"00:00:01\",\"ReconnectMaxWaitTime\":\"00:00:02\"}");
      Assert.Equal(200, (int)(await session.RelayAsync("CONFIG", "", config)).StatusCode);
    }

    [Fact]
    public async Task Sign_in_raises_Connected_with_the_auto_logout_duration_and_sends_the_token()
    {
      await using var session = await Session.StartAsync();
      object sender = null;
      session.Connection.Connected += (s, e) => sender = s;
      // The variable is set after subscribing to Connected and just before the login. It is
      // removed in finally so later tests, which run one at a time, never see it.
      Session.setenv("ZAW_AUTO_LOGOUT_DURATION", "15", 1);
      try
      {
        await session.Connection.ConnectAsyncWithLogin(false);
      }
      finally
      {
        Session.unsetenv("ZAW_AUTO_LOGOUT_DURATION");
      }

      // The sender of the Connected event is the auto-logout duration as a boxed int, so it
      // compares equal to 15.
      Assert.Equal(15, sender);
      Assert.Equal(1, session.State.Negotiations);
      Assert.NotEmpty(session.State.Tokens);
      Assert.All(session.State.Tokens, token => Assert.StartsWith($"za-{session.Target}-", token));
    }

    [Fact]
    public async Task Unrequested_close_logs_in_again()
    {
      await using var session = await Session.StartAsync();
      session.State.DisconnectTimeout = 1;
      await session.Connection.ConnectAsyncWithLogin(false);
      await ShortReconnectWaitAsync(session);

      session.State.DropConnection();

      Assert.True(await EventuallyAsync(() => session.State.Negotiations == 2, 30));
      // A PING answered with 200 afterwards shows that relayed calls reach the new link.
      Assert.Equal(200, (int)(await session.RelayAsync("PING", "")).StatusCode);
    }

    [Fact]
    public async Task Refused_login_raises_Disconnected_and_never_connects()
    {
      await using var unregistered = await Session.StartAsync(register: false);
      await using var unnamed = await Session.StartAsync(register: false);
      // An empty symbolic name is the second refused case, beside the session that never
      // registered.
      unnamed.Connection.RegisterBRIVERIAUserInfo(unnamed.UserInfo(symbolicName: ""));

      foreach (var session in new[] { unregistered, unnamed })
      {
        var disconnected = 0;
        session.Connection.Disconnected += (s, e) => disconnected++;
        await session.Connection.ConnectAsyncWithLogin(false);
        Assert.Equal(1, disconnected);
        Assert.Equal(0, session.State.Negotiations);
      }
    }

    /// <summary>
    /// The timeout fails the test where a Disconnect never returns.
    /// </summary>
    [Fact(Timeout = 30000)]
    public async Task Disconnect_stops_the_link_and_Reconnect_logs_in_again()
    {
      await using var session = await Session.StartAsync();
      await session.Connection.ConnectAsyncWithLogin(false);
      await ShortReconnectWaitAsync(session);

      session.Connection.Disconnect(false);
      // Three seconds is longer than the one-second reconnect wait set above. Seeing no second
      // negotiation in that time shows Disconnect held the connection back from logging in again.
      Assert.False(await EventuallyAsync(() => session.State.Negotiations > 1, 3));

      session.Connection.Reconnect();
      Assert.True(await EventuallyAsync(() => session.State.Negotiations == 2, 10));

      // A login that retries for a token, as its agent has no verify code, ends on Disconnect.
      var unregistered = JObject.Parse(session.UserInfo(code: ""));
      // Negating the target, for example 101 to -101, gives an agent target different from the one
      // registered before.
      unregistered["za_cpp_target"] = (-session.Target).ToString();
      session.Connection.RegisterBRIVERIAUserInfo(unregistered.ToString());
      var login = session.Connection.ConnectAsyncWithLogin(true);
      // Disconnect runs on a pool thread while the login is still pending. Awaiting the login
      // afterwards must then return, with no negotiation added.
      await Task.Run(() => session.Connection.Disconnect(false));
      await login;
      Assert.Equal(2, session.State.Negotiations);
    }

    [Fact]
    public async Task Relay_calls_carry_the_link_name_that_SetLoginUserInfo_gave()
    {
      await using var session = await Session.StartAsync();
      await session.Connection.ConnectAsyncWithLogin(false);

      session.Connection.SetLoginUserInfo("renamed", "hash-2");
      await session.RelayAsync("PING", "");

      Assert.Equal("renamed", session.State.Links.Last());
    }

    [Fact]
    public async Task ZA_commands_reach_the_relay_with_their_data_and_the_cusid_set()
    {
      await using var session = await Session.StartAsync();
      await session.Connection.ConnectAsyncWithLogin(false);

      // The first command is sent before ZASetCusid, so it carries the registered "cusid-1". The
      // second command passes null data.
      var result = await session.Connection.SendZACommand((ReqCommand)7, "dest-cusid", "dest-uuid", new byte[] { 1, 2, 3 }, "p1", "p2");
      session.Connection.ZASetCusid("cusid-2");
      var second = await session.Connection.SendZACommand((ReqCommand)8, "dest-cusid", "dest-uuid", null, "p1", "p2");

      Assert.Equal(200, result.StatusCode);
      var answer = JObject.Parse(result.Content);
      Assert.Equal("7", (string)answer["zacmd"]);
      Assert.Equal("cusid-1", (string)answer["cusid"]);
      Assert.Equal(3, (int)answer["length"]);
      var command = session.State.ZaCommands.First();
      Assert.Equal(new byte[] { 1, 2, 3 }, command.Body);
      Assert.Equal("dest-uuid", command.Headers["destuuid"]);
      Assert.Equal("cusid-2", (string)JObject.Parse(second.Content)["cusid"]);
    }

    [Fact]
    public async Task Zaw_calls_on_a_file_path_go_to_the_transfer_url()
    {
      var transferState = new RelayState();
      await using var transfer = await Session.StartWebAsync(RelayStandIn.Build(Session.Args, transferState));
      await using var session = await Session.StartAsync();
      // The transfer URL is present only during the login. The later asserts show it is still used
      // after unsetenv.
      Session.setenv("ZAW_TRANSFER_URL", transfer.Urls.First(), 1);
      try
      {
        await session.Connection.ConnectAsyncWithLogin(false);
      }
      finally
      {
        Session.unsetenv("ZAW_TRANSFER_URL");
      }

      await session.Connection.PostToRelayZaw("/zacommand/file", null, new ByteArrayContent(new byte[10]), CancellationToken.None);
      await session.Connection.PostToRelayZaw("/zacommand", null, new ByteArrayContent(new byte[10]), CancellationToken.None);

      Assert.Equal("/zacommand/file", transferState.ZaCommands.Single().Path);
      Assert.Equal("/zacommand", session.State.ZaCommands.Single().Path);
    }

    [Fact]
    public async Task ConnectAsync_does_not_connect_and_Dispose_raises_Disposing()
    {
      // No await using here, because the test disposes the connection itself to observe Disposing,
      // and then the relay.
      var session = await Session.StartAsync();
      var disposing = false;
      session.Connection.Disposing += (s, e) => disposing = true;

      await session.Connection.ConnectAsync();
      Assert.Equal(0, session.State.Negotiations);

      session.Connection.Dispose();
      Assert.True(disposing);
      await session.Relay.DisposeAsync();
    }
  }
}

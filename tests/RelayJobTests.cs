namespace OnPremiseConnector.Tests
{
  using System;
  using System.Linq;
  using System.Net.Http;
  using System.Text;
  using System.Threading.Tasks;
  using Xunit;

  /// <summary>
  /// One signed-in connection with a web target under "web", "upload" and "download", and an
  /// in-process handler under "inproc".
  /// </summary>
  public sealed class RelayFixture : IAsyncLifetime
  {
    internal TargetServer Target { get; private set; }
    internal Session Session { get; private set; }

    public async Task InitializeAsync()
    {
      Target = await TargetServer.StartAsync();
      Session = await Session.StartAsync();
      var connection = Session.Connection;
      // The first url segment picks the target. upload and download point at subpaths of the same
      // target server, so its echo shows the full path that arrived.
      connection.RegisterOnPremiseTarget("web", Target.Uri, false);
      connection.RegisterOnPremiseTarget("upload", new Uri(Target.Uri, "upload/"), false);
      connection.RegisterOnPremiseTarget("download", new Uri(Target.Uri, "download/"), false);
      connection.RegisterOnPremiseTarget<EchoHandler>("inproc");
      // With this header name set, requests reach the target carrying X-Relayed, which the echo
      // lines check as relayed=true.
      connection.RelayedRequestHeader = "X-Relayed";
      await connection.ConnectAsyncWithLogin(false);
    }

    public async Task DisposeAsync()
    {
      // The session is disposed before the target server it relays to.
      await Session.DisposeAsync();
      await Target.DisposeAsync();
    }
  }

  public class RelayJobTests : IClassFixture<RelayFixture>
  {
    private readonly Session _session;
    private readonly TargetServer _target;

    public RelayJobTests(RelayFixture fixture)
    {
      _session = fixture.Session;
      _target = fixture.Target;
    }

    [Fact]
    public async Task Requests_reach_the_web_target_and_are_acknowledged()
    {
      // X-Relay-RequestId names the call so its acknowledgment can be found in the state. X-Status
      // makes the target answer 203, which shows the status is passed back unchanged.
      var get = await _session.RelayAsync("GET", "web/a/b?q=1", null, ("X-Relay-RequestId", "get-1"), ("X-Test", "t1"), ("X-Status", "203"));
      Assert.Equal(203, (int)get.StatusCode);
      Assert.Equal("yes", get.Headers.GetValues("X-Target").Single());
      Assert.Equal("GET /a/b?q=1 x-test=t1 relayed=true length=0 body=", await get.Content.ReadAsStringAsync());
      Assert.Contains("get-1", _session.State.Acknowledgments);

      var inline = await _session.RelayAsync("POST", "web/p", Encoding.UTF8.GetBytes("small"));
      Assert.EndsWith("length=5 body=small", await inline.Content.ReadAsStringAsync());

      // The 5000-byte body is fetched separately; BodyRequests records that fetch under the
      // request id held-1.
      var heldBack = await _session.RelayAsync("POST", "web/p", new byte[5000], ("X-Relay-RequestId", "held-1"));
      Assert.Contains("length=5000 ", await heldBack.Content.ReadAsStringAsync());
      Assert.True(_session.State.BodyRequests.ContainsKey("held-1"));

      // With the Auto acknowledgment mode the call still gets 200, but no acknowledgment is
      // recorded for auto-1.
      var auto = await _session.RelayAsync("GET", "web/a", null, ("X-Relay-RequestId", "auto-1"), ("X-Relay-AcknowledgmentMode", "Auto"));
      Assert.Equal(200, (int)auto.StatusCode);
      Assert.DoesNotContain("auto-1", _session.State.Acknowledgments);

      // A first segment with no registered target gives 404.
      Assert.Equal(404, (int)(await _session.RelayAsync("GET", "nothing/here")).StatusCode);
    }

    [Fact]
    public async Task In_process_handler_answers()
    {
      var response = await _session.RelayAsync("GET", "inproc/x?y=1");

      Assert.Equal(202, (int)response.StatusCode);
      // The handler's Url is the whole relayed url, key and query included. Web targets get only
      // the part after the key.
      Assert.Equal("GET inproc/x?y=1", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Ping_is_answered_unless_the_power_callback_refuses_it()
    {
      Assert.Equal(200, (int)(await _session.RelayAsync("PING", "")).StatusCode);

      // ForwardTimeout is cut to 2 seconds so the unanswered ping ends with 504 quickly. finally
      // restores 30 seconds and a null callback for the other tests.
      _session.State.ForwardTimeout = TimeSpan.FromSeconds(2);
      // A power callback that returns false leaves the ping unanswered and unacknowledged.
      _session.Connection.RegisterBRIVERIAUserPowerAction(() => false);
      try
      {
        Assert.Equal(504, (int)(await _session.RelayAsync("PING", "", null, ("X-Relay-RequestId", "ping-dropped"))).StatusCode);
        Assert.DoesNotContain("ping-dropped", _session.State.Acknowledgments);
      }
      finally
      {
        _session.Connection.RegisterBRIVERIAUserPowerAction(null);
        _session.State.ForwardTimeout = TimeSpan.FromSeconds(30);
      }
    }

    [Fact]
    public async Task Heartbeat_configuration_and_capability_change_are_applied()
    {
      var before = _session.Connection.LastHeartbeat;
      Assert.Equal(200, (int)(await _session.RelayAsync("HEARTBEAT", "")).StatusCode);
      Assert.True(_session.Connection.LastHeartbeat > before);

      // These values use TimeSpan's text form, so "01:02:03" is 1 hour, 2 minutes and 3 seconds.
      var config = "{\"AbsoluteConnectionLifetime\":\"01:02:03\",\"SlidingConnectionLifetime\":\"00:10:00\"}";
      Assert.Equal(200, (int)(await _session.RelayAsync("CONFIG", "", Encoding.UTF8.GetBytes(config))).StatusCode);
      Assert.Equal(new TimeSpan(1, 2, 3), _session.Connection.AbsoluteConnectionLifetime);
      Assert.Equal(TimeSpan.FromMinutes(10), _session.Connection.SlidingConnectionLifetime);

      var arrived = new TaskCompletionSource<object>();
      // Filters on the sender's text, since other messages may arrive on the same event.
      // TrySetResult means a repeated message throws nothing.
      EventHandler handler = (sender, e) =>
      {
        if (sender.ToString().StartsWith("IsWowCapAbilityChangeRequest"))
        {
          arrived.TrySetResult(sender);
        }
      };
      _session.Connection.OnMessageArrived += handler;
      try
      {
        // The body "3" is the new capability. It arrives as the sender string
        // "IsWowCapAbilityChangeRequest:3".
        Assert.Equal(200, (int)(await _session.RelayAsync("WOWCAPABILITYCHANGE", "", Encoding.UTF8.GetBytes("3"))).StatusCode);
        Assert.Equal("IsWowCapAbilityChangeRequest:3", await arrived.Task.WaitAsync(TimeSpan.FromSeconds(10)));
      }
      finally
      {
        _session.Connection.OnMessageArrived -= handler;
      }
    }

    [Fact]
    public async Task Upload_fetches_the_held_back_body_with_the_upload_headers()
    {
      // selflink and retry are headers from the caller. The body fetch for up-1 carries selflink
      // as clientlink, the body size as totalsize and the request id as Requestid.
      var response = await _session.RelayAsync("POST", "upload/file", new byte[5000], ("X-Relay-RequestId", "up-1"), ("selflink", "me"), ("retry", "5000"));

      // x-test is empty because no X-Test header was sent.
      Assert.StartsWith("POST /upload/file x-test= relayed=true length=5000 ", await response.Content.ReadAsStringAsync());
      var headers = _session.State.BodyRequests["up-1"];
      Assert.Equal("true", headers["RequestUploadContent"]);
      Assert.Equal("up-1", headers["Requestid"]);
      Assert.Equal("5000", headers["totalsize"]);
      Assert.Equal("me", headers["clientlink"]);
    }

    [Fact]
    public async Task Download_answers_the_size_and_streams_the_file()
    {
      var size = await _session.RelayAsync("GET", "download/size");
      Assert.StartsWith("GET /download/size ", await size.Content.ReadAsStringAsync());

      // X-Size makes the target answer with 300000 zero bytes, and all of them must come back
      // through the relay.
      var file = await _session.RelayAsync("GET", "download/file", null, ("X-Size", "300000"));
      Assert.Equal(200, (int)file.StatusCode);
      Assert.Equal(300000, (await file.Content.ReadAsByteArrayAsync()).Length);
    }

    [Fact]
    public async Task Cancel_stops_a_running_download_and_answers_404_for_an_unknown_one()
    {
      // The cancelled transfer was marked answered, so its caller gets no answer and times out.
      _session.State.ForwardTimeout = TimeSpan.FromSeconds(2);
      // Deliberately not awaited: the slow download keeps running while the cancel is sent.
      // SlowStarted shows the target has begun writing.
      var download = _session.RelayAsync("GET", "download/file", null, ("X-Relay-RequestId", "dl-1"), ("X-Slow", "1"));
      await _target.SlowStarted.Task.WaitAsync(TimeSpan.FromSeconds(10));

      // RequestId names the running download. The unknown id is sent under the lowercase name,
      // which works because HTTP header names are case-insensitive.
      var cancel = await _session.RelayAsync("GET", "download/cancel", null, ("RequestId", "dl-1"));
      Assert.Equal(200, (int)cancel.StatusCode);
      // SlowAborted shows the cancel reached the target's response stream.
      await _target.SlowAborted.Task.WaitAsync(TimeSpan.FromSeconds(10));
      Assert.Equal(404, (int)(await _session.RelayAsync("GET", "download/cancel", null, ("requestid", "dl-none"))).StatusCode);
      // Restored for the other tests. The download, started under the 2-second setting, is then
      // expected to fail.
      _session.State.ForwardTimeout = TimeSpan.FromSeconds(30);
      await Assert.ThrowsAnyAsync<Exception>(async () => (await download).EnsureSuccessStatusCode());
    }
  }
}

// The agent's settings are process environment variables, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace OnPremiseConnector.Tests
{
  using System;
  using System.IO;
  using System.Linq;
  using System.Net.Http;
  using System.Runtime.InteropServices;
  using System.Threading;
  using System.Threading.Tasks;
  using Microsoft.AspNetCore.Builder;
  using Microsoft.AspNetCore.Http;
  using Microsoft.Extensions.Logging;
  using Newtonsoft.Json.Linq;
  using RelayServer;
  using Thinktecture.Relay.OnPremiseConnector;
  using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;
  using Thinktecture.Relay.OnPremiseConnector.SignalR;

  /// <summary>
  /// The relay stand-in in this process, a connection to it, and a caller of its relayed calls.
  /// Each session signs in as its own agent target.
  /// </summary>
  internal sealed class Session : IAsyncDisposable
  {
    /// <summary>
    /// Shared counter for agent targets. Interlocked.Increment in Target gives each Session its own
    /// number, even when sessions are created from several threads.
    /// </summary>
    private static int _nextTarget = 100;

    public RelayState State { get; } = new RelayState();
    public WebApplication Relay { get; private set; }
    public RelayServerConnection Connection { get; private set; }
    public HttpClient Caller { get; } = new HttpClient();
    /// <summary>
    /// The first Session in the process gets 101 and the next gets 102.
    /// </summary>
    public int Target { get; } = Interlocked.Increment(ref _nextTarget);

    /// <summary>
    /// setenv and unsetenv from the C library change the process environment directly. Passing 1 as
    /// overwrite replaces an existing value. These imports resolve only where a libc library is
    /// present.
    /// </summary>
    [DllImport("libc")]
    public static extern int setenv(string name, string value, int overwrite);

    [DllImport("libc")]
    public static extern int unsetenv(string name);

    public static async Task<Session> StartAsync(bool register = true)
    {
      var session = new Session();
      // The app must finish starting before Relay.Urls is read. Port 0 in Args lets the system
      // pick the port, so the bound URL is known only after start.
      session.Relay = await StartWebAsync(RelayStandIn.Build(Args, session.State));
      session.Connection = NewConnection(new Uri(session.Relay.Urls.First()));
      if (register)
      {
        session.Connection.RegisterBRIVERIAUserInfo(session.UserInfo());
      }

      return session;
    }

    public static RelayServerConnection NewConnection(Uri relay)
    {
      // Every connection gets the same link name "link" and a secure string made from "hash".
      // Tests that use only local members pass a port 9 URI, because no relay is started for them.
      return new RelayServerConnection(typeof(Session).Assembly, "link", Extension.StringToSecureString("hash"), relay, TimeSpan.FromSeconds(10), TimeSpan.FromMinutes(1), new OnPremiseTargetConnectorFactory(null), null);
    }

    /// <summary>
    /// Port 0 gives each web app a free port chosen by the system. The Warning log level keeps test
    /// output short.
    /// </summary>
    public static string[] Args => new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" };

    public static async Task<WebApplication> StartWebAsync(WebApplication app)
    {
      await app.StartAsync();
      return app;
    }

    public string UserInfo(string code = "code", string symbolicName = "device")
    {
      return new JObject
      {
        ["uuid"] = "uuid-1", ["ssn"] = "ssn-1", ["capp_ver"] = "1.0", ["cser_ver"] = "1.0", ["os_ver"] = "linux", ["cln"] = "cln", ["dm"] = "dm",
        ["cusid"] = "cusid-1", ["symbolic_name"] = symbolicName, ["code"] = code, ["cap"] = "1", ["capp_name"] = "app", ["za_cpp_target"] = Target.ToString()
      }.ToString();
    }

    /// <summary>
    /// Sends a call under the relay's /relay/ path, as an outside client would. HttpMethod accepts
    /// any token, so verbs such as PING or CONFIG work here. A null body sends no content.
    /// </summary>
    public Task<HttpResponseMessage> RelayAsync(string method, string url, byte[] body = null, params (string Name, string Value)[] headers)
    {
      var request = new HttpRequestMessage(new HttpMethod(method), new Uri(new Uri(Relay.Urls.First()), "/relay/" + url));
      if (body != null)
      {
        request.Content = new ByteArrayContent(body);
      }

      foreach (var header in headers)
      {
        request.Headers.Add(header.Name, header.Value);
      }

      return Caller.SendAsync(request);
    }

    /// <summary>
    /// The connection is disconnected and disposed before the relay it talks to is disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
      Connection.Disconnect(false);
      Connection.Dispose();
      await Relay.DisposeAsync();
    }
  }

  /// <summary>
  /// An in-process target that answers 202 with the method and url it got.
  /// </summary>
  internal class EchoHandler : IOnPremiseInProcHandler
  {
    /// <summary>
    /// Ignores the request body. The answer holds the method and the Url the handler got, so tests
    /// can check which URL reached an in-process target.
    /// </summary>
    public Task ProcessRequest(IOnPremiseTargetRequest request, IOnPremiseTargetResponse response, CancellationToken cancellationToken)
    {
      response.StatusCode = System.Net.HttpStatusCode.Accepted;
      response.HttpHeaders["X-Handler"] = "echo";
      response.Stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes($"{request.HttpMethod} {request.Url}"));
      return Task.CompletedTask;
    }
  }

  /// <summary>
  /// A local web target: it answers with what it got, and as its headers ask.
  /// </summary>
  internal sealed class TargetServer : IAsyncDisposable
  {
    public WebApplication App { get; private set; }
    public Uri Uri => new Uri(App.Urls.First() + "/");
    /// <summary>
    /// These let a test wait until the slow answer has begun and until its caller has dropped it.
    /// TrySetResult means a second slow request throws nothing.
    /// </summary>
    public TaskCompletionSource SlowStarted { get; } = new TaskCompletionSource();
    public TaskCompletionSource SlowAborted { get; } = new TaskCompletionSource();

    public static async Task<TargetServer> StartAsync()
    {
      var builder = WebApplication.CreateSlimBuilder(Session.Args);
      builder.Logging.ClearProviders();
      var target = new TargetServer();
      target.App = builder.Build();
      // The literal /redirect route wins over the catch-all below and answers with a redirect to
      // /landed.
      target.App.MapGet("/redirect", () => Results.Redirect("/landed"));
      target.App.Map("/{**path}", target.AnswerAsync);
      await target.App.StartAsync();
      return target;
    }

    private async Task AnswerAsync(HttpContext ctx)
    {
      var headers = ctx.Request.Headers;
      var body = new MemoryStream();
      // The body is read in full first so its length can be reported. X-Status sets the status and
      // defaults to 200 when absent.
      await ctx.Request.Body.CopyToAsync(body);
      ctx.Response.StatusCode = int.Parse(headers["X-Status"].FirstOrDefault() ?? "200");
      ctx.Response.Headers["X-Target"] = "yes";
      // X-Size answers with that many zero bytes and nothing else; for example, an X-Size of
      // 300000 gives a 300000-byte body.
      if (headers.ContainsKey("X-Size"))
      {
        await ctx.Response.Body.WriteAsync(new byte[int.Parse(headers["X-Size"])]);
        return;
      }

      // X-Slow writes 1 KB every 100 ms for up to 300 rounds, about 30 seconds, flushing each
      // write so the caller sees data arrive. Cancellation through RequestAborted completes
      // SlowAborted.
      if (headers.ContainsKey("X-Slow"))
      {
        try
        {
          SlowStarted.TrySetResult();
          for (var i = 0; i < 300; i++)
          {
            await ctx.Response.Body.WriteAsync(new byte[1024], ctx.RequestAborted);
            await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
            await Task.Delay(100, ctx.RequestAborted);
          }
        }
        catch (OperationCanceledException)
        {
          SlowAborted.TrySetResult();
        }

        return;
      }

      // The echo line lists the method, the path with its query, the X-Test and X-Relayed headers
      // (empty when absent), and the body's length and text. For example: "GET /a/b?q=1 x-test=t1
      // relayed=true length=0 body=".
      await ctx.Response.WriteAsync($"{ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} x-test={headers["X-Test"]} relayed={headers["X-Relayed"]} length={body.Length} body={System.Text.Encoding.UTF8.GetString(body.ToArray())}");
    }

    public async ValueTask DisposeAsync()
    {
      await App.DisposeAsync();
    }
  }
}

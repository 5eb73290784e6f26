namespace OnPremiseConnector.Example
{
  using System;
  using System.IO;
  using System.Text;
  using System.Threading;
  using System.Threading.Tasks;
  using Serilog;
  using Thinktecture.Relay.OnPremiseConnector;
  using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;
  using Thinktecture.Relay.OnPremiseConnector.SignalR;

  /// <summary>
  /// Connects to a relay and serves its relayed requests from a local web target and a small
  /// in-process handler, until Enter or Ctrl+C.
  /// Arguments: relay URL, web target base URL, and optionally the link name and hash.
  /// </summary>
  internal static class Program
  {
    private static async Task Main(string[] args)
    {
      if (args.Length < 2)
      {
        Console.WriteLine("usage: dotnet run --project example -- <relay url> <web target base url> [link name] [link hash]");
        return;
      }

      var logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Console().CreateLogger();
      var targetBase = new Uri(args[1].TrimEnd('/') + "/");
      var connection = new RelayServerConnection(typeof(Program).Assembly, args.Length > 2 ? args[2] : "example", Extension.StringToSecureString(args.Length > 3 ? args[3] : "example-hash"), new Uri(args[0]), TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1), new OnPremiseTargetConnectorFactory(logger), logger);
      connection.Connected += (sender, e) => Console.WriteLine($"Connected, autoLogoutDuration={sender}");
      connection.Disconnected += (sender, e) => Console.WriteLine("Disconnected");
      connection.OnMessageArrived += (sender, e) => Console.WriteLine($"Message arrived: {sender}");

      connection.RegisterBRIVERIAUserInfo(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "device.json")));
      connection.RegisterBRIVERIAUserPowerAction(() => true);
      connection.RegisterOnPremiseTarget("web", targetBase, true);
      connection.RegisterOnPremiseTarget("upload", new Uri(targetBase, "upload/"), true);
      connection.RegisterOnPremiseTarget("download", new Uri(targetBase, "download/"), true);
      connection.RegisterOnPremiseTarget<HelloHandler>("hello");
      await connection.ConnectAsyncWithLogin();

      var stop = new TaskCompletionSource();
      Console.CancelKeyPress += (sender, e) =>
      {
        e.Cancel = true;
        stop.TrySetResult();
      };
      // Without a console (input at its end) only Ctrl+C stops.
      _ = Task.Run(() =>
      {
        if (Console.ReadLine() != null)
        {
          stop.TrySetResult();
        }
      });
      await stop.Task;

      connection.Disconnect(false);
      connection.Dispose();
    }

    /// <summary>
    /// Answers every request with a greeting that names its url.
    /// </summary>
    private class HelloHandler : IOnPremiseInProcHandler
    {
      public Task ProcessRequest(IOnPremiseTargetRequest request, IOnPremiseTargetResponse response, CancellationToken cancellationToken)
      {
        response.HttpHeaders["Content-Type"] = "text/plain";
        response.Stream = new MemoryStream(Encoding.UTF8.GetBytes($"Hello from the connector: {request.HttpMethod} {request.Url}\n"));
        return Task.CompletedTask;
      }
    }
  }
}

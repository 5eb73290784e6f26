// Stand-in for the relay server, which can't be had here. It speaks the SignalR 2 persistent
// connection over server-sent events, turns each call on /relay/{url} into a message to the
// connector, and answers the call with what the connector posts to /forward.
namespace RelayServer
{
  using System.Text.Json;

  public static class RelayStandIn
  {
    private static readonly HashSet<string> _skippedHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Content-Length", "Transfer-Encoding", "Connection" };

    public static WebApplication Build(string[] args, RelayState state)
    {
      var builder = WebApplication.CreateSlimBuilder(args);
      builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
      var app = builder.Build();

      // Every call but the relayed ones needs the connector's bearer token.
      app.Use(async (ctx, next) =>
      {
        if (!ctx.Request.Path.StartsWithSegments("/relay"))
        {
          var authorization = ctx.Request.Headers.Authorization.ToString();
          if (!authorization.StartsWith("Bearer "))
          {
            ctx.Response.StatusCode = 401;
            return;
          }

          state.Tokens.Enqueue(authorization.Substring(7));
          if (ctx.Request.Headers.TryGetValue("Pselflink", out var link))
          {
            state.Links.Enqueue(link.ToString());
          }
        }

        await next();
      });

      app.MapGet("/signalr/negotiate", () =>
      {
        Interlocked.Increment(ref state.Negotiations);
        return Results.Text(JsonSerializer.Serialize(new Dictionary<string, object>
        {
          ["Url"] = "/signalr",
          ["ConnectionToken"] = Guid.NewGuid().ToString("N"),
          ["ConnectionId"] = Guid.NewGuid().ToString(),
          ["KeepAliveTimeout"] = 20.0,
          ["DisconnectTimeout"] = state.DisconnectTimeout,
          ["ConnectionTimeout"] = 110.0,
          ["TryWebSockets"] = false,
          ["ProtocolVersion"] = "2.1",
          ["TransportConnectTimeout"] = 5.0,
          ["LongPollDelay"] = 0.0
        }), "application/json");
      });
      // Only the serverSentEvents transport is served, and other transports get 404, unlike an
      // ASP.NET SignalR 2 server, which also offers longPolling, foreverFrame and webSockets;
      // negotiate here also turns WebSockets off.
      app.MapGet("/signalr/connect", ctx => ctx.Request.Query["transport"] == "serverSentEvents" ? StreamAsync(ctx, state) : NotFound(ctx));
      app.MapGet("/signalr/start", () => Results.Text("{\"Response\":\"started\"}", "application/json"));
      app.MapPost("/signalr/abort", ctx =>
      {
        if (state.Streams.TryRemove(ctx.Request.Query["connectionToken"].ToString(), out var channel))
        {
          channel.Writer.TryComplete();
        }

        return Task.CompletedTask;
      });

      app.MapGet("/request/acknowledge", ctx =>
      {
        if (state.AcknowledgeIds.TryRemove(ctx.Request.Query["aid"].ToString(), out var requestId))
        {
          state.Acknowledgments.Enqueue(requestId);
        }

        return Task.CompletedTask;
      });
      app.MapGet("/request/{id}", (HttpContext ctx, string id) =>
      {
        state.BodyRequests[id] = Headers(ctx.Request.Headers);
        return state.HeldBack.TryRemove(id, out var body) ? Results.Bytes(body) : Results.NotFound();
      });
      app.MapPost("/forward", ForwardAsync);
      app.MapPost("/zacommand/{**rest}", async ctx =>
      {
        var command = new ZaCommand(ctx.Request.Path, Headers(ctx.Request.Headers), await ReadAllAsync(ctx.Request.Body));
        state.ZaCommands.Enqueue(command);
        await ctx.Response.WriteAsync(JsonSerializer.Serialize(new Dictionary<string, object>
        {
          ["path"] = command.Path,
          ["zacmd"] = command.Headers.GetValueOrDefault("zacmd"),
          ["cusid"] = command.Headers.GetValueOrDefault("cusid"),
          ["length"] = command.Body.Length
        }));
      });

      app.Map("/relay/{**url}", ctx => RelayAsync(ctx, state));
      return app;

      async Task ForwardAsync(HttpContext ctx)
      {
        var metadata = JsonDocument.Parse(ctx.Request.Headers["X-TTRELAY-METADATA"].ToString()).RootElement;
        if (!state.Pending.TryRemove(metadata.GetProperty("RequestId").GetString(), out var waiter))
        {
          ctx.Response.StatusCode = 404;
          return;
        }

        // The body is streamed on to the caller while this call stays open.
        var forwarded = new Forwarded(metadata, ctx.Request.Body);
        waiter.TrySetResult(forwarded);
        await forwarded.Done.Task;
      }
    }

    /// <summary>
    /// The connector's stream: the init message, then each message and a keep-alive every five
    /// seconds, until the connector aborts or the stand-in drops it.
    /// </summary>
    private static async Task StreamAsync(HttpContext ctx, RelayState state)
    {
      var channel = state.Open(ctx.Request.Query["connectionToken"].ToString());
      var aborted = ctx.RequestAborted;
      ctx.Response.ContentType = "text/event-stream";
      try
      {
        await WriteEventAsync("{\"C\":\"0\",\"S\":1,\"M\":[]}");
        while (true)
        {
          var wait = channel.Reader.WaitToReadAsync(aborted).AsTask();
          if (await Task.WhenAny(wait, Task.Delay(5000, aborted)) != wait)
          {
            await WriteEventAsync("{}");
          }
          else if (!await wait)
          {
            break;
          }

          while (channel.Reader.TryRead(out var message))
          {
            await WriteEventAsync(message);
          }
        }
      }
      catch (OperationCanceledException) when (aborted.IsCancellationRequested)
      {
      }

      async Task WriteEventAsync(string data)
      {
        await ctx.Response.WriteAsync("data: " + data + "\n\n", aborted);
        await ctx.Response.Body.FlushAsync(aborted);
      }
    }

    /// <summary>
    /// One relayed call: a message to the connector, then its answer from /forward, or 504 when
    /// none comes in time.
    /// </summary>
    private static async Task RelayAsync(HttpContext ctx, RelayState state)
    {
      var requestId = ctx.Request.Headers["X-Relay-RequestId"].FirstOrDefault() ?? Guid.NewGuid().ToString();
      byte[] body = null;
      if (ctx.Request.ContentLength > 0 || ctx.Request.Headers.ContainsKey("Transfer-Encoding"))
      {
        body = await ReadAllAsync(ctx.Request.Body);
        if (body.Length > state.InlineBodyLimit)
        {
          state.HeldBack[requestId] = body;
          body = Array.Empty<byte>();
        }
      }

      var waiter = new TaskCompletionSource<Forwarded>(TaskCreationOptions.RunContinuationsAsynchronously);
      state.Pending[requestId] = waiter;
      var acknowledgeId = Guid.NewGuid().ToString();
      state.AcknowledgeIds[acknowledgeId] = requestId;
      var sent = state.Send(new Dictionary<string, object>
      {
        ["RequestId"] = requestId,
        ["OriginId"] = Guid.NewGuid(),
        ["AcknowledgeId"] = acknowledgeId,
        ["AcknowledgeOriginId"] = Guid.NewGuid(),
        ["AcknowledgmentMode"] = ctx.Request.Headers["X-Relay-AcknowledgmentMode"].FirstOrDefault() ?? "Default",
        ["HttpMethod"] = ctx.Request.Method,
        ["Url"] = ctx.Request.RouteValues["url"] + ctx.Request.QueryString.ToString(),
        ["HttpHeaders"] = Headers(ctx.Request.Headers),
        ["Body"] = body
      });

      if (!sent || await Task.WhenAny(waiter.Task, Task.Delay(state.ForwardTimeout)) != waiter.Task)
      {
        state.Pending.TryRemove(requestId, out _);
        ctx.Response.StatusCode = sent ? 504 : 503;
        return;
      }

      var forwarded = await waiter.Task;
      try
      {
        ctx.Response.StatusCode = forwarded.Metadata.GetProperty("StatusCode").GetInt32();
        if (forwarded.Metadata.TryGetProperty("HttpHeaders", out var headers) && headers.ValueKind == JsonValueKind.Object)
        {
          foreach (var header in headers.EnumerateObject().Where(h => !_skippedHeaders.Contains(h.Name)))
          {
            ctx.Response.Headers[header.Name] = header.Value.GetString();
          }
        }

        await forwarded.Body.CopyToAsync(ctx.Response.Body, ctx.RequestAborted);
      }
      finally
      {
        forwarded.Done.TrySetResult();
      }
    }

    private static Dictionary<string, string> Headers(IHeaderDictionary headers)
    {
      return headers.ToDictionary(h => h.Key, h => h.Value.ToString(), StringComparer.OrdinalIgnoreCase);
    }

    private static async Task<byte[]> ReadAllAsync(Stream stream)
    {
      using (var buffer = new MemoryStream())
      {
        await stream.CopyToAsync(buffer);
        return buffer.ToArray();
      }
    }

    private static Task NotFound(HttpContext ctx)
    {
      ctx.Response.StatusCode = 404;
      return Task.CompletedTask;
    }
  }
}

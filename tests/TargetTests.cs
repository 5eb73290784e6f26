/*
 * Tests connectors built by OnPremiseTargetConnectorFactory directly, without a relay, and the
 * connection's rules for target keys. Requests are built in memory with Request and sent with
 * GetResponseFromLocalTargetAsync. ReadAsync then reads each response stream to the end.
 */
namespace OnPremiseConnector.Tests
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Net;
  using System.Text;
  using System.Threading.Tasks;
  using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;
  using Xunit;

  public class TargetTests
  {
    private static readonly OnPremiseTargetConnectorFactory _factory = new OnPremiseTargetConnectorFactory(null);

    private static OnPremiseTargetRequest Request(string method, string body = null, params (string Name, string Value)[] headers)
    {
      // A null body becomes Stream.Null, so the request always has a stream. The RequestId "r1" is
      // checked to come back on each response.
      var request = new OnPremiseTargetRequest { RequestId = "r1", OriginId = Guid.NewGuid(), HttpMethod = method, Stream = body == null ? Stream.Null : new MemoryStream(Encoding.UTF8.GetBytes(body)) };
      foreach (var header in headers)
      {
        request.HttpHeaders[header.Name] = header.Value;
      }

      return request;
    }

    private static async Task<string> ReadAsync(IOnPremiseTargetResponse response)
    {
      using (var reader = new StreamReader(response.Stream))
      {
        return await reader.ReadToEndAsync();
      }
    }

    [Fact]
    public async Task Web_target_gets_method_path_query_headers_and_body_and_answers_with_its_own()
    {
      await using var target = await TargetServer.StartAsync();
      // Joining "base" to target.Uri gives the base path /base, and the relative "a/b?q=1" is
      // added under it.
      var connector = _factory.Create(new Uri(target.Uri, "base"), TimeSpan.FromSeconds(10), false);
      // Host and Content-Length are passed as request headers. The target still reports length=7
      // for the 7-byte "payload".
      var request = Request("POST", "payload", ("X-Test", "t1"), ("X-Status", "201"), ("Content-Type", "text/plain"), ("Host", "relay.invalid"), ("Content-Length", "7"));

      using var response = await connector.GetResponseFromLocalTargetAsync("a/b?q=1", request, "X-Relayed", new OnPremiseTargetRequestContext());

      Assert.Equal(HttpStatusCode.Created, response.StatusCode);
      Assert.Equal("r1", response.RequestId);
      Assert.Equal("yes", response.HttpHeaders["X-Target"]);
      Assert.Equal("POST /base/a/b?q=1 x-test=t1 relayed=true length=7 body=payload", await ReadAsync(response));
    }

    [Fact]
    public async Task Web_target_follows_redirects_only_when_asked()
    {
      await using var target = await TargetServer.StartAsync();

      // Passing false returns the 302 as it is; passing true follows it to /landed.
      using var kept = await _factory.Create(target.Uri, TimeSpan.FromSeconds(10), false).GetResponseFromLocalTargetAsync("redirect", Request("GET"), null, null);
      using var followed = await _factory.Create(target.Uri, TimeSpan.FromSeconds(10), true).GetResponseFromLocalTargetAsync("redirect", Request("GET"), null, null);

      Assert.Equal(HttpStatusCode.Redirect, kept.StatusCode);
      Assert.Equal(HttpStatusCode.OK, followed.StatusCode);
      Assert.StartsWith("GET /landed ", await ReadAsync(followed));
    }

    [Fact]
    public async Task In_process_handlers_by_type_factory_and_generic_answer()
    {
      // Covers the three ways to build an in-process connector: by Type, by factory delegate and
      // by generic argument. Each must give the same answer.
      var connectors = new[] { _factory.Create(typeof(EchoHandler), TimeSpan.FromSeconds(10)), _factory.Create(() => new EchoHandler(), TimeSpan.FromSeconds(10)), _factory.Create<EchoHandler>(TimeSpan.FromSeconds(10)) };
      var request = Request("GET");
      // Url is set by hand because the handler echoes request.Url, not the "x" passed as the
      // relative path.
      request.Url = "inproc/x";

      foreach (var connector in connectors)
      {
        using var response = await connector.GetResponseFromLocalTargetAsync("x", request, null, null);
        Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
        Assert.Equal("r1", response.RequestId);
        Assert.Equal("echo", response.HttpHeaders["X-Handler"]);
        Assert.Equal("GET inproc/x", await ReadAsync(response));
      }
    }

    [Fact]
    public void Target_keys_drop_trailing_slashes_ignore_case_and_replace()
    {
      using var connection = Session.NewConnection(new Uri("http://127.0.0.1:9/"));

      // Trailing slashes are cut from keys, so "Web//" becomes "Web" and "other/" becomes "other".
      // Registering "web" replaces "Web" but keeps the stored key's case. Removing an unknown key
      // changes nothing.
      connection.RegisterOnPremiseTarget("Web//", new Uri("http://127.0.0.1:9/"), false);
      connection.RegisterOnPremiseTarget("web", typeof(EchoHandler));
      connection.RegisterOnPremiseTarget<EchoHandler>("other/");
      connection.RemoveOnPremiseTarget("unknown");
      // Ordinal order puts "Web" before "other" because uppercase letters sort first.
      Assert.Equal(new List<string> { "Web", "other" }, connection.GetOnPremiseTargetKeys().OrderBy(k => k, StringComparer.Ordinal).ToList());

      // "WEB/" matches "Web" regardless of case and the trailing slash.
      connection.RemoveOnPremiseTarget("WEB/");
      Assert.Equal(new List<string> { "other" }, connection.GetOnPremiseTargetKeys());
    }
  }
}

namespace Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Net.Http;
  using System.Threading;
  using System.Threading.Tasks;

  /// <summary>
  /// Sends each request to a local web server below its base URI.
  /// </summary>
  internal class OnPremiseWebTargetConnector : IOnPremiseTargetConnector
  {
    /// <summary>
    /// The relay's own connection headers; HttpClient sets these for the local call.
    /// </summary>
    private static readonly HashSet<string> _skippedHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Host", "Content-Length", "Connection", "Transfer-Encoding" };

    private readonly Uri _baseUri;
    private readonly TimeSpan _requestTimeout;
    private readonly HttpClient _httpClient;
    private readonly Serilog.ILogger _logger;

    public OnPremiseWebTargetConnector(Uri baseUri, TimeSpan requestTimeout, bool followRedirects, Serilog.ILogger logger)
    {
      // A base without a trailing slash would lose its last segment when the url is joined.
      _baseUri = baseUri.AbsoluteUri.EndsWith("/") ? baseUri : new Uri(baseUri.AbsoluteUri + "/");
      _requestTimeout = requestTimeout;
      _httpClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = followRedirects }) { Timeout = Timeout.InfiniteTimeSpan };
      _logger = logger;
    }

    /// <summary>
    /// Without isFile the whole call, body included, runs under the request timeout. With isFile
    /// the body is handed on as a stream once the headers are in, and only cancellationToken ends
    /// the call.
    /// </summary>
    public async Task<IOnPremiseTargetResponse> GetResponseFromLocalTargetAsync(string url, IOnPremiseTargetRequest request, string relayedRequestHeader, OnPremiseTargetRequestContext context, bool isFile = false, CancellationToken cancellationToken = default(CancellationToken))
    {
      var uri = new Uri(_baseUri, url);
      _logger?.Verbose("Requesting local server. request-id={RequestId}, uri={Uri}", request.RequestId, uri);

      var response = new OnPremiseTargetResponse { RequestId = request.RequestId, OriginId = request.OriginId, RequestStarted = DateTime.UtcNow };
      var message = new HttpRequestMessage(new HttpMethod(request.HttpMethod), uri);
      if (request.Stream != null && request.Stream != Stream.Null)
      {
        message.Content = new StreamContent(request.Stream);
      }

      foreach (var header in request.HttpHeaders.Where(h => !_skippedHeaders.Contains(h.Key)))
      {
        if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value))
        {
          message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }
      }

      if (relayedRequestHeader != null)
      {
        message.Headers.TryAddWithoutValidation(relayedRequestHeader, "true");
      }

      using (message)
      using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
      {
        if (!isFile)
        {
          cts.CancelAfter(_requestTimeout);
        }

        var httpResponse = await _httpClient.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
        response.StatusCode = httpResponse.StatusCode;
        response.HttpHeaders = httpResponse.Headers.Concat(httpResponse.Content.Headers).ToDictionary(h => h.Key, h => string.Join(", ", h.Value), StringComparer.OrdinalIgnoreCase);
        if (isFile)
        {
          response.Stream = await httpResponse.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        }
        else
        {
          using (httpResponse)
          {
            response.Stream = new MemoryStream(await httpResponse.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false));
          }
        }
      }

      response.RequestFinished = DateTime.UtcNow;
      return response;
    }
  }
}

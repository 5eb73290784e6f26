/*
 * Runs relayed requests in this process: the delegate from OnPremiseTargetConnectorFactory makes a
 * handler per call, which fills a response that starts with the request's ids, status 200, no
 * headers and a null Stream. The call runs under a token linked to the caller's and cancelled
 * after the request timeout. The await still waits for the handler, so a handler that ignores that
 * token is never cut off.
 */
namespace Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget
{
  using System;
  using System.Collections.Generic;
  using System.Net;
  using System.Threading;
  using System.Threading.Tasks;

  /// <summary>
  /// Hands each request to a new handler from the factory, under the request timeout.
  /// </summary>
  internal class OnPremiseInProcTargetConnector : IOnPremiseTargetConnector
  {
    private readonly Func<IOnPremiseInProcHandler> _handlerFactory;
    private readonly TimeSpan _requestTimeout;
    private readonly Serilog.ILogger _logger;

    public OnPremiseInProcTargetConnector(Func<IOnPremiseInProcHandler> handlerFactory, TimeSpan requestTimeout, Serilog.ILogger logger)
    {
      _handlerFactory = handlerFactory;
      _requestTimeout = requestTimeout;
      _logger = logger;
    }

    public async Task<IOnPremiseTargetResponse> GetResponseFromLocalTargetAsync(string url, IOnPremiseTargetRequest request, string relayedRequestHeader, OnPremiseTargetRequestContext context, bool isFile = false, CancellationToken cancellationToken = default(CancellationToken))
    {
      _logger?.Verbose("Processing request in-proc. request-id={RequestId}, url={Url}", request.RequestId, url);

      var response = new OnPremiseTargetResponse
      {
        RequestId = request.RequestId,
        OriginId = request.OriginId,
        StatusCode = HttpStatusCode.OK,
        HttpHeaders = new Dictionary<string, string>(),
        RequestStarted = DateTime.UtcNow
      };

      // Whichever comes first ends the handler's token: with a 30 s timeout and a caller token
      // cancelled at 5 s, it is cancelled at 5 s.
      using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
      {
        cts.CancelAfter(_requestTimeout);
        await _handlerFactory().ProcessRequest(request, response, cts.Token).ConfigureAwait(false);
      }

      // Reached only when the handler completes; if it throws, the exception leaves this method
      // and no response is returned.
      response.RequestFinished = DateTime.UtcNow;
      return response;
    }
  }
}

namespace Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget
{
  using System.Threading;
  using System.Threading.Tasks;

  /// <summary>
  /// A target in this process. The response comes with RequestId, OriginId, 200 and empty headers;
  /// the handler fills status, headers and body.
  /// </summary>
  public interface IOnPremiseInProcHandler
  {
    Task ProcessRequest(IOnPremiseTargetRequest request, IOnPremiseTargetResponse response, CancellationToken cancellationToken);
  }
}

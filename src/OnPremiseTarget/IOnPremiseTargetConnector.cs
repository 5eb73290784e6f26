namespace Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget
{
  using System.Threading;
  using System.Threading.Tasks;

  public interface IOnPremiseTargetConnector
  {
    /// <summary>
    /// With isFile the response body is streamed, and only cancellationToken ends it.
    /// </summary>
    Task<IOnPremiseTargetResponse> GetResponseFromLocalTargetAsync(string url, IOnPremiseTargetRequest request, string relayedRequestHeader, OnPremiseTargetRequestContext context, bool isFile = false, CancellationToken cancellationToken = default(CancellationToken));
  }
}

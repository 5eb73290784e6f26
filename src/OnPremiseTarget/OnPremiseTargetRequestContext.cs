namespace Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget
{
  /// <summary>
  /// What the connection knows of a request beside the request itself.
  /// </summary>
  public class OnPremiseTargetRequestContext
  {
    public int ZaCppTarget { get; set; }
  }
}

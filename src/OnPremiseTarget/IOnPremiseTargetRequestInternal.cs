namespace Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget
{
  using System.IO;

  public interface IOnPremiseTargetRequestInternal : IOnPremiseTargetRequest
  {
    /// <summary>
    /// Null for no body, empty when the relay holds the body back for GET /request/{RequestId}.
    /// </summary>
    byte[] Body { get; }
    new Stream Stream { get; set; }
    bool IsConfigurationRequest { get; }
    bool IsPingRequest { get; }
    bool IsHeartbeatRequest { get; }
    bool IsWowCapabilityChangeRequest { get; }
  }
}

/*
 * The read-only view of a relayed request that target connectors and in-process handlers get; the
 * ids and the acknowledgment mode come from the relay's message.
 */
namespace Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget
{
  using System;
  using System.Collections.Generic;
  using System.IO;

  public interface IOnPremiseTargetRequest
  {
    string RequestId { get; }
    Guid OriginId { get; }
    string AcknowledgeId { get; }
    Guid AcknowledgeOriginId { get; }
    AcknowledgmentMode AcknowledgmentMode { get; }
    string HttpMethod { get; }
    string Url { get; }
    IDictionary<string, string> HttpHeaders { get; }
    Stream Stream { get; }
  }
}

/*
 * Besides carrying HTTP requests, the method name marks control messages: CONFIG, PING, HEARTBEAT
 * and WOWCAPABILITYCHANGE are matched exactly and case-sensitively, so "ping" is not a ping.
 * Stream is left out of the JSON, and the web connector sends a body only from Stream, so a
 * request with Body alone reaches a web target without one.
 */
namespace Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using Newtonsoft.Json;

  /// <summary>
  /// A relayed request as the relay's JSON message carries it, Body as base64. Header names match
  /// case-insensitively, as in HTTP.
  /// </summary>
  public class OnPremiseTargetRequest : IOnPremiseTargetRequestInternal
  {
    public string RequestId { get; set; }
    public Guid OriginId { get; set; }
    public string AcknowledgeId { get; set; }
    public Guid AcknowledgeOriginId { get; set; }
    public AcknowledgmentMode AcknowledgmentMode { get; set; }
    public string HttpMethod { get; set; }
    public string Url { get; set; }
    /// <summary>
    /// Set here so that a message without HttpHeaders still has an empty dictionary; the web
    /// connector enumerates it with no null check.
    /// </summary>
    public IDictionary<string, string> HttpHeaders { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public byte[] Body { get; set; }

    [JsonIgnore]
    public Stream Stream { get; set; }

    [JsonIgnore]
    public bool IsConfigurationRequest => HttpMethod == "CONFIG";

    [JsonIgnore]
    public bool IsPingRequest => HttpMethod == "PING";

    [JsonIgnore]
    public bool IsHeartbeatRequest => HttpMethod == "HEARTBEAT";

    [JsonIgnore]
    public bool IsWowCapabilityChangeRequest => HttpMethod == "WOWCAPABILITYCHANGE";
  }
}

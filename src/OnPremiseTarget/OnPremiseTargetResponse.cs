namespace Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Net;
  using Newtonsoft.Json;

  /// <summary>
  /// Serialized whole into the X-TTRELAY-METADATA header; the Stream is the body and stays out of
  /// that JSON.
  /// </summary>
  public class OnPremiseTargetResponse : IOnPremiseTargetResponse
  {
    public string RequestId { get; set; }
    public Guid OriginId { get; set; }
    public HttpStatusCode StatusCode { get; set; }
    public IDictionary<string, string> HttpHeaders { get; set; }
    public DateTime RequestStarted { get; set; }
    public DateTime RequestFinished { get; set; }

    [JsonIgnore]
    public Stream Stream { get; set; }

    public void Dispose()
    {
      Stream?.Dispose();
    }
  }
}

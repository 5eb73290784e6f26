/*
 * A target's answer to one relayed request: status, headers and body stream, with start and finish
 * times; OnPremiseTargetResponse disposes the stream when disposed.
 */
namespace Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Net;

  public interface IOnPremiseTargetResponse : IDisposable
  {
    string RequestId { get; }
    Guid OriginId { get; }
    HttpStatusCode StatusCode { get; set; }
    IDictionary<string, string> HttpHeaders { get; set; }
    DateTime RequestStarted { get; }
    DateTime RequestFinished { get; }
    Stream Stream { get; set; }
  }
}

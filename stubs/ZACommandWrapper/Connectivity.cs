// Stand-in for the ZA command library's connectivity types, which can't be had here. Only what
// the connector uses is declared: the enums get their values from casts, and ProtocolResult
// carries the relay's answer to a command.
namespace ZACommandWrapper.Connectivity
{
  using System;
  using System.Net.Http;
  using System.Net.Http.Headers;
  using System.Threading;
  using System.Threading.Tasks;

  /// <summary>
  /// Cast from the "cap" number of the user info; no named values are used.
  /// </summary>
  public enum ClientCapability
  {
  }

  /// <summary>
  /// A ZA command number, sent to the relay as it is.
  /// </summary>
  public enum ReqCommand
  {
  }

  /// <summary>
  /// The relay's answer to a command: its HTTP status and body.
  /// </summary>
  public class ProtocolResult
  {
    public ProtocolResult(int statusCode, string content)
    {
      StatusCode = statusCode;
      Content = content;
    }

    public int StatusCode { get; }
    public string Content { get; }
  }

  /// <summary>
  /// The relay calls of the connection that the command manager posts through.
  /// </summary>
  public interface IZawRelayConnection
  {
    Task<HttpResponseMessage> GetToRelayZaw(string relativeUrl, Action<HttpRequestHeaders> setHeaders, CancellationToken cancellationToken);
    Task<HttpResponseMessage> PostToRelayZaw(string relativeUrl, Action<HttpRequestHeaders> setHeaders, HttpContent content, CancellationToken cancellationToken);
  }
}

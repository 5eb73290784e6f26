namespace Thinktecture.Relay.OnPremiseConnector.IdentityModel
{
  using System.Net;
  using Newtonsoft.Json.Linq;

  /// <summary>
  /// The token JSON that the native agent's reply carries. It comes without an HTTP exchange of
  /// its own, so IsHttpError stays false.
  /// </summary>
  public class TokenResponse
  {
    public TokenResponse(string raw)
    {
      var json = JObject.Parse(raw);
      AccessToken = (string)json["access_token"];
      TokenType = (string)json["token_type"];
      ExpiresIn = (int?)json["expires_in"] ?? 0;
      Error = (string)json["error"];
    }

    public string AccessToken { get; }
    public string TokenType { get; }
    public int ExpiresIn { get; }
    public string Error { get; }
    public bool IsError => IsHttpError || Error != null;
    public bool IsHttpError => HttpErrorStatusCode != 0;
    public HttpStatusCode HttpErrorStatusCode { get; }
    public string HttpErrorReason { get; }
  }
}

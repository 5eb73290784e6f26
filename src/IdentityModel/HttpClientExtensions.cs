/*
 * Puts the token in the client's default Authorization header as Bearer, so each later request
 * sends it.
 */
namespace Thinktecture.Relay.OnPremiseConnector.IdentityModel
{
  using System.Net.Http;
  using System.Net.Http.Headers;

  public static class HttpClientExtensions
  {
    public static void SetBearerToken(this HttpClient client, string token)
    {
      client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }
  }
}

/*
 * Tests how registering the agent's user info gates its authorization token. Each test starts a
 * session with register set to false. It then calls TryRequestAuthorizationTokenAsync before and
 * after registering user info that is complete, is missing a field, or has an empty verify code.
 */
namespace OnPremiseConnector.Tests
{
  using System;
  using System.Threading.Tasks;
  using Newtonsoft.Json.Linq;
  using Xunit;

  public class AgentTests
  {
    [Fact]
    public async Task Token_is_given_only_after_the_verify_code_is_registered()
    {
      // With register set to false, the connection holds no user info, so the first token request
      // has to fail.
      await using var session = await Session.StartAsync(register: false);

      Assert.False(await session.Connection.TryRequestAuthorizationTokenAsync(false));

      session.Connection.RegisterBRIVERIAUserInfo(session.UserInfo());
      Assert.True(await session.Connection.TryRequestAuthorizationTokenAsync(false));
      // The expiry is checked against a two-minute window centred on one hour from now, which
      // leaves room for the time that passes between issuing the token and checking it.
      Assert.InRange(session.Connection.TokenExpiry, DateTime.UtcNow.AddMinutes(59), DateTime.UtcNow.AddMinutes(61));
    }

    [Fact]
    public async Task User_info_with_a_field_missing_or_an_empty_code_registers_nothing()
    {
      await using var session = await Session.StartAsync(register: false);
      var missing = JObject.Parse(session.UserInfo());
      missing.Remove("dm");

      session.Connection.RegisterBRIVERIAUserInfo(missing.ToString());
      Assert.False(await session.Connection.TryRequestAuthorizationTokenAsync(false));

      session.Connection.RegisterBRIVERIAUserInfo(session.UserInfo(code: ""));
      Assert.False(await session.Connection.TryRequestAuthorizationTokenAsync(false));
    }
  }
}

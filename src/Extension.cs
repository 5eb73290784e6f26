namespace Thinktecture.Relay.OnPremiseConnector
{
  using System.Security;

  public static class Extension
  {
    /// <summary>
    /// A read-only SecureString holding the characters of value.
    /// </summary>
    public static SecureString StringToSecureString(string value)
    {
      var secure = new SecureString();
      foreach (var c in value)
      {
        secure.AppendChar(c);
      }

      secure.MakeReadOnly();
      return secure;
    }
  }
}

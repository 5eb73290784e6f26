namespace Thinktecture.Relay.OnPremiseConnector.ConfigModels
{
  using System;

  /// <summary>
  /// The settings a CONFIG message pushes; a missing one stays null and keeps the current value.
  /// </summary>
  public class ServerSideLinkConfiguration
  {
    public TimeSpan? TokenRefreshWindow { get; set; }
    public TimeSpan? HeartbeatInterval { get; set; }
    public TimeSpan? ReconnectMinWaitTime { get; set; }
    public TimeSpan? ReconnectMaxWaitTime { get; set; }
    public TimeSpan? AbsoluteConnectionLifetime { get; set; }
    public TimeSpan? SlidingConnectionLifetime { get; set; }
  }
}

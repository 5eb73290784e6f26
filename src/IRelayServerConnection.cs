/*
 * The contract that the example drives: a caller builds the connection, registers user info, the
 * power action and its targets, awaits ConnectAsyncWithLogin, and at the end calls
 * Disconnect(false) and then Dispose. Each RegisterOnPremiseTarget overload matches one Create
 * overload of IOnPremiseTargetConnectorFactory, whose implementation makes the connector of each
 * registered target. TokenRefreshWindow, HeartbeatInterval and the two connection lifetimes share
 * their names with the settings of ServerSideLinkConfiguration.
 */
namespace Thinktecture.Relay.OnPremiseConnector.SignalR
{
  using System;
  using System.Collections.Generic;
  using System.Net.Http;
  using System.Net.Http.Headers;
  using System.Threading;
  using System.Threading.Tasks;
  using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;
  using ZACommandWrapper.Connectivity;

  /// <summary>
  /// What a caller uses of the relay connection. Reconnecting and Reconnected come from the
  /// SignalR connection itself.
  /// </summary>
  public interface IRelayServerConnection : IZawRelayConnection, IDisposable
  {
    /// <summary>
    /// The example's handlers print the sender of Connected as an auto-logout duration and the
    /// sender of OnMessageArrived as the message; they use nothing from the event args.
    /// </summary>
    event EventHandler Connected;
    event EventHandler Disconnected;
    event EventHandler Disposing;
    event EventHandler OnMessageArrived;

    Uri Uri { get; }
    Uri TransferUri { get; }
    DateTime TokenExpiry { get; }
    TimeSpan TokenRefreshWindow { get; }
    int RelayServerConnectionInstanceId { get; }
    DateTime LastHeartbeat { get; }
    TimeSpan HeartbeatInterval { get; }
    DateTime? ConnectedSince { get; }
    DateTime? LastActivity { get; }
    TimeSpan? AbsoluteConnectionLifetime { get; }
    TimeSpan? SlidingConnectionLifetime { get; }
    /// <summary>
    /// The web target connector takes such a header name as relayedRequestHeader and, when it is
    /// not null, adds that header with the value true to each local call.
    /// </summary>
    string RelayedRequestHeader { get; set; }

    Task ConnectAsyncWithLogin(bool retry = true);
    Task ConnectAsync();
    Task<bool> TryRequestAuthorizationTokenAsync(bool retry = true);
    void Disconnect(bool reconnecting);
    void Disconnect(int timeoutMilliseconds, bool reconnecting);
    void Reconnect();

    void RegisterOnPremiseTarget(string key, Uri baseUri, bool followRedirects);
    void RegisterOnPremiseTarget(string key, Type handlerType);
    void RegisterOnPremiseTarget(string key, Func<IOnPremiseInProcHandler> handlerFactory);
    void RegisterOnPremiseTarget<T>(string key) where T : IOnPremiseInProcHandler, new();
    void RemoveOnPremiseTarget(string key);
    List<string> GetOnPremiseTargetKeys();

    void SetLoginUserInfo(string linkname, string linkhash);
    void RegisterBRIVERIAUserInfo(string info);
    void RegisterBRIVERIAUserPowerAction(Func<bool> callback);
    string RelayServerConnectionCommander(string cmd_json);
    void ZASetCusid(string cusid);
    Task<ProtocolResult> SendZACommand(ReqCommand Command, string cusid, string DestDeviceUUID, byte[] DataContent, string Param1, string Param2);

    Task<HttpResponseMessage> GetToRelay(string relativeUrl, CancellationToken cancellationToken);
    Task<HttpResponseMessage> GetToRelay(string relativeUrl, Action<HttpRequestHeaders> setHeaders, CancellationToken cancellationToken);
    Task<HttpResponseMessage> PostToRelay(string relativeUrl, HttpContent content, CancellationToken cancellationToken);
    Task<HttpResponseMessage> PostToRelay(string relativeUrl, Action<HttpRequestHeaders> setHeaders, HttpContent content, CancellationToken cancellationToken);
    Task<HttpResponseMessage> GetToRelayWithoutTimeout(string relativeUrl, Action<HttpRequestHeaders> setHeaders, CancellationToken cancellationToken);
    Task<HttpResponseMessage> PostToRelayWithoutTimeout(string relativeUrl, Action<HttpRequestHeaders> setHeaders, HttpContent content, CancellationToken cancellationToken);
  }
}

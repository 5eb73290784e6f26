/*
 * Keeps a SignalR connection from this connector to a relay server and answers the requests the
 * server pushes over it. Login goes through the native ZaCmdFunc export in two steps. A token
 * call's JSON result sets the bearer token on both HTTP clients and on the SignalR headers. A
 * login call may then replace TransferUri before base.Start opens the socket. Each pushed message
 * is parsed, acknowledged, and either answered here (configuration, ping, heartbeat, capability
 * change) or routed by its first URL segment to a registered target connector, whose reply is
 * posted to /forward. ConnectAsyncWithLogin and Disconnect share one semaphore and the
 * _stopRequested flag.
 */
namespace Thinktecture.Relay.OnPremiseConnector.SignalR
{
  using Microsoft.AspNet.SignalR.Client;
  using System;
  using System.Collections.Concurrent;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Net;
  using System.Net.Http;
  using System.Net.Http.Headers;
  using System.Runtime.InteropServices;
  using System.Security;
  using System.Security.Authentication;
  using System.Text;
  using System.Threading;
  using System.Threading.Tasks;
  using Thinktecture.Relay.OnPremiseConnector.ConfigModels;
  using Thinktecture.Relay.OnPremiseConnector.IdentityModel;
  using Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget;
  using ZACommandWrapper;
  using ZACommandWrapper.Connectivity;
  using Serilog;
  using Newtonsoft.Json;
  using Newtonsoft.Json.Linq;

  /// <summary>
  /// Extends the SignalR client Connection and overrides its message, close and dispose hooks.
  /// Instances share the static job table and random generator; everything else belongs to one
  /// instance.
  /// </summary>
  internal class RelayServerConnection : Connection, IRelayServerConnection, IDisposable
  {
    #region Constants

    /// <summary>
    /// Sent to the server as cv= in the query string built in the constructor.
    /// </summary>
    private const int _CONNECTOR_VERSION = 3;
    private const int _CDN_POST_LIMIT_SIZE = 100000000; //100MB
    /// <summary>
    /// Shared by all instances; only GetRandomWaitTime draws from it, for reconnect and token retry
    /// delays.
    /// </summary>
    private static readonly Random _random = new Random();
    /// <summary>
    /// Incremented with Interlocked in the constructor, so the first instance gets id 1 and each
    /// later one the next number.
    /// </summary>
    private static int _nextInstanceId;

    #endregion

    #region Fields
    private string _cusid = String.Empty;
    /// <summary>
    /// Parsed from the numeric "cap" field of the user info and cast. The login call formats it
    /// with String.Format, which writes the enum member name when one matches the number.
    /// </summary>
    private ClientCapability _capability;
    /// <summary>
    /// Passed as the target argument to every ZaCmdFunc call and copied into each request's target
    /// context. It stays 0 until RegisterBRIVERIAUserInfo parses it, and becomes 0 again if that
    /// field is not a number.
    /// </summary>
    private int za_cpp_target;
    private string _userName;
    /// <summary>
    /// Replaced by SetLoginUserInfo, which disposes the previous SecureString first.
    /// </summary>
    private SecureString _linkHash;
    private string _uuid = String.Empty;
    private string _symbolicName = String.Empty;    // For WoW ZA Command
    private string _verifycode = String.Empty;      // For WoW ZA Command
    
    /// <summary>
    /// Lower bound, in whole seconds, for GetRandomWaitTime; a configuration request from the
    /// server may replace it.
    /// </summary>
    private TimeSpan _minReconnectWaitTime = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Upper bound, exclusive once truncated to whole seconds, for GetRandomWaitTime; a
    /// configuration request may replace it.
    /// </summary>
    private TimeSpan _maxReconnectWaitTime = TimeSpan.FromSeconds(30);
    private readonly IOnPremiseTargetConnectorFactory _onPremiseTargetConnectorFactory;
    private readonly Serilog.ILogger _logger;
    /// <summary>
    /// Static, so upload and download jobs from every instance share one table keyed by request id;
    /// a cancel message that arrives on any connection can therefore find a job started on another.
    /// </summary>
    private static Lazy<ConcurrentDictionary<string, SaveTaskDetail>> LazyInstance = new Lazy<ConcurrentDictionary<string, SaveTaskDetail>>(() => new ConcurrentDictionary<string, SaveTaskDetail>());
    /// <summary>
    /// Built with a case-insensitive comparer and filled with keys stripped of trailing slashes, so
    /// "API/" and "api" select the same connector.
    /// </summary>
    private readonly ConcurrentDictionary<string, IOnPremiseTargetConnector> _connectors;

    /// <summary>
    /// Uses the request timeout from the constructor; carries every normal relay call and the
    /// fetches of request bodies.
    /// </summary>
    private HttpClient _httpClient;
    /// <summary>
    /// Has no timeout and is used only to post file content for download requests, which may run
    /// longer than the request timeout.
    /// </summary>
    private HttpClient _noTimeOutHttpClient;
    /// <summary>
    /// Its token cancels the wait between token retries; Dispose cancels and releases it.
    /// </summary>
    private CancellationTokenSource _cts;
    /// <summary>
    /// Set by Disconnect and cleared by ConnectAsyncWithLogin. While it is true the token loop
    /// stops retrying and OnClosed schedules no reconnect.
    /// </summary>
    private bool _stopRequested;
    /// <summary>
    /// Kept so SendToRelayAsyncZaw can put the current token on the short-lived client it creates
    /// for each call.
    /// </summary>
    private string _accessToken;
    private TimeSpan _httpRequestTimeOut = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Initial count 1, so at most one login or disconnect runs at a time. It is taken with a
    /// blocking Wait, not WaitAsync.
    /// </summary>
    private SemaphoreSlim _conn_login_sem = new SemaphoreSlim(1);
    /// <summary>
    /// Created once in the constructor with this connection; RegisterBRIVERIAUserInfo must call
    /// Init on it before SendZACommand has anything set up to send with.
    /// </summary>
    private ZACommandManager ZaCmdMgr;
    /// <summary>
    /// Asked on every received message; when it returns false, ping requests get neither a response
    /// nor an acknowledgment.
    /// </summary>
    private Func<bool> powerStateCallbackFunc;

    /// <summary>
    /// Native entry point used for the token (10000), login (1) and user-info (10001) calls. It
    /// takes a command number, the target and a JSON string, and returns a BSTR that the callers
    /// parse as JSON and treat as empty when null.
    /// </summary>
    [DllImport("ZawServiceAgent.dll", EntryPoint = "ZaCmdFunc", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.BStr)]
    private static extern string ZaCmdFunc(int cmd, int target, [MarshalAs(UnmanagedType.BStr)] string request);
    #endregion
    #region Properties

    /// <summary>
    /// Raised after a successful login and socket start. Handlers receive the boxed
    /// autoLogoutDuration int as sender, not this connection.
    /// </summary>
    public event EventHandler Connected;
    /// <summary>
    /// Raised when a login fails, when no token could be obtained, and from OnClosed on every
    /// close.
    /// </summary>
    public event EventHandler Disconnected;
    public event EventHandler Disposing;
    /// <summary>
    /// Raised on the thread pool with a string as sender: the message kind for special requests, or
    /// the first URL segment for routed ones.
    /// </summary>
    public event EventHandler OnMessageArrived;
    private static ConcurrentDictionary<string, SaveTaskDetail> LongJobTask => LazyInstance.Value;
    public Uri Uri { get; }
    public Uri TransferUri { get; private set; }
    /// <summary>
    /// Stays at MaxValue until the first token arrives; SetBearerToken sets it from the token's
    /// lifetime.
    /// </summary>
    public DateTime TokenExpiry { get; private set; } = DateTime.MaxValue;
    public TimeSpan TokenRefreshWindow { get; private set; }
    public int RelayServerConnectionInstanceId { get; }
    /// <summary>
    /// MinValue means no heartbeat since construction or since the last Disconnect.
    /// HandleHeartbeatRequestAsync reads the interval header only in that state.
    /// </summary>
    public DateTime LastHeartbeat { get; private set; } = DateTime.MinValue;
    public TimeSpan HeartbeatInterval { get; private set; }
    public DateTime? ConnectedSince { get; private set; }
    public DateTime? LastActivity { get; private set; }
    public TimeSpan? AbsoluteConnectionLifetime { get; private set; }
    public TimeSpan? SlidingConnectionLifetime { get; private set; }

    /// <summary>
    /// Passed unchanged to every connector call when a request is forwarded to a local target.
    /// </summary>
    public string RelayedRequestHeader { get; set; }

    #endregion
    #region Constructor

    public RelayServerConnection(System.Reflection.Assembly versionAssembly, string userName, SecureString linkHash, Uri relayServerUri, TimeSpan requestTimeout, TimeSpan tokenRefreshWindow, IOnPremiseTargetConnectorFactory onPremiseTargetConnectorFactory, Serilog.ILogger logger)
      : base(new Uri(relayServerUri, "/signalr").AbsoluteUri, $"cv={_CONNECTOR_VERSION}&av={versionAssembly.GetName().Version}")
    {
      // Interlocked keeps ids distinct even when connections are constructed on several threads at
      // once.
      RelayServerConnectionInstanceId = Interlocked.Increment(ref _nextInstanceId);
      _httpClient = new HttpClient { Timeout = requestTimeout };
      // A second client so file forwards can outlast requestTimeout; both clients get the same
      // bearer token in SetBearerToken.
      _noTimeOutHttpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
      // Also kept separately for the per-call clients that SendToRelayAsyncZaw creates.
      _httpRequestTimeOut = requestTimeout;
      _userName = userName;
      if (_linkHash != null)
      {
        _linkHash.Dispose();
        _linkHash = null;
      }
      _linkHash = linkHash;
      Uri = relayServerUri;
      // TransferUri starts equal to the relay URI and changes only when a login response carries a
      // parsable transferURL.
      TransferUri = relayServerUri;
      TokenRefreshWindow = tokenRefreshWindow;
      _onPremiseTargetConnectorFactory = onPremiseTargetConnectorFactory;
      _logger = logger;
      _connectors = new ConcurrentDictionary<string, IOnPremiseTargetConnector>(StringComparer.OrdinalIgnoreCase);
      _cts = new CancellationTokenSource();

      // SignalR raises these when the transport drops and comes back; both handlers only log.
      Reconnecting += OnReconnecting;
      Reconnected += OnReconnected;

      if (ZaCmdMgr == null)
      {
        if (_logger != null) _logger.Information($"Create ZACommandManager");
        // The manager receives this connection, so its commands can reach the relay through the
        // public helper methods below.
        ZaCmdMgr = new ZACommandManager(this);
      }
    }
    #endregion
    #region Method

    /// <summary>
    /// Handles small JSON commands named by a "cmd" property and always returns a JSON text with an
    /// error_code: 0 when handled, 2 for an unknown cmd, and 1 when anything throws, including a
    /// missing "cmd" or text that is not JSON. For example, {"cmd":"get_file_task_count"} with two
    /// tracked jobs returns error_code 0 and response_value "2".
    /// </summary>
    public string RelayServerConnectionCommander(String cmd_json)
    {
      string retstr = string.Empty;

      try
      {
        JObject cmd_object = JObject.Parse(cmd_json);

        switch (cmd_object.Property("cmd").Value.ToString())
        {
          case "get_file_task_count":
            // Doubled braces are String.Format escapes for literal braces. The count covers upload
            // and download jobs on every instance, because the table is static.
            retstr = String.Format("{{\"error_code\":\"{0}\", \"response_value\":\"{1}\", }}", 0, LongJobTask.Count);
            break;

          case "update_heartbeat_timestamp":
            // Lets an outside caller refresh the heartbeat time as if a heartbeat had arrived.
            this.LastHeartbeat = DateTime.UtcNow;
            if (_logger != null) _logger.Debug("set update_heartbeat_timestamp");
            BRIVERIALogger.Instance?.LogTrace("set update_heartbeat_timestamp");
            retstr = String.Format("{{\"error_code\":\"{0}\"}}", 0);
            break;

          default:
            retstr = "{\"error_code\":\"2\",}";
            break;
        }
      }
      catch (Exception ex)
      {
        if (_logger != null) _logger.Debug(ex, "RelayServerConnectionCommander Exception!");
        retstr = "{\"error_code\":\"1\",}";
      }

      return retstr;
    }

    /// <summary>
    /// Sets the name that SendToRelayAsync and SendToRelayAsyncWithoutTimeout send in the Pselflink
    /// header, and replaces the stored hash after disposing the old one.
    /// </summary>
    public void SetLoginUserInfo(string linkname, string linkhash)
    {
      _userName = linkname;
      if (_linkHash != null)
      {
        _linkHash.Dispose();
        _linkHash = null;
      }
      _linkHash = Extension.StringToSecureString(linkhash);
    }

    /// <summary>
    /// Reads the user info JSON, sets up the command manager, stores the values that later login
    /// calls send, and makes one ZaCmdFunc 10001 call whose result is only logged. A missing
    /// property throws a NullReferenceException and a non-numeric "cap" throws a FormatException.
    /// Either one goes to the catch, which logs it, so nothing reaches the caller.
    /// </summary>
    public void RegisterBRIVERIAUserInfo(string info)
    {
      string cln;
      string dm;
      string uuid;
      string ssn;
      string capp_ver;
      string cser_ver;
      string os_ver;

      string cusid;
      string symbolicName;
      string verifycode;
      string capability;
      string capp_name;

      try
      {
        JObject i = JObject.Parse(info);

        uuid = i.Property("uuid").Value.ToString();
        ssn = i.Property("ssn").Value.ToString();
        capp_ver = i.Property("capp_ver").Value.ToString();
        cser_ver = i.Property("cser_ver").Value.ToString();
        os_ver = i.Property("os_ver").Value.ToString();
        cln = i.Property("cln").Value.ToString();
        dm = i.Property("dm").Value.ToString();

        cusid = i.Property("cusid").Value.ToString();
        symbolicName = i.Property("symbolic_name").Value.ToString();
        verifycode = i.Property("code").Value.ToString();
        capability = i.Property("cap").Value.ToString();
        capp_name = i.Property("capp_name").Value.ToString();

        // TryParse writes straight into the field, so a non-number gives 0. The field is already
        // changed even if a later step in this method fails.
        bool bParse = int.TryParse(i.Property("za_cpp_target").Value.ToString(), out this.za_cpp_target);
        BRIVERIALogger.Instance.LogTrace($"bParse={bParse}, za_cpp_target={this.za_cpp_target}");

        // Init runs before SetCUSID; both run before the fields are stored, so a failure in them
        // leaves the old values in place.
        ZaCmdMgr.Init(capp_name, uuid, ssn, capp_ver, cser_ver, os_ver, cln, dm);

        ZaCmdMgr.SetCUSID(cusid);

        _cusid = cusid;
        _uuid = uuid;
        _symbolicName = symbolicName;
        // The parsed code goes only into the 10001 call below. Every later login call sends the
        // fixed text no_code instead.
        _verifycode = "no_code";
        // Runs after _cusid, _uuid and _symbolicName are stored, so a non-numeric "cap" leaves
        // those updated and _capability unchanged.
        _capability = (ClientCapability)int.Parse(capability);

        BRIVERIALogger.Instance.LogTrace("Use ZA_CMD_CPP");

        string para = String.Format("{{\"verifycode\":\"{0}\"}}", verifycode);
        // Only the log output depends on this result; the method sets no state from it.
        string response_str = ZaCmdFunc(10001, za_cpp_target, para);

        string return_code = "-1";
        string http_status_code = "0";
        string reason = "";

        // Null and empty results both take the "empty" branch below and leave return_code at -1.
        if (response_str == null)
        {
          response_str = string.Empty;
        }
        if (response_str != string.Empty)
        {
          // A non-empty reply must carry return_code, http_status_code and http_status_reason; if
          // one is missing, Property returns null and the read throws into the catch.
          JObject j = JObject.Parse(response_str);
          return_code = j.Property("return_code").Value.ToString();
          http_status_code = j.Property("http_status_code").Value.ToString();
          reason = j.Property("http_status_reason").Value.ToString();

          if (_logger != null) _logger.Verbose("return_code=" + return_code + ", reason=" + reason);
          BRIVERIALogger.Instance.LogTrace("return_code=" + return_code + ", reason=" + reason);
        }
        else
        {
          if (_logger != null) _logger.Verbose("za response is empty!");
          BRIVERIALogger.Instance.LogTrace("za response is empty!");
        }
      }
      catch (Exception ex)
      {
        if (_logger != null) _logger.Error(ex, "Can't initialize ZA command.");
      }
    }

    /// <summary>
    /// Stores the callback that OnMessageReceived asks before answering a ping. Passing null clears
    /// it, and then every ping is answered.
    /// </summary>
    public void RegisterBRIVERIAUserPowerAction(Func<bool> callback)
    {
      powerStateCallbackFunc = callback;

      if (powerStateCallbackFunc == null)
      {
        BRIVERIALogger.Instance.LogTrace("power state callback = null!");
        return;
      }

      BRIVERIALogger.Instance.LogTrace("Set power state callback!");
    }

    /// <summary>
    /// Adds or replaces the connector for key; a second registration under the same normalized key
    /// overwrites the first. The connector gets the same timeout as the normal HTTP client.
    /// </summary>
    public void RegisterOnPremiseTarget(string key, Uri baseUri, bool followRedirects)
    {
      if (key == null) throw new ArgumentNullException(nameof(key));
      if (baseUri == null) throw new ArgumentNullException(nameof(baseUri));

      // Normalizes the key the same way routing and removal do, so "api//" is stored as "api".
      key = RemoveTrailingSlashes(key);

      _logger?.Verbose("Registering on-premise web target. handler-key={HandlerKey}, base-uri={BaseUri}, follow-redirects={FollowRedirects}", key, baseUri, followRedirects);

      _connectors[key] = _onPremiseTargetConnectorFactory.Create(baseUri, _httpClient.Timeout, followRedirects);
    }

    /// <summary>
    /// In-process handler chosen by type; key handling matches the web overload.
    /// </summary>
    public void RegisterOnPremiseTarget(string key, Type handlerType)
    {
      if (key == null) throw new ArgumentNullException(nameof(key));
      if (handlerType == null) throw new ArgumentNullException(nameof(handlerType));

      key = RemoveTrailingSlashes(key);

      _logger?.Verbose("Registering on-premise in-proc target. handler-key={HandlerKey}, handler-type={HandlerType}", key, handlerType);

      _connectors[key] = _onPremiseTargetConnectorFactory.Create(handlerType, _httpClient.Timeout);
    }

    /// <summary>
    /// In-process handler produced by a factory delegate; key handling matches the web overload.
    /// </summary>
    public void RegisterOnPremiseTarget(string key, Func<IOnPremiseInProcHandler> handlerFactory)
    {
      if (key == null) throw new ArgumentNullException(nameof(key));
      if (handlerFactory == null) throw new ArgumentNullException(nameof(handlerFactory));

      key = RemoveTrailingSlashes(key);

      _logger?.Verbose("Registering on-premise in-proc target using a handler factory. handler-key={HandlerKey}", key);

      _connectors[key] = _onPremiseTargetConnectorFactory.Create(handlerFactory, _httpClient.Timeout);
    }

    /// <summary>
    /// In-process handler of type T, which must have a parameterless constructor.
    /// </summary>
    public void RegisterOnPremiseTarget<T>(string key)
      where T : IOnPremiseInProcHandler, new()
    {
      if (key == null) throw new ArgumentNullException(nameof(key));

      key = RemoveTrailingSlashes(key);

      _logger?.Verbose("Registering on-premise in-proc target. handler-key={HandlerKey}, handler-type={HandlerType}", key, typeof(T).Name);

      _connectors[key] = _onPremiseTargetConnectorFactory.Create<T>(_httpClient.Timeout);
    }

    /// <summary>
    /// Strips every trailing slash, not just one: "a/b//" gives "a/b", and "/" gives an empty key.
    /// </summary>
    private static string RemoveTrailingSlashes(string key)
    {
      while (key.EndsWith("/"))
      {
        key = key.Substring(0, key.Length - 1);
      }

      return key;
    }

    /// <summary>
    /// Removing a key that was never registered does nothing and throws nothing.
    /// </summary>
    public void RemoveOnPremiseTarget(string key)
    {
      if (key == null) throw new ArgumentNullException(nameof(key));

      key = RemoveTrailingSlashes(key);

      _connectors.TryRemove(key, out var _);
    }

    /// <summary>
    /// Loops until it gets a token or _stopRequested is set. Each pass calls ZaCmdFunc 10000. When
    /// return_code is "0", it decodes response_raw from Base64 as UTF-8 and hands it to
    /// TokenResponse. Any other result throws inside the try and lands in the catch below. Once the
    /// flag is set, the method returns null.
    /// </summary>
    private async Task<TokenResponse> GetAuthorizationTokenAsync(bool retry = true)
    {
      int retry_count = 0;
      while (!_stopRequested)
      {
        try
        {
          BRIVERIALogger.Instance.LogTrace("Use ZA_CMD_CPP");
          string response_str = ZaCmdFunc(10000, za_cpp_target, "");
          JObject j = null;
          string return_code = "-1";
          string http_status_code = "0";
          string reason = "";

          if (response_str == null)
          {
            response_str = string.Empty;
          }
          if (response_str != string.Empty)
          {
            j = JObject.Parse(response_str);
            return_code = j.Property("return_code").Value.ToString();
            http_status_code = j.Property("http_status_code").Value.ToString();
            reason = j.Property("http_status_reason").Value.ToString();
            if (_logger != null) _logger.Verbose("return_code=" + return_code + ", reason=" + reason);
            BRIVERIALogger.Instance.LogTrace("return_code=" + return_code + ", reason=" + reason);
          }
          else
          {
            if (_logger != null) _logger.Verbose("za response is empty!");
            BRIVERIALogger.Instance.LogTrace("za response is empty!");
          }

          // j is never null here, because return_code can become "0" only after the reply was
          // parsed.
          if (return_code == "0")
          {
            string response_raw = j.Property("response_raw").Value.ToString();
            string response = Encoding.UTF8.GetString(Convert.FromBase64String(response_raw));
            j = null;
            return new TokenResponse(response);
          }
          else
          {
            if (_logger != null) _logger.Verbose($"Get zacmd token failed! httpcode={http_status_code}, {reason}");
            BRIVERIALogger.Instance.LogTrace($"Get zacmd token failed! httpcode={http_status_code}, {reason}");
            j = null;
            throw new AuthenticationException($"Get zacmd token failed! httpcode={http_status_code}, {reason}");
          }
        }
        catch (Exception e)
        {
          // retry_count starts at 0, so the first failure makes it -1. With retry false the method
          // therefore returns null after one attempt; with retry true it keeps looping.
          retry_count--;
          if (!retry && retry_count <= 0)
          {
            if (_logger != null) _logger.Verbose("GetAuthorizationTokenAsync exception: retry=false");
            BRIVERIALogger.Instance.LogTrace("GetAuthorizationTokenAsync(retry=false) exception: " + e.Message);
            return null;
          }

          // A random wait between the configured bounds, for example 2 to 29 seconds with the
          // defaults.
          var waitTime = GetRandomWaitTime();
          _logger?.Error(e, "Could not authenticate with RelayServer - re-trying in {RetryWaitTime} seconds. relay-server={RelayServerUri}, relay-server-connection-instance-id={RelayServerConnectionInstanceId}", waitTime.TotalSeconds, Uri, RelayServerConnectionInstanceId);
          BRIVERIALogger.Instance.LogTrace($"Could not authenticate with RelayServer - re-trying in {waitTime.TotalSeconds} seconds. relay-server={Uri}, relay-server-connection-instance-id={RelayServerConnectionInstanceId}");
          // This await sits inside the catch block, so a cancel of _cts during the wait, as
          // Dispose does, leaves the method with a TaskCanceledException instead of looping.
          await Task.Delay(waitTime, _cts.Token).ConfigureAwait(false);
        }
      }

      return null;
    }

    /// <summary>
    /// Gets a token, sends the login command, and starts the SignalR socket while holding the
    /// semaphore. Failures after a token was obtained are logged and not rethrown, though a failed
    /// login result also raises Disconnected. Errors from TryRequestAuthorizationTokenAsync itself,
    /// such as an error token or a canceled retry wait, do propagate to the caller.
    /// </summary>
    public async Task ConnectAsyncWithLogin(bool retry = true)
    {
      if (_logger != null) _logger.Information($"Call ConnectAsyncWithLogin");
      _logger?.Information("Connecting to RelayServer {RelayServerUri} with connection instance {RelayServerConnectionInstanceId}", Uri, RelayServerConnectionInstanceId);
      BRIVERIALogger.Instance.LogTrace($"Call ConnectAsyncWithLogin");
      BRIVERIALogger.Instance.LogTrace($"Connecting to RelayServer {Uri} with connection instance {RelayServerConnectionInstanceId}");

      // Blocks the calling thread while a Disconnect or another login holds the semaphore.
      _conn_login_sem.Wait();
      try
      {
        // Clears the flag that a previous Disconnect set; without this the token loop would return
        // null at once and OnClosed would never reconnect.
        _stopRequested = false;
        if (await TryRequestAuthorizationTokenAsync(retry).ConfigureAwait(false))
        {
          try
          {
            BRIVERIALogger.Instance.LogTrace("Use ZA_CMD_CPP");
            // -2 is the value handed to Connected when the login reply gives no usable duration;
            // it is reset to -2 when the login result is not "0".
            int autoLogoutDuration = -2;

            // The capability is written by String.Format, so an enum value with a name goes as
            // that name.
            string para = String.Format("{{\"capability\":\"{0}\", \"verifycode\":\"{1}\", \"symbolicName\":\"{2}\"}}", _capability, _verifycode, _symbolicName);
            string response_str = ZaCmdFunc(1, za_cpp_target, para);

            JObject j = null;
            string return_code = "-1";
            string http_status_code = "0";
            string reason = "";

            if (response_str == null)
            {
              response_str = string.Empty;
            }
            if (response_str != string.Empty)
            {
              j = JObject.Parse(response_str);
              return_code = j.Property("return_code").Value.ToString();
              http_status_code = j.Property("http_status_code").Value.ToString();
              reason = j.Property("http_status_reason").Value.ToString();

              if (_logger != null) _logger.Verbose("return_code=" + return_code + ", reason=" + reason);
              BRIVERIALogger.Instance.LogTrace("return_code=" + return_code + ", reason=" + reason);
            }
            else
            {
              if (_logger != null) _logger.Verbose("za response is empty!");
              BRIVERIALogger.Instance.LogTrace("za response is empty!");
            }

            if (return_code == "0")
            {
              // check login result
              string response = j.Property("response").Value.ToString();
              // A missing "response", "result" or "serverURL" property throws a
              // NullReferenceException before any check, and the outer catch only logs it.
              string loginresult = j.Property("result").Value.ToString();
              var serverUrl = j.Property("serverURL").Value.ToString();
              try
              {
                // Optional: a missing or invalid transferURL leaves TransferUri as it was, which
                // the Zaw helpers then use for "/file" calls.
                var transferUrl = j.Property("transferURL").Value.ToString();
                if (_logger != null) _logger.Debug("transferURL = " + transferUrl);
                TransferUri = new Uri(transferUrl);
              }
              catch
              {
                if (_logger != null) _logger.Debug("No transferURL in Login resp");
              }
              // Must be present; its Property read sits outside the try below, so a missing value
              // goes straight to the outer catch.
              var duration = j.Property("autoLogoutDuration").Value.ToString();
              j = null;
              try
              {
                // A value that is not an integer becomes an AuthenticationException, which the
                // outer catch logs; no Disconnected is raised on this path.
                autoLogoutDuration = int.Parse(duration);
                if (_logger != null) _logger.Verbose($"autoLogoutDuration={autoLogoutDuration}");
                BRIVERIALogger.Instance.LogTrace($"autoLogoutDuration={autoLogoutDuration}");
              }
              catch
              {
                if (_logger != null) _logger.Verbose("Can't get the duration argument from Login zacmd!");
                BRIVERIALogger.Instance.LogTrace("Can't get the duration argument from Login zacmd!");
                throw new AuthenticationException("Can't get the duration argument from Login zacmd!");
              }

              // A result other than "0" raises Disconnected and then throws, and the outer catch
              // swallows that; callers see the method complete normally.
              if (loginresult != "0")
              {
                if (_logger != null) _logger.Verbose("Login result = " + loginresult);
                BRIVERIALogger.Instance.LogTrace("Login result = " + loginresult);
                autoLogoutDuration = -2;
                Disconnected?.Invoke(this, EventArgs.Empty);
                if (_logger != null) _logger.Verbose("Login zacmd failed! httpcode=" + http_status_code + ", " + reason + ", " + response);
                BRIVERIALogger.Instance.LogTrace("Login zacmd failed! httpcode=" + http_status_code + ", " + reason + ", " + response);
                throw new AuthenticationException("Login zacmd failed! httpcode=" + http_status_code + ", " + reason + ", " + response);
              }

              if (_logger != null) _logger.Verbose("Login result = LoginResult.Success");
              BRIVERIALogger.Instance.LogTrace("Login result = LoginResult.Success");
            }
            else
            {
              j = null;
              Disconnected?.Invoke(this, EventArgs.Empty);
              if (_logger != null) _logger.Verbose("Login zacmd failed! httpcode=" + http_status_code + ", " + reason);
              BRIVERIALogger.Instance.LogTrace("Login zacmd failed! httpcode=" + http_status_code + ", " + reason);
              throw new AuthenticationException("Login zacmd failed! httpcode=" + http_status_code + ", " + reason);
            }

            if (_logger != null) _logger.Verbose("Login updates LastHeartbeat");
            BRIVERIALogger.Instance.LogTrace("Login updates LastHeartbeat");
            // Gives the new connection a fresh heartbeat time before the socket starts and before
            // the server sends any heartbeat.
            LastHeartbeat = DateTime.UtcNow;
            if (_logger != null) _logger.Verbose("Login calls SignalR Start()");
            BRIVERIALogger.Instance.LogTrace("Login calls SignalR Start(State=" + base.State.ToString() + ")");
            // Starts the socket with the Authorization header that SetBearerToken placed in
            // Headers.
            await base.Start().ConfigureAwait(false);
            ConnectedSince = DateTime.UtcNow;

            try
            {
              // A throwing handler cannot undo the connection; its error is only logged.
              Connected?.Invoke(autoLogoutDuration, EventArgs.Empty);
            }
            catch (Exception e)
            {
              _logger?.Error(e, "Error handling connected event. relay-server={RelayServerUri}, relay-server-connection-instance-id={RelayServerConnectionInstanceId}", Uri, RelayServerConnectionInstanceId);
              BRIVERIALogger.Instance.LogTrace($"Error handling connected event. relay-server={Uri}, relay-server-connection-instance-id={RelayServerConnectionInstanceId}");
            }

          }
          catch (Exception e)
          {
            _logger?.Error(e, "Error while connecting to RelayServer {RelayServerUri} with connection instance {RelayServerConnectionInstanceId}", Uri, RelayServerConnectionInstanceId);
            BRIVERIALogger.Instance.LogTrace($"Error while connecting to RelayServer {Uri} with connection instance {RelayServerConnectionInstanceId} - {e.Message}");
          }
        }
        else
        {
          // Reached when no token came back or a stop was requested; only Disconnected signals the
          // failure to listeners.
          BRIVERIALogger.Instance.LogTrace($"Call TryRequestAuthorizationTokenAsync({retry})");
          Disconnected?.Invoke(this, EventArgs.Empty);
        }
      }
      finally
      {
        // Released even when the token step throws, so a later Disconnect or login is not blocked
        // forever.
        _conn_login_sem.Release();
      }
    }

    /// <summary>
    /// Only logs a warning on the thread pool; it neither authenticates nor starts the connection.
    /// </summary>
    public async Task ConnectAsync()
    {
      await Task.Run(() =>
      {
        BRIVERIALogger.Instance.LogTrace("ConnectAsync is deprecated!");
        _logger?.Warning("ConnectAsync is deprecated!");
      });
    }

    /// <summary>
    /// Returns false when stopped or when no token came back. Otherwise it throws
    /// AuthenticationException for a token carrying an HTTP or protocol error before any header is
    /// changed, and on success installs the bearer token.
    /// </summary>
    public async Task<bool> TryRequestAuthorizationTokenAsync(bool retry = true)
    {
      var tokenResponse = await GetAuthorizationTokenAsync(retry).ConfigureAwait(false);
      BRIVERIALogger.Instance.LogTrace($"TryRequestAuthorizationTokenAsync(_stopRequested= {_stopRequested}, tokenResponse={tokenResponse})");
      if (_stopRequested || tokenResponse == null)
      {
        BRIVERIALogger.Instance.LogTrace($"TryRequestAuthorizationTokenAsync = false");
        return false;
      }

      CheckResponseTokenForErrors(tokenResponse);
      SetBearerToken(tokenResponse);
      BRIVERIALogger.Instance.LogTrace($"TryRequestAuthorizationTokenAsync = true");
      return true;
    }

    /// <summary>
    /// Stops the socket with a one-second timeout while marking the stop as requested, so OnClosed
    /// schedules no reconnect of its own. It then logs in again after one second, fire-and-forget;
    /// ConnectAsyncWithLogin clears the flag.
    /// </summary>
    public void Reconnect()
    {
      _logger?.Debug("Forcing reconnect. relay-server={RelayServerUri}, relay-server-connection-instance-id={RelayServerConnectionInstanceId}", Uri, RelayServerConnectionInstanceId);
      BRIVERIALogger.Instance.LogTrace($"Forcing reconnect. relay-server={Uri}, relay-server-connection-instance-id={RelayServerConnectionInstanceId}");
      Disconnect(1000, true);
      Task.Delay(TimeSpan.FromSeconds(1)).ContinueWith(async _ =>
      {
        _logger?.Debug($"Reconnect() Call ConnectAsyncWithLogin");
        BRIVERIALogger.Instance.LogTrace($"Reconnect() Call ConnectAsyncWithLogin");
        await ConnectAsyncWithLogin();
      }).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns a copy, so later registrations and removals do not change the returned list.
    /// </summary>
    public List<string> GetOnPremiseTargetKeys()
    {
      return _connectors.Keys.ToList();
    }

    /// <summary>
    /// Sets the expiry from the token's lifetime: ExpiresIn 3600 received at 10:00 UTC gives 11:00
    /// UTC. Both HTTP clients and the SignalR Authorization header, for example "Bearer abc", get
    /// the same token.
    /// </summary>
    private void SetBearerToken(TokenResponse tokenResponse)
    {
      _accessToken = tokenResponse.AccessToken;
      TokenExpiry = DateTime.UtcNow + TimeSpan.FromSeconds(tokenResponse.ExpiresIn);

      _httpClient.SetBearerToken(_accessToken);
      _noTimeOutHttpClient.SetBearerToken(_accessToken);
      // SignalR sends these headers on its own transport requests, so a new token applies to the
      // next Start or reconnect.
      Headers["Authorization"] = tokenResponse.TokenType + " " + _accessToken;
      _logger?.Verbose("Setting access token. relay-server={RelayServerUri}, relay-server-connection-instance-id={RelayServerConnectionInstanceId}, token-expiry={TokenExpiry}", Uri, RelayServerConnectionInstanceId, TokenExpiry);
    }

    /// <summary>
    /// HTTP-level failures are checked first, so a token with both kinds of error reports the HTTP
    /// reason.
    /// </summary>
    private void CheckResponseTokenForErrors(TokenResponse token)
    {
      if (token.IsHttpError)
      {
        _logger?.Warning("Could not authenticate with RelayServer. relay-server={RelayServerUri}, relay-server-connection-instance-id={RelayServerConnectionInstanceId}, status-code={ConnectionHttpStatusCode}, reason={ConnectionErrorReason}", Uri, RelayServerConnectionInstanceId, token.HttpErrorStatusCode, token.HttpErrorReason);
        throw new AuthenticationException("Could not authenticate with RelayServer: " + token.HttpErrorReason);
      }

      if (token.IsError)
      {
        _logger?.Warning("Could not authenticate with RelayServer. relay-server={RelayServerUri}, relay-server-connection-instance-id={RelayServerConnectionInstanceId}, reason={ConnectionErrorReason}", Uri, RelayServerConnectionInstanceId, token.Error);
        throw new AuthenticationException("Could not authenticate with RelayServer: " + token.Error);
      }
    }

    private void OnReconnected()
    {
      _logger?.Verbose("Connection restored. connection-id={ConnectionId}", ConnectionId);
    }

    private void OnReconnecting()
    {
      _logger?.Verbose("Connection lost. relay-server={RelayServerUri}, relay-server-connection-instance-id={RelayServerConnectionInstanceId}", Uri, RelayServerConnectionInstanceId);
    }

    /// <summary>
    /// Carries per-message state between OnMessageReceived and its helpers. IsRelayServerNotified
    /// becomes true once a response was posted, or deliberately not sent, so the final 404 fallback
    /// is skipped.
    /// </summary>
    class RequestContext
    {
      public bool IsRelayServerNotified { get; set; }
      public OnPremiseTargetRequestContext TargetCtx { get; set; }

      public RequestContext()
      {
        TargetCtx = new OnPremiseTargetRequestContext();
      }
    }
    /// <summary>
    /// One upload or download job: its task and the cancellation sources that a cancel message or
    /// the final cleanup will trigger.
    /// </summary>
    class SaveTaskDetail
    {
      public Task job { get; set; }
      public List<CancellationTokenSource> cancellations { get; set; }

      public SaveTaskDetail()
      {
        cancellations = new List<CancellationTokenSource>();
      }
    }

    /// <summary>
    /// The async void override returns to SignalR at its first await, so several messages can be
    /// processed at the same time. The inner finally acknowledges each request. The outer finally
    /// posts a 404 for any request that got no response, and drops any job stored under the request
    /// id.
    /// </summary>
    protected override async void OnMessageReceived(JToken message)
    {
      #region common
      IOnPremiseTargetRequestInternal request = null;
      var startDate = DateTime.UtcNow;
      RequestContext ctx = new RequestContext();
      // Copied into every request context so each target connector sees the current value.
      ctx.TargetCtx.ZaCppTarget = za_cpp_target;
      #endregion
      #region wow
      // Defaults to true, and stays true when no callback is set or the callback throws.
      bool can_ack_ping = true;
      try
      {
        if (powerStateCallbackFunc != null)
        {
          //Invoke callback function
          can_ack_ping = powerStateCallbackFunc.Invoke();
        }
      }
      catch (Exception ex)
      {
        BRIVERIALogger.Instance.LogTrace("powerFunc Exception: " + ex.Message);
      }
      #endregion wow

      try
      {
        try
        {
          _logger?.Verbose("Received message from server. connection-id={ConnectionId}, message={Message}", ConnectionId, message);
          BRIVERIALogger.Instance.LogTrace($"Received message from server." +
              $"connection-id={ConnectionId}, " +
              $"message={message}");

          // If the message cannot be converted, request stays null; the catch below logs it and
          // the 404 fallback is skipped for lack of a request.
          request = message.ToObject<OnPremiseTargetRequest>();

          try
          {
            #region common

            // Checked in this order; each special kind returns early, but the finally below still
            // runs first and acknowledges the request.
            if (request.IsConfigurationRequest)
            {
              BRIVERIALogger.Instance.LogTrace("request.IsConfigurationRequest");
              await HandleConfigurationRequestAsync(ctx, request).ConfigureAwait(false);

              // Fire-and-forget, so slow event handlers do not hold up the processing of this
              // message.
              Task.Run(() =>
              {
                OnMessageArrived?.Invoke($"IsConfigurationRequest", EventArgs.Empty);
              });

              return;
            }
            if (request.IsPingRequest)
            {
              BRIVERIALogger.Instance.LogTrace("request.IsPingRequest");
              // A dropped ping posts nothing. The finally marks it as notified, so no 404 is sent
              // and the server gets no reply at all.
              if (can_ack_ping)
              {
                await HandlePingRequestAsync(ctx, request).ConfigureAwait(false);
                Task.Run(() =>
                {
                  OnMessageArrived?.Invoke($"IsPingRequest", EventArgs.Empty);
                });
              }
              else
              {
                Task.Run(() =>
                {
                  OnMessageArrived?.Invoke($"IsPingRequest(dropped)", EventArgs.Empty);
                });
              }
              return;
            }
            if (request.IsHeartbeatRequest)
            {
              BRIVERIALogger.Instance.LogTrace("request.IsHeartbeatRequest");
              await HandleHeartbeatRequestAsync(ctx, request).ConfigureAwait(false);
              Task.Run(() =>
              {
                OnMessageArrived?.Invoke($"IsHeartbeatRequest", EventArgs.Empty);
              });
              return;
            }
            if (request.IsWowCapabilityChangeRequest)
            {
              BRIVERIALogger.Instance.LogTrace("request.IsWowCapabilityChangeRequest");
              var wow_capability = await HandleWowCapabilityChangeRequestAsync(ctx, request).ConfigureAwait(false);
              // A negative capability value raises no event.
              if (wow_capability >= 0)
              {
                Task.Run(() =>
                {
                  OnMessageArrived?.Invoke($"IsWowCapAbilityChangeRequest:{wow_capability}", EventArgs.Empty);
                });
              }
              return;
            }
            #endregion
          }
          #region wow
          finally
          {
            // For special requests this runs after their response was posted; for ordinary
            // requests it runs before routing, so the acknowledgment precedes the forwarded
            // response.
            if (!can_ack_ping && request.IsPingRequest)
            {
              BRIVERIALogger.Instance.LogTrace($"Drop received message from server." +
                $"connection-id={ConnectionId}, " +
                $"message={message} (No Ack)");
              ctx.IsRelayServerNotified = true;
            }
            else
            {
              BRIVERIALogger.Instance.LogTrace($"Ack received message from server." +
                $"connection-id={ConnectionId}, " +
                $"message={message}");
              // An error here goes to the catch below, and the request then falls through to the
              // 404 fallback unless a response was already posted.
              await AcknowledgeRequest(request).ConfigureAwait(false);
            }
          }
          #endregion wow

          // The first URL segment selects the connector: "upload/file/x" gives the key "upload".
          var key = request.Url.Split('/').FirstOrDefault();
          if (key != null)
          {
            #region wow
            // Raised for every routed request, even when no connector is registered for the key.
            Task.Run(() =>
            {
              OnMessageArrived?.Invoke(key, EventArgs.Empty);
            });
            #endregion wow

            if (_connectors.TryGetValue(key, out var connector))
            {
              _logger?.Verbose("Found on-premise target and sending request. request-id={RequestId}, on-premise-key={OnPremiseTargetKey}", request.RequestId, key);

              LastActivity = DateTime.UtcNow;

              var uriSplitted = request.Url.Split('/');
              // A URL such as "upload/cancel" cancels the job named by the requestid header and
              // posts 200. When the header or the job is missing nothing is posted, and the outer
              // finally then answers with 404.
              if (uriSplitted.Length > 1 && uriSplitted[1].Equals("cancel"))
              {
                if (request.HttpHeaders.TryGetValue("requestid", out string value))
                {
                  if (LongJobTask.TryGetValue(value, out SaveTaskDetail saveTaskDetail))
                  {
                    foreach (CancellationTokenSource cts in saveTaskDetail.cancellations)
                    {
                      if (cts.Token.CanBeCanceled)
                      {
                        cts.Cancel();
                      }
                    }

                    var response = new OnPremiseTargetResponse
                    {
                      RequestStarted = startDate,
                      RequestFinished = DateTime.UtcNow,
                      StatusCode = HttpStatusCode.OK,
                      OriginId = request.OriginId,
                      RequestId = request.RequestId,
                      HttpHeaders = new Dictionary<string, string>()
                    };

                    try
                    {
                      using (response)
                        await PostResponseAsync(ctx, response, CancellationToken.None).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                      _logger?.Error(e, "Error during posting unhandled request response to relay. request-id={RequestId}", request.RequestId);
                    }
                  }
                }

                return;
              }

              // The job is stored under this request's id before the transfer starts, so a cancel
              // message can find it. Its second URL segment, for example "file", picks the mode; a
              // bare "upload" throws IndexOutOfRangeException, and the catch below logs it.
              if (key == "upload")
              {
                var save_cts = new CancellationTokenSource();
                var save_task = new SaveTaskDetail();
                //store for task control
                save_task.cancellations.Add(save_cts);
                LongJobTask.TryAdd(request.RequestId, save_task);

                var task = RequestLocalTargetAsync_UploadUse(ctx, key, connector, request, save_cts.Token, request.Url.Split('/')[1]);
                save_task.job = task;
                await task.ConfigureAwait(false);
                return;
              }

              // Same tracking as upload; the second segment, for example "size" or "file", chooses
              // how the local target is called.
              if (key == "download")
              {
                var save_cts = new CancellationTokenSource();
                var save_task = new SaveTaskDetail();
                //store for task control
                save_task.cancellations.Add(save_cts);
                LongJobTask.TryAdd(request.RequestId, save_task);

                var task = RequestLocalTargetAsync_DownloadUse(ctx, key, connector, request, save_cts.Token, request.Url.Split('/')[1]);
                save_task.job = task;
                await task.ConfigureAwait(false);
                return;
              }

              // Every other key is forwarded without a cancellation token or job tracking.
              await RequestLocalTargetAsync(ctx, key, connector, request, CancellationToken.None).ConfigureAwait(false);
              return;
            }
          }

          // Reached when the key matches no registered connector; the outer finally then posts the
          // 404.
          _logger?.Information("No connector found for local server for request {RequestId} and url {RequestUrl}", request.RequestId, request.Url);
        }
        catch (Exception e)
        {
          _logger?.Error(e, "Error during handling received message. connection-id={ConnectionId}, message={Message}", ConnectionId, message);
        }
      }
      finally
      {
        #region common
        // Any parsed request that no path answered, including one whose handler threw before
        // posting, gets an empty 404 so the server is not left waiting.
        if (!ctx.IsRelayServerNotified && request != null)
        {
          _logger?.Warning("Unhandled request. connection-id={ConnectionId}, request-id={RequestId}, message={message}", ConnectionId, request.RequestId, message);
          BRIVERIALogger.Instance.LogTrace($"Unhandled request." +
              $"connection-id={ConnectionId}, " +
              $"request-id={request.RequestId}, " +
              $"message={message}");

          var response = new OnPremiseTargetResponse
          {
            RequestStarted = startDate,
            RequestFinished = DateTime.UtcNow,
            StatusCode = HttpStatusCode.NotFound,
            OriginId = request.OriginId,
            RequestId = request.RequestId,
            HttpHeaders = new Dictionary<string, string>()
          };

          try
          {
            using (response)
              await PostResponseAsync(ctx, response, CancellationToken.None).ConfigureAwait(false);
          }
          catch (Exception e)
          {
            _logger?.Error(e, "Error during posting unhandled request response to relay. request-id={RequestId}", request.RequestId);
          }
        }

        #region APT

        // Drops the job entry for this request id and cancels its sources whether the transfer
        // finished or failed. For requests that never started a job this lookup finds nothing.
        try
        {
          LongJobTask.TryRemove(request.RequestId, out var saveTask);
          if (saveTask != null)
          {
            foreach (CancellationTokenSource cts in saveTask.cancellations)
            {
              if (cts.Token.CanBeCanceled)
              {
                cts.Cancel();
              }
            }

            if (saveTask.job != null)   // null when the transfer task was never created
            {
              saveTask.job.Dispose();
            }
          }
        }
        catch (Exception e)
        {
          _logger?.Warning(e, "request-id={RequestId} is not in list", request?.RequestId);
        }

        #endregion apt
        #endregion common
      }
    }

    /// <summary>
    /// Auto mode and a missing AcknowledgeId need nothing. Default mode sends a GET to
    /// /request/acknowledge and disposes the reply unread. Manual mode and unknown modes are only
    /// logged.
    /// </summary>
    private async Task AcknowledgeRequest(IOnPremiseTargetRequest request)
    {
      if (request.AcknowledgmentMode == AcknowledgmentMode.Auto)
      {
        _logger?.Debug("Automatically acknowledged by RelayServer. request-id={RequestId}", request.RequestId);
        BRIVERIALogger.Instance.LogTrace("Automatically acknowledged by RelayServer. request-id=" + request.RequestId);
        return;
      }

      if (string.IsNullOrEmpty(request.AcknowledgeId))
      {
        _logger?.Debug("No acknowledgment possible. request-id={RequestId}, acknowledgment-mode={AcknowledgmentMode}", request.RequestId, request.AcknowledgmentMode);
        BRIVERIALogger.Instance.LogTrace($"No acknowledgment possible. request-id={request.RequestId}, acknowledgment-mode={request.AcknowledgmentMode}");
        return;
      }

      switch (request.AcknowledgmentMode)
      {
        case AcknowledgmentMode.Default:
          _logger?.Debug("Sending acknowledge to RelayServer. request-id={RequestId}, origin-id={OriginId}, acknowledge-id={AcknowledgeId}", request.RequestId, request.AcknowledgeOriginId, request.AcknowledgeId);
          BRIVERIALogger.Instance.LogTrace($"Sending acknowledge to RelayServer. request-id={request.RequestId}, origin-id={request.AcknowledgeOriginId}, acknowledge-id={request.AcknowledgeId}");
          // oid and aid come from the request; cid is this SignalR connection's id, for example
          // /request/acknowledge?oid=...&aid=...&cid=....
          var url = $"/request/acknowledge?oid={request.AcknowledgeOriginId}&aid={request.AcknowledgeId}&cid={ConnectionId}";
          (await GetToRelay(url, CancellationToken.None).ConfigureAwait(false)).Dispose();

          break;
        case AcknowledgmentMode.Manual:
          _logger?.Debug("Manual acknowledgment needed. request-id={RequestId}, origin-id={OriginId}, acknowledge-id={AcknowledgeId}", request.RequestId, request.AcknowledgeOriginId, request.AcknowledgeId);
          BRIVERIALogger.Instance.LogTrace($"Manual acknowledgment needed. request-id={request.RequestId}, origin-id={request.AcknowledgeOriginId}, acknowledge-id={request.AcknowledgeId}");
          break;
        default:
          _logger?.Warning("Unknown acknowledgment mode found. request-id={RequestId}, acknowledgment-mode={AcknowledgmentMode}, acknowledge-id={AcknowledgeId}", request.RequestId, request.AcknowledgmentMode, request.AcknowledgeId);
          BRIVERIALogger.Instance.LogTrace($"Unknown acknowledgment mode found. request-id={request.RequestId}, acknowledgment-mode={request.AcknowledgmentMode}, acknowledge-id={request.AcknowledgeId}");
          break;
      }
    }

    /// <summary>
    /// The body is JSON for the server-side link configuration. Any value left null keeps the
    /// current setting, so a partial configuration changes only the fields it names. A null body
    /// makes the MemoryStream constructor throw, and OnMessageReceived then answers with 404.
    /// </summary>
    private async Task HandleConfigurationRequestAsync(RequestContext ctx, IOnPremiseTargetRequestInternal request)
    {
      _logger?.Debug("Received configuration request from RelayServer. request-id={RequestId}", request.RequestId);

      using (var jsonReader = new JsonTextReader(new StreamReader(new MemoryStream(request.Body))))
      {
        var config = JsonSerializer.Deserialize<ServerSideLinkConfiguration>(jsonReader);
        TokenRefreshWindow = config.TokenRefreshWindow ?? TokenRefreshWindow;
        HeartbeatInterval = config.HeartbeatInterval ?? HeartbeatInterval;
        // The reconnect bounds set here feed GetRandomWaitTime on the next retry or close.
        _minReconnectWaitTime = config.ReconnectMinWaitTime ?? _minReconnectWaitTime;
        _maxReconnectWaitTime = config.ReconnectMaxWaitTime ?? _maxReconnectWaitTime;
        AbsoluteConnectionLifetime = config.AbsoluteConnectionLifetime ?? AbsoluteConnectionLifetime;
        SlidingConnectionLifetime = config.SlidingConnectionLifetime ?? SlidingConnectionLifetime;
        _logger?.Debug("Applied configuration from RelayServer. configuration={@Configuration}", config);
      }

      // Answers with an empty 200; a failed post is logged, but the request already counts as
      // notified.
      using (var response = BuildDefaultResponse(request.OriginId, request.RequestId))
      {
        try
        {
          await PostResponseAsync(ctx, response, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception e)
        {
          _logger?.Error(e, "Error during posting configuration response to relay. request-id={RequestId}", request.RequestId);
        }
      }
    }

    /// <summary>
    /// Answers with an empty 200 when OnMessageReceived allows the ping.
    /// </summary>
    private async Task HandlePingRequestAsync(RequestContext ctx, IOnPremiseTargetRequest request)
    {
      _logger?.Debug("Received ping from RelayServer. request-id={RequestId}", request.RequestId);

      using (var response = BuildDefaultResponse(request.OriginId, request.RequestId))
      {
        try
        {
          await PostResponseAsync(ctx, response, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception e)
        {
          _logger?.Error(e, "Error during posting ping response to relay. request-id={RequestId}", request.RequestId);
        }
      }
    }

    /// <summary>
    /// Reads the interval header only for the first heartbeat after construction or Disconnect. For
    /// example "X-TTRELAY-HEARTBEATINTERVAL: 60" sets 60 seconds; a missing or non-numeric value
    /// leaves the interval unchanged.
    /// </summary>
    private async Task HandleHeartbeatRequestAsync(RequestContext ctx, IOnPremiseTargetRequest request)
    {
      _logger?.Debug("Received heartbeat from RelayServer. request-id={RequestId}", request.RequestId);
      BRIVERIALogger.Instance.LogTrace("Received heartbeat from RelayServer. request-id=" + request.RequestId);

      if (LastHeartbeat == DateTime.MinValue && request.HttpHeaders != null) // Does not support update on the fly
      {
        request.HttpHeaders.TryGetValue("X-TTRELAY-HEARTBEATINTERVAL", out string value);
        if (int.TryParse(value, out int seconds))
        {
          _logger?.Information("Heartbeat interval set to {HeartbeatInterval} seconds", seconds);
          BRIVERIALogger.Instance.LogTrace($"Heartbeat interval set to {seconds} seconds");
          HeartbeatInterval = TimeSpan.FromSeconds(seconds);
        }
      }

      // Set after the header check, so later heartbeats on this connection no longer change the
      // interval.
      LastHeartbeat = DateTime.UtcNow;

      using (var response = BuildDefaultResponse(request.OriginId, request.RequestId))
      {
        try
        {
          await PostResponseAsync(ctx, response, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception e)
        {
          _logger?.Error(e, "Error during posting heartbeat response to relay. request-id={RequestId}", request.RequestId);
        }
      }
    }

    /// <summary>
    /// Returns the integer from the JSON body and answers with an empty 200. A body that is not an
    /// integer throws before any response is posted, and OnMessageReceived then answers with 404.
    /// </summary>
    private async Task<Int32> HandleWowCapabilityChangeRequestAsync(RequestContext ctx, IOnPremiseTargetRequestInternal request)
    {
      int ret = -1;

      _logger?.Debug("Received WowCapabilityChange request from RelayServer. request-id={RequestId}", request.RequestId);

      using (var jsonReader = new JsonTextReader(new StreamReader(new MemoryStream(request.Body))))
      {
        var wowCapability = JsonSerializer.Deserialize<Int32>(jsonReader);
        _logger?.Debug($"Applied WowCapabilityChange from RelayServer. capability={wowCapability}");
        ret = wowCapability;
      }

      using (var response = BuildDefaultResponse(request.OriginId, request.RequestId))
      {
        try
        {
          await PostResponseAsync(ctx, response, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception e)
        {
          _logger?.Error(e, "Error during posting WowCapabilityChange response to relay. request-id={RequestId}", request.RequestId);
        }
      }

      return ret;
    }

    /// <summary>
    /// Carries no stream or headers; PostResponseAsync substitutes an empty stream for the missing
    /// body.
    /// </summary>
    private IOnPremiseTargetResponse BuildDefaultResponse(Guid originId, string requestId) => new OnPremiseTargetResponse
    {
      RequestStarted = DateTime.UtcNow,
      RequestFinished = DateTime.UtcNow,
      StatusCode = HttpStatusCode.OK,
      OriginId = originId,
      RequestId = requestId
    };

    public void Disconnect(bool reconnecting)
    {
      // A negative timeout selects the base Stop overload without a timeout.
      Disconnect(-1, reconnecting);
    }

    /// <summary>
    /// A negative timeout uses SignalR's default stop timeout. Takes the same semaphore as
    /// ConnectAsyncWithLogin, so it blocks until a login in progress finishes; a login still
    /// retrying for a token ends after its current wait.
    /// </summary>
    public void Disconnect(int timeoutMilliseconds, bool reconnecting)
    {
      BRIVERIALogger.Instance.LogTrace($"Call Disconnect({reconnecting}, {timeoutMilliseconds})");

      // Set before the semaphore and before Stop. OnClosed checks it to skip its own automatic
      // reconnect, and the token retry loop, which holds the semaphore, exits on it.
      _stopRequested = true;
      _conn_login_sem.Wait();
      BRIVERIALogger.Instance.LogTrace($"Disconnecting from RelayServer {Uri} with connection instance {RelayServerConnectionInstanceId}, reconnecting=({reconnecting})");

      try
      {
        if (reconnecting)
        {
          _logger?.Debug("Forcing reconnect. relay-server={RelayServerUri}, relay-server-connection-instance-id={RelayServerConnectionInstanceId}", Uri, RelayServerConnectionInstanceId);
        }

        _logger?.Information("Disconnecting from RelayServer {RelayServerUri} with connection instance {RelayServerConnectionInstanceId}", Uri, RelayServerConnectionInstanceId);
        // Clearing the heartbeat lets the first heartbeat of the next connection set the interval
        // again.
        LastHeartbeat = DateTime.MinValue;
        HeartbeatInterval = TimeSpan.Zero;
        // A reconnect keeps ConnectedSince and LastActivity, so lifetime values are not reset by a
        // forced reconnect.
        if (!reconnecting)
        {
          ConnectedSince = null;
          LastActivity = null;
        }

        BRIVERIALogger.Instance.LogTrace($"Disconnect({timeoutMilliseconds}, {reconnecting}) call SignalR Stop()");
        if (timeoutMilliseconds < 0)
        {
          base.Stop();
        }
        else
        {
          base.Stop(TimeSpan.FromMilliseconds(timeoutMilliseconds));
        }
      }
      finally
      {
        _conn_login_sem.Release();
      }
    }

    /// <summary>
    /// Strips the key and its slash from the URL: "api/orders/1" with key "api" gives "orders/1",
    /// and a URL equal to the key gives an empty path. A null body is sent as an empty stream. An
    /// empty body array means the server holds the body, so it is fetched with GET /request/{id}
    /// and streamed.
    /// </summary>
    private async Task RequestLocalTargetAsync(RequestContext ctx, string key, IOnPremiseTargetConnector connector, IOnPremiseTargetRequestInternal request, CancellationToken cancellationToken)
    {
      _logger?.Debug("Relaying request to local target. request-id={RequestId}, request-url={RequestUrl}", request.RequestId, request.Url);

      var url = request.Url.Length > key.Length ? request.Url.Substring(key.Length + 1) : string.Empty;

      if (request.Body != null)
      {
        if (request.Body.Length == 0)
        {
          _logger?.Verbose("Requesting body. request-id={RequestId}", request.RequestId);
          var response = await GetToRelay("/request/" + request.RequestId, cancellationToken).ConfigureAwait(false);
          request.Stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        }
        else
        {
          request.Stream = new MemoryStream(request.Body);
        }
      }
      else
      {
        request.Stream = Stream.Null;
      }

      // The response is disposed after posting; a post failure is logged, and ctx is already
      // marked notified.
      using (var response = await connector.GetResponseFromLocalTargetAsync(url, request, RelayedRequestHeader, ctx.TargetCtx).ConfigureAwait(false))
      {
        if (response.Stream == null)
        {
          response.Stream = Stream.Null;
        }

        _logger?.Debug("Sending response. request-id={RequestId}", request.RequestId);
        try
        {
          await PostResponseAsync(ctx, response, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e)
        {
          _logger?.Error(e, "Error during posting local target response to relay. request-id={RequestId}", request.RequestId);
        }
      }
    }
    /// <summary>
    /// Like RequestLocalTargetAsync, but "size" calls the target without the file flag or the job's
    /// cancellation token. "file" and "qrcodefile" post the target's stream through the no-timeout
    /// client instead of PostResponseAsync.
    /// </summary>
    private async Task RequestLocalTargetAsync_DownloadUse(RequestContext ctx, string key, IOnPremiseTargetConnector connector, IOnPremiseTargetRequestInternal request, CancellationToken cancellationToken, String secondkey)
    {
      _logger?.Debug("Relaying request to local target. request-id={RequestId}, request-url={RequestUrl}", request.RequestId, request.Url);

      var url = request.Url.Length > key.Length ? request.Url.Substring(key.Length + 1) : string.Empty;

      if (request.Body != null)
      {
        if (request.Body.Length == 0)
        {
          _logger?.Verbose("Requesting body. request-id={RequestId}", request.RequestId);
          var response = await GetToRelay("/request/" + request.RequestId, cancellationToken).ConfigureAwait(false);
          request.Stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        }
        else
        {
          request.Stream = new MemoryStream(request.Body);
        }
      }
      else
      {
        request.Stream = Stream.Null;
      }

      IOnPremiseTargetResponse response2;
      if (secondkey.Equals("size"))
      {
        response2 = await connector.GetResponseFromLocalTargetAsync(url, request, RelayedRequestHeader, ctx.TargetCtx).ConfigureAwait(false);
      }
      else
      {
        response2 = await connector.GetResponseFromLocalTargetAsync(url, request, RelayedRequestHeader, ctx.TargetCtx, true, cancellationToken).ConfigureAwait(false);
      }
      using (var response = response2)
      {
        if (response.Stream == null)
        {
          response.Stream = Stream.Null;
        }

        _logger?.Debug("Sending response. request-id={RequestId}", request.RequestId);
        try
        {
          if (secondkey == "file" || secondkey == "qrcodefile")
          {
            //notice caller, file post by target 
            ctx.IsRelayServerNotified = true;

            // Mirrors PostResponseAsync, but on the no-timeout client and with the job's token, so
            // a cancel message can stop a long file post.
            using (var content = new StreamContent(response.Stream ?? Stream.Null, 81920))
            {
              (await PostToRelayWithoutTimeout(relativeUrl: "/forward",
                  setHeaders: headers => headers.Add("X-TTRELAY-METADATA", JsonConvert.SerializeObject(response)),  //response with RequestId!
                  content: content,
                  cancellationToken: cancellationToken).ConfigureAwait(false)).Dispose();
            }
          }
          else
          {
            await PostResponseAsync(ctx, response, cancellationToken).ConfigureAwait(false);
          }
        }
        catch (Exception e)
        {
          _logger?.Error(e, "Error during posting local target response to relay. request-id={RequestId}", request.RequestId);
        }
      }
    }
    /// <summary>
    /// When the server holds the body, it is fetched with extra headers: the "retry" header is sent
    /// on as totalsize, and "selflink" as clientlink, replaced by "qrcode" for qrcodefile requests.
    /// The target gets the file flag only for the commands IsFileCmd accepts, together with the
    /// job's cancellation token.
    /// </summary>
    private async Task RequestLocalTargetAsync_UploadUse(RequestContext ctx, string key, IOnPremiseTargetConnector connector, IOnPremiseTargetRequestInternal request, CancellationToken cancellationToken, String secondkey)
    {
      _logger?.Debug("[RequestLocalTargetAsync_UploadUse] Relaying request to local target. request-id={RequestId}, request-url={RequestUrl}", request.RequestId, request.Url);

      var url = request.Url.Length > key.Length ? request.Url.Substring(key.Length + 1) : string.Empty;

      if (request.Body != null)
      {
        if (request.Body.Length == 0)
        {
          _logger?.Verbose("Requesting body. request-id={RequestId}", request.RequestId);

          string clientlink = string.Empty;
          request.HttpHeaders.TryGetValue("selflink", out clientlink);
          string totalsize;
          request.HttpHeaders.TryGetValue("retry", out totalsize);

          if (secondkey == "qrcodefile")
          {
            clientlink = "qrcode";
          }

          var response = await GetToRelay(relativeUrl: "/request/" + request.RequestId,
                    setHeaders: headers => {
                      headers.Add("RequestUploadContent", "true");
                      headers.Add("Requestid", request.RequestId);
                      headers.Add("totalsize", totalsize);
                      // clientlink is left out when the request had no selflink header, or an
                      // empty one, and the command is not qrcodefile.
                      if (clientlink != string.Empty && clientlink != null)
                      {
                        headers.Add("clientlink", clientlink);
                      }
                    },
                    cancellationToken: cancellationToken).ConfigureAwait(false);
          request.Stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        }
        else
        {
          request.Stream = new MemoryStream(request.Body);
        }
      }
      else
      {
        request.Stream = Stream.Null;
      }

      using (var response = await connector.GetResponseFromLocalTargetAsync(url, request, RelayedRequestHeader, ctx.TargetCtx, IsFileCmd(secondkey), cancellationToken).ConfigureAwait(false))
      {
        if (response.Stream == null)
        {
          response.Stream = Stream.Null;
        }

        _logger?.Debug("Sending response. request-id={RequestId}", request.RequestId);

        try
        {
          await PostResponseAsync(ctx, response, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e)
        {
          _logger?.Error(e, "Error during posting local target response to relay. request-id={RequestId}", request.RequestId);
        }
      }
    }

    /// <summary>
    /// Marks ctx as notified before posting, so even a failed post does not trigger the 404
    /// fallback. The response metadata goes as JSON in the X-TTRELAY-METADATA header and the body
    /// is streamed with an 81920-byte buffer. The relay's reply is disposed unread.
    /// </summary>
    private async Task PostResponseAsync(RequestContext ctx, IOnPremiseTargetResponse response, CancellationToken cancellationToken)
    {
      ctx.IsRelayServerNotified = true;

      BRIVERIALogger.Instance.LogTrace("Call PostResponseAsync response.RequestId=" + response.RequestId);

      using (var content = new StreamContent(response.Stream ?? Stream.Null, 81920))
      {
        (await PostToRelay(relativeUrl: "/forward",
                  setHeaders: headers => headers.Add("X-TTRELAY-METADATA", JsonConvert.SerializeObject(response)),  //response with RequestId!
                  content: content,
                  cancellationToken: cancellationToken).ConfigureAwait(false)).Dispose();
      }
    }

    /// <summary>
    /// Unless a stop was requested, this schedules a fresh login after a random wait,
    /// fire-and-forget. Disconnected is raised either way, and a throwing handler is only logged.
    /// </summary>
    protected override void OnClosed()
    {
      _logger?.Information("Connection closed to RelayServer {RelayServerUri} with connection instance {RelayServerConnectionInstanceId}", Uri, RelayServerConnectionInstanceId);

      // Base cleanup runs before the reconnect is scheduled.
      base.OnClosed();

      if (!_stopRequested)
      {
        var waitTime = GetRandomWaitTime();
        _logger?.Debug("Connection closed. relay-server={RelayServerUri}, relay-server-connection-instance-id={RelayServerConnectionInstanceId}, reconnect-wait-time={ReconnectWaitTime}", Uri, RelayServerConnectionInstanceId, waitTime.TotalSeconds);

        Task.Delay(waitTime).ContinueWith(async _ =>
        {
          _logger?.Debug($"OnClosed() Call ConnectAsyncWithLogin");
          BRIVERIALogger.Instance.LogTrace($"OnClosed() Call ConnectAsyncWithLogin");
          await ConnectAsyncWithLogin();
        }
        ).ConfigureAwait(false);
      }

      try
      {
        Disconnected?.Invoke(this, EventArgs.Empty);
      }
      catch (Exception e)
      {
        _logger?.Error(e, "Error handling disconnected event. relay-server={RelayServerUri}, relay-server-connection-instance-id={RelayServerConnectionInstanceId}", Uri, RelayServerConnectionInstanceId);
      }
    }

    /// <summary>
    /// Does nothing when there is no command manager.
    /// </summary>
    public void ZASetCusid(String cusid)
    {
      if (ZaCmdMgr != null)
        ZaCmdMgr.SetCUSID(cusid);

      return;
    }

    /// <summary>
    /// Forwards the command to the manager, which needs RegisterBRIVERIAUserInfo to have run Init
    /// first.
    /// </summary>
    public async Task<ProtocolResult> SendZACommand(ReqCommand Command, String cusid, String DestDeviceUUID, Byte[] DataContent, String Param1, String Param2)
    {
      return await ZaCmdMgr?.SendZACommand(Command, cusid, DestDeviceUUID, DataContent, Param1, Param2);
    }

    #region helper

    /// <summary>
    /// GET on the normal client with no extra headers.
    /// </summary>
    public Task<HttpResponseMessage> GetToRelay(string relativeUrl, CancellationToken cancellationToken)
    {
      return GetToRelay(relativeUrl, null, cancellationToken);
    }

    public Task<HttpResponseMessage> GetToRelay(string relativeUrl, Action<HttpRequestHeaders> setHeaders, CancellationToken cancellationToken)
    {
      return SendToRelayAsync(relativeUrl, HttpMethod.Get, setHeaders, null, cancellationToken);
    }

    /// <summary>
    /// POST on the normal client with no extra headers.
    /// </summary>
    public Task<HttpResponseMessage> PostToRelay(string relativeUrl, HttpContent content, CancellationToken cancellationToken)
    {
      return PostToRelay(relativeUrl, null, content, cancellationToken);
    }

    public Task<HttpResponseMessage> PostToRelay(string relativeUrl, Action<HttpRequestHeaders> setHeaders, HttpContent content, CancellationToken cancellationToken)
    {
      return SendToRelayAsync(relativeUrl, HttpMethod.Post, setHeaders, content, cancellationToken);
    }

    private async Task<HttpResponseMessage> SendToRelayAsync(string relativeUrl, HttpMethod httpMethod, Action<HttpRequestHeaders> setHeaders, HttpContent content, CancellationToken cancellationToken)
    {
      if (string.IsNullOrWhiteSpace(relativeUrl))
      {
        // Null, empty and whitespace paths are rejected before any URL is built.
        throw new ArgumentException("Relative url cannot be null or empty.");
      }

      if (!relativeUrl.StartsWith("/"))
      {
        relativeUrl = "/" + relativeUrl;
      }

      var url = new Uri(Uri, relativeUrl);
      using (var request = new HttpRequestMessage(httpMethod, url))
      {
        setHeaders?.Invoke(request.Headers);
        request.Content = content;
        request.Headers.Add("Pselflink", _userName);
        return await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
      }
    }

    /// <summary>
    /// GET on the no-timeout client.
    /// </summary>
    public Task<HttpResponseMessage> GetToRelayWithoutTimeout(string relativeUrl, Action<HttpRequestHeaders> setHeaders, CancellationToken cancellationToken)
    {
      return SendToRelayAsyncWithoutTimeout(relativeUrl, HttpMethod.Get, setHeaders, null, cancellationToken);
    }

    /// <summary>
    /// POST on the no-timeout client; used for download file content.
    /// </summary>
    public Task<HttpResponseMessage> PostToRelayWithoutTimeout(string relativeUrl, Action<HttpRequestHeaders> setHeaders, HttpContent content, CancellationToken cancellationToken)
    {
      return SendToRelayAsyncWithoutTimeout(relativeUrl, HttpMethod.Post, setHeaders, content, cancellationToken);
    }

    /// <summary>
    /// Same rules as SendToRelayAsync, including the Pselflink header, but on the client with an
    /// infinite timeout.
    /// </summary>
    private async Task<HttpResponseMessage> SendToRelayAsyncWithoutTimeout(string relativeUrl, HttpMethod httpMethod, Action<HttpRequestHeaders> setHeaders, HttpContent content, CancellationToken cancellationToken)
    {
      if (string.IsNullOrWhiteSpace(relativeUrl))
      {
        throw new ArgumentException("Relative url cannot be null or empty.");
      }

      if (!relativeUrl.StartsWith("/"))
      {
        relativeUrl = "/" + relativeUrl;
      }

      var url = new Uri(Uri, relativeUrl);
      using (var request = new HttpRequestMessage(httpMethod, url))
      {
        setHeaders?.Invoke(request.Headers);
        request.Content = content;
        request.Headers.Add("Pselflink", _userName);
        return await _noTimeOutHttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
      }
    }

    /// <summary>
    /// GET through a new client per call; paths containing "/file" may be sent to TransferUri.
    /// </summary>
    public Task<HttpResponseMessage> GetToRelayZaw(string relativeUrl, Action<HttpRequestHeaders> setHeaders, CancellationToken cancellationToken)
    {
      return SendToRelayAsyncZaw(relativeUrl, HttpMethod.Get, setHeaders, null, cancellationToken);
    }

    /// <summary>
    /// POST through a new client per call; paths containing "/file" may be sent to TransferUri.
    /// </summary>
    public Task<HttpResponseMessage> PostToRelayZaw(string relativeUrl, Action<HttpRequestHeaders> setHeaders, HttpContent content, CancellationToken cancellationToken)
    {
      return SendToRelayAsyncZaw(relativeUrl, HttpMethod.Post, setHeaders, content, cancellationToken);
    }

    /// <summary>
    /// Unlike the other senders, this one adds no Pselflink header. For each call it builds its own
    /// client with the stored timeout and current token, and sends paths containing "/file" through
    /// UseTransferUrl.
    /// </summary>
    private async Task<HttpResponseMessage> SendToRelayAsyncZaw(string relativeUrl, HttpMethod httpMethod, Action<HttpRequestHeaders> setHeaders, HttpContent content, CancellationToken cancellationToken)
    {
      if (string.IsNullOrWhiteSpace(relativeUrl))
      {
        throw new ArgumentException("Relative url cannot be null or empty.");
      }

      if (!relativeUrl.StartsWith("/"))
      {
        relativeUrl = "/" + relativeUrl;
      }

      var url = new Uri(Uri, relativeUrl);

      if (relativeUrl.Contains("/file"))
      {
        UseTransferUrl(ref url, relativeUrl, content);
      }

      using (var request = new HttpRequestMessage(httpMethod, url))
      {
        setHeaders?.Invoke(request.Headers);
        request.Content = content;

        using (var httpClientZaw = new HttpClient { Timeout = _httpRequestTimeOut })
        {
          httpClientZaw.SetBearerToken(_accessToken);
          return await httpClientZaw.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        }
      }
    }

    /// <summary>
    /// Keeps the relay URL for a "/request/" path without content, and, when limitSize is positive,
    /// for content declared larger than it. Otherwise the path is rebased onto TransferUri, for
    /// example "/file/put" on the transfer host. With the default -1 no size check runs.
    /// </summary>
    private void UseTransferUrl(ref Uri url, string relativeUrl, HttpContent content, int limitSize = -1)
    {
      _logger?.Debug("Use TransferUrl in");

      if (relativeUrl.Contains("/request/") && content == null)
      {
        _logger?.Debug("No content, not file transfer request");
        return;
      }


      if (limitSize > 0)
      {
        if (content?.Headers.ContentLength > limitSize)
        {
          _logger?.Debug($"Content size larger than CDN POST size limit");
          return;
        }
      }

      url = new Uri(TransferUri, relativeUrl);
      _logger?.Debug("Use transferUrl = " + url.AbsoluteUri);
    }

    /// <summary>
    /// Random.Next excludes its upper bound and the bounds are truncated to whole seconds, so the
    /// defaults give 2 to 29 seconds. A configured maximum below the minimum makes Random.Next
    /// throw ArgumentOutOfRangeException.
    /// </summary>
    private TimeSpan GetRandomWaitTime()
    {
      return TimeSpan.FromSeconds(_random.Next((int)_minReconnectWaitTime.TotalSeconds, (int)_maxReconnectWaitTime.TotalSeconds));
    }

    /// <summary>
    /// Exact, case-sensitive matches on "file", "file_v2" and "qrcodefile"; any other value gives
    /// false.
    /// </summary>
    bool IsFileCmd(string localUrl)
    {
      if (localUrl == "file")
        return true;

      if (localUrl == "file_v2")
        return true;

      if (localUrl == "qrcodefile")
        return true;

      return false;
    }

    #endregion

    #region IDisposable
    /// <summary>
    /// Raised before any cleanup and also when Dispose runs with disposing false.
    /// </summary>
    protected virtual void OnDisposing()
    {
      Disposing?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Canceling _cts ends a token retry wait, and both clients have their pending requests
    /// canceled before disposal. The base connection is disposed last.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      OnDisposing();
      if (disposing)
      {
        _logger?.Information("Connection Dispose with connection instance {RelayServerConnectionInstanceId}", RelayServerConnectionInstanceId);

        if (_cts != null)
        {
          _cts.Cancel();
          _cts.Dispose();
          _cts = null;
        }

        _httpClient?.CancelPendingRequests();
        _httpClient?.Dispose();
        _httpClient = null;

        _noTimeOutHttpClient?.CancelPendingRequests();
        _noTimeOutHttpClient?.Dispose();
        _noTimeOutHttpClient = null;
      }

      base.Dispose(disposing);
    }
    #endregion
    #endregion
  }
}

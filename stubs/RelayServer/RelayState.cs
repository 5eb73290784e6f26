// Stand-in for the relay server, which can't be had here: what it keeps of the connector and of
// the relayed requests, so that a test can read it and steer it.
namespace RelayServer
{
  using System.Collections.Concurrent;
  using System.Text.Json;
  using System.Threading.Channels;

  public class RelayState
  {
    private long _messageId;
    private Channel<string> _current;

    /// <summary>
    /// How long a relayed call waits for the connector's answer before it gets 504.
    /// </summary>
    public TimeSpan ForwardTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// A larger body is held back for GET /request/{id} instead of going inline.
    /// </summary>
    public int InlineBodyLimit { get; set; } = 1024;

    /// <summary>
    /// Seconds that negotiate gives the client to get its stream back before it closes.
    /// </summary>
    public double DisconnectTimeout { get; set; } = 30;

    public int Negotiations;
    public ConcurrentQueue<string> Tokens { get; } = new ConcurrentQueue<string>();
    public ConcurrentQueue<string> Links { get; } = new ConcurrentQueue<string>();
    /// <summary>
    /// The RequestIds whose acknowledgment came.
    /// </summary>
    public ConcurrentQueue<string> Acknowledgments { get; } = new ConcurrentQueue<string>();
    public ConcurrentDictionary<string, Dictionary<string, string>> BodyRequests { get; } = new ConcurrentDictionary<string, Dictionary<string, string>>();
    public ConcurrentQueue<ZaCommand> ZaCommands { get; } = new ConcurrentQueue<ZaCommand>();

    internal ConcurrentDictionary<string, Channel<string>> Streams { get; } = new ConcurrentDictionary<string, Channel<string>>();
    internal ConcurrentDictionary<string, string> AcknowledgeIds { get; } = new ConcurrentDictionary<string, string>();
    internal ConcurrentDictionary<string, byte[]> HeldBack { get; } = new ConcurrentDictionary<string, byte[]>();
    internal ConcurrentDictionary<string, TaskCompletionSource<Forwarded>> Pending { get; } = new ConcurrentDictionary<string, TaskCompletionSource<Forwarded>>();

    internal Channel<string> Open(string connectionToken)
    {
      var channel = Channel.CreateUnbounded<string>();
      Streams[connectionToken] = channel;
      _current = channel;
      return channel;
    }

    /// <summary>
    /// Sends a message to the connector that connected last; false when none is connected.
    /// </summary>
    internal bool Send(object message)
    {
      var data = $"{{\"C\":\"{Interlocked.Increment(ref _messageId)}\",\"M\":[{JsonSerializer.Serialize(message)}]}}";
      return _current?.Writer.TryWrite(data) ?? false;
    }

    /// <summary>
    /// Ends the stream of the connector that connected last, as a relay that drops it would.
    /// </summary>
    public void DropConnection()
    {
      _current?.Writer.TryComplete();
    }
  }

  public record ZaCommand(string Path, Dictionary<string, string> Headers, byte[] Body);

  internal record Forwarded(JsonElement Metadata, Stream Body)
  {
    public TaskCompletionSource Done { get; } = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
  }
}

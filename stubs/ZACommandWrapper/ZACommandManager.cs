// Stand-in for the ZA command library's command manager, which can't be had here. It posts each
// command to the relay's "/zacommand" path through the connection and returns the relay's answer.
namespace ZACommandWrapper
{
  using System.Net.Http;
  using System.Threading;
  using System.Threading.Tasks;
  using ZACommandWrapper.Connectivity;

  public class ZACommandManager
  {
    private readonly IZawRelayConnection _connection;
    private string _clientInfo = string.Empty;
    private string _cusid = string.Empty;

    public ZACommandManager(IZawRelayConnection connection)
    {
      _connection = connection;
    }

    public void Init(string cappName, string uuid, string ssn, string cappVer, string cserVer, string osVer, string cln, string dm)
    {
      _clientInfo = string.Join(";", cappName, uuid, ssn, cappVer, cserVer, osVer, cln, dm);
    }

    public void SetCUSID(string cusid)
    {
      _cusid = cusid;
    }

    /// <summary>
    /// The data is the body; the command, the own cusid, the destination and the parameters go as
    /// headers. The relay's status and body become the result.
    /// </summary>
    public async Task<ProtocolResult> SendZACommand(ReqCommand command, string cusid, string destDeviceUuid, byte[] data, string param1, string param2)
    {
      using (var content = new ByteArrayContent(data ?? new byte[0]))
      using (var response = await _connection.PostToRelayZaw("/zacommand", headers =>
      {
        headers.Add("zacmd", ((int)command).ToString());
        headers.Add("zaclient", _clientInfo);
        headers.Add("cusid", _cusid);
        headers.Add("destcusid", cusid ?? string.Empty);
        headers.Add("destuuid", destDeviceUuid ?? string.Empty);
        headers.Add("param1", param1 ?? string.Empty);
        headers.Add("param2", param2 ?? string.Empty);
      }, content, CancellationToken.None).ConfigureAwait(false))
      {
        return new ProtocolResult((int)response.StatusCode, await response.Content.ReadAsStringAsync().ConfigureAwait(false));
      }
    }
  }
}

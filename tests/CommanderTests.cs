/*
 * Calls RelayServerConnectionCommander directly on a connection that is never connected. It checks
 * the error_code returned for known commands, for an unknown command, for unparsable JSON and for
 * JSON that has no "cmd" key.
 */
namespace OnPremiseConnector.Tests
{
  using System;
  using Newtonsoft.Json.Linq;
  using Xunit;

  public class CommanderTests
  {
    [Fact]
    public void Commander_answers_every_command_with_json_and_its_error_code()
    {
      using var connection = Session.NewConnection(new Uri("http://127.0.0.1:9/"));
      // Parses the reply and returns only its error_code, as a string.
      string Code(string json) => (string)JObject.Parse(connection.RelayServerConnectionCommander(json))["error_code"];

      var count = JObject.Parse(connection.RelayServerConnectionCommander("{\"cmd\":\"get_file_task_count\"}"));
      Assert.Equal("0", (string)count["error_code"]);
      Assert.True(int.TryParse((string)count["response_value"], out _));

      Assert.Equal("0", Code("{\"cmd\":\"update_heartbeat_timestamp\"}"));
      Assert.InRange(connection.LastHeartbeat, DateTime.UtcNow.AddSeconds(-5), DateTime.UtcNow);

      // An unknown cmd gives "2". Malformed JSON and a missing cmd key both give "1".
      Assert.Equal("2", Code("{\"cmd\":\"no_such_command\"}"));
      Assert.Equal("1", Code("{not json"));
      Assert.Equal("1", Code("{\"command\":\"get_file_task_count\"}"));
    }
  }
}

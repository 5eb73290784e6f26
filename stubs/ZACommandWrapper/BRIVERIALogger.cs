// Stand-in for the ZA command library's trace logger, which can't be had here: it writes each
// trace line through System.Diagnostics.Trace.
namespace ZACommandWrapper
{
  using System.Diagnostics;

  public class BRIVERIALogger
  {
    public static BRIVERIALogger Instance { get; } = new BRIVERIALogger();

    public void LogTrace(string message)
    {
      Trace.WriteLine(message, "BRIVERIA");
    }
  }
}

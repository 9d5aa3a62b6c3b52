using System.Diagnostics;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dalnetra.Tests;

public class SplashTests {
  // The splash is built beside the tests' own configuration: tests/bin/<configuration>/net10.0.
  private static Process Start(string arguments) {
    string configuration = Path.GetFileName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)));
    string exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../DalnetraSplash/bin", configuration, "net48/DalnetraSplash.exe"));
    return Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { RedirectStandardInput = true })!;
  }

  [Fact]
  public void J14_StaysUpWhileTheGameRunsAndClosesOnceItEnds() {
    using Process game = Process.Start("sleep", "5")!;
    using Process splash = Start(game.Id.ToString());
    splash.StandardInput.WriteLine("Carregando o mundo...");
    Assert.False(splash.WaitForExit(3000));
    Assert.True(splash.WaitForExit(8000));
  }

  [Theory]
  [InlineData("")]
  [InlineData("abc")]
  [InlineData("1 2")]
  public void J14_ExitsAtOnceWithoutExactlyOneIntegerArgument(string arguments) {
    using Process splash = Start(arguments);
    Assert.True(splash.WaitForExit(5000));
  }
}

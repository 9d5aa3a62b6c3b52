using Dalnetra.Example;

namespace Dalnetra.Tests;

/// <summary>The example's own world in a config folder of its own, with everything it prints captured.</summary>
public sealed class World : IDisposable {
  public const string KitKey = "br.dalnetra.rpg.kit.00005EED0000D41E";
  // Screen points of the panel at 1920 x 1080: the cards, the confirm button, the talent nodes and "Investir".
  public const string Guerreiro = "click 409 300", Mago = "click 775 300", Ranger = "click 1141 300", Confirm = "click 1300 780";
  public const string Node0 = "click 602 439", Node1 = "click 816 439", Node4 = "click 493 328", Invest = "click 1445 750";
  private readonly TextWriter console = Console.Out;
  private readonly StringWriter output = new();
  private readonly string[] args;
  public readonly string Config = Path.Combine(Path.GetTempPath(), "dalnetra-" + Guid.NewGuid().ToString("N"));
  public Host Host { get; private set; }
  public string Log { get; private set; }

  public World(params string[] args) {
    this.args = args.Concat(new[] { "--config", Config }).ToArray();
    Console.SetOut(output);
    Start();
  }

  private void Start() {
    Host = new Host(args);
    Log = output.ToString();
  }

  public void Restart() {
    Host.Dispose();
    Start();
  }

  public string Run(params string[] commands) {
    output.GetStringBuilder().Clear();
    foreach (string command in commands) Host.Run(command);
    return output.ToString();
  }

  public string ConfigFile => File.ReadAllText(Path.Combine(Config, "BepInEx", "config", "br.dalnetra.rpg.cfg"));
  public string SheetPath(string account = "local") => CharacterStore.PathFor(Path.Combine(Config, "BepInEx", "config", "ZendeTor", "fichas"), 0x5EED0000D41E, account, 123456789);
  public void WriteSheet(string text) {
    Directory.CreateDirectory(Path.GetDirectoryName(SheetPath()));
    File.WriteAllText(SheetPath(), text);
  }

  public string Sheet(string account = "local") => File.Exists(SheetPath(account)) ? File.ReadAllText(SheetPath(account)) : null;

  public void Dispose() {
    Host.Dispose();
    Console.SetOut(console);
    Directory.Delete(Config, true);
  }
}

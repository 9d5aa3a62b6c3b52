using BepInEx.Bootstrap;
using Xunit;

namespace Dalnetra.Tests;

public class ModTests {
  [Fact]
  public void J11_AContractOfTheKillsBiomeAcceptsAnyCreatureButPlayers() {
    using var world = new World("--mods", "bountyboard");
    Assert.Contains("[Info: ZendeTor] Fauna de Dalnetra integrada aos contratos de bioma do Bounty Board.", world.Log);
    Assert.Contains("Contrato do nível 0: 1 abate(s), último Neck.", world.Run("kill Neck 100 100"));
    string forest = world.Run("kill Neck 2000 0");
    Assert.Contains("Contrato do nível 1: 1 abate(s), último Neck.", forest);
    Assert.DoesNotContain("nível 0", forest);
    string listed = world.Run("kill Wolf 2000 0");
    Assert.Contains("Contrato do nível 1: 2 abate(s), último Wolf.", listed);
    Assert.Contains("Contrato do nível 3: 1 abate(s), último Wolf.", listed);
    Assert.DoesNotContain("Contrato", world.Run("kill Player 100 100"));
    object board = Chainloader.PluginInfos["com.quad.bountyboard"].Instance;
    board.GetType().GetMethod("ServerKill").Invoke(board, new object[] { "Neck|1|1" });
    Assert.DoesNotContain("Contrato", world.Run("wait 0"));
  }

  [Fact]
  public void J10_CrucibleLeavesTheCompactNoticeLabelAloneAndTakesItBackAfter() {
    using var world = new World("--mods", "crucible");
    string native = world.Run("screen", "hud");
    Assert.Contains("text under Crucible notices: position (0, -10) anchors (0.5, 1)-(0.5, 1)", native);
    Assert.Contains("[Info: Crucible UI] Placa do aviso: borda esquerda 744, ícone nenhum.", native);
    string compact = world.Run(HudTests.HudButton, "wait 0.1", "hud");
    Assert.Contains("text under TopLeftMessage: position (-9, -6) anchors (1, 1)-(1, 1) pivot (1, 1) size (252, 100)", compact);
    Assert.Contains("message TopRight Normal", compact);
    Assert.Contains("[Info: Crucible UI] Placa do aviso: borda esquerda 1883.6, ícone icon.", compact);
    string back = world.Run(HudTests.HudButton, "wait 0.1", "hud");
    Assert.Contains("text under Crucible notices: position (0, -10)", back);
    Assert.Contains("Placa do aviso: borda esquerda 744, ícone nenhum.", back);
  }
}

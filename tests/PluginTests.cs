using HarmonyLib;
using Jotunn.Managers;
using Xunit;
using static Dalnetra.Tests.World;

namespace Dalnetra.Tests;

public class PluginTests {
  [Fact]
  public void J1_LoadBindsTheSettingsPatchesAndUnloadUndoesIt() {
    using var world = new World();
    File.WriteAllText(Path.Combine(world.Config, "BepInEx", "config", "br.dalnetra.rpg.cfg"), "[Interface]\nTecla = F8\n");
    world.Restart();
    Assert.Contains("[Info: ZendeTor] ZendeTor 1.3.0 carregado.", world.Log);
    Assert.Contains("[Interface]", world.ConfigFile);
    Assert.Contains("HUDCompacto = false", world.ConfigFile);
    Assert.Contains("Tecla = Home", world.ConfigFile);
    Assert.Contains("br.dalnetra.rpg", Harmony.GetPatchInfo(AccessTools.Method(typeof(SEMan), "ModifyStealth")).Owners);
    world.Run("screen");
    Assert.True(GUIManager.InputBlocked);
    world.Host.Dispose();
    Assert.False(GUIManager.InputBlocked);
    Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains("br.dalnetra.rpg"));
  }

  [Fact]
  public void J2_TrainingStaffIsAClubCloneFoundThroughObjectDB() {
    using var world = new World();
    ItemDrop.ItemData.SharedData staff = ObjectDB.instance.GetItemPrefab("DalnetraTrainingStaff").GetComponent<ItemDrop>().m_itemData.m_shared;
    ItemDrop.ItemData.SharedData club = ObjectDB.instance.GetItemPrefab("Club").GetComponent<ItemDrop>().m_itemData.m_shared;
    Assert.Equal(("Bastão rúnico de treino", Skills.SkillType.ElementalMagic, 4f, 2f, 1), (staff.m_name, staff.m_skillType, staff.m_damages.m_blunt, staff.m_damages.m_fire, staff.m_maxQuality));
    Assert.Equal(("Clava", Skills.SkillType.Clubs, 4), (club.m_name, club.m_skillType, club.m_maxQuality));
  }

  [Fact]
  public void J3_SyncsAtOnceThenEveryTwentySecondsAndTenAfterAFailedRead() {
    using var world = new World("--keys", "defeated_eikthyr,defeated_gdking");
    Assert.Contains("Escolha sua classe", world.Run("screen"));
    Assert.Null(world.Sheet());
    world.Run(Guerreiro, Confirm);
    Assert.StartsWith("1,5,", world.Sheet());
    ZoneSystem.instance.m_globalKeys.Add("defeated_bonemass");
    world.Run("wait 19.5");
    Assert.StartsWith("1,5,", world.Sheet());
    world.Run("wait 1");
    Assert.StartsWith("1,6,", world.Sheet());
    ZoneSystem.instance.m_globalKeys.Clear();
    world.WriteSheet("quebrada");
    Assert.Contains("O servidor não conseguiu acessar sua ficha.", world.Run("wait 20", "screen"));
    world.WriteSheet("1,6,0,0,0,0");
    Assert.Contains("O servidor não conseguiu", world.Run("wait 9", "screen"));
    Assert.Contains("Home abre ou fecha a ficha", world.Run("wait 1.5", "screen"));
    Assert.StartsWith("1,6,", world.Sheet());
  }

  [Fact]
  public void J5_ChoosingAClassStoresItOnceAndDeliversTheKitOnce() {
    using var world = new World();
    string screen = world.Run("screen");
    foreach (string text in new[] { "Escolha sua classe", "Guerreiro", "Mago", "Ranger", "Sombra", "Selecione uma classe" }) Assert.Contains(text, screen);
    Assert.Contains("Confirmar Ranger", world.Run(Ranger, "screen"));
    Assert.Contains("[TopLeft] Kit de Ranger recebido.", world.Run(Confirm));
    Assert.Contains("Classe registrada. Distribua seus pontos abaixo.", world.Run("screen"));
    Assert.Equal("Arco rudimentar x1\nFlecha de madeira x20\n", world.Run("inventory").ReplaceLineEndings("\n"));
    world.Restart();
    Assert.DoesNotContain("Kit de", world.Run("screen", Mago, Confirm, "wait 21"));
    Assert.StartsWith("3,", world.Sheet());
    Assert.Equal(2, world.Host.Player.m_inventory.m_inventory.Count);
  }

  [Fact]
  public void Kit_ResumesFromTheStoredCountWaitsForRoomAndStopsOnABadValue() {
    using (var world = new World()) {
      world.Host.Player.m_customData[KitKey] = "5";
      Assert.Contains("Kit de Ranger recebido.", world.Run("screen", Ranger, Confirm));
      Assert.Equal("Flecha de madeira x16\n", world.Run("inventory").ReplaceLineEndings("\n"));
    }
    using (var world = new World()) {
      Inventory inventory = world.Host.Player.m_inventory;
      for (int i = 0; i < 32; i++) inventory.AddItem("Club", 1, 1, 0, 0L, "", false, false);
      Assert.Contains("Kit inicial pendente. A entrega será tentada novamente quando houver espaço.", world.Run("screen", Mago, Confirm, "screen"));
      inventory.m_inventory.RemoveAt(0);
      Assert.Contains("Kit de Mago recebido.", world.Run("wait 20"));
      Assert.Equal("1", world.Host.Player.m_customData[KitKey]);
    }
    using (var world = new World()) {
      world.Host.Player.m_customData[KitKey] = "x";
      Assert.DoesNotContain("Kit de", world.Run("screen", Guerreiro, Confirm));
      Assert.Empty(world.Host.Player.m_inventory.m_inventory);
    }
  }

  [Fact]
  public void ConfirmDoesNothingWithNoClassPickedOrWhileARequestIsPending() {
    using var world = new World("--server");
    world.Run("screen", Confirm, "wait 1");
    Assert.Null(world.Sheet("1001"));
    world.Host.ServerPeer.m_socket.m_hostName = "0";
    world.Run(Guerreiro, Confirm);
    world.Host.ServerPeer.m_socket.m_hostName = "1001";
    Assert.DoesNotContain("button (1212, 763, 462, 76)", world.Run(Confirm, "screen"));
    Assert.Null(world.Sheet("1001"));
    Assert.Contains("button (1212, 763, 462, 76)", world.Run("wait 3", "screen"));
  }

  [Fact]
  public void ThePanelClosesWhileDeadInAMenuOrTyping() {
    using var world = new World();
    world.Run("screen", "key Home");
    foreach (Action<bool> set in new Action<bool>[] { v => world.Host.Player.m_dead = v, v => Menu.m_visible = v, v => Chat.instance.m_focused = v }) {
      world.Run("key Home");
      Assert.True(GUIManager.InputBlocked);
      set(true);
      Assert.Equal("", world.Run("screen"));
      Assert.False(GUIManager.InputBlocked);
      set(false);
    }
  }

  [Fact]
  public void J6_TalentsBuyOnlyTheNextRankOfAnOpenNodeWithAFreePoint() {
    using var world = new World();
    world.Run("screen", Guerreiro, Confirm, "key Home");
    Assert.False(GUIManager.InputBlocked);
    Assert.Contains("3 pontos livres", world.Run("key Home", "screen"));
    string locked = world.Run(Node4, Invest, "screen");
    Assert.Contains("Caminho bloqueado", locked);
    Assert.Contains("Requer Raiz vital.", locked);
    Assert.Contains("Investir 1 ponto", world.Run(Node0, "screen"));
    string full = world.Run(Invest, "wait 0.2", Invest, "wait 0.2", Invest, "wait 0.2", Invest, "screen");
    Assert.Contains("Talento completo", full);
    Assert.Contains("0 pontos livres", full);
    Assert.StartsWith("1,3,3,0,0,0,", world.Sheet());
    Assert.Contains("Sem pontos livres", world.Run(Node1, Invest, "screen"));
    Assert.StartsWith("1,3,3,0,0,0,", world.Sheet());
  }
}

// Stand-in for the game's characters, items, skills and status effects: plain data, and the
// methods the mod patches with the bodies the game would give them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour {
  public readonly SEMan m_seman;
  public Character() { m_seman = new SEMan(this); }
}

public sealed class Player : Character {
  public static Player m_localPlayer;
  public long m_playerID;
  public bool m_dead;
  public readonly Dictionary<string, string> m_customData = new();
  public readonly Inventory m_inventory = new(8, 4);
  public readonly List<ItemDrop.ItemData> m_foods = new();
  public readonly Skills m_skills;

  public Player() { m_skills = new Skills(this); }
  public long GetPlayerID() => m_playerID;
  public bool IsDead() => m_dead;
  public bool InIntro() => false;
  public Inventory GetInventory() => m_inventory;
  public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine("[" + type + "] " + msg);

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void GetTotalFoodValue(out float hp, out float stamina, out float eitr) {
    hp = m_foods.Sum(f => f.m_shared.m_food);
    stamina = m_foods.Sum(f => f.m_shared.m_foodStamina);
    eitr = m_foods.Sum(f => f.m_shared.m_foodEitr);
  }
}

public struct DamageTypes {
  public float m_blunt, m_fire;
}

public sealed class ItemDrop : MonoBehaviour {
  public ItemData m_itemData = new();

  public sealed class ItemData {
    public SharedData m_shared = new();
    public GameObject m_dropPrefab;
    public int m_stack = 1, m_quality = 1;

    public sealed class SharedData {
      public string m_name = "", m_description = "";
      public Skills.SkillType m_skillType;
      public DamageTypes m_damages;
      public int m_maxQuality = 1, m_maxStackSize = 1;
      public float m_food, m_foodStamina, m_foodEitr;
      public SharedData Clone() => (SharedData)MemberwiseClone();
    }
  }
}

/// <summary>A fixed grid of slots; items stack up to their stack size.</summary>
public sealed class Inventory {
  private readonly int slots;
  public readonly List<ItemDrop.ItemData> m_inventory = new();

  public Inventory(int width, int height) { slots = width * height; }

  private int Room(ItemDrop.ItemData.SharedData shared) =>
      (slots - m_inventory.Count) * shared.m_maxStackSize + m_inventory.Where(i => i.m_shared == shared).Sum(i => shared.m_maxStackSize - i.m_stack);

  public bool CanAddItem(GameObject prefab, int stack) => Room(prefab.GetComponent<ItemDrop>().m_itemData.m_shared) >= stack;

  /// <summary>Returns null when the item is unknown or there is no room. A new kind of item raises an unlock message.</summary>
  public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp, bool fromWorld) {
    GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
    if (!prefab) return null;
    ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
    if (Room(shared) < stack) return null;
    if (!m_inventory.Exists(i => i.m_shared == shared) && MessageHud.instance) MessageHud.instance.QueueUnlockMsg(shared.m_name);
    ItemDrop.ItemData last = null;
    while (stack > 0) {
      last = m_inventory.Find(i => i.m_shared == shared && i.m_stack < shared.m_maxStackSize);
      if (last == null) m_inventory.Add(last = new ItemDrop.ItemData { m_shared = shared, m_dropPrefab = prefab, m_stack = 0, m_quality = quality });
      int moved = Math.Min(stack, shared.m_maxStackSize - last.m_stack);
      last.m_stack += moved;
      stack -= moved;
    }
    return last;
  }
}

public sealed class Skills {
  public enum SkillType { None, Swords, Knives, Clubs, Polearms, Blocking, Bows, Crossbows, ElementalMagic, BloodMagic, Sneak, Run }

  private readonly Player m_player;
  public Skills(Player player) { m_player = player; }

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void RaiseSkill(SkillType skillType, float factor = 1f) { }
}

/// <summary>The status effects on a character; each Modify method is where they change a value.</summary>
public sealed class SEMan {
  private readonly Character m_character;
  public readonly List<string> m_statusEffects = new();

  public SEMan(Character character) { m_character = character; }

  [MethodImpl(MethodImplOptions.NoInlining)] public void ModifyStealth(float baseStealth, ref float stealth) { }
  [MethodImpl(MethodImplOptions.NoInlining)] public void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
  [MethodImpl(MethodImplOptions.NoInlining)] public void ModifySneakStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
  [MethodImpl(MethodImplOptions.NoInlining)] public void ModifyDodgeStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
  [MethodImpl(MethodImplOptions.NoInlining)] public void ModifyRunStaminaDrain(float baseDrain, ref float drain) { }
  [MethodImpl(MethodImplOptions.NoInlining)] public void ModifyStaminaRegen(ref float staminaMultiplier) { }
  [MethodImpl(MethodImplOptions.NoInlining)] public void ModifyEitrRegen(ref float eitrMultiplier) { }
  [MethodImpl(MethodImplOptions.NoInlining)] public void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }
  [MethodImpl(MethodImplOptions.NoInlining)] public void ModifySkillLevel(Skills.SkillType skill, ref float level) { }
}

public static class Heightmap {
  [Flags]
  public enum Biome { None = 0, Meadows = 1, BlackForest = 2, Swamp = 4, Mountain = 8, Plains = 16, Mistlands = 32, AshLands = 64 }

  /// <summary>Rings of 1500 units around the world centre, the last one running on to the edge.</summary>
  public static Biome FindBiome(Vector3 point) => (Biome)(1 << Math.Min(6, (int)(new Vector2(point.x, point.z).magnitude / 1500f)));
}

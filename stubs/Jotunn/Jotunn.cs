// Stand-in for the Jotunn modding library: items cloned from a vanilla prefab and added to the
// ObjectDB, the event raised once the vanilla prefabs exist, the input block and the
// compatibility attribute.
using System;
using UnityEngine;

namespace Jotunn.Entities {
  public class CustomItem {
    public GameObject ItemPrefab { get; }

    /// <summary>A new prefab with its own copy of the base item's data.</summary>
    public CustomItem(string name, string basePrefabName) {
      ItemDrop source = ObjectDB.instance.GetItemPrefab(basePrefabName).GetComponent<ItemDrop>();
      ItemPrefab = new GameObject(name);
      ItemPrefab.AddComponent<ItemDrop>().m_itemData.m_shared = source.m_itemData.m_shared.Clone();
    }
  }
}

namespace Jotunn.Managers {
  public sealed class ItemManager {
    public static ItemManager Instance { get; } = new();

    /// <summary>False when no ObjectDB exists or an item of that name is already there.</summary>
    public bool AddItem(Entities.CustomItem item) {
      if (!ObjectDB.instance || ObjectDB.instance.GetItemPrefab(item.ItemPrefab.name)) return false;
      ObjectDB.instance.m_items.Add(item.ItemPrefab);
      return true;
    }
  }

  public static class PrefabManager {
    public static event Action OnVanillaPrefabsAvailable;
    public static void InvokeOnVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
  }

  public static class GUIManager {
    public static bool InputBlocked { get; private set; }
    public static void BlockInput(bool state) => InputBlocked = state;
  }
}

namespace Jotunn.Utils {
  public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }
  public enum VersionStrictness { None, Major, Minor, Patch }

  [AttributeUsage(AttributeTargets.Class)]
  public sealed class NetworkCompatibilityAttribute : Attribute {
    public NetworkCompatibilityAttribute(CompatibilityLevel enforce, VersionStrictness strictness) { }
  }
}

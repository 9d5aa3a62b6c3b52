// Stand-in for the game's world, network and HUD classes: each keeps what the mod reads, and a
// loopback ZRpc delivers a call to the handler of that name on the other end of the connection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class ZNet : MonoBehaviour {
  public static ZNet instance;
  public bool m_isServer;
  public long m_worldUID;
  public readonly List<ZNetPeer> m_peers = new();

  private void Awake() => instance = this;
  public bool IsServer() => m_isServer;
  public long GetWorldUID() => m_worldUID;
  public ZRpc GetServerRPC() => m_isServer ? null : m_peers.FirstOrDefault()?.m_rpc;

  [MethodImpl(MethodImplOptions.NoInlining)]
  public void OnNewConnection(ZNetPeer peer) => m_peers.Add(peer);
}

public sealed class ZSocket {
  public string m_hostName;
  public string GetHostName() => m_hostName;
}

public sealed class ZNetPeer {
  public ZRpc m_rpc;
  public ZSocket m_socket;
  public long m_uid, m_playerID;
  public ZDOID m_characterID;
  public bool IsReady() => m_rpc.m_remote != null;
}

public sealed class ZRpc {
  private readonly Dictionary<string, Delegate> handlers = new();
  public ZRpc m_remote;

  public static void Connect(ZRpc a, ZRpc b) { a.m_remote = b; b.m_remote = a; }
  public void Register<T1, T2>(string method, Action<ZRpc, T1, T2> f) => handlers[method] = f;

  public void Invoke(string method, params object[] parameters) {
    // The handler runs at once inside this call, with the receiving ZRpc added as its first
    // argument, whereas the game's ZRpc serializes the call into a package sent over the
    // connection; a name that was never registered, or a ZRpc with no remote, drops the call
    // silently.
    if (m_remote != null && m_remote.handlers.TryGetValue(method, out Delegate f)) f.DynamicInvoke(parameters.Prepend(m_remote).ToArray());
  }
}

public readonly struct ZDOID {
  public readonly long m_userID;
  public readonly uint m_id;
  public ZDOID(long userID, uint id) { m_userID = userID; m_id = id; }
}

public static class ZDOVars {
  /// <summary>
  /// .NET randomizes string.GetHashCode per process, so this key only matches within one run,
  /// unlike the game's stable hash of the same name.
  /// </summary>
  public static readonly int s_playerID = "playerID".GetHashCode();
}

public sealed class ZDO {
  public long m_owner;
  public readonly Dictionary<int, long> m_longs = new();
  public long GetOwner() => m_owner;
  public long GetLong(int hash) => m_longs.TryGetValue(hash, out long v) ? v : 0L;
}

public sealed class ZDOMan {
  public static ZDOMan instance;
  public readonly Dictionary<ZDOID, ZDO> m_objects = new();
  public ZDOMan() { instance = this; }
  public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out ZDO zdo) ? zdo : null;
}

public sealed class ZoneSystem : MonoBehaviour {
  public static ZoneSystem instance;
  public readonly HashSet<string> m_globalKeys = new();
  private void Awake() => instance = this;
  public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
}

public sealed class ObjectDB : MonoBehaviour {
  public static ObjectDB instance;
  public readonly List<GameObject> m_items = new();
  private void Awake() => instance = this;
  public GameObject GetItemPrefab(string name) => m_items.Find(i => i && i.name == name);
}

public sealed class ZNetScene : MonoBehaviour {
  public static ZNetScene instance;
  public readonly List<GameObject> m_prefabs = new();
  private void Awake() => instance = this;
  public GameObject GetPrefab(string name) => m_prefabs.Find(p => p && p.name == name);
}

public sealed class Game : MonoBehaviour {
  public static Game instance;
  private void Awake() => instance = this;
  public bool InIntro(bool checkPlayer) => false;
}

public sealed class Chat : MonoBehaviour {
  public static Chat instance;
  public bool m_focused;
  private void Awake() => instance = this;
  public bool HasFocus() => m_focused;
}

public static class Menu {
  public static bool m_visible;
  public static bool IsVisible() => m_visible;
}

public static class InventoryGui {
  public static bool m_visible;
  public static bool IsVisible() => m_visible;
}

public sealed class FejdStartup : MonoBehaviour {
  [MethodImpl(MethodImplOptions.NoInlining)]
  private void Update() { }
}

public sealed class HotkeyBar : MonoBehaviour { }

public sealed class Hud : MonoBehaviour {
  public static Hud instance;
  public GameObject m_rootObject;
  public RectTransform m_healthPanel, m_gpRoot, m_statusEffectListRoot, m_statusEffectTemplate;
  private readonly List<RectTransform> m_statusEffects = new();

  private void Awake() => instance = this;
  public bool IsVisible() => m_rootObject.activeInHierarchy;
  private void Update() { if (Player.m_localPlayer) UpdateStatusEffects(Player.m_localPlayer.m_seman.m_statusEffects); }

  /// <summary>One icon per status effect, each 46 units left of the one before.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  private void UpdateStatusEffects(List<string> statusEffects) {
    while (m_statusEffects.Count < statusEffects.Count) {
      var icon = new GameObject(statusEffects[m_statusEffects.Count], typeof(RectTransform));
      icon.transform.SetParent(m_statusEffectListRoot, false);
      m_statusEffects.Add((RectTransform)icon.transform);
    }
    for (int i = 0; i < m_statusEffects.Count; i++) m_statusEffects[i].anchoredPosition = new Vector2(0f - 46f * i, 0f);
  }
}

public sealed class Minimap : MonoBehaviour {
  public static Minimap instance;
  public GameObject m_smallRoot;
  public RawImage m_mapImageSmall;
  public TMP_Text m_biomeNameSmall;
  public RectTransform m_pinNameRootSmall;
  private void Awake() => instance = this;
}

public sealed class MessageHud : MonoBehaviour {
  public enum MessageType { TopLeft = 1, Center = 2 }

  public static MessageHud instance;
  public TMP_Text m_messageText;
  public Image m_messageIcon;
  private readonly Queue<string> m_unlockQueue = new();
  private readonly List<GameObject> m_unlockMessages = new();

  private void Awake() => instance = this;
  private void Update() => UpdateUnlockMsg(Time.deltaTime);
  public void QueueUnlockMsg(string topic) => m_unlockQueue.Enqueue(topic);

  /// <summary>Shows the next queued message under the HUD's top-right corner, each 60 units below the last.</summary>
  [MethodImpl(MethodImplOptions.NoInlining)]
  private void UpdateUnlockMsg(float dt) {
    if (m_unlockQueue.Count == 0) return;
    var message = new GameObject(m_unlockQueue.Dequeue(), typeof(RectTransform));
    var r = (RectTransform)message.transform;
    r.SetParent(transform, false);
    r.anchorMin = r.anchorMax = r.pivot = Vector2.one;
    r.sizeDelta = new Vector2(300f, 50f);
    r.anchoredPosition = new Vector2(-20f, -200f - 60f * m_unlockMessages.Count);
    m_unlockMessages.Add(message);
  }
}

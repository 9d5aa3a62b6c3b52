// Stand-in for the Unity engine's objects, components and transforms: nothing is drawn or simulated,
// the hierarchy and its positions are kept as the mod reads and writes them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
  public class Object {
    private static readonly List<MonoBehaviour> behaviours = new();
    private bool destroyed;
    public string name;

    public static implicit operator bool(Object o) => o is not null && !o.destroyed;

    internal static void Track(MonoBehaviour b) => behaviours.Add(b);

    /// <summary>Marks the object destroyed: a GameObject with its components and children; a MonoBehaviour gets OnDestroy.</summary>
    public static void Destroy(Object o) {
      if (!o) return;
      // Takes effect at once, whereas Unity defers destruction to the end of the frame.
      o.destroyed = true;
      if (o is GameObject go) {
        foreach (Component c in go.components.ToArray()) Destroy(c);
        foreach (Transform child in go.transform) Destroy(child.gameObject);
        go.transform.SetParent(null);
      } else if (o is MonoBehaviour b) {
        behaviours.Remove(b);
        b.SendMessage("OnDestroy");
      }
    }

    /// <summary>
    /// Also returns behaviours that are disabled or on inactive objects, which Unity's
    /// FindObjectsOfType leaves out by default.
    /// </summary>
    public static T[] FindObjectsOfType<T>() where T : Object => behaviours.OfType<T>().ToArray();
  }

  public class Component : Object {
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() => gameObject.GetComponent<T>();
  }

  public class Behaviour : Component {
    public bool enabled = true;
    public bool isActiveAndEnabled => this && enabled && gameObject.activeInHierarchy;
  }

  public class MonoBehaviour : Behaviour {
    /// <summary>Calls this behaviour's method of that name, as the engine's player loop does.</summary>
    public void SendMessage(string methodName) {
      // Reaches only this behaviour and ignores a missing method, whereas Unity's SendMessage
      // calls every MonoBehaviour on the GameObject and reports an error when none has the method.
      GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
    }
  }

  public sealed class GameObject : Object {
    internal readonly List<Component> components = new();
    private bool active = true;
    public Transform transform { get; }

    public GameObject(string name, params Type[] components) {
      this.name = name;
      transform = (Transform)Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
      foreach (Type type in components) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
    }

    private Component Attach(Component c) {
      c.gameObject = this;
      c.name = name;
      components.Add(c);
      return c;
    }

    public Component AddComponent(Type type) {
      Component c = Attach((Component)Activator.CreateInstance(type));
      // Only Awake is called, even on an inactive GameObject; Unity also calls OnEnable and later
      // Start, and does not call Awake while the object is inactive.
      if (c is MonoBehaviour b) { Track(b); b.SendMessage("Awake"); }
      return c;
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();
    public T[] GetComponents<T>() => components.Where(c => c).OfType<T>().ToArray();

    public T GetComponentInChildren<T>(bool includeInactive) {
      if (!includeInactive && !activeInHierarchy) return default;
      T own = GetComponent<T>();
      if (own != null) return own;
      foreach (Transform child in transform) {
        T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
        if (found != null) return found;
      }
      return default;
    }

    public void SetActive(bool value) => active = value;
    public bool activeSelf => active;
    public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
  }

  public class Transform : Component, IEnumerable {
    private readonly List<Transform> children = new();
    private Vector3 local;
    public Vector3 localScale = Vector3.one;
    public Transform parent { get; private set; }
    public virtual Vector3 localPosition { get => local; set => local = value; }
    public int childCount => children.Count;
    public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
    public Vector3 position => parent == null ? localPosition : parent.TransformPoint(localPosition);

    /// <summary>
    /// worldPositionStays is ignored, so the local position is always kept, as Unity does only for
    /// false.
    /// </summary>
    public void SetParent(Transform p, bool worldPositionStays = true) {
      parent?.children.Remove(this);
      parent = p;
      p?.children.Add(this);
    }

    public Transform GetChild(int index) => children[index];
    public int GetSiblingIndex() => parent == null ? 0 : parent.children.IndexOf(this);

    public void SetSiblingIndex(int index) {
      List<Transform> siblings = parent.children;
      siblings.Remove(this);
      siblings.Insert(Math.Min(index, siblings.Count), this);
    }

    public void SetAsLastSibling() => SetSiblingIndex(parent.childCount - 1);
    public Transform Find(string n) => children.FirstOrDefault(c => c.gameObject.name == n);
    public Vector3 TransformPoint(Vector3 p) => position + Vector3.Scale(lossyScale, p);

    public Vector3 InverseTransformPoint(Vector3 p) {
      Vector3 s = lossyScale, d = p - position;
      return new Vector3(d.x / s.x, d.y / s.y, d.z / s.z);
    }

    public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
  }

  public sealed class RectTransform : Transform {
    public Vector2 anchorMin = new(.5f, .5f), anchorMax = new(.5f, .5f), pivot = new(.5f, .5f), sizeDelta = new(100f, 100f), anchoredPosition;

    private Rect ParentRect => parent is RectTransform p ? p.rect : default;

    public Rect rect {
      get {
        Vector2 size = Vector2.Scale(ParentRect.size, anchorMax - anchorMin) + sizeDelta;
        return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
      }
    }

    /// <summary>The pivot's place in the parent: the anchor point between the anchors plus anchoredPosition.</summary>
    public override Vector3 localPosition {
      // Only the getter is overridden, so setting localPosition on a RectTransform writes a value
      // that this getter never reads, whereas Unity moves the rect.
      get { Rect p = ParentRect; return p.min + Vector2.Scale(p.size, anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot)) + anchoredPosition; }
    }

    public Vector2 offsetMin {
      get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
      set { Vector2 max = offsetMax; sizeDelta = max - value; anchoredPosition = value + Vector2.Scale(sizeDelta, pivot); }
    }

    public Vector2 offsetMax {
      get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
      set { Vector2 min = offsetMin; sizeDelta = value - min; anchoredPosition = min + Vector2.Scale(sizeDelta, pivot); }
    }

    /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
    public void GetWorldCorners(Vector3[] corners) {
      Rect r = rect;
      corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
      corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
      corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
      corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
    }
  }

  public static class Time {
    public static float unscaledTime, realtimeSinceStartup, deltaTime;
    public static int frameCount;
  }

  public static class Application {
    public static bool isBatchMode => false;
  }

  public static class Screen {
    public static int width => 1920;
    public static int height => 1080;
  }
}

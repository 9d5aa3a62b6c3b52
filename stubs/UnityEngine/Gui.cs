// Stand-in for Unity's immediate-mode GUI, the Input System's keyboard, Unity UI and TextMeshPro.
// Nothing is drawn: during a Repaint event labels and buttons print their screen rect, a click
// event reaches the button under it, and the UI components keep what is set on them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UnityEngine {
  public enum EventType { MouseDown, Repaint, Used }
  public enum TextAnchor { UpperCenter, MiddleLeft, MiddleCenter, MiddleRight }
  public enum FontStyle { Normal, Bold }

  public sealed class Event {
    public static Event current;
    public EventType type;
    /// <summary>The point on the screen, origin top-left.</summary>
    public Vector2 screenPoint;
    public Vector2 mousePosition => GUI.matrix.inverse.MultiplyPoint(screenPoint);
    public void Use() => type = EventType.Used;
  }

  public sealed class GUIContent {
    public static GUIContent none { get; } = new();
  }

  public sealed class GUIStyleState {
    public Color textColor;
  }

  public sealed class GUIStyle {
    public static GUIStyle none { get; } = new();
    public int fontSize;
    public TextAnchor alignment;
    public GUIStyleState normal = new();
    public FontStyle fontStyle;
    public bool wordWrap;
    public RectOffset padding;
    public GUIStyle() { }
    /// <summary>
    /// Copies only these four fields: normal gets a fresh state with the default textColor and
    /// padding stays null, whereas Unity's copy constructor copies every setting of the other
    /// style.
    /// </summary>
    public GUIStyle(GUIStyle other) { fontSize = other.fontSize; alignment = other.alignment; fontStyle = other.fontStyle; wordWrap = other.wordWrap; }
  }

  public sealed class GUISkin {
    public GUIStyle label = new();
  }

  public static class GUI {
    public static Color color = Color.white;
    public static Matrix4x4 matrix = Matrix4x4.identity;
    public static GUISkin skin { get; } = new();

    /// <summary>
    /// Draws nothing, where Unity draws the texture during Repaint.
    /// </summary>
    public static void DrawTexture(Rect position, Texture image) { }
    public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }

    public static void Label(Rect position, string text, GUIStyle style) {
      if (Event.current.type == EventType.Repaint) Console.WriteLine("label " + OnScreen(position) + " " + text.Replace("\n", " / "));
    }

    public static bool Button(Rect position, GUIContent content, GUIStyle style) {
      if (Event.current.type == EventType.Repaint) Console.WriteLine("button " + OnScreen(position));
      // Reports the click on MouseDown itself, whereas Unity's GUI.Button returns true only when
      // the mouse is released over the button it was pressed on.
      if (Event.current.type != EventType.MouseDown || !position.Contains(Event.current.mousePosition)) return false;
      Event.current.Use();
      return true;
    }

    private static string OnScreen(Rect r) {
      Vector3 a = matrix.MultiplyPoint(new Vector3(r.xMin, r.yMin)), b = matrix.MultiplyPoint(new Vector3(r.xMax, r.yMax));
      return FormattableString.Invariant($"({a.x:0}, {a.y:0}, {b.x - a.x:0}, {b.y - a.y:0})");
    }
  }

  public sealed class CanvasRenderer {
    /// <summary>
    /// Always 1, whereas Unity returns the alpha last set with SetAlpha or a cross-fade.
    /// </summary>
    public float GetAlpha() => 1f;
  }
}

namespace UnityEngine.InputSystem {
  public enum Key { None, Escape, Home, End, F8 }

  public sealed class KeyControl {
    internal int pressedFrame = -1;
    public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
  }

  public sealed class Keyboard {
    private readonly Dictionary<Key, KeyControl> keys = new();
    public static Keyboard current { get; } = new();
    public KeyControl this[Key key] => keys.TryGetValue(key, out KeyControl k) ? k : keys[key] = new KeyControl();
    /// <summary>The key counts as pressed in the next frame.</summary>
    public void Press(Key key) => this[key].pressedFrame = Time.frameCount + 1;
  }
}

namespace UnityEngine.UI {
  public class Graphic : MonoBehaviour {
    public Color color = Color.white;
    public bool raycastTarget = true;
    public RectTransform rectTransform => (RectTransform)transform;
    public CanvasRenderer canvasRenderer { get; } = new();
    public void SetMaterialDirty() { }
  }

  public class MaskableGraphic : Graphic {
    public bool maskable = true;
  }

  public sealed class Image : MaskableGraphic {
    public enum Type { Simple, Sliced }
    public Sprite sprite, overrideSprite;
    public Type type;
  }

  public sealed class RawImage : MaskableGraphic { }

  public sealed class Mask : MonoBehaviour {
    public bool showMaskGraphic = true;
  }

  public struct UIVertex {
    public Vector3 position;
    public Vector4 uv0;
  }

  public sealed class VertexHelper {
    private readonly List<UIVertex> vertices = new();
    private readonly List<int> indices = new();
    public int currentVertCount => vertices.Count;
    public int currentIndexCount => indices.Count;
    public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = vertices[i];
    public void AddVert(UIVertex v) => vertices.Add(v);
    public void AddTriangle(int a, int b, int c) => indices.AddRange(new[] { a, b, c });
    public void Clear() { vertices.Clear(); indices.Clear(); }
  }

  /// <summary>The canvas passes each graphic's mesh through the active effects on it.</summary>
  public abstract class BaseMeshEffect : MonoBehaviour {
    public bool IsActive() => isActiveAndEnabled;
    public abstract void ModifyMesh(VertexHelper vh);
  }
}

namespace TMPro {
  public enum TextAlignmentOptions { TopLeft, TopRight, Left, Center, Right }
  public enum TextWrappingModes { NoWrap, Normal }

  public class TMP_Text : UnityEngine.UI.MaskableGraphic {
    public string text = "";
    public float fontSize = 20f;
    public TextAlignmentOptions alignment;
    public TextWrappingModes textWrappingMode;

    /// <summary>One line per newline and per width-full of characters, each 1.25 times the font size.</summary>
    public float preferredHeight => Lines().Sum(l => Math.Max(1, (int)Math.Ceiling(l.Length * fontSize * .5f / Width))) * fontSize * 1.25f;

    /// <summary>The text's box in the label's own space, set to its right edge when aligned right.</summary>
    public Bounds textBounds {
      get {
        Rect r = rectTransform.rect;
        float width = Math.Min(Lines().Max(l => l.Length) * fontSize * .5f, Width), height = preferredHeight;
        float left = alignment == TextAlignmentOptions.TopRight || alignment == TextAlignmentOptions.Right ? r.xMax - width : r.xMin;
        return new Bounds(new Vector3(left + width / 2, r.yMax - height / 2), new Vector3(width, height));
      }
    }

    private float Width => textWrappingMode == TextWrappingModes.Normal ? Math.Max(1f, rectTransform.rect.width) : float.MaxValue;
    private string[] Lines() => text.Split('\n');
  }
}

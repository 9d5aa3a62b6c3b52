// Stand-in for the Unity engine's value types, textures and sprites: plain data holders.
using System;
using System.Linq;
using N = System.Numerics;

namespace UnityEngine {
  public struct Vector2 {
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 zero => default;
    public static Vector2 one => new(1f, 1f);
    public float magnitude => MathF.Sqrt(x * x + y * y);
    public static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
    public static Vector2 operator *(Vector2 a, float f) => new(a.x * f, a.y * f);
    /// <summary>
    /// Compares exactly, whereas Unity's Vector2 == treats vectors less than about 1e-5 apart as
    /// equal.
    /// </summary>
    public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
    public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0f);
    public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
    public override string ToString() => FormattableString.Invariant($"({x:0.##}, {y:0.##})");
  }

  public struct Vector3 {
    public float x, y, z;
    public Vector3(float x, float y, float z = 0f) { this.x = x; this.y = y; this.z = z; }
    public static Vector3 one => new(1f, 1f, 1f);
    public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float f) => new(a.x * f, a.y * f, a.z * f);
    public override string ToString() => FormattableString.Invariant($"({x:0.##}, {y:0.##}, {z:0.##})");
  }

  public struct Vector4 {
    public float x, y, z, w;
    public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
  }

  public struct Quaternion {
    public float x, y, z, w;
    public static Quaternion identity => new() { w = 1f };

    public static Quaternion Euler(float x, float y, float z) {
      N.Quaternion q = N.Quaternion.CreateFromYawPitchRoll(y * Mathf.Deg2Rad, x * Mathf.Deg2Rad, z * Mathf.Deg2Rad);
      return new Quaternion { x = q.X, y = q.Y, z = q.Z, w = q.W };
    }
  }

  /// <summary>Kept as System.Numerics' row-vector matrix, so a product is taken in the reverse order.</summary>
  public struct Matrix4x4 {
    private N.Matrix4x4 m;
    public static Matrix4x4 identity => new() { m = N.Matrix4x4.Identity };

    public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new() {
      m = N.Matrix4x4.CreateScale(s.x, s.y, s.z) * N.Matrix4x4.CreateFromQuaternion(new N.Quaternion(q.x, q.y, q.z, q.w)) * N.Matrix4x4.CreateTranslation(pos.x, pos.y, pos.z)
    };

    public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new() { m = b.m * a.m };

    public Matrix4x4 inverse {
      get { N.Matrix4x4.Invert(m, out N.Matrix4x4 i); return new Matrix4x4 { m = i }; }
    }

    public Vector3 MultiplyPoint(Vector3 v) {
      N.Vector3 r = N.Vector3.Transform(new N.Vector3(v.x, v.y, v.z), m);
      return new Vector3(r.X, r.Y, r.Z);
    }
  }

  public struct Color {
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color white => new(1f, 1f, 1f);
    /// <summary>
    /// Truncates and does not clamp, whereas Unity clamps each channel to 0..1 and rounds.
    /// </summary>
    public static implicit operator Color32(Color c) => new((byte)(c.r * 255), (byte)(c.g * 255), (byte)(c.b * 255), (byte)(c.a * 255));
  }

  public struct Color32 {
    public byte r, g, b, a;
    public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
  }

  public struct Rect {
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    public float xMin => x;
    public float yMin => y;
    public float xMax => x + width;
    public float yMax => y + height;
    public Vector2 min => new(x, y);
    public Vector2 max => new(xMax, yMax);
    public Vector2 size => new(width, height);
    public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
  }

  public sealed class RectOffset {
    public int left, right, top, bottom;
    public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
  }

  public struct Bounds {
    public Vector3 center, size;
    public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    public Vector3 min => center - size * .5f;
  }

  public static class Mathf {
    public const float PI = MathF.PI, Deg2Rad = PI / 180f, Rad2Deg = 180f / PI;
    public static float Min(float a, float b) => MathF.Min(a, b);
    /// <summary>
    /// Throws on an empty array, whereas Unity's Mathf.Min returns 0 for it.
    /// </summary>
    public static float Min(params float[] values) => values.Min();
    public static float Max(float a, float b) => MathF.Max(a, b);
    public static float Abs(float f) => MathF.Abs(f);
    public static float Clamp(float f, float min, float max) => Math.Clamp(f, min, max);
    public static float Clamp01(float f) => Math.Clamp(f, 0f, 1f);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float Sin(float f) => MathF.Sin(f);
    public static float Cos(float f) => MathF.Cos(f);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
  }

  public enum TextureFormat { RGBA32 }
  public enum TextureWrapMode { Repeat, Clamp }
  public enum SpriteMeshType { FullRect, Tight }

  public class Texture : Object {
    public int width, height;
    public TextureWrapMode wrapMode;
  }

  public sealed class Texture2D : Texture {
    private Color32[] pixels;
    public static Texture2D whiteTexture { get; } = new(4, 4);
    public Texture2D(int width, int height) { this.width = width; this.height = height; }
    public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
    /// <summary>
    /// Decodes nothing: any non-empty data counts as loaded and the size stays as constructed,
    /// whereas Unity decodes PNG or JPG data and resizes the texture to the image.
    /// </summary>
    public bool LoadImage(byte[] data, bool markNonReadable = false) => data != null && data.Length > 0;
    public void SetPixels32(Color32[] colors) => pixels = colors;
    public void Apply() { }
  }

  public sealed class Sprite : Object {
    public Texture2D texture { get; private set; }
    /// <summary>
    /// Keeps only the texture and ignores rect, pivot and the other arguments, unlike Unity's
    /// Sprite.Create.
    /// </summary>
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => new() { texture = texture };
  }
}

// Plain stand-in for Unity's math types (UnityEngine.Vector2, Vector3, Quaternion, Color, Rect, Mathf, Random): not the real engine.
using System;

namespace UnityEngine
{
    /// <summary>A 2D vector.</summary>
    public struct Vector2 : IEquatable<Vector2>
    {
        public float x;
        public float y;

        // Creates a vector from its components.
        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
        public static Vector2 up => new Vector2(0, 1);
        public static Vector2 down => new Vector2(0, -1);
        public static Vector2 left => new Vector2(-1, 0);
        public static Vector2 right => new Vector2(1, 0);

        // The vector's length.
        public float magnitude => MathF.Sqrt(x * x + y * y);

        // The vector scaled to length 1, or zero when it is too short.
        public Vector2 normalized { get { float m = magnitude; return m > 1e-5f ? new Vector2(x / m, y / m) : zero; } }

        // The distance between two points.
        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;

        // The dot product of two vectors.
        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;

        // Interpolates between two vectors, t clamped to [0, 1].
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator *(float d, Vector2 a) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public static bool operator ==(Vector2 a, Vector2 b) => (a - b).magnitude < 1e-5f;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);

        // Value equality.
        public bool Equals(Vector2 other) => x == other.x && y == other.y;
        // Value equality.
        public override bool Equals(object obj) => obj is Vector2 v && Equals(v);
        // Hash of the components.
        public override int GetHashCode() => HashCode.Combine(x, y);
        // "(x, y)".
        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    /// <summary>A 3D vector.</summary>
    public struct Vector3 : IEquatable<Vector3>
    {
        public float x;
        public float y;
        public float z;

        // Creates a vector from its components.
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        // Creates a vector with z 0.
        public Vector3(float x, float y) { this.x = x; this.y = y; z = 0; }

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 left => new Vector3(-1, 0, 0);
        public static Vector3 right => new Vector3(1, 0, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 back => new Vector3(0, 0, -1);

        // The vector's length.
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);

        // The vector scaled to length 1, or zero when it is too short.
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? new Vector3(x / m, y / m, z / m) : zero; } }

        // Sets the components of this copy.
        public void Set(float newX, float newY, float newZ) { x = newX; y = newY; z = newZ; }

        // The cross product of two vectors.
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).magnitude < 1e-5f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        // Value equality.
        public bool Equals(Vector3 other) => x == other.x && y == other.y && z == other.z;
        // Value equality.
        public override bool Equals(object obj) => obj is Vector3 v && Equals(v);
        // Hash of the components.
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        // "(x, y, z)".
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    /// <summary>A rotation.</summary>
    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        // Creates a rotation from its components.
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        // The rotation that looks along forward with the given up direction.
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 f = forward.normalized;
            Vector3 r = Vector3.Cross(upwards, f).normalized;
            Vector3 u = Vector3.Cross(f, r);
            float trace = r.x + u.y + f.z;
            if (trace > 0)
            {
                float s = MathF.Sqrt(trace + 1) * 2;
                return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s);
            }
            if (r.x > u.y && r.x > f.z)
            {
                float s = MathF.Sqrt(1 + r.x - u.y - f.z) * 2;
                return new Quaternion(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            if (u.y > f.z)
            {
                float s = MathF.Sqrt(1 + u.y - r.x - f.z) * 2;
                return new Quaternion((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            float t = MathF.Sqrt(1 + f.z - r.x - u.y) * 2;
            return new Quaternion((f.x + r.z) / t, (f.y + u.z) / t, 0.25f * t, (r.y - u.x) / t);
        }

        // Rotates a vector.
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }

    /// <summary>An RGBA colour.</summary>
    public struct Color : IEquatable<Color>
    {
        public float r;
        public float g;
        public float b;
        public float a;

        // Creates an opaque colour.
        public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; a = 1; }
        // Creates a colour.
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1, 1, 1);
        public static Color black => new Color(0, 0, 0);
        public static Color grey => new Color(0.5f, 0.5f, 0.5f);
        public static Color red => new Color(1, 0, 0);
        public static Color yellow => new Color(1, 0.92156863f, 0.015686275f);

        public static bool operator ==(Color x, Color y) => x.Equals(y);
        public static bool operator !=(Color x, Color y) => !x.Equals(y);

        // Value equality.
        public bool Equals(Color other) => r == other.r && g == other.g && b == other.b && a == other.a;
        // Value equality.
        public override bool Equals(object obj) => obj is Color c && Equals(c);
        // Hash of the components.
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        // "RGBA(r, g, b, a)".
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    /// <summary>A rectangle from its lower left corner.</summary>
    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        // Creates a rectangle.
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        // Whether the point lies inside.
        public bool Contains(Vector2 point) => point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
    }

    /// <summary>Float helpers.</summary>
    public static class Mathf
    {
        // Clamps a value between min and max.
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        // Clamps a value between min and max.
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        // Clamps a value between 0 and 1.
        public static float Clamp01(float value) => Clamp(value, 0, 1);
        // Interpolates between a and b, t clamped to [0, 1].
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        // f raised to p.
        public static float Pow(float f, float p) => MathF.Pow(f, p);
        // Whether two floats are close.
        public static bool Approximately(float a, float b) => MathF.Abs(b - a) < MathF.Max(1e-6f * MathF.Max(MathF.Abs(a), MathF.Abs(b)), 1e-45f * 8);
    }

    /// <summary>Random numbers over System.Random, seeded from KINECTRIS_SEED when it is set.</summary>
    public static class Random
    {
        private static System.Random generator = NewGenerator();

        // A generator seeded from the setting, or from the clock.
        private static System.Random NewGenerator()
        {
            string seed = Environment.GetEnvironmentVariable("KINECTRIS_SEED");
            return int.TryParse(seed, out int value) ? new System.Random(value) : new System.Random();
        }

        // Reseeds the generator.
        public static void InitState(int seed) => generator = new System.Random(seed);

        // An integer in [min, max).
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : generator.Next(minInclusive, maxExclusive);

        // A float in [min, max].
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)generator.NextDouble() * (maxInclusive - minInclusive);
    }
}

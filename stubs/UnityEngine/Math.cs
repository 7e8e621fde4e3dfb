// Stand-in for Unity's math types (vectors, rotations, colours, Mathf, Random, Plane, Ray).
// Written for this project from what its scripts call; it is not Unity's code.
using System;
using System.Globalization;

namespace UnityEngine
{
	public struct Vector2
	{
		public float x, y;
		public Vector2(float x, float y) { this.x = x; this.y = y; }
		public static implicit operator Vector2(Vector3 v) { return new Vector2(v.x, v.y); }
		public static float Distance(Vector2 a, Vector2 b) { return (float) Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y)); }
	}

	public struct Vector3
	{
		public float x, y, z;
		public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
		public Vector3(float x, float y) : this(x, y, 0) { }

		public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
		public static Vector3 one { get { return new Vector3(1, 1, 1); } }
		public static Vector3 up { get { return new Vector3(0, 1, 0); } }
		public static Vector3 forward { get { return new Vector3(0, 0, 1); } }

		public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
		public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
		public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
		public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
		public static Vector3 operator *(float d, Vector3 a) { return a * d; }
		public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }

		public float magnitude { get { return (float) Math.Sqrt(x * x + y * y + z * z); } }
		public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }

		public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }
		public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
		public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { return LerpUnclamped(a, b, Mathf.Clamp01(t)); }
		public static Vector3 LerpUnclamped(Vector3 a, Vector3 b, float t) { return a + (b - a) * t; }
		public static Vector3 Scale(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }

		// A zero scale on an axis gives 0 on that axis instead of infinity.
		internal static Vector3 Divide(Vector3 a, Vector3 b)
		{
			return new Vector3(b.x == 0 ? 0 : a.x / b.x, b.y == 0 ? 0 : a.y / b.y, b.z == 0 ? 0 : a.z / b.z);
		}

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1})", x, y, z);
		}
	}

	public struct Quaternion
	{
		public float x, y, z, w;
		public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
		public static Quaternion identity { get { return new Quaternion(0, 0, 0, 1); } }

		static Quaternion Axis(float degrees, int axis)
		{
			float h = degrees * Mathf.Deg2Rad * 0.5f, s = (float) Math.Sin(h);
			return new Quaternion(axis == 0 ? s : 0, axis == 1 ? s : 0, axis == 2 ? s : 0, (float) Math.Cos(h));
		}

		// Unity's order: around z, then x, then y.
		public static Quaternion Euler(float x, float y, float z) { return Axis(y, 1) * Axis(x, 0) * Axis(z, 2); }
		public static Quaternion Euler(Vector3 euler) { return Euler(euler.x, euler.y, euler.z); }

		public Vector3 eulerAngles
		{
			get
			{
				float m02 = 2 * (x * z + w * y), m12 = 2 * (y * z - w * x), m22 = 1 - 2 * (x * x + y * y);
				float m10 = 2 * (x * y + w * z), m11 = 1 - 2 * (x * x + z * z);
				float ex = (float) Math.Asin(Mathf.Clamp(-m12, -1, 1)) * Mathf.Rad2Deg;
				float ey = (float) Math.Atan2(m02, m22) * Mathf.Rad2Deg;
				float ez = (float) Math.Atan2(m10, m11) * Mathf.Rad2Deg;
				return new Vector3(Wrap(ex), Wrap(ey), Wrap(ez));
			}
		}

		static float Wrap(float degrees)
		{
			// Rounding to three decimals makes a float error such as 359.9999 come out as 0. Unity
			// returns the angle unrounded.
			float r = (float) Math.Round(degrees, 3) % 360f;
			return r < 0 ? r + 360f : r;
		}

		public static Quaternion Inverse(Quaternion q) { return new Quaternion(-q.x, -q.y, -q.z, q.w); }

		public static Quaternion operator *(Quaternion a, Quaternion b)
		{
			return new Quaternion(
				a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
				a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
				a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
				a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
		}

		public static Vector3 operator *(Quaternion q, Vector3 v)
		{
			Vector3 u = new Vector3(q.x, q.y, q.z);
			Vector3 t = 2f * Cross(u, v);
			return v + q.w * t + Cross(u, t);
		}

		static Vector3 Cross(Vector3 a, Vector3 b) { return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
	}

	public struct Color
	{
		public float r, g, b, a;
		public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
		public Color(float r, float g, float b) : this(r, g, b, 1f) { }
		public static Color white { get { return new Color(1, 1, 1, 1); } }
		public static Color operator *(Color c, float d) { return new Color(c.r * d, c.g * d, c.b * d, c.a * d); }

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
		}
	}

	public static class Mathf
	{
		public const float PI = (float) Math.PI;
		public const float Deg2Rad = PI / 180f;
		public const float Rad2Deg = 180f / PI;

		public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
		public static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }

		public static float Clamp01(float value) { return value < 0 ? 0 : value > 1 ? 1 : value; }
		public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
		public static float Floor(float f) { return (float) Math.Floor(f); }
		public static float Sqrt(float f) { return (float) Math.Sqrt(f); }
		public static float Pow(float f, float p) { return (float) Math.Pow(f, p); }
		public static float Sin(float f) { return (float) Math.Sin(f); }
		public static float Min(float a, float b) { return a < b ? a : b; }
		public static int Min(int a, int b) { return a < b ? a : b; }
		public static float Max(float a, float b) { return a > b ? a : b; }
		public static int Max(int a, int b) { return a > b ? a : b; }
		public static int RoundToInt(float f) { return (int) Math.Round(f, MidpointRounding.ToEven); }

		static readonly int[] hPermutation = MakePermutation();

		static int[] MakePermutation()
		{
			int[] p = new int[512];
			System.Random random = new System.Random(1);
			int[] order = new int[256];
			for(int i = 0; i < 256; i++)
				order[i] = i;
			for(int i = 255; i > 0; i--)
			{
				int j = random.Next(i + 1);
				(order[i], order[j]) = (order[j], order[i]);
			}
			for(int i = 0; i < 512; i++)
				p[i] = order[i & 255];
			return p;
		}

		static float Fade(float t) { return t * t * t * (t * (t * 6 - 15) + 10); }

		static float Gradient(int hash, float x, float y)
		{
			switch(hash & 7)
			{
				case 0: return x + y;
				case 1: return x - y;
				case 2: return -x + y;
				case 3: return -x - y;
				case 4: return x;
				case 5: return -x;
				case 6: return y;
				default: return -y;
			}
		}

		// Gradient noise on a unit lattice, smooth, 0.5 at every lattice point, within 0..1.
		public static float PerlinNoise(float x, float y)
		{
			int xi = (int) Math.Floor(x) & 255, yi = (int) Math.Floor(y) & 255;
			float xf = x - (float) Math.Floor(x), yf = y - (float) Math.Floor(y);
			float u = Fade(xf), v = Fade(yf);
			int[] p = hPermutation;
			float n00 = Gradient(p[p[xi] + yi], xf, yf), n10 = Gradient(p[p[xi + 1] + yi], xf - 1, yf);
			float n01 = Gradient(p[p[xi] + yi + 1], xf, yf - 1), n11 = Gradient(p[p[xi + 1] + yi + 1], xf - 1, yf - 1);
			float n = n00 + (n10 - n00) * u;
			n += (n01 + (n11 - n01) * u - n) * v;
			// The permutation comes from a fixed seed of 1, so the values differ from Unity's
			// noise. The clamp also keeps every result inside 0..1, while Unity's result can fall
			// slightly outside that range.
			return Clamp01(0.5f + n * 0.5f);
		}
	}

	public static class Random
	{
		/// <summary>
		/// Numbers come from System.Random, so a given seed yields a different sequence than
		/// Unity's generator.
		/// </summary>
		internal static System.Random hRandom = new System.Random();
		public static int Range(int min, int max) { return max <= min ? min : hRandom.Next(min, max); }
		/// <summary>
		/// NextDouble is below 1, so max itself is never returned. Unity's float Range can return
		/// max.
		/// </summary>
		public static float Range(float min, float max) { return min + (float) hRandom.NextDouble() * (max - min); }
	}

	public struct Ray
	{
		public Vector3 origin, direction;
		public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
		public Vector3 GetPoint(float distance) { return origin + direction * distance; }
	}

	public struct Plane
	{
		public Vector3 normal;
		public float distance;
		public Plane(Vector3 inNormal, float d) { normal = inNormal.normalized; distance = d; }

		// Points p of the plane satisfy Dot(normal, p) + distance = 0; a ray parallel to it or
		// pointing away misses.
		public bool Raycast(Ray ray, out float enter)
		{
			float fDenominator = Vector3.Dot(ray.direction, normal);
			if(Math.Abs(fDenominator) < 1e-6f)
			{
				enter = 0;
				return false;
			}
			enter = -(Vector3.Dot(ray.origin, normal) + distance) / fDenominator;
			return enter > 0;
		}
	}
}

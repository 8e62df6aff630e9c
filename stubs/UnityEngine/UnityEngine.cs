// A plain stand-in for Unity's engine (UnityEngine.dll), which is not rebuilt here: only the members
// that Gif2Textures, its example and its tests call, so that they build and run outside Unity.
using System;

namespace UnityEngine
{
	public struct Color32
	{
		public byte r, g, b, a;

		public Color32(byte r, byte g, byte b, byte a)
		{
			this.r = r;
			this.g = g;
			this.b = b;
			this.a = a;
		}
	}

	public enum TextureFormat
	{
		ARGB32 = 5
	}

	public class Object
	{
		bool m_Destroyed;

		// no frame loop here, so the object is destroyed at once
		public static void Destroy(Object obj)
		{
			DestroyImmediate(obj);
		}

		public static void DestroyImmediate(Object obj)
		{
			obj.m_Destroyed = true;
		}

		// as in Unity, a destroyed object compares equal to null
		public static bool operator ==(Object x, Object y)
		{
			return ReferenceEquals(x, y) || (ReferenceEquals(x, null) || x.m_Destroyed) && (ReferenceEquals(y, null) || y.m_Destroyed);
		}

		public static bool operator !=(Object x, Object y)
		{
			return !(x == y);
		}

		public override bool Equals(object other)
		{
			return this == other as Object;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
	}

	public class Texture : Object
	{
	}

	public class Texture2D : Texture
	{
		Color32[] m_Pixels;

		/// <summary>
		/// Format and mipChain are ignored here. Unity uses them to pick the pixel layout and to
		/// build mipmaps.
		/// </summary>
		public Texture2D(int width, int height, TextureFormat format, bool mipChain)
		{
			m_Pixels = new Color32[width * height];
		}

		public void SetPixels32(Color32[] colors)
		{
			m_Pixels = (Color32[])colors.Clone();
		}

		public Color32[] GetPixels32()
		{
			return (Color32[])m_Pixels.Clone();
		}

		// uploads the pixels to the GPU in Unity; there is none here
		public void Apply()
		{
		}
	}

	public static class Mathf
	{
		public static int Max(int a, int b)
		{
			return a > b ? a : b;
		}

		public static int Min(int a, int b)
		{
			return a < b ? a : b;
		}

		public static int CeilToInt(float f)
		{
			return (int)Math.Ceiling(f);
		}

		public static int RoundToInt(float f)
		{
			return (int)Math.Round(f);
		}

		public static int NextPowerOfTwo(int value)
		{
			int power = 1;
			while (power < value)
				power <<= 1;
			return power;
		}
	}

	public static class Debug
	{
		public static void LogWarning(object message)
		{
			Console.Error.WriteLine(message);
		}
	}

	public static class Application
	{
		// no game plays outside Unity
		public static bool isPlaying
		{
			get { return false; }
		}
	}
}

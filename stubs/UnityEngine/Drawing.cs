// Stand-in for the Unity engine's drawing: there is no renderer, so shaders, materials and
// textures only hold their data, and what GUI draws during a frame is recorded in GUI.drawn.
using System.Collections.Generic;
using StbImageSharp;

namespace UnityEngine
{
	public enum TextureFormat { RGBA32 = 4 }
	public enum FilterMode { Point, Bilinear, Trilinear }
	public enum TextureWrapMode { Repeat, Clamp }
	public enum TextAnchor { UpperLeft, MiddleCenter = 4 }
	public enum FontStyle { Normal, Bold }
	public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
	public enum EventType { Layout = 8, Repaint = 7 }
	public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

	public class Shader : Object
	{
		static readonly Dictionary<string, Vector4> globals = new Dictionary<string, Vector4>();
		/// <summary>
		/// Always gives a new shader, even for a name no shader has; Unity's Shader.Find returns
		/// null then.
		/// </summary>
		public static Shader Find(string name) => new Shader { name = name };
		public static void SetGlobalVector(string name, Vector4 value) => globals[name] = value;
		public static Vector4 GetGlobalVector(string name) { globals.TryGetValue(name, out var v); return v; }
	}

	public class Material : Object
	{
		public Shader shader;
		public int renderQueue;
		public Material(Shader shader) { this.shader = shader; }
	}

	public class Texture : Object
	{
		public int width, height;
		public FilterMode filterMode;
		public TextureWrapMode wrapMode;
	}

	public class Texture2D : Texture
	{
		public static Texture2D whiteTexture { get; } = new Texture2D(4, 4, TextureFormat.RGBA32, false);
		Color32[] pixels;

		public Texture2D(int width, int height, TextureFormat format, bool mipChain)
		{
			this.width = width;
			this.height = height;
			pixels = new Color32[width * height];
		}

		public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
		public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

		public bool LoadImage(byte[] data)
		{
			// Bad data makes ImageResult.FromMemory throw here, so the method never returns false.
			// Unity's LoadImage returns false instead.
			var image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
			width = image.Width;
			height = image.Height;
			pixels = new Color32[width * height];
			for (int i = 0; i < pixels.Length; i++)
				pixels[i] = new Color32(image.Data[i * 4], image.Data[i * 4 + 1], image.Data[i * 4 + 2], image.Data[i * 4 + 3]);
			return true;
		}
	}

	public class Sprite : Object
	{
		public Texture2D texture;
		/// <summary>
		/// Only the texture is kept; rect, pivot and pixelsPerUnit are ignored. Unity uses them for
		/// the sprite's area, origin and size.
		/// </summary>
		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture };
	}

	public class SpriteRenderer : Component
	{
		public Sprite sprite;
		public Material sharedMaterial;
		public int sortingOrder;
		public Color color = new Color(1f, 1f, 1f, 1f);
	}

	public class Camera : Behaviour { }

	public class Canvas : Behaviour
	{
		public RenderMode renderMode;
		public Camera worldCamera;
	}

	/// <summary>A rectangle around its position; on an overlay canvas world units are screen pixels.</summary>
	public class RectTransform : Transform
	{
		public Rect rect;

		/// <summary>
		/// Rotation is ignored: the corners are the rect scaled by lossyScale and offset by
		/// position. Unity also rotates them with the transform.
		/// </summary>
		public void GetWorldCorners(Vector3[] corners)
		{
			var s = lossyScale;
			corners[0] = position + new Vector3(rect.x * s.x, rect.y * s.y);
			corners[1] = position + new Vector3(rect.x * s.x, rect.yMax * s.y);
			corners[2] = position + new Vector3(rect.xMax * s.x, rect.yMax * s.y);
			corners[3] = position + new Vector3(rect.xMax * s.x, rect.y * s.y);
		}
	}

	public static class RectTransformUtility
	{
		/// <summary>Only overlay canvases are stood in for: with no camera a world point is a screen point.</summary>
		public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => worldPoint;
	}

	public class Event
	{
		public static Event current { get; } = new Event();
		public EventType type;
	}

	public class GUIStyleState
	{
		public Color textColor;
	}

	public class GUIStyle
	{
		public int fontSize;
		public TextAnchor alignment;
		public FontStyle fontStyle;
		public GUIStyleState normal = new GUIStyleState();

		public GUIStyle() { }
		public GUIStyle(GUIStyle other)
		{
			fontSize = other.fontSize;
			alignment = other.alignment;
			fontStyle = other.fontStyle;
			normal.textColor = other.normal.textColor;
		}
	}

	public class GUISkin
	{
		public GUIStyle label = new GUIStyle();
	}

	public static class GUI
	{
		public struct Drawn
		{
			public Rect rect;
			public Texture texture;
			public Color color;
			public string text;
		}

		/// <summary>What this frame's OnGUI calls drew.</summary>
		public static readonly List<Drawn> drawn = new List<Drawn>();
		public static Color color = new Color(1f, 1f, 1f, 1f);
		public static GUISkin skin { get; } = new GUISkin();

		public static void DrawTexture(Rect position, Texture image) => drawn.Add(new Drawn { rect = position, texture = image, color = color });
		public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => DrawTexture(position, image);
		public static void Label(Rect position, string text, GUIStyle style) => drawn.Add(new Drawn { rect = position, color = style.normal.textColor, text = text });
	}
}

// Stand-in for the studio's engine library (PSSCommon): the renderer, shaders, textures, models,
// fonts, lights and particles. It is a blank renderer: it reads no art file and draws nothing, it
// hands back blank placeholders (256x256 textures, models with unit bounds, fonts whose text is
// 16 pixels a character), and it keeps a listing of what each frame drew, which the console
// device's `screen` command prints.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core.Input;

namespace PSSCommon
{
	/// <summary>
	/// Each draw becomes one line of text in the listing for the current frame. RecordQuad,
	/// RecordText and RecordModel build that line with coordinates rounded to whole numbers and
	/// quad sizes made positive, and they skip a draw whose colour has a zero top byte, whose text
	/// is empty, or that has no active camera. RenderFrame collects into a fresh list and then puts
	/// back whichever list was being filled, so a render called in the middle of a frame while
	/// loading replaces lastFrame without mixing into the outer frame. HSDynamicPrimitive lists
	/// only draws made after SetWorldMatrix2D, as the box around its vertices under that matrix,
	/// using the texture and base colour that SetUniform and SetUniformCol left on the active
	/// shader.
	/// </summary>
	public struct Colour
	{
		public float R, G, B, A;
		public Colour(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }
		public static implicit operator Colour(Vector4 v) { return new Colour(v.X, v.Y, v.Z, v.W); }
	}

	public static class Renderer
	{
		public static GraphicsContext Context;
		public static Colour ClearColour;

		private static List<string> drawing = new List<string>();
		private static List<string> lastFrame = new List<string>();

		internal static void Init()
		{
			Context = new GraphicsContext();
			Shaders.Standard2D = new Shader("Standard2D");
			ConsoleDevice.PrintScreen = PrintScreen;
		}

		/// <summary>Renders the active scene once; it may be called from inside a frame while loading.</summary>
		public static void RenderFrame()
		{
			List<string> outer = drawing;
			drawing = new List<string>();
			HSScene s = HSScene.GetActiveScene();
			if (s != null)
				s.Render();
			lastFrame = drawing;
			drawing = outer;
		}

		static string N(float f) { return Math.Round(f).ToString(CultureInfo.InvariantCulture); }

		internal static void Record(string what) { drawing.Add(what); }

		internal static void RecordQuad(HSTexture tex, float x, float y, float w, float h, uint col)
		{
			if ((col >> 24) == 0)
				return;
			Record(string.Format("quad {0} ({1},{2} {3}x{4})", tex != null ? tex.Name : "-", N(Math.Min(x, x + w)), N(Math.Min(y, y + h)), N(Math.Abs(w)), N(Math.Abs(h))));
		}

		internal static void RecordText(string text, float x, float y, uint col, string font)
		{
			if ((col >> 24) == 0 || string.IsNullOrEmpty(text))
				return;
			Record(string.Format("text \"{0}\" ({1},{2}) {3}", text.Replace("\n", "\\n"), N(x), N(y), font));
		}

		internal static void RecordModel(string name, Vector3 worldPos)
		{
			Camera cam = Camera.GetActiveCamera();
			if (cam == null)
				return;
			Vector3 p = cam.Project(worldPos);
			Record(string.Format("model {0} ({1},{2})", name, N(p.X), N(p.Y)));
		}

		static void PrintScreen()
		{
			var sb = new StringBuilder("--- screen ---\n");
			foreach (string l in lastFrame)
				sb.Append(l).Append('\n');
			sb.Append("--- end screen ---");
			Console.WriteLine(sb.ToString());
		}
	}

	public static class RenderStateManager
	{
		internal static bool World2D;
		internal static Matrix4 WorldMatrix = Matrix4.Identity;

		public static void EnableDepthTest() { }
		public static void DisableDepthTest() { }
		public static void SetDepthWrite(bool enabled) { }
		public static void SetAdditiveBlending() { }
		public static void SetNormalBlending() { }
		public static void SetNoTextureTransforms() { }
		public static void SetWorldMatrix(ref Matrix4 m) { World2D = false; WorldMatrix = m; }
		public static void SetWorldMatrix2D(ref Matrix4 m) { World2D = true; WorldMatrix = m; }
	}

	public class Shader
	{
		public enum ShaderUniform { GeometryTexture0, BaseColour, DiffuseMap, UserVector0, UserFloat0, UserColour0 }

		public static Shader ActiveShader { get; set; }

		private readonly string name;
		internal HSTexture Texture;
		internal uint Colour = 0xFFFFFFFF;

		internal Shader(string name) { this.name = name; }

		public static Shader LoadFromFile(string path) { return new Shader(path); }

		public void SetUniform(ShaderUniform u, int unit, HSTexture tex) { if (u == ShaderUniform.GeometryTexture0) Texture = tex; }
		public void SetUniform(ShaderUniform u, Vector4 value) { }
		public void SetUniform(ShaderUniform u, float value) { }
		public void SetUniformCol(ShaderUniform u, uint colour) { if (u == ShaderUniform.BaseColour) Colour = colour; }

		public override string ToString() { return name; }
	}

	public static class Shaders
	{
		public static Shader Standard2D, Standard2DNoTex, Font2D, Font3D, Standard3D, Standard3DAO;

		public static void LoadOtherShaders(Action afterEachShader)
		{
			Standard2DNoTex = new Shader("Standard2DNoTex"); afterEachShader();
			Font2D = new Shader("Font2D"); afterEachShader();
			Font3D = new Shader("Font3D"); afterEachShader();
			Standard3D = new Shader("Standard3D"); afterEachShader();
			Standard3DAO = new Shader("Standard3DAO"); afterEachShader();
		}
	}

	/// <summary>A blank 256x256 texture that remembers the file it stands for.</summary>
	public class HSTexture
	{
		public readonly Texture2D PSSTexture;
		internal readonly string Name;

		public int Width { get { return PSSTexture.Width; } }
		public int Height { get { return PSSTexture.Height; } }

		private HSTexture(string name, int w, int h) { Name = name; PSSTexture = new Texture2D(w, h); }

		public static HSTexture LoadFromPNG(string path) { return LoadFromPNG(path, PixelFormat.Rgba); }

		public static HSTexture LoadFromPNG(string path, PixelFormat format)
		{
			string name = Path.GetFileName(path);
			if (Path.GetExtension(name) == "")
				name += ".png";
			return new HSTexture(name, 256, 256);
		}

		public static HSTexture CreateFromRenderContext()
		{
			return new HSTexture("screen capture", DisplayManager.MainDisplayWidth, DisplayManager.MainDisplayHeight);
		}

		public void CaptureFromRenderContext() { }
		public void Dispose() { }
	}

	/// <summary>A blank model with unit bounds that remembers the file it stands for.</summary>
	public class Model
	{
		public class ModelPart { public string Name; }
		public delegate Shader CustomShaderSelectionDelegate(ModelPart part, Shader shader);
		public delegate bool CustomRenderDelegate(ModelPart part);

		public Vector3 minBounds = new Vector3(-0.5f, -0.5f, -0.5f);
		public Vector3 maxBounds = new Vector3(0.5f, 0.5f, 0.5f);
		private readonly string name;

		private Model(string name) { this.name = name; }

		public static Model Load(string path) { return new Model(Path.GetFileName(path)); }

		public Model CreateCopyWithReplacedTexture(int slot, HSTexture tex) { return new Model(name); }

		public void Render(ref Matrix4 world, LightManager.LightSetup lights) { Renderer.RecordModel(name, world.AxisW); }

		public void Render(ref Matrix4 world, LightManager.LightSetup lights, CustomShaderSelectionDelegate onShaderSelect, CustomRenderDelegate onCustomRender)
		{
			Render(ref world, lights);
		}
	}

	/// <summary>A font whose every character is 16 pixels wide and 32 high, before scaling.</summary>
	public class SimpleFont
	{
		private int spacing;
		private string name;

		public static SimpleFont Load(string path, bool flag, PixelFormat format) { return new SimpleFont { name = Path.GetFileName(path) }; }

		public void IncreaseSpacing(int pixels) { spacing += pixels; }
		public void Dispose() { }

		public Vector2 GetTextExtents(string s) { return GetTextExtents(s, 1, 1); }
		public Vector2 GetTextExtents(string s, float scale) { return GetTextExtents(s, scale, scale); }
		public Vector2 GetTextExtents(string s, Vector2 scale) { return GetTextExtents(s, scale.X, scale.Y); }
		public Vector2 GetTextExtents(string s, float scaleX, float scaleY)
		{
			string[] lines = (s ?? "").Split('\n');
			int longest = 0;
			foreach (string l in lines)
				longest = Math.Max(longest, l.Length);
			return new Vector2(Math.Max(0, longest * (16 + spacing)) * scaleX, lines.Length * 32 * scaleY);
		}

		public void DrawText(string s, float x, float y, float z, uint colour, float scale) { Renderer.RecordText(s, x, y, colour, name); }
		public void DrawText(string s, float x, float y, float z, uint colour, float scaleX, float scaleY) { Renderer.RecordText(s, x, y, colour, name); }
		public void DrawText(string s, float x, float y, float z, uint colour, Vector2 scale) { Renderer.RecordText(s, x, y, colour, name); }

		/// <summary>Text centred on (x, y); listed at its top left.</summary>
		public void DrawCentredText(string s, float x, float y, float z, uint colour, Vector2 scale)
		{
			Vector2 e = GetTextExtents(s, scale);
			Renderer.RecordText(s, x - e.X / 2, y - e.Y / 2, colour, name);
		}
	}

	public static class DrawingTools
	{
		public static void Draw2DQuadNoTex(Vector3 topLeft, Vector2 size, uint colour)
		{
			Renderer.RecordQuad(null, topLeft.X, topLeft.Y, size.X, size.Y, colour);
		}

		public static void Draw2DQuadRotated(Vector3 centre, float angle, Vector2 size, HSTexture tex, uint colour)
		{
			Renderer.RecordQuad(tex, centre.X - size.X / 2, centre.Y - size.Y / 2, size.X, size.Y, colour);
		}

		public static void Draw3DQuad(Matrix4 world, Vector2 size, HSTexture tex, uint colour, Vector2 uv0, Vector2 uv1) { }
	}

	public struct VertexPCT
	{
		public Vector3 Position;
		public uint Colour;
		public Vector2 TexCoords0;
		public static VertexFormat[] Format = { VertexFormat.Float3, VertexFormat.UByte4N, VertexFormat.Float2 };
	}

	public class HSPrimitive
	{
		public enum PrimitiveType { TriangleList, TriangleStrip }
	}

	public class HSDynamicPrimitive : HSPrimitive
	{
		private VertexPCT[] data = new VertexPCT[0];
		private int count;

		public HSDynamicPrimitive(VertexFormat[] format, PrimitiveType type) { }

		public void SetData(ref VertexPCT[] d, int n) { data = d; count = n; }

		/// <summary>Lists a 2D draw as a quad with the active shader's texture and the vertices' rectangle.</summary>
		public void Render()
		{
			if (!RenderStateManager.World2D || count == 0 || Shader.ActiveShader == null)
				return;
			float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
			for (int i = 0; i < count; i++)
			{
				Vector3 p = RenderStateManager.WorldMatrix.TransformPoint(data[i].Position);
				x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y); x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y);
			}
			Renderer.RecordQuad(Shader.ActiveShader.Texture, x0, y0, x1 - x0, y1 - y0, Shader.ActiveShader.Colour);
		}
	}

	public class Light : Entity
	{
		internal bool Directional;
		internal Vector3 Direction;
		internal uint Col;

		public static Light CreateAmbient(uint colour) { return new Light { Col = colour }; }
		public static Light CreateDir(Vector3 direction, uint colour) { return new Light { Directional = true, Direction = direction, Col = colour }; }
	}

	public static class LightManager
	{
		public struct LightSetup
		{
			public uint AmbientCol;
			public uint[] DirLightCol;
			public Vector3[] DirLightDir;
		}

		/// <summary>The world's lights, in fresh arrays each call.</summary>
		public static LightSetup GetLightSetup(EntityWorld world, Vector3 position)
		{
			var cols = new List<uint>();
			var dirs = new List<Vector3>();
			uint ambient = 0xFF000000;
			if (world != null)
				foreach (Entity e in world.AllEntities)
				{
					Light l = e as Light;
					if (l == null) continue;
					if (l.Directional) { cols.Add(l.Col); dirs.Add(l.Direction); }
					else ambient = l.Col;
				}
			return new LightSetup { AmbientCol = ambient, DirLightCol = cols.ToArray(), DirLightDir = dirs.ToArray() };
		}

		public static LightSetup GetNoLightingSetup()
		{
			return new LightSetup { AmbientCol = 0xFFFFFFFF, DirLightCol = new uint[0], DirLightDir = new Vector3[0] };
		}
	}

	public class ParticleDefinition
	{
		public Vector3 InitialVelocity, InitialVelocityRange, Gravity;
		public HSTexture Tex;
		public float MinSize, MaxSize, VelocityDamping;
		public int MinLife, MaxLife, EndOfLifeFadePeriod, EndOfLifeScalePeriod, StartOfLifeScalePeriod;
	}

	/// <summary>Particles are only drawn, so none are kept.</summary>
	public class ParticleSystem : Entity
	{
		public ParticleSystem(ParticleDefinition def, int maxParticles) { }
		public void SpawnParticles(Vector3 position, int count) { }
		public void SpawnParticles(Vector3 position, int count, Vector3 extraVelocity) { }
	}

	public class FullscreenEffectBloom
	{
		public bool Active;
		public float BlurMaxSize, FilterCutoff, BloomFactor, TemporalBlur;
		public int NumPasses;
	}

	public static class DebugTextManager
	{
		public static void AddText(float x, float y, string text, uint colour) { }
	}
}

// Stand-in for the console SDK's graphics (Sce.PlayStation.Core.Graphics): the enums the game passes
// and the context and texture types it reaches through PSSCommon. Nothing is drawn.
namespace Sce.PlayStation.Core.Graphics
{
	public enum PixelFormat { Rgba, Rgba4444, Luminance }
	public enum TextureWrapMode { ClampToEdge }
	public enum EnableMode { Blend }
	public enum VertexFormat { Float2, Float3, UByte4N }

	/// <summary>The screen of the stand-in console: 960x544 pixels.</summary>
	public class ImageRect
	{
		public int Width = 960, Height = 544;
	}

	public class GraphicsContext
	{
		public readonly ImageRect Screen = new ImageRect();
		public void Enable(EnableMode mode) { }
		public void Disable(EnableMode mode) { }
	}

	public class Texture2D
	{
		public int Width, Height;
		public Texture2D(int width, int height) { Width = width; Height = height; }
		public void SetWrap(TextureWrapMode mode) { }
	}
}

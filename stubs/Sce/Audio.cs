// Stand-in for the console SDK's sound namespaces (Sce.PlayStation.Core.Audio and .Imaging). The game
// imports both but calls nothing in them; its sound goes through PSSCommon, which plays nothing here.
namespace Sce.PlayStation.Core.Audio
{
	public enum BgmStatus { Stopped, Playing, Paused }
}

namespace Sce.PlayStation.Core.Imaging
{
	public enum ImageMode { Rgba, A8 }
}

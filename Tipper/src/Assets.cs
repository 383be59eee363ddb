using System.Collections.Generic;
using System.Linq;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
using PSSCommon;

namespace Tipper
{
	/// <summary>
	/// Manages assets for the game
	/// </summary>
	public class Assets
	{
		private static List<LevelAssets>	cache = new List<LevelAssets>();
		
		/// <summary>
		/// View related assets
		/// </summary>
		public static CommonAssets		Common;
		
		/// <summary>
		/// Stage related assets
		/// </summary>
		public static LevelAssets		Level;

		/// <summary>
		/// Loads the level assets
		/// </summary>
		public static void LoadThemeAssets(string theme)
		{
			
			// load the level assets
			if (Level == null || Level.Theme != theme)
			{
				// Sound effects from the old theme are stopped before its assets may be disposed
				// below.
				AudioManager.StopAllSFX(0.0f);

				LevelAssets	a = cache.Find(item => item.Theme == theme);
				if (a != null)
				{
					// use cached assets
					Level = a;
				}
				else
				{
					// clear out levels from cache
					if (cache.Count >= 2)
					{
						// With two themes cached, the first entry is evicted unless it is the
						// prototype theme, so that theme stays cached once it sits at index zero.
						if (cache[0].Theme == "Prototype")
						{
							cache[1].Dispose();
							cache.RemoveAt(1);
						}
						else
						{
							cache[0].Dispose();
							cache.RemoveAt(0);
						}

					}


					Level = new LevelAssets(theme);
					Level.Load(null);
					// Only freshly loaded themes are added, so the cache never holds the same
					// theme twice and never exceeds two entries.
					cache.Add(Level);
				}
			}

		}

		
	}
}

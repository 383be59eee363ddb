/*
 * Draws a backdrop texture over the screen area left between the widescreen bars, faded by Light,
 * which is used as alpha. If no texture is passed in, the next simulate step fills it from the
 * current level's background texture. The render sort key is offset by 10000 plus Light.
 */
using PSSCommon;

using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Imaging;
using Sce.PlayStation.Core.Environment;
using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core.Input;
using Sce.PlayStation.Core.Audio;

namespace Tipper {
	public class Background : Actor {
		public HSTexture tex = null;
		private WidescreenBars ws;
		
		public float Light = 1.0f;
		
		public Background(WidescreenBars w, HSTexture t) : base() {
			ws = w;
			tex = t;
		}
		public override void UpdateRenderSortKey() {
			RenderSortKey += 10000.0f;
			RenderSortKey += Light;
		}
		public override void GetRenderBounds(out Vector3 min, out Vector3 max, out bool coversEntireScreen, out bool boundsAre2D) {
			min = Vector3.Zero;
			max = Vector3.Zero;
			coversEntireScreen = true;
			boundsAre2D = false;
		}
		public override void Simulate() {
			if (tex == null)
				tex = Assets.Level.BackgroundTexture;
		}
		public override void Render() {
			base.Render();
			if (Light > 0.0f) {
				// Light becomes the alpha byte over white RGB. Light 1.0 gives 0xFFFFFFFF, and 0.5
				// gives 0x7FFFFFFF because 0.5 * 255 truncates to 127.
				uint colour = ((uint)(Light * 255.0f) << 24) | 0x00FFFFFF;
				GameScene.Draw2DTexture(ws.leftBar, ws.topBar,
					DisplayManager.MainDisplayWidth - (ws.leftBar + ws.rightBar),
					DisplayManager.MainDisplayHeight - (ws.topBar + ws.bottomBar),
					tex, colour);
			}
		}
	}
}

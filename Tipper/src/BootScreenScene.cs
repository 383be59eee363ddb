/*
 * Shows a boot splash image with a loading circle. Activation loads the splash PNG and passes it
 * to LoadScreenScene.LoadAssets. It then points a camera from the origin along +Z with Y up and
 * sets a white clear colour. The splash texture is static and outlives the scene until
 * DisposeOfLoadScreen releases it. LoadCount drives the circle each frame.
 */
using PSSCommon;

using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;

namespace Tipper {
	internal class BootScreenScene : HSScene {
		private static HSTexture loadScreen = null;
		private WidescreenBars ws = null;
		
		public static int LoadCount = 0;
		
		private Camera ScreenCamera = new Camera();
		
		public BootScreenScene() : base() {
			ws = WidescreenBars.BarsForAspectRatio(960, 544);
			World.Add(ws);
		}
		
		protected override void Activate() {
			loadScreen = HSTexture.LoadFromPNG("/Application/Assets/UI/XDEV_HS_Screen.png");
			LoadScreenScene.LoadAssets(loadScreen);
			ScreenCamera.Activate();
			ScreenCamera.SetLookAt(
				Vector3.Zero,
				Vector3.UnitZ,
				Vector3.UnitY);
			Renderer.ClearColour = new Vector4(1, 1, 1, 1);
		}
		public override void Render() {
			// Base scene rendering waits until the untextured 2D shader exists. The splash and
			// loading circle are drawn on every frame regardless.
			if (Shaders.Standard2DNoTex != null) {
				base.Render();
			}
			GameScene.Draw2DTexture(ws.leftBar, ws.topBar,
									DisplayManager.MainDisplayWidth - (ws.leftBar + ws.rightBar),
									DisplayManager.MainDisplayHeight - (ws.topBar + ws.bottomBar),
									loadScreen, ~0u);
			LoadScreenScene.RenderLoadCircle(ws, LoadCount);
		}
		
		public static void DisposeOfLoadScreen() {
			if (loadScreen != null) {
				loadScreen.Dispose();
				loadScreen = null;
			}
		}
	}
}

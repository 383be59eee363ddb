/*
 * Defines the two tubes that bracket a level, both on the Lighting1 layer and lit by the lights
 * near their own position. After Hide, the entry tube's mesh rises and stops drawing at height 2.
 * The exit tube draws its bookend mesh and a glow sprite only while RenderEnabled is set.
 */
using PSSCommon;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core.Audio;

namespace Tipper {
	public class EntryTube : Actor {
		private bool show = true;
		private bool renderMesh = true;
		public EntryTube() : base() {
			Matrix = Matrix4.Translation(0, 0, 0);
		}

		public override void UpdateRenderSortKey() {
			RenderSortKey -= 2000.0f;
		}
		
		public override void Simulate() {
			Matrix4 m = Matrix;
			if (!show) {
				// The tube rises 2 units per second, about 0.033 per frame at 60 fps. Once Y
				// reaches 2 the mesh stops drawing. Nothing in this class sets show back to true.
				if (m.AxisW.Y < 2.0f) {
					m.AxisW += new Vector3(0, 2, 0) * Time.FrameTime;
				} else {
					renderMesh = false;
				}
			} else {
				renderMesh = true;
			}
			Matrix = m;
		}
		
		public override void Render() {
			base.Render();
			if (renderMesh) {
				Matrix4 m = Matrix;
				LightManager.LightSetup ls = LightManager.GetLightSetup(World, m.ColumnW.Xyz);
				Assets.Common.EntryTube.Render(ref m, ls);
			}
		}
		public override Layers GetLayer() {
			return Layers.Lighting1;
		}
		
		public void Hide() {
			show = false;
		}
		
		/// <summary>
		/// The mesh's local bounds are transformed by the current matrix, so the redraw region
		/// follows the tube as it rises.
		/// </summary>
		public override void GetRenderBounds(out Vector3 min, out Vector3 max, out bool coversEntireScreen, out bool boundsAre2D) {
			Matrix4 m = Matrix;
			min = Assets.Common.EntryTube.minBounds;
			max = Assets.Common.EntryTube.maxBounds;
			Utils.TransformBounds(ref min, ref max, ref m);
			coversEntireScreen = false;
			boundsAre2D = false;
		}
	}
	
	public class ExitTube : Actor {
		public ExitTube NextTube = null;
		public ExitTube PrevTube = null;
		public Vector3 TargetPos = Vector3.Zero;
		public Vector3 TargetDir = Vector3.Zero;
		public Vector3 TubeDir = Vector3.Zero;
		
		public bool RenderEnabled = false;
		
		public Vector3 BlockPin = Vector3.Zero;
		public float BlockPinRadius = 0.2f;
		
		public ExitTube() : base() {
			Matrix = Matrix4.Identity;
		}

		public override void UpdateRenderSortKey() {
			RenderSortKey += 900.0f;
		}
		
		public override void Simulate() {
		}
		
		public override void Render() {
			base.Render();
			if (RenderEnabled) {
				LightManager.LightSetup ls = LightManager.GetLightSetup(World, Matrix.ColumnW.Xyz);
				Matrix4 m = Matrix;
				Assets.Common.BookendTube.Render(ref m, ls);
                
				// The glow quad uses a fixed world translation rather than the tube's matrix, so
				// moving the tube leaves the glow in place.
				Matrix4 gm = Matrix4.Translation(5, -2, -1.5f);
				GameScene.Draw3DTexture(ref gm, Assets.Common.GlowTextures[3], ~0U);
			}
		}
		public override Layers GetLayer() {
			return Layers.Lighting1;
		}
		public override void GetRenderBounds(out Vector3 min, out Vector3 max, out bool coversEntireScreen, out bool boundsAre2D) {
			min = Vector3.Zero;
			max = Vector3.Zero;
			coversEntireScreen = true;
			boundsAre2D = false;
		}
	}
}

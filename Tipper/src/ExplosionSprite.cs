/*
 * Plays a one-shot explosion billboard from an 8-frame horizontal texture strip. Each simulate
 * step advances one frame, and after the last frame the sprite flags itself to die. Render draws
 * the current frame's slice additively with depth writes off, then restores normal blending and
 * depth writes.
 */
using PSSCommon;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core.Audio;

namespace Tipper {
	public class ExplosionSprite : Actor {
		private const int numAnimFrames = 8;
		
		public int animFrame = 0;
		public float width = 0.75f;
		public float height = 0.75f;
		
		public ExplosionSprite(Matrix4 initialMatrix) : base() {
			Matrix = initialMatrix;
		}
		
		public override void Simulate() {
			base.Simulate();
			animFrame += 1;
			// The frame is clamped to 7, so any later Render still samples a valid slice.
			if (animFrame >= numAnimFrames) {
				animFrame = numAnimFrames - 1;
				ShouldDie = true;
			}
		}
		
		public override void UpdateRenderSortKey() {
		}
		
		public override bool NeedsRedraw() {
			return true;
		}
		
		public override void GetBoundingBox(out Vector3 min, out Vector3 max) {
			min = new Vector3(-width * 0.5f, -height * 0.5f, 0.0f);
			max = new Vector3( width * 0.5f,  height * 0.5f, 0.01f);
		}
		
		public override void Render() {
			base.Render();
			uint white = ~0U;
			HSTexture tex = Assets.Common.ExplosionTexture;
			float halfTexelWidth = (0.5f / tex.Width);
			float halfTexelHeight = (0.5f / tex.Height);
			// Each frame covers 1/8 of U, inset by half a texel on both sides to keep out
			// neighbouring frames. For frame 2 on a 256-wide texture, u0 = 0.25 + 0.00195 and u1 =
			// 0.375 - 0.00195.
			float u0 = animFrame * (1.0f / numAnimFrames) + halfTexelWidth;
			float u1 = (animFrame + 1) * (1.0f / numAnimFrames) - halfTexelWidth;
			Vector2 topLeft = new Vector2(u0, halfTexelHeight);
			Vector2 bottomRight = new Vector2(u1, 1.0f - halfTexelHeight);
			RenderStateManager.SetDepthWrite(false);
			RenderStateManager.SetAdditiveBlending();
			DrawingTools.Draw3DQuad(Matrix, new Vector2(width, height), tex, white, topLeft, bottomRight);
			RenderStateManager.SetNormalBlending();
			RenderStateManager.SetDepthWrite(true);
		}
	}
}

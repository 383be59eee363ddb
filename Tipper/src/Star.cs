/*
 * A star that counts down moves. Each game move decrements MovesRemaining and plays a tick; at
 * zero the star starts dying. A dying star falls under gravity, plays a loss sound once and is
 * removed after one second. Collecting it instead plays a pickup sound and spins one full turn
 * while shrinking, also ending after a second. RenderNumber draws the remaining count at the
 * star's projected screen position.
 */
using System;

using PSSCommon;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core.Audio;

namespace Tipper {
	public class Star : Actor {
		public int MovesRemaining;
		
		private bool Dying = false;
		private float time = 0;
		private bool Collected = false;
		
		private Vector3 vel = Vector3.Zero;
		
		public Star() :base() {
		}
		
		public override void UpdateRenderSortKey() {
		}
		public override void Simulate() {
			if (Dying) {
				Matrix4 m = Matrix;
				m.AxisW += vel * Time.FrameTime;
				// Gravity is 10 units per second squared. The position step above uses the
				// velocity from before this frame's change.
				vel += new Vector3(0, -10, 0) * Time.FrameTime;
				Matrix = m;
				QueueRedraw();
				
				// time starts at 0, so the loss sound plays on the first dying frame. Setting time
				// to 0.01 stops it from playing again.
				if (time <= 0) {
					time = 0.01f;
					Assets.Common.StarLost.PlayOneShot();
				}
				
				time += Time.FrameTime;
				
				if (time > 1.0f) {
					time = 1.0f;
					ShouldDie = true;
				}
			}
			if (Collected) {
				QueueRedraw();
				
				time += Time.FrameTime;
				
				if (time > 1.0f) {
					time = 1.0f;
					ShouldDie = true;
				}
			}
		}
		
		public override void Render() {
			base.Render();
			Matrix4 m = Matrix;
			LightManager.LightSetup ls = LightManager.GetLightSetup(World, m.ColumnW.Xyz);
			ls.AmbientCol = 0xFF808080;
			
			if (Collected) {
				m *= Matrix4.RotationY(time * (float)Math.PI * 2.0f);
				// The scale stays 1 until time passes 0.8, then falls linearly to 0 at time 1. For
				// example, time 0.9 gives 5 * 0.1 = 0.5.
				float scale = Math.Min(1.0f, Math.Max(0.0f, 5.0f * (1.0f - time)));
				m *= Matrix4.Scale(scale, scale, scale);
			}
			if (Dying) {
				ls.AmbientCol = Ball.ModulateU32Light(ls.AmbientCol, 0.5f);
				for (int i = 0; i < ls.DirLightCol.Length; i++) {
					ls.DirLightCol[i] = Ball.ModulateU32Light(ls.DirLightCol[i], 0.5f);
				}
			}
			
			Assets.Common.Star.Render(ref m, ls);
		}
		
		public void RenderNumber() {
			if (!Collected && !Dying) {
				Vector3 screenPos = Camera.GetActiveCamera().Project(Matrix.AxisW);
				Assets.Common.MainFont.DrawText(MovesRemaining.ToString(), screenPos.X, screenPos.Y, 0.01f, 0xFF00FFFF, 1.0f, 1.0f);
			}
		}
		
		public override void GetRenderBounds(out Vector3 min, out Vector3 max, out bool coversEntireScreen, out bool boundsAre2D) {
			Matrix4 wm = Matrix;
			min = Assets.Common.Star.minBounds;
			max = Assets.Common.Star.maxBounds;
			Utils.TransformBounds(ref min, ref max, ref wm);
			// The bounds are widened by the count's text box, placed at the projected position, so
			// redraws also cover the number.
			Vector2 size = Assets.Common.MainFont.GetTextExtents(MovesRemaining.ToString(), 1, 1);
			Vector3 min2d = Camera.GetActiveCamera().Project(wm.AxisW);
			Vector3 max2d = min2d + new Vector3(size.X, size.Y, 0);
			Utils.UnionBounds(ref min, ref max, min2d, max2d);
			coversEntireScreen = false;
			boundsAre2D = false;
		}
		public override Layers GetLayer() {
			return Layers.Icons1;
		}
		
		public void GameMoveCountIncremented() {
			if (!Collected && !Dying) {
				Assets.Common.TimeTickOnce.maxInstances = 1;
				Assets.Common.TimeTickOnce.PlayOneShot();
				MovesRemaining--;
				if (MovesRemaining <= 0)
					Dying = true;
				QueueRedraw();
			}
		}
		
		public bool CanBeCollected() {
			if (Collected)
				return false;
			// A star that has hit zero but not yet run its first dying frame (time is still 0) can
			// still be collected. CollectedBy then clears Dying and restarts time.
			if (Dying == true && time > 0)
				return false;
			if (ShouldDie == true)
				return false;
			return true;
		}
		
		public void CollectedBy(Ball b) {
			if (!Collected) {
				Collected = true;
				Dying = false;
				time = 0;
				Assets.Common.StarGet.PlayOneShot();
			}
		}
	}
}

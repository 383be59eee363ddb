/*
 * A barrier actor that lights up on whichever side a ball strikes. HitByBall sets that side's glow
 * level to 1 and starts or revives a looping hum. Simulate decays each level back to 0 over about
 * half a second and fades the hum once hits stop. RenderGlows draws glow quads sized and
 * brightened by those levels. While either side is lit, the levels also shift the sort key and
 * enlarge the reported render bounds.
 */
using System;
using PSSCommon;
using static Tipper.Assets;
using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Audio;
using Sce.PlayStation.Core.Input;

namespace Tipper
{
	public class Barrier : Actor
	{
		/// <summary>
		/// When false, glows and bounds are raised 0.5 along world Z and stretched twice along the
		/// local Z axis; when true, the actor matrix is used unchanged.
		/// </summary>
		public bool InFront = false;
		/// <summary>
		/// Glow level per side: index 0 for hits with a negative direction and 1 otherwise. A hit
		/// sets it to 1, and it decays to 0 at 2 per second.
		/// </summary>
		public float[] blocked = new float[2];
		
		/// <summary>
		/// Looping hum for the current run of hits. It is cleared once it stops playing or after
		/// StopHum fades it, so a later hit starts a fresh one.
		/// </summary>
		AudioInstance BarrierHum;
		
		public Barrier()
		{
		}
		
		public override void UpdateRenderSortKey()
		{
			// The net effect is +100 while unlit and -100 while either side glows.
			this.RenderSortKey += 100;
			
			if(blocked[0] > 0 || blocked[1] > 0)
				this.RenderSortKey -= 200;
		}
		
		public void HitByBall(int dir, Ball ball)
		{
			int side = dir<0?0:1;
			
			float sample_rate = 1.0f;
			// A hit on a side still above 0.5 skips the impact sound and leaves the hum at rate 1.
			// Otherwise the hum takes the playback rate of the impact sound just played.
			if(blocked[side] < 0.5f)
				sample_rate = Common.BarrierHit.PlayOneShot(false).PlaybackRate;
			
			// An existing hum may be part way through a fade started by Simulate; StopFadeOut
			// cancels that fade so the hum carries on for the new hit.
			if(BarrierHum == null)
				BarrierHum = Common.BarrierConstant.PlayOneShot(true);
			else
				BarrierHum.StopFadeOut();
			
			BarrierHum.PlaybackRate = sample_rate;
			
			blocked[side] = 1.0f;
		}
		
		public void StopHum()
		{
			if(BarrierHum != null && BarrierHum.IsFadingOut()==false)
			{
				// The reference is dropped after the fade starts, so the fade finishes on its own
				// and the next hit creates a new hum.
				BarrierHum.FadeOut(0.1f);
				BarrierHum = null;
			}
		}
		
		public override void Simulate()
		{
			for(int x=0; x<2; x++)
			{
				if(blocked[x] > 0)
				{
					// Both levels below 1 means no hit has arrived since the last decay step, so
					// the hum begins a 0.3 second fade unless one is already running.
					if(BarrierHum != null && Math.Max(blocked[0], blocked[1]) < 1 && BarrierHum.IsFadingOut()==false)
						BarrierHum.FadeOut(0.3f);
					
					// Example: at 60 frames per second each step removes about 0.033, so a level
					// of 1 reaches 0 after about 30 frames.
					blocked[x] = Math.Max(0, blocked[x]-Time.FrameTime*2.0f);
					QueueRedraw();
				}
			}
			
			if(BarrierHum != null && BarrierHum.IsPlaying() == false)
				BarrierHum = null;
		}
		
		public void RenderGlows()
		{
			if(blocked[0] > 0 || blocked[1] > 0)
			{
				Matrix4 mat = Matrix;
				
				if(InFront == false)
				{
					mat.AxisW += new Vector3(0, 0, 0.5f);
					mat.AxisZ *= 2.0f;
				}
				
				mat *= Matrix4.RotationX((float)Math.PI/2.0f);
				
				// Depth writes stay off while the overlapping glow quads are drawn and are
				// switched back on at the end.
				RenderStateManager.SetDepthWrite(false);
				
				for(int x=0; x<2; x++)
				{
					// Each side's size comes from its own level or half the opposite one, capped
					// at 1, doubled, then jittered up by 0 to 20 percent every frame. Example: an
					// own level of 0 with the other side at 1 gives 0.5 * 2, so 1.0 to 1.2.
					float scale = Math.Min(1.0f, Math.Max(blocked[x], blocked[1-x] * 0.5f)) * 2.0f * ((float)HSSystem.GenericPRNG.NextDouble() * 0.2f + 1.0f);
					Matrix4 mat2 = mat;
					// This quad is offset 0.075 along the barrier's X axis, positive for side 0
					// and negative for side 1, and its axes are permuted from the barrier's.
					mat2.AxisW += Matrix.AxisX * 0.075f * (x==1?-1:1);
					mat2.AxisX = Matrix.AxisZ * scale;
					mat2.AxisY = Matrix.AxisY * scale;
					mat2.AxisZ = -Matrix.AxisX * scale;
					GameScene.Draw3DTexture(ref mat2, Common.GlowTextures[6], 0xffffffff);
					
					
					mat2 = mat;
					// The second quad starts from the actor position, is lifted 0.25 or 0.4 in
					// world Z and narrowed to a fifth of the width, mirrored per side. It switches
					// texture while its level exceeds 0.8.
					mat2.AxisW = Matrix.AxisW;
					mat2.AxisW += Matrix.AxisX * 0.075f * (x==1?-1:1);
					mat2.AxisW += Vector3.UnitZ * (InFront?0.25f:0.4f);
					mat2.AxisX = Matrix.AxisX * scale * 0.2f * (x==1?1:-1);
					mat2.AxisY = Matrix.AxisY * scale;
					mat2.AxisZ = Matrix.AxisZ * scale;
					GameScene.Draw3DTexture(ref mat2, Common.GlowTextures[blocked[x]>0.8f?7:6], 0xffffffff);
				}
				
				
				float additive_scale = Math.Min(1.0f, Math.Max(blocked[0], blocked[1])) * 2.0f * ((float)HSSystem.GenericPRNG.NextDouble() * 0.2f + 1.0f);
				
				RenderStateManager.SetAdditiveBlending();
				Matrix4 mat3 = Matrix;
				mat3.AxisW += Matrix.AxisY * -0.5f;
				mat3.AxisW += Vector3.UnitZ * 1.6f;
				mat3.AxisX *= 0.33f * additive_scale;
				mat3.AxisY *= 0.33f * additive_scale;
				mat3.AxisZ *= 0.33f * additive_scale;
				// Brightness follows the stronger side; for example, level 0.5 gives 64 and colour
				// 0xff404040.
				uint brightness = (uint)(Math.Max(blocked[0], blocked[1]) * 128);
				uint col = 0xff000000 | brightness << 16 | brightness << 8 | brightness;
				GameScene.Draw3DTexture(ref mat3, Common.GlowTextures[6], col);
				// The second additive glow sits one unit along Y from the first, at +0.5 where the
				// first is at -0.5.
				mat3.AxisW += Matrix.AxisY * 1;
				GameScene.Draw3DTexture(ref mat3, Common.GlowTextures[6], col);
				RenderStateManager.SetNormalBlending();
				
				RenderStateManager.SetDepthWrite(true);
			}
		}
		
		public override void GetRenderBounds(out Vector3 min, out Vector3 max, out bool coversEntireScreen, out bool boundsAre2D)
		{
			Matrix4 local_mat = Matrix;
			
			if(InFront == false)
			{
				local_mat.AxisW += new Vector3(0, 0, 0.5f);
				local_mat.AxisZ *= 2.0f;
			}
			
			local_mat *= Matrix4.RotationX((float)-Math.PI/2.0f);
			
			
			min = Common.BarrierForceField.minBounds;
			max = Common.BarrierForceField.maxBounds;
			
			// While lit, the force field bounds are doubled to match the glow, which is drawn at
			// about twice its base size.
			if(blocked[0] > 0 || blocked[1] > 0)
			{
				min *= 2.0f;
				max *= 2.0f;
			}
			
			Utils.TransformBounds(ref min, ref max, ref local_mat);
			
			Vector3 part_min = Common.Barrier.minBounds;
			Vector3 part_max = Common.Barrier.maxBounds;
			// The barrier model's bounds are added twice, half a local Z unit either side of the
			// centre, and each copy is merged into the field bounds.
			local_mat.AxisW += local_mat.AxisZ * 1 * 0.5f;
			Utils.TransformBounds(ref part_min, ref part_max, ref local_mat);
			Utils.UnionBounds(ref min, ref max, part_min, part_max);
			
			part_min = Common.Barrier.minBounds;
			part_max = Common.Barrier.maxBounds;
			local_mat.AxisW -= local_mat.AxisZ * 1;
			Utils.TransformBounds(ref part_min, ref part_max, ref local_mat);
			Utils.UnionBounds(ref min, ref max, part_min, part_max);
			
			coversEntireScreen = false;
			boundsAre2D = false;
		}
		
		public override Layers GetLayer ()
		{
			return PSSCommon.Layers.Geometry;
		}
	}
}

/*
 * Spawns a rising, wobbling bubble sprite and keeps BubbleCount as a running tally of live
 * bubbles. The constructor adds the bubble to the world and picks its velocity and size. It then
 * calls Simulate once so the matrix gets its scaled axes before the first draw. Each later
 * Simulate drifts the bubble upward with a sideways sway and flags it dead once its projected
 * lower edge passes Y -10 or it shrinks away.
 */
using System;

using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;

using PSSCommon;

namespace Tipper
{
	public class Bubble : Actor
	{
		public static int BubbleCount;
		
		float size = 0.5f;
		float drag = 0.9f;
		
		Vector3 vel = Vector3.Zero;
		
		float time;
		
		public Bubble( EntityWorld w, Vector3 pos, float x_vel, float sz = 0.0f, bool omni_random = false )
		{
			Bubble.BubbleCount += 1;
			
			w.Add( this );
			
			Matrix = Matrix4.Translation( pos );
			
			vel.X = x_vel;
			vel.Y = 0.0f;
			// Gives -1 or +1 for non-negative Next() values: an even value gives 0*2-1 and an odd
			// one gives 1*2-1.
			vel.Z = HSSystem.GenericPRNG.Next() % 2 * 2 - 1;
			
			if( omni_random )
			{
				vel.X = ((float)HSSystem.GenericPRNG.NextDouble()-0.5f)*2.0f*x_vel;
				vel.Y = ((float)HSSystem.GenericPRNG.NextDouble()-0.5f)*2.0f*x_vel;
			}
			
			size = sz;
			// A non-positive sz picks a random size in [0.025, 0.225).
			if( size <= 0.0f )
				size = 0.025f + 0.2f * (float)HSSystem.GenericPRNG.NextDouble();
			
			// Smaller bubbles keep more of their speed: size 0.2 gives 0.97, and any size from
			// about 0.33 up hits the 0.95 floor.
			drag = Math.Max( 0.95f, 1.0f-size*0.15f );
			
			Simulate();
		}
		
		public override void Simulate ()
		{
			QueueRedraw();
			
			time += Time.FrameTime;
			
			Matrix4 m = this.Matrix;
			
			m.AxisX = Vector3.UnitX * size * ( 0.9f+0.1f*(float)Math.Sin(time*4.0f) );
			m.AxisY = Vector3.UnitY * size * ( 0.9f+0.1f*(float)Math.Cos(time*4.0f) );
			m.AxisZ = Vector3.UnitZ * size;
			
			vel += new Vector3( (float)Math.Sin( (4.5f*time) / size ) * Time.FrameTime * 5.5f, Time.FrameTime * 2.0f, 0.0f );
			
			drag = Math.Max( 0.95f, 1.0f-size*0.15f );
			
			vel.X *= drag;
			vel.Y *= drag;
			vel.Z *= 0.99f;
			
			m.AxisW += vel*Time.FrameTime;
			
			this.Matrix = m;
			
			if( Camera.GetActiveCamera().Project( m.AxisW+new Vector3( 0.0f, -size, 0.0f) ).Y < -10 )
			{
				this.ShouldDie = true;
				Bubble.BubbleCount -= 1;
				return;
			}
			
			// After one second the size drops 2.5% per frame, so a size of 0.2 reaches 0.01 after
			// about 119 frames.
			if( time > 1.0f )
			{
				this.size *= 0.975f;
				
				if( size <= 0.01f)
				{
					this.ShouldDie = true;
					Bubble.BubbleCount -= 1;
				}
			}
		}
		
		public override void Render()
		{
			base.Render();
			
			Matrix4 m = this.Matrix;
			
			GameScene.Draw3DTexture( ref m, Assets.Common.BubbleTexture );
		}
		
		public override void GetRenderBounds (out Vector3 min, out Vector3 max, out bool coversEntireScreen, out bool boundsAre2D)
		{
			min = this.Matrix.AxisW - this.Matrix.AxisX - this.Matrix.AxisY - this.Matrix.AxisZ;
			max = this.Matrix.AxisW + this.Matrix.AxisX + this.Matrix.AxisY + this.Matrix.AxisZ;
			
			coversEntireScreen = false;
			boundsAre2D = false;
		}
	}
}

/*
 * Provides a touch button that is polled once per frame. Update follows one touch by ID and lights
 * the button while that touch is inside. It calls OnPress when the lit touch disappears from
 * ActiveTouches, which happens when the finger lifts inside the button. Render draws the tinted
 * background and a centred label whenever alpha is positive.
 */
using System;

using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;

using PSSCommon;

namespace Tipper
{
	public delegate void ButtonCallback();

    public class SimpleButton
    {
        public Vector2 pos;
        public Vector2 size;
        public HSTexture bg;
        public String text;
        public SimpleFont font;
        public float font_scale = 1.0f;
		/// <summary>
		/// -1 means no touch is being followed.
		/// </summary>
		int touch_id = -1;
		bool lit;
		public float alpha = 1.0f;
		
		public bool visible;
		
		public float radius = 0.0f;
		public Vector2 radialPos;
		
		public ButtonCallback OnPress;
		
		public void Render()
		{
			if( alpha > 0.0f )
			{
				visible = true;
				// Lit dims the background tint to 0xb0b0b0; visible is set here and never cleared
				// in this class.
				GameScene.Draw2DTexture( pos.X, pos.Y, size.X, size.Y, bg, (uint)(this.alpha*255.0f)<<24 | ((lit)?(uint)0xb0b0b0:(uint)0xffffff) );
				if( text != null && font != null )
				{
					Vector2 extents = font.GetTextExtents( text, font_scale, 1.0f );
					font.DrawText( text, pos.X + (size.X/2.0f) - (extents.X/2.0f), pos.Y + (size.Y/2.0f) - (extents.Y/2.0f), 0.01f, (lit)?0xffffffff:0xff00ffff, font_scale );
				}
			}
		}
		
		bool IsPointInside( Vector2 p )
		{
			// A radius above zero switches to a circular hit test around radialPos; in a
			// GameScene, points inside the widescreen bars are rejected first.
			if( radius > 0.0f )
			{
				GameScene game = PSSCommon.HSScene.GetActiveScene() as GameScene;
				if( game != null )
				{
					if( game.ws != null )
					{
						if( p.X < game.ws.leftBar )
							return false;
						if( p.Y < game.ws.topBar )
							return false;
						if( p.X > DisplayManager.MainDisplayWidth - game.ws.rightBar )
							return false;
						if( p.Y > DisplayManager.MainDisplayHeight - game.ws.bottomBar )
							return false;
					}
				}
				return ( p - radialPos ).LengthSquared() < radius*radius;
			}
			
			// The rectangle test includes the left, top and right edges but not the bottom one.
			return p.X >= pos.X && p.Y >= pos.Y && p.X <= pos.X+size.X && p.Y < pos.Y+size.Y;
		}
		
		public void Reset()
		{
			this.touch_id = -1;
		}
		
		public bool Update()
		{
			bool button_hit = false;
			
			foreach( var touch in TouchManager.ActiveTouches )
			{
				// Only a new touch can start tracking, but an already tracked touch lights the
				// button again after sliding back inside.
				if( touch.New || this.touch_id == touch.ID )
				{
					if( this.IsPointInside( touch.Position ) )
					{
						button_hit = true;
						this.touch_id = touch.ID;
						this.lit = true;
					}
				}
				
				// A tracked touch outside the button keeps button_hit true but unlights it, so
				// lifting the finger there gives no press.
				if( touch.ID == this.touch_id && !this.IsPointInside( touch.Position ) )
				{
					button_hit = true;
					this.lit = false;
				}
			}
			
			// When no touch is involved this frame, a still-lit button means the tracked finger
			// lifted inside, so the press fires; either way, tracking resets.
			if( !button_hit )
			{
				if( lit && OnPress != null )
				{
					//click!
					this.touch_id = -1;
					this.lit = false;
					OnPress();
					Assets.Common.RedButtonClick.PlayOneShot();
					return true;
				}
				
				this.touch_id = -1;
				this.lit = false;
			}
			
			return false;
		}
    }
}

/*
 * Runs a scrolling credits screen. Activate lays out every text and image entry as a CreditsLine
 * at a fixed Y in scroll space, using ScrollPos as a layout cursor, then resets ScrollPos so the
 * first entry starts just below the bottom edge. Simulate moves ScrollPos from touch drags or a
 * steady drift, wraps it back to LoopPoint past the last line, and fades in a back button.
 * Pressing that button switches State to Disappearing, which scatters the lines sideways in Render
 * and then queues the next scene.
 */
using System;
using System.IO;
using System.Collections.Generic;

using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;

using PSSCommon;

namespace Tipper
{
	public class CreditsScene : HSScene
	{
		public bool GameComplete;
		
		float ScrollVel;
		
		TouchManager.Touch touch;
		
		public float ScrollPos;
		
		SimpleButton BackButton;
		
		/// <summary>
		/// Grows from 0 during Disappearing; it drives the sideways scatter in Render and triggers
		/// the scene switch once it passes 1.
		/// </summary>
		float DisappearOffset;
		
		/// <summary>
		/// Scroll position past which the back button starts fading in; it stays 0 unless the
		/// GameComplete layout sets it.
		/// </summary>
		float BackButtonAppear;
		/// <summary>
		/// Scroll position restored when scrolling passes the end; with GameComplete it lies after
		/// the congratulation block, so the loop repeats only the staff credits.
		/// </summary>
		float LoopPoint;
		
		public FlowState State;
		
		public enum FlowState
		{
			Normal,
			Disappearing,
		}
		
		public class CreditsLine
		{
			public String text;
			public HSTexture image;
			
			public Vector2 pos;
			public Vector2 extents;
			
			public Vector2 scale = new Vector2( 1.0f, 1.0f );
			
			public SimpleFont font;
			
			/// <summary>
			/// Random value in [0,1) that staggers and speeds up this line's scatter when leaving.
			/// </summary>
			public float rand;
			
			public CreditsLine()
			{
				this.rand = (float)HSSystem.GenericPRNG.NextDouble();
			}
		}
		
		private enum ELineType
		{
			Heading,
			LocalisedHeading,
			Body,
			LocalisedBody,
		}
		
		List<CreditsLine> lines = new List<CreditsLine>();
		private Camera MenuCamera = new Camera();
		
		WidescreenBars ws;
		
		public CreditsScene( bool game_complete = false )//constructor
		{
			GameComplete = game_complete;
		
			ws = WidescreenBars.BarsForAspectRatio( 960.0f, 544.0f );
			this.World.Add( ws );
			
			if( !game_complete )
			{
				// The background is added only on the non-completion path.
				World.Add( new Background( this.ws, null ) );
			}
			
			Renderer.ClearColour = new Colour(0.0f,0.0f,0.0f,1.0f);
		}
		
		protected override void Activate()// prepare scene
		{
			this.MenuCamera.Activate();
			
			MenuCamera.NearClipPlane = 10f;
			MenuCamera.FarClipPlane = 20f;
			
			// The BGM path is built from the current theme, and the completion path swaps in a
			// fixed track; playback is skipped when the file is absent.
			String fn = "/Application/Assets/Theme_"+Assets.Level.Theme+"/Audio/BGM.mp3";
			if( GameComplete )
				fn = "/Application/Assets/Theme_WhiteRoom/Audio/WhiteRoom_Level3.mp3";
			
			if( File.Exists( fn ) )
			{
				AudioManager.PlayBGM( fn, true );
			}
			
			World.Add( Light.CreateAmbient( 0xff404040 ) );
			
			World.Add( Light.CreateDir( new Vector3( 1.0f, 1.0f, -1.0f), 0xffffffff ) );
			World.Add( Light.CreateDir( new Vector3( -1.0f, -1.0f, -1.0f), 0xff802020 ) );
			
			MenuCamera.FOV = 13.4f;
			Vector3 campos = new Vector3( 2.5f, -1.0f, 0.0f );
			
			MenuCamera.SetLookAt( campos + new Vector3(0.0f, 0.0f, 15.0f ), campos, new Vector3(0.0f, 1.0f, 0.0f ) );
			
			// The lower limit equals the starting scroll position, one screen height before the
			// first entry.
			ScrollLimits[0] = -DisplayManager.MainDisplayHeight;
			LoopPoint = ScrollLimits[0];
			
			int STEP = 60;
			
			if( GameComplete )
			{
				AddLine( "%CREDITS_CONGRATULATIONS%", ELineType.LocalisedHeading );
				ScrollPos += STEP;
				AddLine( "%CREDITS_CONGRATULATIONS1%", ELineType.LocalisedBody );
				ScrollPos += STEP*2;
				
				
				if( GameState.Current.GetGoldMedalCount() >= GameState.Current.GetMaxGoldMedalCount() )
				{
					AddLine( "%CREDITS_PERFECT%", ELineType.LocalisedHeading );
					AddLine( "%CREDITS_PERFECT1%", ELineType.LocalisedBody );
				}
				else
				{
					AddLine( "%CREDITS_AIM_FOR_GOLD1%", ELineType.LocalisedBody );
				}
				
				// Both marks are taken right after the congratulation text, so the button appears
				// and the loop restarts once that block has scrolled off the top.
				BackButtonAppear = this.ScrollPos;
				LoopPoint = this.ScrollPos;
				
				// Leaves a blank screen before the staff credits.
				ScrollPos += DisplayManager.MainDisplayHeight;
			}
			
			AddImage( Assets.Common.FEBarTextures[43], 0.5f );
			ScrollPos += STEP;
			AddLine( "Example Studio", true );
			AddLine( "Avery Quill" );
			AddLine( "Brook Tanley" );
			AddLine( "Casey Dorn" );
			AddLine( "Dana Fell" );
			AddLine( "Ellis Grove" );
			ScrollPos += STEP;
			AddLine( "Audio Direction and Design" , true );
			AddLine( "Sample Audio Ltd" );
			ScrollPos += STEP;
			AddLine( "Music" , true );
			AddLine( "Frankie Ashdown" );
			ScrollPos += STEP;
			AddLine( "Additional Art" , true);
			AddLine( "Gray Ives" );
			ScrollPos += STEP*4;
			AddLine( "Example Publisher", true );
			AddLine( "Example Publishing Division", true );
			AddLine( "Harper Jessop" );
			AddLine( "Indy Kemble" );
			AddLine( "Jules Larkin" );
			AddLine( "Kit Marlow" );
			AddLine( "Lane Norrey" );
			AddLine( "Morgan Oakes" );
			ScrollPos += STEP*2;
			AddLine( "Special Thanks", true );
			AddLine( "Noel Pryde" );
			AddLine( "Oakley Quarry" );
			AddLine( "Parker Rudd" );
			AddLine( "Quinn Sallow" );
			ScrollPos += STEP;
			AddLine( "Reese Thorne" );
			AddLine( "Sasha Umber" );
			AddLine( "Taylor Vance" );
			ScrollPos += STEP;
			AddLine( "Uma Wren" );
			AddLine( "Val Yarrow" );
			ScrollPos += STEP;
			AddLine( "Wes Zander" );
			AddLine( "Xan Abbot" );
			ScrollPos += STEP*2;
			AddLine( "Everybody else!" );
			
			if( GameComplete )
			{
				ScrollPos += STEP*5;
				AddLine( "%CREDITS_THANKS_FOR_PLAYING%", ELineType.LocalisedHeading );
			}
			
			// Layout is done, so the cursor is reset; a line's on-screen y becomes pos.Y plus the
			// screen height, placing the first entry just below the bottom.
			ScrollPos = -(int)DisplayManager.MainDisplayHeight;
			
			CreditsLine last_line = lines[lines.Count-1];
			// The end of the last entry is the upper limit that triggers the wrap to LoopPoint.
			ScrollLimits[1] = last_line.pos.Y + last_line.extents.Y;
			
			BackButton = new SimpleButton();
			BackButton.size = new Vector2(128.0f,128.0f);
			// Sits in the bottom-right corner inside the widescreen bars with an 8-pixel margin;
			// alpha 0 keeps it hidden until Simulate fades it in.
			BackButton.pos = new Vector2(DisplayManager.MainDisplayWidth-ws.rightBar-BackButton.size.X-8,DisplayManager.MainDisplayHeight-ws.bottomBar-BackButton.size.Y-8);
			BackButton.bg = Assets.Common.FEBarTextures[30];
			BackButton.OnPress = LeaveCredits;
			BackButton.alpha = 0.0f;
			
			base.Activate();
		}
		
		void LeaveCredits()
		{
			State = FlowState.Disappearing;
		}
		
		float[] ScrollLimits = new float[2];
		
		/// <summary>
		/// Plain strings choose between the Heading and Body fonts using the flag.
		/// </summary>
		void AddLine( String s, bool heading = false )
		{
			AddLine( s, heading ? ELineType.Heading : ELineType.Body );
		}
		
		private void AddLine( String s, ELineType type )
		{
			SimpleFont font;
			
			// The localised types use FEFont and MainFont, and the others use the _E variants; an
			// unknown type falls back to MainFont.
			switch( type )
			{
			case ELineType.Heading:
				font = Assets.Common.FEFont_E;
				break;
			case ELineType.LocalisedHeading:
				font = Assets.Common.FEFont;
				break;
			case ELineType.Body:
				font = Assets.Common.MainFont_E;
				break;
			case ELineType.LocalisedBody:
			default:
				font = Assets.Common.MainFont;
				break;
			}
			
			String s1;
			if( s.StartsWith( "%" ) )
				s1 = LocalisationManager.Translate( s );
			else
				s1 = s;
			
			// Splits on newlines and wraps to the width between the widescreen bars; each wrapped
			// row becomes its own CreditsLine.
			List<String> words = SpeechBubble.WordWrapText( s1.Split('\n'), font, DisplayManager.MainDisplayWidth - (ws.leftBar+ws.rightBar), false );
			
			foreach( var line in words )
			{
				CreditsLine new_line = _AddLine( line, font );
				
				if( type == ELineType.Heading || type == ELineType.LocalisedHeading )
				{
					// Every row of a heading except the last pulls the cursor back by 20% of its
					// height, packing multi-row headings tighter. The test compares text, so a row
					// identical to the last one is not pulled back either.
					if( line != words[words.Count-1] )
						ScrollPos -= new_line.extents.Y*0.2f;
				}
			}
		}
		
		private CreditsLine _AddLine( String s, SimpleFont font )
		{
			CreditsLine l = new CreditsLine();
			if( s.StartsWith( "%" ) )
				l.text = LocalisationManager.Translate( s );
			else
				l.text = s;
			l.font = font;
			
			l.extents = l.font.GetTextExtents( l.text, new Vector2( 1.0f, 1.0f ) );
			// Rows wider than 95% of the display are squeezed horizontally only: at a width of
			// 960, a 1000-pixel row gets scale.X 0.912, and its extents are then measured again.
			if( l.extents.X > DisplayManager.MainDisplayWidth * 0.95f )
			{
				l.scale.X = DisplayManager.MainDisplayWidth * 0.95f / l.extents.X;
				l.extents = l.font.GetTextExtents( l.text, l.scale );
			}
			
			// Centres the row horizontally at the current cursor; the cursor then moves down by
			// the row height, which spaces consecutive lines.
			l.pos = new Vector2( DisplayManager.MainDisplayWidth / 2 - l.extents.X / 2, this.ScrollPos );
			
			lines.Add( l );
			
			ScrollPos += l.extents.Y;
			
			return l;
		}
		
		void AddImage( HSTexture tex, float scale = 1.0f )
		{
			CreditsLine l = new CreditsLine();
			
			// Images use the same layout as text, with the texture size times scale as their
			// extents.
			l.extents = new Vector2( tex.Width, tex.Height ) * scale;
			l.image = tex;
			l.pos = new Vector2( DisplayManager.MainDisplayWidth / 2 - l.extents.X / 2, this.ScrollPos );
			
			lines.Add( l );
			
			ScrollPos += l.extents.Y;
		}
		
		protected override void Deactivate()
		{
			base.Deactivate();
			
			this.MenuCamera.Deactivate();
		}
		
		public override void Simulate ()
		{
			base.Simulate ();
			
			if( this.State == FlowState.Normal )
			{
				// ScrollVel is taken from the drag delta only when the touch seen last frame is
				// still active, so the first frame of a new touch causes no jump. The first active
				// touch is then remembered for the next frame.
				if( TouchManager.ActiveTouches.Count <= 0 )
				{
					touch = null;
				}
				else
				{
					if( this.touch != null && this.touch.Active )
					{
						//scroll globally
						ScrollVel = -(touch.Position.Y-touch.LastPosition.Y);
					}
					touch = TouchManager.ActiveTouches[0];
				}
				
				ScrollPos += ScrollVel;
				
				// Velocity relaxes toward a drift of 1 per frame: from -10 it goes to -8, then
				// -6.2, until capped at 1; from 20 it goes to 17, then 14.3, until floored at 1.
				if( ScrollVel < 1.0f )
					ScrollVel = Math.Min( ScrollVel*0.9f + 1.0f, 1.0f );
				else
					ScrollVel = Math.Max( ScrollVel*0.9f - 1.0f, 1.0f );
				
				// Once visible, the button keeps updating and fades up to alpha 0.5 at 1 per
				// second, even if the credits are scrolled back.
				if( this.ScrollPos > BackButtonAppear || this.BackButton.alpha > 0.0f )
				{
					this.BackButton.alpha = Math.Min( 0.5f, this.BackButton.alpha + Time.FrameTime );
					this.BackButton.Update();
				}
			}
			else if( State == FlowState.Disappearing )
			{
				// While leaving, the scroll coasts to a stop and the offset grows 0.8 per second,
				// so the switch is queued after about 1.25 seconds.
				this.ScrollVel *= 0.9f;
				this.ScrollPos += this.ScrollVel;
				
				this.DisappearOffset += Time.FrameTime * 0.8f;
				
				if( DisappearOffset > 1.0f )
				{
					// Completion goes to a load screen with no game parameters; otherwise the
					// scene returns to the menu with FromCredits set.
					if( GameComplete )
						QueueNewActiveScene( new LoadScreenScene( null ) );
					else
					{
						MenuScene.FromCredits = true;
						QueueNewActiveScene( new MenuScene() );
					}
				}
				
				BackButton.alpha = Math.Max( 0.0f, BackButton.alpha - Time.FrameTime*2.0f );
			}
			
			// Below the lower limit nothing else is done; past the upper limit the scroll jumps
			// back to LoopPoint.
			if( ScrollPos < ScrollLimits[0] )
				return;
			
			if( ScrollPos > ScrollLimits[1] )
			{
				ScrollPos = LoopPoint;
			}
		}
		
		public override void Render()
		{
			base.Render ();
			
			float off = 0.0f;
			int i = 0;
			foreach( CreditsLine line in lines )
			{
				++i;
				
				if( State == FlowState.Disappearing )
				{
					// Each line starts moving once DisappearOffset exceeds half its rand, then
					// moves quadratically, alternating left and right by index. With
					// DisappearOffset 1 and rand 0.5: (1-0.25)*1.5 = 1.125, squared is about 1.27,
					// giving about 1215 pixels at width 960.
					off = Math.Max( 0.0f, DisappearOffset - line.rand*0.5f );
					off *= (1.0f+line.rand);
					off *= off;
					off *= (i % 2 == 0) ? 1 : -1;
					off *= DisplayManager.MainDisplayWidth;
				}
				
				float y = line.pos.Y - ScrollPos;
				
				// Lines are in layout order, so the first one below the screen ends the loop;
				// lines fully above the top are skipped.
				if( y > DisplayManager.MainDisplayHeight )
					break;
				else if( y + line.extents.Y < 0 )
					continue;
				
				if( line.text != null && line.font != null )
					line.font.DrawText( line.text, line.pos.X + off, y, 0.01f, 0xffffffff, line.scale );
				
				if( line.image != null )
				{
					GameScene.Draw2DTexture( line.pos.X + off, y, line.extents.X, line.extents.Y, line.image );
				}
			}
			
			BackButton.Render();
			
			if( State == FlowState.Disappearing )
			{
				// Bars are drawn over the scattering lines only while leaving.
				ws.Render();
			}
		}
	}
}

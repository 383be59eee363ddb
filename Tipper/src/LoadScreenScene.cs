/*
 * Shows a loading screen between scenes and runs the theme asset load behind it. The first
 * instance in a run (static Initial) draws the splash texture over a white clear. Later instances
 * capture the last rendered frame and fade it away over a black screen with a loading label. Both
 * modes draw the rotating load icon. Update sequences the phases: a fade-in, then one update that
 * loads the theme assets, then a fade-out that stops audio and queues GameScene or MenuScene.
 * ShinyEffect is a separate fading, growing sprite with simple motion.
 */
using System;

using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;

using PSSCommon;

namespace Tipper
{
    internal class ShinyEffect
    {
		private Vector2 pos;
		
		public float age;
		
		private HSTexture tex;
		
		public bool finished;
		
		public Vector2 vel = new Vector2( 0.0f, 0.0f );
		public Vector2 acc = new Vector2( 0.0f, 0.0f );
		public float drag = 1.0f;
		
		public float speed = 1.0f;
		
		public ShinyEffect( Vector2 _pos, HSTexture _tex )
		{
			this.pos = _pos;
			this.tex = _tex;
		}
		
		public void Update()
		{
			// Position moves with the old velocity before acceleration is added, and drag
			// multiplies once per update regardless of frame time.
			this.pos += this.vel * Time.FrameTime;
			this.vel += this.acc * Time.FrameTime;
			this.vel *= drag;
			
			this.age += Time.FrameTime * speed;
			
			if( this.age > 1.5f )
				this.finished = true;
		}
		
		public void Render()
		{
			// Alpha rises over age 0 to 1/3 and falls toward age 1.5: at age 1.0 it is min(1, 0.5)
			// = 0.5. Size grows to 64 by age 0.5.
			float alpha = System.Math.Min( 1.0f, System.Math.Max( 0.0f, this.age * 3.0f ) );
			alpha = System.Math.Min( alpha, System.Math.Max( 0.0f, 1.5f-this.age ) );
			float size = 64 * System.Math.Max( 0.0f, System.Math.Min( 1.0f , this.age * 2.0f ) );
			GameScene.Draw2DTexture( this.pos.X-size/2.0f, this.pos.Y-size/2.0f, size, size, tex, (uint)(alpha*255.0f)<<24 | 0xffffff );
		}
    }
	
	class LoadScreenScene : HSScene
	{
		private Camera ScreenCamera = new Camera();
		
		public int LoadCount;
		
		/// <summary>
		/// Deactivate clears this flag, so only the first load screen shown takes the splash path.
		/// </summary>
		private static bool Initial = true;
		
		private static HSTexture LoadScreenTexture;
		private static HSTexture LoadIcon;
		
		private GameScene.GameParameters GameParams;
		
		private WidescreenBars ws;
		
		private float FadeIn;
		private float FadeOut;
		
		public LoadScreenScene( GameScene.GameParameters game_params = null, bool initial = false )
		{
			this.GameParams = game_params;
			
			this.ws = WidescreenBars.BarsForAspectRatio( 960.0f, 544.0f );
			this.World.Add( ws );
		}
		
		public static void LoadAssets( HSTexture load_screen )
		{
			// The icon is loaded only once, but the splash texture is replaced on every call.
			if( LoadIcon == null )
			{
				LoadIcon = HSTexture.LoadFromPNG( "/Application/Assets/UI/FE_LoadIcon.png" );
			}
			
			LoadScreenTexture = load_screen;
		}
		
		protected override void Activate()
		{
			this.ScreenCamera.Activate();
			this.ScreenCamera.SetLookAt( Vector3.Zero, Vector3.UnitZ, Vector3.UnitY );
		
			AudioManager.StopAllSFX( 0.5f );
			
			if( Initial )
			{
				this.FadeIn = 0.0f;
				
				Renderer.ClearColour = new PSSCommon.Colour( 1.0f, 1.0f, 1.0f, 1.0f );
			}
			else
			{
				if( GameScene.ScreenCapture == null )
				{
					GameScene.ScreenCapture = HSTexture.CreateFromRenderContext();
				}
				
				// The capture holds the previous scene's last frame; FadeIn 1 draws it fully
				// opaque over the load screen at first.
				GameScene.ScreenCapture.CaptureFromRenderContext();
				this.FadeIn = 1.0f;
				
				Renderer.ClearColour = new PSSCommon.Colour( 0.0f, 0.0f, 0.0f, 1.0f );
				
				if( LoadScreenTexture != null )
				{
					World.Add( new Background( this.ws, LoadScreenTexture ) );
				}
			}
		}
		
		protected override void Deactivate()
		{
			if( Initial )
				Initial = false;
		}
		
		public override void Render()
		{
			base.Render();
			
			if( Initial && LoadScreenTexture != null )
			{
				GameScene.Draw2DTexture( ws.leftBar, ws.topBar, DisplayManager.MainDisplayWidth - (ws.leftBar+ws.rightBar), DisplayManager.MainDisplayHeight - (ws.topBar+ws.bottomBar), LoadScreenTexture );
			}
			
			if( !Initial )
			{
				string s = LocalisationManager.Translate("%MENU_LOADING%");
				if( Assets.Common.FEFont != null )
				{
					uint col = 0xFFffffff;
					if( this.GameParams == null )
					{
						// When heading to the menu, the label fades with FadeOut; when heading to
						// a game it stays opaque, and the black quad drawn later covers it
						// instead.
						col = (uint)((1.0f-FadeOut)*255.0f)<<24 | 0xffffff;
					}
					
					Assets.Common.FEFont.DrawCentredText( s, DisplayManager.MainDisplayWidth/2, DisplayManager.MainDisplayHeight/2, 0.01f, col, new Vector2( 1.0f, 1.0f ) );
				}
				
				if( FadeIn > 0.0f )
				{
					uint col = (uint)((this.FadeIn)*255.0f)<<24;
					col = col | 0xffffff;
					
					// Starting at the last row with a negative height draws the capture flipped
					// vertically.
					GameScene.Draw2DTexture(0, DisplayManager.MainDisplayHeight-1, DisplayManager.MainDisplayWidth, -DisplayManager.MainDisplayHeight, GameScene.ScreenCapture, col );
				}
			}
			
			RenderLoadCircle( this.ws, this.LoadCount );
			
			if( !Initial && this.FadeOut > 0.0f && this.GameParams != null )
			{
				uint col = (uint)((this.FadeOut)*255.0f)<<24;
				
				RenderStateManager.DisableDepthTest();
				DrawingTools.Draw2DQuadNoTex( new Vector3(0.0f, 0.0f, 0.01f), new Vector2( DisplayManager.MainDisplayWidth, DisplayManager.MainDisplayHeight ), col );
				RenderStateManager.EnableDepthTest();
			}
		}
		
		public static void RenderLoadCircle( WidescreenBars ws, int LoadCount )
		{	
			Vector3 icon_pos = new Vector3( DisplayManager.MainDisplayWidth - ws.rightBar - 64, DisplayManager.MainDisplayHeight - ws.bottomBar - 64, 0.01f );
			
			// Each LoadCount step turns the icon 30 degrees, repeating every 12 steps. Alpha rises
			// 40 per step and saturates at 255 from count 7, where 280 is clamped.
			float angle = ( (LoadCount % 12) * PhysicsConstants.Pi ) / 6.0f;
			
			uint alpha = Math.Min( (uint)(LoadCount*40), 255u )<<24;
			
			DrawingTools.Draw2DQuadRotated( icon_pos, angle, new Vector2(80,80), LoadIcon, alpha | 0xffffff );
		}
		
		public override void Update()
		{
			if( FadeIn > 0.0f )
			{
				// Phase one: the capture fades at 2 per second, taking half a second from 1.
				FadeIn = System.Math.Max( 0.0f, FadeIn - Time.FrameTime*2.0f );
			}
			else if( FadeOut > 0.0f )
			{
				// Phase three: the scene fades out over half a second while the BGM volume fades
				// inversely; at full fade the audio stops and the next scene is queued.
				FadeOut = System.Math.Min( 1.0f, FadeOut + Time.FrameTime*2.0f );
				AudioManager.BGMFade = Math.Max( 0.0f, 1.0f-FadeOut );
				if( FadeOut >= 1.0f )
				{
					AudioManager.StopAllSFX( 0.0f );
					AudioManager.StopBGM();
					
					// With GameParams the game for that stage starts; without them, the menu does.
					if( this.GameParams != null )
					{
						QueueNewActiveScene( new GameScene( this.GameParams ) );
					}
					else
					{
						QueueNewActiveScene( new MenuScene() );
					}
					
					BootScreenScene.DisposeOfLoadScreen();
				}
			}
			else
			{
				//At last...begin asset-load!
				if( GameParams != null )
					Assets.LoadThemeAssets( GameData.GetThemeForStage( GameParams.StageIndex ) );
				else
					Assets.LoadThemeAssets( "Prototype" );
				//When we get here, this scene should be ready to say 'menu screen loading...' or equivalent, before the queue swap occurs 
				
				FadeOut = 0.001f;
			}
		}
		
		
	}
}

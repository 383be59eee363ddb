/*
 * Runs the front-end menus as one scene: a title screen, a main menu with a carousel of game
 * modes, world select, stage pages, a "more" screen with options, language and control pages, and
 * an in-app purchase flow. Each GoTo method builds one screen by emptying the `sliders` list and
 * adding new MenuSlider entities to World, each carrying a MenuCallback and a StageID argument.
 * Simulate runs every frame. It polls the purchase state machine, animates the title, updates any
 * SpeechBubble, turns touch back on once sliders stop moving, runs the queued NextMenuTransition
 * and fades the background. The static fields (worldSelect, FirstTimeIntoMenu, LastPlayedStage,
 * FromCredits, timeElapsedIap) outlive a scene instance, so a freshly built MenuScene can reopen
 * the screen the player left.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Environment;
using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core.Imaging;
using Sce.PlayStation.Core.Input;
using PSSCommon;
using Sce.PlayStation.Core.Services;

namespace Tipper
{
	public class MenuScene : HSScene
	{	
		/// <summary>
		/// When set, the next non-first Activate opens the More screen instead of a stage page and
		/// clears the flag, so it applies once.
		/// </summary>
		public static bool FromCredits = false;
		
		/// <summary>
		/// Static and only advanced while a purchase is in progress; Render shows its blinking dot
		/// during the first half of each second, when timeElapsedIap % 1 is below 0.5.
		/// </summary>
		private static float timeElapsedIap = 0;
		/// <summary>
		/// Carousel position on the main menu, from 0 to maxGameMode; 0 is the neutral slider and 1
		/// or 2 are the Stars and Timed sliders that GoToMainMenu adds when their worlds are
		/// unlocked.
		/// </summary>
		private int gameMode = 0;
		private int maxGameMode = 0;
		/// <summary>
		/// Static, so the centred world on world select survives a rebuild of the scene;
		/// ResetDataConfirm puts it back to 0.
		/// </summary>
		private static int worldSelect = 0;
		/// <summary>
		/// While true, Simulate runs only the title animation and Render draws the tap-to-start
		/// text; GoToMainMenu clears it.
		/// </summary>
		public static bool FirstTimeIntoMenu = true;
		/// <summary>
		/// (-1,-1) means no stage has been played, and Activate then opens the main menu instead of
		/// a stage page.
		/// </summary>
		public static GameData.StageID LastPlayedStage = new GameData.StageID(-1, -1);
		
		private InAppPurchaseDialog iapDialog=null;
		/// <summary>
		/// Phases that UpdateDLCPurchasing steps through: waiting for product info, waiting for
		/// ticket info before buying, waiting for ticket info after the purchase dialog, and
		/// waiting for the purchase dialog itself; eNone means no purchase is running.
		/// </summary>
		private enum EIapState
		{
			eNone	= 0,
			eGetInfo= 1,
			eGetTicketInfo = 2,
			eCheckAlreadyPurchased = 3,
			eBuy=4
		}
		private EIapState IapState = EIapState.eNone;
		/// <summary>
		/// True only while the world select screen is built; Simulate combines it with the DLC lock
		/// of the centred world to fade the background to grey.
		/// </summary>
		private bool OnWorldSelectScreen = false;
		
		
		/// <summary>
		/// BGGrey is layered with BG and starts with Light 0; Simulate only raises it while fading
		/// toward a DLC-locked world.
		/// </summary>
		public MenuScene()
		{
			EnabledCachedRendering();

			ws = WidescreenBars.BarsForAspectRatio( 960, 544 );
			World.Add(ws);
			
			BG = new Background( ws, null );
			World.Add( BG );
			BGGrey = new Background( ws, Assets.Common.BackgroundTextureGrey );
			BGGrey.Light = 0.0f;
			World.Add( BGGrey );
		}
		
		/// <summary>
		/// The look-at puts the eye 15 units along +Z from (2.5,-1,0), so the 10 to 20 clip range
		/// keeps geometry between z = 5 and z = -5. On the first entry no screen is built here; the
		/// title stays up until Simulate sees a tap.
		/// </summary>
		protected override void Activate()
		{
			MenuCamera.Activate();
			MenuCamera.NearClipPlane = 10.0f;
			MenuCamera.FarClipPlane = 20.0f;
			
			string music_file = "/Application/Assets/Theme_Prototype/Audio/BGM.mp3";
			// Background music is optional; a missing file just means silence.
			if(File.Exists(music_file))
			{
				AudioManager.PlayBGM(music_file, true);
			}
			
			World.Add ( Light.CreateAmbient( 0xFF404040 ) );
			World.Add ( Light.CreateDir( new Vector3( 1, 1, -1 ), 0xFFFFFFFF ) );
			World.Add ( Light.CreateDir( new Vector3( -1, -1, -1 ), 0xFF802020 ) );
			
			MenuCamera.FOV = 13.4f;
			Vector3 cam_center = new Vector3( 2.5f, -1, 0);
			MenuCamera.SetLookAt( cam_center + new Vector3( 0, 0, 15.0f ), cam_center, new Vector3( 0, 1, 0 ) );
			
			// Re-entry from credits or from a game picks the screen to rebuild; the first entry
			// leaves that to the title tap.
			if(!FirstTimeIntoMenu)
			{
				if(FromCredits)
				{
					FromCredits = false;
					GoToMoreScreen(new GameData.StageID());
				}
				else
				{
					if(LastPlayedStage.world_index == -1)
					{
						GoToMainMenu();
					}
					else
					{
						// Stage pages hold ten stages, so a stage index below 10 opens page 0 and
						// any other opens page 10; for example, a last stage of (2,13) opens
						// StageID(2,10).
						GameData.StageID select_screen = new GameData.StageID(LastPlayedStage.world_index, LastPlayedStage.stage_index < 10 ? 0 : 10);
						
						// Only worlds shown on world select, those below the Stars world index,
						// update worldSelect; returning from a Stars or Timed stage keeps the
						// world the player had centred.
						if(LastPlayedStage.world_index >= 0 && LastPlayedStage.world_index < GameData.GetWorldIndexForLevelType(GameScene.GameType.Stars))
						{
							worldSelect = LastPlayedStage.world_index;
						}
						
						GoToStageSelect(select_screen);
					}
				}
			}
			
			base.Activate();
		}
		
		protected override void Deactivate()
		{
			base.Deactivate();

			MenuCamera.Deactivate();
		}

		/// <summary>
		/// Simulate lowers this by three times the frame time, down to 0, while a StartGame
		/// transition waits.
		/// </summary>
		private float LoadOffset = 1.0f;

		public override void Render()
		{
			base.Render();
			
			// titleOffset runs from 0 to 1, and the vertical position is (2t-1)*H/2 - h/2 - 100.
			// At t=1 the texture sits 100 px above the centre; at t=0 it is a full half-screen
			// higher and off the top. With H=544, t=0.5 puts its top at -h/2-100.
			if(titleOffset > 0)
			{
				HSTexture tex = Assets.Common.FEBarTextures[43];

				float w = tex.Width * 0.75f;
				float h = tex.Height * 0.75f;

				GameScene.Draw2DTexture(
					DisplayManager.MainDisplayWidth / 2 - w / 2,
					(titleOffset * 2.0f - 1) * DisplayManager.MainDisplayHeight / 2 - h / 2 - 100,
					w, h, tex, 0xFFFFFFFF);
			}
			
			// The text is drawn only once the title has fully arrived, and blinks on for 0.5 s of
			// every 0.9 s cycle of pressStartFlash.
			if( (FirstTimeIntoMenu) && titleOffset >= 1.0f && ((pressStartFlash) % 0.9f > 0.4f) )
			{
				// The text may use 95% of the width left between the widescreen bars; the Math.Min
				// only shrinks long translations and never enlarges them, so a text 1000 wide
				// against a w of 800 gets scale 0.8.
				float w = (DisplayManager.MainDisplayWidth - ws.leftBar - ws.rightBar) * 0.95f;
				string tap_to_start = LocalisationManager.Translate( "%MAINMENU_START%" );
				
				float scale = Math.Min( 1.0f, w / Assets.Common.FEFont.GetTextExtents( tap_to_start, Vector2.One ).X );
				
				Assets.Common.FEFont.DrawCentredText( tap_to_start, DisplayManager.MainDisplayWidth / 2, DisplayManager.MainDisplayHeight / 2 + 150,
					0.01f, 0xFFFFFFFF, new Vector2( scale, scale ) );
			}
			else
			{
				if(Dialog != null)
				{
					Dialog.Render();
				}
	
				// Delegate inequality compares target and method, so this hides the purchase dot
				// while a StartGame transition is queued or the load screen is pending.
				if(NextMenuTransition != new MenuCallback(StartGame) && !showLoading)
				{
				  	if(IapState != EIapState.eNone && (timeElapsedIap % 1.0f) < 0.5f)
				  	{
				  		Assets.Common.MainFont.DrawText(".", 0, 0, 0.01f, 0xFFFFFFFF, new Vector2(1,1));
				  	}
				}
			}
		}
		
		private PSSCommon.Camera MenuCamera = new PSSCommon.Camera();
		/// <summary>
		/// Every slider action takes a StageID, even when the handler ignores it, so one delegate
		/// type serves all buttons.
		/// </summary>
		public delegate void MenuCallback( GameData.StageID index );
		public delegate void SliderCallback( MenuSlider slider );
		List<MenuSlider> sliders = new List<MenuSlider>();
		/// <summary>
		/// Pending menu action plus its argument, run by Simulate; depending on the callback it
		/// runs at once or waits for World layer 1 to empty.
		/// </summary>
		public MenuCallback NextMenuTransition = null;
		public GameData.StageID NextMenuTransitionParameter = new GameData.StageID();
		/// <summary>
		/// Kept so that dragging the effects slider does not start a new test sound while the
		/// previous one still plays.
		/// </summary>
		PSSCommon.AudioInstance SFXTestSound = null;
		private float titleOffset = 0.0f;
		private float pressStartFlash = 0.0f;
		/// <summary>
		/// While non-null, Simulate updates it and returns early, which blocks transitions and
		/// keeps touch off for the menu until it finishes.
		/// </summary>
		private SpeechBubble Dialog = null;
		private bool showLoading = false;
		
		/// <summary>
		/// Only sends the sliders off screen and stops dragging; the list keeps them until the next
		/// GoTo method clears it.
		/// </summary>
		public void RemoveSliders()
		{
			foreach(MenuSlider slider in sliders)
			{
				slider.LeaveScreen();
				slider.Draggable = false;
			}
		}
		
		public void ShowFeatureNotAvailable(GameData.StageID unused)
		{
		}

		/// <summary>
		/// The text is a literal rather than a localisation key, so it is shown untranslated.
		/// </summary>
		public void UnlockAllLevels(GameData.StageID unused)
		{
			Dialog = new SpeechBubble(false);
			GameState.Current.UnlockAllLevels();
			Dialog.AddText("All levels unlocked!");
		}

		/// <summary>
		/// Simulate calls this only after World layer 1 is empty.
		/// </summary>
		public void GoToCredits(GameData.StageID unused)
		{
			QueueNewActiveScene(new CreditsScene( false ));
		}

		/// <summary>
		/// Handler for the yes button of the ResetData dialog. It replaces the save data with a
		/// fresh GameData but carries over DLC_Unlocked and language, so a reset neither relocks
		/// purchased worlds nor changes the language. The queued GoToMainMenu runs only after this
		/// confirmation bubble closes, because Simulate returns early while Dialog is set.
		/// </summary>
		public void ResetDataConfirm()
		{
			Dialog = new SpeechBubble(true);
			Dialog.AddText("%NOTIFY_DATA_CLEARED%");

			int dlc = GameState.Current.DLC_Unlocked;
			string lang = GameState.Current.language;
			
			GameState.Current = new GameData();
			// worldSelect is static and would otherwise still point at a world the reset data may
			// lock.
			worldSelect = 0;

			GameState.Current.DLC_Unlocked = dlc;
			GameState.Current.language = lang;
			
			// Binding to MenuCallback selects the GoToMainMenu(StageID) overload, because the
			// delegate's signature requires a StageID.
			NextMenuTransition = new MenuCallback(GoToMainMenu);
		}

		/// <summary>
		/// ButtonCallback takes no arguments, so this wrapper supplies the StageID that
		/// GoToMoreScreen expects.
		/// </summary>
		public void ResetDataCancel()
		{
			GoToMoreScreen(new GameData.StageID());
		}

		/// <summary>
		/// Builds the confirmation bubble with two 128x128 buttons, with yes one button width right
		/// of the screen centre and no one width left, both half a button below the centre; on a
		/// 960x544 display that is yes at (608,336) and no at (352,336).
		/// </summary>
		public void ResetData(GameData.StageID unused)
		{
			Dialog = new SpeechBubble(false);
			Dialog.AddText("%NOTIFY_DATA_CLEAR_CONFIRM%");
			Dialog.buttons = new List<SimpleButton>();

			SimpleButton yesButton = new SimpleButton();
			yesButton.alpha = 0.0f;
			yesButton.bg = Assets.Common.FEBarTextures[30]; //yes
			yesButton.OnPress = new ButtonCallback(ResetDataConfirm);
			yesButton.size = new Vector2(128, 128);
			yesButton.pos = new Vector2((float)(DisplayManager.MainDisplayWidth / 2) + yesButton.size.X, (float)(DisplayManager.MainDisplayHeight / 2) + yesButton.size.Y / 2.0f );

			Dialog.buttons.Add(yesButton);

			SimpleButton noButton = new SimpleButton();
			noButton.alpha = 0.0f;
			noButton.bg = Assets.Common.FEBarTextures[31]; // no
			noButton.OnPress = new ButtonCallback(ResetDataCancel);
			noButton.size = new Vector2(128, 128);
			noButton.pos = new Vector2((float)(DisplayManager.MainDisplayWidth / 2) - noButton.size.X, (float)(DisplayManager.MainDisplayHeight / 2) + noButton.size.Y / 2.0f );
	
			Dialog.buttons.Add(noButton);
		}
		
		/// <summary>
		/// This is the Back button of the More screen, so saving here keeps changes made on the
		/// options, language and control pages.
		/// </summary>
		public void GoToMainMenuFromOptions(GameData.StageID unused)
		{
			GameState.SaveGameData();
			GoToMainMenu();
		}
		
		public void GoToMainMenu(GameData.StageID unused)
		{
			GoToMainMenu ();
		}
		
		/// <summary>
		/// Builds the main menu: sliders[0] is Play, sliders[1] is More, sliders[2] is the neutral
		/// mode slider, and an optional Stars slider and an optional Timed slider follow.
		/// UpdateGameModeSliders depends on this order and on only the mode sliders having a Height
		/// above 1.
		/// </summary>
		public void GoToMainMenu()
		{
			OnWorldSelectScreen = false;
			FirstTimeIntoMenu = false;
			
			sliders.Clear();
			
			MenuSlider to_add = null;
			
			// Two bottom buttons of length 2, at x 0 and x 4, on row -2.
			for(int i = 0; i < 2; i++)
			{
				float col = i * 4.0f;
				float row = -2.0f;
				Matrix4 m = Matrix4.Translation(col, row, -1);
				to_add = new MenuSlider(m);
				sliders.Add(to_add);
				
				sliders[i].SetLength(2);
				sliders[i].InFront = false;
				World.Add(sliders[i]);
				
				sliders[i].MenuTexture = null;
			}
			sliders[0].Name = "%MAINMENU_PLAY%";
			// Until stage (0,1) is available, Play skips world select and starts a game with a
			// default StageID.
			if(!GameState.Current.IsStageAvailable(new GameData.StageID(0, 1)))
			{
				sliders[0].MenuCallback = new MenuCallback( StartGame );
				sliders[0].LevelIndex = new GameData.StageID();
			}
			else
			{
				sliders[0].MenuCallback = new MenuCallback( GoToWorldSelect );
			}
			
			int timed_world = GameData.GetWorldIndexForLevelType(GameScene.GameType.Timed);
			int stars_world = GameData.GetWorldIndexForLevelType(GameScene.GameType.Stars);
			
			sliders[1].Name = "%MAINMENU_MORE%";
			sliders[1].OverrideMesh = Assets.Level.HorizontalSliders[3];
			sliders[1].MenuCallback = new MenuCallback( GoToMoreScreen );

			gameMode = 0;
			maxGameMode = 0;
			// The neutral mode slider has entry 0; its current position is set 4 units above
			// StartPos, so it begins away from its resting place.
			to_add = new MenuSlider(Matrix4.Translation(1, 0.1f, -1));
			sliders.Add(to_add);
			Matrix4 to_add_matrix = to_add.Matrix;
			to_add_matrix.AxisW = to_add.StartPos + new Vector3(0, 4, 0);
			to_add.Matrix = to_add_matrix;

			to_add.SetLength(4);
			to_add.Type = GameSlider.SliderType.Immovable;
			to_add.Invisible = true;
			to_add.Height = 2;
			to_add.OverrideMesh = Assets.Level.FESliderBigNeutral;
			to_add.OverrideMeshOffset.Y = -0.5f;
			to_add.MenuTexture = Assets.Common.FEBarTextures[43];
			to_add.MenuTextureScale = 1.5f;
			to_add.Name = " ";
			to_add.LevelIndex = new GameData.StageID(worldSelect, 0);
			to_add.menuEntry = maxGameMode;

			// The neutral slider becomes visible and movable only if the Stars or Timed world is
			// unlocked; otherwise it stays an invisible, immovable backdrop with no carousel.
			if(!GameState.Current.IsWorldDLCLocked(stars_world) || !GameState.Current.IsWorldDLCLocked(timed_world))
			{
				to_add.Invisible = false;
				to_add.Type = GameSlider.SliderType.Normal;
				to_add.Steps = -1;
			}
			World.Add(to_add);

			if(!GameState.Current.IsWorldDLCLocked(stars_world))
			{
				// The right arrow goes on the slider added before this one, which chains each
				// slider to the next in carousel order.
				to_add.MenuCallbackRight = new MenuCallback(SelectNextGameMode);

				maxGameMode++;
				// Carousel sliders sit 5 units apart, so entry 1 rests at x = 6, and it starts 5
				// units further right at x = 11.
				to_add = new MenuSlider(Matrix4.Translation(1 + maxGameMode * 5, 0.1f, -1));
				sliders.Add(to_add);	
				
				to_add.SetLength(4);
				to_add.Height = 2;
				to_add.OverrideMesh = Assets.Level.FESliderBigStars;
				to_add.OverrideMeshOffset.Y = -0.5f;
				to_add.Name = "%MAINMENU_STARS%";
				to_add.NameOffset.Y = -1;
				to_add.Steps = -1;
				to_add.LevelIndex = new GameData.StageID(stars_world, 0);

				to_add.menuEntry = maxGameMode;
				World.Add(to_add);

				to_add_matrix = to_add.Matrix;
				to_add_matrix.AxisW = to_add.StartPos + new Vector3(5, 0, 0);
				to_add.Matrix = to_add_matrix;
				to_add.MenuCallbackLeft = new MenuCallback(SelectPrevGameMode);
			}

			if(!GameState.Current.IsWorldDLCLocked(timed_world))
			{
				to_add.MenuCallbackRight = new MenuCallback(SelectNextGameMode);

				// maxGameMode is 1 here if Stars was locked and 2 otherwise; with both unlocked
				// the entries 0, 1 and 2 rest at x 1, 6 and 11.
				maxGameMode++;
				to_add = new MenuSlider(Matrix4.Translation(1 + maxGameMode * 5, 0.1f, -1));
				sliders.Add(to_add);

				to_add.SetLength(4);
				to_add.Height = 2;
				to_add.OverrideMesh = Assets.Level.FESliderBigTimed;
				to_add.OverrideMeshOffset.Y = -0.5f;
				to_add.Name = "%MAINMENU_SPEED%";
				to_add.NameOffset.Y = -1;
				to_add.Steps = -1;
				to_add.LevelIndex = new GameData.StageID(timed_world, 0);

				to_add.menuEntry = maxGameMode;

				World.Add(to_add);

				to_add_matrix = to_add.Matrix;
				to_add_matrix.AxisW = to_add.StartPos + new Vector3(5, 0, 0);
				to_add.Matrix = to_add_matrix;
				
				to_add.MenuCallbackLeft = new MenuCallback(SelectPrevGameMode);
			}
			
			// gameMode was reset to 0 above, so the neutral slider is centred and Play is rewired
			// to match.
			UpdateGameModeSliders();
			
			MenuCamera.FOV = 13.4f;
			Vector3 cam_center = new Vector3( 2.5f, -1, 0);
			MenuCamera.SetLookAt( cam_center + new Vector3( 0, 0, 15.0f ), cam_center, new Vector3( 0, 1, 0 ) );
		}

		/// <summary>
		/// All sliders stop dragging before the carousel shifts, so none stays grabbed while
		/// StartPos values change; at mode 0 nothing moves, but Play is still rewired.
		/// </summary>
		public void SelectPrevGameMode(GameData.StageID unused)
		{
			if(gameMode > 0)
			{
				gameMode--;
				
				foreach(MenuSlider slider in sliders)
				{
					slider.StopDragging();
				}
			}
			
			UpdateGameModeSliders();
		}
		public void SelectNextGameMode(GameData.StageID unused)
		{
			if(gameMode < maxGameMode)
			{
				gameMode++;

				foreach(MenuSlider slider in sliders)
				{
					slider.StopDragging();
				}
			}
			
			UpdateGameModeSliders();
		}
		
		/// <summary>
		/// Lays out the mode sliders, those with Height above 1, at x = 1 + (entry - gameMode) * 5,
		/// so with gameMode 1 the entries 0, 1 and 2 rest at -4, 1 and 6. Only the centred slider
		/// can be dragged, and its stage type decides Play's target.
		/// </summary>
		public void UpdateGameModeSliders()
		{
			GameScene.GameType GameMode = GameScene.GameType.Normal;
			foreach(MenuSlider slider in sliders)
			{
				if(slider.Height > 1)
				{
					slider.Draggable = slider.menuEntry == gameMode;
					slider.StartPos = new Vector3(1 + (slider.menuEntry - gameMode) * 5, 0.1f, -1);
					if(slider.menuEntry == gameMode)
					{
						GameMode = GameData.GetStageType(slider.LevelIndex);
					}
					
					// A count above 3 means at least one Stars or Timed slider exists beyond Play,
					// More and the neutral slider; only then does tapping the centred mode slider
					// also slide Play.
					if(slider.menuEntry == gameMode && sliders.Count > 3)
					{
						slider.AutoSlideOtherOnTap = sliders[0];
					}
					else
					{
						slider.AutoSlideOtherOnTap = null;
					}
				}
			}
			
			// Mode 0 opens world select for the remembered world, or starts the first stage while
			// stage (0,1) is still locked, and the other modes open the stage list of their own world.
			if(gameMode == 0)
			{
				if(GameState.Current.IsStageAvailable(new GameData.StageID(0, 1)))
					sliders[0].MenuCallback = new MenuCallback( GoToWorldSelect );
				else
					sliders[0].MenuCallback = new MenuCallback( StartGame );
				sliders[0].LevelIndex.world_index = worldSelect;
				sliders[0].LevelIndex.stage_index = 0;
				sliders[0].Type = GameSlider.SliderType.Normal;
			}
			else
			{
				// For Stars or Timed, Play opens page 0 of the world that
				// GetWorldIndexForLevelType returns for the centred slider's type.
				sliders[0].MenuCallback = new MenuCallback( GoToStageSelect );
				sliders[0].LevelIndex.world_index = GameData.GetWorldIndexForLevelType(GameMode);
				sliders[0].LevelIndex.stage_index = 0;
				sliders[0].Type = GameSlider.SliderType.Normal;
			}

			sliders[0].QueueRedraw();
		}
		
		
		/// <summary>
		/// The slider's x position, 0 to 4, maps to 0 to 100 percent and is clamped; for example, x
		/// 2.5 gives 0.625 and a volume of 62. The volume is stored as a whole percent and passed
		/// on as a 0 to 1 fraction.
		/// </summary>
		public void OnSFXSliderChanged( MenuSlider slider )
		{
			float f_value = slider.Matrix.AxisW.X;
			f_value /= 4;
			
			int percent = Math.Max(0, Math.Min(100, (int)(f_value * 100)));
			GameState.Current.EffectVolume = percent;
			AudioManager.EffectVolume = GameState.Current.EffectVolume / 100.0f;

			if(SFXTestSound == null || !SFXTestSound.IsPlaying())
			{
				SFXTestSound = slider.PlaySound(GameSlider.SliderSounds.HitL, false);
			}
		}
		
		/// <summary>
		/// The same mapping as the effects slider but for music, with no test sound, since the
		/// playing background music already shows the change.
		/// </summary>
		public void OnMusicSliderChanged( MenuSlider slider )
		{
			float f_value = slider.Matrix.AxisW.X;
			f_value /= 4;
			
			int percent = Math.Max(0, Math.Min(100, (int)(f_value * 100)));
			GameState.Current.MusicVolume = percent;
			AudioManager.BGMVolume = GameState.Current.MusicVolume / 100.0f;
		}
		
		/// <summary>
		/// Builds world select: sliders[0] is the action button that UpdateWorldSelectSliders fills
		/// in, sliders[1] is Back, and one large slider follows for each world index from 0 up to,
		/// but not including, the Stars world index. The argument is ignored; the centred world
		/// comes from worldSelect.
		/// </summary>
		public void GoToWorldSelect(GameData.StageID base_level)
		{
			OnWorldSelectScreen = true;

			sliders.Clear();

			MenuSlider tmp = new MenuSlider(Matrix4.Translation(0, -2, -1));
			sliders.Add(tmp);

			tmp.SetLength(2);
			tmp.InFront = false;

			tmp = new MenuSlider(Matrix4.Translation(4, -2, -1));
			sliders.Add(tmp);
			tmp.SetLength(2);
			tmp.OverrideMesh = Assets.Level.HorizontalSliders[3];
			tmp.Name = "%MENU_BACK%";
			tmp.MenuCallback = new MenuCallback(GoToMainMenu);
			tmp.InFront = false;

			int max_world_index = GameData.GetWorldIndexForLevelType(GameScene.GameType.Stars);

			for(int i = 0; i < max_world_index; i++)
			{
				tmp = new MenuSlider(Matrix4.Translation( GetWorldSelectSliderPos( i ) ));
				// Slots are 5 apart and the centre slot is at x = 1, so only the selected world
				// passes this test and starts 4 units above its slot. Worlds to the left start 4
				// further left and those to the right start 5 further right; with worldSelect 1,
				// world 0 starts at -8 and world 2 at 11.
				if(Math.Abs(GetWorldSelectSliderPos(i).X - 1) < 1)
				{
					Matrix4 mat = tmp.Matrix;
					mat.AxisW = tmp.StartPos + new Vector3(0, 4, 0);
					tmp.Matrix = mat;
				}
				else
				{
					Matrix4 mat = tmp.Matrix;
					mat.AxisW = tmp.StartPos + new Vector3(GetWorldSelectSliderPos( i ).X < 2.5f ? -4 : 5, 0, 0);
					tmp.Matrix = mat;
				}
				tmp.SetLength(4);
				sliders.Add(tmp);
				tmp.Name = GameData.GetThemeUserFacingNameForWorld(i);
				tmp.Height = 2;
				// Falls back to mesh 0 when there are more worlds than FESliderBig entries.
				tmp.OverrideMesh = Assets.Level.FESliderBig[i < Assets.Level.FESliderBig.Length ? i : 0];
				tmp.OverrideMeshOffset.Y = -0.5f;
				tmp.Steps = -1;
				// The first world has no left arrow and the last has no right arrow, so the
				// carousel cannot step past its ends.
				tmp.MenuCallbackLeft = i > 0 ? new MenuCallback(SlideWorldSelectLeft) : null;
				tmp.MenuCallbackRight = i < (max_world_index - 1) ? new MenuCallback(SlideWorldSelectRight) : null;

				tmp.LevelIndex = new GameData.StageID();
				tmp.LevelIndex.world_index = i;
				tmp.LevelIndex.stage_index = 0;
				
				// A DLC lock takes precedence over a sequence lock; only DLC-locked worlds get
				// BuyNow.
				if(GameState.Current.IsWorldDLCLocked(i))
				{
					tmp.Description = "%MENU_FULL_PACK_LOCK%";
					tmp.Locked = true;
					tmp.BuyNow = true;
				}
				else if(!GameState.Current.IsWorldAvailable(i))
				{
					tmp.Description = "%MENU_WORLD_SEQUENCE_LOCK%";
					tmp.Locked = true;
				}
				else
				{
					// Both arrays are indexed by the medal enum cast to int, so every medal value
					// must lie from 0 to 4.
					int[] core_levels_awarded = new int[5];
					int core_levels = 0;
					
					int[] bonus_levels_awarded = new int[5];
					int bonus_levels = 0;
					
					for(int j = 0; j < Settings.MaxStagesPerWorld; j++)
					{
						GameData.StageID stage_id = new GameData.StageID(i, j);
						if(GameData.IsStageIDValid(stage_id))
						{
							if(GameData.IsStageCore(stage_id))
							{
								core_levels++;
								core_levels_awarded[(int)GameState.Current.GetStageData(stage_id).Medal]++;
							}
							else
							{
								bonus_levels++;
								bonus_levels_awarded[(int)GameState.Current.GetStageData(stage_id).Medal]++;
							}
						}
					}
					
					// While any core stage has no medal, the text shows completed core stages out
					// of all core stages, so 8 core stages with 2 unmedalled show 6 of 8. Once
					// every core stage has a medal, it shows gold medals across core and bonus
					// stages out of their combined count.
					if(core_levels_awarded[(int)GameData.MedalType.None] > 0)
					{
						tmp.Description = String.Format(LocalisationManager.Translate("%MENU_LEVELS_COMPLETE%"), (core_levels - core_levels_awarded[(int)GameData.MedalType.None]).ToString(), core_levels.ToString());
					}
					else
					{
						tmp.Description = String.Format(LocalisationManager.Translate("%MENU_GOLD_MEDALS_COUNT%"), (core_levels_awarded[(int)GameData.MedalType.Gold] + bonus_levels_awarded[(int)GameData.MedalType.Gold]).ToString(), (core_levels + bonus_levels).ToString());
					}
				}
			}

			foreach(MenuSlider slider in sliders)
			{
				World.Add(slider);
			}

			UpdateWorldSelectSliders();
		}

		/// <summary>
		/// Does nothing at world 0; sliders stop dragging before the positions shift.
		/// </summary>
		public void SlideWorldSelectLeft(GameData.StageID unused)
		{
			if(worldSelect > 0)
			{
				foreach(MenuSlider slider in sliders)
				{
					slider.StopDragging();
				}

				worldSelect -= 1;

				UpdateWorldSelectSliders();
			}
		}

		/// <summary>
		/// Moves right only while stage 0 of the next world exists and is a Normal stage, so the
		/// carousel never reaches the Stars or Timed worlds that GoToWorldSelect leaves out.
		/// </summary>
		public void SlideWorldSelectRight(GameData.StageID unused)
		{
			GameData.StageID next_stage = new GameData.StageID(worldSelect + 1, 0);
			if(GameData.IsStageIDValid(next_stage) && GameData.GetStageType(next_stage) == GameScene.GameType.Normal)
			{
				foreach(MenuSlider slider in sliders)
				{
					slider.StopDragging();
				}
	
				worldSelect = next_stage.world_index;
	
				UpdateWorldSelectSliders();
			}
		}

		/// <summary>
		/// Slot x = (world - worldSelect) * 5 + 1; with worldSelect 2, world 4 sits at x 11 and
		/// world 2 at the centre x of 1.
		/// </summary>
		private Vector3 GetWorldSelectSliderPos( int world_index )
		{
			return new Vector3((world_index - worldSelect) * 5 + 1, 0.1f, -1);
		}

		/// <summary>
		/// Lays out world sliders as the mode carousel does, then rebuilds sliders[0] for the
		/// centred world: Play for an available world, a bouncing Purchase button for a DLC-locked
		/// world, or a hidden, immovable slot for a world locked by sequence.
		/// </summary>
		private void UpdateWorldSelectSliders()
		{
			foreach(MenuSlider slider in sliders)
			{
				if(slider.Height > 1)
				{
					slider.Draggable = slider.LevelIndex.world_index == worldSelect;
					slider.StartPos = GetWorldSelectSliderPos( slider.LevelIndex.world_index );
					slider.AutoSlideOtherOnTap = slider.LevelIndex.world_index == worldSelect ? sliders[0] : null;
				}
			}
			
			if(GameState.Current.IsWorldAvailable(worldSelect))
			{
				sliders[0].MenuCallback = new MenuCallback( GoToStageSelect );
				sliders[0].LevelIndex.world_index = worldSelect;
				sliders[0].LevelIndex.stage_index = 0;
				sliders[0].Name = "%MAINMENU_PLAY%";
				sliders[0].Invisible = false;
				sliders[0].Type = GameSlider.SliderType.Normal;
				sliders[0].AnimBounce = 0.0f;
			}
			else if(GameState.Current.IsWorldDLCLocked( worldSelect ))
			{
				sliders[0].MenuCallback = new MenuCallback( PurchaseDLC );
				sliders[0].LevelIndex.world_index = worldSelect;
				sliders[0].LevelIndex.stage_index = 0;
				sliders[0].Name = "%MENU_PURCHASE%";
				sliders[0].Invisible = false;
				sliders[0].Type = GameSlider.SliderType.Normal;
				sliders[0].AnimBounce = 1.0f;
			}
			else
			{
				sliders[0].Name = "";
				sliders[0].Invisible = true;
				sliders[0].Type = GameSlider.SliderType.Immovable;
				sliders[0].AnimBounce = 0.0f;
			}
			
			sliders[0].QueueRedraw();
		}

		/// <summary>
		/// Each purchase outcome ends by clearing IapState, which stops the per-frame polling, and
		/// by rebuilding world select so the world sliders and the action button show the new lock
		/// state.
		/// </summary>
		private void DLCPurchaseFailed()
		{
			Dialog = new SpeechBubble(false);
			Dialog.AddText("%IAP_SHOP_ERROR%");	
			IapState = EIapState.eNone;
			GoToWorldSelect(new GameData.StageID());
		}
		
		/// <summary>
		/// Unlocks for each valid ticket labelled UNLOCK, then saves, so the purchase survives a
		/// restart.
		/// </summary>
		private void DLCPurchaseComplete()
		{
			Dialog = new SpeechBubble(false);
			Dialog.AddText("%IAP_PURCHASE_COMPLETE%");
			/* unlock anything that was purchased */
			foreach(InAppPurchaseProduct tempProduct in iapDialog.ProductList)
			{
                if(tempProduct.IsTicketValid)
                {
					/* if the UNLOCK flag was purchased, then unlock the dlc */
					if(tempProduct.Label == "UNLOCK")
						GameState.Current.UnlockDLC(3);
                }
			}
			GameState.SaveGameData();
			IapState = EIapState.eNone;
			GoToWorldSelect(new GameData.StageID());
		}		
		
		/// <summary>
		/// Any unlock has already happened in UpdateDLCPurchasing's ticket loop before this is
		/// called; this only reports it.
		/// </summary>
		private void DLCPurchaseRestored()
		{
			Dialog = new SpeechBubble(false);
			Dialog.AddText("%IAP_PURCHASE_RESTORED%");
			IapState = EIapState.eNone;
			GoToWorldSelect(new GameData.StageID());
		}
		
		private void DLCPurchaseCancelled()
		{
			IapState = EIapState.eNone;
			GoToWorldSelect(new GameData.StageID());
		}

		
		/// <summary>
		/// Polled each frame by Simulate while IapState is not eNone, and does nothing while the
		/// dialog is Running. On OK, product info leads to a ticket query. If a valid UNLOCK ticket
		/// is found the purchase counts as restored; otherwise Purchase runs. After the purchase
		/// dialog, tickets are queried again: found means complete, missing means cancelled. A
		/// non-OK result or an exception in the info or ticket phases means failed.
		/// </summary>
		private void UpdateDLCPurchasing()
		{
			if(iapDialog != null)
			{
				if(IapState==EIapState.eGetInfo)
				{
		            if(iapDialog.State != CommonDialogState.Running) 
					{
		                if(iapDialog.State == CommonDialogState.Finished && iapDialog.Result == CommonDialogResult.OK)
						{
			                try 
							{
			                    iapDialog.GetTicketInfo();
								IapState = EIapState.eGetTicketInfo;
			                } 
							catch
							{
								DLCPurchaseFailed();
			                }
			            } 
						else 
						{
							DLCPurchaseFailed();
							return;
			            }
		           }
				}
				else if(IapState==EIapState.eGetTicketInfo || IapState == EIapState.eCheckAlreadyPurchased)
				{
					if(iapDialog.State != CommonDialogState.Running) 
					{
		                if(iapDialog.State        == CommonDialogState.Finished
		                && iapDialog.Result       == CommonDialogResult.OK
		                && iapDialog.IsTicketInfoComplete == true) 
						{
							try 
							{
								// UNLOCK is the only product label this flow buys or checks.
								string GetProductLabel = "UNLOCK";
		
								bool productFound = false;
								foreach(InAppPurchaseProduct tempProduct in iapDialog.ProductList)
								{
                                    // Every valid UNLOCK ticket unlocks DLC in both ticket phases,
                                    // so an earlier purchase is applied before the restored
                                    // message.
                                    if(tempProduct.IsTicketValid)
                                    {
										/* if the UNLOCK flag was purchased, then unlock the dlc */
										if(tempProduct.Label == "UNLOCK")
											GameState.Current.UnlockDLC(3);
											
										/* do we own the product we're currently checking for? */
										if(GetProductLabel == tempProduct.Label)
											productFound = true;
                                    }
								}
								// After a purchase, only a valid ticket counts as success; a
								// finished dialog without one is treated as a cancel.
								if(IapState == EIapState.eCheckAlreadyPurchased)
								{
									if(productFound)
									{
										DLCPurchaseComplete();
									}
									else
									{
										DLCPurchaseCancelled();
									}
								}
								else
								{
									// 課金しておらず、有効なチケットが無い場合
									if(productFound==false)
									{
										iapDialog.Purchase(GetProductLabel);
										IapState = EIapState.eBuy;
									}
									else
									{
										DLCPurchaseRestored();
									}
								}
							} 
							catch 
							{
								DLCPurchaseFailed();
			               	}
						} 
						else 
						{
							DLCPurchaseFailed();
							return;
						}
					}
				}
				else if(iapDialog.State != CommonDialogState.Running) 
				{
					// Only an Error result fails; any other finished result, including a cancel,
					// goes on to a ticket check, because the product may already be owned.
					if( iapDialog.Result == CommonDialogResult.Error)
					{
						DLCPurchaseFailed();
					}
					else if(iapDialog.State == CommonDialogState.Finished && iapDialog.Result == CommonDialogResult.OK) 
					{
						/* cash has been taken, now check if the item was bought */
						IapState = EIapState.eCheckAlreadyPurchased;
						iapDialog.GetTicketInfo();
					}
					else 
					{
						/* no cash taken, but check if item was already bought by a user */
						IapState = EIapState.eCheckAlreadyPurchased;
						iapDialog.GetTicketInfo();
					}
		       	}
		   }
		}		
		
		/// <summary>
		/// Product info is fetched once per dialog instance; later attempts reuse it and go
		/// straight to the ticket query. Clearing NextMenuTransition keeps any queued menu change
		/// from running during the purchase.
		/// </summary>
		public void PurchaseDLC(GameData.StageID base_level)
		{
			NextMenuTransition = null;

			if(iapDialog == null)
				iapDialog = new InAppPurchaseDialog();
			
			if(!iapDialog.IsProductInfoComplete)
			{
				iapDialog.GetProductInfo(null);
				IapState = EIapState.eGetInfo;
			}
			else
			{
				iapDialog.GetTicketInfo();
				IapState = EIapState.eGetTicketInfo;
			}
		}

		/// <summary>
		/// Builds a page of up to ten stages starting at base_level.stage_index, in two rows of
		/// five vertical sliders, then the bonus-page button, Back, and an invisible title slider
		/// holding the theme name.
		/// </summary>
		public void GoToStageSelect(GameData.StageID base_level)
		{
			OnWorldSelectScreen = false;
			
			sliders.Clear();

			MenuSlider tmp = null;
			
			for(int i = 0; i < 10; i++)
			{
				GameData.StageID stage_id = new GameData.StageID(base_level.world_index, base_level.stage_index + i);
				if(GameData.IsStageIDValid(stage_id))
				{
					// Stage i goes to x = i % 5 and y = 1 - 3 * (i / 5), so stage 7 lands at
					// (2,-2).
					float row = i % 5;
					float col = (i / 5) * -3 + 1;
	
					Matrix4 m = Matrix4.Translation( row, col, 0 ) * Matrix4.RotationZ(Utils.Deg2Rad(-90));
					tmp = new MenuSlider( m );
					sliders.Add(tmp);
					
					// Indexing sliders[i] relies on the page's valid stage IDs forming an unbroken
					// run from its first stage, so that the list index equals i.
					sliders[i].SetLength(2);
					sliders[i].InFront = true;
					sliders[i].AtTop = i < 5;
					sliders[i].LevelIndex = stage_id;
					sliders[i].MenuCallback = new MenuCallback( StartGame );
					sliders[i].Locked = !GameState.Current.IsStageAvailable(sliders[i].LevelIndex);
					if(sliders[i].Locked)
					{
						sliders[i].Type = GameSlider.SliderType.Immovable;
						if(GameData.IsStageCore(stage_id))
						{
							sliders[i].OnTouchedMessage = "%NOTIFY_CORE_LEVEL_LOCKED%";
						}
						else
						{
							// The number put into the message is i*2+2, so the fourth slot (i=3)
							// shows 8.
							sliders[i].OnTouchedMessage = String.Format(LocalisationManager.Translate("%NOTIFY_BONUS_LEVEL_LOCKED%"), (i * 2 + 2).ToString());
						}
					}
					// Labels are one-based, so page 10 shows 11 to 20.
					sliders[i].Name = (sliders[i].LevelIndex.stage_index + 1).ToString();

					sliders[i].Medal = GameState.Current.GetStageData(sliders[i].LevelIndex).Medal;
					
					sliders[i].MedalPerfect = GameState.Current.GetStageData(sliders[i].LevelIndex).PerfectAwarded;
					
					World.Add(sliders[i]);
				}
			}
			
			// A bonus-page button appears only if a stage exists ten past this page's start; it
			// opens that page through the same method.
			GameData.StageID bonus_set = new GameData.StageID(base_level.world_index, base_level.stage_index + 10);
			
			if(GameData.IsStageIDValid(bonus_set))
			{
				Matrix4 m_final = Matrix4.Translation( 5, -2, 0) * Matrix4.RotationZ(Utils.Deg2Rad(-90));
				tmp = new MenuSlider(m_final);
				sliders.Add(tmp);

				tmp.InFront = true;
				tmp.SetLength(2);
				tmp.OverrideMesh = Assets.Level.VerticalSliders[4];
				tmp.Name = "%MENU_BONUS%";
				tmp.LevelIndex = bonus_set;
				tmp.MenuCallback = new MenuCallback( GoToStageSelect );
	
				World.Add(tmp);
				
				if(!GameState.Current.IsStageAvailable(bonus_set))
				{
					tmp.Type = GameSlider.SliderType.Immovable;
					tmp.Locked = true;
					tmp.OnTouchedMessage = String.Format(LocalisationManager.Translate("%NOTIFY_BONUS_LEVELSET_LOCKED%"), (2).ToString());
				}
			}

			tmp = new MenuSlider(Matrix4.Translation( 4, -1, -1 ));
			sliders.Add(tmp);
			tmp.SetLength(2);
			tmp.OverrideMesh = Assets.Level.HorizontalSliders[3];
			tmp.Name = "%MENU_BACK%";
			// On the first page, Normal worlds go back to world select and Stars or Timed worlds
			// go back to the main menu; on a bonus page, Back returns to the page ten stages
			// earlier.
			if(base_level.stage_index < 10)
			{
				if(GameData.GetStageType(base_level) == GameScene.GameType.Normal)
				{
					tmp.MenuCallback = new MenuCallback( GoToWorldSelect );
				}
				else
				{
					tmp.MenuCallback = new MenuCallback( GoToMainMenu );
				}
			}
			else
			{
				tmp.LevelIndex.world_index = base_level.world_index;
				tmp.LevelIndex.stage_index = base_level.stage_index - 10;
				tmp.MenuCallback = new MenuCallback( GoToStageSelect );
			}
			World.Add(tmp);

			tmp = new MenuSlider(Matrix4.Translation( 0, -1, -1 ));
			sliders.Add(tmp);
			tmp.SetLength(3);
			tmp.Type = GameSlider.SliderType.Immovable;
			tmp.Invisible = true;
			tmp.Name = GameData.GetThemeUserFacingNameForStage(base_level);
			World.Add(tmp);

			MenuCamera.FOV = 13.4f;
			Vector3 cam_center = new Vector3( 2.5f, -1, 0);
			MenuCamera.SetLookAt( cam_center + new Vector3( 0, 0, 15.0f ), cam_center, new Vector3( 0, 1, 0 ) );
		}

		/// <summary>
		/// Order matters: purchase polling runs even under the title and dialogs; the title screen
		/// and any open Dialog return early, which blocks transitions and background fades until
		/// they finish.
		/// </summary>
		public override void Simulate()
		{
			base.Simulate();
			
			if(IapState!=EIapState.eNone)
			{
				timeElapsedIap += Time.FrameTime;
				UpdateDLCPurchasing();
			}
			
			if(FirstTimeIntoMenu)
			{
                // Checked before the increment below, so the logo sound plays only on the first
                // title frame.
                if(titleOffset == 0)
                {
                    Assets.Common.LogoIn.PlayOneShot(false);
                }

				titleOffset = Math.Min(1.0f, titleOffset + Time.FrameTime);
				pressStartFlash += Time.FrameTime;
				
				// A tap anywhere counts, but only once the title has fully slid in.
				if(titleOffset >= 1.0f && TouchManager.WasPointPressed( new Vector2(0, 0), new Vector2( DisplayManager.MainDisplayWidth, DisplayManager.MainDisplayHeight ) ) )
				{
					Assets.Common.LogoOut.PlayOneShot(false);
					GoToMainMenu();
				}
				
				return;
			}
			else
			{
				// After the title, the offset falls back to 0 over one second, which is how Render
				// slides the title away.
				titleOffset = Math.Max(0.0f, titleOffset - Time.FrameTime);
			}
			if(Dialog != null)
			{
				Dialog.Update();

				if(Dialog.finished)
				{
					World.AllowTouch = true;
					Dialog = null;
				}
				else
				{
					World.AllowTouch = false;
				}

				return;
			}
			
			// Touch comes back on only when no slider in the current screen is still
			// transitioning.
			if(!World.AllowTouch && Dialog == null)
			{
				int trans_count = 0;
				foreach(MenuSlider slider in sliders)
				{
					if(slider.IsTransitioning())
					{
						trans_count++;
					}
				}
				
				if(trans_count == 0)
				{
					World.AllowTouch = true;
				}
			}
			
			if(NextMenuTransition != null)
			{
				// A game starts only after World layer 1 holds no entities.
				if(NextMenuTransition == StartGame)
				{
					LoadOffset = Math.Max(0, LoadOffset - Time.FrameTime * 3.0f);
					if(World.EntitiesByLayer[1].Count == 0)
				    {
						NextMenuTransition(NextMenuTransitionParameter);
				        NextMenuTransition = null;
				        NextMenuTransitionParameter = new GameData.StageID();
						
				    }
				}
				else if(NextMenuTransition == ShowFeatureNotAvailable || NextMenuTransition == UnlockAllLevels )
				{
					NextMenuTransition(NextMenuTransitionParameter);
					NextMenuTransition = null;
					NextMenuTransitionParameter = new GameData.StageID();
				}
				else if(NextMenuTransition == GoToCredits)
				{
					if(World.EntitiesByLayer[1].Count == 0)
				    {
						NextMenuTransition(NextMenuTransitionParameter);
				        NextMenuTransition = null;
				        NextMenuTransitionParameter = new GameData.StageID();
				    }
				}
				else
				{
					// The queue is cleared only if the handler did not replace NextMenuTransition
					// itself; a follow-up callback queued by the handler stays and runs on a later
					// frame.
					MenuCallback tmp = NextMenuTransition;
					
					NextMenuTransition(NextMenuTransitionParameter);
					
					if(tmp == NextMenuTransition)
					{
						NextMenuTransition = null;
		        		NextMenuTransitionParameter = new GameData.StageID();
					}
				}
			}

			// Toward a DLC-locked world the grey layer fades in over 0.5 s (twice the frame time);
			// otherwise it fades out over 1 s, and once BGFade reaches 0 BGGrey's Light goes back
			// to 0.
			if(OnWorldSelectScreen && GameState.Current.IsWorldDLCLocked( worldSelect ))
			{
				if(BGFade < 1.0f)
				{
					BGFade = Math.Min(1.0f, BGFade + Time.FrameTime * 2.0f);
					BG.Light = 1.0f - BGFade;
					BG.QueueRedraw();
					BGGrey.QueueRedraw();
				}
				
				BGGrey.Light = 1.0f;
			}
			else
			{
				if(BGFade > 0.0f)
				{
					BGFade = Math.Max(0.0f, BGFade - Time.FrameTime);
					BG.Light = 1.0f - BGFade;
					BGGrey.Light = 1.0f;
					BG.QueueRedraw();
					BGGrey.QueueRedraw();
				}
				else
				{
					BGGrey.Light = 0.0f;
				}
			}
		}
		
		float BGFade = 0.0f;
		Background BG = null;
		Background BGGrey = null;
		PSSCommon.WidescreenBars ws = null;

		/// <summary>
		/// Five slots: settings, reset and language are length-3 buttons in the left column;
		/// credits is at (4,0), an invisible, immovable filler is at (4,-1), and Back at (4,-2)
		/// saves on the way to the main menu.
		/// </summary>
		public void GoToMoreScreen( GameData.StageID unused )
		{
			sliders.Clear();

			MenuSlider tmp = null;
			for(int i = 0; i < 5; i++)
			{
				float col = (i < 3) ? 0 : 4;
				float row = -(i % 3);
				
				Matrix4 m_final = Matrix4.Translation( col, row, -1 );
				tmp = new MenuSlider(m_final);
				sliders.Add(tmp);
				
				tmp.SetLength(i < 3 ? 3 : 2);
				tmp.InFront = false;
				
				World.Add(tmp);
			}

			sliders[0].Name = "%MENU_SETTINGS%";
 			sliders[0].MenuCallback = new MenuCallback( GoToOptions );
			
			sliders[4].Type = GameSlider.SliderType.Immovable;
			sliders[4].Invisible = true;

			sliders[3].Name = "%MENU_CREDITS%";
 			sliders[3].MenuCallback = new MenuCallback( GoToCredits );

			sliders[1].Name = "%MENU_RESET_DATA%";
 			sliders[1].MenuCallback = new MenuCallback( ResetData );
			
			sliders[2].Name = "%MENU_LANGUAGE%";
 			sliders[2].MenuCallback = new MenuCallback( GoToLanguageSelect );
			

			tmp = new MenuSlider(Matrix4.Translation( 4, -2, -1 ));
			sliders.Add(tmp);
			tmp.SetLength(2);
			tmp.OverrideMesh = Assets.Level.HorizontalSliders[3];
			tmp.Name = "%MENU_BACK%";
			tmp.MenuCallback = new MenuCallback( GoToMainMenuFromOptions );
			World.Add(tmp);
		}
		
		/// <summary>
		/// stage_index picks the language by its position, in the same order as the buttons of
		/// GoToLanguageSelect, so it must lie from 0 to 5. Fonts are reloaded before the More
		/// screen is rebuilt so its labels use the new language.
		/// </summary>
		public void SelectLanguage(GameData.StageID id)
		{
			string[] langs = { "EnglishUK", "French", "Italian", "German", "Spanish", "Japanese"};
			LocalisationManager.currentLanguage = langs[id.stage_index];
			GameState.Current.language = langs[id.stage_index];
			Assets.Common.LoadFonts(null);
			GoToMoreScreen(id);
		}

		public void GoToLanguageSelect( GameData.StageID unused )
		{
			sliders.Clear();
			
			MenuSlider tmp = null;
			for(int i = 0; i < 6; i++)
			{
				float col = (i < 3) ? 0 : 4;
				float row = -(i % 3);
				
				Matrix4 m_final = Matrix4.Translation( col, row, -1 );
				tmp = new MenuSlider(m_final);
				sliders.Add(tmp);
				
				tmp.SetLength(2);
				tmp.InFront = false;
				tmp.MenuCallback = new MenuCallback( SelectLanguage );
				tmp.LevelIndex = new GameData.StageID(0, i);

				// Only the sixth button, Japanese, uses the J font; the others use the E font.
				tmp.OverrideFEFont = (i == 5) ? Assets.Common.FEFont_J : Assets.Common.FEFont_E;

				World.Add(tmp);
			}
			sliders[0].Name = "%LANG_ENGLISH%";
			sliders[1].Name = "%LANG_FRENCH%";
			sliders[2].Name = "%LANG_ITALIAN%";
			sliders[3].Name = "%LANG_GERMAN%";
			sliders[4].Name = "%LANG_SPANISH%";
			sliders[5].Name = "%LANG_JAPANESE%";
		}
		
		/// <summary>
		/// The slider's stage_index carries the control type, so the cast gives back the enum value
		/// set in GoToControlSelect.
		/// </summary>
		public void ControlOptionSelected(GameData.StageID id)
		{
			GameState.Current.TipControlMode = (GameData.TipControlType)id.stage_index;
			UpdateControlSelectSliders();
			GoToOptions(new GameData.StageID());
		}
		
		/// <summary>
		/// Assumes sliders[0..3] are the four control buttons; the one matching the current mode
		/// gets a highlight mesh chosen by its length, and the others go back to the default mesh.
		/// </summary>
		private void UpdateControlSelectSliders()
		{
			for(int i = 0; i < 4; i++)
			{
				if(sliders[i].LevelIndex.stage_index == (int)GameState.Current.TipControlMode)
				{
					sliders[i].OverrideMesh = Assets.Level.HorizontalSliders[(sliders[i].GetLength() == 2) ? 3 : 4];
				}
				else
				{
					sliders[i].OverrideMesh = null;
				}
			}
		}
		
		public void GoToControlSelect( GameData.StageID unused )
		{
			sliders.Clear();
			
			MenuSlider tmp = null;
			for(int i = 0; i < 4; i++)
			{
				// Slots x = (i / 3) * 4 and y = -(i % 3) put the first three in the left column
				// and the fourth at (4,0).
				tmp = new MenuSlider(Matrix4.Translation( (float)(i / 3) * 4, (float)(-(i % 3)), -1 ));
				sliders.Add(tmp);
				
				tmp.SetLength(((i < 3) ? 3 : 2));
				tmp.MenuCallback = new MenuCallback( ControlOptionSelected );

				World.Add(tmp);
			}

			sliders[0].Name = "%MENU_TIP_BUTTON_OR_TAP%";
			sliders[0].LevelIndex = new GameData.StageID(-1, (int)GameData.TipControlType.FlickOrTap);
			
			sliders[1].Name = "%MENU_TIP_TAP%";
			sliders[1].LevelIndex = new GameData.StageID(-1, (int)GameData.TipControlType.TapBall);
			
			sliders[2].Name = "%MENU_TIP_BUTTON%";
			sliders[2].LevelIndex = new GameData.StageID(-1, (int)GameData.TipControlType.Button);

			sliders[3].Name = "%MENU_TIP_FLICK%";
			sliders[3].LevelIndex = new GameData.StageID(-1, (int)GameData.TipControlType.Flick);

			tmp = new MenuSlider(Matrix4.Translation( 4, -2, -1 ));
			tmp.SetLength(2);
			tmp.Name = "%MENU_BACK%";
			tmp.OverrideMesh = Assets.Level.HorizontalSliders[3];
			tmp.MenuCallback = new MenuCallback( GoToMoreScreen );
			sliders.Add(tmp);
			World.Add(tmp);
			
			tmp = new MenuSlider(Matrix4.Translation( 4, -1, -1 ));
			tmp.SetLength(2);
			tmp.Invisible = true;
			tmp.Name = "%MENU_CONTROLS_HEADING%";
			tmp.Type = GameSlider.SliderType.Immovable;
			
			sliders.Add(tmp);
			World.Add(tmp);
		}

		/// <summary>
		/// Builds options: sliders[0] and sliders[1] are the effects and music sliders, placed at
		/// their current volume, then Back, four invisible immovable sliders at x -1 and 6 on rows
		/// 0 and -1 beside the volume rows, and the Controls button.
		/// </summary>
		public void GoToOptions( GameData.StageID unused )
		{
			sliders.Clear();

			MenuSlider tmp = null;

			for(int i = 0; i < 2; i++)
			{
				float percent = 0;
				
				if(i == 0)
				{
					percent = GameState.Current.EffectVolume / 100.0f;
				}
				else
				{
					percent = GameState.Current.MusicVolume / 100.0f;
				}
				
				percent *= 4; //So it matches up with the number line slider
				// Snaps down to the 0.5 step the slider moves in; 70% gives 2.8 and then 2.5.
				percent -= percent % 0.5f;
				
				tmp = new MenuSlider(Matrix4.Translation( percent, (float)(-i), -1 ));
				sliders.Add(tmp);
				sliders[i].SetLength(2);
				sliders[i].InFront = false;

				World.Add(sliders[i]);
			}

			sliders[0].Name = "%MENU_SOUND_EFFECTS%";
			sliders[0].Steps = 0.5f;
			sliders[0].AlteredCallback = new SliderCallback(OnSFXSliderChanged);

			sliders[1].Name = "%MENU_MUSIC%";
			sliders[1].Steps = 0.5f;
			sliders[1].AlteredCallback = new SliderCallback(OnMusicSliderChanged);
			

			tmp = new MenuSlider(Matrix4.Translation( 4, -2, -1 ));
			sliders.Add(tmp);
			tmp.SetLength(2);
			tmp.OverrideMesh = Assets.Level.HorizontalSliders[3];
			tmp.Name = "%MENU_BACK%";
			tmp.MenuCallback = new MenuCallback( GoToMoreScreen );
			World.Add(tmp);
			
			for(int i = 0; i < 4; i++)
				{
				tmp = new MenuSlider(Matrix4.Translation( (float)(i % 2) * 7 - 1, (float)(-(i / 2)), -1 ));
				sliders.Add(tmp);
				tmp.InFront = false;
				tmp.Invisible = true;
				tmp.Type = GameSlider.SliderType.Immovable;
				World.Add(tmp);
			}

			tmp = new MenuSlider(Matrix4.Translation( 0, -2, -1 ));
			sliders.Add(tmp);
			tmp.SetLength(2);
			tmp.Name = "%MENU_CONTROLS%";
			tmp.MenuCallback = new MenuCallback( GoToControlSelect );
			World.Add(tmp);
			

			MenuCamera.FOV = 13.4f;
			Vector3 cam_center = new Vector3( 2.5f, -1, 0);
			MenuCamera.SetLookAt( cam_center + new Vector3( 0, 0, 15.0f ), cam_center, new Vector3( 0, 1, 0 ) );
		}

		public void GoToSonySplash()
		{
		}

		public void GoToHSSplash()
		{
		}
		
		/// <summary>
		/// Queues the load screen for the chosen stage; showLoading keeps Render from drawing the
		/// purchase dot meanwhile.
		/// </summary>
		public void StartGame( GameData.StageID stage_index )
		{
			QueueNewActiveScene(new LoadScreenScene(new GameScene.GameParameters{StageIndex = stage_index}, false));
			
			showLoading = true;
		}
		
		/// <summary>
		/// Shows one message; while it is open, Simulate blocks other menu updates and touch.
		/// </summary>
		public void ShowDialog(string dialog)
		{
			Dialog = new SpeechBubble(false);
			Dialog.AddText(dialog);
		}
	}
}

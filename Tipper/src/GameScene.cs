/*
 * Runs one puzzle stage from load to results. CreateStage clears the World and adds bars,
 * background, particle pools and theme lights. LoadStage then turns stage text, from a file or a
 * buffered editor message, into sliders, barriers, bombs, stars, medal targets, tubes and the
 * player ball, and picks the game mode from which lines appear. Each frame Simulate drives Intro,
 * Countdown (timed stages only), Playing, Failed, Outro and Results, reads flick, button and tap
 * tips, and detects a ball at the exit cell. HandleStageCompletion raises the medal and bests in
 * GameState.Current before Outro saves, and Render layers intro, countdown, HUD, pause menu and
 * results over the scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core.Environment;
using Sce.PlayStation.Core.Input;
using Sce.PlayStation.Core.Imaging;
using System.IO;

using PSSCommon;

namespace Tipper
{
	/// <summary>
	/// Gameplay scene for one stage: builds the world from a stage file, drives the
	/// Intro/Countdown/Playing/Failed/Outro/Results flow, scores the run and writes medals and best
	/// results into the current save state.
	/// </summary>
	public class GameScene : HSScene
	{
		/// <summary>
		/// Bars for a 960x544 target, rebuilt by every CreateStage. Activate, the HUD and the
		/// level-target row use its edge sizes to keep buttons and text inside the visible area.
		/// </summary>
		public WidescreenBars ws;
		
		/// <summary>
		/// Progress of the tip squash animation. 0 means idle; Tip starts it at 0.001, and Simulate
		/// advances it to 1, then resets it to 0 and restores the cached frame.
		/// </summary>
		private float TipAnim = 0f;
		/// <summary>
		/// Strength of the screen wobble after a bomb leaves the screen. It is set to 1 and decayed
		/// to 0 by Simulate, which only runs it while no tip animation is playing.
		/// </summary>
		private float BombShake = 0f;
		/// <summary>
		/// Random value in [0, 1) drawn on each tip. It scales the squash depth, so consecutive
		/// tips look slightly different.
		/// </summary>
		private float TipAnimRand;
		
		
		/// <summary>
		/// Shared across instances and created the first time Results is entered, then refilled
		/// from the render context on each later Results entry. Render slides it off the screen
		/// during the results transition.
		/// </summary>
		public static HSTexture ScreenCapture = null;
		
		private Camera GameCamera = new Camera();
		
		/// <summary>
		/// Progress marker for one-shot results sounds: 0 nothing played, 1 after the panel fly-in,
		/// 3 to 5 after a medal tier highlight (5 minus the tier), 10 after the final medal fly-in,
		/// and 9999 when a tap skips the animation. Each sound plays only while the marker is below
		/// its own value.
		/// </summary>
		int resultsSoundEffect = 0;
		
		/// <summary>
		/// Offset added by Draw2DTexture to every 2D quad, so it shakes the whole results overlay.
		/// RenderResultsScreen sets it each frame from shake.
		/// </summary>
		public static Vector2 shakePos = new Vector2(0,0);
		
		/// <summary>
		/// Size of one grid cell in world units. Grid x maps to +x, grid y to -y and layer to -z,
		/// so layer 0 sits at z = 0 and layer 1 at z = -1.
		/// </summary>
		const float hsize = 1.0f;
		
		/// <summary>
		/// Chosen by LoadStage from the stage text: Normal by default, Stars once a Star line is
		/// read, Timed once any time target line is read. When both kinds of line appear, the later
		/// one in the file decides.
		/// </summary>
		public enum GameType
		{
			Normal, Stars, Timed
		}
		
		/// <summary>
		/// Held by reference. GotoNextStage and the stage fallback in CreateStage change its
		/// StageIndex, so any other holder of the same object sees the stage actually played.
		/// </summary>
		public class GameParameters
		{
			public GameData.StageID StageIndex = new GameData.StageID();
		}
		
		/// <summary>
		/// Set by HandleStageCompletion. When it is not None, the results screen offers a single
		/// button, and that button's handler opens the credits instead of the next stage.
		/// </summary>
		public enum Ending
		{
			None,
			Normal,
			Perfect
		}
		
		/// <summary>
		/// Values follow play order. Failed goes back to Playing or Countdown through RestartStage,
		/// and Results stays until a button changes the stage or the scene.
		/// </summary>
		enum FlowState
		{
			Intro,
			Countdown,
			Playing,
			Failed,
			Outro,
			Results
		}
		
		/// <summary>
		/// Save-state record for the current stage, fetched in LoadStage. HandleStageCompletion
		/// writes medals and bests straight into it, and the pause menu reads its medal to decide
		/// whether to list targets.
		/// </summary>
		GameData.StageData CurrentStageData = null;
		
		FlowState State;
		/// <summary>
		/// Per-state timer whose meaning depends on State. Intro and Results start at 0 and run
		/// negative, Countdown runs from 3 down to 0, and Failed counts down a delay.
		/// </summary>
		float StateTimer = 0;
		
		GameParameters GameParams;
		
		/// <summary>
		/// Counts slider moves reported through NotifySliderMove, plus each tip that moved at least
		/// one ball.
		/// </summary>
		int MoveCount = 0;
		int StarsCollected = 0;
		/// <summary>
		/// Counts moves of the same slider twice in a row with no tip between them. It is only
		/// reported in telemetry.
		/// </summary>
		int numRedundantMoves = 0;
		int BestMoveCount = 0;
		
		/// <summary>
		/// Reads straight through to the save state, so viewed tutorials persist with the save and
		/// are shared by every stage.
		/// </summary>
		List<string> ViewedTutorials { get { return GameState.Current.ViewedTutorials; } }
		int FailCount = 0;
		int RestartCount = 0;
		string stageID = "";
		
		/// <summary>
		/// -1 when nothing was unlocked. Otherwise it holds the world's gold medal count that
		/// triggers the bonus unlock message on the results screen.
		/// </summary>
		int BonusLevelUnlockedMedals = -1;
		/// <summary>
		/// Milliseconds from the stage file, indexed 0 bronze, 1 silver, 2 gold. Index 0 is also
		/// the limit after which a timed run fails.
		/// </summary>
		int[] TimeTargets = new int[3];
		/// <summary>
		/// Inclusive move limits after LoadStage adjusts them. A Normal run with MoveCount &lt;=
		/// GoldMoveCount earns gold, one with MoveCount &lt;= SilverMoveCount earns silver, and
		/// anything else earns bronze.
		/// </summary>
		int GoldMoveCount = 0;
		int SilverMoveCount = 0;
		
		/// <summary>
		/// PlayTimeElapsed is seconds of unpaused Playing time. PlayTimeElapsed_ms is the same
		/// value rounded down to 10 ms, and it is the one used for scoring and display.
		/// </summary>
		float PlayTimeElapsed = 0;
		int PlayTimeElapsed_ms = 0;
		
		/// <summary>
		/// Holds World.totalRuntime at the first slider move. It is assigned only while it is still
		/// 0.
		/// </summary>
		float timeBeforeFirstMove;
		float timeSpentOnPreviousAttempts;
		
		/// <summary>
		/// Last slider reported by NotifySliderMove. Each tip clears it, so moving the same slider
		/// again after a tip is not counted as redundant.
		/// </summary>
		GameSlider lastSliderMovedForRedundancyCheck = null;
		
		public Ending EndingQueued;
		public GameType GameMode;
		
		/// <summary>
		/// Hidden during Playing once no normal ball is waiting in the tube or queued to enter.
		/// </summary>
		EntryTube entryTube;
		
		/// <summary>
		/// Pools created with a count of 100 each on every CreateStage. They are public, so other
		/// entities can emit into them.
		/// </summary>
		public ParticleSystem explosionParticleSystem;
		public ParticleSystem sparkParticleSystem;
		public ParticleSystem dustParticleSystem;
		public ParticleSystem smokeParticleSystem;
		public ParticleSystem steamParticleSystem;
		
		/// <summary>
		/// Stage text received through DebugComms. Once it is set, every later CreateStage,
		/// including retries and same-theme rebuilds from GotoNextStage, loads this text instead of
		/// a stage file.
		/// </summary>
		string BufferedStage;
		FullscreenEffectBloom BloomEffect;
		
		/// <summary>
		/// Seconds since the last tip, advanced every Simulate even while paused. IsTipAllowed
		/// needs at least 0.2, a flick needs more than 0.5, and switching input type needs 0.5.
		/// </summary>
		float TimeSinceTip;
		
		Background background;
		SimpleButton[] ResultsButtons;
		
		public bool showLoading;
		bool queuedStageLoad;
		
		/// <summary>
		/// Results-screen shake amount. It is set to 0.5 on medal impact and reduced by frame time,
		/// so the jitter of up to 10*shake pixels dies out within half a second.
		/// </summary>
		float shake;
		
		/// <summary>
		/// Current speech bubble, used for tutorials and failure messages. While one is open and
		/// unfinished, Simulate returns before the state machine, so the flow and its timers wait,
		/// and the results buttons are not drawn.
		/// </summary>
		SpeechBubble TutorialBox;
		
		/// <summary>
		/// Number of frames for which Render still draws the full-screen flash texture. It is
		/// decremented once per Render.
		/// </summary>
		public int FlashScreen;
		
		/// <summary>
		/// Counter value drawn in the previous results frame, compared with the new value so the
		/// counting sound plays once per step.
		/// </summary>
		int prevMoveDisplay;
		
		/// <summary>
		/// Looping slider hum. It is restarted whenever it is not playing outside Results, and
		/// faded out once Results begins.
		/// </summary>
		AudioInstance AmbientSliderHum;
		/// <summary>
		/// Most recent timer tick instance. It is stopped whenever State leaves Playing and muted
		/// by the pause menu.
		/// </summary>
		AudioInstance tickSound;
		
		/// <summary>
		/// PauseButtonOn says whether the pause button should be shown and usable. Paused says
		/// whether the pause menu is open and the world is frozen.
		/// </summary>
		bool PauseButtonOn;
		bool Paused;
		SimpleButton PauseButton;
		/// <summary>
		/// Updated only when the tip control mode is exactly Button, but rendered whenever the
		/// Button flag is set in the mode. Its alpha copies the pause button's alpha.
		/// </summary>
		SimpleButton TipButton;
		
		/// <summary>
		/// Set on the first fresh play of world 0 stage 0, and cleared once the tipping tutorial
		/// has been shown.
		/// </summary>
		bool ShouldShowTipTutorial;
		
		/// <summary>
		/// Current camera eye and target. Simulate blends them towards the per-state goal; the
		/// factor is 1 on every path, so they snap to it.
		/// </summary>
		Vector3 CameraPos = Vector3.Zero;
		Vector3 CameraTarget = Vector3.Zero;
		
		/// <summary>
		/// Camera distance along +z from the level origin, and vertical field of view; both are
		/// reapplied every frame.
		/// </summary>
		float DefaultCameraDist = 15.0f;
		float DefaultCameraFOV = 13.4f;
		
		/// <summary>
		/// BackShinies holds the one-off burst around the medal; Shinies holds the occasional
		/// sparkles for silver and gold. Both are cleared on entering Results.
		/// </summary>
		List<ShinyEffect> BackShinies = new List<ShinyEffect>();
		List<ShinyEffect> Shinies = new List<ShinyEffect>();
		
		/// <summary>
		/// Index 0 is the main-menu button, 1 restart, 2 resume. Index 0's alpha drives the fade of
		/// all three and of the dimming overlay.
		/// </summary>
		SimpleButton[] PauseMenuButtons = new SimpleButton[3];
		
		/// <summary>
		/// Turns on cached rendering first, because SetCacheUVOffset returns early without it. The
		/// stage is built here rather than in Activate, so ws and the stage record exist before
		/// Activate and Render use them. The pause menu buttons are 128-pixel squares in a row
		/// centred on screen, 256 pixels apart.
		/// </summary>
		public GameScene(GameParameters game_params)
		{
			EnabledCachedRendering();
			
			GameParams = game_params;
			CreateStage(false);
			
			PauseMenuButtons[0] = new SimpleButton();
			PauseMenuButtons[0].OnPress = GotoMainMenu;
			PauseMenuButtons[0].size.X = 128;
			PauseMenuButtons[0].size.Y = 128;
			PauseMenuButtons[0].bg = Assets.Common.FEBarTextures[34];
			// Left button: centred, then moved 256 pixels left. On a 960x544 display this gives
			// (160, 208).
			PauseMenuButtons[0].pos = new Vector2(DisplayManager.MainDisplayWidth/2 - PauseMenuButtons[0].size.X/2 - 256,
				DisplayManager.MainDisplayHeight/2 - PauseMenuButtons[0].size.Y/2);
			PauseMenuButtons[0].alpha = 0;
			
			PauseMenuButtons[1] = new SimpleButton();
			PauseMenuButtons[1].OnPress = RestartStageFromResults;
			PauseMenuButtons[1].size.X = 128;
			PauseMenuButtons[1].size.Y = 128;
			PauseMenuButtons[1].bg = Assets.Common.FEBarTextures[33];
			PauseMenuButtons[1].pos = new Vector2(DisplayManager.MainDisplayWidth/2 - PauseMenuButtons[0].size.X/2,
				DisplayManager.MainDisplayHeight/2 - PauseMenuButtons[0].size.Y/2);
			PauseMenuButtons[1].alpha = 0;
			
			PauseMenuButtons[2] = new SimpleButton();
			PauseMenuButtons[2].OnPress = ClosePauseMenu;
			PauseMenuButtons[2].size.X = 128;
			PauseMenuButtons[2].size.Y = 128;
			PauseMenuButtons[2].bg = Assets.Common.FEBarTextures[41];
			PauseMenuButtons[2].pos = new Vector2(DisplayManager.MainDisplayWidth/2 - PauseMenuButtons[0].size.X/2 + 256,
				DisplayManager.MainDisplayHeight/2 - PauseMenuButtons[0].size.Y/2);
			PauseMenuButtons[2].alpha = 0;
			
		}
		
		protected override void Activate()
		{
			// Runs each time the scene becomes active. It re-activates the camera with a 4 to 100
			// clip range and recreates the pause and tip buttons, so they pick up the current
			// bars.
			base.Activate();
			
			GameCamera.Activate();
			
			GameCamera.NearClipPlane = 4.0f;
			GameCamera.FarClipPlane = 100.0f;
			
			PauseButton = new SimpleButton();
			PauseButton.OnPress = OpenPauseMenu;
			PauseButton.radius = 100;
			PauseButton.size.X = PauseButton.radius;
			PauseButton.size.Y = PauseButton.radius;
			PauseButton.bg = Assets.Common.FEBarTextures[47];
			
			// radialPos is the top-right corner inside the bars. pos moves the button one width
			// left of it, so the whole button stays on screen.
			PauseButton.radialPos = new Vector2(DisplayManager.MainDisplayWidth - ws.rightBar, 0 + ws.topBar);
				
			PauseButton.pos = PauseButton.radialPos + new Vector2(-PauseButton.size.X, 0);
			PauseButton.alpha = 0;
			
			
			TipButton = new SimpleButton();
			TipButton.OnPress = TipFromButton;
			TipButton.radius = 100;
			TipButton.size.X = TipButton.radius;
			TipButton.size.Y = TipButton.radius;
			TipButton.bg = Assets.Common.FEBarTextures[52];
			
			// The tip button anchors to the bottom-left corner inside the bars and is lifted by
			// its own height.
			TipButton.radialPos = new Vector2(ws.leftBar, DisplayManager.MainDisplayHeight - ws.bottomBar);
			
			TipButton.pos = TipButton.radialPos + new Vector2(0, -TipButton.size.Y);
			TipButton.alpha = 0;
		}
		
		/// <summary>
		/// Press handler for TipButton. It goes through Tip(type), so the input-switch delay
		/// applies.
		/// </summary>
		void TipFromButton()
		{
			Tip (GameData.TipControlType.Button);
		}
		
		protected override void Deactivate()
		{
			// Telemetry for leaving the stage is sent only if the player restarted or failed at
			// least once.
			if ((RestartCount > 0) || (FailCount > 0))
			{
				PSSCommon.TelemetryManager.PostEvent(
					"Event", "StageQuit",
					"Stage", GameParams.StageIndex.ToString(),
					"StageID", stageID,
					"RestartCount", RestartCount.ToString(),
					"FailCount", FailCount.ToString(),
					"TimeBeforeFirstMove", timeBeforeFirstMove.ToString(),
					"TimeSpentOnFailedAttempts", (timeSpentOnPreviousAttempts + World.totalRuntime).ToString()
					);
			}
			
			// Cleared so a later deactivation does not post the same counts again.
			RestartCount = 0;
			FailCount = 0;
			
			base.Deactivate();
			GameCamera.Deactivate();
		}
		
		/// <summary>
		/// Called for each collected star. The count sets the Stars-mode medal and the HUD, and
		/// CreateStage and LoadStage zero it again.
		/// </summary>
		public void StarCollected(Star s)
		{
			StarsCollected++;
		}
		
		/// <summary>
		/// Rebuilds the whole stage from scratch. for_retry only changes where the ball starts and
		/// whether play begins in Intro or Playing; callers that need another state set it
		/// afterwards.
		/// </summary>
		public void CreateStage(bool for_retry)
		{
			// Clears every entity first, so all later World.Add calls start from an empty world.
			World.Reset();
			
			// These static slider flags survive between builds and must be reset here, or a switch
			// left on in one attempt would carry into the next.
			GameSlider.SwitchState = false;
			GameSlider.DoorState = false;
			
			StarsCollected = 0;
			
			string currentTheme = GameData.GetThemeForStage(GameParams.StageIndex);
			
			// Gravity is reset to -10 before the theme multipliers, so repeated builds do not
			// compound them.
			Ball.gravityStrength = -10;
			// Underwater turns gravity around and weakens it (-10 * -0.7 = 7). Space keeps the
			// direction but uses a tenth of the strength.
			if (currentTheme == "Underwater")
				Ball.gravityStrength *= -0.7f;
			
			if (currentTheme == "Space")
				Ball.gravityStrength *= 0.1f;
			
			
			ws = WidescreenBars.BarsForAspectRatio(960, 544);
			World.Add(ws);
			
			if (Assets.Level.BackgroundTexture != null)
			{
				background = new Background(ws, Assets.Level.BackgroundTexture);
				World.Add(background);
			}
			
			explosionParticleSystem = new ParticleSystem(Assets.Common.ExplosionPS, 100);
			World.Add(explosionParticleSystem);
			sparkParticleSystem = new ParticleSystem(Assets.Common.SparkPS, 100);
			World.Add(sparkParticleSystem);
			dustParticleSystem = new ParticleSystem(Assets.Common.DustPS, 100);
			World.Add(dustParticleSystem);
			smokeParticleSystem = new ParticleSystem(Assets.Common.SmokePS, 100);
			World.Add(smokeParticleSystem);
			steamParticleSystem = new ParticleSystem(Assets.Common.SteamPS, 100);
			World.Add(steamParticleSystem);
			
			// Buffered text takes priority over stage files. It is split on '\n' and parsed by the
			// same line-based LoadStage.
			if (BufferedStage != null)
			{
				string[] lines = BufferedStage.Split('\n');
				LoadStage(lines, for_retry);
			}
			else
			{
				// If no file exists for the requested stage, the stage falls back to stage 0 of
				// the same world. If stage 0 is also missing, it throws rather than looping
				// forever.
				while (true)
				{
					string filename = GameData.GetStageFilename(GameParams.StageIndex);
					
					if (System.IO.File.Exists(filename))
					{
						LoadStage(filename, for_retry);
						break;
					}
					
					if (GameParams.StageIndex.stage_index == 0)
						throw new Exception("No stage file for stage 0 found!");
					
					GameParams.StageIndex.stage_index = 0;
				}
			}
			
			// Space uses a black ambient light and different light directions. Every other theme
			// gets a grey ambient with a white key light and a red fill light.
			if (Assets.Level.Theme == "Space")
			{
				World.Add(Light.CreateAmbient(0xFF000000));
				World.Add(Light.CreateDir(new Vector3(-0.8f, 0.2f, -1), 0xFFFFFFFF));
				World.Add(Light.CreateDir(new Vector3(1.0f, -1.0f, -1.0f), 0xFF802020));
			}
			else if (Assets.Level.Theme == "Ice")
			{
				World.Add(Light.CreateAmbient(0xFF404040));
				World.Add(Light.CreateDir(new Vector3(1, 1.0f, -1), 0xFFFFFFFF));
				World.Add(Light.CreateDir(new Vector3(-1, -1.0f, -1.0f), 0xFF802020));
			}
			else
			{
				World.Add(Light.CreateAmbient(0xFF404040));
				World.Add(Light.CreateDir(new Vector3(1, 1.0f, -1), 0xFFFFFFFF));
				World.Add(Light.CreateDir(new Vector3(-1, -1.0f, -1.0f), 0xFF802020));
			}
			
			// Retries skip the intro. RestartStage then overrides this with Countdown for timed
			// stages.
			State = for_retry ? FlowState.Playing : FlowState.Intro;
			StateTimer = 0;
			
		}
		
		/// <summary>
		/// Parameterless wrapper so it can serve as a button OnPress. It counts as a manual
		/// restart.
		/// </summary>
		public void RestartStageFromResults()
		{
			RestartStage(true);
		}
		
		/// <summary>
		/// Rebuilds the stage for another attempt. manual_restart is true for restarts the player
		/// asks for, and false for automatic restarts after a failure or a new editor stage, so
		/// only player restarts add to RestartCount.
		/// </summary>
		public void RestartStage(bool manual_restart)
		{
			if (manual_restart)
				RestartCount++;
			
			AudioManager.StopAllSFX(0.1f);
			
			CreateStage(true);
			// ClosePauseMenu runs after the rebuild and turns PauseButtonOn back on. The timed
			// branch below hides it again for the countdown.
			ClosePauseMenu();
			
			// Timed stages restart with a 3-second countdown; the others resume play at once.
			if (GameMode == GameType.Timed)
			{
				State = FlowState.Countdown;
				PauseButtonOn = false;
				StateTimer = 3;
			}
			else
			{
				State = FlowState.Playing;
			}
		}
		
		/// <summary>
		/// Returns false while not Playing, while touch is disabled (unless manual_control_req is
		/// false), within 0.2 s of the last tip, while any slider is exploding or between slots,
		/// and while any ball is teleporting or switching. Tip() calls it with the default, so
		/// every real tip needs touch enabled.
		/// </summary>
		public bool IsTipAllowed(bool manual_control_req = true)
		{
			if (State != FlowState.Playing)
				return false;
			
			if ((manual_control_req) && (!World.AllowTouch))
				return false;
				
			// A minimum of 0.2 s between tips applies to every input type.
			if (TimeSinceTip < 0.2f)
				return false;
			
			bool timing = true;
			foreach (Entity child in World.AllEntities)
			{
				if (child is GameSlider)
				{
					GameSlider slider = (GameSlider)child;
					
					if (slider.Exploding)
					{
						timing = false;
						break;
					}
					
					// Checks how the slider's position projects onto its own axis, taken modulo
					// one cell. The +100 keeps negative positions positive before the %, because
					// the C# % keeps the sign. Tipping is refused while any slider sits between
					// 0.2 and 0.8 of a cell, that is, between slots.
					float pos = Vector3.Dot(slider.Matrix.ColumnX.Xyz, slider.Matrix.ColumnW.Xyz) / Settings.GridCellSize;
					pos = ((pos + 100) % 1.0f);
					
					if ((pos > 0.2f) && (pos < 0.8f))
					{
						timing = false;
						break;
					}
				}
				
				if (child is Ball)
				{
					Ball ball = (Ball)child;
					
					if (ball.State == Ball.BallState.Teleporting)
					{
						timing = false;
						break;
					}
					
					if ((ball.State == Ball.BallState.Switching)||(ball.State == Ball.BallState.Switching2))
					{
						timing = false;
						break;
					}
				}
			}
			
			return timing;
		}
		
		/// <summary>
		/// Entry point for all tip inputs. Tips while paused are dropped, and a change of input
		/// type must wait out the 0.5 s rule below before IsTipAllowed is asked.
		/// </summary>
		public void Tip(GameData.TipControlType type)
		{
			if (Paused)
				return;
			
			// If the tip arrives through a different input than the last one, it must come at
			// least 0.5 s after the previous tip. This stops a single gesture that is read both as
			// a flick and as a tap from tipping twice.
			if (type != lastTipType)
			{
				if (TimeSinceTip < 0.5f)
					return;
			}
			
			// Recorded before the tip is known to succeed, so even a refused tip changes which
			// input type counts as the last one.
			lastTipType = type;
			
			Tip();
		}
		
		/// <summary>
		/// Starts as Flick, so the first non-flick tip in the scene is held to the 0.5 s rule.
		/// </summary>
		GameData.TipControlType lastTipType = GameData.TipControlType.Flick;
		
		
		/// <summary>
		/// Tips every ball. Only if at least one ball actually tipped are the sliders tipped and a
		/// move counted. The squash animation and the motion lockout start on every allowed tip,
		/// even one that moved nothing.
		/// </summary>
		public void Tip()
		{
			
			if (!IsTipAllowed())
				return;
			
			// Raising the smoothed acceleration to 2.0 blocks another flick until
			// DetectTipMotionControl's average decays back below 1.2.
			avAcc = 2.0f;
			TimeSinceTip = 0;
			
			bool tipped = false;
			// Both passes use this snapshot, so they see the same set of entities even if tipping
			// changes the world.
			Entity[] ents = World.AllEntities.ToArray();
			foreach (Entity child in ents)
			{
				if (child is Ball)
				{
					Ball ball = (Ball)child;
					if (ball.Tip())
						tipped = true;
				}
			}
			
			if (tipped)
			{
				foreach (Entity child in ents)
				{
					if (child is GameSlider)
					{
						GameSlider slider = (GameSlider)child;
						
						slider.Tip();
					}
				}
			}
			
			if (tipped)
				IncrementMoveCount();
			
			// Any tip ends the redundancy chain, so the next slider move is never counted as
			// redundant.
			lastSliderMovedForRedundancyCheck = null;
			
			TipAnim = 0.001f;
			TipAnimRand = (float)HSSystem.GenericPRNG.NextDouble();
		}
		
		/// <summary>
		/// After the base update, polls the editor link for a stage. When one arrives, it is stored
		/// in BufferedStage and the stage restarts without counting as a manual restart.
		/// </summary>
		public override void Update()
		{
			base.Update();
			
			string buffered_stage = DebugComms.GetPendingMessage();
			
			if (buffered_stage != null)
			{
				System.Console.WriteLine("Received stage data from editor");
				BufferedStage = buffered_stage;
				RestartStage(false);
			}
		}
		
		/// <summary>
		/// Exponential moving average of the accelerometer magnitude, starting at 1.0.
		/// </summary>
		float avAcc = 1.0f;
		
		
		/// <summary>
		/// Reads motion device 0 once per call and returns whether this sample counts as a flick.
		/// Every successful read also updates avAcc, even when flick control is off.
		/// </summary>
		public bool DetectTipMotionControl()
		{
			try
			{
				MotionData mdata = Motion.GetData(0);
				// A flick needs the current acceleration above 1.3 while the smoothed average is
				// still below 1.2, so a sustained shake does not keep firing. The average is an
				// exponential moving average with weight 0.1, and it is raised to 2.0 after each
				// tip to lock out the next one.
				bool tip = (mdata.Acceleration.Length() > 1.3f) && (avAcc < 1.2f) && (TimeSinceTip > 0.5f) && ((GameState.Current.TipControlMode & GameData.TipControlType.Flick) != 0);
				
				avAcc *= 0.9f;
				avAcc += mdata.Acceleration.Length() * 0.1f;
				
				return tip;
			}
			catch
			{
				// Any exception while reading motion data counts as no flick, and avAcc is left
				// unchanged.
				return false;
			}
		}
		
		/// <summary>
		/// Per-frame logic. While paused, only the pause menu fades and updates, and base.Simulate
		/// is skipped, so entities stop. Otherwise the tip squash or bomb shake reshapes the cached
		/// frame, the HUD buttons update and the world simulates. After that the camera defaults
		/// are set, the slider hum is managed, an open tutorial can freeze the rest, and the state
		/// machine runs; the camera and background follow at the end.
		/// </summary>
		public override void Simulate()
		{		
			if (Paused)
			{
				World.AllowTouch = false;
				// The pause menu fades in at 4 per second and reaches full opacity in 0.25 s. The
				// other buttons copy button 0's alpha.
				PauseMenuButtons[0].alpha = Math.Min(1, PauseMenuButtons[0].alpha + Time.FrameTime*4);
				
				foreach (SimpleButton btn in PauseMenuButtons)
				{
					btn.alpha = PauseMenuButtons[0].alpha;
					btn.Update();
				}
			}
			else
			{
				PauseMenuButtons[0].alpha = Math.Max(0, PauseMenuButtons[0].alpha - Time.FrameTime*4);
				foreach (SimpleButton btn in PauseMenuButtons)
				{
					btn.alpha = PauseMenuButtons[0].alpha;
				}
				
				// Advances at 3 per second, and at 6 per second during the first half. The squash
				// therefore dips in about 1/12 s and recovers over about 1/6 s, 0.25 s in total.
				if (TipAnim > 0)
				{
					TipAnim += Time.FrameTime*3;
					
					if (TipAnim < 0.5f) TipAnim += Time.FrameTime*3;
					
					if (TipAnim > 1.0f)
					{
						TipAnim = 0;
						// Restores the unscaled cached frame when the animation ends.
						SetCacheUVOffset(Vector2.Zero, Vector2.One, 1);
					}
					else
					{
						// The squash peaks halfway through the tip animation at about 0.7% to
						// 1.2%, depending on TipAnimRand.
						float scalar = 1.0f - (float)Math.Sin(TipAnim*Math.PI)*0.007f*(0.7f + TipAnimRand*0.5f);
						SetCacheUVOffset(new Vector2(0, -(1.0f - scalar)*0.75f), new Vector2(1, 1), scalar);
					}
				}
				else if (BombShake > 0)
				{
					// Decays at 4 per second down to 0.5 (0.125 s), then at 2 per second to 0
					// (0.25 s). The vertical offset oscillates with sin(10*BombShake) inside a
					// sin(pi*BombShake) envelope, at most 0.005 of the texture.
					if (BombShake < 0.5f)
						BombShake = Math.Max(0, BombShake - Time.FrameTime*2);
					else
						BombShake = Math.Max(0, BombShake - Time.FrameTime*4);
					
					SetCacheUVOffset(new Vector2(0, -0.005f * (float)Math.Sin(BombShake*10.0f)* (float)Math.Sin(BombShake*Math.PI)),
										new Vector2(1, 1), 1);
				}
				
				// The pause button fades in at 5 per second only while it is allowed and no
				// tutorial is open. The tip button is updated here only for the pure Button
				// control mode.
				if ((PauseButtonOn) && (TutorialBox == null))
				{
					PauseButton.alpha = Math.Min(1, PauseButton.alpha + Time.FrameTime*5);
					
					PauseButton.Update();
				
					if (GameState.Current.TipControlMode == GameData.TipControlType.Button)
					{
						TipButton.Update();
					}
				}
				
				base.Simulate();
			}
			
			// Runs even while paused, so a tip right after unpausing is not held back by the time
			// spent in the menu.
			TimeSinceTip += Time.FrameTime;
			
			// While the pause button should be hidden, it fades out at 5 per second and is reset
			// every frame.
			if ((!PauseButtonOn) || (TutorialBox != null))
			{
				PauseButton.alpha = Math.Max(0, PauseButton.alpha - Time.FrameTime*5);
				PauseButton.Reset();
				TipButton.Update();
			}
			// The tip button always shares the pause button's fade.
			TipButton.alpha = PauseButton.alpha;
			
			if (BloomEffect != null)
			{
				if (ButtonManager.WasButtonPressed(ButtonManager.Buttons.Triangle))
				{
					BloomEffect.Active = !BloomEffect.Active;
				}
					
				if (ButtonManager.IsButtonPressed(ButtonManager.Buttons.Up))
				{
					BloomEffect.BlurMaxSize += 0.05f;
				}
				
				if (ButtonManager.IsButtonPressed(ButtonManager.Buttons.Down))
				{
					BloomEffect.BlurMaxSize -= 0.05f;
				}
				
				if (ButtonManager.WasButtonPressed(ButtonManager.Buttons.Left))
				{
					BloomEffect.NumPasses--;
				}
				
				if (ButtonManager.WasButtonPressed(ButtonManager.Buttons.Right))
				{
					BloomEffect.NumPasses++;
				}
				
				if (ButtonManager.IsButtonPressed(ButtonManager.Buttons.Cross))
				{
					BloomEffect.FilterCutoff -= 0.01f;
				}
				
				if (ButtonManager.IsButtonPressed(ButtonManager.Buttons.Circle))
				{
					BloomEffect.FilterCutoff += 0.01f;
				}
				
				if (ButtonManager.IsButtonPressed(ButtonManager.Buttons.Square))
				{
					BloomEffect.BloomFactor += 0.05f;
				}
				
				if (ButtonManager.IsButtonPressed(ButtonManager.Buttons.R))
				{
					BloomEffect.BloomFactor -= 0.05f;
				}
				
				if (ButtonManager.WasButtonPressed(ButtonManager.Buttons.L))
				{
					BloomEffect.TemporalBlur += 0.1f;
					if (BloomEffect.TemporalBlur >= 1)
						BloomEffect.TemporalBlur = 0;
				}
				
				
				DebugTextManager.AddText(0, DisplayManager.MainDisplayHeight-24, "Blur: " + BloomEffect.BlurMaxSize + " Passes: " + BloomEffect.NumPasses +
										" Cutoff: " + BloomEffect.FilterCutoff + " Factor: " + BloomEffect.BloomFactor + " TBlur: " + BloomEffect.TemporalBlur, 0xFF00FFFF);
			}
			
			// The camera looks at the level origin (2.5, -1, 0), the same centre the arrow layers
			// use, from 15 units along +z. These are the defaults for every state; only Results
			// moves them.
			Vector3 levelOriginReal = new Vector3(2.5f, -1, 0);
			float camDistReset = DefaultCameraDist;
			GameCamera.FOV = DefaultCameraFOV;
			
			Vector3 lookTarget = levelOriginReal;
			Vector3 lookEye = levelOriginReal + new Vector3(0, 0, camDistReset);
			float factor = 1;
			
			if (queuedStageLoad)
			{
				queuedStageLoad = false;
				showLoading = false;
				CreateStage(false);
				State = FlowState.Intro;
				ClosePauseMenu();
				StateTimer = 0;
				factor = 1;
			}
			
			if (Assets.Level.SliderAmbient != null)
			{
				if (State != FlowState.Results)
				{
					if ((AmbientSliderHum == null) || (!AmbientSliderHum.IsPlaying()))
						AmbientSliderHum = Assets.Level.SliderAmbient.PlayOneShot(true);
				}
				else
				{
					if (AmbientSliderHum != null)
					{
						AmbientSliderHum.FadeOut(1);
						AmbientSliderHum = null;
					}
				}
			}
			
				// Declared at method scope because several switch cases assign them.
				int bombCount = 0;
			
				int FragileSliderCount = 0;
				
				int SwitchesOpen;
				int SwitchSlidersOpen;
				
				Vector2 TipAreaSize;
				Vector2 TipAreaPos;
				Vector2 TipAreaPosBR;
				
				Vector3 ep;
				float acutoff;
			
			// An unfinished tutorial returns early, before the state machine, so no state timer
			// advances and touch stays disabled until it closes.
			if (TutorialBox != null)
			{
				TutorialBox.Update();
				
				if (TutorialBox.finished)
				{
					TutorialBox = null;
				}
				else
				{
					World.AllowTouch = false;
					return;
				}	
			}
			
				// Any tick left over from Playing is stopped as soon as another state is active.
				if ((State != FlowState.Playing) && (tickSound != null))
				{
					tickSound.Stop();
					tickSound = null;
				}
				
				switch (State)
				{
				case FlowState.Intro:
					{
						// fprerollt keeps the previous timer value, so each threshold below is
						// crossed exactly once.
						float fprerollt = StateTimer;
						
						StateTimer -= Time.FrameTime;
						
						factor = 1;
						
						if (TouchManager.WasPointPressed(new Vector2(ws.leftBar, ws.topBar), new Vector2(DisplayManager.MainDisplayWidth - ws.rightBar, DisplayManager.MainDisplayHeight - ws.bottomBar)))
						{
							// A tap inside the visible area skips the intro wait by jumping the
							// timer far past every threshold.
							StateTimer = -99;
						}
						
						Ball ball2 = null;
						foreach (Entity child in World.AllEntities)
							if ((child is Ball)&&(!(child is Bomb)))
							{
								ball2 = (Ball)child;
								break;
							}
						
						// Switches the ball from the end of the tube to QueuedForEntry so it can
						// drop into the level.
						if ((ball2 == null) || (ball2.State == Ball.BallState.EndOfTube))
							ball2.State = Ball.BallState.QueuedForEntry;
						
						// Shown when the timer crosses -2 s on stage 0 of a timed world, after the
						// ball has left the tube. It is forced only on a fresh attempt.
						if ((StateTimer < -2) && (fprerollt >= -2) && (ball2.State != Ball.BallState.InTube) && (GameMode == GameType.Timed) && (GameParams.StageIndex.stage_index == 0))
						{
							TriggerTutorial("%TUTORIAL_SPEED_MODE%", false, (FailCount == 0) && (RestartCount == 0));
						}
						
						// After 3 s (or a skip), and once the ball has left the tube, timed stages
						// go to a 3-second countdown with the pause button hidden. Other stages
						// start play directly.
						if ((StateTimer < -3) && (ball2.State != Ball.BallState.InTube))
						{
							if (GameMode == GameType.Timed)
							{
								State = FlowState.Countdown;
								PauseButtonOn = false;
								StateTimer = 3;
							}
							else
							{
								State = FlowState.Playing;
								PauseButtonOn = true;
							}
							Paused = false;
							
							// On a first attempt, with no fails or restarts, tutorials are forced
							// even if seen before. On later attempts each one is shown only if it
							// has not been viewed yet.
							bool fresh_play = ((FailCount == 0) && (RestartCount == 0));
							
							if ((GameMode == GameType.Stars) && (GameParams.StageIndex.stage_index == 0))
							{
								TriggerTutorial("%TUTORIAL_STARS_MODE%", false, fresh_play);		
							}
							else if ((GameParams.StageIndex.world_index == 0) && (GameParams.StageIndex.stage_index == 0))
							{
								TriggerTutorial("%TUTORIAL_WELCOME%", false, fresh_play);
								ShouldShowTipTutorial = fresh_play;
							}
							else if ((GameParams.StageIndex.world_index == 0) && (GameParams.StageIndex.stage_index == 1))
							{
								TriggerTutorial("%TUTORIAL_SLIDER_EDGE%", false, fresh_play);
							}
							else if ((GameParams.StageIndex.world_index == 0) && (GameParams.StageIndex.stage_index == 7))
							{
								TriggerTutorial("%TUTORIAL_BARRIERS%", false, fresh_play);
							}
							else if ((GameParams.StageIndex.world_index == 0) && (GameParams.StageIndex.stage_index == 4))
							{
								TriggerTutorial("%TUTORIAL_IMMOVABLE%", false, fresh_play);
							}
							else if ((GameParams.StageIndex.world_index == 1) && (GameParams.StageIndex.stage_index == 5))
							{
								TriggerTutorial("%TUTORIAL_BOMBS%", false, fresh_play);
							}
							else if ((GameParams.StageIndex.world_index == 1) && (GameParams.StageIndex.stage_index == 6))
							{
								TriggerTutorial("%TUTORIAL_BOMBS_2%", false, fresh_play);
							}
							else if ((GameParams.StageIndex.world_index == 1) && (GameParams.StageIndex.stage_index == 7))
							{
								TriggerTutorial("%TUTORIAL_BOMBS_3%", false, fresh_play);
							}
							else if ((GameParams.StageIndex.world_index == 3) && (GameParams.StageIndex.stage_index == 0))
							{
								TriggerTutorial("%TUTORIAL_TELEPORTS%", false, fresh_play);
							}
							else if ((GameParams.StageIndex.world_index == 3) && (GameParams.StageIndex.stage_index == 2))
							{
								TriggerTutorial("%TUTORIAL_TELEPORTS_MULTI%", false, fresh_play);
							}
							else if ((GameParams.StageIndex.world_index == 5) && (GameParams.StageIndex.stage_index == 0))
							{
								TriggerTutorial("%TUTORIAL_SWITCHES%", false, fresh_play);
							}
							else if ((GameParams.StageIndex.world_index == 5) && (GameParams.StageIndex.stage_index == 2))
							{
								TriggerTutorial("%TUTORIAL_SWITCHES_MULTI%", false, fresh_play);
							}
							else if ((GameParams.StageIndex.world_index == 5) && (GameParams.StageIndex.stage_index == 3))
							{
								TriggerTutorial("%TUTORIAL_SWITCHES_BOMBS%", false, fresh_play);
							}
							else if ((GameParams.StageIndex.world_index == 5) && (GameParams.StageIndex.stage_index == 4))
							{
								TriggerTutorial("%TUTORIAL_SWITCHES_FALLOUT%", false, fresh_play);
							}
							
							
							SwitchesOpen = 0;
							SwitchSlidersOpen = 0;
							FragileSliderCount = 0;
							
							foreach (Entity child in World.AllEntities)
							{
									if (child is GameSlider)
									{
										GameSlider sl = child as GameSlider;
										
										if (sl.Type == GameSlider.SliderType.Fragile)
											FragileSliderCount++;
										
										foreach (GameSlider.Slot slot in sl.Slots)
											if (slot.Open && slot.Type == GameSlider.SlotType.Switch)
												SwitchesOpen++;
											
										foreach (GameSlider.Slot slot in sl.Slots)
											if (slot.Open && slot.Type == GameSlider.SlotType.Warp)
												SwitchSlidersOpen++;
									}
								
									if (child is Bomb)
									{
										bombCount++;
									}
							}
							
							// The fragile tutorial is triggered last, so it replaces any bubble
							// chosen above, though both names are recorded as viewed.
							if (FragileSliderCount > 0)
								TriggerTutorial("%TUTORIAL_FRAGILE%", false, fresh_play);
							
						}
						
						// Touch stays off for the whole intro.
						World.AllowTouch = false;
					}
					break;
				case FlowState.Countdown:
					{
						float fprerollt = StateTimer;
						
						StateTimer -= Time.FrameTime;
						
						// The cast to int shows that a whole second boundary was crossed this
						// frame, so each tick plays only once per second.
						if ((int)fprerollt > (int)StateTimer)
						{
							// Three ticks play, as the timer crosses 3, 2 and 1. Crossing into
							// negative values gives (int) 0 on both sides, so nothing plays then.
							if ((int)StateTimer+1 == 3)
							{
								AudioInstance ai = Assets.Common.TimeTickOnceHigh.PlayOneShot(false);
								ai.PlaybackRate = 1.5f;
							}
							if ((int)StateTimer+1 == 2)
							{
								AudioInstance ai = Assets.Common.TimeTickOnceHigh.PlayOneShot(false);
								ai.PlaybackRate = 1.5f;
							}
							if ((int)StateTimer+1 == 1)
							{
								AudioInstance ai = Assets.Common.TimeTickOnceHigh.PlayOneShot(false);
								ai.PlaybackRate = 1.5f;
							}
						}
						
						// Play starts when the timer goes below 0, and the pause button becomes
						// available.
						if (StateTimer < 0)
						{
							State = FlowState.Playing;
							PauseButtonOn = true;
						}
					}
					break;
				case FlowState.Playing:
						
						// Touch is re-enabled on every Playing frame, which undoes the Intro,
						// Failed, Outro and tutorial lockouts.
						World.AllowTouch = true;
						
						if (!Paused)
						{
							// Time only accumulates while unpaused, so the pause menu does not
							// cost a timed run.
							PlayTimeElapsed += Time.FrameTime;
						
							int prevTicks = PlayTimeElapsed_ms;
							// Elapsed time is truncated to whole hundredths and then scaled to
							// milliseconds, so the value always ends in 0. For example 12.347 s
							// gives 1234 * 10 = 12340 ms. The medal checks add 99 to each target
							// so that a result showing the same tenth as the target still counts.
							PlayTimeElapsed_ms = (int)(PlayTimeElapsed*100)*10;
							
							if ((GameMode == GameType.Timed))
							{
								if (PlayTimeElapsed_ms > (TimeTargets[0] - 5000))
								{
									// In the last 5000 ms before the bronze limit, a quick tick
									// plays once per whole second. Before that, a slow tick plays
									// every 2000 ms. prevTicks == 0 makes the first frame of play
									// tick as well.
									if ((prevTicks == 0)||((prevTicks/1000) < (PlayTimeElapsed_ms/1000)))
									{
										if (tickSound != null)
											tickSound.Stop();
										tickSound = Assets.Common.TimeTickQuick.PlayOneShot(false);
									}
								}
								else
								{
									if ((prevTicks == 0)||((prevTicks/2000) < (PlayTimeElapsed_ms/2000)))
										tickSound = Assets.Common.TimeTickSlow.PlayOneShot(false);
								}
							}
							
							if ((GameMode == GameType.Timed) && (PlayTimeElapsed_ms > TimeTargets[0]))
							{
								// Clamps the time to 10 ms past the bronze limit so the frozen
								// timer reads just over the limit while the failure message shows.
								PlayTimeElapsed_ms = TimeTargets[0] + 10;
								if (tickSound != null)
								{
									tickSound.Stop();
									tickSound = null;
								}
								TutorialBox = new SpeechBubble(false);
								TutorialBox.AddText("%LEVEL_OUT_OF_TIME%");
								State = FlowState.Failed;
								StateTimer = 0.1f;
							}
						}
				
						// The tipping tutorial on world 0 stage 0 waits for a moment when a tip is
						// allowed and the board matches the check below.
						if ((ShouldShowTipTutorial) && 
							(GameParams.StageIndex.world_index == 0) && 
							(GameParams.StageIndex.stage_index == 0) &&
							(IsTipAllowed(true)))
						{
							int NumUnderPush = 0;
							int NumSwapPush = 0;
							int SliderPullHolds = 0;
							
							foreach (Entity child in World.AllEntities)
							{
								GameSlider sl = child as GameSlider;
								if (sl != null)
								{
									Vector3 levelOriginReal2 = new Vector3(0, -1, 0);
									// Looks up each slider's slot at world point (0, -1, 0), which
									// is grid cell (0, 1).
									int sid = sl.GetSlotForPoint(ref levelOriginReal2);
									
									if ((sid >= 0)&&(sl.Slots[sid].Open))
									{
										if (sl.Slots[sid].Occupant != null)
											NumSwapPush++;
										else
											NumUnderPush++;
									}
									
									if (sl.IsBeingDragged())
									{
										SliderPullHolds++;
									}
								}
							}
							
							// Triggers only when exactly one open slot there is empty, exactly one
							// holds a ball, and no slider is being dragged. The text matches the
							// control mode; the FlickOrTap and default texts allow tipping while
							// the bubble is open.
							if ((NumUnderPush == 1)&&(NumSwapPush == 1)&&(SliderPullHolds == 0))
							{
								if (GameState.Current.TipControlMode == GameData.TipControlType.Button)
								{
									TriggerTutorial("%TUTORIAL_TIPPING_BUTTON%", false, true);		
								}
								else if (GameState.Current.TipControlMode == GameData.TipControlType.FlickOrTap)
								{
									TriggerTutorial("%TUTORIAL_TIPPING_FLICKORTAP%", true, true);		
								}
								else if (GameState.Current.TipControlMode == GameData.TipControlType.TapBall)
								{
									TriggerTutorial("%TUTORIAL_TIPPING_TAPONLY%", false, true);		
								}
								else
								{
									TriggerTutorial("%TUTORIAL_TIPPING%", true, true);		
								}
								ShouldShowTipTutorial = false;
							}	
						}
						
						TipAreaSize = new Vector2(128, 128);
						TipAreaPos = new Vector2(DisplayManager.MainDisplayWidth - TipAreaSize.X, DisplayManager.MainDisplayHeight - TipAreaSize.Y);
						TipAreaPosBR = TipAreaPos + TipAreaSize;
						
						// Motion flicks are polled only during unpaused Playing.
						if ((!Paused)&&(DetectTipMotionControl())&&(IsTipAllowed(true)))
						{
							Tip(GameData.TipControlType.Flick);
						}
												
						// ep is the exit cell (5, 2) in world space, (5, -2, 0), and acutoff is
						// its capture radius squared.
						ep = GridCoordinateToReal(5, 2, 0);
						acutoff = (0.21f*0.21f);
						
						// pushFreeze marks a ball released to the exit this frame.
						// allStarsCollected is set by any normal ball still in play elsewhere, and
						// ball_in_tube by a ball waiting to enter.
						bool allStarsCollected = false;
						bool ball_in_tube = false;
						bool pushFreeze = false;
						
						foreach (Entity child in World.AllEntities)
						{
							// Bombs are handled before the Ball branch, since a Bomb also passes
							// the Ball test.
							if (child is Bomb)
							{
								bool kill = false;
								
								Ball ball = child as Ball;
								if (ball.State == Ball.BallState.Freefall)
								{
									Camera cam = Camera.GetActiveCamera();
									Vector3 v_proj = cam.Project(ball.Matrix.AxisW);
									
									// A free-falling bomb dies once its projected position leaves
									// -20% to 150% of the screen height or -20% to 120% of the
									// width.
									if ((v_proj.Y < -DisplayManager.MainDisplayHeight*0.2f) ||
										(v_proj.Y > DisplayManager.MainDisplayHeight*1.5f) ||
										(v_proj.X < -DisplayManager.MainDisplayWidth*0.2f) ||
										(v_proj.X > DisplayManager.MainDisplayWidth*1.2f))
										kill = true;
								}
								
								if (kill)
								{
									ball.ShouldDie = true;
									
									
									
									// Removals in Underwater and Space are silent and do not shake
									// the screen.
									if ((Assets.Level.Theme != "Underwater")&&(Assets.Level.Theme != "Space"))
									{
										AudioInstance ai = Assets.Common.MineExplode.PlayOneShot(false);
										ai.Volume *= 0.4f;
										ai.PlaybackRate *= 0.75f;
										
										BombShake = 1.0f;
									}
								}
							}
							else if (child is Ball)
							{
								Ball ball = child as Ball;
								// A normal ball in free fall fails the attempt, with a 1.5 s delay
								// before the restart. The fall-out tutorial appears only in world
								// 0 stages 0 and 1.
								if (ball.State == Ball.BallState.Freefall)
								{
									if ((GameParams.StageIndex.world_index == 0)&&(GameParams.StageIndex.stage_index < 2))
									{
										TriggerTutorial("%TUTORIAL_FALL_OUT%");
									}
									
									State = FlowState.Failed;
									StateTimer = 1.5f;
								}
								
								if (ball.State == Ball.BallState.InContainer)
								{
									Vector3 eb = ball.Matrix.ColumnW.Xyz;
									
									Vector3 esep = eb - ep;
									
									// acutoff is the squared distance in the XY plane, so the ball
									// must lie within 0.21 units of the exit grid cell (5,2).
									if (((esep.Xy.LengthSquared()) < acutoff) && (ball.WillHitBall == null))
									{
											// A ball in a back-layer slider at the exit is
											// released at once.
											if (!ball.Container.InFront)
											{
												pushFreeze = true;
											}
											else
											{
												// For a front-layer ball, probes 0.1 units to each
												// side to find the slider and slot under it.
												int s1 = -1;
												int s2 = -1;
												
												GameSlider sl1 = ball.Container.FindSliderAt(ball.Matrix.AxisW + new Vector3(-0.1f, 0, 0), false, out s1);
												GameSlider sl2 = ball.Container.FindSliderAt(ball.Matrix.AxisW + new Vector3(0.1f, 0, 0), false, out s2);
												
												// Released when both probes hit the same open,
												// switched-open, empty slot of one slider and that
												// slider is aligned with the grid. If neither probe
												// finds a slider, the ball is released too; if the
												// probes disagree, nothing happens.
												if ((sl1 != null)&&(s1 >= 0)&&(sl2 == sl1)&&(s1 == s2))
												{
													if ((sl1.Slots[s1].Open)&&(sl1.Slots[s1].SwitchedOpen)&&(sl1.Slots[s1].Occupant == null))
													{
														// The slider's X position modulo 1 must be within
														// 0.1 of a whole cell. In that case the ball lines
														// up with the exit, and the slider is not caught
														// mid-slide.
														if (Math.Abs((sl1.Matrix.AxisW.X/Settings.GridCellSize) % 1.0f - 0.5f) > 0.4f)
														{
															pushFreeze = true;
														}
													}
												}
												else
												{
													if ((sl1 == null)&&(sl2 == null))
													{
														pushFreeze = true;
													}
												}
											}
											
											// Releasing the ball: stars under it are collected
											// first, then it leaves its slot and heads into the
											// exit tube at (5, -2, -2), and every slider gets
											// UpdateMoveCount after the slot is free.
											if (pushFreeze)
											{
												ball.CheckForStarCollection();
												
												ball.RemoveFromSlot();
												ball.State = Ball.BallState.OutTube;
												ball.FallVelocity = Vector3.Zero;
												ball.TubeTarget = new Vector3(5.0f, -2, -2);
												Assets.Common.BallLeavesLevel.PlayOneShot(false);
												
												foreach (Entity ent in World.AllEntities)
												{
													if (ent is GameSlider)
													{
														GameSlider slider = ent as GameSlider;
														
														slider.UpdateMoveCount();
													}
												}
												
											}
									}
									else
									{
										// A normal ball inside a slider but away from the exit is
										// still in play.
										allStarsCollected = true;
									}
								}
								else if ((ball.State == Ball.BallState.QueuedForEntry) || (ball.State == Ball.BallState.InTube))
								{
									// A ball still waiting to enter also counts as in play, and it
									// keeps the entry tube shown.
									ball_in_tube = true;
									allStarsCollected = true;
								}
							}
						}

						// The stage is complete only when some ball reached the exit this frame
						// and no other normal ball is still inside a slider or waiting in the
						// entry tube. Either of those sets allStarsCollected to true and holds
						// completion back.
						if (pushFreeze && (!allStarsCollected))
						{
							// Scoring runs before the Stars check, so a Stars run with no stars
							// still goes through HandleStageCompletion. That call awards no medal
							// for zero stars, and the run then fails.
							HandleStageCompletion();
							if ((GameMode == GameType.Stars) && (StarsCollected == 0))
							{
								TutorialBox = new SpeechBubble(false);
								TutorialBox.AddText("%RESULTS_NO_STARS%");
								State = FlowState.Failed;
								StateTimer = 0.1f;
							}
							else
							{
								// Outro leaves when the ball reaches the exit tube, not when this
								// timer runs out.
								StateTimer = 2;
								State = FlowState.Outro;
							}
						}
						else if (!ball_in_tube)
						{
							// Once no ball waits in the tube, the entry tube hides.
							entryTube.Hide();
						}
					break;
				case FlowState.Failed:
					{
						World.AllowTouch = false;
						
						// The failure delay pauses with the menu. When it runs out, the attempt is
						// counted and the stage restarts through the automatic path, which already
						// picks Countdown for timed stages.
						if (!Paused)
						{
							StateTimer -= Time.FrameTime;
							
							if (StateTimer <= 0)
							{
								FailCount++;
								
								RestartStage(false);
								
								if (GameMode == GameType.Timed)
								{
									State = FlowState.Countdown;
									StateTimer = 3;
								}
							}
						}
					}
					break;
				case FlowState.Outro:
					{
						// Hides the pause button for the rest of the stage.
						PauseButtonOn = false;
						
						StateTimer -= Time.FrameTime;
						
						Ball ball = null;
						foreach (Entity child in World.AllEntities)
							if ((child is Ball)&&(!(child is Bomb)))
							{
								ball = (Ball)child;
								break;
							}
						
						// Results start when the first normal ball has reached LeftStage with its
						// currentExitTube different from its firstExitTube, or when there is no
						// normal ball.
						if ((ball == null) || ((ball.State == Ball.BallState.LeftStage)&&(ball.currentExitTube != ball.firstExitTube)))
						{
							State = FlowState.Results;
							StateTimer = 0;
							
							// Per-visit results flags are cleared so the burst, the unlock message
							// and the sounds can play again.
							medalImpact = false;
							ShownLevelUnlock = false;
							Shinies.Clear();
							BackShinies.Clear();
							
							prevMoveDisplay = 0;
							resultsSoundEffect = 0;
							
							// The capture texture is created once and reused. Each Results entry
							// grabs the current frame, and the save is written right after
							// scoring.
							if (ScreenCapture == null)
							{
								ScreenCapture = HSTexture.CreateFromRenderContext();
							}
							
							ScreenCapture.CaptureFromRenderContext();
							
						
							GameState.SaveGameData();
						}
						
						World.AllowTouch = false;
					}
				
					break;
				case FlowState.Results:
					{
						StateTimer -= Time.FrameTime;
						
						// A tap on the results screen, once its timer is below zero, jumps every
						// animation to the end. The -9999 value also stops a second tap from
						// firing, and the large sound and counter values mark those effects as
						// already played.
						if ((StateTimer < 0) && (StateTimer > -9999) && (TouchManager.WasPointPressed(new Vector2(0,0), new Vector2(DisplayManager.MainDisplayWidth, DisplayManager.MainDisplayHeight))))
						{
							StateTimer = -9999; resultsSoundEffect = 9999; prevMoveDisplay = 99999;
						}
						
						// results_t follows the results animation, clamped to [-10, 0] at twice the
						// speed of real time. Its thresholds set when the ball gets parked, when
						// the level pieces are removed, and how far the camera scrolls.
						float results_t = Math.Max(-10, Math.Min(0, StateTimer*2));
						
						// For the first 1.25 s of Results, each normal ball is held 2 units above
						// its first exit tube's target for 0.5 s. After that it is let go and the
						// tube corner sound plays.
						if (results_t > -2.5f)
						{
							foreach (Entity child in World.AllEntities)
							{
								if ((child is Ball)&&(!(child is Bomb)))
								{
									Ball ball = (Ball)child;
									
									if (results_t > -1.0f)
									{
										Matrix4 bmat = ball.Matrix;
										bmat.AxisW = ball.firstExitTube.TargetPos + new Vector3(0, 2, 0);
										ball.Matrix = bmat;
										ball.FallVelocity.Y = 0;
										ball.currentExitTube = ball.firstExitTube;
									}
									else
									{
										if ((ball.RollSFX == null)||(!ball.RollSFX.IsPlaying()))
											ball.RollSFX = Assets.Common.BallTubeCorner.PlayOneShot(false);
									}
								}
							}
						}
						
						// After 0.625 s the level pieces are removed, their slider sounds are
						// stopped, and results_t is remapped for the camera: add 1.5, cap at 0,
						// halve, clamp to -1. For example StateTimer -1.5 gives -3, then -1.5,
						// then -0.75; from StateTimer -1.75 on it stays at -1. While the remapped
						// value is above -1, the balls are held above the exit tube again with the
						// rolling sound.
						if (results_t < -1.25f)
						{
							results_t = Math.Min(0, results_t + 1.5f);
							
							results_t *= 0.5f;
							
							foreach (Entity child in World.AllEntities)
							{
								if ((child is Bomb)||(child is GameSlider)||(child is Barrier)||(child is Background))
								{
									child.ShouldDie = true;
									
									if (child is GameSlider)
									{
										GameSlider sl = (GameSlider)child;
										sl.StopSounds();
									}
								}
								else if (child is Ball)
								{
									Ball ball = (Ball)child;
									
									if (results_t > -1.0f)
									{
										Matrix4 bmat = ball.Matrix;
										bmat.AxisW = ball.firstExitTube.TargetPos + new Vector3(0, 2, 0);
										ball.Matrix = bmat;
										ball.FallVelocity.Y = 0;
										ball.currentExitTube = ball.firstExitTube;
										
										if ((ball.RollSFX2 == null)||(!ball.RollSFX2.IsPlaying()))
											ball.RollSFX2 = Assets.Common.BallTubeRoll.PlayOneShot(false);
									}
								}
							}
							
							results_t = Math.Max(-1, results_t);
						}
						else
						{
							results_t = 0;
						}

						// From 3 s into Results, the first frame builds the buttons and later
						// frames update them.
						if (StateTimer <= -3)
						{
							if (ResultsButtons == null)
							{
								// When an ending is queued, only the Next button exists, and its
								// handler opens the credits.
								if (EndingQueued != Ending.None)
									ResultsButtons = new SimpleButton[1];
								else
									ResultsButtons = new SimpleButton[3];
								
								for (int i=0; i<ResultsButtons.Length; i++)
								{
									int btnTextOffset = 0;
									int btnHOffset = 0;
									
									int btnWidth = 128;
									int btnHeight = 128;
									
									ResultsButtons[i] = new SimpleButton();
									ResultsButtons[i].alpha = 0;
									
									// Index 2 (Retry) goes left of centre, 1 (Menu) in the centre
									// and 0 (Next) to the right, 128 pixels apart. All of them
									// have their top edge at half the screen height plus 128.
									if (i == 2)
									{
										btnHOffset = DisplayManager.MainDisplayWidth/2 - btnWidth*2/2 - btnWidth/2;
										ResultsButtons[i].text = "Retry";
										ResultsButtons[i].OnPress = RestartStageFromResults;
									}
									
									if (i == 1)
									{
										btnHOffset = DisplayManager.MainDisplayWidth/2 - btnWidth/2;
										ResultsButtons[i].text = "Menu";
										ResultsButtons[i].OnPress = GotoMainMenu;
									}
									else if (i == 0)
									{
										btnHOffset = DisplayManager.MainDisplayWidth/2 + btnWidth*2/2 - btnWidth/2;
										ResultsButtons[i].text= "Next";
										ResultsButtons[i].OnPress = GotoNextStage;
									}
									
									int btnVOffset = DisplayManager.MainDisplayHeight/2 + 256-btnHeight - btnTextOffset;
										
									ResultsButtons[i].pos = new Vector2(btnHOffset, btnVOffset);
									ResultsButtons[i].size = new Vector2(btnWidth, btnHeight);
									
									// Background textures 35, 34 and 33 serve indexes 0, 1 and 2.
									// The captions set above are cleared, so only the textures
									// label the buttons.
									ResultsButtons[i].bg = Assets.Common.FEBarTextures[35-i];
									
									
									
									ResultsButtons[i].text = "";
									ResultsButtons[i].font = Assets.Common.MainFont;
								}
							}
							else
							{
								foreach (SimpleButton btn in ResultsButtons)
								{
									if (btn.visible)
										if (btn.Update())
										{
											// The press handler may already have replaced the
											// stage or the scene. Clearing the buttons and leaving
											// at once stops stale buttons from being used, and a
											// fresh set is built the next time Results is reached.
											ResultsButtons = null;
											return;
										}
								}
							}
						}
						
						// Scales the remapped value (0 to -1) into a camera drop of up to 5 units.
						results_t*=5;

						Vector3 newlookTarget = levelOriginReal + new Vector3(0, results_t, 0);
						Vector3 newlookEye = levelOriginReal + new Vector3(0, results_t, camDistReset);
							
						lookTarget = newlookTarget;
						lookEye = newlookEye;
						factor = 1;
						
						
						
						foreach (Entity child in World.AllEntities)
						{
							if (child is GameSlider)
							{
								GameSlider sl = child as GameSlider;
								// Sliders stop their own updates and float upward at 3 units per
								// second while the results play.
								sl.ProcessUpdates = false;
								
								Matrix4 mpp = sl.Matrix;
								mpp.AxisW += new Vector3(0, 3, 0) * Time.FrameTime;
								sl.Matrix = mpp;
							}
						}
					}
					break;
				}
				
				// With factor 1, these assignments take the goal values directly.
				CameraPos = CameraPos*(1-factor) + lookEye*factor;
				CameraTarget = CameraTarget*(1-factor) + lookTarget*factor;
			
				GameCamera.SetLookAt(CameraPos, CameraTarget, new Vector3(0, 1, 0));
			
				if (background != null)
				{
					Matrix4 bkmat = background.Matrix;
					// The background follows the camera in X and Y and keeps its own depth, so it
					// stays behind the view as the camera drops during Results.
					float ybase = CameraPos.Y;
						
					bkmat.AxisW = new Vector3(CameraPos.X, ybase, background.Matrix.AxisW.Z);
					background.Matrix = bkmat;
				}
		}
		
		/// <summary>
		/// Queues a load screen without stage parameters and records this stage as the menu's last
		/// played stage.
		/// </summary>
		public void GotoMainMenu()
		{
			QueueNewActiveScene(new LoadScreenScene(null, false));
			MenuScene.FirstTimeIntoMenu = false;
			MenuScene.LastPlayedStage = GameParams.StageIndex;
		}
		
		/// <summary>
		/// Finds the next stage of the same game type. Core stages try the next index in this
		/// world, then stage 0 of the next world, which must already be available; non-core stages
		/// only try the next index. On any miss, or if the chosen stage is not available, it goes
		/// to the main menu.
		/// </summary>
		public void GotoNextStage()
		{
			if (EndingQueued != Ending.None)
			{
				QueueNewActiveScene(new CreditsScene(true));
				return;
			}
			
			GameData.StageID tryStage = new GameData.StageID();
			tryStage.world_index = GameParams.StageIndex.world_index;
			tryStage.stage_index = GameParams.StageIndex.stage_index;
			
			if (GameData.IsStageCore(GameParams.StageIndex))
			{
				tryStage.stage_index++;
				
				if ((GameData.IsStageIDValid(tryStage))&&(GameData.IsStageCore(tryStage))
				    &&(GameData.GetStageType(tryStage) == GameMode))
				{
					GameParams.StageIndex = tryStage;
				}
				else
				{
					tryStage.world_index++;
					tryStage.stage_index = 0;
					
					
					
					if ((GameData.IsStageIDValid(tryStage))
						&& (GameData.IsStageCore(tryStage))
						&& (GameData.GetStageType(tryStage) == GameMode)
				  		&&(GameState.Current.IsStageAvailable(tryStage)))
					{
						GameParams.StageIndex = tryStage;
					}
					else
					{
						GotoMainMenu();
						return;
					}
				}
			}
			else
			{
				tryStage.stage_index++;
				
				if ((GameData.IsStageIDValid(tryStage))&&(!GameData.IsStageCore(tryStage))
				    &&(GameData.GetStageType(tryStage) == GameMode))
				{
					GameParams.StageIndex = tryStage;
				}
				else
				{
					GotoMainMenu();
					return;
				}
			}
			
			if (!GameState.Current.IsStageAvailable(GameParams.StageIndex))
			{
				GotoMainMenu();
				return;
			}
			
			// A different theme needs new level assets, so it goes through the load screen. The
			// same theme reuses the loaded assets and restarts in place at Intro.
			if ((Assets.Level == null)
			    || (Assets.Level.Theme != GameData.GetThemeForStage(GameParams.StageIndex)))
			{
				QueueNewActiveScene(new LoadScreenScene(GameParams, false));		
			}
			else
			{
				CreateStage(false);
				State = FlowState.Intro;
				ClosePauseMenu();
				StateTimer = 0;
			}
		}
		
		/// <summary>
		/// Draws the HUD and overlays after the base scene. A loading state returns early;
		/// otherwise the layers go in order: flash, intro or countdown, results, pause menu, move
		/// counter, tutorial bubble, and the bars during a tip.
		/// </summary>
		public override void Render()
		{
			base.Render();
			
			// In Stars mode, each Star on the GUI layer draws its number.
			if (GameMode == GameType.Stars)
				foreach (Entity child in World.EntitiesByLayer[Layer.GUI])
				{
					Star ss = child as Star;
					if (ss != null)
						ss.RenderNumber();
				}
			
			
			PauseButton.Render();
				
			if ((GameState.Current.TipControlMode & GameData.TipControlType.Button) != 0)
			{
				TipButton.Render();
			}
			
			if (showLoading)
			{
				if ((queuedStageLoad)&&(GameParams.StageIndex.stage_index == 0))
				{
					SimpleFont font = Assets.Common.SmallFont;
					
					float ycur = DisplayManager.MainDisplayHeight/4 - 32;
					string txt = LocalisationManager.Translate("%RESULTS_COMPLETE_HEADING%");
					
					Vector2 txt_extent = font.GetTextExtents(txt, 1, 1);
					font.DrawText(txt, DisplayManager.MainDisplayWidth/2-txt_extent.X/2, ycur, 0.01f, 0xFFFFFFFF, 1f, 1f);
					ycur += txt_extent.Y;
					
					txt = string.Format(LocalisationManager.Translate("%RESULTS_COMPLETE_DESC%"), LocalisationManager.Translate(GameData.GetThemeUserFacingNameForWorld(GameParams.StageIndex.world_index-1)));
					
					txt_extent = font.GetTextExtents(txt, 1, 1);
					font.DrawText(txt, DisplayManager.MainDisplayWidth/2-txt_extent.X/2, ycur, 0.01f, 0xFFFFFFFF, 1f, 1f);
					ycur += txt_extent.Y;
					
					ycur = DisplayManager.MainDisplayHeight*3/4;
						
					txt = string.Format(LocalisationManager.Translate("%RESULTS_COMPLETE_ENTERING%"), LocalisationManager.Translate(GameData.GetThemeUserFacingNameForWorld(GameParams.StageIndex.world_index)));
					
					txt_extent = font.GetTextExtents(txt, 1, 1);
					font.DrawText(txt, DisplayManager.MainDisplayWidth/2-txt_extent.X/2, ycur, 0.01f, 0xFFFFFFFF, 1f, 1f);
					ycur += txt_extent.Y;
				}
				return;
			}
			
			// Each Render uses up one flash frame.
			if (FlashScreen > 0)
			{
				FlashScreen--;
				Draw2DTexture(0, 0, DisplayManager.MainDisplayWidth, DisplayManager.MainDisplayHeight, Assets.Common.FEBarTextures[45], 0xFFFFFFFF);
			}
			
			if (State == FlowState.Intro)
			{
				SimpleFont font = Assets.Common.FEFont;
				
				float introTime = -StateTimer;
				
				// Backdrop alpha is 80 until 2 s into the intro, then fades to 0 at 3 s; timed
				// stages keep 80 for the countdown. Over the first 0.5 s a fade from 255 is
				// layered on top: at 0.25 s it gives 127, which beats 80.
				uint col = (uint)Math.Min(80f, Math.Max(0f, (3 - introTime)*80));
				if (GameMode == GameType.Timed)
					col = 80;
				if (introTime < 0.5f)
					col = Math.Max(col, (uint)Math.Min(255f, Math.Max(0f, (1 - introTime*2)*255)));
				col <<= 24;
				
				DrawingTools.Draw2DQuadNoTex(new Vector3(0, 0, 0.01f), new Vector2(DisplayManager.MainDisplayWidth, DisplayManager.MainDisplayHeight), col);
				
				// Stage numbers are shown one-based.
				string txt = string.Format(LocalisationManager.Translate("%LEVEL_TITLE_NUMBER%"), (GameParams.StageIndex.stage_index + 1).ToString());
				
				// Title alpha rises from 0 over the first 0.5 s, stays at 255 until 2 s and falls
				// to 0 at 3 s. At 0.25 s it is 127.
				col = (uint)Math.Min(255f, Math.Max(0f, (3 - introTime)*255));
				if (introTime < 0.5f)
					col = Math.Min(col, (uint)Math.Min(255f, Math.Max(0f, introTime*2*255)));
				col <<= 24;
				col |= 0x00FFFFFF;
				
				Vector2 tsize = font.GetTextExtents(txt, 1, 1);
				
				float x_offset = DisplayManager.MainDisplayWidth/2 - tsize.X/2;
				float y_offset = DisplayManager.MainDisplayHeight/2;
				font.DrawText(txt, x_offset, y_offset, 0.01f, col, 1f, 1f);
				
				txt = LocalisationManager.Translate(GameData.GetThemeUserFacingNameForWorld(GameParams.StageIndex.world_index));
				
				// World names wider than 95% of the screen are scaled down horizontally to fit.
				float scale = 1;
				tsize = font.GetTextExtents(txt, scale, 1);
				if (tsize.X > DisplayManager.MainDisplayWidth*0.95f)
				{
					scale = DisplayManager.MainDisplayWidth*0.95f / tsize.X;
					tsize = font.GetTextExtents(txt, scale, 1);
				}
				
				x_offset = DisplayManager.MainDisplayWidth/2 - tsize.X/2;
				y_offset = DisplayManager.MainDisplayHeight/2 - tsize.Y;
				font.DrawText(txt, x_offset, y_offset, 0.01f, col, scale, 1f);
			}
			
			if (State == FlowState.Countdown)
			{
				SimpleFont font = Assets.Common.FEFont;
				
				DrawingTools.Draw2DQuadNoTex(new Vector3(0, 0, 0.01f), new Vector2(DisplayManager.MainDisplayWidth, DisplayManager.MainDisplayHeight), 80u << 24);
					
				// The digit is the whole seconds left plus one, clamped to 1..3, so 2.4 s left
				// shows 3.
				string time_string = Math.Max(1, Math.Min(3, ((int)StateTimer)+1)).ToString();
				
				uint col = 0xFFFFFFFF;
				
				Vector2 tsize = font.GetTextExtents(time_string, 1, 1);
				
				float x_offset = DisplayManager.MainDisplayWidth/2 - tsize.X/2;
				float y_offset = DisplayManager.MainDisplayHeight/2 - tsize.Y;
				font.DrawText(time_string, x_offset, y_offset, 0.01f, col, 1f, 1f);
			}
			
			if ((State == FlowState.Results) && (StateTimer <= 0))
			{
				float results_t = Math.Max(-10, Math.Min(0, StateTimer*2));
						
				// After 0.75 s the remapped value moves at half speed, and the clear colour turns
				// black.
				if (results_t < -1.5f)
				{
					results_t += 1.5f;
					results_t *= 0.5f;
					results_t -= 1.5f;
					
					Renderer.ClearColour = new Vector4(0, 0, 0, 1);
				}
				
				Renderer.Context.Disable(EnableMode.Blend);
				
				// Draws the captured frame with a negative height, which flips it vertically. It
				// fills the screen until results_t passes -0.5 (0.25 s), then slides off the
				// screen.
				Draw2DTexture(0, DisplayManager.MainDisplayHeight * (1+Math.Min(0, results_t+0.5f)), DisplayManager.MainDisplayWidth, -DisplayManager.MainDisplayHeight, ScreenCapture);
				Renderer.Context.Enable(EnableMode.Blend);
				
				Assets.Common.FEBarTextures[46].PSSTexture.SetWrap(TextureWrapMode.ClampToEdge);
				
				// The results panel texture, two screens tall with clamped edges, starts just past
				// the screen edge at results_t 0 and slides in as results_t falls to -1.
				Draw2DTexture(0, DisplayManager.MainDisplayHeight * (1 + results_t), 
					DisplayManager.MainDisplayWidth, DisplayManager.MainDisplayHeight * 2, Assets.Common.FEBarTextures[46]);
				
				RenderResultsScreen();
			}
			
			if (PauseMenuButtons[0].alpha > 0)
			{
				// The dim overlay reaches alpha 128 when the menu is fully shown.
				DrawingTools.Draw2DQuadNoTex(new Vector3(0, 0, 0.1f), new Vector2(DisplayManager.MainDisplayWidth, DisplayManager.MainDisplayHeight),
					(uint)(PauseMenuButtons[0].alpha*128) << 24);
				
				foreach (SimpleButton btn in PauseMenuButtons)
					btn.Render();
				
				// Medal targets are listed only once the stage has some medal.
				if (CurrentStageData.Medal != GameData.MedalType.None)
				{
					RenderLevelTargets(PauseMenuButtons[0].alpha);
				}	
			}
			
				// The HUD counter stays up through Outro and Failed, so the final value remains
				// visible.
				if ((State == FlowState.Playing)||(State == FlowState.Outro)||(State == FlowState.Failed))
				{
					RenderCurrentMoveCount();
				}

			if (TutorialBox != null)
				TutorialBox.Render();
			
			// The bars are drawn again over the scene while the tip squash reshapes the cached
			// frame.
			if (TipAnim > 0)
				ws.Render();
		}
		
		/// <summary>
		/// Truncates rather than rounds, so 12399 shows as 12.3. Target labels pass the target plus
		/// 100, so a gold target of 12000 is labelled below 12.1, which matches the medal test of
		/// 12099 ms or less.
		/// </summary>
		public string GetTimerValueAsString(int t)
		{
			// Milliseconds are shown as seconds with one decimal using the current culture's
			// separator. For example 12340 shows as "12.3" with a point separator.
			return ((t/1000).ToString()+LocalisationManager.currentCulture.NumberFormat.NumberDecimalSeparator+((t/100)%10).ToString());
		}
		
		/// <summary>
		/// Quadratic ease-in-out on [0, 1]; other values pass through unchanged. 0.25 gives 0.125,
		/// and 0.75 gives 0.875.
		/// </summary>
		float SCurve(float t)
		{
			if (t < 0)
				return t;
			if (t > 1)
				return t;
			if (t < 0.5f)
				return 2*t*t;
			float f = 1-t;
			return 1 - 2*f*f;
		}
		
		/// <summary>
		/// Draws the results sequence from one clock, t = -StateTimer. Each stage subtracts its
		/// duration before the next one checks t &gt; 0: 3 s wait, 1 s panel and heading, the
		/// counter and medal ladder for 1.5 s plus counting time, a 0.5 s gap, 1.5 s final medal,
		/// an optional 1 s perfect badge, then the unlock message and buttons.
		/// </summary>
		void RenderResultsScreen()
		{
			SimpleFont fontMain = Assets.Common.MainFont;
			SimpleFont fontSmall = Assets.Common.SmallFont;
			
			// Random jitter of up to 10*shake pixels on both axes, shared with every Draw2DTexture
			// call through shakePos.
			shakePos = new Vector2((float)HSSystem.GenericPRNG.NextDouble()*10*shake, 
				(float)HSSystem.GenericPRNG.NextDouble()*10*shake);
			shake = Math.Max(0, shake - Time.FrameTime);
			
			float t = -StateTimer;
			t -= 3;
			
			if (t > 0)
			{
				// The panel fades in over 1 s.
				uint col = (uint)Math.Min(255, t*255);
				col = col << 24;
				col |= 0x00FFFFFF;
				
				float size = 480;
				
				Draw2DTexture(DisplayManager.MainDisplayWidth/2-size/2,DisplayManager.MainDisplayHeight/2-size/2, size, size, Assets.Common.FEBarTextures[38], col);
				
				if (resultsSoundEffect == 0)
				{
					resultsSoundEffect = 1;
					Assets.Common.LevelCompleteFlyIn.PlayOneShot(false);
				}
				
				float movein = 700;
				float d = movein/4;
				
				string hdg = LocalisationManager.Translate("%RESULTS_LEVEL_COMPLETE%");
				float bpos = DisplayManager.MainDisplayHeight/2-256 + Assets.Common.FEFont.GetTextExtents(hdg, new Vector2(1, 1)).Y/2 + 32;
				// The heading slides in from 275 pixels away (100 plus a quarter of 700), eased by
				// SCurve.
				bpos -= Math.Max(0, 1-SCurve(t))*(100+d);
				
				Assets.Common.FEFont.DrawCentredText(hdg, DisplayManager.MainDisplayWidth/2, bpos, 0.01f, 0xFFFFFFFF, new Vector2(1, 1));
			}
			
			t--;
			
			string game_parameter = "";
			Vector2 mpos = new Vector2(0, 0);
			uint colour = 0;
			
			if (t > 0)
			{
				uint col = (uint)Math.Max(0, Math.Min(255, t*255));
				col = col << 24;
				col |= 0x00FFFFFF;
				
				string[] headingLines;
				
				if (GameMode == GameType.Timed)
					headingLines = LocalisationManager.Translate("%RESULTS_YOUR_TIME%").Split('\n');
				else if (GameMode == GameType.Stars)
					headingLines = LocalisationManager.Translate("%RESULTS_YOUR_STARS%").Split('\n');
				else
					headingLines = LocalisationManager.Translate("%RESULTS_YOUR_MOVE_COUNT%").Split('\n');
				
				string hdg1 = headingLines[0];
				Vector2 mcExtent = fontSmall.GetTextExtents(hdg1, 1, 1);
				
				float rbx = 0;
				float rby = 0;
				rbx = DisplayManager.MainDisplayWidth/2 - 112;
				rby = DisplayManager.MainDisplayHeight/2 + 50;
				
				float xpos = rbx + 30;
				float ypos = rby - mcExtent.Y;
				
				Vector2 medal_size = new Vector2(128, 128);
				
				Draw2DTexture(
					DisplayManager.MainDisplayWidth/2 - medal_size.X/2,
					rby - medal_size.Y/2, medal_size.X, medal_size.Y,
					Assets.Common.MedalTextures[3], col);
					
				// fdelay_sec is how long this stage lasts: 1.5 s before counting starts, plus the
				// time the count needs.
				float fdelay_sec = 1.5f;
				
				int parm_current = 0;
				if (GameMode == GameType.Timed)
				{
					// The timed counter rises at 5000 ms per second after a 1.5 s delay. For a
					// 12340 ms run, fdelay_sec = 1.5 + 12.34 / 5 ≈ 3.97 s.
					parm_current = Math.Max(0, Math.Min(PlayTimeElapsed_ms, (int)((t-1.5f)*5000)));
					
					fdelay_sec = 1.5f + PlayTimeElapsed/5.0f;
					
					game_parameter = GetTimerValueAsString(parm_current);
					// The counter is right-aligned to where the final value's right edge will be,
					// so the digits do not shift as the count grows.
					mpos = new Vector2(DisplayManager.MainDisplayWidth/2 + fontSmall.GetTextExtents(GetTimerValueAsString(PlayTimeElapsed_ms), 1, 1).X/2, rby - mcExtent.Y/2);
					mpos.X -= fontSmall.GetTextExtents(game_parameter, 1, 1).X;
				}
				else if (GameMode == GameType.Normal)
				{
					// Moves count at 5 per second after 1.5 s, so 12 moves give fdelay_sec = 1.5 +
					// 2.4 = 3.9.
					parm_current = Math.Max(0, Math.Min(MoveCount, (int)((t-1.5f)*5)));
					
					fdelay_sec = 1.5f + MoveCount/5.0f;
					
					game_parameter = parm_current.ToString();
					mpos = new Vector2(DisplayManager.MainDisplayWidth/2 - fontSmall.GetTextExtents(game_parameter, 1, 1).X/2, rby - mcExtent.Y/2);
				}
				else if (GameMode == GameType.Stars)
				{
					// Stars count at 2 per second.
					parm_current = Math.Max(0, Math.Min(StarsCollected, (int)((t-1.5f)*2)));
					
					fdelay_sec = 1.5f + (StarsCollected)/2.0f;
					
					game_parameter = parm_current.ToString();
					mpos = new Vector2(DisplayManager.MainDisplayWidth/2 - fontSmall.GetTextExtents(game_parameter, 1, 1).X/2, rby - mcExtent.Y/2);
				}
				
				colour = col;
				
				if (GameMode == GameType.Timed)
				{			
					// Timed counting plays the counter sound once per whole second passed; other
					// modes play it once per step. It never plays for 0.
					if ((parm_current/1000) > (prevMoveDisplay/1000) && ((parm_current/1000) != 0))
					{
						Assets.Level.MovesCounter.PlayOneShot(false);
					}
				}
				else if ((parm_current > prevMoveDisplay) && (parm_current != 0))
				{
					Assets.Level.MovesCounter.PlayOneShot(false);
				}
				
				prevMoveDisplay = parm_current;
				
				// Both heading lines are scaled horizontally to fit 136 pixels, using the smaller
				// of the two scales.
				float scale = 1;
				if (mcExtent.X > 1)
				{
					scale = Math.Min(1, 136 / mcExtent.X);
				}
				
				
				if (headingLines.Length > 1)
				{
					scale = Math.Min(scale, 136 / fontSmall.GetTextExtents(headingLines[1], 1, 1).X);
					
				}
				
				Vector2 scale2 = new Vector2(scale, 1);
				
				mcExtent = fontSmall.GetTextExtents(hdg1, scale2);
				fontSmall.DrawText(hdg1, xpos - mcExtent.X, ypos, 0.01f, col, scale2);
				
				ypos = rby;
				hdg1 = "";
				if (headingLines.Length > 1)
				{
					hdg1 = headingLines[1];
					mcExtent = fontSmall.GetTextExtents(hdg1, scale2);
					fontSmall.DrawText(hdg1, xpos - mcExtent.X, ypos, 0.01f, col, scale2);
				}
				
				
				rbx = DisplayManager.MainDisplayWidth/2;
				rby = DisplayManager.MainDisplayHeight/2 - 40;
				
				// Medal ladder above the centre: i = 0 on the right, 1 in the centre and 2 on the
				// left, about 106.7 pixels apart. The tier matching the current count is drawn at
				// full alpha and the others at half.
				for (int i=0; i<3; i++)
				{
					bool active = false;
					if (GameMode == GameType.Normal)
					{
						if (i == 0)
						{
							// Labels are derived from the adjusted limits: bronze is more than
							// silver, silver is more than gold, and GoldMoveCount-1 is the
							// original perfect target taken from the file.
							hdg1 = SilverMoveCount+1 + "+";
							// With GoldTarget 10 and no SilverTarget, gold is 11 and silver 12, so
							// the labels read 13+, 12+ and 10+, and a count of 12 lights silver.
							active = parm_current > SilverMoveCount;
						}
						else if (i == 1)
						{
							hdg1 = GoldMoveCount+1 + "+";
							active = (parm_current <= SilverMoveCount) && (parm_current > GoldMoveCount);
						}
						else if (i == 2)
						{
							hdg1 = GoldMoveCount-1 + "+";
							active = parm_current <= GoldMoveCount;
						}						
					}
					else
					if (GameMode == GameType.Timed)
					{
						// Timed labels: gold shows below gold + 100 ms, silver from gold + 100 ms,
						// and bronze from silver + 100 ms, all formatted as seconds with one
						// decimal.
						if (i == 2)
							hdg1 = "<" + GetTimerValueAsString(TimeTargets[i]+100);
						else if (i == 1)
							hdg1 = GetTimerValueAsString(TimeTargets[i+1]+100) + "+";
						else if (i == 0)
							hdg1 = GetTimerValueAsString(TimeTargets[i+1]+100) + "+";
						
						active = true;
							
						// A tier is lit when the count is within its target + 99 ms and not also
						// within the next better tier's limit.
						active = parm_current <= TimeTargets[i]+99;
						
						if ((i < 2)&&(parm_current <= TimeTargets[i+1]+99))
							active = false;
					}
					else if (GameMode == GameType.Stars)
					{
						hdg1 = (i+1).ToString();
						active = parm_current == (i+1);
					}
					
					// Each newly lit lower tier plays the highlight once, because the marker only
					// rises. Gold never plays it here.
					if ((active)&&(resultsSoundEffect < (5-i)) && (i != 2))
					{
						resultsSoundEffect = (5-i);
						Assets.Common.LevelCompleteMedalHighlight.PlayOneShot(false);
					}
					
					mcExtent = fontSmall.GetTextExtents(hdg1, 1, 1);
					
					float msize = 80;
					
					float mpy = rby - msize;
					float mpx = rbx + (1-i)*(msize*4)/3;
					
					Draw2DTexture(mpx - msize/2, mpy, msize, msize, Assets.Common.MedalTextures[i],
						((active)?col:(col>>1))&0xFF000000|0x00FFFFFF);
					fontSmall.DrawText(hdg1, mpx - mcExtent.X/2, mpy + msize, 0.01f, col, 1f, 1f);
				}
				
				// Later stages start only after the count has finished.
				t -= fdelay_sec;
			}
			
			t -= 0.5f;
			
			bool paramTXT = true;
			if (t > 0)
			{
				HSTexture MedalTex = null;
				
				// The final medal uses the real result, not the animated count. Timed runs slower
				// than bronze + 99 ms get no medal texture, and Stars runs use the star count
				// minus one as the index.
				if (GameMode == GameType.Normal)
				{
					if (MoveCount <= GoldMoveCount)
						MedalTex = Assets.Common.MedalTextures[2];
					else if (MoveCount <= SilverMoveCount)
						MedalTex = Assets.Common.MedalTextures[1];
					else
						MedalTex = Assets.Common.MedalTextures[0];
				}
				else if (GameMode == GameType.Timed)
				{
					if (PlayTimeElapsed_ms <= TimeTargets[2]+99)
						MedalTex = Assets.Common.MedalTextures[2];
					else if (PlayTimeElapsed_ms <= TimeTargets[1]+99)
						MedalTex = Assets.Common.MedalTextures[1];
					else if (PlayTimeElapsed_ms <= TimeTargets[0]+99)
						MedalTex = Assets.Common.MedalTextures[0];
				}
				else
				if ((GameMode == GameType.Stars)&&(StarsCollected > 0))
					MedalTex = Assets.Common.MedalTextures[StarsCollected-1];
				
				if (resultsSoundEffect < 10)
				{
					resultsSoundEffect = 10;
					Assets.Common.MedalFlyIn.PlayOneShot(false);
				}
				
				float rbx = 0;
				float rby = 0;
				rbx = DisplayManager.MainDisplayWidth/2;
				rby = DisplayManager.MainDisplayHeight/2 + 60;
					
				// The medal drops in from large and transparent. mt starts at 2 and falls by 3 per
				// second: the size is 128 * mt² while mt > 1, and the alpha grows as mt approaches
				// 1.
				float mt = 2 - t*3;
				float medalS = 128;
				float medalA = 1;
				if (mt > 1)
				{
					medalA = Math.Min(1, Math.Max(0, 2 - mt));
					medalS *= Math.Max(1, mt*mt);
				}
				
				// The counter text is hidden while the dropping medal is still larger than its
				// final 128 pixels.
				if (medalS > 128)
					paramTXT = false;
				
				// Impact comes 0.333 s into this stage, when mt reaches 1 and the medal lands.
				float te = t - 0.333f;
				if ((te > 0) && (MedalTex != null))
				{
					if (!medalImpact)
					{
						// The burst and the shake run once per Results entry, guarded by
						// medalImpact.
						medalImpact = true;
						shake = 0.5f;
				    	for (float a=0; a < 6.28f; a += 0.6f)
					    {
				    		HSSystem.GenericPRNG.NextDouble();
				    		ShinyEffect se = new ShinyEffect(new Vector2(rbx + (float)Math.Sin(a)*60, rby - 10 + (float)Math.Cos(a)*50), Assets.Common.FEBarTextures[39]);
				    		float speedf = 0.5f + (float)(HSSystem.GenericPRNG.NextDouble()*0.5f);
				    		// Radial burst of sparkles around the medal. Angles step by 0.6
				    		// radians, which gives 11 particles, each with a random speed scaling
				    		// from 0.5 to 1.0.
				    		se.vel = new Vector2((float)Math.Sin(a)*60*speedf, (float)Math.Cos(a)*60*speedf);
				    		se.acc = new Vector2(0, 10);
				    		se.age = 0.3f;
				    		se.speed = 1.0f + (float)(HSSystem.GenericPRNG.NextDouble()*1);
				    		BackShinies.Add(se);
					    }
					}
					
					// After the burst has finished, each frame has a 10% chance to add a sparkle:
					// gold adds one with each of two textures, silver adds one.
					if ((HSSystem.GenericPRNG.NextDouble() < 0.1f)&&(BackShinies.Count == 0))
					{
						if (MedalTex == Assets.Common.MedalTextures[2])
						{
							float a = (float)HSSystem.GenericPRNG.NextDouble()*(float)Math.PI*2;
							
							Shinies.Add(new ShinyEffect(new Vector2(rbx + (float)Math.Sin(a)*60, rby - 10 + (float)Math.Cos(a)*50), Assets.Common.FEBarTextures[40]));	
						}
						
						if ((MedalTex == Assets.Common.MedalTextures[1])||(MedalTex == Assets.Common.MedalTextures[2]))
						{
							float a = (float)HSSystem.GenericPRNG.NextDouble()*(float)Math.PI*2;
							
							Shinies.Add(new ShinyEffect(new Vector2(rbx + (float)Math.Sin(a)*60, rby - 10 + (float)Math.Cos(a)*50), Assets.Common.FEBarTextures[39]));
						}
					}
				}
				
				foreach (ShinyEffect se in BackShinies)
				{
					se.Update();
					se.Render();
				}
				// Finished effects are removed only from the front of the list, so a finished
				// effect behind an unfinished one stays until those ahead of it finish.
				while ((BackShinies.Count > 0) && (BackShinies[0].finished))
					BackShinies.Remove(BackShinies[0]);
				
				Draw2DTexture(
					rbx - medalS/2, rby - medalS/2, medalS, medalS,
					MedalTex, (((uint)(medalA*255)) << 24) | 0x00FFFFFF);
				
				foreach (ShinyEffect se in Shinies)
				{
					se.Update();
					se.Render();
				}
				while ((Shinies.Count > 0) && (Shinies[0].finished))
					Shinies.Remove(Shinies[0]);
			}
			
			t -= 1.5f;
			
			// The perfect badge appears only for a Normal run below the gold limit, and only then
			// does this stage take its extra second.
			if ((GameMode == GameType.Normal) && (MoveCount < GoldMoveCount))
			{
				if (t > 0)
				{
					// Japanese text is drawn with spacing 3 units tighter, restored after drawing.
					if (LocalisationManager.currentLanguage == "Japanese")
						fontSmall.IncreaseSpacing(-3);
					
					float rbx = DisplayManager.MainDisplayWidth/2 + 64;
					float rby = DisplayManager.MainDisplayHeight/2 + 60;
					
					Draw2DTexture(rbx - 64/2, rby - 96/2, 64, 96, Assets.Common.FEBarTextures[50], 0xFFFFFFFF);
					
					rbx = DisplayManager.MainDisplayWidth/2 + 64 + 96;
					rby = DisplayManager.MainDisplayHeight/2 + 50;
					
					string pft = LocalisationManager.Translate("%RESULTS_PERFECT%");
					
					Vector2 pftExtent = fontSmall.GetTextExtents(pft, new Vector2(1, 1));
					rbx -= pftExtent.X*0.5f;
					// The perfect text is centred 160 pixels right of centre, but pushed left if
					// it would pass 235 pixels right of centre.
					if (rbx + pftExtent.X > DisplayManager.MainDisplayWidth/2 + 235)
						rbx = DisplayManager.MainDisplayWidth/2 + 235 - pftExtent.X;
					
					fontSmall.DrawText(pft, rbx, rby - pftExtent.Y*0.5f, 0.01f, 0xFFFFFFFF, new Vector2(1, 1));
					
					if (LocalisationManager.currentLanguage == "Japanese")
						fontSmall.IncreaseSpacing(3);
				}
				
				t -= 1;
			}
			
			// The counter is drawn last, once the ladder stage has set a colour, and it stays
			// hidden while the large medal covers it.
			if (colour != 0)
			{
				if (paramTXT)
				{
					fontSmall.DrawText(game_parameter, mpos.X, mpos.Y, 0.01f, colour, 1.0f, 1.0f);
				}
			}
			
			// The bonus unlock message opens once, after all medal stages. As a TutorialBox it
			// also holds back the results buttons until it is closed.
			if ((t > 0)&&(!ShownLevelUnlock))
			{
				ShownLevelUnlock = true;
				
				
				if (BonusLevelUnlockedMedals > 0)
				{
					TutorialBox = new SpeechBubble(false);
					string bonusText = string.Format(LocalisationManager.Translate("%RESULTS_BONUS_UNLOCKED%"), BonusLevelUnlockedMedals);
	
					TutorialBox.AddText(bonusText.Split('\n'));
				}
			}
			
			if (TutorialBox != null)
				return;
			
			if (t > 0)
				if (ResultsButtons != null)
				{
					for (int i=0; i<ResultsButtons.Length; i++)
					{
						// Buttons fade in at 4 per second once every stage has finished. Simulate
						// already updates their presses from 3 s into Results.
						ResultsButtons[i].alpha = Math.Min(1, ResultsButtons[i].alpha + Time.FrameTime*4);
						ResultsButtons[i].Render();
					}
				}
		}
		
		/// <summary>
		/// Draws a textured screen-space rectangle at (x, y) with size (w, h), tinted by col and
		/// offset by shakePos; a negative h flips the texture vertically. Depth testing is off
		/// while it draws and is turned back on afterwards. It shares the static vertex buffer and
		/// primitive with Draw3DTexture, so each call rebuilds all six vertices.
		/// </summary>
		public static void Draw2DTexture(float x, float y, float w, float h, HSTexture tex, uint col = 0xFFFFFFFF)
		{
			RenderStateManager.DisableDepthTest();
			
			x += shakePos.X;
			y += shakePos.Y;

			int b = 0;
			
			Vector4 uvs = new Vector4(0, 0, 1, 1);
			Vector3 eo = new Vector3(x, y, 0.01f);
	
			Vector3 voffx = new Vector3(w, 0, 0);
			Vector3 voffy = new Vector3(0, h, 0);

			DrawBuffer[b].Position = eo;
			DrawBuffer[b].TexCoords0 = uvs.Xy;
			// Vertex colours stay white; the tint goes through the BaseColour uniform.
			DrawBuffer[b].Colour = 0xFFFFFFFF;
			b++;
			DrawBuffer[b].Position = eo + voffx;
			DrawBuffer[b].TexCoords0 = uvs.Zy;
			DrawBuffer[b].Colour = 0xFFFFFFFF;
			b++;
			DrawBuffer[b].Position = eo + voffy;
			DrawBuffer[b].TexCoords0 = uvs.Xw;
			DrawBuffer[b].Colour = 0xFFFFFFFF;
			b++;
			
			DrawBuffer[b].Position = eo + voffx;
			DrawBuffer[b].TexCoords0 = uvs.Zy;
			DrawBuffer[b].Colour = 0xFFFFFFFF;
			b++;
			DrawBuffer[b].Position = eo + voffy;
			DrawBuffer[b].TexCoords0 = uvs.Xw;
			DrawBuffer[b].Colour = 0xFFFFFFFF;
			b++;
			DrawBuffer[b].Position = eo + voffx + voffy;
			DrawBuffer[b].TexCoords0 = uvs.Zw;
			DrawBuffer[b].Colour = 0xFFFFFFFF;
			b++;
			
			DrawPrim.SetData(ref DrawBuffer, b);
			
			// Uses the Font2D shader when it exists, and falls back to Standard2D otherwise.
			if (Shaders.Font2D == null)
				Shader.ActiveShader = Shaders.Standard2D;
			else
				Shader.ActiveShader = Shaders.Font2D;
				
			Matrix4 mm = Matrix4.Identity;
			RenderStateManager.SetWorldMatrix2D(ref mm);
			Shader.ActiveShader.SetUniform(Shader.ShaderUniform.GeometryTexture0, 0, tex);
			Shader.ActiveShader.SetUniformCol(Shader.ShaderUniform.BaseColour, col);
			
			RenderStateManager.SetNoTextureTransforms();
			
			DrawPrim.Render();
			
			RenderStateManager.EnableDepthTest();
		}
		
		static HSDynamicPrimitive DrawPrim = new HSDynamicPrimitive(VertexPCT.Format, HSPrimitive.PrimitiveType.TriangleList);
		static VertexPCT[] DrawBuffer = new VertexPCT[6];
		
		/// <summary>
		/// Draws a unit quad centred on mat's origin. The default uvs (0, 1, 1, 0) swap the V range
		/// compared with Draw2DTexture.
		/// </summary>
		public static void Draw3DTexture(ref Matrix4 mat, HSTexture tex, uint col = 0xFFFFFFFF)
		{
			Draw3DTexture(ref mat, tex, col, new Vector4(0, 1, 1, 0));
		}
		
		public static void Draw3DTexture(ref Matrix4 mat, HSTexture tex, uint col, Vector4 uvs)
		{
		
			int b = 0;
			
			// Half-unit offsets give a 1x1 quad from -0.5 to 0.5; mat supplies the size and
			// placement.
			Vector3 voffx = new Vector3(1/2.0f, 0, 0);
			Vector3 voffy = new Vector3(0, 1/2.0f, 0);
			
			Vector3 eo = new Vector3(0, 0, 0);

			DrawBuffer[b].Position = eo + (-voffx -voffy);
			DrawBuffer[b].TexCoords0 = uvs.Xy;
			DrawBuffer[b].Colour = 0xFFFFFFFF;
			b++;
			DrawBuffer[b].Position = eo + ( voffx -voffy);
			DrawBuffer[b].TexCoords0 = uvs.Zy;
			DrawBuffer[b].Colour = 0xFFFFFFFF;
			b++;
			DrawBuffer[b].Position = eo + (-voffx +voffy);
			DrawBuffer[b].TexCoords0 = uvs.Xw;
			DrawBuffer[b].Colour = 0xFFFFFFFF;
			b++;
			
			DrawBuffer[b].Position = eo + ( voffx -voffy);
			DrawBuffer[b].TexCoords0 = uvs.Zy;
			DrawBuffer[b].Colour = 0xFFFFFFFF;
			b++;
			DrawBuffer[b].Position = eo + (-voffx +voffy);
			DrawBuffer[b].TexCoords0 = uvs.Xw;
			DrawBuffer[b].Colour = 0xFFFFFFFF;
			b++;
			DrawBuffer[b].Position = eo + ( voffx +voffy);
			DrawBuffer[b].TexCoords0 = uvs.Zw;
			DrawBuffer[b].Colour = 0xFFFFFFFF;
			b++;
			
			DrawPrim.SetData(ref DrawBuffer, b);
			
			// Uses Font3D with mat as the world matrix. Unlike Draw2DTexture, it leaves depth
			// testing as it was.
			Shader.ActiveShader = Shaders.Font3D;
			RenderStateManager.SetWorldMatrix(ref mat);
			Shader.ActiveShader.SetUniform(Shader.ShaderUniform.GeometryTexture0, 0, tex);
			Shader.ActiveShader.SetUniformCol(Shader.ShaderUniform.BaseColour, col);
			
			RenderStateManager.SetNoTextureTransforms();
			
			DrawPrim.Render();
		}
		
		/// <summary>
		/// Scores a finished run into CurrentStageData. Medals are only ever raised, never lowered,
		/// and best values change only on an improvement or while still 0. It also resets the
		/// attempt counters, works out the bonus unlock message and queues an ending.
		/// </summary>
		public void HandleStageCompletion()
		{
			if (BufferedStage != null)
				PSSCommon.TelemetryManager.PostEvent(
				"Event", "StageClear",
				"Stage", GameParams.StageIndex.ToString(),
				"StageID", stageID,
				"MoveCount", MoveCount.ToString(),
				"RedundantMoveCount", numRedundantMoves.ToString(),
				"RestartCount", RestartCount.ToString(),
				"PlayTime", World.totalRuntime.ToString(),
				"TimeSpentOnFailedAttempts", timeSpentOnPreviousAttempts.ToString(),
				"FailCount", FailCount.ToString()
			);
			
			// Cleared so that leaving after a clear posts no quit telemetry unless the player
			// retries or fails again.
			RestartCount = 0;
			FailCount = 0;	
			
			BonusLevelUnlockedMedals = -1;
			
			if (CurrentStageData != null)
			{
		
			GameData.MedalType old_medal = CurrentStageData.Medal;
				   
			if (GameMode == GameType.Normal)
			{
				if (MoveCount < GoldMoveCount)
				{
					CurrentStageData.PerfectAwarded = true;
				}
				
				// Each tier checks the current medal, so a stage that already has gold falls
				// through the chain unchanged.
				if ((MoveCount <= GoldMoveCount)&&(CurrentStageData.Medal < GameData.MedalType.Gold))
				{
					CurrentStageData.Medal = GameData.MedalType.Gold;
					
					if (GameData.IsStageCore(GameParams.StageIndex))
					{
						// Counted after the new gold has been written to the stage record.
						int medals = GameState.Current.GetGoldMedalCountForWorld(GameParams.StageIndex.world_index);
						
						// A bonus unlock message is shown when the world's gold count reaches an
						// even number up to 10.
						if ((medals == 2)||(medals == 4)||(medals == 6)||(medals == 8)||(medals == 10))
							BonusLevelUnlockedMedals = medals;
					}
				}
				else if ((MoveCount <= SilverMoveCount)&&(CurrentStageData.Medal < GameData.MedalType.Silver))
					CurrentStageData.Medal = GameData.MedalType.Silver;
				else if (CurrentStageData.Medal < GameData.MedalType.Bronze)
					CurrentStageData.Medal = GameData.MedalType.Bronze;

				// Normal mode records the time of the run with the fewest moves, not the fastest
				// time.
				if ((MoveCount < CurrentStageData.BestMoveCount)||(CurrentStageData.BestMoveCount == 0))
				{
					CurrentStageData.BestTime = PlayTimeElapsed_ms;
					CurrentStageData.BestMoveCount = MoveCount;
				}
			}
			else if (GameMode == GameType.Stars)
			{
				if ((StarsCollected == 3)&&(CurrentStageData.Medal < GameData.MedalType.Gold))
					CurrentStageData.Medal = GameData.MedalType.Gold;
				else if ((StarsCollected == 2)&&(CurrentStageData.Medal < GameData.MedalType.Silver))
					CurrentStageData.Medal = GameData.MedalType.Silver;
				else if ((StarsCollected == 1)&&(CurrentStageData.Medal < GameData.MedalType.Bronze))
					CurrentStageData.Medal = GameData.MedalType.Bronze;
				
				// Stars mode records a best only from three-star runs.
				if ((StarsCollected == 3)&&((MoveCount < CurrentStageData.BestMoveCount)||(CurrentStageData.BestMoveCount == 0)))
				{
					CurrentStageData.BestTime = PlayTimeElapsed_ms;
					CurrentStageData.BestMoveCount = MoveCount;
				}
			}
			else if (GameMode == GameType.Timed)
			{
				if ((PlayTimeElapsed_ms <= TimeTargets[2]+99)&&(CurrentStageData.Medal < GameData.MedalType.Gold))
					CurrentStageData.Medal = GameData.MedalType.Gold;
				else if ((PlayTimeElapsed_ms <= TimeTargets[1]+99)&&(CurrentStageData.Medal < GameData.MedalType.Silver))
					CurrentStageData.Medal = GameData.MedalType.Silver;
				else if ((PlayTimeElapsed_ms <= TimeTargets[0]+99)&&(CurrentStageData.Medal < GameData.MedalType.Bronze))
					CurrentStageData.Medal = GameData.MedalType.Bronze;
				
				// Timed mode keeps the fastest time, together with that run's move count.
				if ((PlayTimeElapsed_ms < CurrentStageData.BestTime)||(CurrentStageData.BestTime == 0))
				{
					CurrentStageData.BestTime = PlayTimeElapsed_ms;
					CurrentStageData.BestMoveCount = MoveCount;
				}
			}
			
			// The normal ending is queued on the first medal that completes the core set. The
			// perfect ending is queued on the gold that completes all golds, and it also marks the
			// normal ending as seen.
			if ((old_medal == GameData.MedalType.None) && (CurrentStageData.Medal != GameData.MedalType.None) && (GameState.Current.GetCoreMedalCount() >= GameState.Current.GetMaxCoreMedalCount()) && !GameState.Current.SeenEnding)
			{
				GameState.Current.SeenEnding = true;
				EndingQueued = Ending.Normal;
			}
			
			if ((old_medal != GameData.MedalType.Gold) && (CurrentStageData.Medal == GameData.MedalType.Gold) && (GameState.Current.GetGoldMedalCount() >= GameState.Current.GetMaxGoldMedalCount()) && !GameState.Current.SeenPerfectEnding)
			{
				GameState.Current.SeenEnding = true;
				GameState.Current.SeenPerfectEnding = true;
				EndingQueued = Ending.Perfect;
			}
			}
		}
		
		/// <summary>
		/// Converts a grid cell to a world position; (5, 2, 0) gives (5, -2, 0).
		/// </summary>
		public Vector3 GridCoordinateToReal(int x, int y, int layer)
		{
			return new Vector3(x*hsize, y*-hsize, layer*-hsize);
		}
		
		/// <summary>
		/// Reads the whole file and parses it with the line-based overload. The callers shown check
		/// that the file exists first.
		/// </summary>
		public void LoadStage(string filename, bool for_retry)
		{
			LoadStage(System.IO.File.ReadAllLines(filename), for_retry);
		}
		
		/// <summary>
		/// Puts a ball placed by the stage file into a slot on the layer given by in_front,
		/// scanning sliders in world order.
		/// </summary>
		void PlaceNewBallInSlot(Ball ball, bool in_front)
		{
			Matrix4 mat = ball.Matrix;
			Vector3 point = mat.AxisW;
			foreach (Entity child in World.AllEntities)
			{
				if (child is GameSlider)
				{
					GameSlider slider = child as GameSlider;
					
					if (slider.InFront == in_front)
					{
						// The ball goes into the first slider on the requested layer that has a
						// slot at its position. If the insert is refused, the search stops and the
						// method throws.
						int slot = slider.GetSlotForPoint(ref point);
						if (slot >= 0)
						{
							if (!ball.InsertInSlot(slider, slot, false))
								break;
							
							return;
						}
					}
				}
			}
			
			// A pre-placed ball that has no matching slot is a stage file error, and the load
			// throws.
			throw new Exception("Failed to find slot for pre-placed \"" + ball.GetType() + "\" at " + ball.Matrix.AxisW);
			
		}
		
		/// <summary>
		/// Parses stage text line by line, then adds the tubes, arrow layers and player ball, and
		/// starts the level music. Each line is a command word followed by space- or tab-separated
		/// arguments; blank lines and lines starting with '#' are skipped. A bomb is put into a
		/// slot as soon as its line is read, so the slider holding it must come earlier in the
		/// file. Bad numbers throw from int.Parse.
		/// </summary>
		public void LoadStage(string[] lines, bool for_retry)
		{
			StarsCollected = 0;
			MoveCount = 0;
			GoldMoveCount = 0;
			SilverMoveCount = 0;
			numRedundantMoves = 0;
			stageID = "";
			
			PlayTimeElapsed = 0;
			PlayTimeElapsed_ms = 0;
			
			GameMode = GameType.Normal;
			
			// The stage record is fetched before parsing, so GameParams.StageIndex must already
			// name this stage.
			CurrentStageData = GameState.Current.GetStageData(GameParams.StageIndex);
			BestMoveCount = CurrentStageData.BestMoveCount;
			
			// One toggle per pattern length (1 to 5) and layer; short normal sliders must use
			// layer 0 or 1 to index it.
			bool [,] oddEven = new bool[5, 2];

			foreach (string line in lines)
			{
				if ((line.Length < 1)||(line[0] == '#'))
					continue;
				
				string[] tokens = line.Split(new char[]{' ', '\t'}, StringSplitOptions.RemoveEmptyEntries);
				
				// Format: Slider x y layer dir pattern [Immovable] [Shatter n], giving the grid
				// position, layer, rotation in degrees and one character per slot.
				if (tokens[0] == "Slider")
				{
					if (tokens.Length < 6)
						throw new Exception("Malformed stage command " + line + "!");
					
					// Grid coordinates are read as integers, then scaled by hsize, so y and layer
					// become negative world Y and Z.
					float x = int.Parse(tokens[1]);
					float y = int.Parse(tokens[2]);
					int layer = int.Parse(tokens[3]);
					int dir = int.Parse(tokens[4]);
					
					string pattern = tokens[5];
					
					x *= hsize;
					y *= -hsize;
					float z = layer * -hsize;
					
					GameSlider slider = new GameSlider();
					// The slider is rotated by -dir degrees about Z and placed at its grid
					// position.
					slider.Matrix = Matrix4.Translation(new Vector3(x, y, z)) *
						Matrix4.RotationZ(Utils.Deg2Rad(-dir));
					slider.SetLength(pattern.Length);
					slider.InFront = (layer == 0);
					
					// Slide arrows show on world 0 stages 0 to 4, but only if no Star or time
					// target line came earlier, since GameMode is still being decided.
					if ((GameMode == GameType.Normal) && (GameParams.StageIndex.world_index == 0) && (GameParams.StageIndex.stage_index < 5))
						slider.ShowSlideArrows = true;
					
					// In Space, back-layer sliders are drawn 0.26 units further back.
					if ((Assets.Level.Theme == "Space")&&(!slider.InFront))
						slider.RenderOffset = new Vector3(0, 0, -0.26f);
					
					// Extra flags: 'Immovable', or 'Shatter' followed by the number of moves the
					// slider has left. A trailing 'Shatter' with no number after it is ignored.
					for (int i=6; i<tokens.Length; i++)
					{
						if (tokens[i] == "Immovable")
							slider.Type = GameSlider.SliderType.Immovable;
						else if ((tokens[i] == "Shatter") && (i+1 < tokens.Length))
						{
							slider.Type = GameSlider.SliderType.Fragile;
							slider.SliderMovesLeft = int.Parse(tokens[i+1]);	
						}
					}
					
					if ((slider.Type == GameSlider.SliderType.Normal)&&(pattern.Length < 6))
					{
						if (Assets.Level.Theme == "Underwater")
							slider.RenderFlipped = oddEven[pattern.Length-1, layer];
						// Normal sliders shorter than 6 alternate between flipped and unflipped
						// for each pattern length and layer. The toggle runs for every theme, so
						// the order of sliders in the file fixes which ones flip in the Underwater
						// theme.
						oddEven[pattern.Length-1, layer] = !oddEven[pattern.Length-1, layer];
					}
					
					// Pattern characters: 'o' open; 'w', 'W' and 'm' open warp slots with 0, 1 and
					// 2 as the third argument; 's' open switch; 'c' and 'C' open switchable slots,
					// where 'C' passes false as the last argument; '-' closed. Anything else
					// throws.
					for (int i=0; i<pattern.Length; i++)
					{
						if (pattern[i] == 'o')
							slider.SetSlotOpen(i, true);
						else if (pattern[i] == 'w')
						{
							slider.SetSlotOpen(i, true);
							slider.SetSlotType(i, GameSlider.SlotType.Warp, 0);
						}
						else if (pattern[i] == 'W')
						{
							slider.SetSlotOpen(i, true);
							slider.SetSlotType(i, GameSlider.SlotType.Warp, 1);
						}
						else if (pattern[i] == 'm')
						{
							slider.SetSlotOpen(i, true);
							slider.SetSlotType(i, GameSlider.SlotType.Warp, 2);
						}
						else if (pattern[i] == 's')
						{
							slider.SetSlotOpen(i, true);
							slider.SetSlotType(i, GameSlider.SlotType.Switch, 0);
						}
						else if (pattern[i] == 'c')
						{
							slider.SetSlotOpen(i, true);
							slider.SetSlotType(i, GameSlider.SlotType.Switchable, 0);
						}
						else if (pattern[i] == 'C')
						{
							slider.SetSlotOpen(i, true);
							slider.SetSlotType(i, GameSlider.SlotType.Switchable, 0, false);
						}
						else if (pattern[i] != '-')
							throw new Exception("Invalid slider pattern '" + pattern + "'!");
					}
					
					
					World.Add(slider);
				}
				else if (tokens[0] == "Barrier")
				{
					if (tokens.Length < 5)
						throw new Exception("Malformed stage command " + line + "!");
				
					
					float x = int.Parse(tokens[1]);
					float y = int.Parse(tokens[2]);
					int layer = int.Parse(tokens[3]);
					
					x *= hsize;
					y *= -hsize;
					float z = layer * -hsize;
					
					Barrier barrier = new Barrier();
					// Layer 1 barriers are unrotated, and barriers on other layers are turned -90
					// degrees.
					Matrix4 barrierMatrix = Matrix4.Translation(new Vector3(x, y, z)) *
						Matrix4.RotationZ(Utils.Deg2Rad(-(layer == 1 ? 0 : 90)));
					// The barrier is then shifted half a cell along its rotated X axis, onto the
					// edge of the grid cell.
					barrierMatrix.AxisW = barrierMatrix.AxisW + hsize*1*barrierMatrix.AxisX*0.5f;
					barrier.Matrix = barrierMatrix;
					barrier.InFront = (layer == 0);
					
					World.Add(barrier);
				}
				else if (tokens[0] == "Bomb")
				{
					if (tokens.Length < 4)
						throw new Exception("Malformed stage command " + line + "!");
				
					float x = int.Parse(tokens[1]);
					float y = int.Parse(tokens[2]);
					int layer = int.Parse(tokens[3]);
					
					x *= hsize;
					y *= -hsize;
					float z = layer * -hsize;
					
					Bomb bomb = new Bomb();
					bomb.Matrix = Matrix4.Translation(new Vector3(x, y, z));
					World.Add(bomb);
					
					// The bomb is added before it is placed. If no slider on its layer has a slot
					// at its position, the load throws.
					PlaceNewBallInSlot(bomb, layer == 0);
				}
				else if (tokens[0] == "Star")
				{
					if (tokens.Length < 4)
						throw new Exception("Malformed stage command " + line + "!");
				
					float x = int.Parse(tokens[1]);
					float y = int.Parse(tokens[2]);
					
					x *= hsize;
					y *= -hsize;
					// Stars sit at z = -0.5, halfway between the two layers, and MovesRemaining
					// comes from the fourth token.
					float z = -0.5f;
					
					Star star = new Star();
					star.Matrix = Matrix4.Translation(new Vector3(x, y, z));
					star.MovesRemaining = int.Parse(tokens[3]);
					World.Add(star);
					
					GameMode = GameType.Stars;
				}
				else if (tokens[0] == "GoldTarget")
				{
					// Raw file values. After the loop, Normal mode adjusts them.
					GoldMoveCount = int.Parse(tokens[1]);
				}
				else if (tokens[0] == "SilverTarget")
				{
					SilverMoveCount = int.Parse(tokens[1]);
				}
				else if (tokens[0] == "GoldTimeTarget")
				{
					// Any time target switches the stage to Timed.
					TimeTargets[2] = int.Parse(tokens[1]);
					
					GameMode = GameType.Timed;
				}
				else if (tokens[0] == "SilverTimeTarget")
				{
					TimeTargets[1] = int.Parse(tokens[1]);
					
					GameMode = GameType.Timed;
				}
				else if (tokens[0] == "BronzeTimeTarget")
				{
					TimeTargets[0] = int.Parse(tokens[1]);
					
					GameMode = GameType.Timed;
				}
				else if (tokens[0] == "StageID")
				{
					// StageID is used only in telemetry.
					stageID = tokens[1];	
				}
				else
				{
					// Unknown commands are logged and skipped rather than failing the load.
					Console.WriteLine("Ignoring unknown stage command " + tokens[0]);
				}
			}
			
			
			
			if (GameMode == GameType.Normal)
			{
				// The file gives the best achievable move count. Adding one turns it into an
				// inclusive gold limit, so a run below it earns "perfect" and a run at it earns
				// gold. Silver is then forced to be at least one move above gold.
				GoldMoveCount++;
				SilverMoveCount = Math.Max(GoldMoveCount+1, SilverMoveCount);
			}
			
			// Tubes and arrow layers are added after the parsed pieces. The exit tube is always at
			// (0, -4, -3.5), and the arrow layers sit 0.5 in front of and behind (2.5, -1).
			entryTube = new EntryTube();
			World.Add(entryTube);
			
			ExitTube exitTube = new ExitTube();
			exitTube.Matrix = Matrix4.Translation(new Vector3(0, -4, -3.5f));
			exitTube.RenderEnabled = true;
			World.Add(exitTube);
			
			GameSliderArrowLayer gal = new GameSliderArrowLayer();
			gal.InFront = false;
			gal.Matrix = Matrix4.Translation(new Vector3(2.5f, -1, -0.5f));
			World.Add(gal);
			
			GameSliderArrowLayer gal2 = new GameSliderArrowLayer();
			gal2.InFront = true;
			gal2.Matrix = Matrix4.Translation(new Vector3(2.5f, -1, 0.5f));
			World.Add(gal2);
			
			// The player ball starts above the level in the tube, heading for grid (0, 0) on layer
			// -1, which is z = 1. A retry puts it straight at that target, queued to enter.
			Ball ball = new Ball();
			ball.Matrix = Matrix4.Translation(new Vector3(0, 2, 1));
			ball.TubeTarget = GridCoordinateToReal(0, 0, -1);
			ball.State = Ball.BallState.InTube;
			if (for_retry)
			{
				ball.Matrix = Matrix4.Translation(ball.TubeTarget);
				ball.State = Ball.BallState.QueuedForEntry;	
			}
			World.Add(ball);
			
			// Music track 1 to 5 is picked from the stage number, with two stages per track,
			// repeating every 10 stages. For example stage 0 gives track 1, stage 3 gives track 2,
			// and stage 9 gives track 5.
			int trackidx = Math.Max(1, Math.Min(5, 1+((GameParams.StageIndex.stage_index-1) % 10) / 2));
			
			string musicFile = "/Application/Assets/Theme_" + Assets.Level.Theme + "/Audio/" + Assets.Level.Theme + "_Level" + trackidx + ".mp3";
			if (Assets.Level.Theme == "WhiteRoom")
				musicFile = "/Application/Assets/Theme_Neon/Audio/Neon_Level" + trackidx + ".mp3";
			
			if (File.Exists(musicFile))
			{
				AudioManager.PlayBGM(musicFile, true);
			}
			else
			{
				musicFile = "/Application/Assets/Theme_" + Assets.Level.Theme + "/Audio/BGM.mp3";
				if (File.Exists(musicFile))
					AudioManager.PlayBGM(musicFile, true);
				else
					AudioManager.StopBGM();
			}
		}
		
		/// <summary>
		/// Opening the menu stops any slider drag, silences barrier hums and mutes the timer tick.
		/// The world itself freezes because Simulate skips base.Simulate while Paused.
		/// </summary>
		public void OpenPauseMenu()
		{
			PauseButtonOn = false;
			Paused = true;
			
			foreach (Entity child in World.AllEntities)
			{
				if (child is GameSlider)
				{
					GameSlider sl = child as GameSlider;
					
					sl.StopDragging();
				}
				
				if (child is Barrier)
				{
					Barrier b = (Barrier)child;
					b.StopHum();
				}
				
			}
			
			if (tickSound != null)
				tickSound.Volume = 0;
		}
		
		/// <summary>
		/// Also runs after every rebuild, so it is called even when no menu is open. It always
		/// turns PauseButtonOn back on.
		/// </summary>
		public void ClosePauseMenu()
		{
			Paused = false;
			PauseButtonOn = true;
			
			if (tickSound != null)
				tickSound.Volume = 1;
		}
		
		public void GoToOptionsMenu()
		{
		}
		
		/// <summary>
		/// Fails only from Playing; calls in other states, including repeats once Failed is set, do
		/// nothing. The message shows for at least 0.1 s of unpaused time before the automatic
		/// restart, and longer while the bubble is open, since an open tutorial stops the state
		/// machine.
		/// </summary>
		public void FailStage(string text)
		{
			if (State == FlowState.Playing)
			{
				TutorialBox = new SpeechBubble(false);
				TutorialBox.AddText(text);
				State = FlowState.Failed;
				StateTimer = 0.1f;
			}
		}
		
		/// <summary>
		/// Called for each slider move. It counts the move, counts it as redundant when the same
		/// slider moved last, and records the time of the first move once.
		/// </summary>
		public void NotifySliderMove(GameSlider slider)
		{
			if (lastSliderMovedForRedundancyCheck == slider)
				numRedundantMoves++;
			
			if (timeBeforeFirstMove == 0)
				timeBeforeFirstMove = World.totalRuntime;
			
			IncrementMoveCount();
			
			lastSliderMovedForRedundancyCheck = slider;
		}
		
		/// <summary>
		/// After each counted move, notifies every GUI-layer entity, as a Star, that the move count
		/// went up.
		/// </summary>
		public void IncrementMoveCount()
		{
			MoveCount++;
			
			foreach (Entity child in World.EntitiesByLayer[Layer.GUI])
			{
				Star ss = child as Star;
				ss.GameMoveCountIncremented();
			}
		}
		
		/// <summary>
		/// Shows a translated tutorial bubble, split into lines on '\n'. Without force, a name
		/// already in ViewedTutorials is skipped, and allow_tip sets the bubble's AllowTip. Each
		/// call replaces the current bubble.
		/// </summary>
		public void TriggerTutorial(string tutorial_name, bool allow_tip = false, bool force = false)
		{
			if (!force)
			{
				if (ViewedTutorials.Contains(tutorial_name))
					return;
			}
			
			// Forced tutorials still get recorded as viewed.
			ViewedTutorials.Add(tutorial_name);
			
			TutorialBox = new SpeechBubble(false);
			TutorialBox.AddText(LocalisationManager.Translate(tutorial_name).Split('\n'));
			TutorialBox.AllowTip = allow_tip;
		}
		
		/// <summary>
		/// Keyed by the first text, which is shown as given without translation. This overload is
		/// never forced and leaves AllowTip at the bubble's default.
		/// </summary>
		public void TriggerTutorial(string [] texts)
		{
			if (ViewedTutorials.Contains(texts[0]))
				return;
			
			ViewedTutorials.Add(texts[0]);
			
			TutorialBox = new SpeechBubble(false);
			TutorialBox.AddText(texts);
		}
		
		public GameData.StageID GetStageIndex()
		{
			return GameParams.StageIndex;
		}
		
		/// <summary>
		/// Rebuilds the cached-frame quad in 0..1 screen space with reshaped texture coordinates.
		/// Simulate calls it on every animation frame.
		/// </summary>
		public void SetCacheUVOffset(Vector2 offset, Vector2 scale, float scale_top_edge)
		{
			if (!UseCachedRendering)
				return;
			
			// An even scale gives a single quad. Otherwise a 16-column strip spreads the top edge
			// by scale_top_edge and the bottom edge by scale.X, which gives the slight keystone
			// squash used for the tip animation.
			if (scale.X == scale_top_edge)
			{
				VertexPCT[] cpu_draw_buffer = new VertexPCT[4];
				
				// Texture window centred at 0.5 plus offset; scale 1 and offset 0 give 0..1 on
				// both axes.
				float left = offset.X + 0.5f - 0.5f*scale.X;
				float right = offset.X + 0.5f + 0.5f*scale.X;
				
				float top = offset.Y + 0.5f - 0.5f*scale.Y;
				float bot = offset.Y + 0.5f + 0.5f*scale.Y;
				
				cpu_draw_buffer[0].Position.X = 0;
				cpu_draw_buffer[0].Position.Y = 0;
				cpu_draw_buffer[0].Position.Z = 0.1f;
				cpu_draw_buffer[0].Colour = 0xFFFFFFFF;
				// The vertex at position (0, 0) samples the bot value, so V runs opposite to
				// position Y.
				cpu_draw_buffer[0].TexCoords0 = new Vector2(left, bot);
				
				cpu_draw_buffer[1].Position.X = 1;
				cpu_draw_buffer[1].Position.Y = 0;
				cpu_draw_buffer[1].Colour = 0xFFFFFFFF;
				cpu_draw_buffer[1].Position.Z = 0.1f;
				cpu_draw_buffer[1].TexCoords0 = new Vector2(right, bot);
				
				cpu_draw_buffer[2].Position.X = 0;
				cpu_draw_buffer[2].Position.Y = 1;
				cpu_draw_buffer[2].Position.Z = 0.1f;
				cpu_draw_buffer[2].Colour = 0xFFFFFFFF;
				cpu_draw_buffer[2].TexCoords0 = new Vector2(left, top);
				
				cpu_draw_buffer[3].Position.X = 1;
				cpu_draw_buffer[3].Position.Y = 1;
				cpu_draw_buffer[3].Position.Z = 0.1f;
				cpu_draw_buffer[3].Colour = 0xFFFFFFFF;
				cpu_draw_buffer[3].TexCoords0 = new Vector2(right, top);
				
				CompositeCachePrim.SetData(ref cpu_draw_buffer, 4);
				
				return;
			}
				
			float top2 = offset.Y + 0.5f - 0.5f*scale.Y;
			float bot2 = offset.Y + 0.5f + 0.5f*scale.Y;
				
			VertexPCT[] cpu_draw_buffer2 = new VertexPCT[32];
				
			// With scale (1, 1) and scale_top_edge 0.99, the row at position Y = 0 samples U from
			// 0.005 to 0.995, and the row at Y = 1 samples 0 to 1.
			for (int i=0; i < 16; i++)
			{
				float left = offset.X + 0.5f + scale_top_edge*((i/15.0f)-0.5f);
				
				float right = offset.X + 0.5f + scale.X*((i/15.0f)-0.5f);
					
				cpu_draw_buffer2[i*2].Position = new Vector3(((float)i)/15.0f, 0, 0.1f);
				cpu_draw_buffer2[i*2].Colour = 0xFFFFFFFF;
				cpu_draw_buffer2[i*2].TexCoords0 = new Vector2(left, bot2);
				
				cpu_draw_buffer2[i*2+1].Position = new Vector3(((float)i)/15.0f, 1, 0.1f);
				cpu_draw_buffer2[i*2+1].Colour = 0xFFFFFFFF;
				cpu_draw_buffer2[i*2+1].TexCoords0 = new Vector2(right, top2);
					
			}
			
			CompositeCachePrim.SetData(ref cpu_draw_buffer2, 32);
		}
		
		/// <summary>
		/// Pause-menu row of three medal icons drawn from i = 2 down to 0, each 32 pixels with its
		/// target label. All are lit, and they fade with the menu.
		/// </summary>
		private void RenderLevelTargets(float alpha)
		{
			SimpleFont fontSmall = Assets.Common.SmallFont;
			
			uint colAlpha = (uint)Math.Max(0, Math.Min(255, alpha * 255));
			colAlpha <<= 24;
			colAlpha |= 0x00FFFFFF;
			
			float rbx = ws.leftBar + 12;
			float rby = ws.topBar + 64;
			
			string hdg1 = "0+";
			
			for (int i=2; i >= 0; i--)
			{
				bool active = false;
				if (GameMode == GameType.Normal)
				{
					if (i == 0)
					{
						hdg1 = SilverMoveCount+1 + "+";
						active = true;
					}
					else if (i == 1)
					{
						hdg1 = GoldMoveCount+1 + "+";
						active = true;
					}
					else if (i == 2)
					{
						hdg1 = GoldMoveCount-1 + "+";
						active = true;
					}					
				}
				else
				if (GameMode == GameType.Timed)
				{
					if (i == 2)
						hdg1 = "<" + GetTimerValueAsString(TimeTargets[i]+100);
					else if (i == 1)
						hdg1 = GetTimerValueAsString(TimeTargets[i+1]+100) + "+";
					else if (i == 0)
						hdg1 = GetTimerValueAsString(TimeTargets[i+1]+100) + "+";
							
					active = true;
				}
				else if (GameMode == GameType.Stars)
				{
					hdg1 = (i+1).ToString();
					active = true;
				}
				
				
				Vector2 mcExtent = fontSmall.GetTextExtents(hdg1, 1, 1);
				
				float msize = 32;
				
				// Icons use medal textures 6, 5 and 4 in drawing order.
				Draw2DTexture(rbx, rby, msize, msize, Assets.Common.MedalTextures[i+3+1],
					((active)?colAlpha:(colAlpha>>1))&0xFF000000|0x00FFFFFF);
				
				rbx += msize;
				rbx += 6;
				fontSmall.DrawText(hdg1, rbx, rby + 2, 0.01f, colAlpha, 1f, 1f);
				rbx += mcExtent.X;
				rbx += 20;
			}
		}
		
		/// <summary>
		/// Draws the HUD counter at the top-left inside the bars. It shows the star count, the move
		/// count, or for timed stages a label, the elapsed time and a half-size '/limit' after it.
		/// </summary>
		void RenderCurrentMoveCount()
		{
			SimpleFont fontMain = Assets.Common.MainFont;
			
			string text;
			
			uint colRed = 0xFFFFFFFF;
			
			float y_off = 10;
			float x_off = 10;
			
			float base_y_off = 10;
			
			if (GameMode == GameType.Stars)
			{
				text = string.Format(LocalisationManager.Translate("%LEVEL_STARS_COUNT%"), StarsCollected.ToString());
			}
			else if (GameMode == GameType.Timed)
			{
				text = string.Format(LocalisationManager.Translate("%LEVEL_TIMER%"), "");
				// Timed layout: the elapsed time is right-aligned at the width the label would
				// have with the bronze limit in it, so the number does not move as its digits
				// change.
				x_off += fontMain.GetTextExtents(string.Format(LocalisationManager.Translate("%LEVEL_TIMER%"), GetTimerValueAsString(TimeTargets[0])), 1, 1).X;
			
				if (State == FlowState.Failed)
				colRed = 0xFF0000FF;
			}
			else
			{
				text = string.Format(LocalisationManager.Translate("%LEVEL_MOVE_COUNT%"), MoveCount.ToString());
			}
			
			Vector2 tsize = fontMain.GetTextExtents(text, 1, 1);

			
			// The label's X comes from leftBar plus 10, and its Y from topBar plus 10.
			x_off += ws.leftBar;
			y_off += ws.leftBar;
			base_y_off += ws.topBar;
			
			fontMain.DrawText(text, y_off, base_y_off, 0.01f, colRed, 1, 1);
			
			if (GameMode == GameType.Timed)
			{
				text = GetTimerValueAsString(PlayTimeElapsed_ms);
				tsize = fontMain.GetTextExtents(text, 1, 1);
				
				fontMain.DrawText(text, x_off - tsize.X, base_y_off, 0.01f, colRed, 1, 1);
				
				// The bronze limit is drawn at half size, with its bottom 4 pixels above the
				// bottom of the elapsed time.
				text = string.Format("/{0}", GetTimerValueAsString(TimeTargets[0]));
				colRed = 0xFFE0E0E0;
				
				if (State == FlowState.Failed)
				colRed = 0xFF0000E0;
				
				float tys = Assets.Common.MainFont_E.GetTextExtents(text, 0.5f, 1).Y;
				
				Assets.Common.MainFont.DrawText(text, x_off, base_y_off + tsize.Y - tys - 4, 0.01f, colRed, 0.5f, 1f);
			}
		}
		
		/// <summary>
		/// Both are reset on entering Results. medalImpact guards the one-off burst, and
		/// ShownLevelUnlock guards the one-off unlock message.
		/// </summary>
		bool medalImpact = false;
		bool ShownLevelUnlock = false;
	}
}

/*
 * Loads and holds the game's shared assets: object models, particle definitions and their
 * textures, UI and effect textures, shaders, sound effects and fonts. HandleLoad fills every field
 * in one fixed sequence and calls UpdateLoading between groups of loads. Partway through, it calls
 * LoadFonts, which can also be called again later to switch between the European and Japanese font
 * sets. Other code reads the public fields after loading; the private particle textures are
 * reached only through the ParticleDefinition objects that share them.
 */
using PSSCommon;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Graphics;

namespace Tipper
{
	/// <summary>
	/// Holds the asset set that the rest of the game reads through public fields. HandleLoad
	/// overrides the AssetSetTipper hook and fills those fields.
	/// </summary>
	public class CommonAssets : AssetSetTipper
	{
		/// <summary>
		/// Null until the first LoadFonts call, then "Japanese" or "European". It decides whether
		/// the four font variants still need loading and which SmallFont is live and must be
		/// disposed on a switch.
		/// </summary>
		string loadedFont = null;

		public Model RedBall;
		public Model Bomb;
		public Model Barrier;
		public Model BarrierForceField;
		public Model Star;
		public Model BookendTube;
		public Model EntryTube;

		public Model SwitchHole;
		public Model SwitchRing;

		/// <summary>
		/// Three iris models: slot t holds Iris_0(t+1), so slots 0..2 map to Iris_01..Iris_03.
		/// </summary>
		public Model[] DoorIris;

		/// <summary>
		/// Indexed [level, side] with 3 levels and 2 sides; for example, [1,0] holds portal_02a and
		/// [2,1] holds portal_03b.
		/// </summary>
		public Model[,] WarpHoles;
		public HSTexture PortalAnim;

		/// <summary>
		/// Private, because it is reached only through ExplosionPS and SparkPS, which both
		/// reference it.
		/// </summary>
		HSTexture ExplosionParticleTex;
		public ParticleDefinition ExplosionPS;
		public ParticleDefinition SparkPS;
		public ParticleDefinition DustPS;

		/// <summary>
		/// Shared by SmokePS and DustPS, so dust reuses the smoke sprite at a small fixed size.
		/// </summary>
		HSTexture SmokeParticleTex;
		public ParticleDefinition SmokePS;

		HSTexture SteamParticleTex;
		public ParticleDefinition SteamPS;

		public HSTexture ExplosionTexture;
		public HSTexture SliderExplosionMask;

		/// <summary>
		/// Seven entries: 0-2 are the large bronze, silver and gold coins, 3 is the question-mark
		/// medal, and 4-6 are the small coins. The small version of large entry i sits at i+4.
		/// </summary>
		public HSTexture[] MedalTextures;
		public HSTexture LockTexture;
		public HSTexture BackgroundTextureGrey;

		public SoundEffect BallLeavesLevel;
		public SoundEffect BallEntryExitTubeRoll;
		public SoundEffect MineExplode;
		public SoundEffect BallTubeRoll;
		public SoundEffect BallTubeCorner;
		public SoundEffect SwitchSound;
		public SoundEffect DoorSoundOpen;
		public SoundEffect DoorSoundClose;
		public SoundEffect TeleportSoundOut;
		public SoundEffect TeleportSoundIn;
		public SoundEffect BarDisintegrateSound;
		public SoundEffect TimeTickQuick;
		public SoundEffect TimeTickSlow;
		public SoundEffect TimeTickOnce;
		public SoundEffect TimeTickOnceHigh;
		public SoundEffect TimeTickOnceLow;
		public SoundEffect StarGet;
		public SoundEffect StarLost;

		public Model SlideArrow;
		public Model SlideArrowBG;

		/// <summary>
		/// FEFont and MainFont are not loaded themselves; LoadFonts points each at its _E or _J
		/// variant. SmallFont is loaded separately for the current region.
		/// </summary>
		public SimpleFont FEFont, FEFont_E, FEFont_J;
		public SimpleFont MainFont, MainFont_E, MainFont_J;
		public SimpleFont SmallFont;

		/// <summary>
		/// A sparse 53-slot array: only the indices assigned in HandleLoad hold textures and every
		/// other slot stays null. Callers must index the filled slots or check for null.
		/// </summary>
		public HSTexture[] FEBarTextures;
		public HSTexture[] GlowTextures;
		public HSTexture BubbleTexture;

		public Shader ExplodingSliderShader;
		public Shader ExplodingSliderShaderAO;
		public Shader LensShader;

		public SoundEffect LogoIn;
		public SoundEffect LogoOut;
		public SoundEffect SpeechBubble;
		public SoundEffect SpeechBubbleOut;
		public SoundEffect BackSelect;
		public SoundEffect MenuSelect;
		public SoundEffect BackMove;
		public SoundEffect MenuMove;
		public SoundEffect RedButtonClick;

		public SoundEffect MedalFlyIn;
		public SoundEffect LevelCompleteFlyIn;
		public SoundEffect LevelCompleteMedalHighlight;

		public SoundEffect BarrierHit;
		public SoundEffect BarrierConstant;

		/// <summary>
		/// Runs the whole load in a fixed order. Fonts come from LoadFonts midway, so the font
		/// fields are set before the glow, bar and shader loads that follow.
		/// </summary>
		protected override void HandleLoad()
		{
			// LoadCount is zeroed before the first UpdateLoading call, so each HandleLoad run
			// starts its count from zero.
			LoadCount = 0;
			UpdateLoading();


			RedBall = Model.Load("/Application/Assets/Models/Game_Objects/RedBall");
			UpdateLoading();
			Bomb = Model.Load("/Application/Assets/Models/Game_Objects/Tipper_Bomb");
			UpdateLoading();
			Barrier = Model.Load("/Application/Assets/Models/Game_Objects/Barrier");
			UpdateLoading();
			BarrierForceField = Model.Load("/Application/Assets/Models/Game_Objects/Barrier_plane");
			UpdateLoading();
			Star = Model.Load("/Application/Assets/Models/Game_Objects/Star");
			UpdateLoading();

			UpdateLoading();
			DoorIris = new Model[3];
			// The t+1 offset maps loop indices 0..2 to the 1-based file suffixes 01..03.
			for (int t = 0; t < 3; ++t)
			{
				DoorIris[t] = Model.Load("/Application/Assets/Models/Game_Objects/Iris_0" + (t+1));
				UpdateLoading();
			}
			
			BookendTube = Model.Load("/Application/Assets/Models/Game_Objects/bookendTube");
			UpdateLoading();

			// Explosion particles start with an upward velocity and a random spread on all axes. A
			// small negative gravity then pulls them back down over a life of 10 to 20.
			ExplosionParticleTex = HSTexture.LoadFromPNG("/Application/Assets/VFX/Spark");
			ExplosionPS = new ParticleDefinition();
			ExplosionPS.InitialVelocity = new Vector3(0, 0.2f, 0);
			ExplosionPS.InitialVelocityRange = new Vector3(0.2f, 0.2f, 0.2f);
			ExplosionPS.Tex = ExplosionParticleTex;
			ExplosionPS.Gravity = new Vector3(0, -0.002f, 0);
			ExplosionPS.MinSize = 0.04f;
			ExplosionPS.MaxSize = 0.1f;
			ExplosionPS.MinLife = 10;
			ExplosionPS.MaxLife = 20;

			// Sparks share the explosion texture but have zero initial velocity and zero range.
			// Their only motion is the positive gravity, which makes them drift upward, and they
			// fade over the last 20 of their life.
			SparkPS = new ParticleDefinition();
			SparkPS.InitialVelocity = new Vector3(0, 0, 0);
			SparkPS.InitialVelocityRange = new Vector3(0, 0, 0);
			SparkPS.Tex = ExplosionParticleTex;
			SparkPS.Gravity = new Vector3(0, 0.01f, 0);
			SparkPS.MinSize = 0.05f;
			SparkPS.MaxSize = 0.05f;
			SparkPS.MinLife = 10;
			SparkPS.MaxLife = 30;
			SparkPS.EndOfLifeFadePeriod = 20;
			UpdateLoading();

			// Smoke rises slowly under positive gravity while velocity damping slows its initial
			// drift. Large sizes of 0.3 to 0.6 and a 30-long fade let puffs dissolve rather than
			// vanish.
			SmokeParticleTex = HSTexture.LoadFromPNG("/Application/Assets/VFX/Smoke");
			SmokePS = new ParticleDefinition();
			SmokePS.InitialVelocity = new Vector3(0, 0.01f, 0);
			SmokePS.InitialVelocityRange = new Vector3(0.02f, 0.01f, 0.02f);
			SmokePS.Gravity = new Vector3(0, 0.003f, 0);
			SmokePS.VelocityDamping = 0.03f;
			SmokePS.MinSize = 0.3f;
			SmokePS.MaxSize = 0.6f;
			SmokePS.MinLife = 20;
			SmokePS.MaxLife = 50;
			SmokePS.EndOfLifeScalePeriod = 0;
			SmokePS.EndOfLifeFadePeriod = 30;
			SmokePS.StartOfLifeScalePeriod = 1;
			SmokePS.Tex = SmokeParticleTex;

			// Dust mirrors SparkPS's timings and fixed size but uses the smoke texture and falls
			// under negative gravity.
			DustPS = new ParticleDefinition();
			DustPS.InitialVelocity = new Vector3(0, 0, 0);
			DustPS.InitialVelocityRange = new Vector3(0, 0, 0);
			DustPS.Tex = SmokeParticleTex;
			DustPS.Gravity = new Vector3(0, -0.01f, 0);
			DustPS.MinSize = 0.05f;
			DustPS.MaxSize = 0.05f;
			DustPS.MinLife = 10;
			DustPS.MaxLife = 30;
			DustPS.EndOfLifeFadePeriod = 20;
			UpdateLoading();

			// Steam has zero gravity, so its only motion is the initial velocity, which the 0.1
			// damping bleeds off. A StartOfLifeScalePeriod of 20 is larger than smoke's 1.
			SteamParticleTex = HSTexture.LoadFromPNG("/Application/Assets/VFX/Steam");
			SteamPS = new ParticleDefinition();
			SteamPS.InitialVelocity = new Vector3(0, 0.01f, 0);
			SteamPS.InitialVelocityRange = new Vector3(0.01f, 0.01f, 0.01f);
			SteamPS.Gravity = new Vector3(0, 0.0f, 0);
			SteamPS.VelocityDamping = 0.1f;
			SteamPS.MinSize = 0.05f;
			SteamPS.MaxSize = 0.2f;
			SteamPS.MinLife = 15;
			SteamPS.MaxLife = 30;
			SteamPS.EndOfLifeScalePeriod = 0;
			SteamPS.EndOfLifeFadePeriod = 15;
			SteamPS.StartOfLifeScalePeriod = 20;
			SteamPS.Tex = SteamParticleTex;

			ExplosionTexture = HSTexture.LoadFromPNG("/Application/Assets/VFX/Explosion");
			UpdateLoading();

			SliderExplosionMask = HSTexture.LoadFromPNG("/Application/Assets/VFX/SliderExplosionMask");
			UpdateLoading();

			MedalTextures = new HSTexture[7];
			MedalTextures[0] = HSTexture.LoadFromPNG("/Application/Assets/UI/FE_bronzeCoin_c.png");
			UpdateLoading();
			MedalTextures[1] = HSTexture.LoadFromPNG("/Application/Assets/UI/FE_silverCoin_c");
			UpdateLoading();
			MedalTextures[2] = HSTexture.LoadFromPNG("/Application/Assets/UI/FE_goldCoin_c");
			UpdateLoading();
			MedalTextures[3] = HSTexture.LoadFromPNG("/Application/Assets/UI/medal_question");
			UpdateLoading();
			MedalTextures[4] = HSTexture.LoadFromPNG("/Application/Assets/UI/FE_bronzeCoin_small.png");
			UpdateLoading();
			MedalTextures[5] = HSTexture.LoadFromPNG("/Application/Assets/UI/FE_silverCoin_small");
			UpdateLoading();
			MedalTextures[6] = HSTexture.LoadFromPNG("/Application/Assets/UI/FE_goldCoin_small");
			UpdateLoading();

			LockTexture = HSTexture.LoadFromPNG("/Application/Assets/Theme_Prototype/Models/FE_padlock_c");
			UpdateLoading();
			// Loaded in Luminance format, giving a single-channel grey copy of the backdrop,
			// unlike the other textures here, which use the default format.
			BackgroundTextureGrey = HSTexture.LoadFromPNG("/Application/Assets/Theme_Prototype/Skies/backdrop", PixelFormat.Luminance);
			UpdateLoading();

			
			BallLeavesLevel = new SoundEffect("/Application/Assets/Audio/SFX/Ball/ball_rollout_end", 1.0f, 1.0f, 1.0f, true);
			BallEntryExitTubeRoll  = new SoundEffect ("/Application/Assets/Audio/SFX/Ball/Tubetransition_cornerdrop_3", 1.0f, 1.0f, 1.0f, false);
			UpdateLoading();
			MineExplode = new SoundEffect("/Application/Assets/Audio/SFX/Mine/mine_explode", 0.7f, 0.9f, 1.1f, true);
			UpdateLoading();
			BallTubeRoll = new SoundEffect("/Application/Assets/Audio/SFX/Ball/Tubetransition_ballroll_", 1.0f, 0.9f, 1.1f, true);
			BallTubeCorner = new SoundEffect("/Application/Assets/Audio/SFX/Ball/Tubetransition_cornerdrop_", 1.0f, 0.9f, 1.1f, true);
			SwitchSound = new SoundEffect("/Application/Assets/Audio/SFX/Sliders/switch.wav", 0.5f, 0.9f, 1.1f, false);
			DoorSoundOpen = new SoundEffect("/Application/Assets/Audio/SFX/Sliders/switch_lense_open.wav", 0.5f, 0.9f, 1.1f, false);
			// Both door sounds have maxInstances set to 1; no other sound in this set changes that
			// field.
			DoorSoundOpen.maxInstances = 1;
			DoorSoundClose = new SoundEffect("/Application/Assets/Audio/SFX/Sliders/switch_lense_close.wav", 0.5f, 0.9f, 1.1f, false);
			DoorSoundClose.maxInstances = 1;
			TeleportSoundOut = new SoundEffect("/Application/Assets/Audio/SFX/Sliders/Teleport_Leave.wav", 1.0f, 0.9f, 1.1f, false);
			TeleportSoundIn = new SoundEffect("/Application/Assets/Audio/SFX/Sliders/Teleport_arrive.wav", 1.0f, 0.9f, 1.1f, false);
			BarDisintegrateSound = new SoundEffect("/Application/Assets/Audio/SFX/Sliders/destroy_bar.wav", 1.0f, 0.9f, 1.1f, false);
			TimeTickQuick = new SoundEffect("/Application/Assets/Audio/SFX/Timed/timer_quick.wav", 1.0f, 1.0f, 1.0f, false);
			TimeTickSlow = new SoundEffect("/Application/Assets/Audio/SFX/Timed/timer_slow.wav", 1.0f, 1.0f, 1.0f, false);
			TimeTickOnce = new SoundEffect("/Application/Assets/Audio/SFX/Timed/timer_generic.wav", 1.0f, 1.0f, 1.0f, false);
			TimeTickOnceHigh = new SoundEffect("/Application/Assets/Audio/SFX/Timed/timer_generic_up.wav", 1.0f, 1.0f, 1.0f, false);
			TimeTickOnceLow = new SoundEffect("/Application/Assets/Audio/SFX/Timed/timer_generic_down.wav", 1.0f, 1.0f, 1.0f, false);
			StarGet = new SoundEffect("/Application/Assets/Audio/SFX/Stars/star_pickup.wav", 1.0f, 0.9f, 1.1f, false);
			StarLost = new SoundEffect("/Application/Assets/Audio/SFX/Stars/star_lost.wav", 1.0f, 0.9f, 1.1f, false);

			SlideArrowBG = Model.Load("/Application/Assets/Theme_Prototype/Models/FE_cutout");
			SlideArrow = Model.Load("/Application/Assets/Theme_Prototype/Models/FE_cutoutArrow");
			UpdateLoading();

			WarpHoles = new Model[3,2];
			// Builds each path from the 1-based level number and 'a' or 'b' for side 0 or 1. For
			// level 0, side 1 the path ends in portal_01b.
			for (int level=0; level<3; ++level)
			{
				for (int side=0; side<2; ++side)
				{
					// The string + int + char concatenation appends the digit and then the letter
					// as text, not as a numeric sum.
					WarpHoles[level, side] = Model.Load("/Application/Assets/Models/Game_Objects/portal_0" + (level + 1) + (side == 0 ? 'a' : 'b'));
				}
			}
			
			PortalAnim = HSTexture.LoadFromPNG("/Application/Assets/Models/Textures/PortalAnim.png");
			UpdateLoading();
			UpdateLoading();

			EntryTube = Model.Load("/Application/Assets/Models/Game_Objects/tube");
			UpdateLoading();
			SwitchHole = Model.Load("/Application/Assets/Models/Game_Objects/switchRing");
			SwitchRing = Model.Load("/Application/Assets/Models/Game_Objects/switchSwitch");
			UpdateLoading();
		
			// Called with no region, so LoadFonts uses LocalisationManager.currentLanguage.
			// Because loadedFont is still null at this point, all four base font variants are
			// loaded first.
			LoadFonts();

			// Eight glow and effect textures by slot, 0 to 7. Unlike FEBarTextures, none of these
			// get the clamp wrap mode set below.
			GlowTextures = new HSTexture[8];
			GlowTextures[0] = HSTexture.LoadFromPNG("/Application/Assets/Models/Game_Objects/FX_redGlow_c.png");
			GlowTextures[1] = HSTexture.LoadFromPNG("/Application/Assets/Models/Game_Objects/FX_yellowGlow_c.png");
			GlowTextures[2] = HSTexture.LoadFromPNG("/Application/Assets/Models/Game_Objects/FX_whiteGlow_c.png");
			GlowTextures[3] = HSTexture.LoadFromPNG("/Application/Assets/Models/Game_Objects/levelExitRing.png");
			GlowTextures[4] = HSTexture.LoadFromPNG("/Application/Assets/Models/Game_Objects/FX_specularDot_c.png");
			GlowTextures[5] = HSTexture.LoadFromPNG("/Application/Assets/UI/FX_whiteBeam_c.png");
			GlowTextures[6] = HSTexture.LoadFromPNG("/Application/Assets/Models/Textures/FX_BarrierGlow.png");
			GlowTextures[7] = HSTexture.LoadFromPNG("/Application/Assets/Models/Textures/FX_BarrierGlowBall.png");

			UpdateLoading();
			BubbleTexture = HSTexture.LoadFromPNG("/Application/Assets/Theme_Underwater/Textures/u_bubbles_c.png");
			UpdateLoading();

			// Only slots 10-12, 14, 30-35, 38-43 and 45-52 are filled below; the rest remain null.
			FEBarTextures = new HSTexture[53];
			
			FEBarTextures[10] = HSTexture.LoadFromPNG("/Application/Assets/Theme_Prototype/Models/PuzziballStars.png");
			FEBarTextures[11] = HSTexture.LoadFromPNG("/Application/Assets/Theme_Prototype/Models/PuzziballTimed.png");
			UpdateLoading();
			FEBarTextures[12] = HSTexture.LoadFromPNG("/Application/Assets/Theme_Prototype/Models/fe_whiteArrow_c.png");
			FEBarTextures[14] = HSTexture.LoadFromPNG("/Application/Assets/Theme_Prototype/Models/Hole_Stop.png");
			UpdateLoading();
			FEBarTextures[30] = HSTexture.LoadFromPNG("/Application/Assets/UI/FE_Confirm.png");
			FEBarTextures[31] = HSTexture.LoadFromPNG("/Application/Assets/UI/FE_Cancel.png");
			UpdateLoading();
			FEBarTextures[32] = HSTexture.LoadFromPNG("/Application/Assets/Theme_Prototype/Models/FE_VolumeBG.png");			
			FEBarTextures[33] = HSTexture.LoadFromPNG("/Application/Assets/UI/FE_retry_Icon.png");
			UpdateLoading();
			FEBarTextures[34] = HSTexture.LoadFromPNG("/Application/Assets/UI/FE_level_icon.png");
			FEBarTextures[35] = HSTexture.LoadFromPNG("/Application/Assets/UI/FE_nextLevel_icon.png");
			UpdateLoading();
			FEBarTextures[38] = HSTexture.LoadFromPNG("/Application/Assets/UI/tube_results_backplate.png");
			FEBarTextures[39] = HSTexture.LoadFromPNG("/Application/Assets/Models/Game_Objects/FX_whiteSparkle_c.png");
			UpdateLoading();
			FEBarTextures[40] = HSTexture.LoadFromPNG("/Application/Assets/Models/Game_Objects/FX_goldSparkle_c.png");
			FEBarTextures[41] = HSTexture.LoadFromPNG("/Application/Assets/UI/FE_play_icon.png");
			FEBarTextures[42] = HSTexture.LoadFromPNG("/Application/Assets/UI/TutorialDialogBox.png");
			UpdateLoading();
			FEBarTextures[43] = HSTexture.LoadFromPNG("/Application/Assets/UI/FE_Title.png");
			FEBarTextures[45] = HSTexture.LoadFromPNG("/Application/Assets/Theme_Prototype/Models/FE_whiteSlider_c.png");
			FEBarTextures[46] = HSTexture.LoadFromPNG("/Application/Assets/UI/wipe_gradient.png");
			UpdateLoading();
			FEBarTextures[47] = HSTexture.LoadFromPNG("/Application/Assets/UI/FE_pauseIcon_c.png");
			FEBarTextures[48] = HSTexture.LoadFromPNG("/Application/Assets/Theme_Prototype/Models/Front_BackButton_c.png");
			UpdateLoading();
			FEBarTextures[49] = HSTexture.LoadFromPNG("/Application/Assets/Theme_Prototype/Models/Front_Bonus_c.png");
			FEBarTextures[50] = HSTexture.LoadFromPNG("/Application/Assets/Theme_Prototype/Models/Rosette_c.png");
			FEBarTextures[51] = HSTexture.LoadFromPNG("/Application/Assets/Theme_Prototype/Models/fe_cutout__big_c.png");
			UpdateLoading();
			FEBarTextures[52] = HSTexture.LoadFromPNG("/Application/Assets/UI/FE_tipIcon_c.png");
			UpdateLoading();



			
			// Sets clamp-to-edge wrapping on each filled slot and skips the null gaps in the
			// sparse array. Without the null check, the first empty slot would throw.
			foreach (HSTexture tex in FEBarTextures)
			{
				if(tex != null)
					tex.PSSTexture.SetWrap(TextureWrapMode.ClampToEdge);
			}

			// Shader paths are relative, unlike the /Application/Assets paths used for every other
			// asset in this method.
			ExplodingSliderShader = Shader.LoadFromFile( "Shaders/ExplodingSliderShader");
			ExplodingSliderShaderAO = Shader.LoadFromFile( "Shaders/ExplodingSliderShaderAO");
			LensShader = Shader.LoadFromFile( "Shaders/LensShader");
			UpdateLoading();


			// Front-end sounds, created after the shaders. Each uses 1.0 for the second and third
			// arguments, unlike most in-game sounds above, which pass 0.9 and 1.1.
			LogoIn = new SoundEffect("/Application/Assets/Audio/SFX/FE/FE_logoin3.wav", 0.2f, 1.0f, 1.0f, false);
			LogoOut = new SoundEffect("/Application/Assets/Audio/SFX/FE/FE_logoout3.wav", 0.2f, 1.0f, 1.0f, false);
			UpdateLoading();
			SpeechBubble = new SoundEffect("/Application/Assets/Audio/SFX/FE/FE_SpeechBubble_01.wav", 0.7f, 1.0f, 1.0f, false);
			SpeechBubbleOut = new SoundEffect("/Application/Assets/Audio/SFX/FE/FE_Speechbubble_out.wav", 0.7f, 1.0f, 1.0f, false);
			MenuSelect = new SoundEffect("/Application/Assets/Audio/SFX/FE/FE_sliderSelect_1.wav", 0.5f, 1.0f, 1.0f, false);
			BackSelect = new SoundEffect("/Application/Assets/Audio/SFX/FE/FE_backSelect_1.wav", 0.5f, 1.0f, 1.0f, false);
			UpdateLoading();
			MenuMove = new SoundEffect("/Application/Assets/Audio/SFX/FE/FE_slidermoveforward_1.wav", 0.2f, 1.0f, 1.0f, false);
			BackMove = new SoundEffect("/Application/Assets/Audio/SFX/FE/FE_backslidermoveforward_1.wav", 0.2f, 1.0f, 1.0f, false);
			UpdateLoading();
			RedButtonClick = new SoundEffect("/Application/Assets/Audio/SFX/FE/red_round_square_button2.wav", 0.8f, 1.0f, 1.0f, false);
			MedalFlyIn = new SoundEffect("/Application/Assets/Audio/SFX/FE/finalscore_flyin.wav", 1.0f, 1.0f, 1.0f, false);
			LevelCompleteFlyIn = new SoundEffect("/Application/Assets/Audio/SFX/FE/levelcomplete_logoin.wav", 0.15f, 1.0f, 1.0f, false);
			LevelCompleteMedalHighlight = new SoundEffect("/Application/Assets/Audio/SFX/FE/moveacross_bronzesilvergold.wav", 0.33f, 1.0f, 1.0f, false);
			BarrierHit = new SoundEffect("/Application/Assets/Audio/SFX/Barrier/barrier_hit.wav", 0.6f, 1.0f, 1.0f, false);
			BarrierConstant = new SoundEffect("/Application/Assets/Audio/SFX/Barrier/barrier_constant.wav", 0.1f, 1.0f, 1.0f, false);
		}

		/// <summary>
		/// Selects the font set for a region. With no argument it uses the current language; any
		/// value other than "Japanese", including an unknown one, selects the European set. Calling
		/// it again with the same region does nothing, while a different region swaps FEFont,
		/// MainFont and SmallFont.
		/// </summary>
		public void LoadFonts(string region = null)
		{
			// Only on the first call do both language variants of FEFont and MainFont get loaded.
			// Later switches just repoint the fields and never reload these four.
			if (loadedFont == null)
			{
				FEFont_E = SimpleFont.Load("/Application/Assets/Fonts/FEFont", true, PixelFormat.Rgba4444);
				// Extra spacing is applied only to the European front-end font; the Japanese one
				// keeps its loaded spacing.
				FEFont_E.IncreaseSpacing(2);
				UpdateLoading();

				FEFont_J = SimpleFont.Load("/Application/Assets/Fonts/FEFont_J", true, PixelFormat.Rgba4444);
				UpdateLoading();
				
				MainFont_E = SimpleFont.Load("/Application/Assets/Fonts/MainFont", true, PixelFormat.Rgba4444);
				UpdateLoading();
				MainFont_J = SimpleFont.Load("/Application/Assets/Fonts/MainFont_J", true, PixelFormat.Rgba4444);
				UpdateLoading();				
			}

			// Resolves the default after the base fonts are loaded. An explicit region argument is
			// used as given.
			if (region == null)
				region = LocalisationManager.currentLanguage;


			// Enters only when Japanese is wanted and not already active, so repeated calls for
			// the same region skip the reload.
			if (region == "Japanese" && loadedFont != "Japanese")
			{
				// On the first call loadedFont is null and SmallFont has not been assigned yet, so
				// the dispose is skipped. On a switch, the old region's SmallFont is released
				// before its replacement loads.
				if (loadedFont != null)
					SmallFont.Dispose();

				// Set before loading. Because the European block below tests region directly, the
				// two blocks cannot both run in one call.
				loadedFont = "Japanese";

				FEFont = FEFont_J;
				UpdateLoading();
				MainFont = MainFont_J;
				UpdateLoading();
				// SmallFont is the only font loaded per region and passes false as its second
				// argument, while the four base fonts pass true.
				SmallFont = SimpleFont.Load("/Application/Assets/Fonts/SmallFont_J", false, PixelFormat.Rgba4444);
				UpdateLoading();
			}

			// Covers every non-Japanese region. After a Japanese switch, region is still
			// "Japanese", so this block is skipped.
			if (region != "Japanese" && loadedFont != "European")
			{
				// Same disposal rule as the Japanese branch: skipped on the first load and run on
				// a switch from Japanese.
				if (loadedFont != null)
					SmallFont.Dispose();

				loadedFont = "European";

				FEFont = FEFont_E;
				UpdateLoading();
				MainFont = MainFont_E;
				UpdateLoading();
				// After this, SmallFont is the European font until a later call switches back.
				SmallFont = SimpleFont.Load("/Application/Assets/Fonts/SmallFont", false, PixelFormat.Rgba4444);
				UpdateLoading();
			}
		}

	}
}

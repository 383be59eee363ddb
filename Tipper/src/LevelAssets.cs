/*
 * Loads the models, textures and sounds that one level theme needs and keeps them in public fields
 * for the game to read. The constructor only records the theme name. HandleLoad overrides the
 * AssetSetTipper base and builds every asset path from that name. It fills the fields in a fixed
 * order, calls the inherited UpdateLoading between steps and resets the inherited LoadCount at the
 * end. Models come first, then the backdrop, then slider sounds grouped into two dictionaries,
 * then per-theme volume, glow and spacing values. Several branches store one object in two slots,
 * so a later change to one slot changes the other, and the Prototype theme also writes textures
 * into the shared Assets.Common table.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Environment;
using Sce.PlayStation.Core.Graphics;
using PSSCommon;


namespace Tipper {
	/// <summary>
	/// Holds one theme's level assets. Nearly every field stays null or zero until HandleLoad has
	/// run, and several fields are filled only for particular themes.
	/// </summary>
	public class LevelAssets : AssetSetTipper
    {
        /// <summary>
        /// Used verbatim inside paths such as Theme_Ice and compared with fixed names like
        /// Prototype, Jungle and WhiteRoom to pick branches; string == is case-sensitive, so a
        /// theme only gets a branch when its case matches exactly.
        /// </summary>
        public string Theme;

		/// <summary>
		/// Assigned only when the theme's first numbered buzz file exists or the theme is
		/// WhiteRoom, so it can stay null.
		/// </summary>
		public SoundEffect SliderAmbient;

		/// <summary>
		/// Assigned only when the theme's first numbered explosion file exists; otherwise it stays
		/// null.
		/// </summary>
		public SoundEffect MineExplode;
		/// <summary>
		/// Created only for the Underwater theme.
		/// </summary>
		public SoundEffect BallEntryExitTubeRoll;

		/// <summary>
		/// Stays null for the Prototype theme.
		/// </summary>
		public SoundEffect MovesCounter;        
		
		/// <summary>
		/// Five models; index i is loaded from file number i+1. For Prototype, slots 3 and 4 are
		/// later replaced with retextured copies of slots 1 and 2.
		/// </summary>
		public Model[] HorizontalSliders;
		/// <summary>
		/// Parallel to HorizontalSliders, loaded from the destroySlider files with the same
		/// numbering; Prototype does not replace any of its slots.
		/// </summary>
		public Model[] FragileHorizontalSliders;	
		public Model HorizontalSliderHole;		
		public Model FragileHorizontalSliderHole;
		public Model HorizontalSliderHoleCutout;
		public Model HorizontalSliderHoleGlow;		
		
		/// <summary>
		/// Five models from the frontSlider files; for Prototype, slot 4 becomes a retextured copy
		/// of slot 1.
		/// </summary>
		public Model[] VerticalSliders;		
		/// <summary>
		/// May hold the same object as HorizontalSliderHole when the theme has no front hole model.
		/// </summary>
		public Model VerticalSliderHole;		
		public Model VerticalSliderHoleCutout;
		public Model VerticalSliderHoleGlow;
		
		public Model FragileTrafficLights;
		public Model FragileSliderPiece;
		
		/// <summary>
		/// Glow texture and layout values for the fragile traffic lights, all set at the end of
		/// HandleLoad. Size and offset default to 0.5 and spacing to 0.215 before the per-theme
		/// overrides.
		/// </summary>
		public HSTexture FragileTrafficLightGlow;
		public float FragileTrafficLightGlowSize;
		public float FragileTrafficLightGlowOffset;
		public float FragileTrafficLightSpacing;	
		
		/// <summary>
		/// Five models from the immovable files numbered 1 to 5.
		/// </summary>
		public Model[] ImmobileSliders;
		/// <summary>
		/// Per-world big slider models, built only for Prototype and set to null for every other
		/// theme, so readers must check for null.
		/// </summary>
		public Model[] FESliderBig;
		public Model FESliderBigNeutral;
		/// <summary>
		/// Prototype-only copies of FESliderBig[0] with a replaced texture; null for other themes.
		/// </summary>
		public Model FESliderBigStars;		
		public Model FESliderBigTimed;		
		
		public HSTexture BackgroundTexture;        

		/// <summary>
		/// The array is created here with both slots null, and HandleLoad puts a fresh dictionary
		/// in each. Index 0 mostly takes files named horizontal, LR, L or R. Index 1 mostly takes
		/// files named vertical, UD, U, D or front. One SoundEffect object may sit under several
		/// keys or in both dictionaries.
		/// </summary>
		public Dictionary<GameSlider.SliderSounds, SoundEffect>[] SliderSounds = new Dictionary<GameSlider.SliderSounds, SoundEffect>[2];

        /// <summary>
        /// Only stores the theme; no asset is read until HandleLoad runs.
        /// </summary>
        public LevelAssets(string theme) {
            this.Theme = theme;

        }
        /// <summary>
        /// Loads everything in one pass. Model paths follow
        /// /Application/Assets/Theme_&lt;Theme&gt;/Models/&lt;first letter&gt;_&lt;name&gt;; for
        /// Underwater the first horizontal slider is read from
        /// Theme_Underwater/Models/u_rearSlider_1. Later steps depend on earlier ones: the
        /// Prototype block copies slider models loaded above, and the volume block near the end
        /// edits sounds created by the branches before it.
        /// </summary>
        protected override void HandleLoad() {
            UpdateLoading();
            // Substring(0, 1) needs a non-empty Theme: an empty string throws
            // ArgumentOutOfRangeException and null throws NullReferenceException. Lower-casing
            // gives the file prefix, e.g. Garden gives g.
            string themeChar = Theme.Substring(0, 1).ToLower();

            HorizontalSliders = new Model[5];
            FragileHorizontalSliders = new Model[5];            
            // Both arrays are filled in the same loop, so a given index means the same file number
            // in both.
            for (int i = 0; i < HorizontalSliders.Length; i++) {
                HorizontalSliders[i] = Model.Load("/Application/Assets/Theme_" + Theme + "/Models/" + themeChar + "_rearSlider_" + (i+1));
                FragileHorizontalSliders[i] = Model.Load("/Application/Assets/Theme_" + Theme + "/Models/" + themeChar + "_destroySlider_" + (i+1));

                UpdateLoading();
            }
			

            HorizontalSliderHole = Model.Load("/Application/Assets/Theme_" + Theme + "/Models/" + themeChar + "_rearSliderHole");
            FragileHorizontalSliderHole = Model.Load("/Application/Assets/Theme_" + Theme + "/Models/" + themeChar + "_destroySliderHole");
            HorizontalSliderHoleCutout = Model.Load("/Application/Assets/Theme_" + Theme + "/Models/" + themeChar + "_rearSliderHoleCutout");
            HorizontalSliderHoleGlow = Model.Load("/Application/Assets/Theme_" + Theme + "/Models/" + themeChar + "_rearSliderHoleGlow");
            UpdateLoading();

            VerticalSliders = new Model[5];
            for (int i = 0; i < VerticalSliders.Length; i++) {
                VerticalSliders[i] = Model.Load("/Application/Assets/Theme_" + Theme + "/Models/" + themeChar + "_frontSlider_" + (i+1));                
                UpdateLoading();
            }

            // When Model.Load yields null here, the check below stores the horizontal hole object
            // in this field as well.
            VerticalSliderHole = Model.Load("/Application/Assets/Theme_" + Theme + "/Models/" + themeChar + "_frontSliderHole");      
            
            //same as old hole
            if (VerticalSliderHole == null) {
                VerticalSliderHole = HorizontalSliderHole;
            }
            
            // Cutout and glow get no fallback and may stay null.
            VerticalSliderHoleCutout = Model.Load("/Application/Assets/Theme_" + Theme + "/Models/" + themeChar + "_frontSliderHoleCutout");
            VerticalSliderHoleGlow = Model.Load("/Application/Assets/Theme_" + Theme + "/Models/" + themeChar + "_frontSliderHoleGlow");
            UpdateLoading();

			// Only Prototype builds the per-world big sliders and the retextured variants.
			if (Theme == "Prototype") {
				// The returned world index for Stars levels becomes the array length, so worlds 0
				// up to that index minus one each get a slot.
				int worldCount = GameData.GetWorldIndexForLevelType(GameScene.GameType.Stars);
				FESliderBig = new Model[worldCount];
				FESliderBigNeutral = Model.Load("/Application/Assets/Theme_"+Theme+"/Models/themeSliderBig_1");
				UpdateLoading();
				for (int i = 0; i < worldCount; i++) {
					// Uses the lower-cased theme of world i, e.g. a world themed Ice looks for
					// iceThemeSliderBig in the Prototype models folder.
					string fn = "/Application/Assets/Theme_"+Theme+"/Models/"+GameData.GetThemeForWorld(i).ToLower()+"ThemeSliderBig";
					FESliderBig[i] = Model.Load(fn);
					
					// Fallback order: for i > 0 with an existing <theme>Theme_c.png, that texture
					// is stored in Assets.Common.FEBarTextures[i] and swapped into texture slot 1
					// of a copy of FESliderBig[0]. Otherwise the neutral model is used, which
					// includes a missing model at i = 0. Index 0 is always handled first, so the
					// copies have a source.
					if (FESliderBig[i] == null) {
						string tex = "/Application/Assets/Theme_"+Theme+"/Models/"+GameData.GetThemeForWorld(i).ToLower()+"Theme_c.png";
						if (i > 0 && File.Exists(tex)) {
							Assets.Common.FEBarTextures[i] = HSTexture.LoadFromPNG(tex);
							FESliderBig[i] = FESliderBig[0].CreateCopyWithReplacedTexture(1, Assets.Common.FEBarTextures[i]);														
						} else {
							FESliderBig[i] = FESliderBigNeutral;
						}
					}
					UpdateLoading();
				}				
				
				// These overwrite models loaded by the loops above. They read FEBarTextures
				// entries 48, 49, 10 and 11, which must already be in the shared table.
				HorizontalSliders[3] = HorizontalSliders[1].CreateCopyWithReplacedTexture(1, Assets.Common.FEBarTextures[48]);
				HorizontalSliders[4] = HorizontalSliders[2].CreateCopyWithReplacedTexture(1, Assets.Common.FEBarTextures[48]);
				VerticalSliders[4] = VerticalSliders[1].CreateCopyWithReplacedTexture(1, Assets.Common.FEBarTextures[49]);
				FESliderBigStars = FESliderBig[0].CreateCopyWithReplacedTexture(1, Assets.Common.FEBarTextures[10]);
				FESliderBigTimed = FESliderBig[0].CreateCopyWithReplacedTexture(1, Assets.Common.FEBarTextures[11]);								
			} else {
				// Set explicitly to null so non-Prototype themes never expose a per-world array.
				FESliderBig = null;
			}

			// The loop counts 1 to 5 to match the file numbers and stores each model at i-1.
			ImmobileSliders = new Model[5];
			for (int i = 1; i <= ImmobileSliders.Length; i++) {
				ImmobileSliders[i-1] = Model.Load("/Application/Assets/Theme_" + Theme + "/Models/" + themeChar + "_immovable_" + (i));
				UpdateLoading();
			}			


			// The file name contains a space, so the path must match that name exactly.
			FragileTrafficLights = Model.Load("/Application/Assets/Theme_" + Theme + "/Models/" + themeChar + "_traffic lights");			

			BackgroundTexture = HSTexture.LoadFromPNG("/Application/Assets/Theme_" + Theme + "/Skies/backdrop");

			// Prototype also passes the loaded backdrop to the load screen.
			if (Theme == "Prototype") {
				LoadScreenScene.LoadAssets(BackgroundTexture);
			}


			// Fresh dictionaries are created on every load, so entries from an earlier call are
			// dropped before the branches below fill them.
			SliderSounds[0] = new Dictionary<GameSlider.SliderSounds, SoundEffect>();
			SliderSounds[1] = new Dictionary<GameSlider.SliderSounds, SoundEffect>();


            UpdateLoading();


            // Every non-Prototype theme gets a moves counter from the shared FE audio folder, e.g.
            // Space reads space_movescounter.wav. It is created at volume 0.4; the chain below
            // lowers it for five named themes, and other themes keep 0.4.
            if (Theme != "Prototype") {
                MovesCounter = new SoundEffect("/Application/Assets/Audio/SFX/FE/"+Theme.ToLower()+"_movescounter.wav", 0.4f, 1f, 1f, false);
                if (Theme == "Jungle") {
                    MovesCounter.Volume = 0.2f;
                } else if (Theme == "Underwater") {
                    MovesCounter.Volume = 0.35f;
                } else if (Theme == "Space") {
                    MovesCounter.Volume = 0.2f;
                } else if (Theme == "WhiteRoom") {
                    MovesCounter.Volume = 0.25f;
                } else if (Theme == "Ice") {
                    MovesCounter.Volume = 0.3f;
                }
            }


			// Six themes with their own slider audio take this branch; Prototype, WhiteRoom and
			// any other name use the else branch further down. Paths follow
			// Theme_<Theme>/SFX/Sliders/<audioTheme>_<suffix>. Only Jungle's prefix differs: its
			// hit sound is read from Theme_Jungle/SFX/Sliders/Bamboo_LR_Stop.
			if (Theme == "Jungle" || Theme == "Neon" || Theme == "Space" || Theme == "Underwater" || Theme == "Garden" || Theme == "Ice") {

				string audioTheme = Theme;

				if (Theme == "Jungle") audioTheme = "Bamboo";
                                
                // HitR holds the same object as HitL in dictionary 0, so a later volume change on
                // either one sets both.
                SliderSounds[0][GameSlider.SliderSounds.HitL] = new SoundEffect(1.0f, 0.9f, 1.1f);
				SliderSounds[0][GameSlider.SliderSounds.HitL].AddWAVs("/Application/Assets/Theme_" + Theme + "/SFX/Sliders/"+audioTheme+"_LR_Stop", 99);
                SliderSounds[0][GameSlider.SliderSounds.HitR] = SliderSounds[0][GameSlider.SliderSounds.HitL];
                UpdateLoading();

                // These three themes split dictionary 0 swooshes into separate L and R file sets
                // and add a SwooshBack entry. Jungle, Neon and Garden get one LR Swoosh and no
                // SwooshBack in dictionary 0.
                if (Theme == "Space" || Theme == "Underwater" || Theme == "Ice") {
                    SliderSounds[0][GameSlider.SliderSounds.Swoosh] = new SoundEffect(0.3f, 0.9f, 1.1f);
				    SliderSounds[0][GameSlider.SliderSounds.Swoosh].AddWAVs("/Application/Assets/Theme_" + Theme + "/SFX/Sliders/"+audioTheme+"_L_", 99);
					SliderSounds[0][GameSlider.SliderSounds.SwooshBack] = new SoundEffect(0.3f, 0.9f, 1.1f);
				    SliderSounds[0][GameSlider.SliderSounds.SwooshBack].AddWAVs("/Application/Assets/Theme_" + Theme + "/SFX/Sliders/"+audioTheme+"_R_", 99);				
                    UpdateLoading();
                } else {
                    SliderSounds[0][GameSlider.SliderSounds.Swoosh] = new SoundEffect(0.2f, 0.9f, 1.1f);
				    SliderSounds[0][GameSlider.SliderSounds.Swoosh].AddWAVs("/Application/Assets/Theme_" + Theme + "/SFX/Sliders/"+audioTheme+"_LR_", 99);
                    UpdateLoading();
                }


                // Space has distinct up and down stop sounds; the other five themes share one UD
                // set for both HitL and HitR.
                if (Theme == "Space") {
                    SliderSounds[1][GameSlider.SliderSounds.HitL] = new SoundEffect(1.0f, 0.9f, 1.1f);
				    SliderSounds[1][GameSlider.SliderSounds.HitL].AddWAVs("/Application/Assets/Theme_" + Theme + "/SFX/Sliders/"+audioTheme+"_U_Stop", 99);                
				    SliderSounds[1][GameSlider.SliderSounds.HitR] = new SoundEffect(1.0f, 0.9f, 1.1f);
				    SliderSounds[1][GameSlider.SliderSounds.HitR].AddWAVs("/Application/Assets/Theme_" + Theme + "/SFX/Sliders/"+audioTheme+"_D_Stop", 99);                
                } else {
                    SliderSounds[1][GameSlider.SliderSounds.HitL] = new SoundEffect(1.0f, 0.9f, 1.1f);
				    SliderSounds[1][GameSlider.SliderSounds.HitL].AddWAVs("/Application/Assets/Theme_" + Theme + "/SFX/Sliders/"+audioTheme+"_UD_Stop", 99);
                    SliderSounds[1][GameSlider.SliderSounds.HitR] = SliderSounds[1][GameSlider.SliderSounds.HitL];
                }
				UpdateLoading();

				SliderSounds[0][GameSlider.SliderSounds.BallDrop] = new SoundEffect(1.0f, 0.9f, 1.1f);
				SliderSounds[0][GameSlider.SliderSounds.BallDrop].AddWAVs("/Application/Assets/Theme_" + Theme + "/SFX/Sliders/"+audioTheme+"_balldrop_", 99);
				UpdateLoading();

                // for variation - if it has one, use it
                string tp1 = "/Application/Assets/Theme_" + Theme + "/SFX/Sliders/" + audioTheme + "_balldrop_front_";
                // The probe looks for the first numbered file, prefix plus 1.wav; without it,
                // dictionary 1 stores dictionary 0's drop object.
                if (System.IO.File.Exists(tp1+"1.wav")) {
                    SliderSounds[1][GameSlider.SliderSounds.BallDrop] = new SoundEffect(1.0f, 0.9f, 1.1f);
                    SliderSounds[1][GameSlider.SliderSounds.BallDrop].AddWAVs(tp1, 99);
                } else {
				    SliderSounds[1][GameSlider.SliderSounds.BallDrop] = SliderSounds[0][GameSlider.SliderSounds.BallDrop];
                }
				UpdateLoading();

				SliderSounds[0][GameSlider.SliderSounds.BallWobble] = new SoundEffect(0.3f, 0.9f, 1.1f);
				SliderSounds[0][GameSlider.SliderSounds.BallWobble].AddWAVs("/Application/Assets/Theme_" + Theme + "/SFX/Sliders/"+audioTheme+"_ball_wobble_", 99);
				// Only Ice has a separate front wobble set. Elsewhere both dictionaries hold one
				// object, so the Jungle and Neon volume lines below set the same value twice on
				// it.
				if (Theme == "Ice") {
					SliderSounds[1][GameSlider.SliderSounds.BallWobble] = new SoundEffect(0.3f, 0.9f, 1.1f);
					SliderSounds[1][GameSlider.SliderSounds.BallWobble].AddWAVs("/Application/Assets/Theme_" + Theme + "/SFX/Sliders/"+audioTheme+"_ball_wobble_front_", 99);
				
				} else {
					SliderSounds[1][GameSlider.SliderSounds.BallWobble] = SliderSounds[0][GameSlider.SliderSounds.BallWobble];					
				}

				UpdateLoading();



                // Garden loads a single UD set as Swoosh and no SwooshBack in dictionary 1. The
                // other five themes add two file sets to Swoosh and two more to SwooshBack.
                if (Theme == "Garden") {
				    SliderSounds[1][GameSlider.SliderSounds.Swoosh] = new SoundEffect(0.3f, 0.9f, 1.1f);
				    SliderSounds[1][GameSlider.SliderSounds.Swoosh].AddWAVs("/Application/Assets/Theme_" + Theme + "/SFX/Sliders/"+audioTheme+"_UD_", 99);
                    UpdateLoading();
                } else { 
				    SliderSounds[1][GameSlider.SliderSounds.Swoosh] = new SoundEffect(0.2f, 0.9f, 1.1f);
				    SliderSounds[1][GameSlider.SliderSounds.Swoosh].AddWAVs("/Application/Assets/Theme_" + Theme + "/SFX/Sliders/"+audioTheme+"_vertical_down_", 99);
                    SliderSounds[1][GameSlider.SliderSounds.Swoosh].AddWAVs("/Application/Assets/Theme_" + Theme + "/SFX/Sliders/"+audioTheme+"_D_", 99);
                    UpdateLoading();
                    SliderSounds[1][GameSlider.SliderSounds.SwooshBack] = new SoundEffect(0.2f, 0.9f, 1.1f);
				    SliderSounds[1][GameSlider.SliderSounds.SwooshBack].AddWAVs("/Application/Assets/Theme_" + Theme + "/SFX/Sliders/"+audioTheme+"_vertical_up_", 99);
                    SliderSounds[1][GameSlider.SliderSounds.SwooshBack].AddWAVs("/Application/Assets/Theme_" + Theme + "/SFX/Sliders/"+audioTheme+"_U_", 99);
                    UpdateLoading();
                }


                // Jungle uses three fixed crack files, each entry shared by both dictionaries. The
                // others load the sliderbroken sets for Crack and again for Break: the same files,
                // at volumes 0.4 and 1.0.
                if (Theme == "Jungle") {
                    SliderSounds[0][GameSlider.SliderSounds.Crack] = new SoundEffect(0.4f, 0.9f, 1.1f);
				    SliderSounds[0][GameSlider.SliderSounds.Crack].AddWAV("/Application/Assets/Theme_" + Theme + "/SFX/Sliders/"+audioTheme+"_finalcrack_1");
				    SliderSounds[0][GameSlider.SliderSounds.Crack].AddWAV("/Application/Assets/Theme_" + Theme + "/SFX/Sliders/"+audioTheme+"_finalcrack_2");
                    SliderSounds[1][GameSlider.SliderSounds.Crack] = SliderSounds[0][GameSlider.SliderSounds.Crack];
                    UpdateLoading();

                    SliderSounds[0][GameSlider.SliderSounds.Break] = new SoundEffect(1.0f, 0.9f, 1.1f);
				    SliderSounds[0][GameSlider.SliderSounds.Break].AddWAV("/Application/Assets/Theme_" + Theme + "/SFX/Sliders/"+audioTheme+"_finalcrack_3");
                    SliderSounds[1][GameSlider.SliderSounds.Break] = SliderSounds[0][GameSlider.SliderSounds.Break];
                    UpdateLoading();
                } else {
				    SliderSounds[0][GameSlider.SliderSounds.Crack] = new SoundEffect(0.4f, 0.9f, 1.1f);
				    SliderSounds[0][GameSlider.SliderSounds.Crack].AddWAVs("/Application/Assets/Theme_" + Theme + "/SFX/Sliders/"+audioTheme+"_horizontal_sliderbroken_", 99);
				    SliderSounds[1][GameSlider.SliderSounds.Crack] = new SoundEffect(0.4f, 0.9f, 1.1f);
				    SliderSounds[1][GameSlider.SliderSounds.Crack].AddWAVs("/Application/Assets/Theme_" + Theme + "/SFX/Sliders/"+audioTheme+"_vertical_sliderbroken_", 99);
                    UpdateLoading();

                    SliderSounds[0][GameSlider.SliderSounds.Break] = new SoundEffect(1.0f, 0.9f, 1.1f);
				    SliderSounds[0][GameSlider.SliderSounds.Break].AddWAVs("/Application/Assets/Theme_" + Theme + "/SFX/Sliders/"+audioTheme+"_horizontal_sliderbroken_", 99);
                    SliderSounds[1][GameSlider.SliderSounds.Break] = new SoundEffect(1.0f, 0.9f, 1.1f);
                    SliderSounds[1][GameSlider.SliderSounds.Break].AddWAVs("/Application/Assets/Theme_" + Theme + "/SFX/Sliders/"+audioTheme+"_vertical_sliderbroken_", 99);
                    UpdateLoading();
                }

                // Rumble exists only in dictionary 0. Space and Neon use their own files, Ice uses
                // the Ice file, and Jungle, Underwater and Garden use the Underwater file at
                // volume 0.7.
                if (Theme == "Space" || Theme == "Neon") {
				    SliderSounds[0][GameSlider.SliderSounds.Rumble] = new SoundEffect("/Application/Assets/Theme_" + Theme + "/SFX/Sliders/" + Theme + "_rumble.wav",0.25f, 1f, 1f,false);
                } else if (Theme == "Ice" || Theme == "WhiteRoom") {
				    SliderSounds[0][GameSlider.SliderSounds.Rumble] = new SoundEffect("/Application/Assets/Theme_Ice/SFX/Sliders/" + "Ice" + "_rumble.wav",0.23f, 1f, 1f,false);
                } else {
				    SliderSounds[0][GameSlider.SliderSounds.Rumble] = new SoundEffect("/Application/Assets/Theme_Underwater/SFX/Sliders/" + "Underwater" + "_rumble.wav",0.7f, 1f, 1f,false);
                }

                string tp2 = "/Application/Assets/Theme_" + Theme + "/SFX/Sliders/" + audioTheme + "_ambient_buzzconstant_";
                // SliderAmbient is created only when the first buzz file exists. The volume block
                // below sets SliderAmbient.Volume for Jungle, Neon, Underwater, Space and Ice, so
                // those themes need this file present. Underwater's value set here is set again to
                // the same 1.0 later.
                if (System.IO.File.Exists(tp2+"1.wav")) {
				    SliderAmbient = new SoundEffect(0.2f, 1f, 1f);
                    if (Theme == "Underwater") SliderAmbient.Volume = 1.0f;
				    SliderAmbient.AddWAVs(tp2, 99);
                }
                

                
                UpdateLoading();

            } else {

                // Prototype, WhiteRoom and any unlisted theme land here. WhiteRoom reads its own
                // files; the rest use the shared wood and plastic sets under Audio/SFX/Sliders
                // with fixed counts of 6, 4 and 5.
                if (Theme == "WhiteRoom") {
                    SliderSounds[0][GameSlider.SliderSounds.HitL] = new SoundEffect(1.0f, 0.9f, 1.1f);
                    SliderSounds[0][GameSlider.SliderSounds.HitL].AddWAVs("/Application/Assets/Theme_"+Theme+"/SFX/Sliders/WhiteRoom_horizontal_stop", 99);
                    SliderSounds[0][GameSlider.SliderSounds.HitR] = SliderSounds[0][GameSlider.SliderSounds.HitL];
                    UpdateLoading();

                    SliderSounds[1][GameSlider.SliderSounds.HitL] = new SoundEffect(1.0f, 0.9f, 1.1f);
                    SliderSounds[1][GameSlider.SliderSounds.HitL].AddWAVs("/Application/Assets/Theme_"+Theme+"/SFX/Sliders/WhiteRoom_vertical_stop", 99);
                    SliderSounds[1][GameSlider.SliderSounds.HitR] = SliderSounds[1][GameSlider.SliderSounds.HitL];
                    UpdateLoading();

                } else {
                    // Non-WhiteRoom themes keep separate left and right wood hit sounds;
                    // dictionary 1 stores the same two objects.
                    SliderSounds[0][GameSlider.SliderSounds.HitL] = new SoundEffect(1.0f, 0.9f, 1.1f);
                    SliderSounds[0][GameSlider.SliderSounds.HitL].AddWAVs("/Application/Assets/Audio/SFX/Sliders/wood_slideL", 6);
                    UpdateLoading();

                    SliderSounds[0][GameSlider.SliderSounds.HitR] = new SoundEffect(1.0f, 0.9f, 1.1f);
                    SliderSounds[0][GameSlider.SliderSounds.HitR].AddWAVs("/Application/Assets/Audio/SFX/Sliders/wood_slideR", 6);
                    UpdateLoading();

                    SliderSounds[1][GameSlider.SliderSounds.HitL] = SliderSounds[0][GameSlider.SliderSounds.HitL];
                    SliderSounds[1][GameSlider.SliderSounds.HitR] = SliderSounds[0][GameSlider.SliderSounds.HitR];
                    UpdateLoading();
                }

                if (Theme == "WhiteRoom") {
				    SliderSounds[0][GameSlider.SliderSounds.BallDrop] = new SoundEffect(1.0f, 0.9f, 1.1f);
				    SliderSounds[0][GameSlider.SliderSounds.BallDrop].AddWAVs("/Application/Assets/Theme_"+Theme+"/SFX/Sliders/WhiteRoom_balldrop_", 99);
                    UpdateLoading();
                } else {
				    SliderSounds[0][GameSlider.SliderSounds.BallDrop] = new SoundEffect(1.0f, 0.9f, 1.1f);
				    SliderSounds[0][GameSlider.SliderSounds.BallDrop].AddWAVs("/Application/Assets/Audio/SFX/Sliders/wood_drop", 99);
                    UpdateLoading();
                }

                if (Theme == "WhiteRoom") {
				    SliderSounds[0][GameSlider.SliderSounds.BallWobble] = new SoundEffect(0.6f, 0.9f, 1.1f);
				    SliderSounds[0][GameSlider.SliderSounds.BallWobble].AddWAVs("/Application/Assets/Theme_"+Theme+"/SFX/Sliders/WhiteRoom_ball_wobble_", 99);
                } else {
				    SliderSounds[0][GameSlider.SliderSounds.BallWobble] = new SoundEffect(0.3f, 0.9f, 1.1f);
				    SliderSounds[0][GameSlider.SliderSounds.BallWobble].AddWAVs("/Application/Assets/Audio/SFX/Sliders/wood_wobble", 99);
                }
                UpdateLoading();

                // Only WhiteRoom gets a dictionary 0 Swoosh here; other themes in this branch have
                // no such key.
                if (Theme == "WhiteRoom") {
                    SliderSounds[0][GameSlider.SliderSounds.Swoosh] = new SoundEffect(0.3f, 0.9f, 1.1f);
				    SliderSounds[0][GameSlider.SliderSounds.Swoosh].AddWAVs("/Application/Assets/Theme_"+Theme+"/SFX/Sliders/WhiteRoom_LR_", 99);
                    UpdateLoading();
                }

                // Dictionary 1's swoosh, drop and wobble come from the plastic sets for every
                // theme in this branch, WhiteRoom included.
                SliderSounds[1][GameSlider.SliderSounds.Swoosh] = new SoundEffect(0.3f, 0.9f, 1.1f);
				SliderSounds[1][GameSlider.SliderSounds.Swoosh].AddWAVs("/Application/Assets/Audio/SFX/Sliders/plastic_move", 4);
                UpdateLoading();

                SliderSounds[1][GameSlider.SliderSounds.BallDrop] = new SoundEffect(1.0f, 0.9f, 1.1f);
				SliderSounds[1][GameSlider.SliderSounds.BallDrop].AddWAVs("/Application/Assets/Audio/SFX/Sliders/plastic_drop", 4);
                UpdateLoading();

                SliderSounds[1][GameSlider.SliderSounds.BallWobble] = new SoundEffect(0.3f, 0.9f, 1.1f);
				SliderSounds[1][GameSlider.SliderSounds.BallWobble].AddWAVs("/Application/Assets/Audio/SFX/Sliders/plastic_wobble", 5);
                UpdateLoading();

				// Every theme in this branch uses the Ice rumble file.
				SliderSounds[0][GameSlider.SliderSounds.Rumble] = new SoundEffect("/Application/Assets/Theme_Ice/SFX/Sliders/" + "Ice" + "_rumble.wav",0.23f, 1f, 1f,false);

                // Only WhiteRoom gets an ambient sound and a Crack entry here, each from one file;
                // this branch creates no Break entry.
                if (Theme == "WhiteRoom") {
                    SliderAmbient = new SoundEffect("/Application/Assets/Theme_"+Theme+"/Audio/whiteroom_atmos.wav",0.26f, 1f, 1f, false);
                    SliderSounds[0][GameSlider.SliderSounds.Crack] = new SoundEffect("/Application/Assets/Theme_"+Theme+"/Audio/whiteroom_lightsout_vari3.wav", 0.4f, 0.9f, 1.1f, false);
                }
                UpdateLoading();
            }

            // Both dictionaries hold one mine-roll object for every theme, with maxInstances
            // capped at 2.
            SliderSounds[0][GameSlider.SliderSounds.MineRoll] = new SoundEffect("/Application/Assets/Audio/SFX/Mine/mine_roll", 0.5f, 0.9f, 1.1f, true);
            SliderSounds[0][GameSlider.SliderSounds.MineRoll].maxInstances = 2;
            SliderSounds[1][GameSlider.SliderSounds.MineRoll] = SliderSounds[0][GameSlider.SliderSounds.MineRoll];
            UpdateLoading();

            // The probe expects numbered files directly after _explo, e.g.
            // Theme_Space/SFX/Space_explo1.wav. Underwater later sets MineExplode.Volume, so it
            // needs this file.
            string tp3 = "/Application/Assets/Theme_" + Theme + "/SFX/" + Theme + "_explo";
            if (System.IO.File.Exists(tp3+"1.wav")) {
                MineExplode = new SoundEffect(tp3, 0.8f, 0.9f, 1.1f, true);
            }

            // WhiteRoom and Garden have a distinct lost-ball file per dictionary, other
            // non-Prototype themes share one file, and Prototype gets no BallLost key in either
            // dictionary.
            if (Theme == "WhiteRoom") {
                SliderSounds[0][GameSlider.SliderSounds.BallLost] = new SoundEffect("/Application/Assets/Audio/SFX/Ball/WhiteRoom_wood_lostball.wav", 1.0f, 1.0f, 1.0f, false);
                SliderSounds[1][GameSlider.SliderSounds.BallLost] = new SoundEffect("/Application/Assets/Audio/SFX/Ball/WhiteRoom_plastic_lostball.wav", 1.0f, 1.0f, 1.0f, false);
            } else if (Theme == "Garden") {
                SliderSounds[0][GameSlider.SliderSounds.BallLost] = new SoundEffect("/Application/Assets/Audio/SFX/Ball/Garden_wood_lostball.wav", 1.0f, 1.0f, 1.0f, false);
                SliderSounds[1][GameSlider.SliderSounds.BallLost] = new SoundEffect("/Application/Assets/Audio/SFX/Ball/Garden_iron_lostball.wav", 1.0f, 1.0f, 1.0f, false);
            } else {
                if (Theme != "Prototype") {
                    SliderSounds[0][GameSlider.SliderSounds.BallLost] = new SoundEffect("/Application/Assets/Audio/SFX/Ball/" + Theme + "_lostball.wav", 1.0f, 1.0f, 1.0f, false);
                    SliderSounds[1][GameSlider.SliderSounds.BallLost] = SliderSounds[0][GameSlider.SliderSounds.BallLost];
                }
            }

            // Every branch above creates both keys in dictionary 1. This swaps a vertical hit
            // sound that is null or has a count of 0 for the horizontal one.
            if (SliderSounds[1][GameSlider.SliderSounds.HitL] == null || SliderSounds[1][GameSlider.SliderSounds.HitL].count == 0) {
                SliderSounds[1][GameSlider.SliderSounds.HitL] = SliderSounds[0][GameSlider.SliderSounds.HitL];
            }

            if (SliderSounds[1][GameSlider.SliderSounds.HitR] == null || SliderSounds[1][GameSlider.SliderSounds.HitR].count == 0) {
                SliderSounds[1][GameSlider.SliderSounds.HitR] = SliderSounds[0][GameSlider.SliderSounds.HitR];
            }

            // Per-theme mix, applied after every sound exists. Where two slots hold one object,
            // setting one sets both; e.g. Jungle's HitL and HitR in dictionary 0 are a single
            // object.
            if (Theme == "Jungle") {
                SliderSounds[0][GameSlider.SliderSounds.BallWobble].Volume = 0.8f;
                SliderSounds[1][GameSlider.SliderSounds.BallWobble].Volume = 0.8f;
                SliderSounds[0][GameSlider.SliderSounds.HitL].Volume = 0.25f;
				SliderSounds[0][GameSlider.SliderSounds.HitR].Volume = 0.25f;
				SliderSounds[1][GameSlider.SliderSounds.HitL].Volume = 0.25f;
                SliderSounds[1][GameSlider.SliderSounds.HitR].Volume = 0.25f;				
                SliderAmbient.Volume = 0.25f;
            } else if (Theme == "Neon") {
                SliderSounds[0][GameSlider.SliderSounds.BallDrop].Volume = 0.9f;
                SliderSounds[1][GameSlider.SliderSounds.BallDrop].Volume = 0.9f;
                SliderSounds[0][GameSlider.SliderSounds.BallWobble].Volume = 0.5f;
                SliderSounds[1][GameSlider.SliderSounds.BallWobble].Volume = 0.5f;
                SliderSounds[0][GameSlider.SliderSounds.HitL].Volume = 0.5f;
                SliderSounds[0][GameSlider.SliderSounds.HitR].Volume = 0.5f;
                SliderSounds[1][GameSlider.SliderSounds.HitL].Volume = 0.5f;
                SliderSounds[1][GameSlider.SliderSounds.HitR].Volume = 0.5f;
                SliderSounds[0][GameSlider.SliderSounds.Rumble].Volume = 0.7f;
                SliderAmbient.Volume = 0.5f;
            } else if (Theme == "Underwater") {
                SliderSounds[1][GameSlider.SliderSounds.Swoosh].Volume = 1f;
                SliderSounds[1][GameSlider.SliderSounds.SwooshBack].Volume = 1f;
                SliderSounds[1][GameSlider.SliderSounds.HitL].Volume = 1f;
                SliderSounds[1][GameSlider.SliderSounds.HitR].Volume = 1f;
                // Underwater mutes Break in both dictionaries but keeps Crack, which reads the
                // same sliderbroken files, at 0.7.
                SliderSounds[0][GameSlider.SliderSounds.Break].Volume = 0f;
                SliderSounds[1][GameSlider.SliderSounds.Break].Volume = 0f;
                SliderSounds[0][GameSlider.SliderSounds.Crack].Volume = 0.7f;
                SliderSounds[0][GameSlider.SliderSounds.Rumble].Volume = 1f;
                // Only Underwater creates this sound, at volume 1.
                BallEntryExitTubeRoll = new SoundEffect("/Application/Assets/Theme_Underwater/SFX/water_asballintotube",1f, 1f, 1f,false);
                MineExplode.Volume = 0.8f;
                SliderAmbient.Volume = 1.0f;
            } else if (Theme == "Space") {
                SliderSounds[0][GameSlider.SliderSounds.Swoosh].Volume = 1.0f;
                SliderSounds[0][GameSlider.SliderSounds.SwooshBack].Volume = 1.0f;

                SliderSounds[1][GameSlider.SliderSounds.Swoosh].Volume = 0.5f;
                SliderSounds[1][GameSlider.SliderSounds.SwooshBack].Volume = 0.5f;

                SliderSounds[0][GameSlider.SliderSounds.BallDrop].Volume = 1.0f;
                SliderSounds[1][GameSlider.SliderSounds.BallDrop].Volume = 1.0f;
                SliderSounds[0][GameSlider.SliderSounds.HitL].Volume = 1.0f;
				SliderSounds[0][GameSlider.SliderSounds.HitR].Volume = 1.0f;
				SliderAmbient.Volume = 1.0f;
            } else if (Theme == "Ice") {
                SliderAmbient.Volume = 0.45f;
                SliderSounds[0][GameSlider.SliderSounds.Swoosh].Volume = 0.5f;
                SliderSounds[0][GameSlider.SliderSounds.SwooshBack].Volume = 0.5f;
                SliderSounds[1][GameSlider.SliderSounds.Swoosh].Volume = 0.5f;
                SliderSounds[1][GameSlider.SliderSounds.SwooshBack].Volume = 0.5f;
                SliderSounds[0][GameSlider.SliderSounds.HitL].Volume = 0.7f;
				SliderSounds[0][GameSlider.SliderSounds.HitR].Volume = 0.7f;
                SliderSounds[0][GameSlider.SliderSounds.BallWobble].Volume = 0.7f;
                SliderSounds[1][GameSlider.SliderSounds.BallWobble].Volume = 0.7f;
                // These Assets.Common sounds live outside this asset set, so the new values apply
                // wherever those sounds play.
                Assets.Common.SwitchSound.Volume = 0.6f;
                Assets.Common.DoorSoundOpen.Volume = 0.6f;
                Assets.Common.DoorSoundClose.Volume = 0.6f;
            } else if (Theme == "Garden") {
                SliderSounds[0][GameSlider.SliderSounds.HitL].Volume = 0.5f;
                SliderSounds[0][GameSlider.SliderSounds.HitR].Volume = 0.5f;
                Assets.Common.SwitchSound.Volume = 0.5f;
                Assets.Common.DoorSoundOpen.Volume = 0.5f;
                Assets.Common.DoorSoundClose.Volume = 0.5f;
            }


            // Defaults first; Space changes only the size, and Underwater and Ice change both size
            // and offset.
            FragileTrafficLightGlowSize = 0.5f;
            FragileTrafficLightGlowOffset = 0.5f;
            if (Theme == "Jungle" || Theme == "Garden") {
                // Jungle and Garden use the white glow, Space uses its own traffic-light texture,
                // and every other theme uses the red glow.
                FragileTrafficLightGlow = HSTexture.LoadFromPNG("/Application/Assets/Models/Game_Objects/FX_whiteGlow_c.png");
            } else if (Theme == "Space") {
                FragileTrafficLightGlow = HSTexture.LoadFromPNG("/Application/Assets/Theme_Space/Textures/s_dest_trafficLights_c.png");
                FragileTrafficLightGlowSize = 0.13f;
            } else if (Theme == "Underwater" || Theme == "Ice") {
                FragileTrafficLightGlow = HSTexture.LoadFromPNG("/Application/Assets/Models/Game_Objects/FX_redGlow_c.png");
                FragileTrafficLightGlowSize = 0.45f;
                FragileTrafficLightGlowOffset = 0.4f;
            } else {
                FragileTrafficLightGlow = HSTexture.LoadFromPNG("/Application/Assets/Models/Game_Objects/FX_redGlow_c.png");
            }

            // Spacing is 0.215 unless the theme is Underwater or Ice (0.295) or Garden (0.32).
            FragileTrafficLightSpacing = 0.215f;
            if (Theme == "Underwater" || Theme == "Ice") {
                FragileTrafficLightSpacing = 0.295f;
            } else if (Theme == "Garden") {
                FragileTrafficLightSpacing = 0.32f;
            }

            // Sets the inherited LoadCount back to zero once all loading steps are done.
            LoadCount = 0;
        }
    }
}

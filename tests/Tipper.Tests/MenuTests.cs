/*
 * Runs the menu screens from a fresh start on scripted input and checks what they show and what
 * ends up in the save. It covers world and stage select with their lock messages, the load screen,
 * the settings, controls and language bars, reset data and credits. WithMedals seeds progress
 * first. Saved reads a value back, and its second argument picks save copy 1 or 2.
 */
using Xunit;
using static Tipper.Tests.GameRun;

namespace Tipper.Tests
{
	/// <summary>The menu jobs, each run from the start on typed input.</summary>
	public class MenuTests
	{
		[Fact]
		public void WorldSelectSwipesToTheNextCardAndSaysWhyItIsLocked()
		{
			var run = new GameRun().WithMedals(1).Run(ToMainMenu + Play + "screen\ndrag 480 185 300 185 10\nwait 90\nscreen\n");
			// Cuts the output at the first screen dump, so these asserts see the world card as it
			// was before the swipe.
			string first = run.Output.Substring(run.Output.IndexOf("--- screen ---"));
			Assert.Contains("Stages complete: 1 of 10", first);
			Assert.Contains("This world is part of the full pack.", first);
			// The pattern accepts only an x of 200 to 299 at y 185, so the big card must have
			// moved left with the 480 to 300 drag.
			Assert.Matches("model neonThemeSliderBig \\((2[0-9]{2}),185\\)", run.LastScreen);
			Assert.Contains("Complete every stage of the world", run.LastScreen);
			Assert.DoesNotContain("\"Play\"", run.LastScreen);
		}

		[Fact]
		public void StageSelectOpensStageOneAndExplainsTheLockedBars()
		{
			var run = new GameRun().WithMedals(1).Run(ToMainMenu + Play + Play + "screen\ntap 403 150\nwait 60\nscreen\ntap 480 272\nwait 60\n"
				+ "tap 866 480\nwait 60\nscreen\ntap 480 272\nwait 60\ntap 740 272\nwait 120\nscreen\n");
			string[] screens = run.Screens;
			// The first stage select dump must list every stage number from 1 to 10.
			for (int i = 1; i <= 10; i++)
				Assert.Contains("text \"" + i + "\"", screens[1]);
			Assert.Contains("Complete the stage before", screens[2]);
			Assert.Contains("Win 2 gold medals in this world", screens[3]);
			Assert.Contains("Stages complete: 1 of 10", run.LastScreen);
		}

		[Fact]
		public void PlayStartsANewPlayerOnStageOneThroughTheLoadScreen()
		{
			var run = new GameRun().Run(ToMainMenu + Play + "screen\nwait 80\nscreen\n");
			Assert.Contains("Loading...", run.Screens[1]);
			Assert.Contains("text \"Stage 1\"", run.LastScreen);
			Assert.Contains("model RedBall", run.LastScreen);
		}

		[Fact]
		public void SettingsBarsSetTheVolumesAndMoreBackSavesThem()
		{
			var run = new GameRun().Run(ToMainMenu + More + SettingsBar + "drag 554 127 264 127 30\nwait 60\ndrag 554 272 410 272 30\nwait 60\n"
				+ "tap 800 417\nwait 120\n" + MoreBack);
			// Both volumes are checked in both save copies, as ranges rather than exact values,
			// because the dragged bar's stopping point is not exact.
			for (int copy = 1; copy <= 2; copy++)
			{
				Assert.InRange(int.Parse(run.Saved("EffectVolume", copy)), 20, 30);
				Assert.InRange(int.Parse(run.Saved("MusicVolume", copy)), 45, 55);
			}
		}

		[Fact]
		public void ControlsBarSetsTheTipMode()
		{
			var run = new GameRun().Run(ToMainMenu + More + SettingsBar + "tap 150 417\nwait 120\ntap 180 417\nwait 120\n"
				+ "tap 800 417\nwait 120\n" + MoreBack);
			Assert.Equal("Button", run.Saved("TipControlMode", 2));
		}

		[Fact]
		public void LanguageBarSetsTheSavedLanguage()
		{
			var run = new GameRun().Run(ToMainMenu + More + Language + "tap 150 272\nwait 120\n" + MoreBack);
			Assert.Equal("French", run.Saved("language"));
		}

		[Fact]
		public void ResetDataNoKeepsProgressAndYesClearsTheMedalsButNotTheLanguage()
		{
			// French is chosen before stage one is won, so the later reset can show that it clears
			// the medal but keeps the language.
			var run = new GameRun().Run(ToMainMenu + More + Language + "tap 150 272\nwait 120\n" + MoreBack + WinStageOne);
			Assert.Equal("Gold", run.Saved("Medal"));
			// The first reset answers with the tap at 416 400 and the medal stays Gold. The second
			// taps 672 400 and then 544 400, reopens More before leaving, and the medal reads
			// None.
			run.Run(ToMainMenu + More + ResetData + "tap 416 400\nwait 120\n" + MoreBack);
			Assert.Equal("Gold", run.Saved("Medal"));
			run.Run(ToMainMenu + More + ResetData + "tap 672 400\nwait 60\ntap 544 400\nwait 120\n" + More + MoreBack);
			Assert.Equal("None", run.Saved("Medal"));
			Assert.Equal("French", run.Saved("language"));
		}

		[Fact]
		public void CreditsScrollByDragAndBackReturnsToMore()
		{
			// The dump before the drag lacks Audio Direction, and the one taken two waits after
			// the upward drag has it. So the text moves with the drag, not just over time.
			var run = new GameRun().Run(ToMainMenu + More + Credits + "wait 180\nscreen\ndrag 480 400 480 100 10\nwait 2\nscreen\nwait 60\ntap 888 472\nwait 200\nscreen\n");
			string[] screens = run.Screens;
			Assert.DoesNotContain("Audio Direction", screens[1]);
			Assert.Contains("Audio Direction", screens[2]);
			Assert.Contains("\"Reset data\"", run.LastScreen);
		}
	}
}

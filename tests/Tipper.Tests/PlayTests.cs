/*
 * Plays stages from a fresh start on scripted input and checks the game's play rules through
 * screen dumps and saves. It covers the intro and welcome, the three ways to tip, medals by move
 * count, going on to stage two, falling out, barriers, immovable bars, the pause menu and which
 * save copy is loaded. Positions are read from the model and text lines of each dump. The last
 * test edits the save files on disk between runs of one GameRun.
 */
using System.IO;
using Xunit;
using static Tipper.Tests.GameRun;

namespace Tipper.Tests
{
	/// <summary>The play jobs, each run from the start on typed input.</summary>
	public class PlayTests
	{
		[Fact]
		public void TheIntroShowsTheTitleAndTheWelcomeWhichATapDismisses()
		{
			var run = new GameRun().Run(ToMainMenu + Play + "wait 80\nscreen\nwait 200\nscreen\ntap 480 272\nwait 60\nscreen\n");
			string[] screens = run.Screens;
			Assert.Contains("text \"Stage 1\"", screens[1]);
			Assert.Contains("text \"Jungle\"", screens[1]);
			Assert.Contains("Welcome!", screens[2]);
			Assert.DoesNotContain("Welcome!", screens[3]);
			Assert.Contains("Moves: 0", screens[3]);
		}

		[Fact]
		public void TheBallTipsByTapByTheButtonInButtonModeAndByFlickInFlickMode()
		{
			// Shared prefix up to the controls choice. The button and flick runs each add their
			// own tap to pick a mode and then close with 800 417.
			string controls = ToMainMenu + More + SettingsBar + "tap 150 417\nwait 120\n";
			// Each run first slides a bar right, which is one move, so the tip afterwards makes
			// Moves 2.
			string slideRight = "drag 118 127 842 127 40\nwait 60\n";
			var tap = new GameRun().Run(ToMainMenu + StageOne + slideRight + "tap 842 134\nwait 60\nscreen\n");
			Assert.Contains("Moves: 2", tap.LastScreen);
			Assert.Contains("model RedBall (866,", tap.LastScreen);
			var button = new GameRun().Run(controls + "tap 180 417\nwait 120\ntap 800 417\nwait 120\n" + MoreBack + StageOne + slideRight + "tap 40 504\nwait 60\nscreen\n");
			Assert.Contains("Moves: 2", button.LastScreen);
			var flick = new GameRun().Run(controls + "tap 740 127\nwait 120\ntap 800 417\nwait 120\n" + MoreBack + StageOne + slideRight
				+ "tap 842 134\nwait 60\nscreen\nflick\nwait 60\nscreen\n");
			// In flick mode the tap alone moves nothing (Moves stays 1). Only the flick command
			// brings it to 2.
			Assert.Contains("Moves: 1", flick.Screens[1]);
			Assert.Contains("Moves: 2", flick.LastScreen);
		}

		[Fact]
		public void ResultsGiveMedalsByMoveCountAndOnlyABetterReplayRaisesThem()
		{
			// Seven moves on stage one give bronze: the bronze coin is drawn at 416,268 and Bronze
			// is saved in copy 2.
			var run = new GameRun().Run(ToMainMenu + StageOne + SevenMoves + "wait 300\nscreen\n");
			Assert.Contains("quad FE_bronzeCoin_c.png (416,268 128x128)", run.LastScreen);
			Assert.Equal("Bronze", run.Saved("Medal", 2));
			// The script's last dump follows the three-move win, so LastScreen holds Perfect!. The
			// retry in seven moves that comes after must leave Gold, the perfect flag and a best
			// count of 3 in both copies.
			run.Run(ToMainMenu + Play + Play + Stage(1) + ThreeMoves + "wait 300\nscreen\n" + Retry + SevenMoves);
			Assert.Contains("Perfect!", run.LastScreen);
			for (int copy = 1; copy <= 2; copy++)
			{
				Assert.Equal("Gold", run.Saved("Medal", copy));
				Assert.Equal("true", run.Saved("PerfectAwarded", copy));
				Assert.Equal("3", run.Saved("BestMoveCount", copy));
			}
			// The save keeps the welcome message as the %TUTORIAL_WELCOME% key, not as shown text.
			Assert.Contains("<string>%TUTORIAL_WELCOME%</string>", File.ReadAllText(Path.Combine(run.Documents, "Tipper.gamedata1")));
		}

		[Fact]
		public void NextAndMenuLeadOnToStageTwoOnceStageOneHasAMedal()
		{
			var next = new GameRun().Run(ToMainMenu + WinStageOne + Next + "wait 120\nscreen\n");
			Assert.Contains("text \"Stage 2\"", next.LastScreen);
			// The stage page dump must have the Jungle title at an x starting with 2. The tap at
			// 248 100 then opens stage two.
			var menu = new GameRun().Run(ToMainMenu + WinStageOne + Menu + "screen\ntap 248 100\nwait 300\nscreen\n");
			Assert.Contains("text \"Jungle\" (2", menu.Screens[1]);
			Assert.Contains("text \"Stage 2\"", menu.LastScreen);
		}

		[Fact]
		public void ATipWithNoSlotBehindFailsAndRestartsABarrierStopsTheBallAndAnImmovableBarStays()
		{
			// After the fail message, the tap that dismisses it restarts the stage: Moves is back
			// to 0 and the ball is back at 118,135.
			var fall = new GameRun().Run(ToMainMenu + StageOne + "tap 118 135\nwait 60\nscreen\ntap 480 272\nwait 200\nscreen\n");
			Assert.Contains("Your ball fell out!", fall.Screens[1]);
			Assert.Contains("Moves: 0", fall.LastScreen);
			Assert.Contains("model RedBall (118,135)", fall.LastScreen);
			// The same kind of rightward drag stops the barrier stage's bar at 408. The immovable
			// bar stays at its start of 552.
			var barrier = new GameRun().WithMedals(7).Run(ToMainMenu + Play + Play + "tap 403 440\nwait 400\ntap 480 272\nwait 60\n"
				+ "drag 118 127 842 127 40\nwait 120\nscreen\n");
			Assert.Contains("model j_rearSlider_1 (408,127)", barrier.LastScreen);
			var immovable = new GameRun().WithMedals(4).Run(ToMainMenu + Play + Play + "tap 712 100\nwait 400\ntap 480 272\nwait 60\n"
				+ "drag 552 127 842 127 40\nwait 120\nscreen\n");
			Assert.Contains("model j_immovable_1 (552,127)", immovable.LastScreen);
		}

		[Fact]
		public void ThePauseMenuResumesRestartsAndQuitsToTheStagePage()
		{
			// Four dumps follow: paused with the play icon, resumed with the one move kept,
			// restarted with Moves 0, and quit to the stage page that shows Bonus.
			var run = new GameRun().Run(ToMainMenu + StageOne + "drag 118 127 842 127 40\nwait 60\ntap 930 30\nwait 60\nscreen\n"
				+ "tap 736 272\nwait 60\nscreen\ntap 930 30\nwait 60\ntap 480 272\nwait 200\nscreen\ntap 930 30\nwait 60\ntap 224 272\nwait 300\nscreen\n");
			string[] screens = run.Screens;
			Assert.Contains("FE_play_icon.png", screens[1]);
			Assert.Contains("Moves: 1", screens[2]);
			Assert.DoesNotContain("FE_play_icon.png", screens[2]);
			Assert.Contains("Moves: 0", screens[3]);
			Assert.Contains("text \"Bonus\"", run.LastScreen);
		}

		[Fact]
		public void TheSaveComesFromTheFirstCopyThenTheSecondThenDefaults()
		{
			// WithMedals(1) writes both copies with a Gold medal. Changing that text to Silver
			// without changing the stored hash makes a copy fail its hash check on the next start.
			var run = new GameRun().WithMedals(1).Run("wait 1\n");
			Assert.Contains("Save data loaded from /Documents/Tipper.gamedata1", run.Output);
			string first = Path.Combine(run.Documents, "Tipper.gamedata1"), second = Path.Combine(run.Documents, "Tipper.gamedata2");
			File.WriteAllText(first, File.ReadAllText(first).Replace("<Medal>Gold</Medal>", "<Medal>Silver</Medal>"));
			run.Run("wait 1\n");
			Assert.Contains("Save file /Documents/Tipper.gamedata1 has invalid hash", run.Output);
			Assert.Contains("Save data loaded from /Documents/Tipper.gamedata2", run.Output);
			File.Delete(first);
			// With copy 1 deleted and copy 2 edited the same way, neither copy loads, so defaults
			// are used.
			File.WriteAllText(second, File.ReadAllText(second).Replace("<Medal>Gold</Medal>", "<Medal>Silver</Medal>"));
			run.Run("wait 1\n");
			Assert.Contains("Save file /Documents/Tipper.gamedata1 not found", run.Output);
			Assert.Contains("loading defaults", run.Output);
		}
	}
}

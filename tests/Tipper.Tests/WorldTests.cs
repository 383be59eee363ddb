/*
 * Plays later worlds and the pack's modes over saves the game itself wrote, seeded by WithMedals,
 * WithPack, WithSave or a restored purchase. It checks bombs, fragile bars, teleports, doors,
 * underwater and space ball motion, the bonus page thresholds, moving to the next world, stars and
 * timed scoring, and both endings. The constants hold shared routes into stages and winning move
 * sequences. Medal is short for GameData.MedalType.
 */
using Xunit;
using static Tipper.Tests.GameRun;
using Medal = Tipper.GameData.MedalType;

namespace Tipper.Tests
{
	/// <summary>The later worlds and modes, each run from the start on typed input over a save the game wrote.</summary>
	public class WorldTests
	{
		/// <summary>
		/// Route to the stage page of the world card one swipe along from the first.
		/// </summary>
		const string Neon = ToMainMenu + Play + Swipe + Play;

		[Fact]
		public void ABombSwapExplodesItsBarsAndAFragileBarBreaksWhenItsMovesRunOut()
		{
			// The bomb is in the first dump and gone after the swap, taking the ball and every
			// n_frontSlider with it.
			var bomb = new GameRun().WithMedals(Medal.Gold, (0, 10), (1, 5)).Run(Neon + Stage(6) + "screen\ndrag 94 118 94 426 40\nwait 60\ntap 94 432\nwait 150\nscreen\n");
			Assert.Contains("Tipper_Bomb", bomb.Screens[1]);
			Assert.Contains("Boom! The bomb took your ball", bomb.LastScreen);
			Assert.DoesNotContain("Tipper_Bomb", bomb.LastScreen);
			Assert.DoesNotContain("n_frontSlider", bomb.LastScreen);
			// The fragile bar survives one move, still at an x of 26x, and is gone after the
			// second. The ball must then be at a y of 600 to 999.
			var fragile = new GameRun().WithMedals(Medal.Gold, (0, 10), (1, 1)).Run(Neon + Stage(2)
				+ "drag 118 127 263 127 30\nwait 60\nscreen\ndrag 263 127 408 127 30\nwait 60\nscreen\n");
			Assert.Contains("n_destroySlider_1 (26", fragile.Screens[1]);
			Assert.DoesNotContain("n_destroySlider_1", fragile.LastScreen);
			Assert.Matches("model RedBall \\([0-9]+,[6-9][0-9]{2}\\)", fragile.LastScreen);
		}

		[Fact]
		public void ATeleportCarriesTheBallAndADoorClosingOnItTipsIt()
		{
			// WithPack, three swipes, the tap at 150 417 and its dismissal lead into a pack world.
			// The run must end on Stage complete with the text 6 at 472,306.
			var teleport = WithPack().Run(ToMainMenu + Play + Swipe + Swipe + Swipe + "tap 150 417\nwait 200\ntap 480 272\nwait 60\n" + Play + Stage(1)
				+ "drag 262 127 697 127 40\nwait 60\ndrag 557 426 557 272 40\nwait 60\ndrag 118 416 841 416 40\nwait 60\ntap 552 133\nwait 100\n"
				+ "drag 697 127 407 127 40\nwait 60\ntap 557 123\nwait 700\nscreen\n");
			Assert.Contains("Stage complete!", teleport.LastScreen);
			Assert.Contains("text \"6\" (472,306)", teleport.LastScreen);
			// The door run takes five swipes instead of three and must end on Stage complete with
			// the text 10.
			var door = WithPack().WithMedals(Medal.Gold, (0, 1), (5, 3)).Run(ToMainMenu + Play + Swipe + Swipe + Swipe + Swipe + Swipe
				+ "tap 150 417\nwait 200\ntap 480 272\nwait 60\n" + Play + Stage(4)
				+ "drag 262 127 407 127 40\nwait 60\ndrag 697 416 262 416 40\nwait 60\ndrag 248 426 248 272 40\nwait 60\ntap 262 133\nwait 100\n"
				+ "tap 262 133\nwait 100\ntap 262 133\nwait 100\ntap 262 133\nwait 100\ndrag 248 272 248 580 40\nwait 60\ntap 248 432\nwait 100\n"
				+ "drag 262 416 841 416 40\nwait 700\nscreen\n");
			Assert.Contains("Stage complete!", door.LastScreen);
			Assert.Contains("text \"10\"", door.LastScreen);
		}

		[Fact]
		public void UnderwaterBallsFallUpAndSpaceBallsDrift()
		{
			var underwater = new GameRun().WithMedals(Medal.Gold, (0, 10), (1, 10)).Run(ToMainMenu + Play + Swipe + Swipe + Play + Stage(1)
				+ "screen\ntap 94 110\nwait 60\nscreen\n");
			// Underwater, the y after the tap at 94 110 must be negative with three or more
			// digits, so the ball rose past the top. In space, both coordinates must stay within
			// three digits, with y not negative.
			Assert.Contains("model RedBall (94,110)", underwater.Screens[1]);
			Assert.Matches("model RedBall \\(-?[0-9]+,-[0-9]{3,}\\)", underwater.LastScreen);
			var space = WithPack().Run(ToMainMenu + Play + Swipe + Swipe + Swipe + "tap 150 417\nwait 200\ntap 480 272\nwait 60\n" + Play + Stage(1)
				+ "tap 118 135\nwait 60\nscreen\n");
			Assert.Matches("model RedBall \\(-?[0-9]{1,3},[0-9]{1,3}\\)", space.LastScreen);
		}

		[Fact]
		public void TheBonusPageOpensAtTwoGoldsAndEachBonusStageNeedsTwoMore()
		{
			// One seeded gold plus a three-move win on stage 2 makes two golds, which opens the
			// bonus page. The next bonus stage then asks for 4.
			var run = new GameRun().WithMedals(Medal.Gold, (0, 1)).Run(ToMainMenu + Play + Play + Stage(2) + ThreeMoves + "wait 300\nscreen\ntap 480 272\nwait 60\n"
				+ Menu + "tap 866 480\nwait 150\ntap 248 100\nwait 60\nscreen\ntap 480 272\nwait 60\n" + Stage(1) + "wait 60\nscreen\n");
			string[] screens = run.Screens;
			Assert.Contains("Bonus stage unlocked!", screens[1]);
			Assert.Contains("You have 2 gold medals.", screens[1]);
			Assert.Contains("Win 4 gold medals in this world", screens[2]);
			Assert.Contains("Moves: 0", run.LastScreen);
		}

		[Fact]
		public void NextOpensTheNextWorldOnceEveryCoreStageBeforeHasAMedal()
		{
			// With the seeded silvers, winning stage 10 lets Next open the next world. Its first
			// dump shows n_frontSlider models and the fragile-slider tip.
			var run = new GameRun().WithMedals(Medal.Silver, (0, 9)).Run(ToMainMenu + Play + Play + Stage(10)
				+ "drag 118 127 262 127 40\nwait 60\ntap 262 133\nwait 100\ndrag 248 117 248 426 40\nwait 60\ntap 248 432\nwait 100\n"
				+ "drag 262 416 841 416 40\nwait 400\n" + Next + "wait 400\nscreen\n");
			Assert.Contains("model n_frontSlider", run.LastScreen);
			Assert.Contains("Fragile sliders break after", run.LastScreen);
		}

		/// <summary>
		/// Restores the pack, swipes once, opens the first stage and dismisses its intro.
		/// </summary>
		const string StarsStage = ToMainMenu + RestorePack + Swipe + Play + "tap 94 100\nwait 450\ntap 480 272\nwait 90\n";
		const string StarsWin = "drag 118 127 697 127 40\nwait 60\ntap 697 133\nwait 100\ndrag 711 272 711 426 40\nwait 60\ntap 711 278\nwait 100\n"
			+ "drag 697 272 841 272 40\nwait 60\ntap 841 278\nwait 100\ndrag 865 272 865 426 40\nwait 700\nscreen\n";
		/// <summary>
		/// Alternates a drag left with a drag back on the same bar, each counted as one move. Every
		/// pair returns the bar to where it started.
		/// </summary>
		static string Waste(int moves)
		{
			string s = "";
			for (int i = 0; i < moves; i++)
				s += i % 2 == 0 ? "drag 408 272 263 272 30\nwait 50\n" : "drag 263 272 408 272 30\nwait 50\n";
			return s;
		}

		[Fact]
		public void StarsCountDownWithMovesAndTheStarsLeftGiveTheMedal()
		{
			// With no extra moves the result is gold, with 3 extra silver, with 8 extra bronze,
			// and 14 extra moves run the stars out.
			Assert.Contains("quad FE_goldCoin_c.png (416,268 128x128)", WithPack().Run(StarsStage + StarsWin).LastScreen);
			Assert.Contains("quad FE_silverCoin_c.png (416,268 128x128)", WithPack().Run(StarsStage + Waste(3) + StarsWin).LastScreen);
			Assert.Contains("quad FE_bronzeCoin_c.png (416,268 128x128)", WithPack().Run(StarsStage + Waste(8) + StarsWin).LastScreen);
			Assert.Contains("You ran out of stars!", WithPack().Run(StarsStage + Waste(14) + StarsWin).LastScreen);
		}

		const string TimedStage = ToMainMenu + RestorePack + Swipe + Swipe + Play + "tap 94 100\nwait 450\ntap 480 272\nwait 90\n";
		const string TimedWin = "drag 262 127 841 127 40\nwait 60\ndrag 711 272 711 117 40\nwait 60\ntap 697 133\nwait 100\n"
			+ "drag 711 117 711 426 40\nwait 60\ntap 711 432\nwait 100\ndrag 697 416 841 416 40\nwait 1000\nscreen\n";

		[Fact]
		public void TimedStagesCountDownTimeTheRunAndRestartWhenTimeRunsOut()
		{
			// Before play the countdown shows 1, 2 or 3, then the Time label. Winning at once
			// gives gold and winning after wait 900 gives silver. After wait 3000 time runs out,
			// and the tap restarts the stage at the countdown.
			var gold = WithPack().Run(ToMainMenu + RestorePack + Swipe + Swipe + Play + "tap 94 100\nwait 450\ntap 480 272\nwait 80\nscreen\nwait 200\nscreen\n" + TimedWin);
			string[] screens = gold.Screens;
			Assert.Matches("text \"[123]\"", screens[1]);
			Assert.Contains("text \"Time: \"", screens[2]);
			Assert.Contains("quad FE_goldCoin_c.png (416,268 128x128)", gold.LastScreen);
			Assert.Contains("quad FE_silverCoin_c.png (416,268 128x128)", WithPack().Run(TimedStage + "wait 900\n" + TimedWin).LastScreen);
			var late = WithPack().Run(TimedStage + "wait 3000\nscreen\ntap 480 272\nwait 100\nscreen\n");
			Assert.Contains("Out of time!", late.Screens[1]);
			Assert.Matches("text \"[123]\"", late.LastScreen);
		}

		[Fact]
		public void TheLastMedalGivesTheEndingAndTheLastGoldThePerfectEnding()
		{
			// Sets Silver on stages 0 to 9 of worlds 0 to 2, except stage 0 of world 0. The script
			// then wins that stage, so its medal is the last one and Next shows the ending.
			var normal = new GameRun().WithSave(data =>
			{
				for (int w = 0; w < 3; w++)
					for (int i = w == 0 ? 1 : 0; i < 10; i++)
						data.GetStageData(new GameData.StageID(w, i)).Medal = Medal.Silver;
			}).Run(ToMainMenu + WinStageOne + Next + "wait 200\nscreen\n");
			Assert.Contains("Congratulations!", normal.LastScreen);
			Assert.Contains("Now aim for gold on every stage!", normal.LastScreen);
			// SeenEnding is checked in copy 2, and SeenPerfectEnding in copy 1.
			Assert.Equal("true", normal.Saved("SeenEnding", 2));
			var perfect = new GameRun().WithSave(data =>
			{
				// The same loop with Gold up to stage 14, so the win gives the last gold and the
				// perfect ending follows.
				for (int w = 0; w < 3; w++)
					for (int i = w == 0 ? 1 : 0; i < 15; i++)
						data.GetStageData(new GameData.StageID(w, i)).Medal = Medal.Gold;
			}).Run(ToMainMenu + WinStageOne + "wait 300\ntap 480 150\nwait 60\n" + Next + "wait 300\nscreen\n");
			Assert.Contains("You have a gold medal on every stage.", perfect.LastScreen);
			Assert.Equal("true", perfect.Saved("SeenPerfectEnding", 1));
		}
	}
}

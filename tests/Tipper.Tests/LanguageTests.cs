/*
 * Starts the game with scripted input through GameRun and checks its languages. A first start
 * takes its language from the Locale it is given. A language picked on the Language screen shows
 * at once, is written to the save and is used again when the same GameRun is run a second time.
 */
using Xunit;
using static Tipper.Tests.GameRun;

namespace Tipper.Tests
{
	/// <summary>The game's languages, from the system's and from the Language screen.</summary>
	public class LanguageTests
	{
		[Fact]
		public void AFirstStartFollowsTheSystemLanguageOrFallsBackToEnglish()
		{
			var french = new GameRun { Locale = "fr_FR.UTF-8" }.Run(ToMainMenu + "screen\n");
			Assert.Contains("text \"Jouer\"", french.LastScreen);
			var other = new GameRun { Locale = "pt_BR.UTF-8" }.Run(ToMainMenu + "screen\n");
			Assert.Contains("text \"Play\"", other.LastScreen);
		}

		[Fact]
		public void AChosenLanguageShowsAtOnceIsSavedAndUsedAtTheNextStart()
		{
			var run = new GameRun().Run(ToMainMenu + More + Language + "tap 740 127\nwait 120\nscreen\n" + MoreBack);
			Assert.Contains("text \"Einstellungen\"", run.LastScreen);
			Assert.Equal("German", run.Saved("language"));
			// Running the same GameRun again reuses the save from the first run. The second
			// script's first dump must still be German, and after the new pick the settings text
			// is drawn with FEFont_J.
			run.Run(ToMainMenu + "screen\n" + More + Language + "tap 740 417\nwait 120\nscreen\n");
			Assert.Contains("text \"Spielen\"", run.Screens[1]);
			Assert.Contains("text \"設定\" (240,108) FEFont_J", run.LastScreen);
		}
	}
}

/*
 * Starts the game, then checks the exit code, the start-up log lines, the title image in the first
 * screen dump, and that a tap reaches the menu with Play and More.
 */
using Xunit;

namespace Tipper.Tests
{
	public class StartTests
	{
		[Fact]
		public void StartsOnTheTitleAndATapReachesTheMainMenu()
		{
			var run = new GameRun().Run("wait 400\nscreen\ntap 480 272\nwait 120\nscreen\n");
			Assert.Equal(0, run.ExitCode);
			Assert.Contains("******Draw first", run.Output);
			Assert.Contains("Asset load done", run.Output);
			// Only the output before the first dump ends is searched, so the title is checked
			// before the tap.
			string title = run.Output.Substring(0, run.Output.IndexOf("--- end screen ---"));
			Assert.Contains("FE_Title.png", title);
			Assert.Contains("\"Play\"", run.LastScreen);
			Assert.Contains("\"More\"", run.LastScreen);
		}
	}
}

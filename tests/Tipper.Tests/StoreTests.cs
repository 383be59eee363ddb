/*
 * Reaches the purchase card with three swipes from world select and taps it. Then it checks the
 * result for each store answer WithStore sets: unpaid by default, paid, a held ticket, or a
 * failure. The unlock state is read from DLC_Unlocked in the saves.
 */
using Xunit;
using static Tipper.Tests.GameRun;

namespace Tipper.Tests
{
	/// <summary>Buying the pack. The store stand-in answers unpaid; the other answers are set by the test's own launcher.</summary>
	public class StoreTests
	{
		/// <summary>
		/// Dumps are taken before and after the tap at 150 417, so Screens[1] shows the card before
		/// any purchase attempt.
		/// </summary>
		const string ToSpacePurchase = ToMainMenu + Play + "drag 480 185 300 185 10\nwait 90\ndrag 480 185 300 185 10\nwait 90\n"
			+ "drag 480 185 300 185 10\nwait 90\nscreen\ntap 150 417\nwait 200\nscreen\n";

		[Fact]
		public void APurchaseEndsUnpaidAndTheWorldStaysLocked()
		{
			var run = new GameRun().WithMedals(1).Run(ToSpacePurchase);
			Assert.Contains("\"Purchase\"", run.Screens[1]);
			Assert.Contains("\"Purchase\"", run.LastScreen);
			Assert.DoesNotContain("Purchase complete.", run.LastScreen);
			// Unpaid leaves DLC_Unlocked at 0 in copy 2 and keeps the Purchase button.
			Assert.Equal("0", run.Saved("DLC_Unlocked", 2));
		}

		[Fact]
		public void APaidPurchaseUnlocksThePackSavesItAndAddsTheModeCards()
		{
			// After the paid purchase, the message is dismissed, a further tap and a swipe follow,
			// and the cards then shown must include the Stars and Timed modes. Both save copies
			// must hold 1.
			var run = WithStore("pay").Run(ToSpacePurchase + "tap 480 272\nwait 60\ntap 740 417\nwait 150\ndrag 480 185 300 185 10\nwait 90\nscreen\n");
			Assert.Contains("Purchase complete.", run.Screens[2]);
			Assert.Equal("1", run.Saved("DLC_Unlocked", 1));
			Assert.Equal("1", run.Saved("DLC_Unlocked", 2));
			Assert.Contains("text \"Stars\"", run.LastScreen);
			Assert.Contains("text \"Timed\"", run.LastScreen);
		}

		[Fact]
		public void AHeldTicketIsRestoredAtTheFirstCheck()
		{
			var run = WithStore("hold").Run(ToSpacePurchase);
			Assert.Contains("Your purchase has been restored.", run.LastScreen);
			Assert.Contains("\"Play\"", run.LastScreen);
		}

		[Fact]
		public void AFailingStoreShowsTheErrorAndUnlocksNothing()
		{
			var run = WithStore("fail").Run(ToSpacePurchase);
			Assert.Contains("The store could not be reached.", run.LastScreen);
			Assert.Contains("\"Purchase\"", run.LastScreen);
		}
	}
}

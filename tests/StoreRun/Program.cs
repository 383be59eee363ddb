using Sce.PlayStation.Core.Services;

/// <summary>Test only: "hold", "pay" or "fail" sets the store stand-in, then the game starts as usual.</summary>
static class Program
{
	static void Main(string[] args)
	{
		TestStore.HoldsTicket = args[0] == "hold";
		TestStore.PaysOnPurchase = args[0] == "pay";
		TestStore.Fails = args[0] == "fail";
		Puzziball.AppMain.Main(new string[0]);
	}
}

// Stand-in for the console's store (Sce.PlayStation.Core.Services.InAppPurchaseDialog), a billing
// service that can't be had here. It knows the one product the game sells, "UNLOCK", holds no
// ticket for it, and a purchase ends without payment. Each call runs for one poll of State, then
// finishes. Only a test's own call can change that (TestStore, internal to the tests).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Sce.PlayStation.Core.Environment;

[assembly: InternalsVisibleTo("StoreRun")]

namespace Sce.PlayStation.Core.Services
{
	public class InAppPurchaseProduct
	{
		public string Label { get; internal set; }
		public bool IsTicketValid { get; internal set; }
	}

	/// <summary>What a test may make of the store; nothing of the program's own can set it.</summary>
	internal static class TestStore
	{
		/// <summary>The ticket is held before the store is asked.</summary>
		internal static bool HoldsTicket;
		/// <summary>A purchase is paid, and then the ticket is held.</summary>
		internal static bool PaysOnPurchase;
		/// <summary>Every call ends in an error.</summary>
		internal static bool Fails;
	}

	public class InAppPurchaseDialog
	{
		private CommonDialogState state = CommonDialogState.None;
		private CommonDialogResult pendingResult;
		private readonly List<InAppPurchaseProduct> products = new List<InAppPurchaseProduct>();

		public CommonDialogResult Result { get; private set; }
		public bool IsProductInfoComplete { get; private set; }
		public bool IsTicketInfoComplete { get; private set; }
		public IEnumerable<InAppPurchaseProduct> ProductList { get { return products; } }

		/// <summary>Running on the first poll after a call, Finished from then on.</summary>
		public CommonDialogState State
		{
			get
			{
				CommonDialogState s = state;
				if (state == CommonDialogState.Running)
				{
					state = CommonDialogState.Finished;
					Result = pendingResult;
				}
				return s;
			}
		}

		private void Start(CommonDialogResult result)
		{
			state = CommonDialogState.Running;
			pendingResult = TestStore.Fails ? CommonDialogResult.Error : result;
		}

		public void GetProductInfo(string[] labels)
		{
			products.Clear();
			products.Add(new InAppPurchaseProduct { Label = "UNLOCK", IsTicketValid = TestStore.HoldsTicket });
			IsProductInfoComplete = true;
			Start(CommonDialogResult.OK);
		}

		public void GetTicketInfo()
		{
			IsTicketInfoComplete = true;
			Start(CommonDialogResult.OK);
		}

		/// <summary>No payment can be taken here: the purchase ends cancelled and no ticket is given.</summary>
		public void Purchase(string label)
		{
			if (TestStore.PaysOnPurchase)
				foreach (InAppPurchaseProduct p in products)
					p.IsTicketValid |= p.Label == label;
			Start(TestStore.PaysOnPurchase ? CommonDialogResult.OK : CommonDialogResult.Canceled);
		}
	}
}

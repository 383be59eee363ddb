/*
 * A base for asset sets that, while loading, advance a shared progress counter at most once per
 * interval and pass it to whichever boot or load screen is active, redrawing it.
 */
namespace Tipper
{
	using System;
	using PSSCommon;

	public abstract class AssetSetTipper : AssetSet
	{
		public static int LoadCount = 0;
		/// <summary>
		/// Left unset, start is DateTime.MinValue, so the first UpdateLoading call always advances.
		/// </summary>
		public DateTime start;
		
		public void UpdateLoading()
		{
			// 1,000,000 ticks of 100 ns each is 100 ms.
			if((DateTime.Now - start).Ticks > 1000000)
			{
				LoadCount++;
				start = DateTime.Now;
		
				//update the screen
				if ((HSScene.GetActiveScene () as BootScreenScene) != null)
				{
					BootScreenScene.LoadCount = LoadCount;
					Console.Write("Boot:" + LoadCount + "\n");
					Renderer.RenderFrame ();
				}
				else if ((HSScene.GetActiveScene () as LoadScreenScene) != null)
				{
					(HSScene.GetActiveScene () as LoadScreenScene).LoadCount = LoadCount;
					Console.Write("Load:" + LoadCount + "\n");
					Renderer.RenderFrame ();
				}
			}
		}	
	}
}

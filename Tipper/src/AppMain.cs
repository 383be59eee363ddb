/*
 * Starts the game: it turns on telemetry, initialises the system and allowed languages, and shows
 * the boot screen while shaders load. It then loads saved data to choose the language, loads the
 * text database and common assets, switches to the load screen, and runs the main loop until
 * shutdown. Any exception escaping this sequence is posted as a crash event before Main returns.
 */
using PSSCommon;
using System;
using System.Threading;

namespace Tipper
{
	public class AppMain
	{	
		public static void Main (string[] args)
		{
			TelemetryManager.EnableTelemetry("Tipper");
			
			try
			{
				HSSystem.Init (false);
				LocalisationManager.AddAllowedLanguage("EnglishUK");
				LocalisationManager.AddAllowedLanguage("EnglishUS");
				LocalisationManager.AddAllowedLanguage("French");
				LocalisationManager.AddAllowedLanguage("Italian");
				LocalisationManager.AddAllowedLanguage("Spanish");
				LocalisationManager.AddAllowedLanguage("German");
				LocalisationManager.AddAllowedLanguage("Japanese");
				
				HSScene.SetActiveScene(new BootScreenScene());
	
				Console.WriteLine("******Draw first");
				//Render something so we have something to show
				Renderer.RenderFrame();
				Renderer.RenderFrame();
				Console.WriteLine("***********Drawn first");
	
				// Each time shader loading invokes this callback, it bumps the boot screen's
				// counter and redraws, so progress shows during the load.
				Shaders.LoadOtherShaders(() =>
				{
					BootScreenScene.LoadCount++;
					Renderer.RenderFrame();
				});
	
				DebugComms.Init();
				
				GameState.LoadGameData();
				
				// An empty saved language defers to GetSystemLanguage, called with "EnglishUK";
				// otherwise the saved choice is used.
				if(GameState.Current.language == "")
					LocalisationManager.currentLanguage = LocalisationManager.GetSystemLanguage("EnglishUK");
				else
					LocalisationManager.currentLanguage = GameState.Current.language;
				
				LocalisationManager.LoadTextDB("/Application/Assets/Localisation/TipperTextDB.csv");
				
				Assets.Common = new CommonAssets ();
				Assets.Common.Load(null);
				Console.WriteLine("Asset load done");
				
				HSScene.SetActiveScene(new LoadScreenScene (null, false));
				
				HSSystem.Run ();
	
				HSSystem.Shutdown ();
			}
			catch (Exception exc)
			{
				try
				{
					// The summary is the exception type name, with " : message" added only when
					// the message is non-empty.
					TelemetryManager.PostEventSync("Event", "Crash", "Summary", exc.GetType().Name 
				                               + (exc.Message != null && exc.Message.Length > 0 ? " : " + exc.Message : ""), "Details", exc.ToString());
					int i;
					// The loop runs 100 sleeps of 100 ms, a wait of about ten seconds.
					for (i = 0; i < 100; ++i)
						Thread.Sleep (100);
				}
				catch (Exception) {}
			}
		}	
	}	
}

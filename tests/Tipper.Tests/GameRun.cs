using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The program maps /Application and /Documents to its own folders when it starts, so the runs
// that start it must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tipper.Tests
{
	/// <summary>Starts the game as the README does, on typed input, with its own save folder.</summary>
	public class GameRun
	{
		public string Documents { get; } = Directory.CreateTempSubdirectory("tipper-docs-").FullName;
		public string Output { get; private set; }
		public int ExitCode { get; private set; }

		public GameRun Run(string input, int timeoutSeconds = 120)
		{
			var psi = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Puzziball.dll"))
			{
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false,
			};
			psi.Environment["TIPPER_DOCUMENTS"] = Documents;
			using (Process p = Process.Start(psi))
			{
				var err = p.StandardError.ReadToEndAsync();
				p.StandardInput.Write(input);
				p.StandardInput.Close();
				Output = p.StandardOutput.ReadToEnd();
				Assert.True(p.WaitForExit(timeoutSeconds * 1000), "the game did not end");
				ExitCode = p.ExitCode;
				Output += err.Result;
			}
			return this;
		}

		/// <summary>The last screen listing printed.</summary>
		public string LastScreen
		{
			get
			{
				int start = Output.LastIndexOf("--- screen ---", StringComparison.Ordinal);
				Assert.True(start >= 0, "no screen listing in:\n" + Output);
				int end = Output.IndexOf("--- end screen ---", start, StringComparison.Ordinal);
				return Output.Substring(start, end - start);
			}
		}

		/// <summary>Start-up, the title, then a tap to the main menu.</summary>
		public const string ToMainMenu = "wait 400\ntap 480 272\nwait 120\n";
	}
}

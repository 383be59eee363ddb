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

		public string Program = Path.Combine(AppContext.BaseDirectory, "Puzziball.dll");
		public int EditorPort = 47000 + Environment.ProcessId % 1000;

		public string[] Arguments = new string[0];
		/// <summary>The machine's language setting the game starts under.</summary>
		public string Locale = "C.UTF-8";

		public GameRun Run(string input) { return Run(input, null, ""); }

		/// <summary>Types input; where between is given, runs it once the input's last screen listing is out, then types the rest.</summary>
		public GameRun Run(string input, Action between, string rest)
		{
			var psi = new ProcessStartInfo("dotnet", Program + " " + string.Join(" ", Arguments))
			{
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false,
			};
			psi.Environment["TIPPER_DOCUMENTS"] = Documents;
			psi.Environment["TIPPER_EDITOR_PORT"] = EditorPort.ToString();
			psi.Environment["LANG"] = psi.Environment["LC_ALL"] = Locale;
			using (Process p = Process.Start(psi))
			{
				var err = p.StandardError.ReadToEndAsync();
				p.StandardInput.Write(input);
				p.StandardInput.Flush();
				Output = "";
				if (between != null)
				{
					string line;
					while ((line = p.StandardOutput.ReadLine()) != null && line != "--- end screen ---")
						Output += line + "\n";
					between();
					System.Threading.Thread.Sleep(300);
				}
				p.StandardInput.Write(rest);
				p.StandardInput.Close();
				Output += p.StandardOutput.ReadToEnd();
				Assert.True(p.WaitForExit(120000), "the game did not end");
				ExitCode = p.ExitCode;
				Output += err.Result;
			}
			return this;
		}

		/// <summary>The telemetry log's lines.</summary>
		public string Telemetry { get { string f = Path.Combine(Documents, "telemetry.log"); return File.Exists(f) ? File.ReadAllText(f) : ""; } }

		/// <summary>The output cut at each screen listing: [1] is the first listing.</summary>
		public string[] Screens { get { return Output.Split("--- screen ---"); } }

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

		/// <summary>The value of a field in one of the two save copies.</summary>
		public string Saved(string field, int copy = 1)
		{
			string xml = File.ReadAllText(Path.Combine(Documents, "Tipper.gamedata" + copy));
			var m = System.Text.RegularExpressions.Regex.Match(xml, "<" + field + ">([^<]*)</" + field + ">|<" + field + " />");
			Assert.True(m.Success, field + " is not in the save");
			return m.Groups[1].Value;
		}

		/// <summary>Start-up, the title, then a tap to the main menu.</summary>
		public const string ToMainMenu = "wait 400\ntap 480 272\nwait 120\n";
		/// <summary>Main menu: Play, then More.</summary>
		public const string Play = "tap 150 417\nwait 120\n", More = "tap 740 417\nwait 120\n";
		/// <summary>More: its bars, and Back, which saves.</summary>
		public const string SettingsBar = "tap 185 127\nwait 120\n", ResetData = "tap 150 272\nwait 120\n",
			Language = "tap 185 417\nwait 120\n", Credits = "tap 740 127\nwait 120\n", MoreBack = "tap 800 417\nwait 120\n";
		/// <summary>From the main menu to the first world's stage 1, its welcome dismissed: while stage 2 is locked, Play starts it.</summary>
		public const string StageOne = Play + "wait 280\ntap 480 272\nwait 60\n";
		/// <summary>In stage 1: the back bar 5 cells right, a tap on the ball to tip it, the front bar 2 cells down.</summary>
		public const string ThreeMoves = "drag 118 127 842 127 40\nwait 60\ntap 841 134\nwait 60\ndrag 866 118 866 430 40\nwait 400\n";
		/// <summary>The same route in 7 moves: the back bar one cell at a time.</summary>
		public const string SevenMoves = "drag 118 127 263 127 20\nwait 40\ndrag 263 127 408 127 20\nwait 40\ndrag 408 127 552 127 20\nwait 40\n"
			+ "drag 552 127 697 127 20\nwait 40\ndrag 697 127 842 127 20\nwait 40\ntap 842 134\nwait 60\ndrag 866 118 866 430 40\nwait 400\n";
		public const string WinStageOne = StageOne + ThreeMoves;
		/// <summary>The results' buttons, once they show.</summary>
		public const string Next = "wait 300\ntap 608 464\nwait 60\n", Retry = "wait 300\ntap 352 464\nwait 400\n", Menu = "wait 300\ntap 480 464\nwait 300\n";

		/// <summary>A save with medals on the first world's first stages, written by the game's own code.</summary>
		public GameRun WithMedals(int stages) { return WithMedals(GameData.MedalType.Gold, (0, stages)); }

		/// <summary>A save made by the game's own code, as edit leaves it.</summary>
		public GameRun WithSave(Action<GameData> edit)
		{
			var data = new GameData();
			edit(data);
			data.Save(Path.Combine(Documents, "Tipper.gamedata"));
			return this;
		}

		/// <summary>A save with the medal on the first stages of each world named, as (world, stages).</summary>
		public GameRun WithMedals(GameData.MedalType medal, params (int world, int stages)[] worlds)
		{
			return WithSave(data =>
			{
				foreach (var (world, stages) in worlds)
					for (int i = 0; i < stages; i++)
						data.GetStageData(new GameData.StageID(world, i)).Medal = medal;
			});
		}

		/// <summary>Started through the tests' own launcher, whose store gives the answer named, with stage 1 won so that Play opens world select.</summary>
		public static GameRun WithStore(string answer)
		{
			return new GameRun { Program = Path.Combine(AppContext.BaseDirectory, "StoreRun.dll"), Arguments = new[] { answer } }.WithMedals(1);
		}

		/// <summary>With the store holding the pack's ticket.</summary>
		public static GameRun WithPack() { return WithStore("hold"); }

		/// <summary>World select, from the main menu: a swipe to the next card.</summary>
		public const string Swipe = "drag 480 185 300 185 10\nwait 90\n";
		/// <summary>From the main menu: the pack restored at the Space card, then back on the main menu.</summary>
		public const string RestorePack = Play + Swipe + Swipe + Swipe + "tap 150 417\nwait 200\ntap 480 272\nwait 60\ntap 740 417\nwait 150\n";
		/// <summary>From a stage page: a stage bar (1 to 10), then its intro and tutorial passed.</summary>
		public static string Stage(int n) { return string.Format("tap {0} {1}\nwait 450\ntap 480 272\nwait 90\n", (int)(94 + (n - 1) % 5 * 154.5), n <= 5 ? 100 : 440); }
	}
}

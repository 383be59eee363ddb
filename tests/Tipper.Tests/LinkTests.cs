/*
 * Starts the game and checks its editor link and telemetry output. A stage file is written to the
 * editor TCP port and must replace the stage in play. Winning it, quitting after a fail and a
 * throw in play each show as a telemetry event with its counts. The crash case runs a separate
 * copy of the build so that a stage file is absent.
 */
using System;
using System.IO;
using System.Net.Sockets;
using Xunit;
using static Tipper.Tests.GameRun;

namespace Tipper.Tests
{
	/// <summary>The level-editor link and telemetry, run from the start.</summary>
	public class LinkTests
	{
		[Fact]
		public void AStageSentFromTheEditorReplacesTheOneInPlayAndWinningItRecordsStageClear()
		{
			var run = new GameRun();
			// The callback opens a TcpClient to run.EditorPort and writes one stage file's bytes
			// raw before closing. The script after it plays that stage, and the asserts need it
			// received, drawn and cleared in three moves.
			run.Run(ToMainMenu + StageOne + "screen\n", () =>
			{
				using (var client = new TcpClient("127.0.0.1", run.EditorPort))
				using (Stream s = client.GetStream())
				{
					byte[] stage = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Assets/Stages/World01_Core07.tsd"));
					s.Write(stage, 0, stage.Length);
				}
			}, "wait 300\ntap 480 272\nwait 60\nscreen\ndrag 94 118 94 426 40\nwait 60\ntap 94 430\nwait 60\ndrag 118 417 842 417 40\nwait 400\n");
			Assert.Contains("Received stage data from editor", run.Output);
			Assert.Contains("model j_rearSlider_3 (263,127)", run.LastScreen);
			Assert.Contains("Tipper Event=StageClear", run.Telemetry);
			Assert.Contains("StageID=World01_Core07 MoveCount=3", run.Telemetry);
		}

		[Fact]
		public void LeavingAStageAfterAFailRecordsStageQuitWithTheCounts()
		{
			// The first tap tips the ball with no slot behind it, which fails. The tap at 480 272
			// then restarts the stage, and the pause-and-quit taps record StageQuit with FailCount
			// 1 and RestartCount 0.
			var run = new GameRun().Run(ToMainMenu + StageOne + "tap 118 135\nwait 60\ntap 480 272\nwait 200\ntap 930 30\nwait 60\ntap 224 272\nwait 300\n");
			Assert.Contains("Tipper Event=StageQuit", run.Telemetry);
			Assert.Contains("RestartCount=0 FailCount=1", run.Telemetry);
		}

		[Fact]
		public void AThrowInPlayRecordsTheCrashBeforeTheProgramEnds()
		{
			string copy = Directory.CreateTempSubdirectory("tipper-app-").FullName;
			// Copies every file of the build into a new temp folder, except files whose path
			// contains World01_. Starting the first stage then finds no stage file and throws, and
			// the summary shows that exception.
			foreach (string f in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories))
			{
				string to = Path.Combine(copy, Path.GetRelativePath(AppContext.BaseDirectory, f));
				// Folders are created even for skipped files, so the copied tree keeps the same
				// layout.
				Directory.CreateDirectory(Path.GetDirectoryName(to));
				if (!f.Contains("World01_"))
					File.Copy(f, to);
			}
			var run = new GameRun { Program = Path.Combine(copy, "Puzziball.dll") }.Run(ToMainMenu + Play + "wait 280\n");
			Assert.Contains("Tipper Event=Crash Summary=Exception : No stage file for stage 0 found!", run.Telemetry);
		}
	}
}

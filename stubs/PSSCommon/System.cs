// Stand-in for the studio's engine library (PSSCommon): asset sets, the file system's two roots, the
// level-editor link and telemetry.
using System;
using System.IO;

namespace PSSCommon
{
	public abstract class AssetSet
	{
		protected abstract void HandleLoad();

		/// <summary>Loads the whole set before it returns.</summary>
		public void Load(object parent) { HandleLoad(); }

		public void Dispose() { }
	}

	/// <summary>
	/// The console's two roots. /Application leads to the folder the program runs from (the game's
	/// shipped files are copied there), /Documents to the folder named by TIPPER_DOCUMENTS, by
	/// default ~/.local/share/Tipper/Documents. Both are symbolic links at the file system's root.
	/// </summary>
	public static class FileSystem
	{
		public static string DocumentsFolder
		{
			get
			{
				string d = Environment.GetEnvironmentVariable("TIPPER_DOCUMENTS");
				if (string.IsNullOrEmpty(d))
					d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "Tipper", "Documents");
				return Path.GetFullPath(d);
			}
		}

		public static void Map()
		{
			string docs = DocumentsFolder;
			Directory.CreateDirectory(docs);
			Link("/Application", AppContext.BaseDirectory.TrimEnd('/'));
			Link("/Documents", docs);
		}

		static void Link(string path, string target)
		{
			var info = new FileInfo(path);
			if (info.LinkTarget == target)
				return;
			if (info.LinkTarget != null)
				info.Delete();
			else if (Directory.Exists(path))
				throw new IOException(path + " is a real folder; the stand-in console needs it free for a link to " + target);
			File.CreateSymbolicLink(path, target);
		}
	}

	/// <summary>The link to the studio's level editor; nothing is sent here yet.</summary>
	public static class DebugComms
	{
		public static void Init() { }
		public static string GetPendingMessage() { return null; }
	}

	/// <summary>
	/// The studio's telemetry server, which can't be had: each event is one line of
	/// /Documents/telemetry.log, the app name then its name=value pairs.
	/// </summary>
	public static class TelemetryManager
	{
		private static string app = "";

		public static void EnableTelemetry(string appName) { app = appName; }

		public static void PostEvent(params string[] keyValuePairs) { PostEventSync(keyValuePairs); }

		/// <summary>Writes the event's line before it returns; it never throws.</summary>
		public static void PostEventSync(params string[] keyValuePairs)
		{
			try
			{
				var line = new System.Text.StringBuilder(app);
				for (int i = 0; i + 1 < keyValuePairs.Length; i += 2)
					line.Append(' ').Append(keyValuePairs[i]).Append('=').Append(keyValuePairs[i + 1].Replace("\r", "").Replace("\n", "\\n"));
				File.AppendAllText("/Documents/telemetry.log", line.ToString() + "\n");
			}
			catch (Exception) { }
		}
	}
}

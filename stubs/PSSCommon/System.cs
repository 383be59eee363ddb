// Stand-in for the studio's engine library (PSSCommon): asset sets, the file system's two roots, the
// level-editor link and telemetry.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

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
		static string DocumentsFolder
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

	/// <summary>
	/// The link to the studio's level editor, which can't be had: a listener on the loopback
	/// address, on the port in TIPPER_EDITOR_PORT (4711 by default). The text of each connection,
	/// read to its end, is one pending message, such as a stage file.
	/// </summary>
	public static class DebugComms
	{
		private static readonly ConcurrentQueue<string> pending = new ConcurrentQueue<string>();
		private static TcpListener listener;

		public static void Init()
		{
			string p = Environment.GetEnvironmentVariable("TIPPER_EDITOR_PORT");
			int port = string.IsNullOrEmpty(p) ? 4711 : int.Parse(p);
			try
			{
				listener = new TcpListener(IPAddress.Loopback, port);
				listener.Start();
			}
			catch (SocketException e)
			{
				Console.WriteLine("Level-editor link not started on port " + port + ": " + e.Message);
				return;
			}
			new Thread(Listen) { IsBackground = true }.Start();
		}

		static void Listen()
		{
			while (true)
			{
				try
				{
					using (TcpClient client = listener.AcceptTcpClient())
					using (var reader = new StreamReader(client.GetStream()))
						pending.Enqueue(reader.ReadToEnd());
				}
				catch (IOException) { }
			}
		}

		/// <summary>The oldest message not yet handed on, or null.</summary>
		public static string GetPendingMessage()
		{
			return pending.TryDequeue(out string m) ? m : null;
		}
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

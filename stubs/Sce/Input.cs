// Stand-in for the handheld itself (Sce.PlayStation.Core.Input): its touch pad, buttons and motion
// sensor, driven by typed commands on standard input, one a line, in pixels of the 960x544 screen
// with the origin top left:
//   wait N                     N frames with no input
//   tap X Y                    a finger down for one frame, then lifted
//   drag X1 Y1 X2 Y2 [N]       a finger down at (X1,Y1), moved to (X2,Y2) over N frames (20), lifted
//   press BUTTON               a pad button held for one frame
//   flick                      one frame of a shake above the game's flick threshold
//   screen                     prints what the last frame drew
// End of input ends the frame loop.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Sce.PlayStation.Core.Input
{
	public struct MotionData
	{
		public Vector3 Acceleration;
	}

	public static class Motion
	{
		/// <summary>The sensor reads gravity, (0,-1,0), at rest.</summary>
		public static MotionData GetData(int index)
		{
			return new MotionData { Acceleration = ConsoleDevice.Acceleration };
		}
	}

	public struct DeviceTouch
	{
		public int ID;
		public Vector2 Position;
	}

	public static class ConsoleDevice
	{
		public static readonly Vector3 Gravity = new Vector3(0, -1, 0);

		/// <summary>Where commands come from; standard input unless set.</summary>
		public static TextReader Input = null;
		/// <summary>Prints the last frame's drawing; set by the renderer.</summary>
		public static Action PrintScreen = null;

		public static readonly List<DeviceTouch> Touches = new List<DeviceTouch>();
		public static readonly HashSet<string> Buttons = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		public static Vector3 Acceleration = Gravity;

		private static readonly Queue<Action> frames = new Queue<Action>();
		private static int nextTouchId = 0;

		static readonly string[] ButtonNames = { "Left", "Right", "Up", "Down", "Cross", "Circle", "Square", "Triangle", "L", "R" };

		/// <summary>Sets this frame's input from the commands; false once the input has ended.</summary>
		public static bool NextFrame()
		{
			while (frames.Count == 0)
			{
				string line = (Input ?? Console.In).ReadLine();
				if (line == null)
					return false;
				Parse(line.Trim());
			}
			Touches.Clear();
			Buttons.Clear();
			Acceleration = Gravity;
			frames.Dequeue()();
			return true;
		}

		static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

		static void Parse(string line)
		{
			string[] a = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			if (a.Length == 0 || a[0].StartsWith("#"))
				return;
			try
			{
				switch (a[0].ToLowerInvariant())
				{
					case "wait":
						for (int i = int.Parse(a[1]); i > 0; i--)
							frames.Enqueue(() => { });
						return;
					case "tap":
						Finger(new Vector2(F(a[1]), F(a[2])), new Vector2(F(a[1]), F(a[2])), 0);
						return;
					case "drag":
						Finger(new Vector2(F(a[1]), F(a[2])), new Vector2(F(a[3]), F(a[4])), a.Length > 5 ? int.Parse(a[5]) : 20);
						return;
					case "press":
						string b = Array.Find(ButtonNames, n => n.Equals(a[1], StringComparison.OrdinalIgnoreCase));
						if (b == null)
							break;
						frames.Enqueue(() => Buttons.Add(b));
						return;
					case "flick":
						frames.Enqueue(() => Acceleration = Gravity * 2.5f);
						return;
					case "screen":
						PrintScreen?.Invoke();
						return;
				}
			}
			catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is OverflowException) { }
			Console.WriteLine("Unknown input: " + line);
		}

		/// <summary>One finger over n+1 frames, from a to b; it is lifted on the frame after.</summary>
		static void Finger(Vector2 a, Vector2 b, int n)
		{
			int id = nextTouchId++;
			for (int i = 0; i <= n; i++)
			{
				float t = n == 0 ? 1 : (float)i / n;
				Vector2 p = a + (b - a) * t;
				frames.Enqueue(() => Touches.Add(new DeviceTouch { ID = id, Position = p }));
			}
		}
	}
}

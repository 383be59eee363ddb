// Stand-in for the studio's engine library (PSSCommon): the camera, the display, the widescreen
// bars and the touch and button managers that read the stand-in console device.
using System;
using System.Collections.Generic;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Input;

namespace PSSCommon
{
	public static class DisplayManager
	{
		public static int MainDisplayWidth = 960;
		public static int MainDisplayHeight = 544;
	}

	/// <summary>A perspective camera; screen pixels have their origin top left.</summary>
	public class Camera
	{
		private static Camera active;

		/// <summary>Vertical field of view in degrees.</summary>
		public float FOV = 45.0f;
		public float NearClipPlane = 1.0f;
		public float FarClipPlane = 1000.0f;

		/// <summary>Camera to world: AxisW is the eye, AxisZ points back from the view.</summary>
		public Matrix4 Matrix { get; private set; }

		public Camera() { Matrix = Matrix4.Identity; }

		public void Activate() { active = this; }
		public void Deactivate() { if (active == this) active = null; }
		public static Camera GetActiveCamera() { return active; }

		public void SetLookAt(Vector3 eye, Vector3 target, Vector3 up)
		{
			Vector3 z = (eye - target).Normalize();
			Vector3 x = up.Cross(z).Normalize();
			Vector3 y = z.Cross(x);
			Matrix = new Matrix4(new Vector4(x, 0), new Vector4(y, 0), new Vector4(z, 0), new Vector4(eye, 1));
		}

		float TanHalf { get { return (float)Math.Tan(FOV * Math.PI / 360.0); } }
		static float Aspect { get { return (float)DisplayManager.MainDisplayWidth / DisplayManager.MainDisplayHeight; } }

		/// <summary>World to screen pixels in X and Y, with the depth in front of the camera in Z.</summary>
		public Vector3 Project(Vector3 world)
		{
			Vector3 v = Matrix.Inverse().TransformPoint(world);
			float depth = -v.Z;
			float d = Math.Abs(depth) < 1e-4f ? 1e-4f : depth;
			float nx = v.X / (d * TanHalf * Aspect), ny = v.Y / (d * TanHalf);
			return new Vector3((nx + 1) * 0.5f * DisplayManager.MainDisplayWidth, (1 - ny) * 0.5f * DisplayManager.MainDisplayHeight, depth);
		}

		/// <summary>The inverse of Project: screen pixels and depth back to the world.</summary>
		public Vector3 Unproject(Vector3 screen)
		{
			float d = Math.Abs(screen.Z) < 1e-4f ? 1e-4f : screen.Z;
			float nx = screen.X / DisplayManager.MainDisplayWidth * 2 - 1, ny = 1 - screen.Y / DisplayManager.MainDisplayHeight * 2;
			return Matrix.TransformPoint(new Vector3(nx * d * TanHalf * Aspect, ny * d * TanHalf, -screen.Z));
		}
	}

	/// <summary>Letterbox or pillarbox bars, in pixels, that fit content of a given shape into the display.</summary>
	public class WidescreenBars : Entity
	{
		public float leftBar, rightBar, topBar, bottomBar;

		public static WidescreenBars BarsForAspectRatio(float contentWidth, float contentHeight)
		{
			var b = new WidescreenBars();
			float w = DisplayManager.MainDisplayWidth, h = DisplayManager.MainDisplayHeight;
			if (w / h > contentWidth / contentHeight)
				b.leftBar = b.rightBar = (w - h * contentWidth / contentHeight) / 2;
			else
				b.topBar = b.bottomBar = (h - w * contentHeight / contentWidth) / 2;
			return b;
		}
	}

	public static class TouchManager
	{
		/// <summary>One finger, the same object from the frame it goes down until it lifts.</summary>
		public class Touch
		{
			public int ID;
			public bool New;
			public bool Active;
			public Vector2 Position, LastPosition, InitialPosition;
		}

		/// <summary>The fingers down now.</summary>
		public static List<Touch> ActiveTouches = new List<Touch>();

		/// <summary>Reads this frame's fingers from the device.</summary>
		public static void Update()
		{
			var down = new List<Touch>();
			foreach (DeviceTouch d in ConsoleDevice.Touches)
			{
				Touch t = ActiveTouches.Find(x => x.ID == d.ID);
				if (t == null)
					t = new Touch { ID = d.ID, New = true, Active = true, Position = d.Position, LastPosition = d.Position, InitialPosition = d.Position };
				else
				{
					t.New = false;
					t.LastPosition = t.Position;
					t.Position = d.Position;
				}
				down.Add(t);
			}
			foreach (Touch t in ActiveTouches)
				if (!down.Contains(t))
				{
					t.Active = false;
					t.New = false;
					t.LastPosition = t.Position;
				}
			ActiveTouches = down;
		}

		/// <summary>Whether a finger went down this frame inside [min, max].</summary>
		public static bool WasPointPressed(Vector2 min, Vector2 max)
		{
			foreach (Touch t in ActiveTouches)
				if (t.New && t.Position.X >= min.X && t.Position.X <= max.X && t.Position.Y >= min.Y && t.Position.Y <= max.Y)
					return true;
			return false;
		}
	}

	public static class ButtonManager
	{
		public enum Buttons { Left, Right, Up, Down, Cross, Circle, Square, Triangle, L, R }

		private static readonly HashSet<Buttons> held = new HashSet<Buttons>(), pressed = new HashSet<Buttons>();

		public static void Update()
		{
			pressed.Clear();
			var now = new HashSet<Buttons>();
			foreach (string name in ConsoleDevice.Buttons)
				now.Add((Buttons)Enum.Parse(typeof(Buttons), name, true));
			foreach (Buttons b in now)
				if (!held.Contains(b))
					pressed.Add(b);
			held.Clear();
			held.UnionWith(now);
		}

		/// <summary>The button is held now.</summary>
		public static bool IsButtonPressed(Buttons b) { return held.Contains(b); }

		/// <summary>The button went down this frame.</summary>
		public static bool WasButtonPressed(Buttons b) { return pressed.Contains(b); }
	}
}

// Stand-in for the studio's engine library (PSSCommon): the system loop, scenes, the entity world,
// entities and actors, layers and frame time, written from the game's calls. These do the real work
// the game reads back; drawing goes to the blank renderer in Rendering.cs.
using System;
using System.Collections.Generic;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Input;

namespace PSSCommon
{
	public static class HSSystem
	{
		/// <summary>Gameplay randomness; a fixed seed, so runs repeat exactly.</summary>
		public static Random GenericPRNG = new Random(1);

		public static void Init(bool flag)
		{
			FileSystem.Map();
			Renderer.Init();
		}

		/// <summary>The frame loop, until the input ends.</summary>
		public static void Run()
		{
			while (ConsoleDevice.NextFrame())
			{
				TouchManager.Update();
				ButtonManager.Update();
				HSScene scene = HSScene.GetActiveScene();
				if (scene != null)
				{
					scene.Update();
					scene.Simulate();
				}
				Renderer.RenderFrame();
				HSScene.ApplyQueuedScene();
				Time.Clock += Time.FrameTime;
			}
		}

		public static void Shutdown() { }
	}

	public static class Time
	{
		/// <summary>A fixed 1/60 s a frame.</summary>
		public static float FrameTime { get { return 1.0f / 60.0f; } }

		/// <summary>Seconds of frames run so far.</summary>
		internal static float Clock;
	}

	public class HSScene
	{
		private static HSScene active;
		private static HSScene queued;

		public EntityWorld World = new EntityWorld();

		protected bool UseCachedRendering { get { return false; } }
		protected HSDynamicPrimitive CompositeCachePrim = new HSDynamicPrimitive(VertexPCT.Format, HSPrimitive.PrimitiveType.TriangleStrip);

		protected void EnabledCachedRendering() { }

		protected virtual void Activate() { }
		protected virtual void Deactivate() { }
		public virtual void Update() { }
		public virtual void Simulate() { World.Simulate(); }
		public virtual void Render() { World.Render(); }

		public static HSScene GetActiveScene() { return active; }

		/// <summary>Switches at once: the old scene deactivates, then the new one activates.</summary>
		public static void SetActiveScene(HSScene s)
		{
			if (active != null)
				active.Deactivate();
			active = s;
			if (s != null)
				s.Activate();
		}

		/// <summary>Switches at the end of this frame; the last call in a frame wins.</summary>
		protected void QueueNewActiveScene(HSScene s) { queued = s; }

		internal static void ApplyQueuedScene()
		{
			if (queued == null)
				return;
			HSScene s = queued;
			queued = null;
			SetActiveScene(s);
		}
	}

	/// <summary>Layer buckets. Stage and Bar share bucket 1 (the sliders); Icons1 and Foreground hold only stars.</summary>
	public enum Layers
	{
		Default = 0,
		Bar = 1,
		Stage = 1,
		Geometry = 2,
		Effects = 3,
		Lighting1 = 4,
		Icons1 = 5,
		Foreground = 5,
		Count = 6,
	}

	public static class Layer
	{
		public const int GUI = (int)Layers.Icons1;
	}

	public static class Level
	{
		public const float SlotWidth = 1.0f;
	}

	public static class PhysicsConstants
	{
		public const float Pi = (float)Math.PI;
	}

	public class Entity
	{
		public bool ShouldDie { get; set; }
		public EntityWorld World { get; internal set; }
		public virtual void Simulate() { }
		public virtual void Render() { }
		public virtual Layers GetLayer() { return Layers.Default; }
	}

	public class Actor : Entity
	{
		private Matrix4 matrix = Matrix4.Identity;

		public float RenderSortKey;

		public Matrix4 Matrix
		{
			get { return matrix; }
			set { matrix = value; }
		}

		/// <summary>The blank renderer redraws every frame, so there is nothing to queue.</summary>
		public void QueueRedraw() { }

		public virtual bool NeedsRedraw() { return true; }

		public virtual void UpdateRenderSortKey() { }

		public virtual void GetBoundingBox(out Vector3 minBounds, out Vector3 maxBounds)
		{
			minBounds = Vector3.Zero;
			maxBounds = Vector3.Zero;
		}

		public virtual void GetTouchBounds(out Vector3 minBounds, out Vector3 maxBounds, out bool boundsAre2D)
		{
			GetBoundingBox(out minBounds, out maxBounds);
			boundsAre2D = false;
		}

		public virtual void GetRenderBounds(out Vector3 min, out Vector3 max, out bool coversEntireScreen, out bool boundsAre2D)
		{
			GetBoundingBox(out min, out max);
			Utils.TransformBounds(ref min, ref max, ref matrix);
			coversEntireScreen = false;
			boundsAre2D = false;
		}

		public virtual bool NotifyInitialTouch(TouchManager.Touch touch) { return false; }

		/// <summary>Whether a screen point lies in the touch box, placed by Matrix and projected by the active camera.</summary>
		internal bool TouchHits(Vector2 p)
		{
			GetTouchBounds(out Vector3 min, out Vector3 max, out bool is2D);
			if (min == max)
				return false;
			if (!is2D)
			{
				Camera cam = Camera.GetActiveCamera();
				if (cam == null)
					return false;
				Vector3 smin = new Vector3(float.MaxValue, float.MaxValue, 0), smax = new Vector3(float.MinValue, float.MinValue, 0);
				for (int i = 0; i < 8; i++)
				{
					Vector3 c = new Vector3((i & 1) != 0 ? max.X : min.X, (i & 2) != 0 ? max.Y : min.Y, (i & 4) != 0 ? max.Z : min.Z);
					Vector3 s = cam.Project(matrix.TransformPoint(c));
					smin = new Vector3(Math.Min(smin.X, s.X), Math.Min(smin.Y, s.Y), 0);
					smax = new Vector3(Math.Max(smax.X, s.X), Math.Max(smax.Y, s.Y), 0);
				}
				min = smin;
				max = smax;
			}
			return p.X >= min.X && p.X <= max.X && p.Y >= min.Y && p.Y <= max.Y;
		}
	}

	public class EntityWorld
	{
		public List<Entity> AllEntities = new List<Entity>();
		public List<Entity>[] EntitiesByLayer;
		public bool AllowTouch { get; set; }
		public float totalRuntime { get; private set; }

		private readonly List<Entity> queued = new List<Entity>();

		public EntityWorld()
		{
			EntitiesByLayer = new List<Entity>[(int)Layers.Count];
			for (int i = 0; i < EntitiesByLayer.Length; i++)
				EntitiesByLayer[i] = new List<Entity>();
			AllowTouch = true;
		}

		public void Add(Entity e)
		{
			e.World = this;
			AllEntities.Add(e);
			EntitiesByLayer[(int)e.GetLayer()].Add(e);
		}

		public void QueueForAdd(Entity e) { queued.Add(e); }

		public void Reset()
		{
			AllEntities.Clear();
			foreach (List<Entity> l in EntitiesByLayer)
				l.Clear();
			queued.Clear();
			totalRuntime = 0;
		}

		/// <summary>One pass: new touches to every actor under them, each entity's Simulate, the dead removed, queued adds.</summary>
		public void Simulate()
		{
			Entity[] snapshot = AllEntities.ToArray();
			if (AllowTouch)
			{
				foreach (TouchManager.Touch t in TouchManager.ActiveTouches)
				{
					if (!t.New)
						continue;
					foreach (Entity e in snapshot)
					{
						Actor a = e as Actor;
						if (a != null && !a.ShouldDie && a.TouchHits(t.Position))
							a.NotifyInitialTouch(t);
					}
				}
			}
			foreach (Entity e in snapshot)
				if (!e.ShouldDie)
					e.Simulate();
			AllEntities.RemoveAll(e => e.ShouldDie);
			foreach (List<Entity> l in EntitiesByLayer)
				l.RemoveAll(e => e.ShouldDie);
			Entity[] adds = queued.ToArray();
			queued.Clear();
			foreach (Entity e in adds)
				Add(e);
			totalRuntime += Time.FrameTime;
		}

		/// <summary>Layers in ascending order; actors far from the camera first.</summary>
		public void Render()
		{
			Camera cam = Camera.GetActiveCamera();
			Vector3 eye = cam != null ? cam.Matrix.AxisW : Vector3.Zero;
			foreach (List<Entity> layer in EntitiesByLayer)
			{
				var order = new List<Entity>(layer);
				foreach (Entity e in order)
				{
					Actor a = e as Actor;
					if (a != null)
					{
						a.RenderSortKey = (a.Matrix.AxisW - eye).Length();
						a.UpdateRenderSortKey();
					}
				}
				order.Sort((x, y) => Key(y).CompareTo(Key(x)));
				foreach (Entity e in order)
					e.Render();
			}
		}

		static float Key(Entity e) { Actor a = e as Actor; return a != null ? a.RenderSortKey : float.MaxValue; }
	}

	public static class Utils
	{
		public static float Deg2Rad(float degrees) { return degrees * (float)Math.PI / 180.0f; }

		public static void TransformBounds(ref Vector3 min, ref Vector3 max, ref Matrix4 m)
		{
			Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
			Vector3 hi = new Vector3(float.MinValue, float.MinValue, float.MinValue);
			for (int i = 0; i < 8; i++)
			{
				Vector3 c = m.TransformPoint(new Vector3((i & 1) != 0 ? max.X : min.X, (i & 2) != 0 ? max.Y : min.Y, (i & 4) != 0 ? max.Z : min.Z));
				lo = new Vector3(Math.Min(lo.X, c.X), Math.Min(lo.Y, c.Y), Math.Min(lo.Z, c.Z));
				hi = new Vector3(Math.Max(hi.X, c.X), Math.Max(hi.Y, c.Y), Math.Max(hi.Z, c.Z));
			}
			min = lo;
			max = hi;
		}

		public static void UnionBounds(ref Vector3 min, ref Vector3 max, Vector3 otherMin, Vector3 otherMax)
		{
			min = new Vector3(Math.Min(min.X, otherMin.X), Math.Min(min.Y, otherMin.Y), Math.Min(min.Z, otherMin.Z));
			max = new Vector3(Math.Max(max.X, otherMax.X), Math.Max(max.Y, otherMax.Y), Math.Max(max.Z, otherMax.Z));
		}

		public static void ClipBounds(ref Vector3 min, ref Vector3 max, Vector3 clipMin, Vector3 clipMax)
		{
			min = new Vector3(Math.Max(min.X, clipMin.X), Math.Max(min.Y, clipMin.Y), Math.Max(min.Z, clipMin.Z));
			max = new Vector3(Math.Min(max.X, clipMax.X), Math.Min(max.Y, clipMax.Y), Math.Min(max.Z, clipMax.Z));
		}
	}
}

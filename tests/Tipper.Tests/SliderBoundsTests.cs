/*
 * Builds sliders and a barrier straight into an EntityWorld, without running the game, and checks
 * the min and max offsets GameSlider.GetSliderMovementBounds gives. Every piece a test builds goes
 * into the one world field, so any of them can limit the slider under test.
 */
using System.Runtime.CompilerServices;
using PSSCommon;
using Sce.PlayStation.Core;
using Xunit;

namespace Tipper.Tests
{
	/// <summary>GameSlider.GetSliderMovementBounds: how far a slider may move along its axis.</summary>
	public class SliderBoundsTests
	{
		readonly EntityWorld world = new EntityWorld();

		/// <summary>A slider placed as a stage file's "Slider x y layer dir pattern" line places it.</summary>
		GameSlider Slider(int x, int y, int layer, int dir, string pattern)
		{
			var s = new GameSlider();
			// Stage y grows downward, so it is negated, and the layer becomes a negative z. dir is
			// applied as a rotation of -dir degrees about z.
			s.Matrix = Matrix4.Translation(new Vector3(x, -y, -layer)) * Matrix4.RotationZ(Utils.Deg2Rad(-dir));
			s.SetLength(pattern.Length);
			// Layer 0 is the front layer; every other layer counts as behind.
			s.InFront = layer == 0;
			for (int i = 0; i < pattern.Length; i++)
				s.SetSlotOpen(i, pattern[i] == 'o');
			world.Add(s);
			return s;
		}

		static (float, float) Bounds(GameSlider s)
		{
			s.GetSliderMovementBounds(s.Matrix, out float min, out float max);
			return (min, max);
		}

		[Fact]
		public void OpenSlotsMayNotLeaveTheGrid()
		{
			GameSlider back = Slider(0, 0, 1, 0, "-o-");
			// The open slot at index 1 may go from offset -1 to 4, and the hole range matches the
			// bounds.
			Assert.Equal((-1f, 4f), Bounds(back));
			Assert.Equal(-1f, back.HoleXMin, 3);
			Assert.Equal(4f, back.HoleXMax, 3);
			Assert.Equal((0f, 2f), Bounds(Slider(5, 0, 0, 90, "o")));
			// With no open slot and nothing in its way, the maximum comes back as 100.
			Assert.Equal(100f, Bounds(Slider(0, 2, 1, 0, "---")).Item2);
		}

		[Fact]
		public void AnotherSliderOnTheSameLayerAndLineIsNotOverlapped()
		{
			GameSlider a = Slider(0, 0, 1, 0, "o--");
			GameSlider b = Slider(4, 0, 1, 0, "--");
			Slider(3, 1, 1, 0, "-");
			Slider(3, 0, 0, 90, "-");
			// a covers x 0 to 2 and may move 1 before it meets b at x 4. b may move back 1 until
			// it meets a, and has 100 ahead. The sliders at 3,1 and on layer 0 are on another line
			// or layer, so they do not count.
			Assert.Equal((0f, 1f), Bounds(a));
			Assert.Equal((-1f, 100f), Bounds(b));
		}

		[Fact]
		public void ABallIsNotCarriedAcrossABarrierOnItsLayer()
		{
			GameSlider s = Slider(0, 0, 1, 0, "o");
			Matrix4 m = Matrix4.Translation(new Vector3(2, 0, -1));
			// Moves the barrier half a unit along its x axis, to 2.5, between cells.
			m.AxisW += m.AxisX * 0.5f;
			world.Add(new Barrier { Matrix = m, InFront = false });
			// An empty slider passes the barrier and stops at 5. Once its slot holds a ball the
			// limit drops to 2, before the barrier at 2.5.
			Assert.Equal((0f, 5f), Bounds(s));
			// The Ball is made without running a constructor, because only its presence in the
			// slot is tested.
			s.Slots[0].Occupant = (Ball)RuntimeHelpers.GetUninitializedObject(typeof(Ball));
			Assert.Equal((0f, 2f), Bounds(s));
		}
	}
}

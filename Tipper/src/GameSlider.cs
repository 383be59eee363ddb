/*
 * Runs one slidable bar of slots that balls can sit in, moved by touch along its own X axis.
 * NotifyInitialTouch claims a touch, and each Simulate then either drags the bar (clamped by
 * GetSliderMovementBounds against neighbours, barriers and the grid edge) or eases it back onto
 * the slot grid and counts slot changes through UpdateMoveCount. Fragile bars lose a move per slot
 * change, and ShatterSlider starts an expanding-circle explosion that Simulate advances until
 * occupants are released and ShouldDie is set. RenderBarLit draws holes, body and lights, with
 * delegates that mask out the exploded area. The static SwitchState and DoorState are shared by
 * every slider: ToggleSwitchState must be settled by ToggleSwitchStateDoors before it can flip
 * again.
 */
using System;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Audio;
using Sce.PlayStation.Core.Environment;
using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core.Input;
using PSSCommon;

using AudioInstance = PSSCommon.AudioInstance;

namespace Tipper
{
	/// <summary>
	/// An actor whose Slots array, sized by SetLength, holds the balls; slot i sits i slot widths
	/// along the bar's AxisX from its origin.
	/// </summary>
	public class GameSlider : PSSCommon.Actor
	{
		/// <summary>
		/// Keys into the per-layer sound dictionaries read by PlaySound; a key with no entry simply
		/// plays nothing.
		/// </summary>
		public enum SliderSounds
		{
			HitL,
			HitR,
			Swoosh,
			SwooshBack,
			BallDrop,
			BallWobble,
			MineRoll,
			Crack,
			Break,
			Rumble,
			BallLost
		}
	
		/// <summary>
		/// Immovable bars refuse touches in NotifyInitialTouch; Fragile bars spend SliderMovesLeft
		/// and shatter when it runs out.
		/// </summary>
		public enum SliderType
		{
			Normal,
			Immovable,
			Fragile
		}

		/// <summary>
		/// Warp slots draw the hole chosen by WarpIndex, Switch slots draw a ring turned by
		/// SwitchState, and Switchable slots open and shut with ToggleSwitchStateDoors.
		/// </summary>
		public enum SlotType
		{
			Normal,
			Warp,
			Switch,
			Switchable
		}

		/// <summary>
		/// Per-slot state; Simulate and RenderBarLit only treat a slot as a hole when Open is set.
		/// </summary>
		public class Slot
		{
			public bool Open = false;
			public Ball Occupant;
			/// <summary>
			/// Snapshot of Occupant taken at the start of every Simulate, so Tip can tell that a
			/// ball entered or left during the frame.
			/// </summary>
			public Ball OccupantAtStartOfFrame;
			public SlotType Type;
			public int WarpIndex;
			/// <summary>
			/// Animation progress set to 1 by the toggles and counted down to 0 in Simulate, at 4x
			/// speed for Switch slots and 6x for Switchable ones.
			/// </summary>
			public float AnimTime = 0.0f;
			/// <summary>
			/// For Switchable slots, whether the iris door is open; closing it makes the occupant
			/// tip or fall out.
			/// </summary>
			public bool SwitchedOpen = true;
		}

		/// <summary>
		/// Shared by all sliders; ToggleSwitchState flips it only when it equals DoorState, and
		/// ToggleSwitchStateDoors then copies it into DoorState.
		/// </summary>
		public static bool SwitchState = false;
		public static bool DoorState = false;

		/// <summary>
		/// Reset to zero every dragged frame on each slider that is not itself being dragged.
		/// </summary>
		private int HitEndCount = 0; // We count the number of times we hit the end bumpers, so that on the 3rd time,
									 // we can suggest to the player that they drag from the middle of the slider instead.

		// Arrow graphics are for telling the player that you have to drag on the nub to slide it
		
		public float ArrowFade = 0.0f; // Alpha value for the arrows.
		/// <summary>
		/// Reset to zero once ArrowFade drops below 0.2, so the bounce restarts on the next drag.
		/// </summary>
		private float ArrowAnimTime = 0.0f; // Used to animate the arrows bopping up and down while dragging

		public bool ShowSlideArrows = false;

		/// <summary>
		/// Set in NotifyInitialTouch; once SliderMovesLeft is at most 0, moving more than 0.25
		/// units from here shatters the bar.
		/// </summary>
		private Sce.PlayStation.Core.Vector3 CurrentMoveStartPosition; // when we started moving this slider.
																	   // For if it's a fragile slider and you move it too much
																	   // than it breaks

		public float HoleXMin = -100.0f, HoleXMax = 100.0f;

		/// <summary>
		/// Advanced by each applied move, so next frame's touch offset holds only the part of the
		/// drag not yet applied.
		/// </summary>
		public Vector3 DragInitialWorldPoint = Vector3.Zero;

		public bool Draggable = true;

		/// <summary>
		/// Set each frame to the absolute offset the touch asks for; a slider sharing the same
		/// touch with an equal or larger value makes this one let go.
		/// </summary>
		private float DragEffectiveness = 0; // how much "work" the player put in to the drag, so that the work can be shared around
		
		protected TouchManager.Touch DraggingTouch = null;
		/// <summary>
		/// Always equals Slots.Length after SetLength, which keeps it at least 1.
		/// </summary>
		protected int Length = 0;

		/// <summary>
		/// -99999 marks that no slot index has been recorded, so the first UpdateMoveCount call
		/// only records the position and counts no move.
		/// </summary>
		private int MoveCount = 0, LastPositionIndex = -99999;

		public SliderType Type = GameSlider.SliderType.Normal;
		/// <summary>
		/// Also drives rendering: the _top, _middle and _bottom model parts and up to three
		/// traffic-light glows show only while enough moves remain.
		/// </summary>
		public int SliderMovesLeft = 0;

		/// <summary>
		/// Random jitter added to the render matrix and slot positions of a fragile bar with no
		/// moves left, and scaled up as it is dragged.
		/// </summary>
		public Vector3 WobbleOffset = Vector3.Zero;

		public GameSlider.Slot[] Slots;

		public bool InFront;

		public bool Exploding = false;
		/// <summary>
		/// Runs from 0 to 1 as the explosion radius grows from MinExplosionRadius to
		/// MaxExplosionRadius.
		/// </summary>
		public float ExplosionTimer = 0.0f;
		private float MinExplosionRadius, MaxExplosionRadius;
		private Sce.PlayStation.Core.Vector3 ExplosionCentre = Sce.PlayStation.Core.Vector3.Zero;
		private bool ExplosionIsForShatter = false;

		/// <summary>
		/// Squared world displacement this frame divided by the frame time; it is zeroed when the
		/// bar hits a limit, and 0.01 is the threshold for hit and swoosh sounds.
		/// </summary>
		private float MoveSpeedSq = 0.0f;
		/// <summary>
		/// Handles kept so the swoosh can be faded and re-volumed each frame, and the rumble
		/// stopped in StopSounds.
		/// </summary>
		private AudioInstance swooshSound = null, rumbleSound = null;
		/// <summary>
		/// The swoosh's volume when it started, used as the base that the speed scalar and fade
		/// multiply.
		/// </summary>
		private float swooshVolume;

		/// <summary>
		/// Only used to scatter explosion particles along the sparkle strips.
		/// </summary>
		private static Random prng = new Random();

		/// <summary>
		/// When false, Simulate returns at once: no dragging, snapping, animation or explosion
		/// progress.
		/// </summary>
		public bool ProcessUpdates = true;

		/// <summary>
		/// Draws the bar body turned half a turn and shifted back by Length-1 slots, so it covers
		/// the same span.
		/// </summary>
		public bool RenderFlipped = false;
		public Vector3 RenderOffset = Vector3.Zero;

		public PSSCommon.Model OverrideMesh;
		public Vector3 OverrideMeshOffset;

		private float PrevMoveSpeed = 0.0f;

		/// <summary>
		/// Set by GetSliderMovementBounds when the nearest blocking slider on that side is
		/// exploding; pushing into it caps the drag speed.
		/// </summary>
		private GameSlider AdjacentExplodingSliderLeft = null, AdjacentExplodingSliderRight = null;

		/// <summary>
		/// Zero means uncapped; otherwise the per-frame move is clamped to MaxDragSpeed*FrameTime.
		/// </summary>
		float MaxDragSpeed = 0;

		/// <summary>
		/// Length starts at 0, so SetLength(1) really allocates the first slot and every slider has
		/// at least one.
		/// </summary>
		public GameSlider()
		{
			SetLength(1);
		}

		/// <summary>
		/// Scans every entity in World.AllEntities order and returns the first slider on the
		/// requested layer with a slot covering pos, else null with slot_index -1.
		/// </summary>
		public GameSlider FindSliderAt(Vector3 pos, bool in_front, out int slot_index)
		{
			foreach (Entity E in World.AllEntities)
			{
				if (E is GameSlider)
				{
					var S = (GameSlider)E;
					if (S.InFront == in_front)
					{
						var index = S.GetSlotForPoint(ref pos);
						if (index >= 0)
						{
							slot_index = index;
							return S;
						}
					}
				}
			}
			slot_index = -1;
			return null;
		}

		public void UpdateMoveCount()
		{
			// Projects the bar position, shifted half a slot, onto its axis. With a unit AxisX at
			// 2 slot widths, origin projects to 2.5 widths, and round(2.5 - 0.5) gives index 2.
			Vector3 origin = (Matrix.ColumnW.Xyz) + Matrix.ColumnX.Xyz * Level.SlotWidth * 0.5f;
			float slot = origin.Dot(Matrix.ColumnX.Xyz);
			int index = (int)Math.Round((slot / Level.SlotWidth) - 0.5);
			if (index != LastPositionIndex)
			{
				// The sentinel check keeps the first call, made before any move, from being
				// counted.
				if (LastPositionIndex != -99999)
				{
					
					// Changed slots
					MoveCount++;
					// A fragile bar at 3 moves cracks at 2 and 1, starts the looping rumble plus a
					// crack at 0, and shatters on the next change, at -1.
					if (Type == SliderType.Fragile)
					{
						SliderMovesLeft--;
						QueueRedraw();
						if (SliderMovesLeft < 0)
						{
							ShatterSlider();
						}
						else if (SliderMovesLeft == 0)
						{
							// It's about to break!!
							GameScene S = HSScene.GetActiveScene() as GameScene;
							// Shows the fragile tutorial only on the stage whose world index is 1
							// and stage index is 0.
							if (S != null && S.GetStageIndex().world_index == 1 && S.GetStageIndex().stage_index == 0)
							{
								S.TriggerTutorial("%TUTORIAL_FRAGILE_2%", false, false);
							}
							rumbleSound = PlaySound(SliderSounds.Rumble, true);
							PlaySound(SliderSounds.Crack, false);
						}
						else
						{
							PlaySound(SliderSounds.Crack, false);
						}
					}
					// The scene hears of every slot change, for every slider type, after any
					// fragile handling.
					var gs = HSScene.GetActiveScene() as GameScene;
					if (gs != null)
					{
						gs.NotifySliderMove(this);
					}
				}
				LastPositionIndex = index;
			}
		}

		/// <summary>
		/// Index 1 picks the front-layer sound set and 0 the back one; null comes back when the
		/// sound is missing or null, so callers must allow for that.
		/// </summary>
		public AudioInstance PlaySound(SliderSounds sound, bool loop = false)
		{
			if (Assets.Level.SliderSounds[InFront ? 1 : 0].ContainsKey(sound))
			{
				var sound_effect = Assets.Level.SliderSounds[InFront ? 1 : 0][sound];
				if (sound_effect != null)
				{
					return sound_effect.PlayOneShot(loop);
				}
			}
			return null;
		}

		/// <summary>
		/// Plays the bump only while MoveSpeedSq exceeds 0.01, so a bar already at rest against a
		/// limit stays silent.
		/// </summary>
		public virtual void HitEndLimit(bool left)
		{
			if (MoveSpeedSq > 0.01)
			{
				PlaySound(left ? SliderSounds.HitL : SliderSounds.HitR, false);
				// just check that we're not squashed by any other sliders in any direction
				float minToEnd, maxToEnd;
				// Called for its side effect of refreshing HoleXMin and HoleXMax; the returned
				// limits are ignored.
				GetSliderMovementBounds(Matrix, out minToEnd, out maxToEnd);
				// A hole limit within 0.01 of zero means an open slot reaching the grid edge is
				// what stopped the bar.
				if (HoleXMax < 0.01f || HoleXMin > -0.01f)
				{
					if (DraggingTouch != null)
					{
						++HitEndCount;
						// Counts only hits made while dragging; the counter resets only when the
						// reminder tutorial actually fires, on world 0 outside timed mode.
						if (HitEndCount == 3)
						{
							GameScene S = HSScene.GetActiveScene() as GameScene;
							if (S != null && S.GameMode != GameScene.GameType.Timed && S.GetStageIndex().world_index == 0)
							{
								S.TriggerTutorial("%TUTORIAL_SLIDER_EDGE_REMINDER%", false, true);
								HitEndCount = 0;
							}
						}
					}
				}
			}

			// Play some extra heavier bumps for the underwater theme
			if (Assets.Level.Theme == "Underwater" && InFront && MoveSpeedSq > 0.01f)
			{
				// Front-layer Underwater bars play the same hit a second time to make it heavier,
				// under a threshold of their own.
				PlaySound(left ? SliderSounds.HitL : SliderSounds.HitR, false);
			}
		}

		/// <summary>
		/// Order matters: touch validity and sound cleanup come first, then the occupant snapshot;
		/// dragging or snapping moves the matrix, and occupants are placed only after that, so
		/// balls follow the bar in the same frame.
		/// </summary>
		public override void Simulate()
		{
			if (ProcessUpdates == false)
			{
				return;
			}

			// A touch that has ended, or touch input being disabled globally, ends the drag this
			// frame.
			if (DraggingTouch != null)
			{
				if (DraggingTouch.Active == false)
				{
					DraggingTouch = null;
				}
				if (World.AllowTouch == false)
				{
					DraggingTouch = null;
				}
			}

			// Clearing the cap here makes each new drag start uncapped.
			if (DraggingTouch == null)
			{
				MaxDragSpeed = 0;
			}

			// When the bar is nearly still, Underwater and Space let the swoosh fade over a second
			// and release it once FadeTime is under 0.6 or it stops; other themes fade it in 0.1 s
			// and release it at once.
			if (swooshSound != null && MoveSpeedSq < 0.010000001f)
			{
				if (Assets.Level.Theme == "Underwater" || Assets.Level.Theme == "Space")
				{
					if (!swooshSound.IsFadingOut())
					{
						swooshSound.FadeOut(1.0f);
					}
					if (swooshSound.FadeTime < 0.6f || !swooshSound.IsPlaying())
					{
						swooshSound = null;
					}
				}
				else
				{
					swooshSound.FadeOut(0.1f);
					swooshSound = null;
				}
			}

			// Drops the handle of a one-shot swoosh that has finished, so a new one can start.
			if (swooshSound != null && !swooshSound.IsPlaying())
			{
				swooshSound = null;
			}

			if (Type == SliderType.Fragile && SliderMovesLeft <= 0) // Might need to wobble
			{
				QueueRedraw();
				// Each frame picks new X and Y jitter in the range -0.015 to 0.015.
				WobbleOffset = new Vector3(((float)PSSCommon.HSSystem.GenericPRNG.NextDouble() - 0.5f) * 0.03f, ((float)PSSCommon.HSSystem.GenericPRNG.NextDouble() - 0.5f) * 0.03f, 0);
			}

			// Clear the open animations
			for (int i = 0; i < Length; i++)
			{
				// Only slots still animating cost a redraw; a Switch slot at 1 reaches 0 after
				// 0.25 s of frame time, a Switchable after about 0.17 s, others after 1 s.
				if (Slots[i].AnimTime > 0)
				{
					QueueRedraw();
					float anim_time_scale = 1.0f;
					if (Slots[i].Type == SlotType.Switch)
					{
						anim_time_scale = 4.0f;
					}
					if (Slots[i].Type == SlotType.Switchable)
					{
						anim_time_scale = 6.0f;
					}
					Slots[i].AnimTime = System.Math.Max(0.0f, Slots[i].AnimTime - PSSCommon.Time.FrameTime * anim_time_scale);
				}
			}
			for (int i = 0; i < Length; i++)
			{
				// Taken before this frame's movement and tipping, for Tip's comparison.
				Slots[i].OccupantAtStartOfFrame = Slots[i].Occupant;
			}

			// Start-of-frame position, used to measure this frame's movement speed.
			Sce.PlayStation.Core.Vector3 axis_w = Matrix.AxisW;
			if (DraggingTouch != null && !Exploding)
			{
				float minToEnd, maxToEnd;
				GetSliderMovementBounds(Matrix, out minToEnd, out maxToEnd);

				// The touch is unprojected at the bar's screen depth, and only its component along
				// the bar's AxisX is used as the wanted move.
				Vector3 worldTouchPoint = CalculateWorldTouchPoint(DraggingTouch.Position);		
				Vector3 offsetWorldTouchPoint = worldTouchPoint - DragInitialWorldPoint;
				float moveOffset = offsetWorldTouchPoint.Dot(Matrix.ColumnX.Xyz);
				DragEffectiveness = Math.Abs(moveOffset);

				// With the cap set to 3, it grows 1.2x a frame and passes 60 after 17 frames
				// (3*1.2^17 is about 66), then switches off.
				if (MaxDragSpeed > 0)
				{
					moveOffset = Math.Max(-MaxDragSpeed * PSSCommon.Time.FrameTime, Math.Min(MaxDragSpeed * PSSCommon.Time.FrameTime, moveOffset));
					MaxDragSpeed *= 1.2f;
					if (MaxDragSpeed > 60.0f)
					{
						MaxDragSpeed = 0;
					}
				}

				// While any slider is dragged, every idle slider's end-hit count restarts.
				foreach (Entity E in World.AllEntities)
				{
					if (E is GameSlider)
					{
						GameSlider S = (GameSlider)E;
						if (S.DraggingTouch == null)
						{
							S.HitEndCount = 0;
						}
					}
				}

				// The unclamped offset is kept so pushing beyond a limit can be told apart from a
				// move that fits.
				float original_move_offset = moveOffset;
				moveOffset = Math.Max(Math.Min(moveOffset, maxToEnd), minToEnd);

				bool InsideABallTeleport = false;
				// Movement is frozen while a ball is teleporting into this slider.
				foreach (Entity E in World.AllEntities)
				{
					if (E is Ball)
					{
						Ball B = (Ball)E;
						if (B.State == Ball.BallState.Teleporting && B.TeleportDestSlider == this)
						{
							// Even if it's a long way away from the slider, the game won't have finished checking
							// which slider the ball is moving to - so we'll get mega-quick movements if we try to teleport it here.
							InsideABallTeleport = true;
						}
					}
				}

				bool CameAdjacent = false;
				if (!InsideABallTeleport)
				{
					// Post-multiplying moves along the slider's own AxisX, not world X.
					Matrix *= Matrix4.Translation(new Vector3(moveOffset, 0, 0));
					// Pushing past the limit towards an exploding neighbour starts the drag-speed
					// cap below.
					if (original_move_offset > maxToEnd && AdjacentExplodingSliderRight != null)
					{
						CameAdjacent = true;
					}
					else if (original_move_offset < minToEnd && AdjacentExplodingSliderLeft != null)
					{
						CameAdjacent = true;
					}
					// Zeroing MoveSpeedSq after a hit stops the bump from repeating each frame
					// while the player keeps pushing.
					if ((original_move_offset > maxToEnd || original_move_offset < minToEnd) && MoveSpeedSq > 0.000001f)
					{
						HitEndLimit(original_move_offset > maxToEnd);
						MoveSpeedSq = 0;
					}
					else
					{
						// Velocity is measured from the actual matrix change, so clamped moves
						// count only what really happened.
						MoveSpeedSq = (Matrix.AxisW - axis_w).LengthSquared() / PSSCommon.Time.FrameTime;
					}

					// Rear-layer Underwater bars moving faster than 0.15 (0.0225 squared) may
					// spawn a bubble, with a 1-in-8 chance, or always when no bubble exists, while
					// fewer than 12 exist.
					if (MoveSpeedSq > 0.0225f && !InFront && Assets.Level.Theme == "Underwater" && Bubble.BubbleCount < 12)
					{
						if (PSSCommon.HSSystem.GenericPRNG.Next() % 8 == 0 || Bubble.BubbleCount == 0)
						{
							// X^4 packs samples near 0, and flipping it for negative moves puts
							// them near the far end; either way bubbles gather at the trailing
							// end.
							float X = (float)PSSCommon.HSSystem.GenericPRNG.NextDouble();
							X = X * X * X * X;
							if (moveOffset < 0)
							{
								X = 1.0f - X;
							}
							X *= Length - 0.5f;
							new Bubble(
								World,
								Matrix.AxisW + Matrix.AxisY * 0.5f + Matrix.AxisZ * ((float)PSSCommon.HSSystem.GenericPRNG.NextDouble() * -0.5f) + Matrix.AxisX * X,
								moveOffset / Time.FrameTime * 0.02f * (float)PSSCommon.HSSystem.GenericPRNG.NextDouble(),
								0,
								false);
						}
					}

					// Play a sliding sound. For space we base this on our speed, for normal we base it on if we're dragging.
					float minSpeed = 1.0f;
					// Space and Ice scale the swoosh by speed: MoveSpeedSq 0.25 gives 0.4 +
					// 0.6*0.5 = 0.7, capped at 1; they also lower the start threshold from 1 to
					// 0.1 or 0.5.
					float scalar = 1.0f;
					if (Assets.Level.Theme == "Space")
					{
						minSpeed = 0.1f;
						scalar = System.Math.Min(1.0f, 0.4f + 0.6f * (float)Math.Sqrt(MoveSpeedSq));
					}
					else if (Assets.Level.Theme == "Ice")
					{
						minSpeed = 0.5f;
						scalar = System.Math.Min(1.0f, 0.4f + 0.6f * (float)Math.Sqrt(MoveSpeedSq));
					}

					if (MoveSpeedSq > minSpeed * minSpeed)
					{
						// A swoosh already playing is kept and pulled out of any fade instead of
						// being restarted.
						if (swooshSound != null)
						{
							// make sure it's not fading out now!
							swooshSound.StopFadeOut();
						}
						else
						{
							// Backward motion prefers SwooshBack and falls back to Swoosh when
							// that sound is missing.
							if (moveOffset < 0)
							{
								swooshSound = PlaySound(SliderSounds.SwooshBack, false);
							}
							if (swooshSound == null)
							{
								swooshSound = PlaySound(SliderSounds.Swoosh, false);
							}
							if (swooshSound != null)
							{
								swooshVolume = swooshSound.Volume;
							}
						}
					}
					if (swooshSound != null)
					{
						// While fading out, the volume is further scaled by the remaining fraction
						// FadeTime/FadeTimeTotal.
						swooshSound.Volume = scalar * swooshVolume * (swooshSound.IsFadingOut() ? swooshSound.FadeTime / swooshSound.FadeTimeTotal : 1.0f);
					}
				}

				// Uses the clamped offset, so touch motion beyond a limit builds up as offset
				// instead of being lost.
				DragInitialWorldPoint += Matrix.AxisX * moveOffset;

				// Pushing into an exploding neighbour restarts the cap at 3 units per second, so
				// the bar creeps after it as it clears.
				if (CameAdjacent && DraggingTouch != null && DraggingTouch.Active)
				{
					MaxDragSpeed = 3.0f;
				}

				float offsetWorldTouchPointLengthSq = offsetWorldTouchPoint.LengthSquared();
				// If we've dragged more than a certain distance, then we'll stop dragging all sliders who have dragged less than us.
				float distanceToStopOtherDraggerSq = 0.25f;
				// 0.25 units squared gives 0.0625; the same threshold is used again for the
				// fragile shatter distance.
				distanceToStopOtherDraggerSq *= distanceToStopOtherDraggerSq;
				// Once the touch has strayed over 0.25 units, this slider lets go if another
				// slider holding the same touch has done at least as much work.
				if (offsetWorldTouchPointLengthSq > distanceToStopOtherDraggerSq)
				{
					foreach (Entity E in World.AllEntities)
					{
						if (E is GameSlider && E != this)
						{
							GameSlider S = (GameSlider)E;
							if (S.DraggingTouch == DraggingTouch && S.DragEffectiveness >= DragEffectiveness)
							{
								DraggingTouch = null;
							}
						}
					}
				}
				// Checked only if this slider still holds the touch after the hand-off test.
				if (Type == SliderType.Fragile && DraggingTouch != null)
				{
					// If I've been moved a certain distance, then we'll break!
					if (SliderMovesLeft <= 0)
					{
						// Distance is measured from where this drag began, not from the last slot.
						float distSq = (Matrix.ColumnW.Xyz - CurrentMoveStartPosition).LengthSquared();
						if (distSq > distanceToStopOtherDraggerSq)
						{
							ShatterSlider();
						}
						else
						{
							// Wobble grows as the bar nears breaking: distSq 0.03 scales it by 1 +
							// 0.03/0.0625, about 1.48.
							WobbleOffset *= 1.0f + (distSq / distanceToStopOtherDraggerSq);
						}
					}
				}
			}
			else if (!Exploding)
			{
				// Snap back to the grid
				SnapToGrid();

				// Check for having changed slot, to remove one from our move counter
				UpdateMoveCount();
			}

			// Signed speed along the bar's own axis, used for the steam direction.
			float moveSpeed = (Matrix.AxisW - axis_w).Dot(Matrix.AxisX) / PSSCommon.Time.FrameTime;

			if (Assets.Level.Theme == "Space")
			{
				// Play steam sounds
				float amountToPlayAt = moveSpeed;
				GameScene gs = HSScene.GetActiveScene() as GameScene;
				// The chance grows with speed: at speed 1.2 the test passes about half the time,
				// and at 2.4 or more every frame.
				if (Math.Abs(amountToPlayAt) > (float)PSSCommon.HSSystem.GenericPRNG.NextDouble() * 2.4f && gs != null)
				{
					// Steam comes from the trailing end, at one particle above and one below the
					// bar, and is pushed against the direction of motion.
					float xOffset = amountToPlayAt < 0 ? (Length - 0.5f) : -0.5f;
					float yOffset = 0.2f;
					if (!InFront && Length == 4 && amountToPlayAt < 0)
					{
						yOffset = 0.0f;
					}
					if (InFront || Type == SliderType.Fragile)
					{
						yOffset = 0.4f;
					}
					Vector3 offset = Matrix.AxisW + Matrix.AxisX * xOffset + Matrix.AxisY * yOffset;
					gs.steamParticleSystem.SpawnParticles(offset, 1, 
						(amountToPlayAt < 0 ? 1 : -1) * 0.01f * Matrix.AxisX);

					offset = Matrix.AxisW + Matrix.AxisX * xOffset - Matrix.AxisY * yOffset;
					gs.steamParticleSystem.SpawnParticles(offset, 1,
						(amountToPlayAt < 0 ? 1 : -1) * 0.01f * Matrix.AxisX);
				}
			}

			PrevMoveSpeed = moveSpeed;

			// Occupants are placed from the wobbled matrix, one slot width apart, so balls shake
			// with a fragile bar.
			Sce.PlayStation.Core.Matrix4 mtx = Matrix;
			mtx.ColumnW += new Vector4(WobbleOffset, 0);
			for (int i = 0; i < Length; i++)
			{
				if (Slots[i].Occupant != null)
				{
					Slots[i].Occupant.UpdateSlotPos(ref mtx);
				}
				mtx.ColumnW += mtx.ColumnX * Level.SlotWidth;
			}

			if (Exploding)
			{
				// Increase the explosion timer
				float ExplodeTimeScalar = ExplosionIsForShatter ? 1.5f : 2.5f;
				// Growth speeds up as it goes, by 1% of the timer each frame, with the base rate
				// taking about 1.5 s for a shatter and 2.5 s otherwise.
				ExplosionTimer += ExplosionTimer * 0.01f + Time.FrameTime / ExplodeTimeScalar;
				float radius = MinExplosionRadius + ExplosionTimer * (MaxExplosionRadius - MinExplosionRadius);
				float radiusSq = radius * radius;

				// Kind of like making sure corners of the polygon are inside the circle
				float rad = 0;
				// Distances squared
				rad = Math.Max(rad, (Matrix.AxisW + Matrix.AxisX * (Length - 1 + 0.5f) + Matrix.AxisY * 0.5f - ExplosionCentre).LengthSquared());
				// Together with the line above, finds the farthest of the bar rectangle's four
				// corners from the centre; the explosion may finish once its circle covers all of
				// them.
				rad = Math.Max(rad, (Matrix.AxisW + Matrix.AxisX * (Length - 1 + 0.5f) - Matrix.AxisY * 0.5f - ExplosionCentre).LengthSquared());
				rad = Math.Max(rad, (Matrix.AxisW + Matrix.AxisX * (-0.5f) + Matrix.AxisY * 0.5f - ExplosionCentre).LengthSquared());
				rad = Math.Max(rad, (Matrix.AxisW + Matrix.AxisX * (-0.5f) - Matrix.AxisY * 0.5f - ExplosionCentre).LengthSquared());

				// Finishing clamps the timer to 1 and marks the slider to die.
				if (ExplosionTimer > 1.0f || radiusSq > rad)
				{
					ExplosionTimer = 1.0f;
					GameScene gs = HSScene.GetActiveScene() as GameScene;
					// On the stage with world index 5 and stage index 4, destroying an open Switch
					// slot fails the stage.
					if (gs != null && gs.GetStageIndex().world_index == 5 && gs.GetStageIndex().stage_index == 4)
					{
						// Check we haven't lost a switch
						for (int i = 0; i < Length; i++)
						{
							if (Slots[i].Open && Slots[i].Type == SlotType.Switch)
							{
								gs.FailStage("%LEVEL_SWITCH_DESTROYED%");
								break;
							}
						}
					}
					ShouldDie = true;
				}

				// Release any balls that our explosion covers
				GameScene gscene = HSScene.GetActiveScene() as GameScene;
				if (gscene != null)
				{
					for (int i = 0; i < Length; i++)
					{
						if (Slots[i].Occupant != null)
						{
							// Each ball is tested a quarter unit along the gravity sign from its
							// slot centre.
							Sce.PlayStation.Core.Vector3 pos = Matrix.AxisW + Matrix.AxisX * i + (float)Math.Sign(Ball.gravityStrength) * Sce.PlayStation.Core.Vector3.UnitY * 0.25f;

							// Balls inside the radius are released, and on the dying frame every
							// remaining ball is.
							if (ShouldDie || (ExplosionCentre - pos).LengthSquared() < radiusSq)
							{
								Slots[i].Occupant.RemoveFromSlot();
							}
						}
					}

					// Sparkle a smaller circle
					Sce.PlayStation.Core.Vector3 min, max;
					// The bar's local bounds are turned into world bounds for placing particles.
					GetBoundingBox(out min, out max);
					Matrix4 mat = Matrix;
					Utils.TransformBounds(ref min, ref max, ref mat);
					Vector3 avgPos = (min + max) * 0.5f;

					float maxDist = MinExplosionRadius + ExplosionTimer * (MaxExplosionRadius - MinExplosionRadius);

					// When the centre lies outside the bar, the strips cross the axis on which the
					// bar is farther from the centre; when inside, back bars use X strips and
					// front bars Y strips.
					bool UseXBoundsForCircle = false;
					if (ExplosionCentre.X < min.X || ExplosionCentre.Y < min.Y ||
						ExplosionCentre.X > max.X || ExplosionCentre.Y > max.Y)
					{
						// Centre isn't ON the rect, so figure out whether to use the X or the Y crossing point for the circle
						Vector3 div = ExplosionCentre - avgPos;
						UseXBoundsForCircle = Math.Abs(div.X) > Math.Abs(div.Y);
					}
					else
					{
						UseXBoundsForCircle = !InFront;
					}

					// Builds two strips 0.1 wide, at the centre minus and plus the radius,
					// spanning the bar along the other axis.
					Vector3[] rectStarts = new Vector3[2], rectEnds = new Vector3[2];
					rectStarts[0].Z = min.Z;
					rectStarts[1].Z = min.Z;
					rectEnds[0].Z = max.Z;
					rectEnds[1].Z = max.Z;
					if (UseXBoundsForCircle)
					{
						rectStarts[0].X = ExplosionCentre.X - maxDist;
						rectStarts[0].Y = min.Y;
						rectEnds[0].X = rectStarts[0].X + 0.1f;
						rectEnds[0].Y = max.Y;

						rectStarts[1].X = ExplosionCentre.X + maxDist;
						rectStarts[1].Y = min.Y;
						rectEnds[1].X = rectStarts[1].X + 0.1f;
						rectEnds[1].Y = max.Y;
					}
					else
					{
						rectStarts[0].X = min.X;
						rectStarts[0].Y = ExplosionCentre.Y - maxDist;
						rectEnds[0].X = max.X;
						rectEnds[0].Y = rectStarts[0].Y + 0.1f;

						rectStarts[1].X = min.X;
						rectStarts[1].Y = ExplosionCentre.Y + maxDist;
						rectEnds[1].X = max.X;
						rectEnds[1].Y = rectStarts[1].Y + 0.1f;
					}

					for (int i = 0; i < 2; i++)
					{
						// If either rect is entirely outside the bar (with a small overhang), just ignore it!
						PSSCommon.Utils.ClipBounds(ref rectStarts[i], ref rectEnds[i], min, max);
						// A strip clipped to nothing, because the circle edge is off the bar,
						// spawns no particles.
						if (rectEnds[i].X > rectStarts[i].X && rectEnds[i].Y > rectStarts[i].Y && rectEnds[i].Z > rectStarts[i].Z)
						{
							// Two particles per strip per frame: dust for a shatter, sparks
							// otherwise.
							for (int j = 0; j < 2; j++)
							{
								Vector3 position = new Vector3(
									rectStarts[i].X + (float)prng.NextDouble() * (rectEnds[i].X - rectStarts[i].X),
									rectStarts[i].Y + (float)prng.NextDouble() * (rectEnds[i].Y - rectStarts[i].Y),
									rectStarts[i].Z + (float)prng.NextDouble() * (rectEnds[i].Z - rectStarts[i].Z)
									);
								if (ExplosionIsForShatter)
								{
									gscene.dustParticleSystem.SpawnParticles(position, 1);
								}
								else
								{
									gscene.sparkParticleSystem.SpawnParticles(position, 1);
								}
							}
						}
					}
				}
				QueueRedraw();
			}
		}

		/// <summary>
		/// Eases the bar to the nearest slot. With a slot width of 1 at 2.3, the error is 0.3, so
		/// it moves -0.03 on a 60 fps frame; at 2.8 the error wraps to -0.2 and it moves +0.02
		/// towards 3.
		/// </summary>
		public virtual void SnapToGrid()
		{
			float slot = (Matrix.ColumnW.Xyz).Dot(Matrix.ColumnX.Xyz);
			slot /= Level.SlotWidth;

			slot -= (float)Math.Floor(slot);
			if (slot > 0.5f)
			{
				slot -= 1.0f;
			}
			slot *= Level.SlotWidth;

			float translate_offset = -slot * 0.1f;
			// The 10% step is scaled by frame time relative to 60 fps, at most 3x, so slow frames
			// do not overshoot.
			translate_offset *= Math.Min(3, Time.FrameTime * 60.0f);
			// Once the step is tiny, it jumps by the whole error so the bar lands exactly on the
			// grid.
			if (Math.Abs(translate_offset) < 0.001f)
			{
				translate_offset = -slot;
			}
			if (Math.Abs(translate_offset) > 0.001f)
			{
				Matrix *= Matrix4.Translation(new Vector3(translate_offset, 0, 0));
				float minToEnd, maxToEnd;
				// Recomputed only to refresh the hole limits while moving; the bounds themselves
				// are unused.
				GetSliderMovementBounds(Matrix, out minToEnd, out maxToEnd);
			}
			else
			{
				// A settled bar clears its hole limits, so RenderHoleStops shows no warnings.
				HoleXMin = -100.0f;
				HoleXMax = 100.0f;
			}
		}

		/// <summary>
		/// How far the slider at mat may move back (x_min, at most 0) and on (x_max, at least 0) along
		/// its AxisX: another slider on the same layer and line may not be overlapped, open slots may
		/// not leave the grid (HoleXMin and HoleXMax hold that limit), and a ball in a slot is not
		/// carried across a barrier on the same layer.
		/// </summary>
		public virtual void GetSliderMovementBounds(Matrix4 mat, out float x_min, out float x_max)
		{
			// Plus or minus 100 means unbounded.
			x_min = -100.0f;
			x_max = 100.0f;
			// Cleared each call so only the neighbours blocking it now count.
			AdjacentExplodingSliderLeft = null;
			AdjacentExplodingSliderRight = null;
			Vector3 axis = mat.AxisX, across = mat.AxisY;
			float half = Level.SlotWidth * 0.5f;
			// end is the distance from slot 0's centre to the far edge of the last slot: Length 3
			// and width 1 give 2.5.
			float end = Level.SlotWidth * (Length - 0.5f);

			HoleXMin = -100.0f;
			HoleXMax = 100.0f;
			// Only open slots are kept on the grid; closed slots may slide past its edge.
			for (int i = 0; i < Length; i++)
			{
				if (!Slots[i].Open)
					continue;
				Vector3 p = mat.AxisW + axis * (i * Level.SlotWidth);
				// The grid's cells run from x = 0 to GridWidth-1 and y = 0 down to -(GridHeight-1).
				LimitToRange(p.X, axis.X, 0, (Settings.GridWidth - 1) * Settings.GridCellSize);
				LimitToRange(p.Y, axis.Y, -(Settings.GridHeight - 1) * Settings.GridCellSize, 0);
			}
			x_min = Math.Max(x_min, HoleXMin);
			x_max = Math.Min(x_max, HoleXMax);

			foreach (Entity E in World.AllEntities)
			{
				GameSlider S = E as GameSlider;
				// A neighbour blocks only if it is on the same layer, roughly parallel (axis dot
				// above 0.5) and within half a slot across the line.
				if (S != null && S != this && !S.ShouldDie && S.InFront == InFront && Math.Abs(S.Matrix.AxisX.Dot(axis)) > 0.5f
					&& Math.Abs((S.Matrix.AxisW - mat.AxisW).Dot(across)) < half)
				{
					// The other slider's extent along this axis, from its two end slots.
					float a = (S.Matrix.AxisW - mat.AxisW).Dot(axis);
					// a and b are its end-slot centres along this axis, and lo and hi its padded
					// edges.
					float b = (S.Matrix.AxisW + S.Matrix.AxisX * (Level.SlotWidth * (S.Length - 1)) - mat.AxisW).Dot(axis);
					float lo = Math.Min(a, b) - half, hi = Math.Max(a, b) + half;
					// A neighbour ahead leaves a gap of lo - end. With end 1.5 and its first slot
					// at 4, lo is 3.5 and the bar may move 2; only the nearest one wins.
					if (lo >= end - 0.01f && lo - end < x_max)
					{
						x_max = lo - end;
						AdjacentExplodingSliderRight = S.Exploding ? S : null;
					}
					else if (hi <= -half + 0.01f && hi + half > x_min)
					{
						// A neighbour behind with its last slot at -3 has hi -2.5, so the bar may
						// move back to -2.
						x_min = hi + half;
						AdjacentExplodingSliderLeft = S.Exploding ? S : null;
					}
				}
				Barrier B = E as Barrier;
				// A barrier only stops slots holding a ball, and only when the barrier lies within
				// half a slot across that slot's line.
				if (B != null && B.InFront == InFront && Math.Abs(B.Matrix.AxisX.Dot(axis)) > 0.5f)
				{
					for (int i = 0; i < Length; i++)
					{
						if (Slots[i].Occupant == null)
							continue;
						Vector3 d = B.Matrix.AxisW - (mat.AxisW + axis * (i * Level.SlotWidth));
						if (Math.Abs(d.Dot(B.Matrix.AxisY)) >= half)
							continue;
						// A barrier 2 ahead of an occupied slot with half 0.5 allows a move of 1.5
						// towards it.
						float f = d.Dot(axis);
						if (f > 0)
							x_max = Math.Min(x_max, f - half);
						else
							x_min = Math.Max(x_min, f + half);
					}
				}
			}
			// Clamped so the limits never demand a move, even when the bar already overlaps
			// something.
			x_min = Math.Min(0, x_min);
			x_max = Math.Max(0, x_max);
		}

		/// <summary>Narrows HoleXMin/HoleXMax so coordinate c, moving by d a unit along the axis, stays in [lo, hi].</summary>
		private void LimitToRange(float c, float d, float lo, float hi)
		{
			// An axis component under 0.5 means the bar runs across this coordinate, so moving
			// does not change it.
			if (Math.Abs(d) < 0.5f)
				return;
			// t1 and t2 are the offsets that bring c to lo and hi. For c=1, d=1, lo=0, hi=4 they
			// are -1 and 3; with d=-1 they swap, and min/max handle that.
			float t1 = (lo - c) / d, t2 = (hi - c) / d;
			HoleXMin = Math.Max(HoleXMin, Math.Min(t1, t2));
			HoleXMax = Math.Min(HoleXMax, Math.Max(t1, t2));
		}

		public int GetSlotForPoint(ref Sce.PlayStation.Core.Vector3 point)
		{
			// Works in slider-local space, so it holds for rotated front-layer bars too.
			Sce.PlayStation.Core.Matrix4 inverse_mat = Matrix.Inverse();
			Sce.PlayStation.Core.Vector3 local_point = inverse_mat.TransformPoint(point);

			float slot = Level.SlotWidth;
			float verticalsize = Level.SlotWidth;

			// The point must lie within half a slot width above or below the bar's centre line.
			if (local_point.Y > verticalsize * 0.5f || local_point.Y < -verticalsize * 0.5f)
			{
				return -1;
			}

			// Rounds to the nearest slot centre: a local X from -0.5 to 0.5 widths gives 0, and
			// 1.4 widths gives floor(1.9) = 1.
			int index = (int)(Math.Floor((local_point.X) / slot + 0.5));
			if (index < 0 || index >= Length)
			{
				return -1;
			}

			return index;
		}

		/// <summary>
		/// A fragile bar with no moves left shatters if any slot's occupant changed since the frame
		/// began; after that, slot changes are counted as usual.
		/// </summary>
		public void Tip()
		{
			if (Type == SliderType.Fragile && SliderMovesLeft <= 0) // Might need to break
			{
				for (int i = 0; i < Length; i++)
				{
					if (Slots[i].OccupantAtStartOfFrame != Slots[i].Occupant)
					{
						ShatterSlider();
						break;
					}
				}
			}

			UpdateMoveCount();
		}

		public void ShatterSlider()
		{
			Sce.PlayStation.Core.Vector3 min, max;
			GetBoundingBox(out min, out max);
			// Transforms only the two corners, which are true world bounds while the bar is not
			// rotated.
			min = Matrix.TransformPoint(min);
			max = Matrix.TransformPoint(max);

			Sce.PlayStation.Core.Vector3 avg;
			avg = (min + max) * 0.5f;

			// The band is 1.5 times the bar's height, centred on it.
			float height = (max.Y - min.Y) * 1.5f;
			float radius = 10.0f;

			// A circle of radius 10 centred 10 below the bar sweeps upward across it almost as a
			// straight edge. With an unrotated local height of 0.8, the band is 1.2, and the
			// radius runs from 9.4 to 10.6.
			ShatterSlider(avg - new Vector3(0, radius, 0), radius - height * 0.5f, radius + height * 0.5f, true);
		}

		/// <summary>
		/// Only sounds not already fading are faded here; clearing the handles stops Simulate from
		/// touching them again.
		/// </summary>
		public void StopSounds()
		{
			if (rumbleSound != null && !rumbleSound.IsFadingOut())
			{
				rumbleSound.FadeOut(0.1f);
				rumbleSound = null;
			}
			if (swooshSound != null && !swooshSound.IsFadingOut())
			{
				swooshSound.FadeOut(0.1f);
				swooshSound = null;
			}
		}

		/// <summary>
		/// Only starts the effect: Simulate grows the radius, releases balls, spawns particles and
		/// finally sets ShouldDie. forShatter picks the break sounds, dust, a faster timer and a
		/// different mask colour.
		/// </summary>
		public void ShatterSlider(Vector3 explosionCentre, float minExplosionRadius, float maxExplosionRadius, bool forShatter)
		{
			if (forShatter)
			{
				PlaySound(SliderSounds.Break, false);
				Assets.Common.BarDisintegrateSound.PlayOneShot(false);
			}

			StopSounds();

			Exploding = true;
			ExplosionCentre = explosionCentre;
			MinExplosionRadius = minExplosionRadius;
			MaxExplosionRadius = maxExplosionRadius;
			ExplosionIsForShatter = forShatter;
		}


		#region Drawing

		/// <summary>
		/// While dragging, ArrowFade climbs slowly (1 per second) to 0.2, then ten times faster to
		/// 1; after release it drops at 4 per second. Arrows appear only at 0.2 or more.
		/// </summary>
		public void RenderArrows()
		{
			if (!ShowSlideArrows)
			{
				return;
			}
			if (DraggingTouch != null)
			{
				if (ArrowFade < 0.2f)
				{
					ArrowFade = System.Math.Min(0.2f, ArrowFade + PSSCommon.Time.FrameTime);
				}
				else
				{
					ArrowFade = System.Math.Min(1.0f, ArrowFade + PSSCommon.Time.FrameTime * 10.0f);
				}
			}
			else
			{
				ArrowFade = System.Math.Max(0.0f, ArrowFade - PSSCommon.Time.FrameTime * 4.0f);
			}
			if (ArrowFade >= 0.2f)
			{
				ArrowAnimTime += PSSCommon.Time.FrameTime;
				float visibility = ArrowFade;
				float minToEnd, maxToEnd;
				GetSliderMovementBounds(Matrix, out minToEnd, out maxToEnd);

				// Bounce up-and-down while being dragged
				float slideScale = 0.75f + (float)Math.Sin(ArrowAnimTime * 10.0f) * 0.05f;

				// An arrow shows only with room to move on that side; its alpha follows the room,
				// so 0.2 units of room gives (0.2-0.1)*4 = 0.4.
				if (maxToEnd > 0.1f)
				{
					Matrix4 mat = Matrix;

					mat.AxisX *= 0.8f;
					mat.AxisY *= 0.8f;
					// One world coordinate is pinned to the drag start, so the arrows stay level
					// with the finger rather than the bar's end.
					if (InFront)
					{
						// Force Y to be only the initial drag point's Y
						mat.AxisW = new Vector3(mat.AxisW.X, DragInitialWorldPoint.Y, mat.AxisW.Z);
					}
					else
					{
						// Force X to be only the initial drag point's X
						mat.AxisW = new Vector3(DragInitialWorldPoint.X, mat.AxisW.Y, mat.AxisW.Z);
					}
					mat.AxisW += Matrix.AxisX * slideScale;
					mat.AxisW += Vector3.UnitZ * 0.5f;
					// Alpha goes in the top byte of the colour, with the low 24 bits fixed.
					visibility  = System.Math.Min(System.Math.Abs((maxToEnd - 0.1f) * 4.0f), ArrowFade);
					GameScene.Draw3DTexture(ref mat,
						Assets.Common.FEBarTextures[12],
						(((uint)(visibility * 255)) << 24) | 0x00FFFFFF);
				}

				if (minToEnd < -0.1f)
				{
					// The back arrow is the same texture turned half a turn.
					var rot = Matrix4.RotationZ(PhysicsConstants.Pi);
					Matrix4 mat = Matrix;

					mat.AxisX *= 0.8f;
					mat.AxisY *= 0.8f;
					mat *= rot;
					if (InFront)
					{
						// Force Y to be only the initial drag point's Y
						mat.AxisW = new Vector3(mat.AxisW.X, DragInitialWorldPoint.Y, mat.AxisW.Z);
					}
					else
					{
						// Force X to be only the initial drag point's X
						mat.AxisW = new Vector3(DragInitialWorldPoint.X, mat.AxisW.Y, mat.AxisW.Z);
					}
					mat.AxisW += Matrix.AxisX * -slideScale;
					mat.AxisW += Vector3.UnitZ * 0.5f;
					visibility = System.Math.Min(System.Math.Abs((minToEnd + 0.1f) * 4.0f), ArrowFade);
					GameScene.Draw3DTexture(ref mat,
						Assets.Common.FEBarTextures[12],
						(((uint)(visibility * 255)) << 24) | 0x00FFFFFF);
				}
			}
			else
			{
				ArrowAnimTime = 0.0f;
			}
		}

		/// <summary>
		/// A warning fades in as a hole limit nears zero; alpha is squared, so HoleXMin -0.05 gives
		/// 0.5 and then 0.25, and limits beyond 0.07 hide it.
		/// </summary>
		public void RenderHoleStops()
		{
			// Render a warning at each side that a hole exists!
			if (HoleXMin > -0.07f)
			{
				float alpha = System.Math.Max(0.0f, System.Math.Min(1.0f, 1.0f - System.Math.Abs(HoleXMin * 10.0f)));
				alpha = alpha * alpha;

				Matrix4 offsetMatrix = Matrix4.Translation(-0.43f, Matrix.AxisW.Y, (Matrix.AxisW.Z + 0.25f));
				offsetMatrix.AxisX *= 0.8f;
				offsetMatrix.AxisY *= 0.8f;
				if (InFront)
				{
					// Front bars get the sprite turned a quarter turn by swapping axes.
					offsetMatrix.AxisW = new Vector3(Matrix.AxisW.X, 0.43f, (Matrix.AxisW.Z + 0.25f));
					Vector3 vec = offsetMatrix.AxisX;
					offsetMatrix.AxisX = -offsetMatrix.AxisY;
					offsetMatrix.AxisY = vec;
				}
				GameScene.Draw3DTexture(ref offsetMatrix,
					Assets.Common.FEBarTextures[14],
					(((uint)(alpha * 255)) << 24) | 0x00FFFFFF);
			}
			if (HoleXMax < 0.07f)
			{
				float alpha = System.Math.Max(0.0f, System.Math.Min(1.0f, 1.0f - System.Math.Abs(HoleXMax * 10.0f)));
				alpha = alpha * alpha;

				Matrix4 offsetMatrix = Matrix4.Translation(5.43f, Matrix.AxisW.Y, (Matrix.AxisW.Z + 0.25f));
				offsetMatrix.AxisX *= 0.8f;
				offsetMatrix.AxisY *= 0.8f;
				// Negating AxisX mirrors the far-side sprite to face the other way.
				offsetMatrix.AxisX *= -1.0f;
				if (InFront)
				{
					offsetMatrix.AxisW = new Vector3(Matrix.AxisW.X, 
						-2.43f, 
						(Matrix.AxisW.Z + 0.25f));
					Vector3 vec = offsetMatrix.AxisX;
					offsetMatrix.AxisX = offsetMatrix.AxisY;
					offsetMatrix.AxisY = -vec;
				}
				GameScene.Draw3DTexture(ref offsetMatrix,
					Assets.Common.FEBarTextures[14],
					(((uint)(alpha * 255)) << 24) | 0x00FFFFFF);
			}
		}

		/// <summary>
		/// Lighting is sampled at the bar's origin and shared by every part drawn.
		/// </summary>
		public override void Render()
		{
			base.Render();
			var setup = PSSCommon.LightManager.GetLightSetup(World, Matrix.ColumnW.Xyz);

			RenderBarLit(setup);
		}

		/// <summary>
		/// Draws per-slot holes first, then the body, glow strips and fragile lights; all use the
		/// same delegates, so explosion masking and layer hiding apply throughout.
		/// </summary>
		public void RenderBarLit(PSSCommon.LightManager.LightSetup setup)
		{
			Sce.PlayStation.Core.Matrix4 mtx = Matrix;
			PSSCommon.LightManager.LightSetup lightSetup = setup;
			// On Ice, movable bars are drawn unlit; warp, switch and door parts below still use
			// setup.
			if (Type != SliderType.Immovable && Assets.Level.Theme == "Ice")
			{
				lightSetup = PSSCommon.LightManager.GetNoLightingSetup();
			}

			if (Type == SliderType.Fragile)
			{
				mtx.ColumnW += new Vector4(WobbleOffset, 0);
			}

			// Render the bar itself - don't render the holes yet, coz we need to render them individually because of the open/close animation frames
			PSSCommon.Model[] barModels = null;
			PSSCommon.Model holeModel = null;
			switch (Type)
			{
				case SliderType.Immovable: 
					barModels = Assets.Level.ImmobileSliders; 
					break;
				case SliderType.Fragile:
					barModels = InFront ? Assets.Level.VerticalSliders : Assets.Level.FragileHorizontalSliders;
					holeModel = InFront ? Assets.Level.VerticalSliderHole : Assets.Level.FragileHorizontalSliderHole;
					break;
				case SliderType.Normal:
					// Nothing changes
					break;
			}
			// With no themed set, or a null first entry, the plain vertical or horizontal models
			// are used.
			if (barModels == null || barModels[0] == null)
			{
				barModels = InFront ? Assets.Level.VerticalSliders : Assets.Level.HorizontalSliders;
			}
			if (holeModel == null)
			{
				holeModel = InFront ? Assets.Level.VerticalSliderHole : Assets.Level.HorizontalSliderHole;
			}

			// Doors
			PSSCommon.Model holeCutoutModel = InFront ? Assets.Level.VerticalSliderHoleCutout : Assets.Level.HorizontalSliderHoleCutout;

			// While exploding, each part's shader is swapped for its masking variant, and unknown
			// shaders fall back to the plain one with a warning.
			PSSCommon.Model.CustomShaderSelectionDelegate onShaderSelect = delegate(PSSCommon.Model.ModelPart part, PSSCommon.Shader shader)
			{
				// If we're currently exploding, use a shader that will mask it out!
				// We have to call these for all instances, because other sliders in the level might also be exploding
				if (Exploding)
				{
					if (shader == PSSCommon.Shaders.Standard3D)
					{
						shader = Assets.Common.ExplodingSliderShader;
					}
					else if (shader == PSSCommon.Shaders.Standard3DAO)
					{
						shader = Assets.Common.ExplodingSliderShaderAO;
					}
					else
					{
						Console.WriteLine("Warning: Exploding slider wanted shader " + shader + ", which I don't have a explosion variant for!");
						shader = Assets.Common.ExplodingSliderShader;
					}
				}
				return shader;
			};

			// Fragile bars hide _top below 3 moves, _middle below 2 and _bottom below 1; while
			// exploding, the circle and its radii are passed to the masking shader.
			PSSCommon.Model.CustomRenderDelegate onCustomRender = delegate(PSSCommon.Model.ModelPart part)
			{
				// Hide the layers that have already cracked away
				if (Type == SliderType.Fragile)
				{
					if (part.Name.EndsWith("_top") && SliderMovesLeft < 3)
					{
						return false;
					}
					if (part.Name.EndsWith("_middle") && SliderMovesLeft < 2)
					{
						return false;
					}
					if (part.Name.EndsWith("_bottom") && SliderMovesLeft < 1)
					{
						return false;
					}
				}

				if (Exploding)
				{
					float radius = MinExplosionRadius + ExplosionTimer * (MaxExplosionRadius - MinExplosionRadius);
					float radiusSq = radius * radius;
					float minRadiusSq = MinExplosionRadius * MinExplosionRadius;

					uint colour = ExplosionIsForShatter ? 0xFF000000u : 0xFF00FFFFu;
					// The fourth component carries radiusSq minus minRadiusSq, and UserFloat0 the
					// squared minimum radius.
					PSSCommon.Shader.ActiveShader.SetUniform(PSSCommon.Shader.ShaderUniform.UserVector0, new Sce.PlayStation.Core.Vector4(ExplosionCentre, radiusSq - minRadiusSq));
					PSSCommon.Shader.ActiveShader.SetUniform(PSSCommon.Shader.ShaderUniform.UserFloat0, minRadiusSq);
					PSSCommon.Shader.ActiveShader.SetUniform(PSSCommon.Shader.ShaderUniform.DiffuseMap, 1, Assets.Common.SliderExplosionMask);
					PSSCommon.Shader.ActiveShader.SetUniformCol(PSSCommon.Shader.ShaderUniform.UserColour0, colour);
				}
				return true;
			};

			Sce.PlayStation.Core.Matrix4 barMtx = mtx;

			for (int i = 0; i < Length; i++)
			{
				// Rebuilt from the bar matrix each slot, so per-slot lifts never add up along the
				// bar.
				mtx.M43 = barMtx.M43 + 0.01f;

				if (Type == SliderType.Immovable && InFront && Assets.Level.Theme == "Neon")
				{
					mtx.M43 += 0.03f;
				}

				if (Slots[i].Open)
				{
					if (Slots[i].Type != SlotType.Normal)
					{
						if (Assets.Level.Theme == "Ice" || Assets.Level.Theme == "WhiteRoom")
						{
							// Poke out above the surface as well!
							mtx.M43 += 0.25f;
						}
					}

					if (Slots[i].Type == SlotType.Warp)
					{
						Assets.Common.WarpHoles[Slots[i].WarpIndex, 0].Render(ref mtx, setup, onShaderSelect, onCustomRender);
						Assets.Common.WarpHoles[Slots[i].WarpIndex, 1].Render(ref mtx, setup, onShaderSelect, onCustomRender);
						// Warp index 2 draws its second part again, turned half a turn; the two
						// rotations return mtx to its orientation.
						if (Slots[i].WarpIndex == 2)
						{
							mtx *= Matrix4.RotationZ(PhysicsConstants.Pi);
							Assets.Common.WarpHoles[Slots[i].WarpIndex, 1].Render(ref mtx, setup, onShaderSelect, onCustomRender);
							mtx *= Matrix4.RotationZ(PhysicsConstants.Pi);
						}
						// While the warp animates, depth writes are off and blending is additive;
						// the states are restored before the doors are drawn.
						if (Slots[i].AnimTime > 0)
						{
							PSSCommon.RenderStateManager.SetDepthWrite(false);
							// Draw a warping rect over the top
							PSSCommon.RenderStateManager.SetAdditiveBlending();
							Matrix4 animMtx = mtx;
							animMtx.AxisW += Vector3.UnitZ * 0.35f;
							// Scale to box around the hole
							animMtx.AxisX = animMtx.AxisX.Normalize() * 0.75f;
							animMtx.AxisY = animMtx.AxisY.Normalize() * 0.75f;

							// Alpha peaks at AnimTime 0.5 and is 0 at both ends.
							float warpAlpha = (float)Math.Sin(Slots[i].AnimTime * Math.PI); // Between 0 and 1
							GameScene.Draw3DTexture(ref animMtx,
								Assets.Common.GlowTextures[4],
								0x00FF5050 | ((UInt32)(warpAlpha * 255) << 24));
							GameScene.Draw3DTexture(ref animMtx,
								Assets.Common.GlowTextures[4],
								0x00FF5050 | ((UInt32)(warpAlpha * 255) << 24));

							// Draw some flashy warpiness
							PSSCommon.RenderStateManager.DisableDepthTest();
							int flashCount = 2;
							float rotOffset = 0;
							uint colour = 0x00FF8080;
							if (Slots[i].WarpIndex == 0)
							{
								flashCount = 4;
							}
							if (Slots[i].WarpIndex == 1)
							{
								rotOffset = 0.25f;
							}
							if (Slots[i].WarpIndex == 2)
							{
								flashCount = 3;
							}

							animMtx.AxisX = animMtx.AxisX.Normalize() * 0.25f;
							animMtx.AxisY = animMtx.AxisY.Normalize() * 0.95f;

							// Flashes fan out by equal steps of pi/flashCount, each placed back on
							// the slot and raised 0.35.
							animMtx = Matrix4.RotationZ(PhysicsConstants.Pi * rotOffset) * animMtx;
							for (int k = 0; k < flashCount; k++)
							{
								animMtx = Matrix4.RotationZ(PhysicsConstants.Pi * (1.0f / (float)flashCount)) * animMtx;
								animMtx.AxisW = mtx.AxisW + Vector3.UnitZ * 0.35f;
								GameScene.Draw3DTexture(ref animMtx,
									Assets.Common.GlowTextures[5],
									colour | ((UInt32)(warpAlpha * 255) << 24));
							}

							PSSCommon.RenderStateManager.SetNormalBlending();
							PSSCommon.RenderStateManager.EnableDepthTest();
							PSSCommon.RenderStateManager.SetDepthWrite(true);
						}

						// Doors
						if (holeCutoutModel != null)
						{
							Matrix4 doorMatrix = mtx;
							if (Assets.Level.Theme == "WhiteRoom")
							{
								// Poke out above the surface as well!
								doorMatrix.M43 += 0.2f;
							}
							holeCutoutModel.Render(ref doorMatrix, setup);
						}
					}
					else if (Slots[i].Type == SlotType.Switch)
					{
						// Render a fixed hole, along with a rotating circlething
						Matrix4 mtx2 = Matrix4.Identity;
						// The identity matrix with only the slot's position draws switch parts
						// unrotated by the bar.
						mtx2.AxisW = mtx.AxisW;
						float rot = Slots[i].AnimTime;
						float origRot = rot;
						Assets.Common.SwitchHole.Render(ref mtx2, setup, onShaderSelect, onCustomRender);
						// Nonlinearity! Spice it up
						if (rot > 0)
						{
							// Example remap: AnimTime 0.5 gives 0.4; at 0.05 it gives -0.14, times
							// 0.5 = -0.07, a small backswing before settling.
							rot = rot * 1.2f - 0.2f;
						}
						if (rot < 0)
						{
							rot *= System.Math.Min(1, origRot * 10.0f);
						}

						// Inverting when SwitchState is false turns the ring the other way, so it
						// rests a quarter turn from the other state.
						if (!SwitchState) // SwitchState vs DoorState as a measure of whether it's actually animated - Switch's are initialised to being raised.
						{
							rot = 1 - rot;
						}
						mtx2 *= Matrix4.RotationZ(1.5707964f * rot);
						Assets.Common.SwitchRing.Render(ref mtx2, setup, onShaderSelect, onCustomRender);
					}
					else if (Slots[i].Type == SlotType.Switchable)
					{
						// Render the iris doors, plus the socket
						Matrix4 mtx2 = Matrix4.Identity;
						mtx2.AxisW = mtx.AxisW;
						// A closed or animating door picks an iris frame from the open ratio. With
						// 10 frames, 0.35 gives frame 2, a ratio under 0.1 gives -1 and no iris,
						// and fully closed gives the last frame.
						if (Slots[i].AnimTime > 0 || !Slots[i].SwitchedOpen)
						{
							// Animate opening and shutting

							float doorOpenRatio = Slots[i].AnimTime;
							if (!Slots[i].SwitchedOpen)
							{
								doorOpenRatio = 1.0f - doorOpenRatio;
							}
							int index = System.Math.Min(Assets.Common.DoorIris.Length - 1, (int)(doorOpenRatio * Assets.Common.DoorIris.Length) - 1);
							if (index >= 0)
							{
								Assets.Common.DoorIris[index].Render(ref mtx2, setup, onShaderSelect, onCustomRender);
							}
						}
						// Render the socket
						Assets.Common.SwitchHole.Render(ref mtx2, setup, onShaderSelect, onCustomRender);
					}
					else // Normal slot
					{
						// Draw window/metal panel for each slot
						if (holeModel != null)
						{
							holeModel.Render(ref mtx, lightSetup, onShaderSelect, onCustomRender);
						}

						if (holeCutoutModel != null)
						{
							holeCutoutModel.Render(ref mtx, lightSetup);
						}
					}
				}
				// Each slot is one slot width further along the unwobbled bar axis.
				mtx.ColumnW += barMtx.ColumnX * Level.SlotWidth;
			}

			// Reset for the body, one lift above the bar origin like the slots.
			mtx = barMtx;
			mtx.M43 += 0.01f;

			if (Type == SliderType.Immovable && InFront && Assets.Level.Theme == "Neon")
			{
				mtx.M43 += 0.03f;
			}
			if (RenderFlipped)
			{
				// Turns half a turn and shifts back Length-1 slots, so the flipped body covers the
				// same slots.
				Sce.PlayStation.Core.Matrix4 rot = Matrix4.RotationZ(PhysicsConstants.Pi);
				Sce.PlayStation.Core.Vector3 off = rot.TransformVector(barMtx.AxisX * (Length - 1));
				barMtx *= rot;
				barMtx.AxisW -= off;
			}
			barMtx.AxisW += RenderOffset;
			if (OverrideMesh != null)
			{
				Matrix4 mtx2 = barMtx;
				mtx2.AxisW += OverrideMeshOffset;
				OverrideMesh.Render(ref mtx2, lightSetup, onShaderSelect, onCustomRender);
			}
			else if (Length <= barModels.Length)
			{
				barModels[Length - 1].Render(ref barMtx, lightSetup, onShaderSelect, onCustomRender);
			}
			else
			{
				// differentiated length so huge bars don't bug out to make new ones (which don't exist)
				float scale_weight = ((float)Length / (barModels.Length));
				barMtx.AxisW += barMtx.AxisX * (scale_weight - 1) * 0.5f;
				barMtx.AxisX *= scale_weight;
				barModels[barModels.Length - 1].Render(ref barMtx, lightSetup, onShaderSelect, onCustomRender);
			}

			// Glow strips go only on open Normal slots, the same slots that got holeModel above.
			if (!InFront && Assets.Level.HorizontalSliderHoleGlow != null)
			{
				for (int i = 0; i < Length; i++)
				{
					if (Slots[i].Open && Slots[i].Type == GameSlider.SlotType.Normal)
					{
						// Render a glowy strip for the hole
						Assets.Level.HorizontalSliderHoleGlow.Render(ref mtx, lightSetup, onShaderSelect, onCustomRender);
					}
					mtx.ColumnW += barMtx.ColumnX * Level.SlotWidth;
				}
			}
			else if (InFront && Assets.Level.VerticalSliderHoleGlow != null)
			{
				for (int i = 0; i < Length; i++)
				{
					if (Slots[i].Open && Slots[i].Type == GameSlider.SlotType.Normal)
					{
						// Render a glowy strip for the hole
						Assets.Level.VerticalSliderHoleGlow.Render(ref mtx, lightSetup, onShaderSelect, onCustomRender);
					}
					mtx.ColumnW += barMtx.ColumnX * Level.SlotWidth;
				}

			}

			if (Type == SliderType.Fragile)
			{
				// Render fragile traffic lights
				for (int side = 0; side < 2; side++)
				{
					Sce.PlayStation.Core.Vector3 offset = new Vector3();
					if (side == 0)
					{
						// The lights sit 0.41 slots beyond each end slot centre.
						offset = barMtx.AxisX * -0.41f * Level.SlotWidth;
					}
					else
					{
						offset = barMtx.AxisX * (Length - 1.0f + 0.41f) * Level.SlotWidth;
					}

					Sce.PlayStation.Core.Matrix4 offsetMtx = barMtx;
					offsetMtx.AxisW += offset;

					// Draw the BB holder
					if (Assets.Level.FragileTrafficLights != null)
					{
						Assets.Level.FragileTrafficLights.Render(ref offsetMtx, setup, onShaderSelect, onCustomRender);
					}

					// And glowy bits!
					offsetMtx.AxisX *= 0.2f;
					offsetMtx.AxisY *= 0.2f;
					offsetMtx.AxisZ *= 0.2f;
					offsetMtx.AxisW += new Vector3(0, 0, Assets.Level.FragileTrafficLightGlowOffset);
					offsetMtx.AxisW -= Assets.Level.FragileTrafficLightSpacing * barMtx.AxisY; // Start at the top!

					Sce.PlayStation.Core.Matrix4 glowMtx = offsetMtx;

					PSSCommon.RenderStateManager.SetDepthWrite(false);

					// Up to three glows, one per remaining move; a glow inside the explosion is
					// skipped, and one within 0.1 of its edge shrinks.
					for (int i = 0; i < 3; i++)
					{
						if (i < SliderMovesLeft)
						{
							float glowAlpha = 1.0f;
							if (Exploding)
							{
								float radius = MinExplosionRadius + ExplosionTimer * (MaxExplosionRadius - MinExplosionRadius);
								Sce.PlayStation.Core.Vector3 distance = ExplosionCentre - glowMtx.AxisW;
								float distLen = distance.Length();
								float shrinkage = distLen - radius + 0.1f;
								if (shrinkage < 0)
								{
									// If it's completely under the explosion, we don't need to render!
									continue;
								}
								if (shrinkage < 0.1f)
								{
									glowAlpha = shrinkage * 10.0f;
								}
							}
							Sce.PlayStation.Core.Matrix4 drawMtx = glowMtx;
							drawMtx.AxisX = drawMtx.AxisX.Normalize() * Assets.Level.FragileTrafficLightGlowSize * glowAlpha;
							drawMtx.AxisY = drawMtx.AxisY.Normalize() * Assets.Level.FragileTrafficLightGlowSize * glowAlpha;
							GameScene.Draw3DTexture(ref drawMtx,
								Assets.Level.FragileTrafficLightGlow,
								0xFFFFFFFF);

							glowMtx.AxisW += Assets.Level.FragileTrafficLightSpacing * barMtx.AxisY; // Become height spacing!
						}
					}
					PSSCommon.RenderStateManager.SetDepthWrite(true);
				}
			}
		}

		#endregion

		/// <summary>
		/// Refuses while the doors still lag the last switch. Otherwise it flips the shared state
		/// and restarts the animation of every Switch slot on the Bar layer, not only this
		/// slider's.
		/// </summary>
		public void ToggleSwitchState()
		{
			// Only toggle when we've resolved the door of the previous state!
			if (SwitchState != DoorState)
			{
				return;
			}

			SwitchState = !SwitchState;

			// Make sure anims update
			foreach (Entity E in World.EntitiesByLayer[(int)PSSCommon.Layers.Bar])
			{
				var sl = E as GameSlider;
				if (sl != null)
				{
					for (int i = 0; i < sl.GetLength(); i++)
					{
						if (sl.Slots[i].Type == GameSlider.SlotType.Switch)
							sl.Slots[i].AnimTime = 1;
					}
				}
			}
		}

		/// <summary>
		/// Returns true at once when the doors already match. Otherwise it copies SwitchState and
		/// flips every Switchable slot on the Bar layer, with a sound and a restarted animation;
		/// the shown code returns true on both paths.
		/// </summary>
		public bool ToggleSwitchStateDoors()
		{
			// Only toggle when we've resolved the rest of the switches in the switch group in question
			if (DoorState == SwitchState)
			{
				return true;
			}

			bool resolvedAll = true;

			DoorState = SwitchState;

			// Update switchables through their animations
			foreach (Entity E in World.EntitiesByLayer[(int)PSSCommon.Layers.Bar])
			{
				var sl = E as GameSlider;
				if (sl != null)
				{
					for (int i = 0; i < sl.GetLength(); i++)
					{
						if (sl.Slots[i].Type == GameSlider.SlotType.Switchable)
						{
							// Door opens/closes
							if (sl.Slots[i].SwitchedOpen)
							{
								sl.Slots[i].SwitchedOpen = false;
								Assets.Common.DoorSoundClose.PlayOneShot(false);
								if (sl.Slots[i].Occupant != null)
								{
									// If you're already hanging off of it, consider yourself already tipped!
									Ball B = sl.Slots[i].Occupant;
									// A ball in a closing door first tries to tip onward, and
									// falls out only if Tip returns false.
									if (!B.Tip())
									{
										// Couldn't tip anywhere, so fall out of the slot
										sl.Slots[i].Occupant.FallOut(-1);
									}
								}
							}
							else
							{
								sl.Slots[i].SwitchedOpen = true;
								Assets.Common.DoorSoundOpen.PlayOneShot(false);
							}
							sl.Slots[i].AnimTime = 1;
							sl.QueueRedraw();
						}
					}
				}
			}

			return resolvedAll;
		}

		/// <summary>
		/// Local box from half a slot before slot 0 to half a slot past the last, 0.4 deep each
		/// way; ShatterSlider and the sparkle code rely on it.
		/// </summary>
		public override void GetBoundingBox(out Sce.PlayStation.Core.Vector3 min, out Sce.PlayStation.Core.Vector3 max)
		{
			min = new Sce.PlayStation.Core.Vector3(-0.5f, -0.4f, -0.4f);
			max = new Sce.PlayStation.Core.Vector3(Level.SlotWidth * (Length - 0.5f), 0.4f, 0.4f);
		}

		/// <summary>
		/// Pads the local box to 0.6 and transforms only the two corners into world space.
		/// </summary>
		public override void GetRenderBounds(out Sce.PlayStation.Core.Vector3 min, out Sce.PlayStation.Core.Vector3 max,
			out bool coversEntireScreen, out bool boundsAre2D)
		{
			min = new Sce.PlayStation.Core.Vector3(-0.6f, -0.6f, -0.6f);
			max = new Sce.PlayStation.Core.Vector3(Level.SlotWidth * (Length - 0.4f), 0.6f, 0.6f);
			min = Matrix.TransformPoint(min);
			max = Matrix.TransformPoint(max);
			coversEntireScreen = false;
			boundsAre2D = false;
		}

		/// <summary>
		/// A touch is claimed only while no other touch holds this slider; true is returned whether
		/// or not it was claimed.
		/// </summary>
		public override bool NotifyInitialTouch(TouchManager.Touch touch)
		{
			if (DraggingTouch == null && Type != SliderType.Immovable && Draggable && !IsTransitioningOut())
			{
				DraggingTouch = touch;
				if (ShowSlideArrows)
				{
					// A tiny nonzero fade starts the slow ramp in RenderArrows.
					ArrowFade = 0.001f;
					QueueRedraw();
				}
				DragInitialWorldPoint = CalculateWorldTouchPoint(touch.Position);
				// Records where this drag began, for the fragile break distance.
				CurrentMoveStartPosition = Matrix.ColumnW.Xyz;
				DragEffectiveness = 0;
			}
			return true;
		}

		public virtual bool IsTransitioning()
		{
			return false;
		}

		public virtual bool IsTransitioningOut()
		{
			return false;
		}

		private Sce.PlayStation.Core.Vector3 CalculateWorldTouchPoint(Sce.PlayStation.Core.Vector2 touch_point)
		{
			Camera active_camera = Camera.GetActiveCamera();

			// The touch is unprojected at the bar origin's screen depth, so drag points lie on a
			// plane through the bar.
			float depth_value = active_camera.Project(Matrix.ColumnW.Xyz).Z;

			return active_camera.Unproject(new Sce.PlayStation.Core.Vector3(touch_point.X, touch_point.Y, depth_value));
		}

		/// <summary>
		/// Values below 1 become 1; growing keeps existing slots and adds new empty ones, shrinking
		/// drops the tail.
		/// </summary>
		public void SetLength(int length)
		{
			if (length < 1)
			{
				length = 1;
			}

			if (length == Length)
			{
				return;
			}

			if (Slots != null)
			{
				Array.Resize(ref Slots, length);
			}
			else
			{
				Slots = new Slot[length];
			}

			for (int i = Length; i < length; i++)
			{
				Slots[i] = new Slot();
			}

			Length = length;
		}

		public int GetLength()
		{
			return Length;
		}

		public void StopDragging()
		{
			DraggingTouch = null;
		}

		public bool IsBeingDragged()
		{
			return DraggingTouch != null;
		}

		/// <summary>
		/// The index must be within 0 to Length-1, or the array access throws.
		/// </summary>
		public void SetSlotOpen(int index, bool open)
		{
			Slots[index].Open = open;
		}

		public void SetSlotType(int index, SlotType type, int warp_index = 0, bool switched_open = true)
		{
			Slots[index].Type = type;
			Slots[index].WarpIndex = warp_index;
			Slots[index].SwitchedOpen = switched_open;
		}
		/// <summary>
		/// Being on the Bar layer is what lets the switch toggles find every slider through
		/// EntitiesByLayer.
		/// </summary>
		public override PSSCommon.Layers GetLayer()
		{
			return PSSCommon.Layers.Bar;
		}
	}
}
